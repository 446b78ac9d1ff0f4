// Stand-in for Revit's API (Autodesk.Revit.DB.InstanceVoidCutUtils): the model holds no void cuts, so no element is cut by a void instance.
namespace Autodesk.Revit.DB;

public static class InstanceVoidCutUtils
{
    public static ICollection<ElementId> GetCuttingVoidInstances(Element element) => new List<ElementId>();
}
