/*
 * Exercises the annotation studio's automatic dimensioning on the basic sample's Level 1 plan.
 * Each test sends actions through ExecuteStudioAction and parses the JSON reply. It then checks
 * the reply against the document: the dimensions in the active view, their segment lengths in
 * millimetres, and the rows DimensionIdentity.InspectOwned reports as stamped, each with a run
 * uid. A second, non-parallel class sets the Gemini address and key for ai_propose and restores
 * them afterwards.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.Annotation;

namespace Veltavex.Tests;

/// <summary>
/// Runs one at a time with the other Roaming profile tests.
/// </summary>
[Collection("Roaming profile")]
public class AutoDimensionTests : TempConfigHome
{
    /// <summary>
    /// Millimetres per foot; Revit lengths are in feet.
    /// </summary>
    private const double Mm = 304.8;

    private static string Sample([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", "basic.json");

    // The basic sample's Level 1 plan: an 8000 x 5000 mm box of 200 mm walls split by W5 at x = 4000,
    // a 1200 mm window in W1 and a 900 mm door in W5, and one hand-drawn dimension (DIM1).
    private static (Document Doc, ToolLaunchContext Ctx) Build()
    {
        var app = new Application();
        var doc = ModelFile.Read(app, File.ReadAllText(Sample()));
        return (doc, new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) }));
    }

    /// <summary>
    /// A null payload becomes an empty dictionary; the reply string is parsed and its root
    /// returned.
    /// </summary>
    private static JsonElement Post(AnnotationStudio studio, ToolLaunchContext ctx, string action, Dictionary<string, object>? payload = null) =>
        JsonDocument.Parse(studio.ExecuteStudioAction(ctx, action, payload ?? new Dictionary<string, object>())).RootElement;

    /// <summary>
    /// Collects only in the active view, so dimensions drawn in other views are not counted.
    /// </summary>
    private static List<Dimension> Dimensions(Document doc) =>
        new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();

    /// <summary>
    /// Owned rows of the active view only; the hand-drawn DIM1 is not among them.
    /// </summary>
    private static List<Dictionary<string, object?>> Owned(Document doc) => DimensionIdentity.InspectOwned(doc, new[] { doc.ActiveView });

    /// <summary>
    /// Segment values for a chain, otherwise Value; rounded to 3 decimals so float noise can't
    /// break exact matches, e.g. 26.246719 ft → 8000.0 mm.
    /// </summary>
    private static IEnumerable<double> SegmentsMm(Dimension d) =>
        (d.NumberOfSegments > 0 ? d.Segments.Cast<DimensionSegment>().Select(s => s.Value!.Value) : new[] { d.Value!.Value }).Select(v => Math.Round(v * Mm, 3));

    /// <summary>
    /// The record field is itself a JSON string carrying run_uid.
    /// </summary>
    private static string RunUid(Dictionary<string, object?> row) =>
        JsonDocument.Parse((string)row["record"]!).RootElement.GetProperty("run_uid").GetString()!;

    /// <summary>
    /// Width is read from the first matching instance's type, through WINDOW_WIDTH for doors as
    /// well.
    /// </summary>
    private static double WidthMm(Document doc, string familyName) =>
        Math.Round(doc.GetElement(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).First(e => ((FamilyInstance)e).Symbol.Name == familyName).GetTypeId())
            .get_Parameter(BuiltInParameter.WINDOW_WIDTH).AsDouble() * Mm, 3);

    [Fact]
    public void Create_dimensions_chains_walls_and_openings_stamps_one_run_and_delete_latest_run_removes_it()
    {
        var (doc, ctx) = Build();
        // Ids before the run, so new dimensions are found by difference and DIM1 is left out.
        var before = Dimensions(doc).Select(d => d.Id).ToList();
        var studio = new AnnotationStudio();
        var reply = Post(studio, ctx, "create_dimensions", new() { ["include_doors"] = true, ["include_windows"] = true });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        var created = Dimensions(doc).Where(d => !before.Contains(d.Id)).ToList();
        Assert.Equal(reply.GetProperty("created_count").GetInt32(), created.Count);
        Assert.NotEmpty(created);
        var owned = Owned(doc);
        // Every new dimension is stamped, and nothing else in the view is.
        Assert.Equal(created.Select(d => d.Id.Value).OrderBy(v => v), owned.Select(r => Convert.ToInt64(r["dimension_id"])).OrderBy(v => v));
        // All stamps share one run uid.
        Assert.Single(owned.Select(RunUid).Distinct());
        // The overall rows measure the box's sides, the detail rows the opening widths between their jambs.
        var segments = created.Select(SegmentsMm).ToList();
        Assert.Contains(segments, s => s.SequenceEqual(new[] { 8000.0 }));
        Assert.Contains(segments, s => s.SequenceEqual(new[] { 5000.0 }));
        // Widths come from the types, so the test follows the sample's values rather than fixed
        // numbers.
        Assert.Contains(segments, s => s.Count() > 1 && s.Contains(WidthMm(doc, "1200 x 1500")));
        Assert.Contains(segments, s => s.Count() > 1 && s.Contains(WidthMm(doc, "900 x 2100")));

        var removed = Post(studio, ctx, "delete_latest_run", new() { ["confirm_remove"] = true });
        Assert.True(removed.GetProperty("ok").GetBoolean());
        // Same ids in the same order: the view is back to its state before the run.
        Assert.Equal(before, Dimensions(doc).Select(d => d.Id).ToList());
    }

    [Fact]
    public void Preview_layout_counts_the_rows_and_rolls_them_back()
    {
        var (doc, ctx) = Build();
        var before = Dimensions(doc).Count;
        // A preview counts what would be made but leaves the view unchanged.
        var reply = Post(new AnnotationStudio(), ctx, "preview_layout", new() { ["include_doors"] = true });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.True(reply.GetProperty("created_count").GetInt32() > 0);
        Assert.Equal(before, Dimensions(doc).Count);
    }

    [Fact]
    public void A_second_run_skips_the_rows_already_drawn()
    {
        var (doc, ctx) = Build();
        var studio = new AnnotationStudio();
        var first = Post(studio, ctx, "create_dimensions").GetProperty("created_count").GetInt32();
        var count = Dimensions(doc).Count;
        // The run action on an unchanged plan: every row it would draw is already there.
        var second = Post(studio, ctx, "run");

        Assert.Equal(0, second.GetProperty("created_count").GetInt32());
        // E.g. a first run of 6 makes the message contain "(6 existing".
        Assert.Contains("(" + first + " existing", second.GetProperty("message").GetString());
        Assert.Equal(count, Dimensions(doc).Count);
    }

    [Fact]
    public void Direction_filter_and_empty_selection_limit_the_scope()
    {
        var (doc, ctx) = Build();
        var studio = new AnnotationStudio();
        // 2 matches the box's two sides running along x; the other two sides and W5 at x = 4000
        // run along y.
        var horizontal = Post(studio, ctx, "preview_layout", new() { ["direction_mode"] = "horizontal" });
        Assert.Equal(2, horizontal.GetProperty("measured_wall_count").GetInt32());

        // Build selects nothing, so the selected-walls scope is empty: the action fails and stamps
        // nothing.
        var selected = Post(studio, ctx, "create_dimensions", new() { ["selected_walls_only"] = true });
        Assert.False(selected.GetProperty("ok").GetBoolean());
        Assert.Empty(Owned(doc));
    }

    [Fact]
    public void Delete_latest_run_keeps_a_run_with_a_changed_row_and_the_run_before_it()
    {
        var (doc, ctx) = Build();
        var studio = new AnnotationStudio();
        // Run one draws overall rows only and run two draws detail rows with doors, so the two
        // runs hold different dimensions.
        Post(studio, ctx, "create_dimensions", new() { ["include_detail"] = false, ["include_overall"] = true });
        var firstRun = Owned(doc).Select(r => Convert.ToInt64(r["dimension_id"])).ToList();
        Post(studio, ctx, "create_dimensions", new() { ["include_detail"] = true, ["include_overall"] = false, ["include_doors"] = true });
        var latest = Owned(doc).Select(r => Convert.ToInt64(r["dimension_id"])).Except(firstRun).ToList();
        Assert.NotEmpty(firstRun);
        // More than one, so pinning one leaves others that a partial removal could still delete.
        Assert.True(latest.Count > 1);
        using (var t = new Transaction(doc, "edit"))
        {
            t.Start();
            // Pinning one row inside a transaction counts as changing it.
            doc.GetElement(new ElementId(latest[0])).Pinned = true;
            t.Commit();
        }
        var count = Dimensions(doc).Count;

        var reply = Post(studio, ctx, "delete_latest_run", new() { ["confirm_remove"] = true });

        Assert.False(reply.GetProperty("ok").GetBoolean());
        // Nothing removed: neither the changed run nor the one before it.
        Assert.Equal(count, Dimensions(doc).Count);
    }

    [Fact]
    public void Overview_mode_dimensions_the_selected_walls_in_a_new_overview_view_and_leaves_the_plan()
    {
        var (doc, ctx) = Build();
        var plan = doc.ActiveView;
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToElementIds();
        ctx.UiDoc!.Selection.SetElementIds(walls);
        // Views before, so the overview is the single view added.
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).ToElementIds();
        var planDimensions = Dimensions(doc).Count;

        var reply = Post(new AnnotationStudio(), ctx, "create_dimensions", new() { ["layout_family_index"] = 1 });

        // The reply's message is shown if the run fails.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        var overview = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Single(v => !views.Contains(v.Id));
        var drawn = new FilteredElementCollector(doc, overview.Id).OfClass(typeof(Dimension)).Count();
        Assert.Equal(reply.GetProperty("created_count").GetInt32(), drawn);
        Assert.True(drawn > 0);
        Assert.Equal(drawn, DimensionIdentity.InspectOwned(doc, new[] { overview }).Count);
        // The plan keeps exactly its earlier dimensions.
        Assert.Equal(planDimensions, new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Dimension)).Count());
    }

    [Fact]
    public void Ai_deterministic_plan_previews_then_applies_stamped_strings()
    {
        var (doc, ctx) = Build();
        var studio = new AnnotationStudio();
        var before = Dimensions(doc).Count;
        var preview = Post(studio, ctx, "ai_deterministic", new() { ["ai_offset_mm"] = "1500" });
        Assert.True(preview.GetProperty("ai_ready").GetBoolean());
        var rows = preview.GetProperty("ai_rows").GetArrayLength();
        Assert.Equal(before, Dimensions(doc).Count);

        var applied = Post(studio, ctx, "ai_apply", new() { ["ai_offset_mm"] = "1500" });

        Assert.True(applied.GetProperty("ok").GetBoolean());
        // Apply adds one dimension per previewed row, all stamped; none were owned before.
        Assert.Equal(before + rows, Dimensions(doc).Count);
        Assert.Equal(rows, Owned(doc).Count);
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other, since it changes
/// process-wide environment variables.
/// </summary>
[CollectionDefinition("AutoDimensionGemini", DisableParallelization = true)]
public class AutoDimensionGeminiCollection { }

// Runs alone: it points the Gemini address setting at its own stand-in for the length of the test.
[Collection("AutoDimensionGemini")]
public class AutoDimensionGeminiTests
{
    [Fact]
    public void Ai_propose_asks_the_gemini_stand_in_then_applies_the_checked_overall_chains()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = Veltavex.Stubs.GeminiServer.Start(port);
        // Both old values are kept for finally; a null restores the variable to unset.
        var previous = (Url: Environment.GetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL"), Key: Environment.GetEnvironmentVariable("GEMINI_API_KEY"));
        Environment.SetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("GEMINI_API_KEY", "test-key");
        try
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(app, File.ReadAllText(Path.Combine(Sample(), "basic.json")));
            var ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });
            var studio = new AnnotationStudio();
            var payload = new Dictionary<string, object> { ["ai_exterior"] = false, ["ai_offset_mm"] = "1500" };
            var reply = JsonDocument.Parse(studio.ExecuteStudioAction(ctx, "ai_propose", payload)).RootElement;
            // ai_propose can answer pending; ai_poll is retried up to 100 times, 100 ms apart
            // (about 10 seconds), and a reply without pending ends the wait.
            for (int i = 0; i < 100 && reply.TryGetProperty("pending", out var pending) && pending.GetBoolean(); i++)
            {
                Thread.Sleep(100);
                reply = JsonDocument.Parse(studio.ExecuteStudioAction(ctx, "ai_poll", payload)).RootElement;
            }
            // The reply's message is shown if no plan came back.
            Assert.True(reply.GetProperty("ai_ready").GetBoolean(), reply.GetProperty("message").GetString());
            // The stand-in proposes one overall chain per direction, between the outermost walls.
            Assert.Equal(2, reply.GetProperty("ai_rows").GetArrayLength());
            var before = new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Dimension)).Count();

            var applied = JsonDocument.Parse(studio.ExecuteStudioAction(ctx, "ai_apply", payload)).RootElement;

            Assert.True(applied.GetProperty("ok").GetBoolean());
            var owned = DimensionIdentity.InspectOwned(doc, new[] { doc.ActiveView });
            // Apply adds exactly the two proposed chains, both stamped.
            Assert.Equal(before + 2, new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Dimension)).Count());
            Assert.Equal(2, owned.Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL", previous.Url);
            Environment.SetEnvironmentVariable("GEMINI_API_KEY", previous.Key);
        }
    }

    /// <summary>
    /// Returns the samples folder, unlike the other class's Sample, which returns basic.json
    /// itself.
    /// </summary>
    private static string Sample([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples");
}
