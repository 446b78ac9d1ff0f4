using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    /// <summary>
    /// The main entry: dimensions the eligible views in one transaction. A dry run (or the drawing
    /// audit) builds the same rows and rolls them back; a real run commits them only while every
    /// reviewed source is unchanged.
    /// </summary>
    public Dictionary<string, object?> Run(IList<View> views, Dictionary<string, object?> options, bool dryRun,
        Action<int, int, string>? progress = null, Func<bool>? isCancelled = null)
    {
        // The constructor parses every option and resolves the style before the transaction
        // starts, so a bad number or a missing style throws with nothing to roll back.
        var run = new WallDimensionRun(this, views, options, dryRun, progress, isCancelled);
        using var transaction = new Transaction(_doc, dryRun ? "Auto Dimension preview" : "Auto Dimension");
        Transactions.StartChecked(transaction);
        try
        {
            // Review is assigned only in Prepare, so Execute must have run it before the check
            // below can be reached.
            var report = run.Execute();
            // The source check runs before both the rollback and the commit, so a dry run whose
            // sources changed also fails instead of reporting rows that no longer match the model.
            run.Review!.EnsureCurrentSources();
            // A dry run still returns its report; rolling back only discards the rows it created.
            if (dryRun) transaction.RollBack();
            else Transactions.CommitChecked(transaction);
            // Completion is reported only after the commit or rollback has succeeded.
            progress?.Invoke(100, 100, dryRun ? "Önizleme tamamlandı." : "Ölçülendirme tamamlandı.");
            return report;
        }
        catch
        {
            // Every failure, including cancellation, rolls the transaction back before it is
            // rethrown unchanged.
            Transactions.RollbackIfStarted(transaction);
            throw;
        }
    }

    private sealed partial class WallDimensionRun
    {
        /// <summary>
        /// Holds one run's settings; each option is read once in the constructor, so later steps
        /// see fixed values.
        /// </summary>
        readonly AutoDimensionService _service;
        readonly IList<View> views;
        readonly Dictionary<string, object?> options;
        readonly bool dryRun, auditOnly, selectedWallsOnly, includeDetail, includeOverall, includeBays, includeFacadeOverall,
            includeRoomClear, includeInteriorChain, includeGrids, includeColumns, smartCuration, continuousChains,
            nativeRoomDimensions, includeInteriorWallDetails, surfaceLaneLayout, includeDoors, includeWindows;
        readonly Action<int, int, string>? progress;
        readonly Func<bool>? isCancelled;
        readonly int layoutFamilyIndex, rowSpacingModeIndex;
        /// <summary>
        /// creationRunUid is new for every run instance.
        /// </summary>
        readonly string layoutMethod, directionMode, wallSide, openingRefMode, creationRunUid = Guid.NewGuid().ToString();
        readonly ISet<string>? allowedWallTypes;
        readonly double? offsetMm, nearbyMm;
        readonly double rowSpacingMm, paperSpacingMm, surfaceClearancePaperMm, roomLanePaperMm;
        readonly DimensionType dimType;
        readonly List<Action> overviewGuards = new();
        readonly List<Dictionary<string, object?>> drawingAudits = new(), overviewViews = new();
        List<Dictionary<string, object?>> perViewList = new();
        Dictionary<string, object?> scope = new();
        internal SourceReviewScope? Review { get; private set; }

        internal WallDimensionRun(AutoDimensionService service, IList<View> views, Dictionary<string, object?> options, bool dryRun,
            Action<int, int, string>? progress, Func<bool>? isCancelled)
        {
            // A null view list becomes an empty one.
            _service = service; this.views = views ?? new List<View>(); this.options = options; this.dryRun = dryRun;
            this.progress = progress; this.isCancelled = isCancelled;
            // A missing or null key uses the fallback text; a value the helper rejects throws
            // ArgumentException with its message, so the values built here are never null.
            double Positive(string key, string fallback, string label)
            {
                var (value, error) = AutoDimensionGeometry.PositiveNumber(options.TryGetValue(key, out var raw) && raw is not null ? raw : fallback, label);
                return value ?? throw new ArgumentException(error);
            }
            auditOnly = GetBool(options, "_audit_existing_drawing", false);
            selectedWallsOnly = GetBool(options, "selected_walls_only", false);
            // The filter applies only when it is enabled and the value is a non-string sequence,
            // because a string would enumerate as single characters. Null names become empty
            // strings and matching ignores case. Otherwise the set stays null, and SourceState
            // treats a non-null set as a restricted room scope.
            if (GetBool(options, "wall_type_filter_enabled", false) && options.TryGetValue("selected_wall_types", out var names) && names is IEnumerable list && names is not string)
                allowedWallTypes = new HashSet<string>(list.Cast<object>().Select(name => Convert.ToString(name, CultureInfo.InvariantCulture) ?? ""), StringComparer.OrdinalIgnoreCase);
            layoutFamilyIndex = GetInt(options, "layout_family_index", 0);
            // Any value other than "local" falls back to "architectural".
            layoutMethod = GetString(options, "layout_method", "architectural") == "local" ? "local" : "architectural";
            directionMode = GetString(options, "direction_mode", "all");
            wallSide = GetString(options, "wall_side", "external");
            var openingMode = GetString(options, "opening_reference_mode", "jambs");
            // Only "centerline" is renamed; every other mode passes through unchanged.
            openingRefMode = openingMode == "centerline" ? "center" : openingMode;
            includeDetail = GetBool(options, "include_detail", true);
            includeOverall = GetBool(options, "include_overall", true);
            includeBays = GetBool(options, "include_bays", false);
            includeFacadeOverall = GetBool(options, "include_facade_overall", false);
            includeRoomClear = GetBool(options, "include_room_clear", false);
            includeInteriorChain = GetBool(options, "include_interior_chain", false);
            includeGrids = GetBool(options, "include_grids", false);
            includeColumns = GetBool(options, "include_columns", false);
            smartCuration = GetBool(options, "smart_curation", false);
            continuousChains = GetBool(options, "continuous_chains", false);
            nativeRoomDimensions = GetBool(options, "native_room_dimensions", false);
            includeInteriorWallDetails = GetBool(options, "include_interior_wall_details", false);
            surfaceLaneLayout = GetBool(options, "surface_lane_layout", false);
            includeDoors = GetBool(options, "include_doors", true);
            includeWindows = GetBool(options, "include_windows", true);
            offsetMm = Positive("offset_mm", "200", "offset");
            nearbyMm = Positive("nearby_distance_mm", "100", "nearby distance");
            rowSpacingModeIndex = GetInt(options, "row_spacing_mode_index", 0);
            rowSpacingMm = Positive("row_spacing_mm", "300", "row spacing");
            paperSpacingMm = Positive("paper_spacing_mm", "6", "paper spacing");
            surfaceClearancePaperMm = Positive("surface_clearance_paper", "8", "surface clearance");
            roomLanePaperMm = Positive("room_lane_paper", "6", "room lane");
            // ResolveStyle falls back to the first linear type for an unknown name, so this throws
            // only when the document has no linear dimension type at all.
            dimType = service.ResolveStyle(GetString(options, "dimension_style_name", ""))
                ?? throw new InvalidOperationException("The document has no linear dimension style.");
        }

        /// <summary>Reads the wall scope of the views and records the reviewed source state.</summary>
        void Prepare()
        {
            // Cancellation is checked before the potentially long scope inspection.
            ThrowIfCancelled(isCancelled);
            scope = _service.InspectViewWallScope(views, selectedWallsOnly, allowedWallTypes, directionMode, progress, isCancelled);
            // The cast assumes the scope always carries a "per_view" list of rows; a missing key
            // throws.
            perViewList = (List<Dictionary<string, object?>>)scope["per_view"]!;
            // The review copies perViewList when it is constructed, so it must be created after
            // the list is assigned.
            Review = new SourceReviewScope(this);
            // The baseline snapshot is taken before any row is created.
            Review.Capture();
        }

        string ReferenceKey((Reference reference, double position) item) => item.reference.ConvertToStableRepresentation(_service._doc);

        /// <summary>
        /// The guard list is shared by reference, so guards added after the review is built are
        /// still run by EnsureCurrentSources.
        /// </summary>
        internal (AutoDimensionService Service, List<Dictionary<string, object?>> Views, int LayoutFamilyIndex, bool NativeRoomDimensions,
            bool SelectedWallsOnly, ISet<string>? AllowedWallTypes, bool SurfaceLaneLayout, bool IncludeGrids, bool IncludeColumns,
            DimensionType Style, List<Action> Guards) ReviewInputs() =>
            (_service, perViewList, layoutFamilyIndex, nativeRoomDimensions, selectedWallsOnly, allowedWallTypes, surfaceLaneLayout,
                includeGrids, includeColumns, dimType, overviewGuards);
    }

    private sealed partial class SourceReviewScope
    {
        readonly AutoDimensionService service;
        readonly List<Dictionary<string, object?>> perViewList;
        readonly int layoutFamilyIndex;
        readonly bool nativeRoomDimensions, selectedWallsOnly, surfaceLaneLayout, includeGrids, includeColumns;
        readonly ISet<string>? allowedWallTypes;
        readonly DimensionType dimType;
        readonly List<Action> overviewGuards;
        string reviewedSources = "";

        internal SourceReviewScope(WallDimensionRun run)
        {
            (service, perViewList, layoutFamilyIndex, nativeRoomDimensions, selectedWallsOnly, allowedWallTypes, surfaceLaneLayout,
                includeGrids, includeColumns, dimType, overviewGuards) = run.ReviewInputs();
        }

        internal void Capture() => reviewedSources = SourceState();
    }

    private sealed partial class LaneReferenceCollector
    {
        public double baseZ, coordinate, lane;
        public Autodesk.Revit.DB.XYZ axis, tangent;
        public readonly List<(Reference Reference, double Position, int Kind)> found = new();

        // An extent along the tangent holds the lane when it reaches it within 1 mm.
        internal bool ReachesLane(double low, double high) => low - DrawingTolerance.Feet <= lane && lane <= high + DrawingTolerance.Feet;

        internal void AddReference(Reference reference, double position, int kind)
        {
            // Null references are dropped without an error.
            if (reference is not null) found.Add((reference, position, kind));
        }
    }

    private const double Tolerance = DrawingTolerance.Feet;

    static XYZ Vector(Dictionary<string, object?> row, string key)
    {
        // Only the first two components are used; Z is forced to 0 before normalizing, and a list
        // with fewer than two entries throws.
        var value = ((IEnumerable)row[key]!).Cast<object>().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();
        return new XYZ(value[0], value[1], 0).Normalize();
    }

    /// <summary>
    /// Throws when the key is missing; GetDouble below returns null instead.
    /// </summary>
    static double Number(Dictionary<string, object?> row, string key) => Convert.ToDouble(row[key], CultureInfo.InvariantCulture);

    static double? GetDouble(Dictionary<string, object?>? row, string key) =>
        row is not null && row.TryGetValue(key, out var value) && value is not null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : null;

    static XYZ RightAxis(NativeLocalRow row) => CanonicalAxis(row);

    /// <summary>The row's two end references as positions along its canonical axis, low first.</summary>
    static List<(Reference, double)> RunReferences(NativeLocalRow row)
    {
        // Positions are negated when the row axis points against the canonical axis. For example,
        // ends at 2 and 5 on a reversed axis become -5 and -2 after ordering.
        var sign = RightAxis(row).DotProduct(row.Axis) >= 0 ? 1.0 : -1.0;
        return row.Ends.Select(end => (end.reference, sign * end.position)).OrderBy(end => end.Item2).ToList();
    }

    /// <summary>A two-reference row's key: its native end references and measured length.</summary>
    static string? OverallKey(NativeLocalRow row) =>
        row.References.Count != 2 ? null : Json.Dumps(new object[]
        {
            row.References.Select(r => r.reference.ConvertToStableRepresentation(row.Host.Document)).OrderBy(k => k, StringComparer.Ordinal).ToArray(),
            Math.Round(Math.Abs(row.References[1].position - row.References[0].position), 6)
        });

    /// <summary>The wall body's extent along the direction, from its original solids.</summary>
    static (double, double)? NativeWallBodyBounds(Wall wall, XYZ direction)
    {
        using var geometry = wall.get_Geometry(new Options());
        // Only solids with positive volume count; their triangulated face vertices are projected
        // onto the direction.
        var points = geometry?.OfType<Solid>().Where(solid => solid.Volume > 0)
            .SelectMany(solid => solid.Faces.Cast<Face>()).SelectMany(face => face.Triangulate().Vertices)
            .Select(point => point.DotProduct(direction)).ToList();
        // The result is null when the wall has no geometry or no positive solid.
        return points is null || points.Count == 0 ? null : (points.Min(), points.Max());
    }

    /// <summary>Selects and shows the overview's unchanged tracked dimensions, when it has any.</summary>
    static void ShowActive(UIDocument uidoc, View view)
    {
        // Only rows marked removable are kept; a row without that flag throws on the cast.
        var ids = DimensionIdentity.InspectOwned(uidoc.Document, new[] { view }).Where(row => (bool)row["removable"]!)
            .Select(row => Ids.Create(Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture))).ToList();
        // With nothing to show, the current selection is left as it is.
        if (ids.Count == 0) return;
        uidoc.Selection.SetElementIds(ids);
        uidoc.ShowElements(ids);
    }

    static Reference ResolveOverviewReference(Reference reference, ref Document doc, ref Wall wall) => StableReference(reference, doc, wall);

    /// <summary>The curtain wall's panels and mullions, with their role.</summary>
    static List<(string, Element)> Elements(Wall host)
    {
        var grid = host.CurtainGrid;
        // A wall without a curtain grid has an empty inventory.
        if (grid is null) return new List<(string, Element)>();
        // Ids that no longer resolve are dropped, and ordering by id keeps the inventory in a
        // stable order.
        return grid.GetPanelIds().Select(id => ("panel", host.Document.GetElement(id)))
            .Concat(grid.GetMullionIds().Select(id => ("mullion", host.Document.GetElement(id))))
            .Where(item => item.Item2 is not null).OrderBy(item => Ids.Value(item.Item2.Id)).ToList();
    }

    static string Hash(List<(string, Element)> inventory) =>
        Json.Dumps(inventory.Select(item => new object[] { item.Item1, Ids.Value(item.Item2.Id), item.Item2.UniqueId }).ToList(), null, 128);

    static Dictionary<string, object?> Identity(Element element) => new()
    {
        ["id"] = Ids.Value(element.Id), ["uid"] = element.UniqueId, ["type"] = Ids.SignedValue(element.GetTypeId()),
        ["parameters"] = DimensionReferences.ParameterState(element),
    };

    /// <summary>Adds the points of one curtain body; a child without a positive solid is an error.</summary>
    static void AddCurtainBody(Wall host, Element body, string role, bool isHost, CurtainEnvelope result, List<string> errors,
        List<Dictionary<string, object?>> bodies)
    {
        using var geometry = body.get_Geometry(new Options());
        var points = geometry?.OfType<Solid>().Where(solid => solid.Volume > 0)
            .SelectMany(solid => solid.Faces.Cast<Face>()).SelectMany(face => face.Triangulate().Vertices).ToList() ?? new List<XYZ>();
        // A host body without points is accepted; only panels and mullions must have one.
        if (points.Count == 0 && !isHost) errors.Add("Curtain " + role + " " + Ids.Text(body.Id) + " has no positive native body.");
        result.Points.AddRange(points);
        // Every body is recorded, even one that contributed zero points.
        bodies.Add(new Dictionary<string, object?> { ["role"] = role, ["identity"] = Identity(body), ["points"] = points.Count });
    }

    /// <summary>Measures a native distance between two references with a temporary dimension that is rolled back.</summary>
    static double MeasureNative(Document doc, View view, XYZ origin, XYZ axis, Reference first, Reference second, DimensionType? style)
    {
        // The temporary dimension lives in a sub-transaction that is always rolled back in
        // finally, so only its measured value survives.
        using var sub = new SubTransaction(doc);
        Transactions.StartChecked(sub);
        try
        {
            using var refs = new ReferenceArray();
            refs.Append(first); refs.Append(second);
            // The line runs one axis length either side of the origin; with the normalized axis
            // from CalibrateOpeningPosition, that is 1 ft each way.
            using var line = Line.CreateBound(origin - axis, origin + axis);
            var dimension = style is null ? doc.Create.NewDimension(view, line, refs) : doc.Create.NewDimension(view, line, refs, style);
            // The value is read after regeneration, while the sub-transaction is still open.
            doc.Regenerate();
            return dimension?.Value ?? throw new UnsupportedOpeningReferencesException("Revit measured no value between the opening and host references.");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException error)
        {
            // Revit argument errors are rethrown as the opening exception, so callers handle a
            // single exception type.
            throw new UnsupportedOpeningReferencesException("Revit cannot dimension the opening reference: " + error.Message);
        }
        finally { Transactions.RollbackIfStarted(sub); }
    }

    /// <summary>
    /// The opening reference's position from its native distances to both host ends (measured,
    /// then rolled back), checked by OpeningCalibrationRules.
    /// </summary>
    static double CalibrateOpeningPosition(Document doc, View view, Wall wall, XYZ axis, Reference reference,
        WallEndReferenceResolution? anchors, DimensionType? style)
    {
        // Both host end references and their positions are required, because each calibration
        // measures from one end to the opening.
        if (anchors is null || !anchors.IsValid || anchors.StartPositionFt is null || anchors.EndPositionFt is null)
            throw new UnsupportedOpeningReferencesException("Opening calibration requires verified host end references.");
        // This assumes a straight wall; a curved location curve fails the cast.
        var line = (Line)((LocationCurve)wall.Location!).Curve;
        var middle = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
        // Projects the wall midpoint into the view plane. With the midpoint at Z 3, the view
        // origin at Z 0 and the direction (0,0,-1), the result lies at Z 0.
        var origin = middle - view.ViewDirection * (middle - view.Origin).DotProduct(view.ViewDirection);
        var direction = axis.Normalize();
        return OpeningCalibrationRules.Position(anchors.StartPositionFt.Value, anchors.EndPositionFt.Value,
            MeasureNative(doc, view, origin, direction, anchors.StartReference!, reference, style),
            MeasureNative(doc, view, origin, direction, reference, anchors.EndReference!, style));
    }

    /// <summary>Creates the whole chain once (rolled back) to prove Revit accepts it with one positive segment per gap.</summary>
    static void ProbeOpeningReferenceChain(Document doc, View view, XYZ origin, XYZ axis,
        IEnumerable<(Reference reference, double position)> references, DimensionType? style)
    {
        // References are appended in position order, so the segments follow the axis.
        var ordered = references.OrderBy(r => r.position).ToList();
        using var sub = new SubTransaction(doc);
        Transactions.StartChecked(sub);
        try
        {
            using var refs = new ReferenceArray();
            foreach (var item in ordered) refs.Append(item.reference);
            using var line = Line.CreateBound(origin - axis, origin + axis);
            var dimension = style is null ? doc.Create.NewDimension(view, line, refs) : doc.Create.NewDimension(view, line, refs, style);
            doc.Regenerate();
            // A dimension with a single segment exposes no segments, so its own value stands in as
            // the only one.
            var values = dimension.NumberOfSegments > 0
                ? dimension.Segments.Cast<DimensionSegment>().Select(segment => segment.Value).ToList()
                : new List<double?> { dimension.Value };
            // n references must yield n-1 segments, each longer than 1e-6. For example, 4
            // references must give 3 positive segments.
            if (values.Count != ordered.Count - 1 || values.Any(value => value is null || value <= 1e-6))
                throw new UnsupportedOpeningReferencesException("The opening chain does not measure one positive segment per reference gap.");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException error)
        {
            throw new UnsupportedOpeningReferencesException("Revit cannot dimension the opening chain: " + error.Message);
        }
        finally { Transactions.RollbackIfStarted(sub); }
    }

    /// <summary>
    /// Native Room clear rows: plans representative clear dimensions between a Room's finish
    /// boundary segments and measures them to the boundary owners' native edges. The Room
    /// inventory and boundary sources are guarded until the run ends.
    /// </summary>
    static int CreateNativeRoomClearDimensionsInView(Document doc, View view, List<Wall> measuredWalls, List<Wall> contextWalls,
        double roomLanePaperMm, int viewScale, double originZ, string direction, bool restrict, DimensionType style,
        DimensionLayoutIndex index, bool smartCuration, List<Dictionary<string, object?>> createdRows,
        List<Dictionary<string, object?>> issues, bool baseSources, List<Action> guards)
    {
        // Wall ids must be distinct, otherwise ToDictionary throws.
        var state = new NativeRoomGuard { doc = doc, view = view, restrict = restrict, issues = issues,
            selected = measuredWalls.ToDictionary(wall => Ids.Value(wall.Id)) };
        var rooms = CaptureNativeRooms(doc, view, new HashSet<long>(state.selected.Keys), restrict);
        // The room and view snapshots are stored on the guard, which compares them again later.
        state.snapshot = NativeRoomSnapshot(rooms);
        state.viewSnapshot = Json.Dumps(NativeRoomViewState(doc, view), null, 128);
        // Only straight walls with a valid footprint become rule records.
        List<Dictionary<string, object?>> Records(IEnumerable<Wall> walls) => walls
            .Where(wall => wall.Location is LocationCurve { Curve: Line })
            .Select(wall => (wall, line: (Line)((LocationCurve)wall.Location!).Curve))
            .Select(item => AutoDimensionGeometry.Footprint(Ids.Text(item.wall.Id), (item.line.GetEndPoint(0).X, item.line.GetEndPoint(0).Y),
                (item.line.GetEndPoint(1).X, item.line.GetEndPoint(1).Y), DimensionReferences.SafeWallWidthFt(item.wall), Ids.Value(item.wall.Id)))
            .Where(footprint => footprint is not null).Select(footprint => WallRuleRecord(footprint!)).ToList();
        // Converts paper millimetres to model feet. For example, 6 mm at scale 100 is 600 mm, or
        // about 1.97 ft.
        var plan = RoomDimensionIntentRules.PlanNativeRoomDimensions(rooms, Records(measuredWalls), Records(contextWalls),
            new[] { view.RightDirection.X, view.RightDirection.Y }, new[] { view.UpDirection.X, view.UpDirection.Y }, direction,
            laneClearance: roomLanePaperMm * viewScale / 304.8);
        foreach (var issue in DrawingRows(plan["issues"]))
            state.AddIssue(GetString(issue, "reason", "Native Room requirement is unverified."), issue.TryGetValue("room_id", out var room) ? room : null);
        index.SemanticRequirements.AddRange(DrawingRows(plan["semantic_requirements"]));
        // Every wall named by any proposal is recorded before the boundary state is computed; ids
        // that do not resolve to a wall are left out.
        state.boundarySources = new Dictionary<long, string>();
        var proposals = DrawingRows(plan["proposals"]);
        foreach (var proposal in proposals)
            foreach (var id in (long[])proposal["wall_ids"]!)
                if (doc.GetElement(Ids.Create(id)) is Wall owner) state.boundarySources[id] = owner.UniqueId;
        state.boundaryState = state.BoundarySourceState();
        // The guard joins the shared list, so EnsureCurrentSources runs it again at the end of the
        // run.
        guards.Add(state.EnsureSourcesUnchanged);
        int created = 0;
        foreach (var proposal in proposals)
        {
            // Throws when a proposal names a room that is not among the captured rooms.
            var room = rooms.First(record => Equals(record["id"], proposal["room_id"]));
            var axis = Vector(proposal, "dim_axis");
            var tangent = Vector(proposal, "wall_tangent");
            var sides = new[] { 0, 1 }.Select(side => NativeFinishBoundaryReference(doc, room, proposal, side, axis, tangent)).ToList();
            // A row needs native references on both boundary sides; otherwise it is reported and
            // skipped.
            if (sides.Any(side => side.Reference is null))
            {
                state.AddIssue("Room boundary has no native finish reference on both sides.", proposal["room_id"], "Native Room References");
                continue;
            }
            // The base point has zero X and Y, so u_position is measured along the tangent from
            // the model origin at the view's Z.
            var center = new XYZ(0, 0, originZ) + tangent * Number(proposal, "u_position");
            var references = new List<(Reference reference, double position)>
            {
                (sides[0].Reference!, Number(proposal, "v_start")), (sides[1].Reference!, Number(proposal, "v_end")),
            };
            // The line extends 1 ft beyond the outer references.
            using var line = Line.CreateBound(center + axis * (references.Min(r => r.position) - 1.0), center + axis * (references.Max(r => r.position) + 1.0));
            // The sources are checked again before each creation, so a change stops the loop
            // before the next row.
            state.EnsureSourcesUnchanged();
            var dimension = TryCreateLinearDimensionRow(doc, view, line, axis, tangent, 0.0, originZ, references, style, "room_clear",
                index, smartCuration, out _, out _);
            // A row that is not created is skipped without an issue or a count.
            if (dimension is null) continue;
            created++;
            // The first wall of the proposal is recorded as the row's source.
            createdRows.Add(BuildCreatedRowSummary(view, dimension, "room_clear", Convert.ToString(((long[])proposal["wall_ids"]!)[0], CultureInfo.InvariantCulture) ?? ""));
        }
        return created;
    }
}
