/*
 * Turns measured walls, whose areas are in ft², into everything the wall area tool shows or writes
 * out. SerializeWallAreaStudioPayload is the hub: it builds per-wall rows, KPI totals, a masonry
 * takeoff and a donut SVG, and both the Excel export and the studio page render from its rows
 * instead of recomputing them. BuildParameterWriteDryRunPlan compares each wall's chosen metric
 * with its current parameter value, and RenderDryRunPanelHtml draws that plan into the page's
 * Dry-Run container. The page script posts its control values to the host, with checked_wall_ids
 * only when some rows are unchecked, and TryParseExplicitWallSelection reads that list back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallAreaCalculator;

/// <summary>
/// The Revit-free part of the wall area tool: the measurement record, unit handling, the BOQ
/// takeoff payload behind the studio page and the reports, the Dry-Run plan and the exports.
/// Areas are in ft² (Revit internal units) unless a name says m².
/// </summary>
public static class WallAreaMath
{
    /// <summary>
    /// Exact ft² to m² factor: 10 ft² is 0.9290304 m².
    /// </summary>
    private const double SqFtToSqM = 0.09290304;
    // A wall whose openings take more than this share of its gross area is flagged "high void".
    private const double HighVoidRatioPct = 30.0;

    /// <summary>One measured wall. Cut and WithoutInserts are null when the insert probe failed.</summary>
    public sealed class WallMeasurementResult
    {
        /// <summary>
        /// Typed object, so the record carries the wall without any Revit type in this file.
        /// </summary>
        public object WallElement { get; set; }
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string LevelName { get; set; } = string.Empty;
        public double Net { get; set; }
        public double? Cut { get; set; }
        /// <summary>
        /// When absent, the payload derives gross as Net + Cut while the classic CSV prints N/A.
        /// </summary>
        public double? WithoutInserts { get; set; }
        /// <summary>
        /// Copied to the payload's exact flag and the Yes/No Exact export column.
        /// </summary>
        public bool ExactProbe { get; set; }
        /// <summary>
        /// Drives the openings-first sort, walls_with_openings_count and total_insert_count.
        /// </summary>
        public int InsertCount { get; set; }
        public List<long> InsertIds { get; set; } = new();
        public string Note { get; set; } = string.Empty;
        public double WidthMm { get; set; }
        public int LayersCount { get; set; }
        public bool IsStructural { get; set; }
    }

    // ---------------------------------------------------------------- values and units

    public static double ToDouble(object value, double fallback)
    {
        // Booleans are refused rather than read as 0 or 1.
        if (value == null || value is bool) return fallback;
        try
        {
            // Text may use a comma decimal: " 1,5 " becomes 1.5; a grouped "1,234.5" turns into
            // "1.234.5", fails to parse and yields fallback.
            double d = value is string s
                ? double.Parse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)
                : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // NaN and infinities never escape; they return fallback like a parse failure.
            return double.IsNaN(d) || double.IsInfinity(d) ? fallback : d;
        }
        catch (Exception) { return fallback; }
    }

    public static long ToLong(object value, long fallback)
    {
        double d = ToDouble(value, double.NaN);
        // Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2; non-numbers and values beyond
        // the long range give fallback.
        return double.IsNaN(d) || d > long.MaxValue || d < long.MinValue ? fallback : (long)Math.Truncate(d);
    }

    public static string HtmlEscape(object value) => PyText.HtmlEscape(TurkishText.ToUnicode(value), true);

    /// <summary>"m2", "ft2", "in2" or "auto" (common spellings accepted); anything else is "auto".</summary>
    public static string NormalizeDisplayUnit(string raw)
    {
        // The squared sign, caret and spaces are stripped after lower-casing, so "M²", "m^2" and
        // "sq ft" read as m2, m2 and ft2.
        string u = (raw ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("^", string.Empty).Replace(" ", string.Empty);
        return u switch
        {
            "m2" or "sqm" or "sq_m" => "m2",
            "ft2" or "sqft" or "sq_ft" => "ft2",
            "in2" or "sqin" or "sq_in" => "in2",
            _ => "auto",
        };
    }

    // "auto" follows the project's area unit; an unknown project unit reads as m².
    public static string ResolveEffectiveDisplayUnit(string displayUnit, string projectUnitMode)
    {
        // E.g. ("auto", "ft²") gives ft2 and ("auto", null) gives m2; an explicit unit ignores the
        // project unit.
        string unit = NormalizeDisplayUnit(displayUnit);
        if (unit != "auto") return unit;
        string project = NormalizeDisplayUnit(projectUnitMode);
        return project == "auto" ? "m2" : project;
    }

    /// <summary>
    /// Anything that does not normalize to ft2 or in2, auto included, shows as m².
    /// </summary>
    public static string GetAreaUnitSymbol(string unit) => NormalizeDisplayUnit(unit) switch
    {
        "ft2" => "ft²",
        "in2" => "in²",
        _ => "m²",
    };

    /// <summary>
    /// Auto and unknown units convert to m², matching the symbol above: 10 ft² is 1440 in² or about
    /// 0.929 m².
    /// </summary>
    public static double ConvertSqFtToDisplayUnit(double sqft, string unit) => NormalizeDisplayUnit(unit) switch
    {
        "ft2" => sqft,
        "in2" => sqft * 144.0,
        _ => sqft * SqFtToSqM,
    };

    /// <summary>
    /// Invariant N2 with group separators: 1000 ft² in m2 gives "92.90 m²", 20000 ft² in ft2 gives
    /// "20,000.00 ft²".
    /// </summary>
    public static string FormatAreaInDisplayUnit(double sqft, string unit) =>
        ConvertSqFtToDisplayUnit(sqft, unit).ToString("N2", CultureInfo.InvariantCulture) + " " + GetAreaUnitSymbol(unit);

    // Two areas within this of each other count as equal: 1e-6 ft² or one millionth of the area.
    public static double GetAreaTolerance(double area) => Math.Max(1e-6, Math.Abs(area) * 1e-6);

    /// <summary>
    /// A tiny negative inside the tolerance is clamped to 0: -1e-7 passes against a 1e-6 tolerance
    /// and returns 0, while -0.01 throws.
    /// </summary>
    public static double ValidateFiniteArea(double area, string label)
    {
        if (double.IsNaN(area) || double.IsInfinity(area)) throw new InvalidOperationException(label + " is not a finite number.");
        if (area < -GetAreaTolerance(area)) throw new InvalidOperationException(label + " is negative.");
        return Math.Max(0d, area);
    }

    // ---------------------------------------------------------------- parameters

    /// <summary>
    /// "area" for a writable Double parameter whose spec is an area, "text" for a writable String
    /// parameter, null for everything else (read-only ones included).
    /// </summary>
    public static string ClassifyParameterKind(string storageName, object dataType, bool readOnly)
    {
        // A read-only parameter is rejected before its type is looked at; a String parameter is
        // text whatever its data type, and a Double qualifies only when the data type text
        // contains "area".
        if (readOnly) return null;
        string storage = (storageName ?? string.Empty).Trim();
        if (string.Equals(storage, "String", StringComparison.OrdinalIgnoreCase)) return "text";
        string spec = TurkishText.ToUnicode(dataType).ToLowerInvariant();
        if (string.Equals(storage, "Double", StringComparison.OrdinalIgnoreCase) && spec.Contains("area")) return "area";
        return null;
    }

    /// <summary>
    /// The choices every wall offers with the same key and kind, sorted. A wall that offers one key
    /// twice (ambiguous) drops that key.
    /// </summary>
    public static List<AreaParameterChoiceInfo> IntersectCommonParameterChoices(IEnumerable<IReadOnlyList<AreaParameterChoiceInfo>> lists)
    {
        // Null until the first list arrives, so the first wall's unique keys seed the set and each
        // later wall can only narrow it.
        Dictionary<(string, string), AreaParameterChoiceInfo> common = null;
        foreach (var list in lists ?? Enumerable.Empty<IReadOnlyList<AreaParameterChoiceInfo>>())
        {
            // A null list counts as offering nothing, which empties the intersection.
            var local = (list ?? Array.Empty<AreaParameterChoiceInfo>()).Where(c => c != null)
                .GroupBy(c => c.Key).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First());
            // A key survives only if the next wall has it with the same Kind: wall A offering X as
            // area and Y as text, wall B X as area and Y as area, leaves only X. The instance kept
            // is the first wall's.
            common = common == null
                ? local
                : common.Where(kv => local.TryGetValue(kv.Key, out var other) && other.Kind == kv.Value.Kind).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        // No lists at all give an empty result; the sort uses AreaParameterChoiceInfo's own
        // ordering.
        var result = common?.Values.ToList() ?? new List<AreaParameterChoiceInfo>();
        result.Sort();
        return result;
    }

    /// <summary>
    /// True when the wall read after the rollback is the one probed: same id, same UniqueId (when
    /// both are known) and the same net area within tolerance.
    /// </summary>
    public static bool IsHostRestoredAfterRollback(long expectedId, long liveId, string expectedUniqueId, string liveUniqueId, double expectedNet, double liveNet)
    {
        if (expectedId != liveId) return false;
        // UniqueIds are compared only when both are non-empty, so a missing one cannot fail the
        // check by itself.
        if (!string.IsNullOrEmpty(expectedUniqueId) && !string.IsNullOrEmpty(liveUniqueId) && !string.Equals(expectedUniqueId, liveUniqueId, StringComparison.Ordinal)) return false;
        // Net areas compare within the tolerance of the expected area: 100 ft² allows 0.0001 ft²
        // of difference.
        return Math.Abs(expectedNet - liveNet) <= GetAreaTolerance(expectedNet);
    }

    // Walls with openings first (most openings first), then by name and id.
    public static List<WallMeasurementResult> SortMeasurementsOpeningsFirst(IEnumerable<WallMeasurementResult> measurements) =>
        (measurements ?? Enumerable.Empty<WallMeasurementResult>()).Where(m => m != null)
            .OrderByDescending(m => m.InsertCount > 0).ThenByDescending(m => m.InsertCount)
            .ThenBy(m => TurkishText.TrFold(m.Name), StringComparer.Ordinal).ThenBy(m => m.Id).ToList();

    /// <summary>
    /// Reads the checked table rows from "checked_wall_ids" (a list or a comma/space separated
    /// text). Returns false when the key is absent; emptyExplicit is true when it is present but
    /// names no wall.
    /// </summary>
    public static bool TryParseExplicitWallSelection(IDictionary<string, object> payload, out HashSet<long> ids, out bool emptyExplicit)
    {
        ids = new HashSet<long>();
        emptyExplicit = false;
        // An absent key means no explicit selection; the page script leaves the key out when every
        // row is checked.
        if (payload == null || !payload.TryGetValue("checked_wall_ids", out var raw)) return false;
        // Text is split on commas, semicolons, pipes and whitespace; a string is tested first
        // since it is itself enumerable. Any other non-list value is taken as one item, and null
        // as no items.
        IEnumerable items = raw is string text
            ? text.Split(new[] { ',', ';', ' ', '\n', '\r', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries)
            : raw as IEnumerable ?? (raw == null ? Array.Empty<object>() : new[] { raw });
        foreach (var item in items)
        {
            // Items that are not numbers, or are zero or negative, are dropped: "12, 15;abc" gives
            // {12, 15}.
            long id = ToLong(item, -1L);
            if (id > 0) ids.Add(id);
        }
        // A list that is empty or names only invalid ids is explicit yet empty, as when the user
        // unchecks every row.
        emptyExplicit = ids.Count == 0;
        return true;
    }

    /// <summary>
    /// An explicit path gets the extension when it lacks one; a folder or an empty path gets
    /// "stem_yyyyMMdd_HHmmss.ext" (an empty path in the user's exports folder).
    /// </summary>
    public static string ResolveStudioExportPath(string path, string extension, string stem, DateTime started)
    {
        // A leading dot is trimmed, so "xlsx" and ".xlsx" both give ".xlsx"; a null extension
        // gives ".csv".
        string ext = "." + (extension ?? "csv").Trim().TrimStart('.');
        // The generated name is the stem, an underscore, the start time as yyyyMMdd_HHmmss and the
        // extension.
        string fileName = stem + "_" + started.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ext;
        string p = (path ?? string.Empty).Trim();
        if (p.Length == 0) return Path.Combine(UserConfig.UserDirectory("exports"), fileName);
        // An existing folder, or a path ending in a slash or backslash, receives the generated
        // name inside it; this check comes first, so a folder whose name holds a dot is still
        // treated as a folder.
        if (Directory.Exists(p) || p.EndsWith("/") || p.EndsWith("\\")) return Path.Combine(p, fileName);
        // Otherwise the path is a file: "report" becomes "report.csv" and "report.txt" keeps its
        // own extension.
        return string.IsNullOrEmpty(Path.GetExtension(p)) ? p + ext : p;
    }

    // ---------------------------------------------------------------- takeoff payload

    private static double Area(WallMeasurementResult m, bool useGross) => useGross ? (m.WithoutInserts ?? m.Net) : m.Net;

    /// <summary>
    /// The per-wall BOQ of one area (m²): blocks per m² from the block face plus joint, +5% waste
    /// (rounded up); mortar = wall volume less the blocks' volume; plaster and paint on both faces.
    /// </summary>
    private static (long Blocks, double Mortar, double Plaster, double Paint) Takeoff(double areaM2, double blockLengthMm, double blockHeightMm, double wallThicknessMm, double mortarJointMm, double plasterThicknessMm)
    {
        // Face area of one block plus one joint in m²: 390 × 190 mm blocks with 10 mm joints give
        // 0.40 × 0.20 = 0.08 m², i.e. 12.5 blocks per m². The 1e-9 floor keeps zero dimensions
        // from dividing by zero.
        double face = Math.Max(1e-9, (blockLengthMm + mortarJointMm) / 1000.0 * ((blockHeightMm + mortarJointMm) / 1000.0));
        double netBlocks = areaM2 / face;
        double blockVolume = blockLengthMm * blockHeightMm * wallThicknessMm / 1e9;
        // Mortar fills the wall volume the blocks leave: 10 m² at 200 mm thick is 2.0 m³, less 125
        // blocks × 0.01482 m³, giving 0.1475 m³; it is clamped at 0 when the blocks would exceed
        // the wall.
        double mortar = Math.Max(0d, areaM2 * wallThicknessMm / 1000.0 - netBlocks * blockVolume);
        // Waste adds 5% before rounding up: 125 × 1.05 = 131.25 gives 132 blocks, and the 1e-9
        // keeps a product a hair above a whole number from gaining an extra block. Plaster and
        // paint double the area for two faces: 10 m² with 20 mm plaster gives 0.4 m³ and 20 m² of
        // paint.
        return ((long)Math.Ceiling(netBlocks * 1.05 - 1e-9), mortar, areaM2 * 2.0 * plasterThicknessMm / 1000.0, areaM2 * 2.0);
    }

    /// <summary>
    /// The payload the studio page and the printable report read: "rows" (one per wall), "kpis",
    /// "deduction_svg" and the parameter list. rows may hold WallMeasurementResult items; others
    /// are skipped. The area texts use the formatter when the display unit is "auto" and one is
    /// given, else the display unit.
    /// </summary>
    public static Dictionary<string, object> SerializeWallAreaStudioPayload(
        IEnumerable<object> rows,
        string statusMessage,
        IEnumerable<AreaParameterChoiceInfo> parameterChoices,
        string selectedParamLabel,
        bool useGrossArea,
        Func<double, string> formatAreaFromSqFt,
        double blockLengthMm,
        double blockHeightMm,
        double wallThicknessMm,
        double mortarJointMm,
        double plasterThicknessMm,
        string selectedParamKey,
        string lang = "tr",
        string displayUnit = "auto",
        string projectUnitMode = "m2")
    {
        bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        string unit = ResolveEffectiveDisplayUnit(displayUnit, projectUnitMode);
        // The caller's formatter is used only when the display unit normalizes to auto; an
        // explicit unit, or no formatter, formats with the resolved unit instead.
        Func<double, string> fmt = formatAreaFromSqFt != null && NormalizeDisplayUnit(displayUnit) == "auto"
            ? formatAreaFromSqFt
            : sqft => FormatAreaInDisplayUnit(sqft, unit);
        // Items of any other type are skipped, so they add to no row or total.
        var measurements = (rows ?? Enumerable.Empty<object>()).OfType<WallMeasurementResult>().ToList();
        var outRows = new List<Dictionary<string, object>>();
        double totalNet = 0, totalCut = 0, totalGross = 0, voidSum = 0, mortar = 0, plaster = 0, paint = 0;
        long blocks = 0;
        int withOpenings = 0, inserts = 0, highVoid = 0;
        foreach (var m in measurements)
        {
            // A missing cut counts as 0 and a missing gross as Net + cut: a wall with Net 70 and
            // Cut 30 ft² gets gross 100 and a 30% void share.
            double cut = m.Cut ?? 0d, gross = m.WithoutInserts ?? m.Net + cut;
            double voidPct = gross > 0 ? cut / gross * 100.0 : 0d;
            // The takeoff uses gross, or Net when gross is missing, only when useGrossArea is set,
            // and converts it to m² first.
            var boq = Takeoff(Area(m, useGrossArea) * SqFtToSqM, blockLengthMm, blockHeightMm, wallThicknessMm, mortarJointMm, plasterThicknessMm);
            totalNet += m.Net; totalCut += cut; totalGross += gross; voidSum += voidPct;
            blocks += boq.Blocks; mortar += boq.Mortar; plaster += boq.Plaster; paint += boq.Paint;
            if (m.InsertCount > 0) withOpenings++;
            inserts += m.InsertCount;
            // High void is strictly above 30%, so the 70/30 wall above is not counted.
            if (voidPct > HighVoidRatioPct) highVoid++;
            // Raw ft² values and rounded m² copies travel side by side; cut_str and gross_str read
            // N/A when the probe gave no value, even though the numeric fields hold 0 or the
            // derived gross.
            outRows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = m.Id,
                ["wid_label"] = $"{m.Name} ({m.Id.ToString(CultureInfo.InvariantCulture)})",
                ["name"] = m.Name,
                ["wall_type"] = m.TypeName,
                ["level_name"] = m.LevelName,
                ["net_sqft"] = m.Net,
                ["cut_sqft"] = cut,
                ["gross_sqft"] = gross,
                ["net_m2"] = Math.Round(m.Net * SqFtToSqM, 4),
                ["cut_m2"] = Math.Round(cut * SqFtToSqM, 4),
                ["gross_m2"] = Math.Round(gross * SqFtToSqM, 4),
                ["net_str"] = fmt(m.Net),
                ["cut_str"] = m.Cut.HasValue ? fmt(cut) : "N/A",
                ["gross_str"] = m.WithoutInserts.HasValue ? fmt(gross) : "N/A",
                ["void_ratio_pct"] = Math.Round(voidPct, 2),
                ["insert_count"] = m.InsertCount,
                ["exact"] = m.ExactProbe,
                ["blocks"] = boq.Blocks,
                ["mortar"] = Math.Round(boq.Mortar, 4),
                ["plaster"] = Math.Round(boq.Plaster, 4),
                ["paint"] = Math.Round(boq.Paint, 3),
                ["note"] = m.Note ?? string.Empty,
            });
        }
        // average_void_ratio_pct is the plain mean of the per-wall percentages, not total cut over
        // total gross: walls at 10% and 50% average 30% whatever their sizes. An empty list
        // reports 0.
        var kpis = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["wall_count"] = measurements.Count,
            ["walls_with_openings_count"] = withOpenings,
            ["total_insert_count"] = inserts,
            ["high_void_wall_count"] = highVoid,
            ["total_net_m2"] = Math.Round(totalNet * SqFtToSqM, 4),
            ["total_cut_m2"] = Math.Round(totalCut * SqFtToSqM, 4),
            ["total_gross_m2"] = Math.Round(totalGross * SqFtToSqM, 4),
            ["total_net_disp"] = fmt(totalNet),
            ["total_cut_disp"] = fmt(totalCut),
            ["total_gross_disp"] = fmt(totalGross),
            ["average_void_ratio_pct"] = measurements.Count > 0 ? Math.Round(voidSum / measurements.Count, 2) : 0d,
            ["total_masonry_blocks"] = blocks,
            ["total_laying_mortar_m3"] = Math.Round(mortar, 4),
            ["total_double_sided_plaster_m3"] = Math.Round(plaster, 4),
            ["total_double_sided_paint_m2"] = Math.Round(paint, 3),
        };
        var choices = (parameterChoices ?? Enumerable.Empty<AreaParameterChoiceInfo>()).ToList();
        // parameter_options is ready-made option HTML marking the choice whose config key equals
        // selectedParamKey; the page script puts it straight into its parameter select.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["tool"] = "wall_area",
            ["status_message"] = statusMessage ?? string.Empty,
            ["rows"] = outRows,
            ["kpis"] = kpis,
            ["deduction_svg"] = RenderDeductionDonutSvg(totalNet, totalCut, isEn),
            ["parameter_choices"] = choices.Select(c => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["key"] = c.ConfigKey, ["name"] = c.Name, ["kind"] = c.Kind, ["label"] = c.Label,
            }).ToList(),
            ["parameter_options"] = string.Concat(choices.Select(c =>
                $"<option value='{HtmlEscape(c.ConfigKey)}'{(c.ConfigKey == selectedParamKey ? " selected" : string.Empty)}>{HtmlEscape(c.Label)}</option>")),
            ["selected_param_key"] = selectedParamKey ?? string.Empty,
            ["selected_param_label"] = selectedParamLabel ?? string.Empty,
            ["display_unit"] = unit,
            ["use_gross_area"] = useGrossArea,
        };
    }

    // A two-part ring: net area and opening cut, with their shares.
    private static string RenderDeductionDonutSvg(double net, double cut, bool isEn)
    {
        // An empty total draws the ring as 100% net.
        double total = net + cut;
        double cutShare = total > 0 ? cut / total : 0d;
        // The circumference sets the dash length: r 40 gives about 251.33, so a 30% cut share
        // draws an arc of about 75.4.
        const double r = 40, c = 2 * Math.PI * r;
        string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        // The first circle is the full net ring; the second draws only the cut arc, its gap a
        // whole circumference so the dash does not repeat, rotated -90° to start at the top.
        return $"<svg viewBox='0 0 220 110' width='100%' height='110' role='img'><circle cx='55' cy='55' r='{F(r)}' fill='none' stroke='#1763AB' stroke-width='16'/>"
            + $"<circle cx='55' cy='55' r='{F(r)}' fill='none' stroke='#D97706' stroke-width='16' stroke-dasharray='{F(c * cutShare)} {F(c)}' transform='rotate(-90 55 55)'/>"
            + $"<text x='110' y='45' font-size='12' fill='currentColor'>{(isEn ? "Net" : "Net")}: {F((1 - cutShare) * 100)}%</text>"
            + $"<text x='110' y='70' font-size='12' fill='currentColor'>{(isEn ? "Cut" : "Minha")}: {F(cutShare * 100)}%</text></svg>";
    }

    /// <summary>Level and type subtotals of the payload rows, largest net area first.</summary>
    public static (List<Dictionary<string, object>>, List<Dictionary<string, object>>) BuildLevelAndTypeBreakdown(IEnumerable<Dictionary<string, object>> rows)
    {
        // Rows are grouped by the trimmed text of the key, blanks under "-", and missing or
        // unreadable areas add 0. Groups sort by rounded net m² descending, ties by name.
        List<Dictionary<string, object>> By(string key) => (rows ?? Enumerable.Empty<Dictionary<string, object>>())
            .GroupBy(r => { var n = TurkishText.ToUnicode(r.TryGetValue(key, out var v) ? v : null).Trim(); return n.Length == 0 ? "-" : n; })
            .Select(g => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["name"] = g.Key,
                ["wall_count"] = g.Count(),
                ["net_sqft"] = g.Sum(r => ToDouble(r.TryGetValue("net_sqft", out var v) ? v : null, 0d)),
                ["cut_sqft"] = g.Sum(r => ToDouble(r.TryGetValue("cut_sqft", out var v) ? v : null, 0d)),
                ["net_m2"] = Math.Round(g.Sum(r => ToDouble(r.TryGetValue("net_m2", out var v) ? v : null, 0d)), 4),
                ["cut_m2"] = Math.Round(g.Sum(r => ToDouble(r.TryGetValue("cut_m2", out var v) ? v : null, 0d)), 4),
            })
            .OrderByDescending(g => (double)g["net_m2"]).ThenBy(g => (string)g["name"], StringComparer.Ordinal).ToList();
        // Returns the level breakdown first and the wall type breakdown second.
        return (By("level_name"), By("wall_type"));
    }

    /// <summary>
    /// Column order of the export; each name matches a row key built below.
    /// </summary>
    private static readonly string[] ExportHeaders =
    {
        "Wall ID", "Wall", "Type", "Level", "Net Area", "Cut Area", "Gross Area", "Unit", "Void %", "Openings", "Exact",
        "Blocks", "Mortar (m3)", "Plaster (m3)", "Paint (m2)", "Note",
    };

    /// <summary>The CSV/Excel sheet: one row per wall with its areas in the display unit and its BOQ.</summary>
    public static Dictionary<string, object> BuildStudioExportReport(
        IEnumerable<WallMeasurementResult> measurements,
        bool useGrossArea,
        double blockLengthMm,
        double blockHeightMm,
        double wallThicknessMm,
        double mortarJointMm,
        double plasterThicknessMm,
        Func<double, string> formatAreaFromSqFt,
        string displayUnit,
        string projectUnitMode)
    {
        string unit = ResolveEffectiveDisplayUnit(displayUnit, projectUnitMode);
        // The rows go through the studio payload in English with no parameter data, so export
        // figures and BOQ are computed the same way as on the page.
        var payload = SerializeWallAreaStudioPayload(measurements?.Cast<object>(), string.Empty, null, string.Empty, useGrossArea, formatAreaFromSqFt,
            blockLengthMm, blockHeightMm, wallThicknessMm, mortarJointMm, plasterThicknessMm, string.Empty, "en", displayUnit, projectUnitMode);
        // Areas are converted from the payload's ft² values into the resolved unit and rounded to
        // 4 places, so the export holds numbers rather than formatted text.
        double Shown(object sqft) => Math.Round(ConvertSqFtToDisplayUnit(ToDouble(sqft, 0d), unit), 4);
        var rows = ((List<Dictionary<string, object>>)payload["rows"]).Select(r => new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["Wall ID"] = r["id"], ["Wall"] = r["name"], ["Type"] = r["wall_type"], ["Level"] = r["level_name"],
            ["Net Area"] = Shown(r["net_sqft"]), ["Cut Area"] = Shown(r["cut_sqft"]), ["Gross Area"] = Shown(r["gross_sqft"]),
            ["Unit"] = GetAreaUnitSymbol(unit), ["Void %"] = r["void_ratio_pct"], ["Openings"] = r["insert_count"], ["Exact"] = (bool)r["exact"] ? "Yes" : "No",
            ["Blocks"] = r["blocks"], ["Mortar (m3)"] = r["mortar"], ["Plaster (m3)"] = r["plaster"], ["Paint (m2)"] = r["paint"], ["Note"] = r["note"],
        }).ToList();
        // numeric_columns names the columns holding numbers; Wall, Type, Level, Unit, Exact and
        // Note stay text.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["title"] = "Wall Areas",
            ["sheet_name"] = "Wall Areas",
            ["headers"] = ExportHeaders.ToList(),
            ["rows"] = rows,
            ["numeric_columns"] = new List<string> { "Wall ID", "Net Area", "Cut Area", "Gross Area", "Void %", "Openings", "Blocks", "Mortar (m3)", "Plaster (m3)", "Paint (m2)" },
        };
    }

    /// <summary>The classic window's CSV: id, name, net, cut, gross and void share (formatted).</summary>
    public static string FormatClassicCsvContent(IEnumerable<WallMeasurementResult> measurements, Func<double, string> format)
    {
        // Each text cell is quoted with inner quotes doubled: He said "hi" becomes "He said
        // ""hi""". The id and void share are written bare, and rows end with CRLF.
        string Cell(string s) => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("Wall ID,Name,Net Area,Cut Area,Gross Area,Void %,Note\r\n");
        foreach (var m in measurements ?? Enumerable.Empty<WallMeasurementResult>())
        {
            // Gross here is only WithoutInserts; unlike the payload it is not rebuilt from Net +
            // Cut, so a wall without it prints N/A and 0.0%.
            double gross = m.WithoutInserts ?? 0d;
            // The void share has one decimal: cut 30 of gross 120 gives 25.0%.
            string pct = m.Cut.HasValue && gross > 0 ? (m.Cut.Value / gross * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%" : "0.0%";
            sb.Append(m.Id.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Cell(m.Name)).Append(',')
              .Append(Cell(format(m.Net))).Append(',').Append(Cell(m.Cut.HasValue ? format(m.Cut.Value) : "N/A")).Append(',')
              .Append(Cell(m.WithoutInserts.HasValue ? format(gross) : "N/A")).Append(',').Append(pct).Append(',').Append(Cell(m.Note)).Append("\r\n");
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- Dry-Run

    /// <summary>
    /// Before/after rows for writing the metric into the chosen parameter, without touching the
    /// model: "update" when the value would change, "unchanged" when it already holds it (area
    /// values within tolerance, text exactly), "unavailable" when the wall has no current value
    /// read or the metric was not measured.
    /// </summary>
    public static Dictionary<string, object> BuildParameterWriteDryRunPlan(
        IEnumerable<WallMeasurementResult> measurements,
        AreaParameterChoiceInfo choice,
        string metric,
        IDictionary<long, object> currentByWall,
        Func<double, string> format,
        string lang = "tr")
    {
        bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        var rows = new List<Dictionary<string, object>>();
        int update = 0, unchanged = 0, unavailable = 0;
        foreach (var m in measurements ?? Enumerable.Empty<WallMeasurementResult>())
        {
            // metric "cut" and "without_inserts" pick those values; any other text, null included,
            // uses Net.
            double? target = metric == "cut" ? m.Cut : metric == "without_inserts" ? m.WithoutInserts : m.Net;
            object current = null;
            // A wall absent from currentByWall is unavailable, but a stored null counts as present
            // and then compares as different, giving update.
            bool hasCurrent = currentByWall != null && currentByWall.TryGetValue(m.Id, out current);
            string status;
            object after = null;
            if (!target.HasValue || !hasCurrent || choice == null)
            {
                status = "unavailable";
                unavailable++;
            }
            else
            {
                bool same;
                // Area parameters compare numerically and plan the raw ft² value; text parameters
                // compare the formatted string exactly.
                if (choice.Kind == "area")
                {
                    after = target.Value;
                    // Equal within the target's tolerance: a current 12.0000001 against 12 ft² is
                    // unchanged. The current value must be a boxed double; any other type means
                    // update.
                    same = current is double d && Math.Abs(d - target.Value) <= GetAreaTolerance(target.Value);
                }
                else
                {
                    after = format(target.Value) ?? string.Empty;
                    same = current is string s && string.Equals(s, (string)after, StringComparison.Ordinal);
                }
                status = same ? "unchanged" : "update";
                if (same) unchanged++; else update++;
            }
            rows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["wall_id"] = m.Id,
                ["name"] = m.Name,
                ["before"] = current is double cd && choice?.Kind == "area" ? format(cd) : TurkishText.ToUnicode(current),
                ["after"] = after is double ad ? format(ad) : TurkishText.ToUnicode(after),
                ["status"] = status,
            });
        }
        // Each wall gets one status, so the three counts add up to the number of walls.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["parameter"] = choice?.Name ?? string.Empty,
            ["parameter_key"] = choice?.ConfigKey ?? string.Empty,
            ["kind"] = choice?.Kind ?? string.Empty,
            ["metric"] = metric ?? "net",
            ["title"] = isEn ? "Parameter write Dry-Run" : "Parametre yazımı Dry-Run",
            ["rows"] = rows,
            ["will_update_count"] = update,
            ["unchanged_count"] = unchanged,
            ["unavailable_count"] = unavailable,
        };
    }

    public static string RenderDryRunPanelHtml(IDictionary<string, object> plan, bool isEn)
    {
        // A null plan renders nothing, so callers may pass an absent plan directly.
        if (plan == null) return string.Empty;
        string T(string tr, string en) => isEn ? en : tr;
        // The counts are read with ToLong, so a missing or non-numeric count shows as 0.
        var sb = new StringBuilder("<div class='wa-dryrun'><h3>")
            .Append(HtmlEscape(T("Dry-Run: ", "Dry-Run: ") + TurkishText.ToUnicode(plan.TryGetValue("parameter", out var p) ? p : null)))
            .Append("</h3><p>")
            .Append(HtmlEscape(string.Format(CultureInfo.InvariantCulture, T("{0} güncellenecek, {1} aynı, {2} atlanacak", "{0} to update, {1} unchanged, {2} unavailable"),
                ToLong(plan.TryGetValue("will_update_count", out var u) ? u : null, 0), ToLong(plan.TryGetValue("unchanged_count", out var c) ? c : null, 0), ToLong(plan.TryGetValue("unavailable_count", out var n) ? n : null, 0))))
            .Append("</p><table><thead><tr><th>ID</th><th>").Append(HtmlEscape(T("Duvar", "Wall"))).Append("</th><th>").Append(HtmlEscape(T("Önce", "Before")))
            .Append("</th><th>").Append(HtmlEscape(T("Sonra", "After"))).Append("</th><th>").Append(HtmlEscape(T("Durum", "Status"))).Append("</th></tr></thead><tbody>");
        // Rows that are not dictionaries are skipped, and every cell passes through HtmlEscape.
        if (plan.TryGetValue("rows", out var rows) && rows is IEnumerable list)
        {
            foreach (var row in list.OfType<IDictionary<string, object>>())
            {
                sb.Append("<tr>");
                foreach (var key in new[] { "wall_id", "name", "before", "after", "status" })
                    sb.Append("<td>").Append(HtmlEscape(row.TryGetValue(key, out var v) ? v : null)).Append("</td>");
                sb.Append("</tr>");
            }
        }
        return sb.Append("</tbody></table></div>").ToString();
    }

    // ---------------------------------------------------------------- pages

    private static string Options(IEnumerable<(string Value, string Label)> items, string selected) =>
        string.Concat(items.Select(i => $"<option value='{HtmlEscape(i.Value)}'{(i.Value == selected ? " selected" : string.Empty)}>{HtmlEscape(i.Label)}</option>"));

    // The controls the page reads into every action's payload, and the function that posts it.
    private static string ControlsHtml(IEnumerable<(string Id, string Name)> levels, IEnumerable<AreaParameterChoiceInfo> choices, string scope, string levelName, string metric,
        string selectedParamKey, string displayUnit, bool useGrossArea, bool isEn)
    {
        string T(string tr, string en) => isEn ? en : tr;
        var sb = new StringBuilder("<div class='wa-controls'>");
        // Each select is preselected through Options, which compares values exactly; the unit
        // select compares against the normalized unit, so "M²" selects m². The deduct box is
        // checked when useGrossArea is false, since deducting openings means net area.
        sb.Append("<select id='waScope'>").Append(Options(new[] { ("all", T("Tüm Model", "All Walls")), ("active_view", T("Aktif Görünüm", "Active View")), ("selected", T("Seçili", "Selected")), ("level", T("Kat", "Level")) }, scope)).Append("</select>")
          .Append("<select id='waLevel'>").Append(Options((levels ?? Enumerable.Empty<(string, string)>()).Select(l => (l.Name, l.Name)), levelName)).Append("</select>")
          .Append("<select id='waMetric'>").Append(Options(new[] { ("net", T("Net", "Net")), ("cut", T("Minha", "Cut")), ("without_inserts", T("Brüt", "Gross")) }, metric)).Append("</select>")
          .Append("<select id='waParam'>").Append(Options((choices ?? Enumerable.Empty<AreaParameterChoiceInfo>()).Select(c => (c.ConfigKey, c.Label)), selectedParamKey)).Append("</select>")
          .Append("<select id='waUnit'>").Append(Options(new[] { ("auto", "Auto"), ("m2", "m²"), ("ft2", "ft²"), ("in2", "in²") }, NormalizeDisplayUnit(displayUnit))).Append("</select>")
          .Append("<label><input type='checkbox' id='waDeduct'").Append(useGrossArea ? string.Empty : " checked").Append("/> ").Append(HtmlEscape(T("Boşlukları düş", "Deduct openings"))).Append("</label>");
        // Each button calls waRun with its action name; the host receives that name with the
        // current payload.
        foreach (var (action, label) in new[] { ("recalculate", T("Hesapla", "Calculate")), ("refresh_parameters", T("Parametreler", "Parameters")), ("select_walls", T("Seç", "Select")), ("dryrun_write", "Dry-Run"),
                     ("write_parameter", T("Yaz", "Write")), ("export_csv", "CSV"), ("export_excel", "Excel"), ("export_html", "HTML") })
            sb.Append("<button type='button' onclick=\"waRun('").Append(action).Append("')\">").Append(HtmlEscape(label)).Append("</button>");
        // waPayload sends checked_wall_ids only when some but not all rows are checked, so a fully
        // checked table posts no list and an unchecked one posts an empty list. waRun does nothing
        // when window.__veltavexStudioAction is absent, and applyWallAreaStudioPayload replaces
        // the parameter options and the Dry-Run panel from a later payload.
        sb.Append("</div><script>function waPayload(){var ids=[].slice.call(document.querySelectorAll('.wa-cb:checked')).map(function(c){return c.value;});var all=document.querySelectorAll('.wa-cb').length;")
          .Append("var p={scope:document.getElementById('waScope').value,level_name:document.getElementById('waLevel').value,metric:document.getElementById('waMetric').value,target_key:document.getElementById('waParam').value,")
          .Append("display_unit:document.getElementById('waUnit').value,deduct_openings:document.getElementById('waDeduct').checked,choose_file:true};if(all>0&&ids.length<all)p.checked_wall_ids=ids;return p;}")
          .Append("function waRun(a){if(window.__veltavexStudioAction)window.__veltavexStudioAction(a,waPayload());}")
          .Append("window.applyWallAreaStudioPayload=function(p){if(p&&p.parameter_options!==undefined)document.getElementById('waParam').innerHTML=p.parameter_options;if(p&&p.dryrun_html){var d=document.getElementById('waDryRun');if(d)d.innerHTML=p.dryrun_html;}};</script>");
        return sb.ToString();
    }

    /// <summary>The hub's command deck for the tool: the scope, metric, parameter and unit controls.</summary>
    public static string BuildWallAreaCommandDeckHtml(IEnumerable<(string Id, string Name)> levelChoices, IEnumerable<AreaParameterChoiceInfo> parameterChoices,
        string scope, string metric, string selectedParamKey, string selectedParamName, string lang, string displayUnit, string projectUnitMode)
    {
        bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        // The deck passes no level name and useGrossArea false, so its deduct box starts checked.
        return "<div class='wa-deck'><h3>" + HtmlEscape(isEn ? "Wall Area" : "Duvar Alanı") + " — " + HtmlEscape(selectedParamName) + " ("
            + HtmlEscape(GetAreaUnitSymbol(ResolveEffectiveDisplayUnit(displayUnit, projectUnitMode))) + ")</h3>"
            + ControlsHtml(levelChoices, parameterChoices, scope, string.Empty, metric, selectedParamKey, displayUnit, false, isEn) + "</div>";
    }

    /// <summary>
    /// The studio page: the controls, the KPIs, the wall table (a checkbox per wall) and the
    /// Dry-Run panel. The CSV file name and separator are not used by this page.
    /// </summary>
    public static string RenderWallAreaHtmlReport(
        IReadOnlyList<WallMeasurementResult> measurements,
        string scopeLabel = "All Walls",
        string customCsvFilename = null,
        string csvSeparator = null,
        IEnumerable<AreaParameterChoiceInfo> parameterChoices = null,
        string selectedParamKey = "",
        string selectedParamLabel = "",
        bool useGrossArea = false,
        double blockLengthMm = 390.0,
        double blockHeightMm = 190.0,
        double wallThicknessMm = 200.0,
        double mortarJointMm = 10.0,
        double plasterThicknessMm = 20.0,
        string lang = "tr",
        IDictionary<string, object> uiState = null,
        IDictionary<string, object> dryRunPlan = null,
        string displayUnit = "auto",
        string unitMode = "m2",
        IEnumerable<(string Id, string Name)> levelChoices = null)
    {
        bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        string T(string tr, string en) => isEn ? en : tr;
        var choices = (parameterChoices ?? Enumerable.Empty<AreaParameterChoiceInfo>()).ToList();
        // No formatter is passed, so area texts always use the resolved display unit, with auto
        // following unitMode.
        var payload = SerializeWallAreaStudioPayload(measurements, scopeLabel, choices, selectedParamLabel, useGrossArea, null,
            blockLengthMm, blockHeightMm, wallThicknessMm, mortarJointMm, plasterThicknessMm, selectedParamKey, lang, displayUnit, unitMode);
        var kpis = (Dictionary<string, object>)payload["kpis"];
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset='utf-8'/><title>")
            .Append(HtmlEscape(T("Duvar Alanı Stüdyosu", "Wall Area Studio"))).Append("</title></head><body><h1>")
            .Append(HtmlEscape(T("Duvar Alanı & BOQ Metraj", "Wall Area & BOQ Takeoff"))).Append("</h1><p>").Append(HtmlEscape(scopeLabel)).Append("</p>");
        // Earlier control values come from uiState; missing or null keys fall back to all scope,
        // no level and the net metric.
        string Ui(string key, string fallback) => uiState != null && uiState.TryGetValue(key, out var v) && v != null ? TurkishText.ToUnicode(v) : fallback;
        sb.Append(ControlsHtml(levelChoices, choices, Ui("scope", "all"), Ui("level_name", string.Empty), Ui("metric", "net"), selectedParamKey, displayUnit, useGrossArea, isEn));
        sb.Append("<div class='wa-kpis'>")
          .Append(HtmlEscape(string.Format(CultureInfo.InvariantCulture, T("{0} duvar | Net: {1} | Minha: {2} | Brüt: {3}", "{0} walls | Net: {1} | Cut: {2} | Gross: {3}"),
              kpis["wall_count"], kpis["total_net_disp"], kpis["total_cut_disp"], kpis["total_gross_disp"])))
          .Append("</div>").Append(payload["deduction_svg"]);
        sb.Append("<table><thead><tr><th></th><th>").Append(HtmlEscape(T("Duvar", "Wall"))).Append("</th><th>").Append(HtmlEscape(T("Kat", "Level")))
          .Append("</th><th>Net</th><th>").Append(HtmlEscape(T("Minha", "Cut"))).Append("</th><th>").Append(HtmlEscape(T("Brüt", "Gross"))).Append("</th><th>").Append(HtmlEscape(T("Not", "Note"))).Append("</th></tr></thead><tbody>");
        foreach (var r in (List<Dictionary<string, object>>)payload["rows"])
        {
            // Every wall starts checked, so until the user unchecks one the posted payload carries
            // no checked_wall_ids.
            sb.Append("<tr><td><input type='checkbox' class='wa-cb' checked value='").Append(HtmlEscape(r["id"])).Append("'/></td>");
            foreach (var key in new[] { "wid_label", "level_name", "net_str", "cut_str", "gross_str", "note" })
                sb.Append("<td>").Append(HtmlEscape(r[key])).Append("</td>");
            sb.Append("</tr>");
        }
        // The waDryRun container is always written, empty when there is no plan, so a later
        // payload can fill it.
        sb.Append("</tbody></table><div id='waDryRun'>").Append(dryRunPlan != null ? RenderDryRunPanelHtml(dryRunPlan, isEn) : string.Empty).Append("</div></body></html>");
        return sb.ToString();
    }
}
