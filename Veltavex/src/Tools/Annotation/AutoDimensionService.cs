/*
 * Gathers what automatic dimensioning in a Revit document needs: eligible plan views, wall type
 * names, linear dimension styles and the selected walls, all reported in one keyed dictionary. The
 * constructor fixes the document, view and selection that later calls share; a null view falls
 * back to the document's active view and a null selection to an empty list.
 * CreateArchitecturalSupplementRows passes wall footprints to ArchitecturalDimensionRules, matches
 * each returned plan to native wall faces or end references, and queues the rows on the caller's
 * pendingFacadeRows list. Plans that cannot be built are appended to the caller's issues list.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MRevit = Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    private readonly Document _doc;
    private readonly View _activeView;
    private readonly ICollection<ElementId> _selectedIds;
    private const string OverviewPurpose = "view_visible_alignment_setting_out_only";

    public AutoDimensionService(Document doc, View? activeView = null, ICollection<ElementId>? selectedIds = null)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _activeView = activeView ?? doc.ActiveView;
        _selectedIds = selectedIds ?? new List<ElementId>();
    }

    public Document Doc => _doc;
    public View ActiveView => _activeView;
    public ICollection<ElementId> SelectedIds => _selectedIds;

    /// <summary>
    /// Accepts only valid, non-template ViewPlan views with an associated level whose normalized
    /// view direction points straight up or down, meaning |Z| is within 1e-6 of 1.
    /// </summary>
    public static bool IsDimensionEligibleView(View view) =>
        view is ViewPlan && view.IsValidObject && !view.IsTemplate && view.GenLevel is not null &&
        Math.Abs(Math.Abs(view.ViewDirection.Normalize().Z) - 1.0) <= 1e-6;

    /// <summary>
    /// Returns "" for a null or invalid element, otherwise the first non-blank of the element name,
    /// the model type name parameter and the symbol name parameter. When all are blank it returns
    /// "Type #" plus the id text. Exceptions from either lookup are swallowed so the next fallback
    /// is tried.
    /// </summary>
    public static string SafeElementName(Element? element)
    {
        if (element is null || !element.IsValidObject) return "";
        try
        {
            if (!string.IsNullOrWhiteSpace(element.Name)) return element.Name;
        }
        catch
        {
        }
        try
        {
            var parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)
                ?? element.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
            if (parameter is not null && !string.IsNullOrWhiteSpace(parameter.AsString())) return parameter.AsString();
        }
        catch
        {
        }
        return $"Type #{MRevit.Ids.Text(element.Id)}";
    }

    public Dictionary<string, object?> CollectElements()
    {
        List<View> views;
        using (var collector = new FilteredElementCollector(_doc))
        {
            // Views are ordered by name ignoring case, and a null name sorts as an empty string.
            views = collector.OfClass(typeof(View)).WhereElementIsNotElementType()
                .Cast<View>()
                .Where(IsDimensionEligibleView)
                .OrderBy(v => v.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        List<string> wallNames;
        using (var collector = new FilteredElementCollector(_doc))
        {
            // Wall type names that differ only in case collapse into one entry, and blank names
            // are dropped.
            wallNames = collector.OfClass(typeof(WallType)).Cast<WallType>()
                .Select(SafeElementName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        var dimensionTypes = AiDimensionService.LinearDimensionTypes(_doc);
        var selectedWalls = new List<Wall>();
        foreach (var id in _selectedIds)
        {
            // Ids that do not resolve, or that resolve to non-wall elements, are not counted in
            // selected_wall_count.
            if (_doc.GetElement(id) is Wall wall && wall.IsValidObject) selectedWalls.Add(wall);
        }
        // dimension_type_names is built from dimension_types in the same order, so index i of one
        // list matches index i of the other.
        return new Dictionary<string, object?>
        {
            { "views", views },
            { "wall_type_names", wallNames },
            { "dimension_types", dimensionTypes },
            { "dimension_type_names", dimensionTypes.Select(SafeElementName).ToList() },
            { "selected_wall_count", selectedWalls.Count },
            { "active_view_supported", IsDimensionEligibleView(_activeView) },
            { "active_view_name", _activeView?.Name ?? "None" },
            { "active_view_scale", DimensionReferences.ExtractViewScale(_activeView) },
        };
    }

    /// <summary>
    /// Compares the trimmed name, ignoring case, against each style's SafeElementName. An unmatched
    /// or blank name returns the first linear style, and null is returned only when the document
    /// has no linear styles.
    /// </summary>
    public DimensionType? ResolveStyle(string? styleName)
    {
        var styles = AiDimensionService.LinearDimensionTypes(_doc);
        if (styles.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(styleName))
        {
            var match = styles.FirstOrDefault(d => string.Equals(SafeElementName(d), styleName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return styles[0];
    }

    /// <summary>
    /// With a null view the frame is the world X, Y and Z axes. The elevation comes from the
    /// level's project elevation, otherwise from the view origin's Z, and stays 0.0 if neither is
    /// available or reading them throws.
    /// </summary>
    public (XYZ Right, XYZ Up, XYZ ViewDirection, double Elevation) ViewFrame(View? view)
    {
        var right = view?.RightDirection ?? XYZ.BasisX;
        var up = view?.UpDirection ?? XYZ.BasisY;
        var viewDirection = view?.ViewDirection ?? XYZ.BasisZ;
        double elevation = 0.0;
        try
        {
            if (view?.GenLevel is not null) elevation = view.GenLevel.ProjectElevation;
            else if (view?.Origin is not null) elevation = view.Origin.Z;
        }
        catch
        {
        }
        return (right.Normalize(), up.Normalize(), viewDirection.Normalize(), elevation);
    }

    private static List<(Reference, double)> NativeSideFaces(Document document, Wall wall, XYZ axis) =>
        DimensionReferences.OriginalPlanarFaces(document, wall, axis);

    /// <summary>
    /// Records the full wall width, so a HalfWidth of 0.25 is stored as 0.5.
    /// </summary>
    private static Dictionary<string, object?> WallRuleRecord(WallFootprint2D footprint) => new()
    {
        { "id", footprint.Id },
        { "start", new[] { footprint.X0, footprint.Y0 } },
        { "end", new[] { footprint.X1, footprint.Y1 } },
        { "width", footprint.HalfWidth * 2.0 },
    };

    private (int Created, int Skipped, int Adjusted) CreateArchitecturalSupplementRows(
        Autodesk.Revit.DB.View view, IReadOnlyList<Wall> measuredWalls, IReadOnlyList<Wall> contextWalls,
        IReadOnlyList<WallFootprint2D> footprints, Dictionary<string, ExteriorClassificationResult> classifications,
        ExteriorTopologyRules topology, IReadOnlyDictionary<long, int> wallTierCounts, double offset, double spacing,
        double gap, string direction, bool facadeOverall, bool roomClear, bool interiorChain, bool continuous,
        Autodesk.Revit.DB.DimensionType style, DimensionLayoutIndex existing, bool smartCuration,
        List<Dictionary<string, object?>> createdRows, List<Dictionary<string, object?>> issues,
        List<NativeLocalRow> pendingFacadeRows)
    {
        // ToDictionary throws on duplicate ids, and every wall id named by a plan below must be
        // among contextWalls, or the byId lookups throw KeyNotFoundException.
        var byId = contextWalls.ToDictionary(w => MRevit.Ids.Value(w.Id));
        var selected = new HashSet<long>(measuredWalls.Select(w => MRevit.Ids.Value(w.Id)));
        var footprintRules = footprints.Select(WallRuleRecord).ToList();
        // Only footprints of measured walls are planned. The full footprint list is still passed
        // to the planner as context.
        var selectedRules = footprintRules.Where(r => selected.Contains(Convert.ToInt64(r["id"], CultureInfo.InvariantCulture))).ToList();
        int created = 0, skipped = 0, adjusted = 0;
        void MarkIssue(string category, List<long> ids, string reason) => issues.Add(new Dictionary<string, object?>
        {
            ["view_name"] = view.Name ?? "View", ["category"] = category, ["element_id_text"] = string.Join(", ", ids),
            ["source_ids"] = ids, ["reason"] = reason,
        });
        // Room-clear and interior-chain rows are queued with the local rows, so they are created,
        // merged and counted with them.
        void _PlaceLocalRow(Line line, XYZ axis, XYZ tangent, List<(Reference, double)> references, string kind, long hostId) =>
            pendingFacadeRows.Add(new NativeLocalRow
            {
                Kind = kind, Host = byId[hostId], Axis = axis, Outward = tangent, Origin = line.Evaluate(0.5, true),
                ContinuityOrigin = line.Evaluate(0.5, true), Exterior = false, Hosts = [hostId],
                References = references, Ends = [references[0], references[^1]],
            });
        if (roomClear || interiorChain)
        {
            // 0.1 / 0.3048 converts 0.1 m to about 0.328 ft, so Math.Max passes 1.0. Both view
            // axes are reduced to their plan X and Y components.
            var rooms = ArchitecturalDimensionRules.PlanInteriorRoomChains(
                selectedRules, Math.Max(0.1 / 0.3048, 1.0), 0.5, 150.0, direction,
                new[] { view.RightDirection.X, view.RightDirection.Y }, new[] { view.UpDirection.X, view.UpDirection.Y }, null, footprintRules);
            var continuousGroups = new List<IEnumerable<long>>();
            // An interior chain counts as continuous only when all three options are on, every
            // wall has at least two faces along the chain axis, and each wall's first face lies
            // beyond the previous wall's last face.
            if (continuous && roomClear && interiorChain)
            {
                foreach (var plan in (List<Dictionary<string, object?>>)rooms["interior_chain_plans"]!)
                {
                    var ids = (List<long>)plan["wall_ids"]!;
                    var axis = Vector(plan, "dim_axis");
                    var intervals = ids.Select(wall => NativeSideFaces(_doc, byId[wall], axis)).ToList();
                    if (!intervals.All(faces => faces.Count >= 2)) continue;
                    // Example: wall faces at 0.0 and 0.5 followed by faces at 3.0 and 3.5 give one
                    // span of 3.0 - 0.5 = 2.5, which is positive.
                    var spans = intervals.Zip(intervals.Skip(1), (first, second) => second[0].Item2 - first[^1].Item2).ToList();
                    if (spans.All(span => span > 1e-6)) continuousGroups.Add(ids);
                }
            }
            // The plan dictionary is replaced by the placement result, whose blocked pairs and
            // omitted chains are reported as issues below.
            rooms = ArchitecturalDimensionRules.PlaceInteriorRows(rooms, footprintRules, spacing, roomClear && interiorChain, null, continuousGroups);
            foreach (var pair in (List<Dictionary<string, object?>>)rooms["blocked_room_pairs"]!)
            {
                MarkIssue("Room Clear Layout", (List<long>)pair["wall_ids"]!, "Visible context wall crosses the measurement corridor.");
            }
            foreach (var omitted in (List<Dictionary<string, object?>>)rooms["omitted_interior_chains"]!)
            {
                MarkIssue("Interior Chain Layout", (List<long>)omitted["wall_ids"]!,
                    Convert.ToString(omitted["reason"], CultureInfo.InvariantCulture) ?? "No free corridor.");
            }
            foreach (var mode in new[] { "room_clear_plans", "interior_chain_plans" })
            {
                // Plans for a mode whose option is off are skipped, even though the planner
                // produced them.
                if ((mode == "room_clear_plans" && !roomClear) || (mode == "interior_chain_plans" && !interiorChain)) continue;
                foreach (var plan in (List<Dictionary<string, object?>>)rooms[mode]!)
                {
                    var ids = (List<long>)plan["wall_ids"]!;
                    var axis = Vector(plan, "dim_axis");
                    var tangent = Vector(plan, "wall_tangent");
                    var intervals = ids.Select(wall => NativeSideFaces(_doc, byId[wall], axis)).ToList();
                    // A wall without two native side faces makes the whole plan unusable, so the
                    // plan is reported and skipped instead of being partly dimensioned.
                    if (intervals.Any(faces => faces.Count < 2))
                    {
                        MarkIssue(mode == "room_clear_plans" ? "Room Clear References" : "Interior Chain References", ids, "All crossed walls require two compatible native side faces.");
                        continue;
                    }
                    // A room-clear row takes the last face of the first wall and the first face of
                    // the second wall, which are the faces bounding the clear gap. An interior
                    // chain takes both outer faces of every wall, sorted by position, so walls at
                    // 0.0–0.5 and 3.0–3.5 give references 0.0, 0.5, 3.0 and 3.5.
                    var outer = mode == "room_clear_plans"
                        ? new List<(Reference, double)> { intervals[0][^1], intervals[1][0] }
                        : intervals.SelectMany(f => new[] { f[0], f[^1] }).OrderBy(f => f.Item2).ToList();
                    if (outer[^1].Item2 - outer[0].Item2 <= 1e-6)
                    {
                        MarkIssue("Room Clear References", ids, "Native inner faces have no positive clear distance.");
                        continue;
                    }
                    // A room-clear plan whose wall ids match a continuous interior chain is left
                    // to that chain's row.
                    if (mode == "room_clear_plans" && continuous && continuousGroups.Any(group => group.SequenceEqual(ids))) continue;
                    // The row sits on the view level's elevation, offset along the wall tangent by
                    // the planned u_position.
                    var center = new XYZ(0.0, 0.0, view.GenLevel.ProjectElevation) + tangent * Number(plan, "u_position");
                    // The dimension line extends 1 ft past the outermost references on each side.
                    // Outer positions of 2.0 and 10.0 give a line running from 1.0 to 11.0 along
                    // the axis.
                    using var line = Line.CreateBound(center + axis * (outer[0].Item2 - 1.0), center + axis * (outer[^1].Item2 + 1.0));
                    _PlaceLocalRow(
                        line, axis, tangent, outer,
                        mode == "room_clear_plans" ? "room_clear" : "interior_chain",
                        ids[0]);
                }
            }
        }
        if (facadeOverall)
        {
            var facadeRules = new List<Dictionary<string, object?>>();
            foreach (var footprint in footprints.Where(f => measuredWalls.Any(w => MRevit.Ids.Value(w.Id) == f.Id)))
            {
                // Only measured walls classified as exterior and having an outward direction take
                // part in facade clustering.
                if (!classifications.TryGetValue(footprint.Key, out var exterior) || exterior.Status != "exterior" || exterior.Outward is null) continue;
                var rule = WallRuleRecord(footprint);
                rule["outward"] = new[] { exterior.Outward.Value.Item1, exterior.Outward.Value.Item2 };
                rule["component"] = topology.Component(footprint.Id);
                rule["tier_count"] = wallTierCounts.TryGetValue(footprint.Id, out var tierCount) ? tierCount : 0;
                facadeRules.Add(rule);
            }
            // The clustering tolerance is four gaps but at least 2.0, so a gap of 0.25 gives 2.0
            // and a gap of 1.0 gives 4.0.
            var facades = ArchitecturalDimensionRules.ClusterExteriorFacades(facadeRules, Math.Max(gap * 4.0, 2.0));
            foreach (var facade in facades)
            {
                var facadeIds = (List<long>)facade["wall_ids"]!;
                // A facade made of a single wall gets no overall row.
                if (facadeIds.Count < 2) continue;
                var axis = Vector(facade, "axis");
                var outward = Vector(facade, "outward");
                var endPoints = new List<(Reference Ref, double Fraction)>();
                foreach (var id in facadeIds)
                {
                    var end = DimensionReferences.ResolveWallEndReferences(_doc, byId[id], view, axis, contextWalls, gap);
                    // Walls whose end references cannot be resolved are left out, and the row uses
                    // whatever endpoints remain.
                    if (!end.IsValid || end.StartPositionFt is null || end.EndPositionFt is null) continue;
                    endPoints.Add((end.StartReference, end.StartPositionFt.Value));
                    endPoints.Add((end.EndReference, end.EndPositionFt.Value));
                }
                if (endPoints.Count < 2)
                {
                    MarkIssue("Facade References", facadeIds, "Facade endpoints cannot be resolved.");
                    continue;
                }
                // Only the two extreme endpoints are kept. Positions 4.0, 0.0, 12.0 and 8.0 reduce
                // to the pair 0.0 and 12.0.
                endPoints = endPoints.OrderBy(r => r.Fraction).ToList();
                endPoints = new List<(Reference, double)> { endPoints[0], endPoints[^1] };
                // The row is pushed outward past the facade's farthest wall line by the offset
                // plus one spacing per existing tier. Example: 20.0 + 3.0 + 2 × 1.5 = 26.0.
                var center = Number(facade, "max_v_center") + offset
                    + Number(facade, "max_tier_count") * spacing;
                var faceline = new XYZ(0.0, 0.0, view.GenLevel.ProjectElevation) + outward * center;
                using var line = Line.CreateBound(faceline + axis * (endPoints[0].Fraction - 1.0), faceline + axis * (endPoints[1].Fraction + 1.0));
                pendingFacadeRows.Add(new NativeLocalRow
                {
                    Kind = "facade_overall",
                    Host = byId[facadeIds[0]],
                    Axis = axis,
                    Outward = outward,
                    Origin = faceline,
                    ContinuityOrigin = ((LocationCurve)byId[facadeIds[0]].Location).Curve.GetEndPoint(0),
                    Exterior = true,
                    Hosts = facadeIds,
                    References = endPoints,
                    Ends = endPoints,
                });
            }
        }
        return (created, skipped, adjusted);
    }

    /// <summary>
    /// A null callback means no check. When the callback returns true, an
    /// OperationCanceledException is thrown so the caller's loop stops.
    /// </summary>
    private static void ThrowIfCancelled(Func<bool>? isCancelled)
    {
        if (isCancelled?.Invoke() == true)
        {
            throw new OperationCanceledException("İşlem kullanıcı tarafından durduruldu.");
        }
    }
}
