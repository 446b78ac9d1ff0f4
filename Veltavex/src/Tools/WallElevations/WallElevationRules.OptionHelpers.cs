using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.DimensionInspector;

namespace Veltavex.Tools.WallElevations;

public static partial class WallElevationRules
{
    // Options: the classic window's settings (offsets in mm) with their defaults.
    public static Dictionary<string, object?> GetDefaultOptions() => new(StringComparer.Ordinal)
    {
        ["wall_offset"] = -400.0,
        ["left_offset"] = 200.0,
        ["right_offset"] = 200.0,
        ["top_offset"] = 200.0,
        ["bottom_offset"] = 200.0,
        ["batch_size"] = 10,
        ["auto_position"] = true,
        ["preview_mode"] = false,
        ["skip_existing"] = true,
        ["enhanced_progress"] = true,
        ["wall_selection_mode"] = 0,
        ["elevation_type"] = null,
        ["view_name_parameter"] = null,
        ["exception_enabled"] = false,
        ["exception_parameter"] = null,
        ["exception_text"] = string.Empty,
    };

    /// <summary>
    /// Reads the known option keys over the defaults. An offset that is not a finite number throws,
    /// so a bad value is refused instead of being saved; the batch size is clamped to 5–50 and the
    /// selection mode to 0–2. Keys that are missing keep their defaults.
    /// </summary>
    public static Dictionary<string, object?> ValidatedOptions(IDictionary<string, object?>? raw)
    {
        var options = GetDefaultOptions();
        if (raw == null) return options;
        foreach (var key in new[] { "wall_offset", "left_offset", "right_offset", "top_offset", "bottom_offset" })
        {
            if (!raw.TryGetValue(key, out var value) || value == null) continue;
            double number;
            try { number = ParseOptionNumber(value); }
            catch (Exception) { throw new ArgumentException($"Invalid number for {key}: {TurkishText.ToUnicode(value)}"); }
            if (double.IsNaN(number) || double.IsInfinity(number)) throw new ArgumentException($"Invalid number for {key}.");
            options[key] = number;
        }
        if (raw.TryGetValue("batch_size", out var batch) && batch != null) options["batch_size"] = Math.Max(5, Math.Min(50, SafeInt(batch, 10)));
        if (raw.TryGetValue("wall_selection_mode", out var mode) && mode != null) options["wall_selection_mode"] = Math.Max(0, Math.Min(2, SafeInt(mode, 0)));
        foreach (var key in new[] { "auto_position", "preview_mode", "skip_existing", "enhanced_progress", "exception_enabled" })
        {
            if (raw.TryGetValue(key, out var flag) && flag != null) options[key] = PyText.Truthy(flag);
        }
        foreach (var key in new[] { "elevation_type", "view_name_parameter", "exception_parameter", "exception_text" })
        {
            if (raw.TryGetValue(key, out var text) && text != null) options[key] = TurkishText.ToUnicode(text, true).Trim();
        }
        return options;
    }

    /// <summary>
    /// A number, or text read with the invariant culture (a decimal comma is read as a point).
    /// Anything else throws.
    /// </summary>
    public static double ParseOptionNumber(object? value)
    {
        if (value is double d) return d;
        if (value is IConvertible && value is not string && value is not bool) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        var text = TurkishText.ToUnicode(value).Trim().Replace(',', '.');
        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public static double SafeDouble(object? value, double fallback = 0.0)
    {
        if (value == null || value is bool) return fallback;
        try
        {
            var d = ParseOptionNumber(value);
            return double.IsNaN(d) || double.IsInfinity(d) ? fallback : d;
        }
        catch (Exception) { return fallback; }
    }

    // Whole numbers only: a fraction is cut toward zero, and anything unreadable or out of range gives the fallback.
    public static int SafeInt(object? value, int fallback = 0)
    {
        var d = SafeDouble(value, double.NaN);
        return double.IsNaN(d) || d > int.MaxValue || d < int.MinValue ? fallback : (int)Math.Truncate(d);
    }

    private static bool Truthy(this object? value) => PyText.Truthy(value);

    private static string ToUnicode(object? value) => TurkishText.ToUnicode(value);

    public static bool TryParsePositiveInt64(object value, out long id) => DimensionAuditRules.TryParsePositiveInt64(value, out id);

    /// <summary>
    /// "all" (active plan walls), "project", "selected" or "rooms". A blank or unknown scope falls
    /// back to the classic selection mode: 1 means "selected", anything else "all".
    /// </summary>
    public static string NormalizeScope(string? raw, int wallSelectionMode = 0)
    {
        var scope = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (scope is "all" or "project" or "selected" or "rooms") return scope;
        return wallSelectionMode == 1 ? "selected" : "all";
    }

    /// <summary>
    /// Drops the characters a sheet number cannot hold and the whitespace, and keeps at most 16
    /// characters. An empty result gives the fallback.
    /// </summary>
    public static string SanitizeSheetPrefix(object? raw, string fallback = "WE-")
    {
        var text = InvalidSheetNumberChars.Replace(TurkishText.ToUnicode(raw ?? string.Empty, true), string.Empty);
        text = MultiWhitespace.Replace(text, string.Empty);
        if (text.Length > 16) text = text.Substring(0, 16);
        return text.Length == 0 ? fallback : text;
    }

    /// <summary>
    /// Ids as text: whole numbers without decimals, ElementIds by their value, other values trimmed.
    /// Null gives an empty string.
    /// </summary>
    public static string FormatElementIdText(object? value)
    {
        switch (value)
        {
            case null: return string.Empty;
            case Autodesk.Revit.DB.ElementId id: return Ids.Text(id);
            case double d when Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < 9e15: return ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture);
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture).Trim();
            default: return TurkishText.ToUnicode(value, true).Trim();
        }
    }

    /// <summary>
    /// The sanitized preferred name when no view holds it yet (names compare after TrFold), else
    /// "name (id)", then "name (id) 2", "name (id) 3", ... The chosen name is added to the occupied
    /// set, so the next call in the same run cannot take it again.
    /// </summary>
    public static string UniqueElevationName(object? preferred, string idText, ISet<string> occupied)
    {
        var baseName = SanitizeViewNameText(TurkishText.ToUnicode(preferred ?? string.Empty, true));
        if (string.IsNullOrEmpty(baseName)) baseName = string.IsNullOrEmpty(idText) ? "Wall Elevation" : "Wall " + idText;
        var candidate = baseName;
        if (occupied.Contains(TurkishText.TrFold(candidate)))
        {
            var withId = string.IsNullOrEmpty(idText) ? baseName : $"{baseName} ({idText})";
            candidate = withId;
            for (int n = 2; occupied.Contains(TurkishText.TrFold(candidate)); n++) candidate = $"{withId} {n}";
        }
        occupied.Add(TurkishText.TrFold(candidate));
        return candidate;
    }

    /// <summary>
    /// The crop limits (left, right, bottom, top) in the elevation plane: the horizontal span widened
    /// by the side margins, and the vertical span from baseZ up by the height, widened by the bottom
    /// and top margins.
    /// </summary>
    public static (double, double, double, double) ElevationCropExtents(double minH, double maxH, double height, double baseZ,
        double leftOffset, double rightOffset, double topOffset, double bottomOffset)
        => (minH - leftOffset, maxH + rightOffset, baseZ - bottomOffset, baseZ + height + topOffset);

    /// <summary>
    /// Whether a parameter value matches the exclusion text under the mode (contains, equals/exact,
    /// starts_with, ends_with, not_contains; unknown modes read as contains). Both sides compare
    /// after TrFold and trimming; a blank exclusion text excludes nothing.
    /// </summary>
    public static bool EvaluateParameterExclusion(string? parameterText, string? matchText, string? mode = "contains")
    {
        var needle = TurkishText.TrFold(matchText ?? string.Empty).Trim();
        if (needle.Length == 0) return false;
        var value = TurkishText.TrFold(parameterText ?? string.Empty).Trim();
        return (mode ?? "contains").Trim().ToLowerInvariant() switch
        {
            "equals" or "exact" => value == needle,
            "starts_with" => value.StartsWith(needle, StringComparison.Ordinal),
            "ends_with" => value.EndsWith(needle, StringComparison.Ordinal),
            "not_contains" => !value.Contains(needle, StringComparison.Ordinal),
            _ => value.Contains(needle, StringComparison.Ordinal),
        };
    }

    public static bool ExcludedByParameter(string? parameterText, string? matchText) => EvaluateParameterExclusion(parameterText, matchText, "contains");

    /// <summary>
    /// The row's status, with its flags winning: an excluded row is "Excluded by Exception" and a row
    /// marked invalid is "Invalid Geometry". A row with no status reads as "Ready".
    /// </summary>
    public static string EffectiveCandidateStatus(IDictionary<string, object?> row)
    {
        if (row == null) return "Invalid Geometry";
        if (row.TryGetValue("excluded", out var excluded) && PyText.Truthy(excluded)) return "Excluded by Exception";
        if (row.TryGetValue("is_valid", out var valid) && valid is bool isValid && !isValid) return "Invalid Geometry";
        var status = row.TryGetValue("status", out var s) && s != null ? TurkishText.ToUnicode(s).Trim() : string.Empty;
        return status.Length == 0 ? "Ready" : status;
    }

    // The KPI counts of the candidate rows by effective status.
    public static Dictionary<string, object?> SummarizeWallElevationPlan(IEnumerable<IDictionary<string, object?>> rows)
    {
        var statuses = (rows ?? Enumerable.Empty<IDictionary<string, object?>>()).Select(EffectiveCandidateStatus).ToList();
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["total_walls"] = statuses.Count,
            ["ready_count"] = statuses.Count(s => s == "Ready"),
            ["existing_count"] = statuses.Count(s => s.StartsWith("Existing", StringComparison.Ordinal)),
            ["excluded_count"] = statuses.Count(s => s.StartsWith("Excluded", StringComparison.Ordinal)),
            ["invalid_count"] = statuses.Count(s => s == "Invalid Geometry"),
        };
    }

    // The wall CSV table: a header row, then one row per candidate.
    public static List<List<object?>> ExportWallElevationsCsvRows(IEnumerable<IDictionary<string, object?>> rows)
    {
        var table = new List<List<object?>>
        {
            new() { "Wall ID", "Wall Type", "Level", "Length (m)", "Height (m)", "Area (m2)", "Proposed Elevation Name", "Status", "Note" },
        };
        foreach (var row in rows ?? Enumerable.Empty<IDictionary<string, object?>>())
        {
            table.Add(new List<object?>
            {
                FormatElementIdText(row.TryGetValue("wall_id", out var id) ? id : null),
                GetString(row, "wall_type"), GetString(row, "level"),
                GetDouble(row, "length_m"), GetDouble(row, "height_m"), GetDouble(row, "area_m2"),
                GetString(row, "proposed_name"), EffectiveCandidateStatus(row), GetString(row, "reason"),
            });
        }
        return table;
    }

    /// <summary>
    /// A small SVG of the crop around a wall face: the wall (length × height in m) with the crop
    /// margins in mm around it, the marker offset as a dashed line below.
    /// </summary>
    public static string RenderWallElevationCropBoxSvg(double lengthM, double heightM, double leftMm, double rightMm, double topMm, double bottomMm, double wallOffsetMm)
    {
        double w = lengthM * 1000.0, h = heightM * 1000.0;
        double cropW = Math.Max(1.0, w + leftMm + rightMm), cropH = Math.Max(1.0, h + topMm + bottomMm);
        double pad = Math.Max(cropW, cropH) * 0.08 + Math.Abs(wallOffsetMm);
        string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        double x0 = pad, y0 = pad;
        return $"<svg class='we-crop-svg' viewBox='0 0 {F(cropW + 2 * pad)} {F(cropH + 2 * pad)}' width='100%' height='180' preserveAspectRatio='xMidYMid meet'>"
            + $"<rect x='{F(x0)}' y='{F(y0)}' width='{F(cropW)}' height='{F(cropH)}' fill='none' stroke='#2563EB' stroke-width='{F(cropW / 200)}' stroke-dasharray='{F(cropW / 40)}'/>"
            + $"<rect x='{F(x0 + leftMm)}' y='{F(y0 + topMm)}' width='{F(w)}' height='{F(h)}' fill='#CBD5E1' stroke='#334155' stroke-width='{F(cropW / 300)}'/>"
            + $"<line x1='{F(x0 + leftMm)}' y1='{F(y0 + cropH + Math.Abs(wallOffsetMm) * 0.5)}' x2='{F(x0 + leftMm + w)}' y2='{F(y0 + cropH + Math.Abs(wallOffsetMm) * 0.5)}' stroke='#B45309' stroke-width='{F(cropW / 250)}' stroke-dasharray='{F(cropW / 60)}'/>"
            + $"<text x='{F(x0 + cropW / 2)}' y='{F(y0 + topMm + h / 2)}' text-anchor='middle' font-size='{F(cropH / 10)}' fill='#0F172A'>{F(lengthM)} m × {F(heightM)} m</text></svg>";
    }

    /// <summary>
    /// Inline SVG markup for a named icon in a 24-unit box, drawn in currentColor; an unknown kind
    /// gives a plain circle.
    /// </summary>
    public static string WeSvgIcon(string kind, int size = 13)
    {
        var path = kind switch
        {
            "box" => "<path d='M12 3l8 4.5v9L12 21l-8-4.5v-9L12 3Z'/><path d='M12 12l8-4.5M12 12v9M12 12L4 7.5'/>",
            "check-square" => "<rect x='4' y='4' width='16' height='16' rx='2'/><path d='M8 12l3 3 5-6'/>",
            "square" => "<rect x='4' y='4' width='16' height='16' rx='2'/>",
            "chev-left" => "<path d='M15 6l-6 6 6 6'/>",
            "chev-right" => "<path d='M9 6l6 6-6 6'/>",
            "crop" => "<path d='M6 2v14a2 2 0 0 0 2 2h14M2 6h14a2 2 0 0 1 2 2v14'/>",
            "crosshair" => "<circle cx='12' cy='12' r='8'/><path d='M12 2v4M12 18v4M2 12h4M18 12h4'/>",
            "download" => "<path d='M12 4v11M7 10l5 5 5-5M4 20h16'/>",
            "upload" => "<path d='M12 20V9M7 14l5-5 5 5M4 4h16'/>",
            "eye" => "<path d='M2 12s3.5-6 10-6 10 6 10 6-3.5 6-10 6-10-6-10-6Z'/><circle cx='12' cy='12' r='2.5'/>",
            "home" => "<path d='M3 11l9-7 9 7M5 10v10h14V10'/>",
            "layers" => "<path d='M12 3l9 5-9 5-9-5 9-5Z'/><path d='M3 13l9 5 9-5'/>",
            "layout" => "<rect x='3' y='4' width='18' height='16' rx='2'/><path d='M3 10h18M10 10v10'/>",
            "move" => "<path d='M12 2v20M2 12h20M9 5l3-3 3 3M9 19l3 3 3-3M5 9l-3 3 3 3M19 9l3 3-3 3'/>",
            "reset" => "<path d='M4 4v6h6'/><path d='M4.5 15a8 8 0 1 0 1.9-8.3L4 10'/>",
            "shield" => "<path d='M12 3l7 3v5c0 4.8-3 8.5-7 10-4-1.5-7-5.2-7-10V6l7-3Z'/>",
            "sliders" => "<path d='M4 6h10M18 6h2M4 12h4M12 12h8M4 18h12M20 18h0'/><circle cx='16' cy='6' r='2'/><circle cx='10' cy='12' r='2'/><circle cx='18' cy='18' r='2'/>",
            "table" => "<rect x='3' y='4' width='18' height='16' rx='2'/><path d='M3 10h18M3 15h18M9 4v16'/>",
            "tag" => "<path d='M12 3H5a2 2 0 0 0-2 2v7l9 9 9-9-9-9Z'/><circle cx='7.5' cy='7.5' r='1.3' fill='currentColor'/>",
            _ => "<circle cx='12' cy='12' r='8'/>",
        };
        return $"<svg viewBox='0 0 24 24' width='{size}' height='{size}' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='display:inline-block;vertical-align:-2px;flex-shrink:0;'>{path}</svg>";
    }
}
