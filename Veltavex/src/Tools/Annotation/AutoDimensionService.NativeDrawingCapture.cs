/*
 * Captures the dimensions drawn in one view as a scene for checking label layout. For each visible
 * dimension it builds one label row per text segment and, separately, one measurement row with
 * stable reference strings, each reference's position along the dimension axis and the segment
 * values in millimetres. A failure on one dimension is recorded as an entry in the unknowns list
 * instead of stopping the capture. The rows are then merged with the plain view graphics, the
 * annotation crop bounds and a layout audit. A DocumentChanged handler stays subscribed for the
 * whole capture and is removed in a finally block, and any change to this document during the
 * capture throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Veltavex.Shared.Revit;
using System.Globalization;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    /// <summary>
    /// Formats the raw value with the dimension type's unit settings, so callers can compare the
    /// text Revit would produce against the label text. It returns an empty array when the label
    /// has an override, or when any step fails, including a null Value.
    /// </summary>
    private static string[] NativeFormattedTexts(Document doc, NativeTextHandle handle)
    {
        if (!string.IsNullOrEmpty(handle.Override)) return [];
        try
        {
            using Autodesk.Revit.DB.Units units = doc.GetUnits();
            using FormatOptions options = handle.Dimension.DimensionType.GetUnitsFormatOptions();
            using FormatValueOptions valueOptions = new();
            // When the type uses project defaults, no options are set, so formatting follows the
            // document units.
            if (!options.UseDefault) valueOptions.SetFormatOptions(options);
            string formatted = UnitFormatUtils.Format(units,
                handle.Dimension.DimensionType.GetSpecTypeId(),
                handle.Value ?? throw new InvalidOperationException("Native value unavailable."),
                false,
                valueOptions);
            // Passes the formatted number through FullText, the same wrapping used for the label
            // text built from ValueString.
            return [handle.FullText(formatted)];
        }
        catch { return []; }
    }

    /// <summary>
    /// Returns [minRight, minUp, maxRight, maxUp]: the corners of the annotation crop projected
    /// onto the view's right and up directions and scaled by factor. It returns null when the
    /// annotation crop is off. When the crop is split or not four-sided, it also adds the reason to
    /// unknowns.
    /// </summary>
    private static double[]? DrawingAnnotationBounds(View view, XYZ right, XYZ up, double factor, List<string> unknowns)
    {
        Parameter parameter = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
        if (parameter is null || parameter.AsInteger() == 0) return null;
        try
        {
            using ViewCropRegionShapeManager manager = view.GetCropRegionShapeManager();
            if (manager.Split) throw new InvalidOperationException("Split annotation crops require review.");
            using CurveLoop loop = manager.GetAnnotationCropShape();
            // Each curve's start point is one corner, so a rectangular loop yields exactly four
            // points.
            var points = loop.Select(curve => curve.GetEndPoint(0)).ToList();
            if (points.Count != 4) throw new InvalidOperationException("Nonrectangular annotation crop requires review.");
            // With corners at right-coordinates 0 and 10 feet and a factor of 3.048, the
            // horizontal bounds come out as 0 and 30.48.
            return [points.Min(point => point.DotProduct(right) * factor),
                points.Min(point => point.DotProduct(up) * factor),
                points.Max(point => point.DotProduct(right) * factor),
                points.Max(point => point.DotProduct(up) * factor)];
        }
        catch (Exception error) { unknowns.Add($@"Annotation crop: {error.Message}"); return null; }
    }

    private static NativeDrawingScene CaptureNativeDrawing(
        Document doc,
        View view,
        IEnumerable<long>? mutableIds = null,
        bool allowExisting = false)
    {
        // The lambda captures this flag, so the handler can set it while the capture runs.
        bool changed = false;
        EventHandler<DocumentChangedEventArgs> watch = (_, args) =>
        {
            // Only changes to this document count, and edits to other open documents are ignored.
            if (ReferenceEquals(args.GetDocument(), doc)) changed = true;
        };
        doc.Application.DocumentChanged += watch;
        try
        {
            // Factor converts model feet to paper millimetres. At a scale of 100, 304.8 / 100
            // gives 3.048 mm per foot.
            NativeDrawingScene scene = new()
            {
                Right = view.RightDirection.Normalize(),
                Up = view.UpDirection.Normalize(),
                Factor = 304.8 / view.Scale
            };
            if (view.Scale <= 0) throw new InvalidOperationException("A positive drawing scale is required.");
            // A null mutableIds gives an empty set, so no dimension is marked new.
            HashSet<long> mutable = [.. mutableIds ?? []];
            List<Dictionary<string, object>> labels = [];
            List<string> unknowns = [];
            List<Dictionary<string, object>> measurements = [];
            using FilteredElementCollector collector = new(doc, view.Id);
            // The collection is materialised first, so every dimension is visited once from a
            // fixed list.
            foreach (Autodesk.Revit.DB.Dimension dimension in collector
                .OfClass(typeof(Autodesk.Revit.DB.Dimension)).Cast<Autodesk.Revit.DB.Dimension>()
                .Where(dimension => !dimension.IsHidden(view)).ToList())
            {
                long rawId = Ids.Value(dimension.Id);
                try
                {
                    using Curve curve = dimension.Curve;
                    if (curve is not Line) throw new InvalidOperationException("Only linear dimension parts have a movable rendered mapping.");
                    XYZ axis = ((Line)curve).Direction.Normalize();
                    // A dimension without segments gets a single handle. A multi-segment dimension
                    // gets one handle per segment in segment order, so label ids read like
                    // "12345:0" and "12345:1".
                    List<NativeTextHandle> textHandles = dimension.NumberOfSegments <= 0
                        ? [new NativeTextHandle { Dimension = dimension }]
                        : [.. dimension.Segments.Cast<DimensionSegment>().Select(part => new NativeTextHandle { Dimension = dimension, Segment = part })];
                    for (int index = 0; index < textHandles.Count; index++)
                    {
                        NativeTextHandle handle = textHandles[index];
                        string id = rawId.ToString(CultureInfo.InvariantCulture) + ":" + index.ToString(CultureInfo.InvariantCulture);
                        XYZ position = handle.Position;
                        double[]? leaderPosition = null;
                        // A leader that cannot be read leaves leader_end null instead of dropping
                        // the label.
                        try { leaderPosition = PointState(handle.Leader); } catch { }
                        // A label is movable only if it is new or allowExisting is set, the handle
                        // is adjustable and there is no override.
                        labels.Add(new() {["id"] = id,
                            ["dimension_id"] = rawId,
                            ["index"] = index,
                            ["owner_uid"] = dimension.UniqueId,
                            ["document_uid"] = NativeViewGraphics.DocumentIdentity(doc),
                            ["text"] = handle.FullText(string.IsNullOrEmpty(handle.Override) ? (handle.ValueString ?? "") : handle.Override),
                            ["native_formatted_texts"] = NativeFormattedTexts(doc, handle),
                            ["text_position"] = PointState(position),
                            ["origin"] = PointState(handle.Origin),
                            ["leader_end"] = leaderPosition,
                            ["axis"] = PointState(axis),
                            ["is_new"] = mutable.Contains(rawId),
                            ["mutable"] = (mutable.Contains(rawId) || allowExisting) && handle.Adjustable && string.IsNullOrEmpty(handle.Override)});
                        // Handles are keyed by the same id as the label row, so later lookups and
                        // pruning match the two one to one.
                        scene.Handles[id] = handle;
                    }
                }
                catch (Exception error) { unknowns.Add($@"Dimension {rawId} rendered mapping: {error.Message}"); }
                // Measurements are read in a separate try block, so a label failure does not hide
                // the measurement, and the reverse holds too.
                try
                {
                    using Curve curve = dimension.Curve;
                    if (curve is not Line line) throw new InvalidOperationException("Nonlinear dimension labels require review.");
                    XYZ axis = line.Direction.Normalize();
                    // Dimensions that show equality text are rejected here because their displayed
                    // values do not map to the segment lengths.
                    if (dimension.NumberOfSegments > 0 && dimension.AreSegmentsEqual)
                        throw new InvalidOperationException("Equality display requires a separate drawing rule.");
                    if (!dimension.AreReferencesAvailable) throw new InvalidOperationException("Native dimension references are unavailable.");
                    List<NativeTextHandle> values = dimension.NumberOfSegments <= 0
                        ? [new NativeTextHandle { Dimension = dimension }]
                        : [.. dimension.Segments.Cast<DimensionSegment>().Select(part => new NativeTextHandle { Dimension = dimension, Segment = part })];
                    // Values are converted to millimetres. A missing value becomes NaN, which the
                    // next check rejects.
                    List<double> measuredValues = [.. values.Select(handle => handle.Value.GetValueOrDefault(double.NaN) * 304.8)];
                    using ReferenceArray references = dimension.References;
                    // A chain of n segments needs n + 1 references. For example, two segments need
                    // three references, and any zero, negative or non-finite length also fails.
                    if (references.Size != measuredValues.Count + 1 || measuredValues.Any(value => value <= 0 || double.IsNaN(value) || double.IsInfinity(value)))
                        throw new InvalidOperationException("Unavailable or degenerate native dimension measurements.");
                    List<double?> positions = [];
                    List<string> stableRefs = [];
                    List<long> owners = [];
                    foreach (Reference reference in references)
                    {
                        string stable = reference.ConvertToStableRepresentation(doc);
                        stableRefs.Add(stable);
                        Element owner = doc.GetElement(reference.ElementId)
                            ?? throw new InvalidOperationException("A native dimension reference no longer resolves.");
                        owners.Add(Ids.Value(owner.Id));
                        // A cut-edge reference is recognised by its stable string starting with
                        // the owner's UniqueId and containing the cut-edge marker.
                        bool namedCutEdge = stable.StartsWith(owner.UniqueId + ":", StringComparison.Ordinal)
                            && stable.Contains(":CUT_EDGE/");
                        double? position = null;
                        GeometryObject? geometry = null;
                        try
                        {
                            if (owner is Autodesk.Revit.DB.Wall wall)
                            {
                                // Wall positions come from the shared reference helper, and
                                // geometry stays null for walls.
                                position = DimensionReferences.ReferenceAxisPosition(doc, wall, reference, axis);
                            }
                            else
                            {
                                geometry = owner.GetGeometryObjectFromReference(reference);
                                // A planar face counts only when its normal is parallel to the
                                // axis within 1e-6. Its position is then its origin projected on
                                // the axis.
                                if (geometry is PlanarFace face && System.Math.Abs(System.Math.Abs(face.FaceNormal.Normalize().DotProduct(axis)) - 1) <= 1e-6)
                                    position = face.Origin.DotProduct(axis);
                                // A grid whose line runs perpendicular to the axis takes its
                                // position from its first endpoint, which replaces any face-based
                                // position.
                                if (owner is Autodesk.Revit.DB.Grid grid)
                                    using (Curve gridCurve = grid.Curve)
                                        if (gridCurve is Line gridLine && System.Math.Abs(gridLine.Direction.DotProduct(axis)) < 1e-6)
                                            position = gridLine.GetEndPoint(0).DotProduct(axis);
                            }
                        }
                        catch when (namedCutEdge)
                        {
                            // Geometry errors are swallowed only for cut-edge references, which
                            // then keep a null position. Any other error reaches the outer catch
                            // and turns the dimension into an unknown.
                            position = null;
                            geometry = null;
                        }
                        // With no geometry object, a family instance must still offer the same
                        // stable reference under one of four reference kinds. Other owners need a
                        // position, unless they are grids or cut edges.
                        if (geometry is null)
                        {
                            if (owner is FamilyInstance family && !namedCutEdge)
                            {
                                bool match = new[] { FamilyInstanceReferenceType.CenterLeftRight,
                                    FamilyInstanceReferenceType.CenterElevation,
                                    FamilyInstanceReferenceType.CenterFrontBack,
                                    FamilyInstanceReferenceType.Right }
                                    .SelectMany(kind => family.GetReferences(kind))
                                    .Select(item => item.ConvertToStableRepresentation(doc))
                                    .Contains(stable);
                                if (!match) throw new InvalidOperationException("The named opening reference is no longer available.");
                            }
                            else if (owner is not Autodesk.Revit.DB.Grid && position is null && !namedCutEdge)
                            {
                                throw new InvalidOperationException("A native dimension reference no longer resolves.");
                            }
                        }
                        // Null positions are kept in the list, so positions stay index-aligned
                        // with refs and owners.
                        positions.Add(position.HasValue ? position.Value * 304.8 : null);
                    }
                    // Only dimensions that passed every check above reach this row, which is why
                    // valid and visible are written as true.
                    measurements.Add(new()
                    {["id"] = rawId,
                        ["refs"] = stableRefs,
                        ["positions_mm"] = positions,
                        ["values_mm"] = measuredValues,
                        ["line_point_mm"] = PointState(line.Origin * 304.8),
                        ["reference_owners"] = owners,
                        ["axis"] = PointState(axis),
                        ["valid"] = true,
                        ["visible"] = true,
                        ["override"] = values.Any(handle => !string.IsNullOrEmpty(handle.Override))
                    });
                }
                catch (Exception error) { unknowns.Add($@"Dimension {rawId}: {error.Message}"); }
            }
            Dictionary<string, object?> plain = NativeViewGraphics.Capture(doc, view, null);
            // The labels gathered above are combined with the plain graphics into the rendered
            // scene, whose unknowns, labels and obstacles are read below.
            scene.Plain = RenderedDimensionSceneRules.BuildRenderedScene(plain, labels, 0.6);
            // Unknowns from the rendered scene go first, ahead of the per-dimension entries.
            unknowns.InsertRange(0, DrawingStrings(scene.Plain["unknowns"]));
            // Crop problems are added to the same unknowns list that is stored on the next line.
            double[]? bounds = DrawingAnnotationBounds(view, scene.Right, scene.Up, scene.Factor, unknowns);
            scene.Plain["unknowns"] = unknowns;
            scene.Plain["bounds"] = bounds;
            scene.Plain["measurements"] = measurements;
            scene.Plain["graphics"] = plain;
            // Handles whose ids are missing from the rendered labels are removed, so Handles and
            // labels describe the same set.
            HashSet<string> expectedIds = new(DrawingRows(scene.Plain["labels"]).Select(label => (string)label["id"]!));
            foreach (string staleId in scene.Handles.Keys.Where(id => !expectedIds.Contains(id)).ToList()) scene.Handles.Remove(staleId);
            // The audit runs on the rendered labels and obstacles, clipped by the crop bounds when
            // they exist.
            Dictionary<string, object?> layoutAudit = RenderedDimensionLayoutRules.AuditRenderedLayout(
                DrawingRows(scene.Plain["labels"]),
                DrawingRows(scene.Plain["obstacles"]),
                bounds,
                unknowns);
            layoutAudit["id_to_element_ids"] = scene.Plain["id_to_element_ids"];
            layoutAudit["contact_basis"] = "Padded native content envelopes versus exported primitives; text-background masking is not subtracted";
            scene.Plain["layout"] = layoutAudit;
            // This check runs only after everything has been read, so a change at any point in the
            // capture rejects the scene.
            if (changed) throw new InvalidOperationException("The drawing changed during its audit. Run the check again.");
            return scene;
        }
        finally
        {
            // The handler is removed on success, on any exception and on the change check.
            doc.Application.DocumentChanged -= watch;
        }
    }
}
