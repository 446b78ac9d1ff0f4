/*
 * Pure in-memory helpers that turn caller-supplied records into audit results, CSV row
 * dictionaries, SVG summary strips and a sequential wall-numbering plan. Host and hosted rating
 * pairs go through AuditHostToHostedFireAndAcousticConsistency, and hosted type and transfer
 * preview records become string-keyed rows for a CSV writer. Numbering runs
 * NormalizeSequentialOptions, then BuildSequentialWallNumberingPlan, which sorts candidates,
 * issues per-group counters and formats codes with FormatSequentialWallCode into snapshots.
 * ValidateAndApplyInMemorySequentialPlan must come after that: it re-checks each snapshot's Before
 * value against the current records before writing After values. ParseSelectionTokens stands apart
 * and pulls numeric ids out of pasted text or nested collections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallMarkTo
{
    /// <summary>
    /// Pure math and helper algorithms for Wall Mark TO (Wall Mark &amp; Hosted Marking).
    /// Has NO direct dependency on the Revit API (in-memory only) and can therefore be
    /// unit-tested without Revit.
    ///
    /// Scope of this part:
    ///   - AuditHostToHostedFireAndAcousticConsistency
    ///   - ExportWallMarkCsvRows (Hosted Type summary)
    ///   - RenderWallMarkTransferGaugeSvg, RenderWallMarkTransferProgressGaugeSvg
    ///   - ParseSelectionTokens (selection tokenizer)
    ///   - BuildSequentialWallNumberingPlan (in-memory wall numbering)
    ///   - FormatSequentialWallCode (single-wall code)
    ///   - ValidateAndApplyInMemorySequentialPlan (in-memory validate+apply, no Revit)
    ///   - ExportTransferPreviewCsvRows, ExportSequentialPlanCsvRows (CSV row builders)
    /// </summary>
    public static partial class WallMarkMath
    {
        // ---------------------------------------------------------------------
        // Host-to-Hosted Acoustic / Fire Consistency Summary
        // ---------------------------------------------------------------------

        /// <summary>
        /// Audits rating consistency between Host Walls and Hosted items. NO Revit calls.
        ///
        /// Input pairRecords: the caller performs the Revit side (reads hosted fire
        /// rating + the related wall's fire/acoustic value). This function is the pure
        /// comparison step.
        ///
        /// Returns: inspected_count, mismatch_count, missing_hosted_rating_count,
        /// mismatches (list of dictionaries with Host/hosted fields). Human-readable
        /// strings are Turkish.
        /// </summary>
        public static Dictionary<string, object> AuditHostToHostedFireAndAcousticConsistency(
            IEnumerable<IDictionary<string, object>> pairRecords)
        {
            // A null input is treated as an empty sequence. Materializing it into a list lets
            // inspected_count report the number of pairs without enumerating the source a second
            // time.
            var pairs = (pairRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            var mismatches = new List<object>();
            // Counts missing-rating findings, not pairs. A pair whose wall has both fire and
            // acoustic values while its hosted item has neither adds 2 here and 2 entries to
            // mismatches.
            int missingHostedRating = 0;

            foreach (var p in pairs)
            {
                // Absent keys fall back to an empty string before TurkishText.ToUnicode. Ids and
                // category are kept as converted, while the four rating values are trimmed, so
                // whitespace-only ratings test as empty below.
                string wallId = TurkishText.ToUnicode(p.TryGetValue("host_wall_id", out var w) ? w : string.Empty, true);
                string hostedId = TurkishText.ToUnicode(p.TryGetValue("hosted_id", out var hi) ? hi : string.Empty, true);
                string hostedCat = TurkishText.ToUnicode(p.TryGetValue("hosted_category", out var hc) ? hc : string.Empty, true);
                string wallFire = TurkishText.ToUnicode(p.TryGetValue("wall_fire_rating", out var wf) ? wf : string.Empty, true).Trim();
                string hostedFire = TurkishText.ToUnicode(p.TryGetValue("hosted_fire_rating", out var hf) ? hf : string.Empty, true).Trim();
                string wallAcou = TurkishText.ToUnicode(p.TryGetValue("wall_acoustic_rating", out var wa) ? wa : string.Empty, true).Trim();
                string hostedAcou = TurkishText.ToUnicode(p.TryGetValue("hosted_acoustic_rating", out var ha) ? ha : string.Empty, true).Trim();

                // Fire rating check
                if (!string.IsNullOrEmpty(wallFire) && string.IsNullOrEmpty(hostedFire))
                {
                    missingHostedRating++;
                    mismatches.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["host_wall_id"] = wallId,
                        ["hosted_id"] = hostedId,
                        ["hosted_category"] = hostedCat,
                        ["check_type"] = "FIRE_RATING_MISSING",
                        ["wall_value"] = wallFire,
                        ["hosted_value"] = "(Boş)",
                        ["message_tr"] = "Yangın dayanımlı duvardaki (" + wallFire + ") boşluk elemanında Fire Rating tanımsız.",
                    });
                }
                else if (!string.IsNullOrEmpty(wallFire) && !string.IsNullOrEmpty(hostedFire))
                {
                    // Both sides are upper-cased invariantly, so '60 min' and '60 MIN' match.
                    // '60min' against '60 min' still differs, because only outer whitespace was
                    // trimmed.
                    if (!string.Equals(wallFire.ToUpperInvariant(), hostedFire.ToUpperInvariant(), StringComparison.Ordinal))
                    {
                        // A difference is recorded as a mismatch but does not increment
                        // missingHostedRating, so mismatch_count can exceed
                        // missing_hosted_rating_count.
                        mismatches.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["host_wall_id"] = wallId,
                            ["hosted_id"] = hostedId,
                            ["hosted_category"] = hostedCat,
                            ["check_type"] = "FIRE_RATING_DIFF",
                            ["wall_value"] = wallFire,
                            ["hosted_value"] = hostedFire,
                            ["message_tr"] = $"Duvar ({wallFire}) ile boşluk elemanı ({hostedFire}) yangın dayanım sınıfları farklı.",
                        });
                    }
                }

                // Acoustic rating check
                if (!string.IsNullOrEmpty(wallAcou) && string.IsNullOrEmpty(hostedAcou))
                {
                    missingHostedRating++;
                    mismatches.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["host_wall_id"] = wallId,
                        ["hosted_id"] = hostedId,
                        ["hosted_category"] = hostedCat,
                        ["check_type"] = "ACOUSTIC_RATING_MISSING",
                        ["wall_value"] = wallAcou,
                        ["hosted_value"] = "(Boş)",
                        ["message_tr"] = "Akustik dayanımlı duvardaki (" + wallAcou + ") boşluk elemanında akustik değer tanımsız.",
                    });
                }
            }

            // Mismatches keep input order, with a pair's fire finding placed before its acoustic
            // finding.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["inspected_count"] = pairs.Count,
                ["mismatch_count"] = mismatches.Count,
                ["missing_hosted_rating_count"] = missingHostedRating,
                ["mismatches"] = mismatches,
            };
        }

        // ---------------------------------------------------------------------
        // Hosted Type CSV row builder (in-memory; Revit caller performs the scan)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Input: hosted type records with type_id, label, category, instance_count,
        /// sample_host_ids (TurkishText.ToUnicode applied to the values).
        ///
        /// Returns: CSV row list shaped Type ID, Family &amp; Type, Category,
        /// Instance Count, Sample Host Wall IDs.
        /// </summary>
        public static List<Dictionary<string, string>> ExportWallMarkCsvRows(
            IEnumerable<IDictionary<string, object>> hostedTypeRecords)
        {
            var rows = new List<Dictionary<string, string>>();
            // A null input returns an empty list rather than throwing. Null entries inside the
            // sequence are skipped one by one below.
            if (hostedTypeRecords == null) return rows;

            foreach (var item in hostedTypeRecords)
            {
                if (item == null) continue;
                string typeId = TurkishText.ToUnicode(item.TryGetValue("type_id", out var ti) ? ti : string.Empty, true);
                string label = TurkishText.ToUnicode(item.TryGetValue("label", out var lb) ? lb : string.Empty, true);
                // Only a missing category key falls back to the default hint. A key that is
                // present with a null or empty value is handed to TurkishText.ToUnicode as it is.
                string category = TurkishText.ToUnicode(
                    item.TryGetValue("category", out var ct) ? ct : ToCsv_DefaultHostedCategoryHint, true);
                // A missing key or null value is replaced by 0 before conversion. Numbers are
                // rendered with invariant culture, so they never pick up locale group or decimal
                // separators.
                string instanceCount = Convert.ToString(
                    item.TryGetValue("instance_count", out var ic) && ic != null ? ic : (object)0,
                    CultureInfo.InvariantCulture) ?? "0";
                string sampleHosts = TurkishText.ToUnicode(
                    item.TryGetValue("sample_host_ids", out var sh) ? sh : string.Empty, true);

                // Keys are the CSV header labels. Each non-null record produces one row, in input
                // order.
                rows.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Type ID"] = typeId,
                    ["Family & Type"] = label,
                    ["Category"] = category,
                    ["Instance Count"] = instanceCount,
                    ["Sample Host Wall IDs"] = sampleHosts,
                });
            }

            return rows;
        }

        // Category used when a hosted type record has none.
        private const string ToCsv_DefaultHostedCategoryHint = "Hosted";

        // ---------------------------------------------------------------------
        // Transfer Inline Gauge SVG
        // ---------------------------------------------------------------------

        /// <summary>
        /// totalHosted + distinct types + distinct walls — 3 stat summary strip. The
        /// font/color CSS variables are literals (not translated).
        /// </summary>
        public static string RenderWallMarkTransferGaugeSvg(int totalHosted, int distinctTypes, int distinctWalls, string lang = "tr")
        {
            // Only 'en' selects English labels, in any case and with surrounding spaces ignored.
            // Null, empty or any other value falls back to the Turkish labels.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Negative counts are clamped to 0 so the strip never shows a minus sign.
            int th = Math.Max(0, totalHosted);
            int dt = Math.Max(0, distinctTypes);
            int dw = Math.Max(0, distinctWalls);
            string lblHosted = isEn ? "Hosted Instances" : "Konuk Eleman";
            string lblTypes = isEn ? "Family Types" : "Family Tipi";
            string lblWalls = isEn ? "Host Walls" : "Host Duvar";
            // The fixed 380x44 viewBox holds three labels at hand-placed x offsets 12, 155 and
            // 272. The var() fills let host CSS override the colors, with the hex value used as
            // the fallback.
            return "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 380 44\" width=\"100%\" height=\"44\">" +
                "<rect x=\"0\" y=\"6\" width=\"380\" height=\"32\" rx=\"6\" fill=\"var(--wm-alt,#F8FAFC)\" stroke=\"var(--wm-line,#E2E8F0)\"/>" +
                $"<text x=\"12\" y=\"26\" font-family=\"Segoe UI,sans-serif\" font-size=\"11\" font-weight=\"700\" fill=\"var(--wm-brand,#1763AB)\">{lblHosted}: {th}</text>" +
                $"<text x=\"155\" y=\"26\" font-family=\"Segoe UI,sans-serif\" font-size=\"11\" font-weight=\"600\" fill=\"var(--wm-good,#047857)\">{lblTypes}: {dt}</text>" +
                $"<text x=\"272\" y=\"26\" font-family=\"Segoe UI,sans-serif\" font-size=\"11\" font-weight=\"600\" fill=\"var(--wm-muted,#475569)\">{lblWalls}: {dw}</text>" +
                "</svg>";
        }

        /// <summary>
        /// Change/unchanged/skipped/unset counts row + ratio bar.
        /// </summary>
        public static string RenderWallMarkTransferProgressGaugeSvg(int changed, int unchanged, int skipped, int unset, string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            int ch = Math.Max(0, changed);
            int un = Math.Max(0, unchanged);
            int sk = Math.Max(0, skipped);
            int us = Math.Max(0, unset);
            // The denominator is at least 1, so all-zero counts produce zero-width segments
            // instead of a division by zero.
            int tot = Math.Max(1, ch + un + sk + us);
            // A bar width of 356 fits the 380 viewBox with a 12-unit inset on each side. Example:
            // counts 3,1,0,0 give tot 4, c1 267, c2 89, c3 0 and c4 0.
            double w = 356.0;
            double c1 = w * ch / tot, c2 = w * un / tot, c3 = w * sk / tot;
            // The last segment takes whatever width remains rather than its own ratio, so the four
            // segments fill the whole bar despite floating rounding. Max stops a tiny negative
            // remainder from becoming a negative width.
            double c4 = Math.Max(0.0, w - c1 - c2 - c3);
            // Segments are laid end to end from the bar's left edge at x=12. Each start x is the
            // previous start plus the previous width.
            double x1 = 12.0 + c1;
            double x2 = x1 + c2;
            double x3 = x2 + c3;
            string lblChg = isEn ? "Change" : "Değişecek";
            string lblSame = isEn ? "Same" : "Aynı";
            string lblProt = isEn ? "Protected" : "Korunan";
            string lblUnset = isEn ? "Unset" : "Boş Kaynak";
            // Invariant culture keeps decimal points in the F2 widths and x positions whatever the
            // user's locale. Argument indices 0-3 are counts, 4-10 are geometry and 11-14 are
            // labels.
            return string.Format(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 380 56\" width=\"100%\" height=\"56\">" +
                "<rect x=\"0\" y=\"2\" width=\"380\" height=\"52\" rx=\"8\" fill=\"var(--wm-alt,#F8FAFC)\" stroke=\"var(--wm-line,#E2E8F0)\"/>" +
                "<text x=\"12\" y=\"18\" font-family=\"Segoe UI,sans-serif\" font-size=\"10.5\" font-weight=\"700\" fill=\"var(--wm-brand,#1763AB)\">{11}: {0}</text>" +
                "<text x=\"105\" y=\"18\" font-family=\"Segoe UI,sans-serif\" font-size=\"10.5\" font-weight=\"700\" fill=\"var(--wm-good,#047857)\">{12}: {1}</text>" +
                "<text x=\"175\" y=\"18\" font-family=\"Segoe UI,sans-serif\" font-size=\"10.5\" font-weight=\"700\" fill=\"var(--wm-warn,#B45309)\">{13}: {2}</text>" +
                "<text x=\"265\" y=\"18\" font-family=\"Segoe UI,sans-serif\" font-size=\"10.5\" font-weight=\"700\" fill=\"#EA580C\">{14}: {3}</text>" +
                "<rect x=\"12\" y=\"28\" width=\"356\" height=\"12\" rx=\"6\" fill=\"var(--wm-line,#E2E8F0)\"/>" +
                "<rect x=\"12\" y=\"28\" width=\"{4:F2}\" height=\"12\" rx=\"3\" fill=\"#1763AB\"/>" +
                "<rect x=\"{5:F2}\" y=\"28\" width=\"{6:F2}\" height=\"12\" fill=\"#059669\"/>" +
                "<rect x=\"{7:F2}\" y=\"28\" width=\"{8:F2}\" height=\"12\" fill=\"#D97706\"/>" +
                "<rect x=\"{9:F2}\" y=\"28\" width=\"{10:F2}\" height=\"12\" rx=\"3\" fill=\"#EA580C\"/>" +
                "</svg>",
                ch, un, sk, us, c1, x1, c2, x2, c3, x3, c4, lblChg, lblSame, lblProt, lblUnset);
        }

        // ---------------------------------------------------------------------
        // Selection token parser
        // ---------------------------------------------------------------------

        /// <summary>
        /// Strips pasted selection strings into a numeric token list.
        ///
        /// Input: a scalar string or IEnumerable of arbitrary raw tokens.
        /// Output: token_list (first-seen order, distinct) + element_id_list (deduped).
        ///
        /// Makes no Revit calls; the caller may use the returned lists to drive Revit queries.
        /// </summary>
        public static ParsedSelectionResult ParseSelectionTokens(object raw)
        {
            var result = new ParsedSelectionResult();
            // Tokens are de-duplicated as strings and ids by numeric value. So '007' and '7'
            // become two tokens but only one id.
            var seenTok = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenId = new HashSet<long>();

            void AddTok(object x)
            {
                // Every non-blank token is kept, but only values that parse as a positive long
                // become ids. So '0' stays in Tokens but never reaches NumericIds. A digit run too
                // long for a long also stays a token only.
                string t = (Convert.ToString(x, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                if (t.Length == 0) return;
                if (seenTok.Add(t)) result.Tokens.Add(t);
                if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) && n > 0
                    && seenId.Add(n))
                    result.NumericIds.Add(n);
            }

            void AddFromText(string blob)
            {
                if (blob == null) return;
                // Line breaks of any kind become semicolons, so multi-line pastes and
                // ';'-separated lists split the same way. Consecutive breaks collapse into a
                // single separator.
                string normalized = Regex.Replace(blob, @"(?i)[\r\n]+", ";");
                foreach (string part in normalized.Split(new[] { ';' }, StringSplitOptions.None))
                {
                    string p = part.Trim();
                    if (p.Length == 0) continue;
                    // Text up to and including an 'Element ids' label is dropped, so digits in the
                    // preamble are not taken as ids. For example, the 3 in 'Selected 3 Element ids
                    // 1234' is not collected.
                    int idx = p.IndexOf("Element ids", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0) p = p.Substring(idx + "Element ids".Length).Trim();
                    else
                    {
                        idx = p.IndexOf("Element Ids", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0) p = p.Substring(idx + "Element Ids".Length).Trim();
                    }
                    // PageN prefix cleanup
                    foreach (Match m in new Regex(@"(?i)Page[<\[]?\s*\d+\s*[>\]]?\s*").Matches(p))
                        p = p.Replace(m.Value, " ");
                    // Page markers such as 'Page 2' or 'Page<3>' were blanked just above, so their
                    // page numbers do not become ids. Every remaining digit run becomes a token,
                    // so '12a34' yields 12 and 34.
                    foreach (Match m in new Regex(@"\d+").Matches(p)) AddTok(m.Value);
                }
            }

            // Recursive raw-payload walker:
            //   - IDictionary<string, object> → walk values
            //   - IEnumerable → walk elements (string excepted)
            //   - arbitrary object → toString-based clean then AddFromText
            void WalkRaw(object obj)
            {
                // Case order matters. A string is itself enumerable and would otherwise be walked
                // char by char, so it is matched first. Dictionaries are matched before the
                // general enumerable so only their values are visited and keys are never scanned
                // for digits.
                switch (obj)
                {
                    case null:
                        return;
                    case string s:
                        AddFromText(s);
                        return;
                    case IDictionary<string, object> d:
                        foreach (var v in d.Values) WalkRaw(v);
                        return;
                    case System.Collections.IEnumerable e when !(e is string):
                        foreach (object item in e) WalkRaw(item);
                        return;
                    default:
                    {
                        // Other objects, such as boxed numbers, fall back to their invariant
                        // ToString. Bracket and quote characters are replaced by spaces before the
                        // same text scan, so '[123, 456]' yields 123 and 456.
                        string blob = Convert.ToString(obj, CultureInfo.InvariantCulture) ?? string.Empty;
                        foreach (char c in new[] { '[', ']', '{', '}', '(', ')', '\'', '\"' })
                            blob = blob.Replace(c, ' ');
                        AddFromText(blob);
                        return;
                    }
                }
            }

            // Tokens and ids accumulate across the whole walk, so duplicates spread over different
            // nested items still appear once, in first-seen order.
            WalkRaw(raw);
            return result;
        }

        // ---------------------------------------------------------------------
        // Sequential Wall Numbering PURE math
        // ---------------------------------------------------------------------

        /// <summary>
        /// Normalizes sequential numbering input. Defaults: target_kind "wall_mark",
        /// target_param_name "Mark" ("Type Mark" for type_mark), group_by "by_type"
        /// (type_mark with by_type becomes global), overwrite mode "all", prefix "W",
        /// separator "-". StartNumber is clamped to 1..999999, Digits to 1..6.
        /// </summary>
        public static SequentialNumberingOptions NormalizeSequentialOptions(SequentialNumberingOptions opts)
        {
            // A null options object is replaced with a freshly constructed instance. The input is
            // never modified, because a new instance is returned.
            opts ??= new SequentialNumberingOptions();
            // Only 'type_mark', compared case-insensitively, selects type marks. Any other value,
            // including null, becomes 'wall_mark'.
            string targetKind = string.Equals((opts.TargetKind ?? string.Empty).Trim(), "type_mark", StringComparison.OrdinalIgnoreCase)
                ? "type_mark" : "wall_mark";
            string targetParam = (opts.TargetParamName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(targetParam)) targetParam = targetKind == "type_mark" ? "Type Mark" : "Mark";
            // GroupBy also accepts the aliases 'level' and 'all'. Anything unrecognized, including
            // an empty value, means per-type grouping.
            string gb = (opts.GroupBy ?? string.Empty).Trim().ToLowerInvariant();
            string groupMode;
            switch (gb)
            {
                case "by_level":
                case "level":   groupMode = "by_level"; break;
                case "global":
                case "all":     groupMode = "global"; break;
                default:        groupMode = "by_type"; break;
            }
            // Type-mark mode issues one code per type. Grouping by type would then give every type
            // the start number, so the mode is forced to a single global sequence.
            if (targetKind == "type_mark" && groupMode == "by_type") groupMode = "global";
            // Only 'empty_only' keeps populated values. Anything else overwrites all values.
            string overwriteMode = string.Equals((opts.OverwriteMode ?? string.Empty).Trim(),
                "empty_only", StringComparison.OrdinalIgnoreCase) ? "empty_only" : "all";
            // Prefix defaults to 'W' only when it is null, so an explicit empty prefix stays
            // empty. Separator is not trimmed, so a space separator survives. Example: StartNumber
            // 0 becomes 1 and Digits 9 becomes 6.
            return new SequentialNumberingOptions
            {
                TargetKind = targetKind,
                TargetParamName = targetParam,
                GroupBy = groupMode,
                Prefix = (opts.Prefix ?? "W").Trim(),
                Separator = opts.Separator ?? "-",
                Suffix = (opts.Suffix ?? string.Empty).Trim(),
                IncludeTypeToken = opts.IncludeTypeToken,
                StartNumber = Math.Max(1, Math.Min(999999, opts.StartNumber)),
                Digits = Math.Max(1, Math.Min(6, opts.Digits)),
                OverwriteMode = overwriteMode,
            };
        }

        /// <summary>
        /// Sequential-code composer: the trimmed prefix (if any); when includeTypeToken the
        /// trimmed typeToken segment; a zero-padded digits-wide running number, all joined by
        /// the separator; the suffix is appended at the very end without a separator.
        /// </summary>
        public static string FormatSequentialWallCode(
            string prefix, string separator, string typeToken, int sequenceNumber,
            int digits = 3, bool includeTypeToken = true, string suffix = null)
        {
            // This repeats the normalization clamp, so direct callers get the same 1..6 digit
            // range. Negative sequence numbers are floored at 0.
            int d = Math.Max(1, Math.Min(6, digits));
            int n = Math.Max(0, sequenceNumber);
            string sep = separator ?? "-";
            // The 'D' format pads with zeros to at least d digits but never truncates. 7 with 3
            // digits gives '007', while 12345 with 3 digits gives '12345'.
            string numStr = n.ToString("D" + d.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            var parts = new List<string>(3);
            string pref = (prefix ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(pref)) parts.Add(pref);
            string tTok = (typeToken ?? string.Empty).Trim();
            if (includeTypeToken && !string.IsNullOrEmpty(tTok)) parts.Add(tTok);
            parts.Add(numStr);
            // Empty parts are left out, so no doubled separators appear. Example: prefix 'W',
            // separator '-', token 'EXT', number 7, digits 3 and suffix 'A' give 'W-EXT-007A'.
            // With no prefix and the token off, the result is '007A'.
            string code = string.Join(sep, parts);
            string suf = (suffix ?? string.Empty).Trim();
            return string.IsNullOrEmpty(suf) ? code : code + suf;
        }

        /// <summary>
        /// Deterministic in-memory numbering plan. Candidate order: level elevation →
        /// level name → wall type name → ElementId. Increment: per-group running counter
        /// (by_type / by_level / global). Type-mark targets use the FIRST wall per type id
        /// in that order.
        /// </summary>
        public static InMemorySequentialPlan BuildSequentialWallNumberingPlan(
            IEnumerable<WallNumberingCandidateRecord> walls,
            SequentialNumberingOptions options = null,
            object documentTag = null)
        {
            // Options are normalized first, so every later branch can compare against the
            // canonical strings such as "type_mark", "global" and "empty_only".
            var opts = NormalizeSequentialOptions(options);
            // Sorting makes the sequence independent of input order. Names are folded with
            // TurkishText.TrFold and compared ordinally, and ElementId breaks any remaining ties.
            // Null candidates are dropped before anything is counted.
            var ordered = (walls ?? Enumerable.Empty<WallNumberingCandidateRecord>())
                .Where(w => w != null)
                .OrderBy(w => w.LevelElevation)
                .ThenBy(w => TurkishText.TrFold(w.LevelName), StringComparer.Ordinal)
                .ThenBy(w => TurkishText.TrFold(w.WallTypeName), StringComparer.Ordinal)
                .ThenBy(w => w.ElementId)
                .ToList();

            // DistinctWallCount is simply the number of non-null candidates. DistinctTypeCount
            // de-duplicates on the textual type id, falling back to the numeric WallTypeId when
            // the text is empty.
            var plan = new InMemorySequentialPlan
            {
                DocumentTag = documentTag,
                Options = opts,
                DistinctWallCount = ordered.Count,
                DistinctTypeCount = ordered.Select(w => string.IsNullOrEmpty(w.WallTypeIdText)
                    ? w.WallTypeId.ToString(CultureInfo.InvariantCulture)
                    : w.WallTypeIdText).Distinct(StringComparer.Ordinal).Count(),
            };
            // perGroupCounter holds the last number issued for each group key. typeRepUid records
            // which type ids have already received a code in type-mark mode.
            var perGroupCounter = new Dictionary<string, int>(StringComparer.Ordinal);
            var typeRepUid = new HashSet<string>(StringComparer.Ordinal);
            bool isTypeMark = opts.TargetKind == "type_mark";
            bool emptyOnly = opts.OverwriteMode == "empty_only";

            foreach (var w in ordered)
            {
                // Textual ids are used when present; otherwise the numeric ids are formatted
                // invariantly. These strings feed group keys, target ids, fallback unique ids and,
                // for walls, the signature.
                string wallIdText = !string.IsNullOrEmpty(w.ElementIdText)
                    ? w.ElementIdText
                    : w.ElementId.ToString(CultureInfo.InvariantCulture);
                string typeIdText = !string.IsNullOrEmpty(w.WallTypeIdText)
                    ? w.WallTypeIdText
                    : w.WallTypeId.ToString(CultureInfo.InvariantCulture);

                // type_mark targets are per unique type; later walls of a seen type are skipped
                if (isTypeMark && !typeRepUid.Add(typeIdText)) continue;

                // Levels with a blank name share the 'L0' group, and global mode uses one fixed
                // key. By-type grouping keys on the type id text, so two types with the same name
                // are still counted separately.
                string groupKey;
                switch (opts.GroupBy)
                {
                    case "by_level":
                        groupKey = !string.IsNullOrWhiteSpace(w.LevelName) ? w.LevelName.Trim() : "L0";
                        break;
                    case "global":
                        groupKey = "__ALL__";
                        break;
                    default:
                        groupKey = typeIdText;
                        break;
                }
                // A group's first wall gets StartNumber and later walls increment by one. Example:
                // StartNumber 5 with by_type, three walls of type A and two of type B yield A
                // 5,6,7 and B 5,6.
                if (!perGroupCounter.TryGetValue(groupKey, out int next))
                    next = opts.StartNumber;
                else
                    next++;
                perGroupCounter[groupKey] = next;

                // The type token prefers the wall's TypeMark, then the type id text unless that
                // text is '0', and finally 'STD'.
                string typeMark = !string.IsNullOrWhiteSpace(w.TypeMark)
                    ? w.TypeMark.Trim()
                    : (!string.IsNullOrWhiteSpace(typeIdText) && typeIdText != "0" ? typeIdText : "STD");
                // In type-mark mode the token is never included, whatever IncludeTypeToken says.
                // In wall-mark mode the option decides.
                string code = FormatSequentialWallCode(
                    opts.Prefix, opts.Separator, typeMark, next, opts.Digits,
                    !isTypeMark && opts.IncludeTypeToken, opts.Suffix);

                string current;
                bool readOnlyTarget;
                // When the target parameter was captured in ExtraParamValues, the current value
                // and read-only flag come from there, and a captured value without a read-only
                // entry counts as writable. Otherwise type-mark targets read CurrentTypeMark and
                // IsTypeMarkReadOnly, and wall targets read CurrentMark and IsMarkReadOnly.
                if (w.ExtraParamValues.TryGetValue(opts.TargetParamName, out string capturedParam))
                {
                    current = capturedParam ?? string.Empty;
                    readOnlyTarget = w.ExtraParamReadOnly.TryGetValue(opts.TargetParamName, out bool ro) && ro;
                }
                else if (isTypeMark || string.Equals(opts.TargetParamName, "Type Mark", StringComparison.OrdinalIgnoreCase))
                {
                    current = w.CurrentTypeMark ?? string.Empty;
                    readOnlyTarget = w.IsTypeMarkReadOnly;
                }
                else
                {
                    current = w.CurrentMark ?? string.Empty;
                    readOnlyTarget = w.IsMarkReadOnly;
                }
                // Type-mark snapshots point at the type and wall snapshots at the wall. A missing
                // unique id gets a synthetic 'wt-' or 'w-' key, which
                // ValidateAndApplyInMemorySequentialPlan matches against.
                string targetId = isTypeMark ? typeIdText : wallIdText;
                string targetUid = isTypeMark
                    ? (!string.IsNullOrEmpty(w.WallTypeUniqueId) ? w.WallTypeUniqueId : "wt-" + typeIdText)
                    : (!string.IsNullOrEmpty(w.UniqueId) ? w.UniqueId : "w-" + wallIdText);

                // The checks run in order: read-only first, then empty_only protection of
                // populated values, then a trimmed equality test, otherwise a change. Read-only
                // and skipped targets keep their current value as After. Example: a current value
                // of ' W-001 ' against code 'W-001' counts as unchanged. Changes get no counter;
                // the length of Changes serves as their count.
                string action;
                string after = null;
                if (readOnlyTarget)
                {
                    action = "readonly";
                    after = current;
                    plan.ReadOnlyCount++;
                }
                else if (emptyOnly && !string.IsNullOrWhiteSpace(current))
                {
                    action = "skipped_populated";
                    after = current;
                    plan.SkippedPopulatedCount++;
                }
                else if (string.Equals(current.Trim(), code.Trim(), StringComparison.Ordinal))
                {
                    action = "unchanged";
                    after = code;
                    plan.UnchangedCount++;
                }
                else
                {
                    action = "change";
                    after = code;
                }

                // Every candidate that survives the type-mark de-duplication gets a snapshot,
                // including read-only and unchanged ones. Only changes are also added to Changes.
                var snap = new SequentialNumberingSnapshot
                {
                    TargetId = targetId,
                    TargetUniqueId = targetUid,
                    WallId = wallIdText,
                    WallTypeId = typeIdText,
                    WallTypeName = w.WallTypeName,
                    LevelName = w.LevelName,
                    TargetKind = opts.TargetKind,
                    TargetParamName = opts.TargetParamName,
                    Before = current,
                    After = after,
                    GeneratedCode = code,
                    Action = action,
                    HostedCount = w.HostedCount,
                };
                plan.Snapshots.Add(snap);
                if (action == "change") plan.Changes.Add(snap);
            }

            // The signature captures every normalized option and the sorted wall id order in one
            // '|'-delimited string. Two plans built from the same options and candidates therefore
            // get the same signature.
            plan.Signature = "seq" + "|"
                + opts.TargetKind + "|"
                + opts.TargetParamName + "|"
                + opts.GroupBy + "|"
                + opts.Prefix + "|"
                + opts.Separator + "|"
                + opts.Suffix + "|"
                + (opts.IncludeTypeToken ? "1" : "0") + "|"
                + opts.StartNumber.ToString(CultureInfo.InvariantCulture) + "|"
                + opts.Digits.ToString(CultureInfo.InvariantCulture) + "|"
                + opts.OverwriteMode + "|"
                + string.Join(",", ordered.Select(x => !string.IsNullOrEmpty(x.ElementIdText)
                    ? x.ElementIdText
                    : x.ElementId.ToString(CultureInfo.InvariantCulture)));

            return plan;
        }

        /// <summary>
        /// Validates a previewed plan against the current candidate records and applies its
        /// changes in memory. Throws when the plan belongs to another document, when a
        /// reviewed target is missing, or when a target's value changed after preview.
        /// Returns the number of applied changes.
        /// </summary>
        public static int ValidateAndApplyInMemorySequentialPlan(
            InMemorySequentialPlan plan,
            IDictionary<string, WallNumberingCandidateRecord> wallByUid,
            object documentTag = null)
        {
            // Both arguments are required. The document check is skipped when either tag is null,
            // and otherwise tags are compared with object.Equals.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (wallByUid == null) throw new ArgumentNullException(nameof(wallByUid));
            if (documentTag != null && plan.DocumentTag != null && !object.Equals(documentTag, plan.DocumentTag))
                throw new ArgumentException("Sequential numbering plan belongs to another document.");

            // A first pass checks every non-read-only snapshot, including unchanged and skipped
            // ones, before anything is written. One stale or missing target throws before any
            // record is written.
            foreach (var snap in plan.Snapshots)
            {
                if (snap.Action == "readonly") continue;
                WallNumberingCandidateRecord match = null;
                // Type-mark snapshots are matched by a linear scan over all records, on the type
                // unique id (or its 'wt-' fallback) or on the type id text. The first record of
                // that type is enough for the check.
                if (snap.TargetKind == "type_mark")
                {
                    foreach (var w in wallByUid.Values)
                    {
                        string wuid = !string.IsNullOrEmpty(w.WallTypeUniqueId) ? w.WallTypeUniqueId : "wt-" + w.WallTypeIdText;
                        if (string.Equals(wuid, snap.TargetUniqueId, StringComparison.Ordinal)
                            || string.Equals(w.WallTypeIdText, snap.TargetId, StringComparison.Ordinal))
                        {
                            match = w;
                            break;
                        }
                    }
                }
                else if (!wallByUid.TryGetValue(snap.TargetUniqueId, out match))
                {
                    match = wallByUid.Values.FirstOrDefault(w => string.Equals(w.ElementIdText, snap.TargetId, StringComparison.Ordinal));
                }
                if (match == null) throw new ArgumentException("Reviewed wall target " + snap.TargetId + " is missing.");
                // The current value is read from the same sources, in the same order, as during
                // planning. The comparison with Before is exact and ordinal, so even a
                // whitespace-only edit after preview aborts.
                string current;
                if (match.ExtraParamValues.TryGetValue(snap.TargetParamName, out string capturedParam))
                    current = capturedParam ?? string.Empty;
                else if (snap.TargetKind == "type_mark" || string.Equals(snap.TargetParamName, "Type Mark", StringComparison.OrdinalIgnoreCase))
                    current = match.CurrentTypeMark ?? string.Empty;
                else
                    current = match.CurrentMark ?? string.Empty;
                if (!string.Equals(current, snap.Before, StringComparison.Ordinal))
                    throw new ArgumentException("Reviewed target " + snap.TargetId + " parameter '" + snap.TargetParamName + "' changed after preview.");
            }

            // An empty Changes list returns 0 without writing anything. Validation has already run
            // above, so a stale plan still throws even when it would change nothing.
            if (plan.Changes.Count == 0) return 0;

            foreach (var change in plan.Changes)
            {
                // A type-mark change is written to every record of that type. Both CurrentTypeMark
                // and the captured parameter entry are set, and the entry is added if it was
                // absent, so later reads see the new value whichever source they use.
                if (change.TargetKind == "type_mark")
                {
                    foreach (var w in wallByUid.Values.Where(x => string.Equals(x.WallTypeIdText, change.TargetId, StringComparison.Ordinal)))
                    {
                        w.CurrentTypeMark = change.After;
                        w.ExtraParamValues[change.TargetParamName] = change.After;
                    }
                }
                else if (wallByUid.TryGetValue(change.TargetUniqueId, out var w)
                    || (w = wallByUid.Values.FirstOrDefault(x => string.Equals(x.ElementIdText, change.TargetId, StringComparison.Ordinal))) != null)
                {
                    // The wall is found by the same key-then-id lookup used in validation.
                    // CurrentMark and the captured parameter entry are both set.
                    w.CurrentMark = change.After;
                    w.ExtraParamValues[change.TargetParamName] = change.After;
                }
            }
            // The return value counts planned changes, not records touched. One type-mark change
            // that updates five walls counts as 1.
            return plan.Changes.Count;
        }

        // ---------------------------------------------------------------------
        // Transfer Preview + Sequential Plan CSV row builders
        // ---------------------------------------------------------------------

        /// <summary>
        /// Column order: SourceWallId, WallType, TargetElementId, CategoryAndType,
        /// StorageType, SourceWallValue, CurrentValue, ProposedValue, Suffix, Status.
        /// Missing keys → string.Empty.
        /// </summary>
        public static List<Dictionary<string, string>> ExportTransferPreviewCsvRows(
            IEnumerable<IDictionary<string, object>> previewRows)
        {
            // A null input or a null row produces no output rather than an exception. Each value
            // is read by its source key, defaulted to empty and passed through
            // TurkishText.ToUnicode.
            var list = new List<Dictionary<string, string>>();
            foreach (var i in previewRows ?? Enumerable.Empty<IDictionary<string, object>>())
            {
                if (i == null) continue;
                string wallId = TurkishText.ToUnicode(i.TryGetValue("wall_id", out var w) ? w : string.Empty, true);
                string wallType = TurkishText.ToUnicode(i.TryGetValue("wall_type", out var wt) ? wt : string.Empty, true);
                string targetId = TurkishText.ToUnicode(i.TryGetValue("target_id", out var ti) ? ti : string.Empty, true);
                string catType = TurkishText.ToUnicode(i.TryGetValue("type_label", out var tl) ? tl : string.Empty, true);
                string storage = TurkishText.ToUnicode(i.TryGetValue("storage", out var st) ? st : string.Empty, true);
                string srcTxt = TurkishText.ToUnicode(i.TryGetValue("source_txt", out var sx) ? sx : string.Empty, true);
                string before = TurkishText.ToUnicode(i.TryGetValue("before_txt", out var bf) ? bf : string.Empty, true);
                string after = TurkishText.ToUnicode(i.TryGetValue("after_txt", out var af) ? af : string.Empty, true);
                string suffix = TurkishText.ToUnicode(i.TryGetValue("suffix_txt", out var sf) ? sf : string.Empty, true);
                string status = TurkishText.ToUnicode(i.TryGetValue("status_tr", out var ss) ? ss : string.Empty, true);
                // Source keys are renamed to header names here; for example, before_txt becomes
                // CurrentValue and status_tr becomes Status.
                list.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["SourceWallId"] = wallId,
                    ["WallType"] = wallType,
                    ["TargetElementId"] = targetId,
                    ["CategoryAndType"] = catType,
                    ["StorageType"] = storage,
                    ["SourceWallValue"] = srcTxt,
                    ["CurrentValue"] = before,
                    ["ProposedValue"] = after,
                    ["Suffix"] = suffix,
                    ["Status"] = status,
                });
            }
            return list;
        }

        /// <summary>
        /// Sequential plan rows. Column order: TargetKind, TargetId, WallId,
        /// WallType, Level, TargetParameter, CurrentValue, ProposedValue, Status,
        /// HostedCount.
        /// </summary>
        public static List<Dictionary<string, string>> ExportSequentialPlanCsvRows(InMemorySequentialPlan plan)
        {
            // A null plan gives an empty list. There is one row per snapshot, so read-only,
            // skipped and unchanged targets are exported too, with Status holding the raw action
            // code.
            var list = new List<Dictionary<string, string>>();
            if (plan == null) return list;
            foreach (var i in plan.Snapshots)
            {
                // Before and After are copied as stored, so readonly and skipped rows show their
                // current value as ProposedValue. HostedCount is formatted with invariant culture.
                list.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["TargetKind"] = i.TargetKind,
                    ["TargetId"] = i.TargetId,
                    ["WallId"] = i.WallId,
                    ["WallType"] = i.WallTypeName,
                    ["Level"] = i.LevelName,
                    ["TargetParameter"] = i.TargetParamName,
                    ["CurrentValue"] = i.Before,
                    ["ProposedValue"] = i.After,
                    ["Status"] = i.Action,
                    ["HostedCount"] = i.HostedCount.ToString(CultureInfo.InvariantCulture),
                });
            }
            return list;
        }
    }
}
