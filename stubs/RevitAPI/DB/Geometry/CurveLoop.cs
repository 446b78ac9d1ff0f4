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

    public void Append(Curve curve)
    {
        if (curves.Count > 0 && !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the loop.");
        curves.Add(curve);
    }

    public double GetExactLength() => curves.Sum(c => c.Length);
    public bool IsOpen() => curves.Count == 0 || !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), 1e-6);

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

    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : APIObject, IEnumerable<Curve>
{
    private readonly List<Curve> curves = new();

    public bool IsEmpty => curves.Count == 0;
    public void Append(Curve curve) => curves.Add(curve);
    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArrArray : APIObject, IEnumerable<CurveArray>
{
    private readonly List<CurveArray> arrays = new();

    public bool IsEmpty => arrays.Count == 0;
    public void Append(CurveArray array) => arrays.Add(array);
    public IEnumerator<CurveArray> GetEnumerator() => arrays.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
