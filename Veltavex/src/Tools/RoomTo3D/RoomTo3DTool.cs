/*
 * Registers a Revit tool under two ids that opens a web-view studio, passing the classic modal
 * window launch as a callback. A pick filter admits only placed rooms with positive area.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.RoomTo3D;

/// <summary>
/// Both attribute ids resolve to this tool; ToolId reports only the first.
/// </summary>
[VeltavexTool("solve.room_to_3d")]
[VeltavexTool("room_to_3d")]
public sealed class RoomTo3DTool : IVeltavexTool
{
    public string ToolId => "solve.room_to_3d";

    public void LaunchStudio(ToolLaunchContext ctx)
    {
        StudioWebViewWindow.Launch(
            ctx,
            new RoomTo3DStudio(null),
            null,
            null,
            () => LaunchClassic(ctx),
            false);
    }

    public void LaunchClassic(ToolLaunchContext ctx)
    {
        var win = new RoomTo3DWindow(ctx);
        // ShowDialog blocks until the window closes.
        win.ShowDialog();
    }
}

/// <summary>Accepts only placed Room elements with an area for pick.</summary>
internal sealed class RoomTo3DSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        if (elem is not Room r) return false;
        if (r.Area <= 0) return false;
        if (r.Location == null) return false;
        return true;
    }

    /// <summary>
    /// Rejecting every reference means only whole elements, never faces or edges, can be picked.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;
}
