/*
 * Estimates the diameter of the largest circle that fits inside a set of 2D rings, using a
 * best-first subdivision of square cells. Cells sit in a list-based binary min-heap keyed on the
 * negated upper bound of their distance, so the most promising cell is split first. Distance
 * returns a signed distance that is positive inside by the even-odd rule across all rings, so
 * inner rings act as holes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterpriseGeometryRules
    {
        /// <summary>
        /// Returns null when no ring has three or more points, when tolerance is not positive, when
        /// the bounding box is flat, or when either the seeding or the search exceeds maxCells.
        /// </summary>
        public static double? InscribedCircleDiameter(IEnumerable<IEnumerable<double[]>> loops, double tolerance = 0.005, int maxCells = 20000)
        {
            var rings = (loops ?? Array.Empty<IEnumerable<double[]>>()).Select(loop => loop.ToList()).Where(loop => loop.Count >= 3).ToList();
            if (rings.Count == 0 || tolerance <= 0.0) return null;
            var points = rings.SelectMany(ring => ring).ToList();
            var minX = points.Min(p => p[0]);
            var maxX = points.Max(p => p[0]);
            var minY = points.Min(p => p[1]);
            var maxY = points.Max(p => p[1]);
            // Seed cells use the shorter bounding-box side, so a 10 by 4 box gives cell 4 and
            // three seeds at x = 0, 4, 8 with y = 0.
            var cell = Math.Min(maxX - minX, maxY - minY);
            if (cell <= 0.0) return null;
            var heap = new List<double[]>();
            var half = cell / 2.0;
            for (var x = minX; x < maxX; x += cell)
            {
                for (var y = minY; y < maxY; y += cell)
                {
                    var d = Distance(x + half, y + half, rings);
                    // Layout is [negated bound, centre x, centre y, half size, centre distance].
                    // The bound adds the half-diagonal, half times √2, to the centre distance, and
                    // negating it makes the min-heap pop the largest bound first.
                    Push(new[] { -(d + half * Math.Sqrt(2.0)), x + half, y + half, half, d }, heap);
                    if (heap.Count > maxCells) return null;
                }
            }

            var best = 0.0;
            var iterations = 0;
            while (heap.Count > 0)
            {
                var current = Pop(heap);
                if (++iterations > maxCells) return null;
                best = Math.Max(best, current[4]);
                // A cell whose bound cannot beat best by more than tolerance is dropped without
                // being split.
                if (-current[0] - best <= tolerance) continue;
                // The four children are the quadrants, centred h away from the parent centre on
                // each axis.
                var h = current[3] / 2.0;
                foreach (var (dx, dy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                {
                    var children = current[1] + dx * h;
                    var childrenY = current[2] + dy * h;
                    var d = Distance(children, childrenY, rings);
                    Push(new[] { -(d + h * Math.Sqrt(2.0)), children, childrenY, h, d }, heap);
                }
            }
            // If no visited centre lies inside, best stays 0 and the result is 0.
            return best * 2.0;
        }

        private static double Distance(double x, double y, List<List<double[]>> rings)
        {
            var inside = false;
            var distance = double.PositiveInfinity;
            foreach (var ring in rings)
            {
                var previous = ring[ring.Count - 1];
                foreach (var point in ring)
                {
                    var x1 = previous[0];
                    var y1 = previous[1];
                    var x2 = point[0];
                    var y2 = point[1];
                    // The straddle test guarantees y1 differs from y2, so the division never meets
                    // a zero denominator.
                    if ((y1 > y) != (y2 > y) && x < (x2 - x1) * (y - y1) / (y2 - y1) + x1) inside = !inside;
                    var dx = x2 - x1;
                    var dy = y2 - y1;
                    var lengthSquared = dx * dx + dy * dy;
                    // t projects the point onto the edge and is clamped to the segment; a
                    // zero-length edge falls back to its start point.
                    var t = lengthSquared == 0.0 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((x - x1) * dx + (y - y1) * dy) / lengthSquared));
                    // Squared distances are compared here, and the square root is taken once after
                    // the loop.
                    distance = Math.Min(distance, (x - x1 - t * dx) * (x - x1 - t * dx) + (y - y1 - t * dy) * (y - y1 - t * dy));
                    previous = point;
                }
            }
            var magnitude = Math.Sqrt(distance);
            return inside ? magnitude : -magnitude;
        }

        /// <summary>
        /// Lexicographic order over all five entries, so ties on the bound fall back to x, then y.
        /// Both arrays need at least five elements.
        /// </summary>
        internal static int CompareKeys(double[] first, double[] last)
        {
            for (var i = 0; i < 5; i += 1)
            {
                var value = first[i].CompareTo(last[i]);
                if (value != 0) return value;
            }
            return 0;
        }

        /// <summary>
        /// Parents are shifted down until the new cell's slot is found, and the cell is written
        /// once at the end.
        /// </summary>
        private static void Push(double[] cell, List<double[]> heap)
        {
            heap.Add(cell);
            var index = heap.Count - 1;
            while (index > 0)
            {
                var parent = (index - 1) / 2;
                if (CompareKeys(heap[parent], cell) <= 0) break;
                heap[index] = heap[parent];
                index = parent;
            }
            heap[index] = cell;
        }

        /// <summary>
        /// Expects a non-empty heap. The last element is sifted down from the root, taking the
        /// smaller child at each step.
        /// </summary>
        private static double[] Pop(List<double[]> heap)
        {
            var result = heap[0];
            var last = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            if (heap.Count == 0) return result;
            var index = 0;
            while (index * 2 + 1 < heap.Count)
            {
                var child = index * 2 + 1;
                if (child + 1 < heap.Count && CompareKeys(heap[child + 1], heap[child]) < 0) child += 1;
                if (CompareKeys(last, heap[child]) <= 0) break;
                heap[index] = heap[child];
                index = child;
            }
            heap[index] = last;
            return result;
        }
    }
}
