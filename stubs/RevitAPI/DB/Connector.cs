// Stand-in for Revit's API (Autodesk.Revit.DB.Connector and its manager): MEP connectors and the links between them.
namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 64 }

    public class Connector : APIObject
    {
        public Connector(Element owner, ConnectorType connectorType = ConnectorType.End) { Owner = owner; ConnectorType = connectorType; }

        public Element Owner { get; }
        public ConnectorType ConnectorType { get; }
        public Plumbing.PipeSystemType PipeSystemType { get; set; }
        public Mechanical.DuctSystemType DuctSystemType { get; set; }
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public double Flow { get; set; }
        public double PressureDrop { get; set; }
        public bool IsConnected => AllRefs.Count > 0;
    }

    /// <summary>
    /// This stub's set is a List, so it has Count and Add; Revit's ConnectorSet is its own API set
    /// with Size, Insert and Erase.
    /// </summary>
    public class ConnectorSet : List<Connector> { }

    public class ConnectorManager : APIObject
    {
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class MEPCurve : Element
    {
        public MEPCurve(Document document, BuiltInCategory category) : base(document, category) { }

        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>
    /// Revit's enum has many more system types; only these three exist here.
    /// </summary>
    public enum PipeSystemType { UndefinedSystemType = 0, Sanitary = 16, Vent = 17 }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1 }
}
