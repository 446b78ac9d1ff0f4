// Stand-in for Revit's API (Autodesk.Revit.DB.IndependentTag): an annotation tag in a view, with its text and head position.
namespace Autodesk.Revit.DB;

public class IndependentTag : Element
{
    public IndependentTag(Document document, ElementId ownerViewId, string tagText = "") : base(document)
    {
        OwnerViewId = ownerViewId;
        TagText = tagText;
    }

    public string TagText { get; set; }
    public ICollection<ElementId> TaggedLocalElementIds { get; set; } = new List<ElementId>();
    public ISet<LinkElementId> GetTaggedElementIds() => TaggedLocalElementIds.Select(id => new LinkElementId(id)).ToHashSet();
    public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
}
