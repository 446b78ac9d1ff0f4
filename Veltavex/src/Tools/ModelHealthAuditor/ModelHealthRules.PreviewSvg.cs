/*
 * Renders warning previews as SVG markup and sorts warning records into remediation buckets and
 * spatial groups. RenderWarningPreviewSvg hands any projection mode starting with "heat" to
 * RenderWarningHeatmapSvg. Other modes draw a scene from BuildWarningPreviewScene, stacked as
 * grid, header, element shapes, conflict overlays, id pills and a scale bar.
 * ClassifyWarningRemediationCandidates buckets warnings by strategy or description text, and
 * PreviewWarningGroupRemediation turns those buckets into dry-run counts.
 * ClusterWarningsBySpatialHotzones groups warnings per level around running centroids, pads their
 * bounding boxes into section boxes and orders the resulting groups.
 */
using System.Globalization;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor;

public static partial class ModelHealthRules
{
    public static string RenderWarningHeatmapSvg(Dictionary<string, object?>? heatmap, int width = 460, int height = 192)
    {
        var h = heatmap ?? new Dictionary<string, object?>();
        // Zero falls back to the default before the minimum is applied, so 0 gives 460 while 100
        // or a negative width gives 240; height works the same way with 192 and 140.
        width = Math.Max(240, width == 0 ? 460 : width);
        height = Math.Max(140, height == 0 ? 192 : height);
        // Missing grid sizes default to 6 columns and 4 rows, and the grid never has fewer than 2
        // of either.
        int cols = Math.Max(2, (int)WN(WOr(WGet(h, "cols"), 6)));
        int rows = Math.Max(2, (int)WN(WOr(WGet(h, "rows"), 4)));
        // The canvas minus a 40 px horizontal and 38 px vertical margin is split evenly, e.g.
        // 460×192 with 6×4 cells gives cells 70 px wide and 38.5 px tall.
        double cellW = (width - 40) / (double)cols;
        double cellH = (height - 38) / (double)rows;
        var sb = new StringBuilder();
        // Every append uses the invariant culture so fractional coordinates always print with a
        // '.' decimal separator, whatever the machine locale.
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\" style=\"background:#F5F7FA;border:1px solid #C8D0DB;border-radius:6px;font-family:'Segoe UI',sans-serif;\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"22\" fill=\"#FFFFFF\" />");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"0\" y1=\"22\" x2=\"{width}\" y2=\"22\" stroke=\"#C8D0DB\" stroke-width=\"1\" />");
        // The 22 px white title strip sits above the cell area, which starts at y = 28.
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"8\" y=\"15\" font-size=\"10.5\" font-weight=\"bold\" fill=\"#20252B\">KAT UYARI YOĞUNLUK HARİTASI (HEATMAP)  |  {WXml(WOr(WGet(h, "level_name"), "Kat Planı"))}  |  Zirve Aks: {WXml(WOr(WGet(h, "peak_cell_id"), "-"))}</text>");
        foreach (var cell in WDList(WGet(h, "cells")))
        {
            // Cell origins are offset 28 px from the left and top and step by one cell size per
            // index, e.g. col_index 2 with 70 px cells gives x = 168.
            double x = WR(28 + WN(cell, "col_index") * cellW, 1);
            double y = WR(28 + WN(cell, "row_index") * cellH, 1);
            int count = (int)WN(cell, "warning_count");
            var ids = WIds(cell);
            // The rectangle is inset 1.5 px on each side and shrunk by 3, but never below 8 px.
            // Each cell must carry fill_hex, stroke_hex and text_hex keys, because the indexer
            // throws KeyNotFoundException otherwise. Only the first id from WIds is attached, or
            // an empty string when there is none.
            sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + 1.5}\" y=\"{y + 1.5}\" width=\"{Math.Max(8, cellW - 3)}\" height=\"{Math.Max(8, cellH - 3)}\" rx=\"3\" fill=\"{cell["fill_hex"]}\" stroke=\"{cell["stroke_hex"]}\" stroke-width=\"1.3\" data-element-id=\"{(ids.Count > 0 ? ids[0] : "")}\" />");
            // The warning count is appended only when positive, so a cell with 5 warnings shows
            // "<cell_id> (5)" in bold while an empty cell shows just its id in normal weight.
            string label = WS(cell, "cell_id") + (count > 0 ? $" ({count})" : "");
            // The label is centred horizontally and placed at 55% of the cell height.
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{WR(x + cellW * 0.5, 1)}\" y=\"{WR(y + cellH * 0.55, 1)}\" font-size=\"9.5\" font-weight=\"{(count > 0 ? "bold" : "normal")}\" text-anchor=\"middle\" fill=\"{cell["text_hex"]}\">{WXml(label)}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string RenderWarningPreviewSvg(Dictionary<string, object?>? warning, int width = 360, int height = 210, string projectionMode = "plan", IEnumerable<Dictionary<string, object?>>? levelWarnings = null)
    {
        var w = warning ?? new Dictionary<string, object?>();
        // A null mode is treated as empty, then trimmed and lower-cased, so "Heatmap", " heat "
        // and "HEAT_DENSITY" all take the heatmap path.
        if ((projectionMode ?? "").Trim().ToLowerInvariant().StartsWith("heat", StringComparison.Ordinal))
        {
            var scopeList = levelWarnings?.ToList();
            // Without level-wide warnings, the single warning alone feeds the density grid.
            if (scopeList == null || scopeList.Count == 0) scopeList = [w];
            // The heatmap is always built as 6 columns by 4 rows, and the level name falls back to
            // a fixed default when the warning has none.
            var heatmap = BuildLevelWarningDensityHeatmap(scopeList, WS(WOr(WGet(w, "level_name"), "01. Kat (+4.00m)")), 6, 4);
            return RenderWarningHeatmapSvg(heatmap, width, height);
        }
        // A null projection mode is passed on as "plan".
        var scene = BuildWarningPreviewScene(w, width, height, projectionMode ?? "plan", levelWarnings);
        // The canvas size comes from the scene, not from the width and height arguments. Unboxing
        // with (int) needs these entries to be boxed ints, otherwise it throws
        // InvalidCastException.
        int canvasWidth = (int)scene["canvas_width"]!;
        int canvasHeight = (int)scene["canvas_height"]!;
        var sb = new StringBuilder();
        // The embedded style gives hover feedback to element polygons and id pills. The doubled
        // braces are literal braces inside the interpolated string.
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {canvasWidth} {canvasHeight}\" width=\"{canvasWidth}\" height=\"{canvasHeight}\" style=\"background:{"#F5F7FA"};border:1px solid {"#C8D0DB"};border-radius:6px;font-family:'Segoe UI',sans-serif;\"><style>.svg-elem-poly {{ cursor: pointer; transition: stroke-width 0.15s ease, fill-opacity 0.15s ease; }}.svg-elem-poly:hover {{ stroke-width: 3.2px; fill-opacity: 0.92; }}.svg-id-pill {{ cursor: pointer; }}.svg-id-pill:hover rect {{ fill: #1763AB; }}.svg-id-pill:hover text {{ fill: #FFFFFF; }}</style>");
        // Grid lines are written first because SVG paints in document order, so the header and
        // shapes cover them.
        foreach (var gridLine in WDList(scene["grid_lines"]))
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{gridLine["x1"]}\" y1=\"{gridLine["y1"]}\" x2=\"{gridLine["x2"]}\" y2=\"{gridLine["y2"]}\" stroke=\"{"#E2E8F0"}\" stroke-width=\"1\" />");
        // The 24 px header band is drawn after the grid so grid lines do not show through the
        // title area.
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{canvasWidth}\" height=\"24\" fill=\"{"#FFFFFF"}\" />");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"0\" y1=\"24\" x2=\"{canvasWidth}\" y2=\"24\" stroke=\"{"#C8D0DB"}\" stroke-width=\"1\" />");
        string mode = WS(scene, "projection_mode");
        // Only the exact mode "iso" gets the isometric title; every other mode is labelled as a
        // plan preview.
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"8\" y=\"16\" font-size=\"10.5\" font-weight=\"bold\" fill=\"{"#20252B"}\">{WXml(mode == "iso" ? "3B İZOMETRİK" : "2B PLAN ÖNİZLEME")}  |  {WXml(scene["level_name"])}</text>");
        // The right-aligned hint ends 8 px from the right edge.
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{canvasWidth - 8}\" y=\"16\" font-size=\"9.5\" font-weight=\"bold\" text-anchor=\"end\" fill=\"{"#56616F"}\">{WXml(mode == "iso" ? "XYZ 30°" : "▲ K (+Y)")}</text>");
        var shapes = WDList(scene["element_shapes"]);
        foreach (var shape in shapes)
        {
            // PyText.Format uses the Python-style "{2:.0f}" spec, so the length in mm prints with
            // no decimals.
            string tip = PyText.Format("{0} — #{1} ({2:.0f} mm) | Tıkla: Revit'te Odakla", shape["label"], shape["element_id_text"], WN(shape, "length_mm"));
            sb.Append(CultureInfo.InvariantCulture, $"<polygon class=\"svg-elem-poly\" points=\"{SvgPoints(shape["points_2d"])}\" fill=\"{shape["fill_hex"]}\" stroke=\"{shape["stroke_hex"]}\" stroke-width=\"2\" data-element-id=\"{shape["element_id_text"]}\"><title>{WXml(tip)}</title></polygon>");
            var roofPts = WL(shape["roof_points_2d"]);
            var floorPts = WL(shape["points_2d"]);
            // A raised outline is drawn only when roof points exist. It is dashed and 45% opaque,
            // and matching vertices of the base and roof are joined. The pair count takes the
            // shorter list, so 4 base and 3 roof points give 3 edges without overrunning either
            // list.
            if (roofPts.Count > 0)
            {
                sb.Append(CultureInfo.InvariantCulture, $"<polygon class=\"svg-elem-poly\" points=\"{SvgPoints(shape["roof_points_2d"])}\" fill=\"{shape["fill_hex"]}\" fill-opacity=\"0.45\" stroke=\"{shape["stroke_hex"]}\" stroke-width=\"1.5\" stroke-dasharray=\"3,2\" data-element-id=\"{shape["element_id_text"]}\"><title>{WXml(tip)}</title></polygon>");
                int pairN = Math.Min(floorPts.Count, roofPts.Count);
                for (int i = 0; i < pairN; i++)
                {
                    var p0 = WL(floorPts[i]); var p1 = WL(roofPts[i]);
                    sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{p0[0]}\" y1=\"{p0[1]}\" x2=\"{p1[0]}\" y2=\"{p1[1]}\" stroke=\"{shape["stroke_hex"]}\" stroke-width=\"1\" />");
                }
            }
            // The label sits 6 px above the shape centre. pointer-events="none" keeps the text
            // from taking hover away from the polygon under it.
            var ctr = WL(shape["center_2d"]);
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{ctr[0]}\" y=\"{WN(ctr[1]) - 6}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"{shape["stroke_hex"]}\" pointer-events=\"none\">{WXml(shape["label"])}</text>");
        }
        // Overlays are appended after the shapes, so they paint on top of them.
        foreach (var overlay in WDList(scene["conflict_overlays"]))
        {
            string kind = WS(overlay, "kind");
            // OVERLAP_ZONE draws a dashed filled polygon, and the three line kinds draw a dashed
            // line between line_start and line_end. Any other kind still gets the marker and
            // callout below.
            if (kind == "OVERLAP_ZONE")
                sb.Append(CultureInfo.InvariantCulture, $"<polygon points=\"{SvgPoints(overlay["points_2d"])}\" fill=\"{overlay["fill_hex"]}\" fill-opacity=\"0.72\" stroke=\"{overlay["stroke_hex"]}\" stroke-width=\"2\" stroke-dasharray=\"4,2\" />");
            else if (kind is "OFF_AXIS_CALLOUT" or "GAP_VECTOR" or "CONFLICT_LINK")
            {
                var ls = WL(overlay["line_start"]);
                var le = WL(overlay["line_end"]);
                sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{ls[0]}\" y1=\"{ls[1]}\" x2=\"{le[0]}\" y2=\"{le[1]}\" stroke=\"{overlay["stroke_hex"]}\" stroke-width=\"2.2\" stroke-dasharray=\"5,3\" />");
            }
            // Every overlay, whatever its kind, gets a 5 px marker dot and a callout text.
            var oc = WL(overlay["center_2d"]);
            sb.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{oc[0]}\" cy=\"{oc[1]}\" r=\"5\" fill=\"{overlay["stroke_hex"]}\" />");
            // The callout sits 16 px below the marker but is clamped to canvasHeight − 22 so it
            // stays above the pill row. For example, height 210 and a marker at y 180 give 196,
            // which is clamped to 188. The result is boxed so either an int or a double prints as
            // is.
            object ty = WN(oc[1]) + 16 > canvasHeight - 22 ? canvasHeight - 22 : WN(oc[1]) + 16;
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{oc[0]}\" y=\"{ty}\" font-size=\"9.5\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"{overlay["stroke_hex"]}\">{WXml(overlay["callout_text"])}</text>");
        }
        // ly is the running x position of the id pills, starting 8 px from the left. yy places the
        // pill row 19 px above the bottom edge.
        int ly = 8;
        double yy = canvasHeight - 19;
        // At most the first three shapes get a pill.
        foreach (var shape in shapes.Take(3))
        {
            string idTxt = WS(shape, "element_id_text");
            // Pill width grows 6 px per character on top of 16 px, with a 44 px minimum: "123456"
            // gives 52, while "12" would give 28 and is raised to 44.
            int wpill = Math.Max(44, 16 + idTxt.Length * 6);
            sb.Append(CultureInfo.InvariantCulture, $"<g class=\"svg-id-pill\" data-element-id=\"{idTxt}\"><rect x=\"{ly}\" y=\"{yy}\" width=\"{wpill}\" height=\"15\" rx=\"3\" fill=\"{"#FFFFFF"}\" stroke=\"{shape["stroke_hex"]}\" stroke-width=\"1.2\" /><text x=\"{ly + wpill * 0.5}\" y=\"{yy + 10.5}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"{shape["stroke_hex"]}\">#{idTxt}</text></g>");
            // Each pill is followed by a 5 px gap.
            ly += wpill + 5;
        }
        // The scale label is based on 20% of world_span_mm (4000 when missing, giving 800 before
        // WR) and is never below 500.
        int spanMm = Math.Max(500, (int)WR(WN(scene, "world_span_mm", 4000) * 0.2, -2));
        // Values of 1000 and above are labelled in metres through WF, and smaller values in
        // millimetres.
        string measureText = spanMm >= 1000 ? WF(spanMm / 1000d, 1) + "m" : spanMm + "mm";
        // The bar is a fixed 48 px wide, 10 px from the right edge and 8 px above the bottom.
        int mx1 = canvasWidth - 58, mx2 = canvasWidth - 10, my = canvasHeight - 8;
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{mx1}\" y1=\"{my}\" x2=\"{mx2}\" y2=\"{my}\" stroke=\"{"#56616F"}\" stroke-width=\"1.8\" /><line x1=\"{mx1}\" y1=\"{my - 3}\" x2=\"{mx1}\" y2=\"{my + 2}\" stroke=\"{"#56616F"}\" stroke-width=\"1.5\" /><line x1=\"{mx2}\" y1=\"{my - 3}\" x2=\"{mx2}\" y2=\"{my + 2}\" stroke=\"{"#56616F"}\" stroke-width=\"1.5\" /><text x=\"{(mx1 + mx2) * 0.5}\" y=\"{my - 4}\" font-size=\"8.5\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"{"#56616F"}\">{WXml(measureText)}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static Dictionary<string, List<Dictionary<string, object?>>> ClassifyWarningRemediationCandidates(IEnumerable<Dictionary<string, object?>>? warningItems, bool allowDuplicateDeletion = false, string? groupStrategy = null)
    {
        var items = warningItems?.ToList() ?? [];
        // When no group strategy is passed, it is taken from the first item's strategy fields. It
        // stays null for an empty list.
        groupStrategy ??= items.Count > 0 ? WS(WOr(WGet(items[0], "auto_remediation_strategy"), WGet(items[0], "auto_strategy"))) : null;
        // All seven buckets are created up front, so callers can index any key even when no
        // warning lands there.
        var buckets = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal)
        {
            ["join"] = [], ["mark"] = [], ["spatial"] = [], ["duplicate"] = [],
            ["off_axis"] = [], ["overlap_trim"] = [], ["manual_review"] = [],
        };
        foreach (var warning in items)
        {
            // Each warning's own strategy wins, then the group strategy, then MANUAL_INSPECTION.
            string strategy = WS(WOr(WGet(warning, "auto_remediation_strategy"), WGet(warning, "auto_strategy"), groupStrategy, "MANUAL_INSPECTION"));
            // The description is lower-cased so the substring tests below match regardless of
            // case.
            string desc = WS(warning, "description").ToLowerInvariant();
            // The rules are tried in order and the first match wins. A description mentioning both
            // "room" and "do not intersect" therefore goes to join, not spatial.
            if (new[] { "AUTO_UNJOIN_NON_INTERSECTING", "AUTO_JOIN_OR_UNJOIN_PAIR", "unjoin_non_intersecting_elements" }.Contains(strategy) || desc.Contains("do not intersect"))
            {
                buckets["join"].Add(warning);
                continue;
            }
            if (new[] { "AUTO_REINDEX_DUPLICATE_MARKS", "reindex_duplicate_marks" }.Contains(strategy) || (desc.Contains("duplicate") && desc.Contains("mark")))
            {
                buckets["mark"].Add(warning);
                continue;
            }
            // These are plain substring tests, so any description containing "room" or "mahal"
            // anywhere is treated as spatial.
            if (new[] { "AUTO_PURGE_OR_RETAG_ROOMS", "delete_unplaced_room_or_fix_boundary" }.Contains(strategy) || desc.Contains("room") || desc.Contains("mahal"))
            {
                buckets["spatial"].Add(warning);
                continue;
            }
            if (desc.Contains("off axis") || strategy == "snap_off_axis_to_orthogonal")
            {
                buckets["off_axis"].Add(warning);
                continue;
            }
            // This is the only rule that can put one warning in two buckets: it always goes to
            // overlap_trim, and also to duplicate when duplicate deletion is allowed.
            if (desc.Contains("walls overlap") || strategy == "delete_duplicate_or_trim_overlap")
            {
                buckets["overlap_trim"].Add(warning);
                if (allowDuplicateDeletion) buckets["duplicate"].Add(warning);
                continue;
            }
            // Identical-instance warnings become duplicate candidates only when deletion is
            // allowed. Otherwise they fall through to manual_review.
            if (allowDuplicateDeletion && (desc.Contains("identical instances") || desc.Contains("aynı yerde")))
            {
                buckets["duplicate"].Add(warning);
                continue;
            }
            buckets["manual_review"].Add(warning);
        }
        return buckets;
    }

    /// <summary>
    /// Only counts are reported and total_remediated is fixed at 0, since nothing is changed.
    /// status_tr lists six of the counts, and the duplicate count appears only under its own key.
    /// </summary>
    public static Dictionary<string, object?> PreviewWarningGroupRemediation(IEnumerable<Dictionary<string, object?>>? warningItems, bool allowDuplicateDeletion = false, string? groupStrategy = null)
    {
        var buckets = ClassifyWarningRemediationCandidates(warningItems, allowDuplicateDeletion, groupStrategy);
        return new Dictionary<string, object?>
        {
            ["dry_run"] = true,
            ["join_candidate_count"] = buckets["join"].Count,
            ["mark_candidate_count"] = buckets["mark"].Count,
            ["spatial_candidate_count"] = buckets["spatial"].Count,
            ["off_axis_candidate_count"] = buckets["off_axis"].Count,
            ["overlap_trim_candidate_count"] = buckets["overlap_trim"].Count,
            ["duplicate_candidate_count"] = buckets["duplicate"].Count,
            ["manual_review_count"] = buckets["manual_review"].Count,
            ["total_remediated"] = 0,
            ["status_tr"] = $"Ön-İzleme (Dry-Run): {buckets["join"].Count} Join çözümü, {buckets["mark"].Count} Mark numaralandırma, {buckets["spatial"].Count} Oda/Etiket onarımı, {buckets["off_axis"].Count} Aks hizalama, {buckets["overlap_trim"].Count} Duvar çakışma kırpma, {buckets["manual_review"].Count} Manuel inceleme adayı tespit edildi.",
        };
    }

    public static List<Dictionary<string, object?>> ClusterWarningsBySpatialHotzones(IEnumerable<Dictionary<string, object?>>? warnings, double clusterRadiusMm = 4500, double paddingMm = 1200)
    {
        var items = warnings?.ToList() ?? [];
        // A zero radius or padding falls back to 4500 or 1200, and the results are kept at least
        // 500 and 250 mm.
        double radius = Math.Max(500, clusterRadiusMm == 0 ? 4500 : clusterRadiusMm);
        double pad = Math.Max(250, paddingMm == 0 ? 1200 : paddingMm);
        var clusterStates = new List<Dictionary<string, object?>>();
        foreach (var warning in items)
        {
            // A warning without a centroid is placed at (2500, 1500, 1500), so such warnings tend
            // to share a cluster.
            double[] center = WPoint(WGet(warning, "centroid"), new double[] { 2500, 1500, 1500 });
            string level = WS(WOr(WGet(warning, "level_name"), "Genel Model"));
            // Each warning joins the first cluster on the same level whose current centre is
            // within the radius. The grouping therefore depends on input order.
            var state = clusterStates.FirstOrDefault(st =>
                WS(st, "level_name") == level && WDistance(center, WPoint(st["center"], null)) <= radius);
            if (state == null)
            {
                clusterStates.Add(new Dictionary<string, object?>
                {
                    ["level_name"] = level,
                    ["center"] = center,
                    ["warnings"] = new List<Dictionary<string, object?>> { warning },
                });
                continue;
            }
            var list = (List<Dictionary<string, object?>>)state["warnings"]!;
            list.Add(warning);
            double[] old = WPoint(state["center"], null);
            int n = list.Count;
            // The centre becomes the running mean of member centroids. For example, an old x of
            // 1000 with one member, plus a new point at 3000, gives (1000·1 + 3000) / 2 = 2000.
            state["center"] = new double[] { (old[0] * (n - 1) + center[0]) / n, (old[1] * (n - 1) + center[1]) / n, (old[2] * (n - 1) + center[2]) / n };
        }
        var groups = new List<Dictionary<string, object?>>();
        foreach (var state in clusterStates)
        {
            var grpList = WDList(state["warnings"]);
            double[] groupCenter = WPoint(state["center"], null);
            // The box spans the members' bbox_min values minus the padding in x and y, but only
            // half the padding in z.
            double[] boxMin = [WR(grpList.Min(wm => WPoint(WGet(wm, "bbox_min"), null)[0]) - pad, 1), WR(grpList.Min(wm => WPoint(WGet(wm, "bbox_min"), null)[1]) - pad, 1), WR(grpList.Min(wm => WPoint(WGet(wm, "bbox_min"), null)[2]) - pad * 0.5, 1)];
            // A missing bbox_max counts as (4000, 3000, 3000) before the padding is added.
            double[] boxMax = [WR(grpList.Max(wm => WPoint(WGet(wm, "bbox_max"), new double[] { 4000, 3000, 3000 })[0]) + pad, 1), WR(grpList.Max(wm => WPoint(WGet(wm, "bbox_max"), new double[] { 4000, 3000, 3000 })[1]) + pad, 1), WR(grpList.Max(wm => WPoint(WGet(wm, "bbox_max"), new double[] { 4000, 3000, 3000 })[2]) + pad * 0.5, 1)];
            // The id combines the level with the centre x and y printed without decimals, so
            // clusters on one level with the same rounded centre share an id.
            string groupId = "HOTZONE_" + WS(state, "level_name") + "_" + WR(groupCenter[0], 0).ToString("F0", CultureInfo.InvariantCulture) + "_" + WR(groupCenter[1], 0).ToString("F0", CultureInfo.InvariantCulture);
            // The item count of all input warnings is passed alongside this cluster's members.
            var group = WarningGroup(grpList, items.Count, "by_hotzone", groupId, "", "", 0L);
            group["level_name"] = state["level_name"];
            group["centroid_mm"] = groupCenter.Select(v => WR(v, 1)).ToArray();
            // The spread is the largest distance from the centre to a member centroid, never
            // reported below 500 mm.
            group["spread_radius_mm"] = WR(Math.Max(500, grpList.Max(wm => WDistance(groupCenter, WPoint(WGet(wm, "centroid"), null)))), 1);
            group["section_box_min_mm"] = boxMin;
            group["section_box_max_mm"] = boxMax;
            groups.Add(group);
        }
        var ordered = OrderWarningGroups(groups, "HZ-", false);
        foreach (var g in ordered)
        {
            // hotzone_id copies group_id as it stands after ordering.
            g["hotzone_id"] = g["group_id"];
            double[] c = WPoint(g["centroid_mm"], null);
            double[] bxMin = WPoint(g["section_box_min_mm"], null);
            double[] bxMax = WPoint(g["section_box_max_mm"], null);
            // Coordinates are shown in metres to one decimal, e.g. 12345 mm prints as 12.3m.
            g["group_title"] = string.Format(CultureInfo.InvariantCulture, "Sıcak Bölge {0} [{1}] — ({2:F1}m, {3:F1}m) | {4} Uyarı", g["group_id"], g["level_name"], c[0] / 1000, c[1] / 1000, g["warning_count"]);
            // The section box footprint is shown as x by y extent in metres.
            g["group_subtitle"] = string.Format(CultureInfo.InvariantCulture, "Baskın Disiplin: {0} | Kesit Zarfı: {1:F1}×{2:F1}m", g["domain_title_tr"], (bxMax[0] - bxMin[0]) / 1000, (bxMax[1] - bxMin[1]) / 1000);
        }
        return ordered;
    }

    static string WorksetFromCategory(string category)
    {
        // Keyword groups are tested in order and the first match wins, so "Structural Floors" maps
        // to the structural workset, not the slab one. Anything unmatched maps to walls.
        string c = category.ToLowerInvariant();
        if (new[] { "structural", "column", "framing", "foundation" }.Any(c.Contains)) return "STR_Structural_Core";
        if (new[] { "duct", "pipe", "mep", "mechanical", "cable" }.Any(c.Contains)) return "MEP_Systems_Routing";
        if (new[] { "room", "space", "area" }.Any(c.Contains)) return "ARC_Spatial_Rooms";
        if (new[] { "door", "window" }.Any(c.Contains)) return "ARC_Openings_Joinery";
        if (new[] { "floor", "ceiling", "roof" }.Any(c.Contains)) return "ARC_Horizontal_Slabs";
        return "ARC_Walls_Partitions";
    }

    static string[] WarningWorksets(Dictionary<string, object?> warning)
    {
        // The result always has exactly two names: the first two listed worksets, or the single
        // one repeated.
        var ws = WL(WGet(warning, "worksets")).Select(WS).ToList();
        if (ws.Count > 0) return [ws[0], ws.Count > 1 ? ws[1] : ws[0]];
        // Without a workset list, a truthy workset_name is used for both entries.
        if (WTruthy(WGet(warning, "workset_name"))) return [WS(warning, "workset_name"), WS(warning, "workset_name")];
        var cats = WL(WGet(warning, "categories")).Select(WS).ToList();
        // With no categories, "Walls" is assumed. It matches no keyword and lands on the fallback
        // walls workset.
        string c0 = cats.FirstOrDefault() ?? "Walls";
        return [WorksetFromCategory(c0), WorksetFromCategory(cats.Count > 1 ? cats[1] : c0)];
    }
}
