// Stand-in for Revit's API (Autodesk.Revit.DB.View and its enums ViewType, ViewDetailLevel, DisplayStyle, ViewDuplicateOption): a view with its direction, scale, crop box, template, hidden categories/elements and graphic overrides.
namespace Autodesk.Revit.DB;

public enum ViewType
{
    Undefined = 0,
    FloorPlan = 1,
    EngineeringPlan = 115,
    AreaPlan = 116,
    CeilingPlan = 2,
    Elevation = 3,
    Section = 117,
    Detail = 118,
    ThreeD = 4,
    Schedule = 5,
    DraftingView = 10,
    DrawingSheet = 6,
    Legend = 11,
    Report = 8,
    ProjectBrowser = 7,
    SystemBrowser = 12,
    CostReport = 119,
    LoadsReport = 120,
    PresureLossReport = 121,
    PanelSchedule = 123,
    ColumnSchedule = 122,
    Walkthrough = 124,
    Rendering = 125,
    Internal = 214,
}

public enum ViewDetailLevel
{
    Undefined = 0,
    Coarse = 1,
    Medium = 2,
    Fine = 3,
}

public enum DisplayStyle
{
    Undefined = 0,
    Wireframe = 1,
    HLR = 2,
    Shading = 3,
    Rendering = 5,
    FlatColors = 7,
}

public enum ViewDuplicateOption
{
    Duplicate = 0,
    WithDetailing = 2,
}

public class View : Element
{
    private int scale = 100;
    private bool isTemplate, cropBoxActive, cropBoxVisible = true;
    private ElementId viewTemplateId = ElementId.InvalidElementId;
    private BoundingBoxXYZ? cropBox;
    private ViewDetailLevel detailLevel = ViewDetailLevel.Medium;
    private DisplayStyle displayStyle = DisplayStyle.HLR;
    private readonly HashSet<long> hiddenCategories = new();
    private readonly HashSet<long> hiddenElements = new();
    private readonly Dictionary<long, OverrideGraphicSettings> overrides = new();

    public View(Document document, ViewType viewType, string name) : base(document, BuiltInCategory.OST_Views)
    {
        ViewType = viewType;
        Name = name;
        AddComputedParameter(BuiltInParameter.VIEW_SCALE, StorageType.Integer, () => Scale);
        AddComputedParameter(BuiltInParameter.VIEW_DETAIL_LEVEL, StorageType.Integer, () => (int)DetailLevel);
    }

    public ViewType ViewType { get; }
    public bool IsTemplate { get => isTemplate; set => Change(ref isTemplate, value, v => isTemplate = v); }
    public int Scale { get => scale; set => Change(ref scale, value, v => scale = v); }
    public ElementId ViewTemplateId { get => viewTemplateId; set => Change(ref viewTemplateId, value, v => viewTemplateId = v); }
    public ViewDetailLevel DetailLevel { get => detailLevel; set => Change(ref detailLevel, value, v => detailLevel = v); }
    public DisplayStyle DisplayStyle { get => displayStyle; set => Change(ref displayStyle, value, v => displayStyle = v); }
    // A cropped view has its crop region element (owned by the view), as Revit draws it.
    public bool CropBoxActive
    {
        get => cropBoxActive;
        set
        {
            Change(ref cropBoxActive, value, v => cropBoxActive = v);
            if (value && !Document.AllElements.Any(e => e.OwnerViewId == Id && e.Category?.Id.Value == (long)BuiltInCategory.OST_CropBoundary))
                new Element(Document, BuiltInCategory.OST_CropBoundary) { OwnerViewId = Id };
        }
    }
    public bool CropBoxVisible { get => cropBoxVisible; set => Change(ref cropBoxVisible, value, v => cropBoxVisible = v); }
    public BoundingBoxXYZ? CropBox { get => cropBox ?? ModelExtents(); set => Change(ref cropBox, value, v => cropBox = v); }
    public virtual Level? GenLevel => null;
    public bool CanBePrinted => !isTemplate && ViewType is not (ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal or ViewType.Undefined);

    // Plan views look down; sections and elevations along their stored direction.
    public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
    public XYZ UpDirection { get; set; } = XYZ.BasisY;
    public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection);
    public XYZ Origin { get; set; } = XYZ.Zero;

    internal bool Hides(ElementId id) => hiddenElements.Contains(id.Value);

    /// <summary>
    /// Always true in this stub, while Revit returns false for a category that cannot be hidden in
    /// this view.
    /// </summary>
    public bool CanCategoryBeHidden(ElementId categoryId) => true;

    // The crop region as a shape (the crop box's rectangle unless a shape was set).
    public ViewCropRegionShapeManager GetCropRegionShapeManager() => new(this);
    internal IList<CurveLoop>? CropShape { get; set; }
    public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId.Value);

    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        bool was = hiddenCategories.Contains(categoryId.Value);
        Document.Track(() => { if (was) hiddenCategories.Add(categoryId.Value); else hiddenCategories.Remove(categoryId.Value); });
        if (hide) hiddenCategories.Add(categoryId.Value); else hiddenCategories.Remove(categoryId.Value);
    }

    public void HideElements(ICollection<ElementId> elementIds) => SetHidden(elementIds, true);

    private void SetHidden(ICollection<ElementId> elementIds, bool hide)
    {
        var before = hiddenElements.ToList();
        Document.Track(() => { hiddenElements.Clear(); hiddenElements.UnionWith(before); });
        foreach (ElementId id in elementIds) { if (hide) hiddenElements.Add(id.Value); else hiddenElements.Remove(id.Value); }
    }

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => overrides.TryGetValue(elementId.Value, out var o) ? o : new OverrideGraphicSettings();

    /// <summary>
    /// Always gives empty overrides in this stub, which keeps no category overrides, while Revit
    /// returns the overrides set for the category in this view.
    /// </summary>
    public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings();

    // Stand-in helper: view filters applied to the view, with their enabled state.
    private readonly Dictionary<long, bool> filters = new();
    public void AddFilter(ElementId filterElementId) { Document.Track(() => filters.Remove(filterElementId.Value)); filters[filterElementId.Value] = true; }
    public ICollection<ElementId> GetFilters() => filters.Keys.Select(v => new ElementId(v)).ToList();
    public bool GetIsFilterEnabled(ElementId filterElementId) => filters.TryGetValue(filterElementId.Value, out bool on) && on;
    public void SetIsFilterEnabled(ElementId filterElementId, bool enable)
    {
        bool was = filters[filterElementId.Value];
        Document.Track(() => filters[filterElementId.Value] = was);
        filters[filterElementId.Value] = enable;
    }

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        bool had = overrides.TryGetValue(elementId.Value, out var old);
        Document.Track(() => { if (had) overrides[elementId.Value] = old!; else overrides.Remove(elementId.Value); });
        overrides[elementId.Value] = overrideGraphicSettings;
    }

    // Whether the element shows in this view: owned by it, or a model element (on the view's level for plans) that is not hidden.
    internal virtual bool Shows(Element element)
    {
        if (Hides(element.Id) || (element.Category is not null && GetCategoryHidden(element.Category.Id))) return false;
        if (element.OwnerViewId != ElementId.InvalidElementId) return element.OwnerViewId == Id;
        if (element is ElementType || element is View || element is Level || element is Material || element is Phase || element is ProjectInfo || element is Family) return false;
        if (GenLevel is Level level && element.LevelId != ElementId.InvalidElementId) return element.LevelId == level.Id;
        return true;
    }

    // Extents of the model elements the view shows (used as the crop box when none is set).
    internal BoundingBoxXYZ? ModelExtents()
    {
        var boxes = Document.AllElements.Where(e => e.OwnerViewId == ElementId.InvalidElementId && Shows(e)).Select(e => e.get_BoundingBox(null)).Where(b => b is not null).ToList();
        if (boxes.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(boxes.Min(b => b!.Min.X), boxes.Min(b => b!.Min.Y), boxes.Min(b => b!.Min.Z)),
            Max = new XYZ(boxes.Max(b => b!.Max.X), boxes.Max(b => b!.Max.Y), boxes.Max(b => b!.Max.Z)),
        };
    }

    public BoundingBoxUV Outline
    {
        get
        {
            BoundingBoxXYZ? box = CropBox;
            if (box is null) return new BoundingBoxUV(0, 0, 0, 0);
            XYZ[] corners = { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z) };
            var u = corners.Select(c => c.DotProduct(RightDirection) / Scale).ToList();
            var v = corners.Select(c => c.DotProduct(UpDirection) / Scale).ToList();
            return new BoundingBoxUV(u.Min(), v.Min(), u.Max(), v.Max());
        }
    }

    // Any view but a template can be duplicated here, with any option.
    public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) => !IsTemplate;

    /// <summary>
    /// The option is ignored and the copy always gets the name plus " Copy 1". Revit copies
    /// detailing only for WithDetailing, picks a free name such as " Copy 2" when that name is
    /// taken, and throws when CanViewBeDuplicated is false, which is not checked here.
    /// </summary>
    public ElementId Duplicate(ViewDuplicateOption duplicateOption)
    {
        View copy = CreateCopy();
        copy.Name = Name + " Copy 1";
        copy.scale = scale; copy.detailLevel = detailLevel; copy.displayStyle = displayStyle; copy.viewTemplateId = viewTemplateId;
        copy.cropBox = cropBox; copy.CropBoxActive = cropBoxActive; copy.ViewDirection = ViewDirection; copy.UpDirection = UpDirection; copy.Origin = Origin;
        copy.hiddenCategories.UnionWith(hiddenCategories);
        // The copy holds the view's parameters (its underlay, ...) with their values.
        foreach (Parameter p in Parameters.Where(p => !p.IsReadOnly))
            ElementType.CopyValue(p, p.Definition is InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID } d
                ? copy.AddParameter(d.BuiltInParameter, p.StorageType, null, p.Definition.GetDataType())
                : copy.AddParameter(p.Definition.Name, p.StorageType, null, p.Definition.GetDataType()));
        return copy.Id;
    }

    protected virtual View CreateCopy() => new View(Document, ViewType, Name);

    // No view here overrides how a link shows: every link is displayed by the host view.
    public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId) => new RevitLinkGraphicsSettings();

    // A template controls each of its parameters; none is marked as not controlled here.
    public IList<ElementId> GetTemplateParameterIds() => GetOrderedParameters().Select(p => p.Id).ToList();
    public ICollection<ElementId> GetNonControlledTemplateParameterIds() => new List<ElementId>();

    // Temporary hide/isolate: the ids left visible while it is on (null when off).
    private HashSet<long>? isolatedElements;
    public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => isolatedElements = elementIds.Select(id => id.Value).ToHashSet();
    public bool IsTemporaryHideIsolateActive() => isolatedElements is not null;
    /// <summary>
    /// Only TemporaryHideIsolate is turned off here and any other mode is ignored, while Revit
    /// turns off whichever mode it is given.
    /// </summary>
    public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) isolatedElements = null; }
    // Templates, sheets and schedules take no temporary modes or element overrides.
    public bool CanUseTemporaryVisibilityModes() => !IsTemplate && ViewType is not (ViewType.DrawingSheet or ViewType.Schedule);
    public bool AreGraphicsOverridesAllowed() => CanUseTemporaryVisibilityModes();
    /// <summary>
    /// Fixed at false in this stub, while Revit gives true for an assembly view.
    /// </summary>
    public bool IsAssemblyView => false;
    // The stand-in makes no dependent views, so no view has a primary view.
    public ElementId GetPrimaryViewId() => ElementId.InvalidElementId;
}

public class OverrideGraphicSettings : APIObject
{
    public OverrideGraphicSettings() { }
    /// <summary>
    /// Copies only some of the settings in this stub, leaving out IsSurfaceForegroundPatternVisible
    /// and the cut line weight and pattern values, while Revit's copy takes all of them.
    /// </summary>
    public OverrideGraphicSettings(OverrideGraphicSettings other)
    {
        ProjectionLineColor = other.ProjectionLineColor; ProjectionLineWeight = other.ProjectionLineWeight; Halftone = other.Halftone;
        Transparency = other.Transparency; SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor; SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
        ProjectionLinePatternId = other.ProjectionLinePatternId; CutLineColor = other.CutLineColor;
    }

    public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
    public int ProjectionLineWeight { get; private set; } = -1;
    public bool Halftone { get; private set; }
    public int Transparency { get; private set; }
    public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
    /// <summary>
    /// No range check in this stub, while Revit rejects a transparency outside 0 to 100.
    /// </summary>
    public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
    public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
    public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId) { ProjectionLinePatternId = linePatternId; return this; }
    public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
    public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
    public int CutLineWeight { get; private set; } = -1;
    public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;
    public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
    public bool IsCutForegroundPatternVisible { get; private set; } = true;
    public bool IsCutBackgroundPatternVisible { get; private set; } = true;
    public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
}

public class ViewCropRegionShapeManager : APIObject
{
    private readonly View view;

    internal ViewCropRegionShapeManager(View view) { this.view = view; }

    public bool CanHaveShape => view is ViewPlan or ViewSection;

    public IList<CurveLoop> GetCropShape()
    {
        if (view.CropShape is not null) return view.CropShape.ToList();
        if (view.CropBox is not BoundingBoxXYZ box) return new List<CurveLoop>();
        XYZ a = box.Transform.OfPoint(box.Min), b = box.Transform.OfPoint(new XYZ(box.Max.X, box.Min.Y, box.Min.Z));
        XYZ c = box.Transform.OfPoint(new XYZ(box.Max.X, box.Max.Y, box.Min.Z)), d = box.Transform.OfPoint(new XYZ(box.Min.X, box.Max.Y, box.Min.Z));
        return new List<CurveLoop> { CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) }) };
    }

    /// <summary>
    /// Fixed at false in this stub, which never splits a crop region, while Revit reports true for
    /// a split crop region.
    /// </summary>
    public bool Split => false;
    /// <summary>
    /// Returns the first loop of the model crop shape here, while Revit returns the separate
    /// annotation crop.
    /// </summary>
    public CurveLoop? GetAnnotationCropShape() => GetCropShape().FirstOrDefault();

    public void SetCropShape(CurveLoop boundary)
    {
        // Only whether the loop is closed and the kind of view are checked here, while Revit also
        // rejects a loop that intersects itself or does not lie in the view's plane.
        if (!CanHaveShape || boundary.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not a valid crop shape.");
        IList<CurveLoop>? old = view.CropShape;
        view.Document.Track(() => view.CropShape = old, view.Id);
        view.CropShape = new List<CurveLoop> { boundary };
    }
}
