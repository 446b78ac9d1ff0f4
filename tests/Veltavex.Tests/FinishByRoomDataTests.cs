/*
 * Exercises the finish-by-room-data studio end to end. Each test reads a JSON model of two rooms
 * into a Revit document, adds a ceiling type, then posts studio actions through one launch context
 * and checks the elements and JSON replies. One studio instance is reused for every post in a
 * test, so reload_rooms and the run, dryrun_create, update_owned or delete_owned that follow go to
 * the same object. Created finishes are recognised by their type name and by the room id stored in
 * their identity payload.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Tools.FinishByRoomData;

namespace Veltavex.Tests;

public class FinishByRoomDataTests
{
    /// <summary>
    /// Converts millimetres to feet, Revit's internal length unit: 304.8 mm make one foot, so 200 *
    /// Mm is about 0.656 ft.
    /// </summary>
    private const double Mm = 1.0 / 304.8;

    // Two 3.8 x 4.8 m rooms inside 200 mm walls; room 101 carries finish codes for every category.
    private const string ModelJson = """
    {
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ],
      "wall_types": [
        { "id": "WT200", "name": "Generic - 200mm", "layers": [ { "width": 200, "function": "Structure" } ] },
        { "id": "WTF", "name": "WL-BYA-01_Plaster 20", "layers": [ { "width": 20, "function": "Finish1" } ] },
        { "id": "WTS", "name": "SK-AHS-10_Skirting 10", "layers": [ { "width": 10, "function": "Finish1" } ] }
      ],
      "floor_types": [ { "id": "FT", "name": "FL-PRK-01_Parquet", "layers": [ { "width": 15, "function": "Finish1" } ] } ],
      "walls": [
        { "id": "W1", "type": "WT200", "level": "L1", "start": [0, 0], "end": [8000, 0], "height": 3000 },
        { "id": "W2", "type": "WT200", "level": "L1", "start": [8000, 0], "end": [8000, 5000], "height": 3000 },
        { "id": "W3", "type": "WT200", "level": "L1", "start": [8000, 5000], "end": [0, 5000], "height": 3000 },
        { "id": "W4", "type": "WT200", "level": "L1", "start": [0, 5000], "end": [0, 0], "height": 3000 },
        { "id": "W5", "type": "WT200", "level": "L1", "start": [4000, 0], "end": [4000, 5000], "height": 3000 }
      ],
      "rooms": [
        { "id": "R1", "level": "L1", "name": "Office", "number": "101", "height": 2800, "outline": [[100, 100], [3900, 100], [3900, 4900], [100, 4900]],
          "parameters": { "ROOM_FINISH_FLOOR": "FL-PRK-01", "ROOM_FINISH_WALL": "WL-BYA-01", "ROOM_FINISH_CEILING": "CL-ASC-01", "ROOM_FINISH_BASE": "SK-AHS-10" } },
        { "id": "R2", "level": "L1", "name": "Store", "number": "102", "height": 2800, "outline": [[4100, 100], [7900, 100], [7900, 4900], [4100, 4900]] }
      ],
      "views": [ { "id": "V1", "type": "FloorPlan", "name": "Level 1", "level": "L1", "active": true } ]
    }
    """;

    /// <summary>
    /// Holds the document, the launch context and a single studio for one test; Room and All query
    /// the live document on every call, so they see what the last action created or deleted.
    /// </summary>
    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public FinishByRoomDataStudio Studio = new();
        /// <summary>
        /// Single throws unless exactly one room carries the number.
        /// </summary>
        public Room Room(string number) => new FilteredElementCollector(Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == number);
        public List<T> All<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).OfType<T>().ToList();
        /// <summary>
        /// Reads the name of the element's type; this is how the tests tell finish and skirting
        /// walls from the five 200 mm walls.
        /// </summary>
        public string TypeName(Element e) => Doc.GetElement(e.GetTypeId())!.Name;
        /// <summary>
        /// A missing payload is replaced by an empty dictionary, and the studio's JSON string reply
        /// is parsed to its root element.
        /// </summary>
        public JsonElement Post(string action, Dictionary<string, object?>? payload = null) =>
            JsonDocument.Parse(Studio.ExecuteStudioAction(Ctx, action, payload ?? new Dictionary<string, object?>())!).RootElement;
    }

    /// <summary>
    /// Reads the JSON into a new document, then adds in its own transaction the CL-ASC-01 ceiling
    /// type that the JSON cannot describe.
    /// </summary>
    private static Model Build(string modelJson = ModelJson)
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(app, modelJson, "FinishByRoomData");
        using (var t = new Transaction(doc, "ceiling type"))
        {
            t.Start();
            // The type has a single 15 mm Finish1 layer with the width converted to feet, and no
            // material element is passed for it.
            new CeilingType(doc, "CL-ASC-01_Tile").SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer(15 * Mm, MaterialFunctionAssignment.Finish1, ElementId.InvalidElementId) }));
            t.Commit();
        }
        // The UI document's active view is the document's active view, which is the plan marked
        // active in the JSON.
        return new Model { Doc = doc, Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } }) };
    }

    [Fact]
    public void Run_creates_the_coded_finishes_of_each_room_owned_by_the_room_and_delete_owned_removes_them()
    {
        var m = Build();
        m.Post("reload_rooms");

        // Only create_skirting is set here; walls, floors and ceilings take whatever the studio
        // uses when a switch is absent.
        var reply = m.Post("run", new() { ["create_skirting"] = true });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Room office = m.Room("101");
        var finishWalls = m.All<Wall>().Where(w => m.TypeName(w) == "WL-BYA-01_Plaster 20").ToList();
        // There is one plaster wall per side of room 101's rectangular outline, and a skirting
        // wall for each side as well.
        Assert.Equal(4, finishWalls.Count);
        Assert.Equal(4, m.All<Wall>().Count(w => m.TypeName(w) == "SK-AHS-10_Skirting 10"));
        // The finish wall along the room's south face (y = 100 mm) sits half its 20 mm width inside the room.
        var south = finishWalls.Select(w => ((LocationCurve)w.Location!).Curve).Single(c => c.GetEndPoint(0).Y < 1000 * Mm && c.GetEndPoint(1).Y < 1000 * Mm);
        Assert.Equal(110 * Mm, south.GetEndPoint(0).Y, 6);
        // The height is 3000 mm, which matches the 200 mm walls rather than the room's 2800 mm.
        Assert.Equal(3000 * Mm, finishWalls[0].get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)!.AsDouble(), 6);
        Floor floor = Assert.Single(m.All<Floor>());
        // A single floor covers the office's area exactly; room 102 has no floor code and gets no
        // floor.
        Assert.Equal(office.Area, floor.Area, 6);
        Ceiling ceiling = Assert.Single(m.All<Ceiling>());
        // The ceiling sits 2700 mm above the level, 100 mm below the room's 2800 mm height.
        Assert.Equal(2700 * Mm, ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)!.AsDouble(), 6);
        // Every wall, floor and ceiling created for the office stores the office's UniqueId under
        // the room key of its payload.
        Assert.All(finishWalls.Cast<Element>().Append(floor).Append(ceiling), e => Assert.Equal(office.UniqueId, FinishIdentity.ReadPayload(e)!["room"]));
        var owned = reply.GetProperty("meta").GetProperty("rows").GetProperty(office.Id.Value.ToString());
        // The rows object is keyed by the room's element id as a string; the total of 10 is 4
        // finish walls, 4 skirtings, 1 floor and 1 ceiling.
        Assert.Equal(10, owned.GetProperty("owned_total").GetInt32());
        // Room 102 has no codes, so each of its four categories needs review.
        Assert.Contains("Needs review: 4", reply.GetProperty("message").GetString());

        // selectedIds carries the office's element id as a long value.
        var deleted = m.Post("delete_owned", new() { ["selectedIds"] = new List<object?> { office.Id.Value } });

        Assert.True(deleted.GetProperty("ok").GetBoolean());
        // Only the five original walls survive, so the skirtings were removed along with the
        // finish walls.
        Assert.Equal(5, m.All<Wall>().Count);
        Assert.Empty(m.All<Floor>());
        Assert.Empty(m.All<Ceiling>());
    }

    [Fact]
    public void A_room_with_several_floor_codes_gets_the_type_of_a_code_after_the_first()
    {
        // The floor parameter now lists FL-TIL-02 first, and no floor type begins with that code;
        // only the FL-PRK-01 type exists.
        var m = Build(ModelJson.Replace("\"ROOM_FINISH_FLOOR\": \"FL-PRK-01\"", "\"ROOM_FINISH_FLOOR\": \"FL-TIL-02, FL-PRK-01\""));
        m.Post("reload_rooms");

        // Walls and ceilings are switched off, so the floor is the only finish built.
        m.Post("run", new() { ["create_walls"] = false, ["create_ceilings"] = false });

        Assert.Equal("FL-PRK-01_Parquet", m.TypeName(Assert.Single(m.All<Floor>())));
    }

    [Fact]
    public void Dry_run_plans_without_building_and_a_second_run_keeps_the_owned_finishes_it_finds()
    {
        var m = Build();
        m.Post("reload_rooms");

        // dryrun_create reports its plan under dryrun_impact and leaves the model as it was.
        var dry = m.Post("dryrun_create").GetProperty("dryrun_impact");

        // Without create_skirting, 3 matches room 101's wall, floor and ceiling codes, and the 3
        // to review are room 102's same uncoded categories; test one counts 4 when skirting is on.
        Assert.Equal(3, dry.GetProperty("total_planned_categories").GetInt32());
        Assert.Equal(3, dry.GetProperty("needs_review").GetInt32());
        Assert.Empty(m.All<Floor>());

        m.Post("run");
        // The second run meets the finishes the first run made.
        var again = m.Post("run");

        // The 6 elements are 4 finish walls, 1 floor and 1 ceiling.
        Assert.Contains("Existing: 3 categories / 6 elements", again.GetProperty("message").GetString());
        // That is 5 original walls plus 4 finish walls, so nothing was built twice.
        Assert.Equal(9, m.All<Wall>().Count);
        Assert.Single(m.All<Floor>());
    }

    [Fact]
    public void Update_owned_replaces_finishes_whose_room_changed_shape()
    {
        var m = Build();
        m.Post("reload_rooms");
        // Only floors are switched on, so the office gets a floor alone.
        m.Post("run", new() { ["create_walls"] = false, ["create_ceilings"] = false });
        Room office = m.Room("101");
        using (var t = new Transaction(m.Doc, "shrink room"))
        {
            t.Start();
            // The east edge moves from x = 3900 to 2000 mm, shrinking the office while its floor
            // keeps the old outline.
            office.Outline = new List<CurveLoop> { CurveLoop.Create(new List<Curve> {
                Line.CreateBound(new XYZ(100 * Mm, 100 * Mm, 0), new XYZ(2000 * Mm, 100 * Mm, 0)), Line.CreateBound(new XYZ(2000 * Mm, 100 * Mm, 0), new XYZ(2000 * Mm, 4900 * Mm, 0)),
                Line.CreateBound(new XYZ(2000 * Mm, 4900 * Mm, 0), new XYZ(100 * Mm, 4900 * Mm, 0)), Line.CreateBound(new XYZ(100 * Mm, 4900 * Mm, 0), new XYZ(100 * Mm, 100 * Mm, 0)) }) };
            t.Commit();
        }

        // A plain run keeps the mismatched floor and reports it under room geometry, so its area
        // still differs from the room's.
        var kept = m.Post("run", new() { ["create_walls"] = false, ["create_ceilings"] = false });
        Assert.Contains("Room geometry", kept.GetProperty("message").GetString());
        Assert.NotEqual(office.Area, Assert.Single(m.All<Floor>()).Area, 6);

        // update_owned with the same switches rebuilds the mismatched floor to the new outline.
        var replaced = m.Post("update_owned", new() { ["create_walls"] = false, ["create_ceilings"] = false });

        Assert.True(replaced.GetProperty("ok").GetBoolean());
        Assert.Equal(office.Area, Assert.Single(m.All<Floor>()).Area, 6);
        Assert.Contains("Updated/replaced: 1", replaced.GetProperty("message").GetString());
    }

    [Fact]
    public void Run_with_every_category_switched_off_is_refused()
    {
        var m = Build();
        m.Post("reload_rooms");

        // With walls, floors and ceilings all off and skirting not set, the post throws
        // ArgumentException instead of returning ok false.
        var error = Assert.Throws<ArgumentException>(() => m.Post("run", new() { ["create_walls"] = false, ["create_floors"] = false, ["create_ceilings"] = false }));

        Assert.Contains("at least one finish category", error.Message);
        // Nothing is built before the refusal.
        Assert.Empty(m.All<Floor>());
    }
}
