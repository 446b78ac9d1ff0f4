// Stand-in for Revit's API (Autodesk.Revit.DB.BoundingBoxXYZ, BoundingBoxUV, Outline): boxes with their extents.
namespace Autodesk.Revit.DB;

public class BoundingBoxXYZ : APIObject
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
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

    public bool Intersects(Outline other, double tolerance) =>
        MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
        && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
        && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
}
