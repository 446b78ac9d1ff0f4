// Stand-in for Revit's API (Autodesk.Revit.DB.TemporaryViewMode): the temporary modes a view can be put in.
namespace Autodesk.Revit.DB;

public enum TemporaryViewMode
{
    RevealHiddenElements = 0,
    TemporaryHideIsolate = 1,
    WorksharingDisplay = 2,
    TemporaryViewProperties = 3,
}
