// Stand-in for Revit's API (Autodesk.Revit.DB.Location, LocationPoint, LocationCurve): where an element stands; Move/Rotate change it (undone on roll back).
namespace Autodesk.Revit.DB;

public class Location : APIObject
{
    internal Element? Owner { get; set; }

    public virtual bool Move(XYZ translation) => false;
    public virtual bool Rotate(Line axis, double angle) => false;

    protected void Record(Action undo) { if (Owner is not null) Owner.Document.Track(undo, Owner.Id); }
}

public class LocationPoint : Location
{
    private XYZ point;
    private double rotation;

    public LocationPoint(XYZ point, double rotation = 0.0) { this.point = point; this.rotation = rotation; }

    public XYZ Point
    {
        get => point;
        set { XYZ old = point; Record(() => point = old); point = value; }
    }

    public double Rotation => rotation;

    public override bool Move(XYZ translation) { Point = point + translation; return true; }

    public override bool Rotate(Line axis, double angle)
    {
        XYZ oldPoint = point; double oldRotation = rotation;
        Record(() => { point = oldPoint; rotation = oldRotation; });
        point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(point);
        rotation += angle;
        return true;
    }
}

public class LocationCurve : Location
{
    private Curve curve;

    public LocationCurve(Curve curve) { this.curve = curve; }

    public Curve Curve
    {
        get => curve;
        set { Curve old = curve; Record(() => curve = old); curve = value; }
    }

    public override bool Move(XYZ translation) { Curve = curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
    public override bool Rotate(Line axis, double angle) { Curve = curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin)); return true; }
}
