/*
 * Builds one data row per Room in a plan view, recording its finish boundary loops, placement,
 * bounds and a list of reasons that rule it out, and then resolves a dimension Reference on the
 * element that hosts a chosen boundary segment of such a row. CaptureNativeRooms produces the row
 * dictionaries, including the "loops" that NativeFinishBoundaryReference later indexes through a
 * candidate's "boundary_segment_ids". The resolver checks that the boundary owner is still the
 * same element. It then tries the wall's side faces and otherwise walks the owner's geometry
 * edges, picking a deterministic best match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.UnderlayViewPrep;
using Autodesk.Revit.DB.Architecture;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService {
    /// <summary>
    /// A Room is eligible only when no exclusion reason is collected. Rooms are not dropped, so
    /// callers see every Room in the view together with the reasons. Rows come out ordered by
    /// element id value, which keeps output stable between runs.
    /// </summary>
    private static List<Dictionary<string, object?>> CaptureNativeRooms(
        Document doc,
        View view,
        HashSet<long> selected,
        bool restrict) {
        var rows = new List<Dictionary<string, object?>>();
        var bounds = UnderlayViewPrepService.ResolveViewVerticalBoundsFt(
            doc,
            view);
        var selectedPhase = ParameterId(
            view,
            BuiltInParameter.VIEW_PHASE);
        // Vertical scope can only be judged for a plan view whose view range offset is finite and
        // which has a generating level. Every other view marks all of its Rooms
        // "vertical_scope_unknown".
        var planViewRangeSupported = false;
        if (view is ViewPlan planView) {
            using var planViewRange = planView.GetViewRange();
            var primaryOffset = planViewRange.GetOffset(0);
            planViewRangeSupported =
                !double.IsNaN(primaryOffset)
                && !double.IsInfinity(primaryOffset)
                && planView.GenLevel is not null;
        }

        using var rooms = new FilteredElementCollector(doc, view.Id);
        foreach (var room in rooms
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .OrderBy(room => Veltavex.Shared.Revit.Ids.Value(room.Id))) {
            var loops = CaptureFinishBoundaries(doc, room);
            var exclusions = new List<string>();
            var roomPhase = ParameterId(
                room,
                BuiltInParameter.ROOM_PHASE);
            // A missing phase on either the view or the Room is reported separately from a real
            // mismatch. Comparing phase ids only happens when both are known.
            if (selectedPhase is null || roomPhase is null) {
                exclusions.Add("phase_unknown");
            } else if (selectedPhase != roomPhase) {
                exclusions.Add("phase_mismatch");
            }
            var point = (room.Location as LocationPoint)?.Point;
            var area = room.Area;
            // NaN and infinite areas are rejected explicitly, because `area <= 0` is false for NaN
            // and so would let it through.
            if (point is null
                || area <= 0
                || double.IsNaN(area)
                || double.IsInfinity(area)) {
                exclusions.Add("unplaced_or_nonpositive_area");
            }

            // The model bounding box (null view) drives the vertical-range test, while the
            // view-specific box only decides visibility and is reported as "visible_bounds".
            using var primaryBox = room.get_BoundingBox(null);
            using var visibleBox = room.get_BoundingBox(view);
            if (!planViewRangeSupported || primaryBox is null) {
                exclusions.Add("vertical_scope_unknown");
            } else if (Math.Min(
                primaryBox.Max.Z,
                bounds.TopEleFt) - Math.Max(
                    primaryBox.Min.Z,
                    bounds.BottomEleFt) <= 1e-06) {
                exclusions.Add("outside_primary_range");
            }
            var hidden = room.IsHidden(view);
            if (hidden || visibleBox is null) {
                exclusions.Add("not_visible");
            }
            using var cropBox = view.CropBox;
            if (view.CropBoxActive && cropBox is null) {
                exclusions.Add("visibility_scope_unknown");
            }
            // Design option ids of zero or below are normalised to null, so "no option" compares
            // equal across the Room and view values.
            var roomOption = room.DesignOption;
            var roomOptionId = roomOption is null
                ? 0 : Ids.SafeValue(roomOption.Id, defaultValue: 0);
            long? roomOptionValue = roomOptionId <= 0
                ? null : roomOptionId;
            var viewOptionId = view.DesignOption is null
                ? 0 : Ids.SafeValue(
                    view.DesignOption.Id,
                    defaultValue: 0);
            long? viewOption = view.DesignOption is not null
                ? viewOptionId <= 0 ? null : viewOptionId
                : ParameterId(
                    view,
                    BuiltInParameter.VIEW_DISCIPLINE);
            // A Room with no design option is never excluded here. When viewOption is null, the
            // Room must belong to a primary option; otherwise its option id must equal viewOption
            // exactly.
            if (roomOption is not null
                && (viewOption is null
                    ? !roomOption.IsPrimary
                    : roomOptionValue != viewOption)) {
                exclusions.Add("design_option_mismatch");
            }
            // When restricting, a Room survives only if at least one segment in any of its loops
            // has a long "wall_id" found in the selected set. Segments without a wall id never
            // qualify.
            if (restrict && !loops
                .SelectMany(loop => loop)
                .Any(segment =>
                    segment["wall_id"] is long wallId
                    && selected.Contains(wallId))) {
                exclusions.Add("outside_selected_boundary_hosts");
            }
            rows.Add(new Dictionary<string, object?> {
                ["id"] = Veltavex.Shared.Revit.Ids.Value(room.Id),
                ["uid"] = room.UniqueId,
                ["name"] = room.get_Parameter(
                        BuiltInParameter.ROOM_NAME)?.AsString()
                    ?? room.Name,
                ["number"] = room.get_Parameter(
                        BuiltInParameter.ROOM_NUMBER)?.AsString()
                    ?? room.Number,
                ["loops"] = loops,
                ["eligible"] = exclusions.Count == 0,
                ["exclusions"] = exclusions,
                ["phase"] = roomPhase,
                ["option"] = roomOptionValue,
                ["point"] = point is null ? null : PointState(point),
                ["area"] = area,
                ["hidden"] = hidden,
                ["bounds"] = primaryBox is null ? null :
                    new[] {
                        PointState(primaryBox.Min),
                        PointState(primaryBox.Max)
                    },
                ["visible_bounds"] = visibleBox is null ? null :
                    new[] {
                        PointState(visibleBox.Min),
                        PointState(visibleBox.Max)
                    }
            });
        }
        return rows;
    }

    /// <summary>
    /// Returns the Reference to dimension to on one side of a candidate and how far its geometry
    /// sits from the target coordinate. (null, 0) means no usable reference was found. Inconsistent
    /// or changed model data throws instead of returning.
    /// </summary>
    private static (Reference? Reference, double SnapDistance)
        NativeFinishBoundaryReference(
            Document doc,
            Dictionary<string, object?> room,
            Dictionary<string, object?> candidate,
            int side,
            XYZ axis,
            XYZ tangent) {
        // side indexes the candidate's per-side arrays. Side 0 reads "v_start" and any other value
        // reads "v_end" as the coordinate along the axis.
        var hostId = ((long[])candidate["wall_ids"]!)[side];
        var coordinate = (double)candidate[
            side == 0 ? "v_start" : "v_end"]!;
        var lane = (double)candidate["u_position"]!;
        var loops = (List<List<Dictionary<string, object?>>>)room["loops"]!;
        // segmentPath is a pair: a loop index followed by a segment index within that loop of the
        // room row.
        var segmentPath = ((int[][])candidate[
            "boundary_segment_ids"]!)[side];
        var owner = doc.GetElement(
            (string)loops[segmentPath[0]][segmentPath[1]]
            ["owner_uid"]!);
        // The owner is looked up by unique id and must still carry the id recorded both on the
        // candidate and on the segment. This catches elements deleted or replaced since the rooms
        // were captured.
        if (owner is null
            || Veltavex.Shared.Revit.Ids.Value(
                owner.Id) != hostId
            || (long)loops[segmentPath[0]][segmentPath[1]]
                [
                    "owner_id"]! != hostId) {
            throw new InvalidOperationException(
                "Native Room boundary owner was removed or replaced.");
        }
        if (owner is Wall wall) {
            // Side faces within Tolerance of the coordinate are ranked by closeness, then by
            // ordinal stable representation, so ties resolve the same way every time.
            var sideBest = NativeSideFaces(
                doc,
                wall,
                axis)
                .Where(item =>
                    Math.Abs(
                        item.Item2
                        - coordinate) <= Tolerance)
                .OrderBy(item => Math.Abs(item.Item2 - coordinate))
                .ThenBy(
                    item => item.Item1.ConvertToStableRepresentation(doc),
                    StringComparer.Ordinal)
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence yields a default tuple with a null Item1, which
            // falls through to the edge search below.
            if (sideBest.Item1 is not null) {
                return sideBest;
            }
        }
        var loopPoints = (double[][])loops[segmentPath[0]][
            segmentPath[1]]["points_3d"]!;
        // Every boundary point of every loop must have a finite Z, and all Z values must lie
        // within DrawingTolerance.Feet of each other. An empty set of points also throws.
        var roomBaseValues = loops
            .SelectMany(loop => loop)
            .SelectMany(row =>
                (double[][])row[
                    "points_3d"]!)
            .Select(point => point[2])
            .ToList();
        if (roomBaseValues.Count == 0
            || roomBaseValues.Any(value =>
                    double.IsNaN(value)
                    || double.IsInfinity(value))
                || roomBaseValues.Max()
                    - roomBaseValues.Min() > DrawingTolerance.Feet) {
            throw new InvalidOperationException(
                "Exact native Room boundary baseZ is unavailable or nonplanar.");
        }
        var baseZ = roomBaseValues.Average();
        var first = new XYZ(
                loopPoints[0][0],
                loopPoints[0][1],
                loopPoints[0][2]);
        var second = new XYZ(
                loopPoints[^1][0],
                loopPoints[^1][1],
                loopPoints[^1][2]);
        // Both end points of the segment (first and last stored point) must lie on the coordinate
        // line along axis. A segment that does not do so yields no reference rather than an error.
        if (Math.Abs(first.DotProduct(axis) - coordinate) > DrawingTolerance.Feet
            || Math.Abs(second.DotProduct(axis) - coordinate)
                > DrawingTolerance.Feet) {
            return (null, 0);
        }
        var low = Math.Min(
            first.DotProduct(tangent),
            second.DotProduct(tangent));
        var high = Math.Max(
            first.DotProduct(tangent),
            second.DotProduct(tangent));
        // Along the tangent, the segment must be longer than the drawing tolerance, and the
        // candidate's "u_position" lane must fall within its span, allowing that tolerance at each
        // end.
        if (high - low <= DrawingTolerance.Feet
            || lane < low - DrawingTolerance.Feet
            || lane > high + DrawingTolerance.Feet) {
            return (null, 0);
        }
        var matches = new List<
            (int Priority,
                string Identity,
                Reference Reference,
                double SnapDistance)>();
        using Options options = new() {
            ComputeReferences = true,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine
        };
        using var geometry = owner.get_Geometry(options);
        if (geometry is not null)
            WalkNativeBoundaryReferences(
                geometry,
                Transform.Identity);

        // Recurses into geometry instances, composing each instance transform onto the parent's,
        // so that every edge is measured in model coordinates. Only edges whose Reference matches
        // the room finish-boundary host kind and which tessellate to at least two points are
        // considered.
        void WalkNativeBoundaryReferences(
            GeometryElement element,
            Transform transform) {
            foreach (var item in element) {
                if (item is GeometryInstance instance) {
                    WalkNativeBoundaryReferences(
                        instance.GetInstanceGeometry(),
                        transform.Multiply(instance.Transform));
                    continue;
                }
                if (item is not Edge edge
                    || !edge.Reference.Matches(
                        NativeAddressKinds.RoomFinishBoundaryHost)
                    || edge.Tessellate() is not { Count: >= 2 } samples) {
                    continue;
                }
                // The edge is tested at the midpoint of its parameter range, so an edge that only
                // touches the coordinate line at one end is skipped.
                var point = transform.OfPoint(
                    edge.Evaluate(
                        edge.GetEndParameter(0)
                        + 0.5 * (edge.GetEndParameter(1)
                        - edge.GetEndParameter(0))));
                var distance = Math.Abs(
                    point.DotProduct(axis) - coordinate);
                // The edge id serves as the match priority. A negative id throws even before the
                // distance test, so this can fail for edges far from the line.
                var componentIndex = edge.Id;
                if (componentIndex < 0) {
                    throw new InvalidOperationException(
                        "Room finish-boundary Edge has no component identity.");
                }
                if (distance > Tolerance) {
                    continue;
                }
                // Each tessellated sample is moved into model space, kept only if it lies on the
                // coordinate line, and reduced to its position along the tangent.
                var mapped = samples
                    .Select(sample => (sample, transform.OfPoint(sample)))
                    .Where(sample =>
                        Math.Abs(
                            sample.Item2.DotProduct(axis)
                            - coordinate) <= Tolerance)
                    .Select(sample => sample.Item2.DotProduct(tangent))
                    .ToList();
                // Tessellated samples lying on the coordinate line must span at least the
                // tolerance along the tangent; fewer than two such samples, or a shorter span,
                // throws.
                if (mapped.Count < 2
                    || mapped.Max() - mapped.Min()
                        <= Tolerance) {
                    throw new InvalidOperationException(
                        "Selected Room edge is not a planar "
                            + "boundary segment.");
                }
                // The edge's on-line span must sit inside the boundary segment's [low, high] range
                // widened by Tolerance. Edges that reach past either end are ignored.
                if (mapped.Min() < low - Tolerance
                    || mapped.Max() > high + Tolerance) {
                    continue;
                }
                var reference = edge.Reference;
                if (edge.Reference.ElementReferenceType
                        == ElementReferenceType.REFERENCE_TYPE_LINEAR
                    && string.IsNullOrWhiteSpace(
                        edge.Reference.ConvertToStableRepresentation(doc))) {
                    throw new InvalidOperationException(
                        "Grid bounding side produced a null stable reference.");
                }
                matches.Add((componentIndex,
                    edge.Reference.ConvertToStableRepresentation(doc),
                    reference, distance));
            }
        }
        // The lowest edge id wins, and ties are broken by ordinal stable representation. With no
        // matches, the default (null, 0) is returned.
        return matches
            .OrderBy(item => item.Priority)
            .ThenBy(item =>
                item.Identity,
                StringComparer.Ordinal)
            .Select(item => (item.Reference, item.SnapDistance))
            .FirstOrDefault();
    }

}
