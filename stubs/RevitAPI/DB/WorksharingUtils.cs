// Stand-in for Revit's API (Autodesk.Revit.DB.WorksharingUtils, WorksharingTooltipInfo): who created and last changed an element (the stand-in keeps no users, so both are empty).
namespace Autodesk.Revit.DB;

public static class WorksharingUtils
{
    public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) => new();
}

public class WorksharingTooltipInfo : APIObject
{
    public string Creator { get; set; } = string.Empty;
    public string LastChangedBy { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
}
