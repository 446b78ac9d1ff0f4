// Stand-in for Revit's API (Autodesk.Revit.DB.Area): an area of an area plan, a spatial element with its outline like a room.
namespace Autodesk.Revit.DB;

public class Area : SpatialElement
{
    public Area(Document document, ElementId levelId) : base(document, BuiltInCategory.OST_Areas, levelId) { }
}
