/*
 * Checks walls for coordination problems, scores a set of them, and renders the executive
 * dashboard parts: a radar SVG, a BOQ summary SVG and an HTML page. Each wall dictionary goes
 * through EvaluateWallCoordination, and SummarizeWallCoordinationAudit counts the resulting
 * statuses into a penalty score. The rendering methods fill templates fetched by number through ET
 * and pass every score through ExecutiveCheckedScore. That check turns missing, boolean,
 * unparseable or out-of-range values into null, shown as "N/A". The HTML dashboard calls the radar
 * renderer and the BOQ renderer itself, so a caller only supplies one bundle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.ModelHealthAuditor;

// Wall coordination, executive SVG/HTML, and combined BOQ report rules.
public static partial class ModelHealthRules
{
    /// <summary>
    /// Runs the checks in a fixed order and the first match sets the status. A 100 mm wall with a
    /// 0.9 opening ratio is reported as a Micro Wall Fragment, never as Over-Perforated.
    /// </summary>
    public static Dictionary<string, object?> EvaluateWallCoordination(
        Dictionary<string, object?> wall, double minLengthMm = 150.0, double maxOpeningRatio = 0.65)
    {
        object? wallIdValue = WGet(wall, "wall_id");
        string name = WS(WOr(WS(wall, "wall_name", "").Trim(), "Wall"));
        string wallMark = WS(wall, "wall_mark", "").Trim();
        double lengthMm = WN(wall, "length_mm", 0);
        double grossArea = WN(wall, "gross_area_sqft", 0);
        // Net area defaults to gross area, so a wall with no net area and no opening area derives
        // zero openings.
        double netArea = WN(wall, "net_area_sqft", grossArea);
        // An explicit opening area wins; otherwise it is gross minus net, clamped at zero. For
        // example, gross 200 and net 150 give 50.
        double openingArea = Math.Max(0, WGet(wall, "opening_area_sqft") is null
            ? grossArea - netArea
            : WN(wall, "opening_area_sqft", 0));
        // When only net area is known, gross is rebuilt as net plus openings, so the ratio below
        // stays meaningful.
        if (grossArea <= 0 && netArea > 0) grossArea = netArea + openingArea;
        // Rounded to three decimals: 50 / 200 gives 0.25, and zero gross gives 0 instead of
        // dividing by zero.
        double openingRatio = grossArea > 0 ? WR(openingArea / grossArea, 3) : 0;
        List<Dictionary<string, object?>> inserts = WDList(WGet(wall, "hosted_inserts"));
        List<object?> insertIds = inserts.Where(i => WGet(i, "insert_id") is not null).Select(i => i["insert_id"]).ToList();
        List<object?> staleInserts = [];
        // Stale inserts are only looked for when the wall has a mark; an unmarked wall never
        // reaches the Host Mark Unsynced branch.
        if (wallMark.Length > 0)
        {
            foreach (Dictionary<string, object?> ins in inserts)
            {
                string hostMark = WS(ins, "host_mark_value", "").Trim();
                string insMark = WS(ins, "mark", "").Trim();
                // The insert's host mark is preferred when present and counts as synced on an
                // exact or substring match. Only when it is blank is the insert's own mark checked
                // for the wall mark.
                bool synced = hostMark.Length > 0 ? hostMark == wallMark || hostMark.Contains(wallMark)
                    : insMark.Length > 0 && insMark.Contains(wallMark);
                object? insertId = WGet(ins, "insert_id");
                // Inserts without an id cannot be targeted by a sync, so they are never listed as
                // stale even when out of step.
                if (!synced && insertId is not null) staleInserts.Add(insertId);
            }
        }

        // The wall id comes first and insert ids follow, with any insert id equal to the wall id
        // dropped so it is not listed twice.
        List<object?> allIds = (wallIdValue is null
            ? []
            : new List<object?> { wallIdValue }).Concat(insertIds.Where(i => !Equals(i, wallIdValue))).ToList();
        bool needsAction = true;
        bool canSyncMark = false;
        string status;
        string severity;
        string detail;
        // The lengthMm > 0 guard means a missing or zero length is never treated as a fragment.
        if (lengthMm > 0 && lengthMm < minLengthMm)
        {
            status = "Micro Wall Fragment";
            severity = "Warning";
            detail = PyText.Format("Length {:.1f} mm < {:.1f} mm threshold", lengthMm, minLengthMm);
        }
        else if (openingRatio > maxOpeningRatio)
        {
            status = "Over-Perforated Wall";
            severity = "Critical";
            detail = PyText.Format("Opening ratio {:.0f}% exceeds {:.0f}% limit ({} insert(s))",
                WR(openingRatio * 100, 0), WR(maxOpeningRatio * 100, 0), inserts.Count);
        }
        else if (staleInserts.Count > 0)
        {
            status = "Host Mark Unsynced";
            severity = "Warning";
            canSyncMark = true;
            detail = staleInserts.Count + " hosted insert(s) do not reflect Wall Mark '" + wallMark + "'";
            // For mark sync, the selectable ids narrow to the wall plus only its stale inserts,
            // not every hosted insert.
            allIds = (wallIdValue is null ? [] : new List<object?> { wallIdValue }).Concat(staleInserts).ToList();
        }
        else if (!WTruthy(WGet(wall, "has_top_constraint", true)))
        {
            status = "Unconnected Top Constraint";
            severity = "Warning";
            detail = "Wall uses Unconnected Height instead of a top level constraint";
            // This branch and the healthy one empty the stale list. The fragment and
            // over-perforated branches keep any ids collected above in unsynced_insert_ids.
            staleInserts.Clear();
        }
        else
        {
            status = "Coordinated Wall";
            severity = "Healthy";
            needsAction = false;
            detail = PyText.Format("{:.0f} mm | {} insert(s) | {:.0f}% openings",
                WR(lengthMm, 0), inserts.Count, WR(openingRatio * 100, 0));
            staleInserts.Clear();
        }

        return PFDict(
            "element_id", wallIdValue,
            "all_element_ids", allIds,
            "wall_id", wallIdValue,
            "label", wallMark.Length > 0 ? name + " [" + wallMark + "]" : name + " (" + (wallIdValue is null ? "None" : WS(wallIdValue)) + ")",
            "category", "Wall & Opening Coordination",
            "status", status,
            "severity", severity,
            "needs_action", needsAction,
            "can_sync_wall_mark", canSyncMark,
            "length_mm", WR(lengthMm, 1),
            "opening_ratio", openingRatio,
            "insert_count", inserts.Count,
            "unsynced_insert_ids", staleInserts,
            "detail", detail
        );
    }

    /// <summary>
    /// Evaluates every record with the same thresholds and deducts per status from 100: 12 per
    /// over-perforated wall, 6 per sliver, 5 per unsynced and 3 per unconnected. One
    /// over-perforated wall and two slivers give 100 − 12 − 12 = 76; the score never drops below 0.
    /// </summary>
    public static Dictionary<string, object?> SummarizeWallCoordinationAudit(
        IEnumerable<Dictionary<string, object?>>? records, double minLengthMm = 150.0, double maxOpeningRatio = 0.65)
    {
        // A null input is treated as an empty list, giving score 100 and zero counts.
        List<Dictionary<string, object?>> source = records?.ToList() ?? [];
        List<Dictionary<string, object?>> findings = source.Select(r =>
            EvaluateWallCoordination(r, minLengthMm, maxOpeningRatio)).ToList();
        int sliver = findings.Count(f => Equals(f["status"], "Micro Wall Fragment"));
        int overPerf = findings.Count(f => Equals(f["status"], "Over-Perforated Wall"));
        int unsynced = findings.Count(f => Equals(f["status"], "Host Mark Unsynced"));
        int unconnected = findings.Count(f => Equals(f["status"], "Unconnected Top Constraint"));
        int score = Math.Max(0, 100 - overPerf * 12 - sliver * 6 - unsynced * 5 - unconnected * 3);
        // Only findings needing action that also carry a wall id are flagged, so flagged_count can
        // be smaller than the sum of the problem counts.
        List<object?> flagged = findings.Where(f => WTruthy(f["needs_action"]) && f["wall_id"] is not null)
            .Select(f => f["wall_id"]).ToList();
        return PFDict(
            "coordination_score", score,
            "readiness_grade", ComputeReadinessGrade(score),
            "total_walls", source.Count,
            "total_hosted_inserts", source.Sum(r => WL(WGet(r, "hosted_inserts")).Count),
            "sliver_wall_count", sliver,
            "over_perforated_count", overPerf,
            "unsynced_mark_wall_count", unsynced,
            "unconnected_top_count", unconnected,
            "coordinated_count", findings.Count(f => Equals(f["status"], "Coordinated Wall")),
            "flagged_wall_ids", flagged,
            "unsynced_insert_ids", findings.SelectMany(f => WL(f["unsynced_insert_ids"])).Distinct().ToList(),
            "flagged_count", flagged.Count,
            "findings", findings
        );
    }

    /// <summary>
    /// Looks up the template stored under "line_" plus the number; a missing key formats an empty
    /// string.
    /// </summary>
    private static string ET(int line, params object?[] args) =>
        PyText.Format(WS(ExecutiveTemplates.Value, "line_" + line, ""), args);

    /// <summary>
    /// Uses the first five cards in order, padded with nulls; a null score is drawn at the centre
    /// and labelled "N/A". The chart geometry is fixed, while width and height are only passed into
    /// the template.
    /// </summary>
    public static string RenderExecutiveRadarSvg(IEnumerable<Dictionary<string, object?>>? domainCards, int width = 280, int height = 190)
    {
        List<int?> scores = (domainCards ?? Array.Empty<Dictionary<string, object?>>())
            .Take(5).Select(c => ExecutiveCheckedScore(WGet(c, "score"))).ToList();
        while (scores.Count < 5) scores.Add(null);
        string[] labels = ["Pre-Flight", "Health", "Rooms", "Walls", "Sheets"];
        List<string> outer = [];
        List<string> mid = [];
        List<string> vals = [];
        List<string> axes = [];
        for (int i = 0; i < 5; i++)
        {
            // Spokes start straight up (−π/2) and step 72°, so spoke 1 sits at −18°.
            double angle = -Math.PI / 2 + (Math.PI * 2 * i / 5);
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double cx = 140, cy = 96, r = 62;
            double lx = cx + r * cos;
            double ly = cy + r * sin;
            double midX = cx + r * 0.5 * cos;
            double midY = cy + r * 0.5 * sin;
            // A score scales the radius linearly: 50 gives 31 of the 62 units.
            double valueRadius = r * ((scores[i] ?? 0) / 100.0);
            double vx = cx + valueRadius * cos;
            double vy = cy + valueRadius * sin;
            outer.Add(PyText.Format("{:.1f},{:.1f}", lx, ly));
            mid.Add(PyText.Format("{:.1f},{:.1f}", midX, midY));
            vals.Add(PyText.Format("{:.1f},{:.1f}", vx, vy));
            // Axis labels sit 82 units out horizontally and 76 vertically, beyond the outer ring.
            axes.Add(ET(409,
                cx, cy, lx, ly, vx, vy,
                cx + 82 * cos, cy + 76 * sin,
                labels[i], ExecutiveScoreLabel(scores[i])));
        }
        return ET(417, PFDict(
            "w", width, "h", height, "outer", string.Join(" ", outer),
            "mid", string.Join(" ", mid), "vals", string.Join(" ", vals), "axes", string.Join("", axes)));
    }

    /// <summary>
    /// Metrics come from the explicit argument, else from the bundle's boq_metrics entry. Card
    /// scores are keyed by the lowercased domain_key, then key, then title, and a later card with
    /// the same key overwrites an earlier one.
    /// </summary>
    public static Dictionary<string, object?> BuildUnifiedBoqAndCoordinationSummary(
        Dictionary<string, object?>? bundle = null, Dictionary<string, object?>? boqMetrics = null)
    {
        Dictionary<string, object?> source = bundle ?? [];
        Dictionary<string, object?> metrics = boqMetrics ??
            WDict(WGet(source, "boq_metrics"));
        List<Dictionary<string, object?>> cards = WDList(WGet(source, "domain_cards"));
        Dictionary<string, object?> cardScores = new(StringComparer.Ordinal);
        foreach (Dictionary<string, object?> card in cards)
        {
            string key = WS(WOr(WGet(card, "domain_key"), WGet(card, "key"), WGet(card, "title"))).ToLowerInvariant();
            cardScores[key] = ExecutiveCheckedScore(WGet(card, "score"));
        }

        return PFDict(
            "executive_score", ExecutiveCheckedScore(WGet(source, "executive_score")),
            "wall_net_area_m2", WR(WN(metrics, "wall_net_area_m2", 0), 2),
            "room_finish_area_m2", WR(WN(metrics, "room_finish_area_m2", 0), 2),
            "mep_bwk_count", (int)WN(metrics, "mep_bwk_count", 0),
            "total_flagged_findings", (int)WN(source, "total_flagged_findings", 0),
            "remediation_targets", (int)WN(source, "remediation_total_targets", 0),
            "domain_count", cards.Count,
            "card_scores", cardScores);
    }

    /// <summary>
    /// A summary that already has executive_score is used as is. Otherwise the dictionary serves as
    /// both bundle and metrics, so flat metric keys are read straight from it.
    /// </summary>
    public static string RenderExecutiveBoqSummarySvg(Dictionary<string, object?>? summary = null)
    {
        Dictionary<string, object?> values = summary is not null && summary.ContainsKey("executive_score")
            ? summary
            : BuildUnifiedBoqAndCoordinationSummary(summary, summary);
        int? score = ExecutiveCheckedScore(WGet(values, "executive_score"));
        return ET(693, PFDict(
            "bw", (int)WR(2.4 * (score ?? 0), 0),
            "sc", ExecutiveScoreLabel(score),
            "fn", (int)WN(values, "total_flagged_findings", 0),
            "rm", (int)WN(values, "remediation_targets", 0)));
    }

    /// <summary>
    /// Every text value from the bundle goes through WH before it enters the HTML. Findings are
    /// capped at the first 30, and empty tables are replaced by a single placeholder row.
    /// </summary>
    public static string RenderExecutiveHtmlDashboard(Dictionary<string, object?> bundle)
    {
        Dictionary<string, object?> b = bundle;
        int? score = ExecutiveCheckedScore(WGet(b, "executive_score"));
        List<string> cards = WDList(WGet(b, "domain_cards")).Select(c => ET(448, PFDict(
            "title", WH(WGet(c, "title", "")), "grade", WH(WGet(c, "grade", "UNVERIFIABLE")),
            "cscore", ExecutiveScoreLabel(WGet(c, "score")),
            "summary", WH(WGet(c, "summary", ""))))).ToList();
        List<string> remediationRows = WDList(WGet(b, "remediation_checklist")).Select(r => ET(464,
            WH(WGet(r, "title", "")), WTruthy(WGet(r, "enabled")) ? "Enabled" : "Opt-In",
            (int)WN(r, "target_count", 0), (int)WN(r, "estimated_score_gain", 0))).ToList();
        List<string> findingRows = WDList(WGet(b, "top_findings")).Take(30).Select(f => ET(481, PFDict(
            "eid", WH(WGet(f, "element_id", "")), "cat", WH(WGet(f, "category", "")),
            "lbl", WH(WGet(f, "label", "")),
            "sev_cls", WH(WS(f, "severity", "Warning").ToLowerInvariant()),
            "st", WH(WGet(f, "status", "")), "det", WH(WGet(f, "detail", ""))))).ToList();

        string htmlDoc = ET(492, PFDict(
            "title", WH(WGet(b, "project_title", "Revit Project")),
            "generated", WH(WGet(b, "generated_at", "Not recorded")),
            "score", ExecutiveScoreLabel(score),
            "grade", WH(WGet(b, "executive_grade", "UNVERIFIABLE")),
            "dash_offset", WR(283 - 283 * (score ?? 0) / 100.0, 1),
            "finding_count", (int)WN(b, "total_flagged_findings", 0),
            "rem_targets", (int)WN(b, "remediation_total_targets", 0),
            "rem_gain", (int)WN(b, "remediation_estimated_gain", 0),
            "cards", string.Join("", cards),
            "rem_table", remediationRows.Count > 0 ? string.Join("", remediationRows) :
                "<tr><td colspan=\"4\">No remediation steps required.</td></tr>",
            "findings_table", findingRows.Count > 0 ? string.Join("", findingRows) :
                "<tr><td colspan=\"5\">No actionable findings detected.</td></tr>",
            "radar_svg", RenderExecutiveRadarSvg(WDList(WGet(b, "domain_cards"))),
            "boq_svg", RenderExecutiveBoqSummarySvg(BuildUnifiedBoqAndCoordinationSummary(b))));
        // Branding is injected after the whole template is filled, so it applies to the finished
        // document.
        return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(htmlDoc, 24);
    }

    /// <summary>
    /// Booleans are rejected before numeric conversion. Accepted values are truncated, so 99.9
    /// becomes 99, and anything outside 0–100, NaN or infinite gives null.
    /// </summary>
    private static int? ExecutiveCheckedScore(object? value)
    {
        if (value is null || value is bool) return null;
        try
        {
            double number = WN(value);
            return double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > 100 ? null : (int)number;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    private static string ExecutiveScoreLabel(object? score) =>
        ExecutiveCheckedScore(score)?.ToString(CultureInfo.InvariantCulture) ?? "N/A";

    /// <summary>
    /// A null score maps to UNVERIFIABLE rather than to a computed grade.
    /// </summary>
    private static string ExecutiveGrade(int? score) => score is null ? "UNVERIFIABLE" : ComputeReadinessGrade(score.Value);
}
