// Stand-in for Revit's API (Autodesk.Revit.DB.DirectShape): an element made from given geometry (its solids give its box and geometry).
namespace Autodesk.Revit.DB;

public class DirectShape : Element
{
    private List<GeometryObject> shape = new();

    private DirectShape(Document document, ElementId categoryId) : base(document)
    {
        Category = Category.GetCategory(document, categoryId);
        AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty);
        AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty);
    }

    public static DirectShape CreateElement(Document document, ElementId categoryId) => new(document, categoryId);

    /// <summary>
    /// Any geometry is taken here, where Revit throws for a shape that is not valid for a
    /// DirectShape.
    /// </summary>
    public void SetShape(IList<GeometryObject> shape)
    {
        List<GeometryObject> old = this.shape;
        Document.Track(() => this.shape = old);
        this.shape = shape.ToList();
    }

    public void SetName(string name) => Name = name;

    public override GeometryElement? get_Geometry(Options options) => new(shape);

    protected override BoundingBoxXYZ? ComputeBoundingBox() => new GeometryElement(shape).GetBoundingBox();
}
