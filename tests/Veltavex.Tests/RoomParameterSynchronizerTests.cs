/*
 * Tests the room parameter synchronizer on a three-room model read from an inline JSON string.
 * Choices taken from the source room are paired with each target, then either applied, counting
 * updated and unchanged writes, or prepared and summarised as a dry run that writes nothing. Two
 * tests go through the hub entry RoomEngines.RunRoomParameterSynchronizer with a JSON argument and
 * check that the model is left as it was. A last test checks that an empty choice list is refused.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Revit;
using Veltavex.Tools.RoomParameterSynchronizer;

namespace Veltavex.Tests;

// The synchronizer's studio drives its WPF window, which cannot load here; these tests run the
// service steps its dry run and run call: prepare the source-to-target writes, then apply them.
public class RoomParameterSynchronizerTests
{
    // Source room 101 with floor "Ceramic" and wall "Paint"; targets 102 (floor already "Ceramic")
    // and 103 (floor "Carpet").
    private const string ModelJson = """
    {
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ],
      "rooms": [
        { "id": "R1", "level": "L1", "name": "Office", "number": "101", "outline": [[0, 0], [3000, 0], [3000, 3000], [0, 3000]],
          "parameters": { "ROOM_FINISH_FLOOR": "Ceramic", "ROOM_FINISH_WALL": "Paint" } },
        { "id": "R2", "level": "L1", "name": "Office", "number": "102", "outline": [[3000, 0], [6000, 0], [6000, 3000], [3000, 3000]],
          "parameters": { "ROOM_FINISH_FLOOR": "Ceramic" } },
        { "id": "R3", "level": "L1", "name": "Office", "number": "103", "outline": [[6000, 0], [9000, 0], [9000, 3000], [6000, 3000]],
          "parameters": { "ROOM_FINISH_FLOOR": "Carpet" } }
      ]
    }
    """;

    private static (Document Doc, Room Source, Room Same, Room Other) Build()
    {
        var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(new Autodesk.Revit.ApplicationServices.Application(), ModelJson, "RoomSync");
        // Keys the rooms by number. ToDictionary throws if two rooms share one, so the numbers in
        // ModelJson must stay unique.
        var rooms = new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>().ToDictionary(r => r.Number);
        return (doc, rooms["101"], rooms["102"], rooms["103"]);
    }

    /// <summary>
    /// Wraps each requested built-in parameter of the source room. The null-forgiving get_Parameter
    /// assumes the room has every parameter asked for.
    /// </summary>
    private static List<ParameterChoice> Choices(Room source, params BuiltInParameter[] parameters) =>
        parameters.Select(p => new ParameterChoice(source.get_Parameter(p)!)).ToList();

    private static string Floor(Room room) => room.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR)!.AsString()!;
    private static string Wall(Room room) => room.get_Parameter(BuiltInParameter.ROOM_FINISH_WALL)!.AsString()!;

    [Fact]
    public void Run_copies_the_chosen_parameters_from_source_to_targets()
    {
        var (doc, source, same, other) = Build();

        // Two targets × two parameters give four values. 102's floor already reads Ceramic, so it
        // stays unchanged, and updated is 3: 102's wall and 103's floor and wall.
        var result = RoomParameterSynchronizerService.ApplyParameterAssignments(doc,
            new[] { ((Element)source, (Element)same), (source, other) },
            Choices(source, BuiltInParameter.ROOM_FINISH_FLOOR, BuiltInParameter.ROOM_FINISH_WALL));

        Assert.Equal(("Ceramic", "Paint"), (Floor(other), Wall(other)));
        Assert.Equal(("Ceramic", "Paint"), (Floor(same), Wall(same)));
        Assert.Equal(3, result["updated"]);
        Assert.Equal(1, result["unchanged"]);
        Assert.Equal(2, result["targets"]);
    }

    [Fact]
    public void Dry_run_plans_only_the_values_that_differ_and_writes_nothing()
    {
        var (doc, source, same, other) = Build();

        var prepared = RoomParameterSynchronizerService.PrepareParameterAssignments(doc,
            new[] { ((Element)source, (Element)same), (source, other) }, Choices(source, BuiltInParameter.ROOM_FINISH_FLOOR));
        // The counts 2 and 1 match the two targets and the single chosen parameter. Each prepared
        // entry becomes a dry-run item keyed by its target's element id.
        var summary = RoomParameterSynchronizerRules.BuildDryRunSummary(2, 1, prepared.Select(a => new RoomSyncDryRunItem
        {
            TargetRoomId = a.TargetElement.Id.Value.ToString(), WillChange = a.Changed, UnsetSource = a.Unset
        }));

        // Only 103's floor differs (Carpet against Ceramic), giving one changed room, one planned
        // write and one unchanged value (102).
        Assert.Equal((1, 1, 1), (summary.RoomsWithChanges, summary.PlannedParameterWrites, summary.UnchangedValues));
        Assert.Equal(other.Id, prepared.Single(a => a.Changed).TargetElement.Id);
        Assert.Equal("Carpet", Floor(other));
    }

    [Fact]
    public void Dry_run_counts_an_unset_source_as_a_skip_and_each_changed_room_once()
    {
        // Room 7's two changed items are two planned writes but count as one changed room. Room
        // 8's unset-source item counts as a skip even though WillChange is true, so it adds no
        // write and no changed room. Room 8's plain item is the one unchanged value.
        var summary = RoomParameterSynchronizerRules.BuildDryRunSummary(2, 2, new[]
        {
            new RoomSyncDryRunItem { TargetRoomId = "7", WillChange = true },
            new RoomSyncDryRunItem { TargetRoomId = "7", WillChange = true },
            new RoomSyncDryRunItem { TargetRoomId = "8", WillChange = true, UnsetSource = true },
            new RoomSyncDryRunItem { TargetRoomId = "8" },
        });

        Assert.Equal((1, 2, 1, 1), (summary.RoomsWithChanges, summary.PlannedParameterWrites, summary.UnchangedValues, summary.UnsetSourceSkips));
    }

    [Fact]
    public void The_hub_advisor_audit_leaves_the_rooms_unchanged()
    {
        var (doc, _, _, other) = Build();

        // The hub entry takes the tool card and a JSON argument whose subAction picks the step.
        // The audit step must leave 103's floor as Carpet.
        Veltavex.Revit.Engines.RoomEngines.RunRoomParameterSynchronizer(doc, new Veltavex.Core.StudioToolCard { id = "solve.room_sync" }, """{"subAction":"run_advisor_audit"}""");

        Assert.Equal("Carpet", Floor(other));
    }

    [Fact]
    public void A_hub_run_with_an_unknown_source_room_is_reported_and_writes_nothing()
    {
        var (doc, _, _, other) = Build();

        // The source is named by a "number - name" label. 999 matches no room, so the run yields a
        // single SYNC-SRC row with status WARN instead of writing.
        var report = Veltavex.Revit.Engines.RoomEngines.RunRoomParameterSynchronizer(doc, new Veltavex.Core.StudioToolCard { id = "solve.room_sync" },
            """{"subAction":"run","options":[{"key":"source_room","val":"999 - YOK"}],"multiOptions":[],"selectedIds":[]}""");

        Assert.Equal("Carpet", Floor(other));
        Assert.Equal(("SYNC-SRC", "WARN"), (Assert.Single(report.rows).code, report.rows[0].status));
    }

    [Fact]
    public void Nothing_chosen_is_refused()
    {
        var (doc, source, same, _) = Build();

        // The empty choice list throws, and 102's floor keeps its value.
        Assert.ThrowsAny<Exception>(() => RoomParameterSynchronizerService.ApplyParameterAssignments(doc,
            new[] { ((Element)source, (Element)same) }, new List<ParameterChoice>()));
        Assert.Equal("Ceramic", Floor(same));
    }
}
