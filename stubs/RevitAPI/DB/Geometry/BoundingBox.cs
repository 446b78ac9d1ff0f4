// Stand-in for Revit's API (Autodesk.Revit.DB.BoundingBoxXYZ, BoundingBoxUV, Outline): boxes with their extents.
namespace Autodesk.Revit.DB;

public class BoundingBoxXYZ : APIObject
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public bool Enabled { get; set; } = true;

    public XYZ get_Bounds(int index) => index == 0 ? Min : Max;
    public void set_Bounds(int index, XYZ value) { if (index == 0) Min = value; else Max = value; }
    public bool get_BoundEnabled(int bound, int dimension) => Enabled;
    public void set_BoundEnabled(int bound, int dimension, bool enabled) { }
}

public class BoundingBoxUV : APIObject
{
    public BoundingBoxUV() { }
    public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }

    public UV Min { get; set; } = UV.Zero;
    public UV Max { get; set; } = UV.Zero;
}

public class Outline : APIObject
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
    public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }

    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

    public void AddPoint(XYZ point)
    {
        MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
        MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
    }

    public bool Contains(XYZ point, double tolerance) =>
        point.X >= MinimumPoint.X - tolerance && point.Y >= MinimumPoint.Y - tolerance && point.Z >= MinimumPoint.Z - tolerance
        && point.X <= MaximumPoint.X + tolerance && point.Y <= MaximumPoint.Y + tolerance && point.Z <= MaximumPoint.Z + tolerance;

    public bool Intersects(Outline other, double tolerance) =>
        MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
        && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
        && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;

    public double GetDiagonalLength() => MinimumPoint.DistanceTo(MaximumPoint);
}
