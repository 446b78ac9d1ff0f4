/*
 * Reads native Revit references and states for the dimension rows, mostly by projecting geometry
 * onto a unit axis and comparing positions within a small tolerance. NativePlanarFaces collects
 * referenced planar faces from solid geometry. OriginalPlanarFaces filters, sorts and deduplicates
 * those faces, and the wall-end, column and reference-position lookups build on it.
 * ResolveWallEndReferences falls back to neighbouring walls when a wall's own end faces are
 * missing. The remaining methods read opening jambs, view grids, style text size and fingerprint
 * states, move text on short segments, and build the plan-view context dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

/// <summary>
/// Native references the dimension rows measure to: wall end and side faces, opening jambs,
/// column faces and grids, read from the elements' original geometry; plus the view, style and
/// source states the runs compare.
/// </summary>
public static class DimensionReferences
{
    /// <summary>
    /// Serves two roles: how close a face normal must be to the axis, and the minimum spacing in
    /// feet between distinct positions.
    /// </summary>
    const double ParallelTolerance = 1e-6;

    /// <summary>
    /// A missing view or a non-positive scale falls back to 1:100.
    /// </summary>
    public static int ExtractViewScale(View? view) => view is not null && view.Scale > 0 ? view.Scale : 100;

    /// <summary>
    /// A width that is non-positive or throws reads as 0, which ClassifyPlanWallScope treats as no
    /// body unless the wall is curtain.
    /// </summary>
    public static double SafeWallWidthFt(Wall wall)
    {
        try { return wall.Width > 0 ? wall.Width : 0.0; } catch { return 0.0; }
    }

    public static bool UsesCurtainHostGeometry(Wall wall) => wall.WallType?.Kind == WallKind.Curtain;

    public static List<object> ParameterState(Element element) => NativeFingerprints.Parameters(element);

    /// <summary>
    /// With no options given, references are computed so the fingerprinted solids match the faces
    /// the rows dimension to.
    /// </summary>
    public static List<object> SolidState(Element element, Options? options = null)
    {
        using var geometry = element.get_Geometry(options ?? new Options { ComputeReferences = true });
        return geometry is null ? new List<object>() : NativeFingerprints.Solids(geometry, true);
    }

    public static List<object> ProfileState(Wall wall) =>
        wall.Location is LocationCurve { Curve: Curve curve }
            ? NativeFingerprints.Profile(new[] { CurveLoop.Create(new List<Curve> { curve }) })
            : new List<object>();

    /// <summary>
    /// When the style's own format defers to the project, the project units' options for the
    /// style's spec are read, so both cases produce a comparable array.
    /// </summary>
    public static object NativeFormatState(Document doc, DimensionType style)
    {
        using var units = doc.GetUnits();
        using var formatting = style.GetUnitsFormatOptions();
        using var options = formatting.UseDefault ? units.GetFormatOptions(style.GetSpecTypeId()) : formatting;
        return new object[] { style.Prefix, style.Suffix, style.AlternateUnits, options.UseDefault, options.Accuracy };
    }

    /// <summary>An id text matches an id and, when both carry one, the unique id as well.</summary>
    public static bool IdentityEquals(string idText, long id, string? uniqueId, long otherId, string? otherUniqueId) =>
        id == otherId && string.Equals(idText, otherId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        && (uniqueId is null || otherUniqueId is null || string.Equals(uniqueId, otherUniqueId, StringComparison.Ordinal));

    /// <summary>Text size of the style (or the first linear style) in paper millimetres.</summary>
    public static Dictionary<string, double?> ExtractStyleTextMetrics(Document doc, DimensionType? style)
    {
        // With no style given, the first linear dimension type stands in; with none at all the
        // size stays null.
        style ??= AiDimensionService.LinearDimensionTypes(doc).FirstOrDefault();
        // TEXT_SIZE is stored in feet; multiplying by 304.8 gives paper millimetres, e.g. 0.008202
        // ft becomes about 2.5 mm.
        double? size = style?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() * 304.8;
        return new Dictionary<string, double?>
        {
            ["text_size_mm"] = size is > 0 ? size : null,
            ["text_offset_mm"] = null,
            ["snap_mm"] = null,
        };
    }

    /// <summary>Straight walls with a body are eligible; the others are listed with the reason.</summary>
    public static Dictionary<string, object?> ClassifyPlanWallScope(Document doc, View view, IEnumerable<Wall> walls)
    {
        var eligible = new List<Wall>();
        var rejected = new List<Dictionary<string, object?>>();
        // Ordering by id keeps the rejected list stable between runs.
        foreach (var wall in walls.OrderBy(w => Ids.Value(w.Id)))
        {
            // Checks run in order and the first failure is the reported reason; curtain walls pass
            // the width check even at zero width.
            string? reason = !wall.IsValidObject ? "Wall is no longer valid."
                : wall.IsHidden(view) ? "Wall is hidden in the view."
                : wall.Location is not LocationCurve ? "Wall has no location line."
                : SafeWallWidthFt(wall) <= 0 && !UsesCurtainHostGeometry(wall) ? "Wall has no positive width."
                : null;
            if (reason is null) { eligible.Add(wall); continue; }
            rejected.Add(new Dictionary<string, object?>
            {
                ["wall_id"] = Ids.Value(wall.Id), ["wall_id_text"] = Ids.Text(wall.Id),
                ["view_name"] = view.Name ?? "View", ["category"] = "Filtered", ["reason"] = reason,
            });
        }
        return new Dictionary<string, object?> { ["eligible_walls"] = eligible, ["rejected"] = rejected };
    }

    /// <summary>
    /// Lazy: the geometry is disposed only when enumeration finishes. Solids nested in geometry
    /// instances are read through GetInstanceGeometry, zero-volume solids are skipped, and faces
    /// without a reference cannot be dimensioned.
    /// </summary>
    static IEnumerable<PlanarFace> NativePlanarFaces(Element element)
    {
        using var geometry = element.get_Geometry(new Options { ComputeReferences = true });
        if (geometry is null) yield break;
        var solids = geometry.OfType<Solid>().Concat(geometry.OfType<GeometryInstance>()
            .SelectMany(instance => instance.GetInstanceGeometry().OfType<Solid>()));
        foreach (var solid in solids.Where(solid => solid.Volume > 0))
            foreach (Face face in solid.Faces)
                if (face is PlanarFace planar && planar.Reference is not null)
                    yield return planar;
    }

    /// <summary>Faces whose normal runs along the axis, as (reference, position along the axis), sorted.</summary>
    public static List<(Reference reference, double position)> OriginalPlanarFaces(Document doc, Element element, XYZ axis)
    {
        var direction = axis.Normalize();
        // A face qualifies when its normal is parallel or antiparallel to the axis; its position
        // is its origin projected onto the unit axis.
        var faces = NativePlanarFaces(element)
            .Where(face => Math.Abs(Math.Abs(face.FaceNormal.Normalize().DotProduct(direction)) - 1.0) <= ParallelTolerance)
            .Select(face => (face.Reference!, face.Origin.DotProduct(direction)))
            .OrderBy(item => item.Item2)
            .ToList();
        var unique = new List<(Reference reference, double position)>();
        // Sorted positions within the tolerance of the last kept face collapse to that face, e.g.
        // 0.0, 0.0000005 and 0.5 keep only 0.0 and 0.5.
        foreach (var item in faces)
            if (unique.Count == 0 || Math.Abs(unique[^1].position - item.Item2) > ParallelTolerance) unique.Add(item);
        return unique;
    }

    public static List<(Reference reference, double position)> OriginalColumnFaces(Document doc, Element column, XYZ direction) =>
        OriginalPlanarFaces(doc, column, direction);

    /// <summary>Position along the axis of a wall face reference; null when the face does not run across the axis.</summary>
    public static double? ReferenceAxisPosition(Document doc, Wall wall, Reference reference, XYZ axis)
    {
        // References from separate geometry reads are different objects, so the stable
        // representation strings are what is compared.
        var stable = reference.ConvertToStableRepresentation(doc);
        var direction = axis.Normalize();
        foreach (var face in NativePlanarFaces(wall))
            if (face.Reference!.ConvertToStableRepresentation(doc) == stable
                && Math.Abs(Math.Abs(face.FaceNormal.Normalize().DotProduct(direction)) - 1.0) <= ParallelTolerance)
                return face.Origin.DotProduct(direction);
        return null;
    }

    /// <summary>
    /// The wall's own end faces (the outermost faces across the axis); where one is missing, the
    /// faces of a neighbour within the gap at that end stand in.
    /// </summary>
    public static WallEndReferenceResolution ResolveWallEndReferences(Document doc, Wall wall, View view, XYZ axis, IEnumerable<Wall> walls, double gapFt)
    {
        var result = new WallEndReferenceResolution();
        if (wall.Location is not LocationCurve { Curve: Line line })
        {
            result.DiagnosticReason = "Wall has no straight location line.";
            return result;
        }
        var direction = axis.Normalize();
        // Endpoints are projected and ordered, so a line from x=10 to x=0 on axis (1,0,0) gives
        // low 0 and high 10.
        double a = line.GetEndPoint(0).DotProduct(direction), b = line.GetEndPoint(1).DotProduct(direction);
        double low = Math.Min(a, b), high = Math.Max(a, b);
        // Faces come back sorted, so start takes the lowest face within the gap of low and end
        // takes the highest face within the gap of high.
        var own = OriginalPlanarFaces(doc, wall, direction);
        (Reference reference, double position)? start = own.Where(f => Math.Abs(f.position - low) <= gapFt).Select(f => ((Reference, double)?)f).FirstOrDefault();
        (Reference reference, double position)? end = own.Where(f => Math.Abs(f.position - high) <= gapFt).Select(f => ((Reference, double)?)f).LastOrDefault();
        result.Strategy = "own_end_faces";
        foreach (var neighbor in walls.Where(w => w.Id != wall.Id))
        {
            // Neighbours are only scanned while an end is still open.
            if (start is not null && end is not null) break;
            var faces = OriginalPlanarFaces(doc, neighbor, direction);
            var box = neighbor.get_BoundingBox(null);
            if (faces.Count == 0 || box is null) continue;
            // The axis turned 90 degrees in plan; a neighbour counts only if its bounding box span
            // across this direction reaches the wall's midpoint line within the gap.
            var across = new XYZ(-direction.Y, direction.X, 0);
            double center = line.Evaluate(0.5, true).DotProduct(across);
            if (Math.Min(box.Min.DotProduct(across), box.Max.DotProduct(across)) > center + gapFt
                || Math.Max(box.Min.DotProduct(across), box.Max.DotProduct(across)) < center - gapFt) continue;
            // A neighbour that closes an end switches the strategy and records its id as an
            // anchor.
            if (start is null && faces.Any(f => Math.Abs(f.position - low) <= gapFt))
            { start = faces.First(f => Math.Abs(f.position - low) <= gapFt); result.AnchorNeighborIds.Add(Ids.Value(neighbor.Id)); result.Strategy = "neighbor_faces"; }
            if (end is null && faces.Any(f => Math.Abs(f.position - high) <= gapFt))
            { end = faces.Last(f => Math.Abs(f.position - high) <= gapFt); result.AnchorNeighborIds.Add(Ids.Value(neighbor.Id)); result.Strategy = "neighbor_faces"; }
        }
        // Both ends must be found and the end must lie strictly beyond the start by more than the
        // tolerance.
        if (start is null || end is null || end.Value.position - start.Value.position <= ParallelTolerance)
        {
            result.Strategy = "none";
            result.DiagnosticReason = "No native end face at " + (start is null ? "the start" : "the end") + " of the wall.";
            return result;
        }
        result.StartReference = start.Value.reference;
        result.StartPositionFt = start.Value.position;
        result.EndReference = end.Value.reference;
        result.EndPositionFt = end.Value.position;
        return result;
    }

    public static string DiagnoseMissingWallEnds(Document doc, Wall wall, View view, XYZ axis)
    {
        if (wall.Location is not LocationCurve { Curve: Line }) return "Wall has no straight location line.";
        // The message depends only on whether the wall exposes any faces across the axis.
        var faces = OriginalPlanarFaces(doc, wall, axis);
        return faces.Count == 0
            ? "Wall geometry exposes no planar end faces across its axis."
            : "Wall end faces are joined away and no neighbouring face closes the end within the gap.";
    }

    /// <summary>Door/window references on the wall: jambs (Left/Right), center, or both.</summary>
    public static OpeningReferenceEntry ResolveOpeningReferencesOnWall(Document doc, Wall wall, FamilyInstance opening, XYZ axis, string mode)
    {
        var entry = new OpeningReferenceEntry { InsertId = opening.Id, CategoryName = opening.Category?.Name ?? "" };
        // "center" or "centerline" asks for the center reference alone, "both" for left, center
        // and right, and any other mode for left and right.
        var kinds = mode is "center" or "centerline" ? new[] { (FamilyInstanceReferenceType.CenterLeftRight, "center") }
            : mode == "both" ? new[] { (FamilyInstanceReferenceType.Left, "left"), (FamilyInstanceReferenceType.CenterLeftRight, "center"), (FamilyInstanceReferenceType.Right, "right") }
            : new[] { (FamilyInstanceReferenceType.Left, "left"), (FamilyInstanceReferenceType.Right, "right") };
        var direction = axis.Normalize();
        double origin = (opening.Location as LocationPoint)?.Point.DotProduct(direction) ?? 0.0;
        // Width comes from the type first, then the instance, else 0.
        double half = (opening.Symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble()
                       ?? opening.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? 0.0) / 2;
        // Hand orientation decides which side of the axis is left: with it against the axis, left
        // and right estimates swap.
        double hand = opening.HandOrientation.DotProduct(direction) >= 0 ? 1.0 : -1.0;
        foreach (var (kind, edge) in kinds)
        {
            var reference = opening.GetReferences(kind).FirstOrDefault();
            if (reference is null) continue;
            // The reference's global point wins; otherwise, for origin 12 ft and width 3 ft with
            // hand +1, left estimates 10.5 and right 13.5.
            double estimate = reference.GlobalPoint?.DotProduct(direction)
                ?? origin + hand * (edge == "left" ? -half : edge == "right" ? half : 0.0);
            entry.References.Add((reference, estimate, edge));
        }
        // All requested references must resolve; a partial set is discarded so callers never get a
        // single jamb.
        if (entry.References.Count != kinds.Length)
        {
            entry.References.Clear();
            entry.UnsupportedReason = "Family " + AutoDimensionService.SafeElementName(opening.Symbol) + " lacks named " + (mode is "center" or "centerline" ? "center" : "Left/Right") + " references.";
        }
        return entry;
    }

    /// <summary>Faces across the axis of columns standing within the nearby distance of the wall line.</summary>
    public static List<(Reference, double)> ResolveNearbyColumnPlanarFaceReferences(Document doc, Wall wall, IEnumerable<Element> columns, XYZ along, double nearbyFt, XYZ right, XYZ up)
    {
        var result = new List<(Reference, double)>();
        if (wall.Location is not LocationCurve { Curve: Line line }) return result;
        var direction = along.Normalize();
        // Unit vector across the wall in plan; positions on it measure distance from the wall
        // line.
        var across = new XYZ(-direction.Y, direction.X, 0);
        double wallAcross = line.GetEndPoint(0).DotProduct(across);
        foreach (var column in columns)
        {
            var box = column.get_BoundingBox(null);
            if (box is null) continue;
            double center = ((box.Min + box.Max) * 0.5).DotProduct(across);
            double halfDepth = Math.Abs((box.Max - box.Min).DotProduct(across)) / 2;
            // A column is kept when its centre lies within nearby distance plus its half depth
            // plus half the wall width, e.g. 1 + 1 + 0.25 = 2.25 ft, so a centre 2 ft off the line
            // is kept.
            if (Math.Abs(center - wallAcross) > nearbyFt + halfDepth + SafeWallWidthFt(wall) / 2) continue;
            // Faces are appended per column in input order, not sorted across columns.
            result.AddRange(OriginalPlanarFaces(doc, column, direction).Select(face => (face.reference, face.position)));
        }
        return result;
    }

    /// <summary>Straight grids shown in the view, with their ends in view (right, up) coordinates.</summary>
    public static List<(Grid grid, Reference reference, UV start, UV end)> CollectLinearGridsInView(Document doc, View view)
    {
        // The collector is scoped to the view, so only grids it shows are visited.
        using var collector = new FilteredElementCollector(doc, view.Id);
        var result = new List<(Grid grid, Reference reference, UV start, UV end)>();
        foreach (var grid in collector.OfClass(typeof(Grid)).Cast<Grid>().OrderBy(g => Ids.Value(g.Id)))
        {
            // Hidden, curved and unbound grids are skipped.
            if (grid.IsHidden(view) || grid.Curve is not Line line || !line.IsBound) continue;
            // Projects a model point onto the view's right and up directions to give its (right,
            // up) coordinates.
            UV Plane(XYZ point) => new UV(point.DotProduct(view.RightDirection), point.DotProduct(view.UpDirection));
            result.Add((grid, new Reference(grid), Plane(line.GetEndPoint(0)), Plane(line.GetEndPoint(1))));
        }
        return result;
    }

    /// <summary>
    /// Segments too short for their text get the solved text shift along the row and the lane
    /// offset outward; returns how many texts moved.
    /// </summary>
    public static int ApplyShortSegmentTextLayout(Document doc, View view, Dimension dimension, IReadOnlyList<double> positions, XYZ axis, XYZ outward, DimensionType? style)
    {
        // Fewer than three positions means fewer than two segments, so there is no row of segments
        // to lay out.
        if (dimension.NumberOfSegments == 0 || positions.Count < 3) return 0;
        // Without a positive style text size, 2.5 mm is assumed.
        double textMm = ExtractStyleTextMetrics(doc, style)["text_size_mm"] ?? 2.5;
        var slots = AutoDimensionGeometry.SolveRowTextLayout(positions, ExtractViewScale(view), textMm);
        int moved = 0;
        // Slot i is paired with segment i; the loop stops at whichever list is shorter.
        for (int i = 0; i < slots.Count && i < dimension.Segments.Size; i++)
        {
            var slot = slots[i];
            var segment = dimension.Segments.get_Item(i);
            // Texts that are not short, have no shift or offset beyond 1e-9 ft, or whose position
            // Revit locks are left alone.
            if (!slot.IsShort || (Math.Abs(slot.ShiftFt) <= 1e-9 && Math.Abs(slot.PerpOffsetFt) <= 1e-9) || !segment.IsTextPositionAdjustable()) continue;
            // The new text point is the segment origin moved by the shift along the row and by the
            // lane offset outward.
            segment.TextPosition = segment.Origin + axis.Normalize() * slot.ShiftFt + outward.Normalize() * slot.PerpOffsetFt;
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// The AI context of a plan view: its straight walls and grids as plan lines, with their
    /// direction, exterior flag and hosted opening count.
    /// </summary>
    public static Dictionary<string, object> DimensionContext(Document doc, View view, IEnumerable<ElementId>? elementIds = null)
    {
        // A null id list means every wall and grid in the view; otherwise only listed ids are
        // included.
        var only = elementIds is null ? null : new HashSet<long>(elementIds.Select(Ids.Value));
        using var collector = new FilteredElementCollector(doc, view.Id);
        var walls = collector.OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => only is null || only.Contains(Ids.Value(w.Id)))
            .Where(w => !w.IsHidden(view) && w.Location is LocationCurve { Curve: Line }).ToList();
        // Footprints that the geometry helper cannot build come back null and are dropped before
        // the exterior classification.
        var footprints = walls.Select(w => AutoDimensionGeometry.Footprint(Ids.Text(w.Id),
                (((LocationCurve)w.Location!).Curve.GetEndPoint(0).X, ((LocationCurve)w.Location!).Curve.GetEndPoint(0).Y),
                (((LocationCurve)w.Location!).Curve.GetEndPoint(1).X, ((LocationCurve)w.Location!).Curve.GetEndPoint(1).Y),
                SafeWallWidthFt(w), Ids.Value(w.Id), false, UsesCurtainHostGeometry(w)))
            .Where(f => f is not null).Cast<WallFootprint2D>().ToList();
        var exterior = AutoDimensionGeometry.ExteriorClassification(footprints);
        var elements = new List<Dictionary<string, object>>();
        // A line is Horizontal when its component along the view's right direction is at least its
        // component along up, so a 45-degree line reads Horizontal.
        string Direction(XYZ a, XYZ b) => Math.Abs((b - a).Normalize().DotProduct(view.RightDirection)) >= Math.Abs((b - a).Normalize().DotProduct(view.UpDirection)) ? "Horizontal" : "Vertical";
        foreach (var wall in walls)
        {
            var line = (Line)((LocationCurve)wall.Location!).Curve;
            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
            elements.Add(new Dictionary<string, object>
            {
                ["id"] = Ids.Text(wall.Id), ["kind"] = "Wall", ["direction"] = Direction(a, b),
                ["line"] = new[] { a.X, a.Y, b.X, b.Y },
                ["exterior"] = exterior.TryGetValue(Ids.Text(wall.Id), out var result) && result.Status == "exterior",
                ["openings_count"] = wall.FindInserts(true, false, false, false).Count,
                ["width"] = SafeWallWidthFt(wall),
            });
        }
        foreach (var (grid, _, _, _) in CollectLinearGridsInView(doc, view))
        {
            // Grids obey the same id filter as walls.
            if (only is not null && !only.Contains(Ids.Value(grid.Id))) continue;
            XYZ a = grid.Curve.GetEndPoint(0), b = grid.Curve.GetEndPoint(1);
            elements.Add(new Dictionary<string, object>
            {
                ["id"] = Ids.Text(grid.Id), ["kind"] = "Grid", ["direction"] = Direction(a, b),
                ["line"] = new[] { a.X, a.Y, b.X, b.Y }, ["name"] = grid.Name,
            });
        }
        return new Dictionary<string, object>
        {
            ["view_id"] = Ids.Value(view.Id), ["view_name"] = view.Name ?? "View", ["scale"] = ExtractViewScale(view),
            ["elements"] = elements,
        };
    }
}
