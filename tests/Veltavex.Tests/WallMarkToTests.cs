/*
 * Exercises the wall mark tool's preview-then-apply flow on the sample walls. The tests check that
 * wall marks reach the hosted door and window and that apply is refused with options other than
 * the previewed ones. They also check that an existing mark survives empty_only mode and that an
 * exported HTML report lists the numbered walls. The preview is held by the studio instance, so
 * each test runs both steps on one WallMarkStudio.
 */
using Autodesk.Revit.DB;
using Veltavex.Tools.WallMarkTo;

namespace Veltavex.Tests;

/// <summary>
/// Tests in this xUnit collection are not run in parallel with each other.
/// </summary>
[Collection("Roaming profile")]
public class WallMarkToTests : TempConfigHome
{
    /// <summary>
    /// Only the suffix flag and the write mode vary between tests, which the refusal test relies on
    /// to make apply differ from preview.
    /// </summary>
    private static Dictionary<string, object?> Transfer(bool suffix = false, string writeMode = "all") => new()
    {
        ["operation_mode"] = "transfer", ["source_param"] = "Mark", ["target_param"] = "Mark",
        ["enable_suffix"] = suffix, ["suffix_pattern"] = "-{LETTER}", ["write_mode"] = writeMode,
    };

    [Fact]
    public void Preview_then_apply_copies_each_host_walls_mark_into_its_hosted_elements()
    {
        var m = WallSampleModel.Open();
        var studio = new WallMarkStudio();
        studio.ExecuteStudioAction(m.Context, "studio_preview", Transfer());
        studio.ExecuteStudioAction(m.Context, "studio_apply", Transfer());

        // Each insert now carries its host wall's mark.
        Assert.Equal(WallSampleModel.Mark(m.Wall("W-05")), WallSampleModel.Mark(m.Hosted("W-05")));
        Assert.Equal(WallSampleModel.Mark(m.Wall("W-01")), WallSampleModel.Mark(m.Hosted("W-01")));
    }

    [Fact]
    public void Apply_with_options_other_than_the_previewed_ones_is_refused_and_writes_nothing()
    {
        var m = WallSampleModel.Open();
        var studio = new WallMarkStudio();
        studio.ExecuteStudioAction(m.Context, "studio_preview", Transfer());

        Assert.Throws<InvalidOperationException>(() => studio.ExecuteStudioAction(m.Context, "studio_apply", Transfer(suffix: true)));
        // Mark reads a missing or null value as string.Empty, so the door is shown to be still
        // unmarked.
        Assert.Equal(string.Empty, WallSampleModel.Mark(m.Hosted("W-05")));
    }

    [Fact]
    public void Empty_only_mode_keeps_a_hosted_element_that_already_has_a_value()
    {
        var m = WallSampleModel.Open();
        using (var t = new Transaction(m.Doc, "mark"))
        {
            t.Start();
            // Gives the door its own mark before preview so empty_only has a value to keep.
            m.Hosted("W-05").get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("D-01");
            t.Commit();
        }
        var studio = new WallMarkStudio();
        studio.ExecuteStudioAction(m.Context, "studio_preview", Transfer(writeMode: "empty_only"));
        studio.ExecuteStudioAction(m.Context, "studio_apply", Transfer(writeMode: "empty_only"));

        Assert.Equal("D-01", WallSampleModel.Mark(m.Hosted("W-05")));
        // The window had no mark, so it still receives W-01's.
        Assert.Equal(WallSampleModel.Mark(m.Wall("W-01")), WallSampleModel.Mark(m.Hosted("W-01")));
    }

    [Fact]
    public void The_html_report_after_sequential_numbering_lists_the_numbered_walls()
    {
        var m = WallSampleModel.Open();
        var studio = new WallMarkStudio();
        var sequential = new Dictionary<string, object?> { ["operation_mode"] = "sequential", ["seq_target"] = "wall_mark", ["overwrite_mode"] = "all" };
        studio.ExecuteStudioAction(m.Context, "studio_preview", sequential);
        studio.ExecuteStudioAction(m.Context, "studio_apply", sequential);
        // A GUID in the file name keeps one run from reading another run's report.
        string path = Path.Combine(Path.GetTempPath(), "wall_mark_" + Guid.NewGuid().ToString("N") + ".html");
        studio.ExecuteStudioAction(m.Context, "export_html", new Dictionary<string, object?> { ["operation_mode"] = "sequential", ["export_path"] = path });

        var html = File.ReadAllText(path);
        // After numbering, every wall has a mark, and each must appear somewhere in the report.
        Assert.All(m.Walls, w => Assert.Contains(WallSampleModel.Mark(w), html));
    }
}
