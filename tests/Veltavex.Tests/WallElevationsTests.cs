/*
 * Tests for the wall elevations studio: each opens a sample model, runs one studio action with a
 * payload through Run, then counts the elevation views, sheets or markers left in the document.
 * Elevations is the shared query the checks rely on.
 */
using Autodesk.Revit.DB;
using Veltavex.Tools.WallElevations;

namespace Veltavex.Tests;

public class WallElevationsTests
{
    /// <summary>
    /// Views named "Elevation Reference" are left out, so counts cover only the other elevation
    /// views.
    /// </summary>
    private static List<ViewSection> Elevations(WallSampleModel m) =>
        new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
            .Where(v => v.ViewType == ViewType.Elevation && v.Name != "Elevation Reference").ToList();

    private static Dictionary<string, object> Run(WallSampleModel m, string action, Dictionary<string, object>? extra = null)
    {
        // Scope defaults to "all"; any key in extra overrides it.
        var payload = new Dictionary<string, object> { ["scope"] = "all" };
        foreach (var kv in extra ?? new()) payload[kv.Key] = kv.Value;
        new WallElevationsStudio().ExecuteStudioAction(m.Context, action, payload);
        return payload;
    }

    [Fact]
    public void Create_views_makes_one_elevation_per_wall_named_by_its_mark_and_facing_it()
    {
        var m = WallSampleModel.Open();
        Run(m, "create_views");

        var views = Elevations(m);
        // The sample has five walls marked W-01 to W-05, and each view takes its wall's mark as
        // its name.
        Assert.Equal(new[] { "W-01", "W-02", "W-03", "W-04", "W-05" }, views.Select(v => v.Name).OrderBy(n => n));
        foreach (var view in views)
        {
            // m.Wall finds the wall by the view name, which is the mark.
            var line = (Line)((LocationCurve)m.Wall(view.Name).Location!).Curve;
            // An elevation of a wall looks across it: its direction is perpendicular to the wall.
            Assert.Equal(0.0, view.ViewDirection.DotProduct(line.Direction), 6);
        }
    }

    [Fact]
    public void Room_scope_makes_four_interior_elevations_per_room_one_per_direction()
    {
        var m = WallSampleModel.Open("rooms.json"); // rooms 101 Office and 102 Meeting
        Run(m, "create_views", new() { ["scope"] = "rooms" });

        // Names are IE_, room number, room name and a compass letter; two rooms times four
        // directions give eight.
        var names = Elevations(m).Select(v => v.Name).Where(n => n.StartsWith("IE_")).OrderBy(n => n);
        Assert.Equal(new[] { "IE_101_Office_E", "IE_101_Office_N", "IE_101_Office_S", "IE_101_Office_W",
            "IE_102_Meeting_E", "IE_102_Meeting_N", "IE_102_Meeting_S", "IE_102_Meeting_W" }, names);
    }

    [Fact(Timeout = 60000)]
    public async Task A_sheet_number_template_without_a_sequence_still_numbers_each_sheet_of_the_level()
    {
        var m = WallSampleModel.Open();
        // Task.Run with the test timeout makes a hanging action fail after 60 seconds instead of
        // blocking the run.
        await Task.Run(() => Run(m, "create_views", new()
        {
            ["place_on_sheet"] = true, ["sheet_number_template"] = "{Prefix}{Level}", ["plan_sheet_mode"] = "dedicated_per_level",
        }));

        var numbers = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber).ToList();
        // The template yields the prefix "WE" followed by the level name.
        Assert.Contains("WE-Level1", numbers);
        // Even without a sequence token, every sheet number stays unique.
        Assert.Equal(numbers.Count, numbers.Distinct().Count());
    }

    [Fact]
    public void Preview_bounds_tests_the_views_and_rolls_them_back()
    {
        var m = WallSampleModel.Open();
        Run(m, "preview_bounds");

        // The preview creates views to test their bounds and then rolls them back, leaving none.
        Assert.Empty(Elevations(m));
    }

    [Fact]
    public void A_second_run_skips_the_walls_that_already_own_an_elevation()
    {
        var m = WallSampleModel.Open();
        Run(m, "create_views");
        Run(m, "create_views");

        // The second run adds nothing, so the count stays at five, one per wall.
        Assert.Equal(5, Elevations(m).Count);
    }

    [Fact]
    public void A_skip_existing_room_run_adds_no_marker_for_a_room_whose_four_views_exist()
    {
        var m = WallSampleModel.Open("rooms.json"); // rooms 101 Office and 102 Meeting
        string first = new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_Rooms).FirstElementId().Value.ToString();
        // The first run covers only the first room.
        Run(m, "create_views", new() { ["scope"] = "rooms", ["room_ids"] = first });
        Run(m, "create_views", new() { ["scope"] = "rooms", ["skip_existing"] = true });

        // One marker per room: the second run skips the first room and makes one for the other.
        Assert.Equal(2, new FilteredElementCollector(m.Doc).OfClass(typeof(ElevationMarker)).GetElementCount());
    }

    [Fact]
    public void Walls_matching_the_exclusion_rule_get_no_elevation()
    {
        var m = WallSampleModel.Open();
        Run(m, "create_views", new()
        {
            ["exception_enabled"] = true, ["exception_param"] = "Mark", ["exception_text"] = "w-05", ["exception_mode"] = "equals",
        });

        Assert.DoesNotContain("W-05", Elevations(m).Select(v => v.Name));
        // Only the excluded wall is skipped; the other four still get views.
        Assert.Equal(4, Elevations(m).Count);
    }
}
