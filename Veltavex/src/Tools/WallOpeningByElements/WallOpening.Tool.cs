/*
 * Registers a Revit tool under four identifiers and offers two launch paths behind one shared
 * check. The studio path opens a web-view studio whose title language follows the UI setting,
 * falling back to the classic modal window, which the other path opens directly.
 */
using System;
using Autodesk.Revit.UI;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.WallOpeningByElements;

[VeltavexTool("solve.wall_openings")]
[VeltavexTool("wall_openings")]
[VeltavexTool("solve.wall_opening_by_elements")]
[VeltavexTool("wall_opening_by_elements")]
public sealed class WallOpeningTool : IVeltavexTool
{
    public string ToolId => "solve.wall_openings";

    /// <summary>
    /// Warns and returns false when the context, its document or its UI application is null;
    /// otherwise runs the context's active-document check and returns true.
    /// </summary>
    private static bool Validate(ToolLaunchContext ctx)
    {
        if (ctx?.Doc == null || ctx.UiApp == null)
        {
            Alerts.Warn("No active Revit document found.", "WallOpening");
            return false;
        }
        ctx.ValidateActiveDocument();
        return true;
    }

    /// <summary>Studio launch surfaces <see cref="WallOpeningStudio"/>. The classic
    /// <see cref="WallOpeningWindow"/> is used as the fallback.</summary>
    public void LaunchStudio(ToolLaunchContext ctx)
    {
        if (!Validate(ctx)) return;
        // Only a language value equal to "en", ignoring case, selects the English title; any other
        // value gets the other title.
        bool english = string.Equals(ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase);
        StudioWebViewWindow.Launch(ctx, new WallOpeningStudio(),
            title: english
                ? "Wall Opening By Elements — Penetration & Fire-Stop Studio"
                : "Wall Opening By Elements — Duvar Geçiş & Fire-Stop Stüdyosu",
            fallback: () => LaunchClassic(ctx), rehostFallback: false);
    }

    public void LaunchClassic(ToolLaunchContext ctx)
    {
        if (!Validate(ctx)) return;
        var window = new WallOpeningWindow(ctx.UiApp, ctx.MainWindowHandle);
        // Blocks until the user closes the window.
        window.ShowDialog();
    }
}
