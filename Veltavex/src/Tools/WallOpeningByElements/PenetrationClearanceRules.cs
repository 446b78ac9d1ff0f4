/*
 * Checks wall penetration openings, given as loosely typed key/value rows, against clearance rules
 * and finds openings on the same wall that lie close enough to merge. Evaluate turns one row into
 * a result row with flags, severity and status. Cluster groups rows by host wall and grows
 * clusters of nearby opening rectangles. Summarize runs both over the same rows, marks clean
 * openings that sit in a cluster as merge candidates, and scores the whole set. Missing or empty
 * fields fall back to defaults through Number, so rows may be partial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallOpeningByElements;

public static class PenetrationClearanceRules
{
    /// <summary>
    /// An absent key and a key holding null both come back as null, so callers cannot tell them
    /// apart.
    /// </summary>
    private static object? Get(IDictionary<string, object?> row, string key)
    {
        return row.TryGetValue(key, out var raw) ? raw : null;
    }

    private static double Number(IDictionary<string, object?> row, string key, double missing, double empty = 0)
    {
        var raw = row.TryGetValue(key, out var value) && (PyText.Truthy(value) ? value : empty) is var normalized ? normalized : missing;
        return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renders null as "None" so that labels and details read the same whatever the id type.
    /// </summary>
    private static string Text(object? value)
    {
        return value is null ? "None" : PyText.Str(value);
    }

    /// <summary>
    /// Only the returned dictionary is built here; the input record is never written. Summarize
    /// later adds to and overwrites keys on the returned dictionary.
    /// </summary>
    public static Dictionary<string, object?> Evaluate(
        IDictionary<string, object?> record,
        double minEdgeMm = 150,
        double maxHeightRatio = 0.75)
    {
        var openingId = Get(record, "opening_id");
        var hostWallId = Get(record, "host_wall_id");
        var name = (Get(record, "name")?.ToString() ?? "").Trim();
        if (name.Length == 0) name = "Penetration Opening";
        var width = Number(record, "width_mm", 200);
        var height = Number(record, "height_mm", 200);
        var wallHeight = Number(record, "wall_height_mm", 3000, 3000);
        var edgeClearance = Number(record, "edge_clearance_mm", 500);
        var centerU = Number(record, "center_u_mm", 0);
        var centerV = Number(record, "center_v_mm", 1500);
        // The ratio is rounded to three places before the comparison below, so 2400 / 3000 = 0.8
        // is oversized against 0.75, while a ratio that rounds to exactly 0.75 is not. A wall
        // height of zero or less gives a ratio of 0, which never counts as oversized.
        var heightRatio = wallHeight > 0 ? PyText.Round(height / wallHeight, 3) : 0;

        // A zero threshold is treated as unset and restored to its default, so a caller cannot
        // switch either check off by passing 0.
        if (minEdgeMm == 0) minEdgeMm = 150;
        if (maxHeightRatio == 0) maxHeightRatio = 0.75;

        var edgeViolation = edgeClearance < minEdgeMm;
        var oversized = heightRatio > maxHeightRatio;
        // An opening is micro when either side is under 25 mm; a falsy width or height reads as 0
        // and so also counts as micro.
        var micro = width < 25 || height < 25;

        var issues = new List<string>();
        var severity = "OK";
        var status = "Clearance Compliant";

        // Severity and status follow a fixed priority. An edge violation sets High first, an
        // oversized opening changes the status only if nothing has set High yet, and micro applies
        // only while still OK. Every issue is still added to detail, even when it does not set the
        // status.
        if (edgeViolation)
        {
            issues.Add(string.Format(CultureInfo.InvariantCulture,
                "Edge clearance {0:F1} mm < {1:F1} mm structural minimum", edgeClearance, minEdgeMm));
            severity = "High";
            status = "Edge Clearance Violation";
        }
        if (oversized)
        {
            issues.Add(string.Format(CultureInfo.InvariantCulture,
                "Opening height ratio {0:F2} exceeds {1:F2} max", heightRatio, maxHeightRatio));
            if (severity != "High")
            {
                severity = "High";
                status = "Oversized Penetration";
            }
        }
        if (micro)
        {
            issues.Add(string.Format(CultureInfo.InvariantCulture,
                "Micro opening dimensions {0:F1}x{1:F1} mm", width, height));
            if (severity == "OK")
            {
                severity = "Medium";
                status = "Micro Penetration";
            }
        }

        return new Dictionary<string, object?>
        {
            ["element_id"] = openingId,
            ["all_element_ids"] = new[] { openingId, hostWallId }.Where(value => value is not null).ToList(),
            ["opening_id"] = openingId,
            ["host_wall_id"] = hostWallId,
            ["name"] = name,
            ["width_mm"] = PyText.Round(width, 1),
            ["height_mm"] = PyText.Round(height, 1),
            ["center_u_mm"] = PyText.Round(centerU, 1),
            ["center_v_mm"] = PyText.Round(centerV, 1),
            ["edge_clearance_mm"] = PyText.Round(edgeClearance, 1),
            ["height_ratio"] = heightRatio,
            ["has_edge_violation"] = edgeViolation,
            ["is_oversized"] = oversized,
            ["is_micro"] = micro,
            ["needs_action"] = issues.Count > 0,
            ["severity"] = severity,
            ["status"] = status,
            ["label"] = $"{name} ({Text(openingId)}) on Wall {Text(hostWallId)}",
            ["detail"] = issues.Count > 0 ? string.Join("; ", issues) : "Penetration opening meets clearance rules.",
        };
    }

    /// <summary>
    /// Returns one entry per cluster of at least two openings on the same wall. Rows with no
    /// host_wall_id are ignored, and walls are visited in SourceIdComparer order so the output
    /// order is stable.
    /// </summary>
    public static List<Dictionary<string, object?>> Cluster(IEnumerable<IDictionary<string, object?>> records, double mergeGapMm = 100)
    {
        var clusters = new List<Dictionary<string, object?>>();
        var groups = records
            .Where(r => Get(r, "host_wall_id") is not null)
            .GroupBy(r => Get(r, "host_wall_id"))
            .OrderBy(g => g.Key, SourceIdComparer.Instance);

        foreach (var group in groups)
        {
            var rows = group.ToList();
            if (rows.Count < 2) continue;

            var boxes = rows.Select(row =>
            {
                var centerU = Number(row, "center_u_mm", 0);
                var centerV = Number(row, "center_v_mm", 0);
                // Width and height default to 200 when missing or falsy and are floored at 10 mm,
                // so every box has some extent. A missing centre here defaults to 0, which differs
                // from the 1500 that Evaluate uses for centre V.
                var width = Math.Max(10, Number(row, "width_mm", 200, 200));
                var height = Math.Max(10, Number(row, "height_mm", 200, 200));
                return (u0: centerU - width / 2, v0: centerV - height / 2, u1: centerU + width / 2, v1: centerV + height / 2);
            }).ToList();

            var seen = new HashSet<int>();
            // Grows each cluster from an unseen start by rescanning all unseen boxes until a full
            // pass adds none, so chains join even when their ends are far apart. Each index joins
            // at most one cluster, because seen is checked before it is added.
            for (var start = 0; start < rows.Count; start++)
            {
                if (!seen.Add(start)) continue;
                var cluster = new List<int> { start };
                var changed = true;
                while (changed)
                {
                    changed = false;
                    for (var candidateIndex = 0; candidateIndex < rows.Count; candidateIndex++)
                    {
                        if (seen.Contains(candidateIndex)) continue;
                        var candidate = boxes[candidateIndex];
                        var touches = cluster.Any(index =>
                        {
                            var a = boxes[index];
                            // The gap is zero when the spans overlap. For a spanning 0..200 and
                            // the candidate spanning 250..450, the gap is max(0, max(0-450,
                            // 250-200)) = 50, which is within the default 100. Both the U gap and
                            // the V gap must be within range.
                            var gapU = Math.Max(0, Math.Max(a.u0 - candidate.u1, candidate.u0 - a.u1));
                            var gapV = Math.Max(0, Math.Max(a.v0 - candidate.v1, candidate.v0 - a.v1));
                            return gapU <= mergeGapMm && gapV <= mergeGapMm;
                        });
                        if (!touches) continue;
                        seen.Add(candidateIndex);
                        cluster.Add(candidateIndex);
                        changed = true;
                    }
                }

                // Lone openings are not reported. The merged size and centre come from the
                // bounding box of all members.
                if (cluster.Count < 2) continue;
                var minU = cluster.Min(index => boxes[index].u0);
                var maxU = cluster.Max(index => boxes[index].u1);
                var minV = cluster.Min(index => boxes[index].v0);
                var maxV = cluster.Max(index => boxes[index].v1);
                // Members without an opening_id are left out of member_ids, so member_count can be
                // lower than the number of boxes merged.
                var memberIds = cluster.Select(index => Get(rows[index], "opening_id"))
                    .Where(id => id is not null)
                    .ToList();
                clusters.Add(new Dictionary<string, object?>
                {
                    ["host_wall_id"] = group.Key,
                    ["member_ids"] = memberIds,
                    ["member_count"] = memberIds.Count,
                    ["merged_width_mm"] = PyText.Round(maxU - minU, 1),
                    ["merged_height_mm"] = PyText.Round(maxV - minV, 1),
                    ["center_u_mm"] = PyText.Round((minU + maxU) / 2, 1),
                    ["center_v_mm"] = PyText.Round((minV + maxV) / 2, 1),
                });
            }
        }

        return clusters;
    }

    public static Dictionary<string, object?> Summarize(
        IEnumerable<IDictionary<string, object?>> records,
        double mergeGapMm = 100,
        double minEdgeMm = 150,
        double maxHeightRatio = 0.75)
    {
        // The records are materialised once so that Evaluate and Cluster both read the same rows,
        // even if the source can only be enumerated once.
        var rows = records.ToList();
        var evaluated = rows.Select(r => Evaluate(r, minEdgeMm, maxHeightRatio)).ToList();
        var clusters = Cluster(rows, mergeGapMm);
        // Cluster membership is matched by opening id using default object equality.
        var inCluster = new HashSet<object?>(clusters.SelectMany(c => (List<object?>)c["member_ids"]!));

        foreach (var row in evaluated)
        {
            var flagged = inCluster.Contains(row["opening_id"]);
            row["in_merge_cluster"] = flagged;
            // Only openings that are still OK are turned into merge candidates. An opening that
            // already has an issue keeps its severity and detail but still gets in_merge_cluster
            // set.
            if (flagged && (string)row["severity"]! == "OK")
            {
                row["severity"] = "Medium";
                row["status"] = "Merge Candidate (Sliver Web)";
                row["needs_action"] = true;
                row["detail"] = string.Format(CultureInfo.InvariantCulture,
                    "Within {0:F0} mm of adjacent opening on Wall {1}; merge into combined opening.",
                    mergeGapMm == 0 ? 100 : mergeGapMm, Text(row["host_wall_id"]));
            }
        }

        var edgeViolationIds = evaluated
            .Where(r => (bool)r["has_edge_violation"]! && r["opening_id"] is not null)
            .Select(r => r["opening_id"]).ToList();
        var oversizedIds = evaluated
            .Where(r => (bool)r["is_oversized"]! && r["opening_id"] is not null)
            .Select(r => r["opening_id"]).ToList();
        // Each edge violation costs 12 points, each oversized opening 10 and each cluster 6, with
        // the score floored at 0. For example, 2 edge violations, 1 oversized opening and 1
        // cluster give 100 - 24 - 10 - 6 = 60. Openings without an id add no penalty.
        var openingsScore = Math.Max(0, 100 - edgeViolationIds.Count * 12 - oversizedIds.Count * 10 - clusters.Count * 6);

        return new Dictionary<string, object?>
        {
            ["total_candidates"] = evaluated.Count,
            ["penetration_safety_score"] = PyText.Round(openingsScore, 1),
            ["edge_violation_count"] = edgeViolationIds.Count,
            ["edge_violation_ids"] = edgeViolationIds,
            ["oversized_count"] = oversizedIds.Count,
            ["oversized_opening_ids"] = oversizedIds,
            ["merge_cluster_count"] = clusters.Count,
            ["merge_clusters"] = clusters,
            ["findings"] = evaluated.Where(r => (bool)r["needs_action"]!).ToList(),
        };
    }

    /// <summary>
    /// Orders wall ids so clusters come out in a stable order. Two strings compare ordinally; any
    /// other pair is compared as decimals, so a mix of numbers and non-numeric strings makes
    /// Convert.ToDecimal throw.
    /// </summary>
    private sealed class SourceIdComparer : IComparer<object?>
    {
        internal static readonly SourceIdComparer Instance = new();

        public int Compare(object? x, object? y)
        {
            if (x is string sx && y is string sy) return StringComparer.Ordinal.Compare(sx, sy);
            return Convert.ToDecimal(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(y, CultureInfo.InvariantCulture));
        }
    }
}
