/*
 * Opens the auto-dimension feature in one of two ways: a web-view studio, or classic WPF dialogs.
 * The studio launch is given the classic path as its fallback. Both entry points do nothing for a
 * null context and show an error alert when no Revit document is active.
 */
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using System;

namespace Veltavex.Tools.Annotation
{
    [VeltavexTool("solve.auto_dimension")]
    public sealed class AnnotationTool : IVeltavexTool
    {
        public string ToolId => "solve.auto_dimension";

        public void LaunchStudio(ToolLaunchContext context)
        {
            if (context == null) return;
            if (context.Doc == null)
            {
                Alerts.Show("No active Revit document found.", "Veltavex", true);
                return;
            }

            var studio = new AnnotationStudio();
            // Registers this studio instance with the shared router before its window is launched.
            Shared.Studio.StudioRouter.RegisterHandler(studio);
            Shared.Studio.StudioWebViewWindow.Launch(
                context,
                studio,
                title: "Solve Veltavex — Auto Dimension Interactive Studio",
                tagline: null,
                fallback: () => LaunchClassic(context),
                rehostFallback: false);
        }

        public void LaunchClassic(ToolLaunchContext context)
        {
            if (context == null) return;
            if (context.Doc == null)
            {
                Alerts.Show("No active Revit document found.", "Veltavex", true);
                return;
            }

            // Wraps the host's main window handle as an IntPtr for the mode dialog.
            var selectionHandle = new IntPtr(context.MainWindowHandle);
            var modeDialog = new DimensionModeDialog(selectionHandle);
            var dialogResult = modeDialog.ShowDialog();
            // Cancel, a null dialog result (GetValueOrDefault yields false) and an empty mode all
            // end the launch here.
            if (!dialogResult.GetValueOrDefault() || string.IsNullOrEmpty(modeDialog.SelectedMode))
                return;

            // The "ai" match ignores case. That dialog opens modeless via Show and the method
            // returns at once, while any other mode opens AnnotationWindow modally.
            if (string.Equals(modeDialog.SelectedMode, "ai", StringComparison.OrdinalIgnoreCase))
            {
                var aiDialog = new AnnotationAiDialog(context);
                aiDialog.Show();
                return;
            }

            var win = new AnnotationWindow(context);
            win.ShowDialog();
        }
    }
}
