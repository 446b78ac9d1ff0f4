// Stand-in for Revit's API (Autodesk.Revit.DB.CompoundStructure, CompoundStructureLayer, MaterialFunctionAssignment): the layers of a wall/floor type.
namespace Autodesk.Revit.DB;

/// <summary>
/// Revit's enum also has Substrate, Membrane and StructuralDeck, which this stub lacks.
/// </summary>
public enum MaterialFunctionAssignment
{
    None = 0,
    Structure = 1,
    Insulation = 3,
    Finish1 = 4,
    Finish2 = 5,
}

public class CompoundStructureLayer : APIObject
{
    public CompoundStructureLayer() { }
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }

    public double Width { get; set; }
    public MaterialFunctionAssignment Function { get; set; }
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
}

public class CompoundStructure : APIObject
{
    private readonly List<CompoundStructureLayer> layers;

    private CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { this.layers = layers.ToList(); }

    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new(layers);

    public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
    public double GetWidth() => layers.Sum(l => l.Width);
}
