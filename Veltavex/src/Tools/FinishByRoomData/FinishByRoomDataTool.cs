/*
 * Opens the room-finish tool, preferring a hosted web studio and falling back to a modal classic
 * window when no studio is returned and the registry allows it.
 */
using System;

using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

using Autodesk.Revit.UI;

namespace Veltavex.Tools.FinishByRoomData;

/// <summary>
/// Several attribute ids point at this one tool, while ToolId reports only the first.
/// </summary>
[Veltavex.Shared.Tools.VeltavexTool("solve.finish_by_room_data")]
[Veltavex.Shared.Tools.VeltavexTool("solve.finish_by_room")]
[Veltavex.Shared.Tools.VeltavexTool("finish_by_room_data")]
[Veltavex.Shared.Tools.VeltavexTool("room_finisher")]
public sealed class FinishByRoomDataTool : IVeltavexTool
{
    public string ToolId => "solve.finish_by_room_data";

    public void LaunchStudio(ToolLaunchContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        var hostedStudio = StudioWebViewWindow.Launch(
            context,
            new FinishByRoomDataStudio(),
            "Solve Veltavex — Finish By Room Data",
            null,
            () => LaunchClassic(context),
            false);

        // The object cast forces a plain reference null check. A shift-click passes true to the
        // classic-window decision, and otherwise null leaves the choice to the registry.
        if ((object)hostedStudio == null && ToolRegistry.ShouldOpenClassicWpf(context.IsShiftClick ? true : (bool?)null))
            LaunchClassic(context);
    }

    public void LaunchClassic(ToolLaunchContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        var win = new FinishByRoomDataWindow(context);
        // ShowDialog blocks until the window closes.
        win.ShowDialog();
    }
}
