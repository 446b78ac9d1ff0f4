// Stand-in for Revit's API (Autodesk.Revit.DB.GenericForm, Extrusion, FreeFormElement): solid forms of a family document, keeping the solid they make.
namespace Autodesk.Revit.DB;

public class GenericForm : Element
{
    protected GenericForm(Document document, Solid solid) : base(document) { Solid = solid; }

    internal Solid Solid { get; }
    public Category? Subcategory { get; set; }

    /// <summary>
    /// The options are ignored, so the same kept solid returns whatever detail level is asked,
    /// unlike Revit.
    /// </summary>
    public override GeometryElement? get_Geometry(Options options) => new(new List<GeometryObject> { Solid });

    protected override BoundingBoxXYZ? ComputeBoundingBox() => new GeometryElement(new List<GeometryObject> { Solid }).GetBoundingBox();
}

public class Extrusion : GenericForm
{
    internal Extrusion(Document document, Solid solid) : base(document, solid) { }
}

public class FreeFormElement : GenericForm
{
    private FreeFormElement(Document document, Solid solid) : base(document, solid) { }

    public static FreeFormElement Create(Document document, Solid geometry) => new(document, geometry);
}
