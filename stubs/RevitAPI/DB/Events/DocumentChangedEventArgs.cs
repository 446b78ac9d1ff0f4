// Stand-in for Revit's API (Autodesk.Revit.DB.Events.DocumentChangedEventArgs): raised after a transaction that added, changed or deleted elements commits.
namespace Autodesk.Revit.DB.Events;

public class DocumentChangedEventArgs : EventArgs
{
    internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        Document = document;
    }

    public Document Document { get; }
    public Document GetDocument() => Document;
}
