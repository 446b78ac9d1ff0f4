/*
 * Checks element records for required parameters and rolls the results up into a completeness
 * summary. Evaluate resolves the required names for one record, uses Populated to decide which
 * have real values, and reports counts, fill rate and severity. Summarize merges the Required
 * defaults with caller overrides, evaluates every record, groups results by category and averages
 * fill rates into a score graded by EnterpriseNamingRules.
 */
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseParameterRules
{
    /// <summary>
    /// Accepts a bare value or a {has_value, value} dictionary; an explicit false has_value marks
    /// the entry empty even when a value is present.
    /// </summary>
    private static bool Populated(object entry)
    {
        if (entry is IDictionary<string, object> raw)
        {
            if (raw.ContainsKey("has_value") && !EnterpriseEvidence.B(EnterpriseEvidence.Get(raw, "has_value", null))) return false;
            entry = EnterpriseEvidence.Get(raw, "value", null);
        }
        if (entry == null) return false;
        var text = EnterpriseEvidence.S(entry).Trim();
        var lowered = text.ToLowerInvariant();
        // Placeholder text counts as empty regardless of case or surrounding spaces, so "  NULL "
        // is unpopulated.
        return text.Length > 0 && !new[] { "none", "null", "<none>" }.Contains(lowered);
    }

    /// <summary>
    /// Default requirements per category; keys compare ordinally and case-sensitively, so "rooms"
    /// does not match and falls back to requiring Mark.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Required = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
    {
        ["Rooms"] = new[] { "Name", "Number" },
        ["Walls"] = new[] { "Mark" },
        ["Doors"] = new[] { "Mark" },
        ["Windows"] = new[] { "Mark" },
        ["Floors"] = new[] { "Mark" },
        ["Ceilings"] = new[] { "Mark" }
    };

    /// <summary>
    /// A record with no category is treated as "Generic", and its label falls back to the category
    /// followed by the element ID.
    /// </summary>
    public static Dictionary<string, object> Evaluate(IDictionary<string, object> record, IEnumerable<string> required = null)
    {
        var id = EnterpriseEvidence.Get(record, "element_id", null);
        var category = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(record, "category", null), () => "Generic")).Trim();
        var label = EnterpriseEvidence.S(EnterpriseEvidence.Or(
            () => EnterpriseEvidence.Get(record, "label", null),
            () => category + " " + Shared.Core.PyText.Str(id))).Trim();
        var parameters = EnterpriseEvidence.Get(record, "parameters", null) as IDictionary<string, object> ?? new Dictionary<string, object>();
        // An explicit list wins even when it ends up empty after trimming and blank removal, which
        // yields zero requirements, a complete record and a 100 fill rate.
        var requirements = required?.Select(n => n.Trim()).Where(n => n.Length > 0).ToList()
            ?? (Required.TryGetValue(category, out var configured) ? configured.ToList() : new List<string> { "Mark" });
        var populated = requirements.Where(n => Populated(EnterpriseEvidence.Get(parameters, n, null))).ToList();
        var missing = requirements.Where(n => !Populated(EnterpriseEvidence.Get(parameters, n, null))).ToList();
        // Severity follows the missing count: 0 is Healthy, 1 is Warning, 2 or more is Critical. A
        // Rooms record lacking only Name has 1 of 2 populated, so it is Warning with a 50.0 fill
        // rate.
        var noAction = missing.Count == 0;
        return new Dictionary<string, object>
        {
            ["element_id"] = id,
            ["all_element_ids"] = id == null ? new object[0] : new[] { id },
            ["category"] = category,
            ["label"] = label,
            ["status"] = noAction ? "Complete Parameters" : "Missing Required Parameters",
            ["severity"] = missing.Count >= 2 ? "Critical" : noAction ? "Healthy" : "Warning",
            ["needs_action"] = !noAction,
            ["required_count"] = requirements.Count,
            ["populated_count"] = populated.Count,
            ["missing_count"] = missing.Count,
            ["missing_parameters"] = missing,
            ["populated_parameters"] = populated,
            ["fill_rate_pct"] = requirements.Count == 0 ? 100.0 : Shared.Core.PyText.Round(100.0 * populated.Count / requirements.Count, 1),
            ["detail"] = noAction
                ? $"All {requirements.Count} required parameter(s) populated ({string.Join(", ", populated)})"
                : $"Missing {missing.Count}: {string.Join(", ", missing)}"
        };
    }

    public static Dictionary<string, object> Summarize(IEnumerable<IDictionary<string, object>> records, IDictionary<string, string[]> requiredByCategory = null)
    {
        // An override replaces the whole list for its category rather than adding names to the
        // default list.
        var requirements = Required.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
        if (requiredByCategory != null) foreach (var pair in requiredByCategory) requirements[pair.Key] = pair.Value;
        var findings = records.Select(r =>
        {
            var category = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(r, "category", null), () => "Generic")).Trim();
            // A list is always passed, so Evaluate's own fallback is never used here; the category
            // is trimmed the same way Evaluate trims it so that both lookups agree.
            return Evaluate(r, requirements.TryGetValue(category, out var req) ? req : new[] { "Mark" });
        }).ToList();
        // The breakdown is sorted ordinally by category name, giving a stable output order.
        var categories = findings.GroupBy(f => EnterpriseEvidence.S(f["category"]), System.StringComparer.Ordinal).OrderBy(g => g.Key, System.StringComparer.Ordinal)
            .Select(g => new Dictionary<string, object>
            {
                ["category"] = g.Key,
                ["element_count"] = g.Count(),
                ["complete_count"] = g.Count(f => !EnterpriseEvidence.B(f["needs_action"])),
                ["incomplete_count"] = g.Count(f => EnterpriseEvidence.B(f["needs_action"])),
                ["avg_fill_rate_pct"] = Shared.Core.PyText.Round(g.Average(f => EnterpriseEvidence.N(f["fill_rate_pct"])), 1)
            }).ToList();
        // The score is the mean of per-record fill rates, not the share of complete records: rates
        // of 100 and 50 give 75.0 even though only one record is complete, and an empty input
        // scores 100.
        var score = findings.Count == 0 ? 100.0 : System.Math.Max(0, System.Math.Min(100, Shared.Core.PyText.Round(findings.Average(f => EnterpriseEvidence.N(f["fill_rate_pct"])), 1)));
        var complete = findings.Count(f => !EnterpriseEvidence.B(f["needs_action"]));
        // missing_mark_element_ids lists only records lacking Mark that have an element ID;
        // findings are ordered by severity rank, then ordinally by category and label.
        return new Dictionary<string, object>
        {
            ["total_elements"] = findings.Count,
            ["complete_count"] = complete,
            ["incomplete_count"] = findings.Count - complete,
            ["completeness_score"] = score,
            ["completeness_grade"] = EnterpriseNamingRules.Grade(score),
            ["missing_mark_element_ids"] = findings.Where(f => EnterpriseEvidence.Items(f["missing_parameters"]).Contains("Mark") && f["element_id"] != null).Select(f => f["element_id"]).ToList(),
            ["category_breakdown"] = categories,
            ["findings"] = findings.OrderBy(f => EnterpriseNamingRules.SeverityRank(f["severity"])).ThenBy(f => EnterpriseEvidence.S(f["category"]), System.StringComparer.Ordinal).ThenBy(f => EnterpriseEvidence.S(f["label"]), System.StringComparer.Ordinal).ToList()
        };
    }
}
