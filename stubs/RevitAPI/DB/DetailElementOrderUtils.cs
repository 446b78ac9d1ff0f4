// Stand-in for Revit's API (Autodesk.Revit.DB.DetailElementOrderUtils): draw order of detail elements in a view; the stand-in keeps no draw order.
namespace Autodesk.Revit.DB;

public static class DetailElementOrderUtils
{
    public static void BringToFront(Document document, View view, ElementId detailElementId)
    {
        if (document.GetElement(detailElementId) is null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
    }
}
