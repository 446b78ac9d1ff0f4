/*
 * Drives three hub engines the way the hub window does. Open writes a JSON model to a temp file
 * and opens it through the UI application. RunFromHub sends a JSON request naming a sub-action to
 * RevitStudioHost.ExecuteTool inside an external-event command scope, then deletes the report
 * files. Each test checks the elements or parameters the engine left in the document.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Core;
using Veltavex.Revit;
using Veltavex.Shared.Revit;

namespace Veltavex.Tests;

// The hub's engines (auto dimension grid chains, change finishes, interior elevations) run through
// RevitStudioHost.ExecuteTool in Revit's API context, on a stand-in model, as the hub window calls them.
public class HubEngineTests
{
    /// <summary>
    /// Coordinates are in metres: the grids stand at x = 0 and x = 6, the Kitchen spans 4 x 3 m,
    /// and Ofis spans x 5..9. The model already holds the four IE_10_Ofis elevations.
    /// </summary>
    private const string Model = """
    { "title": "Engine Test", "length_unit": "m",
      "levels": [ { "id": "L0", "name": "00 ZEMIN", "elevation": 0 } ],
      "grids": [ { "id": "G1", "name": "1", "start": [0, -1], "end": [0, 9] }, { "id": "G2", "name": "2", "start": [6, -1], "end": [6, 9] } ],
      "rooms": [
        { "id": "R1", "level": "L0", "name": "Kitchen", "number": "1", "outline": [[0,0],[4,0],[4,3],[0,3]] },
        { "id": "R10", "level": "L0", "name": "Ofis", "number": "10", "outline": [[5,0],[9,0],[9,3],[5,3]] }
      ],
      "views": [ { "id": "V0", "type": "FloorPlan", "name": "Kat 0", "level": "L0", "active": true },
        { "type": "Elevation", "name": "IE_10_Ofis_N" }, { "type": "Elevation", "name": "IE_10_Ofis_S" },
        { "type": "Elevation", "name": "IE_10_Ofis_E" }, { "type": "Elevation", "name": "IE_10_Ofis_W" } ]
    }
    """;

    /// <summary>
    /// The model goes into a fresh temp folder so it can be opened as a file, and the document made
    /// active is returned with the UI application.
    /// </summary>
    private static (UIApplication UiApp, Document Doc) Open()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("veltavex-engines").FullName, "model.json");
        File.WriteAllText(path, Model);
        var uiApp = new UIApplication(new Application());
        return (uiApp, uiApp.OpenAndActivateDocument(path).Document);
    }

    private static ToolExecutionReport RunFromHub(UIApplication uiApp, string toolId, string subAction)
    {
        var host = new RevitStudioHost(uiApp);
        ToolExecutionReport report;
        // ExecuteTool runs while the command scope is open, and the scope is disposed as soon as
        // it returns.
        using (ExternalEventRunner.EnterCommandScope(uiApp))
            report = host.ExecuteTool(toolId, $$"""{"subAction":"{{subAction}}","options":[],"multiOptions":[],"selectedIds":[]}""");
        // Both report files written by the run are deleted; only the returned report object is
        // checked.
        File.Delete(report.htmlReportPath);
        File.Delete(report.csvReportPath);
        return report;
    }

    [Fact]
    public void Auto_dimension_run_draws_a_chain_across_the_straight_grids()
    {
        var (uiApp, doc) = Open();
        var report = RunFromHub(uiApp, "solve.auto_dimension", "run");

        // Exactly one row must carry code ADIM-GRD-X, and its element id must resolve to a
        // dimension with two references, one per grid.
        var row = Assert.Single(report.rows, r => r.code == "ADIM-GRD-X");
        var dimension = Assert.IsType<Dimension>(doc.GetElement(new ElementId(row.elementId)));
        Assert.Equal(2, dimension.References.Size);
    }

    [Fact]
    public void Change_finishes_run_gives_a_kitchen_the_wet_room_finishes()
    {
        var (uiApp, doc) = Open();
        RunFromHub(uiApp, "solve.change_finishes", "run");

        // Room 1, the Kitchen, is found by its number parameter, and its floor finish must read
        // Seramik.
        var kitchen = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .Single(r => r.get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString() == "1");
        Assert.Equal("Seramik", kitchen.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR).AsString());
    }

    [Fact]
    public void Interior_elevations_are_made_for_room_1_beside_room_10s_and_each_looks_at_its_wall()
    {
        var (uiApp, doc) = Open();
        RunFromHub(uiApp, "solve.wall_elevations", "create_elevations");

        // Only names starting IE_1_ are kept, which leaves out room 10's views; each name maps to
        // its view direction.
        var views = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
            .Where(v => v.Name.StartsWith("IE_1_")).ToDictionary(v => v.Name, v => v.ViewDirection);
        // The direction points toward the viewer: the N view looks north at the north wall.
        Assert.Equal(new[] { "IE_1_Kitchen_E", "IE_1_Kitchen_N", "IE_1_Kitchen_S", "IE_1_Kitchen_W" }, views.Keys.OrderBy(n => n));
        Assert.True(views["IE_1_Kitchen_N"].IsAlmostEqualTo(new XYZ(0, -1, 0)));
        Assert.True(views["IE_1_Kitchen_S"].IsAlmostEqualTo(new XYZ(0, 1, 0)));
        Assert.True(views["IE_1_Kitchen_E"].IsAlmostEqualTo(new XYZ(-1, 0, 0)));
        Assert.True(views["IE_1_Kitchen_W"].IsAlmostEqualTo(new XYZ(1, 0, 0)));
    }
}
