/*
 * Plans overview dimension rows for a drawing view from a dictionary of native reference events,
 * and returns candidate chains, the rows chosen within per-axis budgets, the coverage requirements
 * those rows settle, and the issues found. PlanOverviewScans validates bounds, regions and events,
 * then groups valid events by axis, region and discovery family. It sweeps scan stations across
 * each group, records the distinct chain of references seen at each station, and keeps the station
 * with the best clearance. A greedy pass picks, per axis, the rows covering the most still-open
 * requirements, and can add a top chain and an overall extent row. When selection_policy is
 * architectural_intervals, ArchitecturalScans reruns the planner with zero budgets and reselects
 * rows by exact adjacent intervals and free lanes, using Key and Identifier so that every sort
 * order and ID is independent of input order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation
{
    /// <summary>Pure planner for view-visible, exactly bound overview chains and totals.</summary>
    public static class OverviewDimensionRules
    {
        /// <summary>
        /// Absolute tolerance used for coincident coordinates within a scan, parallel segments,
        /// overlapping spans, and the minimum step and printed offsets.
        /// </summary>
        public const double ToleranceFt = 1e-6;
        /// <summary>
        /// Falls back only when the key is absent; a key present with a null value returns null,
        /// which S then maps to its fallback and N converts to 0.
        /// </summary>
        static object Get(IDictionary<string, object> row, string key, object fallback = null) => row.TryGetValue(key, out var v) ? v : fallback;
        /// <summary>
        /// Any non-string value, such as a number stored under the key, also yields the fallback
        /// rather than its text.
        /// </summary>
        static string S(IDictionary<string,object> row, string key, string fallback = "") => Get(row, key, fallback) as string ?? fallback;
        /// <summary>
        /// Throws when the stored value cannot be converted; strings are parsed with the invariant
        /// culture, so "2.5" reads as 2.5 whatever the machine locale.
        /// </summary>
        static double N(IDictionary<string,object> row, string key, double fallback = 0.0) => Convert.ToDouble(Get(row,key,fallback),CultureInfo.InvariantCulture);
        /// <summary>
        /// Null, strings and scalars all yield an empty list, so callers that index the result must
        /// first ensure the value held a sequence.
        /// </summary>
        static List<object> List(object value) => value is IEnumerable e && !(value is string) ? e.Cast<object>().ToList() : new List<object>();
        /// <summary>
        /// Every element must implement IDictionary&lt;string,object&gt; or the cast throws; each
        /// row is copied one level deep, so replacing a key in the result leaves the input row
        /// untouched while nested lists stay shared.
        /// </summary>
        static List<Dictionary<string,object>> Rows(object value) => List(value).Cast<IDictionary<string,object>>().Select(r => new Dictionary<string,object>(r)).ToList();
        static bool Truth(object value) => PyText.Truthy(value);
        /// <summary>
        /// Booleans are rejected even though they convert to 0 or 1; numeric strings pass when they
        /// parse under the invariant culture, and values that cannot be converted return false
        /// instead of throwing.
        /// </summary>
        static bool Finite(object value) { if (value == null || value is bool) return false; try { var d = Convert.ToDouble(value, CultureInfo.InvariantCulture); return !double.IsNaN(d) && !double.IsInfinity(d); } catch (FormatException) { return false; } catch (InvalidCastException) { return false; } catch (OverflowException) { return false; } }
        /// <summary>
        /// Produces the canonical text used for sorting, grouping, duplicate detection and hashing
        /// throughout the planner. Dictionaries are written with keys in ordinal order and
        /// sequences element by element, so two structurally equal values give the same string
        /// regardless of insertion order; doubles get a fixed format and every other value goes to
        /// Json.Serialize with ASCII escaping.
        /// </summary>
        static string Key(object value)
        {
            if (value is double || value is float)
            {
                var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // Keeps signed zero and full round-trip precision.
                var text = d == 0.0 && BitConverter.DoubleToInt64Bits(d) < 0L ? "-0" : d.ToString("G17", CultureInfo.InvariantCulture);
                // G17 can emit exponent form; it is rewritten with a lowercase e, an explicit sign
                // and at least two exponent digits, so 1E+20 becomes 1e+20.
                if (text.IndexOf('E') >= 0)
                {
                    var p = text.Split('E');
                    var e = int.Parse(p[1], CultureInfo.InvariantCulture);
                    return p[0] + "e" + (e < 0 ? "-" : "+") + Math.Abs(e).ToString("00", CultureInfo.InvariantCulture);
                }
                // Integral doubles without an exponent get a trailing .0, so a double 3 keys as
                // 3.0 and signed zero becomes -0.0; the exponent branch adds none, so 1e20 stays
                // 1e+20.
                return text.IndexOf('.') >= 0 ? text : text + ".0";
            }
            // Each dictionary key is itself passed through Key and compared ordinally, so
            // dictionaries that differ only in insertion order share one key.
            if (value is IDictionary<string,object> dict) return "{" + string.Join(",", dict.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Key(p.Key) + ":" + Key(p.Value))) + "}";
            if (value is IEnumerable ie && !(value is string)) return "[" + string.Join(",", ie.Cast<object>().Select(Key)) + "]";
            return Json.Serialize(value, true, ensureAscii: true);
        }
        /// <summary>
        /// Builds the same canonical text as Key, except that strings are quoted with
        /// Json.QuoteAscii at every depth and NaN or infinite doubles throw instead of being
        /// formatted.
        /// </summary>
        internal static string SourceJson(object value)
        {
            if (value is string s) return Json.QuoteAscii(s);
            if (value is IDictionary<string,object> dict) return "{" + string.Join(",", dict.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => SourceJson(p.Key) + ":" + SourceJson(p.Value))) + "}";
            if (value is IEnumerable ie && !(value is string)) return "[" + string.Join(",", ie.Cast<object>().Select(SourceJson)) + "]";
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) throw new ArgumentException("JSON cannot contain nonfinite numbers");
            return Key(value);
        }
        static string Identifier(string prefix, object value)
        {
            // The ID is the prefix plus the first 24 lowercase hex digits (96 bits) of the SHA-256
            // of the value's canonical Key text, so equal canonical text gives the same ID and a
            // change in any included field changes it.
            using (var sha = SHA256.Create()) return prefix + BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(Key(value)))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
        }
        /// <summary>
        /// Deep copy: dictionaries are rebuilt with an ordinal comparer and every non-string
        /// sequence, arrays included, becomes a List&lt;object&gt;; strings and scalars are shared.
        /// </summary>
        static object Copy(object value) => value is IDictionary<string,object> d ? d.ToDictionary(p => p.Key, p => Copy(p.Value), StringComparer.Ordinal) : value is IEnumerable e && !(value is string) ? e.Cast<object>().Select(Copy).ToList() : value;
        static Dictionary<string,object> Clone(IDictionary<string,object> row) => (Dictionary<string,object>)Copy(row);
        /// <summary>
        /// Bounds are read as [minX, minY, maxX, maxY] and must be exactly four finite numbers with
        /// strictly positive width and height, so [0, 0, 10, 5] passes while [0, 0, 0, 5] or [0, 0,
        /// 10] throws.
        /// </summary>
        static double[] Bounds(object value)
        {
            var v = List(value); if (v.Count != 4 || v.Any(x => !Finite(x))) throw new ArgumentException("Overview bounds_ft must contain four finite coordinates.");
            var b = v.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray(); if (b[2] <= b[0] || b[3] <= b[1]) throw new ArgumentException("Overview bounds_ft must have positive width and height.");
            return b;
        }
        /// <summary>
        /// Assumes the event already passed the interval checks in PlanOverviewScans, where each
        /// entry is a finite [start, end] pair with end not below start.
        /// </summary>
        static List<double[]> Intervals(Dictionary<string,object> e) => List(e["scan_intervals_ft"]).Select(v => List(v).Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
        /// <summary>
        /// Identity of a native reference: owner ID, owner UID, occurrence UID (empty when absent)
        /// and reference key; equal tuples count as the same reference in scans and coverage IDs.
        /// </summary>
        static object[] EventIdentity(Dictionary<string,object> e) => new[] { e["owner_id"], e["owner_uid"], Get(e,"occurrence_uid",""), e["reference_key"] };
        /// <summary>
        /// Nearby-opening events are grouped per host, while all crossed events share one family;
        /// other discovery values never reach here because validation rejects them.
        /// </summary>
        static object[] Family(Dictionary<string,object> e) => S(e,"discovery","crossed") == "nearby_opening" ? new[] { (object)"nearby_opening", Get(e,"host_id") } : new object[] { "crossed", null };
        /// <summary>
        /// Intervals are closed, so a station exactly on an interval end counts as active.
        /// </summary>
        static bool Active(Dictionary<string,object> e, double station) => Intervals(e).Any(v => v[0] <= station && station <= v[1]);
        /// <summary>
        /// Deduplicates by canonical Key, keeping the first occurrence, and returns the survivors
        /// sorted by Key, so the output order does not depend on input order.
        /// </summary>
        static List<object> Unique(IEnumerable<object> values) => values.GroupBy(v => Key(v), StringComparer.Ordinal).Select(g => g.First()).OrderBy(v => Key(v), StringComparer.Ordinal).ToList();
        static List<string> Strings(object value) => List(value).Cast<string>().ToList();
        static List<double> Numbers(object value) => List(value).Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToList();

        /// <summary>
        /// Lists the cross-axis stations at which a group is sampled, from low to high inclusive.
        /// Grid points lie at datum plus whole multiples of step; each interval end and midpoint is
        /// added, plus the midpoint of every gap between consecutive boundaries, so each stretch
        /// where the active set can change is sampled. For low 0, high 10, step 3, datum 0 and one
        /// interval [2, 5] the result is 0, 1, 2, 3, 3.5, 5, 6, 7.5, 9.
        /// </summary>
        static List<double> Stations(List<Dictionary<string,object>> events, double low, double high, double step, double datum)
        {
            var first = Math.Ceiling((low - datum) / step); var last = Math.Floor((high - datum) / step);
            // The spread of grid indices is capped at 20000, so at most 20001 grid samples are
            // generated; wider extents or tiny steps throw instead.
            if (last - first > 20000) throw new ArgumentException("Overview scan extent exceeds the bounded sample budget.");
            var values = new HashSet<double>(); for (var i = first; i <= last; i++) values.Add(datum + i * step);
            var boundaries = new HashSet<double> { low, high };
            foreach (var e in events) foreach (var iv in Intervals(e)) { var a = iv[0]; var b = iv[1]; boundaries.Add(a); boundaries.Add(b); values.Add(a); values.Add(b); values.Add((a+b)*.5); }
            var sorted = boundaries.OrderBy(v => v).ToList();
            for (var i = 0; i < sorted.Count - 1; i++) if (sorted[i + 1] > sorted[i]) values.Add((sorted[i]+sorted[i+1])*.5);
            // Ascending order matters: chain selection in PlanOverviewScans breaks clearance ties
            // in favour of the earlier, lower station.
            return values.Where(v => low <= v && v <= high).OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Builds the obligation for references at positions index and index+1 of a row by slicing
        /// two entries from each parallel list and taking the coordinate difference, so coordinates
        /// [0, 4, 10] give 4 for index 0 and 6 for index 1. The row's id must already be set
        /// because the obligation id is derived from it.
        /// </summary>
        static Dictionary<string,object> Obligation(Dictionary<string,object> candidate, int index, string kind = "overview_setting_out_interval")
        {
            var values = Numbers(candidate["coordinates_ft"]);
            return new Dictionary<string,object> { ["id"] = S(candidate,"id")+":adjacent:"+index, ["kind"] = kind, ["axis_name"] = candidate["axis_name"],
                ["event_ids"] = List(candidate["event_ids"]).Skip(index).Take(2).ToList(), ["reference_keys"] = List(candidate["reference_keys"]).Skip(index).Take(2).ToList(), ["reference_owners"] = List(candidate["reference_owners"]).Skip(index).Take(2).ToList(), ["expected_value_ft"] = values[index+1]-values[index], ["direct"] = true, ["exact_references_only"] = true, ["native_measurement_verified"] = false, ["state"] = "unverified" };
        }

        static readonly string[] Axes = { "view_x", "view_y" };

        /// <summary>
        /// Counts adjacent intervals shorter than 1500/3048 (about 0.49); selection prefers rows
        /// with fewer such short intervals when coverage ties.
        /// </summary>
        static int TinyCount(Dictionary<string,object> row) =>
            Rows(row["adjacent_obligations"]).Count(o => N(o, "expected_value_ft") < 1500.0 / 3048.0);
        /// <summary>
        /// Collapses each of the four parallel lists to its first and last entries, turning a
        /// multi-reference chain into one overall span; the source lists must be non-empty or
        /// indexing throws.
        /// </summary>
        static void Endpoints(Dictionary<string,object> destination, Dictionary<string,object> source)
        {
            foreach (var key in new[] { "event_ids", "reference_keys", "reference_owners", "coordinates_ft" })
            { var list = List(source[key]); destination[key] = new object[] { list[0], list[list.Count - 1] }; }
        }
        /// <summary>
        /// Counts rows by axis and kind and requirements by planning status; delegated requirements
        /// fall in neither the selected nor the unresolved count.
        /// </summary>
        static Dictionary<string,object> Statistics(List<Dictionary<string,object>> selected, List<Dictionary<string,object>> requirements) =>
            new Dictionary<string,object>
            {
                ["selected_count"] = selected.Count,
                ["selected_horizontal"] = selected.Count(r => S(r, "axis_name") == "view_x"),
                ["selected_vertical"] = selected.Count(r => S(r, "axis_name") == "view_y"),
                ["selected_overall"] = selected.Count(r => S(r, "row_kind") == "overview_overall"), ["requirement_count"] = requirements.Count,
                ["selected_requirement_count"] = requirements.Count(r => S(r, "planning_status") == "selected"),
                ["unresolved_requirement_count"] = requirements.Count(r => S(r, "planning_status") == "unselected" || S(r, "planning_status") == "unverified") };

        // Returns [parallel wall cost, distance from own station, negative boundary margin, station] of the best free lane, or null.
        static double[] LanePlacement(Dictionary<string,object> row, List<Dictionary<string,object>> selected, List<Dictionary<string,object>> primitives,
            double spacing, double clearance, double[] bounds)
        {
            // along is the index of the measured direction in a point, 0 (x) for view_x rows and 1
            // (y) for view_y, so 1 - along indexes the station direction. The first and last
            // coordinates are the row's extremes because chain references are sorted by
            // coordinate.
            var along = S(row, "axis_name") == "view_x" ? 0 : 1;
            var coordinates = Numbers(row["coordinates_ft"]); var low = coordinates[0]; var high = coordinates[coordinates.Count - 1];
            var options = new List<double[]>();
            // Only stations at which the row's exact chain was seen are tried, so moving a row
            // never changes which references it measures.
            foreach (var station in Numbers(row["equivalent_scan_stations_ft"]))
            {
                // A station is rejected when an already selected row on the same axis overlaps
                // this row's extent by more than the tolerance and lies closer than spacing; rows
                // whose extents do not overlap may share a lane.
                if (selected.Any(other => S(other, "axis_name") == S(row, "axis_name")
                    && Math.Min(high, Numbers(other["coordinates_ft"]).Last()) - Math.Max(low, Numbers(other["coordinates_ft"]).First()) > ToleranceFt
                    && Math.Abs(station - N(other, "baseline_station_ft")) < spacing)) continue;
                var cost = 0.0;
                foreach (var primitive in primitives)
                {
                    var points = List(Get(primitive, "points_view_ft")).Select(Numbers).ToList();
                    for (var i = 0; i < points.Count - 1; i++)
                    {
                        var start = points[i]; var end = points[i + 1];
                        // Only segments parallel to the row, with a constant station-direction
                        // coordinate, can crowd its dimension line; all others are ignored.
                        if (Math.Abs(end[1 - along] - start[1 - along]) > ToleranceFt) continue;
                        var overlap = Math.Max(0.0, Math.Min(high, Math.Max(start[along], end[along])) - Math.Max(low, Math.Min(start[along], end[along])));
                        var distance = Math.Abs(station - start[1 - along]);
                        // The penalty grows linearly as the station nears the segment: with
                        // clearance 1, distance 0.25 and 4 ft of shared extent it adds 4 × 0.75 =
                        // 3, while a segment at or beyond the clearance adds nothing.
                        if (distance < clearance) cost += overlap * (clearance - distance) / clearance;
                    }
                }
                // margin is the distance to the nearer view boundary across the row, bounds[1] and
                // bounds[3] for view_x rows and bounds[0] and bounds[2] for view_y; negating it
                // makes the ascending sort prefer stations deeper inside the view.
                var margin = Math.Min(station - bounds[1 - along], bounds[3 - along] - station);
                options.Add(new[] { cost, Math.Abs(station - N(row, "station_ft")), -margin, station });
            }
            // Lowest wall cost wins, then the smallest move from the row's own station, then the
            // largest margin, then the lowest station; a null result makes the caller skip the row
            // for this pass.
            return options.OrderBy(o => o[0]).ThenBy(o => o[1]).ThenBy(o => o[2]).ThenBy(o => o[3]).FirstOrDefault();
        }

        /// <summary>
        /// Reselects overview rows by exact adjacent reference intervals. It reruns
        /// PlanOverviewScans on a copy with zero row budgets so that only candidates and
        /// requirements come back, and registers one requirement per distinct interval and per
        /// withheld wall termination. It then greedily places rows on free lanes per axis, up to
        /// the row safety limit, and can add boundary chain and overall rows on both sides of the
        /// view.
        /// </summary>
        static Dictionary<string,object> ArchitecturalScans(IDictionary<string,object> plainInput, double step,
            int maxHorizontal, int maxVertical, Action checkpoint)
        {
            // Removing selection_policy keeps the nested PlanOverviewScans call from dispatching
            // back here, and forcing hierarchy to chains stops it from adding a top chain; the
            // caller's hierarchy is read from plainInput further down.
            var eff = Clone(plainInput); eff.Remove("selection_policy"); eff["hierarchy"] = "chains";
            // Verified wall ends and point alignments are withheld from scanning and become local
            // termination requirements; Except compares these same dictionary instances, so it
            // removes exactly them.
            var events = Rows(Get(eff,"events")); var terminations = events.Where(e => Equals(Get(e,"binding_verified"),true) && (S(e,"kind")=="wall_end" || S(e,"kind")=="point_alignment")).ToList();
            // With both budgets zero the inner planner selects no row, so none of its requirements
            // becomes selected and its per-feature unselected issues are discarded below.
            eff["events"] = events.Except(terminations).ToList(); var result = PlanOverviewScans(eff, step, 0, 0, checkpoint);
            // Indexed by id so that the interval and termination requirements added below join the
            // inner ones under stable IDs.
            var requirements = Rows(result["semantic_requirements"]).ToDictionary(r => S(r, "id"), StringComparer.Ordinal);
            foreach (var item in terminations)
            {
                // The ID hashes only the scope and the event id, so a termination keeps its
                // requirement ID across runs with the same inputs.
                var id = Identifier("overview:local-feature:", new object[] { eff["source_scope_id"], item["id"] });
                requirements[id] = new Dictionary<string,object> { ["id"] = id, ["kind"] = "overview_local_termination", ["state"] = "unverified", ["planning_status"] = "unselected",
                    ["event_ids"] = new object[] { item["id"] }, ["feature_ids"] = new object[] { Get(item, "feature_id") }, ["source_scope_id"] = eff["source_scope_id"],
                    ["owner_id"] = item["owner_id"], ["axis_name"] = item["axis_name"],
                    ["reason"] = "Wall termination/return is reserved for a verified host or local detail chain; transverse coverage is not assumed.",
                    ["native_measurement_verified"] = false };
            }
            var candidates = Rows(result["candidates"]); result["candidates"] = candidates;
            var bounds = Bounds(eff["bounds_ft"]); var lane = N(eff,"overview_min_lane_spacing_ft",1.3123359580052494); var clear = N(eff,"overview_lane_clearance_ft",3.0/3.048);
            var limitValue = Get(eff,"overview_safety_row_limit",32);
            // The row limit must be a whole number from 1 to 100, so 32 or 32.0 pass while 0, 101
            // and 2.5 throw; spacing and clearance must be positive and finite.
            if (!Finite(lane) || lane <= 0 || !Finite(clear) || clear <= 0 || !Finite(limitValue) || Convert.ToDouble(limitValue,CultureInfo.InvariantCulture) % 1 != 0 || Convert.ToDouble(limitValue,CultureInfo.InvariantCulture) < 1 || Convert.ToDouble(limitValue,CultureInfo.InvariantCulture) > 100) throw new ArgumentException("Architectural overview lane spacing, clearance and row safety limit are invalid.");
            int limit = Convert.ToInt32(limitValue, CultureInfo.InvariantCulture);
            var architecturalIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in candidates) { var ids = new List<string>();
                // An interval ID depends on scope, region, axis, family, host and the two
                // references with their owners, not on coordinates or station, so a reference pair
                // found in several candidate rows maps to one requirement and covering it once
                // satisfies all of them.
                foreach (var inter in Rows(row["adjacent_obligations"])) { var intervalId = Identifier("overview:interval:", new object[] { row["source_scope_id"], row["region_id"], row["axis_name"], row["family"], Get(row,"host_id"), inter["reference_keys"], inter["reference_owners"] }); ids.Add(intervalId); architecturalIds.Add(intervalId);
                    if (!requirements.ContainsKey(intervalId)) requirements[intervalId] = new Dictionary<string,object>{["id"]=intervalId,["kind"]="overview_changed_interval",["state"]="unverified",["planning_status"]="unselected",["source_scope_id"]=row["source_scope_id"],
                        ["axis_name"]=row["axis_name"],["region_id"]=row["region_id"],["event_ids"]=Copy(inter["event_ids"]),["feature_ids"]=Array.Empty<object>(),["reference_keys"]=Copy(inter["reference_keys"]),["reference_owners"]=Copy(inter["reference_owners"]),
                        ["reason"]="Changed exact reference interval has no retained overview row.",["native_measurement_verified"]=false};
                }
                // coverage_ids becomes the sorted union of the row's feature coverage IDs and its
                // interval IDs, so selecting the row marks both kinds as selected.
                row["interval_coverage_ids"] = ids; row["coverage_ids"] = Strings(row["coverage_ids"]).Concat(ids).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList(); }
            var selected = new List<Dictionary<string,object>>(); var covered = new HashSet<string>(StringComparer.Ordinal); var omitted = new List<string>();
            var primitives = Rows(Get(eff,"primitives"));
            foreach (var axis in Axes)
            {
                // A zero budget skips the axis entirely; any positive budget leaves the per-axis
                // count bounded by the row safety limit.
                var cap = axis == "view_x" ? maxHorizontal : maxVertical; if (cap == 0) continue;
                var axisRows = candidates.Where(r => S(r, "axis_name") == axis).ToList();
                // Each pass places one row, so the loop ends when the axis holds limit rows, no
                // rows remain, or no remaining row adds a new interval on a free lane.
                while (axisRows.Count > 0 && selected.Count(r => S(r, "axis_name") == axis) < limit)
                {
                    checkpoint?.Invoke();
                    // Placement is recomputed on every pass because each accepted row can block
                    // lanes for later ones. The value named cost is the number of still-uncovered
                    // interval IDs a row would add, sorted descending; ties go to lower wall cost,
                    // fewer short intervals, longer span, a smaller move from the own station,
                    // then id.
                    var scored = axisRows.Select(r => new { row = r, cost = Strings(r["interval_coverage_ids"]).Except(covered).Count(), placement = LanePlacement(r, selected, primitives, lane, clear, bounds) }).Where(c => c.cost > 0 && c.placement != null)
                        .OrderByDescending(c => c.cost).ThenBy(c => c.placement[0])
                        .ThenBy(c => TinyCount(c.row)).ThenByDescending(c => N(c.row,"span_ft")).ThenBy(c => c.placement[1])
                        .ThenBy(c => S(c.row,"id"), StringComparer.Ordinal).ToList();
                    // The accepted row is a copy moved to the chosen lane station, and all three
                    // of its station fields take that value.
                    if (scored.Count == 0) break; var item = scored[0]; var accepted = Clone(item.row); var station = item.placement[3];
                    accepted["station_ft"] = station; accepted["traverse_station_ft"] = station; accepted["baseline_station_ft"] = station; accepted["hierarchy_role"] = "interior_change_chain";
                    accepted["lane_parallel_wall_cost"] = item.placement[0]; accepted["layout_state"] = "native_rendered_layout_required";
                    // The new ID hashes the candidate id with the lane station; covered receives
                    // all coverage IDs, feature ones included, and the original candidate leaves
                    // the pool.
                    accepted["id"] = Identifier("overview:architectural-row:", new object[] { item.row["id"], station }); selected.Add(accepted); covered.UnionWith(Strings(accepted["coverage_ids"])); axisRows.Remove(item.row);
                }
                // Rows still holding an interval that no selected row covers are reported as
                // omitted, whether they found no lane or the limit was reached first.
                foreach (var row in axisRows.Where(r => Strings(r["interval_coverage_ids"]).Any(id => !covered.Contains(id)))) omitted.Add(S(row,"id"));
            }
            // Every requirement named by a selected row becomes selected; when several rows cover
            // one requirement, selected_row_ids ends up holding only the last of them.
            foreach (var row in selected) foreach (var id in Strings(row["coverage_ids"])) { requirements[id]["planning_status"] = "selected"; requirements[id]["selected_row_ids"] = new object[] { row["id"] }; requirements[id]["reason"] = "Retained exact architectural interval; native measurement and layout proof remain required."; }
            // Only chain_plus_overall adds boundary rows here, and the printed offsets default to
            // the lane clearance and spacing.
            if (S(plainInput,"hierarchy","chains") == "chain_plus_overall")
            {
                var top = N(eff,"overview_top_clearance_ft",clear); var spacing = N(eff,"overview_tier_spacing_ft",lane);
                if (!Finite(top) || top <= 0 || !Finite(spacing) || spacing <= 0) throw new ArgumentException("Overview hierarchy needs positive finite printed offsets.");
                foreach (var axis in Axes)
                {
                    // For view_x chains the boundary rows sit beyond the lower and upper y bounds;
                    // for view_y chains, beyond the lower and upper x bounds.
                    var chains = selected.Where(r => S(r,"axis_name") == axis).ToList(); if (chains.Count == 0) continue;
                    var cross = axis == "view_x" ? 0 : 1;
                    var longest = chains.Max(r => N(r,"span_ft"));
                    foreach (var side in new[] { -1, 1 })
                    {
                        var b0 = side < 0 ? bounds[1 - cross] : bounds[3 - cross];
                        // Among chains at least 60% as long as the longest, the one closest to
                        // this boundary is copied, then the longer, then by id; with a longest
                        // span of 10, a chain of 6 qualifies and one of 5.9 does not.
                        var span = chains.Where(r => N(r,"span_ft") >= longest * 0.6).OrderBy(r => Math.Abs(N(r,"traverse_station_ft") - b0))
                            .ThenByDescending(r => N(r,"span_ft")).ThenBy(r => S(r,"id"), StringComparer.Ordinal).First();
                        foreach (var kind in new[] { "overview_chain", "overview_overall" })
                        {
                            // The change chain is placed top beyond the boundary and the overall
                            // row a further spacing out, so with an upper bound of 40, top 1 and
                            // spacing 1.3 they land at 41 and 42.3, and mirrored at -1 and -2.3
                            // when the lower bound is 0.
                            var summary = Clone(span); var station = b0 + side * (kind == "overview_chain" ? top : top + spacing);
                            summary["row_kind"] = kind; summary["hierarchy_role"] = kind == "overview_chain" ? "boundary_change" : "boundary_extent"; summary["baseline_station_ft"] = station;
                            summary["extent_basis"] = "selected_visible_traverse_supports"; summary["source_candidate_id"] = span["id"]; summary["coverage_ids"] = Array.Empty<string>(); summary["interval_coverage_ids"] = Array.Empty<string>();
                            // The overall row keeps only the first and last references, so it gets
                            // a single obligation over the full span; the chain copy keeps one per
                            // adjacent pair, and neither claims coverage.
                            if (kind == "overview_overall") Endpoints(summary, span);
                            summary["id"] = Identifier("overview:boundary-row:", new object[] { span["id"], kind, station });
                            // Obligations are rebuilt after the new id is set, since their IDs
                            // derive from it.
                            summary["adjacent_obligations"] = Enumerable.Range(0, List(summary["event_ids"]).Count - 1).Select(i => Obligation(summary,i,"overview_selected_span_interval")).ToList();
                            selected.Add(summary);
                        }
                    }
                }
            }
            // The inner run's per-feature unselected issues came from its zero budgets and are
            // dropped; omitted intervals are reported by the single layout pending issue instead.
            var arch = Rows(result["issues"]).Where(i => S(i,"code") != "overview_feature_unselected").ToList();
            if (omitted.Count>0) arch.Add(new Dictionary<string,object>{["code"]="overview_interval_layout_pending",["state"]="unverified",["reason"]="Changed intervals remain without a spaced readable lane or exceed the operational row safety limit.",["row_ids"]=omitted.OrderBy(x=>x,StringComparer.Ordinal).ToList()});
            result["issues"] = arch; result["selected"] = selected; result["semantic_requirements"] = requirements.Values.OrderBy(r => S(r,"id"), StringComparer.Ordinal).ToList();
            // The raw trace is taken from plainInput so withheld termination events still appear,
            // in canonical order.
            result["raw_event_trace"] = Rows(Copy(Get(plainInput,"events"))).OrderBy(Key, StringComparer.Ordinal).ToList(); result["selection_policy"] = "architectural_intervals";
            // The inner statistics dictionary is updated in place: its scan, candidate and
            // delegated counts are kept, and the selection and requirement counts are recomputed
            // for the architectural result.
            var stats = (Dictionary<string,object>)result["statistics"]; foreach (var kv in Statistics(selected, requirements.Values.ToList())) stats[kv.Key] = kv.Value;
            stats["architectural_interval_count"] = architecturalIds.Count;
            // covered also holds feature coverage IDs, so intersecting with the interval set
            // counts intervals only.
            stats["selected_interval_count"] = architecturalIds.Intersect(covered).Count();
            stats["omitted_candidate_count"] = omitted.Count;
            stats["row_safety_limit_per_axis"] = limit; stats["raw_event_count"] = List(Get(plainInput,"events")).Count; stats["deferred_local_feature_count"] = terminations.Count;
            return result;
        }
        /// <summary>
        /// The two budgets cap how many rows each axis may select, and zero selects none;
        /// checkpoint is invoked once per event and once per scan station.
        /// </summary>
        public static Dictionary<string,object> PlanOverviewScans(IDictionary<string,object> plainInput, double stepFt = 3.2808398950131235, int maxHorizontalChains = 4, int maxVerticalChains = 6, Action checkpoint = null)
        {
            // This must stay the first check, because the architectural path gets its step, bounds
            // and event validation from the nested call made after the policy is removed.
            if (S(plainInput,"selection_policy","") == "architectural_intervals") return ArchitecturalScans(plainInput, stepFt, maxHorizontalChains, maxVerticalChains, checkpoint);
            if (!Finite(stepFt) || stepFt <= ToleranceFt) throw new ArgumentException("Overview step_ft must be positive and finite.");
            if (maxHorizontalChains < 0 || maxVerticalChains < 0) throw new ArgumentException("Overview row budgets must be nonnegative integers.");
            var capacities = new[] { maxHorizontalChains, maxVerticalChains };
            var bounds = Bounds(Get(plainInput,"bounds_ft")); var scope = Get(plainInput,"source_scope_id");
            if (scope == null || Equals(scope,"")) throw new ArgumentException("A stable source_scope_id is required.");
            // scan_origin_ft defaults to [0, 0] and anchors the station grid on each axis, so
            // shifting it shifts every grid sample.
            var origin = List(Get(plainInput,"scan_origin_ft",new double[]{0,0})); if (origin.Count != 2 || origin.Any(v => !Finite(v))) throw new ArgumentException("scan_origin_ft must contain two finite coordinates.");
            var regionRows = Rows(Get(plainInput,"regions"));
            // Without declared regions, the whole scope acts as one region with the id
            // whole_scope.
            if (regionRows.Count == 0) regionRows.Add(new Dictionary<string,object> { ["id"]="whole_scope", ["bounds_ft"]=bounds });
            var regions = new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
            // Region IDs are compared by canonical Key, and each region is clipped to the scope
            // bounds; the second Bounds call throws when a region lies outside the scope or only
            // touches it.
            foreach (var cat in regionRows) { var id=Get(cat,"id"); if (id == null || regions.ContainsKey(Key(id))) throw new ArgumentException("Overview region IDs must be present and unique."); var b=Bounds(Get(cat,"bounds_ft")); var c=new[]{Math.Max(b[0],bounds[0]),Math.Max(b[1],bounds[1]),Math.Min(b[2],bounds[2]),Math.Min(b[3],bounds[3])}; regions[Key(id)]=new Dictionary<string,object>{["id"]=id,["bounds_ft"]=Bounds(c)}; }

            // Deep copying keeps later edits off the input, and sorting by Key makes the event
            // order, and everything derived from it, independent of input order.
            var events = Rows(Copy(Get(plainInput,"events"))).OrderBy(Key, StringComparer.Ordinal).ToList();
            var issues = new List<Dictionary<string,object>>(); var issueKeys = new HashSet<string>(StringComparer.Ordinal);
            // Each issue is recorded once per code, region and sorted set of event IDs; feature
            // IDs default to the event id when an event has none.
            void Issue(string code, IEnumerable<Dictionary<string,object>> events = null, object regionId = null, string reason = null)
            {
                var evs = (events ?? Array.Empty<Dictionary<string,object>>()).ToList(); var ids = Unique(evs.Select(e=>Get(e,"id"))); var feats=Unique(evs.Select(e=>Get(e,"feature_id",Get(e,"id"))));
                var key = Key(new object[]{code,regionId,ids}); if (!issueKeys.Add(key)) return;
                issues.Add(new Dictionary<string,object>{["code"]=code,["event_ids"]=ids,["feature_ids"]=feats,["region_id"]=regionId,["state"]="unverified",["reason"]=reason ?? code});
            }
            var requirements = new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
            // The requirement ID hashes the whole event dictionary, so any field change yields a
            // new ID; callers must set feature_id first, as the loop does before either call.
            void Unresolved(string reason, Dictionary<string,object> e)
            {
                var id = Identifier("overview:unresolved:",new object[]{scope,e});
                requirements[id]=new Dictionary<string,object>{["id"]=id,["kind"]="overview_alignment_feature",["state"]="unverified",["planning_status"]="unverified",["event_ids"]=new object[]{Get(e,"id")},["feature_ids"]=new object[]{e["feature_id"]},["reason"]=reason,["source_scope_id"]=scope,["native_measurement_verified"]=false};
            }
            var grouped = new Dictionary<string,(object[] key, List<Dictionary<string,object>> rows)>(StringComparer.Ordinal);
            // Counts cover all events, so a repeated id marks every copy as duplicate, not only
            // the later ones.
            var duplicateIds = events.GroupBy(e => Key(Get(e, "id")), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count());
            foreach (var e in events)
            {
                if (checkpoint != null) checkpoint();
                var ev = Clone(e); var kind = S(ev,"kind");
                // Explicit facade roles are nearby evidence only. The candidate
                // is restored to the wall line and remains unverified/unscanned
                // when a near face cannot be selected without guessing.
                if (kind == "near_face" || kind == "far_face") { ev["support_role"]=kind; ev["kind"]="wall_alignment"; }
                // A missing feature_id defaults to the event id and a missing discovery to
                // crossed, so each such event counts as its own feature in the crossed family.
                if (!ev.ContainsKey("feature_id")) ev["feature_id"]=Get(ev,"id");
                if (!ev.ContainsKey("discovery")) ev["discovery"]="crossed";
                var reasons = new List<string>();
                // All failing checks are collected rather than stopping at the first, so one
                // unresolved requirement lists every reason.
                if (Get(ev,"id") == null || duplicateIds[Key(Get(ev,"id"))] != 1) reasons.Add("event_id_missing_or_duplicate");
                if (!(new[]{"wall_alignment","wall_end","point_alignment","opening_jamb"}).Contains(S(ev,"kind")) || !Axes.Contains(S(ev,"axis_name"))) reasons.Add("unsupported_event_kind_or_axis");
                var ownerValue = Get(ev, "owner_id");
                // owner_id must be a boxed integer type and positive, so a double such as 12.0 or
                // a numeric string fails even when its value would do; the positivity test runs
                // only once the type test passes.
                if (!(ownerValue is byte || ownerValue is sbyte || ownerValue is short || ownerValue is ushort || ownerValue is int
                    || ownerValue is uint || ownerValue is long || ownerValue is ulong)
                    || Convert.ToDecimal(ownerValue, CultureInfo.InvariantCulture) <= 0 || !Truth(Get(ev,"owner_uid")) || !Truth(Get(ev,"reference_key"))) reasons.Add("native_identity_missing");
                // Both flags must be the boolean true itself; values such as 1 or "true" fail.
                if (!Equals(Get(ev,"geometry_verified"),true) || !Equals(Get(ev,"binding_verified"),true)) reasons.Add("native_geometry_or_binding_unverified");
                var intervals = List(Get(ev,"scan_intervals_ft"));
                // Each interval must be a finite two-element pair with its end not below its
                // start, so [3, 3] is accepted as a single-point support while [5, 2] fails.
                if (!Finite(Get(ev,"coordinate_ft")) || intervals.Count == 0 || intervals.Any(v => { var c = List(v); return c.Count != 2 || c.Any(x => !Finite(x)) || Convert.ToDouble(c[1], CultureInfo.InvariantCulture) < Convert.ToDouble(c[0], CultureInfo.InvariantCulture); })) reasons.Add("finite_event_support_unavailable");
                if (S(ev,"discovery") != "crossed" && S(ev,"discovery") != "nearby_opening") reasons.Add("unsupported_discovery");
                if (S(ev,"discovery") == "nearby_opening" && (S(ev,"kind") != "opening_jamb" || !Truth(Get(ev,"host_id")))) reasons.Add("nearby_opening_host_unverified");
                var regionValue = Get(ev, "region_id");
                List<Dictionary<string,object>> cat;
                // An event naming an unknown region cannot be placed, while one with no region_id
                // is tried against every region.
                if (!regions.TryGetValue(Key(regionValue), out var found)) cat = regionValue == null ? Enumerable.ToList(regions.Values) : new List<Dictionary<string,object>>();
                else cat = new List<Dictionary<string,object>> { found };
                if (cat.Count == 0) reasons.Add("event_region_unavailable");
                // A rejected event yields one unresolved requirement and one issue per reason, and
                // is never scanned.
                if (reasons.Count > 0) { Unresolved(string.Join("; ", reasons), ev); foreach (var reason in reasons) Issue(reason,new[] { ev }, regionValue); continue; }
                var member = false;
                // Regions are visited in Key order so that variants and groups are built in a
                // stable order.
                foreach (var category in cat.OrderBy(r => Key(r["id"]), StringComparer.Ordinal))
                {
                    var low = S(ev,"axis_name") == "view_x" ? 0 : 1; var rb = Numbers(category["bounds_ft"]);
                    // The event's own coordinate must lie inside the region along the measured
                    // direction, x for view_x and y for view_y, with the bounds included.
                    var coord = N(ev,"coordinate_ft"); if (coord < rb[low] || coord > rb[low+2]) continue;
                    // Scan intervals are clipped to the region's station range, so a view_x event
                    // with interval [-2, 12] in a region spanning y from 0 to 10 keeps [0, 10],
                    // and an interval fully outside disappears.
                    var clipped = Intervals(ev).Select(v => new[] { Math.Max(v[0],rb[1-low]), Math.Min(v[1],rb[3-low]) }).Where(v => v[0] <= v[1]).OrderBy(v => v[0]).ThenBy(v => v[1]).ToList();
                    if (clipped.Count == 0) continue;
                    var variant = Clone(ev); variant["coordinate_ft"]=coord; variant["scan_intervals_ft"]=clipped; variant["region_id"]=category["id"];
                    // Groups are keyed by axis, region and discovery family, so crossed events and
                    // each host's nearby openings are scanned separately and never share a chain.
                    var featureKey = new object[]{ev["axis_name"],Key(category["id"]),Family(ev)};
                    var featureKeyString = Key(featureKey);
                    if (!grouped.TryGetValue(featureKeyString, out var group)) { group=(featureKey,new List<Dictionary<string,object>>()); grouped[featureKeyString]=group; }
                    group.rows.Add(variant); member=true;
                }
                // An event that fits no candidate region is reported and kept as unresolved.
                if (!member) { Issue("event_outside_planning_regions",new[]{ev}, regionValue); Unresolved("Finite event support lies outside the declared planning regions.", ev); }
            }

            var scans = 0; var candidates = new List<Dictionary<string,object>>();
            // secondaryFaces accumulates over all groups and is filtered by region when chains
            // list their suppressed far faces.
            var secondaryFaces = new List<Dictionary<string,object>>();
            foreach (var group in grouped.OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Value))
            {
                var axisName = (string)group.key[0]; var regionId = (string)group.key[1]; var family = (object[])group.key[2];
                var rows = group.rows.OrderBy(e=>Key(e["id"]),StringComparer.Ordinal).ToList();
                // preselected keeps every event of the group, far faces included, for the original
                // trace written into each chain.
                var preselected = rows.Select(Clone).ToList(); var region = regions[regionId];
                // Near/far candidates from one declared wall provide at most
                // one offset setting-out line. Near is primary; far is only a
                // rendered neighbour/nearby face and never an independent
                // architectural side. A missing or ambiguous near face fails
                // closed instead of fabricating one from the far coordinate.
                var derived = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.Ordinal);
                var remaining = new List<Dictionary<string, object>>();
                foreach (var candidate in rows)
                {
                    // Only crossed groups pair near and far faces; face events in a nearby-opening
                    // group pass through as ordinary wall alignments.
                    if ((S(candidate, "support_role") == "near_face" || S(candidate, "support_role") == "far_face") && S(candidate, "kind") == "wall_alignment" && Equals(family[0], "crossed"))
                    {
                        // Faces belong to the same wall when owner ID, owner UID, occurrence UID
                        // and crossing_id agree, with crossing_id falling back to feature_id.
                        var owner = Key(new object[] { candidate["owner_id"], candidate["owner_uid"], Get(candidate, "occurrence_uid", ""), Get(candidate, "crossing_id", candidate["feature_id"]) });
                        if (!derived.TryGetValue(owner, out var byOwner)) derived[owner] = byOwner = new List<Dictionary<string, object>>();
                        byOwner.Add(candidate); continue;
                    }
                    remaining.Add(candidate);
                }
                foreach (var byOwner in derived.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value))
                {
                    var near = byOwner.Where(e => S(e, "support_role") == "near_face").ToList();
                    // Exactly one distinct near identity and coordinate is required; no near face,
                    // or near faces at different coordinates or with different identities, blocks
                    // every face of that wall. Blocked rows still get requirements, marked
                    // unverified, but are kept out of scanning, and several near events with one
                    // identity and coordinate pass together.
                    if (near.Select(e => Key(new object[] { EventIdentity(e), e["coordinate_ft"] })).Distinct(StringComparer.Ordinal).Count() != 1)
                    { Issue("declared_near_face_unavailable_or_ambiguous", byOwner, region["id"]); foreach (var row in byOwner) { row["_blocked"] = true; remaining.Add(row); } continue; }
                    remaining.AddRange(near);
                    // Far faces never join a chain; each is traced with the near event IDs beside
                    // it, and no wall thickness coverage is claimed.
                    foreach (var far in byOwner.Where(e => S(e, "support_role") == "far_face"))
                        secondaryFaces.Add(new Dictionary<string, object> { ["event_id"] = far["id"], ["feature_id"] = far["feature_id"], ["region_id"] = region["id"], ["selected_near_event_ids"] = near.Select(n => n["id"]).ToList(), ["reason"] = "declared_single_near_face_setting_out", ["wall_thickness_coverage_claimed"] = false });
                }
                rows = remaining;
                foreach (var expanded in rows)
                {
                    // The coverage ID depends on scope, region, axis, family, feature and native
                    // identity, so repeated events of one reference feature share a requirement
                    // and their ids accumulate in it; a blocked event marks that requirement
                    // unverified.
                    var coverageId = Identifier("overview:feature:",new object[]{scope,region["id"],axisName,family,expanded["feature_id"],EventIdentity(expanded)}); expanded["_coverage_id"]=coverageId;
                    if (!requirements.TryGetValue(coverageId, out var req))
                    {
                        requirements[coverageId]=new Dictionary<string,object>{["id"]=coverageId,["kind"]="overview_alignment_feature",["state"]="unverified",["planning_status"]="unselected",["axis_name"]=axisName,["region_id"]=region["id"],["source_scope_id"]=scope,
                            ["feature_ids"]=new object[]{expanded["feature_id"]},["event_ids"]=new List<object>(),["reference_key"]=expanded["reference_key"],["owner_id"]=expanded["owner_id"],["owner_uid"]=expanded["owner_uid"],["occurrence_uid"]=Get(expanded,"occurrence_uid",""),["native_measurement_verified"]=false,["reason"]="Overview feature has not been selected and natively verified."};
                        req=requirements[coverageId];
                    }
                    ((List<object>)req["event_ids"]).Add(expanded["id"]); if (Truth(Get(expanded,"_blocked"))) req["planning_status"]="unverified";
                    // A whole-feature exact proof is an alternative; a reciprocal
                    // or one-sided dimension cannot count as complete reference.
                    // Unrelated/ordinary dimensions must never suppress setting-out.
                    var proof = Get(expanded, "detail_proof") as IDictionary<string, object> ?? new Dictionary<string, object>();
                    // A detail proof counts only when it is verified, names the same reference
                    // key, owner ID and owner UID as the event, lists some dimension_ids, and the
                    // event is not blocked; the requirement is then delegated and starts out
                    // covered during selection.
                    if (Equals(Get(proof,"verified"),true) && Key(Get(proof,"reference_key")) == Key(expanded["reference_key"]) && Key(Get(proof,"owner_id")) == Key(expanded["owner_id"]) && Key(Get(proof,"owner_uid")) == Key(expanded["owner_uid"]) && Truth(Get(proof,"dimension_ids")) && !Truth(Get(expanded,"_blocked"))) { req["planning_status"]="delegated"; req["detail_proof"]=Clone(proof); req["reason"]="Explicit existing-detail proof supplied; no full drawing completion claim."; }
                }
                var low = axisName == "view_x" ? 0 : 1; var rb = Numbers(region["bounds_ft"]);
                // Only unblocked events drive the stations and scans.
                var unblocked = rows.Where(e => !Truth(Get(e, "_blocked"))).ToList();
                var pending = new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
                // Stations run across the region's station range, anchored on the origin
                // coordinate in that direction: y for view_x groups and x for view_y groups.
                foreach (var station in Stations(unblocked, rb[1-low], rb[3-low], stepFt, Convert.ToDouble(origin[1-low],CultureInfo.InvariantCulture)))
                {
                    checkpoint?.Invoke(); scans++;
                    // Active events are ordered by coordinate, then id, so the variant kept per
                    // reference and every coincidence check depend only on the data.
                    var activeAll = unblocked.Where(e=>Active(e,station)).OrderBy(e=>N(e,"coordinate_ft"),Comparer<double>.Default).ThenBy(e=>Key(e["id"]),StringComparer.Ordinal).ToList();
                    // referenceOwners maps each reference key seen at this station to the identity
                    // first kept for it.
                    var active = new List<Dictionary<string,object>>(); var referenceOwners = new Dictionary<string,string>(StringComparer.Ordinal); var referenceViolation = false;
                    foreach (var e in activeAll)
                    {
                        // The same reference owner/UID must not produce two different
                        // coordinates or two identities in one scan; keeping only the
                        // first variant would hide a retained disagreement.
                        var identity = Key(EventIdentity(e)); var referenceKey = Key(e["reference_key"]);
                        referenceOwners.TryGetValue(referenceKey, out var previous);
                        // A reference key already kept under another identity spoils the whole
                        // station.
                        if (previous != null && previous != identity) { Issue("one_reference_has_conflicting_identity",new[]{e}, region["id"]); referenceViolation=true; continue; }
                        // An event within the tolerance of the last kept one merges into it,
                        // adding its id, coverage and feature, when the identity matches, and
                        // spoils the station when it differs.
                        if (active.Count > 0 && Math.Abs(N(e,"coordinate_ft") - N(active[active.Count-1],"coordinate_ft")) <= ToleranceFt) { var a=active[active.Count-1]; if (Key(EventIdentity(a)) != identity) { Issue("coincident_distinct_native_references",new[]{a,e}, region["id"]); referenceViolation=true; } else { ((List<object>)a["_event_ids"]).Add(e["id"]); ((List<object>)a["_coverage_ids"]).Add(e["_coverage_id"]); ((List<object>)a["_feature_ids"]).Add(e["feature_id"]); } }
                        // Same BIM reference at a different station is illegal.
                        else if (previous != null) { Issue("one_reference_has_conflicting_coordinates",new[]{e}, region["id"]); referenceViolation=true; }
                        else { var a=Clone(e); a["_event_ids"]=new List<object>{e["id"]}; a["_coverage_ids"]=new List<object>{e["_coverage_id"]}; a["_feature_ids"]=new List<object>{e["feature_id"]}; active.Add(a); referenceOwners[referenceKey]=identity; }
                    }
                    // A station with any conflict, or with fewer than two distinct references,
                    // yields no chain.
                    if (referenceViolation || active.Count<2) continue;
                    // The chain key lists each reference's coordinate, identity and features, so
                    // stations seeing the same references at the same coordinates produce one
                    // chain whatever their position.
                    var chainKey = Key(active.Select(e => new object[] { e["coordinate_ft"], EventIdentity(e), Unique(List(e["_feature_ids"])) }).ToList());
                    // Keep the best scan station for each exact dimension chain,
                    // otherwise unordered feature discovery can select an inferior
                    // sample and scan clearance could depend on event order.
                    var scanClearance = active.Min(e => Intervals(e).Where(v => v[0] <= station && station <= v[1]).Max(v => Math.Min(station - v[0], v[1] - station)));
                    // A known chain is replaced only by a station with strictly more clearance;
                    // because stations ascend, equal clearance keeps the earlier, lower station,
                    // and every losing station is kept as an equivalent for later lane placement.
                    if (pending.TryGetValue(chainKey,out var existing) && (scanClearance < N(existing,"scan_clearance_ft") || (scanClearance == N(existing,"scan_clearance_ft") && station >= N(existing,"station_ft")))) { ((List<double>)existing["equivalent_scan_stations_ft"]).Add(station); continue; }
                    var activeIds = new HashSet<string>(activeAll.Select(e=>Key(e["id"])),StringComparer.Ordinal);
                    var chain = new Dictionary<string,object>{["axis_name"]=axisName,["region_id"]=region["id"],["source_scope_id"]=scope,["row_kind"]="overview_chain",
                        ["family"]=family[0],["host_id"]=family[1],["station_ft"]=station,
                        ["traverse_station_ft"]=station,["baseline_station_ft"]=station,["event_ids"]=active.Select(e=>e["id"]).ToList(),["reference_keys"]=active.Select(e=>e["reference_key"]).ToList(),
                        ["reference_owners"]=active.Select(e=>e["owner_id"]).ToList(),["coordinates_ft"]=active.Select(e=>e["coordinate_ft"]).ToList(),
                        ["feature_ids"]=Unique(active.SelectMany(e=>List(e["_feature_ids"]))),
                        ["coverage_ids"]=Strings(Unique(active.SelectMany(e=>List(e["_coverage_ids"])))).OrderBy(x=>x,StringComparer.Ordinal).ToList(),
                        ["nearby_opening"]=Equals(family[0],"nearby_opening"),["discovery"]=family[0],["span_ft"]=(double)N(active[active.Count-1],"coordinate_ft")-N(active[0],"coordinate_ft"),
                        ["scan_clearance_ft"]=scanClearance ,["native_measurement_verified"]=false,["state"]="proposal",["equivalent_scan_stations_ft"]=new List<double>{station},
                        ["original_event_trace"]=preselected.Where(e=>Active(e,station)).Select(Clone).ToList(),
                        ["suppressed_secondary_event_ids"]=secondaryFaces.Where(e=>Key(e["region_id"])==Key(region["id"])&&List(e["selected_near_event_ids"]).Any(n=>activeIds.Contains(Key(n)))).Select(e=>e["event_id"]).OrderBy(Key,StringComparer.Ordinal).ToList()};
                    // A replacing station inherits the equivalent stations gathered so far and
                    // appends itself.
                    if (existing != null) chain["equivalent_scan_stations_ft"]=Numbers(existing["equivalent_scan_stations_ft"]).Concat(new[]{station}).ToList();
                    pending[chainKey]=chain;
                }
                // Candidates are finalised in chain key order, and each ID hashes the scope, group
                // key, chain key and chosen station.
                foreach (var pair in pending.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    var candidate = pair.Value;
                    candidate["id"]=Identifier("overview:row:",new object[]{scope,group.key,pair.Key,candidate["station_ft"]});
                    // A chain of n references yields n - 1 obligations, one per adjacent pair, all
                    // built after the id is assigned.
                    candidate["adjacent_obligations"]=Enumerable.Range(0,List(candidate["event_ids"]).Count-1).Select(i=>Obligation(candidate,i,"overview_setting_out_interval")).ToList();
                    candidates.Add(candidate);
                }
            }

            // Candidates are ordered by axis (view_x first), region, station and id, which is the
            // order both selection and the architectural path see.
            candidates = candidates.OrderBy(r => Array.IndexOf(Axes,S(r,"axis_name")), Comparer<int>.Default).ThenBy(r => Key(r["region_id"]), StringComparer.Ordinal).ThenBy(r => N(r,"station_ft"), Comparer<double>.Default).ThenBy(r => S(r,"id"), StringComparer.Ordinal).ToList();
            // Delegated requirements start out covered, so rows are never chosen only to cover
            // them.
            var covered = new HashSet<string>(requirements.Values.Where(r => S(r,"planning_status") == "delegated").Select(r => S(r,"id")), StringComparer.Ordinal);
            var selected = new List<Dictionary<string,object>>(); Func<Dictionary<string,object>,bool> notCovered=r=>Strings(r["coverage_ids"]).Any(id=>!covered.Contains(id)); Func<Dictionary<string,object>,int> count=r=>Strings(r["coverage_ids"]).Count(id=>!covered.Contains(id));
            for(int ai=0; ai<2; ai++)
            {
                // The capacity is this axis's row budget; a budget of zero selects nothing.
                var rows=candidates.Where(r=>S(r,"axis_name")==Axes[ai]).ToList(); int limit=capacities[ai];
                for(int n=0;n<limit;n++)
                {
                    // Most open coverage wins, then fewer short intervals, longer span, more
                    // clearance, lower station and id; a row adding 3 open IDs beats one adding 2
                    // whatever their spans.
                    var e=rows.Where(notCovered).OrderByDescending(count).ThenBy(TinyCount).ThenByDescending(r=>N(r,"span_ft")).ThenByDescending(r=>N(r,"scan_clearance_ft")).ThenBy(r=>N(r,"station_ft")).ThenBy(r=>S(r,"id"),StringComparer.Ordinal).FirstOrDefault();
                    if (e==null) break; selected.Add(e); covered.UnionWith(Strings(e["coverage_ids"])); rows.Remove(e);
                    // A requirement can collect several selected row IDs when rows on both axes,
                    // or overlapping rows, cover it.
                    foreach (var id in Strings(e["coverage_ids"])) { var req=requirements[id]; req["planning_status"]="selected"; req["reason"]="Selected overview proposal; native reference/value and rendered layout proof remain required."; if(!req.ContainsKey("selected_row_ids")) req["selected_row_ids"]=new List<object>(); ((List<object>)req["selected_row_ids"]).Add(e["id"]); }
                }
            }
            foreach (var req in requirements.Values)
            {
                // Event IDs are deduplicated and sorted by Key once all events are attached.
                req["event_ids"] = Unique(List(req["event_ids"]));
                // Every requirement still unselected after both axes becomes an issue that points
                // at its raw events.
                if (S(req,"planning_status") == "unselected")
                {
                    var ids = new HashSet<string>(List(req["event_ids"]).Select(Key));
                    Issue("overview_feature_unselected", events.Where(e => ids.Contains(Key(Get(e,"id")))), Get(req,"region_id"), "No selected readable-budget candidate yet covers this exact overview feature.");
                }
            }
            // These inputs are not planned; each one present adds a deferral issue and is copied
            // into the result under deferred_exterior_input.
            foreach (var name in new[] { "overall_supports", "perimeter_events" })
                if (Truth(Get(plainInput, name))) Issue("explicit_exterior_input_deferred", null, null, name + " is retained but v1 emits overview chains only.");
            var hierarchy = S(plainInput,"hierarchy","chains");
            // The hierarchy is validated only after selection, so an unsupported value still
            // throws before anything is returned.
            if (hierarchy != "chains" && hierarchy != "chain_plus_overall") throw new ArgumentException("Unsupported overview hierarchy.");
            if (hierarchy == "chain_plus_overall")
            {
                var topValue=Get(plainInput,"overview_top_clearance_ft"); var spacingValue=Get(plainInput,"overview_tier_spacing_ft");
                var horizontal=selected.Where(r=>S(r,"axis_name")=="view_x").ToList();
                var extentId=Identifier("overview:extent:",new object[]{scope,hierarchy});
                // Unlike the architectural path, there are no defaults: both offsets must be given
                // and exceed the tolerance, and at least one horizontal row must be selected,
                // otherwise the extent stays an unverified requirement.
                if(horizontal.Count==0 || !Finite(topValue) || Convert.ToDouble(topValue,CultureInfo.InvariantCulture)<=ToleranceFt || !Finite(spacingValue) || Convert.ToDouble(spacingValue,CultureInfo.InvariantCulture)<=ToleranceFt) { Issue("overview_top_hierarchy_unverified",null,null,"Top hierarchy needs a selected native-bound horizontal traverse and positive explicit clearance/spacing."); requirements[extentId]=new Dictionary<string,object>{["id"]=extentId,["kind"]="overview_displayed_setting_out_extent",["state"]="unverified",["planning_status"]="unverified",["event_ids"]=Array.Empty<object>(),["feature_ids"]=Array.Empty<object>(),["source_scope_id"]=scope,["reason"]="Top hierarchy needs a selected native-bound horizontal traverse and positive explicit clearance/spacing.",["native_measurement_verified"]=false}; }
                else
                {
                    // The source is the longest selected horizontal row, then the one with the
                    // most coverage IDs, then the highest station, then id.
                    var source=horizontal.OrderByDescending(r=>N(r,"span_ft")).ThenByDescending(r=>List(r["coverage_ids"]).Count).ThenByDescending(r=>N(r,"traverse_station_ft")).ThenBy(r=>S(r,"id"),StringComparer.Ordinal).First();
                    var top=Clone(source); top["source_candidate_id"]=source["id"]; top["hierarchy_role"]="top_change_chain";
                    top["extent_basis"]="selected_visible_traverse_supports";
                    // The top chain is moved beyond the upper y bound, so with a bound of 40 and a
                    // top clearance of 1 its baseline is 41, while its references stay unchanged.
                    top["baseline_station_ft"]=bounds[3]+Convert.ToDouble(topValue,CultureInfo.InvariantCulture);
                    top["layout_state"]="unverified_native_witness_and_rendered_layout_required";
                    top["id"]=Identifier("overview:top-chain:",new object[]{source["id"],top["baseline_station_ft"]});
                    // Obligation IDs are renamed to follow the new row id; their kind and values
                    // come unchanged from the source.
                    var inner=Rows(top["adjacent_obligations"]); for(int rowIndex=0;rowIndex<inner.Count;rowIndex++) inner[rowIndex]["id"]=S(top,"id")+":adjacent:"+rowIndex; top["adjacent_obligations"]=inner;
                    // The top chain replaces its source in place, and requirement row references
                    // are remapped so that they point at the row actually emitted.
                    selected=selected.Select(r=>object.Equals(r["id"],source["id"])?top:r).ToList();
                    foreach(var req in requirements.Values) if(List(Get(req,"selected_row_ids")).Contains(source["id"])) req["selected_row_ids"]=List(req["selected_row_ids"]).Select(id=>object.Equals(id,source["id"])?top["id"]:id).ToList();
                    // The overall row sits spacing beyond the top chain and spans only the
                    // source's first and last references, so coordinates [0, 4, 10] give one
                    // obligation of 10; it covers only the extent requirement.
                    var gross=Clone(top); gross["row_kind"]="overview_overall"; gross["hierarchy_role"]="top_extent"; gross["baseline_station_ft"]=(double)N(top,"baseline_station_ft")+Convert.ToDouble(spacingValue,CultureInfo.InvariantCulture); Endpoints(gross,source); gross["coverage_ids"]=new[]{extentId}; gross["linked_chain_id"]=top["id"];
                    gross["id"]=Identifier("overview:top-extent:",new object[]{top["id"],gross["baseline_station_ft"],gross["reference_keys"]});
                    var endpointIds = new HashSet<string>(List(gross["event_ids"]).Select(Key), StringComparer.Ordinal);
                    // Feature IDs are taken from the raw events of the two endpoints, falling back
                    // to their event ids.
                    var raw=Unique(events.Where(e=>endpointIds.Contains(Key(Get(e,"id")))).Select(e=>Get(e,"feature_id",Get(e,"id")))); gross["feature_ids"]=raw;
                    gross["adjacent_obligations"]=new[]{Obligation(gross,0,"overview_displayed_setting_out_extent")}; selected.Add(gross);
                    requirements[extentId]=new Dictionary<string,object>{["id"]=extentId,["kind"]="overview_displayed_setting_out_extent",["state"]="unverified",["planning_status"]="selected",["event_ids"]=Copy(gross["event_ids"]),["feature_ids"]=raw,["source_scope_id"]=scope,["axis_name"]="view_x",["region_id"]=gross["region_id"],
                        ["reference_keys"]=Copy(gross["reference_keys"]),["selected_row_ids"]=new object[]{gross["id"]},["native_measurement_verified"]=false,["reason"]="Exact selected-traverse endpoint extent; native probing and exterior baseline layout remain unverified."};
                }
            }
            // Rebuilding the dictionary in ID order fixes the order of semantic_requirements in
            // the output.
            requirements=requirements.Values.OrderBy(r=>S(r,"id"),StringComparer.Ordinal).ToList().ToDictionary(r=>S(r,"id"),r=>r,StringComparer.Ordinal);
            var stats=Statistics(selected,requirements.Values.ToList()); stats["raw_event_count"]=events.Count; stats["scan_count"]=scans; stats["candidate_count"]=candidates.Count; stats["delegated_requirement_count"]=requirements.Values.Count(r=>S(r,"planning_status")=="delegated");
            // Every result reports native measurement, overview completion and detailed drawing
            // completion as false.
            return new Dictionary<string,object>{["candidates"]=candidates,["selected"]=selected,["semantic_requirements"]=requirements.Values.ToList(),["issues"]=issues.OrderBy(Key,StringComparer.Ordinal).ToList(),["raw_event_trace"]=events,["secondary_face_trace"]=secondaryFaces,["deferred_exterior_input"]=new[]{"overall_supports","perimeter_events"}.Where(n=>Truth(Get(plainInput,n))).ToDictionary(n=>n,n=>Copy(plainInput[n])),["statistics"]=stats,["scope"]="Additional view-visible single-face setting-out overview; existing detail, Room clear and facade obligations remain separate.",["native_measurement_verified"]=false,["overview_native_complete"]=false,["detailed_drawing_complete"]=false};
        }
    }
}
