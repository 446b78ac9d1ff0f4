// Stand-in for Revit's API (Autodesk.Revit.DB.Structure.Rebar and its host data): bars placed in a concrete host.
namespace Autodesk.Revit.DB.Structure;

public class Rebar : Element
{
    public Rebar(Document document, Element host) : base(document, BuiltInCategory.OST_Rebar) { HostId = host.Id; }

    public ElementId HostId { get; }
    public double Volume { get; set; }
}

public class RebarBarType : ElementType
{
    public RebarBarType(Document document, string name) : base(document, BuiltInCategory.OST_Rebar, name) { }

    public double BarNominalDiameter { get; set; }
}

public class RebarCoverType : ElementType
{
    public RebarCoverType(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }

    public double CoverDistance { get; set; }
}

public class RebarHostData : APIObject
{
    private readonly Element host;

    private RebarHostData(Element host) { this.host = host; }

    /// <summary>
    /// This is never null here, whatever the element, while Revit returns null when the element
    /// cannot host rebar.
    /// </summary>
    public static RebarHostData? GetRebarHostData(Element host) => new RebarHostData(host);

    public IList<Rebar> GetRebarsInHost() =>
        new FilteredElementCollector(host.Document).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.HostId == host.Id).ToList();

    public IList<Reference> GetExposedFaces() => new List<Reference>();

    public RebarCoverType? GetCoverType(Reference face) => null;
}
