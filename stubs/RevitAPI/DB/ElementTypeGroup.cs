// Stand-in for Revit's API (Autodesk.Revit.DB.ElementTypeGroup): the type groups whose default type Document.GetDefaultElementTypeId answers.
namespace Autodesk.Revit.DB;

public enum ElementTypeGroup
{
    WallType = 0,
    FloorType = 1,
    TextNoteType = 2,
    LinearDimensionType = 3,
    ViewTypeFloorPlan = 4,
    ViewTypeSheet = 5,
}
