/*
 * Tests the dimension inspector on a small 1:50 plan built in code. It covers the studio actions
 * refresh, apply, reset_overrides, isolate and export_csv, the service's audit of dimensions and
 * wall ends, text staggering, the row-layout solver, and lookup of tools and handlers by id. Build
 * creates a level, a view and three dimensions in one transaction, optionally adds elements
 * through a callback, then attaches a UI document and launch context. Run sends an action to a
 * studio and parses the JSON reply.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.DimensionInspector;

namespace Veltavex.Tests;

public class DimensionInspectorTests
{
    /// <summary>
    /// Feet per millimetre: Revit's internal length unit is the foot, so 1000 mm becomes 1000 /
    /// 304.8 ≈ 3.28 ft.
    /// </summary>
    private const double Mm = 1.0 / 304.8;

    // A 1:50 plan with three dimensions along detail lines at x = 0, 1000, 1050, 2000 and 1003 mm:
    // a chain whose 50 mm middle segment is too short for its text, a 2000 mm dimension whose
    // ValueOverride shows "2100", and a 1003 mm dimension off the 5 mm module.
    private sealed class Model
    {
        public Document Doc = null!;
        public ViewPlan View = null!;
        public Level Level = null!;
        public Dimension Chain = null!, Overridden = null!, OffModule = null!;
        public UIDocument UiDoc = null!;
        public ToolLaunchContext Context = null!;
    }

    /// <summary>
    /// Everything, including the callback's elements, is created in one transaction. The UI
    /// document and context are attached after commit, with the plan as active view.
    /// </summary>
    private static Model Build(Action<Model>? extra = null)
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var m = new Model { Doc = app.NewProjectDocument("DimensionInspector") };
        using (var t = new Transaction(m.Doc, "model"))
        {
            t.Start();
            m.Level = Level.Create(m.Doc, 0.0);
            m.View = new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan", m.Level.Id) { Scale = 50 };
            // Each reference is a short detail line at x mm, running in y from -20 to -19 ft,
            // below all three dimension lines.
            Reference At(double xMm) => new(new DetailLine(m.Doc, Line.CreateBound(new XYZ(xMm * Mm, -20, 0), new XYZ(xMm * Mm, -19, 0)), m.View.Id));
            Dimension Dim(double y, params double[] xs)
            {
                var refs = new ReferenceArray();
                foreach (double x in xs) refs.Append(At(x));
                // The dimension line runs along x at height y feet, from 0 to 3000 mm.
                return m.Doc.Create.NewDimension(m.View, Line.CreateBound(new XYZ(0, y, 0), new XYZ(3000 * Mm, y, 0)), refs);
            }
            // Gives segments of 1000, 50 and 950 mm; the 50 mm segment is the short one.
            m.Chain = Dim(0, 0, 1000, 1050, 2000);
            m.Overridden = Dim(5, 0, 2000);
            m.Overridden.ValueOverride = "2100";
            m.OffModule = Dim(10, 0, 1003);
            // Elements added by the callback commit together with the rest of the model.
            extra?.Invoke(m);
            t.Commit();
        }
        m.UiDoc = new UIDocument(m.Doc) { ActiveView = m.View };
        m.Context = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = m.UiDoc });
        return m;
    }

    /// <summary>
    /// A null payload becomes an empty dictionary.
    /// </summary>
    private static JsonElement Run(DimensionInspectorStudio studio, Model m, string action, Dictionary<string, object>? payload = null) =>
        JsonDocument.Parse(studio.ExecuteStudioAction(m.Context, action, payload ?? new Dictionary<string, object>())).RootElement;

    private static List<Dictionary<string, object>> Findings(Dictionary<string, object> audit) =>
        DimensionInspectorService.ExtractDictList(audit, "findings");

    [Fact]
    public void Refresh_lists_the_short_chain_the_override_and_the_off_module_dimension()
    {
        var m = Build();
        var reply = Run(new DimensionInspectorStudio(), m, "refresh");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // The shown count is the first run of digits following an opening parenthesis in the reply
        // message.
        var shown = int.Parse(Regex.Match(reply.GetProperty("message").GetString()!, @"\((\d+)").Groups[1].Value);
        Assert.Equal(3, shown);
        Assert.Contains("reload_html", reply.EnumerateObject().Select(p => p.Name));
    }

    [Fact]
    public void Apply_staggers_only_the_short_segment_text()
    {
        var m = Build();
        // Segments are captured before apply so the same segment objects can be checked
        // afterwards.
        var segments = m.Chain.Segments.ToList();
        var reply = Run(new DimensionInspectorStudio(), m, "apply");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Only the middle 50 mm text leaves its origin, the 1000 and 950 mm texts stay put, and
        // the chain becomes the selection.
        Assert.True(segments[1].TextPosition.DistanceTo(segments[1].Origin) > 1e-6);
        Assert.True(segments[0].TextPosition.IsAlmostEqualTo(segments[0].Origin));
        Assert.True(segments[2].TextPosition.IsAlmostEqualTo(segments[2].Origin));
        Assert.Equal(new[] { m.Chain.Id }, m.UiDoc.Selection.GetElementIds());
    }

    [Fact]
    public void Reset_overrides_clears_the_value_override_in_the_model()
    {
        var m = Build();
        var reply = Run(new DimensionInspectorStudio(), m, "reset_overrides");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("", m.Overridden.ValueOverride);
    }

    [Fact]
    public void Isolate_selects_the_flagged_items_and_isolates_them_in_the_view()
    {
        var m = Build();
        Run(new DimensionInspectorStudio(), m, "isolate");

        Assert.True(m.View.IsTemporaryHideIsolateActive());
        // Selection order is not asserted, so both sides are sorted by id value.
        Assert.Equal(new[] { m.Chain.Id, m.Overridden.Id, m.OffModule.Id }.OrderBy(i => i.Value), m.UiDoc.Selection.GetElementIds().OrderBy(i => i.Value));
        // ResetTemporaryIsolation reports true here, and the view is no longer isolated
        // afterwards.
        Assert.True(DimensionInspectorService.ResetTemporaryIsolation(m.Doc, m.View));
        Assert.False(m.View.IsTemporaryHideIsolateActive());
    }

    [Fact]
    public void Export_csv_writes_one_row_per_finding_in_scope()
    {
        var m = Build();
        // A GUID in the name gives each run its own file.
        string path = Path.Combine(Path.GetTempPath(), "t13_dimension_audit_" + Guid.NewGuid().ToString("N") + ".csv");
        var reply = Run(new DimensionInspectorStudio(), m, "export_csv", new Dictionary<string, object> { ["export_path"] = path, ["scope"] = "all" });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // The file is read from the path in the reply, with blank lines dropped before counting.
        var lines = File.ReadAllLines(reply.GetProperty("path").GetString()!).Where(l => l.Trim().Length > 0).ToList();
        // Header plus: three readability rows, the override and the off-module value.
        Assert.Equal(1 + 5, lines.Count);
    }

    [Fact]
    public void Export_after_a_refresh_with_a_short_threshold_uses_the_threshold_it_is_sent()
    {
        var m = Build();
        var studio = new DimensionInspectorStudio();
        // A 2500 mm limit would flag every segment of the chain as short.
        Run(studio, m, "refresh", new Dictionary<string, object> { ["short_limit_mm"] = 2500 });
        string path = Path.Combine(Path.GetTempPath(), "t13_dimension_audit_" + Guid.NewGuid().ToString("N") + ".csv");
        // The export is sent a limit of 0 and no Short Segment row appears, so export works from
        // its own payload rather than the limit sent to refresh.
        var reply = Run(studio, m, "export_csv", new Dictionary<string, object> { ["export_path"] = path, ["short_limit_mm"] = 0 });

        var lines = File.ReadAllLines(reply.GetProperty("path").GetString()!).Where(l => l.Trim().Length > 0).ToList();
        Assert.DoesNotContain(lines, l => l.Contains("Short Segment"));
    }

    [Theory]
    [InlineData("2100", "", "Fake Dimension Override")]
    [InlineData("EQ", "", "Fake Text Override")]
    [InlineData("", "1", "Numeric Prefix/Suffix Mask")]
    public void Overrides_and_numeric_prefixes_are_told_apart(string valueOverride, string prefix, string category)
    {
        var m = Build();
        // Each case rewrites the override and prefix of the 2000 mm dimension, and the audit is
        // limited to that one dimension.
        using (var t = new Transaction(m.Doc, "edit")) { t.Start(); m.Overridden.ValueOverride = valueOverride; m.Overridden.Prefix = prefix; t.Commit(); }
        var audit = DimensionInspectorService.AuditViewDimensionsAndWalls(m.Doc, m.View, new[] { m.Overridden.Id.Value });

        // Readability findings are filtered out, so exactly one override-type finding must remain.
        var finding = Assert.Single(Findings(audit), f => (string)f["category"] != "Dimension Readability");
        Assert.Equal(category, finding["category"]);
        // Only a non-empty ValueOverride puts the id in fake_override_dimension_ids; a numeric
        // prefix alone leaves the list empty.
        Assert.Equal(valueOverride.Length > 0 ? new[] { m.Overridden.Id.Value } : Array.Empty<long>(), DimensionInspectorService.ExtractLongList(audit, "fake_override_dimension_ids"));
    }

    [Fact]
    public void Module_check_flags_off_module_values_and_a_zero_snap_turns_it_off()
    {
        var m = Build();
        // The fifth argument is the module in mm, and 0 turns the module check off.
        var five = DimensionInspectorService.AuditViewDimensionsAndWalls(m.Doc, m.View, null, null, 5.0);
        var off = DimensionInspectorService.AuditViewDimensionsAndWalls(m.Doc, m.View, null, null, 0.0);

        var flagged = Assert.Single(Findings(five), f => (string)f["category"] == "Non-Modular Value");
        Assert.Equal(m.OffModule.Id.Value, flagged["element_id"]);
        // 1003 / 5 = 200.6 rounds to 201, so the nearest grid value is 201 × 5 = 1005 mm, compared
        // to one decimal place.
        Assert.Equal(1005.0, (double)flagged["nearest_grid_mm"], 1);
        Assert.DoesNotContain(Findings(off), f => (string)f["category"] == "Non-Modular Value");
    }

    [Fact]
    public void Walls_meeting_at_a_slant_are_flagged_and_square_joins_pass()
    {
        Wall square = null!, slanted = null!, start = null!;
        var m = Build(mm =>
        {
            // A wall type is created before any wall.
            new WallType(mm.Doc, "Generic 200");
            // start runs along x at y = 30 ft. square leaves its far end at a right angle, and
            // slanted leaves its near end at 135 degrees.
            start = Wall.Create(mm.Doc, Line.CreateBound(new XYZ(0, 30, 0), new XYZ(10, 30, 0)), mm.Level.Id, false);
            square = Wall.Create(mm.Doc, Line.CreateBound(new XYZ(10, 30, 0), new XYZ(10, 40, 0)), mm.Level.Id, false);
            slanted = Wall.Create(mm.Doc, Line.CreateBound(new XYZ(0, 30, 0), new XYZ(-5, 35, 0)), mm.Level.Id, false);
        });
        var audit = DimensionInspectorService.AuditViewDimensionsAndWalls(m.Doc, m.View);
        var walls = DimensionInspectorService.ExtractDictList(audit, "walls").ToDictionary(w => (long)w["element_id"]);

        Assert.Equal("Both Ends Valid", walls[square.Id.Value]["status"]);
        Assert.Equal("Mitered / Slanted End", walls[slanted.Id.Value]["status"]);
        // start is flagged through its slanted join even though its other end is square, giving
        // two flagged walls. square's free far end does not stop it passing.
        Assert.Equal("Mitered / Slanted End", walls[start.Id.Value]["status"]);
        Assert.Equal(2, audit["flagged_wall_count"]);
    }

    [Fact]
    public void Stagger_keeps_text_moved_by_hand_and_the_audit_reports_it_preserved()
    {
        var m = Build();
        var segment = m.Chain.Segments.ToList()[1];
        // Moves the short segment's text 400 mm off its origin along y, as a manual edit would.
        var handPlaced = segment.Origin + new XYZ(0, 400 * Mm, 0);
        using (var t = new Transaction(m.Doc, "move")) { t.Start(); segment.TextPosition = handPlaced; t.Commit(); }

        var result = DimensionInspectorService.ApplyStaggerToDimensions(m.Doc, m.View, new[] { m.Chain.Id.Value });
        var audit = DimensionInspectorService.AuditViewDimensionsAndWalls(m.Doc, m.View, new[] { m.Chain.Id.Value });

        // No text is adjusted and the manual position survives. The audit, limited to the chain,
        // reports that text as preserved.
        Assert.Equal(0, result["adjusted_count"]);
        Assert.True(segment.TextPosition.IsAlmostEqualTo(handPlaced));
        Assert.Equal("User Modified (Preserved)", DimensionInspectorService.ExtractDictList(audit, "dimensions")[0]["status"]);
    }

    [Theory]
    [InlineData("solve.dimension_inspector", "DimensionInspectorTool", "DimensionInspectorStudio")]
    [InlineData("solve.line_length", "LineLengthTool", "LineLengthStudio")]
    [InlineData("solve.capitalizer", "CapitalizerTool", "CapitalizerProjectStudio")]
    [InlineData("capitalizer", "CapitalizerTool", "CapitalizerProjectStudio")]
    public void Tools_and_studio_handlers_are_found_under_their_ids(string id, string tool, string handler)
    {
        // The solve.-prefixed ids and the bare capitalizer id all resolve to their tool and
        // handler types.
        Assert.True(ToolRegistry.TryGetTool(id, out var found));
        Assert.Equal(tool, found!.GetType().Name);
        Assert.True(Veltavex.Shared.Studio.StudioRouter.TryGetHandler(id, out var studio));
        Assert.Equal(handler, studio.GetType().Name);
    }

    [Fact]
    public void A_cancelled_audit_throws()
    {
        var m = Build();
        // The last argument is a cancellation callback, and returning true stops the audit with
        // OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() =>
            DimensionInspectorService.AuditViewDimensionsAndWalls(m.Doc, m.View, null, null, 5.0, null, () => true));
    }

    [Fact]
    public void Solver_puts_short_texts_in_alternating_lanes_and_reports_a_row_too_crowded_for_its_lanes()
    {
        // Five 20 mm segments at 1:100: each 0.2 mm on paper under a 3 mm "20" text box.
        var segments = Enumerable.Range(0, 5).Select(i => new DimensionSegmentInput { StartFt = i * 20 * Mm, EndFt = (i + 1) * 20 * Mm }).ToList();
        var layout = DimensionInspectorSolver.SolveRowTextLayout(segments, 100, 2.5, 1.0, 0.6);

        Assert.All(layout, s => Assert.True(s.NeedsAdjustment));
        // Dividing each perpendicular shift by 3.0 mm and rounding gives its lane. Texts alternate
        // in sign at growing distance (1, -1, 2, -2), and the fifth lands in lane 2 again as the
        // only one not collision-free.
        Assert.Equal(new[] { 1, -1, 2, -2, 2 }, layout.Select(s => (int)Math.Round(s.PerpShiftPaperMm / 3.0)));
        Assert.Equal(new[] { true, true, true, true, false }, layout.Select(s => s.CollisionFree));
    }
}
