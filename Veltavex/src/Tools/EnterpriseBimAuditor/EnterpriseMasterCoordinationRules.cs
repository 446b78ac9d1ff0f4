/*
 * Combines per-domain audit summaries into a scorecard of domain rows, panel readings and one
 * master score, then renders that scorecard as Markdown. Synthesize pulls each named summary out
 * of the input and turns it into a 0–100 score and an action count. Local helpers append rows to
 * the shared domain and panel lists. The master score is the plain mean of the domain rows, so
 * every domain must be added before it is computed. Markdown reads the returned dictionary by key
 * name, so both methods must keep the same keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using P = Veltavex.Shared.Core.PyText;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>Master 10-domain BIM coordination scorecard.</summary>
    public static class EnterpriseMasterCoordinationRules
    {
        /// <summary>Synthesizes master coordination scorecard.</summary>
        public static Dictionary<string, object> Synthesize(
            string projectTitle = null,
            IDictionary<string, object> summaries = null)
        {
            // A null summaries argument is replaced by an empty dictionary, so the lookups below
            // never run against null.
            var input = summaries ?? new Dictionary<string, object>();
            var health = Map(input, "health_summary");
            var underlay = Map(input, "underlay_summary");
            var dimension = Map(input, "dimension_summary");
            var sheet = Map(input, "sheet_summary");
            var room = Map(input, "room_summary");
            var wall = Map(input, "wall_summary");
            var naming = Map(input, "naming_summary");
            var parameter = Map(input, "parameter_summary");
            var qto = Map(input, "qto_summary");
            var annotation = Map(input, "annotation_summary");
            var material = Map(input, "material_summary");
            var spatial3d = Map(input, "spatial_3d_summary");

            // Most scores are read directly from one field of their summary through Score;
            // underlay, dimension and the combined annotation, material and 3D domain are derived
            // below instead.
            double healthScore = Score(health, "health_score");
            // Underlay score is the share of views without an active underlay: 2 active of 10
            // total views gives 100 - 20 = 80.0. The inner Math.Max(1, …) keeps the division
            // defined, the outer Math.Max(0, …) floors the score when the active count exceeds the
            // view count, and the domain scores 100 when B rejects the total_views value.
            double underlayScore = EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(underlay, "total_views", 0))
                ? P.Round(Math.Max(0, 100.0 - (Count(underlay, "underlay_active_count") / (double)Math.Max(1, Count(underlay, "total_views"))) * 100), 1)
                : 100.0;
            // Flagged dimensions and flagged walls are pooled, and the same sum is reused below as
            // this domain's action count.
            int dimFlags = Count(dimension, "flagged_dimension_count") + Count(dimension, "flagged_wall_count");
            // Each flag costs 8 points, floored at 0: 3 flags give 76.0, and 13 or more flags give
            // 0.
            double dimScore = Math.Max(0, P.Round(100 - (dimFlags * 8), 1));
            double sheetScore = Score(sheet, "composition_score");
            double roomScore = Score(room, "finish_readiness_score");
            double wallScore = Score(wall, "coordination_score");
            double namingScore = Score(naming, "compliance_score");
            double paramScore = Score(parameter, "completeness_score");
            double qtoScore = Score(qto, "qto_reliability_score");
            double annScore = Score(annotation, "annotation_quality_score");
            double matScore = Score(material, "governance_score");
            double spatialScore = Score(spatial3d, "readiness_score");
            // The tenth domain averages three scores into one, e.g. 90, 60 and 75 give 75.0; the
            // three parts still feed the panels separately.
            double caScore = P.Round((annScore + matScore + spatialScore) / 3.0, 1);

            var domains = new List<Dictionary<string, object>>();
            // Stores the score rounded to one decimal but derives grade and status from the
            // unrounded value, so near a threshold the row's status can differ from one recomputed
            // from its stored score (84.96 is stored as 85.0 yet marked 'Needs Review').
            void AddDomain(string key, string title, double score, int actions)
            {
                domains.Add(new Dictionary<string, object>
                {
                    ["key"] = key, ["title"] = title, ["score"] = P.Round(score, 1),
                    ["grade"] = EnterpriseRoomMaterialRules.Grade(score),
                    ["status"] = Status(score), ["action_count"] = actions,
                });
            }
            AddDomain("model_health", "Model Health & Pre-Flight", healthScore, Count(health, "critical_count") + Count(health, "warning_count"));
            AddDomain("underlay_view_prep", "Plan Underlay & View Prep", underlayScore, Count(underlay, "underlay_active_count"));
            AddDomain("dimension_wall_refs", "Dimension & Wall Ref Readability", dimScore, dimFlags);
            AddDomain("sheet_viewport", "Sheet & Viewport Composition", sheetScore,
                Count(sheet, "drifted_viewport_count") + Count(sheet, "empty_sheet_count") + Count(sheet, "overlapping_sheet_count"));
            AddDomain("room_finish_analytics", "Room & Finish Completeness", roomScore, Count(room, "incomplete_finish_count") + Count(room, "unplaced_or_unenclosed_count"));
            // The wall action count is the number of items in flagged_wall_ids when that entry is
            // enumerable, and 0 otherwise.
            AddDomain("wall_coordination", "Wall & Opening Coordination", wallScore,
                EnterpriseRoomMaterialRules.G(wall, "flagged_wall_ids", null) is System.Collections.IEnumerable flaggedW ? flaggedW.Cast<object>().Count() : 0);
            AddDomain("template_compliance", "ISO 19650 & Naming Compliance", namingScore, Count(naming, "noncompliant_count"));
            AddDomain("parameter_matrix", "Cross-Category Parameter Matrix", paramScore, Count(parameter, "incomplete_count"));
            AddDomain("qto_variance", "QTO & Geometry Variance", qtoScore, Count(qto, "flagged_wall_count") + Count(qto, "flagged_curve_count"));
            AddDomain("annotations_materials_3d", "Annotations, Materials & 3D Readiness", caScore,
                Count(annotation, "flagged_count") + Count(material, "flagged_count") + Count(spatial3d, "flagged_room_count"));

            var panels = new List<Dictionary<string, object>>();
            // Panels regroup the domain scores along a second axis; they are reported beside the
            // domains but do not enter the master score.
            void AddPanel(string name, double score)
            {
                panels.Add(new Dictionary<string, object>
                {
                    ["panel"] = name, ["score"] = P.Round(score, 1),
                    ["status"] = Status(score),
                });
            }
            // Most panels weight their two scores equally, e.g. Manage with health 90 and naming
            // 70 gives 80.0 and 'Needs Review'.
            AddPanel("Manage", (healthScore + namingScore) * 0.5);
            AddPanel("View", underlayScore);
            AddPanel("Sheet", sheetScore);
            AddPanel("Room", (roomScore + spatialScore) * 0.5);
            AddPanel("Parameter", (paramScore + matScore) * 0.5);
            AddPanel("Annotation", (dimScore + annScore) * 0.5);
            AddPanel("Calculate", (qtoScore + wallScore) * 0.5);

            // Averages the rounded scores stored in the domain rows; AddDomain is called ten times
            // above, so the divisor is never zero.
            double masterScore = P.Round(domains.Sum(row => EnterpriseRoomMaterialRules.N(row["score"], 0D)) / domains.Count, 1);
            // Deliverable readiness needs only a master score of 80, below the 85 that Status
            // treats as Ready. The action total sums the per-domain action counts, and an empty or
            // null title becomes 'Revit Project'.
            return new Dictionary<string, object>
            {
                ["project_title"] = string.IsNullOrEmpty(projectTitle) ? "Revit Project" : projectTitle,
                ["domain_count"] = domains.Count,
                ["master_score"] = masterScore,
                ["master_grade"] = EnterpriseRoomMaterialRules.Grade(masterScore),
                ["total_action_items"] = domains.Sum(row => EnterpriseRoomMaterialRules.I(row["action_count"], 0)),
                ["ready_for_deliverable"] = masterScore >= 80,
                ["domains"] = domains,
                ["panel_readiness"] = panels,
            };
        }

        /// <summary>
        /// Three bands: 85 and above is 'Ready', 70 up to 85 is 'Needs Review', and anything lower
        /// is 'Action Required'; e.g. 84.9 gives 'Needs Review'.
        /// </summary>
        static string Status(double value) => value >= 85 ? "Ready" : value >= 70 ? "Needs Review" : "Action Required";
        /// <summary>
        /// Copies a nested summary into a new dictionary when the entry is an
        /// IDictionary&lt;string, object&gt;; any other value yields an empty dictionary, so later
        /// lookups never see null.
        /// </summary>
        static Dictionary<string, object> Map(IDictionary<string, object> input, string key)
            => EnterpriseRoomMaterialRules.G(input, key, null) is IDictionary<string, object> dictionary ? new Dictionary<string, object>(dictionary) : new Dictionary<string, object>();
        internal static double Score(Dictionary<string, object> row, string key)
            => Convert.ToDouble(EnterpriseRoomMaterialRules.G(row, key, 100D), CultureInfo.InvariantCulture);
        /// <summary>
        /// Unlike Score, passes null as the default and leaves the fallback of 0 to I.
        /// </summary>
        internal static int Count(Dictionary<string, object> row, string key)
            => EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(row, key, null), 0);

        /// <summary>
        /// Writes a summary block followed by one table row per domain; missing report fields are
        /// replaced by the default given in each lookup.
        /// </summary>
        public static string Markdown(IDictionary<string, object> report)
        {
            var lines = new List<string>
            {
                "# 10-Domain Master BIM Coordination Scorecard — " + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "project_title", "Revit Project")),
                "",
                "- **Master Score:** `" + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "master_score", 100.0)) + "/100` (Grade `" + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "master_grade", "A")) + "`)",
                "- **Total Action Items:** `" + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "total_action_items", 0)) + "`",
                "- **Deliverable Ready:** `" + (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(report, "ready_for_deliverable", true)) ? "Yes" : "Action Needed") + "`",
                "",
                "## 10-Domain Breakdown",
                "",
                "| # | Domain | Score | Grade | Status | Action Items |",
                "| ---: | --- | ---: | :---: | --- | ---: |",
            };
            // Row numbers start at 1 because n is pre-incremented as each row is written.
            int n = 0;
            foreach (var dom in EnterpriseRoomMaterialRules.Rows(EnterpriseRoomMaterialRules.G(report, "domains", null)))
            {
                // The score is printed with one decimal in the invariant culture, so 75 prints as
                // 75.0 in every locale.
                lines.Add("| " + (++n) + " | " + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(dom, "title", "")) + " | "
                    + EnterpriseRoomMaterialRules.N(EnterpriseRoomMaterialRules.G(dom, "score", null), 0D).ToString("F1", CultureInfo.InvariantCulture) + " | "
                    + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(dom, "grade", "A")) + " | "
                    + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(dom, "status", "Ready")) + " | "
                    + EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(dom, "action_count", null), 0) + " |");
            }
            // Lines are joined with a bare line feed and no trailing newline.
            return string.Join("\n", lines);
        }
    }
}
