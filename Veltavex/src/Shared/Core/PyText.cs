using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Core;

namespace Veltavex.Shared.Core
{
    /// <summary>
    /// Provides Python-compatible helper methods for string behavior and number formatting.
    /// Uses globally invariant formatting, so that strings built here match the ones built
    /// by the Python code.
    /// </summary>
    public static class PyText
    {
        /// <summary>
        /// Converts the value to unicode text and HTML-escapes it, including quotes.
        /// </summary>
        public static string EscapeHtml(object? value)
        {
            return HtmlEscape(TurkishText.ToUnicode(value, true), true);
        }

        // ------------------------------------------------------------------
        // Str / Repr (Python str() semantics)
        // ------------------------------------------------------------------

        /// <summary>
        /// Python str() semantics. Used by the Format implementation.
        /// </summary>
        public static string Str(object? value)
        {
            if (value == null) return "None";
            if (value is string s) return s;
            if (value is bool b) return b ? "True" : "False";
            // Doubles and floats go through FloatRepr so 2.0 prints as "2.0" rather than "2",
            // matching float text built by the script.
            if (value is double d) return FloatRepr(d);
            if (value is float f) return FloatRepr(f);
            if (value is decimal m) return m.ToString(CultureInfo.InvariantCulture);
            // Other numeric types are formatted with the invariant culture so decimal separators
            // never follow the user's locale.
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString() ?? string.Empty;
        }
        
        /// <summary>
        /// Python-like float repr: shortest roundtrip text, with the exponent written as
        /// "e+XX" / "e-XX" with at least 2 digits, and ".0" appended to whole numbers.
        /// </summary>
        public static string FloatRepr(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsPositiveInfinity(d)) return "inf";
            if (double.IsNegativeInfinity(d)) return "-inf";

            // "R" gives the shortest text that parses back to the same double, e.g. 1E-05 or
            // 1.5E+20; the exponent branch rewrites it to 1e-05 and 1.5e+20 so names match the
            // script's output.
            string s = d.ToString("R", CultureInfo.InvariantCulture);

            if (s.Contains("E"))
            {
                var parts = s.Split('E');
                string mant = parts[0];
                int exp = int.Parse(parts[1], CultureInfo.InvariantCulture);
                string sign = exp < 0 ? "-" : "+";
                // "00" pads the exponent to at least two digits but never truncates, so an
                // exponent of 300 stays "e+300".
                return mant + "e" + sign + Math.Abs(exp).ToString("00", CultureInfo.InvariantCulture);
            }

            // A whole value like 3 comes back from "R" as "3" and becomes "3.0"; text already
            // holding an exponent has returned above, so "1e+20" never gains ".0".
            if (s.IndexOf('.') < 0)
            {
                s += ".0";
            }
            return s;
        }

        // ------------------------------------------------------------------
        // Format  (mimics Python str.format for a spec subset)
        // ------------------------------------------------------------------
        /// <summary>
        /// Mimics Python str.format for the spec subset used.
        /// Accepts both positional indices and keyword arguments.
        /// </summary>
        public static string Format(string fmt, params object[] args)
        {
            StringBuilder sb = new StringBuilder(fmt.Length + 32);
            int autoIdx = 0;
            int i = 0;

            while (i < fmt.Length)
            {
                char c = fmt[i];
                if (c == '{')
                {
                    // A doubled brace is a literal, so "{{" emits one '{' and the scan skips both
                    // characters.
                    if (i + 1 < fmt.Length && fmt[i + 1] == '{') { sb.Append('{'); i += 2; continue; }
                    // The field ends at the first '}', so a field name or spec can never contain a
                    // closing brace; a '{' inside a field is kept as part of the field text.
                    int close = fmt.IndexOf('}', i + 1);
                    if (close < 0) throw new FormatException("Single '{' encountered in format string");
                    string field = fmt.Substring(i + 1, close - i - 1);

                    // Split field into name, spec
                    string spec = string.Empty;
                    // The colon is searched before the bang, so a '!' inside the spec stays part
                    // of the spec and is not read as a conversion.
                    int colon = field.IndexOf(':');
                    if (colon >= 0)
                    {
                        spec = field.Substring(colon + 1);
                        field = field.Substring(0, colon);
                    }
                    // Split field name from conversion
                    char conv = '\0';
                    int bang = field.IndexOf('!');
                    if (bang >= 0)
                    {
                        // Only the single character after '!' is used as the conversion; "!" with
                        // nothing after leaves conv unset, and any letter other than 'r' or 's' is
                        // ignored.
                        if (bang + 1 < field.Length) conv = field[bang + 1];
                        field = field.Substring(0, bang);
                    }

                    object? value;
                    if (field.Length == 0)
                    {
                        // An empty field takes the next positional argument in order; running past
                        // the end of args throws IndexOutOfRangeException.
                        value = args[autoIdx++];
                    }
                    else if (int.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out int idx))
                    {
                        // NumberStyles.None accepts only plain digits, so " 1" or "-1" fall
                        // through to the keyword lookup instead.
                        value = args[idx];
                    }
                    else
                    {
                        // Keyword lookup — treat args as a dictionary-ish object
                        value = null;

                        bool found = false;
                        // Keyword lookup scans every argument and takes the first dictionary
                        // holding the key; non-dictionary arguments are skipped, and a name found
                        // nowhere throws KeyNotFoundException.
                        foreach (var ar in args)
                        {
                            // For dictionary-like objects, safely check for string keys
                            if (ar is IDictionary<string, object?> dictObj && dictObj.TryGetValue(field, out var val))
                            {
                                value = val;
                                found = true;
                                break;
                            }

                            // Fallback: check if object behaves like IDictionary (even without <object?> genericity)
                            if (ar is System.Collections.IDictionary dictNonGeneric && dictNonGeneric.Contains(field))
                            {
                                value = dictNonGeneric[field];
                                found = true;
                                break;
                            }
                        }
                            
                        if (!found) throw new KeyNotFoundException(field);
                    }

                    // Conversion is applied before the spec, so "{0!r:>10}" right-aligns the
                    // quoted text.
                    if (conv == 'r') value = Repr(value);
                    else if (conv == 's') value = Str(value);

                    sb.Append(ApplySpec(value, spec));
                    i = close + 1;
                }
                else if (c == '}')
                {
                    // Mirror Python rules: '}}' → '}', otherwise error
                    if (i + 1 < fmt.Length && fmt[i + 1] == '}') { sb.Append('}'); i += 2; continue; }
                    throw new FormatException("Single '}' encountered in format string");
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Format-spec subset
        // ------------------------------------------------------------------
        private static string ApplySpec(object? value, string spec)
        {
            if (string.IsNullOrEmpty(spec)) return Str(value);

            // Parse spec: [fill][align][0][width][,][.precision][type]
            // We handle the most common combinations.
            char align = '\0';
            char fill = ' ';
            int pos = 0;
            // Determine if spec starts with fill char + align
            if (spec.Length >= 2 && (spec[1] == '<' || spec[1] == '>' || spec[1] == '^'))
            {
                fill = spec[0];
                align = spec[1];
                pos = 2;
            }
            else if (spec.Length >= 1 && (spec[0] == '<' || spec[0] == '>' || spec[0] == '^'))
            {
                align = spec[0];
                pos = 1;
            }

            bool zeroPad = false;
            // A '0' straight after the alignment means zero padding; a width of 08 therefore reads
            // as zeroPad with width 8.
            if (pos < spec.Length && spec[pos] == '0')
            {
                zeroPad = true;
                pos++;
            }
            int start = pos;
            while (pos < spec.Length && char.IsDigit(spec[pos])) pos++;
            int width = pos > start ? int.Parse(spec.Substring(start, pos - start), CultureInfo.InvariantCulture) : 0;

            bool comma = false;
            if (pos < spec.Length && spec[pos] == ',') { comma = true; pos++; }

            int precision = -1;
            if (pos < spec.Length && spec[pos] == '.')
            {
                pos++;
                int s2 = pos;
                while (pos < spec.Length && char.IsDigit(spec[pos])) pos++;
                // A '.' with no digits after it reaches int.Parse with an empty string and throws
                // FormatException.
                precision = int.Parse(spec.Substring(s2, pos - s2), CultureInfo.InvariantCulture);
            }

            char type = pos < spec.Length ? spec[pos] : '\0';

            string body;
            switch (type)
            {
                case 'f':
                case 'F':
                    {
                        double d = ToDouble(value);
                        // With no precision six decimals are used, so 3.14159265 with "f" gives
                        // "3.141593"; a comma adds grouping, e.g. 1234.5 with ",.2f" gives
                        // "1,234.50".
                        string fmt = (comma ? "#,0." : "0.") + new string('0', Math.Max(0, precision < 0 ? 6 : precision));
                        body = d.ToString(fmt, CultureInfo.InvariantCulture);
                        // With precision 0 the pattern ends in a bare ".", so a trailing point is
                        // removed to give "3" rather than "3.".
                        if (precision == 0 && body.EndsWith("."))
                        {
                            body = body.TrimEnd('.');
                        }
                        break;
                    }
                case '%':
                    {
                        // The value is scaled before formatting, so 0.125 with ".1%" gives
                        // "12.5%".
                        double d = ToDouble(value) * 100.0;
                        string fmt = "0." + new string('0', Math.Max(0, precision < 0 ? 6 : precision));
                        body = d.ToString(fmt, CultureInfo.InvariantCulture);
                        if (precision == 0 && body.EndsWith("."))
                        {
                            body = body.TrimEnd('.');
                        }
                        body += "%";
                        break;
                    }
                case 'd':
                    {
                        long l = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                        body = l.ToString(comma ? "#,0" : "0", CultureInfo.InvariantCulture);
                        break;
                    }
                case 'x':
                case 'X':
                    {
                        long l = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                        // A negative value is written as '-' plus the hex of its magnitude, e.g.
                        // -255 with "x" gives "-ff", instead of a two's-complement form.
                        body = l >= 0 ? l.ToString(type.ToString(), CultureInfo.InvariantCulture) : "-" + (-l).ToString(type.ToString(), CultureInfo.InvariantCulture);
                        break;
                    }
                case '\0':
                case 's':
                    // With a comma and no type, floats and decimals keep their text with the whole
                    // part grouped; other non-string numbers are converted to long before grouping.
                    if (comma && (value is double || value is float || value is decimal))
                    {
                        body = GroupIntegerPart(Str(value));
                    }
                    else if (comma && value is IConvertible && !(value is string))
                    {
                        long lv = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                        body = lv.ToString("#,0", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        if (precision >= 0 && (value is double || value is float))
                        {
                            double dv = ToDouble(value);
                            // Precision on a float without a type means significant digits, e.g.
                            // 3.14159 with ".3" gives "3.14".
                            body = dv.ToString("G" + precision.ToString(), CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            body = Str(value);
                            if (precision >= 0 && body.Length > precision)
                            {
                                // Precision on text truncates, so "abcdef" with ".3" gives "abc".
                                body = body.Substring(0, precision);
                            }
                        }
                    }
                    break;
                default:
                    body = Str(value);
                    break;
            }

            if (width > body.Length)
            {
                // Bool is excluded so True and False left-align like text; other convertible
                // values right-align by default.
                bool numeric = value is IConvertible && !(value is string) && !(value is bool);
                // Zero padding applies only without an explicit alignment, and it keeps a leading
                // minus in front, so -5 with "05" gives "-0005".
                if (zeroPad && align == '\0')
                {
                    if (body.StartsWith("-", StringComparison.Ordinal))
                    {
                        return "-" + body.Substring(1).PadLeft(width - 1, '0');
                    }
                    return body.PadLeft(width, '0');
                }

                char a = align == '\0' ? (numeric ? '>' : '<') : align;
                int pad = width - body.Length;
                return a switch
                {
                    '>' => new string(fill, pad) + body,
                    '^' => new string(fill, pad / 2) + body + new string(fill, pad - pad / 2),
                    _ => body + new string(fill, pad),
                };
            }
            return body;
        }

        /// <summary>
        /// Null counts as 0.0 so numeric specs on a missing value print zero instead of throwing.
        /// </summary>
        private static double ToDouble(object? v) => v == null ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Inserts thousands separators into the leading digit run of the text, after any minus sign.
        /// </summary>
        private static string GroupIntegerPart(string text)
        {
            int start = text.StartsWith("-", StringComparison.Ordinal) ? 1 : 0;
            int end = start;
            while (end < text.Length && char.IsDigit(text[end])) end++;
            var sb = new StringBuilder(text.Substring(0, start));
            for (int k = start; k < end; k++)
            {
                if (k > start && (end - k) % 3 == 0) sb.Append(',');
                sb.Append(text[k]);
            }
            sb.Append(text, end, text.Length - end);
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // String-method shims
        // ------------------------------------------------------------------
        /// <summary>
        /// Python str.upper()
        /// </summary>
        public static string Upper(string s) => s.ToUpperInvariant();
        /// <summary>
        /// Python str.lower()
        /// </summary>
        public static string Lower(string s) => s.ToLowerInvariant();
        /// <summary>
        /// Does s contain only letters? Python: str.isalpha()
        /// </summary>
        public static bool IsAlpha(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // An empty string is never alphabetic; the same holds for IsSpace and IsDigit.
            foreach (char c in s) if (!char.IsLetter(c)) return false;
            return true;
        }
        /// <summary>
        /// Does s contain only whitespace chars? Python: str.isspace()
        /// </summary>
        public static bool IsSpace(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (!char.IsWhiteSpace(c)) return false;
            return true;
        }
        /// <summary>
        /// .net c# version of Python str.isupper()
        /// </summary>
        public static bool IsUpper(string s)
        {
            // At least one uppercase letter and no lowercase is required, so "123" and "" are
            // false while "A1" is true.
            bool any = false;
            foreach (char c in s)
            {
                if (char.IsLower(c)) return false;
                if (char.IsUpper(c)) any = true;
            }
            return any;
        }
        /// <summary>
        /// Does s contain only numbers? Python: str.isdigit()
        /// </summary>
        public static bool IsDigit(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (!char.IsDigit(c)) return false;
            return true;
        }
        /// <summary>
        /// Is c a number OR letter? Python: str.isalnum()
        /// </summary>
        public static bool IsAlnum(char c) => char.IsLetterOrDigit(c);

        /// <summary>
        /// Python str.strip(chars) — default whitespace
        /// </summary>
        public static string Strip(string s, string? chars = null)
        {
            if (chars == null) return s.Trim();
            else return s.Trim(chars.ToCharArray());
        }

        /// <summary>
        /// Python str.lstrip(chars) — default whitespace
        /// </summary>
        public static string LStrip(string s, string? chars = null)
        {
            if (chars == null) return s.TrimStart();
            else return s.TrimStart(chars.ToCharArray());
        }

        /// <summary>
        /// Python str.rstrip(chars) — default whitespace
        /// </summary>
        public static string RStrip(string s, string? chars = null)
        {
            if (chars == null) return s.TrimEnd();
            else return s.TrimEnd(chars.ToCharArray());
        }


        /// <summary>Python list(items): a new list holding the items.</summary>
        public static List<object> ListCopy(IEnumerable<object> items) => new List<object>(items);

        // ------------------------------------------------------------------
        // Other whitespace splitting function
        // ------------------------------------------------------------------
        public static List<string> SplitWhitespace(string s)
        {
            var parts = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
                if (i > start) parts.Add(s.Substring(start, i - start));
            }
            return parts;
        }

        /// <summary>
        /// Python saxutils.escape — &amp;, &gt;, &lt; only (no quotes)
        /// </summary>
        public static string XmlEscape(string? s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s
                .Replace("&", "&amp;")
                .Replace(">", "&gt;")
                .Replace("<", "&lt;");
        }

        /// <summary>
        /// Python html.escape — &amp;, &lt;, &gt; plus &quot; and &#x27; when quote=true
        /// </summary>
        public static string HtmlEscape(string? s, bool quote = true)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Order matters: & MUST be replaced first, otherwise it is double-escaped.
            var result = s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            if (quote)
            {
                result = result.Replace("\"", "&quot;").Replace("'", "&#x27;");
            }
            return result;
        }

        /// <summary>
        /// Python repr for strings: quotes the text in single quotes and escapes backslash
        /// and single quote. Other object types fall back to Str().
        /// </summary>
        public static string Repr(object? value)
        {
            if (value is string s)
            {
                return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            }
            return Str(value);
        }

        // ------------------------------------------------------------------
        // Misc numeric helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Rounds with midpoints away from zero. digits negative allowed.
        /// </summary>
        public static double Round(double value, int digits = 0)
        {
            if (digits >= 0) return Math.Round(value, digits, MidpointRounding.AwayFromZero);
            double factor = Math.Pow(10.0, -digits);
            // Negative digits round to tens, hundreds and so on, e.g. 1250 with -2 gives 1300.
            return Math.Round(value / factor, MidpointRounding.AwayFromZero) * factor;
        }
        /// <summary>
        /// Returns True if the value is "truthy" in the Python sense.
        /// </summary>
        public static bool Truthy(object? value)
        {
            if (value == null) return false;
            if (value is bool b) return b;
            if (value is string s) return s.Length > 0;
            if (value is int i) return i != 0;
            if (value is long l) return l != 0;
            if (value is double d) return d != 0.0;
            // Any other object, including a float or decimal zero, counts as true.
            if (value is System.Collections.ICollection c) return c.Count > 0;
            return true;
        }


        /// <summary>
        /// Returns "fallback" if value is None or empty, else returns value.
        /// </summary>
        public static string Or(string? value, string fallback)
            => string.IsNullOrEmpty(value) ? fallback : value;

    }
}
