using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Veltavex.Shared.Core;

/// <summary>
/// Python-json-like encoder and decoder shared by the tools. Dictionaries keep their insertion
/// order unless keys are sorted; parsed objects are Dictionary&lt;string, object?&gt;, arrays
/// List&lt;object?&gt;, integers long, other numbers double.
/// </summary>
public static class Json
{
    /// <summary>json.dumps: ", " / ": " separators (or indented lines), non-ASCII escaped.</summary>
    public static string Dumps(object? value, int? indent = null, int maximumDepth = 128)
        => Write(value, false, indent, true, false, maximumDepth);

    /// <summary>
    /// indented=true forces an indent of 2 when none is given and ignores compact; the defaults
    /// give "," and ":" with no spaces.
    /// </summary>
    public static string Serialize(object? value, bool compact = true, int? indent = null, bool ensureAscii = false, bool sortKeys = false, bool indented = false)
        => indented ? Write(value, false, indent ?? 2, ensureAscii, sortKeys, 128) : Write(value, compact, indent, ensureAscii, sortKeys, 128);

    public static string ToJson(object? value) => Serialize(value);

    public static object? FromJson(string text) => Parse(text);

    /// <summary>
    /// Returns null when the top-level value is not an object, such as an array or a number.
    /// </summary>
    public static Dictionary<string, object?>? DeserializeDictionary(string text) => Parse(text) as Dictionary<string, object?>;

    /// <summary>
    /// Written as UTF-8 without a byte order mark, two-space indented, non-ASCII escaped.
    /// </summary>
    public static void SaveFile(string path, object? value)
        => File.WriteAllText(path, Dumps(value, 2), new UTF8Encoding(false));

    /// <summary>JSON string literal with every non-ASCII character written as \uXXXX.</summary>
    public static string QuoteAscii(string? s) => Quote(s, true);

    /// <summary>JSON string literal that keeps non-ASCII characters as they are.</summary>
    public static string QuoteNonAscii(string? s) => Quote(s, false);

    static string Quote(string? s, bool ascii)
    {
        var sb = new StringBuilder((s?.Length ?? 0) + 2).Append('"');
        foreach (char c in s ?? string.Empty)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    // Control characters below 0x20 are always escaped; with ascii set, DEL (0x7f)
                    // and everything above are too, as lowercase 4-digit hex.
                    if (c < 0x20 || (ascii && c > 0x7e)) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    static string Write(object? value, bool compact, int? indent, bool ensureAscii, bool sortKeys, int maximumDepth)
    {
        var sb = new StringBuilder();
        // With an indent, the newline follows the comma, so no trailing space is added.
        string itemSep = compact ? "," : (indent.HasValue ? "," : ", ");
        string keySep = compact ? ":" : ": ";
        void Newline(int level)
        {
            if (indent.HasValue) sb.Append('\n').Append(' ', indent.Value * level);
        }
        void Emit(object? v, int level)
        {
            switch (v)
            {
                case null: sb.Append("null"); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                // Strings are matched before IEnumerable so they are not written as character
                // arrays.
                case string s: sb.Append(Quote(s, ensureAscii)); return;
                case char ch: sb.Append(Quote(ch.ToString(), ensureAscii)); return;
                case Enum e: sb.Append(Quote(e.ToString(), ensureAscii)); return;
                // double and float come before the IFormattable case so they get Python float text
                // and the NaN and Infinity tokens.
                case double or float:
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    sb.Append(double.IsNaN(d) ? "NaN" : double.IsPositiveInfinity(d) ? "Infinity" : double.IsNegativeInfinity(d) ? "-Infinity" : PyText.FloatRepr(d));
                    return;
                case DateTime dt: sb.Append(Quote(dt.ToString("o", CultureInfo.InvariantCulture), ensureAscii)); return;
                case IFormattable f when v.GetType().IsPrimitive || v is decimal: sb.Append(f.ToString(null, CultureInfo.InvariantCulture)); return;
                // Dictionaries are matched before IEnumerable, which they also implement.
                case IDictionary<string, object?> members:
                    Members(members.Select(p => (p.Key, p.Value)), level);
                    return;
                case IDictionary dict:
                    var entries = new List<(string, object?)>();
                    foreach (DictionaryEntry entry in dict) entries.Add((KeyText(entry.Key), entry.Value));
                    Members(entries, level);
                    return;
                case IEnumerable list:
                    Container('[', ']', list.Cast<object?>().Select(x => (Action)(() => Emit(x, level + 1))).ToList(), level);
                    return;
                case ITuple tuple:
                    Container('[', ']', Enumerable.Range(0, tuple.Length).Select(i => (Action)(() => Emit(tuple[i], level + 1))).ToList(), level);
                    return;
            }
            // Fallback for other objects: public non-indexed properties become members, and a type
            // with none is written as its quoted ToString().
            var props = v.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToList();
            if (props.Count == 0) { sb.Append(Quote(v.ToString(), ensureAscii)); return; }
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var p in props) map[p.Name] = p.GetValue(v);
            Emit(map, level);
        }
        void Members(IEnumerable<(string Key, object? Value)> pairs, int level)
        {
            // Key sorting also applies to property maps built by reflection and to non-string keys
            // after conversion.
            if (sortKeys) pairs = pairs.OrderBy(p => p.Key, StringComparer.Ordinal);
            Container('{', '}', pairs.Select(p => (Action)(() => { sb.Append(Quote(p.Key, ensureAscii)).Append(keySep); Emit(p.Value, level + 1); })).ToList(), level);
        }
        void Container(char open, char close, List<Action> items, int level)
        {
            // The top-level container is at level 1, so with the default of 128, nesting 129
            // containers deep throws.
            if (level > maximumDepth) throw new InvalidOperationException("JSON nesting exceeds the maximum depth of " + maximumDepth + ".");
            sb.Append(open);
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(itemSep);
                Newline(level + 1);
                items[i]();
            }
            if (items.Count > 0) Newline(level);
            sb.Append(close);
        }
        Emit(value, 1);
        return sb.ToString();
    }

    /// <summary>
    /// Non-string keys become text the Python way, e.g. true becomes "true" and null becomes
    /// "null".
    /// </summary>
    static string KeyText(object? key) => key switch
    {
        null => "null",
        string s => s,
        bool b => b ? "true" : "false",
        double or float => PyText.FloatRepr(Convert.ToDouble(key, CultureInfo.InvariantCulture)),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => key.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Parses JSON text (also NaN, Infinity, -Infinity as Python does). Containers nested deeper
    /// than <paramref name="maximumDepth"/> raise a FormatException, as does any syntax error.
    /// </summary>
    public static object? Parse(string text, int maximumDepth = 128)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        int pos = 0;
        void Ws() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
        FormatException Error(string what) => new FormatException(what + " at position " + pos + ".");
        bool Take(string word)
        {
            if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }
        string ReadString()
        {
            var sb = new StringBuilder();
            pos++;
            while (true)
            {
                if (pos >= text.Length) throw Error("Unterminated string");
                char c = text[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= text.Length) throw Error("Unterminated string");
                char e = text[pos++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > text.Length || !int.TryParse(text.AsSpan(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error("Invalid \\u escape");
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default: throw Error("Invalid escape");
                }
            }
        }
        object? Value(int depth)
        {
            Ws();
            if (pos >= text.Length) throw Error("Expecting value");
            char c = text[pos];
            if (c == '{' || c == '[')
            {
                // Depth starts at 0, so 128 nested containers are accepted and the 129th is
                // rejected, matching Write.
                if (depth >= maximumDepth) throw Error("JSON nesting exceeds the maximum depth of " + maximumDepth);
                pos++;
                Ws();
                if (c == '{')
                {
                    var obj = new Dictionary<string, object?>(StringComparer.Ordinal);
                    if (pos < text.Length && text[pos] == '}') { pos++; return obj; }
                    while (true)
                    {
                        Ws();
                        if (pos >= text.Length || text[pos] != '"') throw Error("Expecting property name");
                        string key = ReadString();
                        Ws();
                        if (pos >= text.Length || text[pos] != ':') throw Error("Expecting ':'");
                        pos++;
                        // A duplicate key overwrites the earlier value, so the last occurrence
                        // wins.
                        obj[key] = Value(depth + 1);
                        Ws();
                        if (pos < text.Length && text[pos] == ',') { pos++; continue; }
                        if (pos < text.Length && text[pos] == '}') { pos++; return obj; }
                        throw Error("Expecting ',' or '}'");
                    }
                }
                var list = new List<object?>();
                if (pos < text.Length && text[pos] == ']') { pos++; return list; }
                while (true)
                {
                    list.Add(Value(depth + 1));
                    Ws();
                    if (pos < text.Length && text[pos] == ',') { pos++; continue; }
                    if (pos < text.Length && text[pos] == ']') { pos++; return list; }
                    throw Error("Expecting ',' or ']'");
                }
            }
            if (c == '"') return ReadString();
            if (Take("true")) return true;
            if (Take("false")) return false;
            if (Take("null")) return null;
            if (Take("NaN")) return double.NaN;
            if (Take("Infinity")) return double.PositiveInfinity;
            // Tried before the number scan, which would otherwise take the leading '-'.
            if (Take("-Infinity")) return double.NegativeInfinity;
            int start = pos;
            if (pos < text.Length && text[pos] == '-') pos++;
            while (pos < text.Length && (char.IsDigit(text[pos]) || "+-.eE".IndexOf(text[pos]) >= 0)) pos++;
            string number = text.Substring(start, pos - start);
            // Only integers that fit in a long stay integral; 9223372036854775808 overflows and is
            // returned as a double.
            if (number.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
            if (number.Length > 0 && double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            // Rewinding makes the error report the position where the value started.
            pos = start;
            throw Error("Expecting value");
        }
        object? result = Value(0);
        Ws();
        // Anything but whitespace after the first value is rejected, including a second value.
        if (pos != text.Length) throw Error("Extra data");
        return result;
    }
}
