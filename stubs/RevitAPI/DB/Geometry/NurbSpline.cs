// Stand-in for Revit's API (Autodesk.Revit.DB.NurbSpline): a rational B-spline curve from degree, knots, control points and weights, evaluated by de Boor's algorithm.
namespace Autodesk.Revit.DB;

public class NurbSpline : Curve
{
    private int degree;
    private List<double> knots = new(), weights = new();
    private List<XYZ> controlPoints = new();

    private NurbSpline() { }

    public static Curve CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints, IList<double> weights)
    {
        // Weights and knot order go unchecked here; Revit also rejects non-positive weights and
        // decreasing knots.
        if (degree < 1 || controlPoints.Count <= degree || knots.Count != controlPoints.Count + degree + 1 || weights.Count != controlPoints.Count)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The knots, control points and weights do not make a NURBS curve of this degree.");
        return new NurbSpline { degree = degree, knots = knots.ToList(), controlPoints = controlPoints.ToList(), weights = weights.ToList(), start = knots[degree], end = knots[controlPoints.Count] };
    }

    public override XYZ EvaluateRaw(double t)
    {
        t = Math.Min(Math.Max(t, knots[degree]), knots[controlPoints.Count]);
        int k = degree;
        while (k < controlPoints.Count - 1 && t >= knots[k + 1]) k++;
        var d = Enumerable.Range(0, degree + 1).Select(j => (p: controlPoints[j + k - degree] * weights[j + k - degree], w: weights[j + k - degree])).ToArray();
        for (int r = 1; r <= degree; r++)
            for (int j = degree; j >= r; j--)
            {
                int i = j + k - degree;
                double a = (t - knots[i]) / (knots[i + degree - r + 1] - knots[i]);
                d[j] = (d[j - 1].p * (1 - a) + d[j].p * a, d[j - 1].w * (1 - a) + d[j].w * a);
            }
        return d[degree].p / d[degree].w;
    }

    protected override double RawLength(double from, double to)
    {
        const int n = 64;
        double sum = 0;
        for (int i = 0; i < n; i++) sum += EvaluateRaw(from + (to - from) * i / n).DistanceTo(EvaluateRaw(from + (to - from) * (i + 1) / n));
        return sum;
    }

    protected override int Segments() => 16;

    public override Curve CreateTransformed(Transform transform) =>
        new NurbSpline { degree = degree, knots = knots.ToList(), weights = weights.ToList(), controlPoints = controlPoints.Select(transform.OfPoint).ToList(), start = start, end = end, IsBound = IsBound };

    protected override Curve Copy(double s, double e, bool bound) =>
        new NurbSpline { degree = degree, knots = knots.ToList(), weights = weights.ToList(), controlPoints = controlPoints.ToList(), start = s, end = e, IsBound = bound };
}
