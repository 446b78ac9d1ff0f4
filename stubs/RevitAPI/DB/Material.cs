// Stand-in for Revit's API (Autodesk.Revit.DB.Material, Color): a named material with its class and colour.
namespace Autodesk.Revit.DB;

public class Material : Element
{
    public Material(Document document, string name) : base(document, BuiltInCategory.OST_Materials) { Name = name; }

    public static ElementId Create(Document document, string name) => new Material(document, name).Id;

    public string MaterialClass { get; set; } = string.Empty;
    public Color Color { get; set; } = new Color(128, 128, 128);
    public int Transparency { get; set; }
    public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
}

public class Color : APIObject
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    /// <summary>
    /// IsValid is true even for InvalidColorValue, which is plain black here, while in Revit that
    /// value reports IsValid false.
    /// </summary>
    public bool IsValid => true;
    public static Color InvalidColorValue => new(0, 0, 0);
}
