/*
 * Turns MEP runs into wall openings. Settings are kept in one user-config section over built-in
 * defaults. ExecuteWallOpenings runs a fixed pipeline: collect the filtered straight walls, then
 * gather source elements from the host model and from each selected loaded link, each paired with
 * the transform that maps it into host coordinates. It then finds where each source's run crosses
 * each wall's location plane and sizes every crossing through WallOpeningRules. Next it groups and
 * filters the crossings per wall and gives each kept group a mark seeded from the marks already in
 * the model. Finally it creates all of them in one transaction. The report, stamping and export
 * methods hand the resulting summary to PenetrationAuditService, PenetrationReportRules and
 * WallOpeningRules.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.WallOpeningByElements;

/// <summary>
/// The Revit side of Wall Opening By Elements: settings, host walls and MEP sources (host model
/// and loaded links), the clash of each source's run with each wall's centre plane, and the
/// openings or sleeves cut there; the audit, stamping, report and exports go through the rule
/// classes beside it.
/// </summary>
public static class WallOpeningService
{
    /// <summary>
    /// The sleeve symbol is found by comparing each family's name to this text, ignoring case; the
    /// report shows it with ".rfa" appended.
    /// </summary>
    public const string SleeveFamilyName = "B3060_Wall Penetration Opening";
    /// <summary>
    /// LoadSettings and SaveSettings both read and write this one config section.
    /// </summary>
    private const string SettingsSection = "wall_openings";
    /// <summary>
    /// Revit lengths are in feet; sizes go to the rules in mm and come back divided by this, e.g. a
    /// 0.5 ft pipe diameter becomes 152.4 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Holds one link instance as listed in the report; LinkDocument is null when the link is not
    /// loaded, and IsLoaded mirrors that.
    /// </summary>
    public sealed class LinkSourceInfo
    {
        public string Name { get; init; } = string.Empty;
        public bool IsLoaded { get; init; }
        public long LinkInstanceId { get; init; }
        public Document LinkDocument { get; init; }
    }

    /// <summary>One opening to cut: its centre on the wall's centre plane and its size (ft).</summary>
    public sealed class WallOpeningHit
    {
        public Wall HostWall { get; init; }
        public long WallId { get; init; }
        /// <summary>
        /// For a raw crossing this is the point on the wall's location plane; for a planned opening
        /// it is rebuilt from the centre of the merged rectangle.
        /// </summary>
        public XYZ Center { get; set; }
        /// <summary>
        /// The normalized direction of the wall's location line; it projects points to their
        /// position along the wall and lays out native opening corners.
        /// </summary>
        public XYZ WallAxis { get; init; }
        /// <summary>
        /// Measured along WallAxis, while HeightFt is vertical; both already include clearances,
        /// minimum size and rounding.
        /// </summary>
        public double WidthFt { get; set; }
        public double HeightFt { get; set; }
        /// <summary>
        /// This stays empty on raw crossings; only planned openings get a mark from the allocator.
        /// </summary>
        public string AssignedMark { get; set; } = string.Empty;
        /// <summary>
        /// The letter comes from SourceCategories; it is "X" when the category is not listed or
        /// when a merged group mixes disciplines.
        /// </summary>
        internal string Discipline = "X";
    }

    // Settings key -> category, and the discipline letter of its openings' marks.
    private static readonly (string Key, BuiltInCategory Category, string Discipline)[] SourceCategories =
    {
        ("Pipes", BuiltInCategory.OST_PipeCurves, "P"),
        ("Ducts", BuiltInCategory.OST_DuctCurves, "M"),
        ("CableTrays", BuiltInCategory.OST_CableTray, "E"),
        ("Conduits", BuiltInCategory.OST_Conduit, "E"),
        ("DuctAccessories", BuiltInCategory.OST_DuctAccessory, "M"),
        ("StructuralFraming", BuiltInCategory.OST_StructuralFraming, "X"),
    };

    // ---------------------------------------------------------------- settings

    private static Dictionary<string, object> Defaults() => new(StringComparer.Ordinal)
    {
        ["links"] = new List<long>(),
        ["include_host_mep"] = true,
        ["mep_categories"] = new List<string> { "Pipes", "Ducts", "CableTrays", "DuctAccessories" },
        ["selected_wall_types"] = new List<string>(),
        ["opening_method"] = "Family",
        ["clearance_top_mm"] = 25.0,
        ["clearance_bottom_mm"] = 25.0,
        ["clearance_left_mm"] = 25.0,
        ["clearance_right_mm"] = 25.0,
        ["min_size_mm"] = 50.0,
        ["round_up_mm"] = 10.0,
        ["batch_size"] = 50,
        ["skip_curtain"] = true,
        ["skip_structural"] = false,
        ["only_structural"] = false,
        ["only_exterior"] = false,
        ["only_interior"] = false,
        ["limit_to_active_view"] = false,
        ["skip_existing"] = true,
        ["preview_only"] = false,
        ["merge_clusters"] = true,
        ["group_openings"] = true,
    };

    /// <summary>The saved settings over the defaults, with the lists in their typed form.</summary>
    public static Dictionary<string, object> LoadSettings()
    {
        // The stored section is read with the defaults as fallback, so a missing setting takes its
        // default value.
        var stored = UserConfig.GetUserConfig(SettingsSection, Defaults());
        // The entries are copied into a new dictionary with an ordinal comparer, so retyping the
        // lists below leaves the dictionary from UserConfig unchanged.
        var options = new Dictionary<string, object>(stored, StringComparer.Ordinal);
        // Link ids become positive, distinct longs; a value that is not a list gives an empty
        // list.
        options["links"] = Longs(options, "links");
        options["mep_categories"] = WallOpeningRules.NormalizeMepCategoryKeys(options["mep_categories"]);
        // Wall type names are trimmed and blanks dropped; the match later is exact and
        // case-sensitive.
        options["selected_wall_types"] = Strings(options, "selected_wall_types");
        return options;
    }

    // Only the known setting keys are saved, so payload-only keys never reach the config.
    public static void SaveSettings(IDictionary<string, object> options)
    {
        // Because saving starts from Defaults, every known key is written, and a missing or null
        // option keeps its default.
        var values = Defaults();
        // The key list is copied first so the loop can assign into values while walking the keys.
        foreach (var key in values.Keys.ToList())
            if (options != null && options.TryGetValue(key, out var value) && value != null) values[key] = value;
        UserConfig.SaveUserConfig(SettingsSection, values);
    }

    /// <summary>
    /// A real bool is returned as is. Text reads false only when empty, "0" or "false" in any case,
    /// so "no" reads true. A missing or null value gives the fallback.
    /// </summary>
    private static bool Flag(IDictionary<string, object> o, string key, bool fallback)
    {
        if (o == null || !o.TryGetValue(key, out var v) || v == null) return fallback;
        if (v is bool b) return b;
        string s = TurkishText.ToUnicode(v).Trim();
        return s.Length > 0 && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bools and null give the fallback; text that does not parse with the invariant culture, such
    /// as "25,5", also gives the fallback, as do NaN and infinity.
    /// </summary>
    private static double Number(IDictionary<string, object> o, string key, double fallback)
    {
        if (o == null || !o.TryGetValue(key, out var v) || v == null || v is bool) return fallback;
        return double.TryParse(TurkishText.ToUnicode(v).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && !double.IsNaN(d) && !double.IsInfinity(d) ? d : fallback;
    }

    /// <summary>
    /// A plain string is refused even though it is enumerable, so a single name is never split into
    /// characters.
    /// </summary>
    private static List<string> Strings(IDictionary<string, object> o, string key) =>
        o != null && o.TryGetValue(key, out var v) && v is IEnumerable items && v is not string
            ? items.Cast<object>().Select(x => TurkishText.ToUnicode(x).Trim()).Where(x => x.Length > 0).ToList()
            : new List<string>();

    /// <summary>
    /// Values that read as zero or less are dropped, and duplicates are removed with the first
    /// occurrence's order kept.
    /// </summary>
    private static List<long> Longs(IDictionary<string, object> o, string key) =>
        o != null && o.TryGetValue(key, out var v) && v is IEnumerable items && v is not string
            ? items.Cast<object>().Select(x => Ids.SafeValue(x, 0L)).Where(x => x > 0).Distinct().ToList()
            : new List<long>();

    // ---------------------------------------------------------------- model reads

    public static List<LinkSourceInfo> GetAllLinks(Document doc)
    {
        using var collector = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
        // GetLinkDocument returns null for an unloaded link, which is how IsLoaded is set; sorting
        // by name and then by id keeps links that share a name in a stable order.
        return collector.Cast<RevitLinkInstance>().Select(link =>
        {
            Document linked = link.GetLinkDocument();
            return new LinkSourceInfo { Name = link.Name, IsLoaded = linked != null, LinkInstanceId = Ids.Value(link.Id), LinkDocument = linked };
        }).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.LinkInstanceId).ToList();
    }

    public static List<WallType> GetDocumentWallTypes(Document doc)
    {
        using var collector = new FilteredElementCollector(doc).OfClass(typeof(WallType));
        return collector.Cast<WallType>().OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Straight walls that pass the filters: wall type names (none named = every type), curtain,
    /// structural, exterior/interior function, and the active view when asked.
    /// </summary>
    public static List<Wall> CollectFilteredHostWalls(Document doc, IDictionary<string, object> options)
    {
        // The set is ordinal, so a saved type name must match the wall type's name exactly, case
        // included.
        var types = new HashSet<string>(Strings(options, "selected_wall_types"), StringComparer.Ordinal);
        // An empty selection or a "*" entry means every wall type passes.
        bool anyType = types.Count == 0 || types.Contains("*");
        // The view limit applies only when there is an active view; without one the whole document
        // is searched.
        bool limitView = Flag(options, "limit_to_active_view", false) && doc.ActiveView != null;
        using var collector = limitView ? new FilteredElementCollector(doc, doc.ActiveView.Id) : new FilteredElementCollector(doc);
        var walls = new List<Wall>();
        foreach (Wall wall in collector.OfClass(typeof(Wall)).Cast<Wall>())
        {
            // Only walls whose location is a straight Line pass. TryCross, ExistingRect and the
            // planning loop cast the location to Line and rely on this.
            if (wall.Location is not LocationCurve { Curve: Line }) continue;
            WallType type = wall.WallType;
            // A wall with no type has an empty type name, so it passes only when every type is
            // allowed.
            if (!anyType && !types.Contains(type?.Name ?? string.Empty)) continue;
            if (Flag(options, "skip_curtain", true) && type?.Kind == WallKind.Curtain) continue;
            // A wall that lacks the structural parameter counts as non-structural.
            bool structural = (wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() ?? 0) != 0;
            if (Flag(options, "skip_structural", false) && structural) continue;
            // With both skip_structural and only_structural set, no wall passes.
            if (Flag(options, "only_structural", false) && !structural) continue;
            if (Flag(options, "only_exterior", false) && type?.Function != WallFunction.Exterior) continue;
            // With both only_exterior and only_interior set, no wall passes; a wall with no type
            // fails either test.
            if (Flag(options, "only_interior", false) && type?.Function != WallFunction.Interior) continue;
            walls.Add(wall);
        }
        // Sorting by id fixes the order in which walls are tested and in which marks are later
        // handed out.
        return walls.OrderBy(w => Ids.Value(w.Id)).ToList();
    }

    /// <summary>The model elements of the named source categories (settings keys such as "Pipes").</summary>
    public static List<Element> CollectLinkElementsByCategories(Document doc, IEnumerable<string> categories, Func<bool> isCancelled = null)
    {
        // Keys match SourceCategories ignoring case; unknown keys are ignored, and categories are
        // read in SourceCategories' order, not the caller's.
        var keys = new HashSet<string>(categories ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var elements = new List<Element>();
        if (doc == null) return elements;
        foreach (var source in SourceCategories.Where(c => keys.Contains(c.Key)))
        {
            // Cancellation is checked once per category, before its collector runs.
            if (isCancelled?.Invoke() == true) throw new OperationCanceledException("Source collection was cancelled.");
            // Only instances are taken; element types of the category are excluded.
            using var collector = new FilteredElementCollector(doc).OfCategory(source.Category).WhereElementIsNotElementType();
            elements.AddRange(collector.ToElements());
        }
        return elements;
    }

    // ---------------------------------------------------------------- clash and creation

    private static double FirstLength(Element element, params string[] names)
    {
        // The first named parameter that is a positive double wins, in feet; for example "Outside
        // Diameter" is used before "Diameter". Zero means none was found.
        foreach (var name in names)
        {
            Parameter p = element.LookupParameter(name);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
        }
        return 0;
    }

    /// <summary>
    /// The run of a source (ft, in host coordinates) and its cross-section: a line location with
    /// its diameter or width × height, else the bounding box's longer horizontal axis and its
    /// other two extents.
    /// </summary>
    private static bool TrySourceRun(Element element, Transform transform, out XYZ a, out XYZ b, out double width, out double height)
    {
        a = b = null;
        width = height = 0;
        // A straight location gives the run directly; its endpoints are mapped into host
        // coordinates with the link's transform, or the identity for host elements.
        if (element.Location is LocationCurve { Curve: Line line })
        {
            a = transform.OfPoint(line.GetEndPoint(0));
            b = transform.OfPoint(line.GetEndPoint(1));
            // A round section uses its diameter for both sides; otherwise Width and Height are
            // used, and a source missing either is rejected.
            double diameter = FirstLength(element, "Outside Diameter", "Diameter");
            width = diameter > 0 ? diameter : FirstLength(element, "Width");
            height = diameter > 0 ? diameter : FirstLength(element, "Height");
            return width > 0 && height > 0;
        }
        // Without a straight location the model bounding box (null view) stands in for the run; an
        // element without one is rejected.
        BoundingBoxXYZ box = element.get_BoundingBox(null);
        if (box == null) return false;
        // After a transform min and max may swap, so the extents use absolute values and the ends
        // use Min and Max.
        XYZ min = transform.OfPoint(box.Min), max = transform.OfPoint(box.Max);
        double dx = Math.Abs(max.X - min.X), dy = Math.Abs(max.Y - min.Y), zMid = (min.Z + max.Z) / 2;
        // The run goes along the longer horizontal extent through the box centre at mid height.
        // For example, a box 2 ft in X and 0.5 ft in Y runs along X, with width 0.5 ft and height
        // equal to its Z extent.
        a = dx >= dy ? new XYZ(Math.Min(min.X, max.X), (min.Y + max.Y) / 2, zMid) : new XYZ((min.X + max.X) / 2, Math.Min(min.Y, max.Y), zMid);
        b = dx >= dy ? new XYZ(Math.Max(min.X, max.X), (min.Y + max.Y) / 2, zMid) : new XYZ((min.X + max.X) / 2, Math.Max(min.Y, max.Y), zMid);
        width = dx >= dy ? dy : dx;
        height = Math.Abs(max.Z - min.Z);
        // A box with no width, no height or zero length along its run is rejected.
        return width > 0 && height > 0 && !a.IsAlmostEqualTo(b);
    }

    /// <summary>
    /// Where the run crosses the wall's centre plane inside the wall's length and height, as the
    /// point and its position along the wall (ft); false when the run stays on one side or is
    /// parallel.
    /// </summary>
    private static bool TryCross(Wall wall, XYZ a, XYZ b, out XYZ point, out double along)
    {
        point = null;
        along = 0;
        var line = (Line)((LocationCurve)wall.Location).Curve;
        // normal is the axis turned a quarter turn in plan, so the plane holds the location line
        // and the vertical.
        XYZ p0 = line.GetEndPoint(0), axis = line.Direction.Normalize(), normal = new XYZ(-axis.Y, axis.X, 0);
        // These are the signed distances of the two run ends from that plane.
        double da = (a - p0).DotProduct(normal), db = (b - p0).DotProduct(normal);
        // Ends on the same side give a positive product. Nearly equal distances mean the run is
        // parallel to the plane. An end lying exactly on the plane still passes.
        if (da * db > 0 || Math.Abs(da - db) < 1e-9) return false;
        // Linear interpolation: with da = 2 and db = -1 the point lies 2/3 of the way from a to b.
        XYZ p = a + (b - a) * (da / (da - db));
        along = (p - p0).DotProduct(axis);
        var bounds = OpeningRetention.WorldBounds(wall);
        // The crossing must fall between the wall's start and end along the line, and inside the
        // wall's world bounding box in Z.
        if (along < 0 || along > line.Length || p.Z < bounds.MinZ || p.Z > bounds.MaxZ) return false;
        point = p;
        return true;
    }

    // The (along, z) rectangle of an opening element already on the wall.
    private static (double Left, double Bottom, double Right, double Top) ExistingRect(Element element, Wall wall)
    {
        var line = (Line)((LocationCurve)wall.Location).Curve;
        XYZ p0 = line.GetEndPoint(0), axis = line.Direction.Normalize();
        var b = OpeningRetention.WorldBounds(element);
        // Both plan corners of the element's world box are projected onto the wall axis from the
        // wall start; Min/Max order them into left and right.
        double u1 = (new XYZ(b.MinX, b.MinY, 0) - new XYZ(p0.X, p0.Y, 0)).DotProduct(axis), u2 = (new XYZ(b.MaxX, b.MaxY, 0) - new XYZ(p0.X, p0.Y, 0)).DotProduct(axis);
        return (Math.Min(u1, u2), b.MinZ, Math.Max(u1, u2), b.MaxZ);
    }

    /// <summary>
    /// Finds each source's crossings with the filtered walls, sizes the openings (clearances,
    /// minimum size, round-up), merges touching ones on a wall when asked, skips those an existing
    /// opening already covers, and cuts the rest (native openings or the sleeve family) in one
    /// transaction: committed, or rolled back in preview. Returns the penetration summary with the
    /// run's counts.
    /// </summary>
    public static Dictionary<string, object> ExecuteWallOpenings(Document doc, IDictionary<string, object> options, Action<int, int, string> progress = null, Func<bool> isCancelled = null)
    {
        // The local helper throws when cancellation is asked for. It is checked per source and per
        // planned opening, and the transaction's catch rolls back and rethrows.
        void Cancel() { if (isCancelled?.Invoke() == true) throw new OperationCanceledException("Wall opening run was cancelled."); }
        bool preview = Flag(options, "preview_only", false);
        // Only a method that normalizes to "Native" cuts native openings; any other value places
        // the sleeve family.
        bool native = WallOpeningRules.NormalizeOpeningMethod(options != null && options.TryGetValue("opening_method", out var m) ? m : "Family") == "Native";
        progress?.Invoke(5, 100, "Hedef duvarlar toplanıyor...");
        var walls = CollectFilteredHostWalls(doc, options);
        // A missing category setting is normalized from null, so the rules' own default list
        // applies.
        var categories = options != null && options.TryGetValue("mep_categories", out var mc) ? WallOpeningRules.NormalizeMepCategoryKeys(mc) : WallOpeningRules.NormalizeMepCategoryKeys(null);

        var sources = new List<(Element Element, Transform Transform)>();
        // Host elements need no mapping, so they are paired with the identity transform.
        if (Flag(options, "include_host_mep", true))
            sources.AddRange(CollectLinkElementsByCategories(doc, categories, isCancelled).Select(e => (e, Transform.Identity)));
        var linkIds = new HashSet<long>(Longs(options, "links"));
        using (var linkCollector = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
        {
            foreach (RevitLinkInstance link in linkCollector.Cast<RevitLinkInstance>().Where(l => linkIds.Contains(Ids.Value(l.Id))))
            {
                // A selected link that is not loaded stops the whole run here, before any element
                // is created.
                Document linked = link.GetLinkDocument() ?? throw new InvalidOperationException("Selected link is unloaded: " + link.Name);
                // The link's total transform maps its coordinates into the host, so all later
                // geometry works in host space.
                sources.AddRange(CollectLinkElementsByCategories(linked, categories, isCancelled).Select(e => (e, link.GetTotalTransform())));
            }
        }

        progress?.Invoke(20, 100, "Duvar–MEP kesişimleri hesaplanıyor...");
        // Crossings are grouped by host wall id for merging and skipping.
        var hitsByWall = new Dictionary<long, List<WallOpeningHit>>();
        foreach (var (element, transform) in sources)
        {
            Cancel();
            // A source without a usable run is passed over without being counted as failed.
            if (!TrySourceRun(element, transform, out XYZ a, out XYZ b, out double w, out double h)) continue;
            // Built-in category ids hold the enum's value. An unmatched category yields a default
            // tuple with a null Discipline, which becomes "X".
            string discipline = SourceCategories.FirstOrDefault(c => element.Category != null && Ids.SignedValue(element.Category.Id) == (long)c.Category).Discipline ?? "X";
            // Every source is tested against every wall, so the work grows with sources times
            // walls.
            foreach (Wall wall in walls)
            {
                if (!TryCross(wall, a, b, out XYZ point, out _)) continue;
                // Source sizes go in as mm. The fallbacks here match the defaults: 25 mm
                // clearances, 50 mm minimum and 10 mm rounding.
                var size = WallOpeningRules.CalculateMepOpeningSizesMm(w * MmPerFoot, h * MmPerFoot, 0,
                    Number(options, "clearance_left_mm", 25), Number(options, "clearance_right_mm", 25), Number(options, "clearance_top_mm", 25),
                    Number(options, "clearance_bottom_mm", 25), Number(options, "min_size_mm", 50), Number(options, "round_up_mm", 10));
                var line = (Line)((LocationCurve)wall.Location).Curve;
                long wallId = Ids.Value(wall.Id);
                if (!hitsByWall.TryGetValue(wallId, out var list)) hitsByWall[wallId] = list = new List<WallOpeningHit>();
                list.Add(new WallOpeningHit
                {
                    HostWall = wall, WallId = wallId, Center = point, WallAxis = line.Direction.Normalize(),
                    WidthFt = size.WidthMm / MmPerFoot, HeightFt = size.HeightMm / MmPerFoot, Discipline = discipline,
                });
            }
        }

        // merge_clusters decides when set; group_openings is only its fallback, and merging is on
        // when neither is set.
        bool merge = Flag(options, "merge_clusters", Flag(options, "group_openings", true));
        bool skipExisting = Flag(options, "skip_existing", true);
        // Existing openings are all native Opening elements plus the family instances
        // PenetrationAuditService counts as penetrations.
        var existing = new List<Element>();
        using (var openings = new FilteredElementCollector(doc).OfClass(typeof(Opening))) existing.AddRange(openings.ToElements());
        using (var instances = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
            existing.AddRange(instances.Cast<FamilyInstance>().Where(PenetrationAuditService.IsPenetration));
        // The allocator is seeded with the marks already in use, so new marks avoid them; an
        // element with no mark contributes an empty string.
        var allocator = new OpeningMarkAllocator(existing.Select(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty));

        var planned = new List<WallOpeningHit>();
        int skipped = 0;
        // Walls are taken in ascending id order, so marks are handed out in a repeatable order.
        foreach (var (wallId, hits) in hitsByWall.OrderBy(kv => kv.Key))
        {
            // Every hit in the list shares this wall, so the first hit's wall and axis serve for
            // the whole group.
            Wall wall = hits[0].HostWall;
            XYZ p0 = ((LocationCurve)wall.Location).Curve.GetEndPoint(0), axis = hits[0].WallAxis;
            double Along(XYZ p) => (p - p0).DotProduct(axis);
            var rects = hits.Select(hit => WallOpeningRules.Rectangle(Along(hit.Center), hit.Center.Z, hit.WidthFt, hit.HeightFt)).ToList();
            // Without merging, each rectangle becomes its own group that points back to its one
            // input hit.
            var groups = merge
                ? WallOpeningRules.MergeRectangles(rects)
                : rects.Select((r, i) => (Rect: r, InputIndexes: new List<int> { i })).ToList();
            // Only existing elements hosted on this wall, through Opening.Host or
            // FamilyInstance.Host, count as covering it.
            var covering = existing.Where(e => (e is Opening o ? o.Host : (e as FamilyInstance)?.Host)?.Id == wall.Id).Select(e => ExistingRect(e, wall)).ToList();
            foreach (var group in groups)
            {
                var r = group.Rect;
                // A group is skipped only when one existing rectangle contains it (1e-6 ft
                // tolerance); partial overlap is still cut. The skipped count counts groups, not
                // sources.
                if (skipExisting && covering.Any(c => WallOpeningRules.Contains(c, r, 1e-6))) { skipped++; continue; }
                // The centre comes from the merged rectangle. The offset across the wall is taken
                // from the first member's crossing point, which lies on the location plane, so it
                // stays near zero.
                double cu = (r.Left + r.Right) / 2, cz = (r.Bottom + r.Top) / 2, plane = (hits[group.InputIndexes[0]].Center - p0).DotProduct(new XYZ(-axis.Y, axis.X, 0));
                var disciplines = group.InputIndexes.Select(i => hits[i].Discipline).Distinct().ToList();
                var hit = new WallOpeningHit
                {
                    HostWall = wall, WallId = wallId, WallAxis = axis, WidthFt = r.Right - r.Left, HeightFt = r.Top - r.Bottom,
                    Center = new XYZ(p0.X, p0.Y, 0) + axis * cu + new XYZ(-axis.Y, axis.X, 0) * plane + XYZ.BasisZ * cz,
                    Discipline = disciplines.Count == 1 ? disciplines[0] : "X",
                };
                // Marks are given out during planning, in preview too, so a creation that later
                // fails leaves its mark unused.
                hit.AssignedMark = allocator.Allocate(hit.Discipline);
                planned.Add(hit);
            }
        }

        FamilySymbol symbol = null;
        // The sleeve symbol is looked up only in family mode with work to do; a missing family
        // throws before the transaction starts, so nothing is created.
        if (!native && planned.Count > 0)
        {
            using var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
            symbol = symbols.Cast<FamilySymbol>().FirstOrDefault(s => string.Equals(s.Family?.Name, SleeveFamilyName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The sleeve family '{SleeveFamilyName}' is not loaded; load it or use native openings.");
        }

        progress?.Invoke(45, 100, preview ? "Açıklıklar deneniyor (Dry-Run)..." : "Duvar açıklıkları oluşturuluyor...");
        int created = 0, failed = 0;
        // The unique ids of new elements pick this run's records out of the full audit below.
        var createdUids = new HashSet<string>(StringComparer.Ordinal);
        var createdRecords = new List<Dictionary<string, object>>();
        var retention = new OpeningRetention(doc);
        using (var tx = new Transaction(doc, "Veltavex: Wall Openings By Elements"))
        {
            tx.Start();
            try
            {
                // Activating the symbol changes the document, so it happens inside the transaction
                // and before the first placement.
                if (symbol != null && !symbol.IsActive) symbol.Activate();
                for (int i = 0; i < planned.Count; i++)
                {
                    Cancel();
                    var hit = planned[i];
                    Element made = null;
                    try
                    {
                        if (native)
                        {
                            // The two opposite corners sit half the width along the wall axis and
                            // half the height vertically from the centre.
                            XYZ half = hit.WallAxis * (hit.WidthFt / 2) + XYZ.BasisZ * (hit.HeightFt / 2);
                            made = doc.Create.NewOpening(hit.HostWall, hit.Center - half, hit.Center + half);
                            made.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(hit.AssignedMark);
                        }
                        else
                        {
                            // The sleeve is hosted on the wall at the planned centre; the level is
                            // the wall's own, or null when that element is not a Level.
                            var instance = doc.Create.NewFamilyInstance(hit.Center, symbol, hit.HostWall, doc.GetElement(hit.HostWall.LevelId) as Level, StructuralType.NonStructural);
                            made = instance;
                            OpeningRetention.SetSleeve(instance, hit);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        // A failed placement is counted, any partly made element is deleted, and
                        // the loop goes on; a cancellation is rethrown instead.
                        failed++;
                        if (made != null && made.IsValidObject) doc.Delete(made.Id);
                        continue;
                    }
                    // The cut is recorded as placed; the check before commit compares every one with it.
                    retention.Record(made, hit, !native);
                    createdUids.Add(made.UniqueId);
                    created++;
                    // Progress runs from 45 to 85; for example, with 3 planned, the first gives 45
                    // + round(13.3) = 58.
                    progress?.Invoke(45 + (int)Math.Round(40.0 * (i + 1) / Math.Max(1, planned.Count)), 100, $"Açıklık {i + 1}/{planned.Count}");
                }
                // Regenerating first lets the retention check and the audit read the new elements'
                // geometry and parameters.
                doc.Regenerate();
                retention.Validate();
                // Records are copied before a preview rollback removes the elements they describe,
                // and only those created in this run are kept.
                createdRecords = PenetrationAuditService.Collect(doc, isCancelled).Where(r => createdUids.Contains((string)r["element_uid"])).Select(r => new Dictionary<string, object>(r)).ToList();
                if (preview) tx.RollBack(); else tx.Commit();
            }
            catch
            {
                // Any exception, cancellation included, undoes every cut in this transaction
                // before it propagates.
                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                throw;
            }
        }

        progress?.Invoke(90, 100, "Boşluk özeti hazırlanıyor...");
        // A preview reports only the captured new records. A committed run re-audits the whole
        // model, so its records include penetrations that were there before.
        Dictionary<string, object> summary = preview ? BuildPenetrationSummary(createdRecords) : AuditExistingPenetrations(doc, null, isCancelled);
        summary["is_preview"] = preview;
        // Exactly one of previewed_count and created_count carries the number placed, chosen by
        // the preview flag.
        summary["previewed_count"] = preview ? created : 0;
        summary["created_count"] = preview ? 0 : created;
        summary["skipped_existing_count"] = skipped;
        summary["failed_count"] = failed;
        summary["host_wall_count"] = walls.Count;
        // This counts every collected source element, including those that gave no run.
        summary["source_count"] = sources.Count;
        return summary;
    }

    // ---------------------------------------------------------------- audit, stamping, report

    public static Dictionary<string, object> AuditExistingPenetrations(Document doc, Action<int, int, string> progress = null, Func<bool> isCancelled = null) =>
        PenetrationAuditService.Audit(doc, progress, isCancelled);

    /// <summary>
    /// Delegates entirely to PenetrationAuditService; PreviewStamp and Stamp take the same
    /// arguments.
    /// </summary>
    public static Dictionary<string, object> PreviewStampPenetrationBuildersWorkMarks(Document doc, Action<int, int, string> progress = null, Func<bool> isCancelled = null) =>
        PenetrationAuditService.PreviewStamp(doc, progress, isCancelled);

    public static int StampPenetrationBuildersWorkMarks(Document doc, Action<int, int, string> progress = null, Func<bool> isCancelled = null) =>
        PenetrationAuditService.Stamp(doc, progress, isCancelled);

    /// <summary>
    /// The records with their builder's-work mark, fire-stop system and lintel need, and the
    /// counts: every penetration needs a fire-stop; lintels as classified.
    /// </summary>
    public static Dictionary<string, object> BuildPenetrationSummary(IEnumerable<IDictionary<string, object>> source)
    {
        // Null records are dropped, and each record is copied so the keys added below never change
        // the caller's dictionaries.
        var records = (source ?? Enumerable.Empty<IDictionary<string, object>>()).Where(r => r != null)
            .Select(r => new Dictionary<string, object>(r, StringComparer.Ordinal)).ToList();
        // The rules are given the "BWK" prefix for builder's-work marks and index their results by
        // opening id text.
        var classified = WallOpeningRules.ClassifyPenetrationFirestopAndLintelRequirements(records, "BWK");
        var byId = (Dictionary<string, object>)classified["by_opening_id"];
        double area = 0;
        foreach (var record in records)
        {
            // A record with no id, or one the rules did not classify, gets no extra keys and adds
            // no area.
            if (!record.TryGetValue("opening_id", out var id) || id == null || !byId.TryGetValue(TurkishText.ToUnicode(id, true), out var raw)) continue;
            var info = (Dictionary<string, object>)raw;
            record["bwk_mark"] = info["builders_work_mark"];
            record["firestop_system"] = info["firestop_system"];
            record["lintel_requirement"] = info["lintel_requirement"];
            // The total area adds up the classified area of matched records only.
            area += Convert.ToDouble(info["area_m2"], CultureInfo.InvariantCulture);
        }
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["records"] = records,
            ["total_penetrations"] = records.Count,
            ["firestop_required_count"] = records.Count(r => r.ContainsKey("firestop_system")),
            ["lintel_required_count"] = classified["lintel_or_rebar_count"],
            ["total_opening_area_m2"] = PyText.Round(area, 4),
            ["is_preview"] = false,
            ["previewed_count"] = 0,
            ["created_count"] = 0,
            ["skipped_existing_count"] = 0,
            ["failed_count"] = 0,
        };
    }

    /// <summary>The studio page: the penetration report with the settings' sources and filters, and the studio overlay.</summary>
    public static string RenderPenetrationHtmlReport(Document doc, IDictionary<string, object> summary, string lang, IDictionary<string, object> options = null, IDictionary<string, object> uiState = null)
    {
        // Without options, the saved settings drive the report's filters.
        var opts = options ?? LoadSettings();
        var links = GetAllLinks(doc);
        // The label includes the instance id so links with the same name stay distinct.
        string Identity(LinkSourceInfo l) => l.Name + " [ID " + l.LinkInstanceId.ToString(CultureInfo.InvariantCulture) + "]";
        var linkIds = new HashSet<long>(Longs(opts, "links"));
        // Wall type names are deduplicated; an empty selection or "*" is shown as all of them
        // selected.
        var typeNames = GetDocumentWallTypes(doc).Select(t => t.Name).Distinct(StringComparer.Ordinal).ToList();
        var selectedTypes = Strings(opts, "selected_wall_types");
        var categories = WallOpeningRules.NormalizeMepCategoryKeys(opts.TryGetValue("mep_categories", out var mc) ? mc : null);
        var config = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["link_names"] = links.Select(Identity).ToList(),
            ["selected_links"] = links.Where(l => linkIds.Contains(l.LinkInstanceId)).Select(Identity).ToList(),
            ["wall_type_names"] = typeNames,
            ["selected_wall_types"] = selectedTypes.Count == 0 || selectedTypes.Contains("*") ? typeNames : selectedTypes,
            ["matched_wall_count"] = CollectFilteredHostWalls(doc, opts).Count,
            ["sleeve_family_name"] = SleeveFamilyName + ".rfa",
            ["use_pipes"] = categories.Contains("Pipes"),
            ["use_ducts"] = categories.Contains("Ducts"),
            ["use_trays"] = categories.Contains("CableTrays"),
            ["use_conduits"] = categories.Contains("Conduits"),
            ["use_duct_accessories"] = categories.Contains("DuctAccessories"),
            ["use_sleeve"] = WallOpeningRules.NormalizeOpeningMethod(opts.TryGetValue("opening_method", out var om) ? om : "Family") != "Native",
            ["skip_curtain"] = Flag(opts, "skip_curtain", true),
            ["only_structural"] = Flag(opts, "only_structural", false),
            ["only_exterior"] = Flag(opts, "only_exterior", false),
            ["only_interior"] = Flag(opts, "only_interior", false),
            ["limit_view"] = Flag(opts, "limit_to_active_view", false),
            ["skip_exist"] = Flag(opts, "skip_existing", true),
            ["preview_only"] = Flag(opts, "preview_only", false),
            ["clearance_top"] = Number(opts, "clearance_top_mm", 25),
            ["clearance_bottom"] = Number(opts, "clearance_bottom_mm", 25),
            ["clearance_left"] = Number(opts, "clearance_left_mm", 25),
            ["clearance_right"] = Number(opts, "clearance_right_mm", 25),
            ["minsize_mm"] = Number(opts, "min_size_mm", 50),
            ["roundup_mm"] = Number(opts, "round_up_mm", 10),
        };
        // Records and the clearance audit are read from the summary by key; the page title falls
        // back when the document has no title.
        var records = PenetrationReportRules.Rows(PenetrationReportRules.G(summary, "records"));
        var audit = PenetrationReportRules.G(summary, "clearance_audit") as IDictionary<string, object>;
        string html = PenetrationReportRules.Html(records, audit, string.IsNullOrWhiteSpace(doc.Title) ? "Revit BIM Model" : doc.Title, config,
            PyText.Truthy(PenetrationReportRules.G(summary, "is_preview")));
        return WallOpeningRules.EnhancePenetrationStudioHtml(html, opts, summary, lang, uiState);
    }

    /// <summary>Selects the elements found among the ids and shows them; false when none is in the model.</summary>
    public static (bool Ok, string ViewName, int FocusedCount) OpenPenetrationView(Document doc, UIDocument uidoc, IEnumerable<long> ids)
    {
        // Ids are deduplicated and those not in the document are dropped.
        var found = (ids ?? Enumerable.Empty<long>()).Distinct().Select(id => doc.GetElement(Ids.Create(id))).Where(e => e != null).Select(e => e.Id).ToList();
        if (found.Count == 0) return (false, string.Empty, 0);
        // Without a UI document nothing is selected or shown, yet the call still reports success
        // with the count found.
        uidoc?.Selection.SetElementIds(found);
        uidoc?.ShowElements(found);
        return (true, uidoc?.ActiveView?.Name ?? doc.ActiveView?.Name ?? string.Empty, found.Count);
    }

    // ---------------------------------------------------------------- exports

    private static string DefaultExportPath(string path, string extension) =>
        string.IsNullOrWhiteSpace(path)
            ? Path.Combine(UserConfig.UserDirectory("exports"), "Veltavex_Wall_Penetrations_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "." + extension)
            : path;

    /// <summary>
    /// Rows come from the summary's records and clearance audit; a blank path becomes a timestamped
    /// file in the user's exports folder.
    /// </summary>
    private static string Export(IDictionary<string, object> summary, string path, string extension, string format)
    {
        var report = WallOpeningRules.BuildPenetrationExportReport(PenetrationReportRules.Rows(PenetrationReportRules.G(summary, "records")),
            PenetrationReportRules.G(summary, "clearance_audit") as IDictionary<string, object>);
        var written = ReportExport.ExportReport(report, DefaultExportPath(path, extension), format);
        // The path the exporter reports is returned, which need not equal the requested one.
        return Convert.ToString(written["path"], CultureInfo.InvariantCulture);
    }

    public static string ExportPenetrationCsv(IDictionary<string, object> summary, string path = null) => Export(summary, path, "csv", "CSV");

    public static string ExportPenetrationExcel(IDictionary<string, object> summary, string path = null) => Export(summary, path, "xlsx", "Excel");

    /// <summary>Writes the BCF 2.1 archive (.bcfzip): the version file, and a markup and viewpoint per penetration.</summary>
    public static string ExportPenetrationBcf(IDictionary<string, object> summary, string projectName, string path = null)
    {
        string target = DefaultExportPath(path, "bcfzip");
        var files = WallOpeningRules.BuildPenetrationBcfFiles(PenetrationReportRules.Rows(PenetrationReportRules.G(summary, "records")),
            PenetrationReportRules.G(summary, "clearance_audit") as IDictionary<string, object>, string.IsNullOrWhiteSpace(projectName) ? "Veltavex" : projectName);
        // The archive is built in memory; leaveOpen keeps the buffer usable after the zip is
        // disposed.
        using var buffer = new MemoryStream();
        // Disposing the archive writes its directory, so the bytes are read only after this block
        // closes.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var (entryName, text) in files)
            {
                // Each entry is written as UTF-8 without a byte-order mark.
                using var writer = new StreamWriter(zip.CreateEntry(entryName).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }
        // The finished bytes go to disk in one atomic write, so the target is never left holding a
        // half-written archive.
        UserConfig.AtomicWriteBytes(target, buffer.ToArray());
        return target;
    }
}
