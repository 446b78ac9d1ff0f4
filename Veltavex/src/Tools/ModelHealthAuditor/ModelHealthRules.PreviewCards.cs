/*
 * Turns warning-group intelligence into a list of preview-card dictionaries and draws a
 * cascade-network SVG for one warning cluster. Each card reads its fields from a group, with a
 * sample warning as the next source in each WOr chain. It collects levels, owners and
 * fingerprints, and embeds three SVG previews made by RenderWarningPreviewSvg.
 * RenderCascadeNetworkSvg places up to eight satellite elements evenly on a circle around a hub
 * element and builds the markup in one StringBuilder pass.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        public static List<Dictionary<string, object>> BuildWarningPreviewCardsPayload(Dictionary<string, object> intelligence, int maxCards = 30)
        {
            IDictionary groupsByMode = WGet(intelligence, "groups_by_mode", null) as IDictionary;
            // Groups come from groups_by_mode["by_signature"] when groups_by_mode is a dictionary;
            // the top-level "groups" entry is the next candidate in the WOr chain.
            List<Dictionary<string, object>> series = WDList(WOr(groupsByMode != null ? groupsByMode["by_signature"] : null, WGet(intelligence, "groups", null)));
            List<Dictionary<string, object>> cards = new List<Dictionary<string, object>>();
            // A maxCards of 0 means 30, and any negative value is raised to 1, so maxCards = -5
            // yields at most one card.
            foreach (Dictionary<string, object> series1 in series.Take(System.Math.Max(1, maxCards == 0 ? 30 : maxCards)))
            {
                List<Dictionary<string, object>> warnings = WDList(WGet(series1, "warnings", null));
                // Candidates for the sample warning, in order: the group's sample_warning, its
                // first warning, then the group dictionary itself.
                Dictionary<string, object> sampleWarning = WDict(WOr(WGet(series1, "sample_warning", null), warnings.FirstOrDefault(), series1));
                // Representative ids look at the sample warning first and then the group. Each
                // value goes through Convert.ToInt64, which throws on text that is not numeric.
                List<long> fallbackElementIds = WL(WOr(WGet(sampleWarning, "element_ids", null), WGet(series1, "element_ids", null)))
                    .Select(x => System.Convert.ToInt64(x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                // The order is the reverse of the line above: group ids first, then the
                // representative ids. The two lists can therefore differ.
                List<long> sampleElementIds = WL(WOr(WGet(series1, "element_ids", null), fallbackElementIds)).Select(x => System.Convert.ToInt64(x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                // Distinct non-empty level names in ordinal order; the sample warning's level is
                // used only when no warning supplies one.
                List<string> levelNames = warnings.Select(w => WS(w, "level_name", "")).Where(s => s.Length > 0).Distinct().OrderBy(x => x, System.StringComparer.Ordinal).ToList();
                if (levelNames.Count == 0 && WS(sampleWarning, "level_name", "").Length > 0)
                    levelNames.Add(WS(sampleWarning, "level_name", ""));
                List<string> resolutionSteps = WarningSteps(WOr(WGet(series1, "resolution_steps_tr", null), WGet(sampleWarning, "resolution_steps_tr", null)));
                // Defaults: severity MEDIUM, warning_count 1, unique_element_count equal to the
                // number of sample ids. Primary and secondary ids become 0 through FirstOrDefault
                // when fewer than one or two representative ids exist. Only the heatmap preview
                // receives the full warning list.
                cards.Add(new Dictionary<string, object>
                {
                    ["group_key"] = WS(series1, "group_key", ""),
                    ["group_title"] = WS(series1, "group_title", ""),
                    ["domain_id"] = WS(series1, "domain_id", ""),
                    ["domain_label_tr"] = WS(series1, "domain_title_tr", ""),
                    ["severity"] = WOr(WGet(series1, "highest_severity", null), WGet(sampleWarning, "severity", null), "MEDIUM"),
                    ["warning_count"] = (int)WN(WOr(WGet(series1, "warning_count", null), 1)),
                    ["unique_element_count"] = (int)WN(WOr(WGet(series1, "unique_element_count", null), sampleElementIds.Count)),
                    ["total_regen_penalty_ms"] = WN(series1, "total_regen_penalty_ms", 0d),
                    ["levels"] = levelNames,
                    ["owners"] = ExtractWarningOwners(warnings),
                    ["fingerprints"] = ExtractWarningFingerprints(warnings),
                    ["categories"] = WL(WGet(sampleWarning, "categories", null)).Select((System.Func<object, string>)WS).ToList(),
                    ["sample_element_ids"] = sampleElementIds,
                    ["representative_element_ids"] = fallbackElementIds,
                    ["primary_element_id"] = fallbackElementIds.FirstOrDefault(),
                    ["secondary_element_id"] = fallbackElementIds.Skip(1).FirstOrDefault(),
                    ["root_cause_tr"] = WOr(WGet(series1, "root_cause_tr", null), WGet(sampleWarning, "root_cause_tr", null)),
                    ["resolution_tr"] = resolutionSteps.Count > 0 ? string.Join(" • ", resolutionSteps) : WS(series1, "resolution_tr", ""),
                    ["auto_strategy"] = WOr(WGet(series1, "auto_remediation_strategy", null), WGet(sampleWarning, "auto_remediation_strategy", null), "MANUAL_INSPECTION"),
                    ["plan_svg"] = RenderWarningPreviewSvg(sampleWarning, 340, 200, "plan", null),
                    ["iso_svg"] = RenderWarningPreviewSvg(sampleWarning, 340, 200, "iso", null),
                    ["heatmap_svg"] = RenderWarningPreviewSvg(sampleWarning, 340, 200, "heatmap", warnings)
                });
            }
            return cards;
        }

        public static string RenderCascadeNetworkSvg(Dictionary<string, object> cluster, int width = 360, int height = 200)
        {
            // Width 0 becomes 360 and anything below 220 becomes 220; for example, width 100 gives
            // 220. Height follows the same rule with 200 and 140.
            int w = System.Math.Max(220, width == 0 ? 360 : width);
            int h = System.Math.Max(140, height == 0 ? 200 : height);
            // Without a hub id or category, 1001 and "Walls" are used.
            long hub = System.Convert.ToInt64(WOr(WGet(cluster, "hub_element_id", null), 1001L), System.Globalization.CultureInfo.InvariantCulture);
            string hubCategory = WS(WOr(WGet(cluster, "hub_category", null), "Walls"));
            // The hub is removed from the element list before the first eight are taken, so it
            // never appears as its own satellite.
            var satellites = WL(WOr(WGet(cluster, "element_ids", null), new[] { hub }))
                .Select(x => System.Convert.ToInt64(x, System.Globalization.CultureInfo.InvariantCulture))
                .Where(id => id != hub)
                .Take(8)
                .ToList();

            // The centre sits 10 units below the middle so the ring stays clear of the 24-unit
            // header. Tracing w=360, h=200: cx=180, cy=110, radius=min(360,172)*0.34=58.48.
            double cx = WR(w * 0.5, 1), cy = WR((h + 20) * 0.5, 1);
            double radius = System.Math.Min((double)w, h - 28d) * 0.34;
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {0} {1}\" width=\"{0}\" height=\"{1}\" style=\"background:#F8FAFC;border:1px solid #CBD5E1;border-radius:6px;font-family:'Segoe UI',sans-serif;\">", w, h);
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<rect x=\"0\" y=\"0\" width=\"{0}\" height=\"24\" fill=\"#FFFFFF\" /><line x1=\"0\" y1=\"24\" x2=\"{0}\" y2=\"24\" stroke=\"#CBD5E1\" stroke-width=\"1\" />", w);
            // The header shows cluster_id, defaulting to CSC-01, and warning_count, defaulting to
            // 1. The cluster id is passed through WXml before it is inserted.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<text x=\"8\" y=\"16\" font-size=\"10.5\" font-weight=\"bold\" fill=\"#0F172A\">ZİNCİRLEME UYARI AĞI ({0})  |  Kök Eleman: #{1} ({2} Uyarı)</text>",
                WXml(WOr(WGet(cluster, "cluster_id", null), "CSC-01")), hub, (int)WN(cluster, "warning_count", 1d));
            // Subtracting π/2 puts the first satellite straight above the hub. In SVG's downward y
            // axis the rest follow clockwise at equal angles; for four satellites with the trace
            // above, the first sits at (180, 51.52).
            var positions = satellites.Select((id, i) => new
            {
                Id = id,
                X = WR(cx + System.Math.Cos((2 * System.Math.PI * i / System.Math.Max(satellites.Count, 1)) - System.Math.PI / 2d) * radius, 1),
                Y = WR(cy + System.Math.Sin((2 * System.Math.PI * i / System.Math.Max(satellites.Count, 1)) - System.Math.PI / 2d) * radius, 1)
            }).ToList();
            // Edges are written before any circle so the node circles paint over the dashed lines.
            foreach (var pos in positions)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\" stroke=\"#DC2626\" stroke-width=\"2\" stroke-dasharray=\"4,2\" />",
                    cx, cy, pos.X, pos.Y);
            foreach (var pos in positions)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<circle cx=\"{0}\" cy=\"{1}\" r=\"14\" fill=\"#FEF3C7\" stroke=\"#D97706\" stroke-width=\"2\" data-element-id=\"{2}\" />",
                    pos.X, pos.Y, pos.Id);
                // Adding 3 to y roughly centres the label text inside its 14-unit circle.
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<text x=\"{0}\" y=\"{1}\" font-size=\"8.5\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#92400E\">#{2}</text>",
                    pos.X, pos.Y + 3d, pos.Id);
            }
            // The hub circle is written last so it covers the ends of every edge.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<circle cx=\"{0}\" cy=\"{1}\" r=\"20\" fill=\"#FEE2E2\" stroke=\"#DC2626\" stroke-width=\"2.5\" data-element-id=\"{2}\" />",
                cx, cy, hub);
            // Only the first six characters of the hub category fit in the label, so "Windows"
            // becomes "Window".
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<text x=\"{0}\" y=\"{1}\" font-size=\"9.5\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#991B1B\">{2} #{3}</text>",
                cx, cy + 3d, WXml(hubCategory.Substring(0, System.Math.Min(hubCategory.Length, 6))), hub);

            sb.Append("</svg>");
            return sb.ToString();
        }
    }
}
