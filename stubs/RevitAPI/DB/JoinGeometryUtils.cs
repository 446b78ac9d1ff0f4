// Stand-in for Revit's API (Autodesk.Revit.DB.JoinGeometryUtils): records which elements' geometry is joined (undone on roll back).
namespace Autodesk.Revit.DB;

public static class JoinGeometryUtils
{
    public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
        document.Joins.Contains(Key(firstElement, secondElement));

    /// <summary>
    /// Only an existing join is checked here, while Revit also throws for elements that cannot be
    /// joined.
    /// </summary>
    public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
    {
        if (AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
        var key = Key(firstElement, secondElement);
        document.Track(() => document.Joins.Remove(key));
        document.Joins.Add(key);
    }

    public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
    {
        var key = Key(firstElement, secondElement);
        if (!document.Joins.Contains(key)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        document.Track(() => document.Joins.Add(key));
        document.Joins.Remove(key);
    }

    private static (long, long) Key(Element a, Element b) => (Math.Min(a.Id.Value, b.Id.Value), Math.Max(a.Id.Value, b.Id.Value));
}
