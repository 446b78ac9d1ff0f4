// Stand-in for Revit's API (Autodesk.Revit.DB.PropertySetElement, StructuralAsset): a material's structural asset.
namespace Autodesk.Revit.DB;

public class PropertySetElement : Element
{
    public PropertySetElement(Document document, string name, StructuralAsset asset) : base(document, BuiltInCategory.INVALID) { Name = name; Asset = asset; }

    private StructuralAsset Asset { get; }

    public StructuralAsset GetStructuralAsset() => Asset;
}

public class StructuralAsset : APIObject
{
    public double Density { get; set; }
}
