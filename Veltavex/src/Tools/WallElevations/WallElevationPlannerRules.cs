/*
 * Turns wall records, held as string-keyed dictionaries, into elevation planning results: per-wall
 * readiness, marker collisions, compass orientation, sheet layout, view names and crop sizes.
 * SummarizeWallElevationPlan ties the pieces together. It evaluates every record, sends only
 * records whose wall_id belongs to a ready wall into the collision check, then writes collision
 * flags and offsets back into the evaluated rows before counting them. Readiness and collision
 * checks both place markers through ComputeMarkerPoint2D, so for the same offset a wall's marker
 * lands at the same point in both. Many numeric parameters treat zero as "use the default".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallElevations;

/// <summary>
/// Pure wall-elevation planning rules.  No Revit types are referenced.
/// </summary>
public static class WallElevationPlannerRules
{
    /// <summary>
    /// The fallback applies only when the key is absent; a key that is present but holds null
    /// returns null.
    /// </summary>
    private static object? Get(IDictionary<string, object?> r, string k, object? fallback = null)
        => r.TryGetValue(k, out var v) ? v : fallback;

    /// <summary>
    /// Keeps the value only when PyText.Truthy accepts it; otherwise the fallback is returned.
    /// </summary>
    private static object? Or(object? value, object? fallback)
        => PyText.Truthy(value) ? value : fallback;

    private static double N(IDictionary<string, object?> r, string k, double fallback = 0.0)
        => Convert.ToDouble(Or(Get(r, k, fallback), 0), CultureInfo.InvariantCulture);

    /// <summary>
    /// A null value or one whose trimmed text is empty yields the fallback.
    /// </summary>
    private static string Text(object? value, string fallback = "")
    {
        var text = value is null ? fallback : PyText.Str(value).Trim();
        return text.Length > 0 ? text : fallback;
    }

    /// <summary>
    /// Rounds half away from zero before formatting with invariant culture, so 2.25 with one digit
    /// gives "2.3" with a dot separator.
    /// </summary>
    private static string F(double value, int digits)
        => Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Places the marker offset mm along the unit normal from the wall midpoint; the negative
    /// default puts it on the side opposite the normal. Example: normal (3,4) normalises to
    /// (0.6,0.8); with midpoint (1000,0) and offset -400 the marker is (760,-320).
    /// </summary>
    public static double[] ComputeMarkerPoint2D(IDictionary<string, object?>? record = null, double offset = -400.0)
    {
        var r = record ?? new Dictionary<string, object?>();
        double nx = N(r, "normal_x");
        double ny = N(r, "normal_y", 1.0);
        double l = Math.Sqrt(nx * nx + ny * ny);
        // A near-zero normal cannot be normalised, so it falls back to the +Y direction instead of
        // dividing by almost zero.
        if (l > 0.000001) { nx /= l; ny /= l; } else { nx = 0.0; ny = 1.0; }
        return new double[]
        {
            PyText.Round(N(r, "mid_x_mm") + nx * offset, 2),
            PyText.Round(N(r, "mid_y_mm") + ny * offset, 2),
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and the first rule that sets a severity also sets the status.
    /// Later rules still add findings and block creation.
    /// </summary>
    public static Dictionary<string, object?> EvaluateWallElevationReadiness(
        IDictionary<string, object?>? record = null,
        double wallOffsetMm = -400.0,
        double minLengthMm = 300.0,
        double minHeightMm = 300.0)
    {
        var r = record ?? new Dictionary<string, object?>();
        var wallId = Get(r, "wall_id", null);
        var wallName = Text(Get(r, "wall_name", null), "Wall");
        var wallMark = Text(Get(r, "wall_mark", null));
        var levelName = Text(Get(r, "level_name", null), "Unassigned");
        double lengthMm = N(r, "length_mm");
        double heightMm = N(r, "height_mm", 3000.0);
        bool isCurved = PyText.Truthy(Get(r, "is_curved", false));
        bool hasLoc = PyText.Truthy(Get(r, "has_location_curve", true));
        bool hasOwned = PyText.Truthy(Get(r, "has_owned_elevation", false));
        // A zero threshold means the 300 mm default; negative values pass through unchanged.
        double minL = minLengthMm == 0.0 ? 300.0 : minLengthMm;
        double minH = minHeightMm == 0.0 ? 300.0 : minHeightMm;
        bool isShort = lengthMm < minL;
        bool isLow = heightMm < minH;
        var marker = ComputeMarkerPoint2D(r, wallOffsetMm);

        var findings = new List<string>();
        string severity = "OK";
        string status = "Ready for Elevation";
        bool canCreate = true;
        // A missing location curve outranks curvature, so a wall with both gets only the location
        // finding, although is_curved still reports the flag.
        if (!hasLoc) { findings.Add("Missing valid location curve"); severity = "High"; status = "No Location Curve"; canCreate = false; }
        else if (isCurved) { findings.Add("Curved wall unsupported by rectangular elevation crop"); severity = "Medium"; status = "Curved Wall Unsupported"; canCreate = false; }
        // Example: a curved wall 200 mm long stays Medium with status "Curved Wall Unsupported",
        // and its detail lists both findings.
        if (isShort) { findings.Add($"Length {F(lengthMm, 1)} mm < {F(minL, 1)} mm minimum"); if (severity == "OK") { severity = "Medium"; status = "Short Wall Skip Candidate"; } canCreate = false; }
        if (isLow) { findings.Add($"Height {F(heightMm, 1)} mm < {F(minH, 1)} mm minimum"); if (severity == "OK") { severity = "Medium"; status = "Low Height Wall"; } canCreate = false; }
        // The owned status replaces the ready status only for creatable walls;
        // can_create_elevation stays true and needs_action stays false.
        if (hasOwned && canCreate) status = "Owned Elevation Exists";

        // Example: name "Wall", mark "W1", id 123 gives "Wall [W1] (123)". An empty mark drops the
        // bracket part.
        string label = wallName + (wallMark.Length > 0 ? $" [{wallMark}]" : "") + $" ({PyText.Str(wallId)})";
        return new Dictionary<string, object?>
        {
            ["element_id"] = wallId, ["wall_id"] = wallId, ["wall_name"] = wallName,
            ["wall_mark"] = wallMark, ["level_name"] = levelName,
            ["length_mm"] = PyText.Round(lengthMm, 1), ["height_mm"] = PyText.Round(heightMm, 1),
            ["is_curved"] = isCurved, ["is_short"] = isShort, ["is_low_height"] = isLow,
            ["has_owned_elevation"] = hasOwned, ["can_create_elevation"] = canCreate,
            ["marker_x_mm"] = marker[0], ["marker_y_mm"] = marker[1],
            ["recommended_offset_mm"] = wallOffsetMm, ["needs_action"] = !canCreate,
            ["severity"] = severity, ["status"] = status, ["label"] = label,
            ["detail"] = findings.Count > 0 ? string.Join("; ", findings) : "Wall geometry ready for elevation creation.",
        };
    }

    /// <summary>
    /// Compares every pair once (i &lt; j), so the work grows with the square of the record count.
    /// A wall that appears in several close pairs is listed once in colliding_wall_ids, which comes
    /// out sorted ascending.
    /// </summary>
    public static Dictionary<string, object?> DetectElevationMarkerCollisions(
        IEnumerable<IDictionary<string, object?>> records,
        double wallOffsetMm = -400.0,
        double minClearanceMm = 250.0)
    {
        var list = records.ToList();
        var markers = list.Select(r => ComputeMarkerPoint2D(r, wallOffsetMm)).ToList();
        double minClearance = minClearanceMm == 0.0 ? 250.0 : minClearanceMm;
        var collisions = new List<Dictionary<string, object?>>();
        var ids = new HashSet<long>();

        for (int i = 0; i < list.Count; i++)
            for (int j = i + 1; j < list.Count; j++)
            {
                var la = Text(Get(list[i], "level_name", null));
                var lb = Text(Get(list[j], "level_name", null));
                // Pairs are skipped only when both level names are set and differ, so a record
                // without a level is compared against walls on every level.
                if (la.Length > 0 && lb.Length > 0 && la != lb) continue;
                double dx = markers[i][0] - markers[j][0];
                double dy = markers[i][1] - markers[j][1];
                double d = Math.Sqrt(dx * dx + dy * dy);
                // A distance exactly equal to the clearance does not count as a collision.
                if (d >= minClearance) continue;

                var aId = Get(list[i], "wall_id", null);
                var bId = Get(list[j], "wall_id", null);
                // A non-null wall_id must be convertible with Convert.ToInt64.
                if (aId is not null) ids.Add(Convert.ToInt64(aId, CultureInfo.InvariantCulture));
                if (bId is not null) ids.Add(Convert.ToInt64(bId, CultureInfo.InvariantCulture));
                // The suggested offset halves the current magnitude, keeps its sign and never goes
                // below 150 mm: -400 gives -200, and -200 gives -150.
                collisions.Add(new Dictionary<string, object?>
                {
                    ["wall_id_a"] = aId, ["wall_id_b"] = bId,
                    ["distance_mm"] = PyText.Round(d, 1), ["min_clearance_mm"] = minClearance,
                    ["recommended_offset_mm"] = PyText.Round((wallOffsetMm < 0 ? -1 : 1) * Math.Max(150.0, Math.Abs(wallOffsetMm) * 0.5), 1),
                });
            }

        return new Dictionary<string, object?>
        {
            ["collision_count"] = collisions.Count,
            ["colliding_wall_ids"] = ids.OrderBy(x => x).ToList(),
            ["collisions"] = collisions,
        };
    }

    /// <summary>
    /// Returns counts and id lists for each category, a batch estimate, a 0–100 score and the rows
    /// that need action.
    /// </summary>
    public static Dictionary<string, object?> SummarizeWallElevationPlan(
        IEnumerable<IDictionary<string, object?>> records,
        double wallOffsetMm = -400.0,
        double minLengthMm = 300.0,
        double minHeightMm = 300.0,
        double minClearanceMm = 250.0,
        int batchSize = 10)
    {
        var list = records.ToList();
        var evaluated = list.Select(r =>
            EvaluateWallElevationReadiness(r, wallOffsetMm, minLengthMm, minHeightMm)).ToList();
        // Ready ids are matched by object equality on the raw wall_id values, so the collision
        // input holds exactly the records whose wall_id equals a ready row's id.
        var ready = new HashSet<object?>(evaluated.Where(e => (bool)e["can_create_elevation"]!).Select(e => e["wall_id"]));
        var collision = DetectElevationMarkerCollisions(
            list.Where(r => ready.Contains(Get(r, "wall_id", null))), wallOffsetMm, minClearanceMm);

        // Relies on DetectElevationMarkerCollisions returning colliding_wall_ids as a List<long>.
        var collidedIds = new HashSet<long>((List<long>)collision["colliding_wall_ids"]!);
        foreach (var item in evaluated)
        {
            bool hasC = item["wall_id"] is not null && collidedIds.Contains(Convert.ToInt64(item["wall_id"], CultureInfo.InvariantCulture));
            item["has_marker_collision"] = hasC;
            if (hasC)
            {
                // A zero offset is treated as -400 here, so the recommendation becomes -200.
                double o = wallOffsetMm == 0.0 ? -400.0 : wallOffsetMm;
                item["recommended_offset_mm"] = PyText.Round((o < 0 ? -1 : 1) * Math.Max(150.0, Math.Abs(o) * 0.5), 1);
                // Only rows still at OK are downgraded to Low, so any existing higher severity and
                // its status are kept; the recommended offset is replaced either way.
                if ((string)item["severity"]! == "OK")
                {
                    item["severity"] = "Low";
                    item["status"] = "Marker Proximity Collision";
                    item["needs_action"] = true;
                    item["detail"] = $"Marker within {F(minClearanceMm == 0.0 ? 250.0 : minClearanceMm, 0)} mm of adjacent wall marker; recommended offset {F((double)item["recommended_offset_mm"]!, 0)} mm.";
                }
            }
        }

        // Rows without a wall_id are left out, so these counts can be lower than the number of
        // flagged rows.
        List<object?> Ids(string flag) => evaluated.Where(e => (bool)e[flag]! && e["wall_id"] is not null)
            .Select(e => (object?)e["wall_id"]).ToList();

        var readyIds = Ids("can_create_elevation");
        // Zero means 10 and negatives are clamped to 1. The batch estimate is a ceiling division:
        // 23 ready walls in batches of 10 give 3.
        int bSize = Math.Max(1, batchSize == 0 ? 10 : batchSize);
        // Deducts 6 per curved wall, 5 per short wall and 4 per colliding wall, floored at 0.
        // Example: 2 curved, 1 short and 3 colliding give 100-12-5-12 = 71. An empty input scores
        // 100.
        double score = evaluated.Count == 0 ? 100.0
            : PyText.Round(Math.Max(0, 100 - Ids("is_curved").Count * 6 - Ids("is_short").Count * 5 - ((List<long>)collision["colliding_wall_ids"]!).Count * 4), 1);

        return new Dictionary<string, object?>
        {
            ["total_walls"] = evaluated.Count,
            ["ready_count"] = readyIds.Count, ["ready_wall_ids"] = readyIds,
            ["curved_count"] = Ids("is_curved").Count, ["curved_wall_ids"] = Ids("is_curved"),
            ["short_count"] = Ids("is_short").Count, ["short_wall_ids"] = Ids("is_short"),
            ["owned_elevation_count"] = Ids("has_owned_elevation").Count, ["owned_wall_ids"] = Ids("has_owned_elevation"),
            ["collision_count"] = collision["collision_count"], ["colliding_wall_ids"] = collision["colliding_wall_ids"],
            ["estimated_batches"] = readyIds.Count == 0 ? 0 : (readyIds.Count + bSize - 1) / bSize,
            ["elevation_readiness_score"] = score,
            ["findings"] = evaluated.Where(e => (bool)e["needs_action"]!).ToList(),
        };
    }

    /// <summary>
    /// Buckets each wall's normal into eight 45° compass sectors and builds a suggested view name
    /// "level - mark - code".
    /// </summary>
    public static Dictionary<string, object?> ClassifyWallElevationCompassOrientations(
        IEnumerable<IDictionary<string, object?>> records)
    {
        string[] codes = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        string[] labels = { "North (Kuzey)", "North-East (Kuzeydoğu)", "East (Doğu)", "South-East (Güneydoğu)", "South (Güney)", "South-West (Güneybatı)", "West (Batı)", "North-West (Kuzeybatı)" };

        var counts = codes.ToDictionary(c => c, _ => 0);
        var rows = new List<Dictionary<string, object?>>();
        int idx = 0;
        foreach (var r in records)
        {
            idx++;
            // A missing or rejected wall_id is replaced by the record's 1-based position.
            var wallId = Or(Get(r, "wall_id", null), idx);
            var wallLevel = Text(Get(r, "level_name", null), "L1");
            // The default mark pads the position to two digits, e.g. W03.
            var wallMark = Text(Get(r, "wall_mark", null), $"W{idx.ToString("00", CultureInfo.InvariantCulture)}");
            // Atan2(x, y) measures the azimuth clockwise from +Y toward +X, shifted into 0–360.
            // Example: normal (1,0) gives 90°, and (-1,-1) gives -135°, which becomes 225°.
            double ang = (Math.Atan2(N(r, "normal_x"), N(r, "normal_y", 1.0)) * 180.0 / Math.PI + 360.0) % 360.0;
            // Adding 22.5° centres each sector on its direction, and the modulo wraps 337.5–360
            // back to N. Example: 350° becomes 12.5°, index 0 (N); 225° becomes 247.5°, index 5
            // (SW).
            int ci = (int)Math.Floor(((ang + 22.5) % 360.0) / 45.0);
            string code = codes[ci];
            counts[code]++;
            rows.Add(new Dictionary<string, object?>
            {
                ["wall_id"] = wallId, ["level_name"] = wallLevel, ["wall_mark"] = wallMark,
                ["azimuth_deg"] = PyText.Round(ang, 1), ["compass_code"] = code,
                ["compass_label"] = labels[ci],
                ["suggested_view_name"] = $"{wallLevel} - {wallMark} - {code}",
            });
        }
        return new Dictionary<string, object?> { ["total_walls"] = rows.Count, ["compass_counts"] = counts, ["rows"] = rows };
    }

    /// <summary>
    /// Packs views left to right into rows and rows top to bottom; it starts a new sheet when a row
    /// would run past the usable height. Inputs are clamped to minimums, and zero means the
    /// default.
    /// </summary>
    public static Dictionary<string, object?> PlanSheetPacking(
        IEnumerable<IDictionary<string, object?>> records,
        double usableSheetWidthMm = 780.0,
        double usableSheetHeightMm = 540.0,
        double viewScale = 50.0,
        double gapMm = 25.0)
    {
        double scale = Math.Max(1.0, viewScale == 0.0 ? 50.0 : viewScale);
        double usableW = Math.Max(200.0, usableSheetWidthMm == 0.0 ? 780.0 : usableSheetWidthMm);
        double usableH = Math.Max(200.0, usableSheetHeightMm == 0.0 ? 540.0 : usableSheetHeightMm);
        double gap = Math.Max(5.0, gapMm == 0.0 ? 25.0 : gapMm);
        double x = gap, y = gap, rowH = 0.0;
        int sheetIndex = 1;
        var placements = new List<Dictionary<string, object?>>();

        foreach (var r in records)
        {
            var viewName = PyText.Str(Or(Get(r, "resolved_view_name", null), Or(Get(r, "preferred_view_name", null), "Elevation")));
            double len = Math.Max(500.0, Convert.ToDouble(Or(Get(r, "wall_length_mm", null), 4000.0), CultureInfo.InvariantCulture));
            double ht = Math.Max(500.0, Convert.ToDouble(Or(Get(r, "wall_height_mm", null), 3000.0), CultureInfo.InvariantCulture));
            // Paper size is the model size divided by the scale plus fixed margins: 4000 mm at
            // 1:50 gives 100 mm wide, and 3000 mm gives 85 mm high.
            double pw = PyText.Round(len / scale + 20.0, 1);
            double ph = PyText.Round(ht / scale + 25.0, 1);

            // A view wraps to a new row only when it is not already at the row start, so a view
            // wider than the sheet is still placed alone on its own row.
            if (x + pw > usableW && x > gap) { x = gap; y += rowH + gap; rowH = 0.0; }
            // The same guard applies to sheets: a view taller than the usable height is placed at
            // the top of the current sheet instead of opening sheet after sheet.
            if (y + ph > usableH && y > gap) { sheetIndex++; x = gap; y = gap; rowH = 0.0; }

            placements.Add(new Dictionary<string, object?>
            {
                ["wall_id"] = Get(r, "wall_id", null), ["view_name"] = viewName,
                ["sheet_number"] = $"A-ELV-{sheetIndex.ToString("00", CultureInfo.InvariantCulture)}",
                ["sheet_index"] = sheetIndex, ["paper_width_mm"] = pw, ["paper_height_mm"] = ph,
                ["center_x_mm"] = PyText.Round(x + pw * 0.5, 1), ["center_y_mm"] = PyText.Round(y + ph * 0.5, 1),
            });
            // The row height tracks the tallest view in the row, so the next row clears it.
            x += pw + gap; rowH = Math.Max(rowH, ph);
        }

        // The sheet count is the last sheet index, or 0 when there are no views. view_scale is
        // truncated to an int.
        return new Dictionary<string, object?>
        {
            ["total_views"] = placements.Count,
            ["required_sheet_count"] = placements.Count == 0 ? 0 : sheetIndex,
            ["view_scale"] = (int)scale, ["placements"] = placements,
        };
    }

    /// <summary>
    /// Occupied names pass through TurkishText.TrFold and are then compared ordinally.
    /// </summary>
    public static Dictionary<string, object?> SummarizeNames(
        IEnumerable<IDictionary<string, object?>> records,
        IEnumerable<string>? occupiedNames = null)
    {
        var occupied = new HashSet<string>((occupiedNames ?? Array.Empty<string>())
            .Select(TurkishText.TrFold), StringComparer.Ordinal);
        var rows = new List<Dictionary<string, object?>>();
        int collisionCount = 0;

        foreach (var r in records)
        {
            var wallId = PyText.Str(Or(Get(r, "wall_id", null), ""));
            var preferred = PyText.Str(Or(Get(r, "preferred_view_name", null),
                (wallId.Length > 0 ? $"Wall {wallId}" : "Wall Elevation")));
            // A blank wall_id is passed as "0" to the name resolver.
            var resolved = WallElevationRules.UniqueElevationName(preferred,
                wallId.Length > 0 ? wallId : "0", occupied);
            // A row counts as collided when resolving against the occupied names gives a different
            // result from resolving against an empty set.
            bool collided = resolved != WallElevationRules.UniqueElevationName(preferred,
                wallId.Length > 0 ? wallId : "0", new HashSet<string>(StringComparer.Ordinal));
            if (collided) collisionCount++;
            rows.Add(new Dictionary<string, object?>
            {
                ["wall_id"] = wallId,
                ["wall_type"] = PyText.Str(Or(Get(r, "wall_type", null), "")),
                ["level_name"] = PyText.Str(Or(Get(r, "level_name", null), "-")),
                ["preferred_view_name"] = preferred, ["resolved_view_name"] = resolved,
                ["name_collided"] = collided,
                ["status"] = PyText.Str(Or(Get(r, "status", null), "Ready")),
            });
        }

        return new Dictionary<string, object?> { ["rows"] = rows, ["total_walls"] = rows.Count, ["collision_count"] = collisionCount };
    }

    /// <summary>
    /// Takes the crop offsets from WallElevationRules.ValidatedOptions, which must supply left,
    /// right, top and bottom offsets convertible to double.
    /// </summary>
    public static Dictionary<string, object?> EstimateCrop(
        double wallLengthMm = 4500.0,
        double wallHeightMm = 3000.0,
        IDictionary<string, object?>? options = null,
        int viewScale = 50,
        double usableSheetWidthMm = 760.0,
        double usableSheetHeightMm = 540.0)
    {
        var opt = WallElevationRules.ValidatedOptions(options);
        double len = Math.Max(100.0, wallLengthMm == 0.0 ? 4500.0 : wallLengthMm);
        double ht = Math.Max(100.0, wallHeightMm == 0.0 ? 3000.0 : wallHeightMm);
        int scale = Math.Max(1, viewScale == 0 ? 50 : viewScale);
        double cropW = len + Convert.ToDouble(opt["left_offset"], CultureInfo.InvariantCulture) + Convert.ToDouble(opt["right_offset"], CultureInfo.InvariantCulture);
        double cropH = ht + Convert.ToDouble(opt["top_offset"], CultureInfo.InvariantCulture) + Convert.ToDouble(opt["bottom_offset"], CultureInfo.InvariantCulture);
        double pw = cropW / scale, ph = cropH / scale;
        // A view's slot on the sheet adds 15 mm across and 20 mm down, and each direction fits at
        // least one view. Example: a 5000 mm crop at 1:50 is 100 mm, and 760/115 floors to 6
        // columns.
        int cols = Math.Max(1, (int)Math.Floor((usableSheetWidthMm == 0.0 ? 760.0 : usableSheetWidthMm) / (pw + 15.0)));
        int rows = Math.Max(1, (int)Math.Floor((usableSheetHeightMm == 0.0 ? 540.0 : usableSheetHeightMm) / (ph + 20.0)));
        // The aspect ratio divides by at least 1 so that a tiny crop height cannot blow it up.
        return new Dictionary<string, object?>
        {
            ["crop_width_mm"] = PyText.Round(cropW, 1), ["crop_height_mm"] = PyText.Round(cropH, 1),
            ["aspect_ratio"] = PyText.Round(cropW / Math.Max(1.0, cropH), 2),
            ["paper_width_mm"] = PyText.Round(pw, 1), ["paper_height_mm"] = PyText.Round(ph, 1),
            ["views_per_sheet_capacity"] = cols * rows,
        };
    }
}
