// Stand-in for Revit's API (Autodesk.Revit.DB.FamilyManager, FamilyParameter, FamilyType): the parameters and types of a family document.
namespace Autodesk.Revit.DB;

public class FamilyParameter : APIObject
{
}
