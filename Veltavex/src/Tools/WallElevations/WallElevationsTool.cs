/*
 * Registers one tool under two ids and gives it two entry points, a web-view studio and a modal
 * classic window. Both first pass the same check that a document and UI application exist and that
 * the active view is a non-template plan view.
 */
using Veltavex.Shared;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.WallElevations;

[VeltavexTool("solve.wall_elevations")]
[VeltavexTool("wall_elevations")]
public sealed class WallElevationsTool : IVeltavexTool
{
    public string ToolId => "solve.wall_elevations";

    /// <summary>
    /// Warns and returns false at the first failed condition; a null ctx fails the first test
    /// through the null-conditional.
    /// </summary>
    private static bool Validate(ToolLaunchContext ctx)
    {
        if (ctx?.Doc == null || ctx.UiApp == null)
        {
            Alerts.Warn("No active Revit document found.", "WallElevations");
            return false;
        }

        // The type pattern also rejects a null ActiveView.
        if (ctx.Doc.ActiveView is not Autodesk.Revit.DB.ViewPlan viewPlan || viewPlan.IsTemplate)
        {
            Alerts.Warn("Please run this script in a plan or ceiling plan view.", "Invalid View Type");
            return false;
        }

        return true;
    }

    public void LaunchStudio(ToolLaunchContext ctx)
    {
        if (!Validate(ctx)) return;
        // The fallback callback goes through LaunchClassic, so the view check runs again when it
        // is invoked.
        Veltavex.Shared.Studio.StudioWebViewWindow.Launch(ctx, new WallElevationsStudio(), null, null, () => LaunchClassic(ctx), false);
    }

    public void LaunchClassic(ToolLaunchContext ctx)
    {
        if (!Validate(ctx)) return;
        new WallElevationsWindow(ctx).ShowDialog();
    }
}
