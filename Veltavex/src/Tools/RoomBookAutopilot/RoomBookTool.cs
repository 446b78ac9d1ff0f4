/*
 * Opens a room book editor for Revit project documents, either as a web-view studio or as a modal
 * classic window. Both entry points first run the same context check, and the studio gets a
 * callback that opens the classic window.
 */
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.RoomBookAutopilot;

[VeltavexTool("solve.room_book")]
[VeltavexTool("room_book")]
[VeltavexTool("room_book_autopilot")]
[VeltavexTool("sheet_room_book")]
public sealed class RoomBookTool : IVeltavexTool
{
    public string ToolId => "solve.room_book";

    private static bool ValidateContext(ToolLaunchContext context)
    {
        // A null context, app or document, or a document no longer valid, shows an error alert and
        // stops the launch.
        if (context == null || context.UiApp == null || context.Doc == null || !context.Doc.IsValidObject)
        {
            Alerts.Show("Aktif bir Revit proje belgesi bulunamadı.", "Sheet & Room Book Autopilot", true);
            return false;
        }

        // Family documents pass the first check but are refused here.
        if (context.Doc.IsFamilyDocument)
        {
            Alerts.Show("Sheet & Room Book Autopilot yalnızca proje (.rvt) belgelerinde çalışır.", "Sheet & Room Book Autopilot", true);
            return false;
        }

        return true;
    }

    public void LaunchStudio(ToolLaunchContext context)
    {
        if (!ValidateContext(context))
        {
            return;
        }

        // The fallback lambda calls LaunchClassic, which validates the context again before
        // opening.
        StudioWebViewWindow.Launch(context, new RoomBookStudio(), "Sheet & Room Book Autopilot", null, () => LaunchClassic(context), false);
    }

    public void LaunchClassic(ToolLaunchContext context)
    {
        if (!ValidateContext(context))
        {
            return;
        }

        new RoomBookWindow(context).ShowDialog();
    }
}
