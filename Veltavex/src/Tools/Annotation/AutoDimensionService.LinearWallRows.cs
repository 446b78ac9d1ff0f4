/*
 * Scopes, audits and creates linear wall dimensions in Revit plan views. InspectViewWallScope
 * gathers walls for each eligible view and narrows them by selection, wall type, straightness and
 * direction, returning per-view lists that later steps consume. AuditCurrentDrawing reuses Run as
 * a dry run with an audit flag and summarises the audits it returns.
 * CollectHostedOpeningReferences and DeterminePlacementNormal supply the reference positions and
 * side for a row, and TryCreateLinearDimensionRow creates that row and checks that Revit kept its
 * baseline, segment values and references. The remaining helpers format report dictionaries into
 * messages and move the Revit UI to an element or its view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Linear wall-row dimensioning and native tracked-text repair.
    /// </summary>
    public sealed partial class AutoDimensionService
    {
        /// <summary>
        /// Returns a dictionary whose "per_view" entries hold, for each view, the walls to measure,
        /// the wall context and the rejection records. The selection filter reads the service's
        /// _selectedIds and _doc fields, and the active view is the fallback.
        /// </summary>
        public Dictionary<string, object?> InspectViewWallScope(IList<View> views, bool selectedWallsOnly = false, ISet<string>? allowedWallTypeNames = null, string directionMode = "all", Action<int, int, string>? progress = null, Func<bool>? isCancelled = null)
        {
            ThrowIfCancelled(isCancelled);
            progress?.Invoke(5, 100, "Uygun plan görünümleri doğrulanıyor...");
            // A null list is treated as empty. The active view is used only when none of the
            // passed views qualifies.
            var eligibleViews = (views ?? new List<View>()).Where(IsDimensionEligibleView).ToList();
            if (eligibleViews.Count == 0 && IsDimensionEligibleView(_activeView))
            {
                eligibleViews.Add(_activeView);
            }
            // Only selected elements that resolve to valid walls are kept, stored as numeric ids
            // for lookup. Any other selected element is ignored.
            var selectedWallIds = new HashSet<long>(
                _selectedIds.Select(id => _doc.GetElement(id) as Wall)
                    .Where(w => w != null && w.IsValidObject)
                    .Select(w => Ids.Value(w!.Id)));
            var totalMeasuredCount = 0;
            var totalContextCount = 0;
            var totalRejectedCount = 0;
            var perView = new List<Dictionary<string, object?>>();
            var processedViewCount = 0;
            // Max(1, …) keeps the division defined when there are no views. Progress runs from 15
            // to 90: with 4 views, after the second view it is 15 + Round(37.5) = 15 + 38 = 53.
            var progressTotal = Math.Max(1, eligibleViews.Count);
            foreach (var view in eligibleViews)
            {
                ThrowIfCancelled(isCancelled);
                processedViewCount++;
                progress?.Invoke(15 + (int)Math.Round(75.0 * processedViewCount / progressTotal), 100, $"Görünüm duvarları taranıyor ({processedViewCount}/{progressTotal})...");
                List<Wall> viewWalls;
                // Collecting with the view id limits the walls to those the view shows, not the
                // whole model.
                using (var collector = new FilteredElementCollector(_doc, view.Id))
                {
                    viewWalls = collector.OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList();
                }
                var classified = DimensionReferences.ClassifyPlanWallScope(_doc, view, viewWalls);
                // Missing or wrongly typed classifier entries become empty lists. The rejected
                // list starts from the classifier's output and is extended below with non-linear
                // walls.
                var contextWalls = classified["eligible_walls"] as List<Wall> ?? new List<Wall>();
                var rejected = classified["rejected"] as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();
                var measuredWalls = new List<Wall>();
                // The frame's two vectors are passed to MatchesDirectionFilter as the view's right
                // and up directions.
                var frame = ViewFrame(view);
                foreach (var wall in contextWalls)
                {
                    // Walls dropped by the selection, type or direction filters are skipped
                    // without a rejection record. Only curved walls are added to the rejected
                    // list.
                    if (selectedWallsOnly && !selectedWallIds.Contains(Ids.Value(wall.Id)))
                    {
                        continue;
                    }
                    // A null or empty set disables type filtering. Names are compared using
                    // whatever comparer the caller's set carries.
                    if (allowedWallTypeNames != null && allowedWallTypeNames.Count > 0)
                    {
                        var typeName = SafeElementName(_doc.GetElement(wall.GetTypeId()));
                        if (!allowedWallTypeNames.Contains(typeName)) continue;
                    }
                    if (!(wall.Location is LocationCurve lc) || lc.Curve is not Line wallLine)
                    {
                        rejected.Add(new Dictionary<string, object?>
                        {
                            ["wall_id"] = Ids.Value(wall.Id),
                            ["wall_id_text"] = Ids.Text(wall.Id),
                            ["view_name"] = view.Name ?? "View",
                            ["category"] = "Curved / Non-linear Wall",
                            ["reason"] = "Only linear walls with LocationCurve(Line) are measured."
                        });
                        continue;
                    }
                    if (!MatchesDirectionFilter(wallLine, frame.Item1, frame.Item2, directionMode))
                    {
                        continue;
                    }
                    measuredWalls.Add(wall);
                }
                // The context count includes every classifier-eligible wall in the view, so
                // measured_count is always at most context_count for that view.
                totalMeasuredCount += measuredWalls.Count;
                totalContextCount += contextWalls.Count;
                totalRejectedCount += rejected.Count;
                perView.Add(new Dictionary<string, object?>
                {
                    ["view"] = view,
                    ["view_id"] = Ids.Value(view.Id),
                    ["view_name"] = view.Name ?? "View",
                    ["view_scale"] = DimensionReferences.ExtractViewScale(view),
                    ["measured_walls"] = measuredWalls,
                    ["context_walls"] = contextWalls,
                    ["rejected"] = rejected,
                    ["measured_count"] = measuredWalls.Count,
                    ["context_count"] = contextWalls.Count
                });
            }
            var summary = string.Format(
                CultureInfo.InvariantCulture,
                "Scope ready: {0} eligible wall(s) across {1} view(s) ({2} context wall(s), {3} skipped/filtered).",
                totalMeasuredCount,
                eligibleViews.Count,
                totalContextCount,
                totalRejectedCount);
            return new Dictionary<string, object?>
            {
                ["views"] = eligibleViews,
                ["view_count"] = eligibleViews.Count,
                ["measured_wall_count"] = totalMeasuredCount,
                ["context_wall_count"] = totalContextCount,
                ["rejected_wall_count"] = totalRejectedCount,
                ["per_view"] = perView,
                ["summary_text"] = summary
            };
        }

        /// <summary>
        /// The mode is matched by trimmed, lower-cased prefix: "Horizontal" matches "horiz", and
        /// "all…" or any unrecognised text passes every wall.
        /// </summary>
        private static bool MatchesDirectionFilter(Line wallLine, XYZ viewRight, XYZ viewUp, string directionMode)
        {
            var mode = (directionMode ?? "all").Trim().ToLowerInvariant();
            if (mode == "all" || mode.StartsWith("all", StringComparison.Ordinal))
            {
                return true;
            }

            // Absolute dot products make opposite directions equivalent. A threshold of 0.9995
            // accepts walls within about 1.8 degrees of the view axis, so a wall at 45° fails both
            // the horizontal and vertical modes.
            var direction = wallLine.Direction.Normalize();
            var horizontalDot = Math.Abs(direction.DotProduct(viewRight));
            var verticalDot = Math.Abs(direction.DotProduct(viewUp));
            if (mode.StartsWith("horiz", StringComparison.Ordinal))
            {
                return horizontalDot >= 0.9995;
            }
            if (mode.StartsWith("vert", StringComparison.Ordinal))
            {
                return verticalDot >= 0.9995;
            }
            return true;
        }

        public Dictionary<string, object?> AuditCurrentDrawing(
            IList<View> views,
            Dictionary<string, object?> options,
            Action<int, int, string>? progress = null,
            Func<bool>? isCancelled = null)
        {
            // The options are copied so the caller's dictionary is not changed by the added audit
            // flag.
            var auditOptions = new Dictionary<string, object?>(options)
            {
                ["_audit_existing_drawing"] = true
            };
            // dryRun is true, so the audit runs through the same pipeline as dimensioning, and the
            // formatted failure text is used in the exception below.
            var report = Run(views, auditOptions, dryRun: true, progress: progress, isCancelled: isCancelled);
            if (!GetBool(report, "success", false))
            {
                throw new InvalidOperationException("Drawing audit preparation failed: " + FormatDimensionOutputReport(report, true));
            }
            // The report is expected to carry the "drawing_audits" list whenever success is true.
            var audits = (List<Dictionary<string, object?>>)report["drawing_audits"]!;
            // An empty audit list counts as incomplete, so "complete" is true only when at least
            // one view was audited and all views pass.
            var complete = audits.Count > 0 && audits.All(audit => GetBool(audit, "drawing_complete", false));
            var status = string.Join("\n", audits.Select(audit =>
                GetString(audit, "view_name", "View") + ": " +
                DrawingDimensionAuditRules.DrawingAuditStatusText(audit)));
            return new Dictionary<string, object?>
            {
                ["drawing_audits"] = audits,
                ["complete"] = complete,
                ["status_text"] = status
            };
        }

        /// <summary>
        /// Any lang value other than "en" (trimmed, case-insensitive) produces Turkish messages.
        /// The method returns a status message or throws on an invalid id or missing element.
        /// </summary>
        public static string FocusOrOpenElementOrView(UIDocument uidoc, Document doc, long targetId, bool openOwnerView, string lang = "tr")
        {
            bool en = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            if (targetId <= 0)
            {
                throw new ArgumentException(en
                    ? "Valid positive element or view ID is required."
                    : "Geçerli pozitif eleman veya görünüm ID gerekli.");
            }
            var elId = Ids.Create(targetId);
            var target = doc.GetElement(elId);
            if (target == null || !target.IsValidObject)
            {
                throw new InvalidOperationException(en
                    ? $"Element #{targetId} was not found in the active document."
                    : $"#{targetId} kimlikli eleman aktif belgede bulunamadı.");
            }
            if (openOwnerView)
            {
                // A view target opens itself. Other elements use their owner view, which is set
                // only for view-specific elements. Model elements fall through to the plain
                // select-and-show path.
                var targetView = target as View;
                if (targetView == null && target.OwnerViewId != ElementId.InvalidElementId)
                {
                    targetView = doc.GetElement(target.OwnerViewId) as View;
                }
                // View templates cannot be shown, so they also fall through to selection only.
                if (targetView != null && targetView.IsValidObject && !targetView.IsTemplate)
                {
                    if (uidoc.ActiveView == null || uidoc.ActiveView.Id != targetView.Id)
                    {
                        // ActiveView can be assigned only when no transaction is open. While the
                        // document is modifiable, RequestViewChange queues the switch instead.
                        if (!doc.IsModifiable)
                        {
                            uidoc.ActiveView = targetView;
                        }
                        else
                        {
                            uidoc.RequestViewChange(targetView);
                        }
                    }
                    // When the target is itself a view, nothing is selected and only the view
                    // switch happens.
                    if (!(target is View))
                    {
                        uidoc.Selection.SetElementIds(new List<ElementId> { elId });
                        // A failure in ShowElements is ignored so the selection and the returned
                        // message still stand.
                        try { uidoc.ShowElements(elId); } catch { }
                    }
                    return en
                        ? "Opened view '" + targetView.Name + "'."
                        : "'" + targetView.Name + "' görünümü açıldı.";
                }
            }
            // This path is reached when openOwnerView is false or no usable, non-template view was
            // found.
            uidoc.Selection.SetElementIds(new List<ElementId> { elId });
            try { uidoc.ShowElements(elId); } catch { }
            return en
                ? $"Selected and focused element #{targetId} in Revit."
                : $"#{targetId} elemanı Revit'te seçildi ve odaklandı.";
        }

        public Dictionary<string, object?> RepairTrackedText(IList<View> views, ICollection<ElementId>? selectedIds = null)
            => RepairNativeTrackedText(views, selectedIds);

        /// <summary>
        /// An "error" entry takes precedence over counts. Counts that are missing or not
        /// IConvertible default to 0, except view_count, which defaults to 1.
        /// </summary>
        public static string FormatDimensionOutputReport(Dictionary<string, object?>? report, bool dryRun = false)
        {
            if (report == null)
            {
                return "No report generated.";
            }
            if (report.TryGetValue("error", out var err) && err != null && !string.IsNullOrWhiteSpace(Convert.ToString(err, CultureInfo.InvariantCulture)))
            {
                return Convert.ToString(err, CultureInfo.InvariantCulture) ?? "Operation failed.";
            }
            var created = report.TryGetValue("created_count", out var createdVal) && createdVal is IConvertible ? Convert.ToInt32(createdVal, CultureInfo.InvariantCulture) : 0;
            var skipped = report.TryGetValue("skipped_existing_count", out var skippedVal) && skippedVal is IConvertible ? Convert.ToInt32(skippedVal, CultureInfo.InvariantCulture) : 0;
            var measured = report.TryGetValue("measured_wall_count", out var measuredVal) && measuredVal is IConvertible ? Convert.ToInt32(measuredVal, CultureInfo.InvariantCulture) : 0;
            var viewCount = report.TryGetValue("view_count", out var viewCountVal) && viewCountVal is IConvertible ? Convert.ToInt32(viewCountVal, CultureInfo.InvariantCulture) : 1;
            var issueCount = report.TryGetValue("issue_count", out var issueVal) && issueVal is IConvertible ? Convert.ToInt32(issueVal, CultureInfo.InvariantCulture) : 0;
            if (dryRun)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "Test layout complete (all temporary changes rolled back): {0} dimension row(s) verified across {1} wall(s) in {2} view(s) ({3} already matching, {4} diagnostic item(s)).",
                    created,
                    measured,
                    viewCount,
                    skipped,
                    issueCount);
            }
            return string.Format(
                CultureInfo.InvariantCulture,
                "Created {0} dimension row(s) across {1} wall(s) in {2} view(s) ({3} existing row(s) skipped, {4} diagnostic item(s)).",
                created,
                measured,
                viewCount,
                skipped,
                issueCount);
        }

        /// <summary>
        /// The normal is chosen by precedence. First, for the "architectural" method, the
        /// classifier's outward vector is used regardless of wallSide. Next comes the wall's
        /// Orientation, reversed for "internal". Last comes the axis turned 90° counter-clockwise:
        /// a wall along (1,0,0) gives (0,1,0), or (0,-1,0) when internal.
        /// </summary>
        private static XYZ? DeterminePlacementNormal(Wall wall, Line wallLine, string layoutMethod, string wallSide, ExteriorClassificationResult cls)
        {
            var wallDir = wallLine.Direction.Normalize();
            var axisNormalCcw = new XYZ(-wallDir.Y, wallDir.X, 0).Normalize();
            if (string.Equals(layoutMethod, "architectural", StringComparison.OrdinalIgnoreCase) && cls != null)
            {
                if (cls.Outward.HasValue)
                {
                    return new XYZ(cls.Outward.Value.Item1, cls.Outward.Value.Item2, 0).Normalize();
                }
            }
            // Exceptions from Orientation, and zero-length results, fall through to the geometric
            // normal.
            try
            {
                var orientation = wall.Orientation;
                if (orientation != null && orientation.GetLength() > 0.0001)
                {
                    return string.Equals(wallSide, "internal", StringComparison.OrdinalIgnoreCase) ? (-orientation).Normalize() : orientation.Normalize();
                }
            }
            catch { }
            return string.Equals(wallSide, "internal", StringComparison.OrdinalIgnoreCase) ? (XYZ?)(-axisNormalCcw) : (XYZ?)axisNormalCcw;
        }

        /// <summary>
        /// Appends (reference, position) pairs for hosted doors and windows to targetList and
        /// returns the ids of openings that contributed. Problems are recorded in issues instead of
        /// stopping the wall.
        /// </summary>
        private static List<long> CollectHostedOpeningReferences(Document doc, Wall wall, View view, XYZ wallAxis, bool includeDoors, bool includeWindows, string openingRefMode, List<(Reference reference, double position)> targetList, List<Dictionary<string, object?>> issues, WallEndReferenceResolution? anchors, DimensionType? style)
        {
            var openingIds = new List<long>();
            // Rectangular wall openings are requested too, but only FamilyInstance elements in the
            // door or window category pass the checks below.
            var hostedIds = wall.FindInserts(addRectOpenings: true, includeWalls: false, includeShadows: false, includeAll: false);
            if (hostedIds == null)
            {
                return openingIds;
            }
            foreach (var hostedId in hostedIds)
            {
                if (!(doc.GetElement(hostedId) is FamilyInstance hosted) || !hosted.IsValidObject || hosted.Category == null)
                {
                    continue;
                }
                var catId = hosted.Category.Id.Value;
                var isDoor = (catId == (long)BuiltInCategory.OST_Doors);
                var isWindow = (catId == (long)BuiltInCategory.OST_Windows);
                // Elements in other categories pass this check but are skipped by the door/window
                // test that follows.
                if ((isDoor && !includeDoors) || (isWindow && !includeWindows)) continue;
                if (isDoor || isWindow)
                {
                    var strategy = DimensionReferences.ResolveOpeningReferencesOnWall(doc, wall, hosted, wallAxis, openingRefMode);
                    if (strategy.References.Count > 0)
                    {
                        // All of an opening's references are calibrated and validated as one group
                        // before AddRange. A failure therefore adds none of that opening's
                        // references. Exceptions that CanOmitOpeningFailure rejects propagate to
                        // the caller.
                        try
                        {
                            var calibrated = strategy.References.Select(r =>
                                (r.Item1, CalibrateOpeningPosition(doc, view, wall, wallAxis, r.Item1, anchors, style)))
                                .ToList();
                            OpeningCalibrationRules.ValidateGroup(calibrated.Select(r => r.Item2), openingRefMode);
                            targetList.AddRange(calibrated);
                            openingIds.Add(Ids.Value(hosted.Id));
                        }
                        catch (UnsupportedOpeningReferencesException ex) when (CanOmitOpeningFailure(ex))
                        {
                            issues.Add(new Dictionary<string, object?>
                            {
                                ["view_name"] = view.Name ?? "View",
                                ["category"] = "Opening calibration",
                                ["code"] = "opening_calibration",
                                ["element_id_text"] = Ids.Text(hosted.Id),
                                ["source_ids"] = new long[] { Ids.Value(wall.Id), Ids.Value(hosted.Id) },
                                ["reason"] = "Opening " + Ids.Text(hosted.Id) +
                                    " omitted from wall " + Ids.Text(wall.Id) + ": " + ex.Message
                            });
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(strategy.UnsupportedReason))
                    {
                        issues.Add(new Dictionary<string, object?>
                        {
                            ["view_name"] = view.Name ?? "View",
                            ["category"] = "Unsupported Opening Family",
                            ["element_id_text"] = Ids.Text(hosted.Id),
                            ["reason"] = strategy.UnsupportedReason
                        });
                    }
                }
            }
            return openingIds;
        }

        /// <summary>
        /// Creates one dimension row along the wall axis. It returns null when fewer than two
        /// distinct positions remain, when the same reference group was already used in this tier,
        /// or when an equal row already exists. It throws when Revit's result differs from what was
        /// prepared.
        /// </summary>
        private static Dimension? TryCreateLinearDimensionRow(
            Document doc,
            View view,
            Line wallLine,
            XYZ wallAxis,
            XYZ outwardNormal,
            double offsetFt,
            double originZ,
            List<(Reference reference, double position)> rawRefs,
            DimensionType? dimType,
            string rowKind,
            DimensionLayoutIndex existingSignatures,
            bool smartCuration,
            out bool wasDuplicate,
            out int shortAdjusted,
            HashSet<string> localTierReferences = null)
        {
            wasDuplicate = false;
            shortAdjusted = 0;
            // Null references and NaN or infinite positions are dropped, and the rest are sorted
            // along the wall axis.
            var orderedRaw = rawRefs
                .Where(r => r.reference != null && !double.IsNaN(r.position) && !double.IsInfinity(r.position))
                .OrderBy(r => r.position)
                .ToList();
            var prepared = new List<(Reference reference, double position)>();
            var keptPositions = new List<double>();
            // Each position is compared only with the last kept one, so near-coincident references
            // collapse to the first: positions 0, 0.0000005 and 3 keep 0 and 3.
            foreach (var ref0 in orderedRaw)
            {
                if (keptPositions.Count == 0 || Math.Abs(ref0.position - keptPositions[^1]) > 1e-6)
                {
                    keptPositions.Add(ref0.position);
                    prepared.Add(ref0);
                }
            }
            if (prepared.Count < 2)
            {
                return null;
            }
            // The key is the JSON array of stable reference strings in position order. HashSet.Add
            // returns false for a repeated group, which suppresses a second identical row in the
            // same tier.
            if (localTierReferences != null)
            {
                var groupKey = Json.Dumps(prepared.Select(r => r.reference.ConvertToStableRepresentation(doc)).ToArray());
                if (!localTierReferences.Add(groupKey))
                {
                    return null;
                }
            }
            using (var refs = new ReferenceArray())
            {
                foreach (var ref0 in prepared)
                {
                    refs.Append(ref0.reference);
                }
                var wallMidBase = 0.5 * (wallLine.GetEndPoint(0) + wallLine.GetEndPoint(1));
                var viewDirection = view.ViewDirection.Normalize();
                // The wall midpoint is projected onto the view plane through view.Origin, then
                // moved offsetFt along the outward normal to form the baseline point.
                var wallMidInView = wallMidBase - viewDirection * (wallMidBase - view.Origin).DotProduct(viewDirection);
                var baseline = wallMidInView + outwardNormal.Normalize() * offsetFt;
                // The extension beyond the outer references is at least 0.164 ft (50 mm), or twice
                // Revit's short-curve tolerance if that is larger.
                var margin = Math.Max(doc.Application.ShortCurveTolerance * 2.0, 0.16404199475065617);
                // Positions are coordinates along wallAxis, so subtracting the baseline's own
                // coordinate turns them into offsets. With baseline coordinate 10, positions 8 and
                // 14, and margin 0.164, the line runs from −2.164 to +4.164 along the axis from
                // the baseline point.
                var baselineCoord = baseline.DotProduct(wallAxis);
                using (var dimensionLine = Line.CreateBound(
                    baseline + wallAxis * (prepared[0].position - baselineCoord - margin),
                    baseline + wallAxis * (prepared[prepared.Count - 1].position - baselineCoord + margin)))
                {
                    // The prepared row is recorded before the duplicate test, so it is recorded
                    // even when the test then returns null.
                    existingSignatures.RecordPrepared(doc, dimensionLine, refs, keptPositions, rowKind);
                    if (existingSignatures.Contains(doc, dimensionLine, refs))
                    {
                        wasDuplicate = true;
                        return null;
                    }
                    var dimension = dimType != null
                        ? doc.Create.NewDimension(view, dimensionLine, refs, dimType)
                        : doc.Create.NewDimension(view, dimensionLine, refs);
                    if (dimension == null || !dimension.IsValidObject)
                    {
                        throw new InvalidOperationException("Revit did not create the requested dimension row.");
                    }
                    // Regeneration updates the new dimension's curve and segment values before
                    // they are checked below.
                    doc.Regenerate();
                    using (var createdCurve = dimension.Curve)
                    {
                        // The created line must stay parallel to the wall axis within 1e-8 and on
                        // the prepared offset within 1e-6 along the normal.
                        if (!(createdCurve is Line createdLine) ||
                            Math.Abs(Math.Abs(createdLine.Direction.Normalize().DotProduct(wallAxis)) - 1.0) > 1e-8 ||
                            Math.Abs((createdLine.Origin - baseline).DotProduct(outwardNormal.Normalize())) > 1e-6)
                        {
                            throw new InvalidOperationException("Revit did not retain the prepared dimension baseline.");
                        }
                    }
                    // A two-reference dimension has no segments and reports a single Value. Three
                    // references must yield exactly two measurements.
                    double?[] measurements = dimension.NumberOfSegments > 0
                        ? dimension.Segments.Cast<DimensionSegment>().Select(segment => segment.Value).ToArray()
                        : new double?[] { dimension.Value };
                    if (measurements.Length != prepared.Count - 1)
                    {
                        throw new InvalidOperationException("Created row has a different number of measurements than prepared.");
                    }
                    for (int i = 0; i < measurements.Length; i++)
                    {
                        // Each segment must be positive and within 1e-5 ft of the gap between its
                        // neighbouring prepared positions.
                        if (!measurements[i].HasValue || measurements[i].Value <= 1e-6 ||
                            Math.Abs(measurements[i].Value - (prepared[i + 1].position - prepared[i].position)) > 1e-5)
                        {
                            throw new InvalidOperationException("Dimension measurements do not match the prepared reference positions.");
                        }
                    }
                    using (var actualRefs = dimension.References)
                    {
                        // Both sides are sorted as stable strings, so only changes to the set of
                        // references fail, not a change in their order.
                        var expected = refs.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(doc)).OrderBy(x => x, StringComparer.Ordinal);
                        var actual = actualRefs.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(doc)).OrderBy(x => x, StringComparer.Ordinal);
                        if (!expected.SequenceEqual(actual))
                        {
                            throw new InvalidOperationException("Revit changed the requested dimension references.");
                        }
                    }
                    // Text layout for short segments runs only after every check passes. Its
                    // adjusted count is reported through shortAdjusted.
                    shortAdjusted = DimensionReferences.ApplyShortSegmentTextLayout(doc, view, dimension, keptPositions, wallAxis, outwardNormal, dimType);
                    DimensionIdentity.StampCreated(dimension, rowKind);
                    // The row's signature is added to the index after creation, so later calls
                    // sharing this index treat the same row as a duplicate.
                    existingSignatures.Add(doc, dimensionLine, refs);
                    return dimension;
                }
            }
        }
    }
}
