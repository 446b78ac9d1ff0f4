// Stand-in for Revit's API (Autodesk.Revit.DB.FilterElement): a named view filter.
namespace Autodesk.Revit.DB;

public class FilterElement : Element
{
    public FilterElement(Document document, string name) : base(document) { Name = name; }
}
