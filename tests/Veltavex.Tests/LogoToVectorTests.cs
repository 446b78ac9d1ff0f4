/*
 * Tests the logo-to-vector studio and its raster rules. LogoPng encodes a 40 x 30 logo with two
 * colour blocks, and Build places it as an image on a sheet that has a solid fill pattern and a
 * filled region type. The apply and dryrun actions turn the image into filled regions or into a
 * generic annotation family. Each test that vectorizes first points VTracerRunner's path setting
 * at the repository's vtracer script through an environment variable. Later tests call
 * LogoToVectorRules directly for vectorizing, PNG encode and decode, and option parsing. Sharing
 * the Roaming profile collection keeps xunit from running these tests in parallel with the rest of
 * that collection.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Core;
using Veltavex.Shared.Tools;
using Veltavex.Tools.LogoToVector;

namespace Veltavex.Tests;

[Collection("Roaming profile")]
public class LogoToVectorTests : TempConfigHome
{
    // The vtracer stand-in of the repository (stubs/vtracer, its npm package installed by .ci/run).
    private static void UseVTracerStandIn([CallerFilePath] string testFile = "")
        => Environment.SetEnvironmentVariable(VTracerRunner.PathSetting, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "../../stubs/vtracer/vtracer")));

    // A 40x30 logo: white ground, a red block (8..19, 6..23) and a blue block (24..35, 6..23).
    private static byte[] LogoPng()
    {
        const int w = 40, h = 30;
        // Holds four bytes per pixel in blue, green, red, alpha order.
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                (byte r, byte g, byte b) c = x is >= 8 and < 20 && y is >= 6 and < 24 ? ((byte)200, (byte)30, (byte)30)
                    : x is >= 24 and < 36 && y is >= 6 and < 24 ? ((byte)30, (byte)90, (byte)200) : ((byte)255, (byte)255, (byte)255);
                // The offset is row-major: pixel (10, 10) starts at (10 * 40 + 10) * 4 = 1640.
                int k = (y * w + x) * 4;
                // The (r, g, b) tuple is written in reverse order, with alpha fully opaque.
                bgra[k] = c.b; bgra[k + 1] = c.g; bgra[k + 2] = c.r; bgra[k + 3] = 255;
            }
        return LogoToVectorRules.EncodePng(w, h, bgra);
    }

    private sealed class Model
    {
        public Application App = null!;
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public ViewSheet Sheet = null!;
        public ImageInstance Image = null!;
    }

    // A sheet holding the logo image, plus the solid fill and a filled region type a project has.
    private static Model Build()
    {
        var m = new Model { App = new Application() };
        m.Doc = m.App.NewProjectDocument("Logo Sample");
        var file = Path.Combine(Path.GetTempPath(), "t11_logo_" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(file, LogoPng());
        using (var t = new Transaction(m.Doc, "setup"))
        {
            t.Start();
            m.Sheet = new ViewSheet(m.Doc, "A001", "Cover");
            var type = new ImageType(m.Doc, file, 40, 30);
            // 40 / 304.8 is 40 mm in feet, so each of the 40 pixels spans 1 mm on the sheet.
            m.Image = new ImageInstance(m.Doc, m.Sheet, type, new XYZ(1, 1, 0), 40 / 304.8, 30 / 304.8);
            new FillPatternElement(m.Doc, "<Solid fill>", FillPatternTarget.Drafting);
            new FilledRegionType(m.Doc, "Solid Black");
            t.Commit();
        }
        // The sheet becomes the active view before the UI document and context are built.
        m.Doc.ActiveView = m.Sheet;
        m.Ctx = new ToolLaunchContext(new UIApplication(m.App) { ActiveUIDocument = new UIDocument(m.Doc) });
        return m;
    }

    private static JsonElement Run(LogoToVectorStudio studio, Model m, string action, Dictionary<string, object?> payload)
        => JsonDocument.Parse(studio.ExecuteStudioAction(m.Ctx, action, payload)).RootElement;

    private static List<FilledRegion> Regions(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToList();

    [Fact]
    public void Apply_places_one_filled_region_per_colour_block_on_the_sheet_and_hides_the_raster()
    {
        UseVTracerStandIn();
        var m = Build();
        // The candidate key is doc: followed by the image's element id.
        var key = "doc:" + m.Image.Id.Value;

        var reply = Run(new LogoToVectorStudio(), m, "apply", new()
        {
            ["selected_candidate_key"] = key, ["output_mode"] = "filled_regions", ["original_image_action"] = "hide", ["group_regions"] = false,
        });

        // The reply message is shown if the action fails.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        var regions = Regions(m.Doc);
        Assert.Equal(2, regions.Count);
        Assert.All(regions, r => Assert.Equal(m.Sheet.Id, r.OwnerViewId));
        var typeNames = regions.Select(r => m.Doc.GetElement(r.GetTypeId())!.Name).OrderBy(n => n).ToList();
        // Each type name ends in its block's colour as hex: (200, 30, 30) gives C81E1E and (30,
        // 90, 200) gives 1E5AC8.
        Assert.Equal(new[] { "PRMT_Logo_1E5AC8", "PRMT_Logo_C81E1E" }, typeNames);
        // original_image_action hide leaves the raster in place but hidden on the sheet.
        Assert.True(m.Image.IsHidden(m.Sheet));
    }

    [Fact]
    public void Apply_centres_the_regions_on_the_raster_they_replace()
    {
        UseVTracerStandIn();
        var m = Build();

        Run(new LogoToVectorStudio(), m, "apply", new() { ["selected_candidate_key"] = "doc:" + m.Image.Id.Value, ["output_mode"] = "filled_regions" });

        // The 40 x 30 mm raster gives 1 mm a pixel: the blocks span x 8..36 and y 6..24 of it, so
        // their box's middle is 2 mm right of the raster's centre and level with it.
        var boxes = Regions(m.Doc).Select(r => r.get_BoundingBox(m.Sheet)!).ToList();
        XYZ centre = m.Image.GetLocation(BoxPlacement.Center);
        // The offset is converted from feet back to mm, and rounding to 0.1 mm absorbs
        // floating-point error.
        double midX = ((boxes.Min(b => b.Min.X) + boxes.Max(b => b.Max.X)) / 2 - centre.X) * 304.8;
        double midY = ((boxes.Min(b => b.Min.Y) + boxes.Max(b => b.Max.Y)) / 2 - centre.Y) * 304.8;
        Assert.Equal((2.0, 0.0), (Math.Round(midX, 1), Math.Round(midY, 1)));
    }

    [Fact]
    public void Dry_run_plans_the_regions_and_new_types_without_changing_the_model()
    {
        UseVTracerStandIn();
        var m = Build();

        var reply = Run(new LogoToVectorStudio(), m, "dryrun", new() { ["selected_candidate_key"] = "doc:" + m.Image.Id.Value, ["output_mode"] = "filled_regions" });

        var plan = reply.GetProperty("dryrun_plan");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // There is one region and one new type for each colour block; the white ground yields
        // neither.
        Assert.Equal(2, plan.GetProperty("planned_region_count").GetInt32());
        Assert.Equal(2, plan.GetProperty("estimated_new_type_count").GetInt32());
        Assert.Equal("Sheet", plan.GetProperty("target_host_kind").GetString());
        Assert.Empty(Regions(m.Doc));
    }

    [Fact]
    public void Generic_annotation_output_saves_a_new_family_with_the_regions_and_loads_it()
    {
        UseVTracerStandIn();
        var m = Build();
        // FamilyTemplatePath points at a temp folder holding a Generic Annotation.rft file, from
        // which the family output is made.
        var templates = Directory.CreateTempSubdirectory("t11_rft").FullName;
        File.WriteAllText(Path.Combine(templates, "Generic Annotation.rft"), "template");
        m.App.FamilyTemplatePath = templates;
        var rfa = Path.Combine(templates, "Logo Family.rfa");

        var reply = Run(new LogoToVectorStudio(), m, "apply", new()
        {
            ["selected_candidate_key"] = "doc:" + m.Image.Id.Value, ["output_mode"] = "generic_annotation", ["save_rfa_path"] = rfa,
        });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        Assert.True(File.Exists(rfa));
        var family = Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(Family)).Cast<Family>());
        // The family takes its name from the .rfa file name without the extension.
        Assert.Equal("Logo Family", family.Name);
        // The regions exist only in the family document opened by EditFamily, and none are on the
        // sheet.
        Assert.Equal(2, Regions(m.Doc.EditFamily(family)).Count);
        Assert.Empty(Regions(m.Doc));
    }

    [Fact]
    public void Vectorize_drops_the_background_and_excluded_colours_and_keeps_the_aspect_ratio()
    {
        UseVTracerStandIn();
        // An 80 mm target over 40 px gives 2 mm a pixel, and the blue block is excluded by its
        // lowercase hex.
        var opts = new LogoToVectorOptions { TargetWidthMm = 80, ExcludedColors = { "#1e5ac8" } };

        var doc = LogoToVectorRules.VectorizeRaster(LogoPng(), opts);

        var layer = Assert.Single(doc.Layers);
        Assert.Equal("#C81E1E", layer.HexColor);
        // 30 px at 2 mm a pixel is 60 mm, keeping the 40:30 ratio.
        Assert.Equal(60.0, doc.TargetHeightMm, 6);
        var xs = layer.Regions.SelectMany(r => r.OuterLoop.Segments).Select(s => s.P0.X).ToList();
        Assert.Equal(8 * 2.0, xs.Min(), 1); // 80 mm over 40 px: the red block starts at 16 mm
        // White stays in the palette but is flagged excluded, so it yields no layer.
        Assert.Contains(doc.Palette, s => s.Hex == "#FFFFFF" && s.Excluded);
    }

    [Fact]
    public void An_O_keeps_its_counter_as_a_hole_in_its_region()
    {
        UseVTracerStandIn();
        const int n = 40;
        var bgra = new byte[n * n * 4];
        for (int k = 0; k < n * n; k++)
        {
            // The pixel's x and y are recovered from its flat index.
            int x = k % n, y = k / n;
            // A black square (8..31) with a white counter (16..23) on a white ground.
            byte v = x is >= 8 and < 32 && y is >= 8 and < 32 && !(x is >= 16 and < 24 && y is >= 16 and < 24) ? (byte)0 : (byte)255;
            bgra[k * 4] = bgra[k * 4 + 1] = bgra[k * 4 + 2] = v; bgra[k * 4 + 3] = 255;
        }

        // A 40 mm target over 40 px keeps 1 mm a pixel.
        var doc = LogoToVectorRules.VectorizeRaster(LogoToVectorRules.EncodePng(n, n, bgra), new LogoToVectorOptions { TargetWidthMm = 40 });

        var region = Assert.Single(Assert.Single(doc.Layers).Regions);
        // The white counter comes back as one hole loop of the black region rather than as a
        // separate region.
        Assert.Single(region.HoleLoops);
    }

    [Fact]
    public void Png_pixels_survive_an_encode_decode_round_trip_and_other_bytes_are_refused()
    {
        var png = LogoPng();

        LogoToVectorRules.DecodeBgra32(png, out var w, out var h, out var bgra);

        Assert.Equal((40, 30), (w, h));
        // Pixel (10, 10) lies in the red block and reads back as B, G, R, A = 30, 30, 200, 255.
        Assert.Equal(new byte[] { 30, 30, 200, 255 }, bgra.Skip((10 * 40 + 10) * 4).Take(4).ToArray());
        // Re-encoding the decoded pixels reproduces the original PNG byte for byte.
        Assert.Equal(png, LogoToVectorRules.EncodePng(w, h, bgra));
        // A 64-byte buffer that is not a PNG makes decoding throw InvalidDataException, while the
        // thumbnail helper returns string.Empty instead of throwing.
        Assert.Throws<InvalidDataException>(() => LogoToVectorRules.DecodeBgra32(new byte[64], out _, out _, out _));
        Assert.Equal(string.Empty, LogoToVectorRules.CreateThumbnailDataUri(new byte[64], 140));
    }

    [Fact]
    public void Options_read_snake_case_keys_over_the_base_options()
    {
        var baseOpts = new LogoToVectorOptions { FamilyName = "Kept", MaxColors = 3 };

        // Values arrive as strings, booleans or numbers: "12" becomes 12, the excluded list is
        // split at commas and trimmed, and the unparseable filter_speckle ends up as 6, which
        // baseOpts does not set.
        var o = LogoToVectorRules.OptionsFromDictionary(new Dictionary<string, object?>
        {
            ["max_colors"] = "12", ["is_masking"] = false, ["excluded_colors"] = "#FFFFFF, #000000", ["target_width_mm"] = 42.5, ["filter_speckle"] = "x",
        }, baseOpts);

        Assert.Equal(12, o.MaxColors);
        Assert.False(o.IsMasking);
        Assert.Equal(new[] { "#FFFFFF", "#000000" }, o.ExcludedColors);
        Assert.Equal(42.5, o.TargetWidthMm);
        Assert.Equal(6, o.FilterSpeckle);
        // FamilyName has no key in the dictionary, so the base value is kept.
        Assert.Equal("Kept", o.FamilyName);
        // Writing the options to a dictionary and reading them back keeps MaxColors.
        Assert.Equal(o.MaxColors, LogoToVectorRules.OptionsFromDictionary(LogoToVectorRules.OptionsToDictionary(o)).MaxColors);
    }
}
