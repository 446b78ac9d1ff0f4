// Stand-in for Revit's API (Autodesk.Revit.DB.Events.DocumentChangedEventArgs): what a committed transaction added, changed and deleted.
namespace Autodesk.Revit.DB.Events;

public class DocumentChangedEventArgs : EventArgs
{
    private readonly ICollection<ElementId> added, modified, deleted;

    internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        Document = document; this.added = added; this.modified = modified; this.deleted = deleted;
    }

    public Document Document { get; }
    public Document GetDocument() => Document;
    public ICollection<ElementId> GetAddedElementIds() => added.ToList();
    public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
    public IList<string> GetTransactionNames() => new List<string>();
}
