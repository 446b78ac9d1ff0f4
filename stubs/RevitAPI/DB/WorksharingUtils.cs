// Stand-in for Revit's API (Autodesk.Revit.DB.WorksharingUtils, WorksharingTooltipInfo, CheckoutStatus, ModelUpdatesStatus): who created, changed and owns an element (the stand-in keeps no users: nothing is owned, all is current).
namespace Autodesk.Revit.DB;

public static class WorksharingUtils
{
    public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) => new();
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.NotOwned;
    public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => ModelUpdatesStatus.CurrentWithCentral;
}

public enum CheckoutStatus { OwnedByOtherUser, NotOwned }

public enum ModelUpdatesStatus { CurrentWithCentral, DeletedInCentral }

public class WorksharingTooltipInfo : APIObject
{
    public string Creator { get; set; } = string.Empty;
    public string LastChangedBy { get; set; } = string.Empty;
}
