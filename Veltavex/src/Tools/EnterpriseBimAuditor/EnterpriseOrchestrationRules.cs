/*
 * Turns a raw engine report into a normalized result record with score, status, finding count,
 * element IDs and markdown. When the report carries a dictionary under "report",
 * ExtractReportScore searches that nested section before the outer one, while
 * ExtractReportElementIds and most lookups in NormalizeResult read only the nested section.
 * NormalizeResult calls both extractors, then derives a status band from the score and
 * data_status. Finite is the shared gate for numeric metrics: it turns booleans, NaN and
 * infinities into ArgumentException instead of letting them become scores or counts. A status of
 * ERROR at either level aborts normalization with InvalidOperationException before any scoring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Applicable-only score and finding ID extraction, including nested
/// "report" payloads and string IDs.
/// </summary>
public static class EnterpriseOrchestrationRules
{
    /// <summary>
    /// Order is priority: the first key present in a section wins, and the generic "score" comes
    /// last so that any named score takes precedence over it.
    /// </summary>
    private static readonly string[] ScoreKeys =
    {
        "readiness_score", "executive_score", "current_score", "overall_score", "compliance_score",
        "health_score", "overall_bep_score", "handover_score", "dfma_readiness_score", "hydronic_score",
        "lps_compliance_score", "cx_readiness_score", "facade_structural_score", "reconciliation_score",
        "acoustics_score", "cover_compliance_score", "damper_compliance_score", "qc_score", "master_score", "completeness_score",
        "qto_reliability_score", "coordination_score", "finish_readiness_score", "composition_score", "datum_integrity_score",
        "governance_score", "annotation_quality_score", "family_hygiene_score", "chain_integrity_score", "penetration_safety_score",
        "workset_governance_score", "visibility_governance_score", "elevation_readiness_score", "typography_score",
        "transmittal_readiness_score", "score"
    };

    /// <summary>
    /// Returns the nested "report" value only when it is a dictionary, and otherwise the report
    /// itself, so a reference comparison with the argument tells whether nesting exists.
    /// </summary>
    private static IDictionary<string, object> Inner(IDictionary<string, object> report)
        => EnterpriseEvidence.Get(report, "report", null) as IDictionary<string, object> ?? report;

    /// <summary>
    /// Booleans are rejected before numeric conversion so that true or false can never pass as a
    /// metric; the field name goes into each error message.
    /// </summary>
    private static double Finite(object value, string field)
    {
        if (value is bool) throw new ArgumentException("Invalid boolean engine metric: " + field);
        var n = EnterpriseEvidence.N(value);
        if (double.IsNaN(n) || double.IsInfinity(n)) throw new ArgumentException("Nonfinite engine metric: " + field);
        return n;
    }

    /// <summary>
    /// Works in two passes over the sections: an explicit score key anywhere beats any count-based
    /// estimate, and null means no section had either.
    /// </summary>
    public static double? ExtractReportScore(IDictionary<string, object> report)
    {
        if (report == null) return null;
        var sections = new List<IDictionary<string, object>> { report };
        // Inserting at index 0 makes the nested section the first one searched.
        if (!ReferenceEquals(Inner(report), report)) sections.Insert(0, Inner(report));
        foreach (var inner in sections)
        {
            foreach (var key in ScoreKeys)
            {
                var raw = EnterpriseEvidence.Get(inner, key, null);
                if (raw is null) continue;
                var value = Finite(raw, key);
                // Out-of-range scores throw rather than being clamped, and the first score found
                // is returned, rounded to one decimal, without looking at later sections.
                if (value < 0 || value > 100) throw new ArgumentException("Engine score outside 0-100: " + key);
                return Shared.Core.PyText.Round(value, 1);
            }
        }
        // Reached only when no section had any score key; each section is tried in turn until one
        // yields a count-based score.
        foreach (var inner in sections)
        {
            double? total = null;
            foreach (var key in new[] { "total_count", "total_elements", "total_views", "total_rooms", "total_walls", "total_sheets" })
            {
                var raw = EnterpriseEvidence.Get(inner, key, null);
                if (raw is not null) { total = Finite(raw, key); break; }
            }
            double? flagged = null;
            foreach (var key in new[] { "flagged_count", "issue_count", "violation_count", "flagged_view_count", "drifted_viewport_count" })
            {
                var raw = EnterpriseEvidence.Get(inner, key, null);
                if (raw is not null) { flagged = Finite(raw, key); break; }
            }
            // The findings or violations list length stands in for a missing flagged count; the
            // ContainsKey test leaves flagged null when neither key exists.
            if (!flagged.HasValue && (inner.ContainsKey("findings") || inner.ContainsKey("violations")))
                flagged = EnterpriseEvidence.Items(EnterpriseEvidence.Or(
                    () => EnterpriseEvidence.Get(inner, "findings", null),
                    () => EnterpriseEvidence.Get(inner, "violations", null))).Count;
            // Missing counts are read as 0 here, so only counts that are present and negative
            // throw.
            if ((total ?? 0) < 0 || (flagged ?? 0) < 0) throw new ArgumentException("Engine counts must be nonnegative");
            // Ratio case, clamped because flagged may exceed total: total 200 and flagged 30 give
            // 100 * (1 - 0.15) = 85.0, while flagged 250 would give -25 and clamp to 0.
            if (total.HasValue && flagged.HasValue && total > 0)
                return Shared.Core.PyText.Round(Math.Max(0, Math.Min(100, 100 * (1 - flagged.Value / total.Value))), 1);
            // A zero total with zero flagged also lands here and scores 100; a total with no
            // flagged count fails both this test and the next, so the loop moves on to the next
            // section.
            if (total.HasValue && flagged == 0) return 100.0;
            // Without a usable total, each flagged item costs 8 points with a floor of 40: 3
            // flagged give 76.0, and 10 flagged give 20, raised to 40.
            if (flagged > 0) return Shared.Core.PyText.Round(Math.Max(40, 100 - flagged.Value * 8), 1);
        }
        return null;
    }

    /// <summary>
    /// Returns up to limit (50 for display) distinct positive IDs in first-seen order; input that
    /// cannot be read as an ID is skipped silently.
    /// </summary>
    public static List<long> ExtractReportElementIds(IDictionary<string, object> report, int limit = 50)
    {
        var ids = new List<long>();
        if (report == null) return ids;
        var seen = new HashSet<long>();
        // Accepts integral values and digit-only strings; floating-point, decimal, boolean and
        // null inputs are ignored rather than truncated.
        void Add(object raw)
        {
            try
            {
                if (raw is bool || raw is float || raw is double || raw is decimal || raw is null) return;
                if (raw is string text)
                {
                    // Any sign, space or separator rejects the string, so "-5" and " 5" add
                    // nothing.
                    if (text.Length == 0 || text.Any(c => !char.IsDigit(c))) return;
                    // char.IsDigit also accepts non-ASCII decimal digits, so each one is mapped to
                    // its ASCII digit before parsing; for example "٤٢" becomes "42".
                    raw = new string(text.Select(c => (char)('0' + char.GetNumericValue(c))).ToArray());
                }
                // Digit strings too long for a long raise OverflowException, which the catch below
                // swallows like the other conversion failures.
                var value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                // Zero and negative values and repeats are dropped, and the list stops growing at
                // limit.
                if (value > 0 && seen.Add(value) && ids.Count < limit) ids.Add(value);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidCastException or OverflowException) { }
        }
        // Only the nested section is searched here, or the report itself when there is no nesting;
        // the outer level of a nested report is not read.
        var inner = Inner(report);
        // Flat ID lists are read first, in this key order, so their IDs lead the result before any
        // IDs drawn from rows.
        foreach (var key in new[] { "remediable_view_ids", "remediable_viewport_ids", "flagged_element_ids", "element_ids", "violation_ids" })
        {
            foreach (var raw in EnterpriseEvidence.Items(EnterpriseEvidence.Get(inner, key, null)))
            {
                Add(raw);
                if (ids.Count == limit) return ids;
            }
        }
        var keys = new List<string> { "findings", "violations", "flagged_views", "items" };
        // "records" is consulted only when the section has no data_status key.
        if (!inner.ContainsKey("data_status")) keys.Add("records");
        foreach (var key in keys)
        foreach (var row in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(inner, key, null)))
        foreach (var field in new[] { "element_id", "view_id", "room_id", "wall_id", "sheet_id", "id" })
        {
            Add(EnterpriseEvidence.Get(row, field, null));
            if (ids.Count == limit) return ids;
        }
        return ids;
    }

    public static Dictionary<string, object> NormalizeResult(string engineId, IDictionary<string, object> rawReport)
    {
        // Single throws unless exactly one catalog engine matches engineId, so an unknown or
        // duplicated ID fails before the report is read.
        var engine = Enterprise75Catalog.Engines().Single(e => EnterpriseEvidence.Equal(EnterpriseEvidence.Get(e, "engine_id", null), engineId));
        var human = Enterprise75Catalog.GetEngineHumanMetadata(engineId);
        var inner = Inner(rawReport);
        // The status comparison ignores case at both levels; the message prefers the nested error,
        // then the outer error, then a fixed text.
        if ((EnterpriseEvidence.S(EnterpriseEvidence.Get(rawReport, "status", null)).ToUpperInvariant() == "ERROR")
            || (EnterpriseEvidence.S(EnterpriseEvidence.Get(inner, "status", null)).ToUpperInvariant() == "ERROR"))
            throw new InvalidOperationException(EnterpriseEvidence.S(EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(inner, "error", null),
                () => EnterpriseEvidence.Get(rawReport, "error", null),
                () => "Engine collector reported status=ERROR.")));
        var scoreValue = ExtractReportScore(rawReport);
        var score = scoreValue ?? 0.0;
        string status;
        var dataStatus = EnterpriseEvidence.S(EnterpriseEvidence.Or(
            () => EnterpriseEvidence.Get(inner, "data_status", null),
            () => EnterpriseEvidence.Get(rawReport, "data_status", null),
            () => "")).ToUpperInvariant();
        // A missing score turns any data status except NOT_APPLICABLE into UNVERIFIABLE, which
        // later forces the score to 0.
        if (!scoreValue.HasValue && dataStatus != "NOT_APPLICABLE") dataStatus = "UNVERIFIABLE";
        var elementIds = ExtractReportElementIds(rawReport);
        // Count sources in order: nested finding_count, then flagged, issue or violation counts,
        // then the length of the findings or violations list, and finally the number of extracted
        // element IDs, which is capped at 50.
        var count = Finite(EnterpriseEvidence.Get(inner, "finding_count", null)
            ?? EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(inner, "flagged_count", null),
                () => EnterpriseEvidence.Get(inner, "issue_count", null),
                () => EnterpriseEvidence.Get(inner, "violation_count", null),
                () => (object)EnterpriseEvidence.Items(EnterpriseEvidence.Or(
                    () => EnterpriseEvidence.Get(inner, "findings", null),
                    () => EnterpriseEvidence.Get(inner, "violations", null),
                    () => elementIds)).Count),
            "finding_count");
        // Fractional or negative counts throw; 2.5, for instance, is rejected before it could be
        // truncated to 2.
        if (count < 0 || count != Math.Truncate(count)) throw new ArgumentException("Engine finding_count must be a nonnegative integer");
        // Bands: 85 and above is PASS, 65 to below 85 is WARNING, anything lower is CRITICAL, so
        // 76.0 gives WARNING; NOT_APPLICABLE keeps the score as computed, which is 0 when none was
        // found.
        if (dataStatus == "UNVERIFIABLE") { score = 0; status = dataStatus; }
        else if (dataStatus == "NOT_APPLICABLE") { status = dataStatus; }
        else status = score >= 85 ? "PASS" : score >= 65 ? "WARNING" : "CRITICAL";
        // PARTIAL overrides the band after it is chosen, while the score itself is kept.
        if (dataStatus == "PARTIAL") status = "MISSING_MODEL_DATA";
        // Fallback markdown built from the catalog's human metadata, used only when neither level
        // supplies markdown or markdown_summary.
        var fallback = $"### {EnterpriseEvidence.S(human["title_tr"])} (`{engineId}`)\n- **Uyumluluk Skoru:** `{score.ToString("F1", CultureInfo.InvariantCulture)}/100` (`{status}`)\n" +
            $"- **Standart:** {EnterpriseEvidence.S(EnterpriseEvidence.Get(engine, "standard", ""))}\n" +
            $"- **Ne İşe Yarar:** {EnterpriseEvidence.S(human["purpose_tr"])}\n- **Nasıl Çalışır:** {EnterpriseEvidence.S(human["how_it_works_tr"])}\n" +
            $"- **Tespit Edilen Bulgu / Eleman Sayısı:** `{count.ToString(CultureInfo.InvariantCulture)}`";
        // Starts from a copy of the human metadata so those fields pass through, then sets the
        // computed keys over it; an empty data status is reported as UNSPECIFIED.
        return new Dictionary<string, object>(human)
        {
            ["ok"] = true,
            ["engine_id"] = engineId,
            ["wave"] = EnterpriseEvidence.Get(engine, "wave", 1),
            ["domain"] = EnterpriseEvidence.Get(engine, "domain", ""),
            ["standard"] = EnterpriseEvidence.Get(engine, "standard", ""),
            ["supports_remediation"] = EnterpriseEvidence.B(EnterpriseEvidence.Get(engine, "supports_remediation", null)),
            ["score"] = score,
            ["status"] = status,
            ["data_status"] = dataStatus.Length == 0 ? "UNSPECIFIED" : dataStatus,
            ["finding_count"] = (long)count,
            ["element_ids"] = elementIds,
            ["markdown"] = EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(inner, "markdown", null),
                () => EnterpriseEvidence.Get(rawReport, "markdown", null),
                () => EnterpriseEvidence.Get(rawReport, "markdown_summary", null),
                () => fallback),
            ["raw_report"] = rawReport
        };
    }
}
