// Stand-in for Revit's API (Autodesk.Revit.UI.Selection.Selection, ISelectionFilter, ObjectType): the current selection; picking takes from it (no user to click here).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType
{
    Nothing = 0,
    Element = 1,
    Edge = 3,
    Face = 4,
}

public interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

public class Selection : APIObject
{
    private readonly Document document;
    private List<ElementId> ids = new();

    internal Selection(Document document) { this.document = document; }

    public ICollection<ElementId> GetElementIds() => ids.Where(i => document.GetElement(i) is not null).ToList();
    public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();

    // Picking: the selected elements the filter allows stand for the user's clicks; none cancels, as Escape does in Revit.
    public Reference PickObject(ObjectType objectType, ISelectionFilter? selectionFilter = null, string? statusPrompt = null) =>
        PickObjects(objectType, selectionFilter, statusPrompt).First();

    public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter? selectionFilter = null, string? statusPrompt = null)
    {
        var picked = GetElementIds().Select(document.GetElement).Where(e => e is not null && (selectionFilter?.AllowElement(e!) ?? true)).Select(e => new Reference(e!)).ToList();
        if (picked.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
        return picked;
    }

    public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);
}
