// Stand-in for Revit's API (Autodesk.Revit.DB.CurveLoop, CurveArray, CurveArrArray): ordered curves forming a (usually closed) loop, with its plane, orientation and length.
using System.Collections;

namespace Autodesk.Revit.DB;

public class CurveLoop : APIObject, IEnumerable<Curve>
{
    private readonly List<Curve> curves = new();

    public static CurveLoop Create(IList<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (Curve c in curves) loop.Append(c);
        return loop;
    }

    public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original.curves.Select(c => c.Clone()).ToList());
    public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) => Create(loop.curves.Select(c => c.CreateTransformed(transform)).ToList());

    public void Append(Curve curve)
    {
        if (curves.Count > 0 && !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the loop.");
        curves.Add(curve);
    }

    public int NumberOfCurves() => curves.Count;
    public double GetExactLength() => curves.Sum(c => c.Length);
    public bool IsOpen() => curves.Count == 0 || !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), 1e-6);
    public void Flip()
    {
        var reversed = curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList();
        curves.Clear();
        curves.AddRange(reversed);
    }

    internal IList<XYZ> Points() => curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();

    // Newell's normal of the tessellated loop; zero when the loop is degenerate.
    internal XYZ NewellNormal()
    {
        IList<XYZ> p = Points();
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            XYZ a = p[i], b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new XYZ(x, y, z);
    }

    public bool HasPlane()
    {
        if (curves.Count == 0) return false;
        XYZ n = NewellNormal();
        if (n.IsZeroLength()) return false;
        XYZ unit = n.Normalize(), origin = curves[0].GetEndPoint(0);
        return Points().All(p => Math.Abs((p - origin).DotProduct(unit)) < 1e-6);
    }

    public Plane GetPlane()
    {
        if (!HasPlane()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve loop is not planar.");
        return Plane.CreateByNormalAndOrigin(NewellNormal().Normalize(), curves[0].GetEndPoint(0));
    }

    public bool IsCounterclockwise(XYZ normal) => NewellNormal().DotProduct(normal) > 0;

    public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
    {
        // Offsets each straight edge outward (to the right of travel for a counterclockwise loop about normal) and rejoins the corners.
        var lines = original.curves.Select(c => (a: c.GetEndPoint(0), b: c.GetEndPoint(1))).ToList();
        double sign = original.IsCounterclockwise(normal) ? 1 : -1;
        var offset = lines.Select(l =>
        {
            XYZ dir = (l.b - l.a).Normalize(), outward = dir.CrossProduct(normal).Normalize() * (offsetDist * sign);
            return (a: l.a + outward, d: dir);
        }).ToList();
        var corners = new List<XYZ>();
        for (int i = 0; i < offset.Count; i++)
        {
            var prev = offset[(i - 1 + offset.Count) % offset.Count];
            var cur = offset[i];
            double denom = prev.d.CrossProduct(cur.d).DotProduct(normal);
            if (Math.Abs(denom) < 1e-12) { corners.Add(cur.a); continue; }
            double t = (cur.a - prev.a).CrossProduct(cur.d).DotProduct(normal) / denom;
            corners.Add(prev.a + prev.d * t);
        }
        return Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Count])).ToList());
    }

    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : APIObject, IEnumerable<Curve>
{
    private readonly List<Curve> curves = new();

    public int Size => curves.Count;
    public bool IsEmpty => curves.Count == 0;
    public void Append(Curve curve) => curves.Add(curve);
    public Curve get_Item(int index) => curves[index];
    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArrArray : APIObject, IEnumerable<CurveArray>
{
    private readonly List<CurveArray> arrays = new();

    public int Size => arrays.Count;
    public bool IsEmpty => arrays.Count == 0;
    public void Append(CurveArray array) => arrays.Add(array);
    public CurveArray get_Item(int index) => arrays[index];
    public IEnumerator<CurveArray> GetEnumerator() => arrays.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
