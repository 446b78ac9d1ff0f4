/*
 * Runs the model-health studio against a model read from a sample JSON file, plus one room that
 * was created but never placed. Each test builds a fresh Model through Build, which reads the
 * document, adds that room in its own transaction, and wires a launch context, a session and a
 * studio around the same document. Studio actions go through Run, which parses the JSON reply.
 * Tests that inspect the session's Intelligence, Summary, Preflight or Scorecard dictionaries
 * first send "refresh". The remediation tests call the Prepare and Execute services directly and
 * check that a prepared review is refused once its targets have changed or no longer match the
 * model.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tests;

/// <summary>
/// xUnit runs the classes in the "Roaming profile" collection one after another rather than in
/// parallel; the history test below writes a file whose path comes from the document title.
/// </summary>
[Collection("Roaming profile")]
public class ModelHealthAuditorTests : TempConfigHome
{
    /// <summary>
    /// Holds everything one test touches; Build assigns every field, and the null! initialisers
    /// only silence nullable warnings until it does.
    /// </summary>
    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public ModelHealthSession Session = null!;
        public ModelHealthStudio Studio = null!;
        /// <summary>
        /// Created in Build with a level but no location, so refresh reports it under
        /// unplaced_room_ids and the document remediation plan deletes it.
        /// </summary>
        public Room Unplaced = null!;
    }

    // stubs/RevitHost/samples/model_health.json (overlapping walls, an unenclosed room, a duplicate door
    // Mark, each with its Revit warning) plus a room that was never placed.
    private static Model Build(string? json = null)
    {
        var app = new Application();
        var m = new Model { Doc = ModelFile.Read(app, json ?? File.ReadAllText(Sample())) };
        // Revit only allows changes to a document inside a started transaction, so the room is
        // added in one that is committed before any tool sees the model.
        using (var t = new Transaction(m.Doc, "unplaced room"))
        {
            t.Start();
            // The room is tied to whichever Level the collector returns first; First throws if the
            // sample defines no level.
            m.Unplaced = new Room(m.Doc, new FilteredElementCollector(m.Doc).OfClass(typeof(Level)).First().Id);
            t.Commit();
        }
        // The context's active UI document is the same document, which lets the select test read
        // the resulting selection back from Ctx.UiDoc.
        m.Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) });
        m.Session = new ModelHealthSession(m.Doc);
        // The studio wraps the very session the tests later inspect, so any session state an
        // action changes is visible through m.Session.
        m.Studio = new ModelHealthStudio(m.Session);
        return m;
    }

    /// <summary>
    /// CallerFilePath fills 'here' with this source file's path when compiled, so the sample is
    /// found by going two directories up from the test project, whatever the working directory is.
    /// </summary>
    private static string Sample([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", "model_health.json");

    /// <summary>
    /// The studio answers with a JSON string; parsing it lets tests read fields such as ok,
    /// message, reload_html and dry_run_steps.
    /// </summary>
    private static JsonElement Run(Model m, string action, Dictionary<string, object?> payload)
        => JsonDocument.Parse(m.Studio.ExecuteStudioAction(m.Ctx, action, payload)).RootElement;

    /// <summary>
    /// Single throws unless exactly one warning description contains the text, so a call also
    /// asserts that the match is unique.
    /// </summary>
    private static FailureMessage Warning(Document doc, string text) => doc.GetWarnings().Single(w => w.GetDescriptionText().Contains(text));

    [Fact]
    public void Refresh_scores_the_live_warnings_and_flags_the_unplaced_room()
    {
        var m = Build();

        var reply = Run(m, "refresh", new() { ["group_mode"] = "by_domain" });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        Assert.Contains("<html", reply.GetProperty("reload_html").GetString());
        // Three is the sample's three Revit warnings: overlapping walls, the unenclosed room and
        // the duplicate door Mark. The unplaced room has no warning and shows up only in
        // unplaced_room_ids.
        Assert.Equal(3, Convert.ToInt32(((Dictionary<string, object>)m.Session.Intelligence["kpis"])["total_warnings"]));
        Assert.Equal(new[] { m.Unplaced.Id.Value }, ModelHealthSession.IdsFrom(m.Session.Summary["unplaced_room_ids"]));
        Assert.Equal("by_domain", m.Session.GroupingMode);
        // Any finding in the model should pull the score below a perfect 100.
        Assert.True(Convert.ToDouble(m.Session.Summary["health_score"]) < 100);
    }

    [Fact]
    public void Preflight_underlay_gate_blocks_the_plan_showing_an_underlay()
    {
        var m = Build();
        // Single also asserts that the sample has exactly one plan named "Level 2".
        var level2 = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewPlan)).Single(v => v.Name == "Level 2");

        Run(m, "refresh", new());

        // Rows and Text read the loosely typed gate list; only the gate with id "plan_underlays"
        // is checked.
        var gate = ModelHealthSession.Rows(m.Session.Preflight["gates"]).Single(g => ModelHealthSession.Text(g, "gate_id") == "plan_underlays");
        Assert.Equal("Blocked", ModelHealthSession.Text(gate, "status"));
        Assert.Equal(new[] { level2.Id.Value }, ModelHealthSession.IdsFrom(gate["element_ids"]));
    }

    [Fact]
    public void Health_panel_shows_the_pillars_the_score_is_made_of()
    {
        var m = Build();

        var html = Run(m, "refresh", new()).GetProperty("reload_html").GetString()!;

        // Captures the number printed in each pillar header's coloured span, in page order.
        var shown = System.Text.RegularExpressions.Regex.Matches(html, "mh-pillar-head\"><span>[^<]*</span><span style=\"color:[^;]*;\">([0-9.]+)</span>").Select(x => x.Groups[1].Value);
        var pillars = (IDictionary<string, object>)m.Session.Scorecard["pillar_scores"];
        // Both sides are formatted with "0.0" and the invariant culture, so a score of 87.5
        // compares as "87.5" in every locale. Assert.Equal on sequences is order-sensitive, so the
        // page must show the pillars in the scorecard's order.
        Assert.Equal(pillars.Values.Select(v => Convert.ToDouble(v).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)), shown);
        // Requires at least one pillar below 100, so the comparison cannot pass with every score
        // at its maximum.
        Assert.Contains(pillars.Values, v => Convert.ToDouble(v) < 100);
    }

    [Fact]
    public void Dry_run_lists_the_reviewed_fixes_and_leaves_the_model_unchanged()
    {
        var m = Build();
        Run(m, "refresh", new());

        // Ids travel as one comma-separated string; here it holds only the unplaced room.
        var reply = Run(m, "remediate_dryrun", new() { ["ids"] = m.Unplaced.Id.Value.ToString() });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        // Only the step whose source is "Document" is checked; other steps may appear in the list.
        var step = reply.GetProperty("dry_run_steps").EnumerateArray().Single(s => s.GetProperty("source").GetString() == "Document");
        Assert.Equal(new[] { m.Unplaced.Id.Value }, step.GetProperty("element_ids").EnumerateArray().Select(e => e.GetInt64()));
        // The room still exists, so the dry run removed nothing.
        Assert.NotNull(m.Doc.GetElement(m.Unplaced.Id));
    }

    [Fact]
    public void Select_puts_the_finding_ids_in_the_revit_selection()
    {
        var m = Build();
        var ids = Warning(m.Doc, "overlap").GetFailingElements().ToList();

        // All failing elements of the overlap warning are sent as one comma-separated list.
        var reply = Run(m, "select", new() { ["ids"] = string.Join(",", ids.Select(i => i.Value)) });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        // Both sides are sorted, so the order in which the selection comes back does not matter.
        Assert.Equal(ids.Select(i => i.Value).OrderBy(v => v), m.Ctx.UiDoc!.Selection.GetElementIds().Select(i => i.Value).OrderBy(v => v));
    }

    [Fact]
    public void Focus_without_ids_is_refused()
    {
        var m = Build();

        // "__NONE__" is the empty-selection token, so the focus request carries no ids at all.
        var reply = Run(m, "focus", new() { ["ids"] = "__NONE__" });

        Assert.False(reply.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Reviewed_document_plan_deletes_the_unplaced_room_but_refuses_a_target_changed_since_review()
    {
        var m = Build();
        // With the underlay and dimension-stagger options off, the review holds the remaining
        // document fixes, and the assertion below shows that these delete the unplaced room.
        var options = new Dictionary<string, object?> { ["enable_clear_underlays"] = false, ["enable_stagger_dimensions"] = false };
        var review = DocumentRemediationService.Prepare(m.Doc, null, options);
        DocumentRemediationService.Execute(m.Doc, review);
        Assert.Null(m.Doc.GetElement(m.Unplaced.Id));

        // A second, independent model is needed because the first one has already been remediated.
        var other = Build();
        var stale = DocumentRemediationService.Prepare(other.Doc, null, options);
        // The review was prepared before this transaction, so both the Mark and the pinned state
        // of its target differ from what it recorded. Execute must throw and leave the room in
        // place.
        using (var t = new Transaction(other.Doc, "rename"))
        {
            t.Start();
            // ?. skips the Mark when the room has no such parameter; pinning still changes the
            // room.
            other.Unplaced.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("X");
            other.Unplaced.Pinned = true;
            t.Commit();
        }
        Assert.Throws<InvalidOperationException>(() => DocumentRemediationService.Execute(other.Doc, stale));
        Assert.NotNull(other.Doc.GetElement(other.Unplaced.Id));
    }

    [Fact]
    public void Warning_fix_renumbers_the_duplicate_mark_and_a_warning_no_longer_in_the_model_is_refused()
    {
        var m = Build();
        Run(m, "refresh", new());
        // These enriched rows only exist after the refresh above; the one whose description
        // mentions "Mark" is the duplicate door warning.
        var enriched = ModelHealthSession.Rows(m.Session.Intelligence["warnings"]);
        var duplicate = enriched.Single(w => ModelHealthSession.Text(w, "description").Contains("Mark"));
        var doors = ModelHealthSession.FindingIds(duplicate);

        var review = WarningRemediationService.Prepare(m.Doc, new[] { duplicate });
        WarningRemediationService.Execute(m.Doc, review);

        var marks = doors.Select(id => m.Doc.GetElement(new ElementId(id))!.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString()).ToList();
        // Two distinct values means the doors no longer share a Mark.
        Assert.Equal(2, marks.Distinct().Count());

        // A copy of the row narrowed to one door. After the fix no warning in the model matches
        // it, so Prepare refuses it before any change.
        var gone = new Dictionary<string, object?>(duplicate) { ["element_ids"] = new List<object> { doors[0] } };
        Assert.Throws<InvalidOperationException>(() => WarningRemediationService.Prepare(m.Doc, new[] { gone }));
    }

    [Fact]
    public void Refresh_reads_a_warning_shared_by_five_elements()
    {
        var json = JsonNode.Parse(File.ReadAllText(Sample()))!;
        // Appends a duplicate-Mark warning that names five element references, to check that a
        // warning with more than a few elements is read in full.
        json["warnings"]!.AsArray().Add(new JsonObject { ["description"] = "Elements have duplicate 'Mark' values.", ["severity"] = "warning", ["elements"] = new JsonArray("W1", "W2", "W3", "W4", "W5") });
        var m = Build(json.ToJsonString());

        var reply = Run(m, "refresh", new());

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        // Single requires exactly one enriched row whose finding ids number five.
        var shared = ModelHealthSession.Rows(m.Session.Intelligence["warnings"]).Single(w => ModelHealthSession.FindingIds(w).Count == 5);
        // Its per-element rows must also number five, one for each referenced element.
        Assert.Equal(5, ModelHealthSession.Rows(shared["elements"]).Count);
    }

    [Fact]
    public void Refresh_leaves_an_unreadable_warning_history_file_as_it_is()
    {
        var m = Build();
        // The history path is derived from the document title, so its folder may not exist yet.
        var path = ModelHealthRules.DefaultPersistentHistoryPath(m.Doc.Title);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON array is never closed, so the file cannot be parsed. Refresh must still succeed
        // and leave the file byte for byte as written.
        const string history = "[{\"timestamp_iso\": \"2026-01-05T09:00:00\", \"total_warnings\": 4}";
        File.WriteAllText(path, history);

        Assert.True(Run(m, "refresh", new()).GetProperty("ok").GetBoolean());
        Assert.Equal(history, File.ReadAllText(path));
    }
}
