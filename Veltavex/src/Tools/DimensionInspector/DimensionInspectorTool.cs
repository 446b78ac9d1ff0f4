/*
 * Exposes the dimension and wall reference inspector both as a Revit external command and as a
 * Veltavex tool under one tool id. Execute hands the command to App.LaunchToolOrLicense with that
 * id. LaunchStudio first tries the web-view studio window and opens the classic WPF dialog itself
 * when StudioWebViewWindow.Launch returns null; it also passes LaunchClassic to Launch as a
 * callback.
 */
namespace Veltavex.Tools.DimensionInspector;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using Veltavex.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Studio;

/// <summary>
/// Dimension &amp; Wall Reference Inspector Tool.
/// </summary>
[Transaction(TransactionMode.Manual)]
[VeltavexTool("solve.dimension_inspector")]
public sealed class DimensionInspectorTool : IVeltavexTool, IExternalCommand
{
    /// <summary>
    /// Must stay equal to the VeltavexTool attribute value, because Execute passes this id to the
    /// launcher.
    /// </summary>
    public string ToolId => "solve.dimension_inspector";

    public void LaunchStudio(ToolLaunchContext context)
    {
        if (StudioWebViewWindow.Launch(
            context,
            new DimensionInspectorStudio(),
            "Dimension Inspector",
            null,
            () => LaunchClassic(context),
            false) is null)
        {
            LaunchClassic(context);
        }
    }

    public void LaunchClassic(ToolLaunchContext context) => ShowClassicWindow(context);

    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
        => App.LaunchToolOrLicense(commandData, ToolId, ref message);

    public static void ShowClassicWindow(ToolLaunchContext context)
    {
        nint? ownerHandle = null;
        // A failure reading the Revit main window handle is swallowed, so the dialog then opens
        // without an owner.
        try { ownerHandle = context.UiApp.MainWindowHandle; } catch { ownerHandle = null; }

        // Throws InvalidOperationException when no document or UI document is active, before any
        // window is built.
        var window = new DimensionInspectorWindow(
            context.UiDoc ?? throw new InvalidOperationException("No active UI document."),
            context.Doc ?? throw new InvalidOperationException("No active document."),
            ownerHandle);
        window.ShowDialog();
    }
}
