/*
 * Turns loosely typed wall and grid records (string-keyed dictionaries read with invariant-culture
 * conversions) into groups and dimension-row plans, using plain two-element vectors for all
 * geometry. ContinuousRunGroups and ClusterExteriorFacades flood-fill records that share
 * direction, grouping keys and proximity, while StackWallDimensionTiers and
 * CurateArchitecturalPlanRows drop repeated rows by comparing Json.Dumps strings.
 * PlanInteriorRoomChains projects walls into a per-direction frame (u along the walls, v across
 * them), pairs facing walls and links the pairs into chains. It finds each dimension lane through
 * ProjectObstacles, FreeCorridors, NearestLane and PathBlocked. PlaceInteriorRows takes the
 * dictionary PlanInteriorRoomChains returns and re-places its chain and room rows against a
 * separate set of context walls. PlanGridChains builds chain rows and overall rows for families of
 * parallel grid lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation;

public static class ArchitecturalDimensionRules
{
    /// <summary>
    /// Shared tolerance for position and length comparisons throughout this class.
    /// </summary>
    public const double Epsilon = 1e-6;
    /// <summary>
    /// Cosine of one degree, lowered slightly so directions exactly one degree apart still pass the
    /// "&gt;=" parallel tests despite rounding. Callers usually compare absolute dot products, so
    /// opposite directions count as parallel.
    /// </summary>
    static readonly double OneDegreeCos = Math.Cos(0.017453292519943295) - 1e-12;

    /// <summary>
    /// A missing key yields the fallback, but a key that is present with a null value yields null.
    /// </summary>
    static object Get(IDictionary<string, object?> r, string k, object? fallback = null) => r.TryGetValue(k, out var v) ? v : fallback;
    static double N(IDictionary<string, object?> r, string k, double fallback = 0) => Convert.ToDouble(Get(r, k, fallback), CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads "id" by indexer, so a record without it throws KeyNotFoundException.
    /// </summary>
    static long Id(IDictionary<string, object?> r) => Convert.ToInt64(r["id"], CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts any enumerable of numbers; the vector helpers below read only the first two entries.
    /// </summary>
    static double[] V(object v) => ((System.Collections.IEnumerable)v).Cast<object>().Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
    static List<long> Ids(object v) => ((System.Collections.IEnumerable)v).Cast<object>().Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).ToList();
    /// <summary>
    /// Each row dictionary is copied shallowly, so key assignments on the result leave the input
    /// rows unchanged. A null or non-enumerable value yields an empty list.
    /// </summary>
    static List<Dictionary<string, object?>> Rows(object? v) => (v as System.Collections.IEnumerable)?.Cast<object?>().Select(x => new Dictionary<string, object?>((IDictionary<string, object?>)x!)).ToList() ?? new();
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1];
    static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1] };
    static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1] };
    static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s };
    static double[] Normalize(double[] a)
    {
        double m = Math.Sqrt(Dot(a, a));
        // Anything at or below 1e-12 in length throws, so callers must filter degenerate segments
        // first.
        if (m <= 1e-12) throw new ArgumentException("Cannot normalize a zero-length vector.");
        return Scale(a, 1 / m);
    }
    static void Positive(double n, string message)
    {
        // Rejects NaN, infinities, zero and negatives.
        if (double.IsNaN(n) || double.IsInfinity(n) || n <= 0) throw new ArgumentException(message);
    }
    /// <summary>
    /// Rotates the unit outward vector a quarter turn clockwise, (x, y) to (y, -x); for example
    /// outward (0, 1) gives axis (1, 0).
    /// </summary>
    public static double[] CanonicalAxisForOutward(double[] outward)
    {
        var u = Normalize(outward);
        return new[] { u[1], -u[0] };
    }
    /// <summary>
    /// Returns the unit normal of the segment, flipped so that its larger component along right/up
    /// is positive. For example, a segment from (0,0) to (0,5) gives ordered (-1, 0): xs is -1, ys
    /// is 0, and the normal flips to (1, 0). When |xs| equals |ys|, the sign of xs decides.
    /// </summary>
    static double[] DimensionAxis(double[] start, double[] end, double[] right, double[] up)
    {
        var axis = Normalize(Sub(end, start));
        var ordered = new[] { -axis[1], axis[0] };
        double xs = Dot(ordered, right), ys = Dot(ordered, up);
        if (Math.Abs(xs) >= Math.Abs(ys) ? xs < 0 : ys < 0) ordered = Scale(ordered, -1);
        return ordered;
    }
    /// <summary>
    /// Seeds are taken in id order, and each seed grows a group by depth-first search. Kind, level,
    /// exterior flag, side, axis and center are checked against the seed, while interval proximity
    /// and shared hosts are checked against the member being expanded. Only groups with at least
    /// two records are returned, each ordered by low then id.
    /// </summary>
    public static List<List<long>> ContinuousRunGroups(IEnumerable<IDictionary<string, object?>> records, double gap, double lineTolerance = DrawingTolerance.Feet)
    {
        var source = records.OrderBy(Id).ToList();
        var assigned = new HashSet<long>();
        var groups = new List<List<long>>();
        foreach (var seed in source)
        {
            // Add returns false for a record already absorbed by an earlier group, so every id
            // lands in at most one group.
            if (!assigned.Add(Id(seed))) continue;
            var stack = new Stack<IDictionary<string, object?>>(); stack.Push(seed);
            var group = new List<IDictionary<string, object?>>();
            while (stack.Count > 0)
            {
                var current = stack.Pop(); group.Add(current);
                foreach (var candidate in source)
                {
                    // A missing "level" on both records compares as equal nulls, but "kind",
                    // "exterior" and, for exterior seeds, "side" must exist or the indexer throws.
                    if (assigned.Contains(Id(candidate)) || !object.Equals(candidate["kind"], seed["kind"]) || !object.Equals(Get(candidate, "level"), Get(seed, "level")) || PyText.Truthy(candidate["exterior"]) != PyText.Truthy(seed["exterior"]) || (PyText.Truthy(seed["exterior"]) && !object.Equals(candidate["side"], seed["side"]))) continue;
                    var sa = V(seed["axis"]); var sb = V(candidate["axis"]);
                    // This is the 2D cross product, which for unit axes is the sine of the angle
                    // between them; opposite axes therefore also pass.
                    if (Math.Abs(sa[0] * sb[1] - sa[1] * sb[0]) > 1e-8) continue;
                    if (Math.Abs(N(seed, "center") - N(candidate, "center")) > lineTolerance) continue;
                    if (Ids(current["hosts"]).Intersect(Ids(candidate["hosts"])).Any()) continue;
                    // Positive values are the clear distance between the two intervals, and
                    // negative values mean they overlap. For example, current [0,10] and candidate
                    // [12,20] give max(0-20, 12-10) = 2.
                    double gapActual = Math.Max(N(current, "low") - N(candidate, "high"), N(candidate, "low") - N(current, "high"));
                    double overlap = Math.Min(N(current, "high"), N(candidate, "high")) - Math.Max(N(current, "low"), N(candidate, "low"));
                    // Overlap is tolerated only up to half the wider width plus lineTolerance. For
                    // example, [0,10] against [8,20] overlaps by 2, which with widths of 0.5
                    // exceeds 0.25 + lineTolerance for any tolerance under 1.75, so the candidate
                    // is skipped.
                    if (gapActual > gap + Epsilon || overlap > Math.Max(N(current, "width"), N(candidate, "width")) * .5 + lineTolerance) continue;
                    // A candidate is marked as assigned when pushed, not when popped, so it can
                    // never be pushed twice.
                    assigned.Add(Id(candidate)); stack.Push(candidate);
                }
            }
            // A lone seed is dropped here but stays in assigned, so no later seed can claim it.
            if (group.Count > 1) groups.Add(group.OrderBy(r => N(r, "low")).ThenBy(Id).Select(Id).ToList());
        }
        return groups;
    }
    /// <summary>
    /// Only specs with at least two signature entries and a signature not seen before are kept.
    /// Skipped specs consume no tier index, so kept specs get consecutive indices. For example,
    /// with base 2 and spacing 1 the third kept spec gets offset 4.
    /// </summary>
    public static List<Dictionary<string, object?>> StackWallDimensionTiers(IEnumerable<IDictionary<string, object?>> specs, double baseOffset, double rowSpacing)
    {
        Positive(baseOffset, "Base offset must be a finite positive length.");
        Positive(rowSpacing, "Row spacing must be a finite positive length.");
        var output = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in specs)
        {
            var signature = Get(item, "signature") as System.Collections.IEnumerable;
            var values = signature?.Cast<object>().ToList() ?? new List<object>();
            if (values.Count < 2)
                continue;
            // Signatures are compared by their Json.Dumps string, so equal values in a different
            // order count as distinct.
            if (!seen.Add(Json.Dumps(values)))
                continue;
            var stacked = new Dictionary<string, object?>(item);
            stacked["tier_index"] = output.Count;
            stacked["outward_offset"] = baseOffset + output.Count * rowSpacing;
            output.Add(stacked);
        }
        return output;
    }
    public static List<Dictionary<string, object?>> ClusterExteriorFacades(IEnumerable<IDictionary<string, object?>> records, double maxLongitudinalGap, double? maxStepOffset = null, Action? checkpoint = null)
    {
        // A gap of zero is allowed and means members must touch or overlap along the facade.
        if (double.IsNaN(maxLongitudinalGap) || double.IsInfinity(maxLongitudinalGap) || maxLongitudinalGap < 0) throw new ArgumentException("Facade longitudinal gap must be a finite nonnegative length.");
        // By default the allowed step between facade lines is twenty times the gap but at least
        // 20. For example, a gap of 0.5 gives 20 and a gap of 2 gives 40.
        double vTolerance = maxStepOffset ?? Math.Max(maxLongitudinalGap * 20, 20);
        var normalized = new List<Dictionary<string, object?>>();
        foreach (var record in records)
        {
            checkpoint?.Invoke();
            // Every record needs a nonzero "outward" vector, or Normalize throws.
            double[] outward = Normalize(V(record["outward"])); double[] axis = CanonicalAxisForOutward(outward);
            double[] start = V(record["start"]), end = V(record["end"]);
            double pa = Dot(start, axis), pb = Dot(end, axis);
            // v is the distance of the segment midpoint along outward, and v_outer adds half the
            // wall width to reach the outer face.
            double outerLine = .5 * (Dot(start, outward) + Dot(end, outward));
            // A non-null "bounds_u" overrides the projected endpoints and is read as [min, max]
            // without reordering.
            double[] bounds = Get(record, "bounds_u") is null ? new[] { Math.Min(pa, pb), Math.Max(pa, pb) } : V(record["bounds_u"]);
            // tier_count defaults to 2 when the key is absent.
            normalized.Add(new Dictionary<string, object?> { ["id"] = Id(record), ["outward"] = outward, ["axis"] = axis, ["min_u"] = bounds[0], ["max_u"] = bounds[1], ["v_center"] = outerLine, ["v_outer"] = outerLine + .5 * N(record, "width"), ["component"] = Get(record, "component"), ["tier_count"] = Convert.ToInt32(Get(record, "tier_count", 2), CultureInfo.InvariantCulture) });
        }
        var processed = new HashSet<long>(); var clusters = new List<Dictionary<string, object?>>();
        foreach (var seed in normalized.OrderBy(Id))
        {
            if (!processed.Add(Id(seed))) continue;
            var members = new List<Dictionary<string, object?>> { seed };
            // Passes repeat until one adds nobody, because a candidate may become reachable only
            // after another record has joined.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var candidate in normalized)
                {
                    checkpoint?.Invoke();
                    // Component mismatch excludes a candidate only when both components are
                    // non-null. The outward test has no absolute value, so opposite-facing walls
                    // never join.
                    if (processed.Contains(Id(candidate)) || (seed["component"] != null && candidate["component"] != null && !object.Equals(seed["component"], candidate["component"])) || Dot(V(seed["outward"]), V(candidate["outward"])) < OneDegreeCos) continue;
                    foreach (var member in members)
                    {
                        // The gap is clamped at zero, so overlapping bounds count as touching.
                        double longGap = Math.Max(0, Math.Max(N(member, "min_u") - N(candidate, "max_u"), N(candidate, "min_u") - N(member, "max_u")));
                        bool stepCompatible = Math.Abs(N(candidate, "v_center") - N(member, "v_center")) <= vTolerance + Epsilon;
                        // A candidate joins when it is close to any single member, so clusters
                        // form by chaining rather than by distance to the seed.
                        if (longGap <= maxLongitudinalGap + Epsilon && stepCompatible)
                        {
                            members.Add(candidate); processed.Add(Id(candidate)); changed = true; break;
                        }
                    }
                }
            }
            if (members.Count < 2) continue;
            members = members.OrderBy(r => N(r, "min_u")).ThenBy(r => N(r, "max_u")).ThenBy(Id).ToList();
            // first has the smallest min_u and last the largest max_u, with ties going to the
            // lower id; they can be different records from the ends of the sorted list.
            var first = members.OrderBy(r => N(r, "min_u")).ThenBy(Id).First();
            var last = members.OrderByDescending(r => N(r, "max_u")).ThenBy(Id).First();
            // A cluster whose total extent along the axis is within Epsilon is discarded.
            if (N(last, "max_u") - N(first, "min_u") <= Epsilon) continue;
            // axis and outward come from the seed, not from an average over members.
            clusters.Add(new Dictionary<string, object?> { ["wall_ids"] = members.Select(Id).ToList(), ["start_wall_id"] = Id(first), ["end_wall_id"] = Id(last), ["axis"] = seed["axis"], ["outward"] = seed["outward"], ["min_u"] = first["min_u"], ["max_u"] = last["max_u"], ["max_v"] = members.Max(r => N(r, "v_outer")), ["min_v_center"] = members.Min(r => N(r, "v_center")), ["max_v_center"] = members.Max(r => N(r, "v_center")), ["max_tier_count"] = members.Max(r => Convert.ToInt32(r["tier_count"], CultureInfo.InvariantCulture)) });
        }
        // Clusters are ordered by their wall id lists as sorted by min_u, compared element by
        // element.
        clusters.Sort((a, b) => CompareIds(Ids(a["wall_ids"]), Ids(b["wall_ids"])));
        return clusters;
    }
    /// <summary>
    /// This is a lexicographic comparison in which a shorter prefix sorts first; for example [1,4]
    /// &lt; [1,5] &lt; [1,5,2].
    /// </summary>
    static int CompareIds(List<long> a, List<long> b)
    {
        for (int i = 0; i < Math.Min(a.Count, b.Count); i++) { int c = a[i].CompareTo(b[i]); if (c != 0) return c; }
        return a.Count.CompareTo(b.Count);
    }
    # region Local architectural planning core

    /// <summary>
    /// A wall footprint projected into (u along tangent, v along axis), with Low/High/Bottom/Top as
    /// its bounding box in that frame.
    /// </summary>
    internal sealed class Obstacle {
        public long Id; public double Low, High, Bottom, Top; public List<double[]> Polygon = new List<double[]>();
    }

    /// <summary>
    /// Each record's segment is widened into a rectangle, its corners are projected into the given
    /// frame, and the result is sorted by Low. PathBlocked and FreeCorridors depend on that order
    /// to stop scanning early.
    /// </summary>
    internal static List<Obstacle> ProjectObstacles(IEnumerable<IDictionary<string, object?>> records, double[] tangent, double[] axis) {
        var obstacles = new List<Obstacle>();
        foreach (var record in records) {
            var start = V(record["start"]); var end = V(record["end"]);
            var d = Sub(end, start); double length = Math.Sqrt(Dot(d, d)); double width = N(record, "width");
            if (length <= 1e-9 || width <= 0 || start.Concat(end).Append(width).Any(x => double.IsNaN(x) || double.IsInfinity(x)))
                throw new ArgumentException("Wall footprint requires finite positive width and nonzero segment length.");
            // This normal has length width/2. For example, start (0,0), end (10,0) and width 2
            // give n = (0,1) and corners (0,1), (0,-1), (10,-1), (10,1).
            var n = new[] { -d[1] * width / (2 * length), d[0] * width / (2 * length) };
            var pts = new[] { Add(start, n), Sub(start, n), Sub(end, n), Add(end, n) }
                .Select(p => new[] { Dot(p, tangent), Dot(p, axis) }).ToList();
            obstacles.Add(new Obstacle { Id = Id(record), Polygon = pts, Low = pts.Min(p => p[0]), High = pts.Max(p => p[0]), Bottom = pts.Min(p => p[1]), Top = pts.Max(p => p[1]) });
        }
        return obstacles.OrderBy(o => o.Low).ToList();
    }

    /// <summary>
    /// Tests the line at position u running from v = start to v = end, and returns the id of the
    /// first obstacle not in allowed whose cross-section at u overlaps that span by more than
    /// Epsilon, or null.
    /// </summary>
    internal static long? PathBlocked(List<Obstacle> obstacles, double u, double start, double end, HashSet<long> allowed, Action? checkpoint) {
        foreach (var o in obstacles) {
            checkpoint?.Invoke();
            // Obstacles are sorted by Low, so none after this point can reach u.
            if (o.Low > u + Epsilon) break;
            if (allowed.Contains(o.Id) || u > o.High + Epsilon || o.Top <= start + Epsilon || o.Bottom >= end - Epsilon) continue;
            var crossings = new List<double>();
            for (int i = 0; i < o.Polygon.Count; i++) {
                var a = o.Polygon[i]; var b = o.Polygon[(i + 1) % o.Polygon.Count];
                if (Math.Abs(a[0] - u) <= Epsilon) crossings.Add(a[1]);
                // Only edges that strictly straddle u are interpolated, so b[0] - a[0] is never
                // zero here; vertices lying on u were added just above.
                if (Math.Min(a[0], b[0]) < u && u < Math.Max(a[0], b[0])) crossings.Add(a[1] + (u - a[0]) / (b[0] - a[0]) * (b[1] - a[1]));
            }
            if (crossings.Count > 0 && Math.Min(end, crossings.Max()) - Math.Max(start, crossings.Min()) > Epsilon) return o.Id;
        }
        return null;
    }

    /// <summary>
    /// Clips a polygon against the horizontal line v = value, keeping the side at or above it
    /// (above true) or at or below it. An edge that changes side gets its crossing point; since the
    /// two v values then differ, the division is defined.
    /// </summary>
    static List<double[]> Clip(List<double[]> polygon, double value, bool above) {
        var output = new List<double[]>();
        for (int i = 0; i < polygon.Count; i++) {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            bool ai = above ? a[1] >= value : a[1] <= value, bi = above ? b[1] >= value : b[1] <= value;
            if (ai) output.Add(a);
            if (ai != bi) output.Add(new[] { a[0] + (value - a[1]) / (b[1] - a[1]) * (b[0] - a[0]), value });
        }
        return output;
    }

    /// <summary>
    /// Returns the parts of [uLow, uHigh], shrunk by margin, that are not covered by the u-extent
    /// of any non-allowed obstacle's piece between start and end. Each blocked interval is widened
    /// by margin. For example, range [0,10] with one obstacle spanning u 3 to 4 yields (4e-6,
    /// 3-4e-6) and (4+4e-6, 10-4e-6).
    /// </summary>
    internal static List<(double Low, double High)> FreeCorridors(List<Obstacle> obstacles, double uLow, double uHigh, double start, double end, HashSet<long> allowed, Action? checkpoint) {
        const double margin = 4e-6;
        double low = uLow + margin, high = uHigh - margin;
        var result = new List<(double, double)>();
        // A range narrower than twice the margin has no corridor at all.
        if (low > high) return result;
        var blocked = new List<(double, double)>();
        foreach (var o in obstacles) {
            checkpoint?.Invoke();
            if (o.Low > high + margin) break;
            if (allowed.Contains(o.Id) || o.High < low - margin || o.Top <= start + Epsilon || o.Bottom >= end - Epsilon) continue;
            // Clipping to the v band ensures only the part of an obstacle between the two walls
            // narrows the corridor.
            var p = Clip(Clip(o.Polygon, start, true), end, false); if (p.Count == 0) continue;
            blocked.Add((p.Min(x => x[0]) - margin, p.Max(x => x[0]) + margin));
        }
        double cursor = low;
        foreach (var b in blocked.OrderBy(p => p.Item1).ThenBy(p => p.Item2)) {
            // A blocked interval entirely behind the cursor is already covered and changes
            // nothing.
            if (b.Item2 < cursor) continue;
            if (b.Item1 > high) break;
            if (b.Item1 > cursor) result.Add((cursor, Math.Min(b.Item1, high)));
            cursor = Math.Max(cursor, b.Item2);
            if (cursor > high) break;
        }
        // Whatever lies beyond the last blocked interval is free up to high.
        if (cursor <= high) result.Add((cursor, high));
        return result;
    }

    /// <summary>
    /// Intersects every pair of intervals without merging; touching endpoints produce zero-length
    /// intervals.
    /// </summary>
    static List<(double, double)> Intersect(List<(double Low, double High)> a, List<(double Low, double High)> b) {
        var r = new List<(double, double)>();
        foreach (var x in a) foreach (var y in b) { var low = Math.Max(x.Low, y.Low); var high = Math.Min(x.High, y.High); if (low <= high) r.Add((low, high)); }
        return r;
    }

    /// <summary>
    /// Clamps the preferred value into each interval and tries the results nearest to preferred
    /// first, with ties going to the smaller value. The first one PathBlocked clears is returned.
    /// For example, intervals (0,3) and (5,9) with preferred 4 give candidates 3 and 5, and 3 is
    /// tried first.
    /// </summary>
    static double? NearestLane(List<(double Low, double High)> intervals, double preferred, List<Obstacle> obstacles, double start, double end, HashSet<long> allowed, Action? checkpoint) {
        foreach (var lane in intervals.Select(p => Math.Max(p.Low, Math.Min(p.High, preferred))).OrderBy(v => Math.Abs(v - preferred)).ThenBy(v => v))
            if (PathBlocked(obstacles, lane, start, end, allowed, checkpoint) is null) return lane;
        return null;
    }

    public static Dictionary<string, object?> PlanInteriorRoomChains(
        IEnumerable<IDictionary<string, object?>> wallRecords,
        double minOverlap = 1, double minClearSpan = 0.5, double maxClearSpan = 150,
        string direction = "all", double[]? rightAxis = null, double[]? upAxis = null,
        Action? checkpoint = null,
        IEnumerable<IDictionary<string, object?>>? contextWallRecords = null)
    {
        var walls = wallRecords.ToList();
        var rightA = Normalize(rightAxis ?? new[] { 1.0, 0.0 }); var upA = Normalize(upAxis ?? new[] { 0.0, 1.0 });
        var allRecords = new Dictionary<long, IDictionary<string, object?>>();
        // Obstacles come from the context records, or the planned walls when none are given, keyed
        // by id so a later duplicate replaces an earlier one.
        foreach (var r in contextWallRecords ?? walls) allRecords[Id(r)] = r;
        foreach (var r in walls) {
            var rd = Sub(V(r["end"]), V(r["start"]));
            // Planned walls replace context records with the same id, and zero-length planned
            // walls are removed from the obstacles entirely.
            if (Math.Sqrt(Dot(rd, rd)) <= Epsilon) allRecords.Remove(Id(r)); else allRecords[Id(r)] = r;
        }
        // Blocking walls that are themselves planned are not reported as blocked pairs.
        var plannedIds = new HashSet<long>(walls.Select(Id));
        var families = new List<Family>();
        foreach (var w in walls.OrderBy(Id)) {
            checkpoint?.Invoke();
            var start = V(w["start"]); var end = V(w["end"]); var d = Sub(end, start);
            if (Math.Sqrt(Dot(d, d)) <= Epsilon) continue;
            var axis = DimensionAxis(start, end, rightA, upA); var tangent = new[] { axis[1], -axis[0] };
            // "horizontal" keeps walls whose dimension axis lies within one degree of right; any
            // other value besides "all" compares against up.
            if (direction != "all" && Math.Abs(Dot(axis, direction == "horizontal" ? rightA : upA)) < OneDegreeCos) continue;
            // A wall joins the first family whose axis is parallel or opposite within one degree,
            // and is then measured in that family's frame rather than its own.
            var family = families.FirstOrDefault(f => Math.Abs(Dot(axis, f.Axis)) >= OneDegreeCos);
            if (family is null) { family = new Family { Axis = axis, Tangent = tangent }; families.Add(family); }
            double u0 = Dot(start, family.Tangent), u1 = Dot(end, family.Tangent), v = .5 * (Dot(start, family.Axis) + Dot(end, family.Axis)), width = N(w, "width");
            family.Members.Add(new Dictionary<string, object?> { ["id"] = Id(w), ["u_min"] = Math.Min(u0, u1), ["u_max"] = Math.Max(u0, u1), ["v_center"] = v, ["v_min"] = v - .5 * width, ["v_max"] = v + .5 * width, ["width"] = width });
        }
        var rowPlans = new List<Dictionary<string, object?>>(); var interiorPlans = new List<Dictionary<string, object?>>();
        var blocked = new List<Dictionary<string, object?>>(); var omitted = new List<Dictionary<string, object?>>();
        foreach (var fam in families) {
            // Sorting by v_center lets the inner loop stop at the first pair wider than
            // maxClearSpan.
            var members = fam.Members.OrderBy(r => N(r, "v_center")).ThenBy(r => N(r, "u_min")).ThenBy(Id).ToList();
            var obstacles = ProjectObstacles(allRecords.Values, fam.Tangent, fam.Axis);
            var pairs = new List<(int, int, Dictionary<string, object?>)>();
            for (int i = 0; i < members.Count; i++) for (int j = i + 1; j < members.Count; j++) {
                checkpoint?.Invoke(); var low = members[i]; var high = members[j];
                // The clear span runs between facing faces; for example, low v_max 5 and high
                // v_min 17 give a gap of 12.
                double gap = N(high, "v_min") - N(low, "v_max"); if (gap < minClearSpan - Epsilon) continue;
                if (gap > maxClearSpan + Epsilon) break;
                double oLow = Math.Max(N(low, "u_min"), N(high, "u_min")), oHigh = Math.Min(N(low, "u_max"), N(high, "u_max")), overlap = oHigh - oLow;
                if (overlap < minOverlap - Epsilon) continue;
                double pref = .5 * (oLow + oHigh);
                // The two walls of the pair are allowed, so their own footprints never block the
                // lane between them.
                var selected = new List<long> { Id(low), Id(high) }; var ids = new HashSet<long>(selected);
                var preferred = NearestLane(FreeCorridors(obstacles, oLow, oHigh, N(low, "v_max"), N(high, "v_min"), ids, checkpoint), pref, obstacles, N(low, "v_max"), N(high, "v_min"), ids, checkpoint);
                // When no lane is free, the obstacle at the overlap midpoint is reported only if
                // it is not a planned wall; otherwise the pair is dropped silently.
                if (preferred is null) { var bId = PathBlocked(obstacles, pref, N(low, "v_max"), N(high, "v_min"), ids, checkpoint); if (bId is long x && !plannedIds.Contains(x)) blocked.Add(new Dictionary<string, object?> { ["wall_ids"] = selected, ["blocking_wall_id"] = x }); continue; }
                var plan = InteriorPlan("room_clear", selected, fam.Axis, fam.Tangent, preferred.Value, oLow, oHigh, N(low, "v_max"), N(high, "v_min"));
                plan["overlap"] = overlap; plan["clear_span"] = gap; pairs.Add((i, j, plan)); rowPlans.Add(plan);
            }
            // Maps each lower member index to its pairs, in ascending order of the upper index.
            var byLow = pairs.GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.ToList());
            var seen = new HashSet<(int, int)>();
            foreach (var p in pairs) {
                if (!seen.Add((p.Item1, p.Item2))) continue;
                var idx = new List<int> { p.Item1, p.Item2 };
                double low = N(p.Item3, "u_low"), high = N(p.Item3, "u_high"); int cur = p.Item2;
                while (byLow.TryGetValue(cur, out var more)) {
                    // The next pair must start at the current upper wall, be unused, and keep at
                    // least minOverlap of common span. For example, running [0,10] with next
                    // [4,12] and minOverlap 1 passes because 4+1 <= 10, narrowing the span to
                    // [4,10].
                    var next = more.FirstOrDefault(m => !seen.Contains((cur, m.Item2)) && Math.Max(low, N(m.Item3, "u_low")) + minOverlap <= Math.Min(high, N(m.Item3, "u_high")) + Epsilon);
                    // The default tuple has a null plan, so it cannot equal a real pair and marks
                    // "none found".
                    if (next == default) break;
                    var ov = Math.Max(low, N(next.Item3, "u_low"));
                    seen.Add((cur, next.Item2)); idx.Add(next.Item2); low = ov; high = Math.Min(high, N(next.Item3, "u_high")); cur = next.Item2;
                }
                var mem = idx.Select(i => members[i]).ToList(); var ids2 = mem.Select(Id).ToList(); var ids2set = new HashSet<long>(ids2);
                // The chain runs from the first member's lower face to the last member's upper
                // face, covering the wall thicknesses.
                double vs = N(mem[0], "v_min"), ve = N(mem[^1], "v_max");
                double? lane = NearestLane(FreeCorridors(obstacles, low, high, vs, ve, ids2set, checkpoint), .5 * (low + high), obstacles, vs, ve, ids2set, checkpoint);
                if (lane is null) { omitted.Add(new Dictionary<string, object?> { ["wall_ids"] = ids2, ["reason"] = "no free corridor through the common wall span" }); continue; }
                var chain = InteriorPlan("interior_chain", ids2, fam.Axis, fam.Tangent, lane.Value, low, high, vs, ve);
                chain["total_span"] = ve - vs; interiorPlans.Add(chain);
            }
        }
        return new Dictionary<string, object?> { ["room_clear_plans"] = rowPlans, ["interior_chain_plans"] = interiorPlans, ["blocked_room_pairs"] = blocked, ["omitted_interior_chains"] = omitted };
    }

    /// <summary>
    /// line_origin maps the lane back to drawing coordinates at the middle of the v span, which
    /// holds because tangent and axis are orthogonal unit vectors.
    /// </summary>
    static Dictionary<string, object?> InteriorPlan(string kind, List<long> ids, double[] axis, double[] tangent, double lane, double low, double high, double start, double end) =>
        new Dictionary<string, object?> { ["row_kind"] = kind, ["wall_ids"] = ids, ["host_id"] = ids[0], ["dim_axis"] = axis, ["wall_tangent"] = tangent, ["u_position"] = lane, ["u_low"] = low, ["u_high"] = high, ["v_start"] = start, ["v_end"] = end, ["line_origin"] = Add(Scale(tangent, lane), Scale(axis, .5 * (start + end))) };

    /// <summary>
    /// Re-places every chain plan against the context walls. Room plans whose axis and id pair
    /// match an adjacent pair in the chain are placed with it. With separateRows, the chain lane
    /// and those room lanes sit rowSpacing apart; for a chain listed as shareable, they share one
    /// lane that must be clear for all of them.
    /// </summary>
    public static Dictionary<string, object?> PlaceInteriorRows(IDictionary<string, object?> bundle, IEnumerable<IDictionary<string, object?>> contextRecords, double rowSpacing, bool separateRows = false, Action? checkpoint = null, IEnumerable<IEnumerable<long>>? shareableChainWallIds = null)
    {
        var b = new Dictionary<string, object?>(bundle);
        var rooms = Rows(Get(bundle, "room_clear_plans")); var chains = new List<Dictionary<string, object?>>(); var omitted = Rows(Get(bundle, "omitted_interior_chains"));
        // Shareable chains are matched by the Json.Dumps string of their ordered id list.
        var context = contextRecords.ToList(); var alreadyShared = new HashSet<string>(
            (shareableChainWallIds ?? Array.Empty<IEnumerable<long>>())
            .Select(ids => Json.Dumps(ids.ToList())),
            StringComparer.Ordinal);
        // Obstacles are projected once per frame and reused by plans with the same tangent and
        // axis.
        var obstacleCache = new Dictionary<string, List<Obstacle>>(StringComparer.Ordinal);
        foreach (var plan in Rows(Get(bundle, "interior_chain_plans"))) {
            checkpoint?.Invoke();
            var axis = V(plan["dim_axis"]); var tangent = V(plan["wall_tangent"]);
            var cacheKey = Json.Dumps(new[] { tangent, axis });
            if (!obstacleCache.TryGetValue(cacheKey, out var obstacles)) {
                obstacles = ProjectObstacles(context, tangent, axis);
                obstacleCache[cacheKey] = obstacles;
            }
            var ids = Ids(plan["wall_ids"]);
            var adjacent = new List<List<long>>(); for (int i = 0; i < ids.Count - 1; i++) adjacent.Add(new List<long> { ids[i], ids[i + 1] });
            // Axis and ids are compared exactly and in order, so a room plan with reversed ids or
            // a slightly different axis is not treated as a companion.
            var extra = rooms.Where(p => V(p["dim_axis"]).SequenceEqual(axis) && adjacent.Any(a => a.SequenceEqual(Ids(p["wall_ids"])))).ToList();
            double low = N(plan, "u_low"), high = N(plan, "u_high"), centre = .5 * (low + high);
            var alreadySharedChain = alreadyShared.Contains(Json.Dumps(ids));
            // The offset applies only when separate rows are requested, companions exist and the
            // chain is not shareable; a shareable chain keeps spacing 0.
            double spacing = separateRows && extra.Count > 0 && !alreadySharedChain ? rowSpacing : 0;
            // With spacing 0 this only rejects spans narrower than 2 * Epsilon.
            if (high - low < spacing + 2 * Epsilon) { omitted.Add(new Dictionary<string, object?> { ["wall_ids"] = ids, ["reason"] = "requested row spacing does not fit the common wall span" }); continue; }
            double start = N(plan, "v_start"), end = N(plan, "v_end");
            var ids2 = new HashSet<long>(ids);
            var chosen = FreeCorridors(obstacles, low, high, start, end, ids2, checkpoint);
            var rowCorridors = new List<(double, double)> { (low, high) };
            if (separateRows || alreadySharedChain)
                foreach (var p in extra) rowCorridors = Intersect(rowCorridors, FreeCorridors(obstacles, N(p, "u_low"), N(p, "u_high"), N(p, "v_start"), N(p, "v_end"), new HashSet<long>(Ids(p["wall_ids"])), checkpoint));
            var candidates = new List<(double, double, double)>();
            foreach (var sign in spacing == 0 ? new[] { 1.0 } : new[] { 1.0, -1.0 }) {
                // Room corridors are shifted by sign * spacing, so a chain lane at value puts the
                // room rows at value - sign * spacing.
                var row = separateRows || alreadySharedChain ? Intersect(chosen, rowCorridors.Select(p => (p.Item1 + sign * spacing, p.Item2 + sign * spacing)).ToList()) : chosen;
                // The target offsets the chain by half the spacing so chain and room rows straddle
                // the centre. For example, span [0,10] with spacing 1 puts the chain at 5.5 and
                // rooms at 4.5, or, with the negative sign, the chain at 4.5 and rooms at 5.5.
                double target = centre + sign * spacing * 0.5;
                foreach (var (c0, c1) in row) { var value = Math.Max(c0, Math.Min(c1, target)); candidates.Add((Math.Abs(value - target), sign, value)); }
            }
            bool any = false;
            // Candidates closest to their target are tried first, then the positive sign, then the
            // smaller value.
            foreach (var c in candidates.OrderBy(c => c.Item1).ThenByDescending(c => c.Item2).ThenBy(c => c.Item3)) {
                var value = c.Item3; var clearU = value - c.Item2 * spacing;
                if (PathBlocked(obstacles, value, start, end, ids2, checkpoint) is not null) continue;
                // Each companion room row must also be clear at its own lane, within its own v
                // span.
                if ((separateRows || alreadySharedChain) && extra.Any(p => PathBlocked(obstacles, clearU, N(p, "v_start"), N(p, "v_end"), new HashSet<long>(Ids(p["wall_ids"])), checkpoint) is not null)) continue;
                plan["u_position"] = value; plan["line_origin"] = Add(Scale(tangent, value), Scale(axis, .5 * (start + end))); 
                // These writes go to the copied room rows in rooms, so the returned
                // room_clear_plans carry the new lanes while the input bundle's rows keep theirs.
                if (separateRows || alreadySharedChain) foreach (var p in extra) { p["u_position"] = clearU; p["line_origin"] = Add(Scale(tangent, clearU), Scale(axis, .5 * (N(p, "v_start") + N(p, "v_end")))); }
                any = true; break;
            }
            // A chain with no clear candidate is moved to omitted, and its companion room rows
            // keep their previous lanes.
            if (any) chains.Add(plan); else omitted.Add(new Dictionary<string, object?> { ["wall_ids"] = ids, ["reason"] = "a context wall obstructs the proposed interior rows" });
        }
        // All other bundle keys are carried over shallowly.
        b["room_clear_plans"] = rooms; b["interior_chain_plans"] = chains; b["omitted_interior_chains"] = omitted; return b;
    }

    /// <summary>
    /// Groups grid lines into families of parallel dimension axes and drops coincident positions.
    /// Each family gets a chain row past the envelope, or past the grid ends when no envelope is
    /// given, plus an overall row rowSpacing further out when it has three or more distinct grids.
    /// </summary>
    public static List<Dictionary<string, object?>> PlanGridChains(IEnumerable<IDictionary<string, object?>> gridRecords, IEnumerable<double[]>? envelopePoints = null, double baseOffset = 2, double rowSpacing = 1, double extraTierOffset = 0, string direction = "all", double[]? rightAxis = null, double[]? upAxis = null, Action? checkpoint = null)
    {
        Positive(baseOffset, "Grid base offset must be a finite positive length."); Positive(rowSpacing, "Grid row spacing must be a finite positive length.");
        var rightA = Normalize(rightAxis ?? new[] { 1.0, 0 }); var upA = Normalize(upAxis ?? new[] { 0.0, 1 });
        var families = new List<Family>();
        var envelope = (envelopePoints ?? Array.Empty<double[]>()).ToList();
        foreach (var g in gridRecords.OrderBy(Id)) {
            checkpoint?.Invoke(); var start = V(g["start"]); var end = V(g["end"]); var d = Sub(end, start);
            if (Math.Sqrt(Dot(d, d)) <= Epsilon) continue;
            // h runs along the grid line, flipped so its combined right and up components are
            // nonnegative; rows are offset from the envelope's maximum along it.
            var axis = DimensionAxis(start, end, rightA, upA); var h = new[] { -axis[1], axis[0] }; if (Dot(h, upA) + Dot(h, rightA) < 0) h = Scale(h, -1);
            if (direction != "all" && Math.Abs(Dot(axis, direction == "horizontal" ? rightA : upA)) < OneDegreeCos) continue;
            var family = families.FirstOrDefault(f => Math.Abs(Dot(axis, f.Axis)) >= OneDegreeCos);
            if (family is null) { family = new Family { Axis = axis, Tangent = h }; families.Add(family); }
            // u is the grid's position along the dimension axis, and v_min/v_max give its extent
            // along the grid line.
            double u = .5 * (Dot(start, family.Axis) + Dot(end, family.Axis)), t0 = Dot(start, family.Tangent), t1 = Dot(end, family.Tangent);
            family.Members.Add(new Dictionary<string, object?> { ["id"] = Id(g), ["name"] = Get(g, "name", ""), ["u_pos"] = u, ["v_min"] = Math.Min(t0, t1), ["v_max"] = Math.Max(t0, t1) });
        }
        var rows = new List<Dictionary<string, object?>>();
        foreach (var fam in families) {
            var members = fam.Members.OrderBy(r => N(r, "u_pos")).ThenBy(Id).ToList(); var deduped = new List<Dictionary<string, object?>>();
            // The first grid at a position, by u then id, is kept, and later ones within Epsilon
            // of it are dropped.
            foreach (var r in members) if (deduped.Count == 0 || Math.Abs(N(r, "u_pos") - N(deduped[^1], "u_pos")) > Epsilon) deduped.Add(r);
            if (deduped.Count < 2) continue;
            var axis = fam.Axis; var axisT = fam.Tangent; double low = N(deduped[0], "u_pos"), high = N(deduped[^1], "u_pos"); if (high - low <= Epsilon) continue;
            // For example, an envelope maximum of 30 with base 2 and no extra tier puts the chain
            // row at 32 and the overall row at 33.
            double v = (envelope.Count > 0 ? envelope.Max(p => Dot(p, axisT)) : deduped.Max(r => N(r, "v_max"))) + baseOffset + extraTierOffset;
            // Expected values are consecutive spacings; positions [0, 6, 15] give [6, 9].
            var positions = deduped.Select(r => N(r, "u_pos")).ToList(); var ids = deduped.Select(Id).ToList(); var values = positions.Skip(1).Select((p, i) => p - positions[i]).ToList();
            // Both rows span from the first to the last grid position along the axis, at height vv
            // along the grid direction.
            Dictionary<string, object?> Make(string kind, List<long> gridIds, List<double> pos, List<double> vals, double vv) => new Dictionary<string, object?> { ["row_kind"] = kind, ["exterior"] = true, ["grid_ids"] = gridIds, ["host_id"] = gridIds[0], ["dim_axis"] = axis, ["grid_axis"] = axisT, ["positions"] = pos, ["expected_values"] = vals, ["line_start"] = Add(Scale(axis, low), Scale(axisT, vv)), ["line_end"] = Add(Scale(axis, high), Scale(axisT, vv)) };
            rows.Add(Make("grid_chain", ids, positions, values, v));
            // With only two grids the chain row already is the overall dimension, so no second row
            // is added.
            if (deduped.Count >= 3) rows.Add(Make("grid_overall", new List<long> { ids[0], ids[^1] }, new List<double> { low, high }, new List<double> { high - low }, v + rowSpacing));
        }
        return rows;
    }

        #endregion

    # region Architectural plan row curation

    /// <summary>
    /// Remove rows whose signature, layout key and expected values repeat
    /// those of an earlier row, keeping the first occurrence.
    /// </summary>
    public static List<Dictionary<string, object?>> CurateArchitecturalPlanRows(
        IEnumerable<IDictionary<string, object?>> plans,
        int totalWallCount = 0)
    {
        var unique = new List<Dictionary<string, object?>>();
        var geometry = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plan in plans) {
            object? signature = Get(plan, "signature");
            object? layout = Get(plan, "layout_key");
            // Rows lacking a truthy signature or layout_key are always kept and never block later
            // rows.
            if (PyText.Truthy(signature) && PyText.Truthy(layout)) {
                // A missing expected_values takes part in the key as an empty array, so it differs
                // from rows that have one.
                string key = Json.Dumps(new[] { signature, layout, Get(plan, "expected_values", Array.Empty<object?>()) });
                if (!geometry.Add(key)) continue;
            }
            // Kept rows are shallow copies, so later edits to them leave the input plans
            // unchanged.
            unique.Add(new Dictionary<string, object?>(plan));
        }
        return unique;
    }

    #endregion

    /// <summary>
    /// A direction family: Axis and Tangent come from its first member, and Members hold records
    /// projected into that frame.
    /// </summary>
    sealed class Family { public double[] Axis = Array.Empty<double>(); public double[] Tangent = Array.Empty<double>(); public List<Dictionary<string, object?>> Members = new(); }
}
