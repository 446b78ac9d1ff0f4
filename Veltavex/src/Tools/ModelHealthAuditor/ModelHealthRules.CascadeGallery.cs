/*
 * Renders two HTML dashboard sections for model-warning analysis and builds the dashboard data
 * they read. AnalyzeModelWarningsDashboard enriches raw warnings and groups them under every
 * grouping mode. It then derives Pareto signatures, keystone elements, severity counts and a
 * health score, and attaches the interaction graph, resolution plan, BEP stage gate and workset
 * SLA rows. AppendCascadeWorkspace reads the cascade_graph, optimal_resolution_plan and
 * bep_stage_gate keys that this result carries. AppendGalleryWorkspace turns prepared card
 * dictionaries into a preview grid. Both renderers append to a shared StringBuilder and set their
 * section to display none unless activeSection is "all" or their own name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO.Compression;
using System.Text;
using System.Collections;
using System.Globalization;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Writes the cascade section in three parts: a stage-gate badge bar, a table of up to
        /// eight resolution steps, and up to three cluster network diagrams.
        /// </summary>
        private static void AppendCascadeWorkspace(StringBuilder sb, string activeSection, Dictionary<string, object> intel, Func<string, string, string> T)
        {
            // The section markup is emitted in every case; only its CSS display value changes.
            string sCascade = activeSection == "all" || activeSection == "cascade" ? "block" : "none";
            var cascade = WDict(WGet(intel, "cascade_graph"));
            var plan = WDict(WGet(intel, "optimal_resolution_plan"));
            var bep = WDict(WGet(intel, "bep_stage_gate"));
            // stage_readiness_matrix is looked up inside bep_stage_gate and is keyed by stage
            // code.
            var bepMatrix = WDict(WGet(bep, "stage_readiness_matrix"));

            sb.Append("<section id=\"sec-cascade\" style=\"display:").Append(sCascade).Append(";\">\n");
            sb.Append("<div class=\"mh-bep-bar\">");
            sb.AppendFormat("<span style=\"font-weight:700;font-size:12.5px;\">{0}:</span><div style=\"display:flex;gap:8px;flex-wrap:wrap;\">", WH(T("ISO 19650 / BEP Aşama Kapısı", "ISO 19650 / BEP Stage Gate")));
            // The four stages are always shown in this fixed order, and PASS is the alternative
            // value given to WOr when reading each stage's verdict.
            foreach (var st in new[] { "SD", "DD", "CD", "IFC" })
            {
                string v = WS(WOr(WGet(WDict(WGet(bepMatrix, st)), "verdict"), "PASS"));
                // Only PASS maps to sev-low and only CONDITIONAL_PASS maps to sev-high; any other
                // verdict string gets sev-critical, e.g. FAIL.
                string vc = v == "PASS" ? "sev-low" : (v == "CONDITIONAL_PASS" ? "sev-high" : "sev-critical");
                sb.AppendFormat("<span class=\"badge {0}\">{1}: {2}</span>", vc, WH(st), WH(v));
            }
            sb.Append("</div></div>\n");

            // Cascade table
            sb.Append("<div class=\"mh-card\"><div class=\"mh-card-head\">");
            sb.AppendFormat("<span class=\"mh-card-title\">{0}</span>", WH(T("Optimum Kök Neden Çözüm Sırası", "Optimal Root-Cause Resolution Plan")));
            sb.AppendFormat("<span class=\"mh-muted\" style=\"font-size:11.5px;\">{0}</span></div>", WH(WOr(WGet(plan, "summary_tr"), T("Optimum kök neden sırası hesaplandı.", "Optimal root-cause resolution order calculated."))));
            // There are nine header cells, which is why the empty-state row below spans colspan 9.
            sb.AppendFormat("<table><thead><tr><th>#</th><th>ID</th><th>{0}</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th><th>{5}</th><th>{6}</th></tr></thead><tbody>",
                WH(T("Kategori", "Category")), WH(T("Kat", "Level")), WH(T("Disiplin", "Domain")), WH(T("Çözülen Uyarı", "Resolved Warns")), WH(T("Kazanılan Süre", "Saved ms")), WH(T("Kümülatif %", "Cumulative %")), WH(T("İşlem", "Action")));
            // At most the first eight plan steps are shown, however many the plan holds.
            var steps = WDList(WGet(plan, "steps")).Take(8).ToList();
            if (steps.Count == 0)
            {
                sb.AppendFormat("<tr><td colspan=\"9\" class=\"mh-muted\" style=\"text-align:center;\">{0}</td></tr>", WH(T("Kök neden adımı bulunamadı.", "No root-cause cascade steps found.")));
            }
            else
            {
                foreach (var step in steps)
                {
                    // The element id defaults to 0 and is formatted with the invariant culture, so
                    // it appears as plain digits in the code cell and in the onclick arguments.
                    string id = Convert.ToString(WGet(step, "target_element_id", 0L), CultureInfo.InvariantCulture) ?? "0";
                    // Placeholder {1} is reused three times, so the displayed id and both the
                    // focus and section-box actions target the same element. step_number and
                    // resolved_warning_count are cast to int, which truncates fractions. Saved ms
                    // uses the "0" format with a leading minus, so 12.6 becomes -13 ms. Cumulative
                    // percent keeps one decimal, so 37.46 becomes 37.5%.
                    sb.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "<tr><td><strong>{0}</strong></td><td><code>#{1}</code></td><td>{2}</td><td>{3}</td><td>{4}</td><td><strong>{5}</strong></td><td>-{6:0} ms</td><td>{7:0.0}%</td><td style=\"white-space:nowrap;\"><button type=\"button\" class=\"action-btn primary\" style=\"flex:none;padding:3px 8px;margin-right:4px;\" onclick=\"triggerRevitAction('focus','{1}','')\">{8}</button><button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:3px 8px;\" onclick=\"triggerRevitAction('sectionbox','{1}','')\">{9}</button></td></tr>",
                        (int)WN(step, "step_number", 1), WH(id), WH(WGet(step, "target_category", "Element")), WH(WGet(step, "target_level", "-")), WH(WGet(step, "primary_domain_title_tr", "-")), (int)WN(step, "resolved_warning_count", 0), WN(step, "saved_regen_ms", 0), WN(step, "cumulative_resolved_pct", 0), WH(T("Odakla", "Focus")), "3B");
                }
            }
            sb.Append("</tbody></table></div>\n");

            // Cascade clusters
            sb.Append("<div style=\"display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:12px;\">");
            // Only the first three clusters are drawn, each as a 360 by 195 diagram from
            // RenderCascadeNetworkSvg inside an auto-fit grid.
            foreach (var cluster in WDList(WGet(cascade, "cascade_clusters")).Take(3))
            {
                sb.Append("<div class=\"mh-card\" style=\"margin-bottom:0;\">")
                  .Append(RenderCascadeNetworkSvg(cluster, 360, 195))
                  .Append("</div>");
            }
            sb.Append("</div>\n</section>\n");
        }

        /// <summary>
        /// Writes one preview card per entry in cards, using the list index as the card number.
        /// Keys read with the indexer must exist in every card dictionary, or a
        /// KeyNotFoundException is thrown.
        /// </summary>
        private static void AppendGalleryWorkspace(StringBuilder sb, string activeSection, List<Dictionary<string, object>> cards, Func<string, string, string> T)
        {
            string sGallery = activeSection == "all" || activeSection == "gallery" ? "block" : "none";
            sb.Append("<section id=\"sec-gallery\" style=\"display:").Append(sGallery).Append(";\">\n");
            sb.Append("<div class=\"section-header\"><h2>").Append(WH(T("Uyarı Geometri & Isı Haritası Kartları", "Warning Geometry & Heatmap Cards"))).Append("</h2>");
            // The header buttons pass the same mode names (plan, iso, heatmap) that each card's
            // own toggle uses.
            sb.Append("<div style=\"display:flex;gap:6px;\">").Append("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"switchAllPreviews('plan')\">Plan</button>").Append("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"switchAllPreviews('iso')\">3D</button>").AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"switchAllPreviews('heatmap')\">{0}</button>", WH(T("Isı Haritası", "Heatmap"))).Append("</div></div>\n");
            sb.Append("<div id=\"previewGrid\" class=\"preview-grid\">");

            for (int ci = 0; ci < cards.Count; ci++)
            {
                var c = cards[ci];
                string sev = WS(c, "severity");
                string autoStr = WS(c, "auto_strategy");
                // At most 25 sample ids are kept, comma-joined. This one string drives both group
                // buttons and also goes into the search text.
                string elIds = string.Join(",", WL(c["sample_element_ids"]).Select(WS).Take(25));
                // Convert.ToInt64 throws on non-numeric text but returns 0 for null, and a 0
                // suppresses the numbered focus buttons below.
                long primEl = Convert.ToInt64(c["primary_element_id"], CultureInfo.InvariantCulture);
                long secEl = Convert.ToInt64(c["secondary_element_id"], CultureInfo.InvariantCulture);
                // The display strings keep only the first three levels and categories, and empty
                // results fall back to the generic labels below.
                string lvlStr = string.Join(", ", WL(c["levels"]).Select(WS).Take(3));
                string catStr = string.Join(" x ", WL(c["categories"]).Select(WS).Take(3));
                if (lvlStr.Length == 0) lvlStr = T("Genel Model", "General Model");
                if (catStr.Length == 0) catStr = T("Elemanlar", "Elements");

                // Owners and fingerprints keep every entry, pipe-joined, for the data-owners and
                // data-fps attributes.
                string owners = string.Join("|", WL(c["owners"]).Select(WS));
                string fps = string.Join("|", WL(c["fingerprints"]).Select(WS));
                // The search text joins the title, domain label, the truncated level and category
                // strings, all owners, the capped id list and the strategy, separated by spaces.
                string searchable = string.Join(" ", WS(c, "group_title"), WS(c, "domain_label_tr"), lvlStr, catStr, owners, elIds, autoStr);
                // Any non-empty strategy other than MANUAL_INSPECTION or NONE counts as
                // auto-remediable, so an unrecognised strategy string still yields data-can-auto
                // 1.
                bool canAuto = autoStr != "MANUAL_INSPECTION" && autoStr != "NONE" && autoStr != "";

                // The card index ci fills {12} in the toggle and in the stage-plan-, stage-iso-
                // and stage-heatmap- ids, so each switchPreviewMode call reaches its own card's
                // stages. The plan stage starts visible, and the other two stages carry the hidden
                // class. data-levels holds the full pipe-joined level list, not the three-level
                // display text. The three SVG values are inserted as markup directly, while text
                // values go through WH. The format ends with the card-actions div still open.
                sb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<div class=\"preview-card\" data-group-key=\"{0}\" data-severity=\"{1}\" data-domain=\"{2}\" data-levels=\"{3}\" data-owners=\"{4}\" data-fps=\"{5}\" data-can-auto=\"{6}\" data-search=\"{7}\">" +
                    "<div class=\"card-top\"><div class=\"card-badges\"><span class=\"badge sev-{8}\">{1}</span><span class=\"badge badge-domain\">{9}</span><span class=\"badge badge-count\">{10}</span><span class=\"badge badge-regen\">+{11:0} ms</span></div>" +
                    "<div class=\"view-toggle\" data-card-index=\"{12}\"><button type=\"button\" class=\"toggle-btn active\" onclick=\"switchPreviewMode({12}, 'plan')\">Plan</button><button type=\"button\" class=\"toggle-btn\" onclick=\"switchPreviewMode({12}, 'iso')\">3D</button><button type=\"button\" class=\"toggle-btn\" onclick=\"switchPreviewMode({12}, 'heatmap')\">{13}</button></div></div>" +
                    "<h3 class=\"card-title\">{14}</h3><div class=\"card-meta\">{15} &bull; {16}</div>" +
                    "<div id=\"stage-plan-{12}\" class=\"svg-stage\">{17}</div><div id=\"stage-iso-{12}\" class=\"svg-stage hidden\">{18}</div><div id=\"stage-heatmap-{12}\" class=\"svg-stage hidden\">{19}</div>" +
                    "<div class=\"playbook-box\"><div class=\"pb-row\"><span class=\"pb-label\">{20}:</span> {21}</div><div class=\"pb-row\"><span class=\"pb-label\">{22}:</span> {23}</div></div><div class=\"card-actions\">",
                    WH(c["group_key"]), WH(sev), WH(c["domain_id"]), WH(string.Join("|", WL(c["levels"]).Select(WS))), WH(owners), WH(fps), canAuto ? "1" : "0", WH(searchable), WH(sev.ToLowerInvariant()), WH(c["domain_label_tr"]), c["warning_count"], c["total_regen_penalty_ms"], ci, WH(T("Isı", "Heat")), WH(c["group_title"]), WH(lvlStr), WH(catStr), c["plan_svg"], c["iso_svg"], c["heatmap_svg"], WH(T("Kök Neden", "Root Cause")), WH(c["root_cause_tr"]), WH(T("Çözüm", "Resolution")), WH(c["resolution_tr"])
                );

                sb.AppendFormat("<button type=\"button\" class=\"action-btn primary\" onclick=\"triggerRevitAction('focus', '{0}', '')\">{1}</button>", WH(elIds), WH(T("Grubu Odakla", "Focus Group")));
                sb.AppendFormat("<button type=\"button\" class=\"action-btn secondary\" onclick=\"triggerRevitAction('sectionbox', '{0}', '')\">3B</button>", WH(elIds));

                // The primary and secondary buttons appear only for positive ids, so a missing id
                // that converts to 0 leaves them out.
                if (primEl > 0) sb.AppendFormat("<button type=\"button\" class=\"action-btn secondary\" onclick=\"triggerRevitAction('focus', '{0}', '')\">1. #{0}</button>", primEl);
                if (secEl > 0) sb.AppendFormat("<button type=\"button\" class=\"action-btn secondary\" onclick=\"triggerRevitAction('focus', '{0}', '')\">2. #{0}</button>", secEl);
                // Closes the card-actions div opened by the large format string, then closes the
                // preview card itself.
                sb.Append("</div></div>\n");
            }
            sb.Append("</div>\n</section>\n");
        }

        /// <summary>
        /// A null rawWarnings is treated as an empty sequence, which gives a score of 100 and grade
        /// A. An unknown groupingMode falls back to by_signature.
        /// </summary>
        public static Dictionary<string, object> AnalyzeModelWarningsDashboard(IEnumerable<object> rawWarnings = null, string groupingMode = "by_signature")
        {
            // Each warning is enriched together with its zero-based position in the input.
            var items = (rawWarnings ?? Enumerable.Empty<object>()).Select((w, i) => EnrichWarningRecord(w, i)).ToList();
            // Every mode is grouped up front. by_signature, by_hotzone and by_workset are indexed
            // directly below, so GroupingModes must contain them or a KeyNotFoundException is
            // thrown.
            var byMode = GroupingModes.ToDictionary(m => m, m => GroupWarningsInteractive(items, m), StringComparer.Ordinal);
            string mode = GroupingModes.Contains(groupingMode) ? groupingMode : "by_signature";

            var pareto = new List<string>();
            double cum = 0.0;
            // Signature groups are taken largest first, with ties broken by regen penalty, until
            // the summed share_pct reaches 80. The group that crosses 80 is included, so shares of
            // 50, 25 and 10 yield three keys (50, 75, 85). If the shares never reach 80, every
            // group is listed.
            foreach (var g in byMode["by_signature"].OrderByDescending(g => WN(g, "warning_count")).ThenByDescending(g => WN(g, "total_regen_penalty_ms")))
            {
                pareto.Add(WS(g, "group_key"));
                cum += WN(g, "share_pct");
                if (cum >= 80.0) break;
            }

            var map = WarningElementMap(items);
            // Keystone elements are those tied to two or more warnings. They are ordered by that
            // count descending, then by id ascending, so ties come out in a fixed order.
            var keystone = map.Where(k => k.Value.Count >= 2).OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key).Select(k => k.Key).ToList();

            // Severity matching here is exact and case-sensitive, so any other spelling falls into
            // no bucket.
            int critical = items.Count(w => WS(w, "severity") == "CRITICAL");
            int high = items.Count(w => WS(w, "severity") == "HIGH");
            int medium = items.Count(w => WS(w, "severity") == "MEDIUM");
            int low = items.Count(w => WS(w, "severity") == "LOW");
            double penalty = items.Sum(w => WN(w, "regen_penalty_ms"));
            // The weighted penalty is capped at 100 before subtraction, with weights of 4.5 per
            // critical, 2.5 per high, 1.2 per medium and 0.5 per low. For example, 2 critical, 3
            // high, 5 medium and 10 low give 9 + 7.5 + 6 + 5 = 27.5, so the score is 72.5 and the
            // grade is C.
            double score = items.Count == 0 ? 100.0 : Math.Max(0.0, WR(100.0 - Math.Min(100.0, critical * 4.5 + high * 2.5 + medium * 1.2 + low * 0.5), 1));
            // The thresholds are inclusive: 90 and above is A, 78 is B, 65 is C, and anything
            // lower is D.
            string grade = score >= 90.0 ? "A" : score >= 78.0 ? "B" : score >= 65.0 ? "C" : "D";

            var graph = BuildWarningElementInteractionGraph(items);
            var plan = ComputeOptimalResolutionSequence(items, 12);

            // The indexers require graph to hold multi_warning_clusters and plan to hold
            // steps_for_80_pct; a missing key throws. total_groups counts only the selected mode's
            // groups.
            var kpis = new Dictionary<string, object>
            {
                ["total_warnings"] = items.Count, ["total_groups"] = byMode[mode].Count,
                ["critical_count"] = critical, ["high_count"] = high, ["medium_count"] = medium, ["low_count"] = low,
                ["unique_affected_elements"] = map.Count, ["keystone_count"] = keystone.Count,
                ["cascade_cluster_count"] = WDList(graph["multi_warning_clusters"]).Count,
                ["steps_for_80_pct_resolution"] = plan["steps_for_80_pct"],
                ["hotzone_count"] = byMode["by_hotzone"].Count, ["workset_count"] = byMode["by_workset"].Count,
                ["auto_remediable_count"] = items.Count(w => WTruthy(WGet(w, "can_auto_remediate"))),
                ["estimated_regen_penalty_ms"] = WR(penalty, 1), ["estimated_regen_penalty_sec"] = WR(penalty / 1000.0, 2),
                ["warning_health_score"] = score, ["warning_grade"] = grade
            };

            var result = new Dictionary<string, object>
            {
                ["grouping_mode"] = mode, ["total_warnings"] = items.Count, ["warnings"] = items, ["enriched_warnings"] = items,
                ["groups"] = byMode[mode], ["groups_by_mode"] = byMode, ["pareto_top_signatures"] = pareto,
                ["keystone_element_ids"] = keystone, ["cascade_graph"] = graph, ["optimal_resolution_plan"] = plan, ["kpis"] = kpis
            };
            // These two calls run after result is complete because both read from it, and the
            // stage gate is evaluated for the CD stage.
            result["bep_stage_gate"] = EvaluateBepWarningStageGate(result, "CD");
            result["workset_sla_compliance"] = EvaluateWorksetSlaCompliance(result);
            return result;
        }

        /// <summary>
        /// Groups warnings by workset and marks a workset compliant only when both its critical
        /// count and its summed regen penalty stay within the limits. With the defaults, one
        /// critical warning or more than 400 ms causes a breach. A null dashboard yields zero rows.
        /// </summary>
        public static Dictionary<string, object> EvaluateWorksetSlaCompliance(IDictionary<string, object> dashboard, int maxCriticalPerWorkset = 0, double maxRegenMsPerWorkset = 400.0)
        {
            var dict = dashboard ?? new Dictionary<string, object>();
            // Reads warnings, with enriched_warnings as the alternative given to WOr; in
            // AnalyzeModelWarningsDashboard both keys hold the same list.
            var warnings = WDList(WOr(WGet(dict, "warnings"), WGet(dict, "enriched_warnings")));
            var rows = new List<Dictionary<string, object>>();

            // Names are trimmed and then compared ordinally, so differences in case make separate
            // rows while surrounding spaces do not. Warnings without a workset fall under the
            // literal shared bucket name.
            foreach (var grp in warnings.GroupBy(w => WS(WOr(WGet(w, "workset_name"), "Shared Views, Levels, Grids")).Trim(), StringComparer.Ordinal))
            {
                // Severity is upper-cased here, unlike the exact match used in the dashboard
                // counts, with MEDIUM as the alternative value.
                int crit = grp.Count(w => WS(WOr(WGet(w, "severity"), "MEDIUM")).ToUpperInvariant() == "CRITICAL");
                int high = grp.Count(w => WS(WOr(WGet(w, "severity"), "MEDIUM")).ToUpperInvariant() == "HIGH");
                double regen = grp.Sum(w => WN(w, "regen_penalty_ms"));
                // Both limits are inclusive, so 0 critical warnings and exactly 400 ms is still
                // compliant.
                bool compliant = crit <= maxCriticalPerWorkset && regen <= maxRegenMsPerWorkset;

                rows.Add(new Dictionary<string, object>
                {
                    ["workset_name"] = grp.Key,
                    ["primary_owner"] = WS(WOr(WGet(grp.First(), "owner"), WGet(grp.First(), "last_changed_by"), "Revit User")).Trim(),
                    ["warning_count"] = grp.Count(),
                    ["critical_count"] = crit,
                    ["high_count"] = high,
                    ["regen_penalty_ms"] = WR(regen, 1),
                    ["unique_element_count"] = grp.SelectMany(WIds).Distinct().Count(),
                    ["sla_status"] = compliant ? "COMPLIANT" : "BREACH",
                    ["is_compliant"] = compliant
                });
            }

            // false sorts before true, so breached worksets come first, then those with the most
            // critical warnings and the highest regen, and finally by name.
            rows = rows.OrderBy(r => (bool)r["is_compliant"]).ThenByDescending(r => WN(r, "critical_count"))
                       .ThenByDescending(r => WN(r, "regen_penalty_ms")).ThenBy(r => WS(r, "workset_name"), StringComparer.Ordinal).ToList();

            int compliantCount = rows.Count(r => (bool)r["is_compliant"]);
            return new Dictionary<string, object>
            {
                ["total_worksets_evaluated"] = rows.Count,
                ["compliant_workset_count"] = compliantCount,
                ["breached_workset_count"] = rows.Count - compliantCount,
                ["workset_sla_rows"] = rows
            };
        }
    }
}
