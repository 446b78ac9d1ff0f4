/*
 * Offers the line-length tool through two entry points: an interactive studio shown in a web view
 * window, and a classic modal window. Both return silently on a null context and show an alert
 * when no document is open. The studio path registers its handler with the router before opening
 * the window and passes the classic launcher as a callback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.LineLength;

[VeltavexTool("solve.line_length")]
public sealed class LineLengthTool : IVeltavexTool
{
    public string ToolId => "solve.line_length";

    public void LaunchStudio(ToolLaunchContext context)
    {
        if (context == null) return;
        if (context.Doc == null)
        {
            Alerts.Show("No active Revit document found.", "Veltavex", true);
            return;
        }

        var handler = new LineLengthStudio();
        StudioRouter.RegisterHandler(handler);
        // The final lambda calls LaunchClassic with the same context, so its null checks run again
        // if that callback is invoked.
        StudioWebViewWindow.Launch(
            context,
            handler,
            "Solve Veltavex — Line Length Interactive Studio",
            LineLengthStudio.GetCommandDeckHtml(context.Doc, ThemeShell.GetUiLanguage("tr")),
            () => LaunchClassic(context),
            false);
    }

    public void LaunchClassic(ToolLaunchContext context)
    {
        if (context == null) return;
        if (context.Doc == null)
        {
            Alerts.Show("No active Revit document found.", "Veltavex", true);
            return;
        }

        var window = new LineLengthWindow(context);
        window.ShowDialog();
    }
}
