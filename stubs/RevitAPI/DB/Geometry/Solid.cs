// Stand-in for Revit's API (Autodesk.Revit.DB geometry: Options, GeometryElement, GeometryInstance, Solid, Face, PlanarFace, Edge, Mesh, MeshTriangle, the arrays, SolidUtils, GeometryCreationUtilities): elements' geometry as straight prisms (a floor outline extruded up), with real volumes, areas, faces and triangles.
using System.Collections;

namespace Autodesk.Revit.DB;

public class Options : APIObject
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public View? View { get; set; }
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }

    // A prism per element: walls along their location line, rooms from their outline, others from their bounding box.
    internal static GeometryElement FromElement(Element element)
    {
        var list = new List<GeometryObject>();
        Solid? solid = element switch
        {
            SpatialElement room when room.Outline.Count > 0 => Solid.Prism(room.Outline[0], room.get_BoundingBox(null)!.Max.Z - room.get_BoundingBox(null)!.Min.Z),
            Wall wall when wall.Location is LocationCurve lc && lc.Curve is Line && wall.get_BoundingBox(null) is BoundingBoxXYZ box => Solid.WallPrism(wall, lc.Curve, box.Min.Z, box.Max.Z),
            _ => element.get_BoundingBox(null) is BoundingBoxXYZ b && b.Max.Z > b.Min.Z ? Solid.Box(b.Min, b.Max) : null,
        };
        if (solid is not null) { solid.OwnerId = element.Id; list.Add(solid); }
        if (element is CurveElement ce) list.Add(ce.GeometryCurve);
        return new GeometryElement(list);
    }

    public GeometryElement GetTransformed(Transform transform) =>
        new(objects.Select(o => o switch { Solid s => SolidUtils.CreateTransformed(s, transform), Curve c => c.CreateTransformed(transform), _ => o }));

    public BoundingBoxXYZ? GetBoundingBox()
    {
        var boxes = objects.OfType<Solid>().Select(s => s.GetBoundingBox()).ToList();
        if (boxes.Count == 0) return null;
        return new BoundingBoxXYZ { Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)), Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)) };
    }

    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement symbolGeometry;

    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { this.symbolGeometry = symbolGeometry; Transform = transform; }

    public Transform Transform { get; }
    public GeometryElement GetSymbolGeometry() => symbolGeometry;
    public GeometryElement GetInstanceGeometry() => symbolGeometry.GetTransformed(Transform);
    public GeometryElement GetInstanceGeometry(Transform transform) => symbolGeometry.GetTransformed(transform.Multiply(Transform));
}

public class Solid : GeometryObject
{
    private readonly List<List<XYZ>> facePolygons;

    private Solid(List<List<XYZ>> facePolygons) { this.facePolygons = facePolygons; }

    internal static Solid Prism(CurveLoop loop, double height)
    {
        var bottom = loop.Points().ToList();
        if (CurveLoopArea(bottom) < 0) bottom.Reverse();
        XYZ up = new XYZ(0, 0, height);
        var faces = new List<List<XYZ>> { bottom.AsEnumerable().Reverse().ToList(), bottom.Select(p => p + up).ToList() };
        for (int i = 0; i < bottom.Count; i++)
        {
            XYZ a = bottom[i], b = bottom[(i + 1) % bottom.Count];
            faces.Add(new List<XYZ> { a, b, b + up, a + up });
        }
        return new Solid(faces);
    }

    internal static Solid Box(XYZ min, XYZ max)
    {
        var pts = new List<XYZ> { new(min.X, min.Y, min.Z), new(max.X, min.Y, min.Z), new(max.X, max.Y, min.Z), new(min.X, max.Y, min.Z) };
        return Prism(CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % 4])).ToList()), max.Z - min.Z);
    }

    internal static Solid WallPrism(Wall wall, Curve line, double z0, double z1)
    {
        XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1), dir = (b - a).Normalize(), side = new XYZ(-dir.Y, dir.X, 0) * (wall.Width / 2);
        a = new XYZ(a.X, a.Y, z0); b = new XYZ(b.X, b.Y, z0);
        var pts = new List<XYZ> { a - side, b - side, b + side, a + side };
        Solid prism = Prism(CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % 4])).ToList()), z1 - z0);
        prism.MaterialId = wall.WallType?.GetCompoundStructure()?.GetLayers().FirstOrDefault()?.MaterialId ?? ElementId.InvalidElementId;
        return prism;
    }

    private static double CurveLoopArea(IList<XYZ> p)
    {
        double sum = 0;
        for (int i = 0; i < p.Count; i++) sum += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
        return sum / 2;
    }

    internal ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    internal ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
    public FaceArray Faces => new(facePolygons.Select((f, i) => (Face)new PlanarFace(f) { MaterialElementId = MaterialId, OwnerId = OwnerId, Index = i }));

    public EdgeArray Edges
    {
        get
        {
            var edges = new EdgeArray();
            var seen = new HashSet<string>();
            foreach (var f in facePolygons)
                for (int i = 0; i < f.Count; i++)
                {
                    XYZ a = f[i], b = f[(i + 1) % f.Count];
                    string key = string.Join("|", new[] { a.ToString(), b.ToString() }.OrderBy(s => s, StringComparer.Ordinal));
                    if (seen.Add(key)) edges.Append(new Edge(Line.CreateBound(a, b)));
                }
            return edges;
        }
    }

    // Divergence theorem over the planar faces (outward normals).
    public double Volume => facePolygons.Sum(f => { var n = PlanarFace.Newell(f); return f[0].DotProduct(n) / 2; }) / 3;

    public BoundingBoxXYZ GetBoundingBox()
    {
        var pts = facePolygons.SelectMany(f => f).ToList();
        if (pts.Count == 0) return new BoundingBoxXYZ();
        return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
    }

    internal Solid Transformed(Transform transform) => new(facePolygons.Select(f => f.Select(transform.OfPoint).ToList()).ToList()) { MaterialId = MaterialId };
}

public class Face : GeometryObject
{
    protected readonly List<XYZ> polygon;

    internal Face(List<XYZ> polygon) { this.polygon = polygon; }

    public double Area => PlanarFace.Newell(polygon).GetLength() / 2;
    internal ElementId OwnerId { get; init; } = ElementId.InvalidElementId;
    internal int Index { get; init; }
    // An element's face gives a reference to that face (a point on it, and its index in the stable form).
    public Reference? Reference => OwnerId == ElementId.InvalidElementId ? null : new Reference(OwnerId) { GlobalPoint = polygon[0], FaceIndex = Index };
    public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
    internal IList<XYZ> Corners => polygon;

    public EdgeArrayArray EdgeLoops
    {
        get
        {
            var loop = new EdgeArray();
            for (int i = 0; i < polygon.Count; i++) loop.Append(new Edge(Line.CreateBound(polygon[i], polygon[(i + 1) % polygon.Count])));
            var loops = new EdgeArrayArray();
            loops.Append(loop);
            return loops;
        }
    }

    public XYZ ComputeNormal(UV point) => PlanarFace.Newell(polygon).Normalize();

    // Fan triangulation (the faces are convex here: rectangles, or room outlines as drawn).
    public Mesh Triangulate() => Triangulate(0.5);
    public Mesh Triangulate(double levelOfDetail) => new(polygon, Enumerable.Range(1, Math.Max(0, polygon.Count - 2)).Select(i => (0, i, i + 1)).ToList());
}

public class PlanarFace : Face
{
    internal PlanarFace(List<XYZ> polygon) : base(polygon) { }

    public XYZ FaceNormal => Newell(polygon).Normalize();
    public XYZ Origin => polygon[0];

    internal static XYZ Newell(IList<XYZ> p)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            XYZ a = p[i], b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new XYZ(x, y, z);
    }
}

public class Edge : GeometryObject
{
    private readonly Curve curve;

    internal Edge(Curve curve) { this.curve = curve; }

    public Curve AsCurve() => curve;
    /// <summary>
    /// Always null here; in Revit, edges of geometry got with ComputeReferences carry a reference.
    /// </summary>
    public Reference? Reference => null;
    public int Id => 0;
    public XYZ Evaluate(double parameter) => curve.Evaluate(parameter, true);
    public double GetEndParameter(int index) => index == 0 ? 0.0 : 1.0;
    public IList<XYZ> Tessellate() => curve.Tessellate();
}

public class Mesh : GeometryObject
{
    private readonly List<XYZ> vertices;
    private readonly List<(int, int, int)> triangles;

    internal Mesh(List<XYZ> vertices, List<(int, int, int)> triangles) { this.vertices = vertices; this.triangles = triangles; }

    public IList<XYZ> Vertices => vertices;
    public int NumTriangles => triangles.Count;
    public MeshTriangle get_Triangle(int index) => new(vertices, triangles[index]);
}

public class MeshTriangle : APIObject
{
    private readonly IList<XYZ> vertices;
    private readonly (int a, int b, int c) index;

    internal MeshTriangle(IList<XYZ> vertices, (int, int, int) index) { this.vertices = vertices; this.index = index; }

    public XYZ get_Vertex(int i) => vertices[i == 0 ? index.a : i == 1 ? index.b : index.c];
}

public class FaceArray : APIObject, IEnumerable<Face>
{
    private readonly List<Face> items;

    internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }

    public int Size => items.Count;
    public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class EdgeArray : APIObject, IEnumerable<Edge>
{
    private readonly List<Edge> items = new();

    public void Append(Edge edge) => items.Add(edge);
    public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class EdgeArrayArray : APIObject, IEnumerable<EdgeArray>
{
    private readonly List<EdgeArray> items = new();

    public void Append(EdgeArray edges) => items.Add(edges);
    public IEnumerator<EdgeArray> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class SolidUtils
{
    public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
}

public static class GeometryCreationUtilities
{
    // Extrudes the first (outer) loop along the direction by the distance.
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
    {
        // Inner loops are dropped here; Revit cuts them out as holes.
        Solid prism = Solid.Prism(profileLoops[0], extrusionDist);
        XYZ dir = extrusionDir.Normalize();
        if (dir.IsAlmostEqualTo(XYZ.BasisZ)) return prism;
        Transform shear = Transform.Identity;
        shear.BasisZ = dir;
        XYZ origin = profileLoops[0].First().GetEndPoint(0);
        shear.Origin = origin - shear.OfVector(origin);
        return prism.Transformed(shear);
    }
}
