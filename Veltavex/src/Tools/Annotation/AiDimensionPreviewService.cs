using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

/// <summary>
/// Turns validated AI dimension groups into exact native placements (references, positions and
/// line ends) for review, and applies a reviewed preview only while the view, sources, existing
/// strings and style are unchanged.
/// </summary>
public static class AiDimensionPreviewService
{
    /// <summary>
    /// Reads "elements" and falls back to "element_ids". A missing key or a plain string gives an
    /// empty list, so a string's characters are never read as IDs. Each entry is converted with the
    /// invariant culture, so a non-numeric entry throws.
    /// </summary>
    public static List<long> GroupIds(IDictionary<string, object> group)
    {
        object? raw = group.TryGetValue("elements", out var elements) ? elements : group.TryGetValue("element_ids", out var ids) ? ids : null;
        return raw is IEnumerable many && raw is not string
            ? many.Cast<object>().Select(value => Convert.ToInt64(value, CultureInfo.InvariantCulture)).ToList()
            : new List<long>();
    }

    /// <summary>
    /// Apply and the dialog detect source changes by comparing this string, so an unchanged view
    /// has to serialize to the same text each time.
    /// </summary>
    public static string CaptureSource(Document doc, View view) => Json.ToJson(DimensionReferences.DimensionContext(doc, view, null));

    /// <summary>A positive length typed in the project's length units, in feet.</summary>
    public static double ParseProjectOffset(Document doc, string text)
    {
        using var units = doc.GetUnits();
        // A null text is parsed as empty and rejected. NaN, infinity, zero and negative lengths
        // are refused too, so callers always get a finite length above zero.
        if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, text ?? "", out double value) || double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            throw new ArgumentException("Enter a positive dimension offset.");
        return value;
    }

    public static string FormatProjectLength(Document doc, double feet)
    {
        using var units = doc.GetUnits();
        return UnitFormatUtils.Format(units, SpecTypeId.Length, feet, false);
    }

    static string ExistingState(Document doc, View view)
    {
        using var collector = new FilteredElementCollector(doc, view.Id);
        // The UniqueIds are sorted ordinally so collector order cannot change the result. Only the
        // set of dimensions is compared, not where they sit.
        return Json.ToJson(collector.OfClass(typeof(Dimension)).Select(d => d.UniqueId).OrderBy(uid => uid, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// No style gives "", which matches the empty StyleUniqueId stored for a null style, so "no
    /// style" still compares equal in Apply.
    /// </summary>
    static string StyleState(DimensionType? style) => style is null ? "" : Json.ToJson(DimensionReferences.ParameterState(style));

    public static AiDimensionPreview Prepare(Document doc, View view, List<Dictionary<string, object>> groups, DimensionType? style, double offsetFt)
    {
        var preview = new AiDimensionPreview
        {
            SourceState = CaptureSource(doc, view), ExistingState = ExistingState(doc, view), ViewUniqueId = view.UniqueId,
            StyleUniqueId = style?.UniqueId ?? "", StyleId = style is null ? -1 : Ids.Value(style.Id), StyleState = StyleState(style),
            OffsetFeet = offsetFt, Groups = groups,
        };
        // Only dimensions with a straight curve are indexed. Groups matching one of them are
        // counted in Skipped instead of being placed.
        var existing = new DimensionLayoutIndex();
        using (var collector = new FilteredElementCollector(doc, view.Id))
            foreach (Dimension dimension in collector.OfClass(typeof(Dimension)))
                if (dimension.Curve is Line existingLine) existing.Add(doc, existingLine, dimension.References);
        foreach (var group in groups)
        {
            // Any direction other than "Horizontal" is treated as vertical. The axis is what the
            // string measures along, and across is the direction it is offset in.
            var horizontal = Convert.ToString(group["direction"], CultureInfo.InvariantCulture) == "Horizontal";
            XYZ axis = (horizontal ? view.RightDirection : view.UpDirection).Normalize();
            XYZ across = (horizontal ? view.UpDirection : view.RightDirection).Normalize();
            string mode = group.TryGetValue("reference_mode", out var m) ? Convert.ToString(m, CultureInfo.InvariantCulture) ?? "exterior" : "exterior";
            string side = group.TryGetValue("side", out var s) ? Convert.ToString(s, CultureInfo.InvariantCulture) ?? "" : "";
            var elements = GroupIds(group).Select(id => doc.GetElement(Ids.Create(id))).Where(e => e is not null).ToList();
            var references = new List<(Reference reference, double position)>();
            // The middle is the mean bounding-box centre along the axis, or 0 if there are no
            // boxes. For example, centres at 2 and 12 give 7.
            double middle = elements.Select(e => e.get_BoundingBox(null)).Where(b => b is not null).Select(b => ((b!.Min + b.Max) * 0.5).DotProduct(axis)).DefaultIfEmpty(0).Average();
            foreach (var element in elements)
            {
                if (element is Grid grid)
                {
                    // A grid always adds one reference at its start point, whatever the mode.
                    // Elements other than grids and walls add nothing.
                    references.Add((new Reference(grid), grid.Curve.GetEndPoint(0).DotProduct(axis)));
                    continue;
                }
                if (element is not Wall wall) continue;
                if (mode is "openings" or "detail")
                {
                    foreach (var insert in wall.FindInserts(false, false, false, false).Select(doc.GetElement).OfType<FamilyInstance>())
                        references.AddRange(DimensionReferences.ResolveOpeningReferencesOnWall(doc, wall, insert, axis, "jambs").References.Select(r => (r.reference, r.positionFt)));
                    // Only "detail" adds the wall end references, and only when both ends
                    // resolved. "openings" keeps just the jambs.
                    var ends = DimensionReferences.ResolveWallEndReferences(doc, wall, view, axis, new[] { wall }, 1.0);
                    if (mode == "detail" && ends.IsValid) { references.Add((ends.StartReference!, ends.StartPositionFt!.Value)); references.Add((ends.EndReference!, ends.EndPositionFt!.Value)); }
                    continue;
                }
                var faces = DimensionReferences.OriginalPlanarFaces(doc, wall, axis);
                if (faces.Count == 0) continue;
                // Exterior takes the face away from the group's middle, interior the one toward it.
                var outer = Math.Abs(faces[^1].position - middle) >= Math.Abs(faces[0].position - middle) ? faces[^1] : faces[0];
                // If the wall has a single face, inner and outer are the same reference.
                var inner = ReferenceEquals(outer.reference, faces[^1].reference) ? faces[0] : faces[^1];
                // Any mode other than exterior or interior adds both the first and the last face.
                if (mode == "exterior") references.Add(outer);
                else if (mode == "interior") references.Add(inner);
                else references.AddRange(new[] { faces[0], faces[^1] });
            }
            // References closer than 1e-6 ft to the last kept one are dropped, and the first one
            // is kept. For example, 0, 0.0000005 and 3 become 0 and 3.
            var ordered = references.OrderBy(r => r.position).ToList();
            var unique = new List<(Reference reference, double position)>();
            foreach (var item in ordered)
                if (unique.Count == 0 || item.position - unique[^1].position > 1e-6) unique.Add(item);
            if (mode == "overall" && unique.Count > 2) unique = new List<(Reference, double)> { unique[0], unique[^1] };
            // Fewer than two distinct positions cannot form a string. The group is dropped without
            // being counted in Skipped.
            if (unique.Count < 2) continue;
            var boxes = elements.Select(e => e.get_BoundingBox(null)).Where(b => b is not null).ToList();
            double low = boxes.Min(b => Math.Min(b!.Min.DotProduct(across), b.Max.DotProduct(across)));
            double high = boxes.Max(b => Math.Max(b!.Min.DotProduct(across), b.Max.DotProduct(across)));
            bool positive = horizontal ? side == "above" : side == "right";
            bool negative = horizontal ? side == "below" : side == "left";
            // "above"/"right" go past the high edge and "below"/"left" go past the low edge. Any
            // other side is centred. For example, across 2..8 with offset 5 gives 13, -3 or 5.
            double station = positive ? high + offsetFt : negative ? low - offsetFt : (low + high) / 2;
            // This keeps only the origin's component along the view normal, so the line lies in
            // the view plane. For example, origin (3,4,7) with axis X and across Y gives (0,0,7).
            XYZ plane = view.Origin - axis * view.Origin.DotProduct(axis) - across * view.Origin.DotProduct(across);
            // The line runs 1 ft past the outer references at both ends. For example, positions 2
            // and 10 give a line from 1 to 11.
            XYZ start = plane + across * station + axis * (unique[0].position - 1.0);
            XYZ end = plane + across * station + axis * (unique[^1].position + 1.0);
            using (var line = Line.CreateBound(start, end))
            using (var array = new ReferenceArray())
            {
                foreach (var item in unique) array.Append(item.reference);
                if (existing.Contains(doc, line, array)) { preview.Skipped++; continue; }
            }
            // References are stored in stable form so Apply can parse them again in a later API
            // call.
            preview.Placements.Add(new AiDimensionPlacement
            {
                References = unique.Select(r => r.reference.ConvertToStableRepresentation(doc)).ToArray(),
                Positions = unique.Select(r => r.position).ToArray(),
                Start = new[] { start.X, start.Y, start.Z }, End = new[] { end.X, end.Y, end.Z },
                Direction = horizontal ? "Horizontal" : "Vertical", Side = side, ReferenceMode = mode,
                Rationale = group.TryGetValue("rationale", out var why) ? Convert.ToString(why, CultureInfo.InvariantCulture) ?? "" : "",
                ElementIds = elements.Select(e => Ids.Value(e.Id)).ToArray(),
            });
        }
        return preview;
    }

    /// <summary>Creates the reviewed strings in one transaction; every placement is rechecked first.</summary>
    public static List<long> Apply(Document doc, View view, AiDimensionPreview preview, Action? checkpoint)
    {
        if (view.UniqueId != preview.ViewUniqueId || CaptureSource(doc, view) != preview.SourceState || ExistingState(doc, view) != preview.ExistingState)
            throw new InvalidOperationException("Source geometry, view or existing dimensions changed. Preview again.");
        // A StyleId of -1 means no style. A missing or non-dimension element also gives null,
        // which fails the check below when a style was reviewed.
        var style = preview.StyleId < 0 ? null : doc.GetElement(Ids.Create(preview.StyleId)) as DimensionType;
        if ((style?.UniqueId ?? "") != preview.StyleUniqueId || StyleState(style) != preview.StyleState)
            throw new InvalidOperationException("The dimension style changed. Preview again.");
        return Transactions.ExecuteChecked(doc, "Apply AI dimensions", () =>
        {
            var created = new List<long>();
            foreach (var placement in preview.Placements)
            {
                // Runs before each placement so the caller can stop the loop part way through.
                checkpoint?.Invoke();
                // Every reviewed reference must parse again. One that does not throws instead of
                // creating a string with fewer references.
                using var array = new ReferenceArray();
                foreach (var stable in placement.References)
                    array.Append(Reference.ParseFromStableRepresentation(doc, stable) ?? throw new InvalidOperationException("A reviewed reference is no longer available."));
                using var line = Line.CreateBound(new XYZ(placement.Start[0], placement.Start[1], placement.Start[2]), new XYZ(placement.End[0], placement.End[1], placement.End[2]));
                var dimension = style is null ? doc.Create.NewDimension(view, line, array) : doc.Create.NewDimension(view, line, array, style);
                // Created strings are tagged "ai_" plus the reference mode.
                DimensionIdentity.StampCreated(dimension, "ai_" + placement.ReferenceMode);
                created.Add(Ids.Value(dimension.Id));
            }
            return created;
        });
    }
}
