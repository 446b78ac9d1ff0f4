// Stand-in for Revit's API (Autodesk.Revit.DB.PlanViewRange, PlanViewPlane): a plan's view range, every plane on the plan's level at Revit's default offsets.
namespace Autodesk.Revit.DB;

public enum PlanViewPlane
{
    TopClipPlane = 0,
    CutPlane = 1,
    BottomClipPlane = 2,
}

public class PlanViewRange : APIObject
{
    private readonly ElementId levelId;

    public PlanViewRange(ElementId levelId) { this.levelId = levelId; }

    public ElementId GetLevelId(PlanViewPlane planViewPlane) => levelId;

    // Top 2300 mm, cut 1200 mm, bottom and view depth 0, in feet above the level.
    public double GetOffset(PlanViewPlane planViewPlane) => planViewPlane switch
    {
        PlanViewPlane.TopClipPlane => 2300.0 / 304.8,
        PlanViewPlane.CutPlane => 1200.0 / 304.8,
        _ => 0.0,
    };
}
