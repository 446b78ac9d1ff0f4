// Stand-in for Revit's API (Autodesk.Revit.DB.Sketch): the profile loops of a sketch-based element.
namespace Autodesk.Revit.DB;

public class Sketch : Element
{
    public Sketch(Document document, CurveArrArray profile) : base(document, BuiltInCategory.INVALID) { Profile = profile; }

    public CurveArrArray Profile { get; }
}
