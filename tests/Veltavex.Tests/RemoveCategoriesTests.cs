/*
 * Checks the remove-categories studio's hide, unhide, dry-run, confirm and undo/redo actions on a
 * new project that has an active floor plan and a plan template. Build creates a level and both
 * views in one transaction, looks up the walls and furniture category ids, and makes the plan
 * active, because every request uses the "active_view" scope. Each test creates its own studio and
 * sends all of its actions to that instance, so a dry run or history kept by one action is there
 * for the next. Results are read back through GetCategoryHidden on the plan.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.RemoveCategories;

namespace Veltavex.Tests;

public class RemoveCategoriesTests
{
    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public ViewPlan Plan = null!, Template = null!;
        public ElementId Walls = null!, Furniture = null!;
    }

    // A floor plan (active) and a plan template; the walls and furniture categories exist.
    private static Model Build()
    {
        var m = new Model();
        var app = new Application();
        m.Doc = app.NewProjectDocument("Categories Sample");
        using (var t = new Transaction(m.Doc, "setup"))
        {
            t.Start();
            // A level at elevation 0 gives both plan views something to be associated with.
            var level = Level.Create(m.Doc, 0.0);
            m.Plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "L0 Plan", level.Id);
            // IsTemplate makes this second floor plan a view template rather than an ordinary
            // view.
            m.Template = new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan Template", level.Id) { IsTemplate = true };
            t.Commit();
        }
        // Walls and furniture are built-in categories, so their ids can be looked up once the
        // setup transaction is committed.
        m.Walls = Category.GetCategory(m.Doc, BuiltInCategory.OST_Walls).Id;
        m.Furniture = Category.GetCategory(m.Doc, BuiltInCategory.OST_Furniture).Id;
        // The tests target "active_view", so the plan must be active before the studio runs.
        m.Doc.ActiveView = m.Plan;
        var uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) };
        m.Ctx = new ToolLaunchContext(uiApp);
        return m;
    }

    private static JsonElement Run(RemoveCategoriesStudio studio, Model m, string action, Dictionary<string, object?> payload)
        => JsonDocument.Parse(studio.ExecuteStudioAction(m.Ctx, action, payload)).RootElement;

    [Fact]
    public void Hide_categories_hides_the_checked_categories_in_the_active_view_and_undo_redo_replay_it()
    {
        var m = Build();
        var studio = new RemoveCategoriesStudio();
        // category_ids is the category id as a string; only walls are checked.
        var payload = new Dictionary<string, object?> { ["category_ids"] = m.Walls.Value.ToString(), ["target_scope"] = "active_view" };

        Assert.True(Run(studio, m, "hide_categories", payload).GetProperty("ok").GetBoolean());
        Assert.True(m.Plan.GetCategoryHidden(m.Walls));
        // Furniture stays visible, so only the checked category changes.
        Assert.False(m.Plan.GetCategoryHidden(m.Furniture));

        // Undo and redo go to the same studio that ran the hide; undo must show the walls again
        // and redo hide them again.
        Run(studio, m, "undo", new());
        Assert.False(m.Plan.GetCategoryHidden(m.Walls));
        Run(studio, m, "redo", new());
        Assert.True(m.Plan.GetCategoryHidden(m.Walls));
    }

    [Fact]
    public void A_dry_run_changes_nothing_until_it_is_confirmed()
    {
        var m = Build();
        var studio = new RemoveCategoriesStudio();
        var payload = new Dictionary<string, object?> { ["category_ids"] = m.Furniture.Value.ToString(), ["target_scope"] = "active_view" };

        // The dry run alone must leave furniture visible.
        Assert.True(Run(studio, m, "dryrun", payload).GetProperty("ok").GetBoolean());
        Assert.False(m.Plan.GetCategoryHidden(m.Furniture));

        // confirm_dryrun carries no payload; it applies what the earlier dry run on this studio
        // prepared.
        Run(studio, m, "confirm_dryrun", new());
        Assert.True(m.Plan.GetCategoryHidden(m.Furniture));
    }

    [Fact]
    public void Unhide_restores_visibility_and_an_empty_category_check_is_refused()
    {
        var m = Build();
        // Walls are hidden directly first, so the unhide further down has something to restore.
        using (var t = new Transaction(m.Doc, "hide")) { t.Start(); m.Plan.SetCategoryHidden(m.Walls, true); t.Commit(); }
        var studio = new RemoveCategoriesStudio();

        // "__NONE__" is the nothing-checked token, so the request is refused.
        var refused = Run(studio, m, "hide_categories", new() { ["category_ids"] = "__NONE__", ["target_scope"] = "active_view" });
        Assert.False(refused.GetProperty("ok").GetBoolean());

        Run(studio, m, "unhide_categories", new() { ["category_ids"] = m.Walls.Value.ToString(), ["target_scope"] = "active_view" });
        Assert.False(m.Plan.GetCategoryHidden(m.Walls));
    }

    [Fact]
    public void A_dry_run_in_reset_mode_unhides_the_checked_category_when_confirmed()
    {
        var m = Build();
        using (var t = new Transaction(m.Doc, "hide")) { t.Start(); m.Plan.SetCategoryHidden(m.Walls, true); t.Commit(); }
        var studio = new RemoveCategoriesStudio();

        // The preview is made in "reset" visibility mode. apply_dryrun then carries no payload and
        // applies it, showing the walls hidden above again.
        Run(studio, m, "studio_preview", new() { ["category_ids"] = m.Walls.Value.ToString(), ["target_scope"] = "active_view", ["visibility_mode"] = "reset" });
        Run(studio, m, "apply_dryrun", new());

        Assert.False(m.Plan.GetCategoryHidden(m.Walls));
    }
}
