/*
 * Turns room finish records, held as string-keyed dictionaries, into readiness counts, a coverage
 * percentage, CSV rows and finish quantity takeoffs. Every report reads fields through First,
 * which returns the value of the first listed key that PyText.Truthy accepts, so one report can
 * accept several spellings of a field, such as "RoomName" or "room_name". Record and
 * ExtendedRecord build these dictionaries from a ScheduleDataItem, using the keys that Readiness,
 * Csv, CsvExtended and TakeoffWithSkirting look up. Takeoff reads mostly snake_case keys instead.
 * The class keeps no state, so its methods can be called in any order.
 */
using System.Globalization;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Revit;

public static class RoomFinishReportRules
{
    /// <summary>
    /// Tries the keys in order and skips a key that is present but whose value PyText.Truthy
    /// rejects, so a later key still gets its chance. It returns null when no key yields a truthy
    /// value, so a falsy value and an absent key look the same to every caller.
    /// </summary>
    private static object? First(IDictionary<string, object?> row, params string[] keys)
    {
        foreach (var key in keys)
            if (row.TryGetValue(key, out var value) && PyText.Truthy(value)) return value;
        return null;
    }

    /// <summary>
    /// Passes the first truthy value to TurkishText.ToUnicode, or passes null when there is none.
    /// Callers then use the result directly as a string, reading Length and calling Trim.
    /// </summary>
    private static string Text(IDictionary<string, object?> row, params string[] keys)
        => TurkishText.ToUnicode(First(row, keys), true);

    /// <summary>
    /// A value counts as mapped only when it is non-blank after trimming and is not a lone dash.
    /// For example, " - " gives false and "F01" gives true.
    /// </summary>
    private static bool Mapped(string value) => value.Trim().Length > 0 && value.Trim() != "-";

    /// <summary>
    /// Counts, for each category, the rooms that have a mapped selected type. A room goes into
    /// unmapped_room_names only when all three categories are unmapped, and its name falls back to
    /// "-" when it is empty.
    /// </summary>
    public static Dictionary<string, object?> Readiness(IEnumerable<IDictionary<string, object?>> records)
    {
        // Materialises the input so that the loop and total_rooms come from one enumeration of the
        // same rows.
        var rows = records.ToList();
        var floor = 0;
        var wall = 0;
        var ceiling = 0;
        var missing = new List<string>();
        foreach (var row in rows)
        {
            var floorMapped = Mapped(Text(row, "SelectedFloorType"));
            var wallMapped = Mapped(Text(row, "SelectedWallType"));
            var ceilingMapped = Mapped(Text(row, "SelectedCeilingType"));
            if (floorMapped) floor++;
            if (wallMapped) wall++;
            if (ceilingMapped) ceiling++;
            // A room with only its wall mapped raises wall_ready_count but is not listed as
            // unmapped.
            if (!floorMapped && !wallMapped && !ceilingMapped)
                missing.Add(Text(row, "RoomName", "room_name") is { Length: > 0 } name ? name : "-");
        }
        return new Dictionary<string, object?>
        {
            ["total_rooms"] = rows.Count,
            ["floor_ready_count"] = floor,
            ["wall_ready_count"] = wall,
            ["ceiling_ready_count"] = ceiling,
            ["unmapped_room_names"] = missing
        };
    }

    /// <summary>
    /// Counts mapped floor, wall and ceiling slots, preferring the snake_case key, then the
    /// "...Name" key, then the Selected key. coverage_pct is the number of mapped slots over three
    /// times the room count. For example, 4 rooms with 4 floors, 2 walls and 0 ceilings mapped give
    /// 6/12, which is 50.0. Empty input reports 100.0, which also avoids dividing by zero.
    /// </summary>
    public static Dictionary<string, object?> Coverage(IEnumerable<IDictionary<string, object?>> records)
    {
        var rows = records.ToList();
        int floor = 0, wall = 0, ceiling = 0;
        foreach (var row in rows)
        {
            if (Mapped(Text(row, "floor_type", "SelectedFloorTypeName", "SelectedFloorType"))) floor++;
            if (Mapped(Text(row, "wall_type", "SelectedWallTypeName", "SelectedWallType"))) wall++;
            if (Mapped(Text(row, "ceiling_type", "SelectedCeilingTypeName", "SelectedCeilingType"))) ceiling++;
        }
        return new Dictionary<string, object?>
        {
            ["room_count"] = rows.Count,
            ["floor_mapped_count"] = floor,
            ["wall_mapped_count"] = wall,
            ["ceiling_mapped_count"] = ceiling,
            ["coverage_pct"] = rows.Count == 0 ? 100.0 : PyText.Round(100.0 * (floor + wall + ceiling) / (rows.Count * 3), 1)
        };
    }

    /// <summary>
    /// Produces one row per record with a fixed set of nine columns. A field missing from the
    /// record becomes whatever Text returns for null.
    /// </summary>
    public static List<Dictionary<string, string>> Csv(IEnumerable<IDictionary<string, object?>> records)
        => records.Select(row => new Dictionary<string, string>
        {
            ["RoomId"] = Text(row, "RoomElementIdDisplay", "room_id"),
            ["RoomName"] = Text(row, "RoomName", "room_name"),
            ["Level"] = Text(row, "LevelName", "level_name"),
            ["FloorCode"] = Text(row, "FloorTypeCode"),
            ["SelectedFloorType"] = Text(row, "SelectedFloorType"),
            ["WallCode"] = Text(row, "WallTypeCode"),
            ["SelectedWallType"] = Text(row, "SelectedWallType"),
            ["CeilingCode"] = Text(row, "CeilingTypeCode"),
            ["SelectedCeilingType"] = Text(row, "SelectedCeilingType")
        }).ToList();

    /// <summary>
    /// Waste arguments are percentages turned into multipliers. A value of exactly 0 is replaced by
    /// the default, and a negative value is clamped to 0. For example, wallWaste 0 gives 1.08,
    /// wallWaste 12 gives 1.12, and wallWaste -3 gives 1.0.
    /// </summary>
    public static Dictionary<string, object?> Takeoff(IEnumerable<IDictionary<string, object?>> records, double wallWaste = 8, double floorWaste = 5, double ceilingWaste = 6)
    {
        double wall = 1 + Math.Max(0, wallWaste == 0 ? 8 : wallWaste) / 100;
        double floor = 1 + Math.Max(0, floorWaste == 0 ? 5 : floorWaste) / 100;
        double ceiling = 1 + Math.Max(0, ceilingWaste == 0 ? 6 : ceilingWaste) / 100;
        var materials = new Dictionary<(string Kind, string Code), Dictionary<string, object?>>();
        var summaries = new List<Dictionary<string, object?>>();
        var roomRows = new List<Dictionary<string, object?>>();
        double totalNet = 0, totalGross = 0, totalSkirting = 0;
        var rows = 0;
        foreach (var row in records)
        {
            rows++;
            // The position counter rises before the null check, so fallback room numbers follow
            // positions in the input, nulls included. room_count still counts only the rows
            // actually added.
            if (row is null) continue;
            // When no wall, ceiling or perimeter field is given, wall area is floor area times
            // 2.6, ceiling area equals floor area, and perimeter assumes a square room. For
            // example, area 16 gives a wall area of 41.6 and a perimeter of 16.
            double area = Number(row, 0, "floor_area_m2", "area_m2");
            double wallArea = Number(row, area * 2.6, "wall_area_m2");
            double ceilingArea = Number(row, area, "ceiling_area_m2");
            double perimeter = Number(row, area > 0 ? 4 * Math.Sqrt(area) : 0, "perimeter_m");
            double floorGross = PyText.Round(area * floor, 2);
            double wallGross = PyText.Round(wallArea * wall, 2);
            double ceilingGross = PyText.Round(ceilingArea * ceiling, 2);
            // Skirting length uses a fixed 5% allowance and none of the waste arguments. A
            // perimeter of 16 gives 16.8.
            double skirting = PyText.Round(perimeter * 1.05, 2);
            // A blank finish code falls back to the standard code for its kind, so every room adds
            // to exactly three material summaries.
            var codes = new[] { Code(row, "floor_finish", "FL-STD"), Code(row, "wall_finish", "WL-STD"), Code(row, "ceiling_finish", "CL-STD") };
            var values = new[] { (codes[0], "Floor", area, floorGross), (codes[1], "Wall", wallArea, wallGross), (codes[2], "Ceiling", ceilingArea, ceilingGross) };
            foreach (var value in values)
            {
                // The key is the pair of kind and code, so the same code used on both floor and
                // wall gives two separate summaries. The dictionary and the summaries list hold
                // the same objects, so updates here also change the entries in the list.
                var key = (value.Item2, value.Item1);
                if (!materials.TryGetValue(key, out var summary))
                {
                    summary = new Dictionary<string, object?> { ["finish_kind"] = value.Item2, ["finish_code"] = value.Item1, ["room_count"] = 0, ["net_area_m2"] = 0.0, ["gross_area_m2"] = 0.0 };
                    materials[key] = summary;
                    summaries.Add(summary);
                }
                // The casts depend on the seed values being an int 0 and a double 0.0. Area sums
                // are rounded to 2 places after each room is added.
                summary["room_count"] = (int)summary["room_count"]! + 1;
                summary["net_area_m2"] = PyText.Round((double)summary["net_area_m2"]! + value.Item3, 2);
                summary["gross_area_m2"] = PyText.Round((double)summary["gross_area_m2"]! + value.Item4, 2);
            }
            // Grand totals build up unrounded and are rounded once, in the result.
            totalNet += area + wallArea + ceilingArea;
            totalGross += floorGross + wallGross + ceilingGross;
            totalSkirting += skirting;
            string name = Text(row, "room_name", "name");
            string number = Text(row, "room_number", "number");
            // The fallback room number is the 1-based input position, and the fallback name is
            // "Room".
            roomRows.Add(new Dictionary<string, object?>
            {
                ["room_number"] = number.Length > 0 ? number : rows.ToString(CultureInfo.InvariantCulture),
                ["room_name"] = name.Length > 0 ? name : "Room",
                ["floor_finish"] = codes[0], ["floor_net_m2"] = PyText.Round(area, 2), ["floor_gross_m2"] = floorGross,
                ["wall_finish"] = codes[1], ["wall_net_m2"] = PyText.Round(wallArea, 2), ["wall_gross_m2"] = wallGross,
                ["ceiling_finish"] = codes[2], ["ceiling_net_m2"] = PyText.Round(ceilingArea, 2), ["ceiling_gross_m2"] = ceilingGross,
                ["skirting_gross_m"] = skirting
            });
        }
        // The material summary is sorted by kind in ordinal order (Ceiling, Floor, Wall), then by
        // gross area, largest first.
        return new Dictionary<string, object?>
        {
            ["room_count"] = roomRows.Count,
            ["total_net_surface_m2"] = PyText.Round(totalNet, 2),
            ["total_gross_surface_m2"] = PyText.Round(totalGross, 2),
            ["total_skirting_length_m"] = PyText.Round(totalSkirting, 2),
            ["material_summary"] = summaries.OrderBy(s => (string)s["finish_kind"]!, StringComparer.Ordinal).ThenByDescending(s => (double)s["gross_area_m2"]!).ToList(),
            ["room_rows"] = roomRows
        };
    }

    /// <summary>
    /// Builds the nine-key record read by Readiness and Csv. Each finish value is stored under a
    /// TypeCode key, so FloorFinish becomes FloorTypeCode.
    /// </summary>
    public static IDictionary<string, object?> Record(ScheduleDataItem row) => new Dictionary<string, object?>
    {
        ["RoomName"] = row.RoomName,
        ["RoomElementIdDisplay"] = row.RoomElementIdDisplay,
        ["LevelName"] = row.LevelName,
        ["FloorTypeCode"] = row.FloorFinish,
        ["WallTypeCode"] = row.WallFinish,
        ["CeilingTypeCode"] = row.CeilingFinish,
        ["SelectedFloorType"] = row.SelectedFloorType,
        ["SelectedWallType"] = row.SelectedWallType,
        ["SelectedCeilingType"] = row.SelectedCeilingType
    };

    // The full field set. Kept as a separate record so the 9-field
    // Record/Csv contract above stays unchanged.
    public static IDictionary<string, object?> ExtendedRecord(ScheduleDataItem row) => new Dictionary<string, object?>
    {
        ["RoomName"] = row.RoomName,
        ["RoomNumber"] = row.RoomNumber,
        ["RoomElementIdDisplay"] = row.RoomElementIdDisplay,
        ["Department"] = row.RoomDepartment,
        ["LevelName"] = row.LevelName,
        ["AreaSqm"] = row.AreaSqm,
        ["PerimeterMm"] = row.PerimeterMm,
        ["FloorTypeCode"] = row.FloorFinish,
        ["WallTypeCode"] = row.WallFinish,
        ["SkirtingTypeCode"] = row.SkirtingFinish,
        ["CeilingTypeCode"] = row.CeilingFinish,
        ["SelectedFloorType"] = row.SelectedFloorType,
        ["SelectedWallType"] = row.SelectedWallType,
        ["SelectedSkirtingType"] = row.SelectedSkirtingType,
        ["SelectedCeilingType"] = row.SelectedCeilingType,
        ["OwnedWalls"] = row.OwnedWallsCount,
        ["OwnedSkirting"] = row.OwnedSkirtingCount,
        ["OwnedFloors"] = row.OwnedFloorsCount,
        ["OwnedCeilings"] = row.OwnedCeilingsCount,
        ["OwnedTotal"] = row.OwnedTotalCount,
        ["OwnedStatus"] = row.OwnedStatus
    };

    // The wider CSV. Unlike Csv() this carries Room number / Department /
    // area / perimeter / skirting / ownership status too, so it does not
    // share the 9-column contract.
    public static List<Dictionary<string, string>> CsvExtended(IEnumerable<IDictionary<string, object?>> records)
        => records.Select(row => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["RoomId"] = Text(row, "RoomElementIdDisplay", "room_id"),
            ["RoomNumber"] = Text(row, "RoomNumber", "room_number"),
            ["RoomName"] = Text(row, "RoomName", "room_name"),
            ["Department"] = Text(row, "Department", "department"),
            ["Level"] = Text(row, "LevelName", "level_name"),
            ["AreaSqm"] = (First(row, "AreaSqm", "area_m2") as IConvertible)?.ToDouble(CultureInfo.InvariantCulture)
                .ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            ["PerimeterMm"] = (First(row, "PerimeterMm", "perimeter_mm") as IConvertible)?.ToDouble(CultureInfo.InvariantCulture)
                .ToString("0.#", CultureInfo.InvariantCulture) ?? "",
            ["FloorCode"] = Text(row, "FloorTypeCode"),
            ["SelectedFloorType"] = Text(row, "SelectedFloorType"),
            ["WallCode"] = Text(row, "WallTypeCode"),
            ["SelectedWallType"] = Text(row, "SelectedWallType"),
            ["SkirtingCode"] = Text(row, "SkirtingTypeCode"),
            ["SelectedSkirtingType"] = Text(row, "SelectedSkirtingType"),
            ["CeilingCode"] = Text(row, "CeilingTypeCode"),
            ["SelectedCeilingType"] = Text(row, "SelectedCeilingType"),
            ["OwnedStatus"] = Text(row, "OwnedStatus")
        }).ToList();

    // Totals net and gross (waste-adjusted) areas over all rooms, reading the
    // wider keys (AreaSqm, PerimeterMm...). Wall area falls back to perimeter
    // times wall height; skirting length is the perimeter plus waste, and its
    // area uses the skirting height.
    public static Dictionary<string, object?> TakeoffWithSkirting(
        IEnumerable<IDictionary<string, object?>> records,
        double wallWaste = 8,
        double floorWaste = 5,
        double ceilingWaste = 6,
        double skirtingWaste = 5,
        double wallHeightM = 2.7,
        double skirtingHeightM = 0.1)
    {
        // A null input is treated as empty, and null rows are dropped, so room_count counts only
        // real rows.
        var rows = (records ?? Array.Empty<IDictionary<string, object?>>()).Where(r => r is not null).ToList();
        // Here any non-positive waste takes the default, so -3 gives 1.08, while Takeoff gives 1.0
        // for the same value.
        double wall = 1 + Math.Max(0, wallWaste <= 0 ? 8 : wallWaste) / 100;
        double floor = 1 + Math.Max(0, floorWaste <= 0 ? 5 : floorWaste) / 100;
        double ceiling = 1 + Math.Max(0, ceilingWaste <= 0 ? 6 : ceilingWaste) / 100;
        double skirting = 1 + Math.Max(0, skirtingWaste <= 0 ? 5 : skirtingWaste) / 100;
        // Non-positive heights fall back to 2.7 m for walls and 0.1 m for skirting.
        double height = wallHeightM > 0 ? wallHeightM : 2.7;
        double skirtingHeight = skirtingHeightM > 0 ? skirtingHeightM : 0.1;
        double floorNet = 0, floorGross = 0, wallNet = 0, wallGross = 0;
        double ceilingNet = 0, ceilingGross = 0, skirtingNetM = 0, skirtingGrossM = 0;
        foreach (var row in rows)
        {
            double area = Number(row, 0, "AreaSqm", "floor_area_m2", "area_m2");
            // A truthy millimetre perimeter is converted to metres; otherwise perimeter_m is read,
            // falling back to the square-room estimate. For example, 18000 mm gives 18 m, and with
            // the default height the wall area is 48.6.
            double perimeter = First(row, "PerimeterMm", "perimeter_mm") is not null ? Number(row, 0, "PerimeterMm", "perimeter_mm") / 1000 : Number(row, area > 0 ? 4 * Math.Sqrt(area) : 0, "perimeter_m");
            double wallArea = Number(row, perimeter * height, "wall_area_m2");
            double ceilingArea = Number(row, area, "ceiling_area_m2");
            // Sums stay unrounded and are rounded only when the result is built.
            floorNet += area; floorGross += area * floor;
            wallNet += wallArea; wallGross += wallArea * wall;
            ceilingNet += ceilingArea; ceilingGross += ceilingArea * ceiling;
            skirtingNetM += perimeter; skirtingGrossM += perimeter * skirting;
        }
        // skirting_gross_m2 is the gross skirting length times the skirting height. For example,
        // 18 m becomes 18.9 m with 5% waste, and 18.9 × 0.1 gives 1.89.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["room_count"] = rows.Count,
            ["floor_net_m2"] = PyText.Round(floorNet, 2), ["floor_gross_m2"] = PyText.Round(floorGross, 2),
            ["wall_net_m2"] = PyText.Round(wallNet, 2), ["wall_gross_m2"] = PyText.Round(wallGross, 2),
            ["ceiling_net_m2"] = PyText.Round(ceilingNet, 2), ["ceiling_gross_m2"] = PyText.Round(ceilingGross, 2),
            ["skirting_net_m"] = PyText.Round(skirtingNetM, 2), ["skirting_gross_m"] = PyText.Round(skirtingGrossM, 2),
            ["skirting_gross_m2"] = PyText.Round(skirtingGrossM * skirtingHeight, 2),
            ["total_net_surface_m2"] = PyText.Round(floorNet + wallNet + ceilingNet, 2),
            ["total_gross_surface_m2"] = PyText.Round(floorGross + wallGross + ceilingGross, 2)
        };
    }

    private static double Number(IDictionary<string, object?> row, double fallback, params string[] keys)
    {
        object? value = First(row, keys);
        return Math.Max(0, value is null ? fallback : Convert.ToDouble(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns the trimmed text, or the fallback when that text is empty.
    /// </summary>
    private static string Code(IDictionary<string, object?> row, string key, string fallback)
    {
        string value = Text(row, key).Trim();
        return value.Length > 0 ? value : fallback;
    }
}
