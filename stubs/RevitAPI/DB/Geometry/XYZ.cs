// Stand-in for Revit's API (Autodesk.Revit.DB.XYZ, UV): points and vectors with their maths.
using System.Globalization;

namespace Autodesk.Revit.DB;

public class XYZ : APIObject
{
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public XYZ() : this(0, 0, 0) { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public XYZ Add(XYZ source) => new(X + source.X, Y + source.Y, Z + source.Z);
    public XYZ Subtract(XYZ source) => new(X - source.X, Y - source.Y, Z - source.Z);
    public XYZ Multiply(double value) => new(X * value, Y * value, Z * value);
    public XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) => new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
    public double DistanceTo(XYZ source) => Subtract(source).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

    public static bool IsWithinLengthLimits(XYZ point) => Math.Abs(point.X) < 1e6 && Math.Abs(point.Y) < 1e6 && Math.Abs(point.Z) < 1e6;

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double v) => a.Multiply(v);
    public static XYZ operator *(double v, XYZ a) => a.Multiply(v);
    public static XYZ operator /(XYZ a, double v) => a.Divide(v);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
}

public class UV : APIObject
{
    public static UV Zero { get; } = new(0, 0);

    public UV() : this(0, 0) { }
    public UV(double u, double v) { U = u; V = v; }

    public double U { get; }
    public double V { get; }

    public UV Add(UV source) => new(U + source.U, V + source.V);
    public UV Subtract(UV source) => new(U - source.U, V - source.V);
    public UV Multiply(double value) => new(U * value, V * value);
    public UV Divide(double value) => new(U / value, V / value);
    public UV Negate() => new(-U, -V);
    public double GetLength() => Math.Sqrt(U * U + V * V);
    public double DistanceTo(UV source) => Subtract(source).GetLength();

    public static UV operator +(UV a, UV b) => a.Add(b);
    public static UV operator -(UV a, UV b) => a.Subtract(b);
    public static UV operator -(UV a) => a.Negate();
    public static UV operator *(UV a, double v) => a.Multiply(v);
    public static UV operator *(double v, UV a) => a.Multiply(v);
    public static UV operator /(UV a, double v) => a.Divide(v);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
}
