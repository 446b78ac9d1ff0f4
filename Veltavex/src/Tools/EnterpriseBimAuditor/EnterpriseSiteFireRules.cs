/*
 * Audits room records for egress problems and derives exit requirements from an occupant count.
 * AuditEgress reads dictionary-shaped room records through loosely typed helpers that turn missing
 * or falsy fields into zero or a fallback. For each room it estimates occupants, flags missing or
 * insufficient exit doors, and checks corridor widths using EstimateStripWidth. It then sorts the
 * findings and rolls them into a status, a score and metrics. CalculateExitCapacity and
 * BoxDistance are standalone calculations.
 */
using System.Collections;
using System.Globalization;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseSiteFireRules
{
    private static object? G(IDictionary<string, object?> r, string k, object? fallback = null) => r.TryGetValue(k, out var v) ? v : fallback;
    /// <summary>
    /// The string case must stay ahead of IConvertible, because strings are IConvertible and "0"
    /// would otherwise be parsed as a number and judged false.
    /// </summary>
    private static bool T(object? v) => v switch
    {
        bool b => b,
        string s => s.Length > 0,
        ICollection c => c.Count > 0,
        IConvertible cv => Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0d,
        null => false,
        _ => true
    };
    /// <summary>
    /// Falsy values give 0; floating types are truncated toward zero, so 2.9 becomes 2.
    /// </summary>
    private static long I(object? v) => T(v) ? v switch
    {
        double d => (long)d,
        float f => (long)f,
        decimal m => (long)m,
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    } : 0L;
    private static double N(IDictionary<string, object?> r, string k) => T(G(r, k)) ? Convert.ToDouble(G(r, k), CultureInfo.InvariantCulture) : 0d;
    /// <summary>
    /// A whitespace-only value passes T and then trims to empty, so the fallback is not used for
    /// it.
    /// </summary>
    private static string S(IDictionary<string, object?> r, string k, string fallback = "") => T(G(r, k)) ? PyText.Str(G(r, k)).Trim() : fallback;
    private static string F(double v, int digits) => PyText.Round(v, digits).ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Treats the room as a rectangle whose sides sum to half the perimeter and multiply to the
    /// area, which makes them the roots of x² − half·x + area = 0. For a 10×2 room, area 20 and
    /// perimeter 24 give half 12, disc 64 and root 8, so the sides are 10 and 2 and the result is
    /// 2.
    /// </summary>
    public static double? EstimateStripWidth(double area, double perimeter)
    {
        if (area <= 0 || perimeter <= 0) return null;
        var half = 0.5 * perimeter;
        var disc = half * half - 4 * area;
        // When no rectangle fits the inputs, area is divided by a quarter of the perimeter,
        // floored at 0.1.
        if (disc < 0) return area / Math.Max(half * 0.5, 0.1);
        var root = Math.Sqrt(disc);
        return Math.Min(0.5 * (half - root), 0.5 * (half + root));
    }

    /// <summary>
    /// Each box is a pair of opposite corners. An axis where the boxes overlap adds nothing, so
    /// touching or overlapping boxes are 0 apart.
    /// </summary>
    public static double BoxDistance(double[][] a, double[][] b)
    {
        var s = 0.0;
        for (var i = 0; i < 3; i++)
        {
            var d = Math.Max(0, Math.Max(a[0][i] - b[1][i], b[0][i] - a[1][i]));
            s += d * d;
        }
        return Math.Sqrt(s);
    }

    public static Dictionary<string, object?> AuditEgress(IEnumerable<object?>? records = null, double sqftPerOccupant = 100, long twoExitThreshold = 50, double maxSingleExitDiagonal = 75, double minCorridorWidth = 3.937)
    {
        var rows = (records ?? Array.Empty<object?>()).ToList();
        // A zero argument falls back to its default. The load is also floored at 1 so the occupant
        // division stays bounded.
        var load = Math.Max(1.0, sqftPerOccupant == 0 ? 100 : sqftPerOccupant);
        var maxDiagonal = maxSingleExitDiagonal == 0 ? 75 : maxSingleExitDiagonal;
        var minCorr = minCorridorWidth == 0 ? 3.937 : minCorridorWidth;
        var threshold = twoExitThreshold == 0 ? 50 : twoExitThreshold;
        long totalOcc = 0;
        var twoMissing = 0;
        var zero = 0;
        var corridor = 0;
        var findings = new List<Dictionary<string, object?>>();
        var corridorKeywords = new[] { "CORRIDOR", "KORİDOR", "KORIDOR", "HALLWAY", "CIRCULATION", "SİRKÜLASYON", "SIRKULASYON" };
        // Non-dictionary rows are skipped here but still counted in rows.Count, which feeds
        // audited_room_count and the empty-input score.
        foreach (IDictionary<string, object?> r in rows.OfType<IDictionary<string, object?>>())
        {
            var id = I(G(r, "room_id"));
            var name = S(r, "name", "Room");
            var number = S(r, "number");
            var area = N(r, "area_sqft");
            var perimeter = N(r, "perimeter_ft");
            var diagonal = N(r, "bbox_diagonal_ft");
            if (area <= 0.01) continue;
            var exitCount = G(r, "exit_door_count");
            var loadOverride = G(r, "occupant_load_override");
            // An override counts only when positive. Otherwise 250 sq.ft at 100 per occupant gives
            // ceil(2.5) = 3.
            var occ = loadOverride != null && I(loadOverride) > 0 ? I(loadOverride) : (long)Math.Ceiling(area / load);
            totalOcc += occ;
            var label = number.Length > 0 ? $"{name} ({number})" : name;
            // Rooms without an exit count skip both exit checks but still add to total occupants.
            if (exitCount != null)
            {
                var exits = I(exitCount);
                // The zero-exit warning wins over the second-exit check. A zero-exit room under 25
                // sq.ft can still get the second-exit error.
                if (exits <= 0 && area >= 25)
                {
                    zero++;
                    Save("EGRESS_ROOM_NO_EXIT_DOOR", "warning", $"Room #{id} '{label}' ({F(area, 0)} sq.ft, ~{occ} occ.) has 0 detected exit doors.")["occupants"] = occ;
                }
                else if (exits < 2 && (occ >= threshold || diagonal > maxDiagonal))
                {
                    twoMissing++;
                    Save("EGRESS_SECOND_EXIT_REQUIRED", "error", $"Room #{id} '{label}' (~{occ} occupants, diagonal {F(diagonal, 1)} ft) has only {exits} exit door(s); at least 2 exits required.")["occupants"] = occ;
                    // findings[^1] is the finding Save just appended.
                    findings[^1]["bbox_diagonal_ft"] = PyText.Round(diagonal, 2);
                }
            }
            if (corridorKeywords.Any(x => name.ToUpperInvariant().Contains(x)) && perimeter > 0)
            {
                var estimated = EstimateStripWidth(area, perimeter);
                // Widths of 0.1 or less are not reported.
                if (estimated is { } w and > 0.1 && w < minCorr)
                {
                    corridor++;
                    Save("EGRESS_NARROW_CORRIDOR_WIDTH", "error", $"Corridor #{id} '{label}' estimated clear width ({F(w, 2)} ft) is below minimum egress width ({F(minCorr, 2)} ft).")["estimated_width_ft"] = PyText.Round(w, 3);
                }
            }

            // Captures the current room's id and returns the new finding so callers can attach
            // extra keys.
            Dictionary<string, object?> Save(string rule, string severity, string message)
            {
                var f = new Dictionary<string, object?> { ["rule_id"] = rule, ["severity"] = severity, ["room_id"] = id, ["element_id"] = id, ["element_ids"] = new List<long> { id }, ["category"] = "Rooms", ["message"] = message };
                findings.Add(f);
                return f;
            }
        }
        // Errors come first, then ordinal rule id, then element id.
        findings = findings.OrderBy(r => (r["severity"] as string) == "error" ? 0 : 1).ThenBy(r => r["rule_id"] as string, StringComparer.Ordinal).ThenBy(r => I(r["element_id"])).ToList();
        // Zero-exit warnings alone yield "Needs Attention". For example, two second-exit errors
        // and one zero-exit warning score 100 − 30 − 5 = 65, clamped at 0.
        return new() { ["status"] = findings.Count == 0 ? "healthy" : twoMissing + corridor > 0 ? "critical" : "Needs Attention", ["score"] = rows.Count > 0 ? Math.Max(0, PyText.Round(100 - 15 * twoMissing - 12 * corridor - 5 * zero, 1)) : 100.0, ["metrics"] = new Dictionary<string, object?> { ["audited_room_count"] = rows.Count, ["total_estimated_occupants"] = totalOcc, ["second_exit_missing_count"] = twoMissing, ["zero_exit_room_count"] = zero, ["narrow_corridor_count"] = corridor, ["finding_count"] = findings.Count }, ["findings"] = findings };
    }

    public static Dictionary<string, object?> CalculateExitCapacity(long totalOccupants, bool sprinklered = true)
    {
        // Zero or negative counts become 1.
        var occ = Math.Max(1L, totalOccupants == 0 ? 1 : totalOccupants);
        int min = occ <= 50 ? 1 : occ <= 500 ? 2 : occ <= 1000 ? 3 : 4;
        var sixteenPer = (long)Math.Ceiling(occ / 50.0);
        // For 120 occupants, two exits need 180 cm and ceil(2.4)·50 gives 150 cm, so 180 is
        // required. Sprinklering changes only the distance limits.
        return new() { ["total_occupants"] = occ, ["is_sprinklered"] = sprinklered, ["minimum_exit_count"] = min, ["required_total_clear_width_cm"] = Math.Max(min * 90L, sixteenPer * 50L), ["min_single_exit_door_width_cm"] = 90, ["max_travel_distance_m"] = sprinklered ? 60.0 : 45.0, ["max_dead_end_corridor_m"] = sprinklered ? 20.0 : 15.0 };
    }
}
