/*
 * Parses wall-elevation request payloads and studio settings into normalized values, and builds
 * view names, sheet numbers, compass codes, plan scales and export reports from them.
 * ValidatedStudioSettings copies the raw settings, maps legacy key names onto current ones, builds
 * a base dictionary through ValidatedOptions, and then overwrites or adds entries using the
 * Normalize helpers and clamped numeric parsing. BuildNamingTemplateName fills naming-template
 * tokens from a candidate row and passes the result through SanitizeViewNameText.
 * FormatSheetNumberFromTemplate adds every number it returns to the caller's occupied set.
 * Repeated calls that share one set therefore receive distinct numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallElevations;

public static partial class WallElevationRules
{
    /// <summary>
    /// Reads only the first candidate key that is present in the payload and returns true as soon
    /// as it finds one, even when that yields an empty list. isExplicitSelection reports that such
    /// a key existed. It returns false when no key matches or when either argument is null. Bad
    /// tokens throw instead of being skipped.
    /// </summary>
    public static bool TryParseExplicitElementIds(IDictionary<string, object?> payload, IEnumerable<string> candidateKeys, out List<long> ids, out bool isExplicitSelection)
    {
        ids = new List<long>();
        isExplicitSelection = false;
        if (payload == null || candidateKeys == null) return false;
        foreach (var key in candidateKeys)
        {
            if (!payload.TryGetValue(key, out var value)) continue;
            isExplicitSelection = true;
            var seen = new HashSet<long>();
            // A null value is an explicit empty selection, which differs from the key being
            // absent.
            if (value is null) return true;
            if (value is string str)
            {
                var raw = str.Trim();
                // The "__NONE__" marker, or text that is blank after trimming, also means an
                // explicit empty selection.
                if (string.IsNullOrEmpty(raw) || string.Equals(raw, "__NONE__", StringComparison.OrdinalIgnoreCase)) return true;
                // Commas, semicolons, pipes and whitespace all act as separators. For example,
                // "12, 40;12|7" gives [12, 40, 7]: the second 12 is dropped and first-appearance
                // order is kept.
                foreach (var token in raw.Split(new[] { ',', ';', '\r', '\n', '\t', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var text = token.Trim();
                    if (string.IsNullOrEmpty(text) || string.Equals(text, "__NONE__", StringComparison.OrdinalIgnoreCase)) continue;
                    // One token that TryParsePositiveInt64 rejects aborts the whole parse with an
                    // ArgumentException, so callers must handle the throw.
                    if (!TryParsePositiveInt64(text, out var id)) throw new ArgumentException("Invalid checked element identifier: " + text);
                    if (seen.Add(id)) ids.Add(id);
                }
                return true;
            }
            if (value is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item is null) continue;
                    // The text form is used only to skip blanks and the none marker. The original
                    // item is what gets parsed as the id.
                    var text = TurkishText.ToUnicode(item, true).Trim();
                    if (string.IsNullOrEmpty(text) || string.Equals(text, "__NONE__", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!TryParsePositiveInt64(item, out var id)) throw new ArgumentException("Invalid checked element identifier.");
                    if (seen.Add(id)) ids.Add(id);
                }
                return true;
            }
            // Any other scalar is treated as a single id. No deduplication is needed for one
            // value.
            if (!TryParsePositiveInt64(value, out var single)) throw new ArgumentException("Invalid checked element identifier.");
            ids.Add(single);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Separates three outcomes. isSpecified false means the key is absent or its text is blank.
    /// isExplicitNone means the caller asked for nothing: a null value, "__NONE__", or input with
    /// no usable parts. Otherwise values holds the distinct trimmed entries in order.
    /// </summary>
    public static void ParseMultiFilter(IDictionary<string, object?> payload, string key, out List<string> values, out bool isExplicitNone, out bool isSpecified)
    {
        values = new List<string>();
        isExplicitNone = false;
        isSpecified = false;
        if (payload == null || !payload.TryGetValue(key, out var raw)) return;
        isSpecified = true;
        if (raw is null)
        {
            isExplicitNone = true;
            return;
        }
        // Deduplication is ordinal and case-sensitive, so "A" and "a" are both kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (raw is string str)
        {
            var text = str.Trim();
            if (string.Equals(text, "__NONE__", StringComparison.OrdinalIgnoreCase))
            {
                isExplicitNone = true;
                return;
            }
            if (string.IsNullOrEmpty(text))
            {
                // Blank text is treated as "not specified" rather than as explicit none, unlike
                // null.
                isSpecified = false;
                return;
            }
            // A "||" anywhere switches the separator, which lets values contain commas. "A, B||C"
            // gives ["A, B", "C"], while "A,B" gives ["A", "B"].
            var parts = text.IndexOf("||", StringComparison.Ordinal) >= 0
                ? text.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries)
                : text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw2 in parts)
            {
                var item = raw2.Trim();
                // A none marker anywhere in the list discards the values collected so far and
                // stops reading.
                if (string.Equals(item, "__NONE__", StringComparison.OrdinalIgnoreCase))
                {
                    values.Clear();
                    isExplicitNone = true;
                    break;
                }
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                if (seen.Add(item))
                {
                    values.Add(item);
                }
            }
            // Text made only of separators, such as ", ,", yields no values and so becomes
            // explicit none.
            if (values.Count == 0) isExplicitNone = true;
            return;
        }
        if (raw is IEnumerable enumerable)
        {
            foreach (var item0 in enumerable)
            {
                // Null items become empty text and are skipped by the blank check below.
                var item = TurkishText.ToUnicode(item0 ?? string.Empty, true).Trim();
                if (string.Equals(item, "__NONE__", StringComparison.OrdinalIgnoreCase))
                {
                    values.Clear();
                    isExplicitNone = true;
                    break;
                }
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                if (seen.Add(item))
                {
                    values.Add(item);
                }
            }
            // An empty enumerable also counts as explicit none. A non-string, non-enumerable value
            // leaves the outputs as specified with no values.
            if (values.Count == 0) isExplicitNone = true;
        }
    }

    /// <summary>
    /// Expands a naming template against a candidate row. When the template is blank or just
    /// "{Param}" and fallbackPreferred is non-blank, that fallback is returned sanitized. If
    /// sanitizing leaves nothing, expansion continues below. The result is never empty.
    /// </summary>
    public static string BuildNamingTemplateName(string template, IDictionary<string, object?>? row, string fallbackPreferred)
    {
        var raw = TurkishText.ToUnicode(template ?? string.Empty, true).Trim();
        if ((string.IsNullOrEmpty(raw) || string.Equals(raw, "{Param}", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(fallbackPreferred))
        {
            var propertyValue = SanitizeViewNameText(fallbackPreferred);
            if (!string.IsNullOrEmpty(propertyValue)) return propertyValue;
        }
        var safeRow = row ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        // The wall id is preferred and the room id is used only when the row has no "wall_id" key.
        var idText = FormatElementIdText(safeRow.TryGetValue("wall_id", out var wallIdVal) ? wallIdVal : (safeRow.TryGetValue("room_id", out var roomIdVal) ? roomIdVal : string.Empty));
        // A non-blank fallbackPreferred wins over the row's own "preferred_view_name".
        var paramVal = !string.IsNullOrWhiteSpace(fallbackPreferred) ? fallbackPreferred.Trim() : GetString(safeRow, "preferred_view_name");
        var mark = GetString(safeRow, "wall_mark");
        if (string.IsNullOrWhiteSpace(mark)) mark = paramVal;
        var level = GetString(safeRow, "level_name");
        // A "-" level name counts as missing. A "-" from the "level" key is then cleared too.
        if (string.IsNullOrWhiteSpace(level) || level == "-") level = GetString(safeRow, "level");
        if (level == "-") level = string.Empty;
        var wallType = GetString(safeRow, "wall_type");
        var dir = GetString(safeRow, "dir");
        var roomNo = GetString(safeRow, "room_number");
        var roomName = GetString(safeRow, "room_name");
        if (string.IsNullOrEmpty(raw))
        {
            // A blank template defaults to a room pattern when a room number or direction exists.
            // For example, "101", "Kitchen" and "N" give "IE_101_Kitchen_N".
            raw = !string.IsNullOrEmpty(roomNo) || !string.IsNullOrEmpty(dir) ? "IE_{RoomNo}_{RoomName}_{Dir}" : "{Param}";
        }
        // Token names are matched case-insensitively with aliases. Unknown tokens expand to empty
        // text.
        var evaluated = Regex.Replace(raw, @"\{([A-Za-z0-9_]+)\}", match =>
        {
            var token = match.Groups[1].Value.Trim().ToLowerInvariant();
            return token switch
            {
                "param" => paramVal,
                "mark" => mark,
                "level" => level,
                "type" or "walltype" or "wall_type" => wallType,
                "id" or "wallid" or "wall_id" => idText,
                "direction" or "compass" or "dir" => dir,
                "roomno" or "room_no" or "room_number" => roomNo,
                "roomname" or "room_name" => roomName,
                _ => string.Empty
            };
        });
        // Removes bracket pairs emptied by blank tokens, so "Wall ({Mark})" with no mark becomes
        // "Wall " before trimming.
        evaluated = Regex.Replace(evaluated, @"\(\s*\)", string.Empty);
        evaluated = Regex.Replace(evaluated, @"\[\s*\]", string.Empty);
        // Collapses repeated separator groups left by empty tokens. For example, "A - - B" becomes
        // "A - B".
        evaluated = Regex.Replace(evaluated, @"(\s+[-_]+)\s+[-_]+(?=\s)", "$1");
        // Merges underscore runs, so "IE_101__N" (empty room name) becomes "IE_101_N".
        evaluated = Regex.Replace(evaluated, @"_{2,}", "_");
        evaluated = evaluated.Trim(' ', '-', '_');
        evaluated = SanitizeViewNameText(evaluated);
        // If nothing survives, the fallback is tried again. After that, a generic name based on
        // the id is used, such as "Wall 123".
        if (string.IsNullOrEmpty(evaluated)) evaluated = SanitizeViewNameText(fallbackPreferred);
        if (string.IsNullOrEmpty(evaluated)) evaluated = string.IsNullOrEmpty(idText) ? "Wall Elevation" : ("Wall " + idText);
        return evaluated;
    }

    /// <summary>
    /// Converts the name to text, replaces characters matched by InvalidViewNameChars with
    /// underscores, and collapses whitespace via MultiWhitespace. It then caps the result at 200
    /// characters and trims again, since the cut may end on a space. Null is treated as empty.
    /// </summary>
    public static string SanitizeViewNameText(string? rawName)
    {
        var text = TurkishText.ToUnicode(rawName ?? string.Empty, true);
        text = InvalidViewNameChars.Replace(text, "_");
        text = MultiWhitespace.Replace(text, " ").Trim();
        if (text.Length > 200) text = text[..200].Trim();
        return text;
    }

    public static Dictionary<string, object?> ValidatedStudioSettings(IDictionary<string, object?>? raw = null)
    {
        // Works on a copy, so the legacy-key aliasing below never changes the caller's dictionary.
        var workingRaw = raw != null ? new Dictionary<string, object?>(raw, StringComparer.Ordinal) : new Dictionary<string, object?>(StringComparer.Ordinal);
        // A current key always wins over its legacy aliases. Here "wall_offset_mm" is consulted
        // before "wall_off_mm".
        if (!workingRaw.ContainsKey("wall_offset") && workingRaw.TryGetValue("wall_offset_mm", out var woMm)) workingRaw["wall_offset"] = woMm;
        if (!workingRaw.ContainsKey("wall_offset") && workingRaw.TryGetValue("wall_off_mm", out var woOld)) workingRaw["wall_offset"] = woOld;
        // The per-side "_mm" keys are applied first. The shared legacy side_off_mm and vert_off_mm
        // values then fill only the sides still missing.
        foreach (var suffix in new[] { "left_offset", "right_offset", "top_offset", "bottom_offset" })
        {
            if (!workingRaw.ContainsKey(suffix) && workingRaw.TryGetValue(suffix + "_mm", out var valMm))
            {
                workingRaw[suffix] = valMm;
            }
        }
        if (!workingRaw.ContainsKey("left_offset") && workingRaw.TryGetValue("side_off_mm", out var side)) workingRaw["left_offset"] = side;
        if (!workingRaw.ContainsKey("right_offset") && workingRaw.TryGetValue("side_off_mm", out var side2)) workingRaw["right_offset"] = side2;
        if (!workingRaw.ContainsKey("top_offset") && workingRaw.TryGetValue("vert_off_mm", out var vert)) workingRaw["top_offset"] = vert;
        if (!workingRaw.ContainsKey("bottom_offset") && workingRaw.TryGetValue("vert_off_mm", out var vert2)) workingRaw["bottom_offset"] = vert2;
        if (!workingRaw.ContainsKey("view_name_parameter") && workingRaw.TryGetValue("view_name_param", out var oldNameParam)) workingRaw["view_name_parameter"] = oldNameParam;
        if (!workingRaw.ContainsKey("exception_parameter") && workingRaw.TryGetValue("exception_param", out var oldExceptionParam)) workingRaw["exception_parameter"] = oldExceptionParam;
        // The legacy skip flag is converted through PyText.Truthy, while the other aliases are
        // copied unchanged.
        if (!workingRaw.ContainsKey("skip_existing") && workingRaw.TryGetValue("skip_exist", out var oldSkip)) workingRaw["skip_existing"] = PyText.Truthy(oldSkip);

        // ValidatedOptions builds the base settings from the aliased input. The assignments below
        // add to it or overwrite its entries.
        var options = ValidatedOptions(workingRaw);
        // Scope is derived from the raw "scope" text plus the base selection mode. The mode is
        // then rewritten from the scope, so "selected" gives 1 and anything else gives 0, and the
        // two never disagree.
        var scope = NormalizeScope(workingRaw.TryGetValue("scope", out var scopeRaw) ? PyText.Str(scopeRaw) : null, SafeInt(options["wall_selection_mode"], 0));
        options["scope"] = scope;
        options["wall_selection_mode"] = scope == "selected" ? 1 : 0;
        options["view_template"] = workingRaw.TryGetValue("view_template", out var vt) && vt != null ? TurkishText.ToUnicode(vt, true).Trim() : string.Empty;
        options["naming_template"] = workingRaw.TryGetValue("naming_template", out var nt) && nt != null ? TurkishText.ToUnicode(nt, true).Trim() : string.Empty;
        var exceptionMode = (workingRaw.TryGetValue("exception_mode", out var em) ? PyText.Str(em) : "contains").Trim().ToLowerInvariant();
        // Any unrecognized exception mode falls back to "contains".
        if (exceptionMode is not ("contains" or "equals" or "exact" or "starts_with" or "ends_with" or "not_contains")) exceptionMode = "contains";
        options["exception_mode"] = exceptionMode;
        // Default-off flags need the key present and truthy.
        options["update_owned"] = workingRaw.TryGetValue("update_owned", out var uo) && PyText.Truthy(uo);
        // Default-on flags stay true when the key is missing or null. Only a present, non-truthy
        // value turns them off. The far-clip, level-grouping and auto-fit flags below follow the
        // same rule.
        options["exclude_curtain"] = !workingRaw.TryGetValue("exclude_curtain", out var ccOld) || ccOld == null || PyText.Truthy(ccOld);
        options["place_on_sheet"] = workingRaw.TryGetValue("place_on_sheet", out var pos) && PyText.Truthy(pos);
        options["sheet_prefix"] = SanitizeSheetPrefix(workingRaw.TryGetValue("sheet_prefix", out var sp) ? sp : "WE-", "WE-");
        options["sheet_titleblock"] = workingRaw.TryGetValue("sheet_titleblock", out var tbv) && tbv != null ? TurkishText.ToUnicode(tbv, true).Trim() : string.Empty;
        // "sheet_scale" takes precedence, with "view_scale" as the legacy source and 50 as the
        // default.
        var scaleRaw = workingRaw.TryGetValue("sheet_scale", out var ssu) ? ssu : workingRaw.TryGetValue("view_scale", out var vsu) ? vsu : 50;
        options["sheet_scale"] = ParseScaleDenominator(scaleRaw, 50);
        // The start number is clamped to 1 through 99999. For example, 0 becomes 1.
        options["sheet_start_number"] = Math.Max(1, Math.Min(99999, SafeInt(workingRaw.TryGetValue("sheet_start_number", out var ssn) ? ssn : 1, 1)));
        // The gap is clamped to 6 through 80 mm and rounded to one decimal. For example, 100
        // becomes 80 and 2 becomes 6.
        options["sheet_gap_mm"] = Math.Round(Math.Max(6d, Math.Min(80d, SafeDouble(workingRaw.TryGetValue("sheet_gap_mm", out var sgm) ? sgm : 18d, 18d))), 1);
        options["slot_order"] = ParseSlotOrder(workingRaw.TryGetValue("slot_order", out var slotOrderRaw) ? slotOrderRaw : null);
        options["slot_overrides"] = SlotOverridesToDictionary(ParseSlotOverrides(workingRaw.TryGetValue("slot_overrides", out var slotOverridesRaw) ? slotOverridesRaw : null));
        options["far_clip_active"] = !workingRaw.TryGetValue("far_clip_active", out var fca) || fca == null || PyText.Truthy(fca);
        // The millimetre key wins over the legacy "far_clip_offset" key. The offset defaults to
        // 1500 and is clamped to 100 through 50000.
        var offsetRaw = workingRaw.TryGetValue("far_clip_offset_mm", out var ocm) ? ocm : workingRaw.TryGetValue("far_clip_offset", out var ocOld) ? ocOld : 1500d;
        options["far_clip_offset_mm"] = Math.Round(Math.Max(100d, Math.Min(50000d, SafeDouble(offsetRaw, 1500d))), 1);
        options["wall_side_mode"] = NormalizeWallSideMode(workingRaw.TryGetValue("wall_side_mode", out var wsd) ? PyText.Str(wsd) : "front");
        options["group_sheets_by_level"] = !workingRaw.TryGetValue("group_sheets_by_level", out var gsl) || gsl == null || PyText.Truthy(gsl);
        options["plan_sheet_mode"] = NormalizePlanSheetMode(workingRaw.TryGetValue("plan_sheet_mode", out var psm) ? PyText.Str(psm) : "none");
        var planScaleRaw = workingRaw.TryGetValue("plan_sheet_scale", out var psc) ? psc : 100;
        // The plan scale defaults to 100 and is clamped to 10 through 1000 after parsing.
        options["plan_sheet_scale"] = Math.Max(10, Math.Min(1000, ParseScaleDenominator(planScaleRaw, 100)));
        options["viewport_type"] = workingRaw.TryGetValue("viewport_type", out var vtype) && vtype != null ? TurkishText.ToUnicode(vtype, true).Trim() : string.Empty;
        options["place_existing_on_sheets"] = workingRaw.TryGetValue("place_existing_on_sheets", out var pesx) && PyText.Truthy(pesx);
        options["auto_fit_plan_scale"] = !workingRaw.TryGetValue("auto_fit_plan_scale", out var afps) || afps == null || PyText.Truthy(afps);
        options["plan_view_template"] = workingRaw.TryGetValue("plan_view_template", out var plvt) && plvt != null ? TurkishText.ToUnicode(plvt, true).Trim() : string.Empty;
        options["sheet_number_template"] = workingRaw.TryGetValue("sheet_number_template", out var snt) && snt != null ? TurkishText.ToUnicode(snt, true).Trim() : string.Empty;
        options["crop_box_visible"] = workingRaw.TryGetValue("crop_box_visible", out var cbv) && PyText.Truthy(cbv);
        // Detail level and display style become empty text when unrecognized, which leaves them
        // unset.
        options["detail_level"] = NormalizeDetailLevel(workingRaw.TryGetValue("detail_level", out var dlev) ? PyText.Str(dlev) : string.Empty);
        options["display_style"] = NormalizeDisplayStyle(workingRaw.TryGetValue("display_style", out var dsty) ? PyText.Str(dsty) : string.Empty);
        options["orientation_reference"] = NormalizeOrientationReference(workingRaw.TryGetValue("orientation_reference", out var orr) ? PyText.Str(orr) : "line_normal");
        return options;
    }

    /// <summary>
    /// Maps aliases, including Turkish words, to "back" or "both". Every other value, including
    /// null, becomes "front".
    /// </summary>
    public static string NormalizeWallSideMode(string? raw)
    {
        var val = (raw ?? "front").Trim().ToLowerInvariant();
        if (val is "back" or "reverse" or "arka") return "back";
        if (val is "both" or "dual" or "double" or "iki") return "both";
        return "front";
    }

    /// <summary>
    /// Accepts short aliases for the two plan-sheet layouts. Anything else means no plan sheets
    /// ("none").
    /// </summary>
    public static string NormalizePlanSheetMode(string? raw)
    {
        var val = (raw ?? "none").Trim().ToLowerInvariant();
        if (val is "dedicated_per_level" or "dedicated" or "separate") return "dedicated_per_level";
        if (val is "same_sheet_keyplan" or "keyplan" or "same_sheet") return "same_sheet_keyplan";
        return "none";
    }

    /// <summary>
    /// Only the three exact level names pass through, lower-cased. Otherwise the result is empty.
    /// </summary>
    public static string NormalizeDetailLevel(string? raw)
    {
        var val = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (val is "coarse" or "medium" or "fine") return val;
        return string.Empty;
    }

    /// <summary>
    /// Only the four listed style names pass through, lower-cased. Otherwise the result is empty.
    /// </summary>
    public static string NormalizeDisplayStyle(string? raw)
    {
        var val = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (val is "wireframe" or "hidden_line" or "shaded" or "consistent_colors") return val;
        return string.Empty;
    }

    /// <summary>
    /// Exterior-based orientation must be requested explicitly. All other input uses "line_normal".
    /// </summary>
    public static string NormalizeOrientationReference(string? raw)
    {
        var val = (raw ?? "line_normal").Trim().ToLowerInvariant();
        if (val is "wall_exterior" or "exterior" or "orientation") return "wall_exterior";
        return "line_normal";
    }

    /// <summary>
    /// Maps a direction vector to one of eight compass labels, where +Y is north and +X is east.
    /// </summary>
    public static string ComputeWallCompassCode(double nx, double ny)
    {
        const double radToDeg = 180d / Math.PI;
        string[] labels = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        // NaN or a near-zero vector has no direction, so "N" is returned.
        if (double.IsNaN(nx) || double.IsNaN(ny) || (Math.Abs(nx) < 1e-9 && Math.Abs(ny) < 1e-9)) return "N";
        // The arguments are in (x, y) order, so the angle is measured clockwise from north. For
        // example, (1, 0) gives 90°.
        var angleRad = Math.Atan2(nx, ny);
        var deg = (angleRad * radToDeg + 360d) % 360d;
        // Adding 22.5° centres each 45° sector on its label. 90° gives floor(112.5/45) = 2, which
        // is "E", and 350° wraps to 12.5, which is "N".
        var idx = (int)Math.Floor(((deg + 22.5) % 360d) / 45d);
        return labels[Math.Max(0, Math.Min(labels.Length - 1, idx))];
    }

    /// <summary>
    /// Picks the smallest standard scale at which a plan fits a sheet box. safeMin is at least 10
    /// and safeMax at least safeMin.
    /// </summary>
    public static int ComputeAutoFitPlanScale(double planWidthMm, double planHeightMm, double targetBoxWidthMm, double targetBoxHeightMm, int minScale = 50, int maxScale = 1000)
    {
        var safeMin = Math.Max(10, minScale);
        var safeMax = Math.Max(safeMin, maxScale);
        // Non-positive or NaN plan dimensions cannot be fitted, so the minimum scale is returned.
        if (planWidthMm <= 0 || planHeightMm <= 0 || double.IsNaN(planWidthMm) || double.IsNaN(planHeightMm))
        {
            return safeMin;
        }
        // Reserves 8 mm of width and 14 mm of height as margins, with 20 mm as the floor. For
        // example, a 12000×8000 plan in a 180×130 box uses 172×116 and needs max(69.8, 69.0) =
        // 69.8, so 75 is chosen.
        double safeBoxW = Math.Max(20.0, targetBoxWidthMm - 8.0);
        double safeBoxH = Math.Max(20.0, targetBoxHeightMm - 14.0);
        double requiredScale = Math.Max(planWidthMm / safeBoxW, planHeightMm / safeBoxH);
        double clampedMin = Math.Max((double)safeMin, requiredScale);
        var allowed = new[] { 50, 75, 100, 150, 200, 250, 300, 400, 500, 750, 1000 };
        foreach (int a in allowed)
        {
            if (a >= clampedMin && a <= safeMax)
            {
                return a;
            }
        }
        // When no listed scale lies between the required scale and safeMax, safeMax itself is
        // returned. This can be a value outside the list.
        return safeMax;
    }

    /// <summary>
    /// Builds a level code for sheet numbers. Characters matched by InvalidSheetNumberChars are
    /// removed, all whitespace is dropped, edge dashes and underscores are trimmed, and the result
    /// is capped at 12 characters. Missing, "-", or fully stripped names become "GEN".
    /// </summary>
    public static string SanitizeLevelCodeForSheetNumber(string? levelName)
    {
        var raw = TurkishText.ToUnicode(levelName ?? string.Empty, true).Trim();
        if (string.IsNullOrEmpty(raw) || raw == "-") return "GEN";
        var cleaned = InvalidSheetNumberChars.Replace(raw, string.Empty);
        cleaned = Regex.Replace(cleaned, @"\s+", string.Empty).Trim('-', '_');
        if (cleaned.Length > 12) cleaned = cleaned.Substring(0, 12);
        return string.IsNullOrEmpty(cleaned) ? "GEN" : cleaned;
    }

    public static string FormatSheetNumberFromTemplate(
        string? sheetNumberTemplate,
        string? rawPrefix,
        string? levelName,
        int desiredNumber,
        ISet<string>? occupiedSheetNumbers = null,
        bool isPlanSheet = false)
    {
        var safePrefix = SanitizeSheetPrefix(rawPrefix, "WE-");
        // With no template, numbering goes to BuildUniqueWallSheetNumber. Plan sheets get "P"
        // appended to the prefix.
        if (string.IsNullOrWhiteSpace(sheetNumberTemplate))
        {
            return BuildUniqueWallSheetNumber(isPlanSheet ? (safePrefix + "P") : safePrefix, desiredNumber, occupiedSheetNumbers);
        }
        var template = sheetNumberTemplate.Trim();
        var levelCode = SanitizeLevelCodeForSheetNumber(levelName);
        // Detects whether the template already marks plan sequences, either through "P{Seq}" at
        // the start or after "-"/"_", or through "{PlanSeq}". If it does not, plan sheets get "P"
        // added to the sequence text itself.
        var hasSeqPlaceholder = Regex.IsMatch(template, @"(^|[-_])P\{Seq\}|\{PlanSeq\}", RegexOptions.IgnoreCase);
        var seq = Math.Max(1, desiredNumber);
        string? previousEvaluated = null;
        while (true)
        {
            // Numbers below 100 are padded to two digits. For example, 3 becomes "03" ("P03" on a
            // plan sheet), while 105 stays "105".
            var seqText = seq < 100 ? seq.ToString("00", CultureInfo.InvariantCulture) : seq.ToString(CultureInfo.InvariantCulture);
            var effectiveSeq = (isPlanSheet && !hasSeqPlaceholder) ? "P" + seqText : seqText;
            var evaluated = Regex.Replace(template, @"\{([A-Za-z0-9_]+)\}", match =>
            {
                var key = match.Groups[1].Value.Trim().ToLowerInvariant();
                return key switch
                {
                    "prefix" => safePrefix,
                    "level" => levelCode,
                    "seq" or "planseq" or "n" => effectiveSeq,
                    _ => string.Empty
                };
            });
            // Unlike level codes, invalid characters here are replaced by dashes rather than
            // removed. The result is capped at 32 characters.
            evaluated = InvalidSheetNumberChars.Replace(evaluated, "-").Trim();
            if (evaluated.Length > 32) evaluated = evaluated.Substring(0, 32).Trim();
            if (string.IsNullOrEmpty(evaluated))
            {
                return BuildUniqueWallSheetNumber(isPlanSheet ? (safePrefix + "P") : safePrefix, seq, occupiedSheetNumbers);
            }
            // Set.Add both checks for a clash and reserves the number. A null set disables
            // uniqueness checks.
            if (occupiedSheetNumbers == null || occupiedSheetNumbers.Add(evaluated))
            {
                return evaluated;
            }
            // The loop stops when a free number is found or the result is empty. A template
            // with no sequence token gives the same text on every pass, so if that text is already
            // taken the prefix form is used instead.
            if (string.Equals(evaluated, previousEvaluated, StringComparison.Ordinal))
            {
                return BuildUniqueWallSheetNumber(isPlanSheet ? (safePrefix + "P") : safePrefix, seq, occupiedSheetNumbers);
            }
            previousEvaluated = evaluated;
            // Each clash tries the next sequence value.
            seq += 1;
        }
    }

    /// <summary>
    /// Builds a report with a title, headers and one row per candidate. Statuses come from
    /// EffectiveCandidateStatus rather than a raw field. Null input yields an empty row list.
    /// </summary>
    public static Dictionary<string, object?> BuildWallElevationsExportReport(IEnumerable<IDictionary<string, object?>>? candidateRows, bool isRoomMode = false)
    {
        var statusRows = (candidateRows ?? Enumerable.Empty<IDictionary<string, object?>>()).ToList();
        if (isRoomMode)
        {
            // The room report reads the room id from the "wall_id" key.
            var headers = new List<string> { "Room ID", "Room Number", "Room Name", "Level", "Area (m2)", "Proposed Elevation Pattern", "Missing Directions", "Status", "Note" };
            var rows = statusRows.Select(r => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["Room ID"] = FormatElementIdText(r.TryGetValue("wall_id", out var v) ? v : string.Empty),
                ["Room Number"] = GetString(r, "room_number"),
                ["Room Name"] = GetString(r, "room_name"),
                ["Level"] = GetString(r, "level"),
                ["Area (m2)"] = GetDouble(r, "area_m2"),
                ["Proposed Elevation Pattern"] = GetString(r, "proposed_name"),
                ["Missing Directions"] = GetString(r, "missing_dirs"),
                ["Status"] = EffectiveCandidateStatus(r),
                ["Note"] = GetString(r, "reason")
            }).ToList();
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["title"] = "Wall Elevations - Room Interior Elevations Report",
                ["headers"] = headers,
                ["rows"] = rows
            };
        }
        else
        {
            // In wall mode the headers come from the first row returned by
            // ExportWallElevationsCsvRows, while the row keys are fixed names.
            var rowsCsv = ExportWallElevationsCsvRows(statusRows);
            var headers = ((IEnumerable<object>)rowsCsv[0]).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).ToList();
            var rows = new List<Dictionary<string, object?>>();
            foreach (var row in statusRows)
            {
                rows.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["Wall ID"] = FormatElementIdText(row.TryGetValue("wall_id", out var value) ? value : string.Empty),
                    ["Wall Type"] = GetString(row, "wall_type"),
                    ["Level"] = GetString(row, "level"),
                    ["Length (m)"] = GetDouble(row, "length_m"),
                    ["Height (m)"] = GetDouble(row, "height_m"),
                    ["Area (m2)"] = GetDouble(row, "area_m2"),
                    ["Proposed Elevation Name"] = GetString(row, "proposed_name"),
                    ["Status"] = EffectiveCandidateStatus(row),
                    ["Note"] = GetString(row, "reason"),
                });
            }
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["title"] = "Wall Elevations Readiness & Candidates Report",
                ["headers"] = headers,
                ["rows"] = rows
            };
        }
    }
}
