/*
 * Turns wall centrelines, grids and measured segments into dimension-row plans, label placements
 * and audit figures, and checks model-generated annotation proposals. Footprint builds the
 * WallFootprint2D records that the topology helpers consume: Near feeds NeighborhoodIndex and
 * ConnectedComponents, and ExteriorTopology runs first inside ExteriorClassification, whose
 * outward vectors then steer StackWallDimensionTiers and ClusterExteriorFacades. Planners return
 * string-keyed dictionaries ("kind", "positions", "offset_ft", "axis"), and
 * CurateArchitecturalPlanRows reads those same keys back, so renaming a key means changing both
 * ends. The later part parses model responses through ParseGeminiResponse, filters them against
 * allowed element IDs, and renders counts into SVG and HTML. Every member is static and no method
 * keeps state between calls, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Veltavex.Shared.Core;

#nullable enable
namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Pure architectural geometry (no Revit API) for Auto Dimension: exterior wall classification,
    /// dimension row planning, label layout, and AI payload validation.
    /// Coordinates are in FEET (Revit XYZ.X / XYZ.Y).
    /// </summary>
    public static class AutoDimensionGeometry
    {
        /// <summary>
        /// Number of millimetres in one international foot; the mm/feet conversions here use it
        /// either directly or through its reciprocal MmToFeet.
        /// </summary>
        public const double FeetToMm = 304.8;

        /// <summary>
        /// About 0.0032808 ft per mm. Paper millimetres become model feet as paperMm * scale *
        /// MmToFeet, so 6 paper mm at 1:100 is 600 model mm, about 1.97 ft.
        /// </summary>
        public const double MmToFeet = 1.0 / AutoDimensionGeometry.FeetToMm;

        /// <summary>
        /// Paper text height used when callers give none; label box widths scale from it, and a few
        /// formulas below also reuse its value 2.5 as a plain multiplier.
        /// </summary>
        public const double DefaultTextHeightPaperMm = 2.5;

        /// <summary>
        /// Estimated width of one character as a fraction of text height; with 2.5 mm text each
        /// character is taken as 1.7 mm wide.
        /// </summary>
        public const double DefaultCharWidthRatio = 0.68;

        /// <summary>
        /// Padding in paper mm added to both sides of an estimated label box; half of it is added
        /// above and below.
        /// </summary>
        public const double DefaultBoxPaddingPaperMm = 1.2;

        /// <summary>
        /// Shortest printed segment, in paper mm, that can count as holding its own label, however
        /// narrow the label is.
        /// </summary>
        public const double DefaultMinReadableSegmentPaperMm = 7.5;

        /// <summary>
        /// Paper distance between successive perpendicular text lanes in SolveRowTextLayout;
        /// ComputeSegmentReadabilityMetrics also reports it, scaled, as the leader length.
        /// </summary>
        public const double DefaultLeaderStepPaperMm = 3.2;

        /// <summary>
        /// Fraction of a label's width by which a crowded label is slid along its row away from the
        /// segment midpoint.
        /// </summary>
        public const double DefaultLateralShiftFactor = 0.62;

        /// <summary>
        /// True only for the "architectural" layout (compared case-insensitively) when at least two
        /// of the five row kinds are requested, since only then are rows stacked; detail plus
        /// overall counts 2 and returns true, overall alone returns false.
        /// </summary>
        public static bool UsesDimensionRowSpacing(string layoutMethod, bool includeDetail, bool includeOverall, bool includeBays = false, bool includeFacadeOverall = false, bool includeGrids = false) =>
            string.Equals(layoutMethod, "architectural", StringComparison.OrdinalIgnoreCase) &&
            ((includeDetail ? 1 : 0) + (includeBays ? 1 : 0) + (includeOverall ? 1 : 0) + (includeFacadeOverall ? 1 : 0) + (includeGrids ? 1 : 0)) >= 2;
        /// <summary>
        /// Parses user input into a finite number above zero, returning either the value or a
        /// message that names the field. Non-string values are first turned into invariant text,
        /// and every comma becomes a period before parsing, so "2,5" reads as 2.5 and "1,000" reads
        /// as 1.
        /// </summary>
        public static (double? Value, string? Error) PositiveNumber(object? text, string label)
        {
            if (text == null)
                return (null, $"Enter a valid number for {label}.");
            // Null input and text that is empty after trimming both get the generic message.
            string s = (Convert.ToString(text, CultureInfo.InvariantCulture) ?? "").Trim();
            if (s.Length == 0)
                return (null, $"Enter a valid number for {label}.");

            // NumberStyles.Float accepts forms such as 1e3; NaN and infinity parse successfully,
            // so they are rejected separately here.
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ||
                double.IsNaN(result) || double.IsInfinity(result))
            {
                return (null, $"Enter a valid number for {label}.");
            }

            // Zero and negatives get a range message rather than the parse message, so the user
            // can tell the two failures apart.
            if (result <= 0)
                return (null, $"{label} must be greater than 0.");

            return (result, null);
        }

        /// <summary>
        /// Same parsing rules as PositiveNumber, but zero passes; only negative values get the
        /// range message.
        /// </summary>
        public static (double? Value, string? Error) NonnegativeNumber(object? text, string label)
        {
            if (text == null)
                return (null, $"Enter a valid number for {label}.");
            string s = (Convert.ToString(text, CultureInfo.InvariantCulture) ?? "").Trim();
            if (s.Length == 0)
                return (null, $"Enter a valid number for {label}.");

            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ||
                double.IsNaN(result) || double.IsInfinity(result))
            {
                return (null, $"Enter a valid number for {label}.");
            }

            if (result < 0)
                return (null, $"{label} must be 0 or greater.");

            return (result, null);
        }

        /// <summary>
        /// Derives the first offset and row spacing for stacked dimension rows from text height and
        /// view scale, on paper and in model mm. Worked: scale 100, text 2.5, 2 tiers gives paper
        /// spacing max(6, 2.5*2.4+1 = 7) = 7, first offset max(8, 2.5*3.2+1.5 = 9.5) = 9.5, model
        /// values 700 and 950, and a corridor of 950 + 700 = 1650 mm.
        /// </summary>
        public static Dictionary<string, object?> RecommendDimensionOffsetAndSpacingMmForScale(
            int viewScale = 100,
            double textHeightPaperMm = 2.5,
            int tierCount = 2)
        {
            // Scale, text height and tier count are each clamped to at least 1, so zero or
            // negative inputs still produce a usable corridor.
            int scale = Math.Max(1, viewScale);
            double textH = Math.Max(1.0, textHeightPaperMm);
            int tiers = Math.Max(1, tierCount);
            // Spacing floors at 6 paper mm; the 2.4×height+1 term only takes over above about 2.08
            // mm text.
            double paperSpacing = Math.Round(Math.Max(6.0, (textH * 2.4 + 1.0)), 2);
            // DefaultLeaderStepPaperMm is used here as a multiplier of text height; the first
            // offset floors at 8 paper mm, which holds up to 2.0 mm text.
            double paperFirst = Math.Round(Math.Max(8.0, (textH * AutoDimensionGeometry.DefaultLeaderStepPaperMm + 1.5)), 2);
            double modelSpacing = Math.Round(paperSpacing * scale, 1);
            double modelFirst = Math.Round(paperFirst * scale, 1);
            // The corridor is the first offset plus one spacing for each tier after the first; a
            // single tier gives just the first offset.
            double overall = Math.Round(modelFirst + Math.Max(0, tiers - 1) * modelSpacing, 1);
            return new Dictionary<string, object?>
            {
                ["view_scale"] = scale,
                ["text_height_paper_mm"] = Math.Round(textH, 2),
                ["tier_count"] = tiers,
                ["recommended_paper_spacing_mm"] = paperSpacing,
                ["recommended_paper_first_offset_mm"] = paperFirst,
                ["recommended_model_row_spacing_mm"] = modelSpacing,
                ["recommended_model_first_offset_mm"] = modelFirst,
                ["total_corridor_model_mm"] = overall,
            };
        }

        /// <summary>
        /// Picks a printed row spacing that clears the text plus its offset, or a larger style snap
        /// distance when given. A null or non-positive size falls back to 2.5 mm, a null or
        /// negative offset to 1 mm, and a missing or non-positive snap to 0. Example: size 2.5,
        /// offset 1, no snap gives fontNeeded 1 + 3.75 + 0.5 = 5.25 and paper_mm 5.25; with snap 8
        /// the result is 8 and used_snap is true.
        /// </summary>
        public static Dictionary<string, object?> PaperSpacingRecommendation(
            double? textSizeMm = null,
            double? textOffsetMm = null,
            double? snapMm = null)
        {
            double textSize = textSizeMm is > 0 ? textSizeMm.Value : AutoDimensionGeometry.DefaultTextHeightPaperMm;
            double textOffset = textOffsetMm != null && textOffsetMm.Value >= 0 ? textOffsetMm!.Value : 1.0;
            double snap = snapMm is > 0 ? snapMm.Value : 0.0;
            double dashPadding = 0.5;
            double fontNeeded = textOffset + 1.5 * textSize + dashPadding;
            // The result is at least 4 paper mm whatever the font needs, and not below the snap.
            double recommended = Math.Max(snap, Math.Max(4.0, fontNeeded));
            // used_snap compares the snap only with fontNeeded, not with the 4 mm floor, so a snap
            // of 3.5 against fontNeeded 3 reports true although the 4 mm floor set the value.
            bool usedSnap = snap > 0 && snap >= fontNeeded;
            return new Dictionary<string, object?>
            {
                ["paper_mm"] = Math.Round(recommended, 2),
                ["font_needed_mm"] = Math.Round(fontNeeded, 2),
                ["text_size_mm"] = Math.Round(textSize, 2),
                ["text_offset_mm"] = Math.Round(textOffset, 2),
                ["snap_mm"] = Math.Round(snap, 2),
                ["used_snap"] = usedSnap,
                ["summary"] = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.##} mm printed ({1})",
                    recommended,
                    usedSnap ? "style snap distance" : "font height + offset clearance"),
            };
        }

        /// <summary>
        /// Rates how crowded a chain is by counting segments too short to hold a label at the given
        /// scale, and suggests a tier spacing that grows by 35% once any segment is crowded.
        /// Non-positive lengths are dropped before counting, and a null sequence is treated as
        /// empty.
        /// </summary>
        public static Dictionary<string, object?> AnalyzeMultiTierDimensionChainDensity(
            IEnumerable<double> segmentLengthsMm,
            int viewScale = 100,
            double textSizePaperMm = 2.5,
            int tierCount = 2)
        {
            int scale = Math.Max(1, viewScale);
            double textSize = Math.Max(1.0, textSizePaperMm);
            var lengths = (segmentLengthsMm ?? Enumerable.Empty<double>())
                .Where(x => x > 0).ToList();
            // With no usable segments the result is SPARSE with the base spacing, and it carries
            // no tier_count entry.
            if (lengths.Count == 0)
            {
                return new Dictionary<string, object?>
                {
                    ["segment_count"] = 0,
                    ["crowded_count"] = 0,
                    ["crowded_ratio_pct"] = 0.0,
                    ["recommended_tier_spacing_model_mm"] = Math.Round((textSize * AutoDimensionGeometry.DefaultTextHeightPaperMm + 1.5) * scale, 1),
                    ["density_class"] = "SPARSE",
                };
            }
            // A segment is crowded when shorter than three text heights on paper; 2.5 mm text at
            // 1:100 means under 750 model mm.
            double minReadableModelMm = textSize * 3.0 * scale;
            int crowded = lengths.Count(x => x < minReadableModelMm);
            // Percentage to one decimal. 3 crowded of 8 gives 37.5, which falls in MODERATE (15 up
            // to 40); 40 and above is HIGH_CONGESTION, below 15 CLEAN.
            double crowdedRatio = Math.Round(crowded * 100.0 / lengths.Count, 1);
            // Any crowded segment widens the spacing by 35%: the 775 mm example becomes 1046.3 mm.
            double tierPad = crowded > 0 ? 1.35 : 1.0;
            double recommendedTierSpacing = Math.Round(
                (textSize * AutoDimensionGeometry.DefaultTextHeightPaperMm + 1.5) * scale * tierPad, 1);
            string dens = crowdedRatio >= 40.0 ? "HIGH_CONGESTION" :
                crowdedRatio >= 15.0 ? "MODERATE" : "CLEAN";
            return new Dictionary<string, object?>
            {
                ["segment_count"] = lengths.Count,
                ["crowded_count"] = crowded,
                ["crowded_ratio_pct"] = crowdedRatio,
                ["recommended_tier_spacing_model_mm"] = recommendedTierSpacing,
                ["tier_count"] = Math.Max(1, tierCount),
                ["density_class"] = dens,
            };
        }

        /// <summary>
        /// Approximates a label's printed box from its character count only. Blank labels are sized
        /// as the three-character "000", and any label counts at least two characters wide.
        /// Example: "1200" with defaults is 4*2.5*0.68 + 2.4 = 9.2 mm wide and 2.5*1.35 + 1.2 =
        /// 4.575 mm tall.
        /// </summary>
        public static (double Width, double Height) EstimateTextBoxPaperMm(
            string? labelText,
            double textHeightPaperMm = 2.5,
            double charWidthRatio = AutoDimensionGeometry.DefaultCharWidthRatio,
            double paddingPaperMm = AutoDimensionGeometry.DefaultBoxPaddingPaperMm)
        {
            string text = string.IsNullOrWhiteSpace(labelText) ? "000" : labelText.Trim();
            double width = Math.Max(2, text.Length) * textHeightPaperMm * charWidthRatio + 2.0 * paddingPaperMm;
            double height = textHeightPaperMm * 1.35 + 2.0 * (paddingPaperMm * 0.5);
            return (width, height);
        }

        /// <summary>
        /// Normalises a 2D vector, returning null when its length is at or below eps so callers can
        /// treat zero-length directions as absent.
        /// </summary>
        public static (double X, double Y)? Unit2(double dx, double dy, double eps = 1e-9)
        {
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= eps)
                return null;
            return (dx / length, dy / length);
        }

        /// <summary>
        /// Plain dot product; 1 for equal unit vectors, 0 for perpendicular ones.
        /// </summary>
        public static double Dot2(
        (double X, double Y) a,
        (double X, double Y) b) =>
            a.X * b.X + a.Y * b.Y;

        /// <summary>
        /// Z component of the 3D cross product: positive when b turns counter-clockwise from a,
        /// zero when they are parallel. The intersection and inside tests below are built on its
        /// sign.
        /// </summary>
        public static double Cross2(
            (double X, double Y) a,
            (double X, double Y) b) =>
            a.X * b.Y - a.Y * b.X;

        /// <summary>
        /// Shortest distance from point P to segment AB, found by projecting P onto the line AB and
        /// clamping the projection to the segment, so points beyond an end measure to that end.
        /// </summary>
        public static double PointSegmentDistance2D(
            double px, double py,
            double ax, double ay,
            double bx, double by)
        {
            double abX = bx - ax;
            double abY = by - ay;
            double lengthSquared = abX * abX + abY * abY;
            double t;

            // A segment whose squared length is at most 1e-12 is treated as the single point A,
            // which avoids dividing by nearly zero.
            if (lengthSquared <= 1e-12)
            {
                double dx0 = px - ax;
                double dy0 = py - ay;
                return Math.Sqrt(dx0 * dx0 + dy0 * dy0);
            }

            // t is the fraction along AB of P's foot point. Example: A=(0,0), B=(10,0), P=(12,3)
            // gives t=1.2, clamped to 1, so the distance is to (10,0): sqrt(4+9) ≈ 3.61.
            t = ((px - ax) * abX + (py - ay) * abY) / lengthSquared;
            t = Math.Max(0.0, Math.Min(1.0, t));

            double cx = ax + t * abX;
            double cy = ay + t * abY;
            double dx = px - cx;
            double dy = py - cy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Distance between two segments: zero when they cross, otherwise the least of the four
        /// endpoint-to-segment distances, which is exact for non-crossing segments in the plane.
        /// Collinear overlapping segments are not reported as crossing, but one of their endpoint
        /// distances is then 0.
        /// </summary>
        public static double SegmentDistance(
            (double X, double Y) a0,
            (double X, double Y) a1,
            (double X, double Y) b0,
            (double X, double Y) b1)
        {
            if (SegmentsIntersect2D(a0, a1, b0, b1))
                return 0.0;

            double d1 = PointSegmentDistance2D(a0.X, a0.Y, b0.X, b0.Y, b1.X, b1.Y);
            double d2 = PointSegmentDistance2D(a1.X, a1.Y, b0.X, b0.Y, b1.X, b1.Y);
            double d3 = PointSegmentDistance2D(b0.X, b0.Y, a0.X, a0.Y, a1.X, a1.Y);
            double d4 = PointSegmentDistance2D(b1.X, b1.Y, a0.X, a0.Y, a1.X, a1.Y);
            return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
        }

        /// <summary>
        /// Solves a0 + t·r = b0 + u·s with cross products and accepts the hit when both t and u lie
        /// in [0, 1] widened by 1e-7, so segments that only touch at an end count as crossing.
        /// </summary>
        private static bool SegmentsIntersect2D(
            (double X, double Y) a0,
            (double X, double Y) a1,
            (double X, double Y) b0,
            (double X, double Y) b1)
        {
            (double X, double Y) r = (a1.X - a0.X, a1.Y - a0.Y);
            (double X, double Y) s = (b1.X - b0.X, b1.Y - b0.Y);
            double denom = Cross2(r, s);
            // Parallel and collinear pairs return false here; SegmentDistance then relies on its
            // endpoint distances.
            if (Math.Abs(denom) <= 1e-10)
                return false;

            (double X, double Y) diff = (b0.X - a0.X, b0.Y - a0.Y);
            double t = Cross2(diff, s) / denom;
            double u = Cross2(diff, r) / denom;
            const double tol = 1e-7;
            return t >= -tol && t <= 1.0 + tol && u >= -tol && u <= 1.0 + tol;
        }

        /// <summary>
        /// Builds a wall record from centreline endpoints and thickness, precomputing unit
        /// direction, left normal, half width and an axis-aligned bounding box padded by the half
        /// width. Returns null for segments of length 1e-6 or less, so callers must skip such
        /// walls.
        /// </summary>
        public static WallFootprint2D? Footprint(
            string key,
            (double X, double Y) p0,
            (double X, double Y) p1,
            double width,
            long id = 0,
            bool structural = false,
            bool curtain = false)
        {
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 1e-6)
                return null;

            double ux = dx / length;
            double uy = dy / length;
            // The normal is the direction turned 90° counter-clockwise: a wall from (0,0) to
            // (10,0) gets U=(1,0) and N=(0,1).
            double nx = -uy;
            double ny = ux;
            // Negative widths are treated as zero thickness.
            double halfWidth = Math.Max(0.0, width * 0.5);
            // The box grows only by the half width projected on each axis; for that wall with
            // width 1 the box is X 0..10 and Y -0.5..0.5, with no growth beyond the ends.
            double polygonExpandX = Math.Abs(nx) * halfWidth;
            double polygonExpandY = Math.Abs(ny) * halfWidth;

            return new WallFootprint2D
            {
                Key = key ?? "",
                Id = id,
                X0 = p0.X,
                Y0 = p0.Y,
                X1 = p1.X,
                Y1 = p1.Y,
                Ux = ux,
                Uy = uy,
                Nx = nx,
                Ny = ny,
                Length = length,
                HalfWidth = halfWidth,
                MinX = Math.Min(p0.X, p1.X) - polygonExpandX,
                MaxX = Math.Max(p0.X, p1.X) + polygonExpandX,
                MinY = Math.Min(p0.Y, p1.Y) - polygonExpandY,
                MaxY = Math.Max(p0.Y, p1.Y) + polygonExpandY,
                Structural = structural,
                Curtain = curtain,
            };
        }

        /// <summary>
        /// Returns the wall rectangle as four corners in the order +N at start, -N at start, -N at
        /// end, +N at end, so consecutive corners (wrapping from the last back to the first) form
        /// its four edges.
        /// </summary>
        internal static (double X, double Y)[] CenterlineCorners(
            WallFootprint2D wall)
        {
            double offsetX = wall.Nx * wall.HalfWidth;
            double offsetY = wall.Ny * wall.HalfWidth;
            return new[]
            {
                (wall.X0 + offsetX, wall.Y0 + offsetY),
                (wall.X0 - offsetX, wall.Y0 - offsetY),
                (wall.X1 - offsetX, wall.Y1 - offsetY),
                (wall.X1 + offsetX, wall.Y1 + offsetY),
            };
        }

        /// <summary>
        /// Inside test for a convex quad: the point is inside or on an edge (within 1e-9) when its
        /// cross products against all four edges share one sign, which works for either corner
        /// winding.
        /// </summary>
        internal static bool PointInConvexQuad(
            (double X, double Y) point,
            (double X, double Y)[] corners)
        {
            double[] crosses = Enumerable.Range(0, 4)
                .Select(i =>
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % 4];
                    return (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
                })
                .ToArray();

            bool allNonNegative = crosses.All(s => s >= -1e-9);
            bool allNonPositive = crosses.All(s => s <= 1e-9);
            return allNonNegative || allNonPositive;
        }

        /// <summary>
        /// Tests whether two wall rectangles come within maxDistance of each other. A padded
        /// bounding-box check rejects distant pairs cheaply, then a corner-containment check
        /// catches one rectangle lying inside the other, and finally all 16 edge pairs are measured
        /// with SegmentDistance.
        /// </summary>
        public static bool Near(
            WallFootprint2D a,
            WallFootprint2D b,
            double maxDistance)
        {
            // Negative distances are treated as zero, so only touching or overlapping rectangles
            // count as near then.
            double tolerance = Math.Max(0.0, maxDistance);
            if (a.MaxX + tolerance < b.MinX ||
                b.MaxX + tolerance < a.MinX ||
                a.MaxY + tolerance < b.MinY ||
                b.MaxY + tolerance < a.MinY)
            {
                return false;
            }

            var centerlineA = CenterlineCorners(a);
            var centerlineB = CenterlineCorners(b);

            // Edge distances alone would miss one rectangle lying wholly inside the other without
            // touching its edges, so one corner of each is tested for containment first.
            if (PointInConvexQuad(centerlineA[0], centerlineB))
                return true;
            if (PointInConvexQuad(centerlineB[0], centerlineA))
                return true;

            for (int idxA = 0; idxA < centerlineA.Length; idxA++)
            {
                var a0 = centerlineA[idxA];
                var a1 = centerlineA[(idxA + 1) % centerlineA.Length];

                for (int idxB = 0; idxB < centerlineB.Length; idxB++)
                {
                    var b0 = centerlineB[idxB];
                    var b1 = centerlineB[(idxB + 1) % centerlineB.Length];

                    // The extra 1e-8 keeps pairs at exactly maxDistance from failing through
                    // rounding.
                    if (SegmentDistance(a0, a1, b0, b1) <= tolerance + 1e-8)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a symmetric adjacency list keyed by wall key, calling Near once for each
        /// unordered pair, n·(n-1)/2 calls in all. Every key gets an entry, even walls with no
        /// neighbour, so ConnectedComponents returns them as one-wall components; footprints
        /// sharing a key share one entry and, when near each other, list that key as its own
        /// neighbour.
        /// </summary>
        public static Dictionary<string, List<string>> NeighborhoodIndex(
            IReadOnlyList<WallFootprint2D> footprints,
            double maxDistance)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            foreach (var footprint in footprints)
            {
                if (!result.ContainsKey(footprint.Key))
                    result[footprint.Key] = new List<string>();
            }

            for (int i = 0; i < footprints.Count; i++)
            {
                var a = footprints[i];
                for (int j = i + 1; j < footprints.Count; j++)
                {
                    var b = footprints[j];
                    if (Near(a, b, maxDistance))
                    {
                        result[a.Key].Add(b.Key);
                        result[b.Key].Add(a.Key);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Breadth-first search over the adjacency map, started from keys in ordinal order so
        /// component order and member order do not depend on dictionary order. A neighbour key with
        /// no entry of its own still joins the component but is not expanded further.
        /// </summary>
        public static List<List<string>> ConnectedComponents(
            Dictionary<string, List<string>> adjacency)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var components = new List<List<string>>();

            foreach (var key in adjacency.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                // visited.Add returns false for keys already pulled into an earlier component, so
                // each key appears in exactly one component.
                if (!visited.Add(key))
                    continue;

                var component = new List<string>();
                var queue = new Queue<string>();
                queue.Enqueue(key);

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    component.Add(current);

                    if (!adjacency.TryGetValue(current, out var neighbors))
                        continue;

                    foreach (var neighbor in neighbors)
                    {
                        if (visited.Add(neighbor))
                            queue.Enqueue(neighbor);
                    }
                }

                components.Add(component);
            }

            return components;
        }

        /// <summary>
        /// Decides for each wall whether it is exterior, interior or unknown, and which normal side
        /// faces out. ExteriorTopology results are kept first when exterior with a direction;
        /// remaining walls are ray-tested on both normal sides, and walls open on both sides fall
        /// back to facing away from the mean of all wall midpoints. Null or empty input yields an
        /// empty map.
        /// </summary>
        public static Dictionary<string, ExteriorClassificationResult> ExteriorClassification(
            IReadOnlyList<WallFootprint2D> footprints,
            double nearbyGapFt = 1.0)
        {
            var result = new Dictionary<string, ExteriorClassificationResult>(StringComparer.Ordinal);
            if (footprints == null || footprints.Count == 0) return result;

            var topologyResult = ExteriorTopology(footprints, nearbyGapFt);
            // ToDictionary throws on duplicate keys, so footprint keys must be unique when they
            // reach this method.
            var footprintLookup = footprints.ToDictionary(f => f.Key, f => f, StringComparer.Ordinal);

            foreach (var wall in footprints)
            {
                if (topologyResult.TryGetValue(wall.Key, out var topo) && topo.Status == "exterior" && topo.Outward != null)
                {
                    result[wall.Key] = topo;
                    continue;
                }

                // +1 casts rays along N, -1 along -N; a side counts as blocked when other walls
                // lie across it.
                bool blockedLeft = IsSideBlockedByParallelWalls(wall, footprints, +1);
                bool blockedRight = IsSideBlockedByParallelWalls(wall, footprints, -1);

                // Open on +N but blocked on -N: the open side faces outward.
                if (!blockedLeft && blockedRight)
                {
                    result[wall.Key] = new ExteriorClassificationResult
                    {
                        Status = "exterior",
                        Outward = (wall.Nx, wall.Ny),
                        SideSign = +1,
                        Reason = "Exposed on positive normal side; interior walls on negative side."
                    };
                }
                else if (blockedLeft && !blockedRight)
                {
                    // Mirror case: open on -N only, so the outward vector is -N.
                    result[wall.Key] = new ExteriorClassificationResult
                    {
                        Status = "exterior",
                        Outward = (-wall.Nx, -wall.Ny),
                        SideSign = -1,
                        Reason = "Exposed on negative normal side; interior walls on positive side."
                    };
                }
                else if (blockedLeft && blockedRight)
                {
                    // Blocked on both sides: an interior wall with no outward direction.
                    result[wall.Key] = new ExteriorClassificationResult
                    {
                        Status = "interior",
                        Outward = null,
                        SideSign = null,
                        Reason = "Bounded on both normal sides by surrounding walls."
                    };
                }
                else
                {
                    // Open on both sides: the wall faces away from the centroid of all wall
                    // midpoints. With centroid (5,5), a wall midpoint at (5,10) and N=(0,1), the
                    // dot product is 5, so sideSign is +1 and outward is (0,1).
                    double centerX = footprints.Average(w => 0.5 * (w.X0 + w.X1));
                    double centerY = footprints.Average(w => 0.5 * (w.Y0 + w.Y1));
                    double midX = 0.5 * (wall.X0 + wall.X1);
                    double midY = 0.5 * (wall.Y0 + wall.Y1);
                    double cross = (midX - centerX) * wall.Nx + (midY - centerY) * wall.Ny;
                    // A wall whose midpoint offset from the centroid is nearly perpendicular to N
                    // (dot within 1e-6) defaults to +N.
                    int sideSign = cross >= -1e-6 ? +1 : -1;

                    result[wall.Key] = new ExteriorClassificationResult
                    {
                        Status = footprints.Count == 1 ? "unknown" : "exterior",
                        Outward = (sideSign * wall.Nx, sideSign * wall.Ny),
                        SideSign = sideSign,
                        Reason = footprints.Count == 1
                            ? "Single isolated wall; exterior direction inferred from normal."
                            : "Perimeter wall exposed on outer boundary."
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Casts rays from the points at 25%, 50% and 75% along the centreline in the chosen normal
        /// direction and calls the side blocked when at least two of the three rays hit another
        /// wall. Any wall segment not parallel to the ray can block it, whatever its orientation.
        /// </summary>
        private static bool IsSideBlockedByParallelWalls(
            WallFootprint2D target,
            IReadOnlyList<WallFootprint2D> allWalls,
            int sideSign)
        {
            double dirX = sideSign * target.Nx;
            double dirY = sideSign * target.Ny;
            double[] tParams = { 0.25, 0.50, 0.75 };
            int blockedCount = 0;

            foreach (double t in tParams)
            {
                double px = target.X0 + (target.X1 - target.X0) * t;
                double py = target.Y0 + (target.Y1 - target.Y0) * t;

                bool rayBlocked = false;
                foreach (var neighbor in allWalls)
                {
                    // The target does not block itself; because keys are compared ordinally, any
                    // other wall sharing its key is skipped as well.
                    if (string.Equals(neighbor.Key, target.Key, StringComparison.Ordinal))
                        continue;

                    if (RayHitsSegment2D(px, py, dirX, dirY,
                        neighbor.X0, neighbor.Y0, neighbor.X1, neighbor.Y1, out double rayT))
                    {
                        // Hits within the wall's own half width plus 0.05 ft are ignored, so walls
                        // joined at this wall's face do not block it; with half width 0.5 a hit
                        // must lie beyond 0.55 ft. rayT is a distance in feet because the normal
                        // is a unit vector.
                        if (rayT > target.HalfWidth + 0.05)
                        {
                            rayBlocked = true;
                            break;
                        }
                    }
                }

                if (rayBlocked)
                    blockedCount++;
            }

            // Two of three rays must be blocked, so a single open ray does not decide the result
            // either way.
            return blockedCount >= 2;
        }

        /// <summary>
        /// Intersects the ray O + t·D (t &gt; 0) with the segment A + u·(B−A) using cross products;
        /// on a hit rayT is the ray parameter, which equals the distance when D is a unit vector.
        /// The 1e-4 margins let the ray graze segment ends and discard hits at the ray's origin.
        /// </summary>
        private static bool RayHitsSegment2D(
            double ox, double oy,
            double dx, double dy,
            double ax, double ay,
            double bx, double by,
            out double rayT)
        {
            rayT = 0.0;
            double abx = bx - ax;
            double aby = by - ay;
            double crossRayWall = Cross2((dx, dy), (abx, aby));
            // A ray parallel to the segment reports no hit, even when collinear with it.
            if (Math.Abs(crossRayWall) <= 1e-9)
                return false;

            double diffX = ax - ox;
            double diffY = ay - oy;
            double t = Cross2((diffX, diffY), (abx, aby)) / crossRayWall;
            double u = Cross2((diffX, diffY), (dx, dy)) / crossRayWall;

            if (t > 1e-4 && u >= -1e-4 && u <= 1.0 + 1e-4)
            {
                rayT = t;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Outward direction of one wall, obtained by classifying the whole set on each call, so
        /// its cost grows with the full list every time. Returns null when the wall is classified
        /// without a direction (interior), and the wall's own +N when its key is not among the
        /// footprints.
        /// </summary>
        public static (double X, double Y)? ExteriorSide(
            WallFootprint2D target,
            IReadOnlyList<WallFootprint2D> footprints,
            double nearbyGapFt = 1.0)
        {
            var classifications = ExteriorClassification(footprints, nearbyGapFt);
            if (classifications.TryGetValue(target.Key, out var result))
                return result.Outward;

            return (target.Nx, target.Ny);
        }

        /// <summary>
        /// Counts for the wall adjacency graph. Each undirected edge sits in both neighbours'
        /// lists, hence the halving; exterior and interior counts come from a fresh
        /// ExteriorClassification, so walls labelled unknown are in neither count.
        /// </summary>
        public static Dictionary<string, object?> SummarizeWallAdjacencyGraphTopology(
            IReadOnlyList<WallFootprint2D> footprints,
            double nearbyGapFt = 1.0)
        {
            var index = NeighborhoodIndex(footprints, nearbyGapFt);
            var components = ConnectedComponents(index);
            int edgeCount = index.Values.Sum(v => v.Count) / 2;
            var classifications = ExteriorClassification(footprints, nearbyGapFt);
            int exteriorCount = classifications.Values.Count(c => c.Status == "exterior");
            int interiorCount = classifications.Values.Count(c => c.Status == "interior");

            return new Dictionary<string, object?>
            {
                ["wall_count"] = footprints.Count,
                ["edge_count"] = edgeCount,
                ["component_count"] = components.Count,
                ["largest_component_size"] = components.Count > 0 ? components.Max(c => c.Count) : 0,
                ["exterior_wall_count"] = exteriorCount,
                ["interior_wall_count"] = interiorCount,
            };
        }

        /// <summary>
        /// Marks walls lying on the outer bounding envelope as exterior. Walls running mostly along
        /// X are tested against the top and bottom envelope edges, the others against the right and
        /// left; a wall within the snap distance of an edge is exterior when rays toward that edge
        /// are not blocked. Fewer than three walls give an empty map, and walls matching no edge
        /// get no entry.
        /// </summary>
        public static Dictionary<string, ExteriorClassificationResult> ExteriorTopology(
            IReadOnlyList<WallFootprint2D> footprints,
            double snapToleranceFt = 1.0)
        {
            var result = new Dictionary<string, ExteriorClassificationResult>(StringComparer.Ordinal);
            if (footprints == null || footprints.Count < 3)
                return result;

            // The envelope uses centreline endpoints only, not the thickness-padded boxes.
            double minX = footprints.Min(f => Math.Min(f.X0, f.X1));
            double maxX = footprints.Max(f => Math.Max(f.X0, f.X1));
            double minY = footprints.Min(f => Math.Min(f.Y0, f.Y1));
            double maxY = footprints.Max(f => Math.Max(f.Y0, f.Y1));

            double envelopeWidth = Math.Max(0.001, maxX - minX);
            double envelopeHeight = Math.Max(0.001, maxY - minY);
            // Snap tolerance grows with the smaller envelope side: a 100 × 40 ft plan gives max(1,
            // 40 * 0.08) = 3.2 ft, so walls with midpoints within 3.2 ft of an edge are
            // candidates.
            double dynamicSnap = Math.Max(snapToleranceFt, Math.Min(envelopeWidth, envelopeHeight) * 0.08);

            foreach (var wall in footprints)
            {
                double midX = 0.5 * (wall.X0 + wall.X1);
                double midY = 0.5 * (wall.Y0 + wall.Y1);

                if (Math.Abs(wall.Ux) >= Math.Abs(wall.Uy))
                {
                    if (Math.Abs(midY - maxY) <= dynamicSnap)
                    {
                        // The sign is chosen so the outward vector points toward +Y: for N=(0,-1)
                        // the sign is -1 and outward becomes (0,1).
                        int sign = wall.Ny >= 0 ? +1 : -1;
                        if (!IsSideBlockedByParallelWalls(wall, footprints, sign))
                        {
                            result[wall.Key] = new ExteriorClassificationResult
                            {
                                Status = "exterior",
                                Outward = (sign * wall.Nx, sign * wall.Ny),
                                SideSign = sign,
                                Reason = "Outer northern envelope boundary."
                            };
                            // Skips the bottom-edge test, so in a very thin envelope a wall near
                            // both edges is settled by the top edge first.
                            continue;
                        }
                    }
                    if (Math.Abs(midY - minY) <= dynamicSnap)
                    {
                        // Sign chosen so the outward vector points toward -Y.
                        int sign = wall.Ny <= 0 ? +1 : -1;
                        if (!IsSideBlockedByParallelWalls(wall, footprints, sign))
                        {
                            result[wall.Key] = new ExteriorClassificationResult
                            {
                                Status = "exterior",
                                Outward = (sign * wall.Nx, sign * wall.Ny),
                                SideSign = sign,
                                Reason = "Outer southern envelope boundary."
                            };
                        }
                    }
                }
                else
                {
                    if (Math.Abs(midX - maxX) <= dynamicSnap)
                    {
                        // Sign chosen so the outward vector points toward +X.
                        int sign = wall.Nx >= 0 ? +1 : -1;
                        if (!IsSideBlockedByParallelWalls(wall, footprints, sign))
                        {
                            result[wall.Key] = new ExteriorClassificationResult
                            {
                                Status = "exterior",
                                Outward = (sign * wall.Nx, sign * wall.Ny),
                                SideSign = sign,
                                Reason = "Outer eastern envelope boundary."
                            };
                            // Skips the left-edge test once the right edge has claimed the wall.
                            continue;
                        }
                    }
                    if (Math.Abs(midX - minX) <= dynamicSnap)
                    {
                        // Sign chosen so the outward vector points toward -X.
                        int sign = wall.Nx <= 0 ? +1 : -1;
                        if (!IsSideBlockedByParallelWalls(wall, footprints, sign))
                        {
                            result[wall.Key] = new ExteriorClassificationResult
                            {
                                Status = "exterior",
                                Outward = (sign * wall.Nx, sign * wall.Ny),
                                SideSign = sign,
                                Reason = "Outer western envelope boundary."
                            };
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Perimeter is the summed length of walls classified exterior, and compactness is
        /// 4π·area/perimeter², using the bounding box of the thickness-padded wall boxes rather
        /// than an enclosed floor area. Ignoring thickness, a 10 × 10 ft square of four exterior
        /// walls gives 4π·100/1600 ≈ 0.7854. Null or empty input returns zeros.
        /// </summary>
        public static Dictionary<string, object?> SummarizeBuildingEnvelopePerimeterAndCompactness(
            IReadOnlyList<WallFootprint2D> footprints)
        {
            if (footprints == null || footprints.Count == 0)
                return new Dictionary<string, object?>
                {
                    ["perimeter_ft"] = 0.0,
                    ["bbox_area_sqft"] = 0.0,
                    ["compactness_ratio"] = 0.0,
                };

            var ext = ExteriorClassification(footprints);
            double perimeter = footprints
                .Where(f => ext.TryGetValue(f.Key, out var c) && c.Status == "exterior")
                .Sum(f => f.Length);

            double minX = footprints.Min(f => f.MinX);
            double maxX = footprints.Max(f => f.MaxX);
            double minY = footprints.Min(f => f.MinY);
            double maxY = footprints.Max(f => f.MaxY);
            double bboxArea = Math.Max(0.0, (maxX - minX) * (maxY - minY));

            // Without exterior walls the perimeter is zero and compactness is reported as 0
            // instead of dividing by zero.
            double compactness = perimeter > 0.000001
                ? Math.Round((4.0 * Math.PI * bboxArea) / (perimeter * perimeter), 4)
                : 0.0;

            return new Dictionary<string, object?>
            {
                ["perimeter_ft"] = Math.Round(perimeter, 3),
                ["bbox_area_sqft"] = Math.Round(bboxArea, 3),
                ["compactness_ratio"] = compactness,
            };
        }

        // ------------------------------------------------------------------
        // Stage 2: line-based axis-aligned dimension chain planning
        // ------------------------------------------------------------------

        /// <summary>
        /// Canonicalises a wall axis so it always runs in the +X direction (or +Y when vertical).
        /// This only fixes the chain's start/end winding so adjacent walls produce paired segments.
        /// </summary>
        public static (double X, double Y) CanonicalAxisForOutward(
            (double X, double Y) axis,
            (double X, double Y)? outward = null)
        {
            (double X, double Y) normalized = Unit2(axis.X, axis.Y) ?? (1.0, 0.0);
            if (outward != null && Unit2(outward.Value.X, outward.Value.Y) != null)
            {
                if (normalized.X < -1e-6 || (Math.Abs(normalized.X) <= 1e-6 && normalized.Y < 0))
                    return (-normalized.X, -normalized.Y);
            }
            // Worked flips: (-0.6, -0.8) becomes (0.6, 0.8) and (0, -1) becomes (0, 1), while
            // (0.6, -0.8) is kept because its X is already positive. A zero-length axis is
            // replaced by (1, 0) before this test.
            if (normalized.X < -1e-6 || (Math.Abs(normalized.X) <= 1e-6 && normalized.Y < 0))
                return (-normalized.X, -normalized.Y);
            return normalized;
        }

        /// <summary>
        /// Splits a list of walls into continuity runs: walls that share a single drafting axis, sit
        /// at roughly the same cross position, and are close enough to chain together. Each run is
        /// produced in axis order.
        /// </summary>
        public static List<List<WallFootprint2D>> ContinuousRunGroups(
            IReadOnlyList<WallFootprint2D> walls,
            double maxGapFt = 1.5,
            double maxCrossOffsetFt = 0.75,
            double angleCosineMin = 0.996)
        {
            var groups = new List<List<WallFootprint2D>>();
            if (walls == null || walls.Count == 0)
                return groups;

            // Walls are consumed from a working copy and each seed starts a new run, so each wall
            // lands in exactly one group and input order decides which wall seeds a run.
            var remaining = new List<WallFootprint2D>(walls);
            while (remaining.Count > 0)
            {
                var seed = remaining[0];
                remaining.RemoveAt(0);

                var run = new List<WallFootprint2D> { seed };
                // Direction and its left normal come from the seed only; seedCross is the seed
                // midpoint's offset along that normal, which candidates must match within
                // maxCrossOffsetFt.
                var axis = CanonicalAxisForOutward((seed.Ux, seed.Uy));
                var normalAxis = (X: -axis.Y, Y: axis.X);
                double seedCross = 0.5 * (seed.X0 + seed.X1) * normalAxis.X +
                                   0.5 * (seed.Y0 + seed.Y1) * normalAxis.Y;

                bool changed = true;
                // Full passes repeat until nothing joins, so walls that touch only a later-added
                // run member are still collected.
                while (changed)
                {
                    changed = false;
                    // Iterating backwards keeps the remaining indices valid while joined
                    // candidates are removed.
                    for (int i = remaining.Count - 1; i >= 0; i--)
                    {
                        var candidate = remaining[i];
                        // Allow partial angular drift so minor 3D plumb differences still chain.
                        double cosine = Math.Abs(candidate.Ux * axis.X + candidate.Uy * axis.Y);
                        // The default 0.996 accepts direction differences up to about 5.1 degrees,
                        // and the absolute value lets walls drawn in the opposite sense join.
                        if (cosine < angleCosineMin)
                            continue;
                        double candidateCross = 0.5 * (candidate.X0 + candidate.X1) * normalAxis.X +
                                                0.5 * (candidate.Y0 + candidate.Y1) * normalAxis.Y;
                        if (Math.Abs(candidateCross - seedCross) > maxCrossOffsetFt)
                            continue;
                        // Adjacency is checked against every wall already in the run, not only the
                        // seed.
                        bool adjacent = run.Any(item =>
                            SegmentDistance(
                                (item.X0, item.Y0), (item.X1, item.Y1),
                                (candidate.X0, candidate.Y0), (candidate.X1, candidate.Y1)) <= maxGapFt);
                        if (!adjacent)
                            continue;
                        run.Add(candidate);
                        remaining.RemoveAt(i);
                        changed = true;
                    }
                }
                // Members are ordered by midpoint projected on the seed axis, so each run reads
                // from low to high along that axis.
                run.Sort((a, b) =>
                {
                    double pa = 0.5 * (a.X0 + a.X1) * axis.X + 0.5 * (a.Y0 + a.Y1) * axis.Y;
                    double pb = 0.5 * (b.X0 + b.X1) * axis.X + 0.5 * (b.Y0 + b.Y1) * axis.Y;
                    return pa.CompareTo(pb);
                });
                groups.Add(run);
            }
            return groups;
        }

        /// <summary>
        /// One dictionary per tier row (detail / bays / overall); each further tier sits one row
        /// spacing further out from the first offset.
        /// </summary>
        public static List<Dictionary<string, object?>> StackWallDimensionTiers(
            WallFootprint2D wall,
            double firstOffsetFt,
            double rowSpacingFt,
            bool includeDetail = true,
            bool includeBays = false,
            bool includeOverall = true,
            (double X, double Y)? outward = null)
        {
            var tiers = new List<Dictionary<string, object?>>();

            // Without a supplied outward side the wall's own +N is used and copied into every
            // tier.
            var side = outward ?? (wall.Nx, wall.Ny);
            var axisCanonical = CanonicalAxisForOutward(
                (wall.Ux, wall.Uy),
                side);
            // Both ends are projected onto the canonical axis as scalar stations; rawMin and
            // rawMax are the chain ends, and opening, column and bay positions are compared with
            // them as stations on this same axis.
            double currentMin = wall.X0 * axisCanonical.X + wall.Y0 * axisCanonical.Y;
            double currentMax = wall.X1 * axisCanonical.X + wall.Y1 * axisCanonical.Y;
            double rawMin = Math.Min(currentMin, currentMax);
            double rawMax = Math.Max(currentMin, currentMax);

            // tierIndex advances only when a row is added, so offsets stay contiguous: with detail
            // and overall, detail sits at firstOffsetFt and overall at firstOffsetFt +
            // rowSpacingFt.
            int tierIndex = 0;
            if (includeDetail)
            {
                var positions = new List<double> { rawMin, rawMax };
                foreach (var pos in wall.OpeningSpanPositions)
                {
                    // Stations within 0.0001 ft of an end, or outside the wall, are dropped so
                    // they neither duplicate nor extend the ends.
                    if (pos <= rawMin + 0.0001 || pos >= rawMax - 0.0001)
                        continue;
                    positions.Add(pos);
                }
                foreach (var pos in wall.ColumnPositions)
                {
                    if (pos <= rawMin + 0.0001 || pos >= rawMax - 0.0001)
                        continue;
                    positions.Add(pos);
                }
                // Sorts the stations and merges any closer than 1e-4 ft.
                positions = DedupeSortedPositions(positions);
                tiers.Add(new Dictionary<string, object?>
                {
                    ["kind"] = "detail",
                    ["tier_index"] = tierIndex,
                    ["offset_ft"] = firstOffsetFt + tierIndex * rowSpacingFt,
                    ["wall_key"] = wall.Key,
                    ["positions"] = positions,
                    ["outward"] = side,
                });
                tierIndex++;
            }
            if (includeBays)
            {
                var positions = new List<double> { rawMin, rawMax };
                foreach (var pos in wall.BaySpanPositions)
                {
                    if (pos <= rawMin + 0.0001 || pos >= rawMax - 0.0001)
                        continue;
                    positions.Add(pos);
                }
                // Bay chain still needs column stops if the host is split so columns read attached.
                foreach (var pos in wall.ColumnPositions)
                {
                    if (pos <= rawMin + 0.0001 || pos >= rawMax - 0.0001)
                        continue;
                    positions.Add(pos);
                }
                positions = DedupeSortedPositions(positions);
                if (positions.Count >= 2)
                {
                    tiers.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "bays",
                        ["tier_index"] = tierIndex,
                        ["offset_ft"] = firstOffsetFt + tierIndex * rowSpacingFt,
                        ["wall_key"] = wall.Key,
                        ["positions"] = positions,
                        ["outward"] = side,
                    });
                    tierIndex++;
                }
            }
            if (includeOverall)
            {
                // Skip the overall row when the only existing tier already measures just the two wall ends.
                var positions = new List<double> { rawMin, rawMax };
                // For example, a detail row on a wall with no openings or columns already holds
                // just [rawMin, rawMax]; with two earlier rows the overall row is still added.
                if (tiers.Count == 1
                    && tiers[0].TryGetValue("positions", out var existing)
                    && existing is List<double> previous
                    && previous.Count == 2)
                {
                    // An overall would just repeat the same pair.
                }
                else
                {
                    tiers.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "overall",
                        ["tier_index"] = tierIndex,
                        ["offset_ft"] = firstOffsetFt + tierIndex * rowSpacingFt,
                        ["wall_key"] = wall.Key,
                        ["positions"] = positions,
                        ["outward"] = side,
                    });
                }
            }
            return tiers;
        }

        /// <summary>
        /// Groups exterior walls by the compass side their outward vector points to and emits one
        /// facade-wide overall row per side holding at least two walls, spanning the extreme end
        /// stations along the first wall's axis. Walls without a classification or without a
        /// direction are left out. Every facade row uses the offset of tier baseTierIndex, by
        /// default two row spacings beyond the first offset.
        /// </summary>
        public static List<Dictionary<string, object?>> ClusterExteriorFacades(
            IReadOnlyList<WallFootprint2D> exteriorWalls,
            Dictionary<string, ExteriorClassificationResult> classifications,
            double firstOffsetFt,
            double rowSpacingFt,
            int baseTierIndex = 2)
        {
            var result = new List<Dictionary<string, object?>>();
            if (exteriorWalls == null || exteriorWalls.Count == 0)
                return result;

            var facadeGroups = new Dictionary<string, List<WallFootprint2D>>(StringComparer.Ordinal);
            foreach (var wall in exteriorWalls)
            {
                if (classifications.TryGetValue(wall.Key, out var c) && c.Outward != null)
                {
                    var side = c.Outward.Value;
                    // The dominant component decides, with ties going to east or west: outward
                    // (0.3, -0.95) has the larger |Y| and negative Y, so SOUTH.
                    string faceDir = Math.Abs(side.X) >= Math.Abs(side.Y)
                        ? (side.X >= 0 ? "EAST" : "WEST")
                        : (side.Y >= 0 ? "NORTH" : "SOUTH");
                    if (!facadeGroups.TryGetValue(faceDir, out var list))
                    {
                        list = new List<WallFootprint2D>();
                        facadeGroups[faceDir] = list;
                    }
                    list.Add(wall);
                }
            }

            foreach (var pair in facadeGroups)
            {
                var walls = pair.Value;
                if (walls.Count < 2)
                    continue;

                // The first wall's outward vector and axis stand for the whole facade group.
                var side = classifications[walls[0].Key].Outward!;
                var axis = CanonicalAxisForOutward((walls[0].Ux, walls[0].Uy), side);
                var positions = new List<double>();
                foreach (var wall in walls)
                {
                    // Both endpoints of every wall are projected so the row spans the entire
                    // facade.
                    positions.Add(wall.X0 * axis.X + wall.Y0 * axis.Y);
                    positions.Add(wall.X1 * axis.X + wall.Y1 * axis.Y);
                }

                double start = positions.Min();
                double end = positions.Max();
                // A facade whose projected stations all coincide produces no row.
                if (end - start <= 0.0001)
                    continue;

                result.Add(new Dictionary<string, object?>
                {
                    ["kind"] = "facade_overall",
                    ["facade_side"] = pair.Key,
                    ["wall_keys"] = walls.Select(x => x.Key).ToList(),
                    ["positions"] = new List<double> { start, end },
                    ["offset_ft"] = firstOffsetFt + baseTierIndex * rowSpacingFt,
                    ["outward"] = side,
                    ["axis"] = axis,
                });
            }

            return result;
        }

        /// <summary>
        /// Plans clear-span rows between consecutive parallel walls, separately for walls running
        /// mostly along X (sorted by midpoint Y) and mostly along Y (sorted by midpoint X). Walls
        /// at exactly 45 degrees are grouped with the X-running walls.
        /// </summary>
        public static List<Dictionary<string, object?>> PlanInteriorRoomChains(
            IReadOnlyList<WallFootprint2D> walls,
            bool includeRoomClear = true,
            bool includePassThrough = false)
        {
            var result = new List<Dictionary<string, object?>>();
            // Fewer than two walls, or neither row kind requested, returns no rows.
            if (walls == null || walls.Count < 2 || (!includeRoomClear && !includePassThrough))
                return result;

            var horizontal = walls
                .Where(w => Math.Abs(w.Ux) >= Math.Abs(w.Uy))
                .OrderBy(w => 0.5 * (w.Y0 + w.Y1))
                .ToList();
            var vertical = walls
                .Where(w => Math.Abs(w.Uy) > Math.Abs(w.Ux))
                .OrderBy(w => 0.5 * (w.X0 + w.X1))
                .ToList();

            BuildParallelClearAndPassThroughChains(horizontal, isHorizontalWalls: true,
                includeRoomClear, includePassThrough, result);
            BuildParallelClearAndPassThroughChains(vertical, isHorizontalWalls: false,
                includeRoomClear, includePassThrough, result);
            return result;
        }

        /// <summary>
        /// Pairs each wall only with the next one in sort order. A pair counts when their spans
        /// overlap by more than 1 ft and their facing faces are more than 1 ft apart; each such
        /// pair may add a room_clear row, and the faces of all such pairs pool into one
        /// interior_chain row per orientation.
        /// </summary>
        private static void BuildParallelClearAndPassThroughChains(
            List<WallFootprint2D> sortedParallelWalls,
            bool isHorizontalWalls,
            bool includeRoomClear,
            bool includePassThrough,
            List<Dictionary<string, object?>> chains)
        {
            if (sortedParallelWalls.Count < 2)
                return;

            var passThroughPositions = new List<double>();
            var passThroughWallKeys = new List<string>();

            for (int i = 0; i < sortedParallelWalls.Count - 1; i++)
            {
                var lower = sortedParallelWalls[i];
                var upper = sortedParallelWalls[i + 1];

                double lowerMinCoord = isHorizontalWalls
                    ? Math.Min(lower.X0, lower.X1)
                    : Math.Min(lower.Y0, lower.Y1);
                double lowerMaxCoord = isHorizontalWalls
                    ? Math.Max(lower.X0, lower.X1)
                    : Math.Max(lower.Y0, lower.Y1);
                double upperMinCoord = isHorizontalWalls
                    ? Math.Min(upper.X0, upper.X1)
                    : Math.Min(upper.Y0, upper.Y1);
                double upperMaxCoord = isHorizontalWalls
                    ? Math.Max(upper.X0, upper.X1)
                    : Math.Max(upper.Y0, upper.Y1);

                // Overlap is measured along the wall direction: walls at X 0..10 and 6..20 overlap
                // on 6..10, 4 ft, which passes.
                double overlapStart = Math.Max(lowerMinCoord, upperMinCoord);
                double overlapEnd = Math.Min(lowerMaxCoord, upperMaxCoord);
                if (overlapEnd - overlapStart <= 1.0)
                    continue;

                double lowerCoord = isHorizontalWalls
                    ? 0.5 * (lower.Y0 + lower.Y1)
                    : 0.5 * (lower.X0 + lower.X1);
                double upperCoord = isHorizontalWalls
                    ? 0.5 * (upper.Y0 + upper.Y1)
                    : 0.5 * (upper.X0 + upper.X1);

                // Facing faces are the upper face of the lower wall and the lower face of the
                // upper wall; centres at 0 and 12 ft with half widths 0.5 give faces 0.5 and 11.5,
                // an 11 ft clear span.
                double lowerFaceCoord = lowerCoord + lower.HalfWidth;
                double upperFaceCoord = upperCoord - upper.HalfWidth;
                // Rejects walls that nearly touch or whose thick footprints overlap across the
                // gap.
                if (upperFaceCoord - lowerFaceCoord <= 1.0)
                    continue;

                // Station along the walls, at mid-overlap, stored as cross_coord to say where
                // along the walls the row is drawn.
                double midCrossCoord = 0.5 * (overlapStart + overlapEnd);

                if (includeRoomClear)
                {
                    chains.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "room_clear",
                        ["wall_keys"] = new List<string> { lower.Key, upper.Key },
                        ["axis"] = isHorizontalWalls ? (0.0, 1.0) : (1.0, 0.0),
                        ["cross_coord"] = midCrossCoord,
                        ["positions"] = new List<double> { lowerFaceCoord, upperFaceCoord },
                        ["clear_span_ft"] = upperFaceCoord - lowerFaceCoord,
                    });
                }

                // Both faces of both walls become stations; a wall shared by two successive pairs
                // adds the same values twice, and the dedupe below removes them.
                passThroughPositions.Add(lowerCoord - lower.HalfWidth);
                passThroughPositions.Add(lowerCoord + lower.HalfWidth);
                passThroughPositions.Add(upperCoord - upper.HalfWidth);
                passThroughPositions.Add(upperCoord + upper.HalfWidth);
                if (!passThroughWallKeys.Contains(lower.Key))
                    passThroughWallKeys.Add(lower.Key);
                if (!passThroughWallKeys.Contains(upper.Key))
                    passThroughWallKeys.Add(upper.Key);
            }

            // Four or more stations means at least one pair qualified.
            if (includePassThrough && passThroughPositions.Count >= 4)
            {
                chains.Add(new Dictionary<string, object?>
                {
                    ["kind"] = "interior_chain",
                    ["wall_keys"] = passThroughWallKeys,
                    ["axis"] = isHorizontalWalls ? (0.0, 1.0) : (1.0, 0.0),
                    ["positions"] = DedupeSortedPositions(passThroughPositions),
                });
            }
        }

        /// <summary>
        /// Assigns interior chains to three cycling lanes so dense chains do not all stack on one line.
        /// </summary>
        public static List<Dictionary<string, object?>> PlaceInteriorRows(
            IReadOnlyList<Dictionary<string, object?>> interiorChains,
            double rowSpacingFt = 1.0)
        {
            var result = new List<Dictionary<string, object?>>();
            // Null input gives an empty list. Each chain is copied with ordinal keys and tagged
            // with its input order and an offset cycling 0, 1, 2 times half the row spacing,
            // floored at 0.25 ft: with 1 ft spacing the offsets run 0, 0.5, 1.0, 0, 0.5 and so on.
            if (interiorChains == null)
                return result;
            int index = 0;
            foreach (var chain in interiorChains)
            {
                var placed = new Dictionary<string, object?>(chain, StringComparer.Ordinal)
                {
                    ["lane_index"] = index,
                    ["lane_offset_ft"] = (index % 3) * Math.Max(0.25, rowSpacingFt * 0.5),
                };
                result.Add(placed);
                index++;
            }
            return result;
        }

        /// <summary>
        /// Groups grid lines by direction, sorts each group by its offset across that direction,
        /// and emits a span row through all grid positions plus an overall row from first to last
        /// when a group has more than two positions. Zero-length grids are skipped, and fewer than
        /// two grids give nothing.
        /// </summary>
        public static List<Dictionary<string, object?>> PlanGridChains(
            IReadOnlyList<(string ID, string Name, (double X, double Y) Start, (double X, double Y) End)> grids,
            double outermostOffsetFt)
        {
            var result = new List<Dictionary<string, object?>>();
            if (grids == null || grids.Count < 2)
                return result;

            var groups = new List<List<(string ID, string Name, (double X, double Y) Start, (double X, double Y) End, (double X, double Y) Axis, double AxisCoord)>>();

            foreach (var g in grids)
            {
                var unit = Unit2(g.End.X - g.Start.X, g.End.Y - g.Start.Y);
                if (unit == null)
                    continue;

                var axis = CanonicalAxisForOutward(unit.Value);
                var normalAxis = (X: -axis.Y, Y: axis.X);
                // crossCoord is the grid midpoint measured along the canonical normal. For grids
                // at X = 0, 6, 12 running along Y the axis is (0,1), the normal (-1,0) and the
                // values 0, -6, -12, so after sorting the grid at X = 12 comes first.
                double crossCoord = 0.5 * (g.Start.X + g.End.X) * normalAxis.X +
                                     0.5 * (g.Start.Y + g.End.Y) * normalAxis.Y;

                // Only each group's first member is compared and no distance split is made, so all
                // grids running within about 5 degrees of one direction form one group regardless
                // of sense.
                var existingGroup = groups.FirstOrDefault(grp =>
                    Math.Abs(grp[0].Axis.X * axis.X + grp[0].Axis.Y * axis.Y) >= 0.996);
                if (existingGroup == null)
                {
                    existingGroup = new List<(string ID, string Name, (double X, double Y) Start, (double X, double Y) End, (double X, double Y) Axis, double AxisCoord)>();
                    groups.Add(existingGroup);
                }
                existingGroup.Add((g.ID, g.Name, g.Start, g.End, axis, crossCoord));
            }

            foreach (var group in groups)
            {
                if (group.Count < 2)
                    continue;

                var sorted = group.OrderBy(x => x.AxisCoord).ToList();
                var axis = sorted[0].Axis;
                var normalAxis = (X: -axis.Y, Y: axis.X);

                var positions = sorted.Select(x => x.AxisCoord).ToList();
                // Grids at the same offset, within 1e-4 ft, collapse to one station, while
                // grid_ids and grid_names still list every grid in the group.
                positions = DedupeSortedPositions(positions);
                if (positions.Count < 2)
                    continue;

                result.Add(new Dictionary<string, object?>
                {
                    ["kind"] = "grid_spans",
                    ["grid_ids"] = sorted.Select(x => x.ID).ToList(),
                    ["grid_names"] = sorted.Select(x => x.Name).ToList(),
                    ["axis"] = normalAxis,
                    ["positions"] = positions,
                    ["offset_ft"] = outermostOffsetFt,
                });

                if (positions.Count > 2)
                {
                    result.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "grid_overall",
                        ["grid_ids"] = new List<string> { sorted.First().ID, sorted.Last().ID },
                        ["grid_names"] = new List<string> { sorted.First().Name, sorted.Last().Name },
                        ["axis"] = normalAxis,
                        ["positions"] = new List<double> { positions.First(), positions.Last() },
                        ["offset_ft"] = outermostOffsetFt + 1.0,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Drops rows whose wall key, offset and station list repeat an earlier row, keeping first
        /// occurrences in order. Stations are rounded to 4 decimals and offsets to 3, so values
        /// closer than that count as equal; kind is not part of the signature, so keyless rows of
        /// different kinds with equal offset and stations also collapse.
        /// </summary>
        public static List<Dictionary<string, object?>> CurateArchitecturalPlanRows(
            IReadOnlyList<Dictionary<string, object?>> rows,
            bool omitIdenticalRows = true)
        {
            if (rows == null)
                return new List<Dictionary<string, object?>>();
            if (!omitIdenticalRows)
                return rows.ToList();

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<Dictionary<string, object?>>();
            foreach (var row in rows)
            {
                // positions must be an IEnumerable<double>, such as the planners' List<double>;
                // any other type counts as an empty list.
                var positions = row.TryGetValue("positions", out var p) && p is IEnumerable<double> colPos
                    ? colPos.Select(v => Math.Round(v, 4)).ToList()
                    : new List<double>();
                double offset = row.TryGetValue("offset_ft", out var off) && off is IConvertible
                    ? Math.Round(Convert.ToDouble(off, CultureInfo.InvariantCulture), 3)
                    : 0.0;
                string wallKey = row.TryGetValue("wall_key", out var wk)
                    ? (Convert.ToString(wk, CultureInfo.InvariantCulture) ?? "")
                    : "";
                // Example signature: wall W1, offset 2.0, stations 0 and 10.5 give "W1|2|0,10.5".
                string signature = $"{wallKey}|{offset.ToString("0.###", CultureInfo.InvariantCulture)}|{string.Join(",", positions.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)))}";
                if (!seen.Add(signature))
                    continue;

                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Rough saving model: 0.85 minutes per chain, 0.35 per segment and 2.5 per view (the value
        /// of DefaultTextHeightPaperMm). Example: 10 chains, 40 segments and 1 view give 8.5 + 14 +
        /// 2.5 = 25 minutes, reported as 0.42 hours. Negative counts are clamped to 0 and views to
        /// at least 1.
        /// </summary>
        public static Dictionary<string, object?> EstimateArchitecturalDimensionSheetDraftingHoursSaved(
            int createdChainsCount,
            int totalSegmentsCount,
            int viewCount = 1)
        {
            int chains = Math.Max(0, createdChainsCount);
            int segments = Math.Max(0, totalSegmentsCount);
            int views = Math.Max(1, viewCount);
            double minutesSaved = (chains * 0.85) + (segments * 0.35) + (views * AutoDimensionGeometry.DefaultTextHeightPaperMm);
            double hoursSaved = Math.Round(minutesSaved / 60.0, 2);
            return new Dictionary<string, object?>
            {
                ["created_chains_count"] = chains,
                ["total_segments_count"] = segments,
                ["view_count"] = views,
                ["minutes_saved"] = Math.Round(minutesSaved, 1),
                ["hours_saved"] = hoursSaved,
            };
        }

        // ------------------------------------------------------------------
        // Dedup / scope helpers shared by the architectural and fallback paths.
        // ------------------------------------------------------------------

        public static List<double> DedupeSortedPositions(
            IEnumerable<double> rawPositions,
            double eps = 1e-4)
        {
            // Drops NaN and infinities, sorts, then keeps a value only when it is more than eps
            // above the last kept one: [3, 1, 1.00005, NaN, 2] gives [1, 2, 3]. Because comparison
            // is with the last kept value, the run 1, 1.00008, 1.00016 keeps 1 and 1.00016. Null
            // input gives an empty list.
            var sorted = (rawPositions ?? Enumerable.Empty<double>())
                .Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
                .OrderBy(x => x)
                .ToList();

            var unique = new List<double>();
            foreach (double value in sorted)
            {
                if (unique.Count == 0 || Math.Abs(value - unique[unique.Count - 1]) > eps)
                    unique.Add(value);
            }
            return unique;
        }

        /// <summary>
        /// Maps each tier kind to a lane offset: outerSurfaceOffsetFt, plus a paper clearance
        /// converted to model feet at the view scale, plus one row spacing (at least 0.1 ft) per
        /// earlier kind. Example: surface 0.5 ft, scale 100, clearance 6 mm (1.9685 ft), spacing 2
        /// ft and kinds [detail, overall] give 2.4685 and 4.4685.
        /// </summary>
        public static Dictionary<string, double> ExteriorLaneOffsetsFt(
            double outerSurfaceOffsetFt,
            int viewScale,
            double surfaceClearancePaperMm,
            double rowSpacingFt,
            IReadOnlyList<string> orderedTierKinds)
        {
            int scale = Math.Max(1, viewScale);
            double clearanceFt = Math.Max(0.0, surfaceClearancePaperMm) * scale * MmToFeet;
            var lanes = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int i = 0; i < orderedTierKinds.Count; i++)
            {
                // A kind listed twice keeps the offset of its later position.
                lanes[orderedTierKinds[i]] = outerSurfaceOffsetFt + clearanceFt + i * Math.Max(0.1, rowSpacingFt);
            }
            return lanes;
        }

        /// <summary>
        /// Places a row near the low side of a room, inset by a paper distance converted at the
        /// view scale, unless the room is degenerate or at most 2.2 insets wide, when the midpoint
        /// is used. Example: 6 mm at 1:50 is about 0.984 ft, so a 10 ft room gives min + 0.984
        /// while a 2 ft room (under 2.165) gives its midpoint.
        /// </summary>
        public static double InteriorLanePosition(
            double roomMinCoordFt,
            double roomMaxCoordFt,
            int viewScale,
            double preferredInsetPaperMm = 6.0)
        {
            double span = roomMaxCoordFt - roomMinCoordFt;
            // A zero or reversed span returns the midpoint of the two inputs.
            if (span <= 1e-6)
                return 0.5 * (roomMinCoordFt + roomMaxCoordFt);

            // Insets below 1 paper mm are raised to 1, and scales below 1 are treated as 1.
            double insetFt = Math.Max(1.0, preferredInsetPaperMm) * Math.Max(1, viewScale) * MmToFeet;
            if (span <= insetFt * 2.2)
                return 0.5 * (roomMinCoordFt + roomMaxCoordFt);

            return roomMinCoordFt + insetFt;
        }

        /// <summary>
        /// For each orientation, finds the scan line that crosses the most walls and emits a chain
        /// through those walls' midpoints, plus an overall row placed 2 ft beyond the plan bounds.
        /// Scan lines step across the padded plan bounds, and ties go to the first scan reaching
        /// the highest count. Null or empty input returns nothing.
        /// </summary>
        public static List<Dictionary<string, object?>> OverviewScanChainPlans(
            IReadOnlyList<WallFootprint2D> footprints,
            double scanStepMm = 1000.0,
            bool includeOverall = true)
        {
            var result = new List<Dictionary<string, object?>>();
            if (footprints == null || footprints.Count == 0)
                return result;

            // The step floors at 100 mm; the default 1000 mm is about 3.28 ft.
            double stepFt = Math.Max(100.0, scanStepMm) * MmToFeet;
            double minX = footprints.Min(f => f.MinX);
            double maxX = footprints.Max(f => f.MaxX);
            double minY = footprints.Min(f => f.MinY);
            double maxY = footprints.Max(f => f.MaxY);

            // This group holds walls running mostly along Y; the scan walks Y and collects the X
            // midpoints of walls covering each scan line, so positions are X stations along axis
            // (1, 0).
            var horizontalWalls = footprints
                .Where(f => Math.Abs(f.Uy) > Math.Abs(f.Ux))
                .ToList();
            if (horizontalWalls.Count >= 2)
            {
                var scanCoords = new List<double>();
                double bestY = 0.5 * (minY + maxY);
                // A wall within 0.25 ft beyond either end of its Y range still counts as crossing
                // the scan line.
                for (double scan = minY; scan <= maxY + 1e-4; scan += stepFt)
                {
                    var xs = horizontalWalls
                        .Where(w => scan >= Math.Min(w.Y0, w.Y1) - 0.25 && scan <= Math.Max(w.Y0, w.Y1) + 0.25)
                        .Select(w => 0.5 * (w.X0 + w.X1))
                        .ToList();
                    // Midpoints within 0.05 ft merge, so collinear wall pieces count once.
                    xs = DedupeSortedPositions(xs, eps: 0.05);
                    // Strictly greater keeps the earliest, lowest scan that reaches the maximum
                    // count.
                    if (xs.Count > scanCoords.Count)
                    {
                        scanCoords = xs;
                        bestY = scan;
                    }
                }
                if (scanCoords.Count >= 2)
                {
                    result.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "overview_horizontal",
                        ["axis"] = (1.0, 0.0),
                        ["scan_coord_ft"] = bestY,
                        ["positions"] = scanCoords,
                    });
                    if (includeOverall && scanCoords.Count > 2)
                    {
                        result.Add(new Dictionary<string, object?>
                        {
                            ["kind"] = "overview_horizontal_overall",
                            ["axis"] = (1.0, 0.0),
                            ["scan_coord_ft"] = maxY + 2.0,
                            ["positions"] = new List<double> { scanCoords.First(), scanCoords.Last() },
                        });
                    }
                }
            }

            // Walls running mostly along X, including 45-degree ones; the same scan runs along X
            // collecting their Y midpoints as stations along (0, 1).
            var verticalWalls = footprints
                .Where(f => Math.Abs(f.Ux) >= Math.Abs(f.Uy))
                .ToList();
            if (verticalWalls.Count >= 2)
            {
                var scanCoords = new List<double>();
                double bestX = 0.5 * (minX + maxX);
                for (double scan = minX; scan <= maxX + 1e-4; scan += stepFt)
                {
                    var ys = verticalWalls
                        .Where(w => scan >= Math.Min(w.X0, w.X1) - 0.25 && scan <= Math.Max(w.X0, w.X1) + 0.25)
                        .Select(w => 0.5 * (w.Y0 + w.Y1))
                        .ToList();
                    ys = DedupeSortedPositions(ys, eps: 0.05);
                    if (ys.Count > scanCoords.Count)
                    {
                        scanCoords = ys;
                        bestX = scan;
                    }
                }
                if (scanCoords.Count >= 2)
                {
                    result.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "overview_vertical",
                        ["axis"] = (0.0, 1.0),
                        ["scan_coord_ft"] = bestX,
                        ["positions"] = scanCoords,
                    });
                    if (includeOverall && scanCoords.Count > 2)
                    {
                        result.Add(new Dictionary<string, object?>
                        {
                            ["kind"] = "overview_vertical_overall",
                            ["axis"] = (0.0, 1.0),
                            ["scan_coord_ft"] = maxX + 2.0,
                            ["positions"] = new List<double> { scanCoords.First(), scanCoords.Last() },
                        });
                    }
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Segment label readability metrics (tiny segments).
        // ------------------------------------------------------------------

        public static string FormatSegmentLabelMm(double lengthFt)
        {
            // Label text in whole millimetres with no separators; negative lengths become 0. 3.5
            // ft is 1066.8 mm and shows as "1067"; Math.Round uses banker's rounding, so an exact
            // .5 rounds to the even neighbour.
            double mm = Math.Max(0, lengthFt) * FeetToMm;
            return Math.Round(mm).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks whether a segment's printed length can hold its label: at least 7.5 paper mm and
        /// at least 5% longer than the estimated box. Example at 1:100: a 600 mm segment is 6 paper
        /// mm, label "600" is 7.5 mm wide, so it does not fit, and the suggested stagger is 7.5 *
        /// 0.62 * 100 = 465 model mm with a 320 mm leader.
        /// </summary>
        public static SegmentReadabilityMetrics ComputeSegmentReadabilityMetrics(
            double segmentLengthMm,
            int viewScale = 100,
            string? labelText = null,
            double textHeightPaperMm = 2.5)
        {
            int scale = Math.Max(1, viewScale);
            double lengthMm = Math.Max(0, segmentLengthMm);
            double lengthPaperMm = lengthMm / scale;
            string label = string.IsNullOrWhiteSpace(labelText)
                ? Math.Round(lengthMm).ToString("0", CultureInfo.InvariantCulture)
                : labelText.Trim();
            var box = EstimateTextBoxPaperMm(label, textHeightPaperMm);
            // Below 1 the segment is printed shorter than its label; a 6 mm segment under the 7.5
            // mm label gives 0.8.
            double ratio = box.Width > 0 ? Math.Round(lengthPaperMm / box.Width, 3) : 0.0;
            bool fits = lengthPaperMm >= Math.Max(
                AutoDimensionGeometry.DefaultMinReadableSegmentPaperMm, box.Width * 1.05);
            double shiftModel = fits
                ? 0.0
                : Math.Round(box.Width * DefaultLateralShiftFactor * scale, 1);
            double leaderModel = fits
                ? 0.0
                : Math.Round(DefaultLeaderStepPaperMm * scale, 1);
            return new SegmentReadabilityMetrics
            {
                LabelText = label,
                SegmentLengthMm = Math.Round(lengthMm, 1),
                SegmentLengthPaperMm = Math.Round(lengthPaperMm, 2),
                BoxPaperMm = (Math.Round(box.Width, 2), Math.Round(box.Height, 2)),
                ClearanceRatio = ratio,
                FitsInSegment = fits,
                RecommendedLateralStaggerMm = shiftModel,
                RecommendedPerpendicularLeaderMm = leaderModel,
            };
        }

        /// <summary>
        /// Assigns text slots along a single dimension row without removing witness segmentation.
        /// Tiny segments shift (and optionally leader) outward to a parallel lane.
        /// </summary>
        public static List<SegmentTextLayoutSlot> SolveRowTextLayout(
            IReadOnlyList<double> sortedAxisPositionsFt,
            int viewScale = 100,
            double textHeightPaperMm = 2.5,
            double minReadableSegmentPaperMm = AutoDimensionGeometry.DefaultMinReadableSegmentPaperMm,
            double leaderStepPaperMm = DefaultLeaderStepPaperMm,
            int outwardSign = 1,
            IReadOnlyList<string>? customLabels = null)
        {
            var slots = new List<SegmentTextLayoutSlot>();
            // Fewer than two stations means no segment and an empty result. Stations are read as
            // already sorted; a reversed pair gets length 0.
            if (sortedAxisPositionsFt == null || sortedAxisPositionsFt.Count < 2)
                return slots;
            // Paper mm to model feet at this scale: at 1:100 one paper mm is about 0.328 ft.
            double paperToModelFt = Math.Max(1, viewScale) * AutoDimensionGeometry.MmToFeet;
            int segCount = sortedAxisPositionsFt.Count - 1;

            // Extent and lane of every label placed so far; lane 0 holds labels inside their
            // segment, higher lanes are parallel rows offset outward.
            var occupied = new List<(double Left, double Right, int Lane)>();
            int crowdedOccurrence = 0;
            for (int i = 0; i < segCount; i++)
            {
                double s0 = sortedAxisPositionsFt[i];
                double s1 = sortedAxisPositionsFt[i + 1];
                double lengthFt = Math.Max(0, s1 - s0);
                double lengthMm = lengthFt * AutoDimensionGeometry.FeetToMm;
                double mid = 0.5 * (s0 + s1);
                // A custom label is used only when present and not blank at this index; otherwise
                // the length in millimetres is shown.
                string label = customLabels != null && i < customLabels.Count && !string.IsNullOrWhiteSpace(customLabels[i])
                    ? customLabels[i]
                    : FormatSegmentLabelMm(lengthFt);
                var box = EstimateTextBoxPaperMm(label, textHeightPaperMm);
                double textWidthModel = box.Width * paperToModelFt;
                double minReadableModel = minReadableSegmentPaperMm * paperToModelFt;

                // Same fit rule as ComputeSegmentReadabilityMetrics, but in model feet and with
                // the configurable minimum length.
                if (lengthFt >= Math.Max(minReadableModel, textWidthModel * 1.05))
                {
                    // A readable segment resets the crowding counter, so each run of short
                    // segments restarts its alternation.
                    crowdedOccurrence = 0;
                    double half = 0.5 * textWidthModel;
                    occupied.Add((mid - half, mid + half, 0));
                    slots.Add(new SegmentTextLayoutSlot
                    {
                        Index = i,
                        S0 = s0,
                        S1 = s1,
                        Mid = mid,
                        LengthFt = lengthFt,
                        LengthMm = lengthMm,
                        IsShort = false,
                        TextMid = mid,
                        ShiftFt = 0.0,
                        Lane = 0,
                        PerpOffsetFt = 0.0,
                        NeedsLeader = false,
                        Label = label,
                    });
                    continue;
                }

                // Successive short segments alternate left and right and step lanes in pairs:
                // occurrence 0 goes left on lane 1, 1 right on lane 1, 2 left on lane 2, 3 right
                // on lane 2, then 4 back to lane 1.
                int direction = (crowdedOccurrence % 2 == 0) ? -1 : +1;
                int startLane = 1 + ((crowdedOccurrence / 2) % 2);
                crowdedOccurrence++;
                double shift = textWidthModel * AutoDimensionGeometry.DefaultLateralShiftFactor * direction;
                // A label shifted left off the first segment or right off the last gets at least
                // 55% of its width as shift.
                if (i == 0 && direction < 0)
                    shift = -Math.Max(Math.Abs(shift), 0.55 * textWidthModel);
                else if (i == segCount - 1 && direction > 0)
                    shift = Math.Max(Math.Abs(shift), 0.55 * textWidthModel);

                double textMid = mid + shift;
                int chosenLane = startLane;
                double halfW = 0.5 * textWidthModel;
                // Up to five tries to avoid a label on the same lane: even attempts move one lane
                // outward, odd ones slide a further 45% of the width in the shift direction. After
                // the fifth adjustment the position is kept without another check.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    double left = textMid - halfW;
                    double right = textMid + halfW;
                    bool clash = occupied.Any(o =>
                        o.Lane == chosenLane && right >= o.Left && left <= o.Right);
                    if (!clash)
                        break;
                    if (attempt % 2 == 0)
                        chosenLane++;
                    else
                        textMid += direction * (0.45 * textWidthModel);
                }
                occupied.Add((textMid - halfW, textMid + halfW, chosenLane));

                // Perpendicular offset grows with lane: lane 2 at 1:100 with a 3.2 mm step is 2 *
                // 320 mm ≈ 2.1 ft, signed by outwardSign.
                double perpOffset = outwardSign * chosenLane * (leaderStepPaperMm * paperToModelFt);
                double shiftFt = textMid - mid;
                // Short labels are on lane 1 or higher, so with a nonzero outwardSign each of them
                // gets a leader; a slide beyond 35% of the segment length also sets it.
                bool needsLeader = Math.Abs(shiftFt) > 0.35 * lengthFt || Math.Abs(perpOffset) > 1e-6;
                slots.Add(new SegmentTextLayoutSlot
                {
                    Index = i,
                    S0 = s0,
                    S1 = s1,
                    Mid = mid,
                    LengthFt = lengthFt,
                    LengthMm = lengthMm,
                    IsShort = true,
                    TextMid = textMid,
                    ShiftFt = shiftFt,
                    Lane = chosenLane,
                    PerpOffsetFt = perpOffset,
                    NeedsLeader = needsLeader,
                    Label = label,
                });
            }
            return slots;
        }

        /// <summary>
        /// Suggests a starting view scale so most segments stay readable.
        /// </summary>
        public static Dictionary<string, object?> RecommendViewScaleForDimensionSegments(
            IEnumerable<double> segmentLengthsMm,
            double textHeightPaperMm = 2.5)
        {
            // Tries 1:20, 1:25, 1:50, 1:100 and 1:200 in order and stops at the first scale where
            // at most 15% of segments fail the readability test. Coarser scales shorten printed
            // lengths, so the finest acceptable scale is found first; if none passes, 1:200 is
            // returned with its percentage. Empty input returns 1:100 without segment_count.
            var lengths = (segmentLengthsMm ?? Enumerable.Empty<double>())
                .Where(x => x > 0)
                .OrderBy(x => x)
                .ToList();
            var scales = new[] { 20, 25, 50, 100, 200 };
            if (lengths.Count == 0)
            {
                return new Dictionary<string, object?>
                {
                    ["recommended_scale"] = 100,
                    ["short_segment_pct"] = 0.0,
                };
            }

            int chosen = 100;
            double chosenShortPct = 100.0;
            foreach (int scale in scales)
            {
                double shortPct = Math.Round(
                    lengths.Count(len =>
                    {
                        var m = ComputeSegmentReadabilityMetrics(len, scale, null, textHeightPaperMm);
                        return !m.FitsInSegment;
                    }) * 100.0 / lengths.Count,
                    1);
                chosenShortPct = shortPct;
                chosen = scale;
                if (shortPct <= 15.0)
                    break;
            }
            return new Dictionary<string, object?>
            {
                ["recommended_scale"] = chosen,
                ["short_segment_pct"] = chosenShortPct,
                ["segment_count"] = lengths.Count,
            };
        }

        // ------------------------------------------------------------------
        // Reusable label-layout solver and 2D audit helpers.
        // These work in feet in the active view plane and never touch the API.
        // ------------------------------------------------------------------

        public static bool Overlaps(Rect2D a, Rect2D b, double pad = 0.0) =>
            !(a.X1 + pad <= b.X0 || b.X1 + pad <= a.X0 || a.Y1 + pad <= b.Y0 || b.Y1 + pad <= a.Y0);

        /// <summary>
        /// Containment with a tolerance: inner may extend past outer by up to tol on any side. Both
        /// rectangles are read with X0/Y0 as the low corner and X1/Y1 as the high corner.
        /// </summary>
        public static bool Inside(Rect2D inner, Rect2D outer, double tol = 1e-6) =>
            inner.X0 >= outer.X0 - tol && inner.Y0 >= outer.Y0 - tol &&
            inner.X1 <= outer.X1 + tol && inner.Y1 <= outer.Y1 + tol;

        /// <summary>
        /// Indices of the obstacles the box overlaps, in obstacle order; null obstacles give none.
        /// Overlaps uses strict comparisons, so boxes that merely touch do not count, and a
        /// positive pad demands that much clear gap.
        /// </summary>
        public static List<int> ObstacleHits(Rect2D box, IReadOnlyList<Rect2D> obstacles, double pad = 0.0)
        {
            var hits = new List<int>();
            if (obstacles == null)
                return hits;
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (Overlaps(box, obstacles[i], pad))
                    hits.Add(i);
            }
            return hits;
        }

        /// <summary>
        /// Audits a set of label bounding boxes (already in the active view plane, feet) for overlap,
        /// obstacle collisions, and viewport clipping.
        /// </summary>
        public static Dictionary<string, object?> AuditLabelLayout(
            IReadOnlyList<Rect2D> labelBoxes,
            IReadOnlyList<Rect2D>? obstacleBoxes = null,
            Rect2D? cropBox = null)
        {
            // Each label pair is tested once. label_overlap_count counts pairs while the obstacle
            // and crop counts count labels, so three mutually overlapping labels give 3 overlaps
            // and 3 colliding indices.
            int overlapCount = 0;
            int obstacleClash = 0;
            int outsideCrop = 0;
            var collidingIndices = new HashSet<int>();

            if (labelBoxes != null)
            {
                for (int i = 0; i < labelBoxes.Count; i++)
                {
                    for (int j = i + 1; j < labelBoxes.Count; j++)
                    {
                        if (Overlaps(labelBoxes[i], labelBoxes[j]))
                        {
                            overlapCount++;
                            collidingIndices.Add(i);
                            collidingIndices.Add(j);
                        }
                    }
                    if (obstacleBoxes != null && ObstacleHits(labelBoxes[i], obstacleBoxes).Count > 0)
                    {
                        obstacleClash++;
                        collidingIndices.Add(i);
                    }
                    if (cropBox != null && !Inside(labelBoxes[i], cropBox))
                    {
                        outsideCrop++;
                        collidingIndices.Add(i);
                    }
                }
            }

            // clean is true only when no check flagged any label; null labelBoxes reports zero
            // labels and clean.
            return new Dictionary<string, object?>
            {
                ["label_count"] = labelBoxes?.Count ?? 0,
                ["label_overlap_count"] = overlapCount,
                ["obstacle_clash_count"] = obstacleClash,
                ["outside_crop_count"] = outsideCrop,
                ["colliding_label_indices"] = collidingIndices.OrderBy(x => x).ToList(),
                ["clean"] = collidingIndices.Count == 0,
            };
        }

        /// <summary>
        /// Greedy solver: tries a small set of perpendicular nudges per label until it finds a
        /// placement with no overlap against another label, inside the crop, and clear of obstacles.
        /// Returns one (X, Y, Moved) per input box so callers can re-position and re-audit.
        /// </summary>
        public static List<(double X, double Y, bool Moved)> SolveLabelLayout(
            IReadOnlyList<Rect2D> initialBoxes,
            IReadOnlyList<(double X, double Y)> axes,
            IReadOnlyList<Rect2D>? obstacles = null,
            Rect2D? cropBox = null,
            double stepFt = 0.65)
        {
            // Labels are placed in input order and each one avoids only labels already placed.
            // Candidates are tried in fixed order: stay, one step either way along the axis, one
            // step either way across it, two diagonals on the +perp side, then 1.8 steps across;
            // the first clear candidate wins.
            var result = new List<(double X, double Y, bool Moved)>();
            if (initialBoxes == null || initialBoxes.Count == 0)
                return result;

            var placed = new List<Rect2D>();
            for (int i = 0; i < initialBoxes.Count; i++)
            {
                var box = initialBoxes[i];
                // A missing axis defaults to +X, which makes the perpendicular +Y.
                var axis = (axes != null && i < axes.Count) ? axes[i] : (X: 1.0, Y: 0.0);
                var perp = (X: -axis.Y, Y: axis.X);
                var candidates = new List<(double X, double Y, bool Moved)>
                {
                    (0.0, 0.0, false),
                    (axis.X * stepFt, axis.Y * stepFt, true),
                    (-axis.X * stepFt, -axis.Y * stepFt, true),
                    (perp.X * stepFt, perp.Y * stepFt, true),
                    (-perp.X * stepFt, -perp.Y * stepFt, true),
                    ((axis.X + perp.X) * stepFt, (axis.Y + perp.Y) * stepFt, true),
                    ((-axis.X + perp.X) * stepFt, (-axis.Y + perp.Y) * stepFt, true),
                    (perp.X * stepFt * 1.8, perp.Y * stepFt * 1.8, true),
                };

                (double X, double Y, bool Moved) chosen = candidates[0];
                // If no candidate is clear, the label stays put with Moved false and its original
                // box still blocks later labels.
                Rect2D chosenBox = box;
                foreach (var cand in candidates)
                {
                    var shifted = new Rect2D(
                        box.X0 + cand.X, box.Y0 + cand.Y,
                        box.X1 + cand.X, box.Y1 + cand.Y);
                    bool overlap = placed.Any(p => Overlaps(shifted, p));
                    bool obstacleHit = obstacles != null && ObstacleHits(shifted, obstacles).Count > 0;
                    bool outsideCrop = cropBox != null && !Inside(shifted, cropBox);
                    if (!overlap && !obstacleHit && !outsideCrop)
                    {
                        chosen = cand;
                        chosenBox = shifted;
                        break;
                    }
                }
                placed.Add(chosenBox);
                result.Add(chosen);
            }
            return result;
        }

        /// <summary>
        /// Audits whether every requested measurement rule produced a dimension. Returns a JSON-safe
        /// dictionary with <c>coverage_pct</c>, <c>missing_rule_count</c>, and <c>text_collision_count</c>
        /// so QA can tell whether the sheet is fully annotated, not just legible.
        /// </summary>
        public static Dictionary<string, object?> AuditDrawingCoverage(
            IReadOnlyList<Dictionary<string, object?>> expectedRules,
            IReadOnlyList<Dictionary<string, object?>> existingDimensions,
            Dictionary<string, object?>? labelAudit = null)
        {
            // A rule counts as covered when an existing dimension carries an equal rule_key (exact
            // ordinal match); a rule without a key relies on its own boolean covered flag.
            // Collisions add the overlap and obstacle counts from an AuditLabelLayout result,
            // while labels outside the crop are not added. With no expected rules coverage is
            // 100%.
            int expected = expectedRules != null ? expectedRules.Count : 0;
            int covered = 0;
            var missing = new List<Dictionary<string, object?>>();
            var coveredKeys = new HashSet<string>(StringComparer.Ordinal);
            if (existingDimensions != null)
            {
                foreach (var d in existingDimensions)
                {
                    // Dimensions whose rule_key is missing or null add nothing to the covered set.
                    if (d.TryGetValue("rule_key", out var key) && key != null)
                        coveredKeys.Add(Convert.ToString(key, CultureInfo.InvariantCulture) ?? "");
                }
            }

            if (expectedRules != null)
            {
                foreach (var rule in expectedRules)
                {
                    string ruleKey = rule.TryGetValue("rule_key", out var rk)
                        ? (Convert.ToString(rk, CultureInfo.InvariantCulture) ?? "")
                        : "";
                    bool isCovered = !string.IsNullOrEmpty(ruleKey)
                        ? coveredKeys.Contains(ruleKey)
                        : (rule.TryGetValue("covered", out var c) && c is bool b && b);
                    if (isCovered)
                        covered++;
                    else
                        missing.Add(rule);
                }
            }

            int collisionCount = 0;
            if (labelAudit != null)
            {
                // Counts arrive through IConvertible; a non-numeric string here would make
                // Convert.ToInt32 throw.
                if (labelAudit.TryGetValue("label_overlap_count", out var o) && o is IConvertible)
                    collisionCount += Convert.ToInt32(o, CultureInfo.InvariantCulture);
                if (labelAudit.TryGetValue("obstacle_clash_count", out var ob) && ob is IConvertible)
                    collisionCount += Convert.ToInt32(ob, CultureInfo.InvariantCulture);
            }

            double coveragePct = expected > 0 ? Math.Round(100.0 * covered / expected, 1) : 100.0;
            // complete needs both every rule covered and zero collisions; 100% coverage with one
            // collision is still incomplete.
            bool complete = missing.Count == 0 && collisionCount == 0;
            return new Dictionary<string, object?>
            {
                ["expected_rule_count"] = expected,
                ["covered_rule_count"] = covered,
                ["missing_rule_count"] = missing.Count,
                ["missing_rules"] = missing,
                ["text_collision_count"] = collisionCount,
                ["coverage_pct"] = coveragePct,
                ["complete"] = complete,
            };
        }

        /// <summary>Short, human-friendly summary of the drawing audit for the dialog status line.</summary>
        public static Dictionary<string, object?> CoverageSummary(Dictionary<string, object?> auditResult)
        {
            // Reads the audit counts back with tolerant conversion, turning missing or
            // non-convertible entries into 0, and adds the sentence from DrawingAuditStatusText.
            int expected = auditResult.TryGetValue("expected_rule_count", out var e) && e is IConvertible
                ? Convert.ToInt32(e, CultureInfo.InvariantCulture) : 0;
            int covered = auditResult.TryGetValue("covered_rule_count", out var cvr) && cvr is IConvertible
                ? Convert.ToInt32(cvr, CultureInfo.InvariantCulture) : 0;
            int missing = auditResult.TryGetValue("missing_rule_count", out var m) && m is IConvertible
                ? Convert.ToInt32(m, CultureInfo.InvariantCulture) : 0;
            int collisions = auditResult.TryGetValue("text_collision_count", out var tc) && tc is IConvertible
                ? Convert.ToInt32(tc, CultureInfo.InvariantCulture) : 0;
            double pct = auditResult.TryGetValue("coverage_pct", out var cp) && cp is IConvertible
                ? Convert.ToDouble(cp, CultureInfo.InvariantCulture) : 0.0;
            return new Dictionary<string, object?>
            {
                ["expected"] = expected,
                ["covered"] = covered,
                ["missing"] = missing,
                ["collisions"] = collisions,
                ["coverage_pct"] = pct,
                ["status_text"] = DrawingAuditStatusText(auditResult),
            };
        }

        /// <summary>
        /// Returns one of three sentences: no rules in scope, complete, or incomplete with missing
        /// and collision counts. It judges completeness from missing_rule_count and
        /// text_collision_count, not from the audit's complete entry.
        /// </summary>
        public static string DrawingAuditStatusText(Dictionary<string, object?> auditResult)
        {
            int expected = auditResult.TryGetValue("expected_rule_count", out var e) && e is IConvertible
                ? Convert.ToInt32(e, CultureInfo.InvariantCulture) : 0;
            int covered = auditResult.TryGetValue("covered_rule_count", out var cvr) && cvr is IConvertible
                ? Convert.ToInt32(cvr, CultureInfo.InvariantCulture) : 0;
            int missing = auditResult.TryGetValue("missing_rule_count", out var m) && m is IConvertible
                ? Convert.ToInt32(m, CultureInfo.InvariantCulture) : 0;
            int collisions = auditResult.TryGetValue("text_collision_count", out var tc) && tc is IConvertible
                ? Convert.ToInt32(tc, CultureInfo.InvariantCulture) : 0;

            if (expected == 0)
                return "Drawing coverage audit: no eligible measurement rules in current scope.";
            if (missing == 0 && collisions == 0)
                return string.Format(CultureInfo.InvariantCulture,
                    "Drawing coverage complete: {0}/{1} rules satisfied, 0 text collisions.",
                    covered, expected);
            return string.Format(CultureInfo.InvariantCulture,
                "Drawing coverage incomplete: {0}/{1} rules covered ({2} missing), {3} text collision(s).",
                covered, expected, missing, collisions);
        }

        // ------------------------------------------------------------------
        // AutoDimensionDialog UI / gating helpers.
        // ------------------------------------------------------------------

        public static (double? Value, string? Error) ValidateDimensionOffset(object? value)
        {
            // Positive-number parse followed by a 10 to 50000 mm range check with both ends
            // allowed: 5 fails with the range message and "abc" with the parse message.
            var (offset, err) = PositiveNumber(value, "Offset (mm)");
            if (err != null || offset == null)
                return (null, err ?? "Offset (mm) must be a positive number.");
            if (offset.Value < 10.0 || offset.Value > 50000.0)
                return (null, "Offset (mm) must be between 10 and 50000.");

            return (offset.Value, null);
        }

        /// <summary>Filters dimension context items (in feet) to those that overlap a 2D region.</summary>
        public static List<Dictionary<string, object?>> DimensionContextInRegion(
            IReadOnlyList<Dictionary<string, object?>> contextItems,
            Rect2D? region)
        {
            // Null items give an empty list; a null region returns a copy of all items.
            if (contextItems == null)
                return new List<Dictionary<string, object?>>();
            if (region == null)
                return contextItems.ToList();

            var filtered = new List<Dictionary<string, object?>>();
            foreach (var dim in contextItems)
            {
                // Coordinates fall back from x0 to x and then to 0, and a missing x1 or y1 equals
                // x0 or y0, so point items become zero-size boxes.
                double x0 = GetDouble(dim, "x0", GetDouble(dim, "x", 0.0));
                double y0 = GetDouble(dim, "y0", GetDouble(dim, "y", 0.0));
                double x1 = GetDouble(dim, "x1", x0);
                double y1 = GetDouble(dim, "y1", y0);

                var box = new Rect2D(x0, y0, x1, y1);
                // Because touching does not count as overlap, a point item lying exactly on the
                // region's edge is left out.
                if (Overlaps(box, region))
                    filtered.Add(dim);
            }
            return filtered;
        }

        // ------------------------------------------------------------------
        // AI annotation payload validation (dimension groups + QC issues).
        // ------------------------------------------------------------------

        public static (List<Dictionary<string, object?>> Valid, List<string> Errors) ValidateDimensions(
            object? rawPayload,
            IReadOnlyCollection<long> validElementIds,
            double defaultOffsetMm = 600.0)
        {
            // Turns an AI response into dimension groups. Each group keeps only element IDs in
            // validElementIds (any ID when that set is null or empty), deduplicated in first-seen
            // order, and needs at least two to survive; direction falls back to horizontal, and
            // group_index is renumbered over kept groups. Rejected groups add a message naming
            // their 1-based position in the payload.
            var valid = new List<Dictionary<string, object?>>();
            var errors = new List<string>();
            var allowed = validElementIds != null
                ? new HashSet<long>(validElementIds)
                : new HashSet<long>();

            // Accepts a raw response string, a dictionary holding dimension_groups, or a bare list
            // of group dictionaries.
            var groups = ExtractGroupsList(rawPayload);
            if (groups.Count == 0)
            {
                errors.Add("No dimension_groups found in AI response.");
                return (valid, errors);
            }

            int idx = 0;
            foreach (var item in groups)
            {
                idx++;
                var ids = ExtractIntList(item, "element_ids")
                    .Where(id => allowed.Count == 0 || allowed.Contains(id))
                    .Distinct()
                    .ToList();
                if (ids.Count < 2)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "Group #{0}: requires at least 2 valid element IDs in scope.", idx));
                    continue;
                }

                // Direction is lowercased, and any value other than horizontal, vertical or
                // aligned becomes horizontal.
                string direction = GetString(item, "direction", "horizontal").ToLowerInvariant();
                if (direction != "horizontal" && direction != "vertical" && direction != "aligned")
                    direction = "horizontal";

                // Position is lowercased but not restricted to a set of values.
                string position = GetString(item, "position", "top").ToLowerInvariant();

                // Offsets outside (0, 50000] mm, or unparseable, become the default; the kept
                // value is rounded to 0.1 mm.
                double offsetMm = GetDouble(item, "offset_mm", defaultOffsetMm);
                if (offsetMm <= 0 || offsetMm > 50000)
                    offsetMm = defaultOffsetMm;

                string reason = GetString(item, "reason", "AI proposed dimension chain");

                valid.Add(new Dictionary<string, object?>
                {
                    ["group_index"] = valid.Count + 1,
                    ["element_ids"] = ids,
                    ["direction"] = direction,
                    ["position"] = position,
                    ["offset_mm"] = Math.Round(offsetMm, 1),
                    ["reason"] = reason,
                });
            }

            return (valid, errors);
        }


        /// <summary>
        /// Builds groups without the model: walls tagged orientation "vertical" form one horizontal
        /// chain at the top, and every other wall with a positive id, untagged ones included, forms
        /// one vertical chain at the left. Each chain needs two distinct IDs, and fewer than two
        /// context rows give no groups.
        /// </summary>
        public static List<Dictionary<string, object?>> ExteriorGroups(
            IReadOnlyList<Dictionary<string, object?>> wallContext,
            double defaultOffsetMm = 600.0)
        {
            var result = new List<Dictionary<string, object?>>();
            if (wallContext == null || wallContext.Count < 2)
                return result;

            var horizontalIds = new List<long>();
            var verticalIds = new List<long>();
            foreach (var wall in wallContext)
            {
                // IDs that are missing, non-integer or not positive are skipped.
                long id = GetIdentifier(wall, "id");
                if (id <= 0)
                    continue;
                string orientation = GetString(wall, "orientation", "").ToLowerInvariant();
                if (orientation == "vertical")
                    verticalIds.Add(id);
                else
                    horizontalIds.Add(id);
            }

            if (verticalIds.Distinct().Count() >= 2)
            {
                result.Add(new Dictionary<string, object?>
                {
                    ["group_index"] = result.Count + 1,
                    ["element_ids"] = verticalIds.Distinct().ToList(),
                    ["direction"] = "horizontal",
                    ["position"] = "top",
                    ["offset_mm"] = defaultOffsetMm,
                    ["reason"] = "Deterministic exterior horizontal chain across vertical walls",
                });
            }
            if (horizontalIds.Distinct().Count() >= 2)
            {
                result.Add(new Dictionary<string, object?>
                {
                    ["group_index"] = result.Count + 1,
                    ["element_ids"] = horizontalIds.Distinct().ToList(),
                    ["direction"] = "vertical",
                    ["position"] = "left",
                    ["offset_mm"] = defaultOffsetMm,
                    ["reason"] = "Deterministic exterior vertical chain across horizontal walls",
                });
            }
            return result;
        }

        /// <summary>
        /// Concatenates primary then fallback groups, dropping groups with fewer than two parsed
        /// IDs and groups whose direction and sorted IDs repeat an earlier one, so primary wins
        /// when both propose the same chain. Direction is compared as written, case included. Kept
        /// groups are shallow copies renumbered 1, 2, 3 in output order.
        /// </summary>
        public static List<Dictionary<string, object?>> MergeGroups(
            IReadOnlyList<Dictionary<string, object?>> primary,
            IReadOnlyList<Dictionary<string, object?>> fallback)
        {
            var result = new List<Dictionary<string, object?>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // One loop serves both sources; the seen set lives across both calls, which is what
            // lets fallback groups be dropped when primary already holds them.
            void Append(IReadOnlyList<Dictionary<string, object?>>? src)
            {
                if (src == null)
                    return;
                foreach (var raw in src)
                {
                    var ids = ExtractIntList(raw, "element_ids")
                        .OrderBy(x => x)
                        .ToList();
                    if (ids.Count < 2)
                        continue;
                    string direction = GetString(raw, "direction", "horizontal");
                    // Horizontal groups [5, 3] and [3, 5] both give "horizontal:3,5", so the
                    // second is dropped.
                    string key = $"{direction}:{string.Join(",", ids)}";
                    if (!seen.Add(key))
                        continue;
                    var merged = new Dictionary<string, object?>(raw, StringComparer.Ordinal)
                    {
                        ["group_index"] = result.Count + 1,
                    };
                    result.Add(merged);
                }
            }

            Append(primary);
            Append(fallback);
            return result;
        }

        /// <summary>Alias for <see cref="ExteriorGroups"/>.</summary>
        public static List<Dictionary<string, object?>> ProposeArchitecturalGroups(
            IReadOnlyList<Dictionary<string, object?>> wallContext,
            double defaultOffsetMm = 600.0) =>
            AutoDimensionGeometry.ExteriorGroups(wallContext, defaultOffsetMm);

        /// <summary>Compact JSON payload for the dimension LLM prompt.</summary>
        public static Dictionary<string, object?> ArchitecturalPromptContext(
            IReadOnlyList<Dictionary<string, object?>> wallContext,
            string viewName = "",
            int viewScale = 100)
        {
            // Null wall context becomes an empty array; rows are embedded as given, next to
            // ExteriorGroups baseline groups at a fixed 600 mm offset, and scales below 1 are
            // reported as 1.
            var rows = wallContext ?? Array.Empty<Dictionary<string, object?>>();
            return new Dictionary<string, object?>
            {
                ["view_name"] = viewName ?? "",
                ["view_scale"] = Math.Max(1, viewScale),
                ["wall_count"] = rows.Count,
                ["walls"] = rows,
                ["baseline_groups"] = AutoDimensionGeometry.ExteriorGroups(rows, 600.0),
            };
        }

        /// <summary>
        /// Keeps QC issues whose element_id is a positive integer in scope (any positive ID when
        /// the scope set is empty), normalising severity to one of five values with warning as
        /// fallback and taking text from issue, then description. An empty or unparseable payload
        /// gives empty lists with no error message, unlike ValidateDimensions.
        /// </summary>
        public static (List<Dictionary<string, object?>> Valid, List<string> Errors) ValidateQc(
            object? rawPayload,
            IReadOnlyCollection<long> validElementIds)
        {
            var valid = new List<Dictionary<string, object?>>();
            var errors = new List<string>();
            var allowed = validElementIds != null
                ? new HashSet<long>(validElementIds)
                : new HashSet<long>();

            var issues = ExtractIssuesList(rawPayload);
            int idx = 0;
            foreach (var item in issues)
            {
                idx++;
                long id = GetIdentifier(item, "element_id");
                if (id <= 0 || (allowed.Count > 0 && !allowed.Contains(id)))
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "QC issue #{0}: element_id {1} is not in view scope.", idx, id));
                    continue;
                }

                string severity = GetString(item, "severity", "warning").ToLowerInvariant();
                if (severity != "high" && severity != "medium" && severity != "low" &&
                    severity != "warning" && severity != "info")
                {
                    severity = "warning";
                }

                string category = GetString(item, "category", "Annotation QC");
                string issue = GetString(item, "issue", GetString(item, "description", "Review annotation placement"));

                valid.Add(new Dictionary<string, object?>
                {
                    ["issue_index"] = valid.Count + 1,
                    ["element_id"] = id,
                    ["severity"] = severity,
                    ["category"] = category,
                    ["issue"] = issue,
                });
            }

            return (valid, errors);
        }

        /// <summary>
        /// Coverage is the share of scope elements referenced by at least one dimension group, each
        /// ID counted once; QC issues only contribute their count. Groups citing IDs {1, 2, 3, 4}
        /// with scope 10 give 40%; a scope of zero or less gives 0.
        /// </summary>
        public static Dictionary<string, object?> SummarizeAiDimensionAndQcProposalCoverage(
            IReadOnlyList<Dictionary<string, object?>>? dimensionGroups,
            IReadOnlyList<Dictionary<string, object?>>? qcIssues,
            int totalScopeElementCount)
        {
            var dimGroups = dimensionGroups ?? Array.Empty<Dictionary<string, object?>>();
            var qcList = qcIssues ?? Array.Empty<Dictionary<string, object?>>();
            var referencedElemIds = new HashSet<long>();
            foreach (var g in dimGroups)
            {
                foreach (long eid in ExtractIntList(g, "element_ids"))
                    referencedElemIds.Add(eid);
            }

            double coveragePct = totalScopeElementCount > 0
                ? Math.Round(100.0 * referencedElemIds.Count / totalScopeElementCount, 1)
                : 0.0;

            return new Dictionary<string, object?>
            {
                ["dimension_group_count"] = dimGroups.Count,
                ["referenced_element_count"] = referencedElemIds.Count,
                ["qc_issue_count"] = qcList.Count,
                ["scope_element_count"] = totalScopeElementCount,
                ["coverage_pct"] = coveragePct,
            };
        }

        /// <summary>
        /// Builds the instruction text for the model. Mode "qc" (case-insensitive) asks for an
        /// issues array with the keys ValidateQc reads; any other mode asks for dimension_groups
        /// with the keys ValidateDimensions reads, embedding offsetMm to one decimal. The context
        /// is turned into text by Json.ToJson and appended at the end.
        /// </summary>
        public static string BuildDimensionPrompt(
            string mode,
            Dictionary<string, object?> contextPayload,
            double offsetMm = 600.0)
        {
            string payload = Json.ToJson(contextPayload);
            if (string.Equals(mode, "qc", StringComparison.OrdinalIgnoreCase))
            {
                return "You are an expert Revit architectural drawing QC auditor. "
                     + "Return strict JSON with top-level key \"issues\" (each item: "
                     + "{\"element_id\": int, \"severity\": \"high\"|\"medium\"|\"low\", "
                     + "\"category\": string, \"issue\": string}). Context:\n" + payload;
            }

            return "You are an expert Revit architectural dimension planner. "
                 + "Return strict JSON with top-level key \"dimension_groups\" "
                 + "(each item: {\"element_ids\": [int, ...], \"direction\": \"horizontal\"|\"vertical\", "
                 + "\"position\": \"top\"|\"bottom\"|\"left\"|\"right\", \"offset_mm\": "
                 + offsetMm.ToString("0.#", CultureInfo.InvariantCulture)
                 + ", \"reason\": string}). Context:\n" + payload;
        }

        /// <summary>
        /// Fallback list returned by ParseModelsResponse whenever the listing is blank or yields no
        /// matching names; callers receive a fresh copy each time.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultDimensionModels = new[]
        {
            "gemini-2.5-flash",
            "gemini-2.5-pro",
            "gemini-2.0-flash",
        };

        /// <summary>
        /// Pulls model names from a models listing: a leading "models/" prefix is removed, and only
        /// names starting with "gemini" (case-insensitive) are kept, once per exact spelling and in
        /// listing order.
        /// </summary>
        public static List<string> ParseModelsResponse(string? rawJson)
        {
            var unique = new List<string>();
            if (string.IsNullOrWhiteSpace(rawJson))
                return DefaultDimensionModels.ToList();

            var parsed = Json.FromJson(rawJson) as Dictionary<string, object?>;
            if (parsed != null && parsed.TryGetValue("models", out var models) &&
                models is IEnumerable<object?> list)
            {
                foreach (var entry in list)
                {
                    if (entry is not IDictionary<string, object?> child)
                        continue;

                    string rawName = child.TryGetValue("name", out var n)
                        ? (Convert.ToString(n, CultureInfo.InvariantCulture) ?? "")
                        : "";
                    string name = rawName;
                    if (name.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                        name = name["models/".Length..];
                    if (name.StartsWith("gemini", StringComparison.OrdinalIgnoreCase) &&
                        !unique.Contains(name))
                    {
                        unique.Add(name);
                    }
                }
            }

            if (unique.Count == 0)
                return DefaultDimensionModels.ToList();
            return unique;
        }

        /// <summary>
        /// Accepts either the Gemini response envelope or bare model text and returns the JSON
        /// object inside. When candidates[0].content.parts[0].text exists it replaces the input; a
        /// surrounding Markdown code fence is then stripped. Blank input gives null, as does text
        /// that Json.FromJson does not return as a dictionary.
        /// </summary>
        public static Dictionary<string, object?>? ParseGeminiResponse(string? rawResponseText)
        {
            if (string.IsNullOrWhiteSpace(rawResponseText))
                return null;

            string text = rawResponseText.Trim();
            var envelope = Json.FromJson(text) as Dictionary<string, object?>;
            if (envelope != null &&
                envelope.TryGetValue("candidates", out var candidates) &&
                candidates is IEnumerable<object?> list &&
                list.FirstOrDefault() is IDictionary<string, object?> first &&
                first.TryGetValue("content", out var content) &&
                content is IDictionary<string, object?> contentMap &&
                contentMap.TryGetValue("parts", out var parts) &&
                parts is IEnumerable<object?> partsList &&
                partsList.FirstOrDefault() is IDictionary<string, object?> firstPart &&
                firstPart.TryGetValue("text", out var inner))
            {
                // A null inner text keeps the envelope text.
                text = Convert.ToString(inner, CultureInfo.InvariantCulture)?.Trim() ?? text;
            }

            // Fence stripping applies only when the trimmed text starts with three backticks;
            // dropping the first line also removes a language tag such as json, and everything
            // from the last fence on is cut.
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                int firstNl = text.IndexOf('\n');
                if (firstNl >= 0)
                    text = text.Substring(firstNl + 1);
                int fence = text.LastIndexOf("```", StringComparison.Ordinal);
                if (fence >= 0)
                    text = text.Substring(0, fence);
                text = text.Trim();
            }

            return Json.FromJson(text) as Dictionary<string, object?>;
        }

        /// <summary>
        /// Condenses a run report into counts, a readiness score and a saving estimate. Counts are
        /// read through GetDouble and truncated to int, and an issues collection's length is
        /// preferred over issue_count. A null report is treated as empty.
        /// </summary>
        public static Dictionary<string, object?> SummarizeAutoDimensionChainReadiness(
            Dictionary<string, object?>? report)
        {
            var source = report ?? new Dictionary<string, object?>();
            int createdCount = (int)GetDouble(source, "created_count", 0.0);
            int skippedCount = (int)GetDouble(source, "skipped_existing_count", 0.0);
            int wallCount = (int)GetDouble(source, "measured_wall_count",
                GetDouble(source, "wall_count", 0.0));
            int viewCount = (int)GetDouble(source, "view_count", 1.0);

            int issueCount = 0;
            if (source.TryGetValue("issues", out var issuesValue) && issuesValue is System.Collections.ICollection ic)
                issueCount = ic.Count;
            else
                issueCount = (int)GetDouble(source, "issue_count", 0.0);

            // Score is handled items (created plus skipped) over handled plus issues: 18 created,
            // 2 skipped and 5 issues give 20/25 = 80%. An empty report gives 0/1, so 0%.
            int denom = Math.Max(1, createdCount + skippedCount + issueCount);
            double score = Math.Max(0.0, Math.Min(100.0, Math.Round(
                ((createdCount + skippedCount) * 100.0) / denom, 1)));

            // Segments are estimated as the larger of three per created chain and two per wall.
            var hours = EstimateArchitecturalDimensionSheetDraftingHoursSaved(
                createdCount,
                Math.Max(createdCount * 3, wallCount * 2),
                viewCount);

            return new Dictionary<string, object?>
            {
                ["created_count"] = createdCount,
                ["skipped_existing_count"] = skippedCount,
                ["wall_count"] = wallCount,
                ["view_count"] = viewCount,
                ["issue_count"] = issueCount,
                ["readiness_score_pct"] = score,
                ["hours_saved"] = hours["hours_saved"],
                ["minutes_saved"] = hours["minutes_saved"],
            };
        }

        /// <summary>
        /// Draws a 520×96 SVG card with a title, a 320-unit track filled at 3.2 units per percent
        /// (at least 8 units, at most the full track) and a caption of counts. Fill colour changes
        /// at 85 and 60 percent; text is English only for lang "en", Turkish otherwise. A missing
        /// score reads as 100.
        /// </summary>
        public static string RenderAutoDimensionReadinessGaugeSvg(
            Dictionary<string, object?>? summary,
            string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var source = summary ?? new Dictionary<string, object?>();
            double score = GetDouble(source, "readiness_score_pct", 100.0);
            int created = (int)GetDouble(source, "created_count", 0.0);
            int wallCount = (int)GetDouble(source, "wall_count", 0.0);
            int issues = (int)GetDouble(source, "issue_count", 0.0);
            double barWidth = Math.Max(8.0, Math.Min(320.0, score * 3.2));
            string fill = score >= 85.0 ? "#10b981" : (score >= 60.0 ? "#f59e0b" : "#ef4444");
            string title = isEn ? "Auto Dimension Readiness" : "Auto Dimension Hazırlık Skoru";
            string caption = isEn
                ? string.Format(CultureInfo.InvariantCulture,
                    "Created chains: {0}  •  Walls in scope: {1}  •  Diagnostic items: {2}",
                    created, wallCount, issues)
                : string.Format(CultureInfo.InvariantCulture,
                    "Oluşturulan zincir: {0}  •  Kapsamdaki duvar: {1}  •  Tanısal kayıt: {2}",
                    created, wallCount, issues);

            var svg = new System.Text.StringBuilder();
            svg.Append("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 520 96' width='100%' height='96' ");
            svg.Append("style='background:#0f172a;border-radius:10px;border:1px solid #1e293b'>");
            svg.AppendFormat(
                CultureInfo.InvariantCulture,
                "<text x='20' y='30' fill='#f8fafc' font-family='Segoe UI,sans-serif' font-size='14' font-weight='600'>{0} · {1:0.0}%</text>",
                PyText.XmlEscape(title), score);
            svg.Append("<rect x='20' y='44' width='320' height='14' rx='7' fill='#1e293b'/>");
            svg.AppendFormat(
                CultureInfo.InvariantCulture,
                "<rect x='20' y='44' width='{0:0.0}' height='14' rx='7' fill='{1}'/>",
                barWidth,
                fill);
            svg.AppendFormat(
                CultureInfo.InvariantCulture,
                "<text x='20' y='78' fill='#cbd5e1' font-family='Segoe UI,sans-serif' font-size='12'>{0}</text>",
                PyText.XmlEscape(caption));
            svg.Append("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Flattens a run report into uniform six-column rows: one per created_rows dictionary,
        /// then one per issues dictionary. Non-dictionary entries are skipped, and missing or null
        /// fields get defaults: kind detail and 1 segment for created rows, category Skipped and 0
        /// segments for issues.
        /// </summary>
        public static List<Dictionary<string, object?>> ExportAutoDimensionCsvRows(
            Dictionary<string, object?>? report)
        {
            var rows = new List<Dictionary<string, object?>>();
            if (report == null)
                return rows;

            if (report.TryGetValue("created_rows", out var createdValue) && createdValue is IEnumerable<object?> createdEnum)
            {
                foreach (var entry in createdEnum)
                {
                    if (entry is not IDictionary<string, object?> row)
                        continue;
                    rows.Add(new Dictionary<string, object?>
                    {
                        ["Category"] = "Created Dimension",
                        ["View"] = row.TryGetValue("view_name", out var viewName) ? (viewName ?? "") : "",
                        ["Kind"] = row.TryGetValue("kind", out var kind) ? (kind ?? "") : "detail",
                        ["DimensionId"] = row.TryGetValue("dimension_id", out var dimId) ? (dimId ?? "") : "",
                        ["Segments"] = row.TryGetValue("segment_count", out var seg) ? (seg ?? 1) : 1,
                        ["Detail"] = row.TryGetValue("summary", out var summ) ? (summ ?? "") : "",
                    });
                }
            }

            if (report.TryGetValue("issues", out var issuesValue) && issuesValue is IEnumerable<object?> issuesEnum)
            {
                foreach (var entry in issuesEnum)
                {
                    if (entry is not IDictionary<string, object?> issueRow)
                        continue;
                    rows.Add(new Dictionary<string, object?>
                    {
                        ["Category"] = "Diagnostic Issue",
                        ["View"] = issueRow.TryGetValue("view_name", out var viewName) ? (viewName ?? "") : "",
                        ["Kind"] = issueRow.TryGetValue("category", out var category) ? (category ?? "") : "Skipped",
                        ["DimensionId"] = issueRow.TryGetValue("element_id_text", out var elemId) ? (elemId ?? "") : "",
                        ["Segments"] = 0,
                        ["Detail"] = issueRow.TryGetValue("reason", out var reason) ? (reason ?? "") : "",
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Builds a standalone HTML page: a KPI card from SummarizeAutoDimensionChainReadiness with
        /// the readiness gauge, then a table of ExportAutoDimensionCsvRows. Light and dark palettes
        /// are CSS variables, the dark set applying when html carries the prm-dark class or
        /// data-theme='dark'.
        /// </summary>
        public static string RenderAutoDimensionHtmlReport(
            Dictionary<string, object?>? report,
            bool dryRun = false,
            string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Chooses the English or Turkish text for every visible label; English only when lang
            // is "en".
            string T(string tr, string en) => isEn ? en : tr;
            string docLang = isEn ? "en" : "tr";

            var source = report ?? new Dictionary<string, object?>();
            var summary = SummarizeAutoDimensionChainReadiness(source);
            string gaugeHtml = RenderAutoDimensionReadinessGaugeSvg(summary, docLang);
            string reportTitle = dryRun
                ? T("Test Yerleşimi (Dry-Run Geri Alındı)", "Test Layout (Dry Run Rollback Confirmed)")
                : T("Oluşturulan Ölçüler Raporu", "Created Dimensions Report");

            var html = new System.Text.StringBuilder();
            html.Append("<!DOCTYPE html><html lang='").Append(docLang).Append("'><head><meta charset='utf-8'/>");
            html.Append("<title>").Append(PyText.EscapeHtml(T("Auto Dimension Raporu — Solve Veltavex", "Auto Dimension Report — Solve Veltavex"))).Append("</title>");
            html.Append("<style>");
            html.Append(":root{--ad-bg:#F4F7FB;--ad-card:#FFFFFF;--ad-alt:#F8FAFC;--ad-ink:#0F172A;--ad-muted:#475569;--ad-line:#D6E0EB;--ad-brand:#1D4ED8;}");
            html.Append("html.prm-dark,html[data-theme='dark']{--ad-bg:#0B111E;--ad-card:#111927;--ad-alt:#172235;--ad-ink:#F8FAFC;--ad-muted:#CBD5E1;--ad-line:#263449;--ad-brand:#60A5FA;}");
            html.Append("*{box-sizing:border-box}body{font-family:'Segoe UI',system-ui,sans-serif;background:var(--ad-bg);color:var(--ad-ink);margin:0;padding:20px;}");
            html.Append(".card{background:var(--ad-card);border:1px solid var(--ad-line);border-radius:12px;padding:18px;margin-bottom:16px;break-inside:avoid;}");
            html.Append(".card h2,.card h3{margin:0 0 8px 0;color:var(--ad-ink);}");
            html.Append(".kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(145px,1fr));gap:10px;margin:14px 0;}");
            html.Append(".kpi{background:var(--ad-alt);border:1px solid var(--ad-line);border-top:3px solid var(--ad-brand);border-radius:8px;padding:11px 12px;}");
            html.Append(".kpi .v{font-size:21px;font-weight:800;color:var(--ad-brand);}");
            html.Append(".kpi .l{font-size:11.5px;color:var(--ad-muted);margin-top:3px;font-weight:600;}");
            html.Append("table{width:100%;border-collapse:collapse;font-size:12.5px;margin-top:10px;}");
            html.Append("th,td{text-align:left;padding:8px 10px;border-bottom:1px solid var(--ad-line);}");
            html.Append("th{color:var(--ad-muted);font-weight:700;background:var(--ad-alt);font-size:11px;text-transform:uppercase;}");
            html.Append(".ad-id-link{color:var(--ad-brand);font-weight:700;text-decoration:none;}");
            html.Append("@page{size:A4 landscape;margin:12mm;}");
            html.Append("@media print{body{background:#fff;color:#000;padding:0}.card,.kpi{break-inside:avoid;box-shadow:none}}");
            html.Append("</style></head><body>");

            html.Append("<div class='card'>");
            html.AppendFormat(
                CultureInfo.InvariantCulture,
                "<h2>Auto Dimension · {0}</h2>",
                PyText.EscapeHtml(reportTitle));
            html.Append("<div class='kpis'>");
            html.AppendFormat(CultureInfo.InvariantCulture,
                "<div class='kpi'><div class='v'>{0}</div><div class='l'>{1}</div></div>",
                summary["created_count"], PyText.EscapeHtml(T("Oluşturulan Satır", "Created Rows")));
            html.AppendFormat(CultureInfo.InvariantCulture,
                "<div class='kpi'><div class='v'>{0}</div><div class='l'>{1}</div></div>",
                summary["skipped_existing_count"], PyText.EscapeHtml(T("Atlanan Eşleşen", "Skipped Matching")));
            html.AppendFormat(CultureInfo.InvariantCulture,
                "<div class='kpi'><div class='v'>{0}</div><div class='l'>{1}</div></div>",
                summary["wall_count"], PyText.EscapeHtml(T("Ölçülen Duvar", "Measured Walls")));
            html.AppendFormat(CultureInfo.InvariantCulture,
                "<div class='kpi'><div class='v'>{0}</div><div class='l'>{1}</div></div>",
                summary["issue_count"], PyText.EscapeHtml(T("Tanısal Kayıt", "Diagnostic Items")));
            html.AppendFormat(CultureInfo.InvariantCulture,
                "<div class='kpi'><div class='v'>{0} h</div><div class='l'>{1}</div></div>",
                summary["hours_saved"], PyText.EscapeHtml(T("Tahmini Tasarruf", "Est. Drafting Saved")));
            html.Append("</div>");
            html.Append(gaugeHtml);
            html.Append("</div>");

            var csvRows = ExportAutoDimensionCsvRows(source);
            html.Append("<div class='card'><h3>")
                .Append(PyText.EscapeHtml(T("Ölçü & Tanısal Detaylar", "Dimension & Diagnostic Details")))
                .Append("</h3>");
            html.Append("<table><thead><tr><th>")
                .Append(PyText.EscapeHtml(T("Kategori", "Category")))
                .Append("</th><th>")
                .Append(PyText.EscapeHtml(T("Görünüm", "View")))
                .Append("</th><th>")
                .Append(PyText.EscapeHtml(T("Tür", "Kind")))
                .Append("</th><th>")
                .Append(PyText.EscapeHtml(T("Eleman / Ölçü ID", "Element / Dim ID")))
                .Append("</th><th>")
                .Append(PyText.EscapeHtml(T("Detay", "Detail")))
                .Append("</th></tr></thead><tbody>");
            if (csvRows.Count == 0)
            {
                // An empty report still renders the table with one placeholder row spanning all
                // five columns.
                html.Append("<tr><td colspan='5' style='color:var(--ad-muted)'>")
                    .Append(PyText.EscapeHtml(T("Bu çalıştırmada kaydedilmiş satır yok.", "No rows recorded in this run.")))
                    .Append("</td></tr>");
            }
            else
            {
                foreach (var r in csvRows)
                {
                    string dimId = Convert.ToString(r["DimensionId"], CultureInfo.InvariantCulture) ?? "";
                    // Only non-empty all-digit IDs become focus links; other values, such as issue
                    // element text, appear as escaped plain text.
                    string dimIdCell = dimId.Length > 0 && dimId.All(c => c >= '0' && c <= '9')
                        ? $"<a class='ad-id-link' href='revit://veltavex?cmd=focus&amp;ids={PyText.EscapeHtml(dimId)}'><code>{PyText.EscapeHtml(dimId)}</code></a>"
                        : PyText.EscapeHtml(dimId);
                    html.AppendFormat(CultureInfo.InvariantCulture,
                        "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
                        PyText.EscapeHtml(Convert.ToString(r["Category"], CultureInfo.InvariantCulture) ?? ""),
                        PyText.EscapeHtml(Convert.ToString(r["View"], CultureInfo.InvariantCulture) ?? ""),
                        PyText.EscapeHtml(Convert.ToString(r["Kind"], CultureInfo.InvariantCulture) ?? ""),
                        dimIdCell,
                        PyText.EscapeHtml(Convert.ToString(r["Detail"], CultureInfo.InvariantCulture) ?? ""));
                }
            }
            html.Append("</tbody></table></div></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Same counts as SummarizeAiDimensionAndQcProposalCoverage with a scope of 0, so
        /// coverage_pct is 0, plus the model name, which falls back to the default when null.
        /// </summary>
        public static Dictionary<string, object?> SummarizeAnnotationAiProposals(
            IReadOnlyList<Dictionary<string, object?>>? dimensionGroups,
            IReadOnlyList<Dictionary<string, object?>>? qcIssues,
            string modelName = "gemini-2.5-flash")
        {
            var summary = SummarizeAiDimensionAndQcProposalCoverage(dimensionGroups, qcIssues, 0);
            summary["model_name"] = modelName ?? "gemini-2.5-flash";
            return summary;
        }

        /// <summary>
        /// Small 520×90 SVG banner showing only the number of dimension groups and QC items above a
        /// dashed line; null lists count as zero.
        /// </summary>
        public static string RenderAnnotationAiPlanPreviewSvg(
            IReadOnlyList<Dictionary<string, object?>>? dimensionGroups,
            IReadOnlyList<Dictionary<string, object?>>? qcIssues = null)
        {
            int dimCount = dimensionGroups != null ? dimensionGroups.Count : 0;
            int qcCount = qcIssues != null ? qcIssues.Count : 0;
            var svg = new System.Text.StringBuilder();
            svg.Append("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 520 90' width='100%' height='90' ");
            svg.Append("style='background:#0f172a;border-radius:10px;border:1px solid #1e293b'>");
            svg.AppendFormat(
                CultureInfo.InvariantCulture,
                "<text x='20' y='34' fill='#f8fafc' font-family='Segoe UI,sans-serif' font-size='14' font-weight='600'>AI Annotation Preview · {0} Dimension Group(s) · {1} QC Item(s)</text>",
                dimCount, qcCount);
            svg.Append("<line x1='20' y1='58' x2='480' y2='58' stroke='#38bdf8' stroke-width='2' stroke-dasharray='6,4'/>");
            svg.Append("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// HTML page with the preview banner and one table row per dimension group; QC issues
        /// appear only as a count in the banner. Numbers come through GetDouble, so a missing
        /// group_index shows 1 and a missing offset 600.
        /// </summary>
        public static string RenderAnnotationAiHtmlReport(
            IReadOnlyList<Dictionary<string, object?>>? dimensionGroups,
            IReadOnlyList<Dictionary<string, object?>>? qcIssues,
            string modelName = "gemini-2.5-flash")
        {
            var dims = dimensionGroups ?? Array.Empty<Dictionary<string, object?>>();
            var qc = qcIssues ?? Array.Empty<Dictionary<string, object?>>();
            var html = new System.Text.StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset='utf-8'/><title>AI Annotation Report</title>");
            html.Append("<style>:root{--ad-bg:#F4F7FB;--ad-card:#FFFFFF;--ad-alt:#F8FAFC;--ad-ink:#0F172A;--ad-line:#D6E0EB;}html.prm-dark,html[data-theme='dark']{--ad-bg:#0B111E;--ad-card:#111927;--ad-alt:#172235;--ad-ink:#F8FAFC;--ad-line:#263449;}body{font-family:'Segoe UI',sans-serif;background:var(--ad-bg);color:var(--ad-ink);padding:24px;}.card{background:var(--ad-card);border:1px solid var(--ad-line);border-radius:10px;padding:18px;margin-bottom:16px;}table{width:100%;border-collapse:collapse;}th,td{padding:8px;border-bottom:1px solid var(--ad-line);text-align:left;}th{background:var(--ad-alt);}@media print{body{background:#fff;color:#000;padding:0}.card{break-inside:avoid}}</style></head><body>");
            html.Append("<div class='card'>");
            html.AppendFormat(CultureInfo.InvariantCulture, "<h2>Annotation AI Proposal Report ({0})</h2>",
                PyText.EscapeHtml(modelName));
            html.Append(RenderAnnotationAiPlanPreviewSvg(dims, qc));
            html.Append("</div><div class='card'><h3>Proposed Dimension Chains</h3><table>");
            html.Append("<thead><tr><th>#</th><th>Direction</th><th>Position</th><th>Offset (mm)</th><th>Element IDs</th><th>Reason</th></tr></thead><tbody>");
            foreach (var group in dims)
            {
                var ids = ExtractIntList(group, "element_ids");
                html.AppendFormat(CultureInfo.InvariantCulture,
                    "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td></tr>",
                    GetDouble(group, "group_index", 1),
                    PyText.EscapeHtml(GetString(group, "direction", "horizontal")),
                    PyText.EscapeHtml(GetString(group, "position", "top")),
                    GetDouble(group, "offset_mm", 600),
                    PyText.EscapeHtml(string.Join(", ", ids)),
                    PyText.EscapeHtml(GetString(group, "reason", "")));
            }
            html.Append("</tbody></table></div></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Normalises a dimension payload into group dictionaries: strings go through
        /// ParseGeminiResponse first, dictionaries give their dimension_groups list, a bare list is
        /// used as is, and non-dictionary items are skipped.
        /// </summary>
        private static List<IDictionary<string, object?>> ExtractGroupsList(object? rawPayload)
        {
            var groups = new List<IDictionary<string, object?>>();
            if (rawPayload is string str)
                rawPayload = ParseGeminiResponse(str);

            if (rawPayload is IDictionary<string, object?> dict)
            {
                if (dict.TryGetValue("dimension_groups", out var rawGroups) &&
                    rawGroups is IEnumerable<object?> list)
                {
                    foreach (var item in list)
                    {
                        if (item is IDictionary<string, object?> group)
                            groups.Add(group);
                    }
                }
            }
            else if (rawPayload is IEnumerable<object?> directList)
            {
                foreach (var item in directList)
                {
                    if (item is IDictionary<string, object?> group)
                        groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>
        /// Same normalisation for QC payloads, except that only a dictionary holding an issues list
        /// is read; a bare list yields nothing.
        /// </summary>
        private static List<IDictionary<string, object?>> ExtractIssuesList(object? rawPayload)
        {
            var issues = new List<IDictionary<string, object?>>();
            if (rawPayload is string str)
                rawPayload = ParseGeminiResponse(str);

            if (rawPayload is IDictionary<string, object?> dict &&
                dict.TryGetValue("issues", out var rawIssues) &&
                rawIssues is IEnumerable<object?> list)
            {
                foreach (var item in list)
                {
                    if (item is IDictionary<string, object?> issue)
                        issues.Add(issue);
                }
            }
            return issues;
        }

        /// <summary>
        /// Reads an integer through its invariant text, so 42, 42L, "42" and 42.0 (printed as "42")
        /// parse, while 42.5, null or a missing key give 0.
        /// </summary>
        private static long GetIdentifier(IDictionary<string, object?> dict, string key)
        {
            if (!dict.TryGetValue(key, out var value))
                return 0;
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long result))
            {
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Parses each item of a list value the same way as GetIdentifier, skipping items that do
        /// not parse; a missing key, a string value or a non-enumerable value gives an empty list.
        /// </summary>
        private static List<long> ExtractIntList(IDictionary<string, object?> dict, string key)
        {
            var result = new List<long>();
            if (!dict.TryGetValue(key, out var value) || value is not System.Collections.IEnumerable enumerable ||
                value is string)
            {
                return result;
            }

            foreach (var item in enumerable)
            {
                if (long.TryParse(Convert.ToString(item, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                {
                    result.Add(parsed);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns boxed double, int or long values directly and parses anything else from
        /// invariant text; a null dictionary, missing key, null value or unparseable text such as a
        /// bool gives the fallback.
        /// </summary>
        private static double GetDouble(IDictionary<string, object?> dict, string key, double fallback)
        {
            if (dict != null &&
                dict.TryGetValue(key, out var value) &&
                value != null)
            {
                if (value is double d)
                    return d;
                if (value is int i)
                    return i;
                if (value is long l)
                    return l;
                if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    return parsed;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Invariant text of the value, or the fallback when the dictionary, key or value is
        /// missing; an empty string value comes back empty, not as the fallback.
        /// </summary>
        private static string GetString(IDictionary<string, object?> dict, string key, string fallback)
        {
            if (dict != null && dict.TryGetValue(key, out var value) && value != null)
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
            return fallback;
        }
    }
}
