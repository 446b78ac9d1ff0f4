// Stand-in for Revit's API (Autodesk.Revit.DB.ViewFamily, ViewFamilyType, ViewPlan, ViewSection, ViewDrafting, View3D, ViewSheet, Viewport): the kinds of views, sheets and the viewports placing views on sheets.
namespace Autodesk.Revit.DB;

public enum ViewFamily
{
    Invalid = 0,
    ThreeDimensional = 1,
    Walkthrough = 2,
    Schedule = 4,
    CostReport = 5,
    LoadsReport = 6,
    Legend = 8,
    StructuralPlan = 9,
    FloorPlan = 10,
    CeilingPlan = 11,
    AreaPlan = 12,
    Elevation = 13,
    Section = 14,
    Detail = 15,
    Drafting = 16,
    Sheet = 17,
}

public class ViewFamilyType : ElementType
{
    public ViewFamilyType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    public ViewFamilyType(Document document, ViewFamily viewFamily, string name) : base(document, BuiltInCategory.INVALID, name) { ViewFamily = viewFamily; }

    public ViewFamily ViewFamily { get; set; }
    public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
}

public class ViewPlan : View
{
    private readonly ElementId levelId;

    public ViewPlan(Document document, ViewType viewType, string name, ElementId levelId) : base(document, viewType, name)
    {
        this.levelId = levelId;
        ViewDirection = viewType == ViewType.CeilingPlan ? -XYZ.BasisZ : XYZ.BasisZ;
        AddComputedParameter(BuiltInParameter.PLAN_VIEW_LEVEL, StorageType.String, () => GenLevel?.Name ?? string.Empty);
        AddParameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID, StorageType.ElementId, ElementId.InvalidElementId);
        AddParameter(BuiltInParameter.VIEW_UNDERLAY_TOP_LEVEL, StorageType.ElementId, ElementId.InvalidElementId);
        AddParameter(BuiltInParameter.VIEW_UNDERLAY_ORIENTATION, StorageType.Integer, 0);
        AddParameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, StorageType.Integer, 0);
    }

    public override Level? GenLevel => Document.GetElement(levelId) as Level;
    public PlanViewRange GetViewRange() => new PlanViewRange(levelId);
    // The underlay: the bottom and top levels shown under the plan (invalid ids show none).
    public void SetUnderlayRange(ElementId bottomLevelId, ElementId topLevelId)
    {
        get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)!.Set(bottomLevelId);
        get_Parameter(BuiltInParameter.VIEW_UNDERLAY_TOP_LEVEL)!.Set(topLevelId);
    }

    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
        ViewType viewType = type?.ViewFamily switch
        {
            ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
            ViewFamily.AreaPlan => ViewType.AreaPlan,
            _ => ViewType.FloorPlan,
        };
        string levelName = (document.GetElement(levelId) as Level)?.Name ?? "Level";
        var plan = new ViewPlan(document, viewType, levelName, levelId);
        plan.SetTypeIdOnCreate(viewFamilyTypeId);
        return plan;
    }

    protected override View CreateCopy() => new ViewPlan(Document, ViewType, Name, levelId);
}

public class ViewSection : View
{
    public ViewSection(Document document, ViewType viewType, string name) : base(document, viewType, name) { }

    public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
    {
        View parent = document.GetElement(parentViewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("parentViewId is not a view.");
        View callout = parent is ViewPlan plan ? new ViewPlan(document, parent.ViewType, parent.Name + " - Callout", plan.GenLevel?.Id ?? ElementId.InvalidElementId) : new ViewSection(document, ViewType.Detail, parent.Name + " - Callout");
        callout.SetTypeIdOnCreate(viewFamilyTypeId);
        callout.Scale = Math.Max(1, parent.Scale / 2);
        callout.CropBox = new BoundingBoxXYZ
        {
            Min = new XYZ(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), Math.Min(point1.Z, point2.Z)),
            Max = new XYZ(Math.Max(point1.X, point2.X), Math.Max(point1.Y, point2.Y), Math.Max(point1.Z, point2.Z)),
        };
        callout.CropBoxActive = true;
        return callout;
    }

    protected override View CreateCopy() => new ViewSection(Document, ViewType, Name);
}

public class ViewDrafting : View
{
    public ViewDrafting(Document document, string name) : base(document, ViewType.DraftingView, name) { }

    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
    {
        var view = new ViewDrafting(document, "Drafting View");
        view.SetTypeIdOnCreate(viewFamilyTypeId);
        return view;
    }

    protected override View CreateCopy() => new ViewDrafting(Document, Name);
}

public class View3D : View
{
    private BoundingBoxXYZ? sectionBox;

    public View3D(Document document, string name) : base(document, ViewType.ThreeD, name)
    {
        ViewDirection = new XYZ(-1, 1, -1).Normalize();
        UpDirection = new XYZ(1, -1, 2).Normalize();
    }

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        var view = new View3D(document, "{3D}");
        view.SetTypeIdOnCreate(viewFamilyTypeId);
        return view;
    }

    /// <summary>
    /// Setting this to true does nothing in this stub. Only false clears the box, so it is active
    /// only after SetSectionBox is given a box. In Revit, setting it to true turns the section box
    /// on.
    /// </summary>
    public bool IsSectionBoxActive { get => sectionBox is not null; set { if (!value) SetSectionBox(null); } }
    /// <summary>
    /// Always false in this stub; Revit returns true for perspective 3D views.
    /// </summary>
    public bool IsPerspective => false;
    public BoundingBoxXYZ? GetSectionBox() => sectionBox;
    public void SetSectionBox(BoundingBoxXYZ? boundingBox) => Change(ref sectionBox, boundingBox, v => sectionBox = v);

    protected override View CreateCopy() => new View3D(Document, Name);
}

public class ViewSheet : View
{
    public ViewSheet(Document document, string number, string name) : base(document, ViewType.DrawingSheet, name)
    {
        Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Sheets);
        Scale = 1;
        AddParameter(BuiltInParameter.SHEET_NUMBER, StorageType.String, number);
        AddComputedParameter(BuiltInParameter.SHEET_NAME, StorageType.String, () => Name);
        foreach (BuiltInParameter p in new[] { BuiltInParameter.SHEET_DRAWN_BY, BuiltInParameter.SHEET_CHECKED_BY, BuiltInParameter.SHEET_APPROVED_BY, BuiltInParameter.SHEET_ISSUE_DATE, BuiltInParameter.SHEET_CURRENT_REVISION })
            AddParameter(p, StorageType.String, string.Empty);
    }

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        int next = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).GetElementCount() + 1;
        var sheet = new ViewSheet(document, "A" + next.ToString("000"), "Unnamed");
        if (document.GetElement(titleBlockTypeId) is FamilySymbol titleBlock)
        {
            var block = new FamilyInstance(document, titleBlock, XYZ.Zero, null, ElementId.InvalidElementId);
            block.OwnerViewId = sheet.Id;
        }
        return sheet;
    }

    public string SheetNumber
    {
        get => get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.SHEET_NUMBER)!.Set(value);
    }

    public bool IsPlaceholder { get; set; }
    /// <summary>
    /// The revisions come only from clouds on the sheet or on the views placed on it. Revit's
    /// GetAllRevisionIds also counts revisions added directly to the sheet.
    /// </summary>
    public ISet<ElementId> GetAllRevisionIds() => new FilteredElementCollector(Document).OfClass(typeof(RevisionCloud)).Cast<RevisionCloud>()
        .Where(c => c.OwnerViewId == Id || GetAllPlacedViews().Contains(c.OwnerViewId)).Select(c => c.RevisionId).ToHashSet();

    public ICollection<ElementId> GetAllViewports() =>
        new FilteredElementCollector(Document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

    public ISet<ElementId> GetAllPlacedViews() =>
        new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

    internal override bool Shows(Element element) => element.OwnerViewId == Id && !Hides(element.Id);
}

public class Viewport : Element
{
    private XYZ boxCenter;
    private double rotationAngle;

    public Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ point) : base(document, BuiltInCategory.OST_Viewports)
    {
        SheetId = sheetId;
        ViewId = viewId;
        boxCenter = point;
        OwnerViewId = sheetId;
    }

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
        return new Viewport(document, viewSheetId, viewId, point);
    }

    // A view goes on one sheet only (schedules and legends excepted); sheets and templates never.
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && view is not ViewSheet && !view.IsTemplate
        && (view.ViewType is ViewType.Legend or ViewType.Schedule || !new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Any(v => v.ViewId == viewId));

    public ElementId SheetId { get; }
    public ElementId ViewId { get; }

    public XYZ GetBoxCenter() => boxCenter;
    public void SetBoxCenter(XYZ point) => Change(ref boxCenter, point, v => boxCenter = v);

    // The view's outline on the sheet (model extents divided by the view scale), centred on the box centre.
    public Outline GetBoxOutline()
    {
        BoundingBoxUV uv = (Document.GetElement(ViewId) as View)?.Outline ?? new BoundingBoxUV(0, 0, 0, 0);
        double halfW = (uv.Max.U - uv.Min.U) / 2, halfH = (uv.Max.V - uv.Min.V) / 2;
        if (rotationAngle != 0) (halfW, halfH) = (halfH, halfW);
        return new Outline(new XYZ(boxCenter.X - halfW, boxCenter.Y - halfH, 0), new XYZ(boxCenter.X + halfW, boxCenter.Y + halfH, 0));
    }

    protected override BoundingBoxXYZ? ComputeBoundingBox()
    {
        Outline box = GetBoxOutline();
        return new BoundingBoxXYZ { Min = box.MinimumPoint, Max = box.MaximumPoint };
    }
}
