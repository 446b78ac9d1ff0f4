// Stand-in for Revit's API (Autodesk.Revit.DB.TemporaryViewMode): the temporary modes a view can be put in.
namespace Autodesk.Revit.DB;

public enum TemporaryViewMode
{
    TemporaryHideIsolate = 1,
}
