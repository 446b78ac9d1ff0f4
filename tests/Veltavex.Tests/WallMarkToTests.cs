using Autodesk.Revit.DB;
using Veltavex.Tools.WallMarkTo;

namespace Veltavex.Tests;

public class WallMarkToTests
{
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
        Assert.Equal(string.Empty, WallSampleModel.Mark(m.Hosted("W-05")));
    }

    [Fact]
    public void Empty_only_mode_keeps_a_hosted_element_that_already_has_a_value()
    {
        var m = WallSampleModel.Open();
        using (var t = new Transaction(m.Doc, "mark"))
        {
            t.Start();
            m.Hosted("W-05").get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("D-01");
            t.Commit();
        }
        var studio = new WallMarkStudio();
        studio.ExecuteStudioAction(m.Context, "studio_preview", Transfer(writeMode: "empty_only"));
        studio.ExecuteStudioAction(m.Context, "studio_apply", Transfer(writeMode: "empty_only"));

        Assert.Equal("D-01", WallSampleModel.Mark(m.Hosted("W-05")));
        Assert.Equal(WallSampleModel.Mark(m.Wall("W-01")), WallSampleModel.Mark(m.Hosted("W-01")));
    }
}
