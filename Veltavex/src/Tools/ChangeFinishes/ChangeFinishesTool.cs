/*
 * Registers the room-finish tool under two ids and opens its UI, preferring a web-view studio
 * window and falling back to the modal classic window that LaunchClassic shows.
 */
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.ChangeFinishes;

[VeltavexTool("solve.change_finishes")]
[VeltavexTool("change_finishes")]
public sealed class ChangeFinishesTool : IVeltavexTool
{
    public string ToolId => "solve.change_finishes";

    public void LaunchStudio(ToolLaunchContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        var studio = new ChangeFinishesStudio();
        var window = Veltavex.Shared.Studio.StudioWebViewWindow.Launch(
            context,
            studio,
            "Solve Veltavex — Change Room Finishes",
            fallback: () => LaunchClassic(context));

        // Shift-click passes true and a plain click passes null for the registry to decide; the
        // classic window opens here only when no studio window came back.
        if (window == null && ToolRegistry.ShouldOpenClassicWpf(context.IsShiftClick ? true : null))
        {
            LaunchClassic(context);
        }
    }

    public void LaunchClassic(ToolLaunchContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        var window = new ChangeFinishesWindow(context);
        window.ShowDialog();
    }
}
