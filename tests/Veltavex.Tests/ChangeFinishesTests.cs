/*
 * Drives the change-finishes studio through its JSON action interface on a two-room model read
 * from inline JSON, then checks which wall and floor types the model ends up with. Build reads the
 * model and wraps it in a launch context whose active document and view are that model. It also
 * records the element id of each wall and of the floor under its mark. Post sends an action with a
 * payload and parses the reply, and TypeOf resolves a mark to its element's type name. Each test
 * runs check_materials, update or apply_preset, then inspects element types or room parameters.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ChangeFinishes;

namespace Veltavex.Tests;

/// <summary>
/// Sharing this xUnit collection keeps these tests from running in parallel with any other test
/// class placed in the same collection.
/// </summary>
[Collection("Roaming profile")]
public class ChangeFinishesTests : TempConfigHome
{
    // Rooms 101 and 102 share walls W1, W3 and W5; room 101 has a floor. The room finish schedule
    // gives 101 wall and floor codes and 102 none.
    private const string ModelJson = """
    {
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ],
      "wall_types": [
        { "id": "WT200", "name": "Generic - 200mm", "layers": [ { "width": 200, "function": "Structure" } ] },
        { "id": "WTF", "name": "WL-BYA-01_Plaster", "layers": [ { "width": 200, "function": "Structure" } ] },
        { "id": "WTF2", "name": "WL-BYA-02_Paint", "layers": [ { "width": 200, "function": "Structure" } ] }
      ],
      "floor_types": [ { "id": "FG", "name": "Generic Floor", "layers": [ { "width": 150 } ] }, { "id": "FP", "name": "FL-PRK-01_Parquet", "layers": [ { "width": 150 } ] } ],
      "walls": [
        { "id": "W1", "type": "WT200", "level": "L1", "start": [0, 0], "end": [8000, 0], "height": 3000 },
        { "id": "W2", "type": "WT200", "level": "L1", "start": [8000, 0], "end": [8000, 5000], "height": 3000 },
        { "id": "W3", "type": "WT200", "level": "L1", "start": [8000, 5000], "end": [0, 5000], "height": 3000 },
        { "id": "W4", "type": "WT200", "level": "L1", "start": [0, 5000], "end": [0, 0], "height": 3000 },
        { "id": "W5", "type": "WT200", "level": "L1", "start": [4000, 0], "end": [4000, 5000], "height": 3000 }
      ],
      "floors": [ { "id": "F1", "type": "FG", "level": "L1", "outline": [[100, 100], [3900, 100], [3900, 4900], [100, 4900]] } ],
      "rooms": [
        { "id": "R1", "level": "L1", "name": "Office", "number": "101", "height": 2800, "outline": [[100, 100], [3900, 100], [3900, 4900], [100, 4900]],
          "parameters": { "ROOM_FINISH_WALL": "WL-BYA-01", "ROOM_FINISH_FLOOR": "FL-PRK-01" } },
        { "id": "R2", "level": "L1", "name": "Store", "number": "102", "height": 2800, "outline": [[4100, 100], [7900, 100], [7900, 4900], [4100, 4900]] }
      ],
      "views": [
        { "id": "V1", "type": "FloorPlan", "name": "Level 1", "level": "L1", "active": true },
        { "id": "S1", "type": "Schedule", "name": "Room Finish Schedule", "category": "Rooms", "fields": ["ROOM_NAME", "ROOM_FINISH_WALL", "ROOM_FINISH_FLOOR", "ROOM_FINISH_CEILING"] }
      ]
    }
    """;

    /// <summary>
    /// Payload for check_materials and update: the schedule to read, and which room parameter holds
    /// the name and each wall, floor and ceiling code. These names match the schedule fields
    /// declared in ModelJson.
    /// </summary>
    private static readonly Dictionary<string, object?> Columns = new()
    {
        ["schedule_name"] = "Room Finish Schedule", ["room_name_param"] = "ROOM_NAME", ["wall_code_param"] = "ROOM_FINISH_WALL",
        ["floor_code_param"] = "ROOM_FINISH_FLOOR", ["ceiling_code_param"] = "ROOM_FINISH_CEILING",
    };

    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public ChangeFinishesStudio Studio = new();
        /// <summary>
        /// Goes through Element and then the document, so a mark that is not in Ids throws
        /// KeyNotFoundException.
        /// </summary>
        public string TypeOf(string mark) => Doc.GetElement(Element(mark).GetTypeId())!.Name;
        /// <summary>
        /// Scans every instance element and throws unless exactly one has the id stored for the
        /// mark.
        /// </summary>
        public Element Element(string id) => new FilteredElementCollector(Doc).WhereElementIsNotElementType().Single(e => e.Id.Value == Ids[id]);
        /// <summary>
        /// Filled by Build with the keys W1 to W5 and F1.
        /// </summary>
        public Dictionary<string, long> Ids = new();
        /// <summary>
        /// A null payload is sent as an empty dictionary, and the root of the studio's parsed
        /// string reply is returned.
        /// </summary>
        public JsonElement Post(string action, Dictionary<string, object?>? payload = null) =>
            JsonDocument.Parse(Studio.ExecuteStudioAction(Ctx, action, payload ?? new Dictionary<string, object?>())!).RootElement;
    }

    private static Model Build()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(app, ModelJson, "ChangeFinishes");
        // The UI document's active view is the document's own active view, which is the plan
        // marked active in ModelJson.
        var m = new Model { Doc = doc, Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } }) };
        // Elements in the model file's order: five walls, then the floor.
        var hosts = new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e is Wall or Floor).OrderBy(e => e.Id.Value).ToList();
        // Zip pairs marks with elements by position and stops at the shorter list, so a missing
        // host leaves its mark out of Ids rather than failing here.
        foreach (var (id, e) in new[] { "W1", "W2", "W3", "W4", "W5", "F1" }.Zip(hosts)) m.Ids[id] = e.Id.Value;
        return m;
    }

    [Fact]
    public void Update_changes_the_finish_elements_of_each_room_to_the_types_its_schedule_codes_name()
    {
        var m = Build();
        // check_materials runs first and must report ok before update is posted.
        var check = m.Post("check_materials", Columns);
        Assert.True(check.GetProperty("ok").GetBoolean());

        var reply = m.Post("update", Columns);

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Every wall bounding room 101 and its floor take the coded types; W2 bounds only 102.
        foreach (var wall in new[] { "W1", "W3", "W4", "W5" }) Assert.Equal("WL-BYA-01_Plaster", m.TypeOf(wall));
        Assert.Equal("Generic - 200mm", m.TypeOf("W2"));
        Assert.Equal("FL-PRK-01_Parquet", m.TypeOf("F1"));
    }

    [Fact]
    public void Two_rooms_coding_a_shared_wall_differently_are_refused_and_nothing_changes()
    {
        var m = Build();
        // Gives room 102 the second wall type's code. W1, W3 and W5 bound both rooms, so they are
        // now coded plaster by 101 and paint by 102.
        using (var t = new Transaction(m.Doc, "code 102"))
        {
            t.Start();
            new FilteredElementCollector(m.Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "102")
                .get_Parameter(BuiltInParameter.ROOM_FINISH_WALL)!.Set("WL-BYA-02");
            t.Commit();
        }
        m.Post("check_materials", Columns);

        // The whole update is refused. The floor stays generic even though only room 101 codes it,
        // so no partial change is made.
        var error = Assert.Throws<ArgumentException>(() => m.Post("update", Columns));

        Assert.Contains("Conflicting finish choices", error.Message);
        Assert.Equal("Generic - 200mm", m.TypeOf("W1"));
        Assert.Equal("Generic Floor", m.TypeOf("F1"));
    }

    [Fact]
    public void Apply_preset_fills_only_the_unassigned_room_finish_parameters_from_the_room_function()
    {
        var m = Build();

        // With use_presets and only_unassigned, blank finish parameters are filled from the preset
        // for each room's name, and parameters already set are left as they are.
        var reply = m.Post("apply_preset", new() { ["use_presets"] = true, ["only_unassigned"] = true });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Room Room(string number) => new FilteredElementCollector(m.Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == number);
        string Finish(string number, BuiltInParameter p) => Room(number).get_Parameter(p)!.AsString()!;
        // Expected codes come from FinishSelectionRules itself, so the test does not hard-code
        // preset values.
        var office = FinishSelectionRules.ClassifyRoomFunctionPreset("Office");
        // Room 101's wall code was already set, so it keeps the ModelJson value while its empty
        // ceiling code is filled.
        Assert.Equal("WL-BYA-01", Finish("101", BuiltInParameter.ROOM_FINISH_WALL));
        Assert.Equal(office["ceiling_code"], Finish("101", BuiltInParameter.ROOM_FINISH_CEILING));
        var store = FinishSelectionRules.ClassifyRoomFunctionPreset("Store");
        Assert.Equal(store["wall_code"], Finish("102", BuiltInParameter.ROOM_FINISH_WALL));
        Assert.Equal(store["base_code"], Finish("102", BuiltInParameter.ROOM_FINISH_BASE));
    }

    [Fact]
    public void A_code_matching_no_type_stays_unresolved_and_is_not_applied()
    {
        var m = Build();
        // FL-XXX-99 matches no floor type name in the model.
        using (var t = new Transaction(m.Doc, "unknown code"))
        {
            t.Start();
            new FilteredElementCollector(m.Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == "101")
                .get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR)!.Set("FL-XXX-99");
            t.Commit();
        }

        // The summary is read from the check reply before update runs.
        var check = m.Post("check_materials", Columns).GetProperty("payload").GetProperty("summary");
        m.Post("update", Columns);

        // Only the floor code fails to resolve. The valid wall code is still applied, as W4 shows.
        Assert.Equal(1, check.GetProperty("unresolved_count").GetInt32());
        Assert.Equal("Generic Floor", m.TypeOf("F1"));
        Assert.Equal("WL-BYA-01_Plaster", m.TypeOf("W4"));
    }
}
