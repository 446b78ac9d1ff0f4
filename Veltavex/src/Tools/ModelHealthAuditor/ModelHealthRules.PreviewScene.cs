/*
 * Builds preview data for model warnings as plain dictionaries: a density heatmap for a level,
 * world-space boxes for each warning's elements, a projected 2D scene with overlays, and small SVG
 * text helpers. BuildWarningPreviewScene drives the flow. It gets boxes from WarningPreviewBoxes,
 * maps their corners onto the canvas with ProjectWarningPoint, and passes the level's warnings to
 * BuildLevelWarningDensityHeatmap for the heatmap_data entry. Box coordinates are millimetres in
 * world space, and projected points are canvas units. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Sorts warnings into a rows-by-cols grid laid over the extent of their centroids. Each
        /// cell gets a warning count, a critical count, the summed regen_penalty_ms, its distinct
        /// element ids and a colour tier. Cells are stored row-major, so row r, column c sits at
        /// index r*cols+c. Labels pair a row letter with a 1-based column, giving A-1 to D-6 for
        /// the default 4 by 6 grid.
        /// </summary>
        public static Dictionary<string, object> BuildLevelWarningDensityHeatmap(IEnumerable<Dictionary<string, object>> warnings, string levelName = null, int cols = 6, int rows = 4)
        {
            // Null input becomes an empty list. The list is built once so the warnings can be
            // enumerated several times below.
            var sourceWarnings = warnings?.ToList() ?? new List<Dictionary<string, object>>();
            var filtered = sourceWarnings;
            if (!string.IsNullOrEmpty(levelName))
            {
                filtered = sourceWarnings.Where(w => WS(w, "level_name", "") == levelName).ToList();
                // A level name that matches no warning falls back to the full list, so the map is
                // not left empty.
                if (filtered.Count == 0) filtered = sourceWarnings;
            }

            // Zero picks the default size, and any other value below 2 is raised to 2, negatives
            // included. For example, cols 1 becomes 2 and cols 0 becomes 6.
            cols = Math.Max(2, cols == 0 ? 6 : cols);
            rows = Math.Max(2, rows == 0 ? 4 : rows);
            // This default extent is kept only when there are no warnings to map.
            double minX = 0.0, minY = 0.0, maxX = 24000.0, maxY = 16000.0;
            if (filtered.Count > 0)
            {
                var points = filtered.Select(w => WPoint(WGet(w, "centroid"))).ToList();
                // The padding is uneven: 1350 and 1150 below the minimum, 2650 and 2850 above the
                // maximum, and the span is at least 12000 by 8000. Example: centroid x from 5000
                // to 9000 gives minX 3650 and maxX max(11650, 15650) = 15650.
                minX = points.Min(p => p[0]) - 1350.0;
                minY = points.Min(p => p[1]) - 1150.0;
                maxX = Math.Max(points.Max(p => p[0]) + 2650.0, minX + 12000.0);
                maxY = Math.Max(points.Max(p => p[1]) + 2850.0, minY + 8000.0);
            }

            // Both spans are positive at this point and cols and rows are at least 2, so dx and dy
            // are positive cell sizes.
            double dx = (maxX - minX) / cols;
            double dy = (maxY - minY) / rows;
            var cells = new List<Dictionary<string, object>>();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // The row index is taken modulo the length of the 16-letter string, and the
                    // column is shown 1-based. For example, row 2, column 0 gives C-1.
                    string label = "ABCDEFGHIJKLMNOP"[r % 16].ToString(CultureInfo.InvariantCulture) + "-" + (c + 1).ToString(CultureInfo.InvariantCulture);
                    cells.Add(new Dictionary<string, object>
                    {
                        ["cell_id"] = label,
                        ["cell_label"] = label,
                        ["row_index"] = r,
                        ["col_index"] = c,
                        ["row"] = r,
                        ["col"] = c,
                        ["x0_mm"] = WR(minX + (c * dx), 1),
                        ["y0_mm"] = WR(minY + (r * dy), 1),
                        ["x1_mm"] = WR(minX + ((c + 1) * dx), 1),
                        ["y1_mm"] = WR(minY + ((r + 1) * dy), 1),
                        ["warning_count"] = 0,
                        ["critical_count"] = 0,
                        ["regen_penalty_ms"] = 0.0,
                        ["element_ids"] = new List<long>()
                    });
                }
            }

            foreach (var w in filtered)
            {
                var c = WPoint(WGet(w, "centroid"));
                // A centroid outside the grid, or exactly on its maximum edge, is clamped into the
                // nearest edge cell instead of being dropped. Example: with minX 3650 and dx 2000,
                // x 9000 gives floor(2.675) = 2, so it lands in column index 2.
                int col = Math.Max(0, Math.Min(cols - 1, (int)Math.Floor((c[0] - minX) / dx)));
                int row = Math.Max(0, Math.Min(rows - 1, (int)Math.Floor((c[1] - minY) / dy)));
                var cell = cells[(row * cols) + col];
                // Counts are stored as boxed ints, so each update casts the value out, adds one
                // and stores it back.
                cell["warning_count"] = (int)cell["warning_count"] + 1;
                if (WS(w, "severity", "") == "CRITICAL") cell["critical_count"] = (int)cell["critical_count"] + 1;
                cell["regen_penalty_ms"] = WR(WN(cell, "regen_penalty_ms") + WN(w, "regen_penalty_ms"), 1);
                var ids = (List<long>)cell["element_ids"];
                foreach (var id in WIds(w))
                {
                    // Element ids are kept unique within each cell. Contains scans the list
                    // linearly.
                    if (!ids.Contains(id)) ids.Add(id);
                }
            }

            // The floor of 1 keeps the intensity division defined when every cell is empty.
            int peak = Math.Max(1, cells.Max(cell => (int)cell["warning_count"]));
            foreach (var cell in cells)
            {
                int count = (int)cell["warning_count"];
                double intensity = count > 0 ? WR(count / (double)peak, 2) : 0.0;
                cell["heat_intensity"] = intensity;
                // Each tier is a fill, stroke and text colour. Empty cells get the first set. A
                // cell with intensity of 0.75 or more, or with two or more critical warnings,
                // takes the top tier; from 0.40 it takes the middle tier, otherwise the low tier.
                // Example: 3 warnings against a peak of 4 give 0.75, which is the top tier.
                var colors = count == 0 ? new[] { "#F8FAFC", "#CBD5E1", "#475569" } :
                    intensity >= 0.75 || (int)cell["critical_count"] >= 2 ? new[] { "#FEE2E2", "#DC2626", "#991B1B" } :
                    intensity >= 0.40 ? new[] { "#FEF3C7", "#D97706", "#92400E" } : new[] { "#DBEAFE", "#2563EB", "#1E40AF" };
                cell["fill_hex"] = colors[0];
                cell["stroke_hex"] = colors[1];
                cell["text_hex"] = colors[2];
            }

            // OrderByDescending is stable, so on a tie the earliest cell in row-major order wins.
            // If every count is zero, the label becomes a dash.
            var hottest = cells.OrderByDescending(cell => (int)cell["warning_count"]).First();
            string hottestLabel = (int)hottest["warning_count"] > 0 ? WS(hottest, "cell_id", "") : "-";
            // max_cell_warning_count reports 0, not the floored peak of 1, when nothing was
            // mapped. level_name is chosen through WOr from the requested name, the first mapped
            // warning's level_name and a fixed text.
            return new Dictionary<string, object>
            {
                ["level_name"] = WOr(levelName, filtered.Count > 0 ? WGet(filtered[0], "level_name") : "Tüm Katlar", "Tüm Katlar"),
                ["cols"] = cols,
                ["rows"] = rows,
                ["bounds_mm"] = new[] { WR(minX, 1), WR(minY, 1), WR(maxX, 1), WR(maxY, 1) },
                ["total_warnings_mapped"] = filtered.Count,
                ["max_cell_warning_count"] = filtered.Count > 0 ? peak : 0,
                ["peak_cell_id"] = hottestLabel,
                ["hottest_cell_label"] = hottestLabel,
                ["cells"] = cells
            };
        }

        /// <summary>
        /// Produces the world-space boxes for one warning's elements. When element_geometries has
        /// at least one entry and no fewer entries than there are ids, each geometry becomes a box.
        /// Otherwise the boxes come from a fixed offset table for the archetype, added to an origin
        /// point.
        /// </summary>
        private static List<Dictionary<string, object>> WarningPreviewBoxes(Dictionary<string, object> w)
        {
            var geoms = WDList(WGet(w, "element_geometries"));
            var ids = WIds(w);
            // A single element_id is used only when the id list is empty.
            if (ids.Count == 0 && WTruthy(WGet(w, "element_id"))) ids.Add(Convert.ToInt64(w["element_id"], CultureInfo.InvariantCulture));
            // Fixed ids keep the fallback layout filled when the warning has no ids at all.
            if (ids.Count == 0) ids.AddRange(new[] { 1001L, 1002L });
            // categories has a two-entry default. Below, any index past the end of the category
            // list falls back to categories[0].
            var categories = WL(WOr(WGet(w, "categories"), new[] { "Walls", "Walls" })).Select(WS).ToList();
            var labels = WL(WGet(w, "element_labels")).Select(WS).ToList();
            string archetype = WS(WOr(WGet(w, "preview_archetype"), "GENERIC_PAIR")).ToUpperInvariant();

            var boxes = new List<Dictionary<string, object>>();
            if (geoms.Count > 0 && geoms.Count >= ids.Count)
            {
                for (int i = 0; i < geoms.Count; i++)
                {
                    var g = geoms[i];
                    // A geometry without its own element_id takes the id at the same position, or
                    // i+1 when the id list is shorter.
                    long id = Convert.ToInt64(WGet(g, "element_id", i < ids.Count ? ids[i] : i + 1), CultureInfo.InvariantCulture);
                    double skewDy = WN(g, "skew_dy_mm");
                    double angle = WN(g, "angle_deg");
                    // For OFF_AXIS_ANGLE, a geometry with zero skew gets a fixed skew of 180 mm
                    // and angle 0.42 so the off-axis callout has values to draw. A nonzero skew
                    // keeps its given angle.
                    if (archetype == "OFF_AXIS_ANGLE" && skewDy == 0)
                    {
                        skewDy = 180.0;
                        angle = 0.42;
                    }
                    boxes.Add(new Dictionary<string, object>
                    {
                        ["element_id"] = id,
                        ["label"] = WOr(WGet(g, "label"), (i < labels.Count ? labels[i] : categories[0] + " #" + id)),
                        ["category"] = WOr(WGet(g, "category"), (i < categories.Count ? categories[i] : categories[0])),
                        ["bbox_min"] = WPoint(WGet(g, "bbox_min"), null),
                        ["bbox_max"] = WPoint(WGet(g, "bbox_max"), new[] { 3000.0, 250.0, 3000.0 }),
                        ["skew_dy_mm"] = skewDy,
                        ["angle_deg"] = angle
                    });
                }
                return boxes;
            }

            // Each row holds min x, y, z and then max x, y, z, in millimetres relative to the
            // origin. The number of rows caps how many boxes are produced: OFF_AXIS_ANGLE has one
            // row, every other archetype two.
            double[][] offsets;
            switch (archetype)
            {
                case "OVERLAP_BOX":
                    offsets = new[] { new[] { 0.0, 800.0, 0.0, 3200.0, 1050.0, 2800.0 }, new[] { 1600.0, 820.0, 0.0, 4600.0, 1070.0, 2800.0 } };
                    break;
                case "UNJOINED_GAP":
                    offsets = new[] { new[] { 0.0, 700.0, 0.0, 2100.0, 980.0, 2800.0 }, new[] { 2650.0, 700.0, 0.0, 4600.0, 980.0, 2800.0 } };
                    break;
                case "OFF_AXIS_ANGLE":
                    offsets = new[] { new[] { 200.0, 750.0, 0.0, 4200.0, 1000.0, 2800.0 } };
                    break;
                case "ENCLOSURE_BOUNDARY":
                    offsets = new[] { new[] { 300.0, 250.0, 0.0, 4100.0, 2150.0, 2800.0 }, new[] { 1800.0, 550.0, 0.0, 3900.0, 1950.0, 2800.0 } };
                    break;
                case "DUPLICATE_BADGE":
                    offsets = new[] { new[] { 350.0, 650.0, 0.0, 1450.0, 1650.0, 2200.0 }, new[] { 2850.0, 650.0, 0.0, 3950.0, 1650.0, 2200.0 } };
                    break;
                case "HOST_INSERT":
                    offsets = new[] { new[] { 200.0, 800.0, 0.0, 3400.0, 1050.0, 2800.0 }, new[] { 2950.0, 680.0, 200.0, 4050.0, 1170.0, 2300.0 } };
                    break;
                case "MEP_CONNECTOR":
                    offsets = new[] { new[] { 150.0, 820.0, 2400.0, 2150.0, 1120.0, 2750.0 }, new[] { 2550.0, 820.0, 2400.0, 4450.0, 1120.0, 2750.0 } };
                    break;
                default:
                    offsets = new[] { new[] { 250.0, 500.0, 0.0, 2250.0, 1650.0, 2600.0 }, new[] { 2550.0, 650.0, 0.0, 4350.0, 1800.0, 2600.0 } };
                    break;
            }

            // The warning's bbox_min is the origin, with the given point as the fallback argument.
            // Example: origin (1000, 1000, 0) and the first OVERLAP_BOX row give min (1000, 1800,
            // 0) and max (4200, 2050, 2800).
            var origin = WPoint(WGet(w, "bbox_min"), new[] { 1000.0, 1000.0, 0.0 });
            // The loop takes the smaller of the id count and the table rows. Extra ids are
            // ignored, and a single id yields one box.
            for (int i = 0; i < Math.Min(ids.Count, offsets.Length); i++)
            {
                string category = i < categories.Count ? categories[i] : categories[0];
                long id = ids[i];
                var box = new Dictionary<string, object>
                {
                    ["element_id"] = id,
                    ["label"] = i < labels.Count ? labels[i] : category + " #" + id.ToString(CultureInfo.InvariantCulture),
                    ["category"] = category,
                    ["bbox_min"] = Enumerable.Range(0, 3).Select(n => origin[n] + offsets[i][n]).ToArray(),
                    ["bbox_max"] = Enumerable.Range(0, 3).Select(n => origin[n] + offsets[i][n + 3]).ToArray()
                };
                // Layout boxes for this archetype always carry the same fixed skew and angle that
                // the geometry branch fills in for zero skew.
                if (archetype == "OFF_AXIS_ANGLE")
                {
                    box["skew_dy_mm"] = 180.0;
                    box["angle_deg"] = 0.42;
                }
                boxes.Add(box);
            }
            return boxes;
        }

        /// <summary>
        /// Maps a world point to canvas coordinates. Each axis is scaled against bounds (min x, y,
        /// z, then max x, y, z), and any span under 100 mm is treated as 100. The drawable area
        /// starts 28 units from the left and 42 from the top, and is at least 40 by 40. Plan mode
        /// flips y, so a larger world y is drawn higher on the canvas.
        /// </summary>
        private static double[] ProjectWarningPoint(double x, double y, double z, double[] bounds, int width, int height, string mode)
        {
            double nx = (x - bounds[0]) / Math.Max(100.0, bounds[3] - bounds[0]);
            double ny = (y - bounds[1]) / Math.Max(100.0, bounds[4] - bounds[1]);
            double nz = (z - bounds[2]) / Math.Max(100.0, bounds[5] - bounds[2]);
            double w = Math.Max(40, width - 56);
            double h = Math.Max(40, height - 78);
            if (mode == "iso")
            {
                // Horizontal position uses the x minus y difference scaled by 0.866 and 0.44.
                // Vertical position uses the mean of x and y, lowered by z at 0.65, scaled by 0.52
                // and offset by 0.62 of the area. Example: a point at the bounds minimum lands at
                // (28 + 0.5w, 42 + 0.62h).
                return new[] { WR(28.0 + (w * (0.5 + ((nx - ny) * 0.866 * 0.44))), 1), WR(42.0 + (h * (0.62 + ((((nx + ny) * 0.5) - (nz * 0.65)) * 0.52))), 1) };
            }
            // Example: width 360 and height 220 give w 304 and h 142, so nx 0.5 with ny 0 maps to
            // (180, 184).
            return new[] { WR(28.0 + (nx * w), 1), WR(42.0 + ((1.0 - ny) * h), 1) };
        }

        /// <summary>
        /// Assembles the preview scene for one warning: canvas size, projection mode, element
        /// polygons, one archetype-specific overlay, pair conflict metrics and a heatmap of the
        /// level's warnings. A canvas size of zero takes the default, and the size is floored at
        /// 160 by 120.
        /// </summary>
        public static Dictionary<string, object> BuildWarningPreviewScene(Dictionary<string, object> warningItem, int canvasWidth = 360, int canvasHeight = 220, string projectionMode = "plan", IEnumerable<Dictionary<string, object>> levelWarnings = null)
        {
            var w = warningItem ?? new Dictionary<string, object>();
            int width = Math.Max(160, canvasWidth == 0 ? 360 : canvasWidth);
            int height = Math.Max(120, canvasHeight == 0 ? 220 : canvasHeight);
            string requested = (projectionMode ?? "plan").Trim().ToLowerInvariant();
            // Modes are matched by prefix after trimming and lowercasing, so values such as
            // HEATMAP or isometric are accepted and anything else becomes plan. Heatmap mode only
            // changes the caption, because ProjectWarningPoint draws every non-iso mode as plan.
            string mode = requested.StartsWith("heat", StringComparison.Ordinal) ? "heatmap" : requested.StartsWith("iso", StringComparison.Ordinal) ? "iso" : "plan";
            string archetype = WS(WOr(WGet(w, "preview_archetype"), "GENERIC_PAIR")).ToUpperInvariant();
            var boxes = WarningPreviewBoxes(w);
            // boxes cannot be empty here. The geometry path needs at least one geometry, and the
            // layout path always has at least one id and one offset row.
            var primary = boxes[0];
            var secondary = boxes.Count > 1 ? boxes[1] : null;
            // Only the first two boxes feed the metrics, and the secondary arguments are null when
            // there is a single box.
            var metrics = ComputeExactPairConflictMetrics(primary["bbox_min"], primary["bbox_max"], secondary == null ? null : secondary["bbox_min"], secondary == null ? null : secondary["bbox_max"], WN(primary, "skew_dy_mm"));

            var mins = boxes.Select(b => WPoint(b["bbox_min"])).ToList();
            var maxs = boxes.Select(b => WPoint(b["bbox_max"])).ToList();
            // Bounds pad x and y by 350 mm on both sides, but pad z only at the top, by 200 mm.
            var bounds = new[] { mins.Min(p => p[0]) - 350.0, mins.Min(p => p[1]) - 350.0, mins.Min(p => p[2]), maxs.Max(p => p[0]) + 350.0, maxs.Max(p => p[1]) + 350.0, maxs.Max(p => p[2]) + 200.0 };
            double[] Project(double x, double y, double z) => ProjectWarningPoint(x, y, z, bounds, width, height, mode);
            double[] Mid(double[] a, double[] b) => new[] { WR((a[0] + b[0]) * 0.5, 1), WR((a[1] + b[1]) * 0.5, 1) };

            var gridLines = new List<Dictionary<string, object>>();
            // Gives six column steps and five row steps by integer division; width 360 draws lines
            // at 60, 120, 180, 240 and 300. The minimum canvas size keeps each step positive, so
            // both loops end.
            for (int x = width / 6; x < width; x += width / 6)
            {
                gridLines.Add(new Dictionary<string, object> { ["x1"] = x, ["y1"] = 0, ["x2"] = x, ["y2"] = height });
            }
            for (int y = height / 5; y < height; y += height / 5)
            {
                gridLines.Add(new Dictionary<string, object> { ["x1"] = 0, ["y1"] = y, ["x2"] = width, ["y2"] = y });
            }

            var elementShapes = new List<Dictionary<string, object>>();
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                var min = WPoint(box["bbox_min"]);
                var max = WPoint(box["bbox_max"]);
                double skew = WN(box, "skew_dy_mm");

                // Corners run min-min, max-min, max-max, min-max. The two max-x corners are
                // shifted in y by the skew, which turns the rectangle into a parallelogram for
                // off-axis elements. All four corners are projected at the given z.
                double[][] Polygon(double x)
                {
                    return new[]
                    {
                        Project(min[0], min[1], x),
                        Project(max[0], min[1] + skew, x),
                        Project(max[0], max[1] + skew, x),
                        Project(min[0], max[1], x)
                    };
                }

                // The footprint is drawn at the box's bottom z. In iso mode, a second polygon at
                // the top z becomes roof_points_2d.
                var polygon = Polygon(min[2]);
                long id = Convert.ToInt64(box["element_id"], CultureInfo.InvariantCulture);
                // center_2d is the midpoint of two opposite projected corners. length_mm is the
                // plan diagonal of the box; for example, 3200 by 250 gives about 3210.
                elementShapes.Add(new Dictionary<string, object>
                {
                    ["element_id"] = id,
                    ["element_id_text"] = id.ToString(CultureInfo.InvariantCulture),
                    ["label"] = box["label"],
                    ["category"] = box["category"],
                    ["points_2d"] = polygon,
                    ["roof_points_2d"] = mode == "iso" ? Polygon(max[2]) : Array.Empty<double[]>(),
                    ["center_2d"] = Mid(polygon[0], polygon[2]),
                    ["length_mm"] = WR(Math.Sqrt(Math.Pow(max[0] - min[0], 2.0) + Math.Pow(max[1] - min[1], 2.0)), 0),
                    ["fill_hex"] = i == 0 ? "#DBEAFE" : "#FEF3C7",
                    ["stroke_hex"] = i == 0 ? "#1763AB" : "#D97706",
                    ["role"] = i == 0 ? "PRIMARY" : "SECONDARY"
                });
            }

            var overlays = new List<Dictionary<string, object>>();
            // The overlap zone is where the first two boxes intersect in x and y. With no overlap
            // in x, an 800 mm band centred between the first box's max x and the second box's min
            // x is used instead. With no overlap in y, the first box's y range is used.
            if (archetype == "OVERLAP_BOX" && boxes.Count >= 2)
            {
                double minX = Math.Max(mins[0][0], mins[1][0]);
                double minY = Math.Max(mins[0][1], mins[1][1]);
                double maxX = Math.Min(maxs[0][0], maxs[1][0]);
                double maxY = Math.Min(maxs[0][1], maxs[1][1]);
                if (maxX <= minX)
                {
                    minX = (maxs[0][0] + mins[1][0]) * 0.5 - 400.0;
                    maxX = minX + 800.0;
                }
                if (maxY <= minY)
                {
                    minY = mins[0][1];
                    maxY = maxs[0][1];
                }
                // The zone is projected at the lowest z in the scene. The callout's millimetre
                // figure is never less than 100.
                var overlap = new[] { Project(minX, minY, bounds[2]), Project(maxX, minY, bounds[2]), Project(maxX, maxY, bounds[2]), Project(minX, maxY, bounds[2]) };
                overlays.Add(new Dictionary<string, object>
                {
                    ["kind"] = "OVERLAP_ZONE",
                    ["points_2d"] = overlap,
                    ["center_2d"] = Mid(overlap[0], overlap[2]),
                    ["stroke_hex"] = "#DC2626",
                    ["fill_hex"] = "#FEE2E2",
                    ["callout_text"] = $"ÇAKIŞMA (OVERLAP): {Math.Max(100, (int)WR(Math.Abs(maxX - minX), 0))} mm | {WF(WN(metrics, "overlap_area_sqm"), 2)} m² ({WF(WN(metrics, "overlap_volume_m3"), 2)} m³)"
                });
            }
            else if (archetype == "OFF_AXIS_ANGLE")
            {
                // The callout runs along the first shape's first two projected corners, which
                // differ by the skew. A reference point at the end's x and the start's y gives the
                // level line that the deviation is measured against.
                var first = (double[][])elementShapes[0]["points_2d"];
                double angle = WN(WOr(WGet(boxes[0], "angle_deg"), 0.42));
                double skew = WN(WOr(WGet(boxes[0], "skew_dy_mm"), 28.0));
                overlays.Add(new Dictionary<string, object>
                {
                    ["kind"] = "OFF_AXIS_CALLOUT",
                    ["line_start"] = first[0],
                    ["line_end"] = first[1],
                    ["ref_end"] = new[] { first[1][0], first[0][1] },
                    ["center_2d"] = first[1],
                    ["stroke_hex"] = "#DC2626",
                    ["callout_text"] = $"EKSEN SAPMASI: Δθ = {WF(angle, 2)}° ({WF(skew, 0)} mm)"
                });
            }
            else if (elementShapes.Count >= 2)
            {
                // The line joins the centres of the first two shapes only, even when more exist.
                var a = (double[])elementShapes[0]["center_2d"];
                var b = (double[])elementShapes[1]["center_2d"];
                string kind = "CONFLICT_LINK";
                string text;
                if (archetype == "UNJOINED_GAP")
                {
                    kind = "GAP_VECTOR";
                    text = "KOPUK JOIN MESAFESİ: " + WF(WN(WOr(WGet(metrics, "separation_gap_mm"), 550.0)), 0) + " mm (UNJOIN ÖNERİLİR)";
                }
                else if (archetype == "MEP_CONNECTOR")
                {
                    kind = "GAP_VECTOR";
                    text = "AÇIK MEP BAĞLANTI UCU: " + WF(WN(WOr(WGet(metrics, "separation_gap_mm"), 400.0)), 0) + " mm KOPUKLUK";
                }
                else if (archetype == "DUPLICATE_BADGE")
                {
                    // The texts for this archetype and HOST_INSERT are fixed and do not use the
                    // computed metrics.
                    text = "MÜKERRER POZ: Mark PRM-101 == PRM-101";
                }
                else if (archetype == "HOST_INSERT")
                {
                    text = "HOST DUVAR SINIR TAŞMASI: 650 mm";
                }
                else
                {
                    text = WS(WOr(WGet(w, "domain_id"), "UYARI NOKTASI"));
                }
                overlays.Add(new Dictionary<string, object>
                {
                    ["kind"] = kind,
                    ["line_start"] = a,
                    ["line_end"] = b,
                    ["center_2d"] = Mid(a, b),
                    ["stroke_hex"] = "#DC2626",
                    ["callout_text"] = text
                });
            }
            else
            {
                // When there is a single shape, a hotspot is marked at its centre.
                overlays.Add(new Dictionary<string, object>
                {
                    ["kind"] = "TARGET_HOTSPOT",
                    ["center_2d"] = elementShapes[0]["center_2d"],
                    ["stroke_hex"] = "#DC2626",
                    ["callout_text"] = "ODAK NOKTASI [ID " + WS(elementShapes[0], "element_id_text") + "]"
                });
            }

            string level = WS(WOr(WGet(w, "level_name"), "01. Kat (+4.00m)"));
            string label = mode == "heatmap" ? "Kat Isı Haritası (A-1..D-6)" : mode == "iso" ? "3B İzometrik" : "2B Plan XY";
            // Without level warnings, the heatmap is built from this warning alone, so its cell is
            // the hottest.
            var contextLevelWarnings = levelWarnings?.ToList();
            if (contextLevelWarnings is null || contextLevelWarnings.Count == 0)
            {
                contextLevelWarnings = new List<Dictionary<string, object>> { w };
            }
            // heatmap_data is built on every call whatever the mode, as a fixed 6 by 4 grid
            // filtered by the resolved level name.
            return new Dictionary<string, object>
            {
                ["canvas_width"] = width,
                ["canvas_height"] = height,
                ["projection_mode"] = mode,
                ["preview_archetype"] = archetype,
                ["level_name"] = level,
                ["world_span_mm"] = (int)WR(bounds[3] - bounds[0], 0),
                ["world_bounds_mm"] = bounds,
                ["grid_lines"] = gridLines,
                ["element_shapes"] = elementShapes,
                ["conflict_overlays"] = overlays,
                ["conflict_metrics"] = metrics,
                ["heatmap_data"] = BuildLevelWarningDensityHeatmap(contextLevelWarnings, level, 6, 4),
                ["clickable_element_ids"] = elementShapes.Select(s => s["element_id"]).ToList(),
                ["caption_tr"] = $"Küçük Önizleme ({label}) — Elemana tıklayarak modelde doğrudan yerine gidebilirsiniz."
            };
        }

        /// <summary>
        /// Only &amp;, &lt; and &gt; are escaped. &amp; is replaced first so the entities added
        /// after it are not escaped again.
        /// </summary>
        private static string WXml(object value) => WS(value).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Doubles are written with up to 12 significant digits in invariant culture and lower
        /// case. A result with no point or exponent gets .0 appended, so 3.0 prints as 3.0 instead
        /// of 3. Values that are not doubles pass through unchanged.
        /// </summary>
        private static object SvgScalar(object value)
        {
            if (!(value is double d)) return value;
            string text = d.ToString("G12", CultureInfo.InvariantCulture).ToLowerInvariant();
            return text.Contains(".") || text.Contains("e") ? text : text + ".0";
        }

        /// <summary>
        /// Uses the first two entries of each point as an x,y pair and separates the pairs with
        /// spaces.
        /// </summary>
        private static string SvgPoints(object points) => string.Join(" ", WL(points).Select(p => WL(p)).Select(p => PyText.Format("{0},{1}", p[0], p[1])));

    }
}
