/*
 * Packs wall elevation views onto fixed-size drawing sheets and returns a plan of sheets and
 * viewport positions, plus helpers for the wall elevation dialog. ComputeMultiSheetPackingLayout
 * first orders the inputs with OrderWallSheetInputs and groups them by level. It then lays boxes
 * out left to right and top to bottom on internal page numbers, starting a new page when a box
 * would fall below the usable area. User overrides may then move slots between pages or reposition
 * them. Non-empty pages are then renumbered consecutively, numbered and named, and checked with
 * HasAnyWallSlotOverlap. DialogBuildState holds the dialog's current selections and renders option
 * lists and localized labels from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using JsonDict = System.Collections.Generic.Dictionary<string, object?>;

namespace Veltavex.Tools.WallElevations;

public static partial class WallElevationRules
{
    /// <summary>
    /// Coordinates are sheet millimetres measured from the sheet's lower-left corner, with Y
    /// growing upward, so rows are placed from the top down by lowering a cursor. Arguments out of
    /// range are clamped or replaced by defaults rather than rejected. For example, viewScale 0
    /// becomes 1 and a sheet width of 80 falls back to 841.
    /// </summary>
    public static WallMultiSheetPlanDto ComputeMultiSheetPackingLayout(
        IList<WallSheetInputItemDto> items,
        int viewScale = 50,
        double sheetWidthMm = 841d,
        double sheetHeightMm = 594d,
        double? rightStripMm = null,
        double marginMm = 15d,
        double gapMm = 18d,
        string sheetPrefix = "WE-",
        int sheetStartNumber = 1,
        string sheetBaseTitle = "Wall Elevations",
        IList<string>? slotOrder = null,
        IDictionary<string, WallSheetSlotOverrideDto>? slotOverrides = null,
        ISet<string>? existingSheetNumbers = null,
        bool groupByLevel = true,
        string planSheetMode = "none",
        int planSheetScale = 100,
        string? sheetNumberTemplate = null)
    {
        // Exact millimetres per international foot, used to give every centre a feet value
        // alongside its millimetre value.
        const double MmPerFoot = 304.8;

        // View scale is clamped to 1..2000 and plan scale to 10..1000; further down, the margin is
        // held at 5 or more, the gap to 4..80 and the start number to 1 or more.
        var scale = Math.Max(1, Math.Min(2000, viewScale));
        var planScale = Math.Max(10, Math.Min(1000, planSheetScale));
        var planMode = NormalizePlanSheetMode(planSheetMode);
        var numberTemplate = (sheetNumberTemplate ?? string.Empty).Trim();
        var sheetW = sheetWidthMm > 100d ? sheetWidthMm : 841d;
        var sheetH = sheetHeightMm > 100d ? sheetHeightMm : 594d;
        var margin = Math.Max(5d, marginMm);
        // Small sheets get a narrower default title strip. A strip that is supplied is capped at
        // 45% of the sheet width, and a negative one falls back to the default.
        var defaultStrip = sheetW < 500d ? 110d : 180d;
        var strip = rightStripMm.HasValue && rightStripMm.Value >= 0d
            ? Math.Min(rightStripMm.Value, sheetW * 0.45)
            : defaultStrip;
        var left = margin;
        var bottom = margin;
        // With the defaults (841 by 594, no strip given, margin 15), the strip is 180, so usableW
        // = 841 - 180 - 30 = 631, usableH = 594 - 30 = 564 and top = 15 + 564 = 579.
        var usableW = Math.Max(60d, sheetW - strip - 2d * margin);
        var usableH = Math.Max(60d, sheetH - 2d * margin);
        var top = bottom + usableH;
        var gap = Math.Max(4d, Math.Min(80d, gapMm));
        var prefix = SanitizeSheetPrefix(sheetPrefix, "WE-");
        var startNumber = Math.Max(1, sheetStartNumber);
        var baseTitle = string.IsNullOrWhiteSpace(sheetBaseTitle) ? "Wall Elevations" : sheetBaseTitle.Trim();
        // Ordering comes first so that SlotOrder, TotalViews and the placement sequence all
        // reflect the filtered, reordered list.
        var ordered = OrderWallSheetInputs(items, slotOrder);

        var plan = new WallMultiSheetPlanDto
        {
            ViewScale = scale,
            GapMm = Math.Round(gap, 1),
            TotalViews = ordered.Count,
            GroupByLevel = groupByLevel,
            PlanSheetMode = planMode,
            SheetNumberTemplate = numberTemplate,
            SlotOrder = ordered.Select(it => it.SlotKey).ToList()
        };
        // With no valid inputs the plan has no sheets, and TotalSheets keeps its default.
        if (ordered.Count == 0)
            return plan;

        // Group inputs by level, lowest elevation first, ties by first appearance.
        var groups = new List<(string Level, List<WallSheetInputItemDto> Items)>();
        // Level names are normalized and compared without regard to case, and each level keeps the
        // lowest elevation seen and the index where it first appeared. Example: L2 at 3.0, L1 at
        // 0.0 and l2 at 2.5 give L2 (2.5, 0) and L1 (0.0, 1). L1 is packed first, then L2 with
        // both of its items, labelled with the first spelling met.
        if (groupByLevel)
        {
            var levelKeys = new Dictionary<string, (double Elevation, int FirstIndex)>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ordered.Count; i++)
            {
                var lvl = PyLevelNameNormForSet(ordered[i].LevelName);
                if (!levelKeys.TryGetValue(lvl, out var existing))
                    levelKeys[lvl] = (ordered[i].LevelElevationFt, i);
                else if (ordered[i].LevelElevationFt < existing.Elevation)
                    levelKeys[lvl] = (ordered[i].LevelElevationFt, existing.FirstIndex);
            }

            foreach (var kv in levelKeys.OrderBy(x => x.Value.Elevation).ThenBy(x => x.Value.FirstIndex))
            {
                var levelItems = ordered
                    .Where(it => string.Equals(PyLevelNameNormForSet(it.LevelName), kv.Key, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (levelItems.Count > 0)
                    groups.Add((kv.Key, levelItems));
            }
        }
        else
        {
            // Ungrouped mode puts every item into one group with an empty level, which later
            // yields ALL plan keys and titles that carry no level.
            groups.Add((string.Empty, ordered));
        }

        // pageBuckets is keyed by internal page numbers, not by final sheet indexes. pageLevels
        // records which level owns each page, so that overrides can be kept within a level.
        var pageBuckets = new Dictionary<int, List<WallSheetViewportSlotDto>>();
        var pageLevels = new Dictionary<int, string>();
        // Plan pages reserved in dedicated mode get no bucket here. This set only stops overrides
        // from targeting them; the plan sheet itself is built during numbering.
        var dedicatedPlanPages = new HashSet<int>();
        var levelPages = new List<(string Level, List<int> Pages)>();
        var nextPage = 1;

        foreach (var (level, levelItems) in groups)
        {
            // In dedicated mode each level reserves one page number ahead of its elevation pages.
            if (planMode == "dedicated_per_level")
            {
                var planPage = nextPage++;
                dedicatedPlanPages.Add(planPage);
                pageLevels[planPage] = level;
            }

            var page = nextPage;
            var pages = new List<int> { page };
            pageLevels[page] = level;
            if (!pageBuckets.ContainsKey(page))
                pageBuckets[page] = new List<WallSheetViewportSlotDto>();

            // cursorX is the left edge of the next box, cursorY is the top edge of the current
            // row, and rowHeight is the tallest box in the row so far.
            var row = 1;
            var col = 0;
            var cursorX = left;
            var cursorY = top;
            var rowHeight = 0d;

            if (planMode == "same_sheet_keyplan")
            {
                // Because usableW and usableH are at least 60, the Min always picks the smaller
                // share. The key plan is therefore 34% of the usable width (at least 70 mm) and
                // 36% of the usable height (at least 55 mm), anchored at the top-left corner. Its
                // crop size multiplies the box by the plan scale.
                var planW = Math.Round(Math.Max(70d, Math.Min(usableW * 0.42, usableW * 0.34)), 2);
                var planH = Math.Round(Math.Max(55d, Math.Min(usableH * 0.45, usableH * 0.36)), 2);
                var planX = Math.Round(left + planW * 0.5, 2);
                var planY = Math.Round(top - planH * 0.5, 2);
                var planKey = "__PLAN__" + (string.IsNullOrEmpty(level) ? "ALL" : level);
                var planTitle = string.IsNullOrEmpty(level)
                    ? $"Floor Plan (1:{planScale})"
                    : $"{level} - Floor Plan (1:{planScale})";
                pageBuckets[page].Add(new WallSheetViewportSlotDto
                {
                    SlotKey = planKey,
                    ElementIdText = "PLAN",
                    ViewTitle = planTitle,
                    LevelName = level,
                    IsPlanView = true,
                    SheetIndex = page,
                    RowIndex = 1,
                    ColumnIndex = 1,
                    CropWidthMm = Math.Round(planW * planScale, 1),
                    CropHeightMm = Math.Round(planH * planScale, 1),
                    BoxWidthMm = planW,
                    BoxHeightMm = planH,
                    CenterXMm = planX,
                    CenterYMm = planY,
                    CenterXFt = Math.Round(planX / MmPerFoot, 6),
                    CenterYFt = Math.Round(planY / MmPerFoot, 6),
                    IsCustomPosition = false
                });
                // Counting column 1 as used and setting the row height to the plan's height makes
                // the elevations continue to the right of the plan. The first wrap then drops
                // below it by planH plus the gap.
                col = 1;
                cursorX = left + planW + gap;
                rowHeight = planH;
            }

            foreach (var item in levelItems)
            {
                // Crops under 400 mm are raised to 400. The box is the crop divided by the scale,
                // plus 8 mm across and 14 mm down, capped at the usable area and never below 24.
                // Example at 1:50: a 5000 by 3000 crop gives a 108 by 74 box.
                var cropW = Math.Max(400d, item.CropWidthMm);
                var cropH = Math.Max(400d, item.CropHeightMm);
                var boxW = Math.Max(24d, Math.Min(usableW, Math.Round(cropW / scale + 8d, 2)));
                var boxH = Math.Max(24d, Math.Min(usableH, Math.Round(cropH / scale + 14d, 2)));

                // A new row starts only when the current row already holds a box, so a first box
                // never wraps. The 1e-06 tolerance stops exact fits from wrapping because of
                // rounding.
                if (col > 0 && cursorX + boxW > left + usableW + 1e-06)
                {
                    cursorX = left;
                    cursorY -= rowHeight + gap;
                    row++;
                    col = 0;
                    rowHeight = 0d;
                }

                // A new page likewise starts only when the box is not the first on its page.
                // Example with the defaults: rows of 74 mm boxes with 18 mm gaps start at 579,
                // 487, 395, 303, 211 and 119. The next row would start at 27 and end at -47, below
                // the bottom of 15, so it moves to a fresh page.
                if ((row > 1 || col > 0) && cursorY - boxH < bottom - 1e-06)
                {
                    page = ++nextPage;
                    pageLevels[page] = level;
                    pages.Add(page);
                    if (!pageBuckets.ContainsKey(page))
                        pageBuckets[page] = new List<WallSheetViewportSlotDto>();
                    cursorX = left;
                    cursorY = top;
                    row = 1;
                    col = 0;
                    rowHeight = 0d;
                }

                col++;
                // Centres are clamped so the box stays inside the usable area. Capping each half
                // at half the usable size keeps the lower clamp bound from exceeding the upper
                // one.
                var halfW = Math.Min(boxW * 0.5, usableW * 0.5);
                var halfH = Math.Min(boxH * 0.5, usableH * 0.5);
                var centerX = Clamp(cursorX + boxW * 0.5, left + halfW, left + usableW - halfW);
                var centerY = Clamp(cursorY - boxH * 0.5, bottom + halfH, top - halfH);
                pageBuckets[page].Add(new WallSheetViewportSlotDto
                {
                    SlotKey = item.SlotKey,
                    ElementIdText = item.ElementIdText,
                    ViewTitle = item.ViewTitle,
                    LevelName = level,
                    IsPlanView = item.IsPlanView,
                    SheetIndex = page,
                    RowIndex = row,
                    ColumnIndex = col,
                    CropWidthMm = Math.Round(cropW, 1),
                    CropHeightMm = Math.Round(cropH, 1),
                    BoxWidthMm = boxW,
                    BoxHeightMm = boxH,
                    CenterXMm = Math.Round(centerX, 2),
                    CenterYMm = Math.Round(centerY, 2),
                    CenterXFt = Math.Round(centerX / MmPerFoot, 6),
                    CenterYFt = Math.Round(centerY / MmPerFoot, 6),
                    IsCustomPosition = false
                });
                // Advancing past the box keeps the gap between boxes in a row. rowHeight grows to
                // the tallest box so that the next row clears it.
                cursorX += boxW + gap;
                if (boxH > rowHeight)
                    rowHeight = boxH;
            }

            levelPages.Add((level, pages));
            // Starting the next level at page + 1 keeps levels from sharing a page.
            nextPage = page + 1;
        }

        // Overrides apply after automatic packing. Every slot with an override entry is marked
        // custom, even when only its page changes, and HasCustomLayout is set.
        if (slotOverrides != null && slotOverrides.Count > 0)
        {
            // The slots are copied to a list first, because moving a slot edits the buckets being
            // enumerated.
            foreach (var slot in pageBuckets.Values.SelectMany(list => list).ToList())
            {
                if (!slotOverrides.TryGetValue(slot.SlotKey, out var ov) || ov == null)
                    continue;

                // A move is honoured only to a different page of 1 or more that is not a reserved
                // plan page. When grouping by level, the target page must also have no owner yet
                // or belong to the slot's own level; otherwise the slot stays on its page.
                if (ov.SheetIndex.HasValue && ov.SheetIndex.Value >= 1 && ov.SheetIndex.Value != slot.SheetIndex)
                {
                    var target = Math.Max(1, ov.SheetIndex.Value);
                    var allowed = !dedicatedPlanPages.Contains(target)
                        && (!groupByLevel
                            || !pageLevels.TryGetValue(target, out var targetLevel)
                            || string.Equals(targetLevel, slot.LevelName, StringComparison.OrdinalIgnoreCase));
                    if (allowed)
                    {
                        if (pageBuckets.TryGetValue(slot.SheetIndex, out var oldBucket))
                            oldBucket.Remove(slot);
                        slot.SheetIndex = target;
                        // A page number with no bucket yet is created on demand. It is given the
                        // slot's level and appended to that level's page list so the numbering
                        // pass will emit it. The tuple is a copy, but its Pages list is shared, so
                        // the Add updates levelPages.
                        if (!pageBuckets.TryGetValue(target, out var newBucket))
                        {
                            newBucket = new List<WallSheetViewportSlotDto>();
                            pageBuckets[target] = newBucket;
                            pageLevels[target] = slot.LevelName;
                            var group = levelPages.FirstOrDefault(g =>
                                string.Equals(g.Level, slot.LevelName, StringComparison.OrdinalIgnoreCase));
                            if (group.Pages != null && !group.Pages.Contains(target))
                                group.Pages.Add(target);
                        }
                        newBucket.Add(slot);
                    }
                }

                var halfW = Math.Min(slot.BoxWidthMm * 0.5, usableW * 0.5);
                var halfH = Math.Min(slot.BoxHeightMm * 0.5, usableH * 0.5);

                var x = slot.CenterXMm;
                // NormalizedX and NormalizedY, each running 0 to 1 across the usable area, take
                // precedence over absolute centres, and non-finite values are ignored. Example
                // with the defaults: NormalizedX 0.5 gives x = 15 + 0.5 * 631 = 330.5.
                if (ov.NormalizedX.HasValue && double.IsFinite(ov.NormalizedX.Value))
                    x = left + Clamp(ov.NormalizedX.Value, 0d, 1d) * usableW;
                else if (ov.CenterXMm.HasValue && double.IsFinite(ov.CenterXMm.Value))
                    x = ov.CenterXMm.Value;

                var y = slot.CenterYMm;
                if (ov.NormalizedY.HasValue && double.IsFinite(ov.NormalizedY.Value))
                    y = bottom + Clamp(ov.NormalizedY.Value, 0d, 1d) * usableH;
                else if (ov.CenterYMm.HasValue && double.IsFinite(ov.CenterYMm.Value))
                    y = ov.CenterYMm.Value;

                // Whatever the source, the final centre is clamped to keep the box inside the
                // usable area, then rounded and converted to feet.
                slot.CenterXMm = Math.Round(Clamp(x, left + halfW, left + usableW - halfW), 2);
                slot.CenterYMm = Math.Round(Clamp(y, bottom + halfH, top - halfH), 2);
                slot.CenterXFt = Math.Round(slot.CenterXMm / MmPerFoot, 6);
                slot.CenterYFt = Math.Round(slot.CenterYMm / MmPerFoot, 6);
                slot.IsCustomPosition = true;
                plan.HasCustomLayout = true;
            }
        }

        // A set of sheet numbers already taken, compared without regard to case. It is seeded with
        // the caller's existing numbers and shared across every numbering call in this pass.
        var usedNumbers = existingSheetNumbers != null
            ? new HashSet<string>(existingSheetNumbers, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sheetIndex = 0;
        var elevationSheetCount = 0;
        var planSheetCount = 0;
        var useTemplate = !string.IsNullOrEmpty(numberTemplate);

        foreach (var (level, levelPageList) in levelPages)
        {
            // Walks the levels in packing order and drops empty pages, such as ones emptied by
            // overrides. The remaining pages are renumbered consecutively as 1-based sheetIndex
            // values, and each slot's SheetIndex is rewritten to match.
            var pages = levelPageList
                .Distinct()
                .Where(idx => pageBuckets.TryGetValue(idx, out var bucket) && bucket.Count > 0)
                .OrderBy(idx => idx)
                .ToList();
            if (pages.Count == 0)
                continue;

            // The plan sheet is emitted before the level's elevation sheets, and only for levels
            // that still have a non-empty page. Its number comes from the template only when
            // grouping by level. Otherwise it is the prefix plus P with a count starting at 1,
            // independent of startNumber.
            if (planMode == "dedicated_per_level")
            {
                sheetIndex++;
                planSheetCount++;
                plan.PlanSheetCount++;
                var planNumber = useTemplate && groupByLevel
                    ? FormatSheetNumberFromTemplate(numberTemplate, prefix, level, 1, usedNumbers, true)
                    : BuildUniqueWallSheetNumber(prefix + "P", planSheetCount, usedNumbers);
                // The dedicated plan fills 76% by 78% of the usable area, centred on it.
                var planW = Math.Round(usableW * 0.76, 2);
                var planH = Math.Round(usableH * 0.78, 2);
                var planX = Math.Round(left + usableW * 0.5, 2);
                var planY = Math.Round(bottom + usableH * 0.5, 2);
                var planKey = "__PLAN__" + (string.IsNullOrEmpty(level) ? "ALL" : level);
                var planTitle = string.IsNullOrEmpty(level)
                    ? $"Floor Plan (1:{planScale})"
                    : $"{level} - Floor Plan (1:{planScale})";
                var planSlot = new WallSheetViewportSlotDto
                {
                    SlotKey = planKey,
                    ElementIdText = "PLAN",
                    ViewTitle = planTitle,
                    LevelName = level,
                    IsPlanView = true,
                    SheetIndex = sheetIndex,
                    RowIndex = 1,
                    ColumnIndex = 1,
                    CropWidthMm = Math.Round(planW * planScale, 1),
                    CropHeightMm = Math.Round(planH * planScale, 1),
                    BoxWidthMm = planW,
                    BoxHeightMm = planH,
                    CenterXMm = planX,
                    CenterYMm = planY,
                    CenterXFt = Math.Round(planX / MmPerFoot, 6),
                    CenterYFt = Math.Round(planY / MmPerFoot, 6),
                    IsCustomPosition = false
                };
                plan.Sheets.Add(new WallSheetPageDto
                {
                    SheetIndex = sheetIndex,
                    SheetNumber = planNumber,
                    SheetName = string.IsNullOrEmpty(level) ? "Key Plan" : level + " - Key Plan",
                    LevelName = level,
                    IsPlanSheet = true,
                    SheetWidthMm = Math.Round(sheetW, 1),
                    SheetHeightMm = Math.Round(sheetH, 1),
                    UsableLeftMm = Math.Round(left, 1),
                    UsableBottomMm = Math.Round(bottom, 1),
                    UsableWidthMm = Math.Round(usableW, 1),
                    UsableHeightMm = Math.Round(usableH, 1),
                    TitleBlockRightStripMm = Math.Round(strip, 1),
                    HasOverlap = false,
                    Slots = new List<WallSheetViewportSlotDto> { planSlot }
                });
            }

            var levelSheetNo = 0;
            foreach (var pageKey in pages)
            {
                var slots = pageBuckets[pageKey];
                sheetIndex++;
                elevationSheetCount++;
                levelSheetNo++;
                foreach (var slot in slots)
                    slot.SheetIndex = sheetIndex;

                // Without a template, or when ungrouped, elevation sheets are numbered from
                // startNumber across all levels; for example, a start of 5 gives 5, 6, 7. With a
                // template, levelSheetNo restarts at 1 for each level.
                var sheetNumber = useTemplate && groupByLevel
                    ? FormatSheetNumberFromTemplate(numberTemplate, prefix, level, levelSheetNo, usedNumbers, false)
                    : BuildUniqueWallSheetNumber(prefix, startNumber + elevationSheetCount - 1, usedNumbers);
                // Overlap is only flagged, never resolved, and boxes need 1.5 mm of clearance
                // between them.
                var hasOverlap = HasAnyWallSlotOverlap(slots, 1.5);
                if (hasOverlap)
                    plan.HasAnyOverlap = true;
                // Grouped names count within the level, as in Wall Elevations - L1 (2). Otherwise
                // the overall sheetIndex is used, and that count includes any plan sheets.
                var sheetName = groupByLevel && !string.IsNullOrEmpty(level)
                    ? $"{baseTitle} - {level} ({levelSheetNo})"
                    : $"{baseTitle} ({sheetIndex})";
                plan.Sheets.Add(new WallSheetPageDto
                {
                    SheetIndex = sheetIndex,
                    SheetNumber = sheetNumber,
                    SheetName = sheetName,
                    LevelName = level,
                    IsPlanSheet = false,
                    SheetWidthMm = Math.Round(sheetW, 1),
                    SheetHeightMm = Math.Round(sheetH, 1),
                    UsableLeftMm = Math.Round(left, 1),
                    UsableBottomMm = Math.Round(bottom, 1),
                    UsableWidthMm = Math.Round(usableW, 1),
                    UsableHeightMm = Math.Round(usableH, 1),
                    TitleBlockRightStripMm = Math.Round(strip, 1),
                    HasOverlap = hasOverlap,
                    Slots = slots
                });
            }
        }

        plan.TotalSheets = plan.Sheets.Count;
        return plan;
    }

    /// <summary>
    /// Drops null items and items with a blank SlotKey. Without slotOrder, the rest keep input
    /// order, duplicates included. With slotOrder, listed keys come first (trimmed,
    /// case-insensitive, first item per key wins), then the remaining items in input order, and
    /// each key appears once. Example: items A, B, C with order [c, x, a] yield C, A, B.
    /// </summary>
    private static List<WallSheetInputItemDto> OrderWallSheetInputs(IList<WallSheetInputItemDto> items, IList<string>? slotOrder)
    {
        if (items == null || items.Count == 0)
            return new List<WallSheetInputItemDto>();

        var valid = items.Where(it => it != null && !string.IsNullOrWhiteSpace(it.SlotKey)).ToList();
        if (slotOrder == null || slotOrder.Count == 0)
            return valid;

        var byKey = new Dictionary<string, WallSheetInputItemDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in valid)
        {
            if (!byKey.ContainsKey(it.SlotKey))
                byKey[it.SlotKey] = it;
        }

        var result = new List<WallSheetInputItemDto>(valid.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in slotOrder)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;
            if (byKey.TryGetValue(key.Trim(), out var match) && seen.Add(match.SlotKey))
                result.Add(match);
        }
        foreach (var it in valid)
        {
            if (seen.Add(it.SlotKey))
                result.Add(it);
        }
        return result;
    }

    /// <summary>
    /// Two boxes overlap unless their centres are separated on at least one axis by the two
    /// half-sizes plus minGapMm. Example: two boxes 108 mm wide and 100 mm apart horizontally would
    /// need 109.5 to be apart, so they overlap unless they are far enough apart vertically. Every
    /// pair is checked.
    /// </summary>
    private static bool HasAnyWallSlotOverlap(IList<WallSheetViewportSlotDto> slots, double minGapMm)
    {
        for (var i = 0; i < slots.Count; i++)
        {
            var first = slots[i];
            for (var j = i + 1; j < slots.Count; j++)
            {
                var second = slots[j];
                var apartX = Math.Abs(first.CenterXMm - second.CenterXMm) >= first.BoxWidthMm * 0.5 + second.BoxWidthMm * 0.5 + minGapMm;
                var apartY = Math.Abs(first.CenterYMm - second.CenterYMm) >= first.BoxHeightMm * 0.5 + second.BoxHeightMm * 0.5 + minGapMm;
                if (!apartX && !apartY)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the bounds cross, the midpoint is returned; for example, Clamp(5, 10, 4) gives 7.
    /// </summary>
    private static double Clamp(double value, double minValue, double maxValue)
    {
        if (minValue > maxValue)
            return (minValue + maxValue) * 0.5;
        return Math.Max(minValue, Math.Min(maxValue, value));
    }

    /// <summary>
    /// A string is excluded because it is itself enumerable and would be split into characters.
    /// Input that is not enumerable gives an empty set. Each item is formatted as an element id,
    /// falling back to its converted text, and empty results are skipped. Ids differing only in
    /// case collapse into one.
    /// </summary>
    internal static HashSet<string> PyIdsForQuerySetFromNetObject(object raw)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (raw is System.Collections.IEnumerable e && !(raw is string))
        {
            foreach (var item in e)
            {
                var t = FormatElementIdText(item);
                if (string.IsNullOrEmpty(t))
                    t = TurkishText.ToUnicode(item ?? string.Empty, true).Trim();
                if (!string.IsNullOrEmpty(t))
                    set.Add(t);
            }
        }
        return set;
    }

    /// <summary>
    /// Matches runs of backslash, slash, colon, braces, square brackets, pipe, semicolon, angle
    /// brackets, question mark, backtick, tilde and ASCII control characters.
    /// </summary>
    private static readonly Regex InvalidViewNameChars =
        new(@"[\\/:{}\[\]|;<>?`~\x00-\x1f]+", RegexOptions.Compiled);

    /// <summary>
    /// Matches any run of whitespace.
    /// </summary>
    private static readonly Regex MultiWhitespace =
        new(@"\s+", RegexOptions.Compiled);


    /// <summary>
    /// Matches a single carriage return, line feed, tab, backslash, slash, colon, asterisk,
    /// question mark, double quote, angle bracket, pipe, brace, square bracket, semicolon, backtick
    /// or tilde.
    /// </summary>
    private static readonly Regex InvalidSheetNumberChars =
        new(@"[\r\n\t\\/:*?""<>|{}[\];`~]", RegexOptions.Compiled);


    /// <summary>
    /// Null and surrounding spaces are removed, and a lone dash counts as no level. Grouping and
    /// comparisons both use this so that they agree.
    /// </summary>
    internal static string PyLevelNameNormForSet(string? rawLvl)
    {
        var s = (rawLvl ?? string.Empty).Trim();
        return s == "-" ? string.Empty : s;
    }

    /// <summary>
    /// Reads key, then altKey when key is missing or null. A finite number is formatted with up to
    /// three decimals in invariant culture, so 12.34567 becomes 12.346 and 5 becomes 5. A value
    /// that is missing, null or not convertible to a finite number yields an empty string.
    /// </summary>
    private static string JsonValueToAttrString(ref JsonDict r, string key, string? altKey = "")
    {
        object? v = null;
        if (r.TryGetValue(key, out var a) && a != null)
            v = a;
        else if (!string.IsNullOrEmpty(altKey) && r.TryGetValue(altKey!, out var b) && b != null)
            v = b;
        if (v == null)
            return string.Empty;
        var d = SafeDouble(v, double.NaN);
        if (!double.IsNaN(d) && !double.IsInfinity(d))
            return d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return string.Empty;
    }

    private sealed partial class DialogBuildState
    {
        /// <summary>
        /// Holds the dialog's current selections. The null! fields must be assigned before the
        /// members that read them run, for example ctx before BuildSelectOptions and
        /// collisionMetaByWallId before RecordCollision.
        /// </summary>
        public bool isEn;
        /// <summary>
        /// Maps each wall id to the nearest partner recorded so far, with its distance and RecOff
        /// value.
        /// </summary>
        public Dictionary<string, (string Partner, double Dist, double RecOff)> collisionMetaByWallId = null!;
        public IDictionary<string, object> ctx = null!;
        public int curSheetScale;
        public int curPlanSheetScale;
        public string curWallSideMode = null!;
        public string curOrientRef = null!;
        public string curDetailLevel = null!;
        public string curDisplayStyle = null!;
        public string curPlanSheetMode = null!;
        public bool lvlNone;
        public HashSet<string> selectedLevelSet = null!;
        public bool wtNone;
        public HashSet<string> selectedTypeSet = null!;
        public HashSet<string> preservedCheckedIdSet = null!;
        public string curExcMode = null!;
        public string curScope = null!;

        /// <summary>
        /// Returns enText when isEn is set, otherwise trText.
        /// </summary>
        internal string Tr(string trText, string enText)
        {
            return isEn ? enText : trText;
        }

        /// <summary>
        /// Maps four known status strings to short localized labels; any other status is returned
        /// unchanged.
        /// </summary>
        internal string StatusLabel(string rawStatus)
        {
            switch (rawStatus)
            {
                case "Ready":
                    return Tr("Hazır", "Ready");
                case "Existing Owned Elevation":
                    return Tr("Mevcut Sahipli", "Existing Owned");
                case "Excluded by Exception":
                    return Tr("Hariç Tutuldu", "Excluded");
                case "Invalid Geometry":
                    return Tr("Geçersiz Geometri", "Invalid Geometry");
                default:
                    return rawStatus;
            }
        }

        /// <summary>
        /// Keeps only the closest partner per wall: a later record replaces the stored one only
        /// when it is strictly nearer, so ties keep the first. Empty ids are ignored.
        /// </summary>
        internal void RecordCollision(string selfId, string partnerId, double dist, double recOff)
        {
            if (string.IsNullOrEmpty(selfId))
                return;
            if (!collisionMetaByWallId.TryGetValue(selfId, out var existing) || dist < existing.Dist)
                collisionMetaByWallId[selfId] = (partnerId, dist, recOff);
        }

        /// <summary>
        /// Builds HTML option elements from the list under key in ctx, selecting each value equal
        /// to the text under selectedKey. A missing or non-enumerable entry gives no values, so
        /// only the optional empty option is returned. Values are attribute-escaped, and labels are
        /// text-escaped.
        /// </summary>
        internal string BuildSelectOptions(string key, string selectedKey, bool includeEmpty = true)
        {
            var selected = ctx.TryGetValue(selectedKey, out var selectedRaw) ? PyText.Str(selectedRaw) : string.Empty;
            var values = ctx.TryGetValue(key, out var raw) && raw is IEnumerable list
                ? list.Cast<object>().Select(o => PyText.Str(o)).ToList()
                : new List<string>();
            return (includeEmpty ? "<option value=''></option>" : string.Empty)
                + string.Join("", values.Select(v =>
                    "<option value='" + TurkishText.HtmlAttrEscape(v) + "'"
                    + (v == selected ? " selected='selected'" : string.Empty)
                    + ">" + PyText.XmlEscape(v) + "</option>"));
        }

        /// <summary>
        /// Selected when sc equals curSheetScale, and labelled as a ratio such as 1 : 50.
        /// </summary>
        internal string SheetScaleOption(int sc)
        {
            return $"<option value='{sc}'{(sc == curSheetScale ? " selected='selected'" : string.Empty)}>1 : {sc}</option>";
        }

        /// <summary>
        /// Same as the sheet scale option, compared against curPlanSheetScale instead.
        /// </summary>
        internal string PlanSheetScaleOption(int sc)
        {
            return $"<option value='{sc}'{(sc == curPlanSheetScale ? " selected='selected'" : string.Empty)}>1 : {sc}</option>";
        }

        /// <summary>
        /// The option whose value equals the current mode is selected and its label is escaped; the
        /// orientation and detail level options below follow the same pattern with their own
        /// current values.
        /// </summary>
        internal string WallSideModeOption((string Value, string Label) m)
        {
            return $"<option value='{m.Value}'{(curWallSideMode == m.Value ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(m.Label)}</option>";
        }

        internal string OrientRefOption((string Value, string Label) m)
        {
            return $"<option value='{m.Value}'{(curOrientRef == m.Value ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(m.Label)}</option>";
        }

        internal string DetailLevelOption((string Value, string Label) m)
        {
            return $"<option value='{m.Value}'{(curDetailLevel == m.Value ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(m.Label)}</option>";
        }
    }
}
