/*
 * Tests the underlay prep tool against a document with two levels, three plan views (one governed
 * by a view template), a template view and a drafting view. Studio actions are called through
 * ExecuteStudioAction, and their JSON replies are checked. Audit, dry-run naming, HTML rendering
 * and vertical bounds are checked through UnderlayViewPrepService and UnderlayViewPrepRules
 * directly. An underlay counts as cleared when the bottom-underlay parameter reads
 * InvalidElementId.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.UnderlayViewPrep;

namespace Veltavex.Tests;

public class UnderlayViewPrepTests
{
    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public Level Ground = null!, First = null!;
        public ViewPlan Clean = null!, WithUnderlay = null!, Locked = null!, Template = null!;
        public ViewDrafting Drafting = null!;
    }

    /// <summary>
    /// Points the view's bottom underlay at the given level through VIEW_UNDERLAY_BOTTOM_ID.
    /// </summary>
    private static void SetUnderlay(View v, Level level) => v.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)!.Set(level.Id);

    private static ElementId Underlay(View v) => v.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)!.AsElementId();

    // Ground and first floor plans; two first-floor plans show the ground floor as underlay, one of
    // them through a plan template (a template controls its underlay parameter).
    private static Model Build()
    {
        var m = new Model();
        var app = new Application();
        m.Doc = app.NewProjectDocument("Underlay Sample");
        using (var t = new Transaction(m.Doc, "setup"))
        {
            t.Start();
            m.Ground = Level.Create(m.Doc, 0.0);
            // The first floor sits 10 feet up, so the bounds test can add view range offsets to a
            // known elevation.
            m.First = Level.Create(m.Doc, 10.0);
            m.Clean = new ViewPlan(m.Doc, ViewType.FloorPlan, "L0 Plan", m.Ground.Id);
            m.WithUnderlay = new ViewPlan(m.Doc, ViewType.FloorPlan, "L1 Plan", m.First.Id);
            m.Locked = new ViewPlan(m.Doc, ViewType.FloorPlan, "L1 Print", m.First.Id);
            m.Template = new ViewPlan(m.Doc, ViewType.FloorPlan, "Print Template", m.First.Id) { IsTemplate = true };
            SetUnderlay(m.WithUnderlay, m.Ground);
            SetUnderlay(m.Locked, m.Ground);
            // Locked shows an underlay that its template also governs, so clearing it in place has
            // to be refused unless the template is detached.
            m.Locked.ViewTemplateId = m.Template.Id;
            // The drafting view has no level or view range, which makes it the zero case for
            // vertical bounds.
            m.Drafting = new ViewDrafting(m.Doc, "Notes");
            t.Commit();
        }
        m.Doc.ActiveView = m.Clean;
        var uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) };
        m.Ctx = new ToolLaunchContext(uiApp);
        return m;
    }

    /// <summary>
    /// Unlike the naming tests, this helper does not assert "ok", so tests can check refusals.
    /// </summary>
    private static JsonElement Run(UnderlayViewPrepStudio studio, Model m, string action, Dictionary<string, object?> payload)
        => JsonDocument.Parse(studio.ExecuteStudioAction(m.Ctx, action, payload)).RootElement;

    [Fact]
    public void Create_working_views_names_the_copy_as_the_dry_run_proposed_and_clears_its_underlay()
    {
        var m = Build();
        var ids = new List<long> { m.WithUnderlay.Id.Value };
        var audit = UnderlayViewPrepService.AuditPlanViews(m.Doc);
        var views = ((IEnumerable<IDictionary<string, object?>>)audit["views"]).ToList();
        // Builds the same dry-run plan the tool would, using every view name in the document and
        // no options, to learn the name the copy should get.
        var plan = UnderlayViewPrepRules.BuildDryRunPlan(views, ids, UnderlayViewPrepService.CollectAllViewNames(m.Doc), new Dictionary<string, object?>());
        var proposed = (string)((List<Dictionary<string, object?>>)plan["operations"])[0]["proposed_name"]!;

        // Row ids go in as one comma-separated string.
        var reply = Run(new UnderlayViewPrepStudio(), m, "create_working_views", new() { ["selected_row_ids"] = ids[0].ToString() });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Single() also proves that exactly one plan carries the proposed name.
        var copy = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => v.Name == proposed);
        Assert.Equal(ElementId.InvalidElementId, Underlay(copy));
        // The source view keeps its underlay; only the new copy is cleared.
        Assert.Equal(m.Ground.Id, Underlay(m.WithUnderlay));
    }

    [Fact]
    public void Clear_underlay_clears_in_place_and_skips_template_locked_views_unless_detaching()
    {
        var m = Build();
        var studio = new UnderlayViewPrepStudio();
        var both = string.Join(",", m.WithUnderlay.Id.Value, m.Locked.Id.Value);

        var reply = Run(studio, m, "clear_underlay", new() { ["selected_row_ids"] = both });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(ElementId.InvalidElementId, Underlay(m.WithUnderlay));
        // Both views are selected, but the template-governed view is skipped and keeps its
        // underlay.
        Assert.Equal(m.Ground.Id, Underlay(m.Locked));

        Run(studio, m, "clear_underlay", new() { ["selected_row_ids"] = both, ["detach_template"] = true });
        Assert.Equal(ElementId.InvalidElementId, Underlay(m.Locked));
        // With detach_template the view loses its template and its underlay is cleared.
        Assert.Equal(ElementId.InvalidElementId, m.Locked.ViewTemplateId);
    }

    [Fact]
    public void Audit_counts_active_and_template_locked_underlays_and_flags_their_views()
    {
        var m = Build();

        var audit = UnderlayViewPrepService.AuditPlanViews(m.Doc, null, false, true, out var rows);

        Assert.Equal(3, audit["total_views"]); // the template is not audited
        Assert.Equal(2, audit["underlay_active_count"]);
        Assert.Equal(1, audit["template_locked_count"]);
        // The ids are sorted before comparing, so the order of flagged_view_ids does not matter.
        Assert.Equal(new List<long> { m.WithUnderlay.Id.Value, m.Locked.Id.Value }, ((List<long>)audit["flagged_view_ids"]).OrderBy(x => x));
        Assert.True(rows.Single(r => r.ViewId == m.Locked.Id.Value).TemplateLocksUnderlay);
        Assert.False(rows.Single(r => r.ViewId == m.Clean.Id.Value).HasActiveUnderlay);
    }

    [Fact]
    public void Table_rows_give_the_page_script_the_status_in_the_fourth_cell_and_the_sheet_in_the_ninth()
    {
        var m = Build();
        var audit = UnderlayViewPrepService.AuditPlanViews(m.Doc, null, false, true, out _);

        var html = UnderlayViewPrepService.RenderUnderlayPrepHtmlReport(audit, lang: "en");

        // Captures the inner HTML of the row whose data-id is this view's id. The lazy (.*?) stops
        // at the first closing </tr>.
        var row = System.Text.RegularExpressions.Regex.Match(html, "<tr class='exec-row' data-id='" + m.WithUnderlay.Id.Value + "'>(.*?)</tr>").Groups[1].Value;
        var cells = System.Text.RegularExpressions.Regex.Matches(row, "<td>(.*?)</td>").Select(c => c.Groups[1].Value).ToList();
        Assert.DoesNotContain("prm-row-chk", row); // the script adds the checkbox
        Assert.Contains("warning", cells[3]);
        Assert.Equal("Unplaced", cells[8]);
        // Skips three cells and captures the fourth for the locked view, which must start with
        // "critical".
        var locked = System.Text.RegularExpressions.Regex.Match(html, "<tr class='exec-row' data-id='" + m.Locked.Id.Value + "'>(?:<td>.*?</td>){3}<td>(.*?)</td>").Groups[1].Value;
        Assert.StartsWith("critical", locked); // the script's Template-Locked filter
    }

    [Fact]
    public void Apply_crop_options_sets_crop_box_and_annotation_crop_on_the_checked_plans()
    {
        var m = Build();

        Run(new UnderlayViewPrepStudio(), m, "apply_crop_options", new()
        {
            ["selected_row_ids"] = m.Clean.Id.Value.ToString(), ["crop_enabled"] = true, ["crop_visible"] = false, ["annotation_crop"] = true,
        });

        Assert.True(m.Clean.CropBoxActive);
        Assert.False(m.Clean.CropBoxVisible);
        Assert.Equal(1, m.Clean.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)!.AsInteger());
        // Only the checked plan is changed; the other plan's crop stays off.
        Assert.False(m.WithUnderlay.CropBoxActive);
    }

    [Fact]
    public void Confirming_without_a_dry_run_changes_nothing()
    {
        var m = Build();

        var reply = Run(new UnderlayViewPrepStudio(), m, "confirm_dryrun", new());

        // confirm_dryrun on a new studio with no dry run returns ok=false rather than throwing,
        // and no underlay is touched.
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(m.Ground.Id, Underlay(m.WithUnderlay));
    }

    [Fact]
    public void Vertical_bounds_come_from_the_plan_view_range_above_its_level()
    {
        var m = Build();

        var b = UnderlayViewPrepService.ResolveViewVerticalBoundsFt(m.Doc, m.WithUnderlay);
        var range = m.WithUnderlay.GetViewRange();

        // Bottom elevation is the level's 10 ft plus the bottom clip offset. The top is derived
        // the same way from the top clip offset.
        Assert.Equal(10.0 + range.GetOffset(PlanViewPlane.BottomClipPlane), b.BottomEleFt, 9);
        Assert.Equal(10.0 + range.GetOffset(PlanViewPlane.TopClipPlane), b.TopEleFt, 9);
        Assert.Equal(b.TopEleFt - b.BottomEleFt, b.HeightFeet, 9);
        // A drafting view has no view range and yields a top elevation of 0.
        Assert.Equal(0.0, UnderlayViewPrepService.ResolveViewVerticalBoundsFt(m.Doc, m.Drafting).TopEleFt);
    }
}
