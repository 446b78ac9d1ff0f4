/*
 * Runs the wall opening tool on the sample walls plus one added pipe and checks the openings it
 * cuts. The tests cover their number, hosts, sizes and position, that preview leaves none behind,
 * that repeat runs add nothing where a cut exists, and that stamping numbers them. Sizes are read
 * from each opening's two boundary corners and compared with the section plus clearance rounded up
 * as in the Opening helper.
 */
using Autodesk.Revit.DB;
using Veltavex.Tools.WallOpeningByElements;

namespace Veltavex.Tests;

[Collection("Roaming profile")]
public class WallOpeningByElementsTests : TempConfigHome
{
    // The sample plus a 100 mm pipe at 1.5 m crossing W-03 at x = 6 m.
    private static WallSampleModel Open()
    {
        var m = WallSampleModel.Open();
        using var t = new Transaction(m.Doc, "pipe");
        t.Start();
        // The pipe runs along y from 4 m to 6 m at 1.5 m height, so it crosses W-03 at (6000,
        // 5000) mm in plan.
        var pipe = new MEPCurve(m.Doc, BuiltInCategory.OST_PipeCurves)
        {
            Location = new LocationCurve(Line.CreateBound(new XYZ(6000, 4000, 1500) * WallSampleModel.Mm, new XYZ(6000, 6000, 1500) * WallSampleModel.Mm)),
        };
        // The diameter is stored in feet: 100 mm times Mm.
        pipe.AddParameter("Diameter", StorageType.Double, 100 * WallSampleModel.Mm, SpecTypeId.Length);
        t.Commit();
        return m;
    }

    /// <summary>
    /// Pipes and DuctAccessories cover the pipe and the silencer; skip_existing is what keeps
    /// repeat runs from adding cuts.
    /// </summary>
    private static Dictionary<string, object> Options(bool preview = false) => new()
    {
        ["opening_method"] = "Native", ["mep_categories"] = new List<object> { "Pipes", "DuctAccessories" },
        ["include_host_mep"] = true, ["preview_only"] = preview, ["skip_existing"] = true,
    };

    private static List<Opening> Openings(WallSampleModel m) =>
        new FilteredElementCollector(m.Doc).OfClass(typeof(Opening)).Cast<Opening>().ToList();

    // Width along the wall and height of a native opening, in mm.
    private static (double Width, double Height) Size(Opening o)
    {
        XYZ a = o.BoundaryRect[0], b = o.BoundaryRect[1];
        // Width is the plan distance between the corners and height their level difference; both
        // are converted from feet to mm and rounded to 3 decimals so float noise does not break
        // equality.
        return (Math.Round(Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)) * 304.8, 3), Math.Round(Math.Abs(b.Z - a.Z) * 304.8, 3));
    }

    // The section plus both clearances (25 mm each side), rounded up to 10 mm.
    private static double Opening(double sectionMm) => Math.Ceiling((sectionMm + 50) / 10) * 10;

    [Fact]
    public void Run_cuts_an_opening_in_each_wall_an_mep_element_crosses_sized_with_clearance()
    {
        var m = Open();
        new WallOpeningStudio().ExecuteStudioAction(m.Context, "run", Options());

        var openings = Openings(m);
        Assert.Equal(2, openings.Count);
        var inPartition = openings.Single(o => o.Host!.Id == m.Wall("W-05").Id);
        var atPipe = openings.Single(o => o.Host!.Id == m.Wall("W-03").Id);
        // The silencer's box is 1 ft wide and 300 mm high; the pipe is 100 mm round.
        Assert.Equal((Opening(304.8), Opening(300)), Size(inPartition));
        Assert.Equal((Opening(100), Opening(100)), Size(atPipe));
        XYZ centre = (atPipe.BoundaryRect[0] + atPipe.BoundaryRect[1]) * 0.5;
        // The corners' midpoint must lie on the pipe axis where it meets the wall.
        Assert.True(centre.IsAlmostEqualTo(new XYZ(6000, 5000, 1500) * WallSampleModel.Mm));
    }

    [Fact]
    public void Preview_rolls_the_openings_back()
    {
        var m = Open();
        new WallOpeningStudio().ExecuteStudioAction(m.Context, "preview", Options());

        Assert.Empty(Openings(m));
    }

    [Fact]
    public void A_second_run_skips_crossings_an_existing_opening_already_covers()
    {
        var m = Open();
        var studio = new WallOpeningStudio();
        studio.ExecuteStudioAction(m.Context, "run", Options());
        studio.ExecuteStudioAction(m.Context, "run", Options());

        // Both crossings are covered after the first run, so the count stays 2.
        Assert.Equal(2, Openings(m).Count);
    }

    [Fact]
    public void A_second_sleeve_run_places_no_sleeve_where_one_already_covers_the_cut()
    {
        var m = Open();
        var studio = new WallOpeningStudio();
        // Copies the options and switches to Family, which places sleeve instances instead of
        // native openings.
        var options = new Dictionary<string, object>(Options()) { ["opening_method"] = "Family" };
        studio.ExecuteStudioAction(m.Context, "run", options);
        studio.ExecuteStudioAction(m.Context, "run", options);

        // Only instances of the sleeve family are counted, so the door and window do not add to
        // the total.
        Assert.Equal(2, new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Count(f => f.Symbol.Family?.Name == WallOpeningService.SleeveFamilyName));
    }

    [Fact]
    public void Stamp_bwk_marks_each_opening_with_its_builders_work_number()
    {
        var m = Open();
        var studio = new WallOpeningStudio();
        studio.ExecuteStudioAction(m.Context, "run", Options());
        studio.ExecuteStudioAction(m.Context, "stamp_bwk", Options());

        // Sorting makes the check independent of which opening receives BWK-001.
        Assert.Equal(new[] { "BWK-001", "BWK-002" }, Openings(m).Select(o => WallSampleModel.Mark(o)).OrderBy(x => x));
    }
}
