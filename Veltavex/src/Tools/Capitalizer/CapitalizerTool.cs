using System;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.Capitalizer
{
    /// <summary>
    /// Tool entry (WPF window loads ui.xaml via <see cref="Veltavex.Shared.Ui.PyXamlWindow"/>).
    /// </summary>
    [Veltavex.Shared.Tools.VeltavexTool("capitalizer")]
    [Veltavex.Shared.Tools.VeltavexTool("solve.capitalizer")]
    public sealed class CapitalizerTool : Veltavex.Shared.Tools.IVeltavexTool
    {
        public string ToolId => "solve.capitalizer";

        /// <summary>
        /// Studio browser entry.
        /// The classic window stays reachable from the Studio.
        /// </summary>
        public void LaunchStudio(Veltavex.Shared.Tools.ToolLaunchContext context)
        {
            // Fails fast before the Studio is built, so a null context never reaches the Studio
            // window or the classic fallback delegate.
            if (context == null) throw new ArgumentNullException("context");
            var studio = new CapitalizerProjectStudio();
            // The fallback delegate reopens the classic dialog with the same context; the trailing
            // false differs from the post-dialog launch, which passes true.
            studio.Window = Veltavex.Shared.Studio.StudioWebViewWindow.Launch(
                context, studio, "Solve Veltavex — Capitalizer Studio", null,
                () => LaunchClassic(context), false);
        }

        /// <summary>Classic single-document dialog (also used as Studio fallback).</summary>
        public void LaunchClassic(Veltavex.Shared.Tools.ToolLaunchContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // ShowDialog blocks until the window closes, so ExecutePostDialog only ever sees the
            // choices made when the user pressed Update, Cancel or the HTML preview button.
            var form = new CapitalizerWindow(context);
            form.ShowDialog();
            // Document changes run after the modal loop has ended rather than from inside a button
            // handler.
            form.ExecutePostDialog();
        }
    }
}
