// Stand-in for Revit's API (Autodesk.Revit.DB.CustomExporter, IExportContext2D and the 2D export nodes): walks a view's elements through the context, model elements with their solids' edges as line segments; no text or annotation graphics.
namespace Autodesk.Revit.DB;

public enum RenderNodeAction { Proceed, Skip }

public class RenderNode : APIObject { }
public class ViewNode : RenderNode { }
public class ElementNode : RenderNode
{
    public Document Document { get; init; }
    public ElementId ElementId { get; init; } = ElementId.InvalidElementId;
    public ElementId LinkInstanceId { get; init; } = ElementId.InvalidElementId;
}
/// <summary>
/// GetTransform is always the identity in this stub, where Revit gives the instance's or link's
/// placement.
/// </summary>
public class InstanceNode : RenderNode { public Transform GetTransform() => Transform.Identity; }
public class LinkNode : RenderNode { public Transform GetTransform() => Transform.Identity; }
public class FaceNode : RenderNode { }
public class FaceEdgeNode : RenderNode { }
public class FaceSilhouetteNode : RenderNode { }
public class CurveNode : RenderNode { public Curve Curve { get; init; } public Curve GetCurve() => Curve; }
public class PolyLine : GeometryObject
{
    public IList<XYZ> Coordinates { get; init; } = new List<XYZ>();
    public IList<XYZ> GetCoordinates() => Coordinates;
}
public class PolylineNode : RenderNode { public PolyLine Polyline { get; init; } public PolyLine GetPolyline() => Polyline; }
public class LineSegment : RenderNode { public XYZ StartPoint { get; init; } public XYZ EndPoint { get; init; } }
public class PolylineSegments : RenderNode
{
    public IList<XYZ> Vertices { get; init; } = new List<XYZ>();
    public bool IsFilled { get; init; }
    public IList<XYZ> GetVertices() => Vertices;
}
public class TextNode : RenderNode
{
    public string Text { get; init; } = "";
    public string FontName { get; init; } = "";
    public XYZ Position { get; init; } = XYZ.Zero;
    public XYZ BaseDirection { get; init; } = XYZ.BasisX;
    public XYZ UpDirection { get; init; } = XYZ.BasisY;
    public double Width { get; init; }
    public double Height { get; init; }
    public double FontHeight { get; init; }
    public double WidthScale { get; init; } = 1.0;
    public HorizontalTextAlignment HorizontalAlignment { get; init; }
    public VerticalTextAlignment VerticalAlignment { get; init; }
    public bool IsKeptReadable { get; init; } = true;
    public bool IsBold { get; init; }
    public bool IsItalic { get; init; }
    public bool IsTransparent { get; init; }
}
public class RPCNode : RenderNode { }
public class LightNode : RenderNode { }
public class MaterialNode : RenderNode { }
public class PolymeshTopology : APIObject { }

public interface IExportContext
{
    bool Start();
    void Finish();
    bool IsCanceled();
    RenderNodeAction OnViewBegin(ViewNode node);
    void OnViewEnd(ElementId elementId);
    RenderNodeAction OnElementBegin(ElementId elementId);
    void OnElementEnd(ElementId elementId);
    RenderNodeAction OnInstanceBegin(InstanceNode node);
    void OnInstanceEnd(InstanceNode node);
    RenderNodeAction OnLinkBegin(LinkNode node);
    void OnLinkEnd(LinkNode node);
    RenderNodeAction OnFaceBegin(FaceNode node);
    void OnFaceEnd(FaceNode node);
    void OnRPC(RPCNode node);
    void OnLight(LightNode node);
    void OnMaterial(MaterialNode node);
    void OnPolymesh(PolymeshTopology node);
}

public interface IExportContext2D : IExportContext
{
    RenderNodeAction OnElementBegin2D(ElementNode node);
    void OnElementEnd2D(ElementNode node);
    RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
    RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
    RenderNodeAction OnCurve(CurveNode node);
    RenderNodeAction OnPolyline(PolylineNode node);
    void OnLineSegment(LineSegment segment);
    void OnPolylineSegments(PolylineSegments segments);
    void OnText(TextNode node);
}

public class CustomExporter : IDisposable
{
    private readonly Document document;
    private readonly IExportContext context;
    public CustomExporter(Document document, IExportContext context) { this.document = document; this.context = context; }
    /// <summary>
    /// Export reads none of these four options, where in Revit they choose annotation, pattern
    /// lines, geometric objects and stopping on errors.
    /// </summary>
    public bool Export2DIncludingAnnotationObjects { get; set; }
    public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }
    public bool IncludeGeometricObjects { get; set; }
    public bool ShouldStopOnError { get; set; }

    // Each element the view shows opens and closes an element node; nothing is drawn here.
    public void Export(View view)
    {
        if (!context.Start()) return;
        context.OnViewBegin(new ViewNode());
        // Only a 2D context is walked through elements here; a plain IExportContext gets just
        // Start, view begin and end, and Finish.
        if (context is IExportContext2D context2D)
            foreach (var element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElements())
            {
                if (context.IsCanceled()) break;
                var node = new ElementNode { Document = document, ElementId = element.Id };
                // The returned action is ignored, so Skip does not leave out the element as it
                // does in Revit.
                context2D.OnElementBegin2D(node);
                // A model element's drawn lines: the edges of its solids (no hidden-line removal).
                if (element.Category?.CategoryType != CategoryType.Annotation && element.get_Geometry(new Options { View = view }) is GeometryElement geometry)
                    foreach (var solid in geometry.OfType<Solid>())
                        foreach (Edge edge in solid.Edges)
                            context2D.OnLineSegment(new LineSegment { StartPoint = edge.AsCurve().GetEndPoint(0), EndPoint = edge.AsCurve().GetEndPoint(1) });
                context2D.OnElementEnd2D(node);
            }
        context.OnViewEnd(view.Id);
        context.Finish();
    }
    public void Dispose() { }
}
