// The host's "click" and "hub" commands: Revit's part of a ribbon click, and a tool run from the studio hub.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Core;

namespace RevitHost;

public sealed partial class Session
{
    // click <command class>: builds the command's ExternalCommandData and calls Execute, as Revit does for a ribbon button.
    // The launch meets the licence check first; an unlicensed tool goes on to the studio hub window, which is WPF and
    // does not load here, so the click stops there and says so.
    public int Click(List<string> args)
    {
        var assembly = typeof(Veltavex.Revit.App).Assembly;
        Type? type = args.Count > 0 ? assembly.GetType(args[0]) ?? assembly.GetType("Veltavex.Revit." + args[0]) : null;
        if (type is null || !typeof(IExternalCommand).IsAssignableFrom(type))
        {
            Console.Error.WriteLine("usage: RevitHost click <command class>, e.g. ModelHealthCommand");
            return 2;
        }

        string message = string.Empty;
        var command = (IExternalCommand)Activator.CreateInstance(type)!;
        Result result = command.Execute(new ExternalCommandData(UiApp), ref message, new ElementSet());
        Pump();
        Console.WriteLine($"{type.Name}: {result}" + (message.Length > 0 ? " (" + message + ")" : string.Empty));
        if (message.Contains("PresentationFramework"))
            Console.WriteLine("stopped where the studio hub window (WPF) opens");
        return result == Result.Failed ? 1 : 0;
    }

    // hub <tool id> [argument json]: the hub's run of a tool: RevitStudioHost.ExecuteTool in Revit's API context, which
    // writes the report's HTML and CSV through StudioReportExporter.
    public int Hub(List<string> args)
    {
        if (args.Count == 0)
        {
            Console.Error.WriteLine("usage: RevitHost hub <tool id> [argument json]");
            return 2;
        }

        var host = new Veltavex.Revit.RevitStudioHost(UiApp);
        ToolExecutionReport report;
        using (Veltavex.Shared.Revit.ExternalEventRunner.EnterCommandScope(UiApp))
            report = host.ExecuteTool(args[0], args.Count > 1 ? args[1] : null);

        Console.WriteLine($"{report.toolTitle}: {report.summary}");
        foreach (var row in report.rows)
            Console.WriteLine($"  {row.status,-4} {row.code} {row.name} | {row.metric} | {row.detail}");
        if (!string.IsNullOrEmpty(report.htmlReportPath)) Console.WriteLine("html " + Path.GetFullPath(report.htmlReportPath));
        if (!string.IsNullOrEmpty(report.csvReportPath)) Console.WriteLine("csv  " + Path.GetFullPath(report.csvReportPath));
        return 0;
    }
}
