/*
 * Launches the wall area tool registered as "solve.wall_area". LaunchStudio registers a new
 * WallAreaStudio with StudioRouter, then opens the web studio window with a callback that falls
 * back to LaunchClassic. Both entry points do nothing on a null context and show an alert when
 * there is no document. The classic path opens WallAreaWindow as a modal dialog.
 */
using System;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.WallAreaCalculator;

[VeltavexTool("solve.wall_area")]
public sealed class WallAreaTool : IVeltavexTool
{
    public string ToolId => "solve.wall_area";

    public void LaunchStudio(ToolLaunchContext context)
    {
        if (context == null)
        {
            return;
        }

        if (context.Doc == null)
        {
            Alerts.Show("No active Revit document found.", "Veltavex", true);
        }
        else
        {
            WallAreaStudio wallAreaStudio = new WallAreaStudio();
            StudioRouter.RegisterHandler(wallAreaStudio, Array.Empty<string>());
            // The language defaults to "tr". Only "en", in any case, selects the English title,
            // and any other value gets the Turkish one. The raw language value is also passed to
            // the command deck HTML.
            string uiLanguage = ThemeShell.GetUiLanguage("tr");
            bool isEnglish = string.Equals(uiLanguage, "en", StringComparison.OrdinalIgnoreCase);
            // The delegate captures context, so the fallback reopens the classic window for the
            // same document.
            StudioWebViewWindow.Launch(context, wallAreaStudio, isEnglish ? "Solve Veltavex — Wall Area Interactive Studio" : "Solve Veltavex — Duvar Alanı & BOQ Metraj Stüdyosu", WallAreaStudio.GetCommandDeckHtml(context.Doc, context.UiDoc, uiLanguage, "auto"), delegate(){
                LaunchClassic(context);
            }, false);
        }
    }

    public void LaunchClassic(ToolLaunchContext context)
    {
        if (context == null)
        {
            return;
        }

        if (context.Doc == null)
        {
            Alerts.Show("No active Revit document found.", "Veltavex", true);
            return;
        }

        WallAreaWindow wallAreaWindow = new WallAreaWindow(context);
        // ShowDialog blocks until the window closes.
        wallAreaWindow.ShowDialog();
    }
}
