/*
 * Exercises the enterprise auditor through its studio. Build reads a JSON model, pins grid A, and
 * wires a session and a studio; tests send named actions and check both the JSON reply and the
 * session's ExecutedEngineIds and Results. A second group prepares remediation plans through
 * EnterpriseRemediationRouter.Prepare, executes them and inspects the model afterwards. This
 * includes plans that refuse targets which changed or were never part of them. The remaining tests
 * cover catalog and profile bookkeeping, score reporting, fire-rating units, audit history under a
 * locked file, and error replies.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.EnterpriseBimAuditor;

namespace Veltavex.Tests;

[Collection("Roaming profile")]
public class EnterpriseBimAuditorTests : TempConfigHome
{
    // Two levels and two grids (grid A pinned), a material with no class, and a room whose upper
    // offset leaves it 1.5 m tall.
    private const string ModelJson = """
    {
      "title": "Enterprise",
      "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 }, { "id": "L2", "name": "Level 2", "elevation": 3000 } ],
      "materials": [ { "id": "M1", "name": "Concrete C30", "class": "" }, { "id": "M2", "name": "Steel S355", "class": "Metal" } ],
      "grids": [ { "id": "GA", "name": "A", "start": [0, 0], "end": [0, 9000] }, { "id": "GB", "name": "B", "start": [6000, 0], "end": [6000, 9000] } ],
      "rooms": [ { "id": "R1", "level": "L1", "name": "Store", "number": "1", "point": [1000, 1000],
                   "outline": [[0, 0], [3000, 0], [3000, 3000], [0, 3000]], "parameters": { "ROOM_UPPER_OFFSET": 1500 } } ]
    }
    """;

    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public EnterpriseSession Session = null!;
        public EnterpriseStudio Studio = null!;
    }

    /// <summary>
    /// The json parameter lets a test supply its own model in place of ModelJson. The session is
    /// initialized with the context before the studio wraps it, and tests read engine output
    /// straight from m.Session. Pinning grid A leaves grid B as the only unpinned grid.
    /// </summary>
    private static Model Build(string json = ModelJson)
    {
        var app = new Application();
        var m = new Model { Doc = ModelFile.Read(app, json) };
        using (var t = new Transaction(m.Doc, "pin grid A"))
        {
            t.Start();
            Grids(m.Doc).Single(g => g.Name == "A").Pinned = true;
            t.Commit();
        }
        m.Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) });
        m.Session = new EnterpriseSession(m.Doc);
        m.Session.InitializeLazy(m.Ctx);
        m.Studio = new EnterpriseStudio(m.Session);
        return m;
    }

    private static List<Grid> Grids(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();

    /// <summary>
    /// Collects the ids of non-type grids and levels that are not pinned, sorted so the result
    /// compares directly with Longs. Grid A drops out because Build pins it.
    /// </summary>
    private static List<long> Unpinned(Document doc) => new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
        .Where(e => (e is Grid || e is Level) && !e.Pinned).Select(e => e.Id.Value).OrderBy(v => v).ToList();

    private static JsonElement Run(Model m, string action, Dictionary<string, object> payload)
        => JsonDocument.Parse(m.Studio.ExecuteStudioAction(m.Ctx, action, payload)).RootElement;

    /// <summary>
    /// Sorts the reply's ids so comparisons with Unpinned do not depend on reply order.
    /// </summary>
    private static List<long> Longs(JsonElement array) => array.EnumerateArray().Select(v => v.GetInt64()).OrderBy(v => v).ToList();

    [Fact]
    public void Run_engine_scores_the_datum_audit_and_lists_the_unpinned_datums()
    {
        var m = Build();

        // These actions take "ids" and "extra". Here ids is empty and extra names the engine to
        // run.
        var reply = Run(m, "run_engine", new() { ["ids"] = "", ["extra"] = "datum_alignment_audit" });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        Assert.Equal(Unpinned(m.Doc), Longs(reply.GetProperty("element_ids")));
        // The unpinned datums the audit finds pull the score below 100.
        Assert.True(reply.GetProperty("score").GetDouble() < 100);
        Assert.Contains("datum_alignment_audit", m.Session.ExecutedEngineIds);
        Assert.Contains("<html", reply.GetProperty("reload_html").GetString());
    }

    [Fact]
    public void Run_suite_runs_every_engine_of_the_suite_into_the_portfolio()
    {
        var m = Build();

        var reply = Run(m, "run_suite", new() { ["ids"] = "", ["extra"] = "bep_governance" });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        var suite = EnterpriseSuiteCatalog.GetSuite("bep_governance");
        // Heavy sheet/viewport engines are skipped in a suite run. Comparing whole sets also means
        // no engine outside the suite may run.
        var expected = suite.EngineIds.Where(id => !EnterpriseSuiteCatalog.IsHeavySheetViewportEngine(id)).ToHashSet();
        Assert.Equal(expected, m.Session.ExecutedEngineIds);
        Assert.All(m.Session.Results.Values, r => Assert.NotEqual("ERROR", r["status"]));
    }

    [Fact]
    public void Bep_stage_runs_every_engine_of_the_catalog()
    {
        var m = Build();

        var reply = Run(m, "run_stage", new() { ["ids"] = "", ["extra"] = "bep" });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        // The bep stage is checked the same way, against the catalog's engine ids for the "bep"
        // scope minus the heavy ones.
        var expected = EnterpriseSuiteCatalog.GetEngineIdsForScope("bep").Where(id => !EnterpriseSuiteCatalog.IsHeavySheetViewportEngine(id)).ToHashSet();
        Assert.Equal(expected, m.Session.ExecutedEngineIds);
    }

    [Fact]
    public void Dry_run_counts_the_targets_and_leaves_the_model_unchanged()
    {
        var m = Build();
        var before = Unpinned(m.Doc);

        var reply = Run(m, "dryrun_engine", new() { ["ids"] = "", ["extra"] = "datum_alignment_audit" });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        var step = reply.GetProperty("dry_run_steps")[0];
        // The first dry-run step counts exactly the datums Unpinned finds. Calling Unpinned again
        // afterwards shows nothing was pinned.
        Assert.Equal(before.Count, step.GetProperty("count").GetInt32());
        Assert.Equal(before, Unpinned(m.Doc));
    }

    [Fact]
    public void Reviewed_datum_fix_pins_only_the_selected_targets()
    {
        var m = Build();
        // Prepare builds the plan from the model as it is now. Execute then receives the element
        // ids chosen from that plan.
        var plan = EnterpriseRemediationRouter.Prepare(m.Doc, "datum_alignment_audit");
        var gridB = Grids(m.Doc).Single(g => g.Name == "B");

        // Only grid B's id is passed, so exactly one element is updated and every level stays
        // unpinned.
        var result = plan.Execute(new[] { gridB.Id.Value });

        Assert.Equal(1, Convert.ToInt32(result["updated_count"]));
        Assert.True(gridB.Pinned);
        Assert.All(new FilteredElementCollector(m.Doc).OfClass(typeof(Level)).ToElements(), level => Assert.False(level.Pinned));
    }

    [Fact]
    public void Reviewed_fix_refuses_targets_changed_or_never_reviewed()
    {
        var m = Build();
        var plan = EnterpriseRemediationRouter.Prepare(m.Doc, "datum_alignment_audit");
        var gridB = Grids(m.Doc).Single(g => g.Name == "B");
        // Renaming grid B after Prepare makes its planned row out of date, so Execute throws for
        // it.
        using (var t = new Transaction(m.Doc, "rename"))
        {
            t.Start();
            gridB.Name = "B2";
            t.Commit();
        }

        Assert.ThrowsAny<Exception>(() => plan.Execute(new[] { gridB.Id.Value }));
        // Grid A was already pinned when Prepare ran, so its id was never in the plan and is
        // refused with ArgumentException. Neither call may pin grid B.
        Assert.Throws<ArgumentException>(() => plan.Execute(new[] { Grids(m.Doc).Single(g => g.Name == "A").Id.Value }));
        Assert.False(gridB.Pinned);
    }

    [Fact]
    public void Cad_fix_pins_the_unpinned_imports_the_audit_reports()
    {
        var m = Build();
        ImportInstance cad;
        using (var t = new Transaction(m.Doc, "import"))
        {
            t.Start();
            // The import is added after Build, so it is the only ImportInstance in the model.
            cad = new ImportInstance(m.Doc, "site.dwg", ElementId.InvalidElementId);
            t.Commit();
        }

        var plan = EnterpriseRemediationRouter.Prepare(m.Doc, "cad_import_dwg_hygiene_audit");
        // Execute gets no selection list here and still pins the import, the single row the plan
        // holds.
        plan.Execute(null!);

        Assert.Single(plan.Rows);
        Assert.True(cad.Pinned);
    }

    [Fact]
    public void View_filter_fix_re_enables_only_the_disabled_filters()
    {
        var m = Build();
        ViewPlan plan;
        FilterElement off, on;
        using (var t = new Transaction(m.Doc, "filters"))
        {
            t.Start();
            plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan", new FilteredElementCollector(m.Doc).OfClass(typeof(Level)).First().Id);
            off = new FilterElement(m.Doc, "Off");
            on = new FilterElement(m.Doc, "On");
            plan.AddFilter(off.Id); plan.AddFilter(on.Id);
            // Only the Off filter is disabled; the On filter stays enabled as the control case.
            plan.SetIsFilterEnabled(off.Id, false);
            t.Commit();
        }

        var review = EnterpriseRemediationRouter.Prepare(m.Doc, "view_filter_graphic_override_audit");
        review.Execute(null!);

        // The plan holds one row, and its changes list has a single entry, for the Off filter.
        var changes = (System.Collections.IEnumerable)review.Rows.Single()["changes"];
        Assert.Single(changes.Cast<object>());
        Assert.True(plan.GetIsFilterEnabled(off.Id));
        Assert.True(plan.GetIsFilterEnabled(on.Id));
    }

    [Fact]
    public void Material_class_and_room_height_fixes_write_the_reviewed_values()
    {
        var m = Build();
        // Both plans are prepared before either runs, so each is built from the model as Build
        // left it.
        var materials = EnterpriseRemediationRouter.Prepare(m.Doc, "material_governance");
        var heights = EnterpriseRemediationRouter.Prepare(m.Doc, "spatial_3d_readiness");
        var blank = new FilteredElementCollector(m.Doc).OfClass(typeof(Material)).Cast<Material>().Single(x => x.Name == "Concrete C30");
        var room = new FilteredElementCollector(m.Doc).OfClass(typeof(Room)).Cast<Room>().Single();

        materials.Execute(null!);
        heights.Execute(null!);

        Assert.Equal(EnterpriseRoomMaterialRemediation.InferMaterialClass("Concrete C30"), blank.MaterialClass);
        // Only Concrete C30 has a blank class; Steel S355 already has Metal, so the material plan
        // holds one row.
        Assert.Single(materials.Rows);
        // ModelJson starts ROOM_UPPER_OFFSET at 1500. The value written by the plan is compared to
        // 9.8425 at six decimal places.
        Assert.Equal(9.8425, room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)!.AsDouble(), 6);
    }

    [Fact]
    public void Stage_gate_profiles_count_the_remediation_capable_engines_of_their_waves()
    {
        // Uses the static catalogs only, with no model. The capable > 0 check stops the
        // remediable_count comparison from passing as 0 equals 0. The integrity audit must list no
        // missing collector bindings.
        var profile = (Dictionary<string, object?>)EnterpriseStudio.BuildPresetProfiles()["LOD500"]!;
        var capable = Enterprise75Catalog.Engines().Count(e => e["supports_remediation"] is true);

        Assert.Equal(75, Convert.ToInt32(profile["engine_count"]));
        Assert.Equal(capable, Convert.ToInt32(profile["remediable_count"]));
        Assert.True(capable > 0);
        Assert.Empty((System.Collections.IEnumerable)EnterpriseAuditService.AuditCatalogIntegrity()["missing_collector_bindings"]!);
    }

    [Fact]
    public void Each_profile_the_page_offers_runs_its_engines()
    {
        var m = Build();
        // Scrapes the profile ids from the run_bep_profile calls in the rendered page. Requiring
        // SUSTAINABILITY_ESG keeps the loop from passing on an empty list.
        var offered = System.Text.RegularExpressions.Regex.Matches(m.Studio.RenderInitialHtml(m.Ctx), "triggerRevitAction\\('run_bep_profile','','([A-Z0-9_]+)'\\)").Select(x => x.Groups[1].Value).ToList();
        Assert.Contains("SUSTAINABILITY_ESG", offered);

        foreach (var id in offered)
        {
            var reply = Run(m, "run_bep_profile", new() { ["ids"] = "", ["extra"] = id });

            Assert.True(reply.GetProperty("ok").GetBoolean(), id + ": " + reply.GetProperty("message").GetString());
            var engines = (List<string>)((Dictionary<string, object?>)EnterpriseStudio.BuildPresetProfiles()[id]!)["engine_ids"]!;
            Assert.NotEmpty(engines);
            // The session keeps engine ids from earlier iterations. So the check is that the
            // profile's non-heavy engines are a subset of all executed ids, not equal to them.
            Assert.Subset(m.Session.ExecutedEngineIds, engines.Where(e => !EnterpriseSuiteCatalog.IsHeavySheetViewportEngine(e)).ToHashSet());
        }
    }

    [Fact]
    public void Dry_run_of_the_visibility_engine_plans_the_view_hiding_walls()
    {
        var m = Build();
        var walls = Category.GetCategory(m.Doc, BuiltInCategory.OST_Walls)!.Id;
        ViewPlan plan;
        using (var t = new Transaction(m.Doc, "hide walls"))
        {
            t.Start();
            plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan", new FilteredElementCollector(m.Doc).OfClass(typeof(Level)).First().Id);
            // Hiding walls in the only plan view gives the visibility audit exactly one view to
            // report.
            plan.SetCategoryHidden(walls, true);
            t.Commit();
        }

        var reply = Run(m, "dryrun_engine", new() { ["ids"] = "", ["extra"] = "category_visibility_audit" });

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        var step = reply.GetProperty("dry_run_steps")[0];
        Assert.Equal(1, step.GetProperty("count").GetInt32());
        // With one target, sample_ids is just that view's id as a string. The last check shows the
        // dry run left walls hidden.
        Assert.Equal(plan.Id.Value.ToString(), step.GetProperty("sample_ids").GetString());
        Assert.True(plan.GetCategoryHidden(walls));
    }

    [Fact]
    public void Engines_are_scored_by_the_score_they_report()
    {
        var m = Build();
        // Each engine reports its score under its own key in raw_report. The reply's score is that
        // value rounded to one decimal with Math.Round, which rounds midpoints to even, so 87.25
        // becomes 87.2.
        foreach (var (engine, key) in new[] { ("offline_qc_rules", "qc_score"), ("master_bim_coordinator", "master_score"), ("parameter_matrix_audit", "completeness_score") })
        {
            var reply = Run(m, "run_engine", new() { ["ids"] = "", ["extra"] = engine });

            var raw = (IDictionary<string, object>)m.Session.Results[engine]["raw_report"];
            Assert.Equal(Math.Round(Convert.ToDouble(raw[key]), 1), reply.GetProperty("score").GetDouble());
        }
    }

    [Fact]
    public void Fire_compartment_audit_reads_a_rating_in_hours_as_minutes()
    {
        // A one-wall model whose FIRE_RATING is given as text in hours.
        var m = Build("""
        { "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ], "grids": [ { "name": "A", "start": [0, 0], "end": [0, 9000] } ],
          "wall_types": [ { "id": "WT", "name": "Fire Wall 200" } ],
          "walls": [ { "type": "WT", "level": "L1", "start": [0, 0], "end": [6000, 0], "height": 3000, "parameters": { "FIRE_RATING": "2 hr" } } ] }
        """);

        Run(m, "run_engine", new() { ["ids"] = "", ["extra"] = "fire_damper_smoke_compartment_audit" });

        var raw = (IDictionary<string, object>)m.Session.Results["fire_damper_smoke_compartment_audit"]["raw_report"];
        var wallRow = ((System.Collections.IEnumerable)raw["records"]).Cast<IDictionary<string, object?>>().Single();
        // "2 hr" is converted as 2 × 60 = 120 minutes in fire_rating_min.
        Assert.Equal(120.0, Convert.ToDouble(wallRow["fire_rating_min"]));
    }

    [Fact]
    public void Batch_run_keeps_the_audit_history_while_the_history_file_is_locked()
    {
        var m = Build();
        // The history path is derived from the document title. The two unlocked runs create the
        // file, which FileMode.Open below needs, and leave two entries in it.
        var history = EnterpriseSuiteCatalog.DefaultPersistentHistoryPath(m.Doc.Title);
        var batch = new Dictionary<string, object> { ["ids"] = "", ["extra"] = "datum_alignment_audit" };
        Run(m, "run_batch_engines", batch);
        Run(m, "run_batch_engines", batch);

        // FileShare.None blocks the third run from using the file. That run must still reply
        // without throwing, and the history keeps only the two earlier entries.
        using (new FileStream(history, FileMode.Open, FileAccess.Read, FileShare.None))
            Run(m, "run_batch_engines", batch);

        Assert.Equal(2, EnterpriseSuiteCatalog.LoadAuditHistory(history).Count);
    }

    [Fact]
    public void Unknown_actions_and_profiles_answer_with_an_error()
    {
        var m = Build();

        // An unknown action, an unknown profile and focus with empty ids each reply ok false, and
        // none of them runs an engine.
        Assert.False(Run(m, "no_such_action", new()).GetProperty("ok").GetBoolean());
        Assert.False(Run(m, "run_bep_profile", new() { ["extra"] = "LOD999" }).GetProperty("ok").GetBoolean());
        Assert.False(Run(m, "focus", new() { ["ids"] = "" }).GetProperty("ok").GetBoolean());
        Assert.Empty(m.Session.ExecutedEngineIds);
    }

    [Fact]
    public void Room_sync_fix_copies_the_missing_finishes_from_a_finished_room()
    {
        // Both rooms are named Office. Room 101 has all four finishes and room 102 only the floor
        // finish.
        var doc = ModelFile.Read(new Application(), """
        { "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ],
          "rooms": [ { "id": "R1", "level": "L1", "name": "Office", "number": "101", "point": [1000, 1000], "outline": [[0, 0], [3000, 0], [3000, 3000], [0, 3000]],
                       "parameters": { "ROOM_FINISH_FLOOR": "Carpet", "ROOM_FINISH_WALL": "Paint", "ROOM_FINISH_BASE": "Vinyl", "ROOM_FINISH_CEILING": "ACT" } },
                     { "id": "R2", "level": "L1", "name": "Office", "number": "102", "point": [4000, 1000], "outline": [[3000, 0], [6000, 0], [6000, 3000], [3000, 3000]],
                       "parameters": { "ROOM_FINISH_FLOOR": "Carpet" } } ] }
        """);
        var target = new FilteredElementCollector(doc).OfClass(typeof(Room)).Cast<Room>().Single(r => r.Number == "102");

        // The plan runs with no selection list and must write the wall and ceiling finishes that
        // 102 lacked.
        EnterpriseRemediationRouter.Prepare(doc, "room_sync_planner").Execute(null!);

        Assert.Equal("Paint", target.get_Parameter(BuiltInParameter.ROOM_FINISH_WALL)!.AsString());
        Assert.Equal("ACT", target.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING)!.AsString());
    }

    [Fact]
    public void Acoustic_ceiling_fix_plans_every_flagged_room_past_the_display_cap()
    {
        // Builds 55 rooms, each 3000 wide at 4000 spacing, with its point 1000 inside. For i = 2
        // the outline spans 8000 to 11000 and the point sits at 9000. The $$ raw strings keep JSON
        // braces literal and interpolate with double braces.
        var rooms = string.Join(",", Enumerable.Range(0, 55).Select(i => $$"""{ "level": "L1", "name": "Room", "number": "{{i}}", "point": [{{i * 4000 + 1000}}, 1000], "outline": [[{{i * 4000}}, 0], [{{i * 4000 + 3000}}, 0], [{{i * 4000 + 3000}}, 3000], [{{i * 4000}}, 3000]] }"""));
        var doc = ModelFile.Read(new Application(), $$"""{ "levels": [ { "id": "L1", "name": "Level 1", "elevation": 0 } ], "rooms": [ {{rooms}} ] }""");

        var plan = EnterpriseRemediationRouter.Prepare(doc, "room_acoustics_rt60_sabine_audit");

        // The plan lists all 55 rooms, not only as many as the page displays.
        Assert.Equal(55, plan.Rows.Count);
    }
}
