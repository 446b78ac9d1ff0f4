using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using TokenMap = System.Collections.Generic.Dictionary<string, object>;

namespace Veltavex.Tools.TemplateController
{
    /// <summary>
    /// Naming rule engine: UniFormat / MasterFormat / file-health validation, name transforms, the
    /// collision-free rename plan, reference dictionary parsing and the deck, diff and chart HTML.
    /// Category abbreviations, UniFormat codes and MasterFormat divisions come from the bundled
    /// naming_conventions.json and templates.json. Pure helpers — no Revit API dependencies.
    /// </summary>
    public static class TemplateControllerRules
    {
        /// <summary>Characters Revit refuses in element names.</summary>
        private const string ForbiddenChars = "\\:{}[]|;<>?`~";
        /// <summary>
        /// Matches one marker at the very end. That is "copy", "kopya", "kopyası" or "kopyasi"
        /// after a space, "_", "-", "." or the start, with an optional number in or out of
        /// brackets; or a bare "(N)". The separators before the marker are removed with it.
        /// </summary>
        private static readonly Regex CopySuffixRegex = new Regex(@"(?:(?:^|[\s_\-.]+)(?:copy|kopya(?:s[ıi])?)(?:[\s_\-]*\(?\d+\)?)?|\s*\(\d+\))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Loaded once on first use and reused for the life of the process.
        /// </summary>
        private static readonly Lazy<List<TokenMap>> Conventions = new Lazy<List<TokenMap>>(() => BundledRules("naming_conventions.json"));
        private static readonly Lazy<List<TokenMap>> Templates = new Lazy<List<TokenMap>>(() => BundledRules("templates.json"));

        private static List<TokenMap> BundledRules(string fileName)
        {
            var text = ReadEmbeddedOrDiskText("Veltavex.Tools.TemplateController." + fileName, Path.Combine("Tools", "TemplateController", fileName));
            // When no resource or file is found, the result is an empty list, not an exception.
            return string.IsNullOrWhiteSpace(text) ? new List<TokenMap>() : (List<TokenMap>)ParseJsonNamingReference(text, fileName)["rules"];
        }

        // ---------- Validation ----------

        /// <summary>Families and system types: [PREFIX_]ABBR_Description, ABBR from the category.</summary>
        public static TokenMap ValidateUniFormat(string name, string category, string prefix, string separator, bool asciiOnly, bool allowSpacesWithWarning)
        {
            // An empty separator falls back to "_".
            var sep = string.IsNullOrEmpty(separator) ? "_" : separator;
            // The first templates.json rule whose section equals the category supplies the
            // UniFormat code; when none matches, the code is empty.
            var code = Templates.Value.FirstOrDefault(r => string.Equals(Text(r, "section"), category, StringComparison.OrdinalIgnoreCase));
            // UniFormat names expect the category abbreviation after the prefix. Spaces are
            // allowed only when allowSpacesWithWarning is set.
            var result = Judge(name ?? string.Empty, Lead(prefix, sep, asciiOnly) + ExpectedCategoryAbbreviation(category) + sep, sep, asciiOnly, allowSpacesWithWarning, false, "UniFormat");
            result["uniformat_code"] = code != null ? Text(code, "code") : string.Empty;
            return result;
        }

        /// <summary>Materials: [PREFIX_]NN_Description, NN the MasterFormat division of the material class.</summary>
        public static TokenMap ValidateMasterFormat(string name, string category, string prefix, bool asciiOnly, string separator = "_")
        {
            var sep = string.IsNullOrEmpty(separator) ? "_" : separator;
            // Both the class and each keyword are folded to ASCII lower case, so matching ignores
            // case and Turkish letters and is a plain substring test.
            var folded = TransliterateTurkish(category ?? string.Empty).ToLowerInvariant();
            // The first division whose "/"-separated keywords occur in the class wins; 01 is the fallback.
            var division = Conventions.Value.Where(r => Text(r, "section") == "Materials")
                .FirstOrDefault(r => Text(r, "description").Split('/').Any(k => k.Trim().Length > 0 && folded.Contains(TransliterateTurkish(k.Trim()).ToLowerInvariant())));
            var code = division != null ? Text(division, "code") : "01";
            // Materials always allow single spaces.
            var result = Judge(name ?? string.Empty, Lead(prefix, sep, asciiOnly) + code + sep, sep, asciiOnly, true, false, "MasterFormat");
            result["masterformat_code"] = code;
            return result;
        }

        /// <summary>Views, sheets and levels: [PREFIX_]Name, with no copy suffix when stripCopy; single spaces allowed.</summary>
        public static TokenMap EvaluateFileHealthRules(string name, string prefix, string separator, bool asciiOnly, bool stripCopy = true)
        {
            var sep = string.IsNullOrEmpty(separator) ? "_" : separator;
            return Judge(name ?? string.Empty, Lead(prefix, sep, asciiOnly), sep, asciiOnly, true, stripCopy, "ISO 19650");
        }

        private static string Lead(string prefix, string sep, bool asciiOnly)
        {
            // The prefix is cleaned like a name, with spaces turned into the separator; an empty
            // result means no lead.
            var pre = CleanCore(prefix, sep, asciiOnly, false);
            return pre.Length > 0 ? pre + sep : string.Empty;
        }

        /// <summary>
        /// The suggestion is the lead followed by the cleaned rest of the name, less the lead's parts
        /// (prefix, code) it already starts with; a name is valid only when it already equals its
        /// suggestion, so a suggestion always validates on the next audit.
        /// </summary>
        private static TokenMap Judge(string name, string lead, string sep, bool asciiOnly, bool allowSpaces, bool stripCopy, string standard)
        {
            var core = CleanCore(stripCopy ? StripCopySuffix(name) : name, sep, asciiOnly, allowSpaces);
            var bare = lead.Length > 0 ? lead.Substring(0, lead.Length - sep.Length) : string.Empty;
            // Each part of the lead (prefix, code) is stripped from the front of the core in
            // order, case-insensitively, along with the separators after it. Every part is
            // optional, so the pattern always matches, possibly with length zero. Example: with
            // lead "ARC_WAL_", the name "arc-WAL Brick" gives core "Brick" and suggestion
            // "ARC_WAL_Brick".
            core = core.Substring(Regex.Match(core, "^" + string.Concat(bare.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries).Select(part => "(?:" + Regex.Escape(part) + @"(?:[\s_\-.]+|$))?")), RegexOptions.IgnoreCase).Length).Trim();
            // A name made only of lead parts yields the lead without its trailing separator, e.g.
            // "ARC_WAL" rather than "ARC_WAL_".
            var suggested = core.Length == 0 ? bare : lead + core;

            var issues = new List<string>();
            // Checks the raw name, before any cleaning.
            if (name.IndexOfAny(ForbiddenChars.ToCharArray()) >= 0) issues.Add("Revit'in yasakladığı karakter içeriyor");
            if (asciiOnly && name.Any(ch => ch > 127)) issues.Add("ASCII dışı / Türkçe karakter içeriyor");
            // This check is ordinal and case-sensitive, while the stripping above ignores case. A
            // lower-case prefix is therefore reported here and corrected in the suggestion.
            if (lead.Length > 0 && !name.StartsWith(lead, StringComparison.Ordinal)) issues.Add("Beklenen başlangıç: " + lead);
            if (!allowSpaces && name.Any(char.IsWhiteSpace)) issues.Add("Boşluk yerine '" + sep + "' kullanılmalı");
            if (stripCopy && StripCopySuffix(name) != name) issues.Add("Kopya (Copy) eki temizlenmeli");
            // Validity is exact ordinal equality with the suggestion. The issues above only
            // explain a failure and never decide it.
            bool valid = string.Equals(suggested, name, StringComparison.Ordinal);
            // Catches differences that no specific check names, such as "ARC__WAL_Brick", whose
            // doubled separator CleanCore collapses.
            if (!valid && issues.Count == 0) issues.Add("Fazla ayraç / boşluk veya biçim hatası");

            return new TokenMap
            {
                ["is_valid"] = valid,
                ["suggested_name"] = suggested,
                ["reason"] = valid ? standard + " adlandırma kuralına uygun" : standard + ": " + string.Join("; ", issues),
                ["has_space_warning"] = allowSpaces && name.Contains(' '),
            };
        }

        /// <summary>Forbidden characters become the separator, whitespace a single space or the separator, repeats collapse.</summary>
        private static string CleanCore(string text, string sep, bool asciiOnly, bool allowSpaces)
        {
            var source = (text ?? string.Empty).Trim();
            if (asciiOnly) source = ToAscii(source);
            var sb = new StringBuilder(source.Length);
            foreach (var ch in source)
                sb.Append(ForbiddenChars.IndexOf(ch) >= 0 ? sep : char.IsWhiteSpace(ch) ? (allowSpaces ? " " : sep) : ch.ToString());
            var s = Regex.Replace(sb.ToString(), " {2,}", " ");
            while (s.Contains(sep + sep)) s = s.Replace(sep + sep, sep);
            // Trim(char[]) removes any of the separator's characters from both ends, and the outer
            // Trim calls drop spaces that this exposes.
            return s.Trim().Trim(sep.ToCharArray()).Trim();
        }

        /// <summary>Checks a user or plan target before it is written: not empty and free of Revit-forbidden characters.</summary>
        public static TokenMap EvaluateTargetNameForRename(string name, bool enforceAscii)
        {
            // Checked after normalization, so a whitespace-only name is reported as empty.
            var normalized = NormalizeEditableTargetName(name, enforceAscii);
            var error = normalized.Length == 0 ? "Hedef isim boş olamaz"
                : normalized.IndexOfAny(ForbiddenChars.ToCharArray()) >= 0 ? "Hedef isim Revit tarafından yasaklanan karakter içeriyor (\\ : { } [ ] | ; < > ? ` ~)"
                : string.Empty;
            return new TokenMap { ["is_allowed"] = error.Length == 0, ["normalized_name"] = normalized, ["error_message"] = error };
        }

        // ---------- Name transforms ----------

        /// <summary>Trims, collapses whitespace runs to one space and, when asked, folds to ASCII.</summary>
        public static string NormalizeEditableTargetName(string name, bool enforceAscii)
        {
            // Whitespace runs, tabs and newlines included, become one space.
            var s = Regex.Replace((name ?? string.Empty).Trim(), @"\s+", " ");
            return enforceAscii ? ToAscii(s) : s;
        }

        /// <summary>The rule suggestion (or the current name when blank), then find/replace, copy stripping, upper case and ASCII.</summary>
        public static string ApplyNamingTransforms(string suggested, string currentName, string findText, string replaceText, bool stripCopy, bool enforceUpper, bool asciiOnly)
        {
            // A blank suggestion falls back to the current name. Find/replace runs before copy
            // stripping, so a replacement that leaves a trailing "Copy" is stripped too.
            var result = string.IsNullOrWhiteSpace(suggested) ? currentName ?? string.Empty : suggested;
            if (!string.IsNullOrEmpty(findText)) result = result.Replace(findText, replaceText ?? string.Empty);
            if (stripCopy) result = StripCopySuffix(result);
            // Invariant casing leaves the dotless ı as it is, so it is mapped to I by hand.
            if (enforceUpper) result = result.ToUpperInvariant().Replace('ı', 'I');
            if (asciiOnly) result = ToAscii(result);
            return result.Trim();
        }

        /// <summary>Removes trailing "Copy", "Copy 2", "Kopya", "Kopyası" and "(2)" markers; a name that would become empty is kept.</summary>
        public static string StripCopySuffix(string name)
        {
            var current = name ?? string.Empty;
            // Strips repeatedly until nothing changes, so stacked markers go too: "Wall Copy (2)
            // Copy" → "Wall Copy (2)" → "Wall". A step that would leave an empty string is not
            // taken, so "Copy" alone stays "Copy".
            for (var next = CopySuffixRegex.Replace(current, string.Empty); next.Length > 0 && next != current; next = CopySuffixRegex.Replace(current, string.Empty))
                current = next;
            return current;
        }

        /// <summary>Turkish letters to their ASCII forms, case kept (ç→c, Ğ→G, ı→i, İ→I ...).</summary>
        public static string TransliterateTurkish(string text)
        {
            var sb = new StringBuilder(text ?? string.Empty);
            // The two strings map by position, so they must stay the same length and order.
            const string from = "çÇğĞıİöÖşŞüÜ", to = "cCgGiIoOsSuU";
            for (var i = 0; i < from.Length; i++) sb.Replace(from[i], to[i]);
            return sb.ToString();
        }

        private static string ToAscii(string text)
        {
            var sb = new StringBuilder();
            // Turkish letters are mapped first. FormD then splits other accented letters into a
            // base letter and combining marks, and every non-ASCII code unit, marks included, is
            // dropped. So "é" → "e", while a letter with no ASCII base disappears.
            foreach (var ch in TransliterateTurkish(text).Normalize(NormalizationForm.FormD))
                if (ch < 128) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>The descriptive part of a name as underscore-joined ASCII tokens; the category name when nothing is left.</summary>
        public static string SanitizeSuffix(string name, string category)
        {
            // The result is always ASCII-folded with "_" as separator, whatever the options:
            // "Brick  Wall" → "Brick_Wall".
            var core = CleanCore(name, "_", true, false);
            return core.Length > 0 ? core : CleanCore(category, "_", true, false);
        }

        /// <summary>The abbreviation for a Revit category from naming_conventions.json; else its first three letters.</summary>
        public static string ExpectedCategoryAbbreviation(string category)
        {
            var cat = (category ?? string.Empty).Trim();
            var hit = Conventions.Value.FirstOrDefault(r => Text(r, "section") == "Families" && string.Equals(Text(r, "description"), cat, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return Text(hit, "code");
            var letters = new string(ToAscii(cat).Where(char.IsLetter).ToArray()).ToUpperInvariant();
            // Categories not in the conventions get their first three letters, e.g. "Walls" →
            // "WAL". A category with no letters gives "GEN".
            return letters.Length == 0 ? "GEN" : letters.Substring(0, Math.Min(3, letters.Length));
        }

        // ---------- Plan and summary ----------

        /// <summary>
        /// Plans the renames. Targets equal to the current name are counted unchanged; a target
        /// already used in its namespace (by another plan row or a candidate's current name) or
        /// present in existingNames gets "_01", "_02" ... until free.
        /// </summary>
        public static TokenMap SimulateBatchNamingCollisionFreePlan(IEnumerable<IDictionary<string, object>> candidates, IEnumerable<string> existingNames = null)
        {
            var items = (candidates ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            // existingNames are checked without a namespace, so they block a name in every
            // namespace.
            var blocked = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Keys join namespace and name with U+001F, so equal names in different namespaces do
            // not collide. Every candidate's current name is reserved, including candidates
            // renamed in this same plan. Two elements swapping names therefore both get suffixes.
            var used = new HashSet<string>(items.Select(r => Text(r, "namespace") + "\u001F" + Text(r, "current_name")), StringComparer.OrdinalIgnoreCase);
            var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var operations = new List<TokenMap>();
            var rollback = new Dictionary<string, string>(StringComparer.Ordinal);
            int unchanged = 0, resolved = 0;
            foreach (var row in items)
            {
                var current = Text(row, "current_name");
                var proposed = NormalizeEditableTargetName(Text(row, "suggested_name"), false);
                // The comparison is ordinal, so a case-only change is still planned. Empty or
                // whitespace-only suggestions count as unchanged.
                if (proposed.Length == 0 || string.Equals(proposed, current, StringComparison.Ordinal)) { unchanged++; continue; }
                var ns = Text(row, "namespace");
                var final = proposed;
                // The element's own current name (a case-only change) does not block it; names taken by the plan always do.
                bool Taken(string n) => planned.Contains(ns + "\u001F" + n)
                    || (!string.Equals(n, current, StringComparison.OrdinalIgnoreCase) && (blocked.Contains(n) || used.Contains(ns + "\u001F" + n)));
                // Suffixes are added to the proposed name, not stacked: "Wall" → "Wall_01" →
                // "Wall_02". From 100 on they have three digits.
                for (var n = 1; Taken(final); n++)
                    final = proposed + "_" + n.ToString("00", CultureInfo.InvariantCulture);
                planned.Add(ns + "\u001F" + final);
                if (final != proposed) resolved++;
                var id = Text(row, "element_id");
                // Keyed by the id text; a duplicate id keeps the later row's current name.
                rollback[id] = current;
                operations.Add(new TokenMap
                {
                    ["element_id"] = row.TryGetValue("element_id", out var rawId) ? rawId : id,
                    ["id"] = id,
                    ["namespace"] = ns,
                    ["section"] = Text(row, "section"),
                    ["category"] = Text(row, "category"),
                    ["current_name"] = current,
                    ["proposed_name"] = proposed,
                    ["final_name"] = final,
                    ["collision_resolved"] = final != proposed,
                });
            }
            return new TokenMap
            {
                ["operations"] = operations,
                ["total_operations"] = operations.Count,
                ["collision_resolved_count"] = resolved,
                ["unchanged_count"] = unchanged,
                ["rollback_map"] = rollback,
            };
        }

        /// <summary>Totals over all audited rows; fixable = invalid with a different suggestion; 100% when nothing was audited.</summary>
        public static TokenMap SummarizeNamingControllerExecutiveHealth(IEnumerable<IDictionary<string, object>> families, IEnumerable<IDictionary<string, object>> materials, IEnumerable<IDictionary<string, object>> fileHealth)
        {
            var rows = new[] { families, materials, fileHealth }.Where(s => s != null).SelectMany(s => s).ToList();
            // Only a boxed bool true counts. A missing flag or the string "true" counts as
            // invalid.
            bool Valid(IDictionary<string, object> r) => r.TryGetValue("is_valid", out var v) && v is bool b && b;
            int valid = rows.Count(Valid);
            int fixable = rows.Count(r => !Valid(r) && Text(r, "suggested_name").Trim().Length > 0 && Text(r, "suggested_name") != Text(r, "current_name"));
            // Warnings count valid rows only, so the donut's green, amber and red never overlap:
            // green = total − invalid − warnings.
            int warnings = rows.Count(r => Valid(r) && r.TryGetValue("has_space_warning", out var w) && w is bool b && b);
            return new TokenMap
            {
                ["total_audited"] = rows.Count,
                ["total_valid"] = valid,
                ["total_invalid"] = rows.Count - valid,
                ["total_fixable"] = fixable,
                ["total_space_warnings"] = warnings,
                ["overall_compliance_pct"] = rows.Count > 0 ? Math.Round(valid * 100.0 / rows.Count, 1) : 100.0,
            };
        }

        // ---------- Reference dictionaries ----------

        /// <summary>
        /// Reads CSV/TSV text into code/description/section rules. "auto" picks the most frequent of
        /// tab, ';', ',' and '|' on the first line; a negative category column uses a header named
        /// section/category/bölüm when there is one.
        /// </summary>
        public static TokenMap ParseCsvNamingConventions(string content, string delimiterMode = "auto", int codeCol = 0, int descCol = 1, int categoryCol = -1, bool hasHeader = true)
        {
            // Blank lines are dropped first, so the header is the first non-blank line.
            var lines = (content ?? string.Empty).Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
            var mode = (delimiterMode ?? "auto").Trim().ToLowerInvariant();
            // A space marks "no explicit choice", so a space can never be the delimiter.
            char delimiter = mode switch { "comma" or "," => ',', "semicolon" or ";" => ';', "tab" or "\\t" or "\t" or "tsv" => '\t', "pipe" or "|" => '|', _ => ' ' };
            // Used for "auto" and any unknown mode, including "json". OrderByDescending is stable,
            // so ties go to the earlier entry: tab, then ';', ',', '|'. A line with none of them
            // picks tab.
            if (delimiter == ' ') delimiter = lines.Count == 0 ? ',' : new[] { '\t', ';', ',', '|' }.OrderByDescending(d => lines[0].Count(c => c == d)).First();

            var headers = hasHeader && lines.Count > 0 ? SplitCsvLine(lines[0], delimiter) : new List<string>();
            // Header names are folded to ASCII before matching, so "Bölüm" matches "bolum". With
            // no header or no match the index stays -1 and every section is empty.
            if (categoryCol < 0) categoryCol = headers.FindIndex(h => Regex.IsMatch(TransliterateTurkish(h.Trim()).ToLowerInvariant(), "^(section|category|bolum|kategori)$"));
            var rules = new List<TokenMap>();
            foreach (var line in lines.Skip(hasHeader ? 1 : 0))
            {
                var cells = SplitCsvLine(line, delimiter);
                // Missing or out-of-range columns read as empty.
                string Cell(int i) => i >= 0 && i < cells.Count ? cells[i].Trim() : string.Empty;
                if (Cell(codeCol).Length == 0 && Cell(descCol).Length == 0) continue;
                rules.Add(Rule(Cell(codeCol), Cell(descCol), Cell(categoryCol)));
            }
            var result = Reference(rules, rules.Count == 0 ? "Referans dosyasında kural bulunamadı." : string.Empty);
            result["delimiter"] = delimiter == '\t' ? "tab" : delimiter.ToString();
            result["headers"] = headers;
            return result;
        }

        private static List<string> SplitCsvLine(string line, char delimiter)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                // Inside quotes, a doubled quote is a literal quote. Any other quote toggles
                // quoting wherever it appears and is not kept.
                if (ch == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') quoted = !quoted;
                else if (ch == delimiter && !quoted) { cells.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last cell is always added. A trailing delimiter yields an empty last cell, and
            // an empty line yields one empty cell.
            cells.Add(sb.ToString());
            return cells;
        }

        /// <summary>
        /// Reads a JSON dictionary: objects with code/description/section, lists of them, or
        /// code → description maps; a key holding a list or map names the section of what it holds.
        /// Plain values at the top level are metadata and skipped.
        /// </summary>
        public static TokenMap ParseJsonNamingReference(string content, string sourcePath = null)
        {
            var rules = new List<TokenMap>();
            string error = string.Empty;
            try { CollectJsonRules(Json.Parse(content ?? string.Empty, 128), null, rules); }
            catch (Exception ex) { error = "JSON referans okunamadı: " + ex.Message; }
            return Reference(rules, error.Length == 0 && rules.Count == 0 ? "Referans dosyasında kural bulunamadı." : error);
        }

        private static void CollectJsonRules(object node, string section, List<TokenMap> rules)
        {
            if (node is IDictionary<string, object> map)
            {
                // Takes the first listed key that has a non-empty scalar value; list and map
                // values are ignored.
                string Pick(params string[] keys) => keys.Select(k => map.TryGetValue(k, out var v) && v is not IEnumerable<object> && v is not IDictionary<string, object> ? TurkishText.ToUnicode(v).Trim() : string.Empty).FirstOrDefault(s => s.Length > 0) ?? string.Empty;
                var code = Pick("code", "kod", "abbr");
                // An object with a code becomes one rule. Its other members, nested lists
                // included, are not searched further.
                if (code.Length > 0)
                {
                    var sec = Pick("section", "category", "bolum", "group");
                    rules.Add(Rule(code, Pick("description", "desc", "aciklama", "name", "title"), sec.Length > 0 ? sec : section ?? string.Empty));
                    return;
                }
                foreach (var kv in map)
                {
                    // A nested list or map takes its key as its section, replacing the parent's.
                    // Strings are enumerable, hence the exclusion.
                    if (kv.Value is IDictionary<string, object> || (kv.Value is IEnumerable && kv.Value is not string)) CollectJsonRules(kv.Value, kv.Key, rules);
                    else if (section != null && kv.Value != null) rules.Add(Rule(kv.Key, TurkishText.ToUnicode(kv.Value), section));
                }
            }
            else if (node is IEnumerable list && node is not string)
            {
                // List items inherit the section of the list.
                foreach (var item in list) CollectJsonRules(item, section, rules);
            }
        }

        private static TokenMap Rule(string code, string description, string section) => new TokenMap
        {
            ["code"] = code,
            ["description"] = description,
            ["section"] = section,
            // A rule missing its code or description is shown by the classic "missing only" filter.
            ["is_valid"] = code.Length > 0 && description.Length > 0,
        };

        private static TokenMap Reference(List<TokenMap> rules, string error) => new TokenMap
        {
            ["rules"] = rules,
            ["rule_count"] = rules.Count,
            ["warnings"] = new List<string>(),
            ["error"] = error,
        };

        /// <summary>Reads an embedded resource of this assembly, else the first existing file under the add-in folder or the app base.</summary>
        public static string ReadEmbeddedOrDiskText(string resourceName, params string[] relativePaths)
        {
            var asm = typeof(TemplateControllerRules).Assembly;
            // The embedded resource wins; disk files are read only when it is absent.
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                        return reader.ReadToEnd();
            }
            // Distinct avoids probing the same folder twice when both roots coincide.
            foreach (var root in new[] { Path.GetDirectoryName(asm.Location), AppContext.BaseDirectory }.Where(d => !string.IsNullOrEmpty(d)).Distinct())
                foreach (var rel in relativePaths ?? Array.Empty<string>())
                {
                    var path = Path.Combine(root, rel);
                    if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
                }
            // Returns null, not an empty string, when nothing is found; BundledRules treats both
            // as "no rules".
            return null;
        }

        // ---------- HTML and SVG ----------

        public static string EscapeHtml(string text)
            => (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

        /// <summary>The first rows of a loaded dictionary with its path, count and any error.</summary>
        public static string BuildReferenceTablePreviewHtml(IDictionary<string, object> reference, int maxRows = 8)
        {
            // Only a sequence of TokenMap is read, which the parsers' "rules" lists are; anything
            // else shows zero rules.
            var rules = reference != null && reference.TryGetValue("rules", out var r) && r is IEnumerable<TokenMap> list ? list.ToList() : new List<TokenMap>();
            // The parsers do not set csv_path; it shows only when the caller adds it.
            var sb = new StringBuilder("<div class='nc-ref-preview'><p><strong>" + rules.Count + "</strong> kural · <code>" + EscapeHtml(reference == null ? string.Empty : Text(reference, "csv_path")) + "</code></p>");
            var error = reference == null ? string.Empty : Text(reference, "error");
            if (error.Length > 0) sb.Append("<p class='badge-invalid'>").Append(EscapeHtml(error)).Append("</p>");
            if (reference != null && reference.TryGetValue("warnings", out var w) && w is IEnumerable<string> warnings)
                foreach (var warning in warnings) sb.Append("<p class='badge-warn'>").Append(EscapeHtml(warning)).Append("</p>");
            sb.Append("<table><thead><tr><th>Kod</th><th>Açıklama</th><th>Bölüm</th></tr></thead><tbody>");
            // A negative maxRows shows no rows.
            foreach (var rule in rules.Take(Math.Max(0, maxRows)))
                sb.Append("<tr><td><code>").Append(EscapeHtml(Text(rule, "code"))).Append("</code></td><td>").Append(EscapeHtml(Text(rule, "description"))).Append("</td><td>").Append(EscapeHtml(Text(rule, "section"))).Append("</td></tr>");
            return sb.Append("</tbody></table></div>").ToString();
        }

        /// <summary>The current name with the changed middle struck out and the new middle highlighted.</summary>
        public static string RenderNamingInlineDiffHtml(string current, string suggested)
        {
            var cur = current ?? string.Empty;
            var sug = suggested ?? string.Empty;
            // An empty suggestion shows the current name unmarked.
            if (sug.Length == 0 || string.Equals(cur, sug, StringComparison.Ordinal)) return EscapeHtml(cur);
            int head = 0, tail = 0;
            while (head < cur.Length && head < sug.Length && cur[head] == sug[head]) head++;
            while (tail < cur.Length - head && tail < sug.Length - head && cur[cur.Length - 1 - tail] == sug[sug.Length - 1 - tail]) tail++;
            var oldPart = cur.Substring(head, cur.Length - head - tail);
            var newPart = sug.Substring(head, sug.Length - head - tail);
            return EscapeHtml(sug.Substring(0, head))
                + (oldPart.Length > 0 ? "<span class='diff-tag old'>" + EscapeHtml(oldPart) + "</span>" : string.Empty)
                + (newPart.Length > 0 ? "<span class='diff-tag new'>" + EscapeHtml(newPart) + "</span>" : string.Empty)
                + EscapeHtml(sug.Substring(sug.Length - tail));
        }

        /// <summary>Ring of compliant (green), space-warning (amber) and invalid (red) rows with the compliance rate inside.</summary>
        public static string RenderNamingIso19650DonutSvg(IDictionary<string, object> exec, string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            int total = Int(exec, "total_audited"), warn = Int(exec, "total_space_warnings"), invalid = Int(exec, "total_invalid");
            const double radius = 34, circumference = 2 * Math.PI * radius;
            var sb = new StringBuilder("<svg class='nc-donut-svg' viewBox='0 0 96 96' width='96' height='96' role='img' xmlns='http://www.w3.org/2000/svg' aria-label='"
                + EscapeHtml(isEn ? "ISO 19650 naming compliance" : "ISO 19650 adlandırma uyumu") + "'>");
            sb.Append("<circle cx='48' cy='48' r='34' fill='none' stroke='#cbd5e1' stroke-opacity='0.35' stroke-width='12'/>");
            double offset = 0;
            // Clamped at zero in case warnings and invalid rows together exceed the total.
            foreach (var (count, color) in new[] { (Math.Max(0, total - invalid - warn), "#10b981"), (warn, "#f59e0b"), (invalid, "#ef4444") })
            {
                // With no rows, only the grey track and the percentage are drawn.
                if (total <= 0 || count <= 0) continue;
                // Arc length is proportional to the count. With r = 34 the circumference is about
                // 213.63, so 5 of 10 rows take about 106.81.
                var length = circumference * count / total;
                // The dash draws the segment, then a gap for the rest. The negative offset starts
                // it where the previous segment ended, and rotate(-90) begins the ring at the top.
                // Example with 10 rows, 2 warnings and 3 invalid: green 106.81, amber 42.73 from
                // 106.81, red 64.09 from 149.54.
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<circle cx='48' cy='48' r='34' fill='none' stroke='{0}' stroke-width='12' stroke-dasharray='{1:0.##} {2:0.##}' stroke-dashoffset='{3:0.##}' transform='rotate(-90 48 48)'/>", color, length, circumference - length, -offset));
                offset += length;
            }
            // A missing rate shows "100%", matching the summary for zero rows.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<text x='48' y='53' text-anchor='middle' font-size='15' font-weight='700' fill='currentColor'>{0:0.#}%</text></svg>", Dbl(exec, "overall_compliance_pct", 100.0)));
            return sb.ToString();
        }

        /// <summary>Half-circle gauge of the compliance rate: green from 85%, amber from 60%, red below.</summary>
        public static string RenderNamingIso19650ComplianceGaugeSvg(IDictionary<string, object> exec, string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Clamped so the dash never exceeds the arc or goes negative.
            var pct = Math.Max(0.0, Math.Min(100.0, Dbl(exec, "overall_compliance_pct", 100.0)));
            // Half the circumference of the r = 50 arc, about 157.08. The filled dash is that
            // times the rate; e.g. 72% fills about 113.1, drawn in amber.
            var arc = Math.PI * 50;
            var color = pct >= 85 ? "#10b981" : pct >= 60 ? "#f59e0b" : "#ef4444";
            var label = EscapeHtml(isEn ? "ISO 19650 compliance" : "ISO 19650 uyumu");
            return string.Format(CultureInfo.InvariantCulture,
                "<svg class='nc-gauge-svg' viewBox='0 0 120 70' width='180' height='105' role='img' aria-label='{0}' xmlns='http://www.w3.org/2000/svg'>" +
                "<path d='M10 60 A50 50 0 0 1 110 60' fill='none' stroke='#cbd5e1' stroke-opacity='0.35' stroke-width='10'/>" +
                "<path d='M10 60 A50 50 0 0 1 110 60' fill='none' stroke='{1}' stroke-width='10' stroke-dasharray='{2:0.##} {3:0.##}'/>" +
                "<text x='60' y='52' text-anchor='middle' font-size='16' font-weight='700' fill='currentColor'>{4:0.0}%</text>" +
                "<text x='60' y='68' text-anchor='middle' font-size='7' fill='currentColor'>{0}</text></svg>",
                label, color, arc * pct / 100.0, arc, pct);
        }

        /// <summary>
        /// The studio's rule deck: the [data-prm-key] inputs the page sends with every action (their
        /// values are filled by the page script from the saved options), the reference dictionary
        /// controls and its preview, and the export path.
        /// </summary>
        public static string BuildNamingControllerDeckHtml(IDictionary<string, object> options, IDictionary<string, object> csvData, string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => EscapeHtml(isEn ? en : tr);
            // The label is inserted as is; callers pass it through T, which has already escaped
            // it.
            string Input(string key, string label, string type = "text", string id = null)
                => "<label>" + label + " <input type='" + type + "' data-prm-key='" + key + "'" + (id != null ? " id='" + id + "'" : string.Empty) + "/></label> ";
            string Check(string key, string tr, string en, string id = null)
                => "<label><input type='checkbox' data-prm-key='" + key + "'" + (id != null ? " id='" + id + "'" : string.Empty) + "/>" + T(tr, en) + "</label> ";
            string Button(string action, string tr, string en) => "<button type='button' class='prm-btn' data-prm-action='" + action + "'>" + T(tr, en) + "</button> ";
            string Box(string title, string body) => "<div class='prm-deck-box'><div>" + title + "</div>" + body + "</div>";

            // Inserted as markup, without escaping.
            var preview = csvData != null ? Text(csvData, "preview_html") : string.Empty;
            var boxes =
                Box(T("Adlandırma Kuralları", "Naming Rules"),
                    Input("naming_prefix", T("Önek", "Prefix")) +
                    "<label>" + T("Ayraç", "Separator") + " <select data-prm-key='separator'><option value='_'>_</option><option value='-'>-</option><option value='.'>.</option><option value=' '>( )</option></select></label> " +
                    Check("ascii_only", "Yalnız ASCII", "ASCII only") + Check("allow_spaces", "Boşluğa uyarıyla izin ver", "Allow spaces with warning") +
                    Check("strip_copy", "Kopya eklerini temizle", "Strip copy suffixes") + Check("enforce_upper", "Büyük harf", "Upper case") +
                    Input("find_text", T("Bul", "Find")) + Input("replace_text", T("Değiştir", "Replace")) + Check("live_audit", "Canlı denetim", "Live audit", "prmNcLiveAudit")) +
                Box(T("Kapsam", "Scope"),
                    Check("cat_families", "Family", "Families") + Check("cat_walltypes", "Sistem tipleri", "System types") + Check("cat_materials", "Malzemeler", "Materials") +
                    Check("cat_views", "Görünüşler", "Views") + Check("cat_sheets", "Paftalar", "Sheets") + Check("cat_levels", "Katlar", "Levels")) +
                Box(T("Referans Sözlük", "Reference Dictionary"),
                    "<label>" + T("Hazır sözlük", "Preset") + " <select data-prm-key='reference_preset'><option value='custom'>ISO 19650 (REFXX … IMGT-0010) / " + T("özel dosya", "custom file") +
                    "</option><option value='bundled_templates_json'>templates.json (UniFormat)</option><option value='bundled_conventions_json'>naming_conventions.json</option></select></label> " +
                    Input("csv_path", T("Dosya yolu", "File path"), "text", "prmNcCsvPath") + "<input type='file' id='prmNcFileInput' accept='.csv,.tsv,.txt,.json'/> " +
                    "<label>" + T("Ayırıcı", "Delimiter") + " <select data-prm-key='csv_delimiter'><option value='auto'>auto</option><option value='comma'>,</option><option value='semicolon'>;</option><option value='tab'>tab</option><option value='json'>json</option></select></label> " +
                    Input("code_col", T("Kod sütunu", "Code column"), "number") + Input("desc_col", T("Açıklama sütunu", "Description column"), "number") + Input("category_col", T("Bölüm sütunu", "Section column"), "number") +
                    Check("csv_has_header", "Başlık satırı var", "Has header row") + Check("use_csv_mapping", "Sözlük eşleştirmesini uygula", "Apply dictionary mapping") +
                    Button("browse_csv", "Sözlüğü Yükle", "Load Dictionary") + Button("preview_csv", "Önizle", "Preview") + Button("apply_csv_mapping", "Eşleştir", "Apply Mapping") +
                    "<div id='prmNcCsvPreviewBox'>" + preview + "</div>") +
                Box(T("Dışa Aktarım", "Export"), Input("export_path", T("Kayıt yolu", "Export path"), "text", "prmNcExportPath") + Button("browse_export", "Yolu Ayarla", "Set Path"));
            var actions = Button("validate_all", "Projeyi Tara & Doğrula", "Scan & Validate Project")
                + "<button type='button' class='prm-btn' onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('fix_all')\">" + T("Dry-Run Önizle", "Dry-Run Preview") + "</button>";
            return Veltavex.Shared.Studio.ThemeShell.BuildDeckCardWrapper("naming_controller",
                isEn ? "Template & Naming Controller" : "Şablon & Adlandırma Denetimi",
                isEn ? "ISO 19650 / UniFormat / MasterFormat naming rules and reference dictionary" : "ISO 19650 / UniFormat / MasterFormat adlandırma kuralları ve referans sözlük",
                boxes, actions);
        }

        private static string Text(IDictionary<string, object> data, string key)
            => data != null && data.TryGetValue(key, out var v) && v != null ? TurkishText.ToUnicode(v) : string.Empty;

        /// <summary>
        /// Convert.ToInt32 throws on a value that is not numeric.
        /// </summary>
        private static int Int(IDictionary<string, object> data, string key)
            => data != null && data.TryGetValue(key, out var v) && v != null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;

        private static double Dbl(IDictionary<string, object> data, string key, double fallback)
            => data != null && data.TryGetValue(key, out var v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : fallback;
    }
}
