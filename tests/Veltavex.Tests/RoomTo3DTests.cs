/*
 * Checks the RoomTo3D steps on a one-room model. The room's boundary curves are taken and moved so
 * the outline's minimum corner sits at the origin, then extruded in a family document made from a
 * template file name. Room parameters are then added to that family, and dry-run counts are built
 * from row dictionaries. Millimetres become Revit's internal feet by dividing by 304.8.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Tools.RoomTo3D;

namespace Veltavex.Tests;

// RoomTo3D's studio drives its WPF window (which does the creation loop), so it cannot load here;
// these tests run the service steps that window calls: the room profile, the family's solid and
// its parameters, and the dry-run counts.
public class RoomTo3DTests
{
    // Room 101 "Office": 3.8 x 4.8 m on a level at 3 m, with a 200 mm notch cut from one corner.
    private const string ModelJson = """
    {
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 3000 } ],
      "rooms": [ { "id": "R1", "level": "L1", "name": "Office", "number": "101", "height": 2800, "point": [2000, 2500],
                   "outline": [[100, 100], [3900, 100], [3900, 4700], [3700, 4700], [3700, 4900], [100, 4900]] } ]
    }
    """;

    private static (Autodesk.Revit.ApplicationServices.Application App, Room Room) Build()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var doc = Autodesk.Revit.ApplicationServices.ModelFile.Read(app, ModelJson, "RoomTo3D");
        return (app, new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>().Single());
    }

    private static Document FamilyDocument(Autodesk.Revit.ApplicationServices.Application app, string template)
    {
        // Writes an empty JSON object under the template's file name in a fresh temp folder, so no
        // two calls share a path.
        string path = Path.Combine(Path.GetTempPath(), "t9_" + Guid.NewGuid().ToString("N"), template);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{}");
        return app.NewFamilyDocument(path);
    }

    [Fact]
    public void A_rooms_profile_moved_to_the_origin_extrudes_to_its_volume_in_a_generic_model_family()
    {
        var (app, room) = Build();
        // The short-curve tolerance comes from the application. TranslateProfile returns the moved
        // profile together with the point it was moved from.
        var (profile, origin) = RoomTo3DService.TranslateProfile(RoomTo3DService.GetRoomBoundaryCurves(room, app.ShortCurveTolerance));
        Document family = FamilyDocument(app, RoomTo3DService.DefaultGenericRftFilename);

        GenericForm form;
        using (var t = new Transaction(family, "shape"))
        {
            t.Start();
            // Geometry is created inside an open transaction. 2800 / 304.8 ≈ 9.19 ft is the room
            // height.
            form = RoomTo3DService.CreateFamilyGeometry(family, profile, 2800 / 304.8, genericModel: true);
            t.Commit();
        }

        // The origin is the outline's minimum corner, (100, 100) mm, at the level's elevation of
        // 3000 mm.
        Assert.True(new XYZ(origin.X, origin.Y, origin.Z).IsAlmostEqualTo(new XYZ(100 / 304.8, 100 / 304.8, 3000 / 304.8)));
        Assert.IsType<Extrusion>(form);
        BoundingBoxXYZ box = form.get_BoundingBox(null)!;
        Assert.True(box.Min.IsAlmostEqualTo(XYZ.Zero));
        // The outline spans 100–3900 mm and 100–4900 mm, so once moved the box runs from zero to
        // 3.8 × 4.8 × 2.8 m.
        Assert.True(box.Max.IsAlmostEqualTo(new XYZ(3800 / 304.8, 4800 / 304.8, 2800 / 304.8)));
        var solid = (Solid)form.get_Geometry(new Options())!.Single();
        // The volume equals room area × height rather than the box volume, so the 200 × 200 mm
        // notch is kept in the solid. It is compared to six decimal places.
        Assert.Equal(room.Area * 2800 / 304.8, solid.Volume, 6);
    }

    [Fact]
    public void A_template_of_the_other_category_is_refused()
    {
        var (app, room) = Build();
        var (profile, _) = RoomTo3DService.TranslateProfile(RoomTo3DService.GetRoomBoundaryCurves(room, app.ShortCurveTolerance));
        Document massFamily = FamilyDocument(app, RoomTo3DService.DefaultMassRftFilename);

        // The transaction is started but never committed, and is disposed when the test ends.
        using var t = new Transaction(massFamily, "shape");
        t.Start();
        // A generic-model shape in the mass family's document throws. The second call asks for the
        // mass category but gives zero height, and it throws as well.
        Assert.Throws<ArgumentException>(() => RoomTo3DService.CreateFamilyGeometry(massFamily, profile, 2800 / 304.8, genericModel: true));
        Assert.Throws<ArgumentException>(() => RoomTo3DService.CreateFamilyGeometry(massFamily, profile, 0, genericModel: false));
    }

    [Fact]
    public void Room_parameters_are_added_once_as_text_instance_parameters_for_the_chosen_fields()
    {
        var (app, _) = Build();
        Document family = FamilyDocument(app, RoomTo3DService.DefaultGenericRftFilename);

        // The flags in first, second and fifth place select name, number and area, as the expected
        // list below shows.
        var first = RoomTo3DService.EnsureRoomParameters(family, true, true, false, false, true, false);
        var second = RoomTo3DService.EnsureRoomParameters(family, true, true, false, false, true, false);

        var expected = RoomTo3DService.ExtendedRoomParameters.Where(p => p.Metadata is "name" or "number" or "area").Select(p => p.Parameter).OrderBy(n => n);
        Assert.Equal(expected, first.Keys.OrderBy(n => n));
        // Assert.Same shows that the second call returned the parameters made by the first instead
        // of adding new ones.
        Assert.All(first, kv => Assert.Same(kv.Value, second[kv.Key]));
        Assert.All(first.Values, p => Assert.True(p.IsInstance && p.StorageType == StorageType.String));
        Assert.NotNull(family.FamilyManager!.CurrentType);
    }

    [Fact]
    public void Dry_run_counts_existing_shapes_as_overwrites_only_when_confirmed()
    {
        var rows = new List<IDictionary<string, object>>
        {
            new Dictionary<string, object> { ["room_id"] = "1", ["status"] = "Ready", ["area_m2"] = 10.0, ["height_m"] = 3.0, ["department"] = "A", ["family_name"] = "RoomShape_1" },
            new Dictionary<string, object> { ["room_id"] = "2", ["status"] = "Already Exists", ["area_m2"] = 20.0, ["height_m"] = 2.5, ["department"] = "B", ["family_name"] = "RoomShape_2" },
        };

        // Row 2 already exists. Without confirmation it is a skipped conflict, and with
        // confirmation it is an overwrite. Row 1 is new either way. DepartmentCount counts the
        // distinct departments A and B.
        var skipped = RoomTo3DRules.BuildDryRunSummary(rows, overwriteConfirmed: false);
        var overwritten = RoomTo3DRules.BuildDryRunSummary(rows, overwriteConfirmed: true);

        Assert.Equal((1, 1, 0), (skipped.NewToCreateCount, skipped.SkippedConflictCount, skipped.OverwriteCount));
        Assert.Equal((1, 0, 1), (overwritten.NewToCreateCount, overwritten.SkippedConflictCount, overwritten.OverwriteCount));
        Assert.Equal(2, skipped.DepartmentCount);
    }
}
