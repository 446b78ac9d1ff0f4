/*
 * Opens a naming/template controller tool for the active document. It first checks that a document
 * and UI app exist, then tries the web-based studio window, with the classic dialog as the
 * fallback.
 */
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.TemplateController;

[VeltavexTool("solve.template_controller")]
[VeltavexTool("solve.naming_controller")]
[VeltavexTool("template_controller")]
[VeltavexTool("naming_controller")]
public sealed class TemplateControllerTool : IVeltavexTool
{
    public string ToolId => "solve.naming_controller";

    private static bool Validate(ToolLaunchContext ctx)
    {
        // The null-conditional also treats a missing context as invalid, so it warns here instead
        // of throwing.
        if (ctx?.Doc is null || ctx.UiApp is null)
        {
            Alerts.Warn("No active Revit document found.", "TemplateController");
            return false;
        }

        return true;
    }

    public void LaunchStudio(ToolLaunchContext ctx)
    {
        if (!Validate(ctx))
        {
            return;
        }

        // The fallback hands over to LaunchClassic, which checks the context again before opening
        // the dialog.
        StudioWebViewWindow.Launch(ctx, new TemplateControllerStudio(), fallback: () =>
        {
            LaunchClassic(ctx);
        });
    }

    public void LaunchClassic(ToolLaunchContext ctx)
    {
        if (!Validate(ctx))
        {
            return;
        }

        // The null-forgiving operator relies on Validate having already rejected a null UiApp.
        var window = new TemplateControllerWindow(ctx.UiApp!, ctx.MainWindowHandle);
        window.ShowDialog();
    }
}
