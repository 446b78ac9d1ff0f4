/*
 * Opens the Remove Categories tool for the active Revit document in either a studio or a classic
 * mode. Both launch methods warn and return Failed when the context, its UI document or its
 * document is null. The studio mode registers a new handler with the router under three
 * identifiers. It then opens a web-view window and passes it a callback that opens the classic
 * mode. The classic mode shows a modal window.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Veltavex.Tools.RemoveCategories
{
    [Veltavex.Shared.Tools.VeltavexTool("solve.remove_categories")]
    public sealed class RemoveCategoriesTool : Veltavex.Shared.Tools.IVeltavexTool
    {
        /// <summary>
        /// These explicit interface members call the public methods and discard the Result they
        /// return.
        /// </summary>
        void Veltavex.Shared.Tools.IVeltavexTool.LaunchClassic(Veltavex.Shared.Tools.ToolLaunchContext context) => LaunchClassic(context);
        void Veltavex.Shared.Tools.IVeltavexTool.LaunchStudio(Veltavex.Shared.Tools.ToolLaunchContext context) => LaunchStudio(context);

        public string ToolId => "solve.remove_categories";

        public Result LaunchStudio(ToolLaunchContext ctx)
        {
            if (ctx?.UiDoc?.Document == null)
            {
                Alerts.Warn("Please open a Revit document before running Remove Categories.", "No Active Document");
                return Result.Failed;
            }
            
            var handler = new RemoveCategoriesStudio();
            // Registration happens before the window is launched, so the handler is already known
            // to the router when the window starts.
            StudioRouter.RegisterHandler(handler, "solve.remove_categories", "remove_categories", "veltavex_remove_categories");
            
            var studioWindow = StudioWebViewWindow.Launch(
                ctx,
                handler,
                "Remove Categories — V/G Visibility Studio",
                null,
                () => LaunchClassic(ctx),
                false
            );
            
            return Result.Succeeded;
        }

        public Result LaunchClassic(ToolLaunchContext ctx)
        {
            if (ctx?.UiDoc?.Document == null)
            {
                Alerts.Warn("Please open a Revit document before running Remove Categories.", "No Active Document");
                return Result.Failed;
            }

            var w = new RemoveCategoriesWindow(ctx.UiDoc, ctx.MainWindowHandle);
            // The dialog's return value is ignored, so Succeeded is returned however the window
            // was closed.
            w.ShowDialog();
            return Result.Succeeded;
        }
    }
}
