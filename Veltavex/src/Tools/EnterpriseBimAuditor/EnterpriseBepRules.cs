/*
 * Scores a BIM execution plan from an evidence dictionary and renders the result as Markdown.
 * Compute reads one value per weighted pillar and rolls the pillars into an overall score, a grade
 * and a certification status. It then checks that score against a fixed ladder of milestone gates.
 * Markdown only reads the keys Compute writes, and falls back to a default for any key that is
 * absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor {
    public static class EnterpriseBepRules {
        /// <summary>
        /// The weights add up to 1.00. Compute still divides by their sum, so changing one weight
        /// rescales the overall score instead of pushing it past 100.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, double> Weights = new Dictionary<string, double> {
            ["georeferencing_and_datums"] = 0.15, ["information_container_naming"] = 0.18,
            ["clash_and_spatial_coordination"] = 0.22, ["life_safety_and_accessibility"] = 0.15,
            ["sustainability_and_envelope"] = 0.12, ["deliverable_and_handover_data"] = 0.18
        };
        /// <summary>
        /// A gate passes only when the overall score reaches Min and no pillar scores below Min
        /// minus 5. For example, the 85 gate is blocked by any pillar under 80, even when the
        /// overall score is 90.
        /// </summary>
        private static readonly (string Code, string Label, double Min)[] Gates = {
            ("LOD_200_CONCEPT", "RIBA Stage 2 / Concept Design", 70),
            ("LOD_300_SPATIAL_COORDINATION", "RIBA Stage 3 / Spatial Coordination", 80),
            ("LOD_350_TECHNICAL_DESIGN", "RIBA Stage 4 / Technical Design", 85),
            ("LOD_400_CONSTRUCTION_ISSUE", "Construction Issue Gate (S4/A1)", 90),
            ("LOD_500_COBIE_HANDOVER", "As-Built & FM COBie Handover", 92)
        };

        /// <summary>
        /// Null or unreadable evidence counts as full marks (100), never as zero, so absent
        /// evidence can only raise a score.
        /// </summary>
        private static double Safe(object value) {
            try { return value == null ? 100 : EnterpriseEvidence.N(value); } catch { return 100; }
        }

        /// <summary>
        /// Pillars are visited in ordinal key order, so every run produces the same pillar order.
        /// The target argument is only echoed back and has no effect on scoring.
        /// </summary>
        public static Dictionary<string, object> Compute(IDictionary<string, object> input, string target = "LOD_350_TECHNICAL_DESIGN") {
            var pillars = new Dictionary<string, object>(); double weighted = 0, total = 0;
            foreach (var spec in Weights.OrderBy(p => p.Key, StringComparer.Ordinal)) {
                // A pillar missing from the input defaults to 100.
                object evidence = EnterpriseEvidence.Get(input, spec.Key, 100); double value;
                // A nested dictionary is read from readiness_score, then health_score, then score,
                // and falls back to 100. All three lookups are evaluated, and the first key
                // present wins.
                if (evidence is IDictionary<string, object> nested) value = Safe(EnterpriseEvidence.Get(nested, "readiness_score", EnterpriseEvidence.Get(nested, "health_score", EnterpriseEvidence.Get(nested, "score", 100))));
                else if (evidence is IEnumerable && !(evidence is string)) { var values = EnterpriseEvidence.Items(evidence); value = values.Count == 0 ? 100 : values.Average(Safe); }
                else value = Safe(evidence);
                // The value is rounded to one decimal and then clamped. For example, 104.26
                // becomes 104.3 and then 100, and -3 becomes 0.
                value = Math.Max(0, Math.Min(100, PyText.Round(value, 1)));
                // Pillar status uses thresholds of 88 and 70, which are not the same as the
                // overall thresholds of 85 and 65.
                pillars[spec.Key] = new Dictionary<string, object> { ["score"] = value, ["weight"] = spec.Value, ["status"] = value >= 88 ? "healthy" : value >= 70 ? "warning" : "critical" };
                // Worked example: every pillar at 100 except clash at 50 gives 0.78×100 + 0.22×50
                // = 89. That yields grade A, ISO_19650_CERTIFIED_READY and overall status healthy.
                weighted += value * spec.Value; total += spec.Value;
            }
            // The total is positive whenever Weights holds a nonzero weight, and the 100 fallback
            // covers an empty table.
            double overall = total > 0 ? PyText.Round(weighted / total, 1) : 100;
            string grade = overall >= 92 ? "A+" : overall >= 85 ? "A" : overall >= 75 ? "B" : overall >= 65 ? "C" : "D";
            string status = overall >= 85 ? "ISO_19650_CERTIFIED_READY" : overall >= 65 ? "CONDITIONAL_APPROVAL" : "REJECTED_REWORK_REQUIRED";
            var gatesOut = Gates.Select(g => {
                // Each pillar score is read back out of the pillar dictionaries built above.
                // Blocking pillars are listed in ordinal order.
                var blockers = pillars.Where(p => EnterpriseEvidence.N(EnterprisePortfolioRules.Dict(p.Value)["score"]) < g.Min - 5).Select(p => p.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();
                return new Dictionary<string, object> { ["milestone_code"] = g.Code, ["label"] = g.Label, ["required_min_score"] = g.Min, ["passed"] = overall >= g.Min && blockers.Count == 0, ["blocking_pillars"] = blockers };
            }).ToList();
            // readiness_score and overall_bep_score always carry the same value. An empty target
            // falls back to the technical design milestone.
            return new Dictionary<string, object> { ["status"] = overall < 65 ? "critical" : overall < 85 ? "warning" : "healthy", ["readiness_score"] = overall, ["overall_bep_score"] = overall, ["bep_grade"] = grade, ["certification_status"] = status, ["target_milestone"] = string.IsNullOrEmpty(target) ? "LOD_350_TECHNICAL_DESIGN" : target, ["pillar_count"] = pillars.Count, ["pillar_scores"] = pillars, ["milestone_readiness"] = gatesOut };
        }

        /// <summary>
        /// Missing card keys render as UNKNOWN, N/A, 0.0 or unknown, so a partial card still
        /// produces a full document.
        /// </summary>
        public static string Markdown(IDictionary<string, object> card) {
            var rows = new List<string> { "# ISO 19650-2 BIM Execution Plan (BEP) Compliance Scorecard", "",
                PyText.Format("- **Certification Status**: `{}`", new object[] { EnterpriseEvidence.Get(card, "certification_status", "UNKNOWN") }),
                PyText.Format("- **Overall BEP Score**: `{}/100` (Grade `{}`)", new object[] { EnterpriseEvidence.Get(card, "overall_bep_score", 0.0), EnterpriseEvidence.Get(card, "bep_grade", "N/A") }), "", "## BEP Pillars" };
            // Pillars are sorted again here because the card may not come from Compute.
            foreach (var p in EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(card, "pillar_scores", null)).OrderBy(p => p.Key, StringComparer.Ordinal)) {
                var v = EnterprisePortfolioRules.Dict(p.Value);
                rows.Add(PyText.Format("- `{}`: `{}/100` (`{}`)", new object[] { p.Key, EnterpriseEvidence.Get(v, "score", 0.0), EnterpriseEvidence.Get(v, "status", "unknown") }));
            }
            rows.Add(""); rows.Add("## Milestone Gate Readiness");
            // Gate rows keep the order of the list in the card. A passed value that is not truthy
            // prints BLOCKED.
            foreach (var g in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(card, "milestone_readiness", null)))
                rows.Add(PyText.Format("- **{}** (`{}` >= `{}`): `{}`", new object[] { EnterpriseEvidence.Get(g, "label", ""), EnterpriseEvidence.Get(g, "milestone_code", ""), EnterpriseEvidence.Get(g, "required_min_score", 0.0), EnterpriseEvidence.B(EnterpriseEvidence.Get(g, "passed", null)) ? "PASS" : "BLOCKED" }));
            // Lines are joined with a bare "\n" and there is no trailing newline.
            return string.Join("\n", rows);
        }
    }
}
