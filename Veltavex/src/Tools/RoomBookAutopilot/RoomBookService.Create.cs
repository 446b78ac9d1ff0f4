/*
 * Creates a room book for each reviewed room and reports per-room and total outcomes. The
 * selection is validated against the candidates collected from the document. Sheet numbers and
 * names are planned so they avoid those already taken. Each planned room is then built in its own
 * transaction: a sheet is created, the title block is measured, the slot layout is recomputed,
 * plan, ceiling and elevation views are created into a slot map, and the slots are filled with
 * viewports or a summary note. Per-room results go into `result.Sheets`, and the counters are
 * updated only for sheets that reached commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.RoomBookAutopilot
{
    public static partial class RoomBookService
    {
        /// <summary>
        /// Creates the reviewed rooms' books: per room, in its own transaction, a sheet with the
        /// plan and ceiling callouts, the interior elevations, their viewports at the planned slots
        /// and the finish summary note. The selection is checked against the preview first
        /// (document key and fingerprints); a room that fails is rolled back and reported.
        /// </summary>
        public static RoomBookExecutionResultDto CreateRoomBooks(
            Document doc,
            List<long> roomIds,
            RoomBookOptions opts,
            IDictionary<long, string>? previewFingerprints,
            string? expectedDocKey,
            Action<int, int, string>? progress = null,
            Func<bool>? cancelled = null)
        {
            // Started before any document query so that `ElapsedMs` covers collection, planning
            // and every transaction.
            var watch = Stopwatch.StartNew();
            // A null options argument falls back to a default instance, and every later read of
            // `opts` relies on it being non-null.
            opts ??= new RoomBookOptions();
            // `RequestedCount` records the caller's list size even when validation later drops
            // rooms; a null list counts as 0.
            var result = new RoomBookExecutionResultDto { DocumentKey = GetDocumentKey(doc), RequestedCount = roomIds?.Count ?? 0 };

            // The same candidate list feeds validation and the preview-style planning below, so
            // both see the same rooms.
            List<RoomBookCandidate> candidates = CollectCandidates(doc);
            // The caller's fingerprint map is copied into a new `Dictionary` before being handed
            // on. A null `roomIds` becomes an empty list.
            List<RoomBookCandidate> rooms = RoomBookRules.ValidateReviewedSelection(
                expectedDocKey, result.DocumentKey,
                previewFingerprints == null ? null : new Dictionary<long, string>(previewFingerprints),
                candidates, roomIds ?? new List<long>());

            // The plans number the sheets as the preview did, over the scope's candidates; the reviewed rooms' plans are kept,
            // and the reviewed rooms the scope leaves out are planned after them, past the numbers the preview uses.
            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            // Both sets compare case-insensitively, so an existing "a-101" blocks a planned
            // "A-101". Sheets with a null name or number contribute an empty string.
            var sheetNames = new HashSet<string>(sheets.Select(s => s.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            var sheetNumbers = new HashSet<string>(sheets.Select(s => s.SheetNumber ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            // These plans use the caller's options and see only the sheets already in the
            // document.
            List<RoomSheetPlanDto> scoped = RoomBookRules.BuildPreviewPlansWithExistingSheets(candidates, opts, sheetNumbers, sheetNames);
            // Adding the scoped plans' numbers marks them as taken before the second planning
            // call, so leftover rooms cannot be given a number the first call already assigned.
            sheetNumbers.UnionWith(scoped.Select(p => p.SheetNumber));
            // Round-tripping through the dictionary form yields a separate options object, so
            // forcing `Scope` below does not alter `opts`.
            var planOpts = RoomBookRules.OptionsFromDictionary(RoomBookRules.OptionsToDictionary(opts));
            planOpts.Scope = "all_rooms";
            // Scoped plans for reviewed rooms come first, then plans for reviewed rooms that had
            // none. Every plan's `RoomId` therefore belongs to `rooms`.
            List<RoomSheetPlanDto> plans = scoped.Where(p => rooms.Any(r => r.RoomId == p.RoomId)).Concat(RoomBookRules.BuildPreviewPlansWithExistingSheets(
                rooms.Where(r => !scoped.Any(p => p.RoomId == r.RoomId)), planOpts, sheetNumbers, sheetNames)).ToList();

            // One collector pass over all views supplies the templates, the taken view names and
            // the host plans used below.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            var templates = views.Where(v => v.IsTemplate).ToList();
            // Taken view names compare case-insensitively, and views created in this run are named
            // against this same set.
            var usedViewNames = new HashSet<string>(views.Select(v => v.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            // Floor and ceiling plans are kept apart so each slot kind looks for a host of its own
            // view type.
            var floorPlans = views.OfType<ViewPlan>().Where(v => v.ViewType == ViewType.FloorPlan).ToList();
            var ceilingPlans = views.OfType<ViewPlan>().Where(v => v.ViewType == ViewType.CeilingPlan).ToList();
            ElementId titleBlockId = ResolveTitleBlockId(doc, opts.TitleBlockName);
            ElementId floorVft = FindPlanViewFamilyTypeId(doc, ViewFamily.FloorPlan);
            ElementId ceilingVft = FindPlanViewFamilyTypeId(doc, ViewFamily.CeilingPlan);
            List<ElementId> elevationVfts = ResolveOrderedElevationTypeIds(doc);
            // A template that cannot be resolved becomes `InvalidElementId`, and that value is
            // what gets passed on when the template is applied.
            ElementId planTpl = ResolveViewTemplateId(templates, opts.PlanViewTemplateName, ViewType.FloorPlan) ?? ElementId.InvalidElementId;
            ElementId ceilingTpl = ResolveViewTemplateId(templates, opts.CeilingViewTemplateName, ViewType.CeilingPlan) ?? ElementId.InvalidElementId;
            ElementId elevTpl = ResolveViewTemplateId(templates, opts.ElevationViewTemplateName, ViewType.Elevation) ?? ElementId.InvalidElementId;
            // Converts millimetres to Revit's internal feet (304.8 mm per foot). For example, a
            // 300 mm margin becomes about 0.984 ft.
            double marginFt = opts.CropMarginMm / 304.8d;

            for (int i = 0; i < plans.Count; i++)
            {
                // The cancellation check sits outside the try, and the catch filter also excludes
                // `OperationCanceledException`. Cancelling ends the whole run, while sheets
                // already committed stay in the model.
                if (cancelled != null && cancelled()) throw new OperationCanceledException("Room Book creation cancelled.");
                RoomSheetPlanDto plan = plans[i];
                // `First` cannot fail here because every plan was built from a room in `rooms`.
                RoomBookCandidate candidate = rooms.First(c => c.RoomId == plan.RoomId);
                // Progress reports the zero-based index before the room is processed; the final
                // call after the loop reports count of count.
                progress?.Invoke(i, plans.Count, candidate.RoomNumber + " " + candidate.RoomName);
                // The row is seeded from the plan and added before any work, so skipped and failed
                // rooms still appear in the result.
                var row = new RoomBookSheetResultDto
                {
                    RoomId = plan.RoomId, RoomNumber = plan.RoomNumber, RoomName = plan.RoomName, LevelName = plan.LevelName,
                    SheetNumber = plan.SheetNumber, SheetName = plan.SheetName, EffectiveScale = plan.EffectiveScale,
                    Status = plan.Status, Detail = plan.Detail, HasScaleOverflow = plan.HasScaleOverflow, HasOverlap = plan.HasOverlap
                };
                result.Sheets.Add(row);
                // A plan marked SKIP opens no transaction and only bumps the skip counter.
                if (plan.Status == "SKIP")
                {
                    result.SkippedCount++;
                    continue;
                }

                // Each room gets its own transaction, so a failure rolls back only that room's
                // sheet and views.
                using (var t = new Transaction(doc, "Room Book " + plan.SheetNumber))
                {
                    try
                    {
                        t.Start();
                        // If the element is not a `Room`, the cast throws and the catch below
                        // marks the row FAIL.
                        var room = (Room)doc.GetElement(new ElementId(plan.RoomId));
                        // A null view argument asks for the room's model-space bounding box, which
                        // drives crops and the interior point.
                        BoundingBoxXYZ bb = room.get_BoundingBox(null);
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlockId);
                        sheet.SheetNumber = plan.SheetNumber;
                        // The unique name is written both to the sheet and to the row, so the
                        // report shows the name actually used.
                        sheet.Name = row.SheetName = BuildUniqueSheetName(plan.SheetName, sheetNames);
                        // These are starting values passed by ref. The measurement may replace
                        // them with the placed title block's size and its origin offset in feet.
                        double widthMm = 841.0, heightMm = 594.0, offsetXFt = 0.0, offsetYFt = 0.0;
                        MeasurePlacedTitleBlock(doc, sheet, ref widthMm, ref heightMm, ref offsetXFt, ref offsetYFt);
                        // The layout is recomputed for the measured sheet size, so its scale can
                        // differ from the plan's. The row takes the recomputed scale after commit.
                        RoomSheetPlanDto layout = RoomBookRules.ComputeSheetPackingLayout(candidate, opts, widthMm, heightMm);

                        // Maps slot keys to the views created for this room. "PLAN" and "RCP" come
                        // from `CreatePlanSlot`, and the elevation routine adds its own keys;
                        // lookups ignore case.
                        var slotViews = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);
                        // The floor plan for the room's level also hosts the elevations, so
                        // without one no elevations are created.
                        ViewPlan? hostFloor = FindPlanForLevel(floorPlans, room.LevelId);
                        if (opts.CreateFloorCallout)
                            CreatePlanSlot(doc, "PLAN", FindPlanForLevel(floorPlans, room.LevelId), floorVft, planTpl);
                        if (opts.CreateCeilingCallout)
                            CreatePlanSlot(doc, "RCP", FindPlanForLevel(ceilingPlans, room.LevelId), ceilingVft, ceilingTpl);
                        if (opts.CreateElevations && hostFloor != null)
                            CreateRoomInteriorElevations(doc, hostFloor, elevationVfts, ComputeRoomInteriorPoint(room, bb), layout.EffectiveScale,
                                RoomBookRules.NormalizeDirections(opts.Directions), bb, marginFt, elevTpl, candidate, opts, usedViewNames,
                                slotViews, row.CreatedViewIds, row.CreatedViewNames);

                        // Counts layout slots whose view was not created or cannot be placed on
                        // this sheet.
                        int missing = 0;
                        foreach (ViewportSlotDto slot in layout.Slots)
                        {
                            // The SUMMARY slot receives a text note instead of a viewport and
                            // never counts as missing.
                            if (slot.SlotKey == "SUMMARY")
                            {
                                TryCreateSummaryTextNote(doc, sheet.Id, ResolveTextNoteTypeId(doc), offsetXFt, offsetYFt, slot, layout.SummaryNoteText);
                                continue;
                            }
                            // Slot centres in millimetres are converted to feet and shifted by the
                            // title block offset. For example, a centre X of 420 mm with a 0.1 ft
                            // offset lands at about 1.478 ft.
                            if (slotViews.TryGetValue(slot.SlotKey, out View? view) && Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                                Viewport.Create(doc, sheet.Id, view.Id, new XYZ(offsetXFt + slot.CenterXMm / 304.8d, offsetYFt + slot.CenterYMm / 304.8d, 0d));
                            else missing++;
                        }
                        // Commit comes before the counters are touched, so the created totals
                        // reflect only sheets that reached commit.
                        t.Commit();

                        row.SheetId = Ids.Value(sheet.Id);
                        row.EffectiveScale = layout.EffectiveScale;
                        // Unplaced views turn the row into a warning, with the count prefixed to
                        // any detail the plan already carried.
                        if (missing > 0)
                        {
                            row.Status = "WARN";
                            row.Detail = missing + " görünüm yerleştirilemedi. " + row.Detail;
                        }
                        // A WARN status can also come from the plan itself, so the warning count
                        // covers both sources.
                        if (row.Status == "WARN") result.WarningCount++;
                        result.CreatedCount++;
                        result.TotalViewsCreated += row.CreatedViewIds.Count;

                        // This local function captures `room`, `bb`, `layout`, `row` and
                        // `candidate` from the current iteration. It must stay inside the try so
                        // that its exceptions fail only this room.
                        void CreatePlanSlot(Document d, string kind, ViewPlan? host, ElementId vft, ElementId tpl)
                        {
                            var (view, isCallout) = CreateRoomPlanCalloutOrView(d, host, vft, room.LevelId, bb, marginFt);
                            // A null view adds nothing to `slotViews`, so a layout slot for this
                            // kind is later counted as missing.
                            if (view == null) return;
                            ApplyPlanCropSafe(view, bb, marginFt, isCallout);
                            ApplyTemplateAndScale(d, view, tpl, layout.EffectiveScale, opts.ClearUnderlay);
                            // The name is formatted from the candidate and made unique against
                            // every view name in the document and every name created earlier in
                            // this run.
                            view.Name = RoomBookRules.BuildUniqueViewName(RoomBookRules.FormatViewName(candidate, opts, kind), usedViewNames);
                            slotViews[kind] = view;
                            row.CreatedViewIds.Add(Ids.Value(view.Id));
                            row.CreatedViewNames.Add(view.Name);
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // Rollback happens only for a transaction still open. The row's view lists
                        // are cleared because rolled-back views no longer exist.
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        row.Status = "FAIL";
                        row.Detail = ex.Message;
                        row.CreatedViewIds.Clear();
                        row.CreatedViewNames.Clear();
                        result.FailedCount++;
                        result.Errors.Add(plan.RoomNumber + ": " + ex.Message);
                    }
                }
            }
            // The final progress call signals completion with an empty label.
            progress?.Invoke(plans.Count, plans.Count, string.Empty);
            result.ElapsedMs = watch.ElapsedMilliseconds;
            return result;
        }
    }
}
