/*
 * Tests the viewport line tool on two sheets, each holding one floor-plan viewport. The second
 * sheet's viewport sits driftMm to the right, and only its view is cropped. Studio actions
 * (audit_all_sheets, align_drift, apply_lines) are driven through ExecuteStudioAction. Pure checks
 * go to ViewportLineAudit and ViewportLineService. align_drift refuses to act until
 * audit_all_sheets has run on the same studio.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ViewportLine;

namespace Veltavex.Tests;

public class ViewportLineTests
{
    /// <summary>
    /// One millimetre in feet, since there are 304.8 mm per foot. Sheet positions are in feet.
    /// </summary>
    private const double Mm = 1.0 / 304.8;

    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public ViewSheet Sheet1 = null!, Sheet2 = null!;
        public Viewport Vp1 = null!, Vp2 = null!;
        public ViewPlan Plan2 = null!;
        public Element Crop2 = null!;
    }

    // Two sheets, each with one floor-plan viewport; the second sits 20 mm right of the first and
    // its view is cropped (Crop2: the crop boundary the tool finds in it). The first sheet is the active view.
    private static Model Build(double driftMm = 20.0)
    {
        var m = new Model();
        var app = new Application();
        m.Doc = app.NewProjectDocument("Viewport Line Sample");
        using (var t = new Transaction(m.Doc, "setup"))
        {
            t.Start();
            var level = Level.Create(m.Doc, 0.0);
            var plan1 = new ViewPlan(m.Doc, ViewType.FloorPlan, "L1 Plan", level.Id);
            m.Plan2 = new ViewPlan(m.Doc, ViewType.FloorPlan, "L2 Plan", level.Id);
            m.Sheet1 = new ViewSheet(m.Doc, "A101", "Level 1");
            m.Sheet2 = new ViewSheet(m.Doc, "A102", "Level 2");
            m.Vp1 = Viewport.Create(m.Doc, m.Sheet1.Id, plan1.Id, new XYZ(1.0, 0.8, 0));
            // Both viewports have Y = 0.8 ft; the second is shifted in X only, by driftMm × Mm
            // feet.
            m.Vp2 = Viewport.Create(m.Doc, m.Sheet2.Id, m.Plan2.Id, new XYZ(1.0 + driftMm * Mm, 0.8, 0));
            // Only Plan2 has an active crop, so only it has a crop boundary. The plan on the first
            // sheet has none.
            m.Plan2.CropBoxActive = true;
            // Creates a pattern named "Dash" that apply_lines can find by its pattern_name.
            new LinePatternElement(m.Doc, "Dash");
            t.Commit();
        }
        m.Crop2 = m.Doc.GetElement(ViewportLineService.FindCropBoundaryId(m.Doc, m.Plan2))!;
        // The active sheet is the drift reference, so Sheet1's viewport stays put and Sheet2's
        // moves.
        m.Doc.ActiveView = m.Sheet1;
        var uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) };
        m.Ctx = new ToolLaunchContext(uiApp);
        return m;
    }

    /// <summary>
    /// A null payload is sent as an empty dictionary.
    /// </summary>
    private static JsonElement Run(ViewportLineStudio studio, Model m, string action, Dictionary<string, object> payload = null)
        => JsonDocument.Parse(studio.ExecuteStudioAction(m.Ctx, action, payload ?? new Dictionary<string, object>())).RootElement;

    [Fact]
    public void Align_drift_moves_the_drifted_plan_viewport_onto_the_reference_sheet_position()
    {
        var m = Build();
        var studio = new ViewportLineStudio();

        Assert.True(Run(studio, m, "audit_all_sheets").GetProperty("ok").GetBoolean());
        var reply = Run(studio, m, "align_drift");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // After alignment both box centres match to nine decimal places.
        Assert.Equal(m.Vp1.GetBoxCenter().X, m.Vp2.GetBoxCenter().X, 9);
        Assert.Equal(m.Vp1.GetBoxCenter().Y, m.Vp2.GetBoxCenter().Y, 9);
    }

    [Fact]
    public void A_drift_tolerance_typed_with_a_decimal_comma_still_flags_and_aligns_the_drift()
    {
        var m = Build();
        var studio = new ViewportLineStudio();

        // "2,5" is read as a 2.5 mm tolerance, and the 20 mm drift is still flagged and aligned.
        Run(studio, m, "audit_all_sheets", new Dictionary<string, object> { ["drift_tolerance_mm"] = "2,5" });
        Run(studio, m, "align_drift");

        Assert.Equal(m.Vp1.GetBoxCenter().X, m.Vp2.GetBoxCenter().X, 9);
    }

    [Fact]
    public void Apply_lines_overrides_the_crop_boundary_of_every_viewport_in_scope()
    {
        var m = Build();
        var studio = new ViewportLineStudio();

        var reply = Run(studio, m, "apply_lines", new Dictionary<string, object>
        {
            ["scope"] = "all_sheets", ["pattern_name"] = "Dash", ["line_weight"] = "5", ["color_hex"] = "#1763AB",
        });

        // The override is read on Plan2 for its crop boundary element, not on the viewport.
        var ogs = m.Plan2.GetElementOverrides(m.Crop2.Id);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(5, ogs.ProjectionLineWeight);
        Assert.Equal("Dash", m.Doc.GetElement(ogs.ProjectionLinePatternId)?.Name);
        // The red and blue bytes come from "#1763AB" (0x17 and 0xAB).
        Assert.Equal((byte)0x17, ogs.ProjectionLineColor.Red);
        Assert.Equal((byte)0xAB, ogs.ProjectionLineColor.Blue);
    }

    [Fact]
    public void Boundary_style_skips_pinned_viewports_and_views_without_a_crop_boundary()
    {
        var m = Build();
        using (var t = new Transaction(m.Doc, "pin")) { t.Start(); m.Vp2.Pinned = true; t.Commit(); }

        // Traced: Vp1's view has no crop boundary, so it is skipped. Vp2 is pinned and counts as
        // locked. That leaves nothing updated.
        var summary = ViewportLineService.ApplyViewportBoundaryStyle(m.Doc, new[] { m.Vp1, m.Vp2 }, LinePatternElement.GetSolidPatternId(), 3, new Color(0, 0, 0));

        Assert.Equal(2, summary.Total);
        Assert.Equal(0, summary.Updated);
        Assert.Equal(1, summary.SkippedLocked);
        Assert.Equal(1, summary.SkippedNoCropElement);
        // A line weight of -1 shows that no override was written on the pinned viewport's
        // boundary.
        Assert.Equal(-1, m.Plan2.GetElementOverrides(m.Crop2.Id).ProjectionLineWeight);
    }

    [Fact]
    public void Actions_that_need_audited_rows_refuse_the_lazy_sheet_catalog()
    {
        var m = Build();
        var studio = new ViewportLineStudio();
        var before = m.Vp2.GetBoxCenter().X;

        // Without a prior audit there are no audited rows, so the action fails and the viewport
        // does not move.
        var reply = Run(studio, m, "align_drift");

        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(before, m.Vp2.GetBoxCenter().X);
    }

    [Fact]
    public void Drift_within_tolerance_is_not_flagged_and_the_active_sheet_is_the_reference()
    {
        // A 2 mm drift is below the 2.5 mm tolerance.
        var m = Build(driftMm: 2.0);
        var report = ViewportLineService.AuditProjectSheetsAndViewports(m.Doc, 2.5);
        Assert.Equal(0, ViewportLineService.GetInt(report, "drifted_viewport_count", -1));

        // Making Sheet2 active makes it the reference. With a 1.0 mm tolerance, Vp1 is flagged at
        // dx = 1.0 − (1.0 + 2 mm) = −2 mm.
        m.Doc.ActiveView = m.Sheet2;
        var wide = ViewportLineService.AuditProjectSheetsAndViewports(m.Doc, 1.0);
        Assert.Equal(m.Sheet2.Id.Value, ViewportLineService.GetLong(wide, "reference_sheet_id", 0));
        var row = Assert.Single((List<Dictionary<string, object>>)wide["drifted_viewports"]);
        Assert.Equal(m.Vp1.Id.Value, row["viewport_id"]);
        Assert.Equal(-2.0, (double)row["dx_mm"], 6);
    }

    [Fact]
    public void Audit_flags_empty_sheets_overlaps_and_mixed_scales()
    {
        ViewportAuditInput Vp(long id, double minX, double maxX, int scale) => new()
        {
            ViewportId = id, ViewType = "Section", Scale = scale, MinXFt = minX, MaxXFt = maxX, MinYFt = 0, MaxYFt = 1,
        };
        var sheets = new[]
        {
            new SheetAuditInput { SheetId = 1, SheetNumber = "A1", SheetName = "Same", Viewports = { Vp(10, 0, 1, 50), Vp(11, 0.5, 2, 100) } },
            new SheetAuditInput { SheetId = 2, SheetNumber = "A2", SheetName = "Same", Viewports = { Vp(20, 0, 1, 50), Vp(21, 1, 2, 50) } },
            new SheetAuditInput { SheetId = 3, SheetNumber = "A3", SheetName = "Empty" },
        };

        var result = ViewportLineAudit.AuditSheets(sheets, 2.5, null);

        Assert.Equal(1, result.EmptySheetCount);
        Assert.Equal(1, result.OverlapSheetCount); // touching boxes on A2 do not overlap
        Assert.Equal(1, result.MixedScaleSheetCount);
        // Two sheets share the name "Same", and each is counted as a duplicate.
        Assert.Equal(2, result.DuplicateNameCount);
        Assert.Equal(0, result.DriftedViewportCount);
        Assert.True(result.HealthScore < 100);
    }

    [Theory]
    [InlineData("#1763AB", true, 0x17, 0x63, 0xAB)]
    [InlineData("200, 30, 30", true, 200, 30, 30)]
    [InlineData("256,0,0", false, 0, 0, 0)]
    [InlineData("10,20", false, 0, 0, 0)]
    [InlineData("#12345", false, 0, 0, 0)]
    public void Rgb_text_accepts_hex_or_three_parts_in_range(string text, bool ok, int r, int g, int b)
    {
        Assert.Equal(ok, ViewportLineAudit.TryParseRgbText(text, out var rgb));
        Assert.Equal(((byte)r, (byte)g, (byte)b), (rgb.r, rgb.g, rgb.b));
    }

    [Fact]
    public void Align_targets_follow_the_mode_and_locked_rows_are_skipped_in_the_dry_run()
    {
        var row = new Dictionary<string, object>
        {
            ["viewport_id"] = 7L, ["center_x_ft"] = 1.0, ["center_y_ft"] = 2.0,
            ["target_center_x_ft"] = 1.5, ["target_center_y_ft"] = 2.5 + 1.2 * Mm, ["is_locked"] = false,
        };
        // Mode "x" takes the target X and keeps the current Y.
        Assert.Equal((1.5, 2.0), ViewportLineAudit.ComputeAlignTarget(row, "x", 5));
        // Grid mode snaps both coordinates to multiples of the 5 mm step, so each remainder in mm
        // is zero.
        var (gx, gy) = ViewportLineAudit.ComputeAlignTarget(row, "grid", 5);
        Assert.Equal(0.0, Math.IEEERemainder(gy / Mm, 5.0), 6);
        Assert.Equal(0.0, Math.IEEERemainder(gx / Mm, 5.0), 6);

        var locked = new Dictionary<string, object>(row) { ["is_locked"] = true };
        // The locked copy is skipped and counted; only the unlocked row is planned.
        var plan = ViewportLineAudit.BuildAlignDryRunPlan(new[] { row, locked }, "center", 5, 2.5, "en");
        Assert.Equal(1, plan["planned_count"]);
        Assert.Equal(1, plan["skipped_locked_count"]);
    }

    [Theory]
    [InlineData("all", "all_sheets")]
    [InlineData("Active", "active_sheet")]
    [InlineData("selection", "selected")]
    [InlineData("weird", "weird")]
    public void Scope_aliases_fold_to_the_three_scopes(string raw, string expected)
        => Assert.Equal(expected, ViewportLineAudit.NormalizeScopeAlias(raw));
}
