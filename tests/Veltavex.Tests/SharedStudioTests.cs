/*
 * Tests the shared studio plumbing with a counting handler. StudioRouter parses and sanitises
 * veltavex and revit URIs. StudioWebMessageRouter takes each page message and sends it either to
 * the handler or to a host callback, and it returns the handler's reply as scripts through the
 * callback given to its constructor. A throwing handler becomes a failure reply, while unparsable
 * or unknown messages produce no reply at all.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tests;

public class SharedStudioTests
{
    // Records each action and answers with the payload's "n" doubled; "script" is asked back.
    private sealed class CountingHandler : IStudioToolHandler
    {
        /// <summary>
        /// Keeps every call in order so that tests can index them by position.
        /// </summary>
        public readonly List<(string Action, IDictionary<string, object> Payload)> Calls = new();
        public string ToolId => "shared_test_counter";
        public string RenderInitialHtml(ToolLaunchContext ctx) => "<html><body></body></html>";
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            Calls.Add((subAction, payload));
            if (subAction == "fail") throw new InvalidOperationException("boom");
            // A missing n counts as 0. Convert.ToInt64 takes the long that a JSON number arrives
            // as.
            long n = payload.TryGetValue("n", out var v) ? Convert.ToInt64(v) : 0;
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["doubled"] = n * 2, ["script"] = subAction == "with_script" ? "window.x=1;" : null });
        }
    }

    private static (StudioWebMessageRouter Router, CountingHandler Handler, List<string> Scripts, List<string> Classic) Build()
    {
        var app = new Application();
        var doc = app.NewProjectDocument("Studio routing");
        var ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });
        var handler = new CountingHandler();
        var scripts = new List<string>();
        var classic = new List<string>();
        // Replies go to scripts.Add, and the last callback records each request to open the
        // classic window.
        return (new StudioWebMessageRouter(ctx, handler, scripts.Add, null, () => classic.Add("classic")), handler, scripts, classic);
    }

    [Fact]
    public void Studio_uri_parsing_reads_action_and_ids_and_strips_secrets()
    {
        // Path ids 12,13 and query ids 14,12 merge in first-seen order without duplicates. The
        // action is lower-cased and query values are URL-decoded. Secret keys such as api_key and
        // Token are dropped and reported in lower case.
        var route = StudioRouter.ParseVeltavexUri("veltavex://Focus/12,13?ids=14,12&api_key=abc&Token=t&mode=a%20b");
        Assert.Equal("focus", route.Action);
        Assert.Equal(new long[] { 12, 13, 14 }, route.ElementIds);
        Assert.Equal("a b", route.Query["mode"]);
        Assert.False(route.Query.ContainsKey("api_key"));
        Assert.Equal(new[] { "api_key", "token" }, route.BlockedSecretKeys);
        Assert.Null(StudioRouter.ParseVeltavexUri("https://example.invalid/focus"));

        // Sanitising keeps the remaining parameters in their order and reports the keys it
        // removed.
        string clean = StudioRouter.SanitizeVeltavexUri("revit://veltavex?cmd=focus&password=p&ids=1", out var stripped);
        Assert.Equal("revit://veltavex?cmd=focus&ids=1", clean);
        Assert.Equal(new[] { "password" }, stripped);
    }

    [Fact]
    public void Page_messages_reach_the_handler_and_its_reply_goes_back_to_the_callback()
    {
        var (router, handler, scripts, classic) = Build();

        // The tool matches the handler's ToolId, so the handler runs. The JSON number reaches it
        // as a long, and the reply is wrapped in a call to window["__cb"].
        router.HandleWebMessage("{\"action\":\"studio_action\",\"tool\":\"shared_test_counter\",\"sub_action\":\"count\",\"payload\":{\"n\":21},\"callback\":\"__cb\"}");
        Assert.Equal("count", handler.Calls[0].Action);
        Assert.Equal(21L, handler.Calls[0].Payload["n"]);
        Assert.Contains("window[\"__cb\"]", scripts.Last());
        Assert.Contains("\"doubled\": 42", scripts.Last());

        // The web view hands JSON over as a JSON string literal; the command form has no tool.
        router.HandleWebMessage(Json.Dumps("{\"cmd\":\"tool_action\",\"sub_action\":\"with_script\",\"payload\":{}}"));
        // With no callback named, the reply goes to __veltavexOnStudioActionResult. That script
        // comes after the handler's own script field, which is sent as a separate script.
        Assert.Equal("with_script", handler.Calls[1].Action);
        Assert.Contains("window.x=1;", scripts);
        Assert.Contains("__veltavexOnStudioActionResult", scripts.Last());

        router.HandleWebMessage("revit://veltavex?cmd=tool_action&sub_action=isolate&ids=5,6&secret=s");
        Assert.Equal("isolate", handler.Calls[2].Action);
        Assert.Equal(new object[] { 5L, 6L }, (List<object>)handler.Calls[2].Payload["element_ids"]);
        Assert.False(handler.Calls[2].Payload.ContainsKey("secret"));

        // open_classic goes to the host callback and not to the handler, so the call count stays
        // at 3.
        router.HandleWebMessage("{\"cmd\":\"open_classic\"}");
        Assert.Single(classic);
        Assert.Equal(3, handler.Calls.Count);
    }

    [Fact]
    public void A_failing_action_answers_the_page_with_a_failure_instead_of_throwing()
    {
        var (router, handler, scripts, _) = Build();
        // The handler's exception is caught and answered with ok false and its message, in exactly
        // one script.
        router.HandleWebMessage("{\"action\":\"studio_action\",\"sub_action\":\"fail\",\"payload\":{}}");
        Assert.Single(handler.Calls);
        Assert.Contains("\"ok\": false", scripts.Single());
        Assert.Contains("boom", scripts.Single());

        scripts.Clear();
        // Neither text that is not JSON nor an unknown action reaches the handler or sends a
        // reply.
        router.HandleWebMessage("not json");
        router.HandleWebMessage("{\"action\":\"something_else\"}");
        Assert.Empty(scripts);
        Assert.Single(handler.Calls);
    }
}
