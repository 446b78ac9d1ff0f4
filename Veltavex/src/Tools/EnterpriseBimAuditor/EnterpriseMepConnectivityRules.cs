/*
 * Scores MEP elements on connector and system evidence. Each element row is normalized if needed,
 * then checked for fully disconnected, open, unassigned and misclassified states, and each hit
 * becomes a finding with a severity. Evaluate gathers the findings into per-issue id lists, a
 * severity-weighted health score, a grade and a status. Normalize feeds Evaluate for rows lacking
 * total_connector_count, and both share Integer, so unparseable ids and counts read as 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using P = Veltavex.Shared.Core.PyText;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>MEP connector, assignment, and classification analysis.</summary>
    public static class EnterpriseMepConnectivityRules
    {
        /// <summary>
        /// Converts loosely typed values to long: null is 0, strings parse in the invariant
        /// culture, floating and decimal values are truncated toward zero inside a checked cast,
        /// and anything else goes through Convert.ToInt64. Any exception, including overflow from
        /// the checked cast or a non-numeric string, returns 0.
        /// </summary>
        static long Integer(object value)
        {
            try
            {
                return value == null ? 0
                    : value is string text ? long.Parse(text, CultureInfo.InvariantCulture)
                    : value is double || value is float || value is decimal ? checked((long)Math.Truncate(EnterpriseEvidence.N(value)))
                    : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        public static Dictionary<string, object> Normalize(IDictionary<string, object> input)
        {
            // Connector counts are clamped to 0 or more while element_id keeps its sign;
            // flow_value starts as null and is replaced only when it converts.
            var result = new Dictionary<string, object>
            {
                ["element_id"] = Integer(EnterpriseEvidence.Get(input, "element_id")),
                ["total_connector_count"] = Math.Max(0, Integer(EnterpriseEvidence.Get(input, "total_connector_count"))),
                ["open_connector_count"] = Math.Max(0, Integer(EnterpriseEvidence.Get(input, "open_connector_count"))),
                ["is_capped"] = EnterpriseEvidence.B(EnterpriseEvidence.Get(input, "is_capped")),
                ["flow_value"] = null,
            };
            // Each text field is trimmed; domain_name falls back to 'MEP' and the other fields to
            // an empty string.
            foreach (var key in new[] { "name", "category_name", "domain_name", "system_name", "system_classification", "expected_classification", "level_name" })
                result[key] = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(input, key), () => key == "domain_name" ? "MEP" : "")).Trim();
            if (EnterpriseEvidence.Get(input, "flow_value") != null)
            {
                // Flow is kept to four decimals; a conversion failure is swallowed, leaving
                // flow_value null.
                try { result["flow_value"] = P.Round(EnterpriseEvidence.N(input["flow_value"]), 4); } catch { }
            }
            return result;
        }

        public static Dictionary<string, object> Evaluate(
            IEnumerable<IDictionary<string, object>> input,
            bool flagOpen = true,
            bool flagUnassigned = true)
        {
            // A row that already has total_connector_count is used as given, otherwise it is
            // normalized first; the list is materialized so rows.Count below reflects the input
            // size.
            var rows = input.Select(r => r.ContainsKey("total_connector_count") ? r : Normalize(r)).ToList();
            var findings = new List<Dictionary<string, object>>();
            var openIds = new List<long>();
            var unassignedIds = new List<long>();
            var orphanedIds = new List<long>();
            var mismatchIds = new List<long>();

            foreach (var row in rows)
            {
                long id = Integer(EnterpriseEvidence.Get(row, "element_id"));
                long total = Integer(EnterpriseEvidence.Get(row, "total_connector_count"));
                long open = Integer(EnterpriseEvidence.Get(row, "open_connector_count"));
                // An unnamed element is labelled from its id, e.g. 'MEP-42'.
                string name = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "name"), () => "MEP-" + id));
                string category = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "category_name"), () => ""));
                string system = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "system_name"), () => ""));
                string classification = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "system_classification"), () => ""));
                string expected = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "expected_classification"), () => ""));
                bool capped = EnterpriseEvidence.B(EnterpriseEvidence.Get(row, "is_capped"));

                // Records a finding for the current row and returns it so the caller can attach
                // extra fields such as connector counts.
                Dictionary<string, object> Add(string type, string severity, string description, string recommendation)
                {
                    var f = new Dictionary<string, object> { ["issue_type"] = type, ["severity"] = severity, ["element_id"] = id, ["name"] = name, ["category_name"] = category, ["description"] = description, ["recommendation"] = recommendation };
                    findings.Add(f);
                    return f;
                }

                // The orphan and open checks are exclusive. An element with all connectors open (4
                // of 4) is reported once, as critical orphaned equipment, and only a partly open
                // one (1 of 4) reaches the open-connector branch. Capped elements skip both
                // checks, and a row whose open count exceeds its total is treated as open, not
                // orphaned.
                if (total > 0 && open == total && !capped)
                {
                    orphanedIds.Add(id);
                    var f = Add("ORPHANED_MEP_EQUIPMENT", "critical", P.Format("MEP element '{0}' (#{1}) has all {2} connector(s) disconnected.", name, id, total), "Connect the MEP element to its distribution network or remove unused equipment.");
                    f["open_connector_count"] = open; f["total_connector_count"] = total;
                }
                else if (flagOpen && open > 0 && !capped)
                {
                    openIds.Add(id);
                    var f = Add("OPEN_MEP_CONNECTOR", "high", P.Format("MEP element '{0}' (#{1}) has {2} of {3} connector(s) open and uncapped.", name, id, open, total), "Place an end cap fitting or connect the open MEP connector to maintain system pressure/flow.");
                    f["open_connector_count"] = open; f["total_connector_count"] = total;
                }

                // Runs independently of the connector checks: an element with at least one
                // connector is flagged when its system name is empty or, ignoring case,
                // 'unassigned', 'none' or 'undefined'; rows with no connectors are never flagged
                // here.
                if (flagUnassigned && total > 0 && (system.Length == 0 || new[] { "unassigned", "none", "undefined" }.Contains(system.ToLowerInvariant())))
                {
                    unassignedIds.Add(id);
                    Add("UNASSIGNED_MEP_SYSTEM", "medium", P.Format("MEP element '{0}' (#{1}) is not assigned to a named MEP system.", name, id), "Assign the element to a valid HVAC, piping, or electrical system.");
                }
                // Compares classifications ignoring case and only when both are present, so
                // 'Supply Air' against 'supply air' is not a mismatch.
                if (classification.Length > 0 && expected.Length > 0 && classification.ToLowerInvariant() != expected.ToLowerInvariant())
                {
                    mismatchIds.Add(id);
                    var f = Add("MEP_SYSTEM_CLASSIFICATION_MISMATCH", "medium", P.Format("MEP element '{0}' (#{1}) has system classification '{2}' instead of expected '{3}'.", name, id, classification, expected), "Reconnect the element to the proper system classification or update connector configuration.");
                    f["system_classification"] = classification; f["expected_classification"] = expected;
                }
            }

            // Ranks set the order of findings by severity; weights set how many points each
            // finding deducts.
            var ranks = new Dictionary<string, int> { ["critical"] = 0, ["high"] = 1, ["medium"] = 2, ["low"] = 3 };
            var weights = new Dictionary<string, double> { ["critical"] = 15, ["high"] = 8, ["medium"] = 4, ["low"] = 1.5 };
            // Deductions are divided by one fifth of the element count, at least 1. With 10
            // elements, one critical (15) and one high (8) give 23 / 2 = 11.5, so the score is
            // 88.5 and the grade 'B'. Below 5 elements the full weight is deducted, and the score
            // is floored at 0.
            double score = P.Round(Math.Max(0, 100 - (findings.Sum(f => weights[EnterpriseEvidence.S(f["severity"])]) / Math.Max(1.0, rows.Count / 5.0))), 1);
            // Issue counts are taken before de-duplication while the id lists are distinct and
            // sorted, so a repeated element_id across rows can make a count exceed its list.
            // Findings sort by severity, then by element id, which casts back cleanly because id
            // was stored as a long. OrderBy is stable, so equal keys keep detection order. Grade
            // and status share the 90/75/60 cut points.
            return new Dictionary<string, object>
            {
                ["total_mep_elements"] = rows.Count,
                ["finding_count"] = findings.Count,
                ["open_connector_count"] = openIds.Count,
                ["unassigned_system_count"] = unassignedIds.Count,
                ["orphaned_equipment_count"] = orphanedIds.Count,
                ["classification_mismatch_count"] = mismatchIds.Count,
                ["open_connector_element_ids"] = openIds.Distinct().OrderBy(i => i).ToList(),
                ["unassigned_system_ids"] = unassignedIds.Distinct().OrderBy(i => i).ToList(),
                ["orphaned_equipment_ids"] = orphanedIds.Distinct().OrderBy(i => i).ToList(),
                ["classification_mismatch_ids"] = mismatchIds.Distinct().OrderBy(i => i).ToList(),
                ["health_score"] = score,
                ["grade"] = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : "D",
                ["status"] = score >= 90 ? "healthy" : score >= 75 ? "good" : score >= 60 ? "needs_attention" : "critical",
                ["findings"] = findings.OrderBy(f => ranks[EnterpriseEvidence.S(f["severity"])]).ThenBy(f => (long)f["element_id"]).ToList(),
            };
        }
    }
}
