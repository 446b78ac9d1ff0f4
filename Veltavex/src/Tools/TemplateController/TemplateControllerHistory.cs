/*
 * Keeps a per-model JSON history of compliance snapshots and rename rollback batches, and offers
 * helpers that export rollback rows as CSV, draw a compliance trend sparkline and match element
 * names against a reference dictionary of codes. Both append methods reload the whole file through
 * LoadHistory, add one record, drop the oldest beyond a cap and write back through SaveHistory. A
 * load that threw skips the write, so the existing file is left as it was. BuildRollbackEntries
 * produces the rows that AppendRollbackBatch stores and ExportRollbackCsv writes. Rows are plain
 * mutable dictionaries, and ApplyReferenceDictionaryMapping writes its results back into them in
 * place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.TemplateController
{
    /// <summary>
    /// Naming-history snapshots / rollback persistence, compliance-trend SVG,
    /// reference-dictionary code mapping, and rollback CSV export.
    /// Pure data helpers — no Revit API dependencies.
    /// </summary>
    public static class TemplateControllerHistory
    {
        /// <summary>
        /// Each append keeps only the newest snapshots; with 31 stored, Skip(1) keeps the last 30.
        /// </summary>
        private const int MaxSnapshots = 30;
        /// <summary>
        /// The same cap rule applies to rollback batches; 16 batches become the newest 15.
        /// </summary>
        private const int MaxRollbacks = 15;
        /// <summary>
        /// Runs only on folded text, which is already lower-case and transliterated, so any
        /// character outside a-z and 0-9 acts as a separator.
        /// </summary>
        private static readonly Regex TokenSplitRegex = new Regex("[^a-z0-9]+", RegexOptions.Compiled);

        /// <summary>
        /// Characters other than letters, digits, '_' and '-' become '_', the result stops at 64
        /// characters, and outer underscores are trimmed. For example, " My Model/2 " trims to "My
        /// Model/2" and becomes "My_Model_2.json". A key made only of symbols, such as "///",
        /// becomes "___", trims to empty and falls back to the default name.
        /// </summary>
        public static string DefaultHistoryPath(string modelKey)
        {
            var raw = string.IsNullOrWhiteSpace(modelKey) ? "Revit_BIM_Model" : modelKey.Trim();
            var sb = new StringBuilder();
            foreach (var ch in raw)
            {
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
                // The check runs after the append, so the loop stops once the 64th character is
                // in.
                if (sb.Length >= 64) break;
            }
            var safe = sb.ToString().Trim('_');
            if (safe.Length == 0) safe = "Revit_BIM_Model";
            return Path.Combine(UserConfig.UserDirectory("TemplateControllerHistory"), safe + ".json");
        }

        /// <summary>
        /// Discards the failure flag, so read-only callers see the same empty history for a
        /// missing, blank or unreadable file.
        /// </summary>
        public static Dictionary<string, object> LoadHistory(string historyPath) => LoadHistory(historyPath, out _);

        /// <summary>
        /// Both "snapshots" and "rollbacks" are always present in the result, so callers index them
        /// without checks; failed is set only when an exception is thrown.
        /// </summary>
        private static Dictionary<string, object> LoadHistory(string historyPath, out bool failed)
        {
            failed = false;
            var empty = new Dictionary<string, object>
            {
                ["snapshots"] = new List<Dictionary<string, object>>(),
                ["rollbacks"] = new List<Dictionary<string, object>>()
            };
            // A missing file is normal on first use and is not flagged, so the first append
            // creates it.
            if (string.IsNullOrWhiteSpace(historyPath) || !File.Exists(historyPath)) return empty;
            try
            {
                var raw = File.ReadAllText(historyPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(raw)) return empty;
                // Unreadable, non-object or failing JSON all yield empty history rather than an
                // error; an unreadable or failing file is flagged so that no append overwrites it.
                var data = Json.Parse(raw, 128) as IDictionary<string, object>;
                if (data == null) return empty;
                // ToDictList copies every row into a new ordinal-keyed dictionary, so the returned
                // lists share no row objects with the parsed JSON.
                var rollbacks = ToDictList(data.TryGetValue("rollbacks", out var rb) ? rb : null);
                // Each batch's entries are read back as rows too, so rollback and its CSV export
                // find them after a reload.
                foreach (var batch in rollbacks)
                    if (batch.TryGetValue("entries", out var en)) batch["entries"] = ToDictList(en);
                // Only these two lists are carried over, so any other top-level key in the file is
                // gone after the next save.
                return new Dictionary<string, object>
                {
                    ["snapshots"] = ToDictList(data.TryGetValue("snapshots", out var sn) ? sn : null),
                    ["rollbacks"] = rollbacks
                };
            }
            catch
            {
                failed = true;
                return empty;
            }
        }

        /// <summary>
        /// Counts come from total_audited, total_valid, total_invalid and total_fixable, and
        /// missing or non-numeric values become 0. A missing percentage counts as 100, and the
        /// value is rounded to one decimal. The trimmed list is returned even when the save is
        /// skipped.
        /// </summary>
        public static List<Dictionary<string, object>> AppendComplianceSnapshot(
            IDictionary<string, object> execHealth,
            string historyPath,
            string modelTitle = "Revit BIM Model",
            string actionName = "audit")
        {
            var history = LoadHistory(historyPath, out var loadFailed);
            var snapshots = ToDictList(history["snapshots"]);
            // A null health record still yields a snapshot, with zero counts and 100 percent.
            var eh = execHealth ?? new Dictionary<string, object>();
            // Local time is formatted with the invariant culture, so the stored text does not
            // depend on the user's locale.
            var snapshot = new Dictionary<string, object>
            {
                ["timestamp_iso"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["model_title"] = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim(),
                ["action"] = string.IsNullOrWhiteSpace(actionName) ? "audit" : actionName.Trim(),
                ["total_audited"] = ToInt(eh, "total_audited"),
                ["compliant_count"] = ToInt(eh, "total_valid"),
                ["invalid_count"] = ToInt(eh, "total_invalid"),
                ["fixable_count"] = ToInt(eh, "total_fixable"),
                ["overall_compliance_pct"] = Math.Round(ToDouble(eh, "overall_compliance_pct", 100.0), 1)
            };
            snapshots.Add(snapshot);
            if (snapshots.Count > MaxSnapshots)
                snapshots = snapshots.Skip(snapshots.Count - MaxSnapshots).ToList();
            history["snapshots"] = snapshots;
            // If the file existed but failed to load, it is left untouched, and the returned list
            // then holds only the new snapshot.
            if (!loadFailed)
                SaveHistory(historyPath, history);
            return snapshots;
        }

        /// <summary>
        /// Every entry is rebuilt from five text fields. Rows with no element_id or no old_name are
        /// dropped, since a restore would then have no target or no value.
        /// </summary>
        public static List<Dictionary<string, object>> AppendRollbackBatch(
            IEnumerable<IDictionary<string, object>> rollbackEntries,
            string historyPath,
            string actionName,
            string transactionName)
        {
            var history = LoadHistory(historyPath, out var loadFailed);
            var rollbacks = ToDictList(history["rollbacks"]);
            var entries = (rollbackEntries ?? Enumerable.Empty<IDictionary<string, object>>())
                .Select(r => new Dictionary<string, object>
                {
                    ["element_id"] = Text(r, "element_id"),
                    ["old_name"] = Text(r, "old_name"),
                    ["new_name"] = Text(r, "new_name"),
                    ["section"] = Text(r, "section"),
                    ["category"] = Text(r, "category")
                })
                .Where(r => Text(r, "element_id").Length > 0 && Text(r, "old_name").Length > 0)
                .ToList();
            // When no entry survives, nothing is written and the stored batches are returned
            // unchanged.
            if (entries.Count == 0) return rollbacks;

            // batch_id is UTC time down to the millisecond, while timestamp_iso is local time for
            // display.
            rollbacks.Add(new Dictionary<string, object>
            {
                ["batch_id"] = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture),
                ["timestamp_iso"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["action"] = string.IsNullOrWhiteSpace(actionName) ? "batch_rename" : actionName.Trim(),
                ["transaction_name"] = string.IsNullOrWhiteSpace(transactionName) ? "Veltavex Rename" : transactionName.Trim(),
                ["count"] = entries.Count,
                ["entries"] = entries
            });
            if (rollbacks.Count > MaxRollbacks)
                rollbacks = rollbacks.Skip(rollbacks.Count - MaxRollbacks).ToList();
            history["rollbacks"] = rollbacks;
            if (!loadFailed)
                SaveHistory(historyPath, history);
            return rollbacks;
        }

        /// <summary>
        /// Joins a map of element id to previous name with candidate rows, which supply the new
        /// name, section and category. A candidate's key is its element_id, or its id when that is
        /// empty. Map pairs with a blank key or blank name are skipped. An id with no candidate
        /// still yields an entry, with empty new_name, section and category.
        /// </summary>
        public static List<Dictionary<string, object>> BuildRollbackEntries(
            IDictionary<string, string> rollbackMap,
            IEnumerable<IDictionary<string, object>> candidates)
        {
            var byId = new Dictionary<string, IDictionary<string, object>>(StringComparer.Ordinal);
            if (candidates != null)
            {
                foreach (var row in candidates)
                {
                    var elementId = Text(row, "element_id");
                    if (elementId.Length == 0) elementId = Text(row, "id");
                    // On duplicate ids the first candidate row is kept.
                    if (elementId.Length > 0 && !byId.ContainsKey(elementId)) byId[elementId] = row;
                }
            }
            var entries = new List<Dictionary<string, object>>();
            if (rollbackMap == null) return entries;
            foreach (var kv in rollbackMap)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                byId.TryGetValue(kv.Key, out var row);
                entries.Add(new Dictionary<string, object>
                {
                    ["element_id"] = kv.Key,
                    ["old_name"] = kv.Value,
                    ["new_name"] = row != null ? Text(row, "suggested_name") : string.Empty,
                    ["section"] = row != null ? Text(row, "section") : string.Empty,
                    ["category"] = row != null ? Text(row, "category") : string.Empty
                });
            }
            return entries;
        }

        /// <summary>
        /// A given path with another extension is switched to .csv, so "out.txt" becomes "out.csv"
        /// and "out" also becomes "out.csv". A blank path becomes a timestamped file in the reports
        /// directory. The path actually written is returned.
        /// </summary>
        public static string ExportRollbackCsv(IEnumerable<IDictionary<string, object>> rollbackEntries, string exportPath = null)
        {
            var entries = (rollbackEntries ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            var path = (exportPath ?? string.Empty).Trim();
            if (path.Length > 0 && !string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase))
                path = Path.ChangeExtension(path, ".csv");
            if (string.IsNullOrEmpty(path))
            {
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                path = Path.Combine(UserConfig.UserDirectory("reports"), "Naming_Rollback_" + stamp + ".csv");
            }
            var sb = new StringBuilder();
            sb.AppendLine("ElementId,Section,Category,PreviousName,AppliedName");
            foreach (var row in entries)
            {
                sb.AppendLine(string.Join(",",
                    CsvCell(Text(row, "element_id")),
                    CsvCell(Text(row, "section")),
                    CsvCell(Text(row, "category")),
                    CsvCell(Text(row, "old_name")),
                    CsvCell(Text(row, "new_name"))));
            }
            // Encoding.GetBytes emits no byte order mark, so the UTF-8 preamble is copied in front
            // of the body by hand.
            var bom = Encoding.UTF8.GetPreamble();
            var body = Encoding.UTF8.GetBytes(sb.ToString());
            var buf = new byte[bom.Length + body.Length];
            Buffer.BlockCopy(bom, 0, buf, 0, bom.Length);
            Buffer.BlockCopy(body, 0, buf, bom.Length, body.Length);
            // Unlike SaveHistory, nothing here catches a write failure, so it reaches the caller.
            UserConfig.AtomicWriteBytes(path, buf);
            return path;
        }

        /// <summary>
        /// Plots snapshots in list order and returns an HTML note instead of an SVG when there are
        /// none. Only "en" selects English text; any other value gives Turkish.
        /// </summary>
        public static string BuildComplianceSparklineSvg(IEnumerable<IDictionary<string, object>> snapshots, string lang = "tr")
        {
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var snaps = (snapshots ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            if (snaps.Count == 0)
            {
                var emptyMsg = isEn
                    ? "No historical compliance snapshots yet — run an audit or batch rename to record trend data."
                    : "Henüz kayıtlı uyum geçmişi yok — trend grafiği için denetim çalıştırın veya toplu adlandırma uygulayın.";
                return "<div class='nc-empty-note'>" + TemplateControllerRules.EscapeHtml(emptyMsg) + "</div>";
            }

            // The plot area starts at 14 from the left and 12 from the top, so x runs 14..346 and
            // y runs 12..64. The dashed lines at 12 and 38 mark 100 and 50 percent, and the solid
            // line at 64 marks 0.
            const double w = 332.0, h = 52.0;
            // Scores are clamped to 0..100, and a missing value plots as 100.
            var scores = snaps.Select(s => Math.Max(0.0, Math.Min(100.0, ToDouble(s, "overall_compliance_pct", 100.0)))).ToList();
            // A single snapshot is doubled so the line has two points and spans the full width.
            if (scores.Count == 1) scores.Add(scores[0]);
            var points = new List<string>(scores.Count);
            double lastX = 14.0, lastY = 12.0 + h;
            for (var i = 0; i < scores.Count; i++)
            {
                // With three scores x is 14, 180 and 346; a score of 75 gives y = 12 + 52 * 25 /
                // 100 = 25.
                var x = 14.0 + w * i / Math.Max(1, scores.Count - 1);
                var y = 12.0 + h * (100.0 - scores[i]) / 100.0;
                points.Add(x.ToString("0.0", CultureInfo.InvariantCulture) + "," + y.ToString("0.0", CultureInfo.InvariantCulture));
                lastX = x; lastY = y;
            }
            // The color follows the newest snapshot's unclamped value: 90 gives green, 70 amber
            // and 59.9 red.
            var latest = snaps[snaps.Count - 1].TryGetValue("overall_compliance_pct", out var lp)
                ? ToDouble(snaps[snaps.Count - 1], "overall_compliance_pct", 100.0) : scores[scores.Count - 1];
            var color = latest >= 85 ? "#10b981" : latest >= 60 ? "#f59e0b" : "#ef4444";
            var pointsCsv = string.Join(" ", points);
            // Closes the area under the line by dropping from the last point to the 0 percent
            // baseline and back to the first x.
            var polygon = 14.0.ToString("0.0", CultureInfo.InvariantCulture) + "," + (12.0 + h).ToString("0.0", CultureInfo.InvariantCulture) + " " +
                          pointsCsv + " " + lastX.ToString("0.0", CultureInfo.InvariantCulture) + "," + (12.0 + h).ToString("0.0", CultureInfo.InvariantCulture);
            var aria = isEn
                ? $"ISO 19650 compliance trend sparkline across {snaps.Count} runs"
                : $"{snaps.Count} denetim boyunca ISO 19650 uyum trendi";
            return
$"<svg class='nc-sparkline-svg' viewBox='0 0 360 76' width='100%' height='76' role='img' aria-label='{TemplateControllerRules.EscapeHtml(aria)}' xmlns='http://www.w3.org/2000/svg'>\n" +
$"  <line x1='14' y1='12' x2='346' y2='12' stroke='currentColor' stroke-opacity='0.12' stroke-dasharray='3 3' />\n" +
$"  <line x1='14' y1='38' x2='346' y2='38' stroke='currentColor' stroke-opacity='0.12' stroke-dasharray='3 3' />\n" +
$"  <line x1='14' y1='64' x2='346' y2='64' stroke='currentColor' stroke-opacity='0.2' />\n" +
$"  <polygon points='{polygon}' fill='{color}' fill-opacity='0.14' />\n" +
$"  <polyline points='{pointsCsv}' fill='none' stroke='{color}' stroke-width='2.4' stroke-linecap='round' stroke-linejoin='round' />\n" +
$"  <circle cx='{lastX.ToString("0.0", CultureInfo.InvariantCulture)}' cy='{lastY.ToString("0.0", CultureInfo.InvariantCulture)}' r='4' fill='{color}' />\n" +
$"</svg>";
        }

        /// <summary>
        /// Clears the reference fields on every row, builds keywords from csvData["rules"], then
        /// matches each row in two stages. The first looks for the folded anchor as a whole word in
        /// the name, and the longest anchor wins. If that finds nothing, rules are scored by shared
        /// tokens. Matched rows get the code, description and a reason note. Matched rows that are
        /// not already valid also get a proposed name. Returns the number of matched rows.
        /// </summary>
        public static int ApplyReferenceDictionaryMapping(
            IList<Dictionary<string, object>> rows,
            IDictionary<string, object> csvData,
            string prefix,
            string separator,
            bool asciiOnly,
            string findText,
            string replaceText,
            bool stripCopy,
            bool enforceUpper,
            string lang = "tr")
        {
            if (rows == null || rows.Count == 0) return 0;
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // The reset runs before the rules are checked, so a missing rules list still clears
            // earlier results.
            foreach (var row in rows) { row["ref_matched"] = false; row["ref_code"] = string.Empty; row["ref_description"] = string.Empty; }
            if (csvData == null || !csvData.TryGetValue("rules", out var rulesRaw) || !(rulesRaw is IEnumerable rulesEnum)) return 0;
            var keywords = new List<(string Code, string Description, string Section, string Folded, HashSet<string> Tokens)>();
            foreach (var item in rulesEnum)
            {
                if (!(item is IDictionary<string, object> rule)) continue;
                var code = Text(rule, "code").Trim();
                var desc = Text(rule, "description").Trim();
                var section = Text(rule, "section").Trim();
                // A rule needs a code or a description of at least two characters to be kept.
                if (code.Length < 2 && desc.Length < 2) continue;
                // The code, or the description when the code is empty, becomes both the match
                // anchor and the stored Code.
                var anchor = code.Length > 0 ? code : desc;
                var folded = Fold(anchor);
                var tokens = ExtractKeywordTokens(desc + " " + code);
                if (tokens.Count == 0 && folded.Length < 3) continue;
                keywords.Add((anchor, desc, section, folded, tokens));
            }
            if (keywords.Count == 0) return 0;
            var sep = string.IsNullOrEmpty(separator) ? "_" : separator;
            var pref = (prefix ?? string.Empty).Trim();
            var matched = 0;
            foreach (var row in rows)
            {
                var current = Text(row, "current_name");
                var category = Text(row, "category");
                var kind = Text(row, "element_kind");
                var section = Text(row, "section");
                var isValid = row.TryGetValue("is_valid", out var vRaw) && vRaw is bool vb && vb;
                var curFold = Fold(current);
                var curTokens = ExtractKeywordTokens(current);
                var catTokens = ExtractKeywordTokens(category + " " + kind);

                (string Code, string Description, string Section, string Folded, HashSet<string> Tokens)? foldedHit = null;
                // Holds the length of the longest anchor found; on equal lengths the earlier rule
                // is kept.
                var bestCode = 0;
                foreach (var kw in keywords)
                {
                    // Underscores and spaces count as boundaries, so "wall" is found in
                    // "ext_wall_01" but not in "drywall".
                    if (kw.Folded.Length < 3 || !ContainsBoundedToken(curFold, kw.Folded)) continue;
                    if (kw.Folded.Length > bestCode) { foldedHit = kw; bestCode = kw.Folded.Length; }
                }
                (string Code, string Description, string Section, string Folded, HashSet<string> Tokens)? hit = foldedHit;
                if (hit == null)
                {
                    // This stage runs only when no anchor appears whole in the name; it keeps the
                    // best and second-best scores.
                    var bestScore = 0; var secondScore = 0;
                    (string Code, string Description, string Section, string Folded, HashSet<string> Tokens)? best = null;
                    foreach (var kw in keywords)
                    {
                        var tokenHits = 0;
                        foreach (var t in curTokens) if (kw.Tokens.Contains(t)) tokenHits++;
                        if (tokenHits == 0) continue;
                        var catHits = 0;
                        foreach (var t in catTokens) if (kw.Tokens.Contains(t)) catHits++;
                        var sectionSignal = !string.IsNullOrEmpty(kw.Section) &&
                            (Fold(kw.Section).IndexOf(Fold(category), StringComparison.Ordinal) >= 0 ||
                             Fold(section).IndexOf(Fold(kw.Section), StringComparison.Ordinal) >= 0) ? 1 : 0;
                        // Each shared name token counts 2, each category or kind token 1, and a
                        // section relation 1. One name hit plus one category hit scores 3 and
                        // passes. A lone name hit scores 2 and passes only if the shared token has
                        // four or more characters.
                        var score = tokenHits * 2 + catHits + sectionSignal;
                        var unique = tokenHits == 1 && curTokens.Any(t => t.Length >= 4 && kw.Tokens.Contains(t));
                        if (score < 3 && !unique) continue;
                        // A score equal to the best does not replace it but does raise
                        // secondScore, which makes a tie.
                        if (score > bestScore) { secondScore = bestScore; bestScore = score; best = kw; }
                        else if (score > secondScore) secondScore = score;
                    }
                    // If the top two scores tie, for example two rules both at 4, the row stays
                    // unmatched.
                    if (best == null || bestScore == secondScore) continue;
                    hit = best;
                }

                row["ref_matched"] = true;
                row["ref_code"] = hit.Value.Code;
                row["ref_description"] = hit.Value.Description;
                matched++;
                AppendReasonNote(row, isEn
                    ? "Reference code matched [" + hit.Value.Code + "]: " + hit.Value.Description
                    : "Referans kod doğrulandı [" + hit.Value.Code + "]: " + hit.Value.Description);
                // Valid rows keep their name; only the reference fields and the note change.
                if (isValid) continue;

                // The proposal is prefix, code, then the category abbreviation for Family or *Type
                // kinds, then description, all joined by sep. The description is the base name
                // split on '_', without code parts or the abbreviation. A base of "W_01_Exterior"
                // with code "W-01" leaves "Exterior". If every word is removed, the whole base is
                // used.
                var abbr = TemplateControllerRules.ExpectedCategoryAbbreviation(category);
                var baseCore = TemplateControllerRules.SanitizeSuffix(stripCopy ? TemplateControllerRules.StripCopySuffix(current) : current, category);
                var codeParts = hit.Value.Code.ToUpperInvariant().Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
                var descWords = baseCore.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => !codeParts.Contains(p, StringComparer.OrdinalIgnoreCase) && !string.Equals(p, abbr, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var description = descWords.Count > 0 ? string.Join(sep, descWords) : baseCore;
                var builder = new StringBuilder();
                // Trailing separators are trimmed from the prefix, so "ABC_" with sep "_" adds
                // "ABC_" rather than "ABC__".
                if (pref.Length > 0) builder.Append(pref.TrimEnd('_', '-', '.', ' ')).Append(sep);
                builder.Append(hit.Value.Code.Trim());
                if (!string.IsNullOrEmpty(abbr) && (kind == "Family" || kind.EndsWith("Type", StringComparison.Ordinal))) builder.Append(sep).Append(abbr);
                if (!string.IsNullOrEmpty(description)) builder.Append(sep).Append(description);
                // A blank result leaves any earlier suggested_name and correct_name in place.
                var proposed = TemplateControllerRules.ApplyNamingTransforms(builder.ToString(), current, findText, replaceText, stripCopy, enforceUpper, asciiOnly);
                if (!string.IsNullOrWhiteSpace(proposed))
                {
                    row["suggested_name"] = proposed;
                    row["correct_name"] = proposed;
                }
                // This text differs from the first note, so both are appended; only an exact
                // repeat is skipped.
                AppendReasonNote(row, isEn
                    ? "Reference dictionary match [" + hit.Value.Code + "]: " + hit.Value.Description
                    : "Referans sözlük eşleşmesi [" + hit.Value.Code + "]: " + hit.Value.Description);
            }
            return matched;
        }

        /// <summary>
        /// Any failure to create the directory, serialize or write is swallowed, so the in-memory
        /// result stands even when nothing is saved.
        /// </summary>
        private static void SaveHistory(string historyPath, IDictionary<string, object> history)
        {
            if (string.IsNullOrWhiteSpace(historyPath)) return;
            try
            {
                var dir = Path.GetDirectoryName(historyPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                UserConfig.AtomicWrite(historyPath, Json.Serialize(history, false, 2));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts any non-string enumerable. Generic and non-generic dictionaries are copied, and
        /// other items are dropped. Non-generic keys are converted to text through TurkishText.
        /// </summary>
        private static List<Dictionary<string, object>> ToDictList(object raw)
        {
            var output = new List<Dictionary<string, object>>();
            // A string is itself enumerable, as characters, so it is excluded explicitly.
            if (!(raw is IEnumerable e) || raw is string) return output;
            foreach (var item in e)
            {
                if (item is IDictionary<string, object> typed)
                    output.Add(new Dictionary<string, object>(typed, StringComparer.Ordinal));
                else if (item is IDictionary legacy)
                {
                    var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (DictionaryEntry de in legacy)
                        copy[TurkishText.ToUnicode(de.Key, repairMojibake: true)] = de.Value;
                    output.Add(copy);
                }
            }
            return output;
        }

        /// <summary>
        /// A note already contained in the reason is not added again. The same combined text goes
        /// to reason and validation_message, so the two stay equal.
        /// </summary>
        private static void AppendReasonNote(IDictionary<string, object> row, string note)
        {
            var existing = Text(row, "reason");
            if (existing.IndexOf(note, StringComparison.Ordinal) >= 0) return;
            var combined = string.IsNullOrWhiteSpace(existing) ? note : existing + " | " + note;
            row["reason"] = combined;
            row["validation_message"] = combined;
        }

        /// <summary>
        /// Keeps pieces of three or more characters; "Ext. Wall 200mm" folds to "ext. wall 200mm"
        /// and yields ext, wall and 200mm.
        /// </summary>
        private static HashSet<string> ExtractKeywordTokens(string raw)
        {
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            var folded = Fold(raw);
            if (folded.Length == 0) return tokens;
            foreach (var piece in TokenSplitRegex.Split(folded))
                if (piece.Length >= 3) tokens.Add(piece);
            return tokens;
        }

        /// <summary>
        /// Rule text and element names pass through the same repair, trim, transliteration and
        /// invariant lower-casing, so both are compared in one form.
        /// </summary>
        private static string Fold(string raw)
        {
            var text = TurkishText.ToUnicode(raw, repairMojibake: true).Trim();
            return text.Length == 0 ? string.Empty : TemplateControllerRules.TransliterateTurkish(text).ToLowerInvariant();
        }

        /// <summary>
        /// Every occurrence is checked, not only the first: in "wallpaper_wall", "wall" fails at 0
        /// because 'p' follows, then passes at 10.
        /// </summary>
        private static bool ContainsBoundedToken(string haystack, string token)
        {
            for (var idx = haystack.IndexOf(token, StringComparison.Ordinal); idx >= 0; idx = haystack.IndexOf(token, idx + 1, StringComparison.Ordinal))
            {
                var leftOk = idx == 0 || !char.IsLetterOrDigit(haystack[idx - 1]);
                var afterIdx = idx + token.Length;
                var rightOk = afterIdx >= haystack.Length || !char.IsLetterOrDigit(haystack[afterIdx]);
                if (leftOk && rightOk) return true;
            }
            return false;
        }

        /// <summary>
        /// A missing key or null value gives an empty string; any other value goes through
        /// TurkishText.ToUnicode.
        /// </summary>
        private static string Text(IDictionary<string, object> data, string key)
        {
            if (!data.TryGetValue(key, out var v) || v == null) return string.Empty;
            return TurkishText.ToUnicode(v, repairMojibake: true);
        }

        /// <summary>
        /// Any conversion failure returns the fallback, so "abc" gives 0; a double 2.5 converts to
        /// 2 because Convert rounds half to even.
        /// </summary>
        private static int ToInt(IDictionary<string, object> data, string key, int fallback = 0)
        {
            if (!data.TryGetValue(key, out var v) || v == null) return fallback;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Non-numeric text returns the fallback instead of throwing.
        /// </summary>
        private static double ToDouble(IDictionary<string, object> data, string key, double fallback = 0.0)
        {
            if (!data.TryGetValue(key, out var v) || v == null) return fallback;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Every cell is quoted and inner quotes are doubled, so a"b becomes "a""b" and an empty
        /// value becomes "".
        /// </summary>
        private static string CsvCell(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
