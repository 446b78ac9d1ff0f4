/*
 * Runs the room material collector on sample models loaded from JSON. One test posts the studio's
 * write_comments action as a page would and checks the comment it writes into room 101. The other
 * tests call RoomMaterialService.CollectReport on room 101 directly and check the report cells,
 * which are formatted as strings. Through TempConfigHome, each test gets its own temp
 * XDG_CONFIG_HOME.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.RoomMaterialCollector;

namespace Veltavex.Tests;

[Collection("Roaming profile")]
public class RoomMaterialCollectorTests : TempConfigHome
{
    /// <summary>
    /// Finds the sample relative to this source file, whose path CallerFilePath supplies at compile
    /// time, so the result does not depend on the working directory.
    /// </summary>
    private static Document Load(string sample = "basic.json", [CallerFilePath] string here = "") => Autodesk.Revit.ApplicationServices.ModelFile.Load(new Autodesk.Revit.ApplicationServices.Application(),
        Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", sample));

    [Fact]
    public void Write_comments_writes_each_rooms_material_summary_into_its_comments()
    {
        var doc = Load();
        // The context carries an active UI document and its view, as a launch from the open model
        // would.
        var ctx = new ToolLaunchContext(new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } });

        // The studio answers with a JSON string. The "All Rooms" scope gives room_count 2 on this
        // sample.
        var reply = JsonDocument.Parse(new RoomMaterialStudio().ExecuteStudioAction(ctx, "write_comments", new Dictionary<string, object?> { ["scope"] = "All Rooms" })!).RootElement;

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(2, reply.GetProperty("room_count").GetInt32());
        var office = new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "101");
        // The room faces of its walls are the plaster layers of the layered wall type.
        Assert.StartsWith("Duvar: Plaster", office.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)!.AsString());
    }

    [Fact]
    public void Openings_hosted_by_the_rooms_walls_are_deducted_and_a_door_shortens_the_skirting()
    {
        var doc = Load();
        var office = new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "101");

        var report = RoomMaterialService.CollectReport(doc, new[] { office }, includeBreakdown: true, includeSkirting: true, skirtingHeightMm: 100);

        // Assert.Single fails unless the one room gives exactly one row. Each cell is a string
        // with two decimals.
        var row = Assert.Single((IEnumerable<IDictionary<string, object>>)report["rows"]);
        // The 900 x 2100 door and the 1200 x 1500 window: 1.89 + 1.80 m².
        Assert.Equal("3.69", row["Opening Deduction (m²)"]);
        // Perimeter 2 x (3.8 + 4.8) = 17.2 m, less the 0.9 m door.
        Assert.Equal("17.20", row["Skirting Gross (m)"]);
        // 17.20 − 0.90 = 16.30: only the door's width is taken off the skirting, not the window's.
        Assert.Equal("16.30", row["Skirting Net (m)"]);
    }

    [Fact]
    public void The_floor_under_a_room_gives_its_floor_material_and_area()
    {
        var doc = Load("room_finishes.json");
        var office = new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "101");

        var report = RoomMaterialService.CollectReport(doc, new[] { office }, includeBreakdown: true);

        var row = Assert.Single((IEnumerable<IDictionary<string, object>>)report["rows"]);
        // The generic floor under the 3.8 x 4.8 m office is concrete.
        Assert.StartsWith("Concrete [", (string)row["Floor Materials"]);
        // 3.8 × 4.8 = 18.24 m², the whole room area.
        Assert.Equal("18.24", row["Floor Net Area (m²)"]);
    }
}
