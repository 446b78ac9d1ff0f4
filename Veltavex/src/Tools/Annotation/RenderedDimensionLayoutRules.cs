/*
 * Checks rendered dimension-text layouts for collisions and proposes bounded shifts of movable
 * labels to clear them, using only 2D geometry passed in as loosely typed dictionaries. The public
 * entry points hand label and obstacle records to SolveScene. SolveScene parses them into Label
 * and Obstacle objects, audits every label against the others and against obstacles through a grid
 * Index, and groups colliding labels into connected components. For each mutable label in those
 * components it generates offsets within a radius, scores each shifted polygon and its leader
 * route, commits the best strict improvement, and swaps the label's leader obstacles for rebuilt
 * segments. Passes repeat until nothing moves or the pass limit is reached, then a final audit is
 * reported; every report still marks native verification as required.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation;

/// <summary>Pure rendered-geometry rules for Annotation dimension-text layout.</summary>
public static class RenderedDimensionLayoutRules
{
    /// <summary>
    /// Eps is the tolerance for equality, touching and intersection tests. Clearance is the gap
    /// shapes must keep, so shapes within 0.2 of each other count as colliding.
    /// </summary>
    private const double Eps = 1e-8;
    private const double Clearance = 0.2;

    /// <summary>
    /// A missing key yields the fallback rather than throwing, which lets callers chain defaults
    /// such as Get(r, "is_new", Get(r, "new", x)).
    /// </summary>
    private static object Get(IDictionary<string, object> r, string k, object fallback = null) =>
        r.TryGetValue(k, out var a) ? a : fallback;
    private static bool Truth(object v) => PyText.Truthy(v);
    private static string S(object v) => PyText.Str(v);
    /// <summary>
    /// Strings are excluded so a text value is never split into characters; null or any
    /// non-enumerable value becomes an empty list.
    /// </summary>
    private static List<object> Values(object v) => v is IEnumerable a and not string
        ? a.Cast<object>().ToList() : new List<object>();
    /// <summary>
    /// The invariant culture makes numeric text such as "1.5" parse the same way on every machine
    /// locale.
    /// </summary>
    private static double N(object v) => Convert.ToDouble(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads the first two entries of a sequence as X and Y. Further entries, such as a Z value,
    /// are ignored, fewer than two throw from the list indexer, and NaN or infinite coordinates are
    /// rejected.
    /// </summary>
    private static (double X, double Y) Point(object value)
    {
        var values = Values(value); double x = N(values[0]), y = N(values[1]);
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
            throw new ArgumentException("Geometry must contain finite paper-mm coordinates.");
        return (x, y);
    }
    private static List<(double X, double Y)> Points(object value) => Values(value).Select(Point).ToList();
    /// <summary>
    /// Converts tuples back into plain two-element double arrays, so points stored in output
    /// dictionaries are simple nested arrays.
    /// </summary>
    private static double[][] PublicPoints(IEnumerable<(double X, double Y)> points) =>
        points.Select(p => new[] { p.X, p.Y }).ToArray();
    private static double Dot((double X, double Y) a, (double X, double Y) b) => a.X * b.X + a.Y * b.Y;
    private static (double X, double Y) Sub((double X, double Y) a, (double X, double Y) b) =>
        (a.X - b.X, a.Y - b.Y);
    private static double Distance((double X, double Y) a, (double X, double Y) b) => Math.Sqrt(Dot(Sub(a, b), Sub(a, b)));
    private static double Cross((double X, double Y) a, (double X, double Y) b) => a.X * b.Y - a.Y * b.X;
    /// <summary>
    /// Closed-ring edges: the last edge wraps from the final vertex back to the first, so n
    /// vertices give n edges.
    /// </summary>
    private static List<((double X, double Y) A, (double X, double Y) B)> Edges
        (IList<(double X, double Y)> ring) => Enumerable.Range(0, ring.Count)
        .Select(i => (ring[i], ring[(i + 1) % ring.Count])).ToList();
    /// <summary>
    /// Open-polyline segments: n points give n-1 segments, and a list of zero or one point gives
    /// none.
    /// </summary>
    private static List<((double X, double Y) A, (double X, double Y) B)> Segments
        (IList<(double X, double Y)> line) => Enumerable.Range(0, Math.Max(0, line.Count - 1))
        .Select(i => (line[i], line[i + 1])).ToList();
    /// <summary>
    /// Projects p onto segment ab, clamps the parameter to [0,1] and measures to that foot; a
    /// degenerate segment collapses to point a. Example: p=(1,1), a=(0,0), b=(2,0) gives side
    /// (2,0), length 4, t=2/4=0.5, foot (1,0), distance 1.
    /// </summary>
    private static double PointSegment((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        var side = Sub(b, a); double length = Dot(side, side);
        double t = length <= 1e-16 ? 0 : Math.Max(0, Math.Min(1, Dot(Sub(p, a), side) / length));
        return Distance(p, (a.X + side.X * t, a.Y + side.Y * t));
    }
    /// <summary>
    /// Returns zero when the segments cross or touch, otherwise the smallest endpoint-to-segment
    /// distance, which is the true minimum for segments that do not cross. The cross-product solve
    /// gives parameter ap along ab and aq along cd, and both lying in [0,1] (widened by Eps) means
    /// the segments intersect. Parallel segments skip the solve and fall through to the endpoint
    /// distances. Example: (0,0)-(2,0) against (1,-1)-(1,1) gives ap=0.5 and aq=0.5, so the
    /// distance is 0.
    /// </summary>
    private static double SegmentDistance((double X, double Y) a, (double X, double Y) b,
        (double X, double Y) c, (double X, double Y) d)
    {
        var side = Sub(b, a); var other = Sub(d, c); double denominator = Cross(side, other);
        if (Math.Abs(denominator) > Eps)
        {
            var start = Sub(c, a); double ap = Cross(start, other) / denominator,
                aq = Cross(start, side) / denominator;
            if (-Eps <= ap && ap <= 1 + Eps && -Eps <= aq && aq <= 1 + Eps) return 0;
        }
        return new[] { PointSegment(a, c, d), PointSegment(b, c, d), PointSegment(c, a, b),
            PointSegment(d, a, b) }.Min();
    }
    /// <summary>
    /// Validates and normalises a polygon ring. A repeated closing vertex is dropped, and the ring
    /// then needs at least three distinct vertices, nonzero area and no self-contact; anything else
    /// throws ArgumentException.
    /// </summary>
    private static List<(double X, double Y)> Ring(object value)
    {
        var points = Points(value);
        if (points.Count > 1 && points[0] == points[^1]) points.RemoveAt(points.Count - 1);
        if (points.Count < 3) throw new ArgumentException("A polygon ring needs at least three vertices.");
        if (points.Distinct().Count() != points.Count)
            throw new ArgumentException("A polygon ring contains repeated vertices.");
        var edges = Edges(points);
        // The summed cross products of consecutive vertices equal twice the signed area (shoelace
        // formula), so a sum near zero means a collinear or degenerate ring.
        if (Math.Abs(edges.Sum(e => Cross(e.A, e.B))) <= Eps)
            throw new ArgumentException("A polygon ring must enclose nonzero area.");
        // Only non-adjacent edge pairs are compared, because neighbouring edges always share a
        // vertex and would read as touching. The first and last edges are adjacent through the
        // wrap-around, so that pair is skipped too. Any remaining pair within Eps means the ring
        // crosses or touches itself.
        for (int i = 0; i < edges.Count; i++) for (int j = i + 2; j < edges.Count; j++)
        {
            if (i == 0 && j == edges.Count - 1) continue;
            if (SegmentDistance(edges[i].A, edges[i].B, edges[j].A, edges[j].B) <= Eps)
                throw new ArgumentException("Self-intersecting polygon geometry is unverified.");
        }
        return points;
    }
    /// <summary>
    /// Builds the four corners counter-clockwise from a box laid out as [xMin, yMin, xMax, yMax]. A
    /// zero-width or zero-height box is accepted here, and each corner passes through Point for the
    /// finiteness check.
    /// </summary>
    private static List<(double X, double Y)> Rect(double[] box)
    {
        double xMin = box[0], yMin = box[1], xMax = box[2], yMax = box[3];
        if (xMin > xMax || yMin > yMax) throw new ArgumentException("Reversed rectangle bounds.");
        return new[] { new[] { xMin, yMin }, new[] { xMax, yMin }, new[] { xMax, yMax },
            new[] { xMin, yMax } }.Select(Point).ToList();
    }
    /// <summary>
    /// Axis-aligned bounding box in the same [xMin, yMin, xMax, yMax] layout used throughout this
    /// class; an empty sequence throws from Min.
    /// </summary>
    private static double[] Box(IEnumerable<(double X, double Y)> points)
    {
        var values = points.ToList();
        return [values.Min(p => p.X), values.Min(p => p.Y), values.Max(p => p.X), values.Max(p => p.Y)];
    }
    private static (double X, double Y) Center(double[] box) => ((box[0] + box[2]) * .5, (box[1] + box[3]) * .5);
    /// <summary>
    /// A point within Eps of any edge counts as lying on the ring.
    /// </summary>
    private static bool OnRing((double X, double Y) point, IList<(double X, double Y)> ring) =>
        Edges(ring).Any(e => PointSegment(point, e.A, e.B) <= Eps);
    /// <summary>
    /// Even-odd ray casting towards +X. Boundary points return true first, so edges count as
    /// inside. The crossing test divides by (b.Y - a.Y) only when the edge straddles p.Y, so
    /// horizontal edges never reach the division.
    /// </summary>
    private static bool InsideRing((double X, double Y) p, IList<(double X, double Y)> ring)
    {
        if (OnRing(p, ring)) return true;
        bool inside = false;
        foreach (var e in Edges(ring))
        {
            var (a, b) = e;
            if ((a.Y > p.Y) != (b.Y > p.Y) && a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y) > p.X)
                inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// A point lies in a filled polygon when it is on any boundary, or inside the outer ring and
    /// inside no hole; hole edges therefore still count as solid.
    /// </summary>
    private static bool InsideFill((double X, double Y) point, IList<(double X, double Y)> outer,
        List<List<(double X, double Y)>> holes) =>
        OnRing(point, outer) || holes.Any(h => OnRing(point, h)) ||
        (InsideRing(point, outer) && !holes.Any(h => InsideRing(point, h)));
    /// <summary>
    /// Box overlap test with both boxes grown by clearance. Example: a=[0,0,1,1] and b=[1.1,0,2,1]
    /// overlap because 1+0.2 is not less than 1.1, while a b starting at 1.3 would not.
    /// </summary>
    private static bool Broad(double[] a, double[] b, double clearance = Clearance) =>
        !(a[2] + clearance < b[0] || b[2] + clearance < a[0] ||
          a[3] + clearance < b[1] || b[3] + clearance < a[1]);
    /// <summary>
    /// True when the polygon has exactly four vertices, each sitting on a corner of its bounding
    /// box. Such a polygon is an axis-aligned rectangle that its box alone describes.
    /// </summary>
    private static bool AxisRectangle(IList<(double X, double Y)> poly, double[] bounds) =>
        poly.Count == 4 && Rect(bounds).All(c => poly.Any(p => Distance(p, c) <= Eps));
    /// <summary>
    /// Liang–Barsky clipping of segment ab against the box grown by clearance. Each slab constraint
    /// tightens the entry or exit parameter, and the segment hits while entry stays at or below
    /// exit. A direction component within Eps runs parallel to that slab and misses only when the
    /// start lies outside it. Example: box [0,0,1,1] and segment (-1,0.5) to (2,0.5) give entry
    /// 0.8/3≈0.27 and exit 2.2/3≈0.73, so they hit.
    /// </summary>
    private static bool SegmentBox((double X, double Y) a, (double X, double Y) b, double[] box, double clearance)
    {
        double x = b.X - a.X, y = b.Y - a.Y, entry = 0, exit = 1;
        foreach (var (p, q) in new[]
        {
            (-x, a.X - box[0] + clearance), (x, box[2] - a.X + clearance),
            (-y, a.Y - box[1] + clearance), (y, box[3] - a.Y + clearance)
        })
        {
            if (Math.Abs(p) <= Eps) { if (q < 0) return false; continue; }
            double r = q / p;
            if (p < 0) entry = Math.Max(entry, r); else exit = Math.Min(exit, r);
            if (entry > exit) return false;
        }
        return true;
    }
    /// <summary>
    /// Tests a polygon against a filled polygon within clearance, cheapest check first. First the
    /// bounding boxes, then two axis-aligned rectangles without holes, which already hit once their
    /// grown boxes overlap. Next comes edge-to-edge distance against the outer ring and each hole,
    /// and finally containment, which catches one shape lying fully inside the other.
    /// </summary>
    private static bool PolyHit(List<(double X, double Y)> left, List<(double X, double Y)> outer,
        List<List<(double X, double Y)>> holes = null, double clearance = Clearance)
    {
        holes ??= [];
        var lb = Box(left); var ob = Box(outer);
        if (!Broad(lb, ob, clearance)) return false;
        if (holes.Count == 0 && AxisRectangle(left, lb) && AxisRectangle(outer, ob)) return true;
        foreach (var boundary in new[] { outer }.Concat(holes)) foreach (var e in Edges(left))
            foreach (var f in Edges(boundary))
                if (SegmentDistance(e.A, e.B, f.A, f.B) <= clearance + Eps) return true;
        // Containment is needed because a label wholly inside an obstacle, or wholly enclosing
        // one, may have no edge within clearance of the other's edges.
        return left.Any(p => InsideFill(p, outer, holes)) || outer.Any(p => InsideRing(p, left));
    }
    /// <summary>
    /// Tests a polyline against a polygon within clearance. Rectangular polygons use the exact
    /// segment clipping test. Other polygons first check line vertices inside the polygon, then
    /// edge-to-segment distance. Holes play no part here.
    /// </summary>
    private static bool LineHit(List<(double X, double Y)> poly, List<(double X, double Y)> line,
        double clearance = Clearance)
    {
        var bounds = Box(poly);
        if (!Broad(bounds, Box(line), clearance)) return false;
        if (AxisRectangle(poly, bounds)) return Segments(line).Any(e => SegmentBox(
            e.A, e.B, bounds, clearance));
        if (line.Any(p => InsideRing(p, poly))) return true;
        return Edges(poly).Any(e => Segments(line).Any(f =>
            SegmentDistance(e.A, e.B, f.A, f.B) <= clearance + Eps));
    }
    /// <summary>
    /// An obstacle owned by the label, or listing its id in attachment_label_ids, is never a
    /// collision for that label, so the label's own leader and attachments do not block it.
    /// </summary>
    private static bool AttachmentExempt(Label label, Obstacle obstacle) =>
        S(Get(obstacle.Data, "owner_label")) == label.Id || Values(Get(obstacle.Data,
        "attachment_label_ids")).Any(v => S(v) == label.Id);
    /// <summary>
    /// Line obstacles go through LineHit and filled ones through PolyHit. The poly argument lets
    /// candidate scoring test a shifted polygon while the label itself stays in place.
    /// </summary>
    private static bool ObstacleHit(Label label, Obstacle obstacle, List<(double X, double Y)> poly = null)
    {
        if (AttachmentExempt(label, obstacle)) return false;
        return obstacle.Line is null ? PolyHit(poly ?? label.Poly, obstacle.Outer, obstacle.Holes, Clearance)
            : LineHit(poly ?? label.Poly, obstacle.Line, Clearance);
    }
    /// <summary>
    /// Builds fresh grid indices from the current label and obstacle boxes; callers rebuild them
    /// after labels move.
    /// </summary>
    private static (Index Labels, Index Obstacles) Indices(
        Dictionary<string, Label> labels, Dictionary<string, Obstacle> obstacles) =>
        (new Index(labels.Select(p => new KeyValuePair<string, double[]>(p.Key, p.Value.Box))),
        new Index(obstacles.Select(p => new KeyValuePair<string, double[]>(p.Key, p.Value.Box))));
    /// <summary>
    /// An obstacle counts as model geometry either through one of three kinds or through an
    /// is_model value of boolean true.
    /// </summary>
    private static bool ModelObstacle(Obstacle obstacle) =>
        new[] { "model_stroke", "model", "wall_physical" }.Contains(obstacle.Kind) ||
        Equals(Get(obstacle.Data, "is_model"), true);
    /// <summary>
    /// Labels a collision by how many of its two sides may move; for an obstacle, the other side is
    /// its owner label when that label exists. Example: a mutable label against an immutable label
    /// gives count 1, "mutable_existing_or_static"; two immutable sides give "immutable_existing".
    /// </summary>
    private static string Classification(Label left, Label right, Obstacle obstacle,
        Dictionary<string, Label> labels)
    {
        if (right is null && obstacle is not null) labels.TryGetValue(
            S(Get(obstacle.Data, "owner_label")), out right);
        int count = (left.Mutable ? 1 : 0) + ((right?.Mutable ?? false) ? 1 : 0);
        return count == 2 ? "mutable_mutable" : count == 0 ? "immutable_existing" : "mutable_existing_or_static";
    }
    /// <summary>
    /// Decides whether each side of a collision is new. An obstacle's side counts as new when its
    /// owner label is new, it carries a truthy is_new, or its owner_dimension matches a
    /// dimension_id carried by a new label.
    /// </summary>
    private static string Provenance(Label left, Label right, Obstacle obstacle,
        Dictionary<string, Label> labels, HashSet<object> newDimensions)
    {
        bool other = right is not null ? right.IsNew
            : ((labels.TryGetValue(S(Get(obstacle.Data, "owner_label")), out var owner) && owner.IsNew)
               || Truth(Get(obstacle.Data, "is_new")) || newDimensions.Contains(Get(
               obstacle.Data, "owner_dimension")));
        if (left.IsNew && other) return "new_new";
        return left.IsNew || other ? "new_existing" : "existing_existing";
    }
    private static bool Within(double[] box, double[] bounds) => bounds is null ||
        (bounds[0] <= box[0] && bounds[1] <= box[1] && box[2] <= bounds[2] && box[3] <= bounds[3]);
    /// <summary>
    /// Audits the whole current scene for collisions. Labels are walked in ordinal id order, and
    /// each label pair is reported once by keeping only partners whose id sorts after the current
    /// one. Every obstacle hit is reported against the label, counted as a model contact for model
    /// obstacles and as a text contact for annotation_text. The scene is clear only with no
    /// collisions, no labels outside bounds and no unknowns.
    /// </summary>
    private static Dictionary<string, object> Audit(
        Dictionary<string, Label> labels, Dictionary<string, Obstacle> obstacles,
        double[] bounds, List<string> unknowns, Action checkpoint)
    {
        var (labelIndex, obstacleIndex) = Indices(labels, obstacles);
        var collisions = new List<Dictionary<string, object>>();
        var outside = new List<string>();
        var categories = new Dictionary<string, object>();
        var provenance = new Dictionary<string, object>();
        var modelContacts = labels.Keys.ToDictionary(id => id, _ => (object)0, StringComparer.Ordinal);
        int textContacts = 0;
        // Collects the dimension ids of new labels, so Provenance treats obstacles owned by the
        // same dimension as new.
        var newDimensions = new HashSet<object>(labels.Values.Where(l => l.IsNew &&
            Get(l.Data, "dimension_id") is not null).Select(l => l.Data["dimension_id"]));
        void Add(Label l, Label other, Obstacle obstacle, string right, string kind)
        {
            string cls = Classification(l, other, obstacle, labels);
            string prov = Provenance(l, other, obstacle, labels, newDimensions);
            // An immutable-immutable collision that involves anything new is split out as
            // immutable_mixed, so immutable_existing keeps only pre-existing conflicts.
            if (cls == "immutable_existing" && prov != "existing_existing") cls = "immutable_mixed";
            collisions.Add(new Dictionary<string, object> { ["pair"] = new[] { l.Id, right },
                ["kind"] = kind, ["classification"] = cls, ["provenance"] = prov });
        }
        foreach (string id in labels.Keys.OrderBy(v => v, StringComparer.Ordinal))
        {
            checkpoint?.Invoke();
            var l = labels[id];
            // Null bounds accept every box; otherwise a label only partly over the edge still
            // counts as outside.
            if (!Within(l.Box, bounds)) outside.Add(id);
            foreach (string otherId in labelIndex.Query(l.Box))
            {
                if (string.CompareOrdinal(otherId, id) <= 0) continue;
                var other = labels[otherId];
                if (!PolyHit(l.Poly, other.Poly)) continue;
                Add(l, other, null, otherId, "label_label"); textContacts++;
            }
            foreach (string oid in obstacleIndex.Query(l.Box))
            {
                var obstacle = obstacles[oid];
                if (!ObstacleHit(l, obstacle)) continue;
                if (ModelObstacle(obstacle)) modelContacts[id] = Convert.ToInt32(modelContacts[id]) + 1;
                if (obstacle.Kind == "annotation_text") textContacts++;
                Add(l, null, obstacle, oid, "label_" + obstacle.Kind);
            }
        }
        // Tallies collisions per classification and per provenance once the walk is done.
        foreach (var c in collisions)
        {
            string cls = (string)c["classification"], prov = (string)c["provenance"];
            categories[cls] = (categories.TryGetValue(cls, out var n) ? Convert.ToInt32(n) : 0) + 1;
            provenance[prov] = (provenance.TryGetValue(prov, out n) ? Convert.ToInt32(n) : 0) + 1;
        }
        return new Dictionary<string, object>
        {
            ["collisions"] = collisions, ["collision_count"] = collisions.Count,
            ["categories"] = categories, ["provenance_counts"] = provenance,
            ["model_contact_counts"] = modelContacts, ["text_contact_count"] = textContacts,
            ["outside"] = outside, ["unknowns"] = unknowns.ToList(),
            ["proposed_clear"] = collisions.Count == 0 && outside.Count == 0 && unknowns.Count == 0,
            ["native_verified"] = false
        };
    }
    /// <summary>
    /// Finds the label's leader as one ordered polyline and reports how it was obtained. A stored
    /// leader_polyline is checked first. Otherwise the label's owned leader segments are chained
    /// from leader_start by matching endpoints within Eps, flipping a segment when its far end
    /// matches. Example: start (0,0) with segments (0,0)-(1,0) and (2,0)-(1,0) gives route (0,0),
    /// (1,0), (2,0). A missing start, or any segment that cannot be reached, makes the route
    /// unjoinable.
    /// </summary>
    private static (List<(double X, double Y)> Route, string Basis) OwnedRoute(Label label, Dictionary<string, Obstacle> obstacles)
    {
        if (Truth(Get(label.Data, "leader_polyline"))) return (Points(label.Data["leader_polyline"]), "native_polyline");
        var segments = obstacles.Values
            .Where(o => S(Get(o.Data, "owner_label")) == label.Id && o.Line is not null && o.Kind == "leader")
            .SelectMany(o => Segments(o.Line)).ToList();
        // Having no leader segments is not an error: the label simply has no route and is scored
        // without one.
        if (segments.Count == 0) return (null, "no_rendered_leader_route");
        if (!Truth(Get(label.Data, "leader_start"))) return (null, "native_route_could_not_be_joined");
        var route = new List<(double X, double Y)> { Point(label.Data["leader_start"]) };
        while (segments.Count > 0)
        {
            int matched = -1; (double X, double Y) next = default;
            for (int i = 0; i < segments.Count; i++)
            {
                if (Distance(segments[i].A, route[^1]) <= Eps) { (matched, next) = (i, segments[i].B); break; }
                if (Distance(segments[i].B, route[^1]) <= Eps) { (matched, next) = (i, segments[i].A); break; }
            }
            if (matched < 0) return (null, "native_route_could_not_be_joined");
            route.Add(next); segments.RemoveAt(matched);
        }
        return (route, "joined_native_segments");
    }
    /// <summary>
    /// Only the last route vertex follows the label by delta; earlier vertices keep their
    /// positions. A null or empty route is returned unchanged.
    /// </summary>
    private static List<(double X, double Y)> ProposedRoute(List<(double X, double Y)> route, (double X, double Y) delta)
    {
        if (route is null || route.Count == 0) return route;
        var moved = route.ToList(); var end = moved[^1];
        moved[^1] = (end.X + delta.X, end.Y + delta.Y);
        return moved;
    }
    private static List<(double X, double Y)> MovePoly(List<(double X, double Y)> poly, (double X, double Y) delta) =>
        poly.Select(p => (p.X + delta.X, p.Y + delta.Y)).ToList();
    /// <summary>
    /// Generates shift vectors for a label within a circle of the given radius, measured from its
    /// original polygon. The work happens in the label's frame: a is the offset along the normal
    /// and slide is the offset along the axis. Besides fixed fractions of the radius, it adds
    /// offsets that put the label just past each nearby box in either direction, so the search
    /// reaches the first clear positions and not only a coarse grid.
    /// </summary>
    private static List<(double X, double Y)> CandidatePoints(Label label,
        Dictionary<string, Label> labels, Dictionary<string, Obstacle> obstacles,
        Index labelIndex, Index obstacleIndex, double radius, int maximum = 240)
    {
        var origin = label.Origin; var axis = label.Axis;
        var normal = (X: -axis.Y, Y: axis.X);
        var rel = label.Original.Select(p => Sub(p, origin)).ToList();
        // local holds the original polygon's extent around the origin as [minAxis, maxAxis,
        // minNormal, maxNormal].
        double[] local = [rel.Min(p => Dot(p, axis)), rel.Max(p => Dot(p, axis)),
            rel.Min(p => Dot(p, normal)), rel.Max(p => Dot(p, normal))];
        // Widens the search square by the label's own extent and by clearance, so any box the
        // shifted label could reach is found.
        double boxRadius = radius + local.Max(v => Math.Abs(v)) + Clearance;
        var neighbourhood = new[] { origin.X - boxRadius, origin.Y - boxRadius,
            origin.X + boxRadius, origin.Y + boxRadius };
        var boxes = labelIndex.Query(neighbourhood).Where(k => k != label.Id).Select(k => labels[k].Box)
            .Concat(obstacleIndex.Query(neighbourhood).Where(k => !AttachmentExempt(label, obstacles[k]))
            .Select(k => obstacles[k].Box)).ToList();
        var localBoxes = new List<double[]>();
        var candidatesAlong = new HashSet<double> { 0, radius, -radius, radius * .5, -radius * .5 };
        // Stepping by the label's normal height plus clearance moves it one full height above or
        // below its start.
        double vertical = local[3] - local[2] + Clearance;
        candidatesAlong.Add(vertical); candidatesAlong.Add(-vertical);
        foreach (var fixedBox in boxes)
        {
            // Projects each neighbouring box's corners into the label frame, giving its extent
            // there in the same layout as local.
            var corners = Rect(fixedBox).Select(p => Sub(p, origin)).ToList();
            double[] b =
            [
                corners.Min(p => Dot(p, axis)), corners.Max(p => Dot(p, axis)),
                corners.Min(p => Dot(p, normal)), corners.Max(p => Dot(p, normal))
            ];
            localBoxes.Add(b);
            // These offsets move the label's far normal edge just beyond the box's near side, and
            // the other way round. Clearance plus 4·Eps is added so the result is clear rather
            // than exactly touching.
            candidatesAlong.Add(b[2] - local[3] - Clearance - 4 * Eps);
            candidatesAlong.Add(b[3] - local[2] + Clearance + 4 * Eps);
        }
        var points = new HashSet<(double X, double Y)>();
        // Keeps the 19 normal offsets nearest zero that lie within the radius, breaking ties by
        // value for a stable order.
        foreach (double a in candidatesAlong.Where(v => Math.Abs(v) <= radius + Eps).OrderBy(Math.Abs)
            .ThenBy(v => v).Take(19))
        {
            // The circle bounds the axis slide. With radius 18 and a=0 the limit is 18, giving
            // slides -18, 0 and 18; the midpoints -9 and 9 are added below.
            double limit = Math.Sqrt(Math.Max(0, radius * radius - a * a));
            var perpendicular = new HashSet<double> { -limit, 0, limit };
            foreach (var b in localBoxes)
            {
                // Only boxes whose normal band overlaps the label at this offset can block a
                // slide, so only they add slides that just clear their two sides.
                if (b[2] - local[3] - Clearance <= a && a <= b[3] - local[2] + Clearance)
                {
                    perpendicular.Add(b[0] - local[1] - Clearance - 4 * Eps);
                    perpendicular.Add(b[1] - local[0] + Clearance + 4 * Eps);
                }
            }
            var ordered = perpendicular.Where(v => -limit - Eps <= v && v <= limit + Eps)
                .OrderBy(v => v).ToList();
            // Midpoints between consecutive slides try positions between obstacles as well as at
            // their edges.
            foreach (double slide in ordered.Concat(Enumerable.Range(0, Math.Max(0, ordered.Count - 1))
                .Select(i => (ordered[i] + ordered[i + 1]) * .5)))
            {
                var dx = (X: axis.X * slide + normal.X * a, Y: axis.Y * slide + normal.Y * a);
                // Rounding to ten decimals merges near-identical vectors in the set, and the
                // length check drops combinations that leave the circle.
                if (Math.Sqrt(Dot(dx, dx)) <= radius + Eps) points.Add((PyText.Round(dx.X, 10), PyText.Round(dx.Y, 10)));
            }
        }
        // The shortest shifts come first, then ties by X and Y, and the list is capped at maximum.
        // The solver's early exit depends on this ascending order.
        return points.OrderBy(p => Dot(p, p)).ThenBy(p => p.X).ThenBy(p => p.Y).Take(maximum).ToList();
    }
    /// <summary>
    /// Scores a placed polygon as collision counts, lower being better: [fixed, total], or [text,
    /// fixed, total] in text-first mode. Fixed counts hits against immovable labels or against
    /// obstacles without a mutable owner. Returns null when the box leaves bounds, or in text-first
    /// mode once model contacts exceed modelLimit. A null modelLimit never triggers that, because
    /// the lifted comparison with null is false.
    /// </summary>
    private static int[] CandidateScore(Label label, List<(double X, double Y)> poly,
        List<(double X, double Y)> route, Dictionary<string, Label> labels,
        Dictionary<string, Obstacle> obstacles, Index labelIndex, Index obstacleIndex,
        double[] bounds, bool textFirst = false, int? modelLimit = null)
    {
        var box = Box(poly);
        if (!Within(box, bounds)) return null;
        int fixedc = 0, total = 0, text = 0, modelAdded = 0;
        foreach (string otherId in labelIndex.Query(box))
        {
            if (otherId == label.Id) continue;
            if (!PolyHit(poly, labels[otherId].Poly)) continue;
            if (textFirst) text++;
            total++; if (!labels[otherId].Mutable) fixedc++;
        }
        foreach (string oid in obstacleIndex.Query(box))
        {
            var obstacle = obstacles[oid];
            if (!ObstacleHit(label, obstacle, poly)) continue;
            if (textFirst)
            {
                if (obstacle.Kind == "annotation_text") text++;
                if (ModelObstacle(obstacle) && ++modelAdded > modelLimit) return null;
            }
            total++; if (!(labels.TryGetValue(S(Get(obstacle.Data, "owner_label")), out var other) && other.Mutable)) fixedc++;
        }
        // Leader segments that would run through other labels count as well, with each
        // segment-label hit adding one.
        if (route is not null && route.Count > 0)
        {
            foreach (string id in labelIndex.Query(Box(route))) if (id != label.Id)
            {
                int count = Segments(route).Count(e => LineHit(labels[id].Poly,
                    [e.A, e.B], Clearance));
                total += count; if (!labels[id].Mutable) fixedc += count;
            }
        }
        return textFirst ? [text, fixedc, total] : [fixedc, total];
    }
    /// <summary>
    /// Compares two number sequences lexicographically; when one is a prefix of the other, the
    /// shorter sorts first. Example: [0,2] is less than [1,0], and [0,2] is less than [0,2,5].
    /// </summary>
    private static int Compare(IEnumerable<double> left, IEnumerable<double> right)
    {
        using var a = left.GetEnumerator(); using var b = right.GetEnumerator();
        while (a.MoveNext()) { if (!b.MoveNext()) return 1; int c = a.Current.CompareTo(b.Current); if (c != 0) return c; }
        return b.MoveNext() ? -1 : 0;
    }
    private static List<Dictionary<string, object>> Rows(object value) =>
        Values(value).Cast<Dictionary<string, object>>().ToList();
    /// <summary>
    /// Builds a graph of labels linked by collisions and returns its connected components, most
    /// conflicted first. A label's degree counts its collisions plus being outside bounds. Obstacle
    /// collisions are redirected to the obstacle's owner label, or count only against the first
    /// label when it has none. Labels with degree zero are left out.
    /// </summary>
    private static List<List<string>> Components(Dictionary<string, object> report,
        Dictionary<string, Label> labels, Dictionary<string, Obstacle> obstacles)
    {
        var adjacency = labels.Keys.ToDictionary(k => k, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        var degree = labels.Keys.ToDictionary(k => k, _ => 0, StringComparer.Ordinal);
        foreach (string id in Values(report["outside"]).Cast<string>()) degree[id]++;
        foreach (var c in Rows(report["collisions"]))
        {
            var pair = Values(c["pair"]).Cast<string>().ToArray();
            string left = pair[0], right = pair[1];
            // An id that is not a label is taken as an obstacle id and mapped to its owner label,
            // which may not exist.
            if (!labels.ContainsKey(right)) right = S(Get(obstacles[right].Data, "owner_label"));
            degree[left]++;
            if (labels.ContainsKey(right))
            {
                degree[right]++; adjacency[left].Add(right); adjacency[right].Add(left);
            }
        }
        var comps = new List<List<string>>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in labels.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (seen.Contains(id) || degree[id] == 0) continue;
            var members = new List<string>();
            // Iterative depth-first walk. Neighbours are pushed in descending ordinal order so
            // they pop in ascending order, which keeps results deterministic.
            var stack = new Stack<string>(); stack.Push(id);
            while (stack.Count > 0)
            {
                string item = stack.Pop(); if (!seen.Add(item)) continue;
                members.Add(item);
                foreach (string next in adjacency[item].Except(seen).OrderByDescending(k => k, StringComparer.Ordinal))
                    stack.Push(next);
            }
            // Within a component, labels with more conflicts are processed first, with ties broken
            // by ordinal id.
            comps.Add(members.OrderByDescending(k => degree[k]).ThenBy(k => k, StringComparer.Ordinal).ToList());
        }
        // Components sort by total degree descending, then by their first differing member id,
        // then by size.
        comps.Sort((a, b) => { int cmp = b.Sum(k => degree[k]).CompareTo(a.Sum(k => degree[k])); if (cmp != 0) return cmp;
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++) if ((cmp = string.CompareOrdinal(a[i], b[i])) != 0) return cmp;
            return a.Count.CompareTo(b.Count); });
        return comps;
    }
    /// <summary>
    /// Keys beginning with an underscore are left out of output records.
    /// </summary>
    private static Dictionary<string, object> Public(Dictionary<string, object> data) =>
        data.Where(p => !p.Key.StartsWith("_", StringComparison.Ordinal))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    /// <summary>
    /// Parses and validates the scene, audits it, then runs up to maxPasses improvement passes.
    /// With maxPasses 0 it reduces to a pure audit, and its initial and final reports describe the
    /// same scene.
    /// </summary>
    private static Dictionary<string, object> SolveScene(
        IEnumerable<IDictionary<string, object>> labelRecords,
        IEnumerable<IDictionary<string, object>> obstacleRecords, double[] bounds, IEnumerable<string> inputUnknowns,
        double maxShift, int maxPasses, Action checkpoint, bool textFirst = false,
        int? maxModelIncrease = null, IDictionary<string, int> modelBaseline = null,
        IDictionary<string, double[]> displacementOrigins = null)
    {
        if (double.IsNaN(maxShift) || double.IsInfinity(maxShift) || maxShift < 0)
            throw new ArgumentException("A finite nonnegative radial displacement cap is required.");
        var labels = new Dictionary<string, Label>(StringComparer.Ordinal);
        var obstacles = new Dictionary<string, Obstacle>(StringComparer.Ordinal);
        int labelCount = 0, obstacleCount = 0;
        // Records are counted separately so duplicate ids can be detected: a later record
        // overwrites an earlier one in the dictionary, leaving Count smaller than the number read.
        foreach (var r in labelRecords) { checkpoint?.Invoke(); labels[S(r["id"])] = Label.Read(r); labelCount++; }
        foreach (var r in obstacleRecords) { checkpoint?.Invoke(); obstacles[S(r["id"])] = Obstacle.Read(r); obstacleCount++; }
        if (labels.Count != labelCount) throw new ArgumentException("Label IDs must be unique.");
        if (obstacles.Count != obstacleCount) throw new ArgumentException("Obstacle IDs must be unique.");
        Dictionary<string, (double X, double Y)> displacementStart = null;
        // When origins are given, every mutable label needs one, because each candidate is checked
        // against its distance from that point.
        if (displacementOrigins is not null)
        {
            displacementStart = displacementOrigins.ToDictionary(
                p => p.Key, p => Point(p.Value), StringComparer.Ordinal);
            foreach (var label in labels.Values)
                if (label.Mutable && !displacementStart.ContainsKey(label.Id))
                    throw new ArgumentException("Original displacement center missing for mutable label " + label.Id);
        }
        var unknowns = (inputUnknowns ?? Array.Empty<string>()).ToList();
        // Only an explicit boolean false marks an obstacle unverified, and any unknown keeps the
        // scene from being reported clear.
        foreach (var o in obstacles.Values) if (Equals(Get(o.Data, "geometry_verified"), false))
            unknowns.Add("Obstacle " + o.Id + " geometry is unverified.");
        var initial = Audit(labels, obstacles, bounds, unknowns, checkpoint);
        var baseline = new Dictionary<string, int>(StringComparer.Ordinal);
        int increase = 0;
        // Text-first mode needs a model-contact allowance. The baseline comes from modelBaseline
        // when given, otherwise from the initial audit's per-label model contact counts.
        if (textFirst)
        {
            if (maxModelIncrease is null || maxModelIncrease < 0)
                throw new ArgumentException("Model-contact increase must be a finite nonnegative integer.");
            increase = maxModelIncrease.Value;
            foreach (var pair in (IDictionary<string, int>)modelBaseline ?? ((Dictionary<string, object>)initial["model_contact_counts"])
                .ToDictionary(p => p.Key, p => Convert.ToInt32(p.Value), StringComparer.Ordinal))
            {
                if (pair.Value < 0) throw new ArgumentException("Original model-contact counts must be finite nonnegative integers.");
                baseline[pair.Key] = pair.Value;
            }
        }
        // incumbent stays all zeros, so in the skip check below it matches a collision-free score.
        int scoreLength = textFirst ? 3 : 2; int passes = 0;
        int[] incumbent = new int[scoreLength];
        var moves = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        var unresolved = new HashSet<string>(StringComparer.Ordinal);
        // Each pass re-audits the current scene, so labels moved in an earlier pass are regrouped
        // by their new collisions.
        for (int pass = 0; pass < Math.Max(0, maxPasses); pass++)
        {
            passes = pass + 1;
            var report = Audit(labels, obstacles, bounds, unknowns, checkpoint);
            bool changed = false;
            foreach (var box in Components(report, labels, obstacles))
            {
                foreach (string id in box)
                {
                    checkpoint?.Invoke();
                    var label = labels[id]; if (!label.Mutable) continue;
                    var (route, routeBasis) = OwnedRoute(label, obstacles);
                    // A label whose leader cannot be joined is skipped and recorded once as
                    // unresolved, instead of being moved without a route.
                    if (routeBasis == "native_route_could_not_be_joined") { unresolved.Add("Label " + id + " native leader route could not be joined."); continue; }
                    // Indices are rebuilt for each label because earlier labels in the same pass
                    // may already have moved.
                    var (labelIndex, obstacleIndex) = Indices(labels, obstacles);
                    // A label's model contact cap is its baseline count plus the allowed increase;
                    // labels missing from the baseline start at 0.
                    int? projectedLimit = textFirst
                        ? (int?)(baseline.TryGetValue(id, out var b) ? b : 0) + increase
                        : null;
                    var baseScore = CandidateScore(label, label.Poly, route, labels,
                        obstacles, labelIndex, obstacleIndex, bounds, textFirst, projectedLimit);
                    // A label already scoring all zeros needs no move. A null base score, meaning
                    // the current position is outside bounds or over the model cap, lets any valid
                    // candidate win.
                    if (baseScore is not null && baseScore.SequenceEqual(incumbent)) continue;
                    double[] best = null;
                    List<(double X, double Y)> bestPoly = null, bestRoute = null;
                    (double X, double Y) bestDelta = default;
                    foreach (var dx in CandidatePoints(label, labels, obstacles, labelIndex, obstacleIndex, maxShift))
                    {
                        checkpoint?.Invoke();
                        // Candidates arrive in ascending squared length. Once a collision-free
                        // best exists, any longer shift cannot beat it, because squared length is
                        // the next objective term.
                        if (best is not null && best.Take(scoreLength).All(v => v == 0) && Dot(dx, dx) > best[scoreLength]) break;
                        // Shifts always apply to the original polygon, so maxShift bounds the
                        // total offset from the starting position, not a step from the current
                        // one.
                        var poly = MovePoly(label.Original, dx);
                        // With displacement origins, the moved centre must also stay within
                        // maxShift of the supplied point.
                        if (displacementStart is not null && Distance(Center(Box(poly)),
                            displacementStart[id]) > maxShift + Eps) continue;
                        // delta is measured from the current box centre because the route end
                        // already sits where earlier moves left it.
                        var delta = Sub(Center(Box(poly)), Center(label.Box));
                        var newRoute = ProposedRoute(route, delta);
                        var sc = CandidateScore(label, poly, newRoute, labels, obstacles,
                            labelIndex, obstacleIndex, bounds, textFirst, projectedLimit);
                        if (sc is null) continue;
                        // Only candidates scoring strictly better than staying put are accepted.
                        if (baseScore is not null && Compare(sc.Select(v => (double)v), baseScore.Select(v => (double)v)) >= 0) continue;
                        // Route length breaks ties after the squared shift.
                        double displacement = newRoute is null ? 0 :
                            Segments(newRoute).Sum(e => Distance(e.A, e.B));
                        // The objective is the score counts, then squared shift, route length, and
                        // dx X and Y, so ties resolve the same way every run. best[scoreLength] is
                        // the squared shift read by the early exit above.
                        var objective = sc.Select(v => (double)v)
                            .Concat([Dot(dx, dx), displacement, dx.X, dx.Y]).ToArray();
                        if (best is null || Compare(objective, best) < 0)
                        { best = objective; bestPoly = poly; bestRoute = newRoute; bestDelta = dx; }
                    }
                    if (best is null) continue;
                    // Moved keeps Original and Origin, so later passes still measure shifts from
                    // the starting geometry.
                    labels[id] = label.Moved(bestPoly);
                    labelIndex.Update(id, Box(bestPoly));
                    // Drops this label's old leader obstacles from both dictionary and index. The
                    // key list is copied first because the dictionary changes inside the loop.
                    foreach (string leaderId in obstacles.Keys.ToList())
                        if (S(Get(obstacles[leaderId].Data, "owner_label")) == id && obstacles[leaderId].Kind == "leader")
                        { obstacleIndex.Remove(leaderId); obstacles.Remove(leaderId); }
                    // The new route is added back as one obstacle per segment. The
                    // proposed-leader: id prefix makes Obstacle.Read classify them as leaders, so
                    // a later move replaces them again and their owner is exempt from them.
                    if (bestRoute is not null && bestRoute.Count > 0)
                    {
                        var leaderSegments = Segments(bestRoute);
                        for (int i = 0; i < leaderSegments.Count; i++)
                        {
                            var obstacle = Obstacle.Read(new Dictionary<string, object>
                            {
                                ["id"] = "proposed-leader:" + id + ":" + i,
                                ["owner_label"] = id,
                                ["segment"] = PublicPoints([leaderSegments[i].A, leaderSegments[i].B]),
                                ["route_basis"] = routeBasis,
                                ["native_geometry_verified"] = false
                            });
                            obstacles[obstacle.Id] = obstacle;
                            obstacleIndex.Update(obstacle.Id, obstacle.Box);
                        }
                        // OwnedRoute checks this stored polyline first on later passes.
                        labels[id].Data["leader_polyline"] = PublicPoints(bestRoute);
                    }
                    // A move record overwrites any earlier one for the same label, so dx and dy
                    // give the total shift from the original polygon.
                    moves[id] = new Dictionary<string, object>
                    { ["id"] = id, ["dx"] = bestDelta.X, ["dy"] = bestDelta.Y,
                        ["box"] = Box(bestPoly), ["polygon"] = PublicPoints(bestPoly),
                        ["leader_polyline"] = bestRoute is null ? null : PublicPoints(bestRoute),
                        ["route_basis"] = routeBasis,
                        ["native_verification_required"] = true };
                    changed = true;
                }
            }
            // Stops early once a whole pass commits no move.
            if (!changed) break;
        }
        // Unresolved route notes are added only after the passes, so they appear in the final
        // audit but not in the initial one.
        unknowns.AddRange(unresolved.OrderBy(v => v, StringComparer.Ordinal));
        var final = Audit(labels, obstacles, bounds, unknowns, checkpoint);
        var output = new Dictionary<string, object>
        {
            ["labels"] = labels.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Public(p.Value.Data)).ToList(),
            ["obstacles"] = obstacles.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Public(p.Value.Data)).ToList(),
            ["moves"] = moves.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToList(),
            ["initial"] = initial, ["final"] = final, ["immutable_existing_collisions"] = Rows(final["collisions"])
                .Where(c => Equals(c["classification"], "immutable_existing")).ToList(),
            ["passes"] = passes, ["native_verification_required"] = true,
            ["readiness"] = false, ["scope"] = "Proposed rendered text/leader layout; native apply and reexport required"
        };
        if (textFirst)
        {
            output["text_first"] = true;
            output["model_baseline"] = baseline;
            output["max_model_increase"] = increase;
        }
        return output;
    }
    /// <summary>
    /// Adapts an audit to the layout shape. Collisions become bare id pairs, with full records
    /// under collision_details, and clear mirrors proposed_clear. verified requires no unknowns,
    /// and native_verified also requires nativeSnapshot.
    /// </summary>
    private static Dictionary<string, object> LayoutReport(Dictionary<string, object> report, int count,
        bool nativeSnapshot = false)
    {
        var result = new Dictionary<string, object>(report);
        var details = Rows(report["collisions"]);
        result["collision_details"] = details.ToList();
        result["collisions"] = details.Select(c => Values(c["pair"])).ToList();
        result["clear"] = report["proposed_clear"];
        bool verified = Values(report["unknowns"]).Count == 0;
        result["verified"] = verified;
        result["native_verified"] = nativeSnapshot && verified;
        result["label_count"] = count;
        return result;
    }
    /// <summary>
    /// With zero passes SolveScene only audits, so the report describes the scene as given and is
    /// marked as a native snapshot. maxModelIncrease has no effect here because text-first mode is
    /// off.
    /// </summary>
    public static Dictionary<string, object> AuditRenderedLayout(
        IEnumerable<IDictionary<string, object>> labels, IEnumerable<IDictionary<string, object>> obstacles = null,
        double[] bounds = null, IEnumerable<string> unknowns = null, Action checkpoint = null)
    {
        var solved = SolveScene(labels, obstacles ?? Array.Empty<Dictionary<string, object>>(),
            bounds, unknowns, 18, 0, checkpoint, maxModelIncrease: 3);
        return LayoutReport((Dictionary<string, object>)solved["final"], Rows(solved["labels"]).Count,
            true);
    }
    /// <summary>A layout's score, compared in order (lower is better): collisions, labels outside the bounds, unknowns.</summary>
    public static IReadOnlyList<int> Score(IDictionary<string, object> layout) =>
        new[] { Values(Get(layout, "collisions")).Count, Values(Get(layout, "outside")).Count, Values(Get(layout, "unknowns")).Count };

    /// <summary>A model point moved by a view-unit offset (dx along right, dy along up; factor view units per foot).</summary>
    public static Autodesk.Revit.DB.XYZ ViewToModel(object anchor, double dx, double dy, Autodesk.Revit.DB.XYZ right, Autodesk.Revit.DB.XYZ up, double factor)
    {
        // The anchor may give two or three coordinates, with a missing Z read as 0. Offsets are
        // divided by factor before scaling the right and up vectors. Example: dx=12 with factor 12
        // moves the point one unit along right.
        var point = Values(anchor).Select(N).ToArray();
        return new Autodesk.Revit.DB.XYZ(point[0], point[1], point.Length > 2 ? point[2] : 0.0) + right * (dx / factor) + up * (dy / factor);
    }

    /// <summary>
    /// Runs the full solver, then tightens the result. Labels that moved without any leader route
    /// are listed as unverified and added to the unknowns, so proposed_clear is recomputed.
    /// unresolved lists the mutable labels that are still outside, still colliding, or moved
    /// without a route.
    /// </summary>
    public static Dictionary<string, object> SolveRenderedLayout(
        IEnumerable<IDictionary<string, object>> labels, IEnumerable<IDictionary<string, object>> obstacles = null,
        double[] bounds = null, IEnumerable<string> unknowns = null,
        double maxShiftMm = 18, int maxPasses = 3, Action checkpoint = null,
        bool textFirst = false, int? maxModelIncrease = 3,
        IDictionary<string, int> modelBaseline = null,
        IDictionary<string, double[]> displacementOrigins = null)
    {
        var solved = SolveScene(labels, obstacles ?? Array.Empty<Dictionary<string, object>>(),
            bounds, unknowns, maxShiftMm, maxPasses, checkpoint, textFirst,
            maxModelIncrease, modelBaseline, displacementOrigins);
        // Moves whose leader_polyline is null come from labels that had no rendered route.
        var moved = Rows(solved["moves"]).Where(m => m["leader_polyline"] is null)
            .Select(m => (string)m["id"]).OrderBy(v => v, StringComparer.Ordinal).ToList();
        // The final audit is copied before editing, so solved["final"] keeps its own unknowns.
        var layout = new Dictionary<string, object>((Dictionary<string, object>)solved["final"]);
        layout["unknowns"] = Values(layout["unknowns"]).Concat(moved.Select(id =>
            (object)("Label " + id + " has moved without a rendered leader route; native reexport required."))).ToList();
        layout["proposed_clear"] = Values(layout["collisions"]).Count == 0 &&
            Values(layout["outside"]).Count == 0 && Values(layout["unknowns"]).Count == 0;
        var rows = Rows(solved["labels"]);
        var mutable = new HashSet<string>(rows.Where(r => Truth(Get(r, "mutable"))).Select(r => (string)r["id"]),
            StringComparer.Ordinal);
        // Gathers labels outside bounds, moved without a route, or named in any remaining
        // collision pair; immovable ids are filtered out at the end.
        var failed = new HashSet<string>(Values(layout["outside"]).Cast<string>().Concat(moved), StringComparer.Ordinal);
        foreach (var c in Rows(layout["collisions"])) failed.UnionWith(Values(
            c["pair"]).Cast<string>().Where(mutable.Contains));
        solved["initial_layout"] = LayoutReport((Dictionary<string, object>)solved["initial"], rows.Count);
        solved["layout"] = LayoutReport(layout, rows.Count);
        solved["unresolved"] = failed.Where(mutable.Contains).OrderBy(v => v, StringComparer.Ordinal).ToList();
        solved["unverified_route_label_ids"] = moved;
        solved["method"] = "rendered_geometry_bounded_intervals";
        return solved;
    }

    /// <summary>
    /// Parsed label. Poly and Box follow its current position, while Original and Origin keep the
    /// geometry read from the record and pass unchanged through Moved. Axis is a unit vector that
    /// frames candidate shifts.
    /// </summary>
    private sealed class Label
    {
        public Dictionary<string, object> Data = new();
        public string Id = "";
        public List<(double X, double Y)> Poly = new();
        public List<(double X, double Y)> Original = new();
        public double[] Box = [];
        public (double X, double Y) Origin;
        public (double X, double Y) Axis;
        public bool Mutable;
        public bool IsNew;

        public static Label Read(IDictionary<string, object> r)
        {
            // Data is a copy of the record, so the normalised fields written below leave the
            // caller's dictionary untouched.
            var label = new Label { Data = new Dictionary<string, object>(r), Id = S(r["id"]) };
            // A truthy polygon is validated as a ring; otherwise box must be present and becomes a
            // rectangle.
            label.Poly = Truth(Get(r, "polygon")) ? Ring(r["polygon"])
                : Rect(Values(r["box"]).Select(N).ToArray());
            label.Box = RenderedDimensionLayoutRules.Box(label.Poly);
            label.Original = label.Poly;
            label.Origin = Center(label.Box);
            // Only a boolean true makes a label mutable; truthy strings or numbers do not.
            label.Mutable = Equals(Get(r, "mutable"), true);
            // is_new falls back to new, then to the label's mutability.
            label.IsNew = Truth(Get(r, "is_new", Get(r, "new", label.Mutable)));
            // The axis defaults to +X, and any axis given is normalised, so (3,4) becomes
            // (0.6,0.8).
            var axis = Point(Get(r, "axis", new double[] { 1, 0 }));
            double length = Math.Sqrt(Dot(axis, axis));
            if (length <= Eps) throw new ArgumentException("Label axis must be nonzero.");
            label.Axis = (axis.X / length, axis.Y / length);
            label.Data["id"] = label.Id;
            label.Data["box"] = label.Box;
            label.Data["mutable"] = label.Mutable;
            label.Data["axis"] = new[] { label.Axis.X, label.Axis.Y };
            return label;
        }

        /// <summary>
        /// Returns a new label with the shifted polygon and updated box, and Data is copied, so the
        /// previous instance stays unchanged.
        /// </summary>
        public Label Moved(List<(double X, double Y)> poly) => new Label
        {
            Data = new Dictionary<string, object>(Data)
            {
                ["box"] = RenderedDimensionLayoutRules.Box(poly), ["polygon"] = PublicPoints(poly)
            },
            Id = Id, Poly = poly, Original = Original, Box = RenderedDimensionLayoutRules.Box(poly),
            Origin = Origin, Axis = Axis, Mutable = Mutable, IsNew = IsNew
        };
    }

    /// <summary>
    /// Parsed obstacle: a polyline when Line is set, otherwise a filled outer ring with optional
    /// holes. Box bounds whichever shape applies.
    /// </summary>
    private sealed class Obstacle
    {
        public Dictionary<string, object> Data = new();
        public string Id = "";
        public string Kind = "";
        public List<(double X, double Y)> Line;
        public List<(double X, double Y)> Outer = new();
        public List<List<(double X, double Y)>> Holes = new();
        public double[] Box = [];

        public static Obstacle Read(IDictionary<string, object> r)
        {
            var result = new Obstacle { Data = new Dictionary<string, object>(r), Id = S(r["id"]) };
            result.Data["id"] = result.Id;
            // polyline takes precedence over segment, and either one makes the obstacle a line.
            object line = Truth(Get(r, "polyline")) ? r["polyline"] : Get(r, "segment");
            if (Truth(line))
            {
                result.Line = Points(line);
                if (result.Line.Count < 2) throw new ArgumentException("A line obstacle needs at least two points.");
                // A line is a leader when its kind or is_leader says so, or when its id carries a
                // leader prefix, which covers the segments the solver generates.
                bool leader = Equals(Get(r, "kind"), "leader") || Equals(Get(r, "is_leader"), true) ||
                    result.Id.StartsWith("leader:", StringComparison.Ordinal) ||
                    result.Id.StartsWith("proposed-leader:", StringComparison.Ordinal);
                result.Kind = leader ? "leader" : S(Get(r, "kind", "line"));
                result.Box = RenderedDimensionLayoutRules.Box(result.Line);
            }
            else
            {
                // The polygon may be a ring itself, or a dictionary with outer and holes, in which
                // case those override a top-level holes key.
                object polygon = Get(r, "polygon"), outer = polygon, holes = Get(r, "holes");
                if (polygon is IDictionary<string, object> parts)
                {
                    outer = parts["outer"]; holes = Get(parts, "holes");
                }
                result.Outer = Truth(outer) ? Ring(outer) : Rect(Values(r["box"]).Select(N).ToArray());
                result.Holes = Values(holes).Select(Ring).ToList();
                // Each hole must have every vertex inside the outer ring and must touch neither
                // the outer ring nor any earlier hole. It also may not contain, or sit inside, an
                // earlier hole; otherwise the obstacle is rejected.
                for (int i = 0; i < result.Holes.Count; i++)
                {
                    var hole = result.Holes[i];
                    if (!hole.All(p => InsideRing(p, result.Outer)))
                        throw new ArgumentException("A polygon hole extends outside the physical outer ring.");
                    foreach (var other in new[] { result.Outer }.Concat(result.Holes.Take(i)))
                    {
                        if (Edges(hole).Any(e => Edges(other).Any(f =>
                            SegmentDistance(e.A, e.B, f.A, f.B) <= Eps)))
                            throw new ArgumentException("Touching/intersecting polygon holes require native review.");
                        if (!ReferenceEquals(other, result.Outer) &&
                            (InsideRing(hole[0], other) || InsideRing(other[0], hole)))
                            throw new ArgumentException("Nested/overlapping polygon holes require native review.");
                    }
                }
                // The kind defaults to "model" for polygon obstacles and "element" for box-only
                // ones, which feeds ModelObstacle.
                result.Kind = S(Get(r, "kind", Truth(polygon) ? "model" : "element"));
                result.Box = RenderedDimensionLayoutRules.Box(result.Outer);
            }
            return result;
        }
    }

    /// <summary>
    /// Uniform grid of 10-unit cells mapping ids to the cells their boxes cover, used to narrow
    /// collision candidates. Boxes covering more than 512 cells are held in a separate set and
    /// returned by every query.
    /// </summary>
    private sealed class Index
    {
        private readonly Dictionary<string, double[]> _boxes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<(long X, long Y)>> _cells = new(StringComparer.Ordinal);
        private readonly Dictionary<(long X, long Y), HashSet<string>> _buckets = new();
        private readonly HashSet<string> _large = new(StringComparer.Ordinal);

        public Index(IEnumerable<KeyValuePair<string, double[]>> boxes)
        {
            foreach (var pair in boxes) Update(pair.Key, pair.Value);
        }

        /// <summary>
        /// Cell keys for a box. Example: [0,0,25,5] spans columns 0 to 2 in row 0, so three cells.
        /// Null marks a box too large to enumerate.
        /// </summary>
        private static List<(long X, long Y)> Keys(double[] box)
        {
            long xMin = (long)Math.Floor(box[0] / 10), yMin = (long)Math.Floor(box[1] / 10),
                xMax = (long)Math.Floor(box[2] / 10), yMax = (long)Math.Floor(box[3] / 10);
            // The product is computed in double so huge spans cannot overflow long.
            if ((double)(xMax - xMin + 1) * (yMax - yMin + 1) > 512) return null;
            var keys = new List<(long X, long Y)>();
            for (long x = xMin; x <= xMax; x++) for (long y = yMin; y <= yMax; y++) keys.Add((x, y));
            return keys;
        }

        /// <summary>
        /// Removing an id also drops buckets that become empty, which keeps lookups small.
        /// </summary>
        public void Remove(string id)
        {
            if (_cells.TryGetValue(id, out var cells))
            {
                foreach (var cell in cells)
                {
                    _buckets[cell].Remove(id);
                    if (_buckets[cell].Count == 0) _buckets.Remove(cell);
                }
                _cells.Remove(id);
            }
            _large.Remove(id);
            _boxes.Remove(id);
        }

        /// <summary>
        /// Update replaces any earlier entry, so the same call both inserts and moves an id.
        /// </summary>
        public void Update(string id, double[] box)
        {
            Remove(id);
            _boxes[id] = box;
            var cells = Keys(box);
            if (cells is null) { _large.Add(id); return; }
            _cells[id] = cells;
            foreach (var cell in cells)
            {
                if (!_buckets.TryGetValue(cell, out var ids))
                    _buckets[cell] = ids = new HashSet<string>(StringComparer.Ordinal);
                ids.Add(id);
            }
        }

        /// <summary>
        /// Returns ids whose boxes come within Clearance of box, in ordinal order. The lookup area
        /// is grown by Clearance so neighbours in adjacent cells are found, and a query too large
        /// to enumerate starts from every id. The final Broad filter removes ids that merely share
        /// a cell.
        /// </summary>
        public List<string> Query(double[] box)
        {
            var cells = Keys(new[] { box[0] - Clearance, box[1] - Clearance, box[2] + Clearance, box[3] + Clearance });
            var found = cells is null ? new HashSet<string>(_boxes.Keys, StringComparer.Ordinal)
                : new HashSet<string>(_large, StringComparer.Ordinal);
            if (cells is not null)
                foreach (var cell in cells)
                    if (_buckets.TryGetValue(cell, out var ids)) found.UnionWith(ids);
            return found.Where(id => Broad(box, _boxes[id], Clearance))
                .OrderBy(id => id, StringComparer.Ordinal).ToList();
        }
    }
}
