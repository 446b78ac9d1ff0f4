/*
 * Gathers Revit model data for several audits: facade mullion wind and anchor evidence, toposolid
 * earthwork values, floor and ceiling plenum data, structural column and beam geometry, clash
 * bounding boxes from the host and its linked models, and view visibility and crop settings. Each
 * audit reads elements through FilteredElementCollector into plain string-keyed dictionaries. It
 * then hands those rows to a rules class, which builds the returned report. Most per-element and
 * per-collector reads sit inside empty catch blocks, so an element that throws is left out and the
 * audit goes on. Collectors, parameters, locations and curves are disposed through using.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors
{
    /// <summary>
    /// Builds one evidence row per curtain-wall mullion through EnterpriseModelReader.Collect. The
    /// row mixes parameter reads with a geometric search for the nearest floor.
    /// </summary>
    public static EvidenceCollection CollectFacadeWind(Document doc) =>
        EnterpriseModelReader.Collect(doc, new[] { "OST_CurtainWallMullions" }, (d, mullion) =>
        {
            var row = EnterpriseModelReader.Identity(mullion);
            row["deflection_mm"] = EnterpriseModelReader.Numeric(d, mullion, new[] { "Wind Deflection" }, unit: UnitTypeId.Millimeters);
            row["utilization_ratio"] = EnterpriseModelReader.Numeric(d, mullion, new[] { "Anchor Utilization Ratio" });
            // The key is set to null first so every row carries slab_edge_gap_mm, even when the
            // floor search below is skipped or finds nothing.
            row["slab_edge_gap_mm"] = null;
            var length = CurveLength(mullion);
            // A curve length in feet times 304.8 gives millimetres. For example, 10 ft becomes
            // 3048 mm. A null length stays null rather than becoming 0.
            row["span_mm"] = length is null ? null : length.Value * 304.8;
            var box = GeometryBox(mullion);
            // Anchor Reach is read in millimetres. The floor search runs only when both this value
            // and the mullion's box exist.
            var reach = EnterpriseModelReader.Numeric(d, mullion, new[] { "Anchor Reach" }, unit: UnitTypeId.Millimeters);
            if (box is not null && reach is not null)
            {
                // Dividing by 304.8 turns millimetres into feet so the reach can be added to the
                // box coordinates. For example, 152.4 mm becomes 0.5 ft.
                var reachFeet = reach.Value / 304.8;
                // Grows the mullion box by the reach on all six faces. With a 0.5 ft reach, a box
                // from (0,0,0) to (1,1,10) becomes (-0.5,-0.5,-0.5) to (1.5,1.5,10.5).
                var searchBox = (
                    new XYZ(box.Value.Min.X - reachFeet, box.Value.Min.Y - reachFeet, box.Value.Min.Z - reachFeet),
                    new XYZ(box.Value.Max.X + reachFeet, box.Value.Max.Y + reachFeet, box.Value.Max.Z + reachFeet));
                var gaps = new System.Collections.Generic.List<double>();
                foreach (var floor in GeometrySpatial(d, searchBox, new[] { "OST_Floors" }))
                {
                    var floorBox = GeometryBox(floor);
                    if (floorBox is not null)
                    {
                        // BoxDistance compares the mullion box with each floor box in feet, and
                        // the result is multiplied by 304.8 to store millimetres.
                        gaps.Add(EnterpriseSiteFireRules.BoxDistance(SiteBoxArray(box.Value), SiteBoxArray(floorBox.Value))
                            * 304.8);
                    }
                }
                // Only the smallest distance is kept. When no floor with a box falls inside the
                // search box, the gap stays null.
                if (gaps.Count > 0)
                {
                    row["slab_edge_gap_mm"] = System.Linq.Enumerable.Min(gaps);
                }
            }
            row["firestop_verified"] = EnterpriseModelReader.YesNo(d, mullion, new[] { "Perimeter Firestop Verified" });
            return row;
        });

    /// <summary>
    /// Builds one row per toposolid from two numeric parameters and reads no geometry. The
    /// Calculated Disturbed Area parameter is read without a unit argument.
    /// </summary>
    public static EvidenceCollection CollectSiteEarthwork(Document doc) =>
        EnterpriseModelReader.Collect(doc, new[] { "OST_Toposolid" }, (d, topo) =>
        {
            var row = EnterpriseModelReader.Identity(topo);
            row["disturbed_area_sqm"] = EnterpriseModelReader.Numeric(d, topo, new[] { "Calculated Disturbed Area" });
            row["threshold_factor"] = EnterpriseModelReader.Numeric(d, topo, new[] { "Regional Threshold Factor" });
            return row;
        });

    /// <summary>
    /// These three wrappers pass collected evidence to SiteFireReport with a fixed kind name. The
    /// boolean is true only for the facade wind audit.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> AuditFireCompartments(Document doc) =>
        SiteFireReport(CollectFireCompartments(doc), "fire_compartment", false);

    public static System.Collections.Generic.Dictionary<string, object?> AuditFacadeWind(Document doc) =>
        SiteFireReport(CollectFacadeWind(doc), "facade_wind_load", true);

    public static System.Collections.Generic.Dictionary<string, object?> AuditSiteEarthwork(Document doc) =>
        SiteFireReport(CollectSiteEarthwork(doc), "site_earthwork", false);

    /// <summary>
    /// Returns null when the element lacks the built-in parameter or the parameter has no value.
    /// Otherwise it returns the raw AsDouble result in Revit internal units, with no unit
    /// conversion.
    /// </summary>
    private static double? LegacyParameterNumber(Element element, BuiltInParameter key)
    {
        using var parameter = element.get_Parameter(key);
        return parameter is null || !parameter.HasValue ? null : parameter.AsDouble();
    }

    /// <summary>
    /// Returns 0 for a missing or empty parameter. Callers then look 0 up as a level id, and that
    /// lookup misses unless some level's id maps to 0.
    /// </summary>
    private static long LegacyParameterId(Element element, BuiltInParameter key)
    {
        using var parameter = element.get_Parameter(key);
        return parameter is null || !parameter.HasValue ? 0L : Ids.Val(parameter.AsElementId());
    }

    /// <summary>
    /// Collects levels, floors and ceilings into separate lists for
    /// EnterpriseLegacyGeometryRules.AuditFloorCeiling. Levels must be read first, because Collect
    /// fills level_name from the names map.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> AuditFloorCeilingPlenum(Document doc)
    {
        var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        var ceilings = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        var floors = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        var names = new System.Collections.Generic.Dictionary<long, string>();

        // This local function is shared by floors and ceilings. isCeiling picks the fallback name,
        // the extra parameter and the target list.
        void Collect(BuiltInCategory category, bool isCeiling)
        {
            try
            {
                using var collector = new FilteredElementCollector(doc);
                foreach (var element in collector.OfCategory(category).WhereElementIsNotElementType())
                {
                    try
                    {
                        var levelId = Ids.Val(element.LevelId);
                        // When the element's level id is not in names, levelName stays null and is
                        // stored as an empty string.
                        names.TryGetValue(levelId, out var levelName);
                        var row = new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["element_id"] = Ids.Val(element.Id),
                            ["name"] = string.IsNullOrEmpty(element.Name) ? (isCeiling ? "Ceiling" : "Floor") : element.Name,
                            ["level_id"] = levelId,
                            ["level_name"] = levelName ?? "",
                            ["area_sqft"] = LegacyParameterNumber(element, BuiltInParameter.HOST_AREA_COMPUTED)
                        };
                        if (isCeiling)
                        {
                            // A ceiling without a height-above-level value gets 8.5 ft so the
                            // rules always receive a number.
                            row["offset_from_level_ft"] = LegacyParameterNumber(element, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM) ?? 8.5;
                            ceilings.Add(row);
                        }
                        else
                        {
                            // A floor without a thickness value gets 0.656 ft. The same figure is
                            // passed again as the last threshold in the rules call below.
                            row["thickness_ft"] = LegacyParameterNumber(element, BuiltInParameter.HOST_THICKNESS_PARAM) ?? 0.656;
                            floors.Add(row);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        try
        {
            // Fills names and the level rows. A failure on one level skips only that level, while
            // a collector failure leaves both empty.
            using var collector = new FilteredElementCollector(doc);
            foreach (Level level in collector.OfClass(typeof(Level)))
            {
                try
                {
                    var id = Ids.Val(level.Id);
                    var name = string.IsNullOrEmpty(level.Name) ? "Level" : level.Name;
                    names[id] = name;
                    rows.Add(new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["level_id"] = id,
                        ["name"] = name,
                        ["elevation_ft"] = level.Elevation
                    });
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // These calls run after the level loop so names is complete, floors first and then
        // ceilings.
        Collect(BuiltInCategory.OST_Floors, false);
        Collect(BuiltInCategory.OST_Ceilings, true);
        // The three numeric arguments are passed through unchanged, and their meaning lies in the
        // rules class.
        return EnterpriseLegacyGeometryRules.AuditFloorCeiling(rows, ceilings, floors, 7.874, 0.984, 0.656);
    }

    /// <summary>
    /// Builds column rows with base and top elevations and beam rows with lengths and end heights,
    /// then passes both to EnterpriseLegacyGeometryRules.AuditStructural.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> AuditStructuralFraming(Document doc)
    {
        var columns = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        var beams = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        // Maps level id to elevation in feet so columns can resolve their base and top levels by
        // id.
        var levelElevations = new System.Collections.Generic.Dictionary<long, double>();

        try
        {
            using var collector = new FilteredElementCollector(doc);
            foreach (Level level in collector.OfClass(typeof(Level)))
            {
                levelElevations[Ids.Val(level.Id)] = level.Elevation;
            }
        }
        catch
        {
        }

        // Both structural and architectural column categories feed the same columns list with the
        // same row layout.
        foreach (var category in new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns })
        {
            try
            {
                using var collector = new FilteredElementCollector(doc);
                foreach (var element in collector.OfCategory(category).WhereElementIsNotElementType())
                {
                    try
                    {
                        var baseLevelId = LegacyParameterId(element, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
                        var topLevelId = LegacyParameterId(element, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                        // A base level that is missing or not found leaves baseElevation at 0.0.
                        // TryGetValue writes the default on a miss.
                        levelElevations.TryGetValue(baseLevelId, out var baseElevation);
                        // A top level that is not found becomes base plus 10 ft. For example, a
                        // base at 12 ft gives a top of 22 ft.
                        if (!levelElevations.TryGetValue(topLevelId, out var topElevation))
                        {
                            topElevation = baseElevation + 10.0;
                        }
                        columns.Add(new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["element_id"] = Ids.Val(element.Id),
                            ["name"] = string.IsNullOrEmpty(element.Name) ? "Column" : element.Name,
                            ["base_elevation_ft"] = baseElevation,
                            ["top_elevation_ft"] = topElevation,
                            ["base_offset_ft"] = LegacyParameterNumber(element, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM) ?? 0.0,
                            ["top_offset_ft"] = LegacyParameterNumber(element, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) ?? 0.0
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        try
        {
            using var collector = new FilteredElementCollector(doc);
            foreach (var element in collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType())
            {
                try
                {
                    // The length comes from the cut length, then the curve length parameter, then
                    // 0. A result of 0 or less is later replaced by the location curve's length.
                    var length = LegacyParameterNumber(element, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH)
                        ?? LegacyParameterNumber(element, BuiltInParameter.CURVE_ELEM_LENGTH)
                        ?? 0.0;
                    double? startZ = null;
                    double? endZ = null;
                    // Only a LocationCurve gives end heights. Point-located or unlocated framing
                    // keeps startZ and endZ as null.
                    using var location = element.Location;
                    if (location is LocationCurve locationCurve)
                    {
                        using var curve = locationCurve.Curve;
                        if (curve != null)
                        {
                            try
                            {
                                var start = curve.GetEndPoint(0);
                                var end = curve.GetEndPoint(1);
                                startZ = start.Z;
                                endZ = end.Z;
                                // For example, with both length parameters absent, length is 0.0
                                // here and becomes curve.Length.
                                if (length <= 0.0)
                                {
                                    length = curve.Length;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    beams.Add(new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["element_id"] = Ids.Val(element.Id),
                        ["name"] = string.IsNullOrEmpty(element.Name) ? "Beam" : element.Name,
                        ["length_ft"] = length,
                        ["start_z_ft"] = startZ,
                        ["end_z_ft"] = endZ
                    });
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // Passes the collected lists with four fixed numeric settings to the structural rules.
        return EnterpriseLegacyGeometryRules.AuditStructural(columns, beams, 3.28084, 0.492, 0.001, 0.0164);
    }

    /// <summary>
    /// Flattens a transform into 12 numbers: origin, then BasisX, BasisY and BasisZ, each as X, Y,
    /// Z. Null or identity transforms return null so their elements keep their coordinates. The
    /// index layout must match the point mapping used in CollectSpatialBoxRecords.
    /// </summary>
    private static double[]? SpatialTransform(Transform? transform)
    {
        if (transform is null || transform.IsIdentity)
        {
            return null;
        }
        try
        {
            var origin = transform.Origin;
            var basisX = transform.BasisX;
            var basisY = transform.BasisY;
            var basisZ = transform.BasisZ;
            return new[]
            {
                origin.X, origin.Y, origin.Z,
                basisX.X, basisX.Y, basisX.Z,
                basisY.X, basisY.Y, basisY.Z,
                basisZ.X, basisZ.Y, basisZ.Z
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collect host and linked-model bounding-box records for spatial clash detection.
    /// <paramref name="maxElements"/> null or non-positive scans everything.
    /// </summary>
    public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> CollectSpatialBoxRecords(
        Document doc,
        int? maxElements = 1500,
        bool includeLinks = true)
    {
        var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        try
        {
            // With no positive limit the scan is unbounded and cap is ignored. Otherwise cap is
            // the per-category element limit.
            var unbounded = maxElements is null || maxElements.Value <= 0;
            var cap = unbounded ? 0 : maxElements!.Value;

            var documents = new System.Collections.Generic.List<(Document Document, double[]? Transform)>();
            // The host document goes first with a null transform. Host elements therefore claim
            // capacity before any link.
            documents.Add((doc, null));
            if (includeLinks)
            {
                // All link instances are gathered before any link document is opened, so a
                // collector failure leaves the list empty and no links are read.
                var links = new System.Collections.Generic.List<RevitLinkInstance>();
                try
                {
                    using var proxyCollector = new FilteredElementCollector(doc);
                    foreach (var proxy in proxyCollector.OfClass(typeof(RevitLinkInstance)))
                    {
                        links.Add((RevitLinkInstance)proxy);
                    }
                }
                catch
                {
                }
                foreach (var link in links)
                {
                    Document? linkDocument;
                    try
                    {
                        linkDocument = link.GetLinkDocument();
                    }
                    catch
                    {
                        linkDocument = null;
                    }
                    // GetLinkDocument gives null for an unloaded link, and that link is skipped.
                    if (linkDocument is null)
                    {
                        continue;
                    }
                    // GetTotalTransform is tried first. GetTransform is used only when that call
                    // throws.
                    Transform? transform = null;
                    try
                    {
                        transform = link.GetTotalTransform();
                    }
                    catch
                    {
                        try
                        {
                            transform = link.GetTransform();
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        // The transform is flattened to numbers before the finally block disposes
                        // it, so only the array outlives the Transform object.
                        documents.Add((linkDocument, SpatialTransform(transform)));
                    }
                    finally
                    {
                        (transform as Autodesk.Revit.DB.APIObject)?.Dispose();
                    }
                }
            }

            var queues = new System.Collections.Generic.List<EnterpriseSpatialClashRules.Queue>();
            // Each SpatialCategories entry names a BuiltInCategory by its enum text. Names that do
            // not parse are skipped.
            foreach (var category in SpatialCategories)
            {
                if (!System.Enum.TryParse<BuiltInCategory>(category.Category, out var builtInCategory))
                {
                    continue;
                }
                var pairs = new System.Collections.Generic.List<(Element Element, double[]? Transform)>();
                // The cap counts elements across all documents for one category. For example, with
                // cap 1500 and 1200 host walls, the links can add at most 300 walls.
                foreach (var (document, transform) in documents)
                {
                    if (!unbounded && pairs.Count >= cap)
                    {
                        break;
                    }
                    try
                    {
                        using var collector = new FilteredElementCollector(document);
                        foreach (var element in collector.OfCategory(builtInCategory).WhereElementIsNotElementType())
                        {
                            pairs.Add((element, transform));
                            if (!unbounded && pairs.Count >= cap)
                            {
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (pairs.Count == 0)
                {
                    continue;
                }
                // The display name comes from the first collected element's category. It falls
                // back to the enum text when that name is null or blank.
                var categoryName = pairs[0].Element.Category?.Name?.Trim() ?? category.Category;
                if (categoryName.Length == 0)
                {
                    categoryName = category.Category;
                }
                // cursor is captured by the delegate. Each call returns the next element's record
                // and returns null once all pairs are used.
                var cursor = 0;
                queues.Add(new EnterpriseSpatialClashRules.Queue(category.Hint, () =>
                {
                    if (cursor >= pairs.Count)
                    {
                        return null;
                    }
                    var (element, transform) = pairs[cursor++];
                    var box = GeometryBox(element);
                    // An element without a geometry box yields an empty dictionary rather than
                    // null, so the queue does not end early.
                    if (box is null)
                    {
                        return new System.Collections.Generic.Dictionary<string, object?>();
                    }
                    var bb = (box.Value.Min, box.Value.Max);
                    if (transform is not null)
                    {
                        // Maps each point as origin + X·BasisX + Y·BasisY + Z·BasisZ. With origin
                        // (10,0,0), BasisX (0,1,0), BasisY (-1,0,0) and BasisZ (0,0,1), the point
                        // (1,2,3) maps to (8,1,3). WorldAxisAabb receives the link-space box and
                        // gives back a world-axis box.
                        bb = EnterpriseSpatialClashRules.WorldAxisAabb(
                            box.Value.Min, box.Value.Max, transform, (p, m) => new XYZ(
                                m[0] + m[3] * p.X + m[6] * p.Y + m[9] * p.Z, m[1] + m[4] * p.X + m[7] * p.Y + m[10] * p.Z, m[2] + m[5] * p.X + m[8] * p.Y + m[11] * p.Z));
                    }
                    return new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["id"] = Ids.Val(element.Id),
                        ["category"] = categoryName,
                        ["min_x"] = bb.Min.X,
                        ["min_y"] = bb.Min.Y,
                        ["min_z"] = bb.Min.Z,
                        ["max_x"] = bb.Max.X,
                        ["max_y"] = bb.Max.Y,
                        ["max_z"] = bb.Max.Z
                    };
                }));
            }
            // Geometry boxes are computed only when a queue's delegate is invoked. Balance
            // receives the queues and the original maxElements and fills rows.
            EnterpriseSpatialClashRules.Balance(queues, maxElements, rows);
        }
        catch
        {
        }
        // A failure anywhere in the try still returns the rows gathered so far, which may be none.
        return rows;
    }

    /// <summary>
    /// The clash audit uses the default limit of 1500, includes links, and passes 0.05 to the rules
    /// unchanged.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> AuditSpatialClashes(Document doc) =>
        EnterpriseSpatialClashRules.Audit(CollectSpatialBoxRecords(doc), 0.05);

    /// <summary>
    /// Returns the ids of views placed on sheets, read from every Viewport. Ids of 0 or less are
    /// ignored. One catch covers the whole loop, so a failure keeps only the ids gathered before
    /// it.
    /// </summary>
    private static System.Collections.Generic.HashSet<long> GovernancePlacedViews(Document doc)
    {
        var placed = new System.Collections.Generic.HashSet<long>();
        try
        {
            using var collector = new FilteredElementCollector(doc);
            foreach (Element element in collector.OfClass(typeof(Viewport)))
            {
                var viewId = Ids.Val(((Viewport)element).ViewId);
                if (viewId > 0L)
                {
                    placed.Add(viewId);
                }
            }
        }
        catch
        {
        }
        return placed;
    }

    /// <summary>
    /// Records which of five categories each eligible view or template hides, and whether the view
    /// sits on a sheet. The placed-view loop here has a catch per viewport. Creating this collector
    /// is not inside a try.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> AuditCategoryVisibility(Document doc)
    {
        var placed = new System.Collections.Generic.HashSet<long>();
        using (var vcol = new FilteredElementCollector(doc))
        {
            foreach (Element element in vcol.OfClass(typeof(Viewport)))
            {
                try
                {
                    var viewId = Ids.Val(((Viewport)element).ViewId);
                    if (viewId > 0L)
                    {
                        placed.Add(viewId);
                    }
                }
                catch
                {
                }
            }
        }

        var promoted = new System.Collections.Generic.List<(string Name, ElementId CategoryId)>();
        // Each category is paired with a fixed display name. A category that Category.GetCategory
        // cannot return is left out of every view's check.
        foreach (var (name, builtIn) in new[]
        {
            ("Walls", BuiltInCategory.OST_Walls),
            ("Doors", BuiltInCategory.OST_Doors),
            ("Windows", BuiltInCategory.OST_Windows),
            ("Rooms", BuiltInCategory.OST_Rooms),
            ("Dimensions", BuiltInCategory.OST_Dimensions)
        })
        {
            try
            {
                var category = Category.GetCategory(doc, builtIn);
                if (category is not null)
                {
                    promoted.Add((name, category.Id));
                }
            }
            catch
            {
            }
        }

        // Templates are checked whatever their view type. Other views are checked only when their
        // type is in this set.
        var eligible = new System.Collections.Generic.HashSet<ViewType>
        {
            ViewType.FloorPlan,
            ViewType.CeilingPlan,
            ViewType.EngineeringPlan,
            ViewType.AreaPlan,
            ViewType.Section,
            ViewType.Elevation,
            ViewType.Detail,
            ViewType.ThreeD
        };

        var entries = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        using (var viewCollector = new FilteredElementCollector(doc))
        {
            foreach (Element element in viewCollector.OfClass(typeof(View)))
            {
                try
                {
                    var view = (View)element;
                    if (view.IsTemplate || eligible.Contains(view.ViewType))
                    {
                        var viewId = Ids.Val(view.Id);
                        var templateId = Ids.Val(view.ViewTemplateId);
                        var hidden = new System.Collections.Generic.List<string>();
                        foreach (var (name, categoryId) in promoted)
                        {
                            try
                            {
                                // A category counts as hidden only when the view allows hiding it
                                // and reports it hidden. A throw for one category skips just that
                                // category.
                                if (view.CanCategoryBeHidden(categoryId) && view.GetCategoryHidden(categoryId))
                                {
                                    hidden.Add(name);
                                }
                            }
                            catch
                            {
                            }
                        }
                        // template_id is stored as null when the view's template id is not
                        // positive.
                        entries.Add(new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["view_id"] = viewId,
                            ["view_name"] = string.IsNullOrEmpty(view.Name) ? "View" : view.Name,
                            ["view_type"] = view.ViewType.ToString(),
                            ["is_template"] = view.IsTemplate,
                            ["template_id"] = templateId > 0 ? templateId : null,
                            ["is_on_sheet"] = placed.Contains(viewId),
                            ["hidden_categories"] = hidden
                        });
                    }
                }
                catch
                {
                }
            }
        }

        // The entries, a null second argument and 35 go to the visibility rules. The cleanup
        // preset is added to the returned report afterward.
        var report = EnterpriseViewGovernanceRules.AuditVisibility(entries, null, 35);
        report["recommended_preset"] = EnterpriseViewGovernanceRules.CleanupPreset("clean_architectural");
        return report;
    }

    /// <summary>
    /// Lists non-template plan, section and elevation views with scale, sheet placement and crop
    /// settings for EnterpriseViewGovernanceRules.AuditCropScale.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> AuditViewCropScale(Document doc)
    {
        var placed = GovernancePlacedViews(doc);
        var entries = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        // These names are matched as substrings of the ViewType text, so a type such as ThreeD or
        // Detail is left out.
        string[] crop = { "FloorPlan", "CeilingPlan", "Section", "Elevation", "AreaPlan", "EngineeringPlan" };
        try
        {
            using var collector = new FilteredElementCollector(doc);
            foreach (Element element in collector.OfClass(typeof(View)))
            {
                try
                {
                    var view = (View)element;
                    if (view.IsTemplate)
                    {
                        continue;
                    }
                    var viewType = view.ViewType.ToString();
                    if (!System.Linq.Enumerable.Any(crop, part => viewType.Contains(part)))
                    {
                        continue;
                    }
                    var viewId = Ids.Val(view.Id);
                    var scale = view.Scale;
                    // A scale of 0 is recorded as 100 so the rules always see a positive scale.
                    if (scale == 0)
                    {
                        scale = 100;
                    }
                    bool? annotationCrop = null;
                    using var annotation = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                    if (annotation is not null && annotation.HasValue)
                    {
                        // Annotation crop stays null when the parameter is missing or empty.
                        // Otherwise it is true only for the integer value 1.
                        annotationCrop = annotation.AsInteger() == 1;
                    }
                    entries.Add(new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["view_id"] = viewId,
                        ["name"] = string.IsNullOrEmpty(view.Name) ? "View" : view.Name,
                        ["view_type"] = viewType,
                        ["scale"] = scale,
                        ["is_placed_on_sheet"] = placed.Contains(viewId),
                        ["crop_box_active"] = view.CropBoxActive,
                        ["crop_box_visible"] = view.CropBoxVisible,
                        ["annotation_crop_active"] = annotationCrop
                    });
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        // A collector failure yields an empty entries list, which is still passed to the rules.
        return EnterpriseViewGovernanceRules.AuditCropScale(entries);
    }
}
