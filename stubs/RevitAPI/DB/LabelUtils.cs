// Stand-in for Revit's API (Autodesk.Revit.DB.LabelUtils): the display labels of units and symbols.
namespace Autodesk.Revit.DB;

public static class LabelUtils
{
    /// <summary>
    /// Unlike Revit, which takes labels from its localized tables, this builds the label from the
    /// id text.
    /// </summary>
    public static string GetLabelForUnit(ForgeTypeId unitTypeId)
    {
        string id = unitTypeId?.TypeId ?? string.Empty;
        int colon = id.IndexOf(':'), dash = id.LastIndexOf('-');
        string name = colon >= 0 && dash > colon ? id[(colon + 1)..dash] : id;
        string label = System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        return label.Length > 0 ? char.ToUpperInvariant(label[0]) + label[1..] : label;
    }

    public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => SymbolTypeId.Text(symbolTypeId);
}
