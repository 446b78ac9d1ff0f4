// Stand-in for Revit's API (Autodesk.Revit.DB.BasePoint): the project base point or the survey point, with its position.
namespace Autodesk.Revit.DB;

public class BasePoint : Element
{
    public BasePoint(Document document, bool isShared) : base(document, isShared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint) { IsShared = isShared; }

    public bool IsShared { get; }
    public XYZ Position { get; set; } = XYZ.Zero;

    public static BasePoint? GetProjectBasePoint(Document document) => Find(document, false);
    public static BasePoint? GetSurveyPoint(Document document) => Find(document, true);

    private static BasePoint? Find(Document document, bool isShared) =>
        new FilteredElementCollector(document).OfClass(typeof(BasePoint)).Cast<BasePoint>().FirstOrDefault(p => p.IsShared == isShared);
}
