// Stand-in for Revit's API (Autodesk.Revit.DB.BoundaryValidation): checks that loops form a valid horizontal profile (closed, flat, level, edges not crossing).
namespace Autodesk.Revit.DB;

public static class BoundaryValidation
{
    public static bool IsValidHorizontalBoundary(IList<CurveLoop> curveLoops)
    {
        if (curveLoops is null || curveLoops.Count == 0) return false;
        var segments = new List<(XYZ a, XYZ b)>();
        double? z = null;
        foreach (CurveLoop loop in curveLoops)
        {
            if (loop.IsOpen() || !loop.HasPlane()) return false;
            if (Math.Abs(Math.Abs(loop.GetPlane().Normal.Z) - 1) > 1e-9) return false;
            IList<XYZ> p = loop.Points();
            if (z is null) z = p[0].Z; else if (Math.Abs(p[0].Z - z.Value) > 1e-6) return false;
            for (int i = 0; i < p.Count; i++) segments.Add((p[i], p[(i + 1) % p.Count]));
        }
        for (int i = 0; i < segments.Count; i++)
            for (int j = i + 1; j < segments.Count; j++)
                if (ProperlyCross(segments[i], segments[j])) return false;
        return true;
    }

    private static bool ProperlyCross((XYZ a, XYZ b) s, (XYZ a, XYZ b) t)
    {
        static double Cross(XYZ o, XYZ p, XYZ q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = Cross(t.a, t.b, s.a), d2 = Cross(t.a, t.b, s.b), d3 = Cross(s.a, s.b, t.a), d4 = Cross(s.a, s.b, t.b);
        return ((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9)) && ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9));
    }
}
