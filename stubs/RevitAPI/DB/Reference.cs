// Stand-in for Revit's API (Autodesk.Revit.DB.Reference, ReferenceArray): a reference to an element (or a point on it).
using System.Collections;

namespace Autodesk.Revit.DB;

public class Reference : APIObject
{
    public Reference(Element element) : this(element.Id) { }
    internal Reference(ElementId elementId) { ElementId = elementId; }

    public ElementId ElementId { get; }
    public XYZ? GlobalPoint { get; internal set; }
    internal int? FaceIndex { get; init; }
    public ElementReferenceType ElementReferenceType => FaceIndex is null ? ElementReferenceType.REFERENCE_TYPE_NONE : ElementReferenceType.REFERENCE_TYPE_SURFACE;

    public string ConvertToStableRepresentation(Document document) => (document.GetElement(ElementId)?.UniqueId ?? ElementId.ToString()) + (FaceIndex is int i ? ":" + i + ":SURFACE" : "");

    /// <summary>
    /// This returns null when the element or face is not found, while Revit throws
    /// ArgumentException for a representation it cannot parse.
    /// </summary>
    public static Reference? ParseFromStableRepresentation(Document document, string representation)
    {
        var parts = representation.Split(':');
        if (document.GetElement(parts[0]) is not Element e) return null;
        if (parts.Length < 3 || !int.TryParse(parts[1], out int index)) return new Reference(e);
        if (index < 0) return (e as FamilyInstance)?.GetReferences((FamilyInstanceReferenceType)(-1 - index)).FirstOrDefault();
        return e.get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>().SelectMany(s => s.Faces).FirstOrDefault(f => f.Index == index)?.Reference;
    }
}

/// <summary>
/// Revit's enum has further members, such as instance, cut edge and mesh references.
/// </summary>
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
    public void Append(Reference reference) => items.Add(reference);
    public IEnumerator<Reference> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
