/*
 * Combines five domain QA reports (pre-flight, model health, rooms, walls, sheets) and a
 * remediation report into one executive bundle, renders that bundle as Markdown, and classifies
 * the viewport layout of a single sheet. SynthesizeExecutiveAuditBundle scores each domain and
 * blends the five scores into a weighted executive score only when all five are usable. It also
 * builds one card per domain, merges flagged findings and copies the remediation and
 * warning-intelligence details. RenderExecutiveMarkdownReport reads back the keys that the bundle
 * writes, so key names must stay in step between the two methods. EvaluateSheetComposition returns
 * a dictionary with the element_id, category, label, status, severity, needs_action and detail
 * keys that the bundle's findings merge reads.
 */
using System;
using System.Collections.Generic;
using Veltavex.Shared.Core;
using System.Linq;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// Pure rule evaluation + Markdown rendering for the Model Health & QA
    /// Auditor. This layer never touches the Revit API.
    /// </summary>
    public static partial class ModelHealthRules
    {
        /// <summary>Unified Executive QA orchestrator mapping all 5 domain reports into a single enterprise readiness trace.</summary>
        public static Dictionary<string, object> SynthesizeExecutiveAuditBundle(
            string projectTitle = "Revit Project",
            Dictionary<string, object> preflight = null,
            Dictionary<string, object> health = null,
            Dictionary<string, object> rooms = null,
            Dictionary<string, object> walls = null,
            Dictionary<string, object> sheets = null,
            Dictionary<string, object> remediation = null, string generatedAt = null)
        {
            // Absent reports become empty dictionaries, so every later lookup runs against a
            // dictionary rather than null.
            preflight ??= new Dictionary<string, object>();
            health ??= new Dictionary<string, object>();
            rooms ??= new Dictionary<string, object>();
            walls ??= new Dictionary<string, object>();
            sheets ??= new Dictionary<string, object>();
            remediation ??= new Dictionary<string, object>();

            // Yields null, meaning the domain is unusable, when the report has a truthy error
            // entry or when its status is ERROR, UNVERIFIABLE, NOT_RUN, PENDING or INCOMPLETE. The
            // status check ignores case, so "pending" also matches. Otherwise the value under the
            // domain's own score key goes through ExecutiveCheckedScore.
            int? Domain(Dictionary<string, object> report, string key) =>
                WTruthy(WGet(report, "error", null))
                || new[] { "ERROR", "UNVERIFIABLE", "NOT_RUN", "PENDING", "INCOMPLETE" }.Contains(
                       WS(report, "status", "").ToUpperInvariant())
                    ? (int?)null
                    : ExecutiveCheckedScore(WGet(report, key, null));

            // This order fixes each domain's position: Card reads scores by index, and the
            // weighted sum below reads indexes 0 to 4.
            var scores = new int?[]
            {
                Domain(preflight, "overall_score"),
                Domain(health, "health_score"),
                Domain(rooms, "finish_readiness_score"),
                Domain(walls, "coordination_score"),
                Domain(sheets, "composition_score"),
            };
            // A single null score is enough to mark the whole bundle incomplete.
            bool complete = scores.All(s => s != null);
            // The weights add up to 1.0, so the blend stays on the 0-100 scale of its inputs, and
            // the clamp keeps the int inside 0..100. Example: scores 80, 90, 70, 60 and 100 give
            // 20 + 22.5 + 14 + 9 + 15 = 80.5 before WR and the int cast. An incomplete set gives a
            // null score, never a partial average.
            int? exec = complete
                ? (int?)Math.Max(0, Math.Min(100, (int)WR(
                    scores[0].GetValueOrDefault() * 0.25 + scores[1].GetValueOrDefault() * 0.25
                    + scores[2].GetValueOrDefault() * 0.20
                    + scores[3].GetValueOrDefault() * 0.15 + scores[4].GetValueOrDefault() * 0.15, 0)))
                : null;

            // Required-domain card matrix. Invalid/error reports are explicit
            // UNVERIFIABLE cards, never certified evidence.
            var cards = new List<Dictionary<string, object>>();
            // Each call takes its score by using the current card count as the index, so Card
            // calls must stay in the same order as the scores array. A null score replaces the
            // summary with a fixed unavailability message and marks the card as not evaluated.
            void Card(string key, string title, string summary)
            {
                var v = scores[cards.Count];
                cards.Add(PFDict(
                    "domain_key", key, "title", title, "score", v,
                    "grade", ExecutiveGrade(v),
                    "summary", v != null ? summary
                        : "Required domain evidence is missing or invalid; assessment unavailable.",
                    "evaluated", v != null));
            }
            // This summary passes true as the fallback for ready_for_automation, while the
            // bundle-level flag below passes exec >= 75.
            Card("preflight_qa", "Pre-Flight QA Gates",
                 $"{WL(WGet(preflight, "gates", null)).Count} gate(s) evaluated"
                 + $" | Ready: {(WTruthy(WGet(preflight, "ready_for_automation", true)) ? "Yes" : "No")}");
            // The Underlays figure is the number of items under remediable_view_ids, not a stored
            // count.
            Card("model_health", "Model Health & Warnings",
                 PyText.Format("Critical: {} | Warnings: {} | Underlays: {}", WGet(health, "critical_count", 0),
                 WGet(health, "warning_count", 0),
                 WL(WGet(health, "remediable_view_ids", null)).Count));
            Card("room_analytics", "Room & Finish Completeness",
                 PyText.Format("Rooms: {} | Avg Finishes: {:.1f}% | Slivers: {}", WGet(rooms, "total_rooms", 0),
                 WN(rooms, "average_finish_completeness_pct", 100.0),
                 WGet(rooms, "sliver_room_count", 0)));
            Card("wall_coordination", "Wall & Opening Coordination",
                 PyText.Format("Walls: {} | Over-Perforated: {} | Unsynced Marks: {}", WGet(walls, "total_walls", 0),
                 WGet(walls, "over_perforated_count", 0),
                 WGet(walls, "unsynced_mark_wall_count", 0)));
            Card("sheet_viewport", "Sheet & Viewport Composition",
                 PyText.Format("Sheets: {} | Overlaps: {} | Drifted Viewports: {}", WGet(sheets, "total_sheets", 0),
                 WGet(sheets, "overlapping_sheet_count", 0),
                 WGet(sheets, "drifted_viewport_count", 0)));

            // Holds the domain keys of cards whose score was null, in card order. For example, the
            // result is ["room_analytics"] when only the rooms report has an error.
            var missing = cards.Where(c => !WTruthy(c["evaluated"]))
                               .Select(c => c["domain_key"]).ToList();

            // Cross-domain prioritized actionable findings (Critical First, max 50).
            var donor = new[] { health, rooms, walls, sheets };
            // Pre-flight is not a donor, so its gates never become findings. Only entries with a
            // truthy needs_action survive, and missing fields get the defaults QA, Element,
            // Flagged and Warning. Critical entries sort first, then entries are grouped by
            // ordinal category. LINQ ordering is stable, so ties keep donor order. The severity
            // match is case-sensitive.
            var findings = donor.SelectMany(d => WDList(WGet(d, "findings", null)))
                .Where(f => WTruthy(WGet(f, "needs_action", null)))
                .Select(f => PFDict(
                    "element_id", WGet(f, "element_id", null),
                    "category", WOr(WGet(f, "category", null), "QA"),
                    "label", WOr(WGet(f, "label", null), "Element"),
                    "status", WOr(WGet(f, "status", null), "Flagged"),
                    "severity", WOr(WGet(f, "severity", null), "Warning"),
                    "detail", WOr(WGet(f, "detail", null))))
                .OrderBy(f => WS(f, "severity", "") == "Critical" ? 0 : 1)
                .ThenBy(f => WS(f, "category", ""), StringComparer.Ordinal).ToList();
            // Each remediation step is cut down to five fields, with its numbers cast to int. If
            // there is no steps list, the checklist is empty and the Markdown skips its
            // remediation section.
            var remediationDossier = WDList(WGet(remediation, "steps", null)).Select(item => PFDict(
                "action_type", WS(item, "action_type", ""),
                "title", WS(item, "title", ""),
                "enabled", WTruthy(WGet(item, "enabled", null)),
                "target_count", (int)WN(item, "target_count", 0.0),
                "estimated_score_gain", (int)WN(item, "estimated_score_gain", 0.0))).ToList();
            // Warning intelligence is nested inside the health report, and its
            // optimal_resolution_plan supplies the cascade steps.
            var healthIntelligence = WDict(WGet(health, "warning_intelligence", null));
            var remediationPlan = WDict(WGet(healthIntelligence, "optimal_resolution_plan", null));
            // Keeps at most the first five groups. The title comes from group_title or title, and
            // the severity comes from highest_severity or severity, with MEDIUM as the last
            // fallback.
            var warningGroups = WDList(WGet(healthIntelligence, "groups", null)).Take(5).Select(group => PFDict(
                "group_id", WS(group, "group_id", ""),
                "group_title", WOr(WGet(group, "group_title", null), WGet(group, "title", null)),
                "severity", WOr(WGet(group, "highest_severity", null), WGet(group, "severity", null), "MEDIUM"),
                "warning_count", (int)WN(group, "warning_count", 0.0),
                "unique_element_count", (int)WN(group, "unique_element_count", 0.0),
                "auto_remediation_strategy", WS(group, "auto_remediation_strategy", ""))).ToList();
            // total_warnings falls back to the health report's warning_count when the intelligence
            // block has no total of its own. The regen penalty stays a double, while the counts
            // are cast to int.
            var warningIntelligenceSummary = PFDict(
                "total_warnings", (int)WN(healthIntelligence, "total_warnings", WN(health, "warning_count", 0.0)),
                "unique_signature_count", (int)WN(healthIntelligence, "unique_signature_count", 0.0),
                "keystone_element_count", (int)WN(healthIntelligence, "keystone_element_count", 0.0),
                "auto_remediable_count", (int)WN(healthIntelligence, "auto_remediable_count", 0.0),
                "total_regen_penalty_sec", WN(healthIntelligence, "total_regen_penalty_sec", 0.0),
                "top_warning_groups", warningGroups,
                "optimal_cascade_steps", WDList(WGet(remediationPlan, "steps", null)).Take(5).ToList());


            // status is UNVERIFIABLE whenever any domain is missing, and ready_for_automation is
            // then always false. When all five domains are present, the pre-flight flag decides,
            // with exec >= 75 passed only as its fallback. total_flagged_findings counts every
            // merged finding, while top_findings keeps the first 50 after sorting.
            return PFDict(
                "project_title", WOr(projectTitle, "Revit Project"),
                "generated_at", WOr(generatedAt, "Not recorded"),
                "executive_score", exec, "executive_grade", ExecutiveGrade(exec),
                "status", complete ? "COMPLETE" : "UNVERIFIABLE",
                "missing_domains", missing,
                "evaluated_domain_count", 5 - missing.Count,
                "required_domain_count", 5,
                "ready_for_automation", complete && WTruthy(WGet(preflight, "ready_for_automation", exec >= 75)),
                "domain_cards", cards,
                "gates", WL(WGet(preflight, "gates", null)),
                "tool_readiness", WL(WGet(preflight, "tool_readiness", null)),
                "department_breakdown", WL(WGet(rooms, "department_breakdown", null)),
                "remediation_checklist", remediationDossier,
                "remediation_total_targets", (int)WN(remediation, "total_target_count", 0.0),
                "remediation_estimated_gain", (int)WN(remediation, "estimated_score_gain", 0.0),
                "warning_intelligence_summary", warningIntelligenceSummary,
                "top_findings", findings.Take(50).ToList(),
                "total_flagged_findings", findings.Count);
        }

        /// <summary>Renders a comprehensive executive Markdown dossier compilation from the unified QA bundle.</summary>
        public static string RenderExecutiveMarkdownReport(Dictionary<string, object> bundle)
        {
            var b = bundle;
            // The header always appears. When executive_score is absent, the label comes from
            // ExecutiveScoreLabel applied to null, and the grade falls back to UNVERIFIABLE.
            var lines = new List<string>
            {
                $"# Veltavex Executive BIM Audit — {WS(b, "project_title", "Revit Project")}",
                "",
                $"- **Executive Readiness Score:** `{ExecutiveScoreLabel(WGet(b, "executive_score", null))}/100` (**Grade {WS(b, "executive_grade", "UNVERIFIABLE")}**)",
                $"- **Automation Readiness:** `{(WTruthy(WGet(b, "ready_for_automation", null)) ? "READY" : "ACTION NEEDED")}`",
                $"- **Total Actionable Findings:** `{WS(WGet(b, "total_flagged_findings", 0))}`",
                $"- **Generated:** `{WS(b, "generated_at", "Not recorded")}`",
                "",
                "## 1. Domain Readiness Matrix",
                "",
                "| Domain | Score | Grade | Summary |",
                "| :--- | :---: | :---: | :--- |",
            };
            // Adds one table row per domain card, in the order the cards appear in the bundle.
            foreach (var card in WDList(WGet(b, "domain_cards", null)))
            {
                lines.Add(PyText.Format("| **{}** | `{}/100` | `{}` | {} |", WS(card, "title", ""),
                                        ExecutiveScoreLabel(WGet(card, "score", null)),
                                        WS(card, "grade", "UNVERIFIABLE"),
                                        WS(card, "summary", "")));
            }

            var checklist = WDList(WGet(b, "remediation_checklist", null));
            // Sections 2, 3 and 4 are added only when their lists are non-empty. Their headings
            // keep fixed numbers, so a skipped section leaves a gap in the numbering.
            if (checklist.Count > 0)
            {
                lines.AddRange(new[]
                {
                    "", "## 2. Safe Auto-Remediation Plan", "",
                    "| Remediation Rule | Mode | Targets | Est. Score Gain |",
                    "| :--- | :---: | :---: | :---: |",
                });
                foreach (var rem in checklist)
                {
                    // A truthy enabled value shows as Auto-Enabled and anything else as Opt-In.
                    // The gain is printed with a leading plus sign.
                    lines.Add(PyText.Format("| {} | `{}` | `{}` | `+{}` |", WS(rem, "title", ""), WTruthy(WGet(rem, "enabled", null)) ? "Auto-Enabled" : "Opt-In", WGet(rem, "target_count", 0), WGet(rem, "estimated_score_gain", 0)));
                }
            }

            var findings = WDList(WGet(b, "top_findings", null));
            if (findings.Count > 0)
            {
                lines.AddRange(new[]
                {
                    "", "## 3. Prioritized Actionable Findings", "",
                    "| Element ID | Category | Element | Status | Severity | Detail |",
                    "| :--- | :--- | :--- | :--- | :---: | :--- |",
                });
                // Renders only the first 25 findings, although the bundle keeps up to 50.
                foreach (var f in findings.Take(25))
                {
                    lines.Add(PyText.Format("| `{}` | {} | {} | {} | `{}` | {} |", WGet(f, "element_id", ""), WS(f, "category", ""), WS(f, "label", ""), WS(f, "status", ""), WS(f, "severity", ""), WS(f, "detail", "")));
                }
            }

            var warningIntel = WDict(WGet(b, "warning_intelligence_summary", null));
            var warningGroups = WDList(WGet(warningIntel, "top_warning_groups", null));
            // SynthesizeExecutiveAuditBundle already caps the groups at five, so this loop applies
            // no further limit.
            if (warningGroups.Count > 0)
            {
                lines.AddRange(new[]
                {
                    "", "## 4. 8-Dimensional Warning Intelligence Summary", "",
                    PyText.Format("- **Total Warnings:** `{}` | **Unique Signatures:** `{}` | **Keystone Root Elements:** `{}` | **Regen Penalty:** `{:.2f}s`",
                                  WGet(warningIntel, "total_warnings", 0),
                                  WGet(warningIntel, "unique_signature_count", 0),
                                  WGet(warningIntel, "keystone_element_count", 0),
                                  WN(warningIntel, "total_regen_penalty_sec", 0.0)),
                    "",
                    "| Group ID | Warning Signature | Severity | Count | Elements | Auto-Remediation |",
                    "| :--- | :--- | :---: | :---: | :---: | :--- |",
                });
                foreach (var wg in warningGroups)
                {
                    lines.Add(PyText.Format("| `{}` | {} | `{}` | `{}` | `{}` | `{}` |",
                                            WS(wg, "group_id", ""), WS(wg, "group_title", ""),
                                            WS(wg, "severity", ""), WGet(wg, "warning_count", 0),
                                            WGet(wg, "unique_element_count", 0),
                                            WS(wg, "auto_remediation_strategy", "")));
                }
            }

            // The empty last entry makes the joined text end with a newline.
            lines.Add("");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Minimum overlap, in feet, on both axes before two viewport boxes
        /// count as overlapping.
        /// </summary>
        private const double SheetOverlapToleranceFt = 0.002;

        /// <summary>
        /// Reads the first two items of a point list as x and y, and ignores any later items. Fewer
        /// than two items, or a cast, format or overflow exception during conversion, yields null.
        /// </summary>
        private static double[] SheetXY(object value)
        {
            var items = WL(value);
            if (items.Count < 2) return null;
            try { return new[] { WN(items[0]), WN(items[1]) }; }
            catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return null; }
        }

        private static bool IsSheetPlan(Dictionary<string, object> viewport)
        {
            // The view_type comparison ignores case. An absent or empty view_type also counts as a
            // plan, so untyped viewports still take part in the scale check.
            var kind = WS(viewport, "view_type", "").ToLowerInvariant();
            string[] planKinds = { "floorplan", "ceilingplan", "engineeringplan", "areaplan", "plan", "" };
            return planKinds.Contains(kind);
        }

        /// <summary>Evaluates a sheet's viewport composition and classifies its layout integrity.</summary>
        public static Dictionary<string, object> EvaluateSheetComposition(Dictionary<string, object> sheet)
        {
            object sheetId = WGet(sheet, "sheet_id", null);
            var viewports = WDList(WGet(sheet, "viewports", null));
            var overlaps = new List<object>();
            var scales = new List<int>();

            // Tests every unordered pair once, because j starts after i; n viewports give n(n-1)/2
            // tests.
            for (int i = 0; i < viewports.Count; i++)
            {
                for (int j = i + 1; j < viewports.Count; j++)
                {
                    var minA = SheetXY(WGet(viewports[i], "box_min_ft", null));
                    var maxA = SheetXY(WGet(viewports[i], "box_max_ft", null));
                    var minB = SheetXY(WGet(viewports[j], "box_min_ft", null));
                    var maxB = SheetXY(WGet(viewports[j], "box_max_ft", null));
                    // A pair is skipped when either box lacks a usable min or max point.
                    if (minA == null || maxA == null || minB == null || maxB == null) continue;

                    double xOverlap = Math.Min(maxA[0], maxB[0]) - Math.Max(minA[0], minB[0]);
                    double yOverlap = Math.Min(maxA[1], maxB[1]) - Math.Max(minA[1], minB[1]);
                    // Both axes must overlap by more than the 0.002 ft tolerance, so shared edges
                    // and hairline overlaps are ignored. Example: A spans x 0..1 and B spans x
                    // 0.999..2, which gives 0.001 on x, so the pair is skipped even if y overlaps
                    // fully.
                    if (xOverlap <= SheetOverlapToleranceFt || yOverlap <= SheetOverlapToleranceFt) continue;

                    // Each viewport id is recorded once, in first-seen order. A viewport without
                    // an id can still form an overlapping pair but adds nothing here, so overlaps
                    // can stay empty.
                    foreach (var v in new[] { viewports[i], viewports[j] })
                    {
                        var vid = WGet(v, "viewport_id", null);
                        if (vid != null && !overlaps.Contains(vid)) overlaps.Add(vid);
                    }
                }
            }

            // Collects the distinct positive scales of plan viewports only. A scale that is 0 or
            // cannot be read is ignored.
            foreach (var v in viewports.Where(IsSheetPlan))
            {
                int scale;
                try { scale = (int)WN(v, "scale", 0.0); }
                catch (Exception e) when (e is InvalidCastException or FormatException) { scale = 0; }
                if (scale > 0 && !scales.Contains(scale)) scales.Add(scale);
            }

            var elementIds = new List<object>();
            if (sheetId != null) elementIds.Add(sheetId);

            object sheetElementId = sheetId;
            // These defaults serve the empty-sheet branch: a Warning that needs action.
            string severity = "Warning";
            bool needsAction = true;
            string status;
            string detail;
            // Checks run in priority order: empty sheet, then overlaps, then mixed scales. A sheet
            // with both overlaps and mixed scales therefore reports only the Critical overlap.
            if (viewports.Count == 0)
            {
                status = "Empty Sheet";
                detail = "Sheet has 0 placed viewports";
            }
            else if (overlaps.Count > 0)
            {
                status = "Overlapping Viewports";
                severity = "Critical";
                // The first overlapping viewport becomes the primary element id. all_element_ids
                // then holds the sheet id followed by every overlapping viewport id.
                sheetElementId = overlaps[0];
                elementIds.AddRange(overlaps);
                detail = $"{overlaps.Count} overlapping viewport(s) detected on sheet";
            }
            else if (scales.Count > 1)
            {
                status = "Mixed Plan Scales";
                var viewportIds = viewports.Where(v => WGet(v, "viewport_id", null) != null)
                                           .Select(v => v["viewport_id"]).ToList();
                elementIds.AddRange(viewportIds);
                // Falls back from the sheet id to the first viewport id, and to 0 when neither
                // exists.
                sheetElementId = sheetId != null ? sheetId
                    : viewportIds.FirstOrDefault() != null ? viewportIds.First() : (object)0;
                // Scales are listed in ascending order. For example, scales 96 and 48 give
                // "Multiple plan scales on sheet: 1:48, 1:96".
                detail = "Multiple plan scales on sheet: " + string.Join(", ",
                    scales.OrderBy(s => s).Select(s => "1:" + s));
            }
            else
            {
                status = "Balanced Composition";
                severity = "Healthy";
                // Only this branch clears needs_action, so the bundle's findings merge leaves out
                // balanced sheets.
                needsAction = false;
                detail = $"{viewports.Count} viewport(s) placed cleanly";
            }

            // A missing number falls back to Unnamed and a missing name to Unnamed Sheet, giving a
            // label such as "A101 - Unnamed Sheet".
            string number = WS(WOr(WGet(sheet, "sheet_number", null), "Unnamed"));
            string name = WS(WOr(WGet(sheet, "sheet_name", null), "Unnamed Sheet"));
            return PFDict(
                "element_id", sheetElementId, "all_element_ids", elementIds,
                "sheet_id", sheetId,
                "sheet_number", number, "sheet_name", name,
                "label", number + " - " + name,
                "category", "Sheets & Viewports", "status", status,
                "severity", severity, "needs_action", needsAction,
                "viewport_count", viewports.Count,
                "overlapping_viewport_ids", overlaps, "detail", detail);
        }

    }
}
