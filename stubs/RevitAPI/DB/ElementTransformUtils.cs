// Stand-in for Revit's API (Autodesk.Revit.DB.ElementTransformUtils): moves and rotates elements through their location (undone on roll back).
namespace Autodesk.Revit.DB;

public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
    {
        Element element = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        if (element.Location?.Move(translation) != true) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
    }

    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        Element element = document.GetElement(elementToRotate) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        if (element.Location?.Rotate(axis, angle) != true) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be rotated.");
        (element as ElevationMarker)?.RotateViews(axis, angle);
    }
}
