/*
 * Runs studio hub tools end to end. A model JSON is written to a temp file and opened as the
 * active document. RevitStudioHost.ExecuteTool then gets a tool id and the hub's JSON argument
 * (sub-action, options, multi-options) inside an ExternalEventRunner command scope. The returned
 * ToolExecutionReport gives rows, pass, warn and fail counts, and the paths of the HTML and CSV
 * reports it saved, which each test deletes. Room sync is tested in its write and preview modes,
 * and model health in its only-issues audit.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Core;
using Veltavex.Revit;
using Veltavex.Shared.Revit;

namespace Veltavex.Tests;

// Tools run from the studio hub: RevitStudioHost.ExecuteTool in Revit's API context (as the hub's runner gives it),
// on a stand-in model, the way the hub window calls it after its licence check.
public class StartHubTests
{
    /// <summary>
    /// Lengths are in metres. Room 101 is 5 × 4 = 20 m², 102 is 5 × 4.5 = 22.5 m², 201 is 9 × 9 =
    /// 81 m² on the upper level, and 202 is a 2 × 2 m WC. The two warnings share one description.
    /// </summary>
    private const string Model = """
    { "title": "Hub Test", "length_unit": "m",
      "levels": [ { "id": "L0", "name": "00 ZEMIN", "elevation": 0 }, { "id": "L1", "name": "01 KAT", "elevation": 3 } ],
      "rooms": [
        { "id": "R101", "level": "L0", "name": "OFIS", "number": "101", "outline": [[0,0],[5,0],[5,4],[0,4]],
          "parameters": { "ROOM_FINISH_FLOOR": "Parke", "ROOM_FINISH_WALL": "Boya", "ROOM_DEPARTMENT": "IDARI" } },
        { "id": "R102", "level": "L0", "name": "OFIS", "number": "102", "outline": [[6,0],[11,0],[11,4.5],[6,4.5]] },
        { "id": "R201", "level": "L1", "name": "OFIS", "number": "201", "outline": [[0,0],[9,0],[9,9],[0,9]] },
        { "id": "R202", "level": "L1", "name": "WC", "number": "202", "outline": [[10,0],[12,0],[12,2],[10,2]] }
      ],
      "views": [ { "id": "V0", "type": "FloorPlan", "name": "Kat 0", "level": "L0" } ],
      "warnings": [ { "description": "Oda ayrımı çakışıyor", "elements": ["R101", "R102"] }, { "description": "Oda ayrımı çakışıyor", "elements": ["R201"] } ]
    }
    """;

    private static (UIApplication UiApp, Document Doc) Open()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("veltavex-hub").FullName, "model.json");
        File.WriteAllText(path, Model);
        var uiApp = new UIApplication(new Application());
        return (uiApp, uiApp.OpenAndActivateDocument(path).Document);
    }

    private static ToolExecutionReport RunFromHub(UIApplication uiApp, string toolId, string argument)
    {
        var host = new RevitStudioHost(uiApp);
        // The scope is entered before ExecuteTool runs and disposed once it returns.
        using (ExternalEventRunner.EnterCommandScope(uiApp))
            return host.ExecuteTool(toolId, argument);
    }

    /// <summary>
    /// Finds the room by number (Single throws on none or several) and reads the parameter, giving
    /// "" when the parameter or its value is absent.
    /// </summary>
    private static string Room(Document doc, string number, BuiltInParameter parameter) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .Single(r => r.get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString() == number).get_Parameter(parameter)?.AsString() ?? "";

    [Fact]
    public void Room_sync_run_from_the_hub_copies_the_reference_values_to_similar_rooms_and_saves_the_report()
    {
        var (uiApp, doc) = Open();
        var report = RunFromHub(uiApp, "solve.room_sync",
            """{"subAction":"run","options":[{"key":"source_room","val":"101 - OFIS"}],"multiOptions":[{"key":"sync_params","vals":["Floor Finish","Department"]}],"selectedIds":[]}""");
        // The reports are deleted in finally, so they go even when an assertion fails.
        try
        {
            // 102 has the reference's name and an area within 25 %; 201 is four times larger and 202 is another room type.
            Assert.Equal("Parke", Room(doc, "102", BuiltInParameter.ROOM_FINISH_FLOOR));
            Assert.Equal("IDARI", Room(doc, "102", BuiltInParameter.ROOM_DEPARTMENT));
            // Wall Finish was not among the chosen parameters, so 102's stays empty.
            Assert.Equal("", Room(doc, "102", BuiltInParameter.ROOM_FINISH_WALL));
            Assert.Equal("", Room(doc, "201", BuiltInParameter.ROOM_FINISH_FLOOR));
            Assert.Equal("", Room(doc, "202", BuiltInParameter.ROOM_FINISH_FLOOR));
            var row = Assert.Single(report.rows);
            Assert.Equal("102", row.code);
            Assert.Contains("101 - OFIS", row.metric);
            // The detail lists each written parameter as old → new, with "-" standing for the
            // empty old value.
            Assert.Contains("Floor Finish: - → Parke", row.detail);
            Assert.True(File.Exists(report.htmlReportPath));
            Assert.Contains("102 - OFIS", File.ReadAllText(report.csvReportPath));
        }
        finally
        {
            File.Delete(report.htmlReportPath);
            File.Delete(report.csvReportPath);
        }
    }

    [Fact]
    public void Room_sync_preview_reports_the_changes_without_writing_and_the_level_rule_narrows_the_targets()
    {
        var (uiApp, doc) = Open();
        // A bare number also names the source. The tolerance is a percentage, and use_level_filter
        // keeps only targets on the reference's level.
        var report = RunFromHub(uiApp, "solve.room_sync",
            """{"subAction":"find_similar","options":[{"key":"source_room","val":"101"},{"key":"area_tolerance","val":"400"},{"key":"use_level_filter","val":"true"}],"multiOptions":[],"selectedIds":[]}""");
        File.Delete(report.htmlReportPath);
        File.Delete(report.csvReportPath);

        // A 400 % tolerance lets 201 match on area, but it is on another level than the reference.
        var row = Assert.Single(report.rows);
        Assert.Equal("102", row.code);
        Assert.StartsWith("Önizleme", row.detail);
        // A preview only: 102's floor stays empty.
        Assert.Equal("", Room(doc, "102", BuiltInParameter.ROOM_FINISH_FLOOR));
    }

    [Fact]
    public void Model_health_from_the_hub_counts_warning_clusters_and_views_missing_template_or_sheet()
    {
        var (uiApp, _) = Open();
        var report = RunFromHub(uiApp, "solve.health", """{"subAction":"audit","options":[{"key":"only_issues","val":"true"}],"multiOptions":[],"selectedIds":[]}""");
        File.Delete(report.htmlReportPath);
        File.Delete(report.csvReportPath);

        Assert.All(report.rows, r => Assert.NotEqual("PASS", r.status));
        // The model's two warnings make the count 2.
        Assert.Equal("2 / 100", report.rows.Single(r => r.code == "HLT-01" && r.name.StartsWith("Revit")).metric);
        // The two warnings with the same description are grouped into one row that counts both.
        Assert.Equal("2 adet", report.rows.Single(r => r.name == "Oda ayrımı çakışıyor").metric);
        // The two HLT-01 rows are the overall count and the warning group. The test name ties
        // HLT-05 and HLT-06 to V0, a view the model gives neither a template nor a sheet.
        Assert.Equal(new[] { "HLT-01", "HLT-01", "HLT-05", "HLT-06" }, report.rows.Select(r => r.code));
        // only_issues hides the PASS rows but the five passing axes still count.
        Assert.Equal((5, 4, 0), (report.passCount, report.warnCount, report.failCount));
    }
}
