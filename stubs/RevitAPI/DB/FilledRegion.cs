// Stand-in for Revit's API (Autodesk.Revit.DB.FilledRegionType, FilledRegion): a filled region type's fill and masking, and a view's filled region holding its boundary loops.
namespace Autodesk.Revit.DB;

public class FilledRegionType : ElementType
{
    private ElementId foregroundPatternId = ElementId.InvalidElementId, backgroundPatternId = ElementId.InvalidElementId;
    private Color foregroundPatternColor = new(0, 0, 0);
    private bool isMasking;

    public FilledRegionType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    public FilledRegionType(Document document, string name) : base(document, BuiltInCategory.OST_DetailComponents, name) { }

    public ElementId ForegroundPatternId { get => foregroundPatternId; set => Change(ref foregroundPatternId, value, v => foregroundPatternId = v); }
    public Color ForegroundPatternColor { get => foregroundPatternColor; set => Change(ref foregroundPatternColor, value, v => foregroundPatternColor = v); }
    public ElementId BackgroundPatternId { get => backgroundPatternId; set => Change(ref backgroundPatternId, value, v => backgroundPatternId = v); }
    public bool IsMasking { get => isMasking; set => Change(ref isMasking, value, v => isMasking = v); }
}

public class FilledRegion : Element
{
    private readonly List<CurveLoop> boundaries;
    private ElementId lineStyleId = ElementId.InvalidElementId;

    private FilledRegion(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries) : base(document, BuiltInCategory.OST_DetailComponents)
    {
        SetTypeIdOnCreate(typeId);
        OwnerViewId = viewId;
        this.boundaries = boundaries.ToList();
    }

    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
    {
        if (document.GetElement(typeId) is not FilledRegionType) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
        if (document.GetElement(viewId) is not View) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        // Revit's FilledRegion.Create also rejects loops that are open or that cross; this stub
        // checks only that the list is not empty.
        if (boundaries is null || boundaries.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries are empty.");
        return new FilledRegion(document, typeId, viewId, boundaries);
    }

    // Every line style (GraphicsStyle) of the document may draw a filled region's boundary.
    public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(GraphicsStyle)).ToElementIds().ToList();

    /// <summary>
    /// Any id is stored in this stub, while Revit throws when the id is not among the valid line
    /// styles for filled regions.
    /// </summary>
    public void SetLineStyleId(ElementId id) => Change(ref lineStyleId, id, v => lineStyleId = v);

    // A filled region's box spans its boundary loops.
    protected override BoundingBoxXYZ? ComputeBoundingBox()
    {
        var pts = boundaries.SelectMany(l => l.Points()).ToList();
        return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
    }
}
