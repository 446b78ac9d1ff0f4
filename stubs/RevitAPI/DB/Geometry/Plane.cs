// Stand-in for Revit's API (Autodesk.Revit.DB.Plane): a plane by origin and basis, with projection.
namespace Autodesk.Revit.DB;

public class Plane : GeometryObject
{
    private Plane(XYZ origin, XYZ xVec, XYZ yVec)
    {
        Origin = origin; XVec = xVec.Normalize(); YVec = yVec.Normalize(); Normal = XVec.CrossProduct(YVec).Normalize();
    }

    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
    public XYZ Normal { get; }

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        XYZ n = normal.Normalize();
        XYZ x = Math.Abs(n.Z) > 0.9 ? XYZ.BasisX - n * n.X : XYZ.BasisZ.CrossProduct(n);
        x = x.Normalize();
        return new Plane(origin, x, n.CrossProduct(x));
    }
}
