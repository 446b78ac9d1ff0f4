/*
 * Checks and builds dimension-chain groups for plan elements such as walls and grids. Each group
 * names element IDs, a Horizontal or Vertical direction, a reference mode and an optional side.
 * Validate takes a proposal object, such as a parsed AI reply, and checks it against the context's
 * element list, returning rebuilt groups. Exterior and Architectural derive groups from element
 * geometry alone, and Architectural passes its result back through Validate. Merge joins two group
 * lists. Elements are dictionaries with an "id", a "direction" and a "line" of four numbers read
 * as x1, y1, x2, y2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.Annotation
{
    public static class AiDimensionRules
    {
        /// <summary>
        /// Reads a key as invariant-culture text so numbers format the same under any locale, using
        /// the fallback when the key is absent.
        /// </summary>
        private static string S(IDictionary<string, object> d, string key, string fallback = "")
            => d.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback : fallback;

        /// <summary>
        /// A missing "line" key or a non-numeric entry throws rather than being skipped. Indexes 0
        /// and 2 are X and 1 and 3 are Y, as the bounding box in Architectural reads them.
        /// </summary>
        private static double[] Line(Dictionary<string, object> d)
            => ((IEnumerable)d["line"]).Cast<object>().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Throws if the context has no "elements" entry or if an entry is not a string-keyed
        /// dictionary, because the cast fails.
        /// </summary>
        public static List<Dictionary<string, object>> Elements(Dictionary<string, object> context)
            => ((IEnumerable)context["elements"]).Cast<Dictionary<string, object>>().ToList();

        /// <summary>
        /// Accepts the "elements" key or the "element_ids" key, with "elements" winning when both
        /// exist. Each ID is returned as its invariant integer text, so "+7" and 7.0 both become
        /// "7", while 7.5, 0, -3, true or a lone string are rejected.
        /// </summary>
        private static string[] Ids(Dictionary<string, object> d)
        {
            object raw = d.TryGetValue("elements", out object requested) ? requested : d.TryGetValue("element_ids", out object compatible) ? compatible : null;
            if (raw is not IEnumerable many || raw is string)
            {
                throw new ArgumentException("Each group requires element IDs.");
            }
            return many.Cast<object>().Select(v =>
            {
                if (v is bool || !long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) || id <= 0)
                {
                    throw new ArgumentException("Invalid element ID.");
                }
                return id.ToString(CultureInfo.InvariantCulture);
            }).ToArray();
        }

        /// <summary>
        /// Returns freshly built groups holding only elements, direction, reference_mode, side and
        /// rationale, so extra proposal fields never pass through. Structural errors throw
        /// ArgumentException, while an unknown mode or side is coerced instead.
        /// </summary>
        public static List<Dictionary<string, object>> Validate(object payload, Dictionary<string, object> context)
        {
            IDictionary<string, object> root = payload as IDictionary<string, object>;
            // A payload carrying an "error" key is refused even when it also holds groups.
            if (root == null || root.ContainsKey("error") || !root.TryGetValue("dimension_groups", out object rawGroups) || rawGroups is not IEnumerable many || rawGroups is string)
            {
                throw new ArgumentException("AI returned an invalid dimension proposal.");
            }
            List<object> groups = many.Cast<object>().ToList();
            if (groups.Count == 0 || groups.Count > 100)
            {
                throw new ArgumentException("Expected between 1 and 100 dimension groups.");
            }
            // ToDictionary throws if two context elements share an ID. An element without an "id"
            // is keyed under the empty string.
            Dictionary<string, Dictionary<string, object>> source = Elements(context).ToDictionary(e => S(e, "id"), StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<Dictionary<string, object>> validated = new List<Dictionary<string, object>>();
            foreach (object item in groups)
            {
                if (item is not Dictionary<string, object> raw) { throw new ArgumentException("A dimension group must be an object."); }
                string direction = S(raw, "direction");
                if (direction != "Horizontal" && direction != "Vertical") { throw new ArgumentException("Unsupported dimension direction."); }
                string mode = S(raw, "reference_mode", "exterior");
                if (!new[] { "exterior", "interior", "clear", "both", "overall", "openings", "detail" }.Contains(mode)) { mode = "exterior"; }
                // Openings and detail measure along a single element and need one ID, while the
                // other modes measure between elements and need at least two.
                bool localMode = mode == "openings" || mode == "detail";
                string[] ids = Ids(raw);
                if (ids.Length < (localMode ? 1 : 2) || ids.Length > 100 || ids.Distinct().Count() != ids.Length)
                {
                    throw new ArgumentException("Invalid or duplicate references in a dimension group.");
                }
                // For between-element modes the referenced elements must run across the chain,
                // e.g. a Horizontal chain measures between Vertical elements. Local modes need
                // elements parallel to the chain.
                string requiredWallDirection = localMode ? direction : direction == "Horizontal" ? "Vertical" : "Horizontal";
                foreach (string id in ids)
                {
                    if (!source.TryGetValue(id, out Dictionary<string, object> element) || S(element, "direction") != requiredWallDirection)
                    {
                        throw new ArgumentException("Unknown, out-of-scope or non-parallel element: " + id);
                    }
                    // Checking four finite values here keeps the later coordinate indexing in
                    // range.
                    double[] line = Line(element);
                    if (line.Length != 4 || line.Any(n => double.IsNaN(n) || double.IsInfinity(n)))
                    {
                        throw new ArgumentException("Non-finite or incomplete source geometry.");
                    }
                }
                // Drops non-grid elements whose coordinate lies within 0.001 of one already kept,
                // with the first in list order winning, while grids are always kept. Example: a
                // Horizontal chain over walls at x 0, 0.0004 and 5 keeps the first and third. The
                // collapsed list replaces the original only if at least two IDs survive.
                if (!localMode && ids.Length >= 3)
                {
                    // Horizontal chains compare the x of each line's start point, Vertical chains
                    // its y.
                    int selected = direction == "Horizontal" ? 0 : 1;
                    List<double> cleanCoordinates = new List<double>();
                    List<string> cleanJoints = new List<string>();
                    foreach (string id in ids)
                    {
                        if (S(source[id], "kind", "") == "Grid")
                        {
                            cleanJoints.Add(id);
                            continue;
                        }
                        double coordinate = Line(source[id])[selected];
                        if (!cleanCoordinates.Any(c => Math.Abs(c - coordinate) <= 0.001))
                        {
                            cleanCoordinates.Add(coordinate);
                            cleanJoints.Add(id);
                        }
                    }
                    if (cleanJoints.Count >= 2) { ids = cleanJoints.ToArray(); }
                }
                string side = S(raw, "side");
                if (!new[] { "above", "below", "left", "right", "interior" }.Contains(side)) { side = ""; }
                // The key is built after collapsing, and it includes mode and side, so the same
                // IDs may appear once per side or mode.
                string key = direction + ":" + string.Join(",", ids.OrderBy(x => x, StringComparer.Ordinal)) + ":" + mode + ":" + side;
                if (!seen.Add(key)) { throw new ArgumentException("AI returned a duplicate dimension group."); }
                Dictionary<string, object> safe = new Dictionary<string, object> { { "elements", ids }, { "direction", direction }, { "reference_mode", mode } };
                if (side.Length > 0) { safe["side"] = side; }
                string rationale = S(raw, "rationale").Trim();
                // The rationale is trimmed and cut to 240 characters, and an empty one is omitted.
                if (rationale.Length > 0) { safe["rationale"] = rationale.Substring(0, Math.Min(240, rationale.Length)); }
                validated.Add(safe);
            }
            return validated;
        }

        /// <summary>
        /// Emits at most one group per direction, spanning the two outermost elements of the
        /// perpendicular orientation. Elements flagged "exterior": true are preferred. With fewer
        /// than two of them, it falls back to every wall, meaning an element whose kind is "Wall"
        /// or missing, of that orientation. The groups carry no mode, which Merge reads as
        /// "exterior".
        /// </summary>
        public static List<Dictionary<string, object>> Exterior(Dictionary<string, object> context)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            foreach (bool horizontal in new[] { true, false })
            {
                string orientation = horizontal ? "Horizontal" : "Vertical";
                // Horizontal elements are ordered by y and Vertical ones by x, and the group gets
                // the opposite direction.
                int axis = horizontal ? 1 : 0;
                var walls = Elements(context).Where(e => S(e, "direction") == orientation && e.TryGetValue("exterior", out object v) && v is bool b && b).ToList();
                if (walls.Count < 2) { walls = Elements(context).Where(e => S(e, "kind", "Wall") == "Wall" && S(e, "direction") == orientation).ToList(); }
                walls = walls.OrderBy(e => Line(e)[axis]).ToList();
                // Skipped when the outer pair lies within 0.001, since the span would be zero.
                if (walls.Count >= 2 && Math.Abs(Line(walls[walls.Count - 1])[axis] - Line(walls[0])[axis]) > 0.001)
                {
                    result.Add(new Dictionary<string, object> { { "elements", new[] { S(walls[0], "id"), S(walls[walls.Count - 1], "id") } }, { "direction", horizontal ? "Vertical" : "Horizontal" } });
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the first group for each direction, sorted ID set and mode, so primary entries win
        /// over matching extras. Side is not part of this key. Ids runs on every group, so a group
        /// without valid IDs throws here.
        /// </summary>
        public static List<Dictionary<string, object>> Merge(IEnumerable<Dictionary<string, object>> primary, IEnumerable<Dictionary<string, object>> extras)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            return primary.Concat(extras).Where(g => seen.Add(S(g, "direction") + ":" + string.Join(",", Ids(g).OrderBy(x => x, StringComparer.Ordinal)) + ":" + S(g, "reference_mode", "exterior"))).ToList();
        }

        /// <summary>
        /// Coordinate is the cross position of the cluster's lowest wall. Low and High give the
        /// extent along the walls covered by any member. Id names the representative wall.
        /// </summary>
        private sealed class Axis { public string Id = ""; public double Coordinate; public double Low; public double High; }

        /// <summary>
        /// Clusters walls of one orientation whose cross coordinate is within 0.25 of the cluster's
        /// first wall, not its latest, so close walls cannot chain on indefinitely. Example:
        /// horizontal walls at y 0, 0.2 and 0.3 give clusters {0, 0.2} and {0.3}.
        /// </summary>
        private static List<Axis> Axes(List<Dictionary<string, object>> walls, bool horizontal)
        {
            int coordinate = horizontal ? 1 : 0;
            int low = horizontal ? 0 : 1;
            var clusters = new List<List<Dictionary<string, object>>>();
            foreach (var wall in walls.Where(w => S(w, "direction") == (horizontal ? "Horizontal" : "Vertical")).OrderBy(w => Line(w)[coordinate]))
            {
                if (clusters.Count > 0 && Math.Abs(Line(wall)[coordinate] - Line(clusters[clusters.Count - 1][0])[coordinate]) <= 0.25)
                { clusters[clusters.Count - 1].Add(wall); }
                else { clusters.Add(new List<Dictionary<string, object>> { wall }); }
            }
            return clusters.Select(c =>
            {
                // The representative is the longest member, with ties broken by ordinal ID so the
                // choice is stable.
                var representative = c.OrderByDescending(w => Math.Abs(Line(w)[low + 2] - Line(w)[low])).ThenBy(w => S(w, "id"), StringComparer.Ordinal).First();
                return new Axis
                {
                    Id = S(representative, "id"), Coordinate = Line(c[0])[coordinate],
                    Low = c.Min(w => Math.Min(Line(w)[low], Line(w)[low + 2])), High = c.Max(w => Math.Max(Line(w)[low], Line(w)[low + 2])),
                };
            }).ToList();
        }

        /// <summary>
        /// Builds facade, overall and interior chains between wall axes for each direction, then an
        /// openings chain per wall reporting openings, then grid chains, and validates the lot. The
        /// bounding box comes from walls, or from grids when no walls exist, but axes come only
        /// from walls.
        /// </summary>
        public static List<Dictionary<string, object>> Architectural(Dictionary<string, object> context)
        {
            var all = Elements(context);
            var walls = all.Where(e => S(e, "kind", "Wall") == "Wall").ToList();
            var grids = all.Where(e => S(e, "kind") == "Grid").ToList();
            var references = walls.Count > 0 ? walls : grids;
            if (references.Count == 0) { return new List<Dictionary<string, object>>(); }
            double minX = references.Min(e => Math.Min(Line(e)[0], Line(e)[2]));
            double maxX = references.Max(e => Math.Max(Line(e)[0], Line(e)[2]));
            double minY = references.Min(e => Math.Min(Line(e)[1], Line(e)[3]));
            double maxY = references.Max(e => Math.Max(Line(e)[1], Line(e)[3]));
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Skips groups with too few distinct IDs and any repeat of direction, IDs, mode and
            // side, so groups added earlier take priority.
            Action<IEnumerable<string>, string, string, string, string> add = (ids, direction, side, mode, reason) =>
            {
                string[] distinct = ids.Distinct().ToArray();
                if (distinct.Length < (mode == "openings" ? 1 : 2)) { return; }
                string key = direction + ":" + string.Join(",", distinct.OrderBy(x => x, StringComparer.Ordinal)) + ":" + mode + ":" + side;
                if (seen.Add(key)) { result.Add(new Dictionary<string, object> { { "elements", distinct }, { "direction", direction }, { "side", side }, { "reference_mode", mode }, { "rationale", reason } }); }
            };

            foreach (bool horizontal in new[] { true, false })
            {
                // Horizontal chains use Vertical wall axes, ordered by x, and judge their reach
                // against the Y range, and vice versa.
                var axes = Axes(walls, !horizontal);
                if (axes.Count < 2) { continue; }
                string direction = horizontal ? "Horizontal" : "Vertical";
                string firstId = axes[0].Id;
                string lastId = axes[axes.Count - 1].Id;
                double min = horizontal ? minY : minX;
                double max = horizontal ? maxY : maxX;
                // Flooring the span at 1.0 keeps the thresholds apart when the box is tiny.
                double span = Math.Max(max - min, 1.0);
                Func<Axis, bool> edge = a => a.Id == firstId || a.Id == lastId;
                // Example for a Horizontal chain over Y 0 to 10: axes with High of at least 5.5
                // join the "above" chain, and those with Low of at most 4.5 join the "below"
                // chain. For a Vertical chain the first side is "left" and uses the Low test. The
                // two outer axes are always included.
                string[] exteriorFirst = axes.Where(a => edge(a) || (horizontal ? a.High >= min + 0.55 * span : a.Low <= min + 0.45 * span)).Select(a => a.Id).ToArray();
                string[] exteriorSecond = axes.Where(a => edge(a) || (horizontal ? a.Low <= min + 0.45 * span : a.High >= min + 0.55 * span)).Select(a => a.Id).ToArray();
                string firstSide = horizontal ? "above" : "left";
                add(exteriorFirst, direction, firstSide, "exterior", (horizontal ? "North" : "West") + " facade bay chain across structural & partition axes");
                // With only two axes both facade chains are just the outer pair, so the overall
                // and the opposite chain are skipped.
                if (axes.Count >= 3 || exteriorFirst.Length >= 3) { add(new[] { firstId, lastId }, direction, firstSide, "overall", "Outer-to-outer overall building span"); }
                string secondSide = horizontal ? "below" : "right";
                if (axes.Count >= 3 || !exteriorSecond.SequenceEqual(exteriorFirst)) { add(exteriorSecond, direction, secondSide, "exterior", "Opposite facade bay chain"); }
                double midpoint = 0.5 * (min + max);
                // Takes axes whose extent, widened by 1.0 at each end, covers the middle of the
                // box, plus the outer pair. At least three are needed.
                string[] interior = axes.Where(a => edge(a) || (a.Low - 1.0 <= midpoint && midpoint <= a.High + 1.0)).Select(a => a.Id).ToArray();
                if (interior.Length >= 3) { add(interior, direction, "interior", "both", "Primary interior room clear spans & partition thicknesses"); }
            }

            foreach (var wall in walls)
            {
                // Convert.ToInt32 throws on a non-numeric count. The side comes from comparing the
                // wall midpoint with the box centre, and a midpoint exactly on the centre goes
                // above or right. The group holds one wall in its own direction, as Validate's
                // openings mode requires.
                if (wall.TryGetValue("openings_count", out object count) && Convert.ToInt32(count, CultureInfo.InvariantCulture) > 0)
                {
                    bool horizontal = S(wall, "direction") == "Horizontal";
                    double[] line = Line(wall);
                    string side = horizontal ? (0.5 * (line[1] + line[3]) >= 0.5 * (minY + maxY) ? "above" : "below") : (0.5 * (line[0] + line[2]) >= 0.5 * (minX + maxX) ? "right" : "left");
                    add(new[] { S(wall, "id") }, S(wall, "direction"), side, "openings", "Wall opening & pier chain");
                }
            }

            foreach (bool horizontal in new[] { true, false })
            {
                int coordinate = horizontal ? 1 : 0;
                // Grids perpendicular to the chain direction form one exterior group per
                // direction.
                var jointElements = grids.Where(g => S(g, "direction") == (horizontal ? "Vertical" : "Horizontal")).OrderBy(g => Line(g)[coordinate]).ToList();
                add(jointElements.Select(g => S(g, "id")), horizontal ? "Horizontal" : "Vertical", horizontal ? "above" : "left", "exterior", "Structural grid axis chain");
            }
            // Only the first 100 groups are checked, matching Validate's limit. Validate collapses
            // coincident elements again and throws rather than filtering when a group breaks its
            // rules.
            return result.Count == 0 ? result : Validate(new Dictionary<string, object> { { "dimension_groups", result.Take(100).ToList() } }, context);
        }
    }
}
