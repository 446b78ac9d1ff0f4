/*
 * Covers the room 3D name studio and the pure helpers behind it. The integration tests read an
 * inline model with two 3.8 m by 4.8 m rooms and an active Level 1 plan. Post routes an action to
 * the studio and parses the reply, while Labels counts every FamilyInstance in the document, which
 * works because the inline model defines none of its own. These tests check label placement and
 * values, that a second run changes nothing, that orphan labels are cleaned up, and that a bad
 * offset is refused before any change. The remaining tests call Room3DNameMath directly for
 * stacking, eligibility, value formatting, selection parsing and the format-year check, and look
 * up the room tools in the registries.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.Room3DName;

namespace Veltavex.Tests;

/// <summary>
/// Shares the serial "Roaming profile" collection and the TempConfigHome base with the other studio
/// tests.
/// </summary>
[Collection("Roaming profile")]
public class Room3DNameTests : TempConfigHome
{
    // Two 3.8 x 4.8 m rooms on Level 1: "Office" 101 and "Meeting" 102.
    private const string ModelJson = """
    {
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ],
      "rooms": [
        { "id": "R1", "level": "L1", "name": "Office", "number": "101", "height": 2800, "point": [2000, 2500],
          "outline": [[100, 100], [3900, 100], [3900, 4900], [100, 4900]] },
        { "id": "R2", "level": "L1", "name": "Meeting", "number": "102", "height": 2800, "point": [6000, 2500],
          "outline": [[4100, 100], [7900, 100], [7900, 4900], [4100, 4900]] }
      ],
      "views": [ { "id": "V1", "type": "FloorPlan", "name": "Level 1", "level": "L1", "active": true } ]
    }
    """;

    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public Room3DNameStudio Studio = new();
        /// <summary>
        /// Looks rooms up by number; Single throws if that number is gone, so after 102 is deleted
        /// only "101" can be looked up.
        /// </summary>
        public Room Room(string number) => new FilteredElementCollector(Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single(r => r.Number == number);
        /// <summary>
        /// Every family instance counts as a label, because the labels are the only ones the tests
        /// create.
        /// </summary>
        public List<FamilyInstance> Labels() => new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        public JsonElement Post(string action, Dictionary<string, object?>? payload = null) =>
            JsonDocument.Parse(Studio.ExecuteStudioAction(Ctx, action, payload ?? new Dictionary<string, object?>())).RootElement;
    }

    private static Model Build()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(app, ModelJson, "Room3DName");
        // The UI document's active view is set to the document's, so the studio sees the Level 1
        // plan as active.
        return new Model { Doc = doc, Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } }) };
    }

    /// <summary>
    /// The ! operators make a missing parameter or value fail the test rather than compare as null.
    /// </summary>
    private static string Value(Element label, string name) => label.LookupParameter(name)!.AsString()!;

    [Fact]
    public void Run_places_a_label_at_each_room_with_its_values_and_the_z_offset()
    {
        var m = Build();

        // The offset is sent as text, the way the page sends it.
        var reply = m.Post("run", new() { ["z_offset_mm"] = "1200" });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(2, reply.GetProperty("created").GetInt32());
        var labels = m.Labels();
        Assert.Equal(2, labels.Count);
        var office = labels.Single(l => Value(l, "Room Number") == "101");
        Assert.Equal("Office", Value(office, "Room Name"));
        // Area of the 100–3900 by 100–4900 mm outline: 3.8 m × 4.8 m = 18.24 m².
        Assert.Equal("18.24 m²", Value(office, "Room Area"));
        XYZ point = ((LocationPoint)office.Location!).Point;
        XYZ roomPoint = ((LocationPoint)m.Room("101").Location!).Point;
        // Revit stores lengths in feet, so 1200 mm becomes 1200 / 304.8 ≈ 3.937 ft. The label sits
        // on the room point's X and Y, raised by that offset.
        Assert.True(point.IsAlmostEqualTo(new XYZ(roomPoint.X, roomPoint.Y, 1200 / 304.8)));
    }

    [Fact]
    public void A_second_run_leaves_labels_unchanged_and_deletes_the_label_of_a_removed_room()
    {
        var m = Build();
        m.Post("run");

        // A second run over the same rooms creates nothing and reports both labels as unchanged,
        // so labels are not duplicated.
        var again = m.Post("run");
        Assert.Equal(0, again.GetProperty("created").GetInt32());
        Assert.Equal(2, again.GetProperty("unchanged").GetInt32());

        using (var t = new Transaction(m.Doc, "remove room"))
        {
            t.Start();
            m.Doc.Delete(m.Room("102").Id);
            t.Commit();
        }
        // After room 102 is deleted, delete_orphans removes the one label left without a room, and
        // only 101's label remains.
        var cleanup = m.Post("run", new() { ["delete_orphans"] = true });

        Assert.Equal(1, cleanup.GetProperty("deleted_orphans").GetInt32());
        Assert.Equal("101", Value(m.Labels().Single(), "Room Number"));
    }

    [Fact]
    public void Dry_run_counts_the_labels_to_create_and_changes_nothing()
    {
        var m = Build();

        var reply = m.Post("dryrun");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(2, reply.GetProperty("will_create").GetInt32());
        Assert.Empty(m.Labels());
    }

    [Fact]
    public void An_unreadable_z_offset_is_refused_before_any_change()
    {
        var m = Build();

        var reply = m.Post("run", new() { ["z_offset_mm"] = "abc" });

        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Empty(m.Labels());
    }

    [Theory]
    [InlineData("solve.room_3d_name", "Room3DNameTool", "Room3DNameStudio")]
    [InlineData("solve.room_book", "RoomBookTool", "RoomBookStudio")]
    [InlineData("sheet_room_book", "RoomBookTool", "RoomBookStudio")]
    [InlineData("solve.room_to_3d", "RoomTo3DTool", null)]
    [InlineData("room_sync", "RoomParameterSynchronizerTool", null)]
    public void Room_tools_and_their_studio_handlers_are_found_under_their_ids(string id, string tool, string? handler)
    {
        // Several ids can lead to one tool: "solve.room_book" and "sheet_room_book" both map to
        // RoomBookTool.
        Assert.True(ToolRegistry.TryGetTool(id, out var found));
        Assert.Equal(tool, found!.GetType().Name);
        // The room-to-3D and room-sync handlers hold their WPF windows, so they are made only where WPF loads.
        if (handler is null) return;
        // The studio handler is looked up by the same id as the tool.
        Assert.True(Veltavex.Shared.Studio.StudioRouter.TryGetHandler(id, out var studio));
        Assert.Equal(handler, studio!.GetType().Name);
    }

    [Fact]
    public void Labels_near_each_other_at_the_same_height_are_staggered_in_z()
    {
        // Labels 1 and 2 are 500 mm apart at the same 1000 mm base; label 3 is 5000 mm away.
        var near = new[]
        {
            new RoomLabelRecord { RoomId = "1", XMm = 0, YMm = 0, BaseZMm = 1000, ClearHeightMm = 3000 },
            new RoomLabelRecord { RoomId = "2", XMm = 500, YMm = 0, BaseZMm = 1000, ClearHeightMm = 3000 },
            new RoomLabelRecord { RoomId = "3", XMm = 5000, YMm = 0, BaseZMm = 1000, ClearHeightMm = 3000 },
        };

        // The 0.45 factor scales the clear height: 0.45 × 3000 = 1350 mm, so the second label of
        // the close pair moves to 2350 mm. The first label and the distant one keep 1000 mm, and
        // one collision is counted as resolved.
        var plan = Room3DNameMath.Plan3DRoomLabelElevationsAndCollisionOffsets(near, 1800, 0.45);

        Assert.Equal(1, plan.CollisionResolvedCount);
        Assert.Equal(new[] { 1000.0, 1000 + 0.45 * 3000, 1000.0 }, plan.Labels.Select(l => l.FinalZMm));
        Assert.Equal(new[] { false, true, false }, plan.Labels.Select(l => l.NudgeApplied));
    }

    [Fact]
    public void Eligibility_needs_the_rooms_phase_and_design_option()
    {
        // Item1 of the returned tuple is the verdict. Among candidates, "New" with both ids at -1
        // passes, while "Demolished" fails, and so does "Existing" with 5 against -1.
        Assert.True(Room3DNameMath.ClassifyCandidateEligibility("New", -1, -1).Item1);
        Assert.False(Room3DNameMath.ClassifyCandidateEligibility("Demolished", -1, -1).Item1);
        Assert.False(Room3DNameMath.ClassifyCandidateEligibility("Existing", 5, -1).Item1);
        // For creation, matching ids 7 and 7 pass, while a true first flag fails, and so does 7
        // against -1.
        Assert.True(Room3DNameMath.ClassifyCreationEligibility(false, 7, 7).Item1);
        Assert.False(Room3DNameMath.ClassifyCreationEligibility(true, -1, -1).Item1);
        Assert.False(Room3DNameMath.ClassifyCreationEligibility(false, 7, -1).Item1);
    }

    [Fact]
    public void Label_values_follow_the_chosen_fields_case_and_the_labels_parameters()
    {
        // "upper" applies Turkish casing, so "ofis" becomes "OFİS" with a dotted capital İ. Volume
        // and Department are not writable, so their keys are left out altogether, while Room
        // Number keeps its key with an empty value.
        var onlyBase = Room3DNameMath.BuildFormattedLabelValues("ofis", "101", "18 m²", "50 m³", "idari",
            true, false, true, true, true, "upper", volumeWritable: false, departmentWritable: false);
        // "preserve" leaves the values' case as given; both optional parameters are writable here.
        var all = Room3DNameMath.BuildFormattedLabelValues("ofis", "101", "18 m²", "50 m³", "idari",
            true, true, true, true, false, "preserve", volumeWritable: true, departmentWritable: true);

        Assert.Equal(new Dictionary<string, string> { ["Room Name"] = "OFİS", ["Room Number"] = "", ["Room Area"] = "18 m²" }, onlyBase);
        Assert.Equal("50 m³", all["Room Volume"]);
        // The volume text passes through unchanged, while Department keeps its key with an empty
        // value.
        Assert.Equal("", all["Department"]);
    }

    [Fact]
    public void Page_selections_and_family_formats_are_read_as_the_studio_expects()
    {
        // Text input is split on commas and semicolons and trimmed. The repeated "Level 1" and the
        // "__NONE__" token are dropped, and first-seen order is kept.
        Assert.Equal(new[] { "Level 1", "Level 2" }, Room3DNameMath.ExtractMultiSelectionTokens("Level 1, Level 2;Level 1,__NONE__"));
        // List input drops empty strings, nulls and the "__NONE__" token.
        Assert.Equal(new[] { "A" }, Room3DNameMath.ExtractMultiSelectionTokens(new List<object?> { "A", "", null, "__NONE__" }));
        Room3DNameMath.ValidateAssetFormatYear("2025", "2024");
        // The check passes for "2025" against "2024" and throws for "2024" against a text that
        // holds 2026.
        Assert.Throws<InvalidOperationException>(() => Room3DNameMath.ValidateAssetFormatYear("2024", "Autodesk Revit 2026"));
    }
}
