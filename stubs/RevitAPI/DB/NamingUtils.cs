// Stand-in for Revit's API (Autodesk.Revit.DB.NamingUtils): checks a name against the characters Revit refuses in element names.
namespace Autodesk.Revit.DB;

public static class NamingUtils
{
    public static bool IsValidName(string name) => !string.IsNullOrEmpty(name) && name.IndexOfAny(@"\:{}[]|;<>?`~".ToCharArray()) < 0;
}
