/*
 * Builds the wall elevations studio as one HTML page from candidate wall or room rows and a
 * loosely typed settings dictionary. It copies the rows first and reads each setting with a
 * default, a clamp or a whitelist. When the existing-view skip is off, it relabels existing owned
 * rows as Ready. Outside room scope it sends the midpoints and unit normals of eligible walls to
 * the planner's marker collision check. It then packs rows, expanded into sheet items, into a
 * multi-sheet layout. The page is built from option lists, one table row per candidate, four
 * settings tabs, a sheet preview, an inspector, embedded init JSON and the studio script, and is
 * passed through the theme shell last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using static Veltavex.Shared.Core.PyText;
using static Veltavex.Shared.Core.TurkishText;

namespace Veltavex.Tools.WallElevations;

public static partial class WallElevationRules
{
    /// <summary>
    /// Returns a complete HTML document as a string. candidateRows may be null and is then treated
    /// as empty. scaleDenominator is used when the context has no "sheet_scale". It is also the
    /// fallback for an unparseable scale, but only when it is positive; otherwise 50 is the
    /// fallback. uiContext may be null, and every setting then takes its built-in default.
    /// </summary>
    public static string RenderWallElevationsHtmlReport(
        IEnumerable<IDictionary<string, object?>> candidateRows,
        int scaleDenominator = 50,
        IDictionary<string, object?>? uiContext = null)
    {
        // Each row is copied into a new Ordinal dictionary. The status and reason rewrites below
        // therefore change only these copies and leave the caller's dictionaries as they were. The
        // copy is per entry, so nested values such as "param_values" are shared with the input
        // rows, not duplicated.
        var rows = new List<IDictionary<string, object?>>(
            (candidateRows ?? Enumerable.Empty<IDictionary<string, object?>>()).Select(row =>
                new Dictionary<string, object?>(row, StringComparer.Ordinal)));

        // A missing context becomes an empty dictionary, so every TryGetValue below misses and
        // takes its default instead of needing a separate null check.
        var ctx = uiContext ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        // Only "en", compared case-insensitively after trimming, switches to English. Any other
        // value, including a missing one ("tr" by default), renders the Turkish strings through
        // the local S helper.
        var activeLang = GetString(ctx, "active_lang", "tr").Trim();
        bool isEn = string.Equals(activeLang, "en", StringComparison.OrdinalIgnoreCase);

        // Flags read in this form default to on: a missing key or a null value counts as true, and
        // only a value that Truthy rejects turns the flag off.
        bool skipExisting = !ctx.TryGetValue("skip_existing", out var vSkip) || vSkip == null || vSkip.Truthy();
        // Flags read in this form default to off: the key must exist and its value must pass
        // Truthy.
        bool updateOwned = ctx.TryGetValue("update_owned", out var vUpdate) && vUpdate.Truthy();
        // When existing owned views are not skipped, those rows are relabelled Ready before
        // anything else reads them. The summaries, collision eligibility, checkbox defaults and
        // badges all see the new status. The reason text tells whether the owned view will be
        // updated (update_owned on) or a second, differently named view created beside it.
        if (!skipExisting)
        {
            foreach (var r in rows)
            {
                // object.Equals against the string literal means a status stored as a non-string
                // value never matches and is left untouched.
                if (r.TryGetValue("status", out var st) && Equals(st, "Existing Owned Elevation"))
                {
                    r["status"] = "Ready";
                    r["reason"] = updateOwned
                        ? (isEn ? "Update existing tool-owned elevation crop, template, and name." : "Mevcut sahipli görünüşün kırpma, şablon ve ismi güncellenir.")
                        : (isEn ? "Create an additional distinctly named elevation; existing owned views remain unchanged." : "Mevcut sahipli görünüşler korunarak ayrı isimle yeni görünüş oluşturulur.");
                }
            }
        }

        // The normalized scope drives several branches below. "rooms" changes the naming default,
        // skips collision detection, and switches column headers, labels and the packing title.
        var curScope = NormalizeScope(ctx.TryGetValue("scope", out var vScope) ? Str(vScope) : "all");
        bool isRoomScope = curScope == "rooms";
        // A non-null context value wins even if it is blank, which is why the blank check follows.
        // A missing template defaults to the room pattern in room scope and to "{Param}"
        // otherwise.
        var namingTemplate = ctx.TryGetValue("naming_template", out var vNaming) && vNaming != null
            ? ToUnicode(vNaming) : (isRoomScope ? "IE_{RoomNo}_{RoomName}_{Dir}" : "{Param}");
        // Catches an empty or whitespace template that passed the null test above. The same
        // scope-based default then applies, so the row loop always has a non-blank template.
        if (string.IsNullOrWhiteSpace(namingTemplate)) namingTemplate = isRoomScope ? "IE_{RoomNo}_{RoomName}_{Dir}" : "{Param}";

        // Two summaries are kept. The local one supplies the counts shown in the KPIs and used for
        // the selection count. The planner's copy is read only for "elevation_readiness_score".
        // Both are indexed directly by key further down.
        var summary = SummarizeWallElevationPlan(rows);
        var packingDefaults = WallElevationPlannerRules.SummarizeWallElevationPlan(rows);

        // The context "sheet_scale" overrides the method argument. For example, a context value of
        // 75 gives 1:75, and an unparseable value with scaleDenominator 0 falls back to 50.
        int curSheetScale = ParseScaleDenominator(ctx.TryGetValue("sheet_scale", out var vScale) ? vScale : scaleDenominator, scaleDenominator > 0 ? scaleDenominator : 50);
        // Sheet numbering never starts below 1; a value of 0 or -3 becomes 1.
        int sheetStart = Math.Max(1, SafeInt(ctx.TryGetValue("sheet_start_number", out var vStart) ? vStart : 1, 1));
        // The gap between views is clamped to 6–80 mm and rounded to one decimal, matching the
        // input's min and max. For example, 100 becomes 80, 3 becomes 6, and 12.34 becomes 12.3.
        double sheetGap = Math.Round(Math.Max(6.0, Math.Min(80.0, SafeDouble(ctx.TryGetValue("sheet_gap_mm", out var vGap) ? vGap : 18.0, 18.0))), 1);

        // The marker offset defaults to -400 mm and is not clamped. It feeds the collision check,
        // the crop preview SVG and the view settings input.
        double wallOff = SafeDouble(ctx.TryGetValue("wall_offset_mm", out var vWOff) ? vWOff : -400.0, -400.0);
        // The four crop margins default to 200 mm and are not clamped. They go into sheet item
        // expansion, the crop preview and the inputs.
        double leftOff = SafeDouble(ctx.TryGetValue("left_offset_mm", out var vLOff) ? vLOff : 200.0, 200.0);
        double rightOff = SafeDouble(ctx.TryGetValue("right_offset_mm", out var vROff) ? vROff : 200.0, 200.0);
        double topOff = SafeDouble(ctx.TryGetValue("top_offset_mm", out var vTOff) ? vTOff : 200.0, 200.0);
        double bottomOff = SafeDouble(ctx.TryGetValue("bottom_offset_mm", out var vBOff) ? vBOff : 200.0, 200.0);

        // Far clip defaults to on under the same missing-or-null-means-true rule.
        bool farClipActive = !ctx.TryGetValue("far_clip_active", out var vFA) || vFA == null || vFA.Truthy();
        // Depth is clamped to 100–50000 mm and rounded to one decimal, so 60000 becomes 50000 and
        // 20 becomes 100. These bounds match the input's min and max attributes.
        double farClipOff = Math.Round(Math.Max(100.0, Math.Min(50000.0, SafeDouble(ctx.TryGetValue("far_clip_offset_mm", out var vFO) ? vFO : 1500.0, 1500.0))), 1);

        // The wall side mode is normalized once and reused three times: for the collision normal
        // sign ("back" gives -1), for sheet item expansion and for the selected option.
        var curWallSideMode = NormalizeWallSideMode(ctx.TryGetValue("wall_side_mode", out var vWSide) ? Str(vWSide) : "front");
        var curOrientRef = NormalizeOrientationReference(ctx.TryGetValue("orientation_reference", out var vOrient) ? Str(vOrient) : "line_normal");
        // An empty string is the "template / default" choice for detail level and display style;
        // it matches the blank option rendered later.
        var curDetailLevel = NormalizeDetailLevel(ctx.TryGetValue("detail_level", out var vDetail) ? Str(vDetail) : "");
        var curDisplayStyle = NormalizeDisplayStyle(ctx.TryGetValue("display_style", out var vStyle) ? Str(vStyle) : "");
        bool cropBoxVisible = ctx.TryGetValue("crop_box_visible", out var vCropVis) && vCropVis.Truthy();

        // The batch size is clamped to 5–50 to match both the range slider and the number input; a
        // stored 3 becomes 5 and 80 becomes 50.
        int batchSize = Math.Max(5, Math.Min(50, SafeInt(ctx.TryGetValue("batch_size", out var vBatch) ? vBatch : 10, 10)));

        string excText = ctx.TryGetValue("exception_text", out var vExcText) && vExcText != null ? ToUnicode(vExcText) : "";
        // The exception mode is trimmed and lowercased so it can be compared with the option
        // values at the filter tab. A value outside those five leaves no option marked selected.
        var curExcMode = (ctx.TryGetValue("exception_mode", out var vExcMode) ? Str(vExcMode) : "contains").Trim().ToLowerInvariant();

        // The prefix falls back to "WE-" only when the key is missing or null. An explicit empty
        // string is kept, which gives sheet numbers with no prefix.
        var sheetPrefix = ctx.TryGetValue("sheet_prefix", out var vPrefix) && vPrefix != null ? ToUnicode(vPrefix) : "WE-";
        // The number template and plan template are trimmed, but the prefix and title block name
        // are not, so their spacing reaches the packing step and the lookups unchanged.
        var sheetNumberTemplate = ctx.TryGetValue("sheet_number_template", out var vNumTpl) && vNumTpl != null ? ToUnicode(vNumTpl).Trim() : "";
        var sheetTitleBlock = ctx.TryGetValue("sheet_titleblock", out var vTB) && vTB != null ? ToUnicode(vTB) : "";
        var planViewTemplate = ctx.TryGetValue("plan_view_template", out var vPlanT) && vPlanT != null ? ToUnicode(vPlanT).Trim() : "";

        // Auto-fit plan scale and auto position both default to on.
        bool autoFitPlanScale = !ctx.TryGetValue("auto_fit_plan_scale", out var vAutoFit) || vAutoFit == null || vAutoFit.Truthy();
        bool autoPosition = !ctx.TryGetValue("auto_position", out var vAutoPos) || vAutoPos == null || vAutoPos.Truthy();
        bool excEnabled = ctx.TryGetValue("exception_enabled", out var vExcEn) && vExcEn.Truthy();
        bool placeOnSheet = ctx.TryGetValue("place_on_sheet", out var vPlaceOnSheet) && vPlaceOnSheet.Truthy();
        // Grouping sheets by level defaults to on; it is passed into packing and echoed to the
        // init JSON.
        bool groupByLevel = !ctx.TryGetValue("group_sheets_by_level", out var vGrpLvl) || vGrpLvl == null || vGrpLvl.Truthy();
        var curPlanSheetMode = NormalizePlanSheetMode(ctx.TryGetValue("plan_sheet_mode", out var vPlanSheetMode) ? Str(vPlanSheetMode) : "none");
        // The plan sheet scale is parsed with fallback 100 and then clamped to 10–1000, so 5
        // becomes 10. This differs from the elevation scale, which has no clamp.
        int curPlanSheetScale = Math.Max(10, Math.Min(1000, ParseScaleDenominator(ctx.TryGetValue("plan_sheet_scale", out var vPlanSheetScale) ? vPlanSheetScale : 100, 100)));
        bool placeExisting = ctx.TryGetValue("place_existing_on_sheets", out var vPlaceExisting) && vPlaceExisting.Truthy();
        // Curtain wall exclusion defaults to on. Here it only sets the checkbox; the filtering
        // itself is not done in this method.
        bool excludeCurtain = !ctx.TryGetValue("exclude_curtain", out var vExCurtain) || vExCurtain == null || vExCurtain.Truthy();

        // The active settings tab is whitelisted. Any unknown or missing value becomes "view", so
        // exactly one tab panel is marked active.
        string uiTab = (ctx.TryGetValue("ui_tab", out var vUiTab) ? Str(vUiTab) : "view").Trim().ToLowerInvariant();
        if (uiTab != "view" && uiTab != "naming" && uiTab != "filters" && uiTab != "sheets") uiTab = "view";

        // The inspector mode can only be "plan" (matched case-insensitively) or "crop"; anything
        // else renders the crop preview.
        string inspMode = string.Equals((ctx.TryGetValue("insp_mode", out var vInspMode) ? Str(vInspMode) : "crop").Trim(), "plan", StringComparison.OrdinalIgnoreCase) ? "plan" : "crop";
        string tableSearch = ctx.TryGetValue("table_search", out var vTblSrch) && vTblSrch != null ? ToUnicode(vTblSrch) : "";
        string selLevel = ctx.TryGetValue("table_level_filter", out var vLvl) && vLvl != null ? ToUnicode(vLvl) : "";
        string selType = ctx.TryGetValue("table_type_filter", out var vTyp) && vTyp != null ? ToUnicode(vTyp) : "";
        string selStatus = ctx.TryGetValue("table_status_filter", out var vSt) && vSt != null ? ToUnicode(vSt) : "";
        // The sort column stays -1 (no sort) when the key is missing or null; the value is only
        // handed to the client through the init JSON.
        int sortCol = ctx.TryGetValue("sort_col", out var vSortColRaw) && vSortColRaw != null ? SafeInt(vSortColRaw, -1) : -1;
        bool sortAsc = !ctx.TryGetValue("sort_asc", out var vSortAsc) || vSortAsc == null || vSortAsc.Truthy();
        bool cfgCollapsed = ctx.TryGetValue("cfg_collapsed", out var vCfgCol) && vCfgCol.Truthy();
        bool liveAuto = !ctx.TryGetValue("live_auto", out var vLiveAuto) || vLiveAuto == null || vLiveAuto.Truthy();
        // The scroll offset is kept non-negative before it is handed to the client for restoring
        // the position.
        int scrollY = Math.Max(0, SafeInt(ctx.TryGetValue("scroll_y", out var vScrollY) ? vScrollY : 0, 0));

        // The mere presence of "edited_name_ids", even with a null value, turns on edit
        // preservation. Custom names are then applied only for IDs in this set, not for every
        // entry in "custom_names".
        bool namesPreserveEdits = ctx.ContainsKey("edited_name_ids");
        // A missing or non-sequence value gives an empty set, so with preservation on and no IDs
        // listed, no custom name is applied.
        var editedNameIds = BuildHashSetFromSequence(ctx.TryGetValue("edited_name_ids", out var vEditedIds) ? vEditedIds : null);

        // Unlike name edits, preserved checks need both the key and a non-null value. Only then
        // are the checkbox states taken from the set instead of from row status.
        bool hasPreservedChecks = ctx.ContainsKey("preserved_checked_ids") && ctx["preserved_checked_ids"] != null;
        var preservedCheckedIdSet = BuildHashSetFromSequence(ctx.TryGetValue("preserved_checked_ids", out var vPrev) ? vPrev : null);

        // Flipped walls are keyed by formatted element ID text. The same text form is used for the
        // row lookups, the collision map and the init JSON.
        var flippedIds = new HashSet<string>(StringComparer.Ordinal);
        if (ctx.TryGetValue("flipped_ids", out var vFlipped))
        {
            // A string is itself enumerable (as characters), so it is excluded explicitly. Without
            // that, a single ID string would be split into one-character IDs.
            if (vFlipped is System.Collections.IEnumerable flEnum && vFlipped is not string)
            {
                foreach (var item in flEnum)
                {
                    var fs = FormatElementIdText(item);
                    if (!string.IsNullOrEmpty(fs)) flippedIds.Add(fs);
                }
            }
        }

        // Slot order and slot overrides are parsed once. They are used by the packing layout and
        // written back to the init JSON, so drag-and-drop changes survive a re-render.
        var slotOrder = ParseSlotOrder(ctx.TryGetValue("slot_order", out var vSlotOrder) ? vSlotOrder : null);
        var slotOverrides = ParseSlotOverrides(ctx.TryGetValue("slot_overrides", out var vSlotOverrides) ? vSlotOverrides : null);

        int collisionWarningCount = 0;
        var collisionMetaByWallId = new Dictionary<string, (string Partner, double DistMm, double RecOffsetMm)>(StringComparer.Ordinal);
        // Marker collisions are computed only for wall scopes; in room scope the count stays 0 and
        // no row gets collision data.
        if (!isRoomScope)
        {
            // The base sign of each outward normal follows the side mode: "back" gives -1, while
            // "front" and "both" give +1.
            double outNormalSign = curWallSideMode == "back" ? -1.0 : 1.0;
            var oldItems = new List<IDictionary<string, object?>>();
            foreach (var row in rows)
            {
                var eff = EffectiveCandidateStatus(row);
                // Only rows whose effective status is Ready or starts with "Existing" take part.
                // Excluded or invalid walls cannot raise or absorb collision warnings.
                bool isEligible = eff == "Ready" || eff.StartsWith("Existing", StringComparison.Ordinal);
                if (!isEligible) continue;
                // A row without a midpoint is skipped rather than placed at the origin, which
                // would create false collisions there.
                if (!row.TryGetValue("mid_x_mm", out var vMx) || vMx == null) continue;
                if (!row.TryGetValue("mid_y_mm", out var vMy) || vMy == null) continue;
                // NaN is used as the parse fallback so that unparseable coordinates drop out at
                // the finiteness check that follows, together with infinities.
                double mx = SafeDouble(vMx, Double.NaN);
                double my = SafeDouble(vMy, Double.NaN);
                if (double.IsNaN(mx) || double.IsNaN(my) || double.IsInfinity(mx) || double.IsInfinity(my)) continue;
                string wId = FormatElementIdText(row.TryGetValue("wall_id", out var vWid) ? vWid : "");
                // Rows whose wall ID formats to empty are skipped, since the collision results are
                // mapped back to rows by this ID.
                if (string.IsNullOrEmpty(wId)) continue;
                // "normal_x"/"normal_y" are preferred when present and non-null, with "nx"/"ny" as
                // the fallback. A missing normal defaults to (0, 1).
                double nxBase = row.TryGetValue("normal_x", out var vNX) && vNX != null ? SafeDouble(vNX, 0.0) : SafeDouble(row.TryGetValue("nx", out var vNX2) ? vNX2 : null, 0.0);
                double nyBase = row.TryGetValue("normal_y", out var vNY) && vNY != null ? SafeDouble(vNY, 1.0) : SafeDouble(row.TryGetValue("ny", out var vNY2) ? vNY2 : null, 1.0);
                // The normal is scaled to unit length, so (3, 4) becomes (0.6, 0.8). A near-zero
                // vector below 1e-6 cannot be scaled and is replaced by (0, 1).
                double magBase = Math.Sqrt(nxBase * nxBase + nyBase * nyBase);
                if (magBase > 1e-6) { nxBase /= magBase; nyBase /= magBase; } else { nxBase = 0.0; nyBase = 1.0; }
                // A flipped wall faces the opposite side of the mode. In "back" mode a normal of
                // (0.6, 0.8) is sent as (-0.6, -0.8) normally, and as (0.6, 0.8) when that wall is
                // flipped.
                double signedSide = flippedIds.Contains(wId) ? -outNormalSign : outNormalSign;
                // Each collision item holds only the ID, level, midpoint and signed unit normal.
                // The level comes from "level_name" when present, otherwise from "level".
                oldItems.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["wall_id"] = wId,
                    ["level_name"] = row.TryGetValue("level_name", out var vLv) && vLv != null ? vLv : GetString(row, "level", ""),
                    ["mid_x_mm"] = mx,
                    ["mid_y_mm"] = my,
                    ["normal_x"] = nxBase * signedSide,
                    ["normal_y"] = nyBase * signedSide,
                });
            }
            // A collision needs a pair, so with fewer than two eligible walls the detector is not
            // called and the count stays 0.
            if (oldItems.Count >= 2)
            {
                // The current marker offset is passed in, so changing it changes which markers
                // collide; 250.0 is passed to the detector as given.
                var marker = WallElevationPlannerRules.DetectElevationMarkerCollisions(oldItems, wallOff, 250.0);
                // The count comes from the detector's result and defaults to 0. It is shown in the
                // collisions KPI, independent of how many pairs are listed.
                collisionWarningCount = SafeInt(marker.TryGetValue("collision_count", out var vCnt) ? vCnt : 0, 0);
                if (marker.TryGetValue("collisions", out var vCols) && vCols is System.Collections.IEnumerable colsEnum)
                {
                    foreach (var colObj in colsEnum)
                    {
                        // Entries that are not string-keyed dictionaries are ignored rather than
                        // failing the render.
                        if (colObj is not System.Collections.Generic.IDictionary<string, object?> colDict) continue;
                        string wa = FormatElementIdText(colDict.TryGetValue("wall_id_a", out var vWa) ? vWa : null);
                        string wb = FormatElementIdText(colDict.TryGetValue("wall_id_b", out var vWb) ? vWb : null);
                        double dist = SafeDouble(colDict.TryGetValue("distance_mm", out var vDist) ? vDist : 0.0, 0.0);
                        // The recommended offset is taken as an absolute value, defaults to 500,
                        // and is floored at 150 on the next line. For example, -120 becomes 120
                        // and then 150.
                        double recOff = Math.Abs(SafeDouble(colDict.TryGetValue("recommended_offset_mm", out var vRec) ? vRec : 500.0, 500.0));
                        if (recOff < 150.0) recOff = 150.0;
                        // Both walls of a pair point at each other. A wall that appears in several
                        // pairs keeps only the last pair processed, so its row shows one partner
                        // and one distance.
                        collisionMetaByWallId[wa] = (wb, dist, recOff);
                        collisionMetaByWallId[wb] = (wa, dist, recOff);
                    }
                }
            }
        }

        // Any value that is not a non-generic IDictionary is replaced by an empty map. The result
        // is used for the sheet size lookup and echoed into the init JSON for the client preview.
        var titleblockDimensions = ctx.TryGetValue("titleblock_dimensions", out var vTbDims) && vTbDims is System.Collections.IDictionary
            ? (System.Collections.IDictionary)vTbDims
            : new Dictionary<string, object?>(StringComparer.Ordinal);
        // An 841 × 594 mm sheet is used unless the selected title block supplies usable
        // dimensions.
        double sheetWidthMm = 841.0, sheetHeightMm = 594.0;
        double? stripMm = null;
        // Dimensions are looked up only when a title block is selected and has an entry. With the
        // blank "auto first" choice, the defaults stay.
        if (titleblockDimensions is System.Collections.IDictionary tbDimsDict && !string.IsNullOrEmpty(sheetTitleBlock) && tbDimsDict.Contains(sheetTitleBlock))
        {
            var dims = tbDimsDict[sheetTitleBlock] as System.Collections.IDictionary;
            if (dims != null)
            {
                double rawW = SafeDouble(dims.Contains("width_mm") ? dims["width_mm"] : 841.0, 841.0);
                double rawH = SafeDouble(dims.Contains("height_mm") ? dims["height_mm"] : 594.0, 594.0);
                // Width and height are accepted only together and only when both exceed 100 mm.
                // For example, 420 × 50 is rejected and 841 × 594 is kept.
                if (rawW > 100.0 && rawH > 100.0) { sheetWidthMm = rawW; sheetHeightMm = rawH; }
                // The strip width stays null unless the entry has "strip_mm"; a present but
                // unparseable value becomes 180.
                if (dims.Contains("strip_mm")) stripMm = SafeDouble(dims["strip_mm"], 180.0);
            }
        }

        // Existing sheet numbers are compared case-insensitively after trimming, with blanks
        // dropped. Packing can then match against them when numbering new sheets.
        var existingSheetNumberSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ctx.TryGetValue("existing_sheet_numbers", out var vExSheetNums) && vExSheetNums is System.Collections.IEnumerable esnEnum && vExSheetNums is not string)
        {
            foreach (var num in esnEnum)
            {
                string sn = ToUnicode(num ?? "").Trim();
                if (!string.IsNullOrEmpty(sn)) existingSheetNumberSet.Add(sn);
            }
        }

        // The rows, with the current margins, naming template and side mode, are first expanded
        // into sheet items, which the packing layout then arranges. Its TotalSheets and TotalViews
        // feed the sheets KPI and the preview header. 15.0 is passed as given, and the title
        // switches on room scope.
        var sheetPlan = ComputeMultiSheetPackingLayout(
            ExpandCandidatesToSheetItems(rows, isRoomScope, skipExisting, updateOwned, leftOff, rightOff, topOff, bottomOff, namingTemplate, null, null, curWallSideMode),
            curSheetScale, sheetWidthMm, sheetHeightMm, stripMm,
            15.0, sheetGap, sheetPrefix, sheetStart,
            isRoomScope ? "Room Elevations" : "Wall Elevations",
            slotOrder, slotOverrides, existingSheetNumberSet, groupByLevel,
            curPlanSheetMode, curPlanSheetScale,
            sheetNumberTemplate);

        // Each option list comes from a context list and marks the entry equal to the context
        // value under the paired key. The templates, title block and viewport lists get a
        // localized blank first option so "none" or "default" can be chosen.
        var typeOptions = RenderElementTypeOptions("elevation_types", "elevation_type", false);
        var tmplOptions = "<option value=''>" + XmlEscape(S("(Görünüş Şablonu Yok)", "(No View Template)")) + "</option>" + RenderElementTypeOptions("view_templates", "view_template", false);
        var planTmplOptions = "<option value=''>" + XmlEscape(S("(Plan Şablonu Yok)", "(No Plan Template)")) + "</option>" + RenderElementTypeOptions("plan_view_templates", "plan_view_template", false);

        // Both parameter pickers read the same "parameter_choices" list but take their selection
        // from different keys. They start with an empty option so no parameter can be picked.
        var paramOptionsName = RenderElementTypeOptions("parameter_choices", "view_name_param", true);
        var paramOptionsEx = RenderElementTypeOptions("parameter_choices", "exception_param", true);
        var tbOptions = "<option value=''>" + XmlEscape(S("(Otomatik İlk Antet)", "(Auto First TitleBlock)")) + "</option>" + RenderElementTypeOptions("titleblock_types", "sheet_titleblock", false);
        var vpOptions = "<option value=''>" + XmlEscape(S("(Varsayılan Viewport)", "(Default Viewport)")) + "</option>" + RenderElementTypeOptions("viewport_types", "viewport_type", false);
        // A custom current scale is added and the list re-sorted, so the select still shows it.
        // For example, 30 gives 1:20, 1:25, 1:30, 1:50, 1:75 and 1:100.
        var scaleSet = new List<int>(new[] { 20, 25, 50, 75, 100 });
        if (!scaleSet.Contains(curSheetScale)) { scaleSet.Add(curSheetScale); scaleSet.Sort(); }
        var scaleOpts = string.Concat(scaleSet.Select(s => $"<option value='{s}'{(s == curSheetScale ? " selected" : "")}>1:{s}</option>"));
        // The plan scale list works the same way. A clamped value such as 10 is added, giving
        // 1:10, 1:50 and so on.
        var planScaleSet = new List<int>(new[] { 50, 100, 150, 200, 250 });
        if (!planScaleSet.Contains(curPlanSheetScale)) { planScaleSet.Add(curPlanSheetScale); planScaleSet.Sort(); }
        var planScaleOpts = string.Concat(planScaleSet.Select(s => $"<option value='{s}'{(s == curPlanSheetScale ? " selected" : "")}>1:{s}</option>"));

        // The option values match what NormalizeWallSideMode produced above, so exactly one option
        // carries "selected" for a normalized mode.
        var sideModeDefs = string.Concat(new[] {
            ("front", S("Ön Yüz (+ Offset)", "Front (+ Offset)")),
            ("back", S("Arka Yüz (- Offset)", "Back (- Offset)")),
            ("both", S("İki Yüz (Ön + Arka)", "Both Sides (Front + Back)"))
        }.Select(pair => $"<option value='{pair.Item1}'{(curWallSideMode == pair.Item1 ? " selected" : "")}>{pair.Item2}</option>"));

        var orientRefOpts = string.Concat(new[] {
            ("line_normal", S("Çizgi Normali (Line Normal)", "Line Normal (Curve)")),
            ("wall_exterior", S("Duvar Dış Yüzü (Exterior)", "Wall Exterior Orientation"))
        }.Select(pair => $"<option value='{pair.Item1}'{(curOrientRef == pair.Item1 ? " selected" : "")}>{pair.Item2}</option>"));

        // The blank option values here match the empty normalized detail level and display style,
        // so "template / default" is preselected when nothing is set.
        var detailOpts = string.Concat(new[] {
            ("", S("(Şablon / Varsayılan)", "(Template / Default)")),
            ("coarse", S("Kaba (Coarse)", "Coarse")),
            ("medium", S("Orta (Medium)", "Medium")),
            ("fine", S("İnce (Fine)", "Fine"))
        }.Select(pair => $"<option value='{pair.Item1}'{(curDetailLevel == pair.Item1 ? " selected" : "")}>{pair.Item2}</option>"));

        var styleOpts = string.Concat(new[] {
            ("", S("(Şablon / Varsayılan)", "(Template / Default)")),
            ("hidden_line", S("Gizli Çizgi (Hidden Line)", "Hidden Line")),
            ("shaded", S("Gölgeli (Shaded)", "Shaded")),
            ("consistent_colors", S("Tutarlı Renkler", "Consistent Colors")),
            ("wireframe", S("Tel Kafes (Wireframe)", "Wireframe"))
        }.Select(pair => $"<option value='{pair.Item1}'{(curDisplayStyle == pair.Item1 ? " selected" : "")}>{pair.Item2}</option>"));

        // The plan sheet modes are offered as fixed choices; the value normalized earlier picks
        // the selected one.
        var planSheetModeOpts = string.Concat(new[] {
            ("none", S("Plan Paftası Yok", "No Plan Sheets")),
            ("dedicated_per_level", S("Her Kat İçin Ayrı Plan Paftası (Key Plan)", "Dedicated Plan Sheet per Level (Key Plan)")),
            ("same_sheet_keyplan", S("Her Katın İlk Paftasına Küçük Plan Ekle", "Embed Key Plan on Level's First Sheet"))
        }.Select(pair => $"<option value='{pair.Item1}'{(curPlanSheetMode == pair.Item1 ? " selected" : "")}>{pair.Item2}</option>"));

        // The crop preview shows the first row's wall size, each floored at 0.5 m. With no rows it
        // shows a 3.6 × 3.0 m placeholder. The client redraws it per selected row.
        double firstDim = 3.6, firstHt = 3.0;
        if (rows.Count > 0)
        {
            firstDim = Math.Max(0.5, SafeDouble(rows[0].TryGetValue("length_m", out var vLen) ? vLen : 3.6, 3.6));
            firstHt = Math.Max(0.5, SafeDouble(rows[0].TryGetValue("height_m", out var vHt) ? vHt : 3.0, 3.0));
        }
        var cropBoxSvg = RenderWallElevationCropBoxSvg(firstDim, firstHt, leftOff, rightOff, topOff, bottomOff, wallOff);

        // The level list is sorted case-insensitively and deduplicated. It is seeded from
        // "level_names" and extended by the row loop below. "-" is dropped because it marks a row
        // with no level.
        var lvls = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ctx.TryGetValue("level_names", out var vLvlAll) && vLvlAll is System.Collections.IEnumerable lvlAllEnum)
        {
            foreach (var l in lvlAllEnum)
            {
                string ls = ToUnicode(l ?? "").Trim();
                if (!string.IsNullOrEmpty(ls) && ls != "-") lvls.Add(ls);
            }
        }
        // The wall type names are collected the same way, seeded from context and extended from
        // rows, with blanks dropped.
        var tps = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ctx.TryGetValue("wall_type_names", out var vTypAll) && vTypAll is System.Collections.IEnumerable typAllEnum)
        {
            foreach (var t in typAllEnum)
            {
                string ts = ToUnicode(t ?? "").Trim();
                if (!string.IsNullOrEmpty(ts)) tps.Add(ts);
            }
        }

        // One table row is built per candidate, in input order. Sorting and filtering happen
        // client-side through the data attributes written here.
        var rowsBuilder = new StringBuilder();
        foreach (var r in rows)
        {
            var wid = FormatElementIdText(r.TryGetValue("wall_id", out var vWid) ? vWid : string.Empty);
            var wt = r.TryGetValue("wall_type", out var vWType) && vWType != null ? ToUnicode(vWType) : string.Empty;
            // A row without a level shows "-", which is kept out of the level filters by the
            // checks below.
            var lvl = r.TryGetValue("level", out var vLvlName) && vLvlName != null ? ToUnicode(vLvlName) : "-";
            // The level elevation is written round-trip so the client can order levels by height
            // rather than by name.
            double lvlElevVal = SafeDouble(r.TryGetValue("level_elevation_ft", out var vLvlElev) ? vLvlElev : 0.0, 0.0);
            if (!string.IsNullOrEmpty(lvl) && lvl != "-") lvls.Add(lvl);
            if (!string.IsNullOrEmpty(wt)) tps.Add(wt);
            double dim = SafeDouble(r.TryGetValue("length_m", out var vLen) ? vLen : 0.0, 0.0);
            double ht = SafeDouble(r.TryGetValue("height_m", out var vHt) ? vHt : 0.0, 0.0);
            double area = SafeDouble(r.TryGetValue("area_m2", out var vArea) ? vArea : 0.0, 0.0);
            string prefName = GetString(r, "preferred_view_name", "");
            string nm = r.TryGetValue("proposed_name", out var vPName) && vPName != null ? ToUnicode(vPName) : string.Empty;
            // Any template other than the plain "{Param}" rebuilds the name from the row. The
            // preferred view name is passed as the base when present; otherwise the proposed name
            // is.
            if (!string.IsNullOrWhiteSpace(namingTemplate) && namingTemplate != "{Param}")
                nm = BuildNamingTemplateName(namingTemplate, r, string.IsNullOrWhiteSpace(prefName) ? nm : prefName);
            // A custom name exists when "custom_names" is a dictionary containing this row's ID.
            // With edit preservation on, it is applied only if the ID is also in the edited set.
            bool customExists = ctx.TryGetValue("custom_names", out var vCusts) && vCusts is System.Collections.IDictionary custDict && custDict.Contains(wid);
            bool hasCustom = customExists && (!namesPreserveEdits || editedNameIds.Contains(wid));
            // An applied custom name overrides both the proposed name and the template result, and
            // later marks the input as user-edited.
            if (hasCustom) nm = Str(((System.Collections.IDictionary)vCusts!)[wid]);
            string eff = EffectiveCandidateStatus(r);
            string rsn = r.TryGetValue("reason", out var vRes) && vRes != null ? ToUnicode(vRes) : string.Empty;
            string owned = GetString(r, "owned_view_name", S("Yok", "None"));
            string ownedViewId = GetString(r, "owned_view_id", "");
            string ownedBackId = GetString(r, "owned_back_view_id", "");
            // A back view name is read only when a back view ID exists, and the literal "None" is
            // cleared, so the client sees an empty value instead.
            string ownedBackName = string.IsNullOrEmpty(ownedBackId) ? string.Empty : GetString(r, "owned_back_view_name", "");
            if (ownedBackName == "None") ownedBackName = string.Empty;
            string sheetId = GetString(r, "sheet_id", "");
            string sheetNumber = GetString(r, "sheet_number", "");
            string wallMark = GetString(r, "wall_mark", "");
            string roomNo = GetString(r, "room_number", "");
            string roomName = GetString(r, "room_name", "");
            string dir = GetString(r, "dir", isRoomScope ? "N/S/E/W" : "");
            // The badge colour follows the effective status: Ready is green, any "Existing…"
            // status is the existing style, and all others use the skip style.
            string badgeCls = eff == "Ready" ? "b-ready" : (eff.StartsWith("Existing", StringComparison.Ordinal) ? "b-exist" : "b-skip");
            // With preserved checks, a row is checked only if its ID is in the set and it is
            // neither invalid nor excluded. Otherwise Ready rows are checked, plus existing ones
            // when update_owned is on.
            string chk = (hasPreservedChecks ? (eff != "Invalid Geometry" && eff != "Excluded by Exception" && preservedCheckedIdSet.Contains(wid))
                        : (eff == "Ready" || (updateOwned && eff.StartsWith("Existing", StringComparison.Ordinal)))) ? "checked='checked'" : string.Empty;
            bool isFlipped = flippedIds.Contains(wid);
            var hasCollMeta = collisionMetaByWallId.TryGetValue(wid, out var collMeta);
            // The sheet pill appears only when both the sheet ID and number are known. The click
            // handler stops propagation so it does not also select the row.
            var sheetBtn = (!string.IsNullOrEmpty(sheetId) && !string.IsNullOrEmpty(sheetNumber))
                ? $"<button type='button' class='we-sheet-pill' onclick='event.stopPropagation();openWeSheet(\"{HtmlAttrEscape(sheetId)}\")'>{XmlEscape(sheetNumber)}</button>"
                : "-";
            var reasonParts = new List<string>();
            if (!string.IsNullOrEmpty(rsn)) reasonParts.Add(XmlEscape(rsn));
            if (!string.IsNullOrEmpty(ownedBackId)) reasonParts.Add("<span class='badge b-exist'>(A+B)</span>");
            // The collision badge shows the rounded distance. For example, 183.6 mm reads "~184
            // mm".
            if (hasCollMeta) reasonParts.Add("<span class='badge b-warn'>" + XmlEscape(S($"Çakışma (~{Math.Round(collMeta.DistMm)} mm)", $"Collision (~{Math.Round(collMeta.DistMm)} mm)")) + "</span>");
            var reasonCell = string.Join(" ", reasonParts);
            var paramValuesJson = "";
            // The row's parameter values are serialized to JSON for the client-side naming
            // preview; 128 is passed to Dumps as given.
            if (r.TryGetValue("param_values", out var vPVals) && vPVals is System.Collections.IDictionary pvDict) paramValuesJson = Json.Dumps(pvDict, null, 128);
            var missDirs = GetString(r, "missing_dirs", "");

            // The format uses 45 positional arguments, {0} to {44}, and the placeholders in the
            // template are not in order. Any added value must take the next free index and be
            // appended at the end of the list. Invariant culture makes decimals use "." in the
            // attributes. {4:R} keeps full precision for sorting, while {4:0.00} rounds for
            // display.
            rowsBuilder.AppendFormat(CultureInfo.InvariantCulture,
                "<tr class='we-row' data-status='{0}' data-wall-id='{1}' data-level='{2}' data-level-elev='{22:R}' data-wtype='{3}' data-len='{4:R}' data-h='{5:R}' data-name='{6}' data-pref-name='{7}' data-mark='{8}' data-room-no='{9}' data-room-name='{10}' data-dir='{11}' data-owned-view='{12}' data-owned-view-id='{23}' data-owned-back-id='{27}' data-owned-back-name='{28}' data-sheet-id='{29}' data-sheet-no='{30}' data-x0='{31}' data-y0='{32}' data-x1='{33}' data-y1='{34}' data-mid-x='{35}' data-mid-y='{36}' data-nx='{37}' data-ny='{38}' data-collision='{39}' data-collision-dist='{40}' data-collision-partner='{41}' data-rec-offset='{42}' data-params='{43}' data-reason='{13}' data-missing-dirs='{21}' onclick='selectWeRow(this)'>" +
                "<td style='text-align:center;' onclick='event.stopPropagation()'><input type='checkbox' class='prm-row-chk we-row-chk' data-prm-multi='wall_ids' value='{1}' {14} onchange='updateWeSelectionCount()'/></td>" +
                "<td><a class='id-link' href='revit://select?id={1}' onclick='event.stopPropagation()'>#{1}</a></td>" +
                "<td>{15}</td>" +
                "<td>{16}</td>" +
                "<td style='text-align:right'>{4:0.00}</td>" +
                "<td style='text-align:right'>{5:0.00}</td>" +
                "<td style='text-align:right'>{17:0.00}</td>" +
                "<td style='text-align:center;' onclick='event.stopPropagation()'><button type='button' class='we-flip-btn{24}' onclick='toggleWeWallFlip(\"{1}\", this)'>{25}</button></td>" +
                "<td onclick='event.stopPropagation()'><input type='text' class='we-name-input' data-wall-id='{1}'{44} value='{6}' oninput='this.setAttribute(\"data-user-edited\",\"1\");if(typeof renderWeSheetPreview===\"function\")renderWeSheetPreview();' style='width:100%;min-width:160px;padding:4px 7px;border-radius:5px;font-size:12px;font-weight:700;'/></td>" +
                "<td>{26}</td>" +
                "<td><span class='badge {18}'>{19}</span></td>" +
                "<td>{20}</td></tr>",
                HtmlAttrEscape(eff), HtmlAttrEscape(wid), HtmlAttrEscape(lvl), HtmlAttrEscape(wt), dim, ht, HtmlAttrEscape(nm),
                HtmlAttrEscape(string.IsNullOrEmpty(prefName) ? nm : prefName), HtmlAttrEscape(wallMark), HtmlAttrEscape(roomNo), HtmlAttrEscape(roomName), HtmlAttrEscape(dir), HtmlAttrEscape(owned),
                HtmlAttrEscape(rsn), chk, XmlEscape(wt), XmlEscape(lvl), area, badgeCls,
                XmlEscape(StatusText(eff)), reasonCell, HtmlAttrEscape(missDirs), lvlElevVal, HtmlAttrEscape(ownedViewId),
                isFlipped ? " is-flipped" : string.Empty, isFlipped ? S("Ters", "Flipped") : "Normal", sheetBtn,
                HtmlAttrEscape(ownedBackId), HtmlAttrEscape(ownedBackName), HtmlAttrEscape(sheetId), HtmlAttrEscape(sheetNumber),
                FormatRowNumber("x0_mm", "", r), FormatRowNumber("y0_mm", "", r), FormatRowNumber("x1_mm", "", r), FormatRowNumber("y1_mm", "", r),
                FormatRowNumber("mid_x_mm", "", r), FormatRowNumber("mid_y_mm", "", r), FormatRowNumber("nx", "normal_x", r), FormatRowNumber("ny", "normal_y", r),
                hasCollMeta ? "1" : string.Empty, hasCollMeta ? Math.Round(collMeta.DistMm).ToString(CultureInfo.InvariantCulture) : string.Empty,
                hasCollMeta ? HtmlAttrEscape(collMeta.Partner) : string.Empty,
                hasCollMeta ? Math.Round(collMeta.RecOffsetMm).ToString(CultureInfo.InvariantCulture) : string.Empty,
                HtmlAttrEscape(paramValuesJson), hasCustom ? " data-user-edited='1'" : string.Empty);
        }

        // Each multi-filter yields the chosen values, a "none" flag and whether a selection was
        // given. The checklist renderers use the set when one is present; otherwise they check
        // every item unless "none" is set.
        ParseMultiFilter(ctx, "levels", out var lSel, out bool lvlNone, out var hasL);
        HashSet<string>? selectedLevelSet = hasL ? new HashSet<string>(lSel, StringComparer.OrdinalIgnoreCase) : null;
        ParseMultiFilter(ctx, "wall_types", out var tSel, out bool wtNone, out var hasT);
        HashSet<string>? selectedTypeSet = hasT ? new HashSet<string>(tSel, StringComparer.OrdinalIgnoreCase) : null;

        // An empty level or type list shows a localized placeholder message instead of an empty
        // scroll box.
        var levelChecklistHtml = lvls.Count == 0 ? $"<span style='font-size:11px;color:#64748B;'>{XmlEscape(S("Kat bulunamadı", "No levels found"))}</span>" : string.Concat(lvls.Select(RenderLvl));
        var typeChecklistHtml = tps.Count == 0 ? $"<span style='font-size:11px;color:#64748B;'>{XmlEscape(S("Duvar tipi bulunamadı", "No wall types found"))}</span>" : string.Concat(tps.Select(RenderTyp));
        // The table filter dropdowns list the same collected levels and types, with an empty "all"
        // option first.
        var lvlFltOpts = "<option value=''>" + XmlEscape(S("Tüm Katlar", "All Levels")) + "</option>" + string.Concat(lvls.Select(l => $"<option value='{HtmlAttrEscape(l)}'>{XmlEscape(l)}</option>"));
        var typFltOpts = "<option value=''>" + XmlEscape(S("Tüm Tipler", "All Types")) + "</option>" + string.Concat(tps.Select(t => $"<option value='{HtmlAttrEscape(t)}'>{XmlEscape(t)}</option>"));

        // An explicit status message wins. Otherwise the banner shows a scope-specific hint, with
        // the rooms hint used only in room scope.
        var statusMessage = ctx.TryGetValue("status_message", out var vStMsg) && vStMsg != null ? Str(vStMsg) : (isRoomScope ? S("Mahal İç Görünüşleri (N/S/E/W) modu aktif. Mahalleri seçip üst bardan Çalıştır tuşuna basın.", "Room Interior Elevations (N/S/E/W) mode active. Select rooms and run from the top command bar.") : S("İncelemek için tablodan bir satır seçin. Seçili öğeler üst bardaki Çalıştır tuşuyla üretilir.", "Select a candidate row to inspect its crop extents and 2D plan placement. Checked items run from the top bar."));
        // Excluded and invalid rows are added together for the single "excluded / invalid" KPI.
        int ignoredCount = SafeInt(summary["excluded_count"], 0) + SafeInt(summary["invalid_count"], 0);
        int readyCount = SafeInt(summary["ready_count"], 0);
        // With preserved checks, the count is the number of rows whose status value still equals
        // "Existing Owned Elevation". Otherwise it is the Ready count, plus the existing count
        // when update_owned is on. It is shown as the initial selection count.
        int selectedCount = hasPreservedChecks ? rows.Count(r2 => r2.TryGetValue("status", out var s2) && Equals(s2, "Existing Owned Elevation")) : (updateOwned ? readyCount + SafeInt(summary["existing_count"], 0) : readyCount);
        string itemKind = isRoomScope ? S("Mahal", "Room") : S("Duvar", "Wall");
        // "all" and any unrecognized scope both show the active plan label.
        var scopeLabel = curScope switch { "project" => S("Tüm Proje", "Entire Project"), "selected" => S("Revit Seçimi", "Revit Selection"), "rooms" => S("Mahal N/S/E/W", "Room N/S/E/W"), _ => S("Aktif Plan", "Active Plan") };
        var excModeOpts = string.Concat(new[] { ("contains", S("İçerir", "Contains")), ("equals", S("Tam Eşleşme", "Equals")), ("starts_with", S("İle Başlar", "Starts With")), ("ends_with", S("İle Biter", "Ends With")), ("not_contains", S("İçermez", "Does Not Contain")) }.Select(p => $"<option value='{p.Item1}'{(curExcMode == p.Item1 ? " selected" : "")}>{p.Item2}</option>"));
        var scopeOpts = string.Concat(new[] { ("all", S("Aktif Plan Duvarları", "Active Plan Walls")), ("project", S("Tüm Proje Duvarları", "Entire Project Walls")), ("selected", S("Revit Seçimi", "Revit Selection")), ("rooms", S("Mahal N/S/E/W İç Görünüşler", "Room N/S/E/W Interior Elevations")) }.Select(p => $"<option value='{p.Item1}'{(curScope == p.Item1 ? " selected" : "")}>{p.Item2}</option>"));

        var sheetInitJson = Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["active_lang"] = isEn ? "en" : "tr", ["scope"] = curScope, ["place_on_sheet"] = placeOnSheet, ["group_sheets_by_level"] = groupByLevel,
            ["plan_sheet_mode"] = curPlanSheetMode, ["plan_sheet_scale"] = curPlanSheetScale, ["plan_view_template"] = planViewTemplate,
            ["auto_fit_plan_scale"] = autoFitPlanScale, ["wall_side_mode"] = curWallSideMode, ["orientation_reference"] = curOrientRef,
            ["detail_level"] = curDetailLevel, ["display_style"] = curDisplayStyle, ["crop_box_visible"] = cropBoxVisible,
            ["flipped_ids"] = flippedIds.ToList(), ["ui_tab"] = uiTab, ["insp_mode"] = inspMode, ["cfg_collapsed"] = cfgCollapsed,
            ["table_search"] = tableSearch, ["table_level_filter"] = selLevel, ["table_type_filter"] = selType, ["table_status_filter"] = selStatus,
            ["sort_col"] = sortCol, ["sort_asc"] = sortAsc, ["scroll_y"] = scrollY, ["sheet_scale"] = curSheetScale,
            ["sheet_prefix"] = sheetPrefix, ["sheet_number_template"] = sheetNumberTemplate, ["sheet_start_number"] = sheetStart, ["sheet_gap_mm"] = sheetGap,
            ["slot_order"] = slotOrder, ["slot_overrides"] = SlotOverridesToDictionary(slotOverrides), ["existing_sheet_numbers"] = existingSheetNumberSet.ToList(),
            ["titleblock_dimensions"] = titleblockDimensions
        }, null, 128).Replace("<", "\\u003c");

        // The page is written top to bottom; the element IDs and data-prm-key attributes are what
        // the studio script binds to.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendFormat(CultureInfo.InvariantCulture, "<html lang='{0}'>\n", isEn ? "en" : "tr");
        // The studio CSS is inlined in a style element, so the page needs no external files.
        sb.AppendLine("<head>"); sb.AppendLine("<meta charset='utf-8'/>"); sb.AppendLine("<title>Wall Elevations &amp; Room Interior Studio</title>"); sb.AppendLine("<style>"); sb.AppendLine(WallElevationsStudioCss); sb.AppendLine("</style>"); sb.AppendLine("</head>");
        sb.AppendLine("<body>"); sb.AppendLine("<div class='wrap'>");
        // The hero pill shows the scope label, the total candidate count with its item kind, and
        // the number of collected levels.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='hero'><div><h1>{4}</h1><p>{5}</p></div><div class='hero-pill'>{0} &middot; {1} {2} &middot; {3} {6}</div></div>", XmlEscape(scopeLabel), summary["total_walls"], XmlEscape(itemKind), lvls.Count, XmlEscape(S("Duvar Görünüşleri, Mahal N/S/E/W & Pafta Yerleşim Stüdyosu", "Wall Elevations, Interior N/S/E/W & Sheet Packing Studio")), XmlEscape(S("Kat bazlı otomatik paftalama, plan/anahtar plan yerleşimi, 2B mini-harita, çakışma denetimi ve sahiplik yönetimi", "Level-separated sheet packing, key plan placement, 2D mini-map inspection, collision checks & ownership control")), XmlEscape(S("Kat", "Levels")));
        // The collisions KPI is amber when any collision was counted and green at zero. The
        // readiness score comes from the planner summary, and the estimated sheets value comes
        // from the packing layout.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='kpis'><div class='kpi'><div class='lbl'>{8}</div><div class='val'>{1}</div></div><div class='kpi'><div class='lbl'>{9}</div><div class='val' style='color:#047857'>{2}</div></div><div class='kpi'><div class='lbl'>{10}</div><div class='val'>{3}</div></div><div class='kpi'><div class='lbl'>{11}</div><div class='val' style='color:#B45309'>{4}</div></div><div class='kpi'><div class='lbl'>{12}</div><div class='val' id='weKpiCollisions' style='color:{14}'>{13}</div></div><div class='kpi'><div class='lbl'>{15}</div><div class='val'>{5}/100</div></div><div class='kpi'><div class='lbl' id='weKpiScaleLbl'>{16} (1:{6})</div><div class='val' id='weKpiSheets'>{7}</div></div></div>",
            itemKind, summary["total_walls"], readyCount, summary["existing_count"], ignoredCount, packingDefaults["elevation_readiness_score"], curSheetScale, sheetPlan.TotalSheets, XmlEscape(S("Aday " + itemKind, "Candidate " + itemKind + "s")), XmlEscape(S("Oluşturulmaya Hazır", "Ready to Create")), XmlEscape(S("Mevcut Sahipli", "Existing Owned")), XmlEscape(S("Hariç / Geçersiz", "Excluded / Invalid")), XmlEscape(S("Çakışan İşaretçi", "Marker Collisions")), collisionWarningCount, collisionWarningCount > 0 ? "#B45309" : "#047857", XmlEscape(S("Hazırlık Puanı", "Readiness Score")), XmlEscape(S("Tahmini Pafta", "Est. Sheets")));
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div id='weStatusBanner' class='status-banner' role='status' aria-live='polite'><span id='weStatusText'>{0}</span></div>", XmlEscape(statusMessage));
        sb.AppendLine("<div class='studio-cfg' id='prmToolSpecificStudioDeck'>");
        // Hidden controls carry the scope, auto position, active tab and collapsed state under
        // data-prm-key. They sync with the visible buttons without appearing in the layout.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<select id='weScope' data-prm-key='scope' class='we-hidden-sync'>{0}</select><input type='checkbox' id='weAutoPos' data-prm-key='auto_position' class='we-hidden-sync'{1}/><input type='hidden' id='weUiTabInput' data-prm-key='ui_tab' value='{2}'/><input type='hidden' id='weUiCfgCollapsedInput' data-prm-key='cfg_collapsed' value='{3}'/>", scopeOpts, autoPosition ? " checked='checked'" : string.Empty, HtmlAttrEscape(uiTab), cfgCollapsed ? "1" : "0");
        // The active scope tab, the sheet mode pill and the live refresh checkbox are preset from
        // the settings read above. The selected count starts at the value computed from the
        // summaries.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='we-mode-bar'><div class='we-segmented'><button type='button' class='scope-tab{0}' data-scope='all' onclick='setWeScope(\"all\")'>{4} {14}</button><button type='button' class='scope-tab{1}' data-scope='project' onclick='setWeScope(\"project\")'>{5} {15}</button><button type='button' class='scope-tab{2}' data-scope='selected' onclick='setWeScope(\"selected\")'>{6} {16}</button><button type='button' class='scope-tab{3}' data-scope='rooms' onclick='setWeScope(\"rooms\")'>{7} {17}</button></div><div class='we-mode-right'><span class='we-sel-chip'>{18}: <strong id='weBtnSelCount'>{11}</strong></span><button type='button' id='weSheetModeBtn' class='scope-tab sheet-mode-pill{8}' onclick='toggleWeSheetMode()'>{9} <span id='weSheetModeBtnLabel'>{10}</span></button><label class='we-live-pill' title='{19}'><input type='checkbox' id='weLiveAutoChk' data-prm-key='live_auto'{12}/> {20}</label><button type='button' id='weToggleCfgBtn' class='btn mini' onclick='toggleWeCfgBody()'>{13}</button></div></div>",
            curScope == "all" ? " active" : "", curScope == "project" ? " active" : "", curScope == "selected" ? " active" : "", curScope == "rooms" ? " active" : "", WeSvgIcon("layers", 13), WeSvgIcon("box", 13), WeSvgIcon("crosshair", 13), WeSvgIcon("home", 13), placeOnSheet ? " active" : "", WeSvgIcon("layout", 13), XmlEscape(placeOnSheet ? S("Paftaya Ekleme Modu: AÇIK", "Sheet Placement Mode: ON") : S("Paftaya Ekleme Modu: KAPALI", "Sheet Placement Mode: OFF")), selectedCount, liveAuto ? " checked='checked'" : string.Empty, XmlEscape(cfgCollapsed ? S("Ayarları Göster", "Show Settings") : S("Ayarları Daralt", "Collapse Settings")), XmlEscape(S("Aktif Plan", "Active Plan")), XmlEscape(S("Tüm Proje", "All Project")), XmlEscape(S("Revit Seçimi", "Revit Selection")), XmlEscape(S("Mahal N/S/E/W", "Room N/S/E/W")), XmlEscape(S("Seçili", "Selected")), HtmlAttrEscape(S("Seçim değiştikten 650 ms sonra otomatik Revit senkronizasyonu", "Automatic Revit sync 650 ms after setting changes")), XmlEscape(S("Canlı Yenile", "Live Refresh")));
        
        // The settings body is hidden with inline style when collapsed, so the toggle button only
        // needs to switch the display.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div id='weCfgBody'{0}>", cfgCollapsed ? " style='display:none;'" : string.Empty);
        // The tab button whose name matches the whitelisted tab gets "active"; the matching panel
        // below gets the same class.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='we-tabs'><button type='button' class='we-tab-btn{0}' data-we-tab='view' onclick='setWeCfgTab(\"view\")'>{4} {8}</button><button type='button' class='we-tab-btn{1}' data-we-tab='naming' onclick='setWeCfgTab(\"naming\")'>{5} {9}</button><button type='button' class='we-tab-btn{2}' data-we-tab='filters' onclick='setWeCfgTab(\"filters\")'>{6} {10}</button><button type='button' class='we-tab-btn{3}' data-we-tab='sheets' onclick='setWeCfgTab(\"sheets\")'>{7} {11}</button></div>",
            uiTab == "view" ? " active" : "", uiTab == "naming" ? " active" : "", uiTab == "filters" ? " active" : "", uiTab == "sheets" ? " active" : "", WeSvgIcon("crop", 13), WeSvgIcon("tag", 13), WeSvgIcon("shield", 13), WeSvgIcon("layout", 13), XmlEscape(S("1. Görünüş, Yön & Kesim", "1. View, Direction & Crop")), XmlEscape(S("2. İsimlendirme & Sahiplik", "2. Naming & Ownership")), XmlEscape(S("3. Filtreler, İstisna & Preset", "3. Filters, Exceptions & Presets")), XmlEscape(S("4. Pafta & Plan Yerleşimi", "4. Sheets & Plan Packing")));
        
        // The view panel writes offsets with {5:0} and similar formats, so values are rounded to
        // whole millimetres in the inputs, for example -412.6 shows as -413. The batch value fills
        // both the slider and the number box.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='we-tab-panel{0}' data-we-panel='view'><div class='we-tab-grid'><div class='cfg-box'><h4>{1} {14}</h4><div class='cfg-2col'><div><label>Elevation ViewFamilyType</label><select id='weElevationType' data-prm-key='elevation_type'>{2}</select></div><div><label>{15}</label><select id='weViewTemplate' data-prm-key='view_template'>{3}</select></div><div><label>{16}</label><select id='weWallSideMode' data-prm-key='wall_side_mode'>{4}</select></div><div><label>{17}</label><input type='number' id='weWallOffset' data-prm-key='wall_offset_mm' value='{5:0}' step='50'/></div><div><label>{18}</label><select id='weOrientRef' data-prm-key='orientation_reference'>{19}</select></div><div><label>{20}</label><div style='display:flex;gap:4px;'><select id='weDetailLevel' data-prm-key='detail_level'>{21}</select><select id='weDisplayStyle' data-prm-key='display_style'>{22}</select></div></div></div></div><div class='cfg-box'><h4>{6} {23}</h4><div class='cfg-2col'><div><label>{24}</label><div style='display:flex;gap:4px;'><input type='number' id='weLeftOffset' data-prm-key='left_offset_mm' value='{7:0}' step='50'/><input type='number' id='weRightOffset' data-prm-key='right_offset_mm' value='{8:0}' step='50'/></div></div><div><label>{25}</label><div style='display:flex;gap:4px;'><input type='number' id='weTopOffset' data-prm-key='top_offset_mm' value='{9:0}' step='50'/><input type='number' id='weBottomOffset' data-prm-key='bottom_offset_mm' value='{10:0}' step='50'/></div></div><div><label>{26}</label><input type='number' id='weFarClipOffset' data-prm-key='far_clip_offset_mm' value='{11:0}' min='100' max='50000' step='100'/></div><div><label>{27}</label><div style='display:flex;gap:6px;align-items:center;'><input type='range' id='weBatchRange' min='5' max='50' step='5' value='{12}' style='flex:1;'/><input type='number' id='weBatchSize' data-prm-key='batch_size' min='5' max='50' value='{12}' style='width:58px;'/></div></div></div><div class='pill-row'><label class='pill'><input type='checkbox' id='weFarClipActive' data-prm-key='far_clip_active'{13}/> {28}</label><label class='pill'><input type='checkbox' id='weCropBoxVisible' data-prm-key='crop_box_visible'{29}/> {30}</label></div></div></div></div>",
            uiTab == "view" ? " active" : "", WeSvgIcon("sliders", 13), typeOptions, tmplOptions, sideModeDefs, wallOff, WeSvgIcon("crop", 13), leftOff, rightOff, topOff, bottomOff, farClipOff, batchSize, farClipActive ? " checked='checked'" : string.Empty,
            XmlEscape(S("Görünüş Tipi, Şablon, Yön & Grafik", "View Type, Template, Direction & Graphics")), XmlEscape(S("View Template (Opsiyonel)", "View Template (Optional)")), XmlEscape(S("Duvar Bakış Yönü", "Wall View Side")), XmlEscape(S("İşaretçi Uzaklığı (mm)", "Marker Offset (mm)")), XmlEscape(S("Yön Referansı", "Orientation Reference")), orientRefOpts, XmlEscape(S("Detay Seviyesi / Görsel Stil", "Detail Level / Visual Style")), detailOpts, styleOpts, XmlEscape(S("Kırpma Sınırları, Derinlik (Far Clip) & Parti", "Crop Extents, Far Clip & Batch Size")), XmlEscape(S("Sol / Sağ Pay (mm)", "Left / Right Margin (mm)")), XmlEscape(S("Üst / Alt Pay (mm)", "Top / Bottom Margin (mm)")), XmlEscape(S("Görünüş Derinliği (mm)", "Far Clip Depth (mm)")), XmlEscape(S("Parti Boyutu (5-50)", "Batch Size (5-50)")), XmlEscape(S("Far Clip Aktif (Arka plandaki öğeleri kes)", "Far Clip Active (Cut background geometry)")), cropBoxVisible ? " checked='checked'" : string.Empty, XmlEscape(S("Kırpma Çerçevesi Görünür", "Crop Region Visible")));

        // Doubled braces in AppendFormat produce literal braces, so the template chips render
        // tokens such as {Level} - {Param} rather than being read as placeholders.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='we-tab-panel{0}' data-we-panel='naming'><div class='we-tab-grid'><div class='cfg-box'><h4>{1} {8}</h4><div class='cfg-2col'><div><label>{9}</label><select id='weNameParam' data-prm-key='view_name_param'>{2}</select></div><div><label>{10}</label><input type='text' id='weNamingTemplate' data-prm-key='naming_template' value='{3}' placeholder='{11}'/></div></div><div class='pill-row'><button type='button' class='tpl-chip' onclick='applyWeTemplateChip(\"{{Param}}\")'>{{Param}}</button><button type='button' class='tpl-chip' onclick='applyWeTemplateChip(\"{{Level}} - {{Param}}\")'>{{Level}} - {{Param}}</button><button type='button' class='tpl-chip' onclick='applyWeTemplateChip(\"{{Level}}_{{Mark}}_{{Dir}}\")'>{{Level}}_{{Mark}}_{{Dir}}</button><button type='button' class='tpl-chip' onclick='applyWeTemplateChip(\"WE_{{Id}}_{{WallType}}\")'>WE_{{Id}}_{{WallType}}</button><button type='button' class='tpl-chip' onclick='applyWeTemplateChip(\"IE_{{RoomNo}}_{{RoomName}}_{{Dir}}\")'>IE_{{RoomNo}}_{{RoomName}}_{{Dir}}</button></div></div><div class='cfg-box'><h4>{4} {12}</h4><div class='pill-row' style='margin-top:2px;'><label class='pill'><input type='checkbox' id='weSkipExisting' data-prm-key='skip_existing'{5}/> {13}</label><label class='pill'><input type='checkbox' id='weUpdateOwned' data-prm-key='update_owned'{6}/> {14}</label><label class='pill'><input type='checkbox' id='weExcludeCurtain' data-prm-key='exclude_curtain'{7}/> {15}</label></div></div></div></div>",
            uiTab == "naming" ? " active" : "", WeSvgIcon("tag", 13), paramOptionsName, HtmlAttrEscape(namingTemplate), WeSvgIcon("check-square", 13), skipExisting ? " checked='checked'" : string.Empty, updateOwned ? " checked='checked'" : string.Empty, excludeCurtain ? " checked='checked'" : string.Empty,
            XmlEscape(S("Görünüş İsimlendirme Şablonu", "View Naming Template")), XmlEscape(S("Kaynak Parametre", "Source Parameter")), XmlEscape(S("İsimlendirme Şablonu", "Naming Template")), HtmlAttrEscape(S("{Param} veya {Level} - {Param}", "{Param} or {Level} - {Param}")), XmlEscape(S("Sahiplik & Duvar Kategorisi Kuralları", "Ownership & Wall Category Rules")), XmlEscape(S("Mevcut Sahipli Görünüşleri Atla", "Skip Existing Owned Views")), XmlEscape(S("Mevcut Sahiplileri Güncelle (Kırpma/Şablon/İsim)", "Update Existing Owned (Crop/Template/Name)")), XmlEscape(S("Giydirme Cepheleri (Curtain) Hariç Tut", "Exclude Curtain Walls")));

        // The filters panel holds the exclusion rule, the JSON preset import, export and reset
        // actions, and the level and wall type checklists rendered earlier.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='we-tab-panel{0}' data-we-panel='filters'><div class='we-tab-grid'><div class='cfg-box'><h4>{1} {11}</h4><div class='cfg-2col'><div><label>{12}</label><select id='weExcParam' data-prm-key='exception_param'>{2}</select></div><div><label>{13}</label><select id='weExcMode' data-prm-key='exception_mode'>{3}</select></div><div style='grid-column:1 / -1;'><label>{14}</label><input type='text' id='weExcText' data-prm-key='exception_text' value='{4}' placeholder='{15}'/></div></div><div class='pill-row'><label class='pill'><input type='checkbox' id='weExcEnabled' data-prm-key='exception_enabled'{5}/> {16}</label></div><div class='pill-row'><button type='button' class='btn mini' onclick='runWeStudioAction(\"export_settings\")'>{6} Export JSON</button><button type='button' class='btn mini' onclick='runWeStudioAction(\"import_settings\")'>{7} Import JSON</button><label class='btn mini' style='cursor:pointer;'>{7} {17}<input type='file' id='weImportJsonInput' accept='.json,application/json' style='display:none;' onchange='handleWeImportJsonFile(this)'/></label><button type='button' class='btn mini' onclick='runWeStudioAction(\"reset_settings\")'>{8} {18}</button></div></div><div class='multi-box'><div class='multi-head'><span>{19}</span><span style='display:flex;gap:4px;'><button type='button' class='btn mini' onclick='toggleWeMulti(\".we-lvl-chk\", true)'>{20}</button><button type='button' class='btn mini' onclick='toggleWeMulti(\".we-lvl-chk\", false)'>{21}</button></span></div><div class='multi-scroll'>{9}</div></div><div class='multi-box'><div class='multi-head'><span>{22}</span><span style='display:flex;gap:4px;align-items:center;'><input type='text' id='weWTypeSearch' placeholder='{23}' oninput='filterWeWallTypeList()' style='padding:2px 6px;border:1px solid #CBD5E1;border-radius:5px;font-size:11px;width:120px;'/><button type='button' class='btn mini' onclick='toggleWeMulti(\".we-wtype-chk\", true)'>{20}</button><button type='button' class='btn mini' onclick='toggleWeMulti(\".we-wtype-chk\", false)'>{21}</button></span></div><div class='multi-scroll'>{10}</div></div></div></div>",
            uiTab == "filters" ? " active" : "", WeSvgIcon("shield", 13), paramOptionsEx, excModeOpts, HtmlAttrEscape(excText), excEnabled ? " checked='checked'" : string.Empty, WeSvgIcon("download", 12), WeSvgIcon("upload", 12), WeSvgIcon("reset", 12), levelChecklistHtml, typeChecklistHtml,
            XmlEscape(S("Parametre İstisna Kuralı & Preset", "Parameter Exclusion Rule & Presets")), XmlEscape(S("İstisna Parametresi", "Exclusion Parameter")), XmlEscape(S("Eşleşme Kuralı", "Match Rule")), XmlEscape(S("Aranan İstisna Metni", "Exclusion Match Text")), HtmlAttrEscape(S("örn. Şaft, Hariç, Core...", "e.g. Shaft, Exclude, Core...")), XmlEscape(S("Parametre İstisnasını Etkinleştir", "Enable Parameter Exclusion")), XmlEscape(S(".json Yükle", "Load .json")), XmlEscape(S("Sıfırla", "Reset")), XmlEscape(S("Kat (Level) Çoklu Filtresi", "Level Multi-Filter")), XmlEscape(S("Tümü", "All")), XmlEscape(S("Hiçbiri", "None")), XmlEscape(S("Duvar Tipi Arama & Filtresi", "Wall Type Search & Filter")), HtmlAttrEscape(S("Duvar tipi ara...", "Search wall types...")));

        // The sheets panel presets prefix, number template, title block, scales, start number, gap
        // and the level or plan options. The gap is written with {7:0}, so 12.3 shows as 12.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='we-tab-panel{0}' data-we-panel='sheets'><div class='we-tab-grid'><div class='cfg-box'><h4>{1} {14}</h4><div class='cfg-2col'><div><label>{15}</label><input type='text' id='weSheetPrefix' data-prm-key='sheet_prefix' value='{2}'/></div><div><label>{16}</label><input type='text' id='weSheetNumTpl' data-prm-key='sheet_number_template' value='{17}' placeholder='{{Prefix}}{{Level}}-{{Seq}}'/></div><div><label>{18}</label><select id='weSheetTitleBlock' data-prm-key='sheet_titleblock'>{3}</select></div><div><label>{19}</label><select id='weSheetScale' data-prm-key='sheet_scale'>{4}</select></div><div><label>{20}</label><select id='weViewportType' data-prm-key='viewport_type'>{5}</select></div><div><label>{21}</label><div style='display:flex;gap:4px;'><input type='number' id='weSheetStartNumber' data-prm-key='sheet_start_number' value='{6}' min='1' step='1'/><input type='number' id='weSheetGapMm' data-prm-key='sheet_gap_mm' value='{7:0}' min='6' max='80' step='2'/></div></div></div><div class='pill-row'><label class='pill'><input type='checkbox' id='wePlaceSheet' data-prm-key='place_on_sheet'{8}/> {22}</label></div></div><div class='cfg-box'><h4>{9} {23}</h4><div class='cfg-2col'><div style='grid-column:1 / -1;'><label>{24}</label><select id='wePlanSheetMode' data-prm-key='plan_sheet_mode'>{10}</select></div><div><label>{25}</label><select id='wePlanSheetScale' data-prm-key='plan_sheet_scale'>{11}</select></div><div><label>{26}</label><select id='wePlanViewTemplate' data-prm-key='plan_view_template'>{27}</select></div></div><div class='pill-row'><label class='pill'><input type='checkbox' id='weAutoFitPlanScale' data-prm-key='auto_fit_plan_scale'{28}/> {29}</label><label class='pill'><input type='checkbox' id='weGroupByLevel' data-prm-key='group_sheets_by_level'{12}/> {30}</label><label class='pill'><input type='checkbox' id='wePlaceExisting' data-prm-key='place_existing_on_sheets'{13}/> {31}</label></div></div></div></div>",
            uiTab == "sheets" ? " active" : "", WeSvgIcon("layout", 13), HtmlAttrEscape(sheetPrefix), tbOptions, scaleOpts, vpOptions, sheetStart, sheetGap, placeOnSheet ? " checked='checked'" : string.Empty, WeSvgIcon("layers", 13), planSheetModeOpts, planScaleOpts, groupByLevel ? " checked='checked'" : string.Empty, placeExisting ? " checked='checked'" : string.Empty,
            XmlEscape(S("Pafta Numaralama, Şablon, Antet & Ölçek", "Sheet Numbering, Template, TitleBlock & Scale")), XmlEscape(S("Pafta Ön Eki (Prefix)", "Sheet Prefix")), XmlEscape(S("Pafta No Şablonu (Opsiyonel)", "Sheet No. Template (Optional)")),HtmlAttrEscape(sheetNumberTemplate), XmlEscape(S("Antet (TitleBlock)", "TitleBlock Family")), XmlEscape(S("Görünüş Ölçeği (Scale)", "Elevation Scale")), XmlEscape(S("Viewport Tipi", "Viewport Type")), XmlEscape(S("Başlangıç No / Boşluk (mm)", "Start No / Gap (mm)")), XmlEscape(S("Paftaya Ekle (Place on Sheets)", "Place on Sheets")), XmlEscape(S("Kat Bazlı Paftalama & Plan Paftası", "Level-Separated Sheets & Key Plan")), XmlEscape(S("Kat Planı / Anahtar Plan Paftası", "Floor Plan / Key Plan Mode")), XmlEscape(S("Plan Paftası Ölçeği (Yedek)", "Plan Sheet Scale (Fallback)")), XmlEscape(S("Plan View Template", "Plan View Template")), planTmplOptions, autoFitPlanScale ? " checked='checked'" : string.Empty, XmlEscape(S("Plan Ölçeğini Otomatik Sığdır", "Auto-Fit Plan Scale")), XmlEscape(S("Katları Ayrı Paftalara Koy (Her paftada tek kat)", "Isolate Levels per Sheet")), XmlEscape(S("Mevcut Açıkta Kalan Görünüşleri de Paftala", "Also Place Existing Unsheeted Views")));
        
        // Closes the settings body and the studio settings container opened above.
        sb.AppendLine("</div></div>");

        // The preview body is hidden unless sheet placement is on. The last argument is left
        // unescaped because it contains its own strong markup and an already escaped ampersand.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='sheet-preview-card' id='weSheetPreviewPanel'><div class='sheet-preview-head'><div class='sheet-preview-title'>{0} <span>{10}</span><span class='sheet-dir-pill' id='weSheetSummaryBadge'>{1} {11} / {2} {12} (1:{3})</span><span class='sheet-dir-pill'>{13}</span></div><div style='display:flex;gap:6px;flex-wrap:wrap;align-items:center;'><button type='button' class='btn mini' onclick='selectWeSheetPage(weActiveSheetPage - 1)'>{4} {14}</button><button type='button' class='btn mini' onclick='selectWeSheetPage(weActiveSheetPage + 1)'>{15} {5}</button><button type='button' id='weResetSheetLayoutBtn' class='btn mini' onclick='resetWeSheetLayout()'>{6} {16}</button><button type='button' id='weToggleSheetPreviewBtn' class='btn mini' onclick='toggleWeSheetPreviewVisibility()'>{8}</button></div></div><div id='weSheetLevelSummary' class='sheet-lvl-summary'></div><div id='weSheetPreviewBody'{9}><div id='weSheetPageTabs' class='sheet-page-tabs'></div><div class='sheet-svg-stage'><div id='weSheetSvgHost' style='width:100%;display:flex;justify-content:center;'></div></div><div class='sheet-preview-hint'><span>{7} {17}</span></div></div></div>",
            WeSvgIcon("layout", 15), sheetPlan.TotalViews, sheetPlan.TotalSheets, curSheetScale, WeSvgIcon("chev-left", 12), WeSvgIcon("chev-right", 12), WeSvgIcon("reset", 12), WeSvgIcon("move", 13), XmlEscape(placeOnSheet ? S("Gizle", "Hide") : S("Önizlemeyi Aç", "Show Preview")), placeOnSheet ? string.Empty : " style='display:none;'", XmlEscape(S("Etkileşimli Çoklu Pafta Yerleşim Önizlemesi", "Interactive Multi-Sheet Packing Preview")), XmlEscape(S("Görünüş", "Views")), XmlEscape(S("Pafta", "Sheets")), XmlEscape(S("Otomatik Düzen: Sol Üst -> Yatay -> Alt Satır", "Auto Flow: Top-Left -> Row -> Next Sheet")), XmlEscape(S("Önceki", "Prev")), XmlEscape(S("Sonraki", "Next")), XmlEscape(S("Yerleşimi Sıfırla", "Reset Layout")), S("<strong>Sürükle-Bırak:</strong> (1) Bir görünüşü başka bir görünüşün üzerine bırakarak yer/sıra değiştirin, (2) Boş alana bırakarak 5 mm hassasiyetle taşıyın, (3) Aynı kattaki başka bir pafta sekmesinin üzerine bırakarak paftalar arası taşıyın.", "<strong>Drag &amp; Drop:</strong> (1) Drop onto another slot to swap order, (2) Drop on empty sheet space with 5 mm snap, (3) Drop onto another sheet tab on the same level to move across sheets."));
        
        // The split layout holds the table on the left and the inspector on the right; both are
        // closed after the inspector.
        sb.AppendLine("<div class='split-layout'><div>");
        // The toolbar's level and type filters use the options built from the collected lists, and
        // the status filter values match the prefixes of the row statuses.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='toolbar'><input class='search' id='weSearch' type='text' placeholder='{7}' oninput='filterWe()'/><select class='flt' id='weLevelFilter' onchange='filterWe()'>{0}</select><select class='flt' id='weTypeFilter' onchange='filterWe()'>{1}</select><select class='flt' id='weStatusFilter' onchange='filterWe()'><option value=''>{8}</option><option value='Ready'>{9}</option><option value='Existing'>{10}</option><option value='Excluded'>{11}</option><option value='Invalid'>{12}</option></select><button class='btn' type='button' onclick='selectWeByStatus(\"Ready\")'>{2} {13}</button><button class='btn' type='button' onclick='selectWeByStatus(\"Existing\")'>{14}</button><button class='btn' type='button' onclick='toggleAllVisibleWe(true)'>{15}</button><button class='btn' type='button' onclick='toggleAllVisibleWe(false)'>{3} {16}</button><button class='btn' type='button' onclick='runWeStudioAction(\"select_ready\")'>{4} {17}</button><button class='btn' type='button' onclick='runWeStudioAction(\"export_csv\")'>{5} CSV</button><button class='btn' type='button' onclick='runWeStudioAction(\"export_excel\")'>{6} XLSX</button><span id='weCount' style='font-size:12px;color:var(--muted);margin-left:auto;'></span></div>",
            lvlFltOpts, typFltOpts, WeSvgIcon("check-square", 13), WeSvgIcon("square", 13), WeSvgIcon("crosshair", 13), WeSvgIcon("download", 13), WeSvgIcon("table", 13), HtmlAttrEscape(S("ID, duvar tipi, kat veya önerilen isim ara...", "Search ID, wall type, level or proposed name...")), XmlEscape(S("Tüm Durumlar", "All Statuses")), XmlEscape(S("Hazır", "Ready")), XmlEscape(S("Mevcut Sahipli", "Existing Owned")), XmlEscape(S("Hariç Tutuldu", "Excluded")), XmlEscape(S("Geçersiz", "Invalid")), XmlEscape(S("Hazırları Seç", "Select Ready")), XmlEscape(S("Mevcutları Seç", "Select Existing")), XmlEscape(S("Görünenleri Seç", "Select Visible")), XmlEscape(S("Temizle", "Clear")), XmlEscape(S("Revit'te Seç", "Select in Revit")));
        
        // In room scope the first column shows room number and name, and length is labelled as
        // width.
        string firstColHeader = isRoomScope ? S("Mahal (No - Ad)", "Room (No - Name)") : S("Duvar Tipi", "Wall Type");
        string lengthHeader = isRoomScope ? S("Genişlik (m)", "Width (m)") : S("Uzunluk (m)", "Length (m)");
        string heightHeader = S("Yükseklik (m)", "Height (m)");
        // The second argument of sortWeTable is true for the length, height and area columns,
        // which are presumably sorted numerically. The flip and name columns have no sort handler.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='table-card'><table id='weTable'><thead><tr><th style='width:36px;text-align:center;'>{4}</th><th class='we-sortable' onclick='sortWeTable(1, false)'>ID</th><th class='we-sortable' onclick='sortWeTable(2, false)'>{0}</th><th class='we-sortable' onclick='sortWeTable(3, false)'>{5}</th><th class='we-sortable' onclick='sortWeTable(4, true)' style='text-align:right'>{1}</th><th class='we-sortable' onclick='sortWeTable(5, true)' style='text-align:right'>{2}</th><th class='we-sortable' onclick='sortWeTable(6, true)' style='text-align:right'>{6}</th><th style='width:58px;text-align:center;'>{7}</th><th>{8}</th><th class='we-sortable' onclick='sortWeTable(9, false)'>{9}</th><th class='we-sortable' onclick='sortWeTable(10, false)'>{10}</th><th>{11}</th></tr></thead><tbody>{3}</tbody></table></div></div>",
            XmlEscape(firstColHeader), XmlEscape(lengthHeader), XmlEscape(heightHeader), rowsBuilder, XmlEscape(S("Seç", "Sel")), XmlEscape(S("Kat", "Level")), XmlEscape(S("Alan (m²)", "Area (m2)")), XmlEscape(S("Yön", "Side")), XmlEscape(S("Önerilen Görünüş Adı (Düzenlenebilir)", "Proposed View Name (Editable)")), XmlEscape(S("Pafta", "Sheet")), XmlEscape(S("Durum", "Status")), XmlEscape(S("Denetim Notu", "Audit Note")));
        
        // The inspector opens in the saved mode: crop preview or 2D plan. Its open buttons start
        // disabled until a row is selected on the client.
        sb.AppendFormat(CultureInfo.InvariantCulture, "<div class='insp-card'><div class='insp-head-row'><h4>{0} {6}</h4><div class='insp-mode-tabs'><button type='button' id='weInspModeViewBtn' class='insp-mode-btn{7}' onclick='setWeInspMode(\"crop\")'>{8}</button><button type='button' id='weInspModePlanBtn' class='insp-mode-btn{9}' onclick='setWeInspMode(\"plan\")'>{10}</button></div></div><div id='weCropSvgHost' style='display:flex;justify-content:center;margin-bottom:10px;'>{1}</div><div id='wePlanMiniMapHost' class='mini-map-stage' style='display:none;justify-content:center;margin-bottom:10px;'></div><div id='weInspCollisionBox' class='insp-collision-box'><span id='weInspCollisionText'></span><button type='button' id='weInspApplyOffsetBtn' class='btn mini' onclick='applyWeRecommendedOffset()'>{11}</button></div><div class='insp-meta'><div class='insp-meta-row'><span style='color:#475569;'>{12}:</span><strong id='weInspWall'>-</strong></div><div class='insp-meta-row'><span style='color:#475569;'>{13}:</span><strong id='weInspLevel'>-</strong></div><div class='insp-meta-row'><span style='color:#475569;'>{14}:</span><strong id='weInspView'>-</strong></div><div class='insp-meta-row'><span style='color:#475569;'>{15}:</span><strong id='weInspOwned'>{16}</strong></div><div class='insp-meta-row'><span style='color:#475569;'>{17}:</span><strong id='weInspSheet'>-</strong></div><div class='insp-meta-row'><span style='color:#475569;'>{18}:</span><strong id='weInspReason'>-</strong></div></div><div class='insp-actions'><a id='weInspFocusBtn' class='btn' href='revit://veltavex?cmd=focus&amp;ids='>{2} Focus</a><a id='weInspBoxBtn' class='btn' href='revit://veltavex?cmd=sectionbox&amp;ids='>{3} Section Box</a><a id='weInspIsoBtn' class='btn' href='revit://veltavex?cmd=isolate&amp;ids='>{4} Isolate</a><button type='button' id='weInspOpenViewBtn' class='btn' onclick='openSelectedOwnedView()' disabled='disabled'>{5} {19}</button><button type='button' id='weInspOpenBackBtn' class='btn' onclick='openSelectedBackView()' disabled='disabled' style='display:none;'>{5} {20}</button><button type='button' id='weInspOpenSheetBtn' class='btn' onclick='openWeSheet()' disabled='disabled'>{21} {22}</button></div></div>",
            WeSvgIcon("crop", 14), cropBoxSvg, WeSvgIcon("crosshair", 13), WeSvgIcon("box", 13), WeSvgIcon("eye", 13), WeSvgIcon("layout", 13),
            XmlEscape(S("Kırpma & 2B Plan Müfettişi", "Crop & 2D Plan Inspector")), (inspMode == "crop" ? " active" : ""), XmlEscape(S("Kırpma Önizleme", "Crop Preview")), (inspMode == "plan" ? " active" : ""), XmlEscape(S("2B Kat Planı", "2D Level Plan")),
            XmlEscape(S("Önerilen Offseti Uygula", "Apply Suggested Offset")), XmlEscape(S("Seçili Öğe", "Selected Element")), XmlEscape(S("Kat", "Level")), XmlEscape(S("Hedef Görünüş", "Target View")), XmlEscape(S("Sahipli Görünüş", "Owned View")), XmlEscape(S("Yok", "None")), XmlEscape(S("Pafta", "Sheet")), XmlEscape(S("Durum Notu", "Status Note")),
            XmlEscape(S("Görünüşü Aç", "Open View")), XmlEscape(S("Arka Yüzü Aç (B)", "Open Back View (B)")), WeSvgIcon("layers", 13), XmlEscape(S("Paftayı Aç", "Open Sheet")));
        
        sb.AppendLine("</div></div>");
        sb.AppendLine("<script>");
        // The init object is assigned in an earlier script block, so it already exists when the
        // studio script runs.
        sb.Append("window.__WE_SHEET_INIT = ");
        sb.Append(sheetInitJson);
        sb.AppendLine(";");
        sb.AppendLine("</script>");
        sb.AppendLine("<script>");
        sb.AppendLine(WallElevationsStudioJs);
        sb.AppendLine("</script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        
        var rawHtml = sb.ToString();
        // The raw page is passed through the shared theme shell under the "wall_elevations" key,
        // and its result is what is returned.
        var assembled = Veltavex.Shared.Studio.ThemeShell.EnhanceStudioHtmlForWebView(rawHtml, "wall_elevations");
        return assembled;

        // S picks one of two strings by the active language and is used for every label above.
        string S(string tr, string en) => isEn ? en : tr;

        // Statuses are stored as English strings. English output shows them unchanged, Turkish
        // output maps the four known ones, and unknown statuses pass through as they are.
        string StatusText(string status)
        {
            if (isEn) return status;
            return status switch
            {
                "Ready" => "Hazır",
                "Existing Owned Elevation" => "Mevcut Sahipli",
                "Excluded by Exception" => "Hariç Tutuldu",
                "Invalid Geometry" => "Geçersiz",
                _ => status,
            };
        }

        // Builds option elements from a context list. The entry whose text equals the context
        // value under selectedKey is marked selected. A string value is not treated as a list, and
        // empty entries are skipped.
        string RenderElementTypeOptions(string listKey, string selectedKey, bool includeBlank)
        {
            string optSelected = ctx.TryGetValue(selectedKey, out var optSelectedRaw) && optSelectedRaw != null ? ToUnicode(optSelectedRaw) : "";
            var optBuilder = new StringBuilder();
            if (includeBlank) optBuilder.Append("<option value=''></option>");
            if (ctx.TryGetValue(listKey, out var optListRaw) && optListRaw is System.Collections.IEnumerable optList && optListRaw is not string)
            {
                foreach (var optItem in optList)
                {
                    string optName = ToUnicode(optItem ?? "");
                    if (string.IsNullOrEmpty(optName)) continue;
                    optBuilder.AppendFormat(CultureInfo.InvariantCulture, "<option value='{0}'{1}>{2}</option>", HtmlAttrEscape(optName), optName == optSelected ? " selected" : string.Empty, XmlEscape(optName));
                }
            }
            return optBuilder.ToString();
        }

        // A level is checked when it is in the explicit selection. With no selection, every level
        // is checked unless the "none" flag was set.
        string RenderLvl(string levelName)
        {
            bool levelChecked = selectedLevelSet != null ? selectedLevelSet.Contains(levelName) : !lvlNone;
            return $"<label class='multi-item'><input type='checkbox' class='we-lvl-chk' data-prm-multi='levels' value='{HtmlAttrEscape(levelName)}'{(levelChecked ? " checked='checked'" : string.Empty)}/> {XmlEscape(levelName)}</label>";
        }

        // Same rule as for levels: the explicit wall type selection wins; otherwise the type is
        // checked unless the "none" flag was set.
        string RenderTyp(string typeName)
        {
            bool typeChecked = selectedTypeSet != null ? selectedTypeSet.Contains(typeName) : !wtNone;
            return $"<label class='multi-item'><input type='checkbox' class='we-wtype-chk' data-prm-multi='wall_types' value='{HtmlAttrEscape(typeName)}'{(typeChecked ? " checked='checked'" : string.Empty)}/> {XmlEscape(typeName)}</label>";
        }

        // Returns a round-trip invariant number string for the data attributes. The alternate key
        // is tried only when the primary is missing or null. A missing, unparseable or non-finite
        // value gives an empty string, so the client sees no value rather than NaN.
        static string FormatRowNumber(string numKey, string altKey, IDictionary<string, object?> source)
        {
            object? numRaw = source.TryGetValue(numKey, out var numPrimary) ? numPrimary : null;
            if (numRaw == null && !string.IsNullOrEmpty(altKey) && source.TryGetValue(altKey, out var numAlt)) numRaw = numAlt;
            if (numRaw == null) return string.Empty;
            double numValue = SafeDouble(numRaw, double.NaN);
            return double.IsNaN(numValue) || double.IsInfinity(numValue) ? string.Empty : numValue.ToString("R", CultureInfo.InvariantCulture);
        }

        // Builds an Ordinal set of formatted element IDs from any non-string sequence. Null, a
        // string or any other value gives an empty set, and entries that format to empty are
        // skipped.
        static HashSet<string> BuildHashSetFromSequence(object? sequence)
        {
            var idSet = new HashSet<string>(StringComparer.Ordinal);
            if (sequence is System.Collections.IEnumerable idSeq && sequence is not string)
            {
                foreach (var idItem in idSeq)
                {
                    var idText = FormatElementIdText(idItem);
                    if (!string.IsNullOrEmpty(idText)) idSet.Add(idText);
                }
            }
            return idSet;
        }
    }
}
