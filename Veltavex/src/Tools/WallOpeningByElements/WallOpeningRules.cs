/*
 * Pure calculations and text builders for wall openings around MEP elements, with no calls into
 * Revit. Geometry starts with Bounds, UnitVector and Dot and feeds the projected round and
 * rectangular footprints. Rectangle, MergeRectangles and the size and clearance rules then turn
 * each crossing into an opening rectangle. Studio selections come back as strings or lists and are
 * normalized by the Parse and Normalize methods, which use the same EmptySelectionSentinel
 * convention as the JavaScript that EnhancePenetrationStudioHtml writes. Record dictionaries feed
 * the classification, spreadsheet, BCF and HTML builders, which take row data from
 * PenetrationReportRules.Schedule. Methods keep no state between calls; the static fields are
 * constants, a default DN array and compiled regexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallOpeningByElements
{
    /// <summary>
    /// Pure wall-opening calculations that can run without a Revit application or UI assemblies.
    /// </summary>
    public static class WallOpeningRules
    {
        public const string ConfigSection = "WallOpenings";
        /// <summary>
        /// Sleeve family name shown in the deck's opening-method option. It contains B3060, so
        /// NormalizeOpeningMethod maps this name, and any text containing that code, to Family.
        /// </summary>
        public const string DefaultSleeveFamilyName = "B3060_Wall Penetration Opening";
        /// <summary>
        /// One foot is exactly 304.8 mm, so a length in feet multiplied by this value gives
        /// millimetres.
        /// </summary>
        public const double FeetToMm = 304.8;
        /// <summary>
        /// Ascending nominal sleeve sizes. CalculateAnnularSleeveAndCollarGeometry picks the first
        /// one that fits whenever the caller passes a null or empty list.
        /// </summary>
        public static readonly int[] DefaultStandardSleeveDnList = { 50, 65, 80, 100, 125, 150, 200, 250, 300, 350, 400, 450, 500 };
        /// <summary>
        /// Finds the first "[ID n]" marker in a token, with an optional minus sign, as in "Wall A
        /// [ID 1234]". The pattern is not anchored, so text may follow the bracket.
        /// ParseOpeningIdSelection tries it only after a plain integer parse fails, and uses the
        /// captured digits.
        /// </summary>
        private static readonly Regex TrailingBracketIdRegex = new Regex(@"\[ID\s+(-?\d+)\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a surrogate pair whose high half falls in the listed range, plus an optional
        /// variation selector after it. EnhancePenetrationStudioHtml uses it to remove pictographs
        /// that its explicit replacement table did not cover.
        /// </summary>
        private static readonly Regex SurrogateEmojiRegex = new Regex(@"[\uD83C-\uDBFF][\uDC00-\uDFFF][\uFE00-\uFE0F]?", RegexOptions.Compiled);
        /// <summary>
        /// Matches one BMP symbol from the two listed blocks, with an optional variation selector,
        /// or a lone variation selector. Running it after the surrogate pass also removes selectors
        /// left behind by earlier replacements.
        /// </summary>
        private static readonly Regex SymbolEmojiRegex = new Regex(@"[\u2600-\u27BF\u2B00-\u2BFF][\uFE00-\uFE0F]?|[\uFE00-\uFE0F]", RegexOptions.Compiled);

        /// <summary>
        /// Returns the axis-aligned box of the points as six extents. Example: (0, 5, 1) and (2,
        /// -1, 1) give (0, -1, 1, 2, 5, 1). Null is treated as an empty sequence, and an empty
        /// sequence throws, so callers always get finite extents. UnitVector and the projection
        /// methods call it only for its checks and discard the box.
        /// </summary>
        public static (double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ) Bounds(
            IEnumerable<(double X, double Y, double Z)> points)
        {
            // The sequence is materialized once so the count check runs before iteration and a
            // one-shot enumerable is not read twice.
            var values = (points ?? Enumerable.Empty<(double, double, double)>()).ToList();
            if (values.Count == 0) throw new ArgumentException("Bounds require at least one point");
            // Starting at plus and minus infinity makes the first point replace every extent.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            foreach (var p in values)
            {
                // NaN fails every < and > comparison and would leave the extents silently
                // unchanged, so non-finite coordinates throw instead.
                if (!IsFinite(p.X) || !IsFinite(p.Y) || !IsFinite(p.Z)) throw new ArgumentException("Bounds require finite coordinates");
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z > maxZ) maxZ = p.Z;
            }
            return (minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>
        /// Tests whether two boxes intersect on all three axes. Touching faces count as overlap,
        /// and tolerance widens each side. A null box on either side returns true, so a missing
        /// extent never rules out a candidate. Example: a maxX of 1.0 against a minX of 1.00000005
        /// still overlaps under the default 1e-7.
        /// </summary>
        public static bool Overlaps(
            (double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)? first,
            (double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)? second,
            double tolerance = 1e-7)
        {
            if (!first.HasValue || !second.HasValue) return true;
            var a = first.Value; var b = second.Value;
            // Separating-axis test: the boxes are apart only when, on some axis, one box's max
            // plus tolerance is still below the other's min.
            return a.MaxX + tolerance >= b.MinX && b.MaxX + tolerance >= a.MinX
                && a.MaxY + tolerance >= b.MinY && b.MaxY + tolerance >= a.MinY
                && a.MaxZ + tolerance >= b.MinZ && b.MaxZ + tolerance >= a.MinZ;
        }

        /// <summary>
        /// Builds a Left/Bottom/Right/Top rectangle centred on (centerU, centerZ). Example: centre
        /// (100, 50), width 40, height 20 gives (80, 40, 120, 60). The projection methods call it
        /// with centre zero only to reuse its validation.
        /// </summary>
        public static (double Left, double Bottom, double Right, double Top) Rectangle(
            double centerU, double centerZ, double width, double height)
        {
            // NaN fails the <= 0 test, so NaN sizes are caught by the finiteness check that
            // follows, along with positive infinity.
            if (width <= 0 || height <= 0) throw new ArgumentException("Opening dimensions must be positive");
            if (!IsFinite(centerU) || !IsFinite(centerZ) || !IsFinite(width) || !IsFinite(height)) throw new ArgumentException("Opening dimensions and position must be finite");
            return (centerU - width / 2, centerZ - height / 2, centerU + width / 2, centerZ + height / 2);
        }

        /// <summary>
        /// True when inner lies inside outer on all four sides. Inner may extend past outer by up
        /// to tolerance on any side and still count as contained.
        /// </summary>
        public static bool Contains(
            (double Left, double Bottom, double Right, double Top) outer,
            (double Left, double Bottom, double Right, double Top) inner,
            double tolerance = 1e-7)
            => outer.Left <= inner.Left + tolerance && outer.Bottom <= inner.Bottom + tolerance
               && outer.Right + tolerance >= inner.Right && outer.Top + tolerance >= inner.Top;

        /// <summary>
        /// Gives how far an opening's centre moves when unequal clearances are added on opposite
        /// sides. Example: left 25, right 75, bottom 25, top 25 gives (25, 0). The opening grows
        /// 100 wider, and its centre moves 25 toward the right. Any negative or non-finite
        /// clearance throws.
        /// </summary>
        public static (double HorizontalShift, double VerticalShift) ClearanceShift(
            double left, double right, double bottom, double top)
        {
            if (!IsFinite(left) || !IsFinite(right) || !IsFinite(bottom) || !IsFinite(top) || left < 0 || right < 0 || bottom < 0 || top < 0)
                throw new ArgumentException("Opening clearances must be finite and non-negative");
            return ((right - left) / 2, (top - bottom) / 2);
        }

        /// <summary>
        /// Inverse of Rectangle: returns centre and size, and throws for zero or negative area or a
        /// non-finite bound. Example: (80, 40, 120, 60) gives (100, 50, 40, 20). SafeMerged calls
        /// it first, so every rectangle given to MergeRectangles is validated here.
        /// </summary>
        public static (double CenterX, double CenterY, double Width, double Height) RectangleDimensions(
            (double Left, double Bottom, double Right, double Top) rect)
        {
            if (!IsFinite(rect.Left) || !IsFinite(rect.Bottom) || !IsFinite(rect.Right) || !IsFinite(rect.Top)) throw new ArgumentException("Opening rectangle must have four finite bounds");
            if (rect.Right <= rect.Left || rect.Top <= rect.Bottom) throw new ArgumentException("Opening rectangle bounds must enclose positive area");
            return ((rect.Left + rect.Right) / 2, (rect.Bottom + rect.Top) / 2, rect.Right - rect.Left, rect.Top - rect.Bottom);
        }

        /// <summary>
        /// Adds the insulation on both sides and the four clearances to the raw size, raises the
        /// result to the minimum, then rounds it up to a multiple of roundUpMm. Example with the
        /// defaults: raw 103 × 40 gives 153 × 90, which is above the 50 minimum; rounding by 10
        /// then gives 160 × 90. Negative inputs are clamped rather than rejected, and each raw size
        /// is floored at 1.
        /// </summary>
        public static (double WidthMm, double HeightMm) CalculateMepOpeningSizesMm(
            double rawWidthMm, double rawHeightMm, double insulationThicknessMm = 0,
            double clearanceLeftMm = 25, double clearanceRightMm = 25,
            double clearanceTopMm = 25, double clearanceBottomMm = 25,
            double minSizeMm = 50, double roundUpMm = 10)
        {
            // Insulation and clearances are clamped at zero, so a negative setting cannot shrink
            // the opening below the element itself.
            double insulation = Math.Max(0d, insulationThicknessMm);
            double width = Math.Max(1d, rawWidthMm) + 2 * insulation + Math.Max(0d, clearanceLeftMm) + Math.Max(0d, clearanceRightMm);
            double height = Math.Max(1d, rawHeightMm) + 2 * insulation + Math.Max(0d, clearanceTopMm) + Math.Max(0d, clearanceBottomMm);
            double minimum = Math.Max(0d, minSizeMm);
            width = Math.Max(width, minimum); height = Math.Max(height, minimum);
            // A rounding step at or below about one millionth turns rounding off, so the code
            // never divides by zero or by a near-zero step.
            if (roundUpMm > 0.000001)
            {
                // Subtracting 1e-7 before Ceiling stops floating error from pushing an exact
                // multiple up a full step. Example: 150.00000000001 with step 10 rounds to 150,
                // not 160. Math.Max makes sure rounding never shrinks the value.
                width = Math.Max(width, Math.Ceiling((width - 0.0000001) / roundUpMm) * roundUpMm);
                height = Math.Max(height, Math.Ceiling((height - 0.0000001) / roundUpMm) * roundUpMm);
            }
            // Rounding to two decimals removes leftover floating noise from the returned sizes.
            return (Math.Round(width, 2), Math.Round(height, 2));
        }

        /// <summary>
        /// Decides whether to swap a rolled accessory's width and height by comparing how vertical
        /// each of its transformed local axes is.
        /// </summary>
        public static bool ShouldSwapWidthAndHeightForRolledAccessory(
            (double X, double Y, double Z) transformedWidthAxis,
            (double X, double Y, double Z) transformedHeightAxis)
        {
            // A width axis that is nearly vertical means the rolled accessory has fallen on its side,
            // so its footprint dimensions must be interchanged before opening clearance is applied.
            double widthLength = Math.Sqrt(transformedWidthAxis.X * transformedWidthAxis.X + transformedWidthAxis.Y * transformedWidthAxis.Y + transformedWidthAxis.Z * transformedWidthAxis.Z);
            double heightLength = Math.Sqrt(transformedHeightAxis.X * transformedHeightAxis.X + transformedHeightAxis.Y * transformedHeightAxis.Y + transformedHeightAxis.Z * transformedHeightAxis.Z);
            // A zero-length axis has no direction, so the method reports no swap instead of
            // dividing by zero.
            if (widthLength < 1e-9 || heightLength < 1e-9)
                return false;
            // Each value is the absolute cosine between that axis and global Z, running from 0 for
            // horizontal to 1 for vertical. Example: width axis (0, 0, 2) and height axis (1, 0,
            // 0) give 1 and 0, so the result is true. Width axis (1, 0, 0.9) gives about 0.669,
            // below the threshold, so no swap.
            double widthVertical = Math.Abs(transformedWidthAxis.Z / widthLength);
            double heightVertical = Math.Abs(transformedHeightAxis.Z / heightLength);
            const double rolledThreshold = 0.7071; // ~cos(45°)
            // Both conditions must hold: the width axis must be more vertical than the height axis
            // and also steeper than about 45 degrees.
            return widthVertical > heightVertical && widthVertical > rolledThreshold;
        }

        /// <summary>
        /// Computes the width and height, measured along the wall axis and global Z, of the hole a
        /// round element cuts through a wall. segmentStart and segmentEnd bound the element's run
        /// inside the wall. Each size is the tilted cut, diameter × sqrt(1 + offset²), plus the
        /// run's travel in that direction. Example: diameter 100 crossing a 200-thick wall at 45
        /// degrees in plan gives axisOffset 1 and a run whose wall-axis component is 200. Width is
        /// about 141.4 + 200 = 341.4 and height is 100.
        /// </summary>
        public static (double Width, double Height) ProjectedRoundFootprint(
            double diameter,
            (double X, double Y, double Z) direction,
            (double X, double Y, double Z) wallAxis,
            (double X, double Y, double Z) wallNormal,
            (double X, double Y, double Z) segmentStart,
            (double X, double Y, double Z) segmentEnd)
        {
            // Validates common finite and positive-size rules before any projection math.
            Rectangle(0d, 0d, diameter, diameter);
            var u = UnitVector(direction);
            var axis = UnitVector(wallAxis);
            var normal = UnitVector(wallNormal);
            // The wall frame must be horizontal and orthogonal, because height is measured on
            // global Z and width on the wall axis. A tilted frame would mix the two.
            if (Math.Abs(axis.Z) > 1e-7 || Math.Abs(normal.Z) > 1e-7 || Math.Abs(Dot(axis, normal)) > 1e-7)
                throw new ArgumentException("Pipe projection requires perpendicular horizontal wall axes");
            // normalDot is the cosine between the element and the wall normal, and it divides both
            // offsets below. Values at or below 1e-4 are rejected; they mean the element is about
            // 89.994 degrees or more from the normal.
            double normalDot = Dot(u, normal);
            if (Math.Abs(normalDot) <= 1e-4)
                throw new ArgumentException("Pipe is parallel or too nearly parallel to the wall for a stable opening projection");

            // Called only to reject non-finite segment endpoints; the box itself is not used.
            Bounds(new[] { segmentStart, segmentEnd });
            var vector = (X: segmentEnd.X - segmentStart.X, Y: segmentEnd.Y - segmentStart.Y, Z: segmentEnd.Z - segmentStart.Z);
            // along is the signed length of the run along the element direction. A zero run means
            // the element does not pass through the wall thickness.
            double along = Dot(vector, u);
            if (Math.Abs(along) < 1e-9) throw new ArgumentException("Pipe projection requires a nonzero wall intersection segment");
            // residual is the part of the run that is perpendicular to the element axis. It must
            // stay within 1e-7, or within 1e-7 of the run length for long runs, so the endpoints
            // have to lie on the element's own axis.
            var residual = (X: vector.X - along * u.X, Y: vector.Y - along * u.Y, Z: vector.Z - along * u.Z);
            if (Math.Sqrt(Dot(residual, residual)) > Math.Max(1e-7, Math.Abs(along) * 1e-7))
                throw new ArgumentException("Intersection segment must follow the pipe axis");
            // axisOffset is the ratio of the element's wall-axis component to its normal
            // component. sqrt(1 + axisOffset²) stretches the diameter into the long side of the
            // slanted cut.
            double axisOffset = Dot(u, axis) / normalDot;
            // The run's own shift along the wall axis is added, because the cut's entry and exit
            // faces are offset from each other by that amount.
            double width = diameter * Math.Sqrt(1 + axisOffset * axisOffset) + Math.Abs(Dot(vector, axis));
            var up = (X: 0d, Y: 0d, Z: 1d);
            // The same stretch is applied vertically using the element's Z component, so a sloped
            // pipe gets a taller opening, plus its vertical travel through the wall.
            double verticalOffset = Dot(u, up) / normalDot;
            double height = diameter * Math.Sqrt(1 + verticalOffset * verticalOffset) + Math.Abs(Dot(vector, up));
            // Final check that the computed sizes are positive and finite before they are
            // returned.
            Rectangle(0d, 0d, width, height);
            return (width, height);
        }

        /// <summary>
        /// Computes opening width and height for a rectangular section from its local width and
        /// height axes. Each local axis is slid along the element direction until it lies in the
        /// wall face. Its absolute components along the wall axis and along Z, scaled by the
        /// section size, are summed and the run's own displacement is added. Example: a 300 × 200
        /// duct square to the wall, with width along the wall axis and height along Z, gives 300 ×
        /// 200, since every offset and in-plane run term is zero.
        /// </summary>
        public static (double Width, double Height) ProjectedRectangularFootprint(
            double width, double height,
            (double X, double Y, double Z) direction,
            (double X, double Y, double Z) widthAxis,
            (double X, double Y, double Z) heightAxis,
            (double X, double Y, double Z) wallAxis,
            (double X, double Y, double Z) wallNormal,
            (double X, double Y, double Z) segmentStart,
            (double X, double Y, double Z) segmentEnd)
        {
            Rectangle(0d, 0d, width, height);
            var u = UnitVector(direction);
            var w = UnitVector(widthAxis);
            var h = UnitVector(heightAxis);
            var axis = UnitVector(wallAxis);
            var normal = UnitVector(wallNormal);
            // Same frame rule as the round case: horizontal, mutually perpendicular wall axes, so
            // width and height stay on the wall axis and Z.
            if (Math.Abs(axis.Z) > 1e-7 || Math.Abs(normal.Z) > 1e-7 || Math.Abs(Dot(axis, normal)) > 1e-7)
                throw new ArgumentException("Rectangular projection requires perpendicular horizontal wall axes");
            double normalDot = Dot(u, normal);
            // Near-parallel elements are rejected because normalDot divides both axis offsets
            // below.
            if (Math.Abs(normalDot) <= 1e-4)
                throw new ArgumentException("MEP element is parallel or too nearly parallel to the wall for a stable opening projection");
            // Used only to reject non-finite endpoints.
            Bounds(new[] { segmentStart, segmentEnd });
            var vector = (X: segmentEnd.X - segmentStart.X, Y: segmentEnd.Y - segmentStart.Y, Z: segmentEnd.Z - segmentStart.Z);
            // The run must have a nonzero component along the element direction; its sideways part
            // is not tested here.
            if (Math.Abs(Dot(vector, u)) < 1e-9) throw new ArgumentException("Rectangular projection requires a nonzero wall intersection segment");
            // Each ratio says how far along the element direction a local axis must move to reach
            // the wall face. Subtracting offset × u gives an axis with no component along the wall
            // normal.
            double widthAxisOffset = Dot(w, normal) / normalDot;
            double heightAxisOffset = Dot(h, normal) / normalDot;
            var shiftedWidth = (X: w.X - widthAxisOffset * u.X, Y: w.Y - widthAxisOffset * u.Y, Z: w.Z - widthAxisOffset * u.Z);
            var shiftedHeight = (X: h.X - heightAxisOffset * u.X, Y: h.Y - heightAxisOffset * u.Y, Z: h.Z - heightAxisOffset * u.Z);
            // Summing absolute projections gives the outline of the slanted rectangle along the
            // wall axis, the same way an axis-aligned box wraps a rotated rectangle. Example: 300
            // × 200 rotated 45 degrees within the wall face gives 300 × 0.707 + 200 × 0.707, about
            // 353.6, before the run term.
            double projectedWidth = width * Math.Abs(Dot(shiftedWidth, axis)) + height * Math.Abs(Dot(shiftedHeight, axis)) + Math.Abs(Dot(vector, axis));
            var up = (X: 0d, Y: 0d, Z: 1d);
            // Height uses the same sum against global Z, plus the run's vertical travel through
            // the wall.
            double projectedHeight = width * Math.Abs(Dot(shiftedWidth, up)) + height * Math.Abs(Dot(shiftedHeight, up)) + Math.Abs(Dot(vector, up));
            Rectangle(0d, 0d, projectedWidth, projectedHeight);
            return (projectedWidth, projectedHeight);
        }

        /// <summary>
        /// Groups overlapping or touching rectangles into unions and reports which input positions
        /// each result took in. Each input is first grown to the size increment. The list is then
        /// scanned repeatedly: the first overlapping pair found is replaced by its grown union, and
        /// scanning restarts until a full pass merges nothing. Example with no increment:
        /// (0,0,10,10), (10,0,20,10) and (30,0,40,10) give (0,0,20,10) with [0, 1] and (30,0,40,10)
        /// with [2].
        /// </summary>
        public static List<((double Left,double Bottom,double Right,double Top) Rect, List<int> InputIndexes)> MergeRectangles(
            IEnumerable<(double Left,double Bottom,double Right,double Top)> rectangles,
            double tolerance = 1e-7, double sizeIncrement = 0)
        {
            // Both settings are checked before any work. A NaN tolerance would make every
            // separation test false and merge everything, and a negative increment would shrink
            // openings.
            if (!IsFinite(tolerance) || tolerance < 0) throw new ArgumentException("Merge tolerance must be finite and non-negative");
            if (!IsFinite(sizeIncrement) || sizeIncrement < 0) throw new ArgumentException("Opening size increment must be finite and non-negative");
            var result = new List<((double Left,double Bottom,double Right,double Top) Rect, List<int> InputIndexes)>();
            int index = 0;
            // Null input yields an empty list. SafeMerged throws for zero-area or non-finite
            // rectangles here, before any merging starts.
            foreach (var raw in rectangles ?? Enumerable.Empty<(double,double,double,double)>())
            {
                // Each entry starts with its own input position, so callers can map merged
                // openings back to the elements that produced them.
                result.Add((SafeMerged(raw, tolerance, sizeIncrement), new List<int>{index}));
                index++;
            }
            // The result is kept ordered by Left, then Bottom, Right and Top, and this order is
            // also the final output order.
            result.Sort((x,y)=>CompareRect(x.Item1,y.Item1));
            bool mergedAny = true;
            while (mergedAny)
            {
                mergedAny = false;
                // The outer loop stops as soon as a merge happens because the list has changed.
                // Restarting from the top means a union that now reaches rectangles anywhere in
                // the list is merged on the next pass. Each merge removes one entry, so there are
                // at most n − 1 merges.
                for (int i=0;i<result.Count && !mergedAny;i++)
                {
                    var first = result[i];
                    for (int j=i+1;j<result.Count;j++)
                    {
                        var second = result[j];
                        // A pair is skipped only when some axis has a gap larger than tolerance.
                        // Edges that merely touch are merged.
                        if (first.Rect.Right + tolerance < second.Rect.Left || second.Rect.Right + tolerance < first.Rect.Left ||
                            first.Rect.Top + tolerance < second.Rect.Bottom || second.Rect.Top + tolerance < first.Rect.Bottom) continue;
                        // The union is the bounding box of the pair, so it may cover empty space
                        // between them. SafeMerged then rounds it again, which can grow it into
                        // further overlaps that a later pass picks up.
                        var union = (Math.Min(first.Rect.Left,second.Rect.Left), Math.Min(first.Rect.Bottom,second.Rect.Bottom), Math.Max(first.Rect.Right,second.Rect.Right), Math.Max(first.Rect.Top,second.Rect.Top));
                        // Position lists are concatenated and sorted, so each result lists its
                        // input positions in ascending order.
                        var indexes = first.InputIndexes.Concat(second.InputIndexes).OrderBy(k => k).ToList();
                        result[i] = (SafeMerged(union, tolerance, sizeIncrement), indexes);
                        // j is always greater than i, so removing j leaves the updated result[i]
                        // in place. The list is then re-sorted because the union's Left may have
                        // moved.
                        result.RemoveAt(j);
                        result.Sort((x,y)=>CompareRect(x.Item1,y.Item1));
                        mergedAny = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lexicographic order on Left, Bottom, Right, Top using double.CompareTo, which gives a
        /// fixed total order for the merge list.
        /// </summary>
        private static int CompareRect((double Left,double Bottom,double Right,double Top) a, (double Left,double Bottom,double Right,double Top) b)
        {
            int value = a.Left.CompareTo(b.Left); if (value != 0) return value;
            value = a.Bottom.CompareTo(b.Bottom); if (value != 0) return value;
            value = a.Right.CompareTo(b.Right); if (value != 0) return value;
            return a.Top.CompareTo(b.Top);
        }

        /// <summary>
        /// Rounds a cavity's width and height up to the next multiple of sizeIncrement about its
        /// center and returns the enlarged cavity. sizeIncrement ≤ 0 disables it.
        /// </summary>
        private static (double Left,double Bottom,double Right,double Top) SafeMerged((double Left,double Bottom,double Right,double Top) val, double tolerance, double sizeIncrement)
        {
            // RectangleDimensions runs before the increment test, so every rectangle is validated
            // even when rounding is off.
            var (cx,cy,w,h)=RectangleDimensions(val);
            if (sizeIncrement<=0) return val;
            // Subtracting tolerance stops an exact multiple from jumping a step: width 50 with
            // increment 50 stays 50. Example: (0,0,20,10) with increment 50 becomes 50 × 50 about
            // centre (10, 5), which is (-15, -20, 35, 30).
            w=Math.Max(w,Math.Ceiling((w - tolerance) / sizeIncrement) * sizeIncrement);
            h=Math.Max(h,Math.Ceiling((h - tolerance) / sizeIncrement) * sizeIncrement);
            return Rectangle(cx,cy,w,h);
        }

        /// <summary>
        /// Chooses the smallest standard sleeve that holds the pipe, its insulation and an annular
        /// gap on each side. When no sleeve is large enough it chooses a square box-out. It reports
        /// the resulting gap and annular area. Example with the defaults: pipe 60 and insulation 20
        /// give 100 required and 150 minimum, so DN150 is chosen with a 25 gap. The area is π(75² −
        /// 50²), about 9817.5 mm², reported as 98.17 cm².
        /// </summary>
        public static Dictionary<string,object> CalculateAnnularSleeveAndCollarGeometry(
            double pipeDiameterMm, double insulationThicknessMm=0,
            double annularGapMm=25, IEnumerable<int> standardSleeveDnList=null)
        {
            // A null or empty list falls back to the default sizes. Either list is sorted, so the
            // first fit found is the smallest.
            var dnList=(standardSleeveDnList==null || !standardSleeveDnList.Any()
                ? (IEnumerable<int>)DefaultStandardSleeveDnList : standardSleeveDnList)
                .OrderBy(dn=>dn).ToList();
            // Pipe diameter is floored at 10 and insulation at 0, so tiny or negative inputs still
            // give a usable opening.
            double pipe=Math.Max(10.0,pipeDiameterMm), insulation=Math.Max(0.0,insulationThicknessMm);
            // A gap of exactly 0 means the default 25. Any other value is floored at 5, so a
            // negative gap becomes 5.
            double gap=Math.Max(5.0,annularGapMm == 0 ? 25 : annularGapMm);
            double required=pipe+2*insulation, minOpening=required+2*gap;
            int? selected=null;
            // A DN fits when its number is at least the minimum opening; DN values are compared
            // directly with the millimetre sizes.
            foreach(int dn in dnList) if(dn>=minOpening) { selected=dn; break; }
            string type, recommended; double actual;
            if(selected.HasValue)
            {
                type="CIRCULAR_SLEEVE"; recommended="DN" + selected.Value; actual=selected.Value;
            }
            else
            {
                type="RECTANGULAR_BOXOUT";
                // The box side is the minimum opening rounded up to a multiple of 50. Example: a
                // 520 minimum gives 550 and "BOX-550x550".
                int side=(int)(Math.Ceiling(minOpening/50.0)*50.0);
                recommended="BOX-" + side + "x" + side; actual=side;
            }
            double actualGap=PyText.Round((actual-required)/2.0,1);
            // For a sleeve, the service circle is subtracted from the sleeve circle. For a box-out
            // it is subtracted from the square. Example: a 550 box around a 100 service gives
            // 302500 − 7854, about 294646 mm².
            double annular= type=="CIRCULAR_SLEEVE"
                ? Math.PI*(Math.Pow(actual/2.0,2)-Math.Pow(required/2.0,2))
                : Math.Pow(actual,2)-Math.PI*Math.Pow(required/2.0,2);
            // actual_opening_size_mm is returned without rounding. The area is divided by 100 to
            // turn mm² into cm².
            return new Dictionary<string,object>{
                ["pipe_diameter_mm"]=PyText.Round(pipe,1), ["insulation_thickness_mm"]=PyText.Round(insulation,1),
                ["outer_service_diameter_mm"]=PyText.Round(required,1), ["min_required_opening_mm"]=PyText.Round(minOpening,1),
                ["opening_type"]=type, ["recommended_sleeve"]=recommended, ["actual_opening_size_mm"]=actual,
                ["actual_annular_gap_mm"]=actualGap, ["annular_area_cm2"]=PyText.Round(annular/100.0,2)
            };
        }

        /// <summary>
        /// Assigns builders-work marks, fire-stop systems and lintel needs to opening records after
        /// sorting them by wall, by position along the wall and by opening id. Marks are numbered
        /// in that sorted order, so adding or moving one opening can renumber the marks after it.
        /// The result holds a map keyed by opening id, the count of openings needing a lintel or
        /// extra rebar, and the total.
        /// </summary>
        public static Dictionary<string, object> ClassifyPenetrationFirestopAndLintelRequirements(
            IEnumerable<IDictionary<string, object>> records,
            string bwkPrefix = "BWK")
        {
            // A blank prefix falls back to BWK; any other prefix is trimmed and upper-cased, so "
            // bwk " becomes "BWK".
            string prefix = string.IsNullOrWhiteSpace(bwkPrefix) ? "BWK" : bwkPrefix.Trim().ToUpperInvariant();
            // host_wall_id is used when PyText.Truthy accepts it, otherwise wall_id. ParseBigInt
            // turns a missing or non-numeric id into 0, so such rows sort together at 0. The
            // ordinal text tie-break makes rows with equal numeric ids order deterministically. A
            // null records sequence makes OrderBy throw.
            var list = records
                .OrderBy(row => ParseBigInt(Veltavex.Shared.Core.PyText.Truthy(RowValue(row, "host_wall_id")) ? RowValue(row, "host_wall_id") : RowValue(row, "wall_id")))
                .ThenBy(row => ToDouble(row, "center_u_mm", 0))
                .ThenBy(row => ParseBigInt(RowValue(row, "opening_id")))
                .ThenBy(row => Veltavex.Shared.Core.TurkishText.ToUnicode(RowValue(row, "opening_id") ?? "", true), StringComparer.Ordinal)
                .ToList();
            var byOpeningId = new Dictionary<string, object>(StringComparer.Ordinal);
            int lintelRequired = 0;
            for (int index = 0; index < list.Count; index++)
            {
                var row = list[index];
                double widthMm = ToDouble(row, "width_mm", 0);
                double heightMm = ToDouble(row, "height_mm", 0);
                double largestSide = Math.Max(widthMm, heightMm);
                // The fire-stop choice uses the larger side: up to 150 gets mastic, up to 400 gets
                // mortar, and above 400 gets board. Example: 400 × 200 gives mortar; 401 × 100
                // gives board.
                string fireStopSystem = largestSide <= 150
                    ? "FS-MASTIC-120 (Intumescent Mastic / Wrap)"
                    : (largestSide <= 400
                        ? "FS-MORTAR-120 (Fire-Stop Mortar & Mineral Wool)"
                        : "FS-BOARD-180 (Coated High-Density Fire-Stop Board)");
                // The lintel choice uses width only: 600 and above needs a lintel, 350 up to 600
                // needs extra rebar, and below 350 needs nothing. Example: width 350 gets rebar
                // and is counted in lintel_or_rebar_count.
                string lintelRequirement = widthMm >= 600
                    ? "Lento Gerekli (Çelik/BA Lento >= 600 mm)"
                    : (widthMm >= 350
                        ? "İlave Donatı (2Ø12 Başlık Donatısı 350-600 mm)"
                        : "Standart (Lento Gerekmez < 350 mm)");
                if (widthMm >= 350)
                    lintelRequired++;
                var openingId = RowValue(row, "opening_id");
                // Marks are 1-based in sorted order and padded to three digits, as in BWK-001.
                // Past 999 they simply get longer, as in BWK-1000. Area converts mm² to m² by
                // dividing by one million.
                var dict = new Dictionary<string, object>
                {
                    ["opening_id"] = openingId,
                    ["builders_work_mark"] = prefix + "-" + (index + 1).ToString("D3"),
                    ["area_m2"] = PyText.Round((widthMm * heightMm) / 1000000.0, 4),
                    ["max_span_mm"] = PyText.Round(largestSide, 1),
                    ["firestop_system"] = fireStopSystem,
                    ["lintel_requirement"] = lintelRequirement,
                    ["needs_structural_lintel"] = widthMm >= 350
                };
                // A row without opening_id still gets a mark and counts toward total_classified,
                // but it has no entry in by_opening_id. When an id repeats, the later row in sort
                // order overwrites the earlier one.
                if (openingId != null)
                    byOpeningId[TurkishText.ToUnicode(openingId, true)] = dict;
            }
            return new Dictionary<string, object> { ["by_opening_id"] = byOpeningId, ["lintel_or_rebar_count"] = lintelRequired, ["total_classified"] = list.Count };
        }

        /// <summary>
        /// Validates opening marks made of a discipline letter, an optional alphanumeric segment
        /// and a number. It counts valid marks per discipline and proposes the next free number for
        /// each. Example: "M-L01-007", "m-12" and "M-12" give an M count of 3 and the next mark
        /// "M-013". "M-12" is listed as a duplicate because comparison ignores case.
        /// </summary>
        public static Dictionary<string, object> ParseAndGroupOpeningMarksByLevelAndDiscipline(IEnumerable<string> marks)
        {
            var disciplineCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["M"] = 0, ["E"] = 0, ["P"] = 0, ["X"] = 0 };
            var maxByDiscipline = new Dictionary<string, BigInteger>(StringComparer.OrdinalIgnoreCase) { ["M"] = 0, ["E"] = 0, ["P"] = 0, ["X"] = 0 };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicateMarks = new List<string>();
            var malformedMarks = new List<string>();
            // Null input yields all-zero counts and empty lists. Blank entries are skipped
            // entirely and are not counted as malformed.
            foreach (string? rawMark in marks ?? Enumerable.Empty<string>())
            {
                string mark = (rawMark ?? string.Empty).Trim();
                if (mark.Length == 0)
                    continue;
                // Duplicates are recorded before the format check, so a repeated malformed mark
                // appears in both lists. Each extra occurrence adds another entry, and duplicates
                // still count as valid marks.
                if (!seen.Add(mark))
                    duplicateMarks.Add(mark);
                // The optional middle segment is accepted but not kept; only the discipline letter
                // and the trailing number are used.
                Match match = Regex.Match(mark, @"^([MEPXmepx])-(?:([A-Za-z0-9]+)-)?(\d+)$");
                if (!match.Success)
                {
                    malformedMarks.Add(mark);
                    continue;
                }
                string discipline = match.Groups[1].Value.ToUpperInvariant();
                // BigInteger lets a very long digit run parse without overflow.
                BigInteger sequence = BigInteger.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                disciplineCounts[discipline] = disciplineCounts[discipline] + 1;
                if (sequence > maxByDiscipline[discipline])
                    maxByDiscipline[discipline] = sequence;
            }
            // The next number is the highest one seen plus one, padded to at least three digits. A
            // discipline with no valid marks starts at 001.
            var nextAvailable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["M"] = "M-" + (maxByDiscipline["M"] + 1).ToString("D3"),
                ["E"] = "E-" + (maxByDiscipline["E"] + 1).ToString("D3"),
                ["P"] = "P-" + (maxByDiscipline["P"] + 1).ToString("D3"),
                ["X"] = "X-" + (maxByDiscipline["X"] + 1).ToString("D3")
            };
            // total_marks is the valid count plus the malformed count; skipped blank entries are
            // not included.
            int validCount = disciplineCounts.Values.Sum();
            return new Dictionary<string, object> {
                ["total_marks"] = validCount + malformedMarks.Count,
                ["valid_mark_count"] = validCount,
                ["duplicate_marks"] = duplicateMarks,
                ["malformed_marks"] = malformedMarks,
                ["by_discipline"] = disciplineCounts,
                ["discipline_labels"] = new Dictionary<string,string>{["M"]="Mechanical / HVAC (Mekanik / Kanal)",["E"]="Electrical / CableTray (Elektrik / Tava)",["P"]="Plumbing / Fire (Tesisat / Yangın)",["X"]="Multi-Service Combined (Çoklu Servis)"},
                ["next_available_marks"]=nextAvailable
            };
        }

        /// <summary>
        /// Bounds supplies the finiteness check. A length below 1e-12, or one that overflows to
        /// infinity for huge components, throws.
        /// </summary>
        private static (double X, double Y, double Z) UnitVector((double X, double Y, double Z) v)
        {
            Bounds(new[] { v });
            double length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            if (length < 1e-12 || !IsFinite(length))
                throw new ArgumentException("Projection requires finite nonzero directions");
            return (v.X / length, v.Y / length, v.Z / length);
        }

        private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b)
            => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// Reads a number through its invariant string form and returns fallback when the key is
        /// missing, the value is null or it does not parse. NumberStyles.Any allows forms such as
        /// thousands separators. Unlike GetDouble, this method does not filter out NaN or infinity.
        /// </summary>
        private static double ToDouble(IDictionary<string, object> dict, string key, double fallback)
        {
            object raw;
            if (dict != null && dict.TryGetValue(key, out raw) && raw != null &&
                double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                return value;
            return fallback;
        }

        /// <summary>
        /// A real boolean is used as it is; any other non-null value goes through PyText.Truthy,
        /// and a missing key or null value gives fallback.
        /// </summary>
        private static bool ToBool(IDictionary<string, object> dict, string key, bool fallback)
        {
            object raw;
            if (dict != null && dict.TryGetValue(key, out raw) && raw != null)
                return raw is bool b ? b : Veltavex.Shared.Core.PyText.Truthy(raw);
            return fallback;
        }

        /// <summary>
        /// Invariant formatting keeps the minus sign and digits independent of culture, so ids
        /// written into HTML values parse back the same way.
        /// </summary>
        public static string FormatOpeningIdString(long id) => id.ToString(CultureInfo.InvariantCulture);

        /// <summary>True when the selection holds only the empty-selection sentinel (user cleared all checkboxes), not a wildcard.</summary>
        public static bool IsEmptySelectionSentinel(object raw)
        {
            if (raw == null)
                return false;
            if (raw is string s)
                return string.Equals(s.Trim(), EmptySelectionSentinel, StringComparison.OrdinalIgnoreCase);
            // Strings are handled first because a string is also IEnumerable. A sequence counts as
            // the sentinel only when it has at least one item and every item is blank or the
            // sentinel. Example: ["__NONE__", ""] gives true, while [] and ["__NONE__", "7"] give
            // false.
            if (raw is IEnumerable en)
            {
                bool any = false;
                foreach (var item in en)
                {
                    any = true;
                    string u = TurkishText.ToUnicode(item, true).Trim();
                    if (!string.Equals(u, EmptySelectionSentinel, StringComparison.OrdinalIgnoreCase) && u.Length > 0)
                        return false;
                }
                return any;
            }
            return false;
        }

        /// <summary>
        /// Value the studio script sends when a checkbox list has nothing ticked. The selection
        /// parsers here compare it without regard to case.
        /// </summary>
        public const string EmptySelectionSentinel = "__NONE__";

        /// <summary>
        /// Turns a raw selection into (Provided, Wildcard, Ids). Null means no selection was given.
        /// A string is split on "||", comma, semicolon and line breaks. A sequence is read item by
        /// item, with int and long items taken directly. Each token may be an integer, "*", the
        /// sentinel or text containing "[ID n]"; anything else throws. Ids keep first-seen order
        /// with no duplicates. Example: "12; Wall [ID 34] ; 12" gives (true, false, [12, 34]).
        /// </summary>
        public static (bool Provided, bool Wildcard, List<long> Ids) ParseOpeningIdSelection(object raw)
        {
            if (raw == null)
                return (false, false, new List<long>());

            var parsed = new List<long>();
            var seen = new HashSet<long>();
            bool wildcard = false;
            bool sawSentinelOnly = false;

            // Shared by all three input shapes so every token follows one rule set. It updates
            // parsed, seen, wildcard and sawSentinelOnly.
            void AddToken(string? token)
            {
                string t = (token ?? string.Empty).Trim();
                if (t.Length == 0)
                    return;
                if (string.Equals(t, EmptySelectionSentinel, StringComparison.OrdinalIgnoreCase))
                {
                    // The sentinel sets the flag only when no id and no "*" came before it; any
                    // later id or "*" clears the flag again.
                    sawSentinelOnly = parsed.Count == 0 && !wildcard;
                    return;
                }
                // "*" sets the wildcard flag, which the caller reports alongside any ids that were
                // parsed.
                if (t == "*")
                {
                    wildcard = true;
                    sawSentinelOnly = false;
                    return;
                }
                if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                {
                    if (seen.Add(id))
                        parsed.Add(id);
                    sawSentinelOnly = false;
                    return;
                }
                // The regex runs only after a plain integer parse fails, so a token such as "12"
                // never reaches it.
                var m = TrailingBracketIdRegex.Match(t);
                if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long innerId))
                {
                    if (seen.Add(innerId))
                        parsed.Add(innerId);
                    sawSentinelOnly = false;
                    return;
                }
                // One unparsable token throws and rejects the whole selection.
                throw new ArgumentException("Invalid element ID token: " + t);
            }

            if (raw is string s)
            {
                string joined = s.Trim();
                // A blank string counts as provided, with no ids and no wildcard, which differs
                // from null.
                if (joined.Length == 0)
                    return (true, false, parsed);
                // Split drops empty pieces, and AddToken skips pieces that are only whitespace.
                foreach (var piece in joined.Split(new[] { "||", ",", ";", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    AddToken(piece);
                return (true, wildcard && !sawSentinelOnly, parsed);
            }

            if (raw is IEnumerable en)
            {
                foreach (var item in en)
                {
                    // Null items in a sequence are skipped without affecting any flag.
                    if (item == null)
                        continue;
                    switch (item)
                    {
                        case long ll:
                            if (seen.Add(ll))
                                parsed.Add(ll);
                            sawSentinelOnly = false;
                            break;
                        // int ids widen to long. Other item types, strings included, are converted
                        // to text and go through AddToken.
                        case int ii:
                            if (seen.Add(ii))
                                parsed.Add(ii);
                            sawSentinelOnly = false;
                            break;
                        default:
                            AddToken(TurkishText.ToUnicode(item, true));
                            break;
                    }
                }
                return (true, wildcard && !sawSentinelOnly, parsed);
            }

            AddToken(TurkishText.ToUnicode(raw, true));
            return (true, wildcard && !sawSentinelOnly, parsed);
        }

        /// <summary>
        /// Returns distinct wall type names in first-seen order. Duplicate checks are
        /// case-sensitive, so "Basic" and "basic" both stay, while the sentinel is dropped
        /// regardless of case. Strings split on "||", comma and semicolon, so a name containing one
        /// of these is split. "*" is kept as an ordinary token.
        /// </summary>
        public static List<string> NormalizeWallTypeSelection(object raw)
        {
            var result = new List<string>();
            if (raw == null) return result;
            
            var seen = new HashSet<string>(StringComparer.Ordinal);
            void AddTypeToken(string? token)
            {
                string t = (token ?? string.Empty).Trim();
                if (t.Length == 0 || string.Equals(t, EmptySelectionSentinel, StringComparison.OrdinalIgnoreCase)) return;
                if (seen.Add(t)) result.Add(t);
            }

            if (raw is string s)
            {
                // A string that is blank or only the sentinel returns an empty list straight away.
                if (string.IsNullOrWhiteSpace(s) || IsEmptySelectionSentinel(s)) return result;
                foreach (var piece in s.Split(new[] { "||", ",", ";" }, StringSplitOptions.RemoveEmptyEntries))
                    AddTypeToken(piece);
                return result;
            }

            if (raw is IEnumerable en)
            {
                foreach (var item in en)
                    AddTypeToken(TurkishText.ToUnicode(item, true));
                return result;
            }

            AddTypeToken(TurkishText.ToUnicode(raw, true));
            return result;
        }

        /// <summary>
        /// Maps a category selection to canonical keys such as Pipes or CableTrays. Null gives the
        /// four defaults unless useDefaultWhenNull is false. The sentinel, a blank string, or a
        /// sequence with no non-blank items gives an empty list. Unknown tokens throw from
        /// MapSingleMepCategory. Example: "pipe, Boru; Kablo_Tavalari" gives ["Pipes",
        /// "CableTrays"].
        /// </summary>
        public static List<string> NormalizeMepCategoryKeys(object raw, bool useDefaultWhenNull = true)
        {
            var defaults = new List<string> { "Pipes", "Ducts", "CableTrays", "DuctAccessories" };
            if (raw == null)
                return useDefaultWhenNull ? defaults : new List<string>();
            // Checked before any splitting, so a whole sentinel string or an all-sentinel list
            // returns empty at once.
            if (IsEmptySelectionSentinel(raw))
                return new List<string>();

            var tokens = new List<string>();
            if (raw is string s)
            {
                string text = s.Trim();
                if (text.Length == 0)
                    return new List<string>();
                tokens.AddRange(text.Split(new[] { "||", ",", ";" }, StringSplitOptions.RemoveEmptyEntries));
            }
            else if (raw is IEnumerable en)
            {
                foreach (var item in en)
                {
                    string token = (TurkishText.ToUnicode(item, true) ?? string.Empty).Trim();
                    if (token.Length > 0)
                        tokens.Add(token);
                }
                if (tokens.Count == 0)
                    return new List<string>();
            }
            else
            {
                string only = (TurkishText.ToUnicode(raw, true) ?? string.Empty).Trim();
                if (only.Length > 0)
                    tokens.Add(only);
            }

            var outList = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tok in tokens)
            {
                string trimmed = tok.Trim();
                if (trimmed.Length == 0 || string.Equals(trimmed, EmptySelectionSentinel, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Duplicates are removed by mapped key, so synonyms collapse into one entry in
                // first-seen order.
                string mapped = MapSingleMepCategory(trimmed);
                if (seen.Add(mapped))
                    outList.Add(mapped);
            }
            return outList;
        }

        /// <summary>
        /// Normalizes a token by removing parenthesised parts, spaces, underscores and hyphens and
        /// lower-casing it, then matches English and Turkish synonyms. Example: "Cable Tray
        /// (Elektrik)" becomes "cabletray" and maps to CableTrays. "Duct-Accessory" becomes
        /// "ductaccessory" and maps to DuctAccessories.
        /// </summary>
        private static string MapSingleMepCategory(string token)
        {
            // The regex removes each parenthesised group together with any whitespace just before
            // it.
            string norm = Regex.Replace(token.Trim(), @"\s*\([^)]*\)", string.Empty)
                .Trim()
                .Replace(" ", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .ToLowerInvariant();
            switch (norm)
            {
                case "pipe":
                case "boru":
                case "pipes":
                case "borular":
                    return "Pipes";
                case "duct":
                case "ducts":
                case "kanal":
                case "kanallar":
                case "havakanallari":
                    return "Ducts";
                case "tray":
                case "trays":
                case "kablotavalari":
                case "cabletray":
                case "cabletrays":
                case "kablotavasi":
                    return "CableTrays";
                case "conduit":
                case "conduits":
                case "boruhatlari":
                case "elektrikborusu":
                    return "Conduits";
                case "ductacc":
                case "ductaccessory":
                case "damperaksesuar":
                case "ductaccessories":
                case "damper":
                    return "DuctAccessories";
                case "pipeaccessory":
                case "pipeaccessories":
                    return "PipeAccessories";
                case "kiris":
                case "framing":
                case "kirisler":
                case "kiriscereve":
                case "structuralframing":
                    return "StructuralFraming";
                // An unmatched token throws, so an unknown category stops normalization instead of
                // being dropped.
                default:
                    throw new ArgumentException("Unknown MEP category: " + token);
            }
        }

        /// <summary>
        /// Returns "Native" or "Family", matching without regard to case. Null or empty input
        /// defaults to Family. Native, Opening and NewOpening give Native. Family, Sleeve, or any
        /// text containing B3060 (such as the default sleeve family name) give Family. Anything
        /// else throws.
        /// </summary>
        public static string NormalizeOpeningMethod(object raw)
        {
            string text = (TurkishText.ToUnicode(raw, true) ?? string.Empty).Trim();
            if (text.Length == 0) return "Family";
            if (string.Equals(text, "Native", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Opening", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "NewOpening", StringComparison.OrdinalIgnoreCase))
                return "Native";
            if (string.Equals(text, "Family", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Sleeve", StringComparison.OrdinalIgnoreCase) ||
                text.IndexOf("B3060", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Family";
            throw new ArgumentException("Unknown opening method: " + text);
        }

        /// <summary>
        /// Builds the tabular penetration schedule export: headers, rows, numeric columns and sheet name.
        /// </summary>
        public static Dictionary<string, object> BuildPenetrationExportReport(
            IEnumerable<IDictionary<string, object>> records,
            IDictionary<string, object> audit = null)
        {
            // Null records become an empty list, so the export still has headers and an empty row
            // list.
            var source = records?.ToList() ?? new List<IDictionary<string, object>>();
            // Fifteen columns in export order. numeric_columns lists the seven of them that hold
            // numbers.
            var headers = new string[]
            {
                "OpeningId","BuildersWorkMark","HostWallId","Name","WidthMm","HeightMm","AreaM2",
                "WallHeightMm","CenterUMm","CenterVMm","EdgeClearanceMm",
                "FireStopSystem","LintelRequirement","Status","Recommendation"
            };
            // Row contents come from PenetrationReportRules.Schedule. This method only changes the
            // two id columns and adds headers, numeric-column hints and the sheet name.
            var rows = PenetrationReportRules.Schedule(source, audit);
            // ID columns are exported as text.
            foreach (var row in rows)
            {
                // Conversion uses invariant culture. Null values are left as they are.
                if (row.TryGetValue("OpeningId", out object oid) && oid != null)
                    row["OpeningId"] = Convert.ToString(oid, CultureInfo.InvariantCulture) ?? string.Empty;
                if (row.TryGetValue("HostWallId", out object hwid) && hwid != null)
                    row["HostWallId"] = Convert.ToString(hwid, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            return new Dictionary<string,object>(StringComparer.Ordinal)
            {
                ["headers"]=headers,
                ["rows"]=rows,
                ["numeric_columns"]=new[]{"WidthMm","HeightMm","AreaM2","WallHeightMm","CenterUMm","CenterVMm","EdgeClearanceMm"},
                ["sheet_name"]="Wall Penetrations"
            };
        }

        /// <summary>
        /// Builds BCF 2.1 archive entries: a version file plus markup and viewpoint per schedule row.
        /// </summary>
        public static List<(string EntryName, string Utf8Text)> BuildPenetrationBcfFiles(
            IEnumerable<IDictionary<string, object>> records,
            IDictionary<string, object> audit = null,
            string projectName = "Veltavex")
        {
            var source = records?.ToList() ?? new List<IDictionary<string, object>>();
            // Schedule rows drive the entries. source is kept only for the status fallback below,
            // which reads it by row index.
            var rows = PenetrationReportRules.Schedule(source, audit);
            // The version entry always comes first, so the list holds a bcf.version file even when
            // there are no rows.
            var files = new List<(string, string)>
            {
                ("bcf.version",
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                    "<Version VersionId=\"2.1\">\r\n" +
                    "  <DetailedVersion>2.1</DetailedVersion>\r\n" +
                    "</Version>\r\n")
            };

            // The project name is XML-escaped once and reused as the markup's file name. A blank
            // name falls back to the default.
            string proj = EscapeXml(string.IsNullOrWhiteSpace(projectName) ? "Veltavex" : projectName.Trim());
            // One UTC timestamp serves the whole export, so every topic carries the same creation
            // date.
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                string oid = Convert.ToString(row.TryGetValue("OpeningId", out object o) ? o : null, CultureInfo.InvariantCulture) ?? (i + 1).ToString(CultureInfo.InvariantCulture);
                string hostWallId = Convert.ToString(row.TryGetValue("HostWallId", out object hwo) ? hwo : null, CultureInfo.InvariantCulture) ?? string.Empty;
                string mark = Convert.ToString(row.TryGetValue("BuildersWorkMark", out object m) ? m : null, CultureInfo.InvariantCulture) ?? ("BWK-" + (i + 1).ToString("D3"));
                string name = Convert.ToString(row.TryGetValue("Name", out object n) ? n : null, CultureInfo.InvariantCulture) ?? "Wall Penetration";
                string xlStatus = Convert.ToString(row.TryGetValue("Status", out object sObj) ? sObj : null, CultureInfo.InvariantCulture) ?? "OK";

                // Without an audit, fall back to the source record's status when the schedule reports OK.
                if (audit == null || audit.Count == 0)
                {
                    // The record at the same index in source is read only when the schedule status
                    // is OK (ignoring case). A blank status text there leaves OK in place.
                    if (string.Equals(xlStatus, "OK", StringComparison.OrdinalIgnoreCase) &&
                        i >= 0 && i < source.Count && source[i].TryGetValue("status", out object auditStatus) &&
                        auditStatus != null)
                    {
                        string auditText = Convert.ToString(auditStatus, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                        if (auditText.Length > 0)
                            xlStatus = auditText;
                    }
                }
                string xlFire = Convert.ToString(row.TryGetValue("FireStopSystem", out object fsObj) ? fsObj : null, CultureInfo.InvariantCulture) ?? "-";
                string xlLintel = Convert.ToString(row.TryGetValue("LintelRequirement", out object lvObj) ? lvObj : null, CultureInfo.InvariantCulture) ?? "-";
                string xlRec = Convert.ToString(row.TryGetValue("Recommendation", out object recObj) ? recObj : null, CultureInfo.InvariantCulture) ?? "-";
                double w = row.TryGetValue("WidthMm", out object wo) && wo != null ? Convert.ToDouble(wo, CultureInfo.InvariantCulture) : 200;
                double h = row.TryGetValue("HeightMm", out object ho) && ho != null ? Convert.ToDouble(ho, CultureInfo.InvariantCulture) : 200;
                double edge = row.TryGetValue("EdgeClearanceMm", out object eo) && eo != null ? Convert.ToDouble(eo, CultureInfo.InvariantCulture) : 0;
                // Centre values are divided by 1000 to turn millimetres into the metres written in
                // the viewpoint.
                double centerU = (row.TryGetValue("CenterUMm", out object cu) && cu != null ? Convert.ToDouble(cu, CultureInfo.InvariantCulture) : 0) / 1000.0;
                double centerV = (row.TryGetValue("CenterVMm", out object cv) && cv != null ? Convert.ToDouble(cv, CultureInfo.InvariantCulture) : 1500) / 1000.0;

                // Topic and viewpoint GUIDs are derived from the row so re-exports stay stable.
                string topicGuid = DeterministicGuid("topic|" + i + "|" + mark + "|" + oid + "|" + hostWallId).ToString("D");
                string viewGuid = DeterministicGuid("viewpoint|" + i + "|" + mark + "|" + oid + "|" + hostWallId).ToString("D");

                // Priority is Critical when the status contains CRITICAL or EDGE, Normal when it
                // contains MERGE, and Minor otherwise, all ignoring case. Example:
                // "EDGE_CLEARANCE" gives Critical.
                string ti = xlStatus.IndexOf("CRITICAL", StringComparison.OrdinalIgnoreCase) >= 0 || xlStatus.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0 ? "Critical"
                    : xlStatus.IndexOf("MERGE", StringComparison.OrdinalIgnoreCase) >= 0 ? "Normal" : "Minor";
                // Example title: mark BWK-001, name Pipe and size 200 × 150 give "BWK-001 — Pipe
                // (200x150 mm)". Sizes are rounded to whole numbers.
                string bcfTitle = mark + " — " + name + " (" + w.ToString("0", CultureInfo.InvariantCulture) + "x" +
                                  h.ToString("0", CultureInfo.InvariantCulture) + " mm)";
                string desc =
                    "Host Wall #" + hostWallId + " | Status: " + xlStatus + " | Edge Clearance: " + edge.ToString("0", CultureInfo.InvariantCulture) +
                    " mm | Fire-Stop: " + xlFire + " | Lintel/Rebar: " + xlLintel + " | " + xlRec;

                var markup = new System.Text.StringBuilder();
                markup.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                markup.AppendLine("<Markup xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                markup.AppendLine("  <Header>");
                markup.AppendLine("    <File isExternal=\"true\"><Filename>" + proj + "</Filename></File>");
                markup.AppendLine("  </Header>");
                // TopicStatus is Closed only when the status is exactly "OK" in that case. Any
                // other text, including "ok", leaves the topic Open.
                markup.AppendLine("  <Topic Guid=\"" + topicGuid + "\" TopicType=\"Clash\" TopicStatus=\"" + (xlStatus == "OK" ? "Closed" : "Open") + "\">");
                markup.AppendLine("    <Title>" + EscapeXml(bcfTitle) + "</Title>");
                markup.AppendLine("    <Priority>" + ti + "</Priority>");
                markup.AppendLine("    <Index>" + i + "</Index>");
                markup.AppendLine("    <CreationDate>" + stamp + "</CreationDate>");
                markup.AppendLine("    <CreationAuthor>Veltavex</CreationAuthor>");
                markup.AppendLine("    <Description>" + EscapeXml(desc) + "</Description>");
                markup.AppendLine("    <Labels><Label>WallPenetration</Label></Labels>");
                markup.AppendLine("  </Topic>");
                markup.AppendLine("  <Viewpoints Guid=\"" + viewGuid + "\">");
                markup.AppendLine("    <Viewpoint>viewpoint.bcfv</Viewpoint>");
                markup.AppendLine("  </Viewpoints>");
                markup.AppendLine("</Markup>");
                // Each topic's markup and viewpoint go in a folder named by its topic GUID, which
                // is the BCF archive layout.
                files.Add((topicGuid + "/markup.bcf", markup.ToString()));

                // The viewpoint selects the opening and its host wall.
                var vp = new System.Text.StringBuilder();
                vp.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                vp.AppendLine("<VisualizationInfo xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                vp.AppendLine("  <Components>");
                vp.AppendLine("    <Selection>");
                // An empty id is left out, so the selection never holds a component with a blank
                // AuthoringToolId.
                if (!string.IsNullOrEmpty(oid))
                    vp.AppendLine("      <Component AuthoringToolId=\"" + EscapeXml(oid) + "\" />");
                if (!string.IsNullOrEmpty(hostWallId))
                    vp.AppendLine("      <Component AuthoringToolId=\"" + EscapeXml(hostWallId) + "\" />");
                vp.AppendLine("    </Selection>");
                vp.AppendLine("    <Visibility DefaultVisibility=\"true\" />");
                vp.AppendLine("  </Components>");
                // Camera placed in front of the opening centre, coordinates in metres.
                vp.AppendLine("  <PerspectiveCamera>");
                // The camera stands 2.5 m back on negative Y, level with the opening centre, and
                // looks along positive Y with Z up. CenterUMm goes to X and CenterVMm to Z.
                vp.AppendLine("    <CameraViewPoint><X>" + centerU.ToString("0.###", CultureInfo.InvariantCulture) +
                              "</X><Y>-2.500</Y><Z>" + centerV.ToString("0.###", CultureInfo.InvariantCulture) + "</Z></CameraViewPoint>");
                vp.AppendLine("    <CameraDirection><X>0</X><Y>1</Y><Z>0</Z></CameraDirection>");
                vp.AppendLine("    <CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector>");
                vp.AppendLine("    <FieldOfView>60</FieldOfView>");
                vp.AppendLine("  </PerspectiveCamera>");
                vp.AppendLine("</VisualizationInfo>");
                files.Add((topicGuid + "/viewpoint.bcfv", vp.ToString()));
            }
            return files;
        }

        /// <summary>
        /// Deterministic GUID from a seed string: FNV-1a and a shift-xor mix fill the two halves,
        /// then version 4 and RFC 4122 variant bits are set. Same seed gives the same GUID.
        /// </summary>
        private static Guid DeterministicGuid(string seed)
        {
            // A null seed hashes the same as an empty string.
            byte[] bytes = Encoding.UTF8.GetBytes(seed ?? string.Empty);
            ulong h1 = 0xcbf29ce484222325UL; // FNV-1a offset basis
            ulong h2 = 0x100000001b3UL;
            for (int i = 0; i < bytes.Length; i++)
            {
                h1 ^= bytes[i];
                h1 *= 0x100000001b3UL;
                // h2 adds each byte weighted by its position plus 31 and then folds the sum with a
                // shift-xor, so the same bytes in a different order add up differently.
                h2 += bytes[i] * (ulong)(i + 31);
                h2 ^= h2 >> 13;
            }
            byte[] b = new byte[16];
            Array.Copy(BitConverter.GetBytes(h1), 0, b, 0, 8);
            Array.Copy(BitConverter.GetBytes(h2), 0, b, 8, 8);
            b[6] = (byte)((b[6] & 0x0F) | 0x40); // version 4
            b[8] = (byte)((b[8] & 0x3F) | 0x80); // RFC 4122 variant
            return new Guid(b);
        }

        /// <summary>
        /// Replaces the five XML special characters. "&amp;" goes first so the entities produced by
        /// later replacements are not escaped again. Null or empty gives an empty string. Example:
        /// A&amp;B "x" becomes A&amp;amp;B &amp;quot;x&amp;quot;.
        /// </summary>
        private static string EscapeXml(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>Attribute-safe escaping — attribute values need quote/entity escaping for <c>"</c> and <c>'</c>.</summary>
        private static string EscapeHtmlAttr(string s) => EscapeXml(s);

        /// <summary>Inline SVG icon (16×16 viewBox) replacing the legacy emoji pictographs; inherits <c>currentColor</c>.</summary>
        public static string WoSvgIcon(string kind, int size = 13)
        {
            string body;
            // Kinds match exactly and case-sensitively. An unknown kind draws a small circle
            // instead of failing.
            switch (kind)
            {
                case "run": body = "<polygon points=\"4,2 14,8 4,14\" fill=\"currentColor\" stroke=\"none\"/>"; break;
                case "scan": body = "<circle cx=\"7\" cy=\"7\" r=\"4.5\"/><path d=\"M10.5 10.5L14 14\"/>"; break;
                case "shield": body = "<path d=\"M8 1.5L13.5 3.5V7.5C13.5 11 11 13.5 8 14.5C5 13.5 2.5 11 2.5 7.5V3.5L8 1.5Z\"/>"; break;
                case "tag": body = "<path d=\"M2 8V2H8L14 8L8 14L2 8Z\"/><circle cx=\"5.5\" cy=\"5.5\" r=\"1\" fill=\"currentColor\"/>"; break;
                case "export": body = "<path d=\"M8 2V10M5 7L8 10L11 7M3 13H13\"/>"; break;
                case "refresh": body = "<path d=\"M13.5 8A5.5 5.5 0 1 1 11.9 4.1\"/><path d=\"M13.5 2.5V5.5H10.5\"/>"; break;
                case "reset": body = "<path d=\"M3 6H10A3.5 3.5 0 1 1 10 13H6\"/><path d=\"M5.5 3.5L3 6L5.5 8.5\"/>"; break;
                case "all": body = "<rect x=\"2\" y=\"2\" width=\"5\" height=\"5\" rx=\"1\"/><rect x=\"9\" y=\"2\" width=\"5\" height=\"5\" rx=\"1\"/><rect x=\"2\" y=\"9\" width=\"5\" height=\"5\" rx=\"1\"/><rect x=\"9\" y=\"9\" width=\"5\" height=\"5\" rx=\"1\"/>"; break;
                case "settings": body = "<circle cx=\"8\" cy=\"8\" r=\"2.5\"/><path d=\"M8 1.5V3M8 13V14.5M1.5 8H3M13 8H14.5M3.4 3.4L4.5 4.5M11.5 11.5L12.6 12.6M12.6 3.4L11.5 4.5M4.5 11.5L3.4 12.6\"/>"; break;
                case "wall": body = "<rect x=\"2\" y=\"2.5\" width=\"12\" height=\"11\" rx=\"1\"/><path d=\"M2 6H14M2 10H14M8 2.5V6M5 6V10M11 6V10M8 10V13.5\"/>"; break;
                case "cluster": body = "<rect x=\"2\" y=\"2\" width=\"12\" height=\"12\" rx=\"1.5\"/><rect x=\"4.5\" y=\"4.5\" width=\"3\" height=\"3\"/><rect x=\"8.5\" y=\"8.5\" width=\"3\" height=\"3\"/>"; break;
                case "fire": body = "<path d=\"M8.5 1.8C8.5 4.5 12 5.5 12 9.2A4 4 0 1 1 4 9.2C4 7.2 5.2 5.8 6.4 4.8C6.4 6.5 7.2 7.2 8 7.2C7.4 5.2 7.8 3.2 8.5 1.8Z\"/>"; break;
                case "focus": body = "<circle cx=\"8\" cy=\"8\" r=\"5\"/><circle cx=\"8\" cy=\"8\" r=\"1.6\" fill=\"currentColor\"/><path d=\"M8 1V3M8 13V15M1 8H3M13 8H15\"/>"; break;
                case "box3d": body = "<path d=\"M8 1.5L13.5 4.5V11.5L8 14.5L2.5 11.5V4.5L8 1.5Z\"/><path d=\"M2.5 4.5L8 7.5L13.5 4.5M8 7.5V14.5\"/>"; break;
                case "isolate": body = "<path d=\"M2 4L8 1.5L14 4V12L8 14.5L2 12V4Z\"/><circle cx=\"8\" cy=\"8\" r=\"2\" fill=\"currentColor\"/>"; break;
                case "preview": body = "<path d=\"M1.5 8C3.2 4.8 5.5 3.5 8 3.5C10.5 3.5 12.8 4.8 14.5 8C12.8 11.2 10.5 12.5 8 12.5C5.5 12.5 3.2 11.2 1.5 8Z\"/><circle cx=\"8\" cy=\"8\" r=\"2\"/>"; break;
                case "link": body = "<path d=\"M6.5 9.5L9.5 6.5M5 7L3.5 8.5A2.5 2.5 0 0 0 7 12L8.5 10.5M11 9L12.5 7.5A2.5 2.5 0 0 0 9 4L7.5 5.5\"/>"; break;
                case "pipe": body = "<circle cx=\"8\" cy=\"8\" r=\"5\"/><circle cx=\"8\" cy=\"8\" r=\"2\"/>"; break;
                case "duct": body = "<rect x=\"2\" y=\"4\" width=\"12\" height=\"8\" rx=\"1\"/><path d=\"M5 4V12M11 4V12\"/>"; break;
                case "tray": body = "<path d=\"M2 6H14M2 10H14M4.5 6V10M8 6V10M11.5 6V10\"/>"; break;
                case "conduit": body = "<path d=\"M2.5 8H13.5M2.5 5H13.5M2.5 11H13.5\"/>"; break;
                case "damper": body = "<rect x=\"2.5\" y=\"2.5\" width=\"11\" height=\"11\" rx=\"1\"/><path d=\"M4.5 11.5L11.5 4.5\"/>"; break;
                case "beam": body = "<path d=\"M3 3.5H13M3 12.5H13M8 3.5V12.5\"/>"; break;
                case "up": body = "<path d=\"M8 13V3M4.5 6.5L8 3L11.5 6.5\"/>"; break;
                case "down": body = "<path d=\"M8 3V13M4.5 9.5L8 13L11.5 9.5\"/>"; break;
                case "inspector": body = "<rect x=\"2.5\" y=\"2.5\" width=\"11\" height=\"11\" rx=\"1.5\"/><rect x=\"5.5\" y=\"5.5\" width=\"5\" height=\"5\" stroke-dasharray=\"2,1\"/>"; break;
                case "sleeve": body = "<circle cx=\"8\" cy=\"8\" r=\"5.5\" stroke-dasharray=\"2,1.5\"/><circle cx=\"8\" cy=\"8\" r=\"2.8\"/>"; break;
                case "bcf": body = "<path d=\"M3 2.5H10L13 5.5V13.5H3V2.5Z\"/><path d=\"M9.5 2.5V6H13M5.5 9H10.5M5.5 11.5H8.5\"/>"; break;
                case "report": body = "<path d=\"M3.5 2H10L13 5V14H3.5V2Z\"/><path d=\"M9.5 2V5.5H13M5.5 8.5H10.5M5.5 11H8.5\"/>"; break;
                case "print": body = "<path d=\"M4.5 6V2.5H11.5V6\"/><rect x=\"2.5\" y=\"6\" width=\"11\" height=\"5.5\" rx=\"1.2\"/><path d=\"M4.5 9.5H11.5V13.5H4.5Z\"/>"; break;
                case "view": body = "<rect x=\"2\" y=\"3\" width=\"12\" height=\"8.5\" rx=\"1.2\"/><path d=\"M2 6H14M6 11.5V13.5M10 11.5V13.5M4.5 13.5H11.5\"/>"; break;
                case "chevron": body = "<path d=\"M4.5 6L8 9.5L11.5 6\"/>"; break;
                default: body = "<circle cx=\"8\" cy=\"8\" r=\"4\"/>"; break;
            }
            // size sets only the rendered width and height, while the 16 × 16 viewBox keeps
            // drawing coordinates fixed. kind itself is never written out, only the chosen body.
            return "<svg width=\"" + size + "\" height=\"" + size +
                   "\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" " +
                   "stroke-linecap=\"round\" stroke-linejoin=\"round\" style=\"vertical-align:-2px;margin-right:4px;flex-shrink:0;\" aria-hidden=\"true\">" +
                   body + "</svg>";
        }

        /// <summary>
        /// Builds the Wall Openings command deck HTML: studio chips (.prm-pill/.prm-btn)
        /// with data-prm-* hooks for the studio action payload.
        /// </summary>
        public static string BuildPenetrationDeckHtml(
            IEnumerable<(long Id, string Name)> links,
            IEnumerable<string> wallTypes,
            IDictionary<string, object> options = null,
            string lang = "tr")
        {
            // Null options become an empty case-insensitive dictionary, so every setting below
            // takes its fallback.
            var opts = options ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Only "en" selects English; any other code, including null, renders Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            bool includeHostMep = ToBool(opts, "include_host_mep", true);
            // A present mep_categories value goes through NormalizeMepCategoryKeys with no
            // defaults, so the sentinel unticks every category and an unknown name throws. When
            // the key is absent, the four default categories are ticked.
            List<string> mepCategories = opts.TryGetValue("mep_categories", out object catObj) && catObj != null
                ? NormalizeMepCategoryKeys(catObj, false)
                : new List<string> { "Pipes", "Ducts", "CableTrays", "DuctAccessories" };
            var catSet = new HashSet<string>(mepCategories, StringComparer.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            var linkList = (links ?? Enumerable.Empty<(long, string)>()).ToList();
            // When links is set, only the ids parsed from it are ticked; when it is absent, every
            // loaded link is ticked.
            HashSet<long> selectedLinks = opts.TryGetValue("links", out object lObj) && lObj != null
                ? new HashSet<long>(ParseOpeningIdSelection(lObj).Ids)
                : new HashSet<long>(linkList.Select(l => l.Id));

            string ChkAttr(string key, bool fallback) => ToBool(opts, key, fallback) ? "checked=\"checked\" " : string.Empty;
            string CatChk(string key) => catSet.Contains(key) ? "checked=\"checked\" " : string.Empty;

            var linkHtml = new StringBuilder();
            foreach (var l in linkList)
            {
                // Link ids are formatted numbers, so the value attribute needs no escaping; link
                // names are escaped.
                string idStr = FormatOpeningIdString(l.Id);
                string chk = selectedLinks.Contains(l.Id) ? "checked=\"checked\" " : string.Empty;
                linkHtml.AppendLine(
                    "<label class=\"prm-pill\">" +
                    "<input type=\"checkbox\" data-prm-multi=\"links\" value=\"" + idStr + "\" " + chk + "/> " + WoSvgIcon("link", 11) +
                    EscapeXml(l.Name) + "</label>");
            }
            // With no links the deck shows a note in place of checkboxes, and host scanning stays
            // controlled by its own toggle.
            if (linkList.Count == 0)
                linkHtml.AppendLine(isEn ? "<span style=\"font-size:11px;color:var(--prm-muted,#475569);\">No loaded Revit links found (Host Model MEP scan stays active).</span>"
                                          : "<span style=\"font-size:11px;color:var(--prm-muted,#475569);\">Yüklü Revit Link bulunamadı (Ana Model MEP taraması aktif).</span>");

            // An unknown opening_method throws here, before any HTML is produced.
            string method = NormalizeOpeningMethod(opts.TryGetValue("opening_method", out object mObj) ? mObj : null);
            double cTop = GetDouble(opts, "clearance_top_mm", 25);
            double cBottom = GetDouble(opts, "clearance_bottom_mm", 25);
            double cLeft = GetDouble(opts, "clearance_left_mm", 25);
            double cRight = GetDouble(opts, "clearance_right_mm", 25);
            double minSize = GetDouble(opts, "min_size_mm", 50);
            double roundUp = GetDouble(opts, "round_up_mm", 10);
            // Batch size is rounded and floored at 1, so 0.4 becomes 1 and 49.6 becomes 50.
            int batch = Math.Max(1, (int)Math.Round(GetDouble(opts, "batch_size", 50)));

            // Duplicate wall type names are removed with case-sensitive comparison before the
            // checkboxes are built.
            var typeList = (wallTypes ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
            HashSet<string> selectedWallTypes = opts.TryGetValue("selected_wall_types", out object wObj) && wObj != null
                ? new HashSet<string>(NormalizeWallTypeSelection(wObj), StringComparer.Ordinal)
                : new HashSet<string>(typeList, StringComparer.Ordinal);
            // A "*" entry in the selection ticks every wall type.
            bool wildcardWalls = selectedWallTypes.Contains("*");
            var wallHtml = new StringBuilder();
            foreach (var wt in typeList)
            {
                string chk = wildcardWalls || selectedWallTypes.Contains(wt) ? "checked=\"checked\" " : string.Empty;
                wallHtml.AppendLine(
                    "<label class=\"prm-pill\">" +
                    "<input type=\"checkbox\" data-prm-multi=\"selected_wall_types\" value=\"" + EscapeHtmlAttr(wt) + "\" " + chk + "/> " + WoSvgIcon("wall", 11) + EscapeXml(wt) + "</label>");
            }

            // Icons used several times are rendered once into locals.
            string run = WoSvgIcon("run",13), scan = WoSvgIcon("scan",13), shield = WoSvgIcon("shield",13), tag = WoSvgIcon("tag",13), export = WoSvgIcon("export",13);
            // Single values are marked with data-prm-key and list values with data-prm-multi. Both
            // reuse the option keys this method reads, such as clearance_top_mm and
            // mep_categories. Clearance and size fields print with at most one decimal.
            string deck =
"\r\n" +
"<section id=\"sec-create-openings\" class=\"prm-command-deck\">\r\n" +
"  <div class=\"prm-deck-header\">\r\n" +
"    <div class=\"prm-deck-title\">" + WoSvgIcon("wall", 15) + " " + EscapeXml(T("Host + Linked MEP Duvar Geçiş Açıklığı & Yangın/Lento Koordinasyon Stüdyosu", "Wall Opening By Elements & Penetration Coordination Studio")) + "</div>\r\n" +
"    <div class=\"prm-deck-subtitle\">" + EscapeXml(T("Ana Model + Bağlı (Linked) MEP Boru, Kanal, Kablo Tavası, Conduit, Damper ve Structural Framing kesişimlerini hesaplar; Native Opening veya B3060 Sleeve Family yerleştirir ve BWK numaralandırması yapar.", "Detects Host & Linked Pipes, Ducts, Cable Trays, Conduits, Duct Accessories & Structural Framing intersections with Native Opening or B3060 Sleeve Family placement and BWK stamping.")) + "</div>\r\n" +
"  </div>\r\n" +
"  <div style=\"display:grid;grid-template-columns:repeat(auto-fit,minmax(300px,1fr));gap:12px;margin-top:10px;\">\r\n" +
"    <div class=\"prm-sbox\" style=\"background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#CBD5E1);border-radius:8px;padding:10px;\">\r\n" +
"      <div style=\"font-weight:700;font-size:12px;margin-bottom:6px;color:var(--prm-accent,#1D4ED8);\">" + WoSvgIcon("link", 12) + " " + EscapeXml(T("1. Ana Model / Revit Link & MEP Kategorileri", "1. Host / Link Sources & MEP Categories")) + "</div>\r\n" +
"      <div style=\"margin-bottom:6px;font-size:11px;\"><label class=\"prm-pill\"><input type=\"checkbox\" data-prm-key=\"include_host_mep\" " + (includeHostMep ? "checked=\"checked\" " : string.Empty) + "/> " + EscapeXml(T("Ana Model (Host) MEP Elemanlarını Tara", "Scan Host Document MEP Elements")) + "</label></div>\r\n" +
"      <div style=\"margin-bottom:8px;display:flex;flex-wrap:wrap;gap:5px;\">" + linkHtml.ToString() + "</div>\r\n" +
"      <div style=\"display:flex;flex-wrap:wrap;gap:8px;font-size:11px;\">\r\n" +
"        <label><input type=\"checkbox\" data-prm-multi=\"mep_categories\" value=\"Pipes\" " + CatChk("Pipes") + "/> " + WoSvgIcon("pipe", 11) + "Pipes</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-multi=\"mep_categories\" value=\"Ducts\" " + CatChk("Ducts") + "/> " + WoSvgIcon("duct", 11) + "Ducts</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-multi=\"mep_categories\" value=\"CableTrays\" " + CatChk("CableTrays") + "/> " + WoSvgIcon("tray", 11) + "Cable Trays</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-multi=\"mep_categories\" value=\"Conduits\" " + CatChk("Conduits") + "/> " + WoSvgIcon("conduit", 11) + "Conduits</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-multi=\"mep_categories\" value=\"DuctAccessories\" " + CatChk("DuctAccessories") + "/> " + WoSvgIcon("damper", 11) + "Duct Accessories</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-multi=\"mep_categories\" value=\"StructuralFraming\" " + CatChk("StructuralFraming") + "/> " + WoSvgIcon("beam", 11) + "Structural Framing</label>\r\n" +
"      </div>\r\n" +
"      <div style=\"margin-top:8px;font-size:11px;\">\r\n" +
"        <label>" + EscapeXml(T("Açıklık Yöntemi:", "Opening Method:")) + "\r\n" +
"          <select data-prm-key=\"opening_method\">\r\n" +
"            <option value=\"Family\" " + (method == "Family" ? "selected=\"selected\"" : string.Empty) + ">Sleeve Family (" + DefaultSleeveFamilyName + ")</option>\r\n" +
"            <option value=\"Native\" " + (method == "Native" ? "selected=\"selected\"" : string.Empty) + ">Native Wall Opening</option>\r\n" +
"          </select>\r\n" +
"        </label>\r\n" +
"      </div>\r\n" +
"    </div>\r\n" +
"    <div class=\"prm-sbox\" style=\"background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#CBD5E1);border-radius:8px;padding:10px;\">\r\n" +
"      <div style=\"font-weight:700;font-size:12px;margin-bottom:6px;color:var(--prm-accent,#1D4ED8);\">" + WoSvgIcon("sleeve", 12) + " " + EscapeXml(T("2. Boşluk Payları (Clearance mm) & Duvar Filtreleri", "2. Clearances (mm) & Wall Filters")) + "</div>\r\n" +
"      <div style=\"display:grid;grid-template-columns:repeat(3,1fr);gap:6px;font-size:11px;\">\r\n" +
"        <label>" + EscapeXml(T("Üst (mm)", "Top (mm)")) + "<input type=\"number\" data-prm-key=\"clearance_top_mm\" value=\"" + cTop.ToString("0.#", CultureInfo.InvariantCulture) + "\" style=\"width:100%;\" /></label>\r\n" +
"        <label>" + EscapeXml(T("Alt (mm)", "Bottom (mm)")) + "<input type=\"number\" data-prm-key=\"clearance_bottom_mm\" value=\"" + cBottom.ToString("0.#", CultureInfo.InvariantCulture) + "\" style=\"width:100%;\" /></label>\r\n" +
"        <label>" + EscapeXml(T("Sol (mm)", "Left (mm)")) + "<input type=\"number\" data-prm-key=\"clearance_left_mm\" value=\"" + cLeft.ToString("0.#", CultureInfo.InvariantCulture) + "\" style=\"width:100%;\" /></label>\r\n" +
"        <label>" + EscapeXml(T("Sağ (mm)", "Right (mm)")) + "<input type=\"number\" data-prm-key=\"clearance_right_mm\" value=\"" + cRight.ToString("0.#", CultureInfo.InvariantCulture) + "\" style=\"width:100%;\" /></label>\r\n" +
"        <label>" + EscapeXml(T("Min Boyut (mm)", "Min Size (mm)")) + "<input type=\"number\" data-prm-key=\"min_size_mm\" value=\"" + minSize.ToString("0.#", CultureInfo.InvariantCulture) + "\" style=\"width:100%;\" /></label>\r\n" +
"        <label>" + EscapeXml(T("Yuvarlama (mm)", "Round Up (mm)")) + "<input type=\"number\" data-prm-key=\"round_up_mm\" value=\"" + roundUp.ToString("0.#", CultureInfo.InvariantCulture) + "\" style=\"width:100%;\" /></label>\r\n" +
"        <label>" + EscapeXml(T("Batch", "Batch Size")) + "<input type=\"number\" data-prm-key=\"batch_size\" value=\"" + batch + "\" style=\"width:100%;\" /></label>\r\n" +
"      </div>\r\n" +
"      <div style=\"display:flex;flex-wrap:wrap;gap:8px;margin-top:8px;font-size:11px;\">\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"skip_curtain\" " + ChkAttr("skip_curtain", true) + "/> " + EscapeXml(T("Giydirme Cephe Atla", "Skip Curtain Walls")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"skip_structural\" " + ChkAttr("skip_structural", false) + "/> " + EscapeXml(T("Taşıyıcı Perde Atla", "Skip Structural Walls")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"only_structural\" " + ChkAttr("only_structural", false) + "/> " + EscapeXml(T("Sadece Taşıyıcı", "Structural Only")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"only_exterior\" " + ChkAttr("only_exterior", false) + "/> " + EscapeXml(T("Sadece Dış Duvar", "Exterior Only")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"only_interior\" " + ChkAttr("only_interior", false) + "/> " + EscapeXml(T("Sadece İç Duvar", "Interior Only")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"limit_to_active_view\" " + ChkAttr("limit_to_active_view", false) + "/> " + EscapeXml(T("Aktif Görünüm", "Active View Only")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"skip_existing\" " + ChkAttr("skip_existing", true) + "/> " + EscapeXml(T("Mevcutları Atla", "Skip Existing")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"merge_clusters\" " + ChkAttr("merge_clusters", true) + "/> " + EscapeXml(T("Yakın Küme Birleştir", "Merge Close Clusters")) + "</label>\r\n" +
"        <label><input type=\"checkbox\" data-prm-key=\"preview_only\" " + ChkAttr("preview_only", false) + "/> " + EscapeXml(T("Sadece Önizle", "Preview Only (Dry-Run)")) + "</label>\r\n" +
"      </div>\r\n" +
"      " + (wallHtml.Length > 0 ? $"<div style=\"margin-top:6px;display:flex;flex-wrap:wrap;gap:5px;max-height:72px;overflow-y:auto;\">{wallHtml}</div>" : string.Empty) + "\r\n" +
"    </div>\r\n" +
"  </div>\r\n" +
"  <div style=\"display:flex;flex-wrap:wrap;gap:8px;margin-top:12px;\">\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"scan_links\">" + scan + EscapeXml(T("Link & Host Taraması", "Scan Links & Host")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"select_walls\">" + WoSvgIcon("focus",13) + EscapeXml(T("Duvarları Seç", "Select Walls")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"preview\">" + WoSvgIcon("preview",13) + EscapeXml(T("Kesişimleri Önizle (Dry-Run)", "Preview Intersections (Dry-Run)")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"audit\">" + shield + EscapeXml(T("Rezervasyon Denetimi", "Audit Penetrations")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"preview_stamp_bwk\">" + tag + EscapeXml(T("BWK Önizle (Dry-Run)", "Preview BWK Stamp")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"stamp_bwk\">" + tag + EscapeXml(T("BWK & Yangın Etiketle", "Stamp BWK & Fire-Stop")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"export_csv\">" + export + EscapeXml(T("CSV İndir", "Export CSV")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"export_excel\">" + WoSvgIcon("export",13) + "Excel (.xlsx)</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"export_bcf\">" + WoSvgIcon("bcf",13) + "BCF (.bcfzip)</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn\" data-prm-action=\"export_html\">" + WoSvgIcon("report",13) + EscapeXml(T("HTML Rapor", "HTML Report")) + "</button>\r\n" +
"    <button type=\"button\" class=\"prm-btn prm-btn-primary\" data-prm-action=\"run\">" + run + EscapeXml(T("Duvar Geçiş Açıklıklarını Oluştur", "Create Wall Openings")) + "</button>\r\n" +
"  </div>\r\n" +
"</section>";

            return deck;
        }

        /// <summary>Overlay composition for Wall Openings Studio: removes residual glyphs, re-points studio nav sections and replaces the isolate/scan actions.</summary>
        public static string EnhancePenetrationStudioHtml(
            string baseHtml,
            IDictionary<string, object> config = null,
            IDictionary<string, object> result = null,
            string lang = "tr",
            IDictionary<string, object> uiState = null)
        {
            // Null or empty base HTML is returned as an empty string with no edits.
            string html = baseHtml ?? string.Empty;
            if (html.Length == 0)
                return html;

            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            var opts = config ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            bool includeHostMep = ToBool(opts, "include_host_mep", true);
            bool skipStructural = ToBool(opts, "skip_structural", false);
            // merge_clusters falls back to group_openings, then to true.
            bool mergeClusters = ToBool(opts, "merge_clusters", ToBool(opts, "group_openings", true));
            bool framing = ToBool(opts, "use_structural_framing", false);
            int batchSize = Math.Max(1, (int)Math.Round(GetDouble(opts, "batch_size", 50)));
            // When mep_categories is present it decides the framing checkbox, overriding
            // use_structural_framing.
            if (opts.TryGetValue("mep_categories", out object mc) && mc != null)
                framing = NormalizeMepCategoryKeys(mc, false).Contains("StructuralFraming");

            // Each glyph is listed with a trailing space before its bare form. Replacements run in
            // order, so the spaced form is consumed first and no stray space is left next to the
            // icon. Link and category glyphs get 11-pixel icons; the rest get 13.
            var emojiReplacements = new[]
            {
                ("🚀 ", WoSvgIcon("run",13)), ("🚀", WoSvgIcon("run",13)),
                ("🔍 ", WoSvgIcon("scan",13)), ("🔍", WoSvgIcon("scan",13)),
                ("🛡\uFE0F ", WoSvgIcon("shield",13)), ("🛡 ", WoSvgIcon("shield",13)), ("🛡\uFE0F", WoSvgIcon("shield",13)),
                ("🏷\uFE0F ", WoSvgIcon("tag",13)), ("🏷 ", WoSvgIcon("tag",13)), ("🏷\uFE0F", WoSvgIcon("tag",13)),
                ("📥 ", WoSvgIcon("export",13)), ("📥", WoSvgIcon("export",13)),
                ("🔄 ", WoSvgIcon("refresh",13)), ("🔄", WoSvgIcon("refresh",13)),
                ("🧹 ", WoSvgIcon("reset",13)), ("🧹", WoSvgIcon("reset",13)),
                ("🔀 ", WoSvgIcon("all",13)), ("🔀", WoSvgIcon("all",13)),
                ("🔧 ", WoSvgIcon("settings",13)), ("🔧", WoSvgIcon("settings",13)),
                ("🧱 ", WoSvgIcon("wall",13)), ("🧱", WoSvgIcon("wall",13)),
                ("📦 ", WoSvgIcon("cluster",13)), ("📦", WoSvgIcon("cluster",13)),
                ("🔥 ", WoSvgIcon("fire",13)), ("🔥", WoSvgIcon("fire",13)),
                ("🎯 ", WoSvgIcon("focus",13)), ("🎯", WoSvgIcon("focus",13)),
                ("🧪 ", WoSvgIcon("preview",13)), ("🧪", WoSvgIcon("preview",13)),
                ("🔗 ", WoSvgIcon("link",11)), ("🔗", WoSvgIcon("link",11)),
                ("💧 ", WoSvgIcon("pipe",11)), ("💧", WoSvgIcon("pipe",11)),
                ("🌬\uFE0F ", WoSvgIcon("duct",11)), ("🌬 ", WoSvgIcon("duct",11)), ("🌬\uFE0F", WoSvgIcon("duct",11)),
                ("⚡ ", WoSvgIcon("tray",11)), ("⚡", WoSvgIcon("tray",11)),
                ("🔌 ", WoSvgIcon("conduit",11)), ("🔌", WoSvgIcon("conduit",11)),
                ("🎛\uFE0F ", WoSvgIcon("damper",11)), ("🎛 ", WoSvgIcon("damper",11)), ("🎛\uFE0F", WoSvgIcon("damper",11)),
                ("⬆\uFE0F ", WoSvgIcon("up",11)), ("⬆ ", WoSvgIcon("up",11)), ("⬆\uFE0F", WoSvgIcon("up",11)),
                ("⬇\uFE0F ", WoSvgIcon("down",11)), ("⬇ ", WoSvgIcon("down",11)), ("⬇\uFE0F", WoSvgIcon("down",11)),
                ("🔬 ", WoSvgIcon("inspector",13)), ("🔬", WoSvgIcon("inspector",13)),
                ("🕳\uFE0F ", WoSvgIcon("box3d",13)), ("🕳\uFE0F", WoSvgIcon("box3d",13)), ("🕳", WoSvgIcon("box3d",13)),
            };
            // These edits run on the whole page, script included. They turn warning glyphs in
            // JavaScript strings and indexOf checks into the word "Uyarı", so text written by the
            // script and text it searches for stay the same.
            html = html.Replace("'\\uFEFF'", "'\\uFEFF'").Replace("'⚠\uFE0F ", "'Uyarı: ").Replace("'⚠ ", "'Uyarı: ")
                       .Replace("'⚠\uFE0F'", "'Uyarı'").Replace("'🧱 1. Rezervasyon Tablosu", "'1. Rezervasyon Tablosu")
                       .Replace("'📦 2. Kombine Multi-Service", "'2. Kombine Multi-Service")
                       .Replace("indexOf('⚠\uFE0F')", "indexOf('Uyarı')").Replace("indexOf('⚠')", "indexOf('Uyarı')");

            // Everything from the first "<script>" onward counts as script. Icons are inserted
            // only into the markup part, while the regex strip below runs on both parts.
            int scriptStart = html.IndexOf("<script>", StringComparison.Ordinal);
            string markup = scriptStart >= 0 ? html.Substring(0, scriptStart) : html;
            string script = scriptStart >= 0 ? html.Substring(scriptStart) : string.Empty;

            foreach (var pair in emojiReplacements)
                markup = markup.Replace(pair.Item1, pair.Item2);

            // Strip any emoji glyphs that were not explicitly mapped above.
            markup = SurrogateEmojiRegex.Replace(markup, string.Empty);
            markup = SymbolEmojiRegex.Replace(markup, string.Empty);
            // The script is stripped but gets no icons, so any glyph left inside a JavaScript
            // string is removed rather than replaced.
            script = SurrogateEmojiRegex.Replace(script, string.Empty);
            script = SymbolEmojiRegex.Replace(script, string.Empty);

            // Only an exact <html lang="tr"> tag is rewritten to English.
            if (isEn)
                markup = markup.Replace("<html lang=\"tr\">", "<html lang=\"en\">");
            // The theme block is inserted before each "</head>". Dark-mode rules key off
            // html.prm-dark or data-theme='dark', and the print rules use A4 landscape and hide
            // toolbars, the command deck, the pager and the export menu.
            markup = markup.Replace("</head>",
@"
<style id=""wo-corporate-theme"">
:root {
  --wo-alt: #F8FAFC;
  --wo-soft: #EFF6FF;
  --wo-soft-bd: #BFDBFE;
  --wo-hover: #F0F7FF;
  --wo-active: #E0F2FE;
  --wo-th: #F1F5F9;
}
html.prm-dark, html[data-theme='dark'] {
  --bg: #0B1220 !important;
  --card: #111927 !important;
  --navy: #F8FAFC !important;
  --cobalt: #60A5FA !important;
  --cobalt-soft: #172554 !important;
  --border: #263449 !important;
  --muted: #CBD5E1 !important;
  --wo-alt: #172235;
  --wo-soft: #172554;
  --wo-soft-bd: #2563EB;
  --wo-hover: #1E293B;
  --wo-active: #1E3A5F;
  --wo-th: #172235;
}
header {
  background: linear-gradient(135deg, #0B1F3A 0%, #1763AB 58%, #1D4ED8 100%) !important;
  color: #FFFFFF !important;
  border: 1px solid rgba(255,255,255,0.16) !important;
  border-radius: 14px !important;
  padding: 18px 22px !important;
  box-shadow: 0 6px 20px rgba(11,31,58,0.18) !important;
}
header h1 { color: #FFFFFF !important; font-size: 18.5px !important; }
header .sub { color: #DBEAFE !important; }
header .hdr-btn {
  background: rgba(255,255,255,0.12) !important;
  color: #FFFFFF !important;
  border: 1px solid rgba(255,255,255,0.28) !important;
  display: inline-flex;
  align-items: center;
}
header .hdr-btn:hover { background: rgba(255,255,255,0.22) !important; color: #FFFFFF !important; }
header .hdr-btn.primary { background: #FFFFFF !important; color: #0B1F3A !important; border-color: #FFFFFF !important; }
header .hdr-btn.primary:hover { background: #EFF6FF !important; color: #0B1F3A !important; }
html.prm-dark input, html.prm-dark select, html[data-theme='dark'] input, html[data-theme='dark'] select {
  background: #0F172A !important;
  color: #F8FAFC !important;
  border-color: #334155 !important;
}
html.prm-dark .ws-tab, html[data-theme='dark'] .ws-tab { background: #172235 !important; color: #CBD5E1 !important; border-color: #334155 !important; }
html.prm-dark .ws-tab.active, html[data-theme='dark'] .ws-tab.active { background: #1763AB !important; color: #FFFFFF !important; border-color: #1763AB !important; }
html.prm-dark th, html[data-theme='dark'] th { background: var(--wo-th) !important; color: #CBD5E1 !important; }
html.prm-dark td, html[data-theme='dark'] td { border-color: #263449 !important; color: #E2E8F0 !important; }
html.prm-dark .pen-row:hover, html[data-theme='dark'] .pen-row:hover { background: var(--wo-hover) !important; }
html.prm-dark .pen-row.active-row, html[data-theme='dark'] .pen-row.active-row { background: var(--wo-active) !important; }
html.prm-dark .section-card, html.prm-dark .wo-box, html.prm-dark .chk-list, html.prm-dark .chk-pill, html.prm-dark .act-btn, html[data-theme='dark'] .section-card, html[data-theme='dark'] .wo-box, html[data-theme='dark'] .chk-list, html[data-theme='dark'] .chk-pill, html[data-theme='dark'] .act-btn {
  background: #172235 !important;
  color: #F8FAFC !important;
  border-color: #334155 !important;
}
.wo-export-wrap { position: relative; display: inline-block; }
.wo-export-menu {
  display: none; position: absolute; right: 0; top: calc(100% + 5px); min-width: 215px;
  background: var(--card, #FFFFFF); border: 1px solid var(--border, #CBD5E1); border-radius: 9px;
  box-shadow: 0 12px 26px rgba(15,23,42,0.24); padding: 6px; z-index: 1500;
}
.wo-export-menu.is-open { display: flex; flex-direction: column; gap: 4px; }
.wo-export-item {
  display: flex; align-items: center; gap: 6px; width: 100%; text-align: left;
  padding: 6px 10px; border-radius: 6px; border: 1px solid transparent;
  background: transparent; color: var(--navy, #0F172A); font-size: 12px; font-weight: 600; cursor: pointer; font-family: inherit;
}
.wo-export-item:hover { background: var(--wo-soft, #EFF6FF); color: var(--cobalt, #1763AB); border-color: var(--wo-soft-bd, #BFDBFE); }
.wo-pager {
  display: none; justify-content: space-between; align-items: center; gap: 8px;
  margin-top: 10px; padding: 8px 10px; border-radius: 8px;
  background: var(--wo-alt, #F8FAFC); border: 1px solid var(--border, #CBD5E1);
  font-size: 11.5px; font-weight: 600; color: var(--muted, #475569);
}
@page { size: A4 landscape; margin: 10mm; }
@media print {
  body { background: #FFFFFF !important; color: #0F172A !important; padding: 0 !important; }
  header { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
  .hdr-actions, .ws-tabs, #sec-create-openings, .toolbar, .inspector-dock, .wo-pager, .wo-export-wrap, .row-actions { display: none !important; }
  .split-workspace { display: block !important; }
  .card, .section-card { break-inside: avoid; box-shadow: none !important; }
  thead { display: table-header-group; }
  tr { break-inside: avoid; }
}
</style>
</head>");
            // Dry-Run preview and the Reports & Export dropdown (CSV/Excel/BCF/HTML/Print) in the header actions.
            string headerExtra =
                $"<button type=\"button\" class=\"hdr-btn\" onclick=\"triggerWallOpeningsAction('preview_openings')\">{WoSvgIcon("preview",13)}{EscapeXml(T("Dry-Run Önizle","Dry-Run Preview"))}</button>\n" +
                $"      <div class=\"wo-export-wrap\">" +
                $"<button type=\"button\" class=\"hdr-btn\" id=\"woExportToggleBtn\" onclick=\"woToggleExportMenu(event)\">{WoSvgIcon("report",13)}{EscapeXml(T("Raporlar & Dışa Aktar","Reports & Export"))} {WoSvgIcon("chevron",11)}</button>" +
                "<div class=\"wo-export-menu\" id=\"woExportMenu\">" +
                "<button type=\"button\" class=\"wo-export-item\" onclick=\"woCloseExportMenu();exportPenetrationScheduleCsv()\">" + WoSvgIcon("export",13) + EscapeXml(T("15-Sütun CSV (.csv)","15-Column CSV (.csv)")) + "</button>" +
                "<button type=\"button\" class=\"wo-export-item\" onclick=\"woCloseExportMenu();triggerWallOpeningsAction('export_excel')\">" + WoSvgIcon("export",13) + EscapeXml(T("Excel Çalışma Kitabı (.xlsx)","Excel Workbook (.xlsx)")) + "</button>" +
                "<button type=\"button\" class=\"wo-export-item\" onclick=\"woCloseExportMenu();triggerWallOpeningsAction('export_bcf')\">" + WoSvgIcon("bcf",13) + "BCF 2.1 (.bcfzip)</button>" +
                "<button type=\"button\" class=\"wo-export-item\" onclick=\"woCloseExportMenu();triggerWallOpeningsAction('export_html')\">" + WoSvgIcon("report",13) + EscapeXml(T("Yazdırılabilir HTML Raporu","Printable HTML Report")) + "</button>" +
                "<button type=\"button\" class=\"wo-export-item\" onclick=\"woCloseExportMenu();window.print()\">" + WoSvgIcon("print",13) + EscapeXml(T("Yazdır / PDF","Print / PDF")) + "</button>" +
                "</div></div>";

            // The marker must match the base header's CSV button exactly. From it up to the next
            // "</button>", the whole button is replaced by headerExtra. When the marker is absent,
            // neither the preview button nor the export menu is added.
            const string markerDefault = "<button type=\"button\" class=\"hdr-btn\" onclick=\"exportPenetrationScheduleCsv()\">";
            int markerIndex = markup.IndexOf(markerDefault, StringComparison.Ordinal);
            if (markerIndex >= 0)
            {
                int endIndex = markup.IndexOf("</button>", markerIndex, StringComparison.Ordinal);
                if (endIndex > markerIndex)
                {
                    markup = markup.Substring(0, markerIndex) + headerExtra + markup.Substring(endIndex + "</button>".Length);
                }
            }

            // BWK preview button ahead of the header stamp link.
            markup = markup.Replace(
                "<a class=\"hdr-btn\" href=\"revit://veltavex?cmd=stamp_bwk\">",
                "<button type=\"button\" class=\"hdr-btn\" onclick=\"triggerWallOpeningsAction('preview_stamp_bwk')\">" + WoSvgIcon("tag",13) + EscapeXml(T("BWK Önizle","Preview BWK")) + "</button>\n      <a class=\"hdr-btn\" href=\"revit://veltavex?cmd=stamp_bwk\">");

            // The risk tab count prefers result["records"] when it is a collection; otherwise it
            // counts the rendered pen-row rows.
            int discCount = 0;
            if (result != null && result.TryGetValue("records", out object recordsObj) && recordsObj is ICollection coll)
                discCount = coll.Count;
            else
                discCount = Regex.Matches(markup, "class=\"pen-row\"").Count;

            // Risk analysis workspace tab + panel.
            string riskTabBtn =
                $"<button type=\"button\" class=\"ws-tab\" id=\"tabRiskBtn\" onclick=\"switchPenWorkspace('risk', this)\">{WoSvgIcon("shield", 13)}{EscapeXml(T("4. Yapısal Risk & Perde Güvenliği", "4. Structural Risk & Wall Safety"))} (<span id=\"tabRiskCount\">{discCount}</span>)</button>";
            // The match contains literal "\n" breaks, so it takes effect only when the base page
            // uses that exact layout and line breaks.
            markup = markup.Replace("</div>\n\n  <div id=\"sec-create-openings\"", $"\n    {riskTabBtn}\n  </div>\n\n  <div id=\"sec-create-openings\"");

            // Dry-Run pager — rendered by filterPenRows when the matched ledger exceeds the page size.
            markup = markup.Replace("        </table>\n      </div>\n\n      <aside class=\"inspector-dock\" id=\"livePenetrationInspector\">",
                                    "        </table>\n        <div id=\"woPager\" class=\"wo-pager\"></div>\n      </div>\n\n      <aside class=\"inspector-dock\" id=\"livePenetrationInspector\">");

            // Move the embedded risk table out of the workspace panels into the new risk panel.
            int riskMoveStart = markup.IndexOf("<table>\n        <thead>\n          <tr>\n            <th>Opening ID</th>", StringComparison.Ordinal);
            int riskMoveEnd = markup.IndexOf("    </div>\n  </div>\n</div>", StringComparison.Ordinal);
            // The move happens only when both markers are found in the right order. The table text
            // from its header row up to the closing wrappers is re-wrapped in a new sec-risk
            // section, which the script's section map later points "risk" at.
            if (riskMoveStart >= 0 && riskMoveEnd > riskMoveStart)
            {
                string embedded = markup.Substring(riskMoveStart, riskMoveEnd - riskMoveStart).TrimEnd();
                markup = markup.Substring(0, riskMoveStart) +
                         "    </div>\n  </div>\n\n" +
                         "  <div id=\"sec-risk\" class=\"ws-section\" style=\"margin-top:14px;\">\n" +
                         "    <div class=\"section-card\">\n" +
                         "      <h2>" + WoSvgIcon("shield", 13) + EscapeXml(T("TBDY 2018 / ACI 318 Perde Kesme & Yapısal Risk Analizi", "TBDY 2018 / ACI 318 Shear Wall & Structural Risk Analysis")) + "</h2>\n" +
                         "      " + embedded + "\n" +
                         "    </div>\n  </div>\n</div>";
            }

            // Host MEP toggle, data-prm hooks on the category checkboxes and a Structural Framing checkbox.
            string hostToggle = "<div style=\"margin-bottom:6px;\"><label class=\"chk-pill\" style=\"width:100%;\"><input type=\"checkbox\" id=\"woIncludeHostMep\" data-prm-key=\"include_host_mep\" " + (includeHostMep ? "checked=\"checked\" " : string.Empty) + "/> <span>" + WoSvgIcon("beam", 11) + EscapeXml(T("Ana Model (Host) MEP & Kirişleri Tara", "Scan Host Model MEP & Structural Framing")) + "</span></label></div>\n          ";
            // The host toggle goes just before the links container. Its id, woIncludeHostMep, is
            // what __woCollectPayload reads.
            markup = markup.Replace("<div class=\"chk-list\" id=\"woLinksContainer\"", hostToggle + "<div class=\"chk-list\" id=\"woLinksContainer\"");
            // Each category checkbox gets data-prm-multi and a value. The woUse* ids stay, because
            // __woCollectPayload maps those ids to the same keys.
            markup = markup.Replace("id=\"woUsePipes\"", "id=\"woUsePipes\" data-prm-multi=\"mep_categories\" value=\"Pipes\"");
            markup = markup.Replace("id=\"woUseDucts\"", "id=\"woUseDucts\" data-prm-multi=\"mep_categories\" value=\"Ducts\"");
            markup = markup.Replace("id=\"woUseTrays\"", "id=\"woUseTrays\" data-prm-multi=\"mep_categories\" value=\"CableTrays\"");
            markup = markup.Replace("id=\"woUseConduits\"", "id=\"woUseConduits\" data-prm-multi=\"mep_categories\" value=\"Conduits\"");
            markup = markup.Replace("id=\"woUseDuctAcc\"", "id=\"woUseDuctAcc\" data-prm-multi=\"mep_categories\" value=\"DuctAccessories\"");
            // The framing checkbox is added after the Duct Accessories label and ticked from the
            // framing flag worked out above.
            string dctAccUnique =
                markup
                .Replace(
                    "Duct Accessories (Damper/Aksesuar)</span></label>",
                    "Duct Accessories (Damper/Aksesuar)</span></label>\n            <label class=\"chk-pill\"><input type=\"checkbox\" id=\"woUseFraming\" data-prm-multi=\"mep_categories\" value=\"StructuralFraming\" " + (framing ? "checked=\"checked\" " : string.Empty) + "/> <span>" + WoSvgIcon("beam", 11) + EscapeXml(T("Structural Framing (Kiriş)", "Structural Framing (Beams)")) + "</span></label>");

            dctAccUnique = dctAccUnique.Replace("class=\"wo-link-chk\"", "class=\"wo-link-chk\" data-prm-multi=\"links\"");
            dctAccUnique = dctAccUnique.Replace("class=\"wo-wtype-chk\"", "class=\"wo-wtype-chk\" data-prm-multi=\"selected_wall_types\"");

            // Data hooks for single-value and boolean controls, plus a batch size field.
            dctAccUnique = dctAccUnique.Replace("id=\"woMethodSleeve\"", "id=\"woMethodSleeve\" data-prm-key=\"opening_method\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woClrTop\"", "id=\"woClrTop\" data-prm-key=\"clearance_top_mm\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woClrBottom\"", "id=\"woClrBottom\" data-prm-key=\"clearance_bottom_mm\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woClrLeft\"", "id=\"woClrLeft\" data-prm-key=\"clearance_left_mm\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woClrRight\"", "id=\"woClrRight\" data-prm-key=\"clearance_right_mm\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woMinSize\"", "id=\"woMinSize\" data-prm-key=\"min_size_mm\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woRoundUp\"", "id=\"woRoundUp\" data-prm-key=\"round_up_mm\"");
            // This match includes data-prm-key="round_up_mm", which the previous replacement
            // added, so it works only after that step. It inserts a batch size field before the
            // round-up field.
            dctAccUnique = dctAccUnique.Replace("<div class=\"num-field\"><label>Yuvarlama (mm / ft-in)</label><input type=\"text\" inputmode=\"decimal\" id=\"woRoundUp\" data-prm-key=\"round_up_mm\"",
                                                 "<div class=\"num-field\"><label>" + EscapeXml(T("Batch Boyutu", "Batch Size")) + "</label><input type=\"number\" id=\"woBatchSize\" data-prm-key=\"batch_size\" value=\"" + batchSize + "\"/></div>\n" +
                                                 "              <div class=\"num-field\"><label>" + EscapeXml(T("Yuvarlama (mm / ft-in)", "Round Up (mm / ft-in)")) + "</label><input type=\"text\" inputmode=\"decimal\" id=\"woRoundUp\" data-prm-key=\"round_up_mm\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woSkipCurtain\"", "id=\"woSkipCurtain\" data-prm-key=\"skip_curtain\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woOnlyStructural\"", "id=\"woOnlyStructural\" data-prm-key=\"only_structural\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woOnlyExterior\"", "id=\"woOnlyExterior\" data-prm-key=\"only_exterior\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woOnlyInterior\"", "id=\"woOnlyInterior\" data-prm-key=\"only_interior\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woLimitView\"", "id=\"woLimitView\" data-prm-key=\"limit_to_active_view\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woSkipExist\"", "id=\"woSkipExist\" data-prm-key=\"skip_existing\"");
            dctAccUnique = dctAccUnique.Replace("id=\"woPreviewOnly\"", "id=\"woPreviewOnly\" data-prm-key=\"preview_only\"");

            // Adds skip_structural and merge_clusters controls after the curtain wall toggle.
            string dctMore = dctAccUnique.Replace(
                "<span>Skip Curtain Walls</span></label>",
                "<span>Skip Curtain Walls</span></label>\n            <label class=\"chk-pill\"><input type=\"checkbox\" id=\"woSkipStructural\" data-prm-key=\"skip_structural\" " + (skipStructural ? "checked=\"checked\" " : string.Empty) + "/> <span>Skip Structural Walls</span></label>\n            <label class=\"chk-pill\"><input type=\"checkbox\" id=\"woMergeClusters\" data-prm-key=\"merge_clusters\" " + (mergeClusters ? "checked=\"checked\" " : string.Empty) + "/> <span>Merge Close Clusters</span></label>");
            markup = dctMore;

            // Inspector actions: 3D isolate, open level view and reset view.
            markup = markup.Replace(
                "<a class=\"act-btn\" href=\"revit://veltavex?cmd=stamp_bwk\">",
                "<a id=\"inspBtnIsolate\" class=\"act-btn\" href=\"#\">" + WoSvgIcon("isolate",13) + EscapeXml(T("3B İzole Et","3D Isolate")) + "</a>\n          <button type=\"button\" id=\"inspBtnOpenView\" class=\"act-btn\" onclick=\"woOpenPenetrationView()\">" + WoSvgIcon("view",13) + EscapeXml(T("Kat Planı Aç","Open Level View")) + "</button>\n          <a class=\"act-btn\" href=\"revit://veltavex?cmd=tool_action&amp;sub_action=reset_penetration_view\">" + WoSvgIcon("reset",13) + EscapeXml(T("Görünüm Sıfırla","Reset View")) + "</a>\n          <a class=\"act-btn\" href=\"revit://veltavex?cmd=stamp_bwk\">");

            // Translations run after the data-prm hooks are injected, because several earlier
            // matches depend on the Turkish text. The keys use "&amp;" because they match
            // HTML-escaped markup.
            if (isEn)
            {
                foreach (var pair in new[] {
                    ("Duvar Rezervasyon, Family Açma", "Wall Penetration, Family Opening"),
                    ("Fire-Stop ve Lento Stüdyosu", "Fire-Stop &amp; Lintel Studio"),
                    ("Boşlukları Family İle Aç", "Create Openings via Family"),
                    ("Link MEP Taraması", "Scan Linked MEP"),
                    ("Rezervasyon Denetimi", "Audit Penetrations"),
                    ("BWK &amp; Fire-Stop Pozlarını Yaz", "Stamp BWK &amp; Fire-Stop Marks"),
                    ("Revit Seçimimi Denetle", "Inspect Revit Selection"),
                    ("3B Kesit &amp; Renk Sıfırla", "Reset 3D Box &amp; Colors"),
                    ("Tüm Bölümler", "All Sections"),
                    ("1. Rezervasyon Tablosu &amp; Canlı 2B Cephe Denetçisi", "1. Penetration Schedule &amp; Live 2D Inspector"),
                    ("2. Kombine Multi-Service Box-Out Kümeleri", "2. Combined Multi-Service Box-Out Clusters"),
                    ("3. Fire-Stop BOQ &amp; Yapısal Risk", "3. Fire-Stop BOQ"),
                    ("Boşluk Oluşturma", "Opening Config"),
                    ("Tüm Disiplinler", "All Disciplines"),
                    ("Tüm Durumlar", "All Statuses"),
                    ("BWK kodu, duvar adı, disiplin veya öneri ara...", "Search BWK mark, wall name, discipline, or recommendation..."),
                    ("Canlı 2B Geçiş Cephe Denetçisi", "Live 2D Penetration Elevation Inspector"),
                    ("Boşluğa Odakla", "Focus Opening"),
                    ("Duvara Odakla", "Focus Wall"),
                    ("3B Kesit Kutusu", "3D Section Box")
                })
                {
                    markup = markup.Replace(pair.Item1, pair.Item2);
                }
            }

            // UI state is serialized to JSON, and "</" is written as "<\/" so a value such as
            // "</script>" cannot end the surrounding script element.
            string uiStateJson = Json.Dumps(uiState != null
                ? new Dictionary<string, object>(uiState, StringComparer.Ordinal)
                : new Dictionary<string, object>(StringComparer.Ordinal), null, 128).Replace("</", "<\\/");
            // Adds the risk entry to the workspace section map and routes the section-box link
            // through tool_action. The same hook sets the isolate link and stores the active pair
            // that woOpenPenetrationView falls back on.
            script = script
                .Replace("'firestop': 'sec-firestop'\n  };", "'firestop': 'sec-firestop',\n    'risk': 'sec-risk'\n  };")
                .Replace("document.getElementById('inspBtnSecBox').href = 'revit://veltavex?cmd=sectionbox&ids=' + encodeURIComponent(sTarget);",
                         "document.getElementById('inspBtnSecBox').href = 'revit://veltavex?cmd=tool_action&sub_action=sectionbox&ids=' + encodeURIComponent(sTarget);\n" +
                         "  var isoBtn = document.getElementById('inspBtnIsolate');\n  if (isoBtn) isoBtn.href = 'revit://veltavex?cmd=tool_action&sub_action=isolate&ids=' + encodeURIComponent(sTarget);\n" +
                         "  window.__woActivePair = sTarget;");

            // Replace the filterPenRows section (up to stepPenRow) with the paged studio block.
            const string scriptLead = "function filterPenRows() {";
            int tailStart = script.IndexOf(scriptLead, StringComparison.Ordinal);
            // The block is spliced in only when both function markers are found in the right
            // order; otherwise the script is left unchanged at this step.
            int tailEnd = tailStart >= 0 ? script.IndexOf("function stepPenRow(delta)", tailStart, StringComparison.Ordinal) : -1;
            // Page size is 150 rows. filterPenRows hides rows that do not match, then shows
            // matched rows up to page × 150. Example: 400 matches on page 1 show 150 and "150 /
            // 400". Next Rows moves to 300, and Show All sets the page to ceil(400 / 150) = 3,
            // which covers all 400. The block also defines the export menu, UI state capture, the
            // open-view dispatcher and command bar registration; if no registrar is present yet,
            // the bar config is kept aside.
            string addonTail = @"
var __woIsEn = " + (isEn ? "true" : "false") + @";
function _woT(tr, en) { return __woIsEn ? en : tr; }
var __woPageSize = 150;
var __woPage = 1;
var __woActiveTab = 'all';
var __woUiState = " + uiStateJson + @";
window.__woActivePair = '';

function woUpdatePager(matchedCount) {
  var pager = document.getElementById('woPager');
  if (!pager) return;
  if (matchedCount <= __woPageSize) {
    pager.style.display = 'none';
    return;
  }
  var shown = Math.min(matchedCount, __woPage * __woPageSize);
  pager.style.display = 'flex';
  if (typeof document.createElement === 'function' && typeof pager.appendChild === 'function') {
    pager.innerHTML = '';
    var info = document.createElement('span');
    info.textContent = _woT('Gösterilen geçiş: ', 'Showing penetrations: ') + shown + ' / ' + matchedCount;
    pager.appendChild(info);
    if (shown < matchedCount) {
      var wrap = document.createElement('span');
      var b1 = document.createElement('button');
      b1.type = 'button'; b1.className = 'act-btn';
      b1.textContent = _woT('Sonraki ' + __woPageSize + ' Satır', 'Next ' + __woPageSize + ' Rows');
      b1.onclick = function() { window.woShowMoreRows(); };
      wrap.appendChild(b1);
      var b2 = document.createElement('button');
      b2.type = 'button'; b2.className = 'act-btn';
      b2.style.marginLeft = '6px';
      b2.textContent = _woT('Tümünü Göster', 'Show All');
      b2.onclick = function() { window.woShowAllRows(matchedCount); };
      wrap.appendChild(b2);
      pager.appendChild(wrap);
    }
  } else {
    pager.textContent = _woT('Gösterilen geçiş: ', 'Showing penetrations: ') + shown + ' / ' + matchedCount;
  }
}
window.woShowMoreRows = function() { __woPage++; filterPenRows(); };
window.woShowAllRows = function(total) { __woPage = Math.max(1, Math.ceil((Number(total) || __woPageSize) / __woPageSize)); filterPenRows(); };

function filterPenRows() {
  var q = ((document.getElementById('filterBox') || {}).value || '');
  var disc = document.getElementById('discFilter') ? document.getElementById('discFilter').value : '';
  var st = document.getElementById('statusFilter') ? document.getElementById('statusFilter').value : '';
  var trs = document.querySelectorAll('.pen-row');
  var matched = [];
  for (var i = 0; i < trs.length; i++) {
    var txt = (trs[i].textContent || trs[i].innerText || '');
    var rDisc = trs[i].getAttribute('data-disc') || '';
    var rSt = trs[i].getAttribute('data-status') || '';
    var okQ = !q || _penTrMatch(txt, q);
    var okD = !disc || rDisc === disc;
    var okS = !st || (st === 'EDGE' ? (rSt.indexOf('EDGE') !== -1 || rSt.indexOf('OVERSIZED') !== -1 || rSt.indexOf('CRITICAL') !== -1) : (rSt.indexOf(st) !== -1));
    if (okQ && okD && okS) matched.push(trs[i]);
    else trs[i].style.display = 'none';
  }
  var limit = matched.length > __woPageSize ? (__woPage * __woPageSize) : matched.length;
  for (var k = 0; k < matched.length; k++) {
    matched[k].style.display = (k < limit) ? '' : 'none';
  }
  woUpdatePager(matched.length);
}

window.woToggleExportMenu = function(ev) {
  if (ev && ev.stopPropagation) ev.stopPropagation();
  var m = document.getElementById('woExportMenu');
  if (!m) return;
  if (m.classList && typeof m.classList.toggle === 'function') m.classList.toggle('is-open');
  else if (m.style) m.style.display = (m.style.display === 'flex' ? 'none' : 'flex');
};
window.woCloseExportMenu = function() {
  var m = document.getElementById('woExportMenu');
  if (!m) return;
  if (m.classList && typeof m.classList.remove === 'function') m.classList.remove('is-open');
  else if (m.style) m.style.display = 'none';
};
if (document && typeof document.addEventListener === 'function') {
  document.addEventListener('click', function() { window.woCloseExportMenu(); });
}

window.woCaptureUiState = function() {
  return {
    active_tab: __woActiveTab,
    search: ((document.getElementById('filterBox') || {}).value || ''),
    disc_filter: ((document.getElementById('discFilter') || {}).value || ''),
    status_filter: ((document.getElementById('statusFilter') || {}).value || ''),
    page: __woPage,
    scroll_y: (typeof window.scrollY === 'number' ? window.scrollY : 0)
  };
};

window.woOpenPenetrationView = function(idsOverride) {
  var ids = String(idsOverride || window.__woActivePair || '').trim();
  if (!ids) {
    var row = document.querySelector('.pen-row');
    if (row) ids = String(row.getAttribute('data-oid') || row.getAttribute('data-wid') || '');
  }
  if (!ids) return;
  var p = { ids: ids, element_ids: ids, ui_state: window.woCaptureUiState() };
  if (typeof window.__veltavexStudioAction === 'function') {
    window.__veltavexStudioAction('open_view', p);
  } else if (window.chrome && window.chrome.webview && window.chrome.webview.postMessage) {
    window.chrome.webview.postMessage(JSON.stringify({ action: 'studio_action', tool: 'solve.wall_openings', sub_action: 'open_view', payload: p }));
  } else if (window.__sendRevitBridgeUri) {
    window.__sendRevitBridgeUri('revit://veltavex?cmd=tool_action&sub_action=open_view&ids=' + encodeURIComponent(ids));
  }
};

function registerWoCommandBar() {
  var cfg = {
    primary: {
      label: _woT('Boşlukları Oluştur', 'Create Openings'),
      disabled: false,
      onClick: function() { triggerWallOpeningsAction('create_openings'); }
    },
    secondary: [
      { id: 'woBarPreview', label: _woT('Dry-Run Önizle', 'Dry-Run Preview'), onClick: function() { triggerWallOpeningsAction('preview_openings'); } },
      { id: 'woBarScan', label: _woT('Link Taraması', 'Scan Links'), onClick: function() { triggerWallOpeningsAction('scan_links'); } },
      { id: 'woBarAudit', label: _woT('Denetle', 'Audit'), onClick: function() { triggerWallOpeningsAction('audit_penetrations'); } },
      { id: 'woBarBwkDry', label: _woT('BWK Önizle', 'Preview BWK'), onClick: function() { triggerWallOpeningsAction('preview_stamp_bwk'); } }
    ]
  };
  if (typeof window.__veltavexRegisterCommandBar === 'function') {
    window.__veltavexRegisterCommandBar(cfg);
  } else {
    window.__prmPendingCmdBarConfig = cfg;
  }
}
";
            if (tailStart >= 0 && tailEnd > tailStart)
            {
                script = script.Substring(0, tailStart) + addonTail.TrimStart() + "\n" + script.Substring(tailEnd);
            }

            // Track the active workspace tab so it can be restored.
            script = script.Replace("function switchPenWorkspace(mode, btn) {", "function switchPenWorkspace(mode, btn) {\n  __woActiveTab = String(mode || 'all');");

            // Replace triggerWallOpeningsAction with the payload collector and bridge URI dispatch.
            const string collectorLead = "function triggerWallOpeningsAction(subAction) {";
            const string collectorTail = "window.__selectPenetrationFromRevit";
            // __woCollectPayload turns an unticked but non-empty checkbox list, and an empty
            // category choice, into ["__NONE__"], which the C# selection parsers read as an
            // explicit empty choice. triggerWallOpeningsAction blocks run-type actions that lack a
            // source, a wall type or a category. Links and wall types are sent as "__NONE__" when
            // none are ticked, as "||"-joined values for a subset, and as an empty value when all
            // are ticked. The URI is dispatched through the bridge function, then the webview,
            // then navigation.
            string collectorBlock = @"
window.__woCollectPayload = function() {
  var links = [];
  var lChks = document.querySelectorAll('.wo-link-chk');
  for (var i = 0; i < lChks.length; i++) if (lChks[i].checked) links.push(String(lChks[i].value));
  var wtypes = [];
  var wChks = document.querySelectorAll('.wo-wtype-chk');
  for (var j = 0; j < wChks.length; j++) if (wChks[j].checked) wtypes.push(String(wChks[j].value));
  var cats = [];
  var catMap = [
    ['woUsePipes', 'Pipes'], ['woUseDucts', 'Ducts'], ['woUseTrays', 'CableTrays'],
    ['woUseConduits', 'Conduits'], ['woUseDuctAcc', 'DuctAccessories'], ['woUseFraming', 'StructuralFraming']
  ];
  for (var c = 0; c < catMap.length; c++) {
    var cel = document.getElementById(catMap[c][0]);
    if (cel && cel.checked) cats.push(catMap[c][1]);
  }
  var includeHostMep = !!(document.getElementById('woIncludeHostMep') && document.getElementById('woIncludeHostMep').checked);
  var methodEl = document.getElementById('woMethodSleeve');
  return {
    links: (lChks.length > 0 && links.length === 0) ? ['__NONE__'] : links,
    links_count: links.length,
    include_host_mep: includeHostMep,
    mep_categories: cats.length ? cats : ['__NONE__'],
    selected_wall_types: (wChks.length > 0 && wtypes.length === 0) ? ['__NONE__'] : wtypes,
    wtypes_count: wtypes.length,
    opening_method: (!methodEl || methodEl.checked) ? 'Family' : 'Native',
    clearance_top_mm: _woVal('woClrTop', '25'),
    clearance_bottom_mm: _woVal('woClrBottom', '25'),
    clearance_left_mm: _woVal('woClrLeft', '25'),
    clearance_right_mm: _woVal('woClrRight', '25'),
    min_size_mm: _woVal('woMinSize', '50'),
    round_up_mm: _woVal('woRoundUp', '5'),
    batch_size: _woVal('woBatchSize', '50'),
    skip_curtain: !!(document.getElementById('woSkipCurtain') && document.getElementById('woSkipCurtain').checked),
    skip_structural: !!(document.getElementById('woSkipStructural') && document.getElementById('woSkipStructural').checked),
    only_structural: !!(document.getElementById('woOnlyStructural') && document.getElementById('woOnlyStructural').checked),
    only_exterior: !!(document.getElementById('woOnlyExterior') && document.getElementById('woOnlyExterior').checked),
    only_interior: !!(document.getElementById('woOnlyInterior') && document.getElementById('woOnlyInterior').checked),
    limit_to_active_view: !!(document.getElementById('woLimitView') && document.getElementById('woLimitView').checked),
    skip_existing: !!(document.getElementById('woSkipExist') && document.getElementById('woSkipExist').checked),
    merge_clusters: !!(document.getElementById('woMergeClusters') && document.getElementById('woMergeClusters').checked),
    preview_only: !!(document.getElementById('woPreviewOnly') && document.getElementById('woPreviewOnly').checked),
    ui_state: (typeof window.woCaptureUiState === 'function' ? window.woCaptureUiState() : {})
  };
};
function triggerWallOpeningsAction(subAction) {
  var st = window.__woCollectPayload();
  var lChks = document.querySelectorAll('.wo-link-chk');
  var wChks = document.querySelectorAll('.wo-wtype-chk');
  var noAuthCheck = (subAction === 'select_walls' || subAction === 'audit_penetrations' || subAction === 'audit' || subAction === 'export_penetrations_csv' || subAction === 'export_csv' || subAction === 'export_excel' || subAction === 'export_bcf' || subAction === 'export_html' || subAction === 'export_report' || subAction === 'stamp_bwk' || subAction === 'preview_stamp_bwk' || subAction === 'open_view');
  if (!noAuthCheck && subAction !== 'scan_links' && !st.include_host_mep && lChks.length > 0 && st.links_count === 0) {
    showPenStudioBanner(_woT('Uyarı: En az bir Revit Link seçin veya Ana Model MEP taramasını etkinleştirin.', 'Warning: Select at least one Revit Link or enable Host Model MEP scanning.'), true);
    return;
  }
  if (!noAuthCheck && subAction === 'scan_links' && !st.include_host_mep && lChks.length > 0 && st.links_count === 0) {
    showPenStudioBanner(_woT('Uyarı: Taranacak en az bir Revit Link seçin veya Ana Model MEP taramasını açın.', 'Warning: Select at least one Revit Link or enable Host Model MEP scanning.'), true);
    return;
  }
  if (!noAuthCheck && wChks.length > 0 && st.wtypes_count === 0) {
    showPenStudioBanner(_woT('Uyarı: En az bir Ana Model Duvar Tipi seçin.', 'Warning: Select at least one Host Wall Type.'), true);
    return;
  }
  if (!noAuthCheck && st.mep_categories.length === 1 && st.mep_categories[0] === '__NONE__') {
    showPenStudioBanner(_woT('Uyarı: En az bir MEP/Yapısal kategori seçin.', 'Warning: Select at least one MEP/Structural category.'), true);
    return;
  }
  var linkStr = st.links_count === 0 ? '__NONE__' : ((lChks.length && st.links_count < lChks.length) ? st.links.join('||') : '');
  var wtypeStr = st.wtypes_count === 0 ? '__NONE__' : ((wChks.length && st.wtypes_count < wChks.length) ? st.selected_wall_types.join('||') : '');
  var hasCat = function(k) { return st.mep_categories.indexOf(k) !== -1; };
  var isPreview = (subAction === 'preview_openings' || subAction === 'preview') || st.preview_only;
  var qs = [
    'cmd=tool_action',
    'sub_action=' + encodeURIComponent(subAction || 'create_openings'),
    'links=' + encodeURIComponent(linkStr),
    'links_count=' + String(st.links_count),
    'include_host_mep=' + (st.include_host_mep ? '1' : '0'),
    'wtypes=' + encodeURIComponent(wtypeStr),
    'wtypes_count=' + String(st.wtypes_count),
    'use_sleeve=' + (st.opening_method === 'Family' ? '1' : '0'),
    'pipes=' + (hasCat('Pipes') ? '1' : '0'),
    'ducts=' + (hasCat('Ducts') ? '1' : '0'),
    'trays=' + (hasCat('CableTrays') ? '1' : '0'),
    'conduits=' + (hasCat('Conduits') ? '1' : '0'),
    'duct_acc=' + (hasCat('DuctAccessories') ? '1' : '0'),
    'framing=' + (hasCat('StructuralFraming') ? '1' : '0'),
    'top=' + encodeURIComponent(st.clearance_top_mm),
    'bottom=' + encodeURIComponent(st.clearance_bottom_mm),
    'left=' + encodeURIComponent(st.clearance_left_mm),
    'right=' + encodeURIComponent(st.clearance_right_mm),
    'minsize=' + encodeURIComponent(st.min_size_mm),
    'roundup=' + encodeURIComponent(st.round_up_mm),
    'batch_size=' + encodeURIComponent(st.batch_size),
    'skip_curtain=' + (st.skip_curtain ? '1' : '0'),
    'skip_structural=' + (st.skip_structural ? '1' : '0'),
    'only_struct=' + (st.only_structural ? '1' : '0'),
    'only_ext=' + (st.only_exterior ? '1' : '0'),
    'only_int=' + (st.only_interior ? '1' : '0'),
    'limit_view=' + (st.limit_to_active_view ? '1' : '0'),
    'skip_exist=' + (st.skip_existing ? '1' : '0'),
    'merge_clusters=' + (st.merge_clusters ? '1' : '0'),
    'preview=' + (isPreview ? '1' : '0')
  ];
  var u = 'revit://veltavex?' + qs.join('&');
  if (window.__sendRevitBridgeUri) { window.__sendRevitBridgeUri(u); }
  else if (window.chrome && window.chrome.webview && window.chrome.webview.postMessage) { window.chrome.webview.postMessage(u); }
  else { window.location.href = u; }
}
";
            // The replacement runs from triggerWallOpeningsAction up to
            // __selectPenetrationFromRevit, so the whole span between them is replaced. It is
            // spliced only when both markers are found in the right order.
            int collectorStart = script.IndexOf(collectorLead, StringComparison.Ordinal);
            int collectorEnd = collectorStart >= 0 ? script.IndexOf(collectorTail, collectorStart, StringComparison.Ordinal) : -1;
            if (collectorStart >= 0 && collectorEnd > collectorStart)
            {
                script = script.Substring(0, collectorStart) + collectorBlock.TrimStart() + "\n" + script.Substring(collectorEnd);
            }

            // Populate the risk tab count from the result payload and restore UI state on load.
            script = script.Replace("var rtb = document.getElementById('penRiskTbody');",
                "var trc = document.getElementById('tabRiskCount'); if (trc && p.kpis) trc.textContent = String(p.kpis.total || 0);\n  var rtb = document.getElementById('penRiskTbody');");
            // On load, the page registers the command bar and restores search, filters, page and
            // tab from __woUiState. It then runs filterPenRows and restores the scroll position.
            // It also wraps the studio action-result callback once, with __woWrappedActionResult
            // stopping a second wrap. The wrapper shows a banner for any message, marked as an
            // error when ok is false, before passing the result on.
            script = script.Replace("window.addEventListener('DOMContentLoaded', function() {",
@"window.addEventListener('DOMContentLoaded', function() {
  if (typeof registerWoCommandBar === 'function') registerWoCommandBar();
  if (__woUiState && typeof __woUiState === 'object') {
    if (__woUiState.search) { var fb = document.getElementById('filterBox'); if (fb) fb.value = String(__woUiState.search); }
    if (__woUiState.disc_filter) { var df = document.getElementById('discFilter'); if (df) df.value = String(__woUiState.disc_filter); }
    if (__woUiState.status_filter) { var sf = document.getElementById('statusFilter'); if (sf) sf.value = String(__woUiState.status_filter); }
    if (__woUiState.page && Number(__woUiState.page) > 1) __woPage = Math.max(1, Math.floor(Number(__woUiState.page)));
    if (__woUiState.active_tab && __woUiState.active_tab !== 'all') switchPenWorkspace(String(__woUiState.active_tab), null);
  }
  filterPenRows();
  if (__woUiState && __woUiState.scroll_y && typeof window.scrollTo === 'function') { try { window.scrollTo(0, Number(__woUiState.scroll_y) || 0); } catch (e) {} }
  if (!window.__woWrappedActionResult && typeof window.__veltavexOnStudioActionResult === 'function') {
    var prevWoActionResult = window.__veltavexOnStudioActionResult;
    window.__veltavexOnStudioActionResult = function(res) {
      try {
        if (res && (res.message || res.status_message_tr || res.error) && typeof showPenStudioBanner === 'function') {
          showPenStudioBanner(String(res.message || res.status_message_tr || res.error), res.ok === false);
        }
      } catch (e) {}
      return prevWoActionResult(res);
    };
    window.__woWrappedActionResult = true;
  }");

            // Markup and script are joined back in their original order.
            return markup + script;
        }

        /// <summary>Resolves an export path: the requested path with the extension, or a timestamped file in the user's exports folder.</summary>
        public static string ResolveStudioExportPath(
            string requestedPath, string extension, string fileStem, DateTime? timestamp = null)
        {
            // The extension is trimmed, stripped of leading dots and lower-cased, so ".XLSX"
            // becomes "xlsx". Null or blank falls back to csv.
            string cleanExtension = (extension ?? "csv").Trim().TrimStart('.').ToLowerInvariant();
            if (cleanExtension.Length == 0) cleanExtension = "csv";
            string requested = (requestedPath ?? string.Empty).Trim();
            // A requested path keeps its folder and name, but its extension is forced;
            // "out\report.txt" with xlsx becomes "out\report.xlsx".
            if (requested.Length > 0)
                return Path.ChangeExtension(requested, "." + cleanExtension);

            string stem = string.IsNullOrWhiteSpace(fileStem)
                ? "Veltavex_Wall_Penetrations" : fileStem.Trim();
            // Local time is used when no timestamp is given. The yyyyMMdd_HHmmss stamp keeps names
            // sortable and distinct from one second to the next.
            string stamp = (timestamp ?? DateTime.Now)
                .ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string file = stem + "_" + stamp + "." + cleanExtension;
            return Path.Combine(UserConfig.UserDirectory("exports"), file);
        }

        private static double GetDouble(IDictionary<string, object> dict, string key, double fallback)
        {
            object raw;
            if (dict != null && dict.TryGetValue(key, out raw) && raw != null &&
                double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double value) &&
                !double.IsNaN(value) && !double.IsInfinity(value))
                return value;
            return fallback;
        }

        /// <summary>
        /// A missing key reads as null.
        /// </summary>
        internal static object RowValue(IDictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Converts to Int64 and returns 0 for anything Convert rejects, such as "abc" or "12.7" as
        /// text. Null also gives 0, and a double such as 12.7 rounds to 13.
        /// </summary>
        internal static long ParseBigInt(object value)
        {
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
    }
}
