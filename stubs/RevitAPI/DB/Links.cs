// Stand-in for Revit's API (Autodesk.Revit.DB.ImportInstance, RevitLinkType, RevitLinkInstance): imported CAD and linked models placed in the model.
namespace Autodesk.Revit.DB;

public class ImportInstance : Element
{
    public ImportInstance(Document document, string name, ElementId ownerViewId) : base(document)
    {
        Name = name;
        OwnerViewId = ownerViewId;
        AddParameter(BuiltInParameter.IMPORT_SYMBOL_NAME, StorageType.String, name);
    }

    public bool IsLinked { get; set; }
}

public class RevitLinkType : ElementType
{
    public RevitLinkType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }

    public bool IsNestedLink { get; set; }

    // Each host phase maps to the linked model's phase of the same name (the model of a placed instance of this type).
    public IDictionary<ElementId, ElementId> GetPhaseMap()
    {
        Document? linked = Document.AllElements.OfType<RevitLinkInstance>().FirstOrDefault(i => i.GetTypeId() == Id)?.GetLinkDocument();
        var linkedPhases = linked?.AllElements.OfType<Phase>().ToList() ?? new List<Phase>();
        return Document.AllElements.OfType<Phase>()
            .Select(p => (Host: p.Id, Linked: linkedPhases.FirstOrDefault(l => l.Name == p.Name)?.Id))
            .Where(m => m.Linked is not null).ToDictionary(m => m.Host, m => m.Linked!);
    }
}

public class RevitLinkInstance : Element
{
    private readonly Document? linkDocument;

    public RevitLinkInstance(Document document, string name, Document? linkDocument) : base(document)
    {
        Name = name;
        this.linkDocument = linkDocument;
    }

    // The linked model when loaded (a separately opened model file), else null as for an unloaded link.
    public Document? GetLinkDocument() => linkDocument;
    public Transform GetTotalTransform() => Transform.Identity;
    public Transform GetTransform() => Transform.Identity;
}
