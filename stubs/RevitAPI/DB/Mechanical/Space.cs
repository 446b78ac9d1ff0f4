// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical.Space): an MEP space, a spatial element with its outline like a room.
namespace Autodesk.Revit.DB.Mechanical;

public class Space : SpatialElement
{
    public Space(Document document, ElementId levelId) : base(document, BuiltInCategory.INVALID, levelId) { }
}
