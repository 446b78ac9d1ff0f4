/*
 * Tests the room book studio, which previews the chosen rooms and then makes one sheet per room on
 * "run". Build reads the inline model and posts reset_settings, so each test starts from the
 * studio's reset settings. Most tests preview before running, and the run compares rooms with what
 * was previewed. The cases cover what a sheet holds, a room changed since the preview, a room
 * whose sheet already exists, a run that keeps the previewed sheet number, and a checked room
 * outside the previewed level scope.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.RoomBookAutopilot;

namespace Veltavex.Tests;

/// <summary>
/// Runs serially in the "Roaming profile" collection on a TempConfigHome, like the other studio
/// tests.
/// </summary>
[Collection("Roaming profile")]
public class RoomBookTests : TempConfigHome
{
    // Room 101 "Office" on Level 1, with a floor plan, a ceiling plan, an elevation type, a title block and a text type.
    private const string ModelJson = """
    {
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ],
      "text_note_types": [ { "id": "TN", "name": "2.5mm", "size": 2.5 } ],
      "family_types": [ { "id": "TB", "category": "TitleBlocks", "family": "A1 Metric", "name": "A1" } ],
      "rooms": [
        { "id": "R1", "level": "L1", "name": "Office", "number": "101", "height": 2800, "point": [2000, 2500],
          "outline": [[100, 100], [3900, 100], [3900, 4900], [100, 4900]], "parameters": { "ROOM_FINISH_FLOOR": "Ceramic" } }
      ],
      "views": [
        { "id": "V1", "type": "FloorPlan", "name": "Level 1", "level": "L1", "active": true },
        { "id": "V2", "type": "CeilingPlan", "name": "Level 1 Ceiling", "level": "L1" },
        { "id": "V3", "type": "Elevation", "name": "South", "level": "L1" }
      ]
    }
    """;

    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public RoomBookStudio Studio = new();
        /// <summary>
        /// Single only holds while the model has exactly one room; tests that add rooms post "run"
        /// themselves instead of calling Run.
        /// </summary>
        public Room Office => new FilteredElementCollector(Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single();
        public List<ViewSheet> Sheets() => new FilteredElementCollector(Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
        public JsonElement Post(string action, Dictionary<string, object>? payload = null) =>
            JsonDocument.Parse(Studio.ExecuteStudioAction(Ctx, action, payload ?? new Dictionary<string, object>())).RootElement;
        /// <summary>
        /// Selects only the office by its id.
        /// </summary>
        public JsonElement Run() => Post("run", new() { ["selected_ids"] = new List<object> { Office.Id.Value } });
    }

    private static Model Build(string json = ModelJson)
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(app, json, "RoomBook");
        var m = new Model { Doc = doc, Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } }) };
        m.Post("reset_settings");
        return m;
    }

    [Fact]
    public void Run_makes_the_rooms_sheet_with_its_plans_elevations_viewports_and_summary_note()
    {
        var m = Build();
        // The preview comes before the run, so the run can check rooms against it.
        m.Post("preview");

        var reply = m.Run();

        Assert.True(reply.GetProperty("ok").GetBoolean());
        ViewSheet sheet = m.Sheets().Single();
        // The sheet number is "RB-" followed by the room number 101.
        Assert.Equal("RB-101", sheet.SheetNumber);
        var placed = sheet.GetAllPlacedViews().Select(id => (View)m.Doc.GetElement(id)!).ToList();
        // Six views are one floor plan, one ceiling plan and four elevations, all placed at a
        // scale of 1:50.
        Assert.Equal(6, placed.Count);
        Assert.Equal(1, placed.Count(v => v.ViewType == ViewType.FloorPlan));
        Assert.Equal(1, placed.Count(v => v.ViewType == ViewType.CeilingPlan));
        Assert.Equal(4, placed.Count(v => v.ViewType == ViewType.Elevation));
        Assert.All(placed, v => Assert.Equal(50, v.Scale));
        // The summary note is the text note owned by the sheet, and Single requires exactly one.
        var note = new FilteredElementCollector(m.Doc).OfClass(typeof(TextNote)).Cast<TextNote>().Single(n => n.OwnerViewId == sheet.Id);
        // The floor finish is printed in Turkish upper case, so the expected text goes through the
        // same TrUpper conversion.
        Assert.Contains(Veltavex.Shared.Core.TurkishText.TrUpper("Ceramic"), note.Text);
    }

    [Fact]
    public void A_room_changed_after_the_preview_is_refused_and_no_sheet_is_made()
    {
        var m = Build();
        m.Post("preview");
        using (var t = new Transaction(m.Doc, "rename"))
        {
            t.Start();
            // Renaming the room after the preview makes the previewed state stale.
            m.Office.get_Parameter(BuiltInParameter.ROOM_NAME)!.Set("Archive");
            t.Commit();
        }

        var refused = Assert.Throws<InvalidOperationException>(() => m.Run());

        // The refusal names the room number and leaves the document without a sheet.
        Assert.Contains("101", refused.Message);
        Assert.Empty(m.Sheets());
    }

    [Fact]
    public void A_room_whose_sheet_already_exists_is_skipped()
    {
        var m = Build();
        m.Post("preview");
        m.Run();
        // A second preview and run over the same room skips it, and the document still holds a
        // single sheet.
        m.Post("preview");

        var again = m.Run();

        Assert.Equal(1, again.GetProperty("skipped_count").GetInt32());
        Assert.Single(m.Sheets());
    }

    [Fact]
    public void A_room_previewed_as_RB_104_is_made_as_RB_104()
    {
        // Offices 102 to 104 beside 101: the preview numbers all four rooms.
        var m = Build(ModelJson.Replace("\"rooms\": [", "\"rooms\": [" + string.Concat(new[] { 2, 3, 4 }.Select(i =>
            $"{{ \"id\": \"R{i}\", \"level\": \"L1\", \"name\": \"Office\", \"number\": \"10{i}\", \"height\": 2800, \"point\": [{i * 4000 - 2000}, 2500], " +
            $"\"outline\": [[{i * 4000 - 3900}, 100], [{i * 4000 - 100}, 100], [{i * 4000 - 100}, 4900], [{i * 4000 - 3900}, 4900]] }},"))));
        // The added rooms continue the row 4 m apart: for i = 2 the outline runs 4100–7900 mm with
        // its point at 6000 mm, next to room 101.
        long room104 = new FilteredElementCollector(m.Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "104").Id.Value;
        var preview = m.Post("preview");
        // The preview numbers all four rooms, and room 104 gets "RB-104".
        Assert.Equal("RB-104", preview.GetProperty("plans").EnumerateArray().Single(p => p.GetProperty("room_id").GetString() == room104.ToString()).GetProperty("sheet_number").GetString());

        m.Post("run", new() { ["selected_ids"] = new List<object> { room104 } });

        // Only room 104 is run, yet its sheet keeps the previewed number rather than being
        // renumbered as the first sheet made.
        Assert.Equal("RB-104", m.Sheets().Single().SheetNumber);
    }

    [Fact]
    public void A_reviewed_room_outside_the_level_scope_gets_its_sheet_after_the_previewed_numbers()
    {
        // Store 201 on Level 2 beside Office 101 on Level 1; the scope is Level 1 and both rooms are checked.
        var m = Build(ModelJson.Replace("\"levels\": [", "\"levels\": [ { \"id\": \"L2\", \"name\": \"Level 2\", \"elevation\": 3000 },")
            .Replace("\"rooms\": [", "\"rooms\": [ { \"id\": \"R2\", \"level\": \"L2\", \"name\": \"Store\", \"number\": \"201\", \"height\": 2800, " +
                "\"point\": [2000, 2500], \"outline\": [[100, 100], [3900, 100], [3900, 4900], [100, 4900]] },"));
        // The scope limits the preview to Level 1, so only Office 101 is numbered there.
        var scope = new Dictionary<string, object> { ["scope"] = "by_level", ["levels"] = new List<object> { "Level 1" } };
        m.Post("preview", new() { ["options"] = scope });

        // Every spatial element is checked, so Store 201 on Level 2 is run even though the scope
        // left it out of the preview.
        m.Post("run", new() { ["options"] = scope, ["selected_ids"] = new FilteredElementCollector(m.Doc).OfClass(typeof(SpatialElement)).Select(r => (object)r.Id.Value).ToList() });

        // Store 201 gets RB-102, the next number after the previewed RB-101. Order sorts the
        // numbers before comparing.
        Assert.Equal(new[] { "RB-101", "RB-102" }, m.Sheets().Select(s => s.SheetNumber).Order());
    }
}
