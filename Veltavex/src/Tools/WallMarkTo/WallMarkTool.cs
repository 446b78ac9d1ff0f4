/*
 * Entry point for the tool registered as "solve.wall_mark", with two ways to start it. Both refuse
 * with a warning and Result.Failed when no document is open, then validate the active document.
 * The studio path registers a WallMarkStudio handler and opens it in a web view window, passing
 * the classic launch as its fallback. The classic path builds a WallMarkWindow and shows it as a
 * modal dialog only when wall-hosted types were found.
 */
using System;
using Autodesk.Revit.UI;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.WallMarkTo;

[Veltavex.Shared.Tools.VeltavexTool("solve.wall_mark")]
public sealed class WallMarkTool : Veltavex.Shared.Tools.IVeltavexTool
{
    /// <summary>
    /// The interface members return void, so these forwarders call the public methods and discard
    /// their Result.
    /// </summary>
    void Veltavex.Shared.Tools.IVeltavexTool.LaunchClassic(Veltavex.Shared.Tools.ToolLaunchContext context) => LaunchClassic(context);
    void Veltavex.Shared.Tools.IVeltavexTool.LaunchStudio(Veltavex.Shared.Tools.ToolLaunchContext context) => LaunchStudio(context);
    public string ToolId => "solve.wall_mark";

    public Result LaunchStudio(Veltavex.Shared.Tools.ToolLaunchContext ctx)
    {
        // The null-conditional chain sends a null context, UiDoc or Document into this branch.
        if (ctx?.UiDoc?.Document == null)
        {
            Alerts.Warn("Please open a Revit document before running Wall Mark To.", "No Active Document");
            return Result.Failed;
        }
        ctx.ValidateActiveDocument();
        var studio = new WallMarkStudio();
        // The same studio instance is registered under the tool id and two other route names, so a
        // request on any of them reaches it.
        StudioRouter.RegisterHandler(studio, "solve.wall_mark", "wall_mark_to", "veltavex_wall_mark_to");
        // The English title is used only when the UI language compares equal to "en", ignoring
        // case; any other value gives the second title.
        var isEnglish = string.Equals(ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase);
        StudioWebViewWindow.Launch(ctx, studio, isEnglish ? "Wall Mark To — Host-to-Hosted & Sequential Wall Numbering Studio" : "Wall Mark To — Duvar Pozlandırma & Konuk Eleman Parametre Aktarımı", fallback: () => LaunchClassic(ctx));
        return Result.Succeeded;
    }

    public Result LaunchClassic(Veltavex.Shared.Tools.ToolLaunchContext ctx)
    {
        if (ctx?.UiDoc?.Document == null)
        {
            Alerts.Warn("Please open a Revit document before running Wall Mark To.", "No Active Document");
            return Result.Failed;
        }
        ctx.ValidateActiveDocument();
        var window = new WallMarkWindow(ctx.UiDoc, ctx.MainWindowHandle);
        // HasHostedTypes is set in the window constructor, so an empty model is reported before
        // any dialog appears.
        if (!window.HasHostedTypes)
        {
            Alerts.Warn("No elements found that are hosted by walls.", "Warning");
            return Result.Failed;
        }

        // ShowDialog blocks until the window closes; Succeeded is returned whatever the user did
        // inside it.
        window.ShowDialog();
        return Result.Succeeded;
    }
}
