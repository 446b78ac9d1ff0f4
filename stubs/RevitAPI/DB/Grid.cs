// Stand-in for Revit's API (Autodesk.Revit.DB.Grid): a named grid line.
namespace Autodesk.Revit.DB;

public class Grid : Element
{
    public Grid(Document document, string name) : base(document, BuiltInCategory.OST_Grids) { Name = name; }

    public Curve Curve => ((LocationCurve)Location!).Curve;
    public bool IsCurved => Curve is not Line;
}
