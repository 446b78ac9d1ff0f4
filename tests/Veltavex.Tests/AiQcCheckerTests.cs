using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.AiQcChecker;

namespace Veltavex.Tests;

/// <summary>
/// xUnit runs the tests of one named collection one at a time.
/// </summary>
[Collection("Roaming profile")]
public class AiQcCheckerTests : TempConfigHome
{
    /// <summary>
    /// CallerFilePath gives this source file's compile-time path, so the sample is found whatever
    /// the working directory is.
    /// </summary>
    private static string Sample([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", "model_health.json");

    // The model health sample: two doors share Mark D-01, and a room stands outside any enclosure.
    private static (Document Doc, ToolLaunchContext Ctx) Build(Func<string, string>? edit = null)
    {
        var app = new Application();
        // edit rewrites the raw JSON before ModelFile parses it; with none, the text is used as
        // is.
        var doc = ModelFile.Read(app, (edit ?? (json => json))(File.ReadAllText(Sample())));
        return (doc, new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) }));
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The page's finding rows: rule id, severity and the element ids each row offers for selection.
    private static List<(string Rule, string Severity, long[] Ids)> Findings(string page) =>
        Regex.Matches(page, "<tr class='qc-finding-row'[^>]*data-severity='(\\w+)'>.*?<code>([^<]+)</code>(.*?)</tr>", RegexOptions.Singleline)
            .Select(r => (r.Groups[2].Value, r.Groups[1].Value, Regex.Matches(r.Groups[3].Value, "value='(\\d+)'").Select(v => long.Parse(v.Groups[1].Value)).ToArray())).ToList();

    // The score the page's donut shows.
    private static double Score(string page) =>
        double.Parse(Regex.Match(page, "qc-donut-svg[^>]*aria-label='[^']*?([0-9.]+) / 100").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Single throws unless exactly one plan is named Level 2; this view carries the underlay the
    /// runs report.
    /// </summary>
    private static ViewPlan Underlaid(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => v.Name == "Level 2");

    [Fact]
    public void Offline_qc_lists_the_models_findings_and_scores_them()
    {
        var (doc, ctx) = Build();
        // Door instances, not types, sorted so the comparison ignores the order of the ids in the
        // row.
        var doors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().Select(d => d.Id.Value).OrderBy(v => v).ToList();

        string page = new AiQcCheckerStudio().ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());

        var findings = Findings(page);
        // A prefix match, so whatever follows QC-DUP-MARK in the rule id passes.
        Assert.Equal(doors, findings.Single(f => f.Rule.StartsWith("QC-DUP-MARK")).Ids.OrderBy(v => v));
        Assert.Equal(new[] { Underlaid(doc).Id.Value }, findings.Single(f => f.Rule == "QC-VIEW-UNDERLAY").Ids);
        // Two High findings (the duplicate mark, the unplaced room) cost 12 each, three Medium 5 each.
        Assert.Equal((2, 3), (findings.Count(f => f.Severity == "high"), findings.Count(f => f.Severity == "medium")));
        // Expected 100 − 24 − 15 = 61.
        Assert.Equal(100.0 - 24 - 15, Score(page));
    }

    [Fact]
    public void Reviewed_apply_clears_the_underlay_and_the_score_gains_its_finding()
    {
        var (doc, ctx) = Build();
        var studio = new AiQcCheckerStudio();
        // Read before and after apply, so the test relies on this Parameter showing the view's
        // current value.
        var underlay = Underlaid(doc).get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)!;
        studio.ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());

        string preview = studio.ExecuteStudioAction(ctx, "remediate_dryrun", new Dictionary<string, object?>());
        // The dry run leaves the underlay set.
        Assert.True(underlay.AsElementId().Value > 0);
        string page = studio.ExecuteStudioAction(ctx, "apply_dryrun", new Dictionary<string, object?>());

        // A cleared underlay reads as an id of zero or below.
        Assert.True(underlay.AsElementId().Value <= 0);
        Assert.DoesNotContain(Findings(page), f => f.Rule == "QC-VIEW-UNDERLAY");
        // The cleared underlay was a Medium finding: 5 points back.
        Assert.Equal(Score(preview) + 5, Score(page));
    }

    [Fact]
    public void A_door_rated_in_hours_meets_its_wall_rated_in_minutes()
    {
        // Gives W-05 a 60 min rating and D-01 a 1 hr rating; the replacements must match the
        // sample's text exactly, spaces included.
        var (_, ctx) = Build(json => json.Replace("\"ALL_MODEL_MARK\": \"W-05\"", "\"ALL_MODEL_MARK\": \"W-05\", \"FIRE_RATING\": \"60 min\"")
            .Replace("\"ALL_MODEL_MARK\": \"D-01\"", "\"ALL_MODEL_MARK\": \"D-01\", \"FIRE_RATING\": \"1 hr\""));

        string page = new AiQcCheckerStudio().ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());

        // 60 minutes equal 1 hour, so no door fire finding is expected.
        Assert.DoesNotContain(Findings(page), f => f.Rule.StartsWith("QC-DOOR-FIRE"));
    }

    [Fact]
    public void A_run_while_the_history_file_is_locked_keeps_the_earlier_snapshots()
    {
        var (doc, ctx) = Build();
        var studio = new AiQcCheckerStudio();
        studio.ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());
        studio.ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());
        // Derived from the document's title and path name, matching the file the runs wrote.
        string history = AiQcHistoryStore.DefaultHistoryPath(AiQcHistoryStore.BuildModelKey(doc.Title, doc.PathName));

        // FileShare.None refuses every other open while this stream lives, so the third run cannot
        // save its snapshot, yet it must return without throwing.
        using (new FileStream(history, FileMode.Open, FileAccess.Read, FileShare.None))
            studio.ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());

        Assert.Equal(2, AiQcHistoryStore.LoadHistory(history).Count);
    }

    [Fact]
    public void Ai_review_keeps_the_answers_findings_on_the_notes_the_view_sent()
    {
        int port = FreePort();
        using var server = Veltavex.Stubs.GeminiServer.Start(port);
        // Kept so finally can restore it, since environment variables are process-wide.
        string? previous = Environment.GetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL");
        Environment.SetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL", $"http://127.0.0.1:{port}");
        try
        {
            var (doc, _) = Build();
            TextNote placeholder;
            // Two notes in the active view: a placeholder and a plain title.
            using (var t = new Transaction(doc, "notes"))
            {
                t.Start();
                var type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();
                placeholder = TextNote.Create(doc, doc.ActiveView.Id, new XYZ(1, 1, 0), "TBD - confirm level", type);
                TextNote.Create(doc, doc.ActiveView.Id, new XYZ(5, 1, 0), "LEVEL 1 PLAN", type);
                t.Commit();
            }
            // MappedIds are the element ids the prompt carries; ValidateQc checks the answer
            // against them.
            var context = AiQcCheckerService.BuildQcContext(doc, doc.ActiveView, "Check notes.");
            var (image, mime) = AiQcCheckerService.CaptureDrawing(doc, doc.ActiveView, false);
            // ErrorMessage is shown if the model list fell back.
            var models = GeminiClient.FetchAvailableModelsDetailed("test-key");
            Assert.False(models.UsedFallback, models.ErrorMessage);

            var reply = new GeminiClient("test-key", models.Models[0], 10).AnalyzeImage(image, context.Prompt, mime);
            var review = QcRulesCore.ValidateQc(reply, context.MappedIds);

            var issue = Assert.Single(review.Issues);
            // One tuple checks the element id, rule id and source together.
            Assert.Equal(((long?)placeholder.Id.Value, "AI-VISION-QC", "Gemini AI"), (issue.ElementId, issue.RuleId, issue.Source));
            Assert.Equal(new[] { placeholder.Id.Value }, review.SelectableElementIds);
            // An answer that names an element the prompt did not carry is refused whole.
            Assert.Throws<ArgumentException>(() => QcRulesCore.ValidateQc(reply, context.MappedIds.Where(id => id != placeholder.Id.Value)));
        }
        finally
        {
            // A null previous value removes the variable.
            Environment.SetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL", previous);
        }
    }
}
