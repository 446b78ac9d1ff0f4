/*
 * Checks the line-length studio and its helpers. Build makes a project document with a level, a
 * plan view, two graphics styles, four detail lines on the plan and a model line with no level.
 * Studio actions then run against a UI document showing that plan, and the replies are checked for
 * message numbers, reloaded HTML, selection and CSV rows. The theory tests call LineLengthMath on
 * hand-built buckets to pin chain tolerance and T-junction joining, and LineLengthService to pin
 * how a level filter treats lines without a level.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.LineLength;

namespace Veltavex.Tests;

public class LineLengthTests
{
    /// <summary>
    /// Converts millimetres to feet, the internal unit of the line coordinates: 4 mm is about
    /// 0.0131 ft.
    /// </summary>
    private const double Mm = 1.0 / 304.8;

    // A plan on level L1 with detail lines: "Thin" 10 ft + 5 ft meeting at a corner and a lone
    // 5 ft line, "Wide" one 4 ft line; and a 3 ft "Wide" model line with no level.
    private sealed class Model
    {
        public Document Doc = null!;
        public Level Level = null!;
        public ViewPlan View = null!;
        /// <summary>
        /// Every created line is also recorded in the list for its style, so tests can compare the
        /// selection against the Thin ids.
        /// </summary>
        public List<CurveElement> Thin = new(), Wide = new();
        public UIDocument UiDoc = null!;
        public ToolLaunchContext Context = null!;
    }

    private static Model Build()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var m = new Model { Doc = app.NewProjectDocument("LineLength") };
        using (var t = new Transaction(m.Doc, "model"))
        {
            t.Start();
            m.Level = Level.Create(m.Doc, 0.0);
            m.View = new ViewPlan(m.Doc, ViewType.FloorPlan, "L1 Plan", m.Level.Id);
            var thin = new GraphicsStyle(m.Doc, "Thin");
            var wide = new GraphicsStyle(m.Doc, "Wide");
            // Draws a detail line in the plan with the given style and files it under Thin or Wide
            // by comparing the style object.
            CurveElement Detail(GraphicsStyle style, double x0, double y0, double x1, double y1)
            {
                var line = new DetailLine(m.Doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), m.View.Id) { LineStyle = style };
                (style == thin ? m.Thin : m.Wide).Add(line);
                return line;
            }
            // The first two Thin lines meet at (10, 0) ft and form the corner chain; the third
            // starts 10 ft further along and stands alone.
            Detail(thin, 0, 0, 10, 0);
            Detail(thin, 10, 0, 10, 5);
            Detail(thin, 20, 0, 25, 0);
            Detail(wide, 0, 10, 4, 10);
            // Passes null where the detail lines pass the view id, giving a Wide line that has no
            // level.
            m.Wide.Add(new ModelLine(m.Doc, Line.CreateBound(new XYZ(0, 20, 0), new XYZ(3, 20, 0)), null) { LineStyle = wide });
            t.Commit();
        }
        m.UiDoc = new UIDocument(m.Doc) { ActiveView = m.View };
        m.Context = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = m.UiDoc });
        return m;
    }

    /// <summary>
    /// Every call builds a new studio, so only the document and UI state carry from one action to
    /// the next.
    /// </summary>
    private static JsonElement Run(Model m, string action, Dictionary<string, object?> payload) =>
        JsonDocument.Parse(new LineLengthStudio().ExecuteStudioAction(m.Context, action, payload)).RootElement;

    [Fact]
    public void Recalculate_totals_the_project_lines_and_groups_the_corner_as_one_chain()
    {
        var m = Build();
        var reply = Run(m, "recalculate", new() { ["scope_mode"] = "project", ["unit_mode"] = "ft" });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Pulls every integer or decimal from the message in order.
        var numbers = Regex.Matches(reply.GetProperty("message").GetString()!, @"\d+(?:[.,]\d+)?").Select(x => x.Value).ToList();
        // 27.00 is the summed length 10 + 5 + 5 + 4 + 3 ft, and 5 matches the five lines.
        Assert.Equal(new[] { "5", "2", "27.00" }, numbers);
        // The two Thin lines that meet at (10, 0) form one chain of two.
        Assert.Contains("Chain (2)", reply.GetProperty("reload_html").GetString());
    }

    [Fact]
    public void The_reloaded_page_keeps_the_options_panel_its_buttons_read()
    {
        var m = Build();

        // The request asks for cm and a Thin-only style filter, and the reloaded page must show
        // both choices.
        var page = Run(m, "recalculate", new() { ["unit_mode"] = "cm", ["all_styles"] = false, ["style_ids"] = new List<object?> { "Thin" } }).GetProperty("reload_html").GetString()!;

        // Thin stays selected and Wide unselected in the multi-select list that llDeckPayload
        // reads back.
        Assert.Contains("<select id='ll-styles' multiple><option value='Thin' selected>Thin</option><option value='Wide'>", page);
        Assert.Contains("<option value='cm' selected>", page);
        Assert.Contains("function llDeckPayload()", page);
    }

    [Fact]
    public void Select_lines_selects_only_the_chosen_style()
    {
        var m = Build();
        var reply = Run(m, "select_lines", new() { ["all_styles"] = false, ["style_ids"] = new List<object?> { "Thin" } });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // The ids are sorted on both sides, so order does not matter; the Wide detail line and the
        // model line must stay unselected.
        Assert.Equal(m.Thin.Select(l => l.Id.Value).OrderBy(v => v), m.UiDoc.Selection.GetElementIds().Select(i => i.Value).OrderBy(v => v));
    }

    [Fact]
    public void Export_csv_writes_one_row_per_style_level_chain_group_and_a_total()
    {
        var m = Build();
        // A GUID in the file name keeps parallel runs from sharing a CSV.
        string path = Path.Combine(Path.GetTempPath(), "t13_line_lengths_" + Guid.NewGuid().ToString("N") + ".csv");
        var reply = Run(m, "export_csv", new() { ["export_path"] = path });

        // Blank lines are dropped before counting.
        var lines = File.ReadAllLines(reply.GetProperty("path").GetString()!).Where(l => l.Trim().Length > 0).ToList();
        // Header, Thin/L1 chain, Thin/L1 single, Wide/L1 single, Wide/Unassigned single, TOTAL.
        Assert.Equal(6, lines.Count);
        // The quotes are stripped from the last row before it is checked for TOTAL.
        Assert.StartsWith("TOTAL", lines[^1].Trim('"'));
    }

    [Fact]
    public void A_row_selection_holding_no_row_is_refused()
    {
        var m = Build();
        // __NONE__ names no row, so the reply is ok false and the selection stays empty.
        var reply = Run(m, "select_lines", new() { ["selected_row_ids"] = new List<object?> { "__NONE__" } });

        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Empty(m.UiDoc.Selection.GetElementIds());
    }

    /// <summary>
    /// Builds one Thin bucket of bound segments with ids counting from 1. Each length is the
    /// Euclidean distance, each tessellation is just the two ends, and Count and TotalLength are
    /// set to match the lines.
    /// </summary>
    private static Dictionary<string, LineStyleBucket> Bucket(params (double X0, double Y0, double X1, double Y1)[] lines)
    {
        var bucket = new LineStyleBucket();
        long id = 1;
        foreach (var (x0, y0, x1, y1) in lines)
        {
            var a = new LinePoint3D(x0, y0, 0);
            var b = new LinePoint3D(x1, y1, 0);
            bucket.Lines.Add(new MeasuredLineSegment { Id = id++, Length = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)), StartPt = a, EndPt = b, TessPts = new() { a, b }, IsBound = true });
        }
        bucket.Count = bucket.Lines.Count;
        bucket.TotalLength = bucket.Lines.Sum(l => l.Length);
        return new Dictionary<string, LineStyleBucket> { ["Thin"] = bucket };
    }

    /// <summary>
    /// Returns the sorted size of each group, for example [1, 1] for two separate lines.
    /// </summary>
    private static List<int> ChainSizes(Dictionary<string, object?> grouped) =>
        ((List<Dictionary<string, object?>>)grouped["groups"]!).Select(g => (int)g["count"]!).OrderBy(c => c).ToList();

    [Theory]
    [InlineData(4.0, new[] { 2 })]
    [InlineData(6.0, new[] { 1, 1 })]
    public void Ends_within_the_tolerance_join_a_chain(double gapMm, int[] sizes)
    {
        // The second line starts gapMm past x = 1 ft: 4 mm lies within the 5.0 tolerance and
        // joins, while 6 mm lies beyond it and splits.
        var results = Bucket((0, 0, 1, 0), (1 + gapMm * Mm, 0, 2, 0));
        Assert.Equal(sizes, ChainSizes(LineLengthMath.GroupLinesByStyleLevelAndChain(results, "style_chain", 5.0, true)));
    }

    [Theory]
    [InlineData(true, new[] { 2 })]
    [InlineData(false, new[] { 1, 1 })]
    public void An_end_on_the_middle_of_another_line_joins_only_with_t_junctions(bool tJunctions, int[] sizes)
    {
        // The second line starts at (1, 0), the middle of the first line from 0 to 2, and not at
        // either of its ends.
        var results = Bucket((0, 0, 2, 0), (1, 0, 1, 1));
        Assert.Equal(sizes, ChainSizes(LineLengthMath.GroupLinesByStyleLevelAndChain(results, "style_chain", 5.0, tJunctions)));
    }

    [Theory]
    [InlineData(false, 4)]
    [InlineData(true, 5)]
    public void A_level_filter_keeps_lines_without_a_level_only_when_asked(bool includeUnassigned, int measured)
    {
        var m = Build();
        var lines = LineLengthService.CollectLines(m.Doc, "project");
        // Only L1 is allowed, so the levelless model line counts only when includeUnassigned is
        // true: 4 lines without it, 5 with it.
        var result = LineLengthService.CalculateLengths(m.Doc, lines, null, new object[] { m.Level.Id }, includeUnassigned);

        Assert.Equal(measured, result.MeasuredCount);
    }
}
