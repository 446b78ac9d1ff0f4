// Stand-in for Revit's API (Autodesk.Revit.Creation.FamilyItemFactory): makes forms in a family document (an extrusion's solid from its profile).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public class FamilyItemFactory
{
    private readonly Autodesk.Revit.DB.Document document;

    internal FamilyItemFactory(Autodesk.Revit.DB.Document document) { this.document = document; }

    public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
    {
        var loops = profile.Select(array => CurveLoop.Create(array.ToList())).ToList();
        return new Extrusion(document, GeometryCreationUtilities.CreateExtrusionGeometry(loops, sketchPlane.GetPlane().Normal, end));
    }
}
