/*
 * Runs one automatic wall-dimensioning pass over every prepared view scope and returns a summary
 * dictionary. Prepare must run first, because it fills the per-view list, scope and option fields
 * that the loop reads. In overview layout mode each view goes to a separate overview target and
 * its own row builder. Otherwise each measured straight wall is classified as interior, exterior
 * or unknown, its candidate rows are built from end, neighbour, column and opening references, and
 * those rows are created with supplements, grids and room-clear dimensions. Created rows and
 * issues collect across all views, and every created dimension then gets its creation context
 * stamped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    private sealed partial class WallDimensionRun
    {
        /// <summary>
        /// Cancellation is checked once per view and once per measured wall through
        /// ThrowIfCancelled. A created row whose dimension or source element can no longer be found
        /// raises InvalidOperationException.
        /// </summary>
        internal Dictionary<string, object?> Execute()
        {
            // There are 304.8 mm in a foot, so multiplying millimetres by this gives Revit
            // internal feet. For example, 500 mm × (1/304.8) ≈ 1.64 ft.
            const double FeetPerMillimeter = 1.0 / 304.8;

            // Prepare must run before anything below, since the loop reads perViewList, scope and
            // the option fields it sets.
            Prepare();
            int createdCount = 0;
            int skippedExistingCount = 0;
            int adjustedShortTextCount = 0;
            var createdRows = new List<Dictionary<string, object?>>();
            var issues = new List<Dictionary<string, object?>>();
            int viewIndex = 0;
            // Math.Max keeps the divisor at 1 or more in the progress formula.
            int viewTotal = Math.Max(1, perViewList.Count);

            foreach (Dictionary<string, object?> perView in perViewList)
            {
                ThrowIfCancelled(isCancelled);
                viewIndex++;
                // Progress covers the range 30–95 of 100. With 4 views, view 1 reports 30 +
                // round(16.25) = 46 and view 4 reports 95. The message text differs between dry
                // runs and real runs.
                progress?.Invoke(
                    30 + (int)Math.Round(65d * viewIndex / viewTotal),
                    100,
                    dryRun
                        ? $"Ölçü yerleşimi önizleniyor ({viewIndex}/{viewTotal})..."
                        : $"Ölçüler oluşturuluyor ({viewIndex}/{viewTotal})...");

                // Entries with no View, or with a view that has been deleted, are skipped without
                // adding an issue.
                if (perView["view"] is not View sourceView || !sourceView.IsValidObject)
                    continue;

                View targetView = sourceView;

                // Overview mode: dimensions go to a separate target view, and all per-wall local
                // row logic below is bypassed for this view.
                if (layoutFamilyIndex == 1)
                {
                    // The tuple gives the target view (Item1), the created flag (Item2) and the
                    // hidden-detailed-dimensions value (Item3). !auditOnly is passed so an
                    // audit-only run asks for no changes.
                    var overviewTarget = PrepareOverviewTarget(_service._doc, sourceView, options, !auditOnly);
                    targetView = overviewTarget.Item1;
                    // The target view's wall scope is inspected again with the same filters.
                    // Anything other than exactly one per-view result means the overview cannot be
                    // dimensioned, and an exception is thrown.
                    var overviewScope = (List<Dictionary<string, object?>>)_service.InspectViewWallScope(
                        new[] { targetView }, selectedWallsOnly, allowedWallTypes, directionMode, null, null)["per_view"]!;
                    if (overviewScope.Count != 1)
                        throw new InvalidOperationException("The owned overview has no eligible plan scope.");
                    // Only context walls whose id values are in the service's selection are sent
                    // to the overview row builder.
                    var selectedWallIds = new HashSet<long>(_service._selectedIds.Select(id => Ids.Value(id)));
                    List<Wall> overviewWalls = ((List<Wall>)overviewScope[0]["context_walls"]!)
                        .Where(wall => selectedWallIds.Contains(Ids.Value(wall.Id)))
                        .ToList();
                    createdCount += _service.CreateNativeOverviewRows(
                        targetView, overviewWalls, options, dimType, createdRows, issues,
                        overviewGuards, drawingAudits, dryRun, auditOnly);
                    // The summary records the overview target and states that the source view was
                    // left unchanged.
                    overviewViews.Add(new Dictionary<string, object?>
                    {
                        ["overview_view_created"] = overviewTarget.Item2,
                        ["overview_view_id"] = Ids.Value(targetView.Id),
                        ["overview_view_name"] = targetView.Name,
                        ["overview_source_view_id"] = Ids.Value(sourceView.Id),
                        ["overview_hidden_detailed_dimensions"] = overviewTarget.Item3,
                        ["overview_source_unchanged"] = true,
                    });
                    continue;
                }

                int viewScale = DimensionReferences.ExtractViewScale(targetView);
                // offsetMm and nearbyMm are read through .Value, so they must be non-null here or
                // an InvalidOperationException is thrown.
                double offsetFt = offsetMm!.Value * FeetPerMillimeter;
                // In paper mode, spacing scales with the view. For example, 8 mm at 1:100 gives
                // 800 mm ≈ 2.62 ft. In model mode, rowSpacingMm is converted directly.
                double rowSpacingFt = rowSpacingModeIndex == 1
                    ? paperSpacingMm * viewScale * FeetPerMillimeter
                    : rowSpacingMm * FeetPerMillimeter;
                double nearbyFt = nearbyMm!.Value * FeetPerMillimeter;
                // A missing or mistyped wall list counts as empty, so the view still gets its
                // audit.
                List<Wall> measuredWalls = perView["measured_walls"] as List<Wall> ?? new List<Wall>();
                List<Wall> contextWalls = perView["context_walls"] as List<Wall> ?? new List<Wall>();

                // Walls the scope rejected are reported as issues. A missing category or reason
                // key falls back to the default text shown here.
                foreach (Dictionary<string, object?> rejected in
                    perView["rejected"] as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>())
                {
                    issues.Add(new Dictionary<string, object?>
                    {
                        ["view_name"] = targetView.Name ?? "View",
                        ["category"] = rejected.TryGetValue("category", out object? category)
                            ? category ?? "Filtered"
                            : "Filtered",
                        ["element_id_text"] = rejected.TryGetValue("wall_id_text", out object? idText)
                            ? idText ?? ""
                            : "",
                        ["reason"] = rejected.TryGetValue("reason", out object? reason)
                            ? reason ?? ""
                            : "Excluded from plan scope.",
                    });
                }

                // The index of existing dimensions is filled here and changed below: hosts are
                // excluded, and duplicate matches are later added to skippedExistingCount.
                DimensionLayoutIndex layoutIndex = CollectExistingDimensionSignatures(_service._doc, targetView, dimType);
                // The drawing is captured before any changes only in audit-only mode, so the final
                // audit can compare before and after.
                NativeDrawingScene? drawingBefore = auditOnly
                    ? CaptureNativeDrawing(_service._doc, targetView, null, false)
                    : null;

                var footprints = new List<WallFootprint2D>();
                var wallsByKey = new Dictionary<string, Wall>(StringComparer.Ordinal);
                // Only walls with a straight Line location that produce a footprint become
                // footprints. wallsByKey then also decides which measured walls are processed.
                foreach (Wall wall in contextWalls)
                {
                    if (wall.Location is not LocationCurve { Curve: Line line })
                        continue;
                    string key = Ids.Text(wall.Id);
                    XYZ start = line.GetEndPoint(0);
                    XYZ end = line.GetEndPoint(1);
                    WallFootprint2D? footprint = AutoDimensionGeometry.Footprint(
                        key, (start.X, start.Y), (end.X, end.Y),
                        DimensionReferences.SafeWallWidthFt(wall), Ids.Value(wall.Id), false,
                        DimensionReferences.UsesCurtainHostGeometry(wall));
                    if (footprint == null)
                        continue;
                    footprints.Add(footprint);
                    wallsByKey[key] = wall;
                }

                // The topology status maps "bounded" to interior, "exterior" to exterior and
                // anything else to unknown. Outward is the footprint normal times the side sign,
                // so a side of 0 leaves Outward null.
                var topology = new ExteriorTopologyRules(footprints.Select(WallRuleRecord), null);
                var classifications = new Dictionary<string, ExteriorClassificationResult>(StringComparer.Ordinal);
                foreach (WallFootprint2D footprint in footprints)
                {
                    var classified = topology.Classify(footprint.Id);
                    int side = Convert.ToInt32(classified["side"], CultureInfo.InvariantCulture);
                    string status = Convert.ToString(classified["status"], CultureInfo.InvariantCulture) ?? "unknown";
                    classifications[footprint.Key] = new ExteriorClassificationResult
                    {
                        Status = status == "bounded" ? "interior" : status == "exterior" ? "exterior" : "unknown",
                        SideSign = side,
                        Outward = side != 0 ? (footprint.Nx * side, footprint.Ny * side) : null,
                        Reason = Convert.ToString(classified["reason"], CultureInfo.InvariantCulture) ?? "",
                    };
                }

                // For each wall key, the neighbourhood index lists the other footprints within
                // nearbyFt. These lists supply the bay references below.
                var neighborhoods = AutoDimensionGeometry.NeighborhoodIndex(footprints, nearbyFt);
                var frame = _service.ViewFrame(targetView);

                // Both structural and architectural columns visible in the view are collected, but
                // only when column references are enabled.
                var columns = new List<Element>();
                if (includeColumns)
                {
                    using var collector = new FilteredElementCollector(_service._doc, targetView.Id);
                    foreach (Element element in collector.WhereElementIsNotElementType())
                    {
                        if (element.Category == null)
                            continue;
                        long categoryId = element.Category.Id.Value;
                        if (categoryId == (long)BuiltInCategory.OST_StructuralColumns
                            || categoryId == (long)BuiltInCategory.OST_Columns)
                            columns.Add(element);
                    }
                }

                // The per-wall row counts are passed to the supplement builder. Walls skipped
                // before the row loop get no entry.
                var rowCountByWall = new Dictionary<long, int>();
                var localRows = new List<NativeLocalRow>();
                foreach (Wall wall in measuredWalls)
                {
                    ThrowIfCancelled(isCancelled);
                    string wallKey = Ids.Text(wall.Id);
                    // Measured walls that produced no footprint, such as curved walls, are skipped
                    // silently.
                    if (!wallsByKey.ContainsKey(wallKey))
                        continue;
                    if (wall.Location is not LocationCurve { Curve: Line line })
                        continue;

                    classifications.TryGetValue(wallKey, out ExteriorClassificationResult? classification);
                    bool isInterior = classification != null && classification.Status == "interior";
                    // Exterior also needs an outward direction. A wall with status "exterior" but
                    // a side sign of 0 is therefore handled as non-exterior.
                    bool isExterior = classification != null && classification.Outward.HasValue
                        && classification.Status == "exterior";

                    // The wall is only marked as excluded in the layout index here. It still goes
                    // on to get rows, such as an overall row.
                    if (isInterior && !includeDetail && !includeBays)
                        layoutIndex.ExcludedLocalHostIds.Add(Ids.Value(wall.Id));

                    // An unknown classification does not stop the wall. It is reported so the
                    // missing exterior rows are explained.
                    if (layoutMethod == "architectural"
                        && classification?.Status == "unknown"
                        && (includeOverall || includeBays || includeFacadeOverall))
                    {
                        issues.Add(new Dictionary<string, object?>
                        {
                            ["view_name"] = targetView.Name ?? "View",
                            ["category"] = "Unknown Exterior",
                            ["element_id_text"] = wallKey,
                            ["reason"] = $"{classification?.Reason ?? "Unknown physical exterior topology."} No exterior overall row is emitted.",
                        });
                    }

                    // In architectural mode, an interior wall with no hosted inserts gets no local
                    // rows, unless interior details or columns are requested.
                    if (layoutMethod == "architectural" && isInterior && !includeInteriorWallDetails && !includeColumns
                        && wall.FindInserts(true, false, false, false).Count == 0)
                    {
                        layoutIndex.ExcludedLocalHostIds.Add(Ids.Value(wall.Id));
                        continue;
                    }

                    XYZ along = line.Direction.Normalize();
                    XYZ placementNormal = DeterminePlacementNormal(wall, line, layoutMethod, wallSide, classification);
                    // When both wall ends cannot be resolved, the wall is reported with a
                    // diagnosis and gets no rows.
                    WallEndReferenceResolution ends = DimensionReferences.ResolveWallEndReferences(
                        _service._doc, wall, targetView, along, contextWalls, nearbyFt);
                    if (!ends.IsValid)
                    {
                        issues.Add(new Dictionary<string, object?>
                        {
                            ["view_name"] = targetView.Name ?? "View",
                            ["category"] = "Missing Wall Ends",
                            ["element_id_text"] = wallKey,
                            ["reason"] = DimensionReferences.DiagnoseMissingWallEnds(_service._doc, wall, targetView, along),
                        });
                        continue;
                    }

                    // An exterior surface lane starts at half the wall width plus a paper
                    // clearance. For example, a 0.8 ft wall with 5 mm clearance at 1:50 gives 0.4
                    // + 250/304.8 ≈ 1.22 ft.
                    double rowOffset = offsetFt;
                    if (surfaceLaneLayout && layoutMethod == "architectural" && isExterior)
                        rowOffset = 0.5 * DimensionReferences.SafeWallWidthFt(wall)
                            + surfaceClearancePaperMm * viewScale * FeetPerMillimeter;

                    // IsValid was checked above, so both end positions are expected to have values
                    // here.
                    var endReferences = new List<(Reference, double)>
                    {
                        (ends.StartReference, ends.StartPositionFt!.Value),
                        (ends.EndReference, ends.EndPositionFt!.Value),
                    };
                    // The bay list starts as a copy of the two end references, so adding bays
                    // never changes endReferences.
                    var bayReferences = new List<(Reference, double)>(endReferences);

                    if (neighborhoods.TryGetValue(wallKey, out List<string>? neighborKeys))
                    {
                        foreach (string neighborKey in neighborKeys)
                        {
                            Wall neighbor = wallsByKey[neighborKey];
                            // A neighbour is used only when its direction is perpendicular to this
                            // wall (|dot| ≤ 1e-6). Its side faces count only when they fall
                            // between the end positions, within a 1e-6 ft tolerance.
                            if (neighbor.Location is not LocationCurve { Curve: Line neighborLine }
                                || Math.Abs(along.DotProduct(neighborLine.Direction)) > 1e-06)
                                continue;
                            foreach (var face in NativeSideFaces(_service._doc, neighbor, along))
                            {
                                if (face.Item2 >= ends.StartPositionFt - 1e-06
                                    && face.Item2 <= ends.EndPositionFt + 1e-06)
                                    bayReferences.Add(face);
                            }
                        }
                    }

                    if (includeColumns && columns.Count > 0)
                    {
                        foreach (var column in DimensionReferences.ResolveNearbyColumnPlanarFaceReferences(
                            _service._doc, wall, columns, along, nearbyFt,
                            targetView.RightDirection, targetView.UpDirection))
                        {
                            // Column faces are kept only when they lie between the two wall ends,
                            // within the same tolerance.
                            if (column.Item2 >= endReferences.Min(item => item.Item2) - 1e-06
                                && column.Item2 <= endReferences.Max(item => item.Item2) + 1e-06)
                                bayReferences.Add((column.Item1, column.Item2));
                        }
                    }

                    // Duplicate positions are removed before the detail list copies the bays, so
                    // openings are added on top of a deduplicated base.
                    bayReferences = UniqueNativePositions(_service._doc, bayReferences);
                    var detailReferences = new List<(Reference, double)>(bayReferences);
                    var openingIds = new List<long>();
                    // Opening references are appended to detailReferences, and their host ids come
                    // back for fallback use. Opening problems are written to issues.
                    if (includeDetail && (includeDoors || includeWindows))
                        openingIds = CollectHostedOpeningReferences(
                            _service._doc, wall, targetView, along, includeDoors, includeWindows,
                            openingRefMode, detailReferences, issues, ends, dimType);

                    // A non-exterior wall gets at most one row: detail if requested, otherwise
                    // bays in architectural mode. An exterior wall can get detail, bays and
                    // overall rows stacked.
                    var rowCandidates = new List<(string Kind, List<(Reference, double)> References)>();
                    if (!isExterior)
                    {
                        if (includeDetail)
                            rowCandidates.Add(("detail", detailReferences));
                        else if (layoutMethod == "architectural" && includeBays)
                            rowCandidates.Add(("bays", bayReferences));
                    }
                    else
                    {
                        if (includeDetail)
                            rowCandidates.Add(("detail", detailReferences));
                        // For exterior walls, bays are skipped when detail or overall is also on
                        // and the bays add nothing beyond the two ends. That bay row would just
                        // repeat the overall row.
                        if (layoutMethod == "architectural" && includeBays
                            && (!(includeDetail || includeOverall) || bayReferences.Count > 2))
                            rowCandidates.Add(("bays", bayReferences));
                        if (layoutMethod == "architectural" && includeOverall)
                            rowCandidates.Add(("overall", endReferences));
                    }

                    // A candidate with fewer than two unique positions is dropped. So is a
                    // candidate whose sorted reference keys match an earlier one, because it would
                    // draw the same dimension twice.
                    var seenSignatures = new HashSet<string>(StringComparer.Ordinal);
                    int rowCount = 0;
                    foreach (var candidate in rowCandidates)
                    {
                        List<(Reference, double)> unique = UniqueNativePositions(_service._doc, candidate.References);
                        if (unique.Count < 2)
                            continue;
                        string signature = Json.Dumps(
                            unique.Select(ReferenceKey).OrderBy(key => key, StringComparer.Ordinal).ToList(),
                            null, 128);
                        if (!seenSignatures.Add(signature))
                            continue;

                        // Each kept row moves out by one spacing. With a 1.64 ft offset and 2.62
                        // ft spacing, the second row sits at 4.26 ft.
                        NativeLocalRow localRow = LocalRow(
                            _service._doc, targetView, wall, along, placementNormal,
                            rowOffset + rowCount * rowSpacingFt, candidate.Kind, isExterior, unique, endReferences);
                        // Detail rows that carry openings keep the bay references as a fallback,
                        // along with the opening ids.
                        if (candidate.Kind == "detail" && openingIds.Count > 0)
                        {
                            localRow.FallbackReferences = new List<(Reference, double)>(bayReferences);
                            localRow.OpeningIds = new List<long>(openingIds);
                        }
                        // Collinear chain walls are added as hosts, without repeating ids already
                        // listed.
                        localRow.Hosts.AddRange(ends.CollinearChainIds.Where(hostId => !localRow.Hosts.Contains(hostId)));
                        localRows.Add(localRow);
                        rowCount++;
                    }
                    // A wall whose candidates were all dropped is still recorded, with a count of
                    // 0.
                    rowCountByWall[Ids.Value(wall.Id)] = rowCount;
                }

                // Room-clear rows come from this supplement only when native room dimensions are
                // off. The supplement runs before local row creation and receives the same
                // localRows list.
                if (layoutMethod == "architectural" && (includeFacadeOverall || includeRoomClear || includeInteriorChain))
                {
                    var supplement = _service.CreateArchitecturalSupplementRows(
                        targetView, measuredWalls, contextWalls, footprints, classifications, topology, rowCountByWall,
                        offsetFt, rowSpacingFt, nearbyFt, directionMode, includeFacadeOverall,
                        includeRoomClear && !nativeRoomDimensions, includeInteriorChain, continuousChains,
                        dimType, layoutIndex, smartCuration, createdRows, issues, localRows);
                    createdCount += supplement.Item1;
                    adjustedShortTextCount += supplement.Item3;
                }

                // Continuous chains and surface lanes apply only in architectural mode. The
                // surface clearance is converted to feet inline, as paper mm × scale ÷ 304.8.
                var localResult = CreateNativeLocalRows(
                    _service._doc, targetView, localRows, layoutMethod == "architectural" && continuousChains,
                    nearbyFt, dimType, layoutIndex, smartCuration, createdRows,
                    surfaceLaneLayout && layoutMethod == "architectural", topology, footprints,
                    surfaceClearancePaperMm * viewScale / 304.8, rowSpacingFt, issues);
                createdCount += localResult.Item1;
                adjustedShortTextCount += localResult.Item3;

                if (layoutMethod == "architectural" && includeGrids)
                {
                    // Grid dimensions start beyond the stacked wall rows. With detail and overall
                    // on and a 2.62 ft spacing, the extra offset is 2 × 2.62 = 5.24 ft.
                    int stackedRows = (includeDetail ? 1 : 0) + (includeBays ? 1 : 0)
                        + (includeOverall ? 1 : 0) + (includeFacadeOverall ? 1 : 0);
                    createdCount += CreateStructuralGridDimensionsInView(
                        _service._doc, targetView, offsetFt, frame.Item4, dimType, layoutIndex, smartCuration,
                        createdRows, rowSpacingFt, stackedRows * rowSpacingFt, directionMode);
                }

                // Native room-clear dimensions are the alternative to the supplement's room-clear
                // rows. Only one of the two paths runs for a given setting.
                if (layoutMethod == "architectural" && includeRoomClear && nativeRoomDimensions)
                {
                    createdCount += CreateNativeRoomClearDimensionsInView(
                        _service._doc, targetView, measuredWalls, contextWalls, roomLanePaperMm, viewScale,
                        frame.Item4, directionMode, selectedWallsOnly || allowedWallTypes != null, dimType,
                        layoutIndex, smartCuration, createdRows, issues,
                        GetBool(options, "native_room_boundary_base_sources", false), overviewGuards);
                }

                // createdRows builds up across all views, so each row is filtered by owner view to
                // find this view's new dimensions.
                List<long> viewDimensionIds = createdRows
                    .Where(row => _service._doc.GetElement(Ids.Create(
                        Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture)))?.OwnerViewId == targetView.Id)
                    .Select(row => Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture))
                    .ToList();
                // Text collisions are resolved only when dimensions really change. Fingerprints
                // are refreshed afterwards, because moving text changes the dimensions.
                if (!auditOnly && viewDimensionIds.Count > 0)
                {
                    var collisions = ResolveNativeTextCollisions(
                        _service._doc, targetView, viewDimensionIds, false, 3, false, 3);
                    adjustedShortTextCount += Convert.ToInt32(collisions["adjusted_count"], CultureInfo.InvariantCulture);
                    foreach (long dimensionId in viewDimensionIds)
                        DimensionIdentity.RefreshFingerprint((Dimension)_service._doc.GetElement(Ids.Create(dimensionId)));
                }

                // Existing dimensions matched during this view's layout are counted as skipped.
                skippedExistingCount += layoutIndex.DuplicateMatches;
                // The audit is told the run is a dry run only when it is not also audit-only.
                // drawingBefore is null except in audit-only mode.
                drawingAudits.Add(_service.AuditNativePreparedDrawing(
                    targetView, layoutIndex, measuredWalls, options, issues, dryRun && !auditOnly, drawingBefore, false));
            }

            // Each created row needs its dimension and source element to still exist. A missing
            // one stops the run with an exception.
            foreach (Dictionary<string, object?> row in createdRows)
            {
                Dimension dimension = _service._doc.GetElement(Ids.Create(
                        Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture))) as Dimension
                    ?? throw new InvalidOperationException("A newly created dimension is unavailable for ownership capture.");
                Element source = _service._doc.GetElement(Ids.Create(
                        Convert.ToInt64(row["source_key"], CultureInfo.InvariantCulture)))
                    ?? throw new InvalidOperationException("A newly created dimension source is unavailable for ownership capture.");
                // The context repeats the run options in feet. Row spacing is worked out again
                // from the owner view's Scale, so it matches the view the dimension landed in.
                var context = new Dictionary<string, object?>
                {
                    ["face"] = wallSide == "internal" ? "Internal" : "External",
                    ["offset"] = offsetMm!.Value / 304.8,
                    ["row_spacing"] = rowSpacingModeIndex == 1
                        ? paperSpacingMm * ((View)_service._doc.GetElement(dimension.OwnerViewId)).Scale / 304.8
                        : rowSpacingMm / 304.8,
                    ["row_spacing_mode"] = rowSpacingModeIndex == 1 ? "paper" : "model",
                    ["row_spacing_paper_mm"] = paperSpacingMm,
                    ["nearby_distance"] = nearbyMm!.Value / 304.8,
                    ["include_detail"] = includeDetail,
                    ["include_overall"] = includeOverall,
                    ["direction"] = directionMode,
                    ["include_bays"] = includeBays,
                    ["include_facade_overall"] = includeFacadeOverall,
                    ["include_room_clear"] = includeRoomClear,
                    ["include_interior_chain"] = includeInteriorChain,
                    ["include_grids"] = includeGrids,
                    ["include_column_references"] = includeColumns,
                    ["opening_reference_mode"] = openingRefMode,
                    ["continuous_chains"] = continuousChains,
                    ["native_room_dimensions"] = nativeRoomDimensions,
                    ["surface_lane_layout"] = surfaceLaneLayout,
                    ["surface_clearance_paper_mm"] = surfaceClearancePaperMm,
                    ["room_lane_paper_mm"] = roomLanePaperMm,
                    ["include_interior_wall_details"] = includeInteriorWallDetails,
                    ["dimension_layout_mode"] = layoutFamilyIndex == 1 ? "overview_scan" : "local_detailed",
                };
                // Every dimension from this run is stamped with the same run uid, and with
                // "architectural" or "per_wall" as its method.
                DimensionIdentity.CompleteCreationContext(
                    dimension, source, layoutMethod == "architectural" ? "architectural" : "per_wall",
                    creationRunUid, context);
            }

            // skipped_reasons lists the reason of every issue, including empty ones. It is not
            // limited to walls that were actually skipped.
            return new Dictionary<string, object?>
            {
                ["success"] = true,
                ["dry_run"] = dryRun,
                ["created_count"] = createdCount,
                ["skipped_existing_count"] = skippedExistingCount,
                ["adjusted_short_text_count"] = adjustedShortTextCount,
                ["view_count"] = perViewList.Count,
                ["measured_wall_count"] = scope["measured_wall_count"],
                ["created_rows"] = createdRows,
                ["issues"] = issues,
                ["issue_count"] = issues.Count,
                ["skipped_reasons"] = issues
                    .Where(issue => issue.ContainsKey("reason"))
                    .Select(issue => Convert.ToString(issue["reason"], CultureInfo.InvariantCulture) ?? "")
                    .ToList(),
                ["drawing_audits"] = drawingAudits,
                ["overview_views"] = overviewViews,
            };
        }
    }
}
