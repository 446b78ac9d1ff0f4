/*
 * Draws a warning preview onto a WPF Canvas from a scene dictionary that
 * ModelHealthRules.BuildWarningPreviewScene builds for the canvas size and projection mode, then
 * returns that scene. Render clears the canvas and follows one of two paths. The heatmap path lays
 * out grid cells that show warning counts. The geometry path draws grid lines, element polygons
 * with optional roof outlines, and conflict overlays with markers and badges. Small helpers read
 * untyped dictionary values with the invariant culture, build points, brushes and text, and
 * position children, while AttachClick wires element ids to an optional callback.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// WPF renderer mapping WarningPreviewScene packets to Canvas primitives,
    /// with interactive element selection callbacks.
    /// </summary>
    public static class WarningCanvasRenderer
    {
        /// <summary>
        /// The alpha argument replaces any alpha in the hex text, and text the converter can't
        /// parse throws. Each call creates a new brush. Freezing makes it read-only, so WPF can
        /// share it without tracking changes.
        /// </summary>
        private static Brush Brush(string hex, byte alpha = 255)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            c.A = alpha;
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Any item that isn't a Dictionary&lt;string, object&gt; throws InvalidCastException, and
        /// so does a raw value that isn't enumerable.
        /// </summary>
        private static List<Dictionary<string, object>> Rows(object raw)
        {
            return ((System.Collections.IEnumerable)raw)
                .Cast<Dictionary<string, object>>()
                .ToList();
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException. The invariant culture makes string values
        /// such as "1.5" parse the same under any UI locale.
        /// </summary>
        private static double N(Dictionary<string, object> d, string key)
        {
            return Convert.ToDouble(d[key], CultureInfo.InvariantCulture);
        }

        private static string S(Dictionary<string, object> d, string key)
        {
            return Convert.ToString(d[key], CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Callers index [0] and [1] as x and y, so a sequence with fewer than two numbers throws
        /// when indexed.
        /// </summary>
        private static double[] P(object raw)
        {
            return ((System.Collections.IEnumerable)raw)
                .Cast<object>()
                .Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture))
                .ToArray();
        }

        /// <summary>
        /// Each item is itself a numeric sequence, and only its first two values are used. For
        /// example, [[10,20,0],[30,40,0]] gives the points (10,20) and (30,40).
        /// </summary>
        private static PointCollection Points(object raw)
        {
            return new PointCollection(
                ((System.Collections.IEnumerable)raw)
                    .Cast<object>()
                    .Select(v => P(v))
                    .Select(p => new Point(p[0], p[1]))
            );
        }

        /// <summary>
        /// Elements added without this helper, such as lines and polygons, keep Left/Top at 0, so
        /// their own coordinates act as absolute canvas positions.
        /// </summary>
        private static void Place(Canvas canvas, UIElement shape, double left, double top)
        {
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            canvas.Children.Add(shape);
        }

        private static TextBlock Text(string text, double size, string color, FontWeight weight)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Brush(color),
                FontWeight = weight
            };
        }

        /// <summary>
        /// A call with no dash values gives a solid line. Dash lengths scale with thickness, so (4,
        /// 2) means 4 thicknesses drawn and 2 skipped.
        /// </summary>
        private static Line Line(double[] a, double[] b, Brush stroke, double weight, params double[] dashes)
        {
            return new Line
            {
                X1 = a[0],
                Y1 = a[1],
                X2 = b[0],
                Y2 = b[1],
                Stroke = stroke,
                StrokeThickness = weight,
                StrokeDashArray = dashes.Length > 0 ? new DoubleCollection(dashes) : null
            };
        }

        public static Dictionary<string, object> Render(
            Canvas canvas, 
            Dictionary<string, object> warning, 
            string projectionMode = "plan",
            Action<long> onElementClicked = null,
            IEnumerable<Dictionary<string, object>> levelWarnings = null)
        {
            // Before layout ActualWidth is 0, so the explicit Width is used, or 360 when Width is
            // unset (NaN). The int cast truncates, so 359.7 becomes 359.
            int width = (int)(canvas.ActualWidth > 0 ? canvas.ActualWidth : (double.IsNaN(canvas.Width) ? 360 : canvas.Width));
            int height = (int)(canvas.ActualHeight > 0 ? canvas.ActualHeight : (double.IsNaN(canvas.Height) ? 210 : canvas.Height));

            // Sizes below 120×90 are replaced, not scaled. A canvas 100 wide is rendered as if it
            // were 360 wide.
            if (width < 120) width = 360;
            if (height < 90) height = 210;

            var scene = ModelHealthRules.BuildWarningPreviewScene(warning, width, height, projectionMode, levelWarnings);
            // The canvas is cleared only after the scene is built, so a throwing builder leaves
            // the previous drawing in place.
            canvas.Children.Clear();

            if (S(scene, "projection_mode") == "heatmap")
            {
                var hm = (Dictionary<string, object>)scene["heatmap_data"];
                // Usable space is the size minus 42, but at least 80 wide and 60 high, divided by
                // the cell count. With width 360 and 6 columns, each cell is (360-42)/6 = 53 wide.
                double cellWidth = Math.Max(80.0, width - 42) / N(hm, "cols");
                double cellHeight = Math.Max(60.0, height - 42) / N(hm, "rows");

                foreach (var c in Rows(hm["cells"]))
                {
                    // Cells with warnings get a count suffix, larger bold text and a thicker
                    // border. Empty cells keep the plain label.
                    int cnt = (int)N(c, "warning_count");
                    var lbl = Text(S(c, "cell_label") + (cnt > 0 ? $" ({cnt})" : ""), cnt > 0 ? 9.5 : 8.5, S(c, "text_hex"), cnt > 0 ? FontWeights.Bold : FontWeights.Normal);
                    lbl.HorizontalAlignment = HorizontalAlignment.Center;
                    lbl.VerticalAlignment = VerticalAlignment.Center;

                    // Subtracting 3 leaves a visible gap between neighbouring cells. The 12
                    // minimum keeps tiny grids visible.
                    var cell = new Border
                    {
                        Width = Math.Max(12.0, cellWidth - 3),
                        Height = Math.Max(12.0, cellHeight - 3),
                        Background = Brush(S(c, "fill_hex"), 235),
                        BorderBrush = Brush(S(c, "stroke_hex")),
                        BorderThickness = new Thickness(cnt > 0 ? 1.6 : 1),
                        CornerRadius = new CornerRadius(4),
                        Child = lbl
                    };

                    // Only the first id is wired to the click. The rest appear only as a count in
                    // the tooltip.
                    var ids = ((System.Collections.IEnumerable)c["element_ids"]).Cast<object>().Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture)).ToList();
                    if (cnt > 0 && ids.Count > 0)
                    {
                        AttachClick(cell, ids[0], onElementClicked);
                        cell.ToolTip = $"Aks Bölgesi {S(c, "cell_label")} — {cnt} Uyarı ({ids.Count} Eleman). Modelde odaklamak için tıklayın.";
                    }

                    // The 30/32 offsets keep cells clear of the left margin and the 24-high
                    // header. With 53×42 cells, column 2, row 1 sits at (136, 74).
                    Place(canvas, cell, 30.0 + N(c, "col") * cellWidth, 32.0 + N(c, "row") * cellHeight);
                }

                // The title is added after the cells so it paints above them. Returning here skips
                // the whole geometry path.
                AddTitle(canvas, width, $"  KAT UYARI YOĞUNLUK HARİTASI (A-1..D-6)  |  {S(scene, "level_name")}  |  Pik: {S(hm, "hottest_cell_label")}");
                return scene;
            }

            // Grid lines are added first so elements paint over them.
            foreach (var grid in Rows(scene["grid_lines"]))
            {
                canvas.Children.Add(Line(new double[] { N(grid, "x1"), N(grid, "y1") }, new double[] { N(grid, "x2"), N(grid, "y2") }, Brush("#E2E8F0"), 1.0));
            }

            foreach (var shape in Rows(scene["element_shapes"]))
            {
                long elId = Convert.ToInt64(shape["element_id"], CultureInfo.InvariantCulture);
                var fill = S(shape, "fill_hex");
                var stroke = S(shape, "stroke_hex");
                var footprint = Points(shape["points_2d"]);
                var roof = Points(shape["roof_points_2d"]);

                var base_poly = new Polygon
                {
                    Points = footprint,
                    Fill = Brush(fill, 210),
                    Stroke = Brush(stroke),
                    StrokeThickness = 2.2,
                    ToolTip = $"{S(shape, "label")} — Modelde yerine gitmek için tıklayın (ID: {S(shape, "element_id_text")})"
                };
                // Only the footprint and the label are clickable. The roof and the connecting
                // edges ignore clicks.
                AttachClick(base_poly, elId, onElementClicked);
                canvas.Children.Add(base_poly);

                if (roof.Count > 0)
                {
                    var roof_poly = new Polygon
                    {
                        Points = roof,
                        Fill = Brush(fill, 95),
                        Stroke = Brush(stroke),
                        StrokeThickness = 1.4
                    };
                    canvas.Children.Add(roof_poly);
                    // Edges join vertex i of the footprint to vertex i of the roof, up to the
                    // shorter count. Both lists must list their corners in the same order.
                    int n = Math.Min(footprint.Count, roof.Count);
                    for (int i = 0; i < n; i++)
                    {
                        canvas.Children.Add(Line(new double[] { footprint[i].X, footprint[i].Y }, new double[] { roof[i].X, roof[i].Y }, Brush(stroke), 1.2));
                    }
                }

                var c = P(shape["center_2d"]);
                var bg = new Border
                {
                    Background = Brush("#FFFFFF", 235),
                    BorderBrush = Brush(stroke),
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 2, 5, 2),
                    Child = Text(S(shape, "label"), 10.5, stroke, FontWeights.SemiBold)
                };
                AttachClick(bg, elId, onElementClicked);
                // The label sits 58 left of and 24 above the centre, clamped to at least (6, 26)
                // so it stays below the header. A centre of (40, 30) puts it at (6, 26).
                Place(canvas, bg, Math.Max(6.0, c[0] - 58), Math.Max(26.0, c[1] - 24));
            }

            // Overlays are drawn after all elements, so they sit on top. Kinds not matched below
            // still get a marker and a badge.
            foreach (var overlay in Rows(scene["conflict_overlays"]))
            {
                var kind = S(overlay, "kind");
                var stroke = S(overlay, "stroke_hex");
                var c = P(overlay["center_2d"]);

                if (kind == "OVERLAP_ZONE")
                {
                    canvas.Children.Add(new Polygon { Points = Points(overlay["points_2d"]), Fill = Brush(S(overlay, "fill_hex"), 185), Stroke = Brush(stroke), StrokeThickness = 2.2, StrokeDashArray = new DoubleCollection { 3.0, 2.0 } });
                }
                else if (new[] { "OFF_AXIS_CALLOUT", "GAP_VECTOR", "CONFLICT_LINK" }.Contains(kind))
                {
                    canvas.Children.Add(Line(P(overlay["line_start"]), P(overlay["line_end"]), Brush(stroke), 2.4, 4.0, 2.0));
                }

                var marker = new Ellipse { Width = 10, Height = 10, Fill = Brush(stroke) };
                // Offsetting the 10×10 marker by 5 centres it on the point.
                Place(canvas, marker, c[0] - 5.0, c[1] - 5.0);

                var badge = new Border
                {
                    Background = Brush("#FEE2E2", 245),
                    BorderBrush = Brush(stroke),
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    Child = Text(S(overlay, "callout_text"), 10.0, stroke, FontWeights.Bold)
                };
                // x is limited to the range 8 to width-210, and Max wins when width-210 is below
                // 8. y is 10 below the centre, capped at height-26. With width 360 and centre x
                // 300, left becomes 150.
                Place(canvas, badge, Math.Max(8.0, Math.Min(width - 210, c[0] - 85)), Math.Min(height - 26, c[1] + 10));
            }

            // Any mode other than "iso" gets the plan title.
            AddTitle(canvas, width, $"  {(S(scene, "projection_mode") == "iso" ? "3B İZOMETRİK ÖNİZLEME" : "2B PLAN ÖNİZLEME (XY)")}  |  {S(scene, "level_name")}  |  Ölçek Alanı: ~{S(scene, "world_span_mm")} mm");
            return scene;
        }

        /// <summary>
        /// Tag and the hand cursor are set even without a callback. With one, Handled stops the
        /// click from bubbling to parent elements.
        /// </summary>
        private static void AttachClick(FrameworkElement element, long id, Action<long> onElementClicked)
        {
            element.Cursor = System.Windows.Input.Cursors.Hand;
            element.Tag = id;
            if (onElementClicked != null)
            {
                element.MouseLeftButtonDown += (s, e) =>
                {
                    onElementClicked(id);
                    e.Handled = true;
                };
            }
        }

        /// <summary>
        /// The strip spans the full width at the origin and is added last, so it covers anything
        /// drawn in the top 24 pixels.
        /// </summary>
        private static void AddTitle(Canvas canvas, int width, string title)
        {
            var t = Text(title, 10.5, "#20252B", FontWeights.SemiBold);
            t.VerticalAlignment = VerticalAlignment.Center;
            var headerBg = new Border
            {
                Width = width,
                Height = 24,
                Background = Brush("#FFFFFF", 235),
                BorderBrush = Brush("#C8D0DB"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = t
            };
            Place(canvas, headerBg, 0, 0);
        }
    }
}
