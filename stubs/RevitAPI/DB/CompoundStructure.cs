// Stand-in for Revit's API (Autodesk.Revit.DB.CompoundStructure, CompoundStructureLayer, MaterialFunctionAssignment): the layers of a wall/floor type.
namespace Autodesk.Revit.DB;

public enum MaterialFunctionAssignment
{
    None = 0,
    Structure = 1,
    Substrate = 2,
    Insulation = 3,
    Finish1 = 4,
    Finish2 = 5,
    Membrane = 6,
    StructuralDeck = 7,
}

public class CompoundStructureLayer : APIObject
{
    public CompoundStructureLayer() { }
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }

    public double Width { get; set; }
    public MaterialFunctionAssignment Function { get; set; }
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    public int LayerId { get; set; }
}

public class CompoundStructure : APIObject
{
    private readonly List<CompoundStructureLayer> layers;

    private CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { this.layers = layers.ToList(); }

    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new(layers);

    public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
    public int LayerCount => layers.Count;
    public double GetWidth() => layers.Sum(l => l.Width);
    public double GetLayerWidth(int layerIdx) => layers[layerIdx].Width;
    public ElementId GetMaterialId(int layerIdx) => layers[layerIdx].MaterialId;
}
