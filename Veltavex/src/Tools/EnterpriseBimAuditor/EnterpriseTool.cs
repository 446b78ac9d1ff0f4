/*
 * Entry points for a Revit tool that open an enterprise BIM audit session, either in a web-based
 * studio window or in a classic WPF dialog. Every path first builds an EnterpriseSession through
 * Session, which checks the document and sets the starting suite. The studio windows use the WPF
 * dialog as their fallback.
 */
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.EnterpriseBimAuditor;

[VeltavexTool("solve.enterprise_bim_auditor")]
public sealed class EnterpriseTool : IVeltavexTool
{
    public string ToolId => "solve.enterprise_bim_auditor";

    /// <summary>
    /// Throws InvalidOperationException when there is no document or it is a family document, so
    /// every launch path needs an open project.
    /// </summary>
    static EnterpriseSession Session(ToolLaunchContext context, string initialSuite = "hub")
    {
        if (context.Doc == null || context.Doc.IsFamilyDocument)
            throw new InvalidOperationException("Enterprise Auditor için aktif Revit projesi gerekiyor.");

        var session = new EnterpriseSession(context.Doc);
        session.InitializeLazy(context, initialSuite);
        return session;
    }

    /// <summary>Üst sekme Alt Stüdyo (Studio-first); klasik buton → WPF tam pencere.</summary>
    public void LaunchStudio(ToolLaunchContext context)
    {
        var session = Session(context, "hub");
        StudioWebViewWindow.Launch(
            context,
            new EnterpriseStudio(session),
            "Enterprise BIM Auditor — 5 Alt Stüdyo & Hub",
            fallback: () => new EnterpriseWindow(context, session).ShowDialog(),
            rehostFallback: false);
    }

    /// <summary>Alt stüdyo (5 job) — default Studio-first; Shift → classic WPF.</summary>
    public static void LaunchSuite(ToolLaunchContext context, string suiteId)
    {
        var session = Session(context, suiteId);
        // A Shift-click or the registry's classic-WPF preference shows the modal dialog and skips
        // the studio window.
        if (context.IsShiftClick || ToolRegistry.ShouldOpenClassicWpf(context.IsShiftClick))
        {
            new EnterpriseWindow(context, session).ShowDialog();
            return;
        }

        // The title reads the session's ActiveSuite rather than suiteId. A suite with three engine
        // ids gives "(3 Motor)", and an unknown suite falls back to the generic title.
        var suite = EnterpriseSuiteCatalog.GetSuite(session.ActiveSuite);
        var title = suite != null
            ? $"Enterprise BIM — {suite.ShortTitleTr} ({suite.EngineIds.Count} Motor)"
            : "Enterprise BIM Auditor — 5 Alt Stüdyo & Hub";
        StudioWebViewWindow.Launch(
            context,
            new EnterpriseStudio(session),
            title,
            fallback: () => new EnterpriseWindow(context, session).ShowDialog(),
            rehostFallback: false);
    }

    public void LaunchClassic(ToolLaunchContext context)
    {
        // Starts on the default "hub" suite.
        new EnterpriseWindow(context, Session(context)).ShowDialog();
    }
}
