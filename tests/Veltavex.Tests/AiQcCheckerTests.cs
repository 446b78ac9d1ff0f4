using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.AiQcChecker;

namespace Veltavex.Tests;

public class AiQcCheckerTests
{
    private static string Sample([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", "model_health.json");

    // The model health sample: two doors share Mark D-01, and a room stands outside any enclosure.
    private static (Document Doc, ToolLaunchContext Ctx) Build()
    {
        var app = new Application();
        var doc = ModelFile.Read(app, File.ReadAllText(Sample()));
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

    [Fact]
    public void Offline_qc_reports_the_duplicate_door_mark_and_scores_it()
    {
        var (doc, ctx) = Build();
        var doors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().Select(d => d.Id.Value).OrderBy(v => v).ToList();

        string page = new AiQcCheckerStudio().ExecuteStudioAction(ctx, "run_offline_qc", new Dictionary<string, object?>());
        var result = AiQcCheckerService.RunDeterministicDocumentQc(doc, doc.ActiveView);

        Assert.Contains("QC-DUP-MARK", page);
        var duplicate = result.Issues.Single(i => i.RuleCode == "QC-DUP-MARK");
        Assert.Equal(doors, duplicate.AffectedIds.OrderBy(v => v));
        Assert.True(result.Summary.QcScore < 100);
        Assert.Equal(result.Issues.Count, result.Summary.TotalIssues);
    }

    [Fact]
    public void Duplicate_marks_are_grouped_by_category_and_trimmed_mark_only()
    {
        var records = new[]
        {
            new DuplicateMarkRecord { ElementId = 1, Category = "Doors", Mark = "D-01" },
            new DuplicateMarkRecord { ElementId = 2, Category = "Doors", Mark = " D-01 " },
            new DuplicateMarkRecord { ElementId = 3, Category = "Windows", Mark = "D-01" },
            new DuplicateMarkRecord { ElementId = 4, Category = "Doors", Mark = "" },
            new DuplicateMarkRecord { ElementId = 5, Category = "Doors", Mark = "" },
        };

        var groups = QcRulesCore.EvaluateDuplicateMarksRule(records).Violations;

        var group = Assert.Single(groups);
        Assert.Equal(new long[] { 1, 2 }, group.ElementIds.OrderBy(v => v));
    }

    [Fact]
    public void Ai_review_through_the_gemini_stand_in_flags_the_placeholder_note()
    {
        int port = FreePort();
        using var server = Veltavex.Stubs.GeminiServer.Start(port);
        string? previous = Environment.GetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL");
        Environment.SetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL", $"http://127.0.0.1:{port}");
        try
        {
            var models = GeminiClient.FetchAvailableModelsDetailed("test-key");
            Assert.False(models.UsedFallback, models.ErrorMessage);
            var annotations = new List<Dictionary<string, object?>>
            {
                new() { ["id"] = 41L, ["category"] = "Text Notes", ["text"] = "TBD - confirm level" },
                new() { ["id"] = 42L, ["category"] = "Text Notes", ["text"] = "LEVEL 1 PLAN" },
            };
            string prompt = QcRulesCore.BuildQcPrompt("Level 1", "FloorPlan", "Check notes.", QcRulesCore.TrimAnnotationItemsToByteBudget(annotations, 4096).Json, 2, 0);
            string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==";

            var reply = new GeminiClient("test-key", models.Models[0], 10).AnalyzeImage(png, prompt);
            var review = QcRulesCore.ValidateQc(reply, new long[] { 41, 42 });

            var issue = Assert.Single(review.Issues);
            Assert.Equal(41L, issue.ElementId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL", previous);
        }
    }
}
