/*
 * Entry point for the 3D room name command, with a studio path and a classic dialog path. Execute
 * registers a new Room3DNameStudio handler with the router and then tries to open a WebView studio
 * window. If the registry declines, or the window launch returns null, it falls back to
 * LaunchClassic. LaunchClassic checks the family asset only when FindSymbol finds nothing in the
 * document, then shows the modal Room3DNameWindow with the current selection.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using System;

namespace Veltavex.Tools.Room3DName;

[VeltavexTool("solve.room_3d_name")]
public sealed class Room3DNameTool : IVeltavexTool
{
    public string ToolId => "solve.room_3d_name";

    void IVeltavexTool.LaunchClassic(ToolLaunchContext context) => LaunchClassic(context);

    void IVeltavexTool.LaunchStudio(ToolLaunchContext context) => Execute(context);

    public Result Execute(ToolLaunchContext context)
    {
        if (context?.Doc == null)
        {
            Alerts.Show("Open a project document before running this command.", "3D Room Name", true);
            return Result.Failed;
        }

        var handler = new Room3DNameStudio();
        StudioRouter.RegisterHandler(handler, "room_3d_name", "solve.room_3d_name");

        // A shift-click passes true and a normal click passes null, leaving the decision to
        // ShouldLaunchWebViewStudio.
        if (ToolRegistry.ShouldLaunchWebViewStudio(context.IsShiftClick ? true : (bool?)null)
            && StudioWebViewWindow.Launch(
                   context,
                   handler,
                   "3B Oda Etiketi (3D Room Name) — Studio",
                   null,
                   () => LaunchClassic(context),
                   false) is not null)
        {
            return Result.Succeeded;
        }

        return LaunchClassic(context);
    }

    public Result LaunchClassic(ToolLaunchContext context)
    {
        var doc = context?.Doc;
        if (doc == null)
        {
            Alerts.Show("Open a project document before running this command.", "3D Room Name", true);
            return Result.Failed;
        }

        var familyPath = Room3DNameService.ResolveDefaultFamilyAssetPath();
        // When a matching symbol is already loaded, the asset file is not validated at all.
        // Otherwise any validation exception is shown to the user and the command fails.
        if (Room3DNameService.FindSymbol(doc) == null)
        {
            try
            {
                Room3DNameService.ValidateFamilyAssetCompatible(doc, familyPath);
            }
            catch (Exception ex)
            {
                Alerts.Show(ex.Message, "3D Room Name", true);
                return Result.Failed;
            }
        }

        var window = new Room3DNameWindow(
            doc,
            context?.UiDoc,
            context?.UiDoc?.Selection?.GetElementIds(),
            familyPath,
            context?.MainWindowHandle);
        // ShowDialog blocks until the window closes. Succeeded is returned whatever happened
        // inside the window, including a failed sync.
        window.ShowDialog();
        return Result.Succeeded;
    }
}
