// Stand-in for Revit's API (Autodesk.Revit.DB.Revision, RevisionCloud): a project revision and the clouds drawn for it.
namespace Autodesk.Revit.DB;

public class Revision : Element
{
    public Revision(Document document) : base(document, BuiltInCategory.INVALID) { }

    /// <summary>
    /// This can be set here, while in Revit SequenceNumber is read-only and changes only by
    /// reordering revisions.
    /// </summary>
    public int SequenceNumber { get; set; }
    public string Description { get; set; } = "";
    public string RevisionDate { get; set; } = "";
    public bool Issued { get; set; }
    public string IssuedTo { get; set; } = "";
    public string IssuedBy { get; set; } = "";
}

public class RevisionCloud : Element
{
    public RevisionCloud(Document document, ElementId ownerViewId, ElementId revisionId) : base(document, BuiltInCategory.INVALID)
    {
        OwnerViewId = ownerViewId;
        RevisionId = revisionId;
    }

    public ElementId RevisionId { get; set; }
}
