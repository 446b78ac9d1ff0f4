// Stand-in for Revit's API (Autodesk.Revit.DB.ReferencePlane): a named reference plane.
namespace Autodesk.Revit.DB;

public class ReferencePlane : Element
{
    public ReferencePlane(Document document, string name) : base(document) { Name = name; }
}
