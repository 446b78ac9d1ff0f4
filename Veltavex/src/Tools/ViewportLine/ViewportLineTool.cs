/*
 * Registers the viewport line tool under the id "solve.viewport_liner" and gives it two ways to
 * open. LaunchStudio first tries a web-view studio window, and opens the classic dialog when that
 * launch returns null. The Revit command entry, Execute, does not open a window itself.
 * ShowClassicWindow collects the document's line patterns and stops with an alert when there are
 * none; otherwise it opens the modal ViewportLineWindow.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.ViewportLine
{
    [VeltavexTool("solve.viewport_liner")]
    [Transaction(TransactionMode.Manual)]
    public sealed class ViewportLineTool : IVeltavexTool, IExternalCommand
    {
        public string ToolId => "solve.viewport_liner";

        public void LaunchStudio(ToolLaunchContext context)
        {
            var win = StudioWebViewWindow.Launch(
                context,
                new ViewportLineStudio(),
                title: "Viewport Line",
                fallback: () => LaunchClassic(context)
            );
            // A null result means the studio window could not be created, so the classic dialog is
            // shown instead.
            if (win == null)
            {
                LaunchClassic(context);
            }
        }

        public void LaunchClassic(ToolLaunchContext context)
        {
            ShowClassicWindow(context);
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Passes ToolId and the by-ref message on to App.LaunchToolOrLicense and returns its
            // result unchanged.
            return Veltavex.Revit.App.LaunchToolOrLicense(commandData, ToolId, ref message);
        }

        public static void ShowClassicWindow(ToolLaunchContext context)
        {
            List<LinePatternChoice> patternOptions = ViewportLineService.CollectLinePatternOptions(context.Doc);
            // Stopping here keeps the dialog from opening with an empty pattern list.
            if (patternOptions.Count == 0)
            {
                Alerts.Show("No line patterns are available in the current document.", "Viewport Line", true);
                return;
            }

            nint? ownerHandle = null;
            // If reading the main window handle throws, the dialog opens with no owner window.
            try { ownerHandle = context.UiApp.MainWindowHandle; } catch { ownerHandle = null; }

            // A missing UI document or document throws here, before any window is created.
            var window = new ViewportLineWindow(
                context.UiDoc ?? throw new InvalidOperationException("No active UI document."),
                context.Doc ?? throw new InvalidOperationException("No active document."),
                patternOptions,
                ownerHandle);
            window.ShowDialog();
        }
    }
}
