/*
 * Takes a snapshot of a wall elevation run and later checks that nothing has changed since. The
 * constructor checks the document, the plan and the active view, then turns each source wall into
 * a JSON fingerprint. Record and RecordPlacements add fingerprints for each created view and its
 * sheet viewport. Validate looks up every stored identity again, rebuilds its fingerprint and
 * throws InvalidOperationException at the first mismatch. The fingerprints sort their parts, so
 * the order in which elements are enumerated does not change the string.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.RoomTo3D;

namespace Veltavex.Tools.WallElevations;

public sealed class ElevationRetention {
  private readonly Document _doc;
  private readonly string _planUid;
  private readonly long _planId;
  private readonly Func<UIDocument>? _active;
  private readonly string? _initialActiveViewUid;
  /// <summary>
  /// Each key pairs a UniqueId with the numeric id so that Live can reject an element whose id no
  /// longer matches. Each value is the JSON fingerprint that Validate compares against.
  /// </summary>
  private readonly Dictionary<(string Unique, long Id), string> _sources = new(), _created = new(), _placements = new();

  public ElevationRetention(Document document, View plan, IEnumerable<Wall> walls, Func<UIDocument>? active = null) {
    // Without an active-document callback, the expected active view falls back to the plan. In
    // that case ValidateContext skips the active-view check entirely.
    _doc = document; _planUid = plan.UniqueId; _planId = Ids.Value(plan.Id); _active = active; _initialActiveViewUid = active?.Invoke()?.ActiveView?.UniqueId ?? _planUid;
    ValidateContext();
    // Live throws if a wall cannot be resolved, so a bad wall makes construction fail before any
    // fingerprint is stored.
    foreach (var wall in walls) { var identity = (wall.UniqueId, Ids.Value(wall.Id)); Live(identity); _sources[identity] = SourceState(wall); }
  }

  private Element Live((string Unique, long Id) identity) {
    var value = _doc.GetElement(identity.Unique);
    // The lookup is by UniqueId. Validity, the owning document and the numeric id must all still
    // agree, so a stale or foreign element fails here instead of being fingerprinted.
    if (value is null || !value.IsValidObject || !Equals(value.Document, _doc) || value.UniqueId != identity.Unique || Ids.Value(value.Id) != identity.Id)
      throw new InvalidOperationException("An elevation source or created view identity changed.");
    return value;
  }

  public void ValidateContext() {
    if (!_doc.IsValidObject || _doc.IsReadOnly) throw new InvalidOperationException("The original elevation document is unavailable or read-only.");
    if (Live((_planUid, _planId)) is not ViewPlan plan || plan.IsTemplate) throw new InvalidOperationException("The original elevation plan is no longer valid.");
    if (_active is not null) { var active = _active(); if (active is null || !Equals(active.Document, _doc) || active.ActiveView is null || active.ActiveView.UniqueId != (_initialActiveViewUid ?? _planUid)) throw new InvalidOperationException("The active document or view changed during elevation creation."); }
  }

  public void Record(View view, Wall wall) {
    // Regenerate runs first so that the crop shape and directions of the newly created view are
    // current when its fingerprint is taken.
    _doc.Regenerate(); var identity = (view.UniqueId, Ids.Value(view.Id)); Live(identity);
    // The view belongs to the wall when either its front owner or its back owner matches the wall.
    if (WallElevationService.ElevationOwner(view) != wall.UniqueId && WallElevationService.ElevationBackOwner(view) != wall.UniqueId)
      throw new InvalidOperationException("Created elevation ownership does not match its wall.");
    _created[identity] = ViewState(view);
  }

  public void Validate() {
    ValidateContext();
    // Live only guarantees the same UniqueId and id. The casts rely on each key still naming a
    // wall, view or viewport.
    foreach (var pair in _sources) if (SourceState((Wall)Live(pair.Key)) != pair.Value) throw new InvalidOperationException("A source wall geometry changed during elevation creation.");
    foreach (var pair in _created) if (ViewState((View)Live(pair.Key)) != pair.Value) throw new InvalidOperationException("A created elevation crop, direction, type or ownership changed.");
    foreach (var pair in _placements) if (PlacementState((Viewport)Live(pair.Key)) != pair.Value) throw new InvalidOperationException("An elevation viewport or sheet placement changed.");
  }

  public void RecordPlacements(IEnumerable<View> views) {
    // Views are deduplicated by id, so a view requested twice needs only one placement. For
    // example, three views with only two on sheets leave two entries against three ids, and the
    // method throws.
    var ids = new HashSet<long>(views.Select(v => Ids.Value(v.Id)));
    using var collector = new FilteredElementCollector(_doc).OfClass(typeof(Viewport));
    foreach (var viewport in collector.OfType<Viewport>().Where(v => ids.Contains(Ids.Value(v.ViewId)))) _placements[(viewport.UniqueId, Ids.Value(viewport.Id))] = PlacementState(viewport);
    if (_placements.Count != ids.Count) throw new InvalidOperationException("Not every requested elevation has exactly one sheet placement.");
  }

  private string PlacementState(Viewport viewport) {
    if (_doc.GetElement(viewport.SheetId) is not ViewSheet sheet || !sheet.IsValidObject) throw new InvalidOperationException("An elevation sheet is unavailable.");
    // Raw, unrounded coordinates are used here, so moving or resizing the viewport on its sheet
    // changes the string.
    return Json.Dumps(new object[] { viewport.UniqueId, Ids.Value(viewport.Id), Ids.Value(viewport.ViewId), sheet.UniqueId, Ids.Value(sheet.Id), sheet.SheetNumber, sheet.Name, Point(viewport.GetBoxCenter()), Point(viewport.GetBoxOutline().MinimumPoint), Point(viewport.GetBoxOutline().MaximumPoint) }, null, 128);
  }

  private static double[] Point(XYZ point) {
    var values = new[] { point.X, point.Y, point.Z };
    if (values.Any(v => double.IsNaN(v) || double.IsInfinity(v))) throw new InvalidOperationException("Elevation geometry contains non-finite coordinates.");
    return values;
  }

  private static object RoundedPoint(XYZ point) => Point(point).Select(v => (object)RoomShapeFingerprintMath.Number(v)).ToList();

  private static List<object> Solids(GeometryElement geometry) {
    var solids = new List<object>();
    // Only solids with positive volume contribute. Each face is triangulated, and the mesh is
    // disposed once its triangles are read.
    foreach (var obj in geometry) if (obj is Solid solid && solid.Volume > 0) {
      var faces = new List<object>();
      foreach (Face face in solid.Faces) using (var mesh = face.Triangulate()) {
        var triangles = new List<object>();
        // Vertices are sorted within each triangle, then triangles, faces and solids are sorted.
        // This makes the result independent of the order in which Revit enumerates them, so the
        // same geometry yields the same JSON.
        for (var i = 0; i < mesh.NumTriangles; i++) { var t = mesh.get_Triangle(i); var vertices = new List<object> { RoundedPoint(t.get_Vertex(0)), RoundedPoint(t.get_Vertex(1)), RoundedPoint(t.get_Vertex(2)) }; vertices.Sort(RoomShapeFingerprintMath.Compare); triangles.Add(vertices); }
        triangles.Sort(RoomShapeFingerprintMath.Compare); faces.Add(new object[] { Ids.SignedValue(face.MaterialElementId), triangles });
      }
      faces.Sort(RoomShapeFingerprintMath.Compare); solids.Add(new object[] { RoomShapeFingerprintMath.Number(solid.Volume), faces });
    }
    solids.Sort(RoomShapeFingerprintMath.Compare);
    return solids;
  }

  private static string SourceState(Wall wall) {
    if (wall.Location is not LocationCurve location) throw new InvalidOperationException("Wall location is unavailable.");
    var curve = location.Curve;
    var offsets = new List<double>();
    // The base offset and the user height must both be readable and finite. A missing or NaN value
    // throws instead of being stored.
    foreach (var builtIn in new[] { BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.WALL_USER_HEIGHT_PARAM }) {
      var parameter = wall.get_Parameter(builtIn);
      if (parameter is null || !parameter.HasValue) throw new InvalidOperationException("A source wall has no readable base offset or height.");
      var value = parameter.AsDouble(); if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("A source wall has non-finite base offset or height.");
      offsets.Add(value);
    }
    using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
    using var geometry = wall.get_Geometry(options) ?? throw new InvalidOperationException("A source wall has no native geometry.");
    var solids = Solids(geometry);
    if (solids.Count == 0) {
      // Curtain walls may expose no solid body; their bounding box corners
      // serve as the fingerprint instead. Every other kind requires a solid.
      if (wall.WallType is { Kind: WallKind.Curtain }) {
        var bounding = wall.get_BoundingBox(null) ?? throw new InvalidOperationException("A source wall has no positive-volume body.");
        solids.Add(new object[] { "curtain_bbox", Point(bounding.Min), Point(bounding.Max) });
      } else {
        throw new InvalidOperationException("A source wall has no positive-volume body.");
      }
    }
    // The point at normalized parameter 0.5 tells apart curves that share endpoints. The value -1
    // is the fallback passed to Ids.SignedOr for the type id and the level id.
    return Json.Dumps(new object[] { Ids.SignedOr(wall.GetTypeId(), -1L), Ids.SignedOr(wall.LevelId, -1L), new[] { Point(curve.GetEndPoint(0)), Point(curve.GetEndPoint(1)), Point(curve.Evaluate(.5, true)), Point(wall.Orientation) }, offsets, solids }, null, 128);
  }

  private static string ViewState(View view) {
    using var manager = view.GetCropRegionShapeManager();
    var crops = new List<object>();
    foreach (var loop in manager.GetCropShape()) using (loop) {
      var boundary = new List<object>();
      // Each crop curve is reduced to its two endpoints in sorted order, so reversing the
      // direction of a curve leaves the fingerprint unchanged.
      foreach (Curve curve in loop) { var values = new List<object> { Point(curve.GetEndPoint(0)), Point(curve.GetEndPoint(1)) }; values.Sort(RoomShapeFingerprintMath.Compare); boundary.Add(values); }
      boundary.Sort(RoomShapeFingerprintMath.Compare); crops.Add(boundary);
    }
    // A view with no crop loops throws rather than being recorded with nothing to compare.
    if (crops.Count == 0) throw new InvalidOperationException("A created elevation has no retained crop.");
    crops.Sort(RoomShapeFingerprintMath.Compare);
    // The dot product of Origin and ViewDirection gives the signed offset of the view plane along
    // the look direction, so shifting the elevation depth changes the fingerprint.
    return Json.Dumps(new object[] { view.Name, Ids.SignedOr(view.GetTypeId(), -1L), view.Scale, view.CropBoxActive, Point(view.ViewDirection), Point(view.RightDirection), Point(view.UpDirection), view.Origin.DotProduct(view.ViewDirection), crops, WallElevationService.ElevationAnyOwner(view) }, null, 128);
  }
}
