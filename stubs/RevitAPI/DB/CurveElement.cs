// Stand-in for Revit's API (Autodesk.Revit.DB.CurveElement, DetailCurve, DetailLine, ModelCurve, ModelLine, SketchPlane, CurveElementType, GraphicsStyle): drawn lines (view-owned detail lines and model lines).
namespace Autodesk.Revit.DB;

public enum CurveElementType
{
    Invalid = 0,
    ModelCurve = 1,
    DetailCurve = 2,
}

public class GraphicsStyle : Element
{
    public GraphicsStyle(Document document, string name) : base(document, BuiltInCategory.OST_Lines) { Name = name; }

    /// <summary>
    /// Here every style answers with its own Lines category, where Revit gives the style's own
    /// subcategory of Lines.
    /// </summary>
    public Category GraphicsStyleCategory => Category!;
}

public class CurveElement : Element
{
    private ElementId lineStyleId = ElementId.InvalidElementId;

    public CurveElement(Document document, Curve curve, CurveElementType curveElementType) : base(document, BuiltInCategory.OST_Lines)
    {
        CurveElementType = curveElementType;
        Location = new LocationCurve(curve);
        AddComputedParameter(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, () => GeometryCurve.Length, SpecTypeId.Length);
    }

    public CurveElementType CurveElementType { get; }
    public Curve GeometryCurve => ((LocationCurve)Location!).Curve;
    public SketchPlane? SketchPlane { get; set; }

    public Element? LineStyle
    {
        get => Document.GetElement(lineStyleId);
        set => Change(ref lineStyleId, value?.Id ?? ElementId.InvalidElementId, v => lineStyleId = v);
    }
}

public class DetailCurve : CurveElement
{
    public DetailCurve(Document document, Curve curve, ElementId viewId) : base(document, curve, CurveElementType.DetailCurve) { OwnerViewId = viewId; }
}

public class DetailLine : DetailCurve
{
    public DetailLine(Document document, Curve curve, ElementId viewId) : base(document, curve, viewId) { }
}

public class ModelCurve : CurveElement
{
    public ModelCurve(Document document, Curve curve, SketchPlane? sketchPlane) : base(document, curve, CurveElementType.ModelCurve) { SketchPlane = sketchPlane; }
}

public class ModelLine : ModelCurve
{
    public ModelLine(Document document, Curve curve, SketchPlane? sketchPlane) : base(document, curve, sketchPlane) { }
}

public class SketchPlane : Element
{
    private SketchPlane(Document document, Plane plane) : base(document) { Plane = plane; }

    public Plane Plane { get; }
    public Plane GetPlane() => Plane;
    public static SketchPlane Create(Document document, Plane plane) => new(document, plane);
    /// <summary>
    /// A level id that is not a Level gives a horizontal plane at elevation 0 here, where Revit
    /// throws.
    /// </summary>
    public static SketchPlane Create(Document document, ElementId levelId) =>
        new(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, (document.GetElement(levelId) as Level)?.Elevation ?? 0.0)));
}
