/*
 * Turns element bounding-box records into normalized dictionaries, fills a capped working set from
 * per-discipline queues, and audits records for 3D clashes. Audit normalizes any record that lacks
 * a clearance margin and buckets the boxes into a voxel grid. It then tests candidate pairs and
 * sorts them into duplicate, MEP-versus-structure, MEP-versus-architecture or clearance findings.
 * The result holds counts, sorted element id sets, severity-ordered findings and a 0–100 health
 * score. TransformBox and WorldAxisAabb map local boxes to world axis-aligned boxes and are not
 * used by the audit.
 */
using Veltavex.Shared.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// EnterpriseSpatialClashRules — the normalize/balance/audit kernel for the
// 3D spatial-clash (BIM collision) intelligence module.
//
// Pure logic on normalized element DICTIONARIES — no Document / Element reads.
namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>Spatial-clash rule kernel.</summary>
    public static class EnterpriseSpatialClashRules
    {
        // ---------------------------------------------- dictionary conventions

        /// <summary>Dictionary lookup — fallback null unless provided.</summary>
        private static object G(IDictionary<string, object> r, string k,
            object fallback = null)
        {
            // Only a missing key yields the fallback; a key stored with a null value returns null,
            // which the converters below treat as zero or empty.
            return r.TryGetValue(k, out object v) ? v : fallback;
        }

        private static double N(object v)
        {
            // A non-numeric string throws here rather than returning zero, which is why Normalize
            // wraps the margin conversion in a try block.
            return v == null ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        private static long I(object v)
        {
            try
            {
                // Doubles are truncated toward zero by the cast (7.9 becomes 7, -7.9 becomes -7);
                // other values go through Convert, and anything unconvertible, such as the string
                // "3.7", yields 0.
                return v is double d ? (long)d
                    : Convert.ToInt64(v ?? 0, CultureInfo.InvariantCulture);
            }
            catch { return 0L; }
        }

        private static double[] Point(object value, double[] fallback)
        {
            try
            {
                // Any enumerable with at least three convertible items works and extra items are
                // ignored; a non-enumerable value, fewer than three items or a non-numeric item
                // all drop to the fallback through the catch.
                var seq = ((System.Collections.IEnumerable)value).Cast<object>().ToArray();
                return new[] { N(seq[0]), N(seq[1]), N(seq[2]) };
            }
            catch { return fallback; }
        }

        private static string S(object value, string fallback = "")
        {
            string t = value == null ? "" : PyText.Str(value);
            // An empty string takes the fallback before trimming, but a whitespace-only string is
            // trimmed to empty after the check, so it does not get the fallback.
            return (t.Length == 0 ? fallback : t).Trim();
        }

        // ------------------------------------------------- normalize (enterprise)

        public static Dictionary<string, object> Normalize(IDictionary<string, object> r)
        {
            var mn = Point(G(r, "min_pt", new[] { 0.0, 0.0, 0.0 }), new[] { 0.0, 0.0, 0.0 });
            // When max_pt is unreadable, the box defaults to one foot beyond min on every axis, so
            // a record with only a minimum still gets a unit cube.
            var mx = Point(
                G(r, "max_pt", new[] { 1.0, 1.0, 1.0 }),
                mn.Select(x => x + 1.0).ToArray()
            );
            double clearanceMargin;
            // A negative margin is clamped to zero and a non-numeric one becomes zero, so later
            // code can treat any margin as a non-negative inflation distance.
            try { clearanceMargin = Math.Max(0.0, N(G(r, "clearance_margin_ft"))); }
            catch { clearanceMargin = 0.0; }

            // Min and max are reordered per axis, so swapped corners still give a valid box: min
            // (2,5,0) with max (4,1,3) becomes min (2,1,0) and max (4,5,3).
            return new Dictionary<string, object>
            {
                ["element_id"] = I(G(r, "element_id")),
                ["name"] = S(G(r, "name")),
                ["category_name"] = S(G(r, "category_name")),
                ["discipline"] = S(G(r, "discipline"), "Architecture"),
                ["min_pt"] = mn.Select((x, i) => PyText.Round(Math.Min(x, mx[i]), 4)).ToArray(),
                ["max_pt"] = mn.Select((x, i) => PyText.Round(Math.Max(x, mx[i]), 4)).ToArray(),
                ["clearance_margin_ft"] = PyText.Round(clearanceMargin, 4),
            };
        }

        /// <summary>Affine-transform an axis-aligned bounding box with 12 coefficients.
        /// coefficients is {origin xyz, x-axis xyz, y-axis xyz, z-axis xyz} or null for identity.</summary>
        public static double[][] TransformBox(double[] min, double[] max,
            double[] coefficients)
        {
            // Copies are returned even for identity, so callers can change the result without
            // touching their inputs.
            if (coefficients == null)
                return new[] { min.ToArray(), max.ToArray() };

            var newMin = new double[3];
            var newMax = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // Each world coordinate is origin[i] plus one term per local axis, and each term
                // depends on only one local coordinate. Its extreme therefore lies at that axis's
                // min or max, so summing per-term minima and maxima bounds all eight corners. For
                // example, a coefficient of -1 on local x in [1,3] gives terms -1 and -3, adding
                // -3 to the minimum and -1 to the maximum.
                double a = coefficients[3 + i] * min[0],
                       b = coefficients[3 + i] * max[0];
                double c = coefficients[6 + i] * min[1],
                       d = coefficients[6 + i] * max[1];
                double e = coefficients[9 + i] * min[2],
                       f = coefficients[9 + i] * max[2];
                newMin[i] = coefficients[i] + Math.Min(a, b) + Math.Min(c, d) + Math.Min(e, f);
                newMax[i] = coefficients[i] + Math.Max(a, b) + Math.Max(c, d) + Math.Max(e, f);
            }
            return new[] { newMin, newMax };
        }

        /// <summary>World axis-aligned box around the eight transformed corners of a local box.</summary>
        public static (Autodesk.Revit.DB.XYZ Min, Autodesk.Revit.DB.XYZ Max) WorldAxisAabb<T>(Autodesk.Revit.DB.XYZ min, Autodesk.Revit.DB.XYZ max, T transform,
            Func<Autodesk.Revit.DB.XYZ, T, Autodesk.Revit.DB.XYZ> apply)
        {
            // Nested SelectMany builds all eight corner combinations of x, y and z, and apply maps
            // each corner with the caller's transform. The per-component min and max of the mapped
            // corners then bound the rotated box, whatever type T the transform is.
            var corners = new[] { min.X, max.X }.SelectMany(x => new[] { min.Y, max.Y }.SelectMany(y => new[] { min.Z, max.Z }
                .Select(z => apply(new Autodesk.Revit.DB.XYZ(x, y, z), transform)))).ToList();
            return (new Autodesk.Revit.DB.XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                new Autodesk.Revit.DB.XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
        }

        // -------------------------------------------------- balance an input queue

        /// <summary>A local queue for one discipline. Pop() returns null when
        /// empty.</summary>
        public sealed class Queue
        {
            /// <summary>
            /// Supplied by the caller; Balance treats a null return as the end of that queue and
            /// never calls it again in the same loop.
            /// </summary>
            private readonly Func<Dictionary<string, object>> _pop;

            public string Discipline { get; }

            public Queue(string discipline, Func<Dictionary<string, object>> pop)
            {
                Discipline = discipline;
                _pop = pop;
            }

            public Dictionary<string, object> Pop() => _pop();
        }

        /// <summary>
        /// Drain LOCAL per-discipline queues so no single one dominates the
        /// working set. A null or non-positive cap drains every queue entirely.
        /// </summary>
        public static List<Dictionary<string, object>> Balance(
            IReadOnlyList<Queue> queues,
            int? maxElements = 1500,
            List<Dictionary<string, object>> destination = null)
        {
            var balanced = destination ?? new List<Dictionary<string, object>>();
            // Items already in a supplied destination list count toward the cap, because every
            // check below compares balanced.Count against cap.
            int cap = maxElements ?? 0;

            if (cap <= 0)
            {
                // With no cap, queues are drained fully in list order and the discipline ordering
                // below is not applied.
                foreach (var q in queues)
                {
                    Dictionary<string, object> r;
                    while ((r = q.Pop()) != null) balanced.Add(r);
                }
                return balanced;
            }

            // This fixed order decides which discipline is served first. Queues whose discipline
            // is not listed get no quota and can only contribute during the round-robin back-fill.
            var order = new List<string> { "Architecture", "Structure", "Mechanical", "Plumbing", "Electrical" };
            var active = order.Where(d => queues.Any(q => q.Discipline == d)).ToList();
            int remaining = cap;
            // a counts the disciplines still to be served, so each one's take is the remaining
            // capacity split evenly among them. With cap 1500 and three active disciplines, the
            // first takes 500; if it yields only 200, the second is offered 1300/2 = 650.
            for (int a = active.Count; a > 0; a--)
            {
                if (balanced.Count >= cap) break;

                var discipline = active[active.Count - a];
                var inDiscipline = queues.Where(q => q.Discipline == discipline).ToList();
                // The floor of 1 keeps a discipline from getting a zero quota when remaining is
                // smaller than a.
                int take = Math.Max(1, Math.Min(cap - balanced.Count, remaining / Math.Max(1, a)));
                int added = 0;

                for (int i = 0; i < inDiscipline.Count; i++)
                {
                    if (balanced.Count >= cap) break;
                    if (added >= take) break;

                    int left = inDiscipline.Count - i;
                    // The unfilled part of the discipline's take is split across its remaining
                    // queues, so a queue that runs dry pushes its share onto later ones. For a
                    // take of 500 over three queues this gives 166, then 167, then 167.
                    int perQuota = Math.Max(1, (take - added) / Math.Max(1, left));

                    for (int j = 0; j < perQuota && balanced.Count < cap; j++)
                    {
                        var r = inDiscipline[i].Pop();
                        if (r == null) break;
                        balanced.Add(r);
                        added++;
                    }
                }
                // Recomputed from the actual count, so shortfalls in earlier disciplines flow to
                // later ones.
                remaining = Math.Max(0, cap - balanced.Count);
            }

            // Back-fill spare capacity round-robin.
            while (balanced.Count < cap)
            {
                // Each pass takes at most one item per queue, and the loop stops when a full pass
                // yields nothing, so it ends even if all queues run dry before the cap.
                bool progressed = false;
                foreach (var q in queues)
                {
                    if (balanced.Count >= cap) break;
                    var r = q.Pop();
                    if (r != null) { balanced.Add(r); progressed = true; }
                }
                if (!progressed) break;
            }
            return balanced;
        }

        // --------------------------------------------------------- active audit

        private static double Volume(double[] amin, double[] amax,
            double[] bmin, double[] bmax)
        {
            // Each axis overlap is the smaller max minus the larger min. Touching or separated
            // boxes give zero or less and return 0.0 at once, so only a strict overlap on all
            // three axes has volume.
            double ox = Math.Min(amax[0], bmax[0]) - Math.Max(amin[0], bmin[0]);
            if (ox <= 0.0) return 0.0;
            double oy = Math.Min(amax[1], bmax[1]) - Math.Max(amin[1], bmin[1]);
            if (oy <= 0.0) return 0.0;
            double oz = Math.Min(amax[2], bmax[2]) - Math.Max(amin[2], bmin[2]);
            if (oz <= 0.0) return 0.0;
            return PyText.Round(ox * oy * oz, 4);
        }

        private static bool Identical(double[] amin, double[] amax,
            double[] bmin, double[] bmax)
        {
            // Both corners must match within 0.05 on every axis, so two boxes of equal size offset
            // by 0.06 on one axis are not identical.
            return Enumerable.Range(0, 3).All(i =>
                Math.Abs(amin[i] - bmin[i]) <= 0.05 && Math.Abs(amax[i] - bmax[i]) <= 0.05);
        }

        /// <summary>
        /// Run a deterministic voxel-grid 3D collision audit over normalized
        /// element records.
        /// </summary>
        public static Dictionary<string, object> Audit(
            IEnumerable<IDictionary<string, object>> records,
            double minHardVolume = 0.05,
            double? cellSizeFt = null)
        {
            // A record that already has clearance_margin_ft is copied unchanged and taken as
            // normalized; any other record goes through Normalize first.
            var items = (records ?? Array.Empty<IDictionary<string, object>>())
                .Select(r => r.ContainsKey("clearance_margin_ft")
                    ? new Dictionary<string, object>(r)
                    : Normalize(r)).ToList();

            int n = items.Count;
            // Unreadable points fall back to the origin here, so a broken record becomes a
            // zero-size box at the origin instead of throwing.
            double[][] mins = items.Select(r => Point(G(r, "min_pt"), new[] { 0.0, 0.0, 0.0 })).ToArray();
            double[][] maxs = items.Select(r => Point(G(r, "max_pt"), new[] { 0.0, 0.0, 0.0 })).ToArray();
            double[] margins = items.Select(r => N(G(r, "clearance_margin_ft"))).ToArray();

            double cell = 16.0;
            // A positive forced size wins. Otherwise the size comes from the sampled data, and an
            // empty input keeps 16.0.
            if (cellSizeFt is double forced && forced > 0)
                cell = forced;
            else if (n > 0)
            {
                var samples = new List<double>();
                // The stride n/64 samples about 64 elements however large n is, and every element
                // is used when n is below 128.
                for (int i = 0; i < n; i += Math.Max(1, n / 64))
                {
                    double longest = Enumerable.Range(0, 3)
                        .Max(axis => maxs[i][axis] - mins[i][axis]);
                    samples.Add(longest + 2.0 * margins[i]);
                }
                samples.Sort();
                double median = samples[samples.Count / 2];
                // The cell is 1.25 times the median inflated extent, clamped to 8–64 ft. A median
                // of 10 gives 12.5, while a median of 3 gives 3.75, raised to 8.
                cell = Math.Max(8.0, Math.Min(64.0, PyText.Round(median * 1.25, 2)));
            }

            double inverse = 1.0 / cell;
            var grid = new Dictionary<(int, int, int), List<int>>();
            var overflow = new List<int>();
            var bands = new Dictionary<int, List<int>>();

            void Cells(int i)
            {
                // Cell ranges cover the box inflated by its own margin, so nearby elements that
                // could intrude into a clearance zone share cells.
                int[] lo = mins[i].Select(v => (int)Math.Floor((v - margins[i]) * inverse)).ToArray();
                int[] hi = maxs[i].Select(v => (int)Math.Floor((v + margins[i]) * inverse)).ToArray();
                // Every element is listed in each z layer it spans, including the large ones that
                // skip the grid below; the overflow pass relies on these bands.
                for (int z = lo[2]; z <= hi[2]; z++)
                {
                    if (!bands.TryGetValue(z, out var band))
                        bands[z] = band = new List<int>();
                    band.Add(i);
                }
                long span = (long)(hi[0] - lo[0] + 1) * (hi[1] - lo[1] + 1) * (hi[2] - lo[2] + 1);
                // Elements covering more than 64 cells stay out of the grid to avoid filling many
                // buckets. For example, a 4×4×5 span of 80 cells goes to overflow.
                if (span > 64L)
                {
                    overflow.Add(i);
                    return;
                }
                for (int x = lo[0]; x <= hi[0]; x++)
                    for (int y = lo[1]; y <= hi[1]; y++)
                        for (int z = lo[2]; z <= hi[2]; z++)
                        {
                            var k = (x, y, z);
                            if (!grid.TryGetValue(k, out var bucket))
                                grid[k] = bucket = new List<int>();
                            bucket.Add(i);
                        }
            }

            for (int i = 0; i < n; i++) Cells(i);

            var seen = new HashSet<long>();
            var candidates = new List<(int, int)>();

            void Pair(int a, int b)
            {
                // The larger of the two margins pads the separation test, so a pair is a candidate
                // if either element's clearance zone could reach the other.
                double combined = Math.Max(margins[a], margins[b]);
                for (int axis = 0; axis < 3; axis++)
                {
                    // The tests use >=, so boxes separated by exactly the padding are rejected on
                    // that axis.
                    if (mins[b][axis] >= maxs[a][axis] + combined) return;
                    if (mins[a][axis] - combined >= maxs[b][axis]) return;
                }
                if (a > b) { int t = a; a = b; b = t; }
                // With a < b < n, a*n + b is unique per pair, so a pair found in several shared
                // cells or in both passes is kept once.
                long key = (long)a * n + b;
                if (seen.Add(key))
                    candidates.Add((a, b));
            }

            foreach (var bucket in grid.Values)
                for (int i = 0; i < bucket.Count - 1; i++)
                    for (int j = i + 1; j < bucket.Count; j++)
                        Pair(bucket[i], bucket[j]);

            // Overflow elements are tested against every element sharing any z layer, including
            // other overflow elements and grid members, which covers pairs the grid misses.
            foreach (int idx in overflow)
            {
                int[] lo = mins[idx].Select(v => (int)Math.Floor((v - margins[idx]) * inverse)).ToArray();
                int[] hi = maxs[idx].Select(v => (int)Math.Floor((v + margins[idx]) * inverse)).ToArray();
                for (int z = lo[2]; z <= hi[2]; z++)
                {
                    if (!bands.TryGetValue(z, out var band)) continue;
                    foreach (int other in band)
                        if (other != idx) Pair(idx, other);
                }
            }

            var findings = new List<Dictionary<string, object>>();
            var duplicates = new HashSet<long>();
            var structureClash = new HashSet<long>();
            var archClash = new HashSet<long>();
            var clearance = new HashSet<long>();

            var disciplines = new Dictionary<string, int>(StringComparer.Ordinal);
            // The lower-cased discipline is matched against the MEP tokens and against "structure"
            // and "architecture", so matching ignores case while discipline_counts keeps the
            // original spelling.
            var familyToken = new string[n];
            var mepTokens = new HashSet<string> {
                "mep", "mechanical", "hvac", "plumbing", "piping",
                "electrical", "fire_protection",
            };
            for (int i = 0; i < n; i++)
            {
                string disc = S(G(items[i], "discipline"), "Architecture");
                disciplines.TryGetValue(disc, out int current);
                disciplines[disc] = current + 1;
                familyToken[i] = disc.ToLowerInvariant();
            }

            // measure names the key that holds value. ids collects element ids rather than
            // findings, so an element in several findings of one kind is counted once in that
            // kind's total.
            void Finding(string issue, string severity, int a, int b,
                string measure, double value, string description,
                string recommendation, HashSet<long> ids)
            {
                long idA = I(G(items[a], "element_id")),
                     idB = I(G(items[b], "element_id"));
                ids.Add(idA); ids.Add(idB);
                findings.Add(new Dictionary<string, object>
                {
                    ["issue_type"] = issue,
                    ["severity"] = severity,
                    ["element_id"] = idA,
                    ["secondary_element_id"] = idB,
                    ["element_ids"] = new List<long> { idA, idB },
                    [measure] = value,
                    ["description"] = description,
                    ["recommendation"] = recommendation,
                });
            }

            foreach (var pair in candidates)
            {
                int a = pair.Item1, b = pair.Item2;
                long idA = I(G(items[a], "element_id")),
                     idB = I(G(items[b], "element_id"));
                string catA = S(G(items[a], "category_name")),
                       catB = S(G(items[b], "category_name"));
                string fa = familyToken[a], fb = familyToken[b];

                double volume = Volume(mins[a], maxs[a], mins[b], maxs[b]);
                string volumeText = PyText.Str(volume);

                // Duplicates are checked first and end the pair with continue, so two co-located
                // boxes in one category are never also reported as a clash.
                if (volume > 0.0 && catA.Length > 0 && catA == catB
                    && Identical(mins[a], maxs[a], mins[b], maxs[b]))
                {
                    Finding(
                        "DUPLICATE_IDENTICAL_ELEMENT_OVERLAP", "critical", a, b,
                        "intersection_volume_cuft", volume,
                        "Elements #" + idA + " and #" + idB + " in '" + catA + "' occupy "
                            + "nearly identical 3D bounding boxes (" + volumeText
                            + " cuft).",
                        "Delete duplicate co-located model instance to prevent double "
                            + "counting in QTO.",
                        duplicates);
                    continue;
                }

                // Only overlaps of at least minHardVolume can be hard clashes. Smaller overlaps,
                // and overlaps between non-MEP disciplines, fall through to the clearance check,
                // which needs zero volume, so they produce no finding.
                if (volume >= minHardVolume)
                {
                    bool aMep = mepTokens.Contains(fa), bMep = mepTokens.Contains(fb);
                    if ((aMep && fb == "structure") || (bMep && fa == "structure"))
                    {
                        Finding(
                            "MEP_VS_STRUCTURE_HARD_CLASH", "critical", a, b,
                            "intersection_volume_cuft", volume,
                            "MEP vs Structure hard bounding-box clash between #" + idA
                                + " and #" + idB + " (" + volumeText + " cuft).",
                            "Reroute MEP service around structural framing/column or "
                                + "coordinate an approved sleeve.",
                            structureClash);
                        continue;
                    }
                    if ((aMep && fb == "architecture") || (bMep && fa == "architecture"))
                    {
                        Finding(
                            "MEP_VS_ARCHITECTURE_CLASH", "high", a, b,
                            "intersection_volume_cuft", volume,
                            "MEP vs Architecture interference between #" + idA + " and #" + idB
                                + " (" + volumeText + " cuft).",
                            "Provide a coordinated wall/slab penetration opening or adjust "
                                + "service elevation.",
                            archClash);
                        continue;
                    }
                }

                // Maintenance clearance-zone intrusion (the box overlaps the
                // *inflated* box of the first element).
                double margin = Math.Max(margins[a], margins[b]);
                // Clearance applies only when the boxes do not overlap. Only the lower-index
                // element's box is inflated, so the intrusion is always reported against idA.
                if (volume == 0.0 && margin > 0.0)
                {
                    var inflA = mins[a].Select(x => x - margin).ToArray();
                    var inflB = maxs[a].Select(x => x + margin).ToArray();
                    double zone = Volume(inflA, inflB, mins[b], maxs[b]);
                    if (zone > 0.0)
                        Finding(
                            "CLEARANCE_ZONE_INTRUSION", "medium", a, b,
                            "clearance_overlap_cuft", zone,
                            "Element #" + idB + " intrudes into the "
                                + PyText.Str(margin)
                                + " ft maintenance/access clearance zone of #" + idA + ".",
                            "Relocate adjacent element outside the required equipment "
                                + "maintenance clearance envelope.",
                            clearance);
                }
            }

            static int Rank(string s) =>
                s == "critical" ? 0 : s == "high" ? 1 : 2;

            // Deterministic order — severity, then element IDs.
            findings = findings.OrderBy(r => Rank(r["severity"] as string))
                .ThenBy(r => I(r["element_id"]))
                .ThenBy(r => I(r["secondary_element_id"])).ToList();

            // Penalties are 16 per critical, 9 per high and 4 per medium finding.
            double penalty = findings.Sum(r =>
                r["severity"] as string == "critical" ? 16 : r["severity"] as string == "high" ? 9 : 4);
            // The penalty is divided by a quarter of the element count, floored at 1. With 40
            // elements, two critical and one medium finding give 36/10 = 3.6, a score of 96.4,
            // grade A.
            double score = PyText.Round(
                Math.Max(0.0, 100.0 - penalty / Math.Max(1.0, n / 4.0)), 1);

            // voxel_cell_count counts only occupied grid cells, so elements sent to overflow do
            // not add to it.
            return new Dictionary<string, object>
            {
                ["total_indexed_elements"] = n,
                ["voxel_cell_size_ft"] = cell,
                ["voxel_cell_count"] = grid.Count,
                ["discipline_counts"] = disciplines,
                ["finding_count"] = findings.Count,
                ["duplicate_overlap_count"] = duplicates.Count,
                ["mep_structure_clash_count"] = structureClash.Count,
                ["mep_arch_clash_count"] = archClash.Count,
                ["clearance_intrusion_count"] = clearance.Count,
                ["duplicate_overlap_ids"] = duplicates.OrderBy(x => x).ToList(),
                ["mep_structure_clash_ids"] = structureClash.OrderBy(x => x).ToList(),
                ["mep_arch_clash_ids"] = archClash.OrderBy(x => x).ToList(),
                ["clearance_intrusion_ids"] = clearance.OrderBy(x => x).ToList(),
                ["health_score"] = score,
                ["grade"] = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : "D",
                ["status"] = score >= 90 ? "healthy" : score >= 75 ? "good"
                    : score >= 60 ? "needs_attention" : "critical",
                ["findings"] = findings,
            };
        }
    }
}
