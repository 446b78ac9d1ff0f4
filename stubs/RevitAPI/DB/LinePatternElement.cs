// Stand-in for Revit's API (Autodesk.Revit.DB.LinePatternElement): a named line pattern; Solid is no element, only a fixed id.
namespace Autodesk.Revit.DB;

public class LinePatternElement : Element
{
    public LinePatternElement(Document document, string name) : base(document) { Name = name; }

    public static ElementId GetSolidPatternId() => new(-3000010);
}
