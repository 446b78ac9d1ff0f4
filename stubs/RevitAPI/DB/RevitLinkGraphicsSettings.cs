// Stand-in for Revit's API (Autodesk.Revit.DB.RevitLinkGraphicsSettings, LinkVisibility): how a view shows a linked model; here always by the host view.
namespace Autodesk.Revit.DB;

public enum LinkVisibility { ByHostView, Custom }

public class RevitLinkGraphicsSettings : APIObject
{
    public LinkVisibility LinkVisibilityType { get; set; } = LinkVisibility.ByHostView;
}
