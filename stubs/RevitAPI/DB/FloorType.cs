// Stand-in for Revit's API (Autodesk.Revit.DB.FloorType, RoofType, CeilingType): the named system types of floors, roofs and ceilings.
namespace Autodesk.Revit.DB;

public class FloorType : HostObjAttributes
{
    public FloorType(Document document, string name) : base(document, BuiltInCategory.OST_Floors, name) { }
}

public class RoofType : HostObjAttributes
{
    public RoofType(Document document, string name) : base(document, BuiltInCategory.OST_Roofs, name) { }
}

public class CeilingType : HostObjAttributes
{
    public CeilingType(Document document, string name) : base(document, BuiltInCategory.OST_Ceilings, name) { }
}
