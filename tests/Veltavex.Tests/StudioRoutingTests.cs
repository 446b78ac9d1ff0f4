/*
 * Feeds StudioWebMessageRouter the messages that studio pages post and checks where each one
 * lands. Loose top-level options and a camel-case subAction both reach the page's handler, and an
 * AI QC answer carrying a page goes to the page callback. A select link changes Revit's selection,
 * a bad credential store is left untouched, and launches or other tools' handlers get the licence
 * refusal. TempConfigHome gives each test its own XDG_CONFIG_HOME folder and puts the old value
 * back afterwards.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Tools.AiQcChecker;
using Veltavex.Tools.EnterpriseBimAuditor;
using Veltavex.Tools.RoomMaterialCollector;

namespace Veltavex.Tests;

// Tests whose tools keep settings and history under the user folder point XDG_CONFIG_HOME at a temp folder for each
// test; the variable is process-wide, so these classes run in the "Roaming profile" collection, one at a time.
public abstract class TempConfigHome : IDisposable
{
    /// <summary>
    /// Read in the field initializer, before the constructor changes it. Null means the variable
    /// was unset, and setting null again in Dispose removes it.
    /// </summary>
    private readonly string? _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// Field initializers run before the constructor body, so the folder exists before the variable
    /// points at it.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory("veltavex-config").FullName;

    protected TempConfigHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
        // Deletes the temp profile together with everything the tools wrote under it.
        Directory.Delete(_profile, recursive: true);
    }
}

// What the studio pages post, through StudioWebMessageRouter as StudioWebViewWindow joins it. The licence stand-in
// refuses; the tools keep their settings and history under XDG_CONFIG_HOME, pointed at a temp folder.
[Collection("Roaming profile")]
public class StudioRoutingTests : TempConfigHome, IClassFixture<CoreLicenseServerFixture>
{
    // The stand-in's refusal as it stands in the reply's JSON.
    private static readonly string Refusal = Json.Dumps("Bu aracı kullanmak için giriş yapın veya 14 günlük ücretsiz denemeyi başlatın.").Trim('"');

    /// <summary>
    /// The parameter ties the class to CoreLicenseServerFixture, and the instance is not kept.
    /// </summary>
    public StudioRoutingTests(CoreLicenseServerFixture server) { }

    /// <summary>
    /// Records each action with its payload and answers every call with ok true.
    /// </summary>
    private sealed class RecordingHandler(string toolId) : IStudioToolHandler
    {
        public readonly List<(string Action, IDictionary<string, object> Payload)> Calls = new();
        public string ToolId => toolId;
        public string RenderInitialHtml(ToolLaunchContext ctx) => "<html><body></body></html>";
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            Calls.Add((subAction, payload));
            return "{\"ok\":true}";
        }
    }

    private sealed class RecordingTool(string toolId) : IVeltavexTool
    {
        public readonly List<string> Launches = new();
        public string ToolId => toolId;
        public void LaunchStudio(ToolLaunchContext context) => Launches.Add("studio");
        public void LaunchClassic(ToolLaunchContext context) => Launches.Add("classic");
    }

    private static ToolLaunchContext Open(string sample, [CallerFilePath] string here = "")
    {
        var app = new Application();
        // Finds the sample beside this source file through CallerFilePath. The active view comes
        // from the loaded document.
        var doc = ModelFile.Load(app, Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", sample));
        return new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } });
    }

    [Fact]
    public void Options_posted_beside_the_action_are_the_payload()
    {
        var handler = new RecordingHandler("routing_test_loose");
        // Reply scripts go to a callback that discards them.
        var router = new StudioWebMessageRouter(Open("basic.json"), handler, _ => { });

        // Auto Dimension's page posts its options as keys of the message itself.
        router.HandleWebMessage("{\"action\":\"studio_action\",\"tool_id\":\"solve.auto_dimension\",\"sub_action\":\"preview_layout\",\"offset_mm\":\"-5\",\"callback\":\"__cb\"}");

        // Although the message names solve.auto_dimension under tool_id, it reaches the page's own
        // handler. offset_mm stays the string it was posted as, and the routing keys are kept out
        // of the payload.
        var (action, payload) = Assert.Single(handler.Calls);
        Assert.Equal("preview_layout", action);
        Assert.Equal("-5", payload["offset_mm"]);
        Assert.False(payload.ContainsKey("action") || payload.ContainsKey("sub_action") || payload.ContainsKey("callback"));
    }

    [Fact]
    public void An_action_posted_as_subAction_reaches_the_handler_as_that_action()
    {
        var handler = new RecordingHandler("routing_test_camel");
        var router = new StudioWebMessageRouter(Open("basic.json"), handler, _ => { });

        // Room Book's page names its action subAction, beside its options.
        router.HandleWebMessage("{\"cmd\":\"tool_action\",\"subAction\":\"preview\",\"selected_ids\":[\"5\"],\"callback\":\"rbReceive\"}");

        // subAction is taken as the action and removed from the payload.
        var (action, payload) = Assert.Single(handler.Calls);
        Assert.Equal("preview", action);
        Assert.False(payload.ContainsKey("subAction"));
    }

    [Fact]
    public void Ai_qc_answering_with_a_page_reloads_the_page()
    {
        var scripts = new List<string>();
        var pages = new List<string>();
        // The fourth callback receives the page HTML and records each page.
        var router = new StudioWebMessageRouter(Open("model_health.json"), new AiQcCheckerStudio(), scripts.Add, (page, _) => pages.Add(page));

        router.HandleWebMessage("{\"cmd\":\"tool_action\",\"sub_action\":\"run_offline_qc\",\"payload\":{}}");

        // The QC result arrives in the reloaded page, not in the last script.
        Assert.Contains("QC-DUP-MARK", Assert.Single(pages));
        Assert.DoesNotContain("QC-DUP-MARK", scripts.Last());
    }

    [Fact]
    public void Master_guide_launch_answers_with_the_licence_refusal()
    {
        var scripts = new List<string>();
        // The guide page is opened without a handler. (A launch past the gate would read the keyboard, which is WPF.)
        var router = new StudioWebMessageRouter(Open("basic.json"), null, scripts.Add);

        // solve.health goes through the licence check, so the one reply is the refusal with ok
        // false.
        router.HandleWebMessage("{\"cmd\":\"launch_tool\",\"toolId\":\"solve.health\"}");

        Assert.Contains(Refusal, Assert.Single(scripts));
        Assert.Contains("\"ok\": false", scripts[0]);
    }

    [Fact]
    public void Deleting_a_credential_keeps_a_store_file_that_cannot_be_read()
    {
        // Where .NET resolves ApplicationData through XDG_CONFIG_HOME, as it does outside Windows,
        // the store lands in the test's temp profile.
        string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Veltavex", "settings", "credentials.dpapi.json");
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        // The text stops partway through an object, so it cannot be parsed as JSON.
        File.WriteAllText(store, "{\"gemini\": \"dpapi:AQID\", \"maps\": ");
        var scripts = new List<string>();

        new StudioWebMessageRouter(Open("basic.json"), null, scripts.Add).HandleWebMessage("{\"action\":\"delete_credential\",\"service\":\"maps\"}");

        // The unreadable store is left exactly as it was, and the reply reports failure.
        Assert.Equal("{\"gemini\": \"dpapi:AQID\", \"maps\": ", File.ReadAllText(store));
        Assert.Contains("\"ok\": false", Assert.Single(scripts));
    }

    [Fact]
    public void Room_material_row_link_selects_its_room_in_revit()
    {
        var ctx = Open("basic.json");
        var room = new FilteredElementCollector(ctx.Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "101");
        var scripts = new List<string>();
        var router = new StudioWebMessageRouter(ctx, new RoomMaterialStudio(), scripts.Add);

        router.HandleWebMessage("revit://veltavex?cmd=select&ids=" + room.Id.Value);

        Assert.Equal(new[] { room.Id.Value }, ctx.UiDoc!.Selection.GetElementIds().Select(id => id.Value));
        Assert.Contains("\"ok\": true", Assert.Single(scripts));
    }

    [Fact]
    public void Another_tools_handler_and_enterprises_dedicated_tool_are_refused_without_a_licence()
    {
        var tool = new RecordingTool("solve.routing_probe_dedicated");
        // The tool and the other handler go into the shared registries, so the two messages below
        // have real targets to reach.
        ToolRegistry.Register(tool);
        var other = new RecordingHandler("routing_probe_other");
        StudioRouter.RegisterHandler(other);
        var page = new RecordingHandler("routing_probe_page");
        var scripts = new List<string>();
        var ctx = Open("basic.json");
        // Shift-clicked, a launch past the gate goes to the classic window without reading the keyboard (WPF).
        var shiftCtx = new ToolLaunchContext(ctx.UiApp, null, true);

        // A message naming another registered tool's handler reaches neither that handler nor the
        // page's handler, and it gets the refusal.
        new StudioWebMessageRouter(ctx, page, scripts.Add)
            .HandleWebMessage("{\"action\":\"studio_action\",\"tool\":\"routing_probe_other\",\"sub_action\":\"run\",\"payload\":{}}");
        // The enterprise studio takes the dedicated tool id from extra, and the launch is refused
        // before the tool records anything.
        new StudioWebMessageRouter(shiftCtx, new EnterpriseStudio(), scripts.Add)
            .HandleWebMessage("{\"cmd\":\"tool_action\",\"sub_action\":\"open_dedicated_tool\",\"payload\":{\"extra\":\"solve.routing_probe_dedicated\"}}");

        Assert.Empty(other.Calls);
        Assert.Empty(page.Calls);
        Assert.Empty(tool.Launches);
        // One refusal script for each of the two messages.
        Assert.Equal(2, scripts.Count);
        Assert.All(scripts, script => Assert.Contains(Refusal, script));
    }
}
