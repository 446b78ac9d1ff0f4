// Stand-in for Revit's API (Autodesk.Revit.DB.ReferenceIntersector): ray casts; without Revit's faces it finds nothing.
namespace Autodesk.Revit.DB;

public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

public class ReferenceIntersector : APIObject
{
    public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d) { }

    public bool FindReferencesInRevitLinks { get; set; }

    public ReferenceWithContext? FindNearest(XYZ origin, XYZ direction) => null;
}

public class ReferenceWithContext : APIObject
{
    public double Proximity { get; set; }
}
