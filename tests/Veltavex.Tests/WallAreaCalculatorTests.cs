/*
 * Drives the wall area tool through its studio actions on the sample walls and checks what it
 * writes into an area parameter, what its page shows and when it refuses to write. Each test opens
 * a fresh model and sends a payload dictionary to ExecuteStudioAction. Where needed it parses the
 * JSON reply, then reads parameter values back from the walls. Expected areas are worked out in
 * square millimetres from the sample's sizes, converted to square feet and compared to six decimal
 * places.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Veltavex.Tools.WallAreaCalculator;

namespace Veltavex.Tests;

public class WallAreaCalculatorTests
{
    /// <summary>
    /// Mm is feet per millimetre, so its square turns mm² into ft²: a 5000 x 3000 mm face is
    /// 15,000,000 mm², about 161.46 ft².
    /// </summary>
    private const double SqMmToSqFt = WallSampleModel.Mm * WallSampleModel.Mm;
    private static readonly Guid AreaOutGuid = new("6f1d0c52-8e43-4a0e-9d7e-1b2c3d4e5f60");

    // The sample with a shared area parameter "Area Out" (0) on every wall, for the tool to write into.
    private static WallSampleModel Open()
    {
        var m = WallSampleModel.Open();
        using var t = new Transaction(m.Doc, "area parameter");
        t.Start();
        // The sharedGuid makes "Area Out" a shared parameter, unlike the plain project parameter
        // in the test below; the change needs the started and committed transaction around it.
        foreach (var wall in m.Walls) wall.AddParameter("Area Out", StorageType.Double, 0.0, SpecTypeId.Area, sharedGuid: AreaOutGuid);
        t.Commit();
        return m;
    }

    /// <summary>
    /// The null-forgiving read assumes this class's Open added the parameter; on a model from
    /// WallSampleModel.Open alone it would throw.
    /// </summary>
    private static double AreaOut(WallSampleModel m, string mark) => m.Wall(mark).LookupParameter("Area Out")!.AsDouble();

    /// <summary>
    /// exact_probe defaults to true because writing without it is refused; tests add
    /// checked_wall_ids or replace scope on the returned dictionary.
    /// </summary>
    private static Dictionary<string, object?> Write(string metric, bool exact = true) => new()
    {
        ["scope"] = "all", ["target_param"] = "Area Out", ["metric"] = metric, ["exact_probe"] = exact,
    };

    [Fact]
    public void Write_parameter_stores_each_walls_net_area_with_its_openings_deducted()
    {
        var m = Open();
        var reply = JsonDocument.Parse(new WallAreaStudio().ExecuteStudioAction(m.Context, "write_parameter", Write("net"))).RootElement;

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // W-05 loses its 900 x 2100 door: 15,000,000 − 1,890,000 = 13,110,000 mm², about 141.11
        // ft².
        Assert.Equal((5000 * 3000 - 900 * 2100) * SqMmToSqFt, AreaOut(m, "W-05"), 6);
        Assert.Equal((8000 * 3000 - 1200 * 1500) * SqMmToSqFt, AreaOut(m, "W-01"), 6);
        // W-02 hosts nothing, so its net area is the full face.
        Assert.Equal(5000 * 3000 * SqMmToSqFt, AreaOut(m, "W-02"), 6);
    }

    [Fact]
    public void A_project_parameter_bound_to_every_wall_is_offered_and_written_on_all_walls()
    {
        var m = WallSampleModel.Open();
        using (var t = new Transaction(m.Doc, "project parameter"))
        {
            t.Start();
            foreach (var wall in m.Walls) wall.AddParameter("Wall Area", StorageType.Double, 0.0, SpecTypeId.Area);
            t.Commit();
        }
        var studio = new WallAreaStudio();

        var offered = JsonDocument.Parse(studio.ExecuteStudioAction(m.Context, "refresh_parameters", new Dictionary<string, object?> { ["scope"] = "all" })).RootElement;
        // parameter_options comes back as one string, so Contains looks for a substring in it.
        Assert.Contains("Wall Area", offered.GetProperty("payload").GetProperty("parameter_options").GetString());
        studio.ExecuteStudioAction(m.Context, "write_parameter", new Dictionary<string, object?> { ["scope"] = "all", ["target_param"] = "Wall Area", ["metric"] = "net", ["exact_probe"] = true });

        Assert.All(m.Walls, w => Assert.True(w.LookupParameter("Wall Area")!.AsDouble() > 0));
    }

    [Fact]
    public void The_page_lists_the_models_levels_for_the_level_scope()
    {
        var m = WallSampleModel.Open("rooms.json"); // Level 1 and Level 2

        var page = new WallAreaStudio().RenderInitialHtml(m.Context);

        // The options may carry attributes, but Level 1 must come before Level 2 and they must be
        // the only options.
        Assert.Matches("<select id='waLevel'><option[^>]*>Level 1</option><option[^>]*>Level 2</option></select>", page);
    }

    [Fact]
    public void The_reloaded_page_keeps_the_level_scope_it_was_calculated_with()
    {
        var m = WallSampleModel.Open("rooms.json"); // Level 1 and Level 2

        var reply = JsonDocument.Parse(new WallAreaStudio().ExecuteStudioAction(m.Context, "recalculate", new Dictionary<string, object?> { ["scope"] = "level", ["level_name"] = "Level 1" })).RootElement;

        // Without RegexOptions.Singleline, '.' stops at line breaks, so both selects must sit on
        // one line of reload_html.
        Assert.Matches("<select id='waScope'>.*<option value='level' selected>.*<select id='waLevel'><option value='Level 1' selected>", reply.GetProperty("reload_html").GetString());
    }

    [Fact]
    public void The_first_page_opened_with_walls_selected_shows_and_writes_the_selected_scope()
    {
        var m = Open();
        m.Context.UiDoc!.Selection.SetElementIds(new List<ElementId> { m.Wall("W-01").Id, m.Wall("W-02").Id });
        var studio = new WallAreaStudio();

        var page = studio.RenderInitialHtml(m.Context);
        // The lazy .*? takes the first selected option after the scope select opens, and that
        // value is sent back as the write scope.
        var scope = System.Text.RegularExpressions.Regex.Match(page, "<select id='waScope'>.*?<option value='(\\w+)' selected>").Groups[1].Value;
        Assert.Equal("selected", scope);
        var payload = Write("net");
        payload["scope"] = scope;
        studio.ExecuteStudioAction(m.Context, "write_parameter", payload);

        // Each wall starts at 0 and both selected walls get a positive net area, so the walls
        // above zero are exactly the ones written.
        Assert.Equal(new[] { "W-01", "W-02" }, m.Walls.Where(w => AreaOut(m, WallSampleModel.Mark(w)) > 0).Select(WallSampleModel.Mark).OrderBy(x => x));
    }

    [Fact]
    public void Gross_metric_measures_the_wall_with_its_inserts_removed_and_rolls_the_removal_back()
    {
        var m = Open();
        new WallAreaStudio().ExecuteStudioAction(m.Context, "write_parameter", Write("without_inserts"));

        Assert.Equal(5000 * 3000 * SqMmToSqFt, AreaOut(m, "W-05"), 6);
        Assert.Equal(8000 * 3000 * SqMmToSqFt, AreaOut(m, "W-01"), 6);
        // The door and the window deleted by the probe are back.
        Assert.NotNull(m.Hosted("W-05"));
        Assert.NotNull(m.Hosted("W-01"));
    }

    [Fact]
    public void Cut_metric_is_the_area_of_the_openings_in_each_wall()
    {
        var m = Open();
        new WallAreaStudio().ExecuteStudioAction(m.Context, "write_parameter", Write("cut"));

        Assert.Equal(900 * 2100 * SqMmToSqFt, AreaOut(m, "W-05"), 6);
        Assert.Equal(0.0, AreaOut(m, "W-03"), 6);
    }

    [Fact]
    public void Writing_is_refused_without_the_exact_probe_and_when_every_row_is_unchecked()
    {
        var m = Open();
        var studio = new WallAreaStudio();
        // Without exact_probe the action throws rather than replying with ok false.
        Assert.Throws<InvalidOperationException>(() => studio.ExecuteStudioAction(m.Context, "write_parameter", Write("net", exact: false)));

        var unchecked_ = Write("net");
        // An empty list means every row is unchecked, not "no filter"; the reply then reports ok
        // false.
        unchecked_["checked_wall_ids"] = new List<object>();
        var reply = JsonDocument.Parse(studio.ExecuteStudioAction(m.Context, "write_parameter", unchecked_)).RootElement;
        Assert.False(reply.GetProperty("ok").GetBoolean());

        Assert.All(m.Walls, w => Assert.Equal(0.0, w.LookupParameter("Area Out")!.AsDouble()));
    }

    [Fact]
    public void Checked_rows_limit_the_write_to_those_walls()
    {
        var m = Open();
        var payload = Write("net");
        payload["checked_wall_ids"] = new List<object> { m.Wall("W-02").Id.Value };
        new WallAreaStudio().ExecuteStudioAction(m.Context, "write_parameter", payload);

        Assert.Equal(5000 * 3000 * SqMmToSqFt, AreaOut(m, "W-02"), 6);
        // W-05 would get a positive net area, but it stays at 0 because its row was not checked.
        Assert.Equal(0.0, AreaOut(m, "W-05"));
    }
}
