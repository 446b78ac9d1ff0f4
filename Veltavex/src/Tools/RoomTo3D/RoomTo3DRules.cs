/*
 * Holds Revit-free rules for turning rooms into 3D shapes. One set validates lengths and derives a
 * shape's bottom and height from level elevation and offsets, checks the creation mode, builds a
 * sanitised family name and shifts boundary points to a local origin. The other set reports over
 * room record dictionaries keyed by names such as "status", "department", "area_m2", "height_m"
 * and "family_name". BuildDryRunSummary runs both the volumetric summary and the department
 * palette over the same filtered records and folds their dictionaries into one typed result.
 */
using System.Globalization;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomTo3D;

public static class RoomTo3DRules
{
    /// <summary>
    /// Each entry pairs a parameter name with a room property key.
    /// </summary>
    public static readonly (string Parameter, string RoomProperty)[] RoomParameters =
    {
        ("PAA_Roombook_Room_Name", "name"),
        ("PAA_Roombook_Room_Number", "number"),
        ("PAA_Roombook_Room_Department", "department"),
    };

    /// <summary>
    /// Null becomes an empty string before conversion, and the result is always trimmed.
    /// </summary>
    private static string SafeText(object? value) => TurkishText.ToUnicode(value ?? string.Empty, true).Trim();

    /// <summary>
    /// Null and bool give the fallback, and NaN or infinite values also give the fallback. Integer
    /// and decimal types convert directly. Anything else is parsed as text after commas become
    /// dots, so "2,5" gives 2.5, but "1,234.5" becomes "1.234.5", which fails and gives the
    /// fallback.
    /// </summary>
    private static double SafeDouble(object? value, double fallback = 0)
    {
        if (value is null || value is bool)
            return fallback;
        if (value is double d)
            return double.IsNaN(d) || double.IsInfinity(d) ? fallback : d;
        if (value is float f)
            return float.IsNaN(f) || float.IsInfinity(f) ? fallback : f;
        if (value is int or long or short or byte or decimal)
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        return double.TryParse(
            SafeText(value).Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double result) && !double.IsNaN(result) && !double.IsInfinity(result)
                ? result
                : fallback;
    }

    /// <summary>
    /// A null dictionary and a missing key both yield null.
    /// </summary>
    private static object? GetDictVal(IDictionary<string, object>? dict, string key) =>
        dict is not null && dict.TryGetValue(key, out var v) ? v : null;

    public static double FiniteLength(object? value, string label)
    {
        if (value is bool or null)
            throw new ArgumentException($"{label} is invalid or missing");
        double number;
        try
        {
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"{label} is invalid or missing", ex);
        }
        if (double.IsNaN(number) || double.IsInfinity(number))
            throw new ArgumentException($"{label} must be finite");
        return number;
    }

    /// <summary>
    /// Zero fails as well as negative values, because a shape needs some height.
    /// </summary>
    public static double PositiveHeight(object? height, string label = "Room shape height")
    {
        double number = FiniteLength(height, label);
        if (number <= 0)
            throw new ArgumentException($"{label} must be positive");
        return number;
    }

    /// <summary>
    /// Each input is checked in order, so the error names the first bad value. The bottom offset
    /// raises the base and shrinks the height by the same amount, which keeps the top where the top
    /// offset puts it. For example, elevation 10, base offset 0.5, height 3, bottom offset 0.2 and
    /// top offset -0.1 give a bottom of 10.7 and a height of 2.7, so the top is at 13.4. The
    /// combined height must still be positive.
    /// </summary>
    public static (double Bottom, double Height) VerticalExtent(
        object? levelProjectElevation,
        object? roomBaseOffset,
        object? height,
        object? bottomOffset,
        object? topOffset)
    {
        double elevation = FiniteLength(levelProjectElevation, "Room level elevation");
        double baseOffset = FiniteLength(roomBaseOffset, "Room base offset");
        double roomHeight = PositiveHeight(height, "Room height");
        double lowOffset = FiniteLength(bottomOffset, "Bottom offset");
        double highOffset = FiniteLength(topOffset, "Top offset");
        double effectiveHeight = PositiveHeight(roomHeight + highOffset - lowOffset, "Effective room shape height");
        return (elevation + baseOffset + lowOffset, effectiveHeight);
    }

    /// <summary>
    /// A null option counts as unchecked. Both options checked, or neither, throws. The return
    /// value is true for Generic Model and false for Mass Model.
    /// </summary>
    public static bool ValidateCreationOptions(bool? createVoid, bool? genericModel, bool? massModel)
    {
        if (createVoid == true)
            throw new ArgumentException("Void room shapes are not supported; uncheck 'Create as Void'");
        bool generic = genericModel == true;
        bool mass = massModel == true;
        if (generic == mass)
            throw new ArgumentException("Choose either Generic Model or Mass Model");
        return generic;
    }

    /// <summary>
    /// The prefix keeps only letters, digits and underscores and drops every other character, while
    /// the room number turns other characters into underscores and loses underscores at its ends.
    /// Each part is capped at 40 characters, and the id is appended unfiltered after an underscore
    /// unless it is empty. For example, a null prefix, number "A-101" and id "77" give
    /// "RoomShape_A_101_77", and a number of "--" with roomIdx 0 becomes "Room_1".
    /// </summary>
    public static string BuildGeneratedRoomFamilyName(string? prefix, string? roomNumber, string? roomIdStr, int roomIdx = 0)
    {
        string safePrefix = new(SafeText(string.IsNullOrEmpty(prefix) ? "RoomShape_" : prefix).Trim()
            .Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (string.IsNullOrEmpty(safePrefix))
            safePrefix = "RoomShape_";
        string safeNumber = new string(SafeText(roomNumber)
            .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        if (string.IsNullOrEmpty(safeNumber))
            safeNumber = $"Room_{roomIdx + 1}";
        string safeId = SafeText(roomIdStr);
        string prefixPart = safePrefix.Length > 40 ? safePrefix[..40] : safePrefix;
        string numberPart = safeNumber.Length > 40 ? safeNumber[..40] : safeNumber;
        return string.IsNullOrEmpty(safeId) ? prefixPart + numberPart : $"{prefixPart}{numberPart}_{safeId}";
    }

    /// <summary>
    /// Null or empty loops are skipped, but loop order and point order are kept. The origin is the
    /// smallest X, Y and Z taken separately across every point, so it need not be one of the
    /// points. For example, (5,2,1) and (7,4,3) give origin (5,2,1) and local points (0,0,0) and
    /// (2,2,2).
    /// </summary>
    public static (List<List<(double X, double Y, double Z)>> Loops, (double X, double Y, double Z) Origin)
        TranslateLoopPointsToOrigin(IEnumerable<IEnumerable<(double X, double Y, double Z)>>? loops)
    {
        if (loops is null)
            throw new ArgumentException("Room has no valid boundary loops");
        var loopPoints = new List<List<(double X, double Y, double Z)>>();
        var points = new List<(double X, double Y, double Z)>();
        foreach (var loop in loops)
        {
            if (loop is null)
                continue;
            var converted = loop.ToList();
            if (converted.Count == 0)
                continue;
            loopPoints.Add(converted);
            points.AddRange(converted);
        }
        if (points.Count == 0)
            throw new ArgumentException("Room has no valid boundary loops");
        double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), minZ = points.Min(p => p.Z);
        var origin = (minX, minY, minZ);
        var translated = new List<List<(double X, double Y, double Z)>>(loopPoints.Count);
        foreach (var loop in loopPoints)
        {
            var local = new List<(double X, double Y, double Z)>(loop.Count);
            foreach (var p in loop)
                local.Add((p.X - minX, p.Y - minY, p.Z - minZ));
            translated.Add(local);
        }
        return (translated, origin);
    }

    // ---- Pure department color and volumetric 3D plan helpers ----
    private static readonly (int R, int G, int B, string Hex)[] DepartmentColorPalette =
    {
        (56, 189, 248, "#38BDF8"), (52, 211, 153, "#34D399"), (251, 191, 36, "#FBBF24"),
        (167, 139, 250, "#A78BFA"), (248, 113, 113, "#F87171"), (244, 114, 182, "#F472B6"),
        (96, 165, 250, "#60A5FA"), (163, 230, 53, "#A3E635"),
    };

    /// <summary>
    /// Returns the fallback whenever PyText.Truthy rejects the value.
    /// </summary>
    private static object? Or(object? value, object? fallback) => PyText.Truthy(value) ? value : fallback;

    private static string SourceText(object? value, string fallback = "") => TurkishText.ToUnicode(Or(value, fallback), true);

    /// <summary>
    /// Throws on values it cannot convert, and callers catch only format, cast and overflow errors.
    /// </summary>
    private static double SourceFloat(object? value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// A blank department or a "-" both collapse into the "Unassigned" bucket.
    /// </summary>
    public static string DepartmentKey(IDictionary<string, object> record)
    {
        string value = SourceText(GetDictVal(record, "department"), "Unassigned").Trim();
        return value.Length == 0 || value == "-" ? "Unassigned" : value;
    }

    public static Dictionary<string, object?> ClassifyRoom3DDepartmentColorPalette(
        IEnumerable<IDictionary<string, object>>? roomRecords,
        double defaultHeightMm = 2700)
    {
        // The default height is converted from millimetres to metres, 0 means 2700 mm, and the
        // result is at least 0.1 m. For example, 3000 gives 3.0.
        double mean = Math.Max(0.1, (defaultHeightMm == 0 ? 2700 : defaultHeightMm) / 1000);
        var buckets = new SortedDictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var record in roomRecords ?? Enumerable.Empty<IDictionary<string, object>>())
        {
            if (record is null)
                continue;
            string department = DepartmentKey(record);
            // As in the plan summary, an unconvertible area or height adds nothing to the volume;
            // an area read before a failing height still adds to the area total.
            double area = 0;
            double height = 0;
            try
            {
                // Negative areas count as 0, and heights are raised to at least 0.1 m. A record
                // with an area of 20 and no height uses the default, so 2700 mm adds 54 m³.
                area = Math.Max(0, SourceFloat(Or(GetDictVal(record, "area_m2"), 0.0)));
                height = Math.Max(0.1, SourceFloat(Or(GetDictVal(record, "height_m"), mean)));
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
            }
            // Ordinal sorting fixes the bucket order by department name, which in turn fixes which
            // colour each department receives.
            if (!buckets.TryGetValue(department, out var bucket))
            {
                buckets[department] = bucket = new Dictionary<string, object?>
                {
                    ["department"] = department, ["room_count"] = 0, ["total_area_m2"] = 0.0, ["total_volume_m3"] = 0.0,
                };
            }
            bucket["room_count"] = (int)bucket["room_count"]! + 1;
            // Totals are rounded after every addition, so rounding error can build up across many
            // rooms in a bucket.
            bucket["total_area_m2"] = PyText.Round((double)bucket["total_area_m2"]! + area, 2);
            bucket["total_volume_m3"] = PyText.Round((double)bucket["total_volume_m3"]! + area * height, 2);
        }

        var rows = new List<Dictionary<string, object?>>();
        foreach (var bucket in buckets.Values)
        {
            // Colours cycle through the eight-entry palette, so the ninth department reuses the
            // first colour.
            var color = DepartmentColorPalette[rows.Count % DepartmentColorPalette.Length];
            bucket["rgb"] = new[] { color.R, color.G, color.B };
            bucket["hex_color"] = color.Hex;
            bucket["recommended_transparency_pct"] = 25;
            rows.Add(bucket);
        }
        return new Dictionary<string, object?> { ["department_count"] = rows.Count, ["departments"] = rows };
    }

    public static Dictionary<string, object?> SummarizeRoomTo3DVolumetricPlan(
        IEnumerable<IDictionary<string, object>>? roomRecords,
        double defaultHeightMm = 2700)
    {
        var records = (roomRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
        int ready = 0;
        double area = 0;
        double volume = 0;
        // Unlike the palette, the default height here has no 0.1 m floor, and neither area nor
        // height is clamped, so a negative area lowers both totals.
        double defaultHeight = Math.Max(0, (defaultHeightMm == 0 ? 2700 : defaultHeightMm) / 1000);
        var departments = new SortedSet<string>(StringComparer.Ordinal);
        var seenFamilies = new Dictionary<string, int>(StringComparer.Ordinal);
        var duplicateFamilies = new List<string>();
        foreach (var record in records)
        {
            // A missing status counts as "Ready". Any other text is counted as skipped.
            if (SourceText(GetDictVal(record, "status"), "Ready") == "Ready")
                ready++;
            string department = SourceText(GetDictVal(record, "department"), "").Trim();
            if (department.Length > 0 && department != "-")
                departments.Add(department);
            string family = SourceText(GetDictVal(record, "family_name"), "").Trim();
            if (family.Length > 0)
            {
                // A name is listed as a duplicate only once, when its second occurrence is seen,
                // however many times it repeats after that.
                seenFamilies[family] = seenFamilies.TryGetValue(family, out int count) ? count + 1 : 1;
                if (seenFamilies[family] == 2)
                    duplicateFamilies.Add(family);
            }
            try
            {
                double recordArea = SourceFloat(Or(GetDictVal(record, "area_m2"), 0.0));
                area += recordArea;
                double recordHeight = SourceFloat(Or(GetDictVal(record, "height_m"), defaultHeight));
                volume += recordArea * recordHeight;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
            }
        }
        // Totals are rounded only here, once, after all records have been added.
        return new Dictionary<string, object?>
        {
            ["total_rooms"] = records.Count,
            ["ready_count"] = ready,
            ["skipped_count"] = records.Count - ready,
            ["total_area_m2"] = PyText.Round(area, 2),
            ["estimated_volume_m3"] = PyText.Round(volume, 2),
            ["departments"] = departments.ToList(),
            ["duplicate_family_names"] = duplicateFamilies,
        };
    }

    public static string RenderRoomTo3DExtrusionGaugeSvg(IEnumerable<IDictionary<string, object>>? roomRecords = null, int departmentCount = 0)
    {
        var records = (roomRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
        int ready = records.Count(r => SourceText(GetDictVal(r, "status"), "Ready") == "Ready");
        // The bar fills a 296-unit track in proportion to ready rooms, clamped between 4 and 288
        // when at least one room is ready, and 0 otherwise. For example, 3 ready out of 4 gives
        // 222.
        int width = ready > 0 ? (int)Math.Max(4, Math.Min(288, PyText.Round((double)ready / Math.Max(1, records.Count) * 296, 0))) : 0;
        return "<svg viewBox='0 0 320 52' width='100%' height='52' xmlns='http://www.w3.org/2000/svg' style='background:#F8FAFC;border:1px solid #CBD5E1;border-radius:8px;display:block;margin-top:6px;'>"
            + $"<text x='12' y='16' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='#1763AB'>3B KÜTLE ÜRETİM ORANI (HAZIR: {ready} | ATLANAN: {records.Count - ready} | DEPARTMAN: {departmentCount})</text>"
            + $"<rect x='12' y='24' width='296' height='14' rx='4' fill='#E2E8F0'/><rect x='12' y='24' width='{width}' height='14' rx='4' fill='#1763AB'/></svg>";
    }

    /// <summary>
    /// Every row has the same seven columns. A missing status is written as "Ready" and any other
    /// missing value as an empty string.
    /// </summary>
    public static List<Dictionary<string, object>> ExportRoomTo3DCsvRows(IEnumerable<IDictionary<string, object>>? roomRecords)
    {
        return (roomRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Select(record =>
            new[] { "room_id", "room_number", "room_name", "department", "level_name", "family_name", "status" }
                .ToDictionary(key => key, key => (object)SourceText(GetDictVal(record, key), key == "status" ? "Ready" : ""), StringComparer.Ordinal)).ToList();
    }

    public static RoomTo3DDryRunSummary BuildDryRunSummary(
        IEnumerable<IDictionary<string, object>>? roomRecords,
        string creationMode = "family",
        string elementType = "generic",
        string prefix = "RoomShape_",
        bool overwriteConfirmed = false,
        double defaultHeightMm = 2700)
    {
        // Null records are removed here, before both helpers run, so both helpers count the same
        // set of records.
        var records = (roomRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Where(r => r is not null).ToList();
        var volume = SummarizeRoomTo3DVolumetricPlan(records, defaultHeightMm);
        var colors = ClassifyRoom3DDepartmentColorPalette(records, defaultHeightMm);
        // Ready rooms count as new shapes to create, and non-ready rooms count as conflicts with
        // existing shapes.
        int newCount = volume.TryGetValue("ready_count", out object? readyObj) && readyObj is not null
            ? Convert.ToInt32(readyObj, CultureInfo.InvariantCulture) : 0;
        int existingConflictCount = volume.TryGetValue("skipped_count", out object? skipObj) && skipObj is not null
            ? Convert.ToInt32(skipObj, CultureInfo.InvariantCulture) : 0;
        double totalArea = volume.TryGetValue("total_area_m2", out object? areaObj) && areaObj is not null
            ? Convert.ToDouble(areaObj, CultureInfo.InvariantCulture) : 0;
        double estimatedVolume = volume.TryGetValue("estimated_volume_m3", out object? volObj) && volObj is not null
            ? Convert.ToDouble(volObj, CultureInfo.InvariantCulture) : 0;
        int departmentCount = colors.TryGetValue("department_count", out object? cnt) && cnt is not null
            ? Convert.ToInt32(cnt, CultureInfo.InvariantCulture) : 0;
        List<string> duplicateFamilies = volume.TryGetValue("duplicate_family_names", out object? d) && d is List<string> dl
            ? dl : new List<string>();
        // Blank text options fall back to their defaults. The overwrite flag moves every conflict
        // between the overwrite and skipped counts, so 5 records with 3 ready give 3 new and 2
        // conflicts, which become 2 overwrites when confirmed or 2 skips when not.
        return new RoomTo3DDryRunSummary
        {
            CreationMode = string.IsNullOrWhiteSpace(creationMode) ? "family" : creationMode.Trim(),
            ElementType = string.IsNullOrWhiteSpace(elementType) ? "generic" : elementType.Trim(),
            Prefix = string.IsNullOrWhiteSpace(prefix) ? "RoomShape_" : prefix.Trim(),
            OverwriteConfirmed = overwriteConfirmed,
            TotalRooms = records.Count,
            NewToCreateCount = newCount,
            ExistingConflictCount = existingConflictCount,
            OverwriteCount = overwriteConfirmed ? existingConflictCount : 0,
            SkippedConflictCount = overwriteConfirmed ? 0 : existingConflictCount,
            TotalAreaM2 = totalArea,
            EstimatedVolumeM3 = estimatedVolume,
            DepartmentCount = departmentCount,
            DuplicateFamilyNames = duplicateFamilies,
        };
    }
}

/// <summary>
/// Plain result record filled by BuildDryRunSummary, and its defaults match that method's
/// fallbacks.
/// </summary>
public sealed class RoomTo3DDryRunSummary
{
    public bool OverwriteConfirmed { get; init; }
    public int TotalRooms { get; init; }
    public int NewToCreateCount { get; init; }
    public int ExistingConflictCount { get; init; }
    public int OverwriteCount { get; init; }
    public int SkippedConflictCount { get; init; }
    public double TotalAreaM2 { get; init; }
    public double EstimatedVolumeM3 { get; init; }
    public int DepartmentCount { get; init; }
    public string CreationMode { get; init; } = "family";
    public string ElementType { get; init; } = "generic";
    public string Prefix { get; init; } = "RoomShape_";
    public IReadOnlyList<string> DuplicateFamilyNames { get; init; } = Array.Empty<string>();
}
