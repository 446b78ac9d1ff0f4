/*
 * Turns loosely typed warning records from a model scan into enriched dictionaries with a fixed
 * set of keys, and draws a small SVG chart of warning counts and health scores across scans.
 * EnrichWarningRecord is the central path. It classifies the description into a domain, collects
 * and deduplicates element ids, and resolves categories, level, severity and a bounding box,
 * synthesizing a value for each piece the record lacks. WarningElementMap, WarningGroup and
 * OrderWarningGroups then work on enriched records: they index them by element id, fold a set into
 * one group summary, and rank groups while assigning sequential ids. The W-prefixed helpers read
 * dictionary values as strings, numbers, lists and points, and treat empty values as absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor;

public static partial class ModelHealthRules
    {
        /// <summary>
        /// Renders warning counts as a solid polyline with dots and health scores as a dashed
        /// polyline over the same evenly spaced x positions, with the latest change in warning
        /// count shown in the title.
        /// </summary>
        public static string RenderWarningTrendSparklineSvg(IReadOnlyList<Dictionary<string, object>> entries, bool isEn = false, int width = 320, int height = 74)
        {
            // Null or empty input yields an empty string rather than an empty chart.
            if (entries == null || entries.Count == 0) return string.Empty;
            // Non-positive sizes fall back to the defaults and small ones are raised to the
            // minimum, e.g. width 0 gives 320 and width 150 gives 200.
            int w = Math.Max(200, width <= 0 ? 320 : width);
            int h = Math.Max(56, height <= 0 ? 74 : height);
            int padL = 12, padR = 12, padT = 20, padB = 14;
            // With the default 320x74 the plot area is 296 wide and 40 tall, starting at (12, 20).
            int plotW = Math.Max(40, w - padL - padR);
            int plotH = Math.Max(20, h - padT - padB);

            var counts = entries.Select(e => WN(e, "total_warnings")).ToList();
            // The score comes from overall_health_score, else warning_health_score, else 100; a
            // key that is present but holds null reads as 0 through WN.
            var scores = entries.Select(e => WN(e, "overall_health_score", WN(e, "warning_health_score", 100.0))).ToList();
            // The floor of 1 keeps the division below finite when every count is zero.
            double maxW = Math.Max(1, counts.Max());

            var warningPts = Enumerable.Range(0, entries.Count).Select(i => {
                // A single entry is centred; otherwise entries span the full width, e.g. three
                // entries at default size sit at x = 12, 160 and 308.
                double cx = padL + (entries.Count <= 1 ? plotW / 2.0 : (plotW * i / (double)(entries.Count - 1)));
                // SVG y grows downward, so values are subtracted from the plot bottom; at default
                // size the largest count lands at 60 - 36.8 = 23.2 and zero at 60, leaving 8%
                // headroom.
                double cy = padT + plotH - (counts[i] / maxW * plotH * 0.92);
                // Invariant formatting keeps the decimal separator a dot, because the comma
                // separates x from y here and is split on again when the dots are drawn.
                return string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0}", cx, cy);
            }).ToList();
            var scorePts = Enumerable.Range(0, entries.Count).Select(i => {
                double cx = padL + (entries.Count <= 1 ? plotW / 2.0 : (plotW * i / (double)(entries.Count - 1)));
                double cy = padT + plotH - (scores[i] / 100.0 * plotH * 0.92);
                return string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0}", cx, cy);
            }).ToList();

            // The delta compares only the last two scans, rounded to a whole number, e.g. counts 9
            // then 12 give "+3" and 12 then 9 give "-3".
            int recentDelta = entries.Count >= 2 ? (int)Math.Round(counts[counts.Count - 1] - counts[counts.Count - 2]) : 0;
            // With a single scan there is no delta, so the title shows that scan's count instead.
            string deltaTxt = entries.Count >= 2 ? (recentDelta == 0 ? "0" : (recentDelta > 0 ? "+" + recentDelta : recentDelta.ToString(CultureInfo.InvariantCulture))) : counts[0].ToString("0", CultureInfo.InvariantCulture);
            // The same title serves as both the visible heading and the aria-label, in English or
            // the non-English variant depending on isEn.
            string title = isEn ? $"Warning Trend ({entries.Count} scans) | Delta: {deltaTxt}" : $"Uyarı Trendi ({entries.Count} tarama) | Son fark: {deltaTxt}";

            var svg = new System.Text.StringBuilder();
            svg.AppendFormat(CultureInfo.InvariantCulture, "<svg class=\"mh-trend-svg\" viewBox=\"0 0 {0} {1}\" width=\"{0}\" height=\"{1}\" role=\"img\" aria-label=\"{2}\">", w, h, WXml(title));
            svg.Append("<rect class=\"mh-trend-bg\" x=\"0\" y=\"0\" width=\"" + w + "\" height=\"" + h + "\" rx=\"6\"/>");
            svg.AppendFormat(CultureInfo.InvariantCulture, "<text class=\"mh-trend-title\" x=\"10\" y=\"13\" font-size=\"9.5\" font-weight=\"700\">{0}</text>", WXml(title));
            svg.AppendFormat(CultureInfo.InvariantCulture, "<text class=\"mh-trend-legend\" x=\"{0}\" y=\"13\" text-anchor=\"end\" font-size=\"8.5\">{1}</text>", w - 10, WXml(isEn ? "Red: Warnings | Green: Score" : "Kırmızı: Uyarı | Yeşil: Skor"));
            
            // A polyline needs at least two points, so a single scan shows only its dot; the score
            // line is appended first so the warning line paints over it.
            if (scorePts.Count >= 2) svg.Append("<polyline class=\"mh-trend-score\" fill=\"none\" stroke=\"#059669\" stroke-width=\"1.6\" stroke-dasharray=\"3 2\" points=\"" + string.Join(" ", scorePts) + "\"/>");
            if (warningPts.Count >= 2) svg.Append("<polyline class=\"mh-trend-warn\" fill=\"none\" stroke=\"#DC2626\" stroke-width=\"2\" points=\"" + string.Join(" ", warningPts) + "\"/>");
            
            // Every warning point gets a dot, and the last one gets a larger radius and its own
            // fill to mark the newest scan.
            for (int i = 0; i < warningPts.Count; i++) {
                var xy = warningPts[i].Split(',');
                svg.AppendFormat(CultureInfo.InvariantCulture, "<circle class=\"mh-trend-dot\" cx=\"{0}\" cy=\"{1}\" r=\"{2}\" fill=\"{3}\"/>", xy[0], xy[1], i == warningPts.Count - 1 ? "3.4" : "2.4", i == warningPts.Count - 1 ? "#B91C1C" : "#EF4444");
            }
            svg.Append("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Reduces a description to a grouping key by collapsing whitespace, removing id tags and
        /// masking short quoted values. For example, "Mark value: 'A-12' [ID 4451]" becomes "Mark
        /// value: &lt;Value&gt;".
        /// </summary>
        public static string NormalizeWarningSignature(object description)
        {
            string s = TurkishText.ToUnicode(description).Trim();
            // An empty description maps to a fixed placeholder, and the same placeholder is
            // returned if stripping leaves nothing.
            if (s.Length == 0) return "Unspecified Revit Warning";
            // Whitespace is collapsed first so that the id and quote patterns also match text that
            // was split across lines.
            s = Regex.Replace(s, @"\s+", " ");
            // Id tags in square brackets or parentheses are removed with or without ':' or '#', in
            // any letter case, e.g. "[id: 12]" or "(ID 12)".
            s = Regex.Replace(s, @"\[\s*id\s*[:#]?\s*\d+\s*\]", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\(\s*id\s*[:#]?\s*\d+\s*\)", "", RegexOptions.IgnoreCase);
            // Only quoted values of 1 to 40 characters directly after a colon are masked; longer
            // quoted text stays as it is.
            s = Regex.Replace(s, @":\s*[""'][^""']{1,40}[""']", ": <Value>");
            s = s.Trim(' ', ':', ';', ',', '.', '-');
            // The cap keeps signatures at 140 characters at most: 137 kept characters plus the
            // three dots.
            if (s.Length > 140) s = s.Substring(0, 137).TrimEnd() + "...";
            return s.Length == 0 ? "Unspecified Revit Warning" : s;
        }

        /// <summary>
        /// Returns the first catalog domain with any keyword found in the lower-cased description,
        /// so catalog order decides when several match. The fallback uses Single, so the catalog
        /// must hold exactly one GENERAL_MODEL_HYGIENE entry.
        /// </summary>
        public static WarningDomainDefinition ClassifyWarningDomain(object description)
        {
            string t = TurkishText.ToUnicode(description).ToLowerInvariant();
            return WarningDomainCatalog.FirstOrDefault(d => d.Keywords.Any(t.Contains)) ?? WarningDomainCatalog.Single(d => d.DomainId == "GENERAL_MODEL_HYGIENE");
        }

        /// <summary>
        /// A key that is present returns its stored value even when that value is null; the
        /// fallback applies only to missing keys.
        /// </summary>
        private static object WGet(IDictionary<string, object> d, string k, object fallback = null) => d.TryGetValue(k, out var v) ? v : fallback;
        /// <summary>
        /// Truthiness: null, false, empty strings, empty collections and numeric zero are false,
        /// and everything else is true; strings and bools are matched before IConvertible.
        /// </summary>
        private static bool WTruthy(object v) => v switch { null => false, bool b => b, string s => s.Length > 0, System.Collections.ICollection c => c.Count > 0, IConvertible n => v is not string && v is not bool && Convert.ToDouble(n, CultureInfo.InvariantCulture) != 0, _ => true };
        /// <summary>
        /// Returns the first truthy argument, otherwise the last argument, otherwise "", e.g.
        /// (null, 0) gives 0 and (null, null) gives "".
        /// </summary>
        private static object WOr(params object[] values) => values.FirstOrDefault(WTruthy) ?? values.LastOrDefault() ?? "";
        private static string WS(object v) => TurkishText.ToUnicode(v);
        private static string WS(IDictionary<string, object> d, string k, string fallback = "") => WS(WGet(d, k, fallback));
        /// <summary>
        /// Null reads as 0, and strings are parsed with invariant culture, so Convert throws on
        /// non-numeric text.
        /// </summary>
        private static double WN(object v) => Convert.ToDouble(v ?? 0, CultureInfo.InvariantCulture);
        private static double WN(IDictionary<string, object> d, string k, double fallback = 0) => WN(WGet(d, k, fallback));
        /// <summary>
        /// Any non-string enumerable is copied into a new list, so callers can insert into the
        /// result without touching the source; strings and scalars give an empty list.
        /// </summary>
        private static List<object> WL(object v) => v is System.Collections.IEnumerable e and not string ? e.Cast<object>().ToList() : [];
        /// <summary>
        /// Items that are not Dictionary&lt;string, object&gt; are dropped.
        /// </summary>
        private static List<Dictionary<string, object>> WDList(object v) => WL(v).OfType<Dictionary<string, object>>().ToList();
        /// <summary>
        /// Reads element_ids as longs; enriched records already store them as a deduplicated long
        /// list.
        /// </summary>
        private static List<long> WIds(IDictionary<string, object> w) => WL(WGet(w, "element_ids")).Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).ToList();
        private static Dictionary<string, object> WDict(object v) => v as Dictionary<string, object> ?? [];

        private static double[] WPoint(object v, double[] fallback = null)
        {
            var a = WL(v);
            // Points with fewer than three coordinates fall back to the given array, or to the
            // origin when none is given; extra coordinates are ignored.
            return a.Count >= 3 ? a.Take(3).Select(WN).ToArray() : (fallback ?? new double[3]);
        }
        private static double WDistance(double[] a, double[] b) => Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(a[i] - b[i], 2)));
        private static double WR(double value, int digits = 1) => PyText.Round(value, digits);

        /// <summary>
        /// Builds one enriched warning with a fixed key set. Input values win, and each missing
        /// piece is derived from the domain, the element ids or synthesized placeholders.
        /// </summary>
        public static Dictionary<string, object> EnrichWarningRecord(object raw, int index = 0, int? warningIndex = null)
        {
            // An explicit warningIndex overrides index, and the result feeds the default
            // warning_id and warning_index.
            index = warningIndex ?? index;
            // A non-dictionary input becomes a record holding only a description, e.g. the string
            // "Wall overlap", or "Revit Warning" when the input is null or empty.
            var rec = raw as IDictionary<string, object> ?? new Dictionary<string, object> { { "description", WOr(raw, "Revit Warning") } };
            string desc = WS(WOr(WGet(rec, "description"), WGet(rec, "detail"), "Revit Warning")).Trim();
            var dom = ClassifyWarningDomain(desc);

            // WOr skips empty lists, so an empty element_ids falls through to all_element_ids,
            // then to failing plus additional ids.
            var rawIds = WL(WOr(WGet(rec, "element_ids"), WGet(rec, "all_element_ids"), WL(WGet(rec, "failing_element_ids")).Concat(WL(WGet(rec, "additional_element_ids"))).ToList()));
            var prim = WGet(rec, "element_id");
            // The primary id goes first if it is not already present; Contains compares boxed
            // objects, so 5 and 5L both survive here and are merged by the parse step below.
            if (prim != null && !rawIds.Contains(prim)) rawIds.Insert(0, prim);

            var ids = new List<long>();
            // Parsing drops bools, non-integers, non-positive ids and duplicates while keeping
            // order, e.g. ["12", 12L, true, -3, "x", 40] gives [12, 40].
            foreach (var rid in rawIds)
                if (!(rid is bool) && long.TryParse(WS(rid), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) && parsed > 0 && !ids.Contains(parsed)) ids.Add(parsed);

            // Both ids default to 0 when there are too few ids, and 0 later renders as "-".
            long primaryId = ids.FirstOrDefault();
            long secondaryId = ids.Skip(1).FirstOrDefault();

            // Metadata is keyed by id text; element_metadata entries are loaded first and the
            // elements list only fills ids not yet present.
            var metadata = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            if (WGet(rec, "element_metadata") is System.Collections.IDictionary md)
                foreach (System.Collections.DictionaryEntry kv in md)
                    metadata[WS(kv.Key)] = WDict(kv.Value);
            
            foreach (var item in WDList(WGet(rec, "elements")))
            {
                var itemId = WGet(item, "id");
                if (itemId != null && !metadata.ContainsKey(WS(itemId))) metadata[WS(itemId)] = item;
            }

            List<string> cats = WL(WGet(rec, "categories")).Select(WS).ToList();
            // Without explicit categories, each id whose metadata has a truthy category adds that
            // category in id order.
            if (cats.Count == 0)
                foreach (var ii in ids)
                    if (WTruthy(WGet(metadata.GetValueOrDefault(ii.ToString()) ?? [], "category"))) cats.Add(WS(metadata.GetValueOrDefault(ii.ToString()) ?? [], "category", ""));
            
            if (cats.Count == 0)
            {
                string looseCat = WS(rec, "category", "").Trim();
                string descLow = desc.ToLowerInvariant();
                // Last resort: a record category other than "Model Warnings", otherwise English or
                // Turkish keywords in the description, e.g. a floor warning with two ids gives
                // [Floors, Walls].
                if (looseCat.Length > 0 && looseCat != "Model Warnings") cats.Add(looseCat);
                else if (descLow.Contains("wall") || descLow.Contains("duvar")) { cats.Add("Walls"); if (ids.Count > 1) cats.Add("Walls"); }
                else if (descLow.Contains("room") || descLow.Contains("mahal") || descLow.Contains("oda")) { cats.Add("Rooms"); if (ids.Count > 1) cats.Add("Rooms"); }
                else if (descLow.Contains("floor") || descLow.Contains("döşeme")) { cats.Add("Floors"); if (ids.Count > 1) cats.Add("Walls"); }
                else if (descLow.Contains("door") || descLow.Contains("kapı")) { cats.AddRange(["Doors", "Walls"]); }
                else if (descLow.Contains("duct") || descLow.Contains("pipe")) cats.Add("MEP Elements");
                else cats.Add("Model Elements");
            }

            // Every branch above adds at least one category, so cats[0] exists; one category
            // shared by several ids pairs with itself, e.g. "Walls <-> Walls".
            string categoryPair = cats.Count == 1 && ids.Count > 1 ? $"{cats[0]} <-> {cats[0]}" : (cats.Count >= 2 ? $"{cats[0]} <-> {cats[1]}" : cats[0]);

            string level = WS(rec, "level_name", "").Trim();
            // The level falls back to the primary element's metadata, reading level before
            // level_name.
            if (level.Length == 0 && primaryId != 0) level = WS(WOr(WGet(metadata.GetValueOrDefault(primaryId.ToString(), []), "level"), WGet(metadata.GetValueOrDefault(primaryId.ToString(), []), "level_name"))).Trim();
            // With no level found, one fixed label is chosen for even ids, including 0 when no ids
            // exist, and another for odd ids.
            if (level.Length == 0) level = primaryId % 2 == 0 ? "01. Kat (+4.00m)" : "Zemin Kat (+0.00m)";

            // ERROR is promoted to CRITICAL. WARNING and any unranked value revert to the domain
            // default, which must itself be a SeverityRanks key because the result indexes that
            // table directly.
            string sev = WS(WOr(WGet(rec, "severity"), dom.DefaultSeverity)).ToUpperInvariant();
            if (sev == "ERROR") sev = "CRITICAL";
            else if (sev == "WARNING" || !SeverityRanks.ContainsKey(sev)) sev = dom.DefaultSeverity;

            double[] min, max, cen;
            // A supplied box needs three coordinates in both corners; otherwise a placeholder box
            // is laid out from an element id.
            if (WL(WGet(rec, "bbox_min")).Count >= 3 && WL(WGet(rec, "bbox_max")).Count >= 3)
            {
                min = WPoint(WGet(rec, "bbox_min"));
                max = WPoint(WGet(rec, "bbox_max"));
                cen = Enumerable.Range(0, 3).Select(i => (min[i] + max[i]) / 2)
                       .ToArray();
            }
            else
            {
                // The first truthy raw element id seeds the layout, or 1001 when there is none;
                // the parsed ids list is not used here.
                long ehash = WL(WOr(WGet(rec, "element_ids"), new object[] { WOr(WGet(rec, "element_id"), 1001L) })).Where(WTruthy).Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).DefaultIfEmpty(1001L).First();
                // The double modulo keeps negative seeds in range. For 1001: column 1001 % 40 = 1,
                // giving 1200; row floor(1001 / 40) % 30 = 25, giving 25000.
                double col = ((ehash % 40 + 40) % 40) * 1200.0, row = (((long)Math.Floor(ehash / 40.0) % 30) + 30) % 30 * 1000.0;
                double lvlZ = WN(rec, "level_elevation_mm", 0);
                
                min = [col, row, lvlZ];
                // For seed 1001 the box spans (1200, 25000, z) to (5400, 27400, z + 3000), with
                // its centre at (3300, 26200, z + 1500).
                max = [col + 4200, row + 2400, lvlZ + 3000];
                cen = [WR(col + 2100, 1), WR(row + 1200, 1), WR(lvlZ + 1500, 1)];
            }

            var elemLabels = WL(WGet(rec, "element_labels")).Select(WS).ToList();
            // Synthesized labels take the first matching arm, checking description keywords or the
            // category at the same index. For example, id 12345 in a wall warning gives 12345 %
            // 900 + 100 = 745, i.e. "Wall-745".
            if (elemLabels.Count == 0) elemLabels = ids.Select((v, i) => v switch
            {
                _ when desc.ToLowerInvariant().Contains("mep") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("MEP", StringComparison.OrdinalIgnoreCase)) => $"MEP-{(i == 0 ? "M" : "E")}-{v % 900 + 100:D3}",
                _ when desc.ToLowerInvariant().Contains("wall") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("Wall", StringComparison.OrdinalIgnoreCase)) => $"Wall-{v % 900 + 100:D3}",
                _ when desc.ToLowerInvariant().Contains("room") || desc.ToLowerInvariant().Contains("mahal") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("Room", StringComparison.OrdinalIgnoreCase)) => $"Room 1{(i == 0 ? "01" : "02")}",
                _ when desc.ToLowerInvariant().Contains("site") || desc.ToLowerInvariant().Contains("cad") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("CAD", StringComparison.OrdinalIgnoreCase)) => i == 0 ? "CAD-DIMENSIONS" : "CAD-PLINE",
                _ when desc.ToLowerInvariant().Contains("grid") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("Grid", StringComparison.OrdinalIgnoreCase)) => $"Grid {(char)(i == 0 ? 'A' : 'B')}",
                _ when desc.ToLowerInvariant().Contains("level") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("Level", StringComparison.OrdinalIgnoreCase)) => $"Level {(i == 0 ? "01" : "02")}",
                _ when desc.ToLowerInvariant().Contains("door") || (i < cats.Count && cats[Math.Min(i, cats.Count - 1)].Contains("Door", StringComparison.OrdinalIgnoreCase)) => $"Door {v % 90 + 100}",
                _ when desc.ToLowerInvariant().Contains("external") || desc.ToLowerInvariant().Contains("bağlı") => $"{WS(WOr(WGet(rec, "source_domain"), WGet(rec, "source_model"), $"Federated-Node-{i + 1:D2}"))}.rvt",
                _ => $"Model-{v % 900 + 100:D3}"
            }).ToList();
            // Supplied label lists shorter than the ids are padded, so every elemLabels[i] indexed
            // below exists.
            for (int li = elemLabels.Count; li < ids.Count; li++) elemLabels.Add($"Model-{ids[li] % 900 + 100:D3}");

            // Each id gets a contribution entry. When its metadata has a truthy creator, metadata
            // values win over defaults; otherwise the entry is synthesized, alternating by index
            // parity.
            var perElementContribs = ids.Select((v, i) => metadata.GetValueOrDefault(v.ToString()) is Dictionary<string, object> act && WTruthy(WGet(act, "creator")) ? new Dictionary<string, object>
            {
                { "creator", WOr(WGet(act, "creator"), "Revit User") },
                { "role", WOr(WGet(act, "role"), i == 0 ? "Structural Modeler" : "MEP / Systems Engineer") },
                { "last_changed_by", WOr(WGet(act, "last_changed_by"), WGet(act, "creator"), "Revit User") },
                { "change_date", WOr(WGet(act, "change_date"), DateTime.Now.ToString("yyyy-MM-dd HH:mm")) },
                { "element_id", v },
                { "element_id_text", v == 0 ? "-" : v.ToString(CultureInfo.InvariantCulture) },
                { "element_label", elemLabels[i] },
                { "category", cats.Count > 0 ? cats[Math.Min(i, cats.Count - 1)] : "Model Elements" },
                { "level_name", WOr(WGet(act, "level_name"), level) },
                { "workset_name", WOr(WGet(act, "workset_name"), i == 0 ? "Architecture_Shared_Workset" : "MEP_Trade_Workset") },
                { "last_change_event", WOr(WGet(act, "last_change_event"), desc.ToLowerInvariant().Contains("join") || desc.ToLowerInvariant().Contains("overlap") ? "Geometry / Join Operation" : "Parameter Edit / Geometry Correction") },
                { "bbox_min", PyText.ListCopy(min.Select(x => (object)x)) },
                { "bbox_max", PyText.ListCopy(max.Select(x => (object)x)) }
            } : new Dictionary<string, object>
            {
                { "creator", i % 2 == 0 ? "Revit Modeler" : "MEP Systems Engineer" },
                { "role", i % 2 == 0 ? "Structural / Architectural Modeler" : "MEP / Systems Engineer" },
                { "last_changed_by", i % 2 == 0 ? "Revit Modeler" : "MEP Systems Engineer" },
                { "change_date", DateTime.Now.AddHours(-(primaryId % 720 + 2)).ToString("yyyy-MM-dd HH:mm") },
                { "element_id", v },
                { "element_id_text", v == 0 ? "-" : v.ToString(CultureInfo.InvariantCulture) },
                { "element_label", elemLabels[i] },
                { "category", cats.Count > 0 ? cats[Math.Min(i, cats.Count - 1)] : "Model Elements" },
                { "level_name", level },
                { "workset_name", i == 0 ? "Architecture_Shared_Workset" : "MEP_Trade_Workset" },
                { "last_change_event", desc.ToLowerInvariant().Contains("overlap") || desc.ToLowerInvariant().Contains("join") ? "Geometry / Position Adjustment" : "Parameter Modification" },
                { "bbox_min", PyText.ListCopy(min.Select(x => (object)x)) },
                { "bbox_max", PyText.ListCopy(max.Select(x => (object)x)) }
            }).ToList();

            // The owner comes from the first element entry, and from the record only when there
            // are no ids.
            string lastOwner = perElementContribs.Count > 0 ? WS(perElementContribs[0], "last_changed_by", "") : WS(WOr(WGet(rec, "last_changed_by"), WGet(rec, "owner"), "Revit User"));

            // element_ids and all_element_ids hold the same list object, so changing one changes
            // the other.
            return new Dictionary<string, object>
            {
                { "warning_id", WOr(WGet(rec, "warning_id"), $"WARN-{(index + 1):D4}") },
                { "warning_index", Convert.ToInt32(WOr(WGet(rec, "warning_index"), index), CultureInfo.InvariantCulture) },
                { "description", desc },
                { "signature", NormalizeWarningSignature(desc) },
                { "domain", dom.DomainId },
                { "domain_id", dom.DomainId },
                { "domain_title_tr", dom.TitleTr },
                { "domain_title_en", dom.TitleEn },
                { "severity", sev },
                { "severity_rank", SeverityRanks[sev] },
                { "regen_penalty_ms", WN(WOr(WGet(rec, "regen_penalty_ms"), dom.RegenPenaltyMs)) },
                { "preview_archetype", WS(WOr(WGet(rec, "preview_archetype"), dom.PreviewArchetype)) },
                { "auto_remediation_strategy", WS(WOr(WGet(rec, "auto_remediation_strategy"), dom.AutoRemediationStrategy)) },
                { "can_auto_remediate", WTruthy(WGet(rec, "can_auto_remediate", dom.CanAutoRemediate)) },
                { "element_id", primaryId },
                { "element_id_text", primaryId == 0 ? "-" : primaryId.ToString(CultureInfo.InvariantCulture) },
                { "secondary_element_id", secondaryId },
                { "element_ids", ids },
                { "all_element_ids", ids },
                { "element_labels", elemLabels },
                { "elements", perElementContribs },
                { "workset_name", perElementContribs.Count > 0 ? perElementContribs[0]["workset_name"] : WOr(WGet(rec, "workset_name"), "Shared Views, Levels, Grids") },
                { "last_changed_by", lastOwner },
                { "owner", lastOwner },
                { "categories", cats },
                { "category_pair", categoryPair },
                { "level_name", level },
                { "level_elevation_mm", WN(rec, "level_elevation_mm", min[2]) },
                { "bbox_min", min },
                { "bbox_max", max },
                { "centroid", cen },
                { "element_geometries", WL(WGet(rec, "element_geometries")) },
                { "root_cause_tr", dom.RootCauseTr },
                { "resolution_steps_tr", dom.ResolutionStepsTr },
                { "needs_action", true }
            };
        }

        /// <summary>
        /// Maps each element id to the warnings that list it; a warning is appended once per id in
        /// its list, and the first occurrence creates that id's list.
        /// </summary>
        private static Dictionary<long, List<Dictionary<string, object>>> WarningElementMap(IEnumerable<Dictionary<string, object>> items)
        {
            var d = new Dictionary<long, List<Dictionary<string, object>>>();
            foreach (var w in items)
                foreach (long i in WIds(w))
                    (d.TryGetValue(i, out var l) ? l : d[i] = []).Add(w);
            return d;
        }

        private static Dictionary<string, object> WarningGroup(List<Dictionary<string, object>> warnings, int total, string mode, string key, string title, string subtitle, long keystone = 0)
        {
            // The group needs at least one warning. The highest severity rank, then the largest
            // regen penalty, picks the warning whose domain fields describe the group.
            var top = warnings.OrderByDescending(w => WN(w, "severity_rank")).ThenByDescending(w => WN(w, "regen_penalty_ms")).First();
            // Element ids are unioned across warnings, deduplicated and sorted ascending.
            var ids = warnings.SelectMany(WIds).Distinct().OrderBy(x => x).ToList();
            double pen = warnings.Sum(w => WN(w, "regen_penalty_ms"));
            int autoRem = warnings.Count(w => WTruthy(WGet(w, "can_auto_remediate")));
            
            var group = new Dictionary<string, object>
            {
                { "group_key", key }, { "grouping_mode", mode }, { "group_title", title }, { "group_subtitle", subtitle },
                { "warning_count", warnings.Count }, { "share_pct", total > 0 ? WR(warnings.Count * 100.0 / total, 1) : 0.0 },
                { "unique_element_count", ids.Count }, { "element_ids", ids }, { "keystone_element_id", keystone },
                { "highest_severity", top["severity"] }, { "highest_severity_rank", top["severity_rank"] },
                { "can_auto_remediate", autoRem > 0 }, { "auto_remediable_count", autoRem },
                { "total_regen_penalty_ms", WR(pen, 1) }, { "total_regen_penalty_sec", WR(pen / 1000.0, 2) },
                { "sample_warning", warnings[0] }, { "warnings", warnings }
            };
            // Domain fields are copied from the top warning, so every record passed in must carry
            // these keys, as enriched records do.
            foreach (var k in new[] { "domain_id", "domain_title_tr", "preview_archetype", "auto_remediation_strategy", "root_cause_tr", "resolution_steps_tr" })
                group[k] = top[k];
            return group;
        }

        private static List<Dictionary<string, object>> OrderWarningGroups(IEnumerable<Dictionary<string, object>> groups, string prefix, bool titleTie = false)
        {
            // Groups rank by severity, then warning count, then total penalty, all descending;
            // LINQ ordering is stable, so remaining ties keep input order unless titleTie adds an
            // ordinal title comparison.
            var ordered = groups.OrderByDescending(g => WN(g, "highest_severity_rank")).ThenByDescending(g => WN(g, "warning_count")).ThenByDescending(g => WN(g, "total_regen_penalty_ms"));
            var sorted = (titleTie ? ordered.ThenBy(g => WS(g, "group_title"), StringComparer.Ordinal) : ordered).ToList();
            // The group dictionaries are modified in place. D2 sets a minimum width, so prefix "G"
            // gives G01 to G99 and then G100.
            for (int i = 0; i < sorted.Count; i++) sorted[i]["group_id"] = prefix + (i + 1).ToString("D2", CultureInfo.InvariantCulture);
            return sorted;
        }
    }
