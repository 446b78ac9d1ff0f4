// Stand-in for Revit's API (Autodesk.Revit.DB.Reference, ReferenceArray): a reference to an element (or a point on it).
using System.Collections;

namespace Autodesk.Revit.DB;

public class Reference : APIObject
{
    public Reference(Element element) : this(element.Id) { }
    internal Reference(ElementId elementId) { ElementId = elementId; }

    public ElementId ElementId { get; }
    public ElementId LinkedElementId => ElementId.InvalidElementId;
    public XYZ? GlobalPoint { get; internal set; }
    public UV? UVPoint { get; internal set; }
    public ElementReferenceType ElementReferenceType => ElementReferenceType.REFERENCE_TYPE_NONE;

    public string ConvertToStableRepresentation(Document document) => document.GetElement(ElementId)?.UniqueId ?? ElementId.ToString();

    public static Reference? ParseFromStableRepresentation(Document document, string representation) =>
        document.GetElement(representation) is Element e ? new Reference(e) : null;
}

public enum ElementReferenceType
{
    REFERENCE_TYPE_NONE = 0,
    REFERENCE_TYPE_LINEAR = 1,
    REFERENCE_TYPE_SURFACE = 2,
}

public class ReferenceArray : APIObject, IEnumerable<Reference>
{
    private readonly List<Reference> items = new();

    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public void Append(Reference reference) => items.Add(reference);
    public Reference get_Item(int index) => items[index];
    public void Clear() => items.Clear();
    public IEnumerator<Reference> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
