// Stand-in for Revit's API (Autodesk.Revit.DB.GeometryObject, Curve, Line, IntersectionResult): bound and unbound curves with their parameters, lengths, points and transforms.
namespace Autodesk.Revit.DB;

public class GeometryObject : APIObject
{
}

public abstract class Curve : GeometryObject
{
    protected double start, end;

    public bool IsBound { get; protected set; } = true;
    public Reference? Reference { get; internal set; }

    public abstract XYZ EvaluateRaw(double parameter);
    protected abstract double RawLength(double from, double to);
    public abstract Curve CreateTransformed(Transform transform);
    protected abstract Curve Copy(double start, double end, bool bound);

    public double Length => IsBound ? RawLength(start, end) : double.PositiveInfinity;

    public double GetEndParameter(int index) => Bound(index == 0 ? start : end);
    public XYZ GetEndPoint(int index) => EvaluateRaw(GetEndParameter(index));

    private double Bound(double value) => IsBound ? value : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");

    public double ComputeRawParameter(double normalizedParameter) => start + normalizedParameter * (end - start);
    public XYZ Evaluate(double parameter, bool normalized) => EvaluateRaw(normalized ? ComputeRawParameter(parameter) : parameter);

    // The tangent frame at a parameter: Origin is the point, BasisX the first derivative.
    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        // Derivatives are central differences with step 1e-6, so they are approximate, where Revit
        // evaluates them from the curve's own form.
        double raw = normalized ? ComputeRawParameter(parameter) : parameter, h = 1e-6;
        XYZ p = EvaluateRaw(raw), d1 = (EvaluateRaw(raw + h) - EvaluateRaw(raw - h)) / (2 * h), d2 = (EvaluateRaw(raw + h) - p * 2 + EvaluateRaw(raw - h)) / (h * h);
        Transform t = Transform.Identity;
        t.Origin = p; t.BasisX = d1; t.BasisY = d2; t.BasisZ = d1.CrossProduct(d2);
        return t;
    }

    public virtual IList<XYZ> Tessellate()
    {
        int n = Math.Max(1, Segments());
        return Enumerable.Range(0, n + 1).Select(i => EvaluateRaw(start + (end - start) * i / n)).ToList();
    }

    protected virtual int Segments() => 1;

    // Closest point on the curve (by parameter search over the bound range).
    public IntersectionResult? Project(XYZ point)
    {
        // Revit projects exactly, but this stub searches: 200 samples, then 60 rounds of ternary
        // search, and an unbound curve is searched only between raw parameters -1e6 and 1e6.
        double a = IsBound ? start : -1e6, b = IsBound ? end : 1e6;
        double best = a, bestDistance = double.MaxValue;
        const int steps = 200;
        for (int i = 0; i <= steps; i++)
        {
            double t = a + (b - a) * i / steps, d = EvaluateRaw(t).DistanceTo(point);
            if (d < bestDistance) { bestDistance = d; best = t; }
        }
        double lo = Math.Max(a, best - (b - a) / steps), hi = Math.Min(b, best + (b - a) / steps);
        for (int i = 0; i < 60; i++)
        {
            double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (EvaluateRaw(m1).DistanceTo(point) < EvaluateRaw(m2).DistanceTo(point)) hi = m2; else lo = m1;
        }
        double tBest = (lo + hi) / 2;
        XYZ xyz = EvaluateRaw(tBest);
        return new IntersectionResult { XYZPoint = xyz, Parameter = tBest, Distance = xyz.DistanceTo(point) };
    }

    public double Distance(XYZ point) => Project(point)?.Distance ?? double.MaxValue;
}

public class IntersectionResult : APIObject
{
    public XYZ XYZPoint { get; set; } = XYZ.Zero;
    public double Parameter { get; set; }
    public double Distance { get; set; }
}

public class Line : Curve
{
    private XYZ origin = XYZ.Zero, direction = XYZ.BasisX;

    private Line() { }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        double length = endpoint1.DistanceTo(endpoint2);
        if (length < 1.0 / 256.0) throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
        return new Line { origin = endpoint1, direction = (endpoint2 - endpoint1) / length, start = 0, end = length };
    }

    public static Line CreateUnbound(XYZ origin, XYZ direction) =>
        new() { origin = origin, direction = direction.Normalize(), IsBound = false, start = 0, end = 1 };

    public XYZ Origin => origin;
    public XYZ Direction => direction;

    public override XYZ EvaluateRaw(double parameter) => origin + direction * parameter;
    protected override double RawLength(double from, double to) => Math.Abs(to - from);
    protected override Curve Copy(double s, double e, bool bound) => new Line { origin = origin, direction = direction, start = s, end = e, IsBound = bound, Reference = Reference };

    public override Curve CreateTransformed(Transform transform)
    {
        if (!IsBound) return CreateUnbound(transform.OfPoint(origin), transform.OfVector(direction));
        return CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));
    }
}
