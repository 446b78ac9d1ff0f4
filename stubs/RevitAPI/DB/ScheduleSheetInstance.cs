// Stand-in for Revit's API (Autodesk.Revit.DB.ScheduleSheetInstance): a schedule placed on a sheet.
namespace Autodesk.Revit.DB;

public class ScheduleSheetInstance : Element
{
    public ScheduleSheetInstance(Document document, ElementId sheetId, ElementId scheduleId) : base(document, BuiltInCategory.INVALID)
    {
        OwnerViewId = sheetId;
        ScheduleId = scheduleId;
    }

    public ElementId ScheduleId { get; }
    public bool IsTitleblockRevisionSchedule => (Document.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;
}
