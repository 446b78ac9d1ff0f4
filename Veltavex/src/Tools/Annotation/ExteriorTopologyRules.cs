/*
 * Splits 2-D wall segments wherever they cross or overlap collinearly, snaps the pieces into a
 * planar graph of shared nodes, traces that graph's faces, and reports for each wall whether it
 * lies on the unbounded outside of a closed boundary. All geometry is built once in the
 * constructor. A bounding-box sweep collects cut parameters, Node merges points within Tolerance,
 * half-edges are walked into faces, and each connected component gets bounded faces and at most
 * one outside face. Classify and Component only read these maps afterwards. The static summary
 * builds its own instance and totals wall lengths by classification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation;

/// <summary>
/// Reconstructs closed wall boundaries and classifies hosted walls relative to their unique exterior face.
/// </summary>
public sealed class ExteriorTopologyRules
{
    /// <summary>
    /// Used three ways: as a snapping distance for nodes, divided by a wall's length as slack in
    /// parameter units, and squared as the smallest area that counts as nonzero.
    /// </summary>
    public const double Tolerance = 1e-7;
    /// <summary>
    /// Invoked once per iteration of each constructor loop and defaults to a no-op. Any exception
    /// it throws escapes the constructor.
    /// </summary>
    private readonly Action _checkpoint;
    /// <summary>
    /// Counts box pairs that overlap on both axes and so reach the exact segment test.
    /// </summary>
    public int PairTests { get; private set; }
    /// <summary>
    /// When set, an entry for an id is returned by Classify as a copied dictionary before any
    /// topology check.
    /// </summary>
    public Dictionary<long, Dictionary<string, object>>? PhysicalClassifications { get; set; }
    /// <summary>
    /// Each record must supply "id", "start" and "end". The endpoints are enumerables whose first
    /// two values are read as x and y.
    /// </summary>
    public ExteriorTopologyRules(IEnumerable<IDictionary<string, object>> records, Action? checkpoint = null)
    {
        _checkpoint = checkpoint ?? (() => { });
        foreach (var record in records)
        {
            if (_records.ContainsKey(Id(record))) throw new ArgumentException("Exterior topology contains duplicate wall identities.");
            _records[Id(record)] = record;
        }
        var parameters = new Dictionary<long, List<double>>();
        var lengths = new Dictionary<long, double>();
        var vectors = new Dictionary<long, double[]>();
        var boxes = new Dictionary<long, double[]>();
        var intersections = new List<(long First, long Second)>();
        foreach (var item in _records) { _checkpoint();
            var start = Vector(item.Value["start"]); var end = Vector(item.Value["end"]);
            // Every element is checked, including any beyond the two that the geometry uses.
            if (start.Concat(end).Any(x => double.IsNaN(x) || double.IsInfinity(x))) throw new ArgumentException("Exterior topology requires finite wall endpoints.");
            var vector = Sub(end, start); var length = Math.Sqrt(Dot(vector, vector));
            if (length <= Tolerance) throw new ArgumentException("Exterior topology requires nonzero wall segments.");
            vectors[item.Key] = vector; lengths[item.Key] = length;
            boxes[item.Key] = Bounds(new[] { start, end });
            // Each wall keeps cut positions as parameters along start→end, seeded with both
            // endpoints.
            parameters[item.Key] = new List<double> { 0, 1 };
        }
        // Sweep wall bounding boxes along the x axis.
        var active = new List<long>();
        // Boxes are [minX, minY, maxX, maxY], visited in ascending minX with id as tiebreak so the
        // order is deterministic. `active` holds earlier boxes that may still reach the current
        // one.
        foreach (var first in boxes.Keys.OrderBy(k => boxes[k][0]).ThenBy(k => k)) { _checkpoint();
            var firstBox = boxes[first]; var retained = new List<long>();
            foreach (var second in active)
            { _checkpoint();
                var secondBox = boxes[second];
                // Later boxes never start to the left of this one, so a box ending before firstBox
                // begins can be dropped for good.
                if (secondBox[2] + Tolerance < firstBox[0]) continue;
                retained.Add(second);
                // A pair disjoint in y is skipped, but the earlier box stays active for later
                // walls.
                if (secondBox[3] + Tolerance < firstBox[1] || firstBox[3] + Tolerance < secondBox[1]) continue;
            PairTests++;
            var a = vectors[first]; var b = vectors[second]; var zero = Vector(_records[first]["start"]); var other = Vector(_records[second]["start"]);
            var delta = Sub(other, zero); var denominator = Cross(a, b);
            // The cross product equals |a||b|·sinθ, so this treats walls as crossing when sinθ
            // exceeds 1e-10.
            if (Math.Abs(denominator) > 1e-10 * lengths[first] * lengths[second])
            { var t = Cross(delta, b) / denominator; var u = Cross(delta, a) / denominator;
                // Solving zero + t·a = other + u·b gives t and u. Dividing Tolerance by length
                // turns a distance into parameter slack: a 10-unit wall accepts t down to −1e-8.
                if (-Tolerance / lengths[first] <= t && t <= 1 + Tolerance / lengths[first] && -Tolerance / lengths[second] <= u && u <= 1 + Tolerance / lengths[second]) { parameters[first].Add(Clamp(t)); parameters[second].Add(Clamp(u)); }
            }
            else if (Math.Abs(Cross(delta, a)) / lengths[first] <= Tolerance)
            { var projections = new[] { "start", "end" }.Select(key => Dot(Sub(Vector(_records[second][key]), zero), a) / Dot(a, a)).ToArray();
                var low = Math.Max(0, projections.Min()); var high = Math.Min(1, projections.Max());
                // A shared run longer than Tolerance marks both walls as invalid hosts, and
                // Classify then answers "unknown" for them.
                if ((high - low) * lengths[first] > Tolerance) { _invalidHosts.Add(first); _invalidHosts.Add(second); }
                // Touching counts as well as overlapping. Both ends of the shared range become
                // cuts on both walls, and the pair is kept for propagation.
                if (high + Tolerance / lengths[first] >= low)
                { intersections.Add((first, second));
                    foreach (var value in new[] { low, high })
                    { var t = Clamp(value); var u = Dot(Sub(Point(zero, a, t), other), b) / Dot(b, b); parameters[first].Add(t); parameters[second].Add(Clamp(u)); }
                }
            }
            }
            // The current box always joins the active list for later walls.
            retained.Add(first);
            active = retained;
        }
        // Overlapping collinear walls also cut each other. Apply the same
        // parameters symmetrically before snapping.
        foreach (var pair in intersections)
        { _checkpoint();
            // For each collinear pair, every cut on one wall is projected onto the other. This
            // keeps the two walls' subdivisions aligned, so their pieces snap to the same nodes.
            // Snapshots are taken first so that values added in this pass are not re-projected.
            var first = Vector(_records[pair.First]["start"]); var second = Vector(_records[pair.Second]["start"]);
            var avector = vectors[pair.First]; var bvector = vectors[pair.Second];
            var firstValues = parameters[pair.First].ToList(); var secondValues = parameters[pair.Second].ToList();
            foreach (var t in firstValues) { var u = Dot(Sub(Point(first, avector, t), second), bvector) / Dot(bvector, bvector); if (-Tolerance / lengths[pair.Second] <= u && u <= 1 + Tolerance / lengths[pair.Second]) parameters[pair.Second].Add(Clamp(u)); }
            foreach (var u in secondValues) { var t = Dot(Sub(Point(second, bvector, u), first), avector) / Dot(avector, avector); if (-Tolerance / lengths[pair.First] <= t && t <= 1 + Tolerance / lengths[pair.First]) parameters[pair.First].Add(Clamp(t)); }
        }
        // Visiting walls in id order makes node numbering deterministic. Each wall's sorted cuts
        // become a chain of directed edges running from start toward end.
        foreach (var record in _records.Keys.OrderBy(k => k)) { _checkpoint();
            var start = Vector(_records[record]["start"]); var vector = vectors[record];
            var raw = new List<int>();
            foreach (var parameter in parameters[record].OrderBy(v => v))
            { var node = Node(Point(start, vector, parameter)); if (raw.Count == 0 || raw[^1] != node) raw.Add(node); }
            var edges = new List<(int Start, int End)>();
            for (var index = 0; index < raw.Count - 1; index++) edges.Add((raw[index], raw[index + 1]));
            _hostEdges[record] = edges;
            foreach (var edge in edges)
            { var undirected = (Math.Min(edge.Start, edge.End), Math.Max(edge.Start, edge.End)); if (!_edges.TryGetValue(undirected, out var hosts)) _edges[undirected] = hosts = new(); hosts.Add(record);
                if (!_adjacency.TryGetValue(edge.Start, out var left)) _adjacency[edge.Start] = left = new(); left.Add(edge.End);
                if (!_adjacency.TryGetValue(edge.End, out var right)) _adjacency[edge.End] = right = new(); right.Add(edge.Start);
            }
        }
        // Group connected nodes into components before face tracing.
        var components = new Dictionary<int, List<int>>();
        // Depth-first flood fill labels every node with a component number. `components` keeps
        // each component's nodes, the first of which is the start node.
        foreach (var point in _adjacency.Keys)
            if (!_components.ContainsKey(point))
            { var component = components.Count; var stack = new Stack<int>(); stack.Push(point); components[component] = new(); _components[point] = component;
                while (stack.Count > 0)
                { _checkpoint();
                    var current = stack.Pop(); components[component].Add(current);
                    foreach (var other in _adjacency[current]) if (!_components.ContainsKey(other)) { _components[other] = component; stack.Push(other); }
                }
            }
        var ordered = new Dictionary<int, List<int>>(); var rank = new Dictionary<int, Dictionary<int,int>>();
        foreach (var item in _adjacency)
        { _checkpoint();
            var center = _points[item.Key];
            // Neighbors are sorted counterclockwise by angle, starting from −π. `rank` gives each
            // neighbor's position in that cycle.
            ordered[item.Key] = item.Value.OrderBy(other => Math.Atan2(_points[other][1] - center[1], _points[other][0] - center[0])).ToList();
            rank[item.Key] = ordered[item.Key].Select((point, index) => (point, index)).ToDictionary(x => x.point, x => x.index);
        }
        // Each undirected edge is tried in both directions, and each unvisited half-edge starts a
        // new face walk.
        foreach (var edge in _edges.Keys)
            foreach (var start in new[] { edge, (edge.Item2, edge.Item1) })
                if (!_leftFaces.ContainsKey(start))
                { var face = _faces.Count; var current = start; var nodes = new List<int>();
                    while (!_leftFaces.ContainsKey(current))
                    { _checkpoint();
                        // From half-edge (from→point), the walk continues to the neighbor just
                        // before `from` in counterclockwise order. For a unit square, A→B reaches
                        // C. Interior faces are therefore walked counterclockwise with the face on
                        // the left, and the outer face is walked clockwise.
                        _leftFaces[current] = face; nodes.Add(current.Item1); var (from, point) = current; var cycle = ordered[point]; current = (point, cycle[(rank[point][from] - 1 + cycle.Count) % cycle.Count]);
                    }
                    var component = _components[edge.Item1];
                    // A walk that stops on an already-labelled half-edge other than its start
                    // marks the whole component invalid.
                    if (current != start) _invalidComponents.Add(component);
                    var polygon = nodes.Select(n => _points[n]).ToList(); var origin = polygon[0];
                    // Shoelace area measured from the first vertex. For the unit square
                    // (0,0),(1,0),(1,1),(0,1), the sum is 2, so the area is 1. Counterclockwise
                    // faces come out positive and the outer walk comes out negative.
                    double area = 0; for (var i = 0; i < polygon.Count; i++) area += Cross(Sub(polygon[i], origin), Sub(polygon[(i + 1) % polygon.Count], origin));
                    area /= 2;
                    _faces.Add(new Face { Component = component, Area = area, Polygon = polygon, Bounds = Bounds(polygon) });
                }
        var neighborFaces = new Dictionary<int, List<int>>();
        // Any positive face makes its component closed. Negative faces are candidate outside
        // faces. Near-zero faces, such as the walk around a lone segment, are ignored.
        for (var index = 0; index < _faces.Count; index++) { var face = _faces[index]; if (face.Area > Tolerance * Tolerance) _closedComponents.Add(face.Component); else if (face.Area < -Tolerance * Tolerance) { if (!neighborFaces.TryGetValue(face.Component, out var values)) neighborFaces[face.Component] = values = new(); values.Add(index); } }
        foreach (var item in neighborFaces)
        {
            if (item.Value.Count == 1) { _outerFaces[item.Key] = item.Value[0]; continue; }
            // Among several candidates, the most negative is chosen. It is accepted only if it is
            // strictly larger in magnitude than every other candidate and its bounds contain
            // theirs within Tolerance. Otherwise the component is invalid.
            var outer = item.Value.OrderBy(i => _faces[i].Area).First(); var outerFace = _faces[outer];
            var eligible = item.Value.All(i => i == outer || (Math.Abs(outerFace.Area) > Math.Abs(_faces[i].Area) + Tolerance * Tolerance && _faces[i].Bounds[0] >= outerFace.Bounds[0] - Tolerance && _faces[i].Bounds[1] >= outerFace.Bounds[1] - Tolerance && _faces[i].Bounds[2] <= outerFace.Bounds[2] + Tolerance && _faces[i].Bounds[3] <= outerFace.Bounds[3] + Tolerance));
            if (eligible) _outerFaces[item.Key] = outer; else _invalidComponents.Add(item.Key);
        }
        // A component is enclosed if its first node lies strictly inside another component's
        // outside face. The cheap box test runs before the polygon test.
        foreach (var component in components)
        {
            var sample = _points[component.Value[0]];
            foreach (var outer in _outerFaces)
            {
                _checkpoint();
                if (component.Key == outer.Key) continue;
                var face = _faces[outer.Value];
                if (face.Bounds[0] < sample[0] && sample[0] < face.Bounds[2] && face.Bounds[1] < sample[1] && sample[1] < face.Bounds[3] && Contains(sample, face.Polygon)) { _enclosedComponents.Add(component.Key); break; }
            }
        }
    }
    /// <summary>
    /// The grid cell size equals Tolerance. Any point within Tolerance of a stored node therefore
    /// falls in the same cell or one of its eight neighbors. The first match found is returned;
    /// otherwise a new node index is created.
    /// </summary>
    private int Node(double[] point)
    {
        var gx = (long)Math.Floor(point[0] / Tolerance); var gy = (long)Math.Floor(point[1] / Tolerance);
        for (var x = gx - 1; x <= gx + 1; x++)
            for (var y = gy - 1; y <= gy + 1; y++)
                if (_buckets.TryGetValue((x, y), out var indexes))
                    foreach (var index in indexes) { var delta = Sub(point, _points[index]); if (Dot(delta, delta) <= Tolerance * Tolerance) return index; }
        var added = _points.Count; _points.Add(point);
        if (!_buckets.TryGetValue((gx, gy), out var inBucket)) _buckets[(gx, gy)] = inBucket = new();
        inBucket.Add(added);
        return added;
    }
    /// <summary>
    /// Returns the one connected wall component owning every nondegenerate
    /// subsegment of the record, or null when there is no such single component.
    /// </summary>
    public int? Component(long identifier)
    {
        if (!_hostEdges.TryGetValue(identifier, out var edges) || edges.Count == 0) return null;
        // Both ends of an edge share a component, so checking the start node is enough.
        var components = edges.Select(e => _components[e.Start]).Distinct().ToList();
        return components.Count == 1 ? components[0] : null;
    }
    /// <summary>
    /// Checks run in a fixed order: override, no edges, invalid or split topology, open component,
    /// missing outside face, then per-edge sides.
    /// </summary>
    public Dictionary<string, object> Classify(long identifier)
    {
        if (PhysicalClassifications is not null && PhysicalClassifications.TryGetValue(identifier, out var physicalResult)) return new(physicalResult);
        if (!_hostEdges.TryGetValue(identifier, out var edges) || edges.Count == 0) return Outcome("unknown", 0, "no nondegenerate wall segments");
        var components = new HashSet<int>(edges.Select(e => _components[e.Start]));
        if (_invalidHosts.Contains(identifier) || components.Count != 1 || components.Overlaps(_invalidComponents)) return Outcome("unknown", 0, "overlapping or ambiguous wall topology");
        var component = components.First();
        if (!_closedComponents.Contains(component)) return Outcome("open", 0, "wall component has no closed face");
        if (!_outerFaces.TryGetValue(component, out var outer)) return Outcome("unknown", 0, "closed boundary has no unique outside face");
        var sides = new HashSet<int>();
        // Side 1 means the outside face is left of the wall's start→end direction, −1 means it is
        // to the right, and 0 means neither, or that the whole component is enclosed. An edge with
        // the same face on both sides is a stub: it counts as 0 inside a bounded face and is
        // rejected otherwise.
        foreach (var edge in edges)
        {
            // The reversed half-edge's left face is this edge's right face.
            var left = _leftFaces[edge]; var right = _leftFaces[(edge.End, edge.Start)];
            if (left == right)
            {
                if (_faces[left].Area > Tolerance * Tolerance) sides.Add(0);
                else return Outcome("unknown", 0, "host includes a dangling bridge segment");
            }
            else sides.Add(_enclosedComponents.Contains(component) ? 0 : left == outer ? 1 : right == outer ? -1 : 0);
        }
        // Mixed sides, such as one piece on the outside and another piece interior, give
        // "unknown".
        if (sides.Count != 1) return Outcome("unknown", 0, "host segments do not share one exterior side");
        var side = sides.First();
        return Outcome(side != 0 ? "exterior" : "bounded", side, side != 0 ? "" : "host is not on the unbounded exterior boundary");
    }
    /// <summary>
    /// Duplicate ids make the constructor throw here as well.
    /// </summary>
    public static Dictionary<string, object> SummarizeBuildingEnvelopePerimeterAndCompactness(IEnumerable<IDictionary<string, object>>? records = null)
    {
        var walls = (records ?? Array.Empty<IDictionary<string, object>>()).ToList();
        // The empty-input result carries no "bounding_box_area" entry.
        if (walls.Count == 0) return new Dictionary<string, object> { ["total_walls"] = 0, ["exterior_wall_count"] = 0, ["interior_wall_count"] = 0, ["exterior_perimeter_length"] = 0.0, ["interior_partition_length"] = 0.0, ["compactness_ratio"] = 0.0 };
        var environment = new ExteriorTopologyRules(walls);
        double exterior = 0, interior = 0; int exteriorCount = 0, interiorCount = 0;
        var punchPoints = new List<double[]>();
        foreach (var wall in walls)
        {
            var start = Vector(wall["start"]); var end = Vector(wall["end"]);
            punchPoints.Add(start); punchPoints.Add(end);
            var vector = Sub(end, start); var length = Math.Sqrt(Dot(vector, vector));
            // Any status other than "exterior" — open, bounded or unknown — is counted as
            // interior. The length is the full unsplit wall.
            if ((string)environment.Classify(Id(wall))["status"] == "exterior") { exterior += length; exteriorCount++; }
            else { interior += length; interiorCount++; }
        }
        // The area is that of the axis-aligned box around every endpoint, not the traced faces.
        var box = Bounds(punchPoints);
        var area = Math.Max(0, (box[2] - box[0]) * (box[3] - box[1]));
        // Compactness is exterior length divided by √area. Four walls forming a 10×10 square give
        // 40/√100 = 4.
        return new Dictionary<string, object> { ["total_walls"] = walls.Count, ["exterior_wall_count"] = exteriorCount, ["interior_wall_count"] = interiorCount,
            ["exterior_perimeter_length"] = PyText.Round(exterior, 2), ["interior_partition_length"] = PyText.Round(interior, 2), ["bounding_box_area"] = PyText.Round(area, 2),
            ["compactness_ratio"] = area > Tolerance ? PyText.Round(exterior / Math.Sqrt(area), 3) : 0.0 };
    }
    internal static Dictionary<string, object> Outcome(string status, int side, string reason) => new() { ["status"] = status, ["side"] = side, ["reason"] = reason };
    /// <summary>
    /// Reads every element of any enumerable, converting each with the invariant culture.
    /// </summary>
    private static double[] Vector(object value) => ((System.Collections.IEnumerable)value).Cast<object>().Select(x => Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    private static long Id(IDictionary<string, object> r) => Convert.ToInt64(r["id"], System.Globalization.CultureInfo.InvariantCulture);
    private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1] };
    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1];
    private static double Cross(double[] a, double[] b) => a[0] * b[1] - a[1] * b[0];
    /// <summary>
    /// Returns [minX, minY, maxX, maxY]. An empty input throws, but traced polygons always hold at
    /// least one node.
    /// </summary>
    private static double[] Bounds(IEnumerable<double[]> p) { var a = p.ToList(); return new[] { a.Min(x => x[0]), a.Min(x => x[1]), a.Max(x => x[0]), a.Max(x => x[1]) }; }
    private static double[] Point(double[] start, double[] vector, double parameter) => new[] { start[0] + vector[0] * parameter, start[1] + vector[1] * parameter };
    private static double Clamp(double value) => Math.Max(0, Math.Min(1, value));
    /// <summary>
    /// Even-odd ray cast toward +x. Edges that do not straddle the point's y are skipped, so
    /// horizontal edges never reach the division.
    /// </summary>
    private static bool Contains(double[] point, List<double[]> polygon)
    {
        bool inside = false;
        for (var i = 0; i < polygon.Count; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            if ((a[1] > point[1]) != (b[1] > point[1]) && point[0] < a[0] + (point[1] - a[1]) * (b[0] - a[0]) / (b[1] - a[1])) inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// One traced face: its component, signed area (positive when counterclockwise), vertex ring
    /// and bounding box.
    /// </summary>
    private sealed class Face
    {
        public int Component;
        public double Area;
        public List<double[]> Polygon = new();
        public double[] Bounds = Array.Empty<double>();
    }
    private readonly Dictionary<long, IDictionary<string, object>> _records = new();
    /// <summary>
    /// Node coordinates, indexed by node id as returned by Node.
    /// </summary>
    private readonly List<double[]> _points = new();
    /// <summary>
    /// Each wall's directed edges in start→end order. Classify reads its face sides from these.
    /// </summary>
    private readonly Dictionary<long, List<(int Start, int End)>> _hostEdges = new();
    /// <summary>
    /// Undirected edge mapped to the walls that host it. Its keys drive face tracing.
    /// </summary>
    private readonly Dictionary<(int Start, int End), HashSet<long>> _edges = new();
    private readonly Dictionary<int, HashSet<int>> _adjacency = new();
    /// <summary>
    /// Grid cell mapped to the node ids stored in it, for Node's lookup.
    /// </summary>
    private readonly Dictionary<(long X, long Y), List<int>> _buckets = new();
    private readonly Dictionary<int, int> _components = new();
    private readonly HashSet<long> _invalidHosts = new();
    private readonly HashSet<int> _invalidComponents = new();
    private readonly HashSet<int> _closedComponents = new();
    private readonly HashSet<int> _enclosedComponents = new();
    /// <summary>
    /// Directed half-edge mapped to the index of the face on its left.
    /// </summary>
    private readonly Dictionary<(int Start, int End), int> _leftFaces = new();
    private readonly List<Face> _faces = new();
    /// <summary>
    /// Component mapped to the index of its chosen outside face.
    /// </summary>
    private readonly Dictionary<int, int> _outerFaces = new();
}
