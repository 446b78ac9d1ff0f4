// Stand-in for Revit's API (Autodesk.Revit.UI.UIThemeManager): the UI theme Revit runs; light unless a host sets it.
namespace Autodesk.Revit.UI;

public enum UITheme
{
    Light,
    Dark,
}

public static class UIThemeManager
{
    public static UITheme CurrentTheme { get; set; } = UITheme.Light;
}
