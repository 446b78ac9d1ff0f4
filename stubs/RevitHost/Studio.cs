// The host's "studio" command: opens a tool's studio handler the way StudioWebViewWindow does and posts the page's actions through the same routing.
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace RevitHost;

public sealed partial class Session
{
    private const string ReplyCallback = "__veltavexHostReply";
    private int pageCount;

    // studio <tool id> <action>[=<json payload>] ...
    public int Studio(List<string> args)
    {
        if (args.Count == 0)
        {
            Console.Error.WriteLine("usage: studio <tool id> <action>[=<json payload>] ...");
            return 2;
        }
        Directory.CreateDirectory(OutputFolder);
        // Files the tools keep under the user folder (exports, reports, settings) go to the output folder; the folder must
        // exist, or .NET gives no ApplicationData and they land in a shared temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetFullPath(OutputFolder), "user")).FullName);
        string toolId = args[0];
        if (!StudioRouter.TryGetHandler(toolId, out IStudioToolHandler handler) || handler is null)
        {
            Console.Error.WriteLine("no studio handler for " + toolId);
            return 3;
        }

        var context = new ToolLaunchContext(UiApp, RunOnRevit);
        string html = ThemeShell.EnhanceStudioHtmlForWebView(handler.RenderInitialHtml(context), handler.ToolId);
        WritePage(handler.ToolId, html);
        var router = new StudioWebMessageRouter(context, handler, ExecuteScript, (page, _) => WritePage(handler.ToolId, page),
            () => Console.WriteLine("[open_classic] the page asked for the classic window"));

        foreach (string step in args.Skip(1))
        {
            int eq = step.IndexOf('=');
            string action = eq < 0 ? step : step[..eq];
            object payload = eq < 0 ? new Dictionary<string, object>() : Json.Parse(step[(eq + 1)..]) ?? new Dictionary<string, object>();
            Console.WriteLine("> " + action);
            router.HandleWebMessage(Json.Dumps(new Dictionary<string, object>
            {
                ["cmd"] = "tool_action", ["sub_action"] = action, ["payload"] = payload, ["callback"] = ReplyCallback,
            }));
            Pump();
        }
        return 0;
    }

    // As the add-in's commands do: work for the Revit thread goes through the external event.
    private void RunOnRevit(Action action) => ExternalEventRunner.Post(UiApp, _ => action(), null);

    private void WritePage(string toolId, string html)
    {
        string path = Path.Combine(OutputFolder, $"{Safe(toolId)}-{pageCount++:00}.html");
        File.WriteAllText(path, html, new UTF8Encoding(false));
        Console.WriteLine("page: " + Path.GetFullPath(path));
    }

    // Replies come back as the page's callback script; the reply is printed, long HTML in it written to files.
    private void ExecuteScript(string script)
    {
        const string start = "fn(", end = ");}window.dispatchEvent";
        int a = script.IndexOf(start, StringComparison.Ordinal), b = script.IndexOf(end, StringComparison.Ordinal);
        if (!script.Contains(ReplyCallback, StringComparison.Ordinal) || a < 0 || b < a)
        {
            Console.WriteLine("script: " + (script.Length > 300 ? script[..300] + "…" : script));
            return;
        }
        object? reply = Json.Parse(script[(a + start.Length)..b]);
        if (reply is IDictionary<string, object?> map)
            foreach (string key in map.Keys.ToList())
                if (map[key] is string text && text.Length > 2000 && text.TrimStart().StartsWith('<'))
                {
                    string path = Path.Combine(OutputFolder, $"reply-{pageCount++:00}-{Safe(key)}.html");
                    File.WriteAllText(path, text, new UTF8Encoding(false));
                    map[key] = "(written to " + Path.GetFullPath(path) + ")";
                }
        Console.WriteLine("< " + Json.Serialize(reply, compact: false, indent: 2));
    }

    private static string Safe(string name) => new string(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
}
