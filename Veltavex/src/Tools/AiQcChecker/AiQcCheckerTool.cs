/*
 * Registers the "solve.ai_qc" tool, which checks for an open Revit document and UI app, then opens
 * a web-view studio, passing the classic window as its fallback.
 */
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.AiQcChecker
{
    [VeltavexTool("solve.ai_qc")]
    public sealed class AiQcCheckerTool : IVeltavexTool
    {
        public string ToolId => "solve.ai_qc";

        /// <summary>
        /// Both launch paths call this first; a null context, document or UI app shows a warning
        /// and stops the launch.
        /// </summary>
        private static bool Validate(ToolLaunchContext ctx)
        {
            if (ctx?.Doc == null || ctx.UiApp == null)
            {
                Alerts.Warn("No active Revit document found.", "AiQcChecker");
                return false;
            }
            return true;
        }

        public void LaunchStudio(ToolLaunchContext ctx)
        {
            if (!Validate(ctx)) return;
            // The fallback lambda goes through LaunchClassic, so validation runs again there.
            Veltavex.Shared.Studio.StudioWebViewWindow.Launch(
                ctx, new AiQcCheckerStudio(),
                fallback: () => LaunchClassic(ctx));
        }

        public void LaunchClassic(ToolLaunchContext ctx)
        {
            if (!Validate(ctx)) return;
            var w = new AiQcCheckerWindow(ctx);
            // Modal: returns only once the window closes.
            w.ShowDialog();
        }
    }
}
