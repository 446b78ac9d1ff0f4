using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.LogoToVector;

/// <summary>
/// The tool entry ToolRegistry finds for the Logo To Vector ids: it opens the studio handler.
/// The tool has no classic window, so the classic launch opens the studio too.
/// </summary>
[VeltavexTool("solve.logo_to_vector")]
[VeltavexTool("logo_to_vector")]
[VeltavexTool("logo2vector")]
[VeltavexTool("sheet_logo_to_vector")]
public sealed class LogoToVectorTool : IVeltavexTool
{
    public string ToolId => "solve.logo_to_vector";

    public void LaunchStudio(ToolLaunchContext context) => StudioWebViewWindow.Launch(context, new LogoToVectorStudio(), title: "Logo To Vector");

    public void LaunchClassic(ToolLaunchContext context) => LaunchStudio(context);
}
