/*
 * Audits building-model records given as string-keyed dictionaries: grid and level datums, linked
 * datum drift, site base points, local-to-shared coordinate conversion, ceilings against floors
 * and levels, structural columns and framing, plenum depth and beam span-to-depth. Each public
 * method reads its fields through the shared helpers Get, Truth, Number and Clean, which turn
 * missing, null or falsy values into defaults, and returns a new result dictionary.
 * SummarizeDatums runs EvaluateGrid and EvaluateLevel on every row and then makes a second pass
 * over the level results. The audit methods build findings with FindingFrom or SlabFinding, sort
 * them, and score by taking fixed penalties off 100, clamped at zero. All members are static and
 * keep no state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Every result is a fresh Dictionary&lt;string, object?&gt;. Callers read it by key, so renaming a
/// key changes the output contract.
/// </summary>
public static class EnterpriseLegacyGeometryRules
{
    /// <summary>
    /// Returns the fallback only when the key is absent. A key that is present with a null value
    /// gives null, and the number helpers then read that as 0.
    /// </summary>
    private static object Get(IDictionary<string, object?> r, string k, object? fallback = null) { object? a; return r.TryGetValue(k, out a) ? a : fallback; }
    private static bool Truth(object? v) { if (v is null) return false; if (v is bool b) return b; if (v is string s) return s.Length > 0; if (v is ICollection c) return c.Count > 0; if (v is IConvertible) return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0; return true; }
    /// <summary>
    /// A falsy value gives 0.0. A truthy value is converted with the invariant culture, so "2.5"
    /// parses but a non-numeric string throws.
    /// </summary>
    private static double Number(object? v) => Truth(v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0.0;
    private static double N(IDictionary<string, object?> r, string k) => Number(Get(r, k));
    private static string Clean(object? v) => v is null ? "" : PyText.Str(v).Trim();
    /// <summary>
    /// The value is rounded with PyText.Round first and then printed with a fixed digit count. For
    /// example F(3.14159, 2) gives "3.14".
    /// </summary>
    private static string F(double v, int digits) => PyText.Round(v, digits).ToString("F" + digits, CultureInfo.InvariantCulture);
    /// <summary>
    /// The remainder is shifted into the range [0, m), unlike C# %, which keeps the sign. For
    /// example Mod(-30, 180) gives 150.
    /// </summary>
    private static double Mod(double v, double m) { double r = v % m; return r < 0 ? r + m : r; }
    /// <summary>
    /// Null input gives an empty sequence. Items that are not string-keyed dictionaries, including
    /// nulls, are dropped without notice.
    /// </summary>
    private static IEnumerable<IDictionary<string, object?>> Rows(IEnumerable<object?>? rows) => (rows ?? Array.Empty<object?>()).OfType<IDictionary<string, object?>>();

    /// <summary>
    /// A zero for either threshold falls back to .002 or 1.5, so zero cannot be used to switch the
    /// check off.
    /// </summary>
    public static Dictionary<string, object?> EvaluateGrid(IDictionary<string, object?> record, double microAngleMin = .002, double microAngleMax = 1.5)
    {
        // A null record is read as an empty one, so it still yields a result: name "Grid", pinned,
        // not curved, angle 0.
        var r = record ?? new Dictionary<string, object?>();
        object? id = Get(r, "grid_id"); string name = Clean(Get(r, "name")); if (name.Length == 0) name = "Grid";
        // A missing is_pinned counts as pinned, so only an explicit falsy value raises the
        // unpinned issue.
        bool pinned = Truth(Get(r, "is_pinned", true)), curved = Truth(Get(r, "is_curved", false));
        // The angle is folded into [0, 180), so a grid line and its reverse give the same result.
        // For example -0.5 becomes 179.5.
        double angle = Mod(N(r, "angle_deg"), 180.0);
        // The nearest reference axis is picked from multiples of 45. Ties go to the first listed
        // axis because OrderBy is stable. For example 30 is 15 from 45 and 30 from 0, so 45 is
        // chosen.
        double nearest = new[] { 0.0, 45.0, 90.0, 135.0, 180.0 }.OrderBy(x => Math.Abs(angle - x)).First();
        // For 179.5 the nearest axis is 180, giving a deviation of 0.5. For 30 the deviation is
        // 15, which is above the 1.5 maximum, so it counts as an intentional skew and is not
        // flagged.
        double deviation = PyText.Round(Math.Abs(angle - nearest), 4);
        // Curved grids are never flagged. The band is inclusive at both ends, so a deviation of
        // exactly 0.002 or 1.5 counts as micro.
        bool micro = !curved && (microAngleMin == 0 ? .002 : microAngleMin) <= deviation && deviation <= (microAngleMax == 0 ? 1.5 : microAngleMax);
        var issues = new List<string>(); string severity = "OK", status = "Grid Aligned & Pinned";
        if (micro) { issues.Add("Micro-angle deviation " + F(deviation, 4) + " deg from " + F(nearest, 0) + " deg axis"); severity = "High"; status = "Micro-Angled Grid Axis"; }
        // An unpinned grid is always listed as an issue, but it only sets severity and status when
        // no micro-angle finding already made them High.
        if (!pinned) { issues.Add("Grid datum is unpinned"); if (severity == "OK") { severity = "Medium"; status = "Unpinned Grid"; } }
        return new Dictionary<string, object?>
        {
            ["element_id"] = id, ["datum_id"] = id, ["datum_type"] = "Grid", ["name"] = name, ["is_pinned"] = pinned, ["is_curved"] = curved,
            ["angle_deg"] = PyText.Round(angle, 4), ["angle_deviation_deg"] = deviation, ["has_micro_angle"] = micro, ["can_auto_pin"] = !pinned,
            ["needs_action"] = issues.Count > 0, ["severity"] = severity, ["status"] = status,
            ["label"] = "Grid '" + name + "' (" + PyText.Str(id) + ")", ["detail"] = issues.Count > 0 ? string.Join("; ", issues) : "Grid axis orthogonal and pinned."
        };
    }

    /// <summary>
    /// A zero tolerance falls back to .15 mm.
    /// </summary>
    public static Dictionary<string, object?> EvaluateLevel(IDictionary<string, object?> record, double subMmTolerance = .15)
    {
        var r = record ?? new Dictionary<string, object?>();
        object? id = Get(r, "level_id"); string name = Clean(Get(r, "name")); if (name.Length == 0) name = "Level";
        bool pinned = Truth(Get(r, "is_pinned", true)); double elevation = N(r, "elevation_mm");
        // The gap to the nearest whole millimetre is compared with the tolerance. For example
        // 3000.4 is 0.4 from 3000 and is flagged, while 3000.1 is not.
        bool sub = Math.Abs(elevation - PyText.Round(elevation, 0)) > (subMmTolerance == 0 ? .15 : subMmTolerance);
        var issues = new List<string>(); string severity = "OK", status = "Level Precision Verified";
        if (sub) { issues.Add("Sub-millimeter elevation " + F(elevation, 2) + " mm (nearest integer " + F(PyText.Round(elevation, 0), 0) + " mm)"); severity = "High"; status = "Sub-Millimeter Level Elevation"; }
        // As with grids, unpinned only sets severity and status when the level is otherwise clean.
        if (!pinned) { issues.Add("Level datum is unpinned"); if (severity == "OK") { severity = "Medium"; status = "Unpinned Level"; } }
        return new Dictionary<string, object?>
        {
            ["element_id"] = id, ["datum_id"] = id, ["datum_type"] = "Level", ["name"] = name, ["is_pinned"] = pinned,
            ["elevation_mm"] = PyText.Round(elevation, 2), ["has_sub_mm_elevation"] = sub, ["can_auto_pin"] = !pinned,
            ["needs_action"] = issues.Count > 0, ["severity"] = severity, ["status"] = status,
            ["label"] = "Level '" + name + "' [" + F(elevation, 2) + " mm] (" + PyText.Str(id) + ")", ["detail"] = issues.Count > 0 ? string.Join("; ", issues) : "Level elevation clean and pinned."
        };
    }

    /// <summary>
    /// A zero spacing falls back to 150 mm. Levels closer together than this are reported in pairs
    /// and flagged individually.
    /// </summary>
    public static Dictionary<string, object?> SummarizeDatums(IEnumerable<object?>? gridRecords = null, IEnumerable<object?>? levelRecords = null, double minLevelSpacing = 150)
    {
        // A null or empty input list simply gives zero grids or levels. The score then becomes
        // 100.
        var grids = Rows(gridRecords).Select(x => EvaluateGrid(x)).ToList();
        var levels = Rows(levelRecords).Select(x => EvaluateLevel(x)).ToList();
        var close = new List<Dictionary<string, object?>>(); var ids = new HashSet<object?>();
        double spacing = minLevelSpacing == 0 ? 150 : minLevelSpacing;
        // The sort is only for a stable pair order. The loop below still compares every pair, so
        // the work grows with the square of the level count.
        var sorted = levels.OrderBy(x => N(x, "elevation_mm")).ToList();
        for (int i = 0; i < sorted.Count; i++) for (int j = i + 1; j < sorted.Count; j++)
        {
            double delta = Math.Abs(N(sorted[j], "elevation_mm") - N(sorted[i], "elevation_mm"));
            // The HashSet holds the result dictionaries themselves and relies on reference
            // equality, so each level is found again below by identity. For example, at 150 mm
            // spacing, levels at 0, 100 and 200 give two close pairs, (0,100) and (100,200), and
            // all three levels are flagged.
            if (delta < spacing) { ids.Add(sorted[i]); ids.Add(sorted[j]); close.Add(new Dictionary<string, object?> { ["level_id_a"] = sorted[i]["datum_id"], ["level_id_b"] = sorted[j]["datum_id"], ["delta_z_mm"] = PyText.Round(delta, 2) }); }
        }
        // This pass runs on the unsorted list but changes the same dictionary objects that the
        // sorted list holds.
        foreach (var l in levels)
        {
            bool cl = ids.Contains(l);
            l["is_close_level"] = cl;
            // A close level is forced to High and its detail is replaced, so any sub-millimetre or
            // unpinned wording from EvaluateLevel is no longer in detail, though its flags stay.
            if (cl) { l["severity"] = "High"; l["status"] = "Overlapping / Close Levels"; l["needs_action"] = true; l["detail"] = "Within " + F(spacing, 0) + " mm vertical spacing of another Level."; }
        }
        // Records without an id are still counted in totals and findings but are left out of these
        // id lists and their counts.
        var angledIds = grids.Where(x => Truth(x["has_micro_angle"]) && x["datum_id"] != null).Select(x => x["datum_id"]).ToList();
        var subIds = levels.Where(x => Truth(x["has_sub_mm_elevation"]) && x["datum_id"] != null).Select(x => x["datum_id"]).ToList();
        var all = grids.Concat(levels).ToList();
        var unpinned = all.Where(x => !Truth(x["is_pinned"]) && x["datum_id"] != null).Select(x => x["datum_id"]).ToList();
        return new Dictionary<string, object?>
        {
            ["total_grids"] = grids.Count, ["total_levels"] = levels.Count, ["total_datums"] = all.Count,
            ["datum_integrity_score"] = all.Count > 0 ? PyText.Round(Math.Max(0, 100 - 14.0 * angledIds.Count - 12.0 * subIds.Count - 12.0 * close.Count - 4.0 * unpinned.Count), 1) : 100.0,
            ["off_axis_grid_count"] = angledIds.Count, ["off_axis_grid_ids"] = angledIds, ["sub_mm_level_count"] = subIds.Count, ["sub_mm_level_ids"] = subIds,
            ["unpinned_datum_count"] = unpinned.Count, ["unpinned_datum_ids"] = unpinned, ["close_level_pair_count"] = close.Count, ["close_level_pairs"] = close,
            ["findings"] = all.Where(x => Truth(x["needs_action"])).ToList()
        };
    }

    /// <summary>
    /// Host and linked datums are matched by trimmed name. The host value is compared against each
    /// linked datum.
    /// </summary>
    public static Dictionary<string, object?> AuditCopyMonitor(IEnumerable<object?>? hostDatums = null, IEnumerable<object?>? linkedDatums = null, double tolerance = 2.0)
    {
        // Index keeps the last row for a repeated name and drops rows whose name is blank.
        var host = Index(hostDatums); var linked = Index(linkedDatums);
        var missing = new List<string>(); var drift = new List<Dictionary<string, object?>>();
        // A zero tolerance becomes 2.0 mm. Any value is raised to at least .1.
        double limit = Math.Max(.1, tolerance == 0 ? 2.0 : tolerance);
        // The ordinal name order makes the missing and drift lists deterministic.
        foreach (string name in linked.Keys.OrderBy(x => x, StringComparer.Ordinal))
        {
            if (!host.TryGetValue(name, out var h)) { missing.Add(name); continue; }
            // coord_mm is used when the key exists, and elevation_mm only when it does not. A
            // coord_mm present as null reads as 0.
            var l = linked[name]; double linkedValue = Number(Get(l, "coord_mm", Get(l, "elevation_mm", 0.0))); double hostValue = Number(Get(h, "coord_mm", Get(h, "elevation_mm", 0.0)));
            // The delta is signed as host minus linked. For example host 1000 and linked 997.5
            // give 2.5, which is above 2.0, so it is reported as drift.
            double delta = PyText.Round(hostValue - linkedValue, 2);
            if (Math.Abs(delta) > limit) drift.Add(new Dictionary<string, object?> { ["datum_name"] = name, ["host_coord_mm"] = hostValue, ["linked_coord_mm"] = linkedValue, ["delta_mm"] = delta });
        }
        // compared_count counts every indexed linked name, including those missing in the host.
        return new Dictionary<string, object?> { ["compared_count"] = linked.Count, ["drifted_count"] = drift.Count, ["missing_in_host_count"] = missing.Count, ["drifted_datums"] = drift, ["missing_in_host"] = missing };
    }

    public static Dictionary<string, object?> AuditSite(IEnumerable<object?>? basePointRecords = null, IDictionary<string, object?>? siteLocation = null, double maxInternalDistance = 105600.0)
    {
        // A zero distance limit falls back to 105600 ft. points holds every input item, not only
        // dictionaries, so base_point_count and the score condition count non-dictionary items
        // too.
        var points = (basePointRecords ?? Array.Empty<object?>()).ToList(); var site = siteLocation ?? new Dictionary<string, object?>(); double maxDist = maxInternalDistance == 0 ? 105600.0 : maxInternalDistance;
        var findings = new List<Dictionary<string, object?>>(); var unpinnedIds = new List<long>(); int unpinnedCount=0,excessive=0,drift=0,defaultSite=0; bool offOrigin=false;
        foreach (var p in Rows(points))
        {
            // A missing or null element_id becomes 0. Convert.ToInt64 throws on values that are
            // not numeric.
            long id = Convert.ToInt64(Get(p, "element_id") ?? 0, CultureInfo.InvariantCulture);
            // A falsy point_type gives the label "BasePoint".
            string type = Clean(Truth(Get(p, "point_type")) ? Get(p, "point_type") : "BasePoint");
            double x = N(p, "position_x_ft"), y = N(p, "position_y_ft"), angle = Mod(N(p, "angle_deg"), 360.0);
            // If any point has a shared east/west or north/south offset above 1 ft, that later
            // enables the default-site-name check.
            if (Math.Abs(N(p, "ew_ft")) > 1.0 || Math.Abs(N(p, "ns_ft")) > 1.0) offOrigin = true;
            // Unlike grids and levels, a missing is_pinned counts as unpinned here.
            if (!Truth(Get(p, "is_pinned", false)))
            {
                // Ids of 0 or below are counted as unpinned but kept out of unpinned_point_ids.
                unpinnedCount++; if (id > 0) unpinnedIds.Add(id);
                var f = FindingFrom("SITE_BASE_POINT_UNPINNED", "warning", id, type + " (#" + id.ToString(CultureInfo.InvariantCulture) + ") is unpinned and vulnerable to accidental coordinate shift.");
                f["point_type"] = type; findings.Add(f);
            }
            // Only the plan distance of x and y from the internal origin is checked. Elevation is
            // not included.
            double distance = Math.Sqrt(x * x + y * y);
            if (distance > maxDist)
            {
                excessive++;
                var f = FindingFrom("SITE_EXCESSIVE_ORIGIN_DISTANCE", "error", id, type + " (#" + id.ToString(CultureInfo.InvariantCulture) + ") is " + F(distance, 1) + " ft from internal origin, exceeding Revit's " + F(maxDist, 0) + " ft (20-mile) graphics precision limit.");
                f["distance_ft"] = PyText.Round(distance, 2); findings.Add(f);
            }
            // A micro true-north drift is an angle close to, but not at, 0 or 360.
            double rotationFromNorth = Math.Min(angle, Math.Abs(360.0 - angle));
            // The band excludes 0.001 and includes 0.05. For example an angle of 359.98 is 0.02
            // from north and is flagged, while 0.0005 or 1.0 is not.
            if (0.001 < rotationFromNorth && rotationFromNorth <= 0.05)
            {
                drift++;
                var f = FindingFrom("SITE_MICRO_TRUE_NORTH_DRIFT", "warning", id, type + " (#" + id.ToString(CultureInfo.InvariantCulture) + ") has a micro True North rotation (" + F(angle, 4) + " deg), indicating accidental rotation.");
                f["angle_deg"] = PyText.Round(angle, 5); findings.Add(f);
            }
        }
        string siteName = Clean(Get(site, "site_name"));
        // The check runs only when shared offsets were found and the trimmed, lowercased site name
        // is exactly one of the three listed names.
        if (offOrigin && new[] { "internal", "default", "varsayılan" }.Contains(siteName.ToLowerInvariant()))
        {
            defaultSite++; long id = Convert.ToInt64(Get(site, "element_id") ?? 0, CultureInfo.InvariantCulture);
            var f = FindingFrom("SITE_DEFAULT_LOCATION_NAME", "info", id, "Shared coordinates are populated, but active ProjectLocation is still named '" + siteName + "'.");
            f["site_name"] = siteName; findings.Add(f);
        }
        // Errors sort first, then warnings, then info. Ties are broken by ordinal rule id and then
        // by element id.
        findings = findings.OrderBy(x => x["severity"] as string == "error" ? 0 : x["severity"] as string == "warning" ? 1 : 2).ThenBy(x => x["rule_id"] as string, StringComparer.Ordinal).ThenBy(x => Convert.ToInt64(x["element_id"], CultureInfo.InvariantCulture)).ToList();
        return new Dictionary<string, object?>
        {
            ["status"] = findings.Count == 0 ? "healthy" : excessive > 0 ? "critical" : "Needs Attention",
            ["score"] = points.Count > 0 ? Math.Max(0.0, PyText.Round(100 - 25.0 * excessive - 10.0 * unpinnedCount - 8.0 * drift - 3.0 * defaultSite, 1)) : 100.0,
            ["metrics"] = new Dictionary<string, object?> { ["base_point_count"] = points.Count, ["unpinned_count"] = unpinnedCount, ["excessive_distance_count"] = excessive, ["true_north_drift_count"] = drift, ["default_site_name_count"] = defaultSite, ["finding_count"] = findings.Count },
            ["unpinned_point_ids"] = unpinnedIds.Distinct().OrderBy(x => x).ToList(), ["findings"] = findings
        };
    }

    /// <summary>
    /// Each local point is rotated by the true-north angle in degrees and then offset by east,
    /// north and elevation.
    /// </summary>
    public static Dictionary<string, object?> ConvertLocalToShared(IEnumerable<object?>? points = null, double east = 0.0, double north = 0.0, double elevation = 0.0, double trueNorthAngle = 0.0)
    {
        // The rotation below maps local (x, y) to (east + x·cos + y·sin, north − x·sin + y·cos).
        // For example at 90 degrees, local (1, 0) becomes (east, north − 1) after rounding to 3
        // places.
        double rad = trueNorthAngle * Math.PI / 180.0; double c = Math.Cos(rad), s = Math.Sin(rad); var items = new List<Dictionary<string, object?>>(); int far = 0;
        foreach (var o in points ?? Array.Empty<object?>())
        {
            double x, y, z;
            if (o is IDictionary<string, object?> r) { x = N(r, "x_m"); y = N(r, "y_m"); z = N(r, "z_m"); }
            else { var vals = ((IEnumerable)o!).Cast<object?>().ToList(); x = Number(vals[0]); y = Number(vals[1]); z = vals.Count > 2 ? Number(vals[2]) : 0.0; }
            // Only the plan distance in metres is tested against 32186, the threshold this result
            // reports as the 20-mile flag.
            bool limit = Math.Sqrt(x * x + y * y) > 32186.0; if (limit) far++;
            // index is 1-based and follows the order of the points accepted so far.
            items.Add(new Dictionary<string, object?> { ["index"] = items.Count + 1, ["local_x_m"] = x, ["local_y_m"] = y, ["local_z_m"] = z, ["easting_m"] = PyText.Round(east + x * c + y * s, 3), ["northing_m"] = PyText.Round(north - x * s + y * c, 3), ["elevation_m"] = PyText.Round(elevation + z, 3), ["exceeds_20_mile_limit"] = limit });
        }
        return new Dictionary<string, object?> { ["point_count"] = items.Count, ["beyond_20_mile_count"] = far, ["points"] = items };
    }

    /// <summary>
    /// Builds an ordinal, case-sensitive name lookup. A later row with the same trimmed name
    /// replaces the earlier one.
    /// </summary>
    internal static Dictionary<string, IDictionary<string, object?>> Index(IEnumerable<object?>? input)
    {
        var d = new Dictionary<string, IDictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var r in Rows(input)) { string name = Clean(Get(r, "name")); if (name.Length > 0) d[name] = r; }
        return d;
    }

    /// <summary>
    /// element_ids is left empty when the id is 0 or negative, while element_id keeps the raw
    /// value. The category is always Site Coordinates.
    /// </summary>
    internal static Dictionary<string, object?> FindingFrom(string rule, string severity, long id, string message)
    {
        var ids = new List<long>(); if (id > 0) ids.Add(id);
        return new Dictionary<string, object?> { ["rule_id"] = rule, ["severity"] = severity, ["element_id"] = id, ["element_ids"] = ids, ["category"] = "Site Coordinates", ["message"] = message };
    }

    /// <summary>
    /// Keeps the thickest slab seen for a key. A missing key starts at 0, so the first thickness is
    /// taken as given.
    /// </summary>
    private static void UpdateSlabThickness(object key, ref Dictionary<object, double> slabThickness, double thickness)
    {
        slabThickness.TryGetValue(key, out double current);
        slabThickness[key] = Math.Max(current, thickness);
    }

    private static long Id(IDictionary<string, object?> r, string key = "element_id") => Convert.ToInt64(Get(r, key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// A falsy value, including an empty string, falls back before trimming, so a name of only
    /// spaces trims to "".
    /// </summary>
    private static string Name(IDictionary<string, object?> r, string key, string fallback = "") { object? value = Get(r, key); return Clean(Truth(value) ? value : fallback); }
    /// <summary>
    /// Both a missing value and a zero fall back, so an explicit zero thickness or size can never
    /// be expressed.
    /// </summary>
    private static double DefaultNumber(IDictionary<string, object?> r, string key, double fallback) { object? value = Get(r, key); return Truth(value) ? Number(value) : fallback; }
    /// <summary>
    /// Unlike FindingFrom, element_ids always holds the id, even when it is 0.
    /// </summary>
    private static Dictionary<string, object?> SlabFinding(string rule, string severity, long id, string category, string message) => new()
    {
        ["rule_id"] = rule, ["severity"] = severity, ["element_id"] = id, ["element_ids"] = new List<long> { id }, ["category"] = category, ["message"] = message
    };
    /// <summary>
    /// Sorts by severity rank (error, warning, then the rest), then by the named string field in
    /// ordinal order, then by element id.
    /// </summary>
    private static List<Dictionary<string, object?>> SortFindings(List<Dictionary<string, object?>> rows, string secondary) => rows
        .OrderBy(r => r["severity"] as string == "error" ? 0 : r["severity"] as string == "warning" ? 1 : 2)
        .ThenBy(r => r[secondary] as string, StringComparer.Ordinal)
        .ThenBy(r => Id(r)).ToList();
    /// <summary>
    /// Heights are in feet. Defaults are 7.874 ft minimum headroom, .984 ft plenum and .656 ft
    /// slab.
    /// </summary>
    public static Dictionary<string, object?> AuditFloorCeiling(IEnumerable<object?>? levelRecords = null, IEnumerable<object?>? ceilingRecords = null, IEnumerable<object?>? floorRecords = null, double minCeilingHeight = 7.874, double minPlenumDepth = .984, double defaultSlabThickness = .656)
    {
        // Levels are normalised and sorted by elevation, so the next entry in the list is the
        // level directly above.
        var levels = Rows(levelRecords).Select(r => new Dictionary<string, object?> { ["level_id"] = Id(r, "level_id"), ["name"] = Name(r, "name", "Level"), ["elevation_ft"] = N(r, "elevation_ft") }).OrderBy(r => N(r, "elevation_ft")).ToList();
        var ceilings = (ceilingRecords ?? Array.Empty<object?>()).ToList(); var floors = (floorRecords ?? Array.Empty<object?>()).ToList();
        var byId = new Dictionary<long, Dictionary<string, object?>>(); var byName = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal); var above = new Dictionary<object, Dictionary<string, object?>>();
        for (int i = 0; i < levels.Count; i++)
        {
            var l = levels[i]; long id = Id(l, "level_id"); string name = (string)l["name"]!;
            if (id > 0) byId[id] = l;
            byName[name] = l;
            // Above is keyed by both the level name (string) and its positive id (boxed long), so
            // a ceiling can find its upper level by either key. The top level has no entry.
            if (i + 1 < levels.Count) { above[name] = levels[i + 1]; if (id > 0) above[id] = levels[i + 1]; }
        }
        var slabThickness = new Dictionary<object, double>(); var findings = new List<Dictionary<string, object?>>(); int low = 0, shallow = 0, inverted = 0, degenerate = 0;
        foreach (var f in Rows(floors))
        {
            long id = Id(f, "element_id"); long levelId = Id(f, "level_id"); string name = Name(f, "name", "Floor"); string levelName = Name(f, "level_name", ""); double thickness = DefaultNumber(f, "thickness_ft", defaultSlabThickness);
            // Floors are indexed by level before the area check, so a degenerate floor still sets
            // slab thickness. A floor with neither a level id nor a level name adds nothing.
            object? areaObj = Get(f, "area_sqft"); if (levelId > 0) UpdateSlabThickness(levelId, ref slabThickness, thickness); if (levelName.Length > 0) UpdateSlabThickness(levelName, ref slabThickness, thickness);
            // The area check applies only when area_sqft is present. A value of .01 sq.ft or less,
            // including zero and negatives, is an error.
            if (areaObj != null && Number(areaObj) <= .01) { degenerate++; findings.Add(SlabFinding("FLOOR_ZERO_AREA", "error", id, "Floors", "Floor #" + id + " ('" + name + "') has zero or degenerate computed area (" + F(Number(areaObj), 3) + " sq.ft).")); }
        }
        foreach (var c in Rows(ceilings))
        {
            long id = Id(c, "element_id"); long levelId = Id(c, "level_id"); string name = Name(c, "name", "Ceiling"); string levelName = Name(c, "level_name", ""); double offset = N(c, "offset_from_level_ft"); double thickness = DefaultNumber(c, "thickness_ft", .164); object? areaObj = Get(c, "area_sqft");
            if (areaObj != null && Number(areaObj) <= .01) { degenerate++; findings.Add(SlabFinding("CEILING_ZERO_AREA", "error", id, "Ceilings", "Ceiling #" + id + " ('" + name + "') has zero or degenerate computed area (" + F(Number(areaObj), 3) + " sq.ft).")); }
            // offset_from_level_ft is the clear height. Below 6.56 ft it is an error, and from
            // 6.56 up to the minimum it is a warning.
            if (offset < minCeilingHeight) { low++; var lowFinding = SlabFinding("CEILING_LOW_HEADROOM", offset >= 6.56 ? "warning" : "error", id, "Ceilings", "Ceiling #" + id + " ('" + name + "') clear height (" + F(offset, 2) + " ft) is below minimum headroom (" + F(minCeilingHeight, 2) + " ft)."); lowFinding["offset_from_level_ft"] = PyText.Round(offset, 4); findings.Add(lowFinding); }
            // The id is tried first and the level name second. An id of 0 never matches because
            // only positive ids are indexed.
            Dictionary<string, object?>? hostLevel; byId.TryGetValue(levelId, out hostLevel); if (hostLevel == null) byName.TryGetValue(levelName, out hostLevel);
            Dictionary<string, object?>? nextLevel; above.TryGetValue(levelId, out nextLevel); if (nextLevel == null) above.TryGetValue(levelName, out nextLevel);
            if (hostLevel != null && nextLevel != null)
            {
                double height = N(nextLevel, "elevation_ft") - N(hostLevel, "elevation_ft");
                // The thickest floor slab on the upper level is looked up by id, then by name. A
                // zero or missing value uses the default.
                double slab; if (!slabThickness.TryGetValue(Id(nextLevel, "level_id"), out slab) || slab == 0) slabThickness.TryGetValue(nextLevel["name"]!, out slab); if (slab == 0) slab = defaultSlabThickness;
                // For example a story height of 10, slab .656, offset 8 and ceiling .164 leave
                // 1.18 ft, which passes. An offset of 8.5 leaves .68 ft, below .984.
                var remaining = height - slab - (offset + thickness);
                // A ceiling at or above the story height is reported as inverted instead of
                // shallow, so one ceiling never gets both findings.
                if (offset >= height) { inverted++; findings.Add(SlabFinding("CEILING_ABOVE_UPPER_LEVEL", "error", id, "Ceilings", "Ceiling #" + id + " ('" + name + "') offset (" + F(offset, 2) + " ft) reaches or exceeds story height (" + F(height, 2) + " ft) to '" + nextLevel["name"] + "'."));
                } else if (remaining < minPlenumDepth) { shallow++; var finding = SlabFinding("CEILING_SHALLOW_MEP_PLENUM", "warning", id, "Ceilings", "Ceiling #" + id + " ('" + name + "') leaves only " + F(remaining, 2) + " ft MEP plenum depth below '" + nextLevel["name"] + "' slab (minimum " + F(minPlenumDepth, 2) + " ft)."); finding["plenum_depth_ft"] = PyText.Round(remaining, 4); findings.Add(finding); }
            }
        }
        findings = SortFindings(findings, "rule_id");
        // Critical means at least one inverted ceiling or degenerate area. Penalties are 15, 12, 6
        // and 5 per finding, clamped at 0.
        return new Dictionary<string, object?> { ["status"] = findings.Count == 0 ? "healthy" : inverted + degenerate > 0 ? "critical" : "Needs Attention", ["score"] = ceilings.Count + floors.Count > 0 ? Math.Max(0, PyText.Round(100 - 15.0 * inverted - 12.0 * degenerate - 6.0 * low - 5.0 * shallow, 1)) : 100.0, ["metrics"] = new Dictionary<string, object?> { ["level_count"] = levels.Count, ["ceiling_count"] = ceilings.Count, ["floor_count"] = floors.Count, ["low_headroom_count"] = low, ["shallow_plenum_count"] = shallow, ["inverted_ceiling_count"] = inverted, ["degenerate_slab_count"] = degenerate, ["finding_count"] = findings.Count }, ["findings"] = findings };
    }
    public static Dictionary<string, object?> AuditStructural(IEnumerable<object?>? columnRecords = null, IEnumerable<object?>? framingRecords = null, double maxLevelOffset = 3.28084, double minBeamLength = .492, double minSlopeDrift = .001, double maxSlopeDrift = .0164)
    {
        // The columns and framing lists keep every input item, so the counts and the score
        // condition include rows that are not dictionaries.
        var columns = (columnRecords ?? Array.Empty<object?>()).ToList(); var framing = (framingRecords ?? Array.Empty<object?>()).ToList(); var findings = new List<Dictionary<string, object?>>(); int inv = 0, offset = 0, micro = 0, drift = 0;
        // A missing top_elevation_ft defaults to 10 ft. Net height is top plus top offset minus
        // base minus base offset. For example base 0, top 10 and top offset -10 give 0, which is
        // an inverted-column error and also an excessive-offset warning, since 10 is above
        // 3.28084.
        foreach (var c in Rows(columns)) { long id = Id(c, "element_id"); string n = Name(c, "name", "Column"); double h = N(c, "base_elevation_ft"); double top = Number(Get(c, "top_elevation_ft", 10.0)); double baseOffset = N(c, "base_offset_ft"), topOffset = N(c, "top_offset_ft"); double height = top + topOffset - h - baseOffset; if (height <= .05) { inv++; var finding = SlabFinding("COLUMN_INVERTED_OR_ZERO_HEIGHT", "error", id, "Structural Columns", "Column #" + id + " ('" + n + "') has non-positive net height (" + F(height, 3) + " ft)."); finding["height_ft"] = PyText.Round(height, 4); findings.Add(finding); } if (Math.Abs(baseOffset) > maxLevelOffset || Math.Abs(topOffset) > maxLevelOffset) { offset++; var finding = SlabFinding("COLUMN_EXCESSIVE_LEVEL_OFFSET", "warning", id, "Structural Columns", "Column #" + id + " ('" + n + "') has excessive level offset (Base=" + F(baseOffset, 2) + " ft, Top=" + F(topOffset, 2) + " ft; limit=" + F(maxLevelOffset, 2) + " ft)."); finding["base_offset_ft"] = PyText.Round(baseOffset, 4); finding["top_offset_ft"] = PyText.Round(topOffset, 4); findings.Add(finding); }
        }
        // Zero-length framing is not a micro fragment because the length must be strictly
        // positive. Slope drift needs both endpoint z values and a rise in the band (.001, .0164].
        // Larger rises count as a deliberate slope.
        foreach (var f in Rows(framing)) { long id = Id(f, "element_id"); string n = Name(f, "name", "Beam"); double length = N(f, "length_ft"); if (0 < length && length < minBeamLength) { micro++; var finding = SlabFinding("FRAMING_MICRO_BEAM_FRAGMENT", "error", id, "Structural Framing", "Structural framing #" + id + " ('" + n + "') is a micro fragment (" + F(length, 3) + " ft < " + F(minBeamLength, 3) + " ft)."); finding["length_ft"] = PyText.Round(length, 4); findings.Add(finding); } object? zStart = Get(f, "start_z_ft"), zEnd = Get(f, "end_z_ft"); if (zStart != null && zEnd != null) { double dz = Math.Abs(Number(zEnd) - Number(zStart)); if (minSlopeDrift < dz && dz <= maxSlopeDrift) { drift++; var finding = SlabFinding("FRAMING_ACCIDENTAL_SLOPE_DRIFT", "warning", id, "Structural Framing", "Structural framing #" + id + " ('" + n + "') has accidental vertical Z drift between endpoints (dZ=" + F(dz, 4) + " ft)."); finding["delta_z_ft"] = PyText.Round(dz, 5); findings.Add(finding); } } }
        // Sorting by category places Structural Columns before Structural Framing within each
        // severity.
        findings = SortFindings(findings, "category");
        // Critical means an inverted column or a micro beam. Penalties are 15, 12, 5 and 4 per
        // finding, clamped at 0.
        return new Dictionary<string, object?> { ["status"] = findings.Count == 0 ? "healthy" : inv + micro > 0 ? "critical" : "Needs Attention", ["score"] = columns.Count + framing.Count > 0 ? Math.Max(0, PyText.Round(100 - 15.0 * inv - 12.0 * micro - 5.0 * offset - 4.0 * drift, 1)) : 100.0, ["metrics"] = new Dictionary<string, object?> { ["column_count"] = columns.Count, ["framing_count"] = framing.Count, ["inverted_column_count"] = inv, ["excessive_offset_count"] = offset, ["micro_beam_count"] = micro, ["slope_drift_count"] = drift, ["finding_count"] = findings.Count }, ["findings"] = findings };
    }
    public static Dictionary<string, object?> EvaluatePlenumFit(IEnumerable<object?>? zones = null)
    {
        // id counts every input item, including skipped non-dictionaries, so fallback zone ids
        // follow the input position.
        var rows = new List<Dictionary<string, object?>>(); int id = 0, pinch = 0;
        foreach (var o in zones ?? Array.Empty<object?>())
        {
            id++;
            if (o is IDictionary<string, object?> r)
            {
                object? zoneId = Get(r, "zone_id"); if (!Truth(zoneId)) zoneId = id;
                // Zero values take the defaults, so for example zero insulation is read as 25 mm.
                double clear = DefaultNumber(r, "clear_plenum_mm", 600), duct = DefaultNumber(r, "duct_height_mm", 350), ins = DefaultNumber(r, "duct_insulation_mm", 25), hanger = DefaultNumber(r, "hanger_clearance_mm", 75), drainLen = N(r, "drain_pipe_run_m"), slope = DefaultNumber(r, "drain_slope_pct", 1.5);
                // The drain fall in millimetres is run in metres times percent times 10, since 1 m
                // at 1% drops 10 mm. With defaults and a 10 m run the fall is 350 + 50 + 75 + 150
                // = 625 mm, and a 600 mm clear depth leaves a margin of -25, a pinch point.
                double required = PyText.Round(duct + 2.0 * ins + hanger + drainLen * slope * 10.0, 1); double margin = PyText.Round(clear - required, 1);
                if (margin < 0) pinch++;
                rows.Add(new Dictionary<string, object?> { ["zone_id"] = zoneId, ["clear_plenum_mm"] = clear, ["required_mep_depth_mm"] = required, ["margin_mm"] = margin, ["status"] = margin < 0 ? "PLENUM_PINCH_POINT" : "FITS_SAFELY" });
            }
        }
        return new Dictionary<string, object?> { ["zone_count"] = rows.Count, ["pinch_point_count"] = pinch, ["zones"] = rows };
    }

    public static Dictionary<string, object?> EvaluateBeamDepth(IEnumerable<object?>? records = null)
    {
        // As in EvaluatePlenumFit, the position counter advances for every item, so fallback beam
        // ids follow input order.
        var rows = new List<Dictionary<string, object?>>(); int id = 0, slender = 0;
        foreach (var o in records ?? Array.Empty<object?>())
        {
            id++;
            if (o is IDictionary<string, object?> r)
            {
                // The id falls back from beam_id to element_id, and then to the 1-based position
                // when both are falsy.
                object? beamId = Get(r, "beam_id"); if (!Truth(beamId)) beamId = Get(r, "element_id"); if (!Truth(beamId)) beamId = id;
                // Depth is held to at least 50 mm, which prevents division by zero and very large
                // ratios for missing or tiny depths.
                double span = DefaultNumber(r, "span_mm", 6000), depth = Math.Max(50, DefaultNumber(r, "depth_mm", 500));
                string support = Name(r, "support_type", "SIMPLY_SUPPORTED").ToUpperInvariant();
                // Any support type other than the two named ones uses the simply supported limit
                // of 16.
                double maxRatio = support == "CANTILEVER" ? 10 : support == "CONTINUOUS" ? 20 : 16;
                double ratio = PyText.Round(span / depth, 2); bool exceeds = ratio > maxRatio; if (exceeds) slender++;
                // The minimum depth is span divided by the limit, rounded up to a multiple of 25
                // for whole-millimetre values. For example 7000 / 16 = 437.5 gives 450, and 6000 /
                // 16 = 375 stays 375.
                long minDepth = (long)PyText.Round(Math.Floor((span / maxRatio + 24.0) / 25.0) * 25.0, 0);
                // The recommended depth is never below the current depth, so beams that already
                // pass keep their size.
                rows.Add(new Dictionary<string, object?> { ["beam_id"] = beamId, ["support_type"] = support, ["span_mm"] = span, ["depth_mm"] = depth, ["span_to_depth_ratio"] = ratio, ["max_allowed_ratio"] = maxRatio, ["exceeds_deflection_limit"] = exceeds, ["recommended_min_depth_mm"] = Math.Max((long)depth, minDepth) });
            }
        }
        return new Dictionary<string, object?> { ["beam_count"] = rows.Count, ["slender_beam_count"] = slender, ["rows"] = rows };
    }
}
