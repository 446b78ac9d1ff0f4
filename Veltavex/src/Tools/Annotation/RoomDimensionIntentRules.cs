/*
 * Validates native Room boundary loops and plans clear-dimension chords between pairs of selected
 * wall faces across each room, along one or both view axes. PlanNativeRoomDimensions checks its
 * inputs, projects wall obstacles per axis, then reads and validates each eligible room's straight
 * boundary loops through ReadBoundary and flags non-rectangular shapes. AxisCandidates projects
 * the loops into (tangent, axis) coordinates and pairs parallel selected wall segments. It narrows
 * their shared frontage to intervals where the chord lies inside the room and clears obstacles,
 * then places lane positions there. Results come back as plain dictionaries of proposals, semantic
 * requirements, warning issues and per-room summaries, each in a deterministic order.
 */
using System.Globalization;
using Veltavex.Shared.Core;
namespace Veltavex.Tools.Annotation;
public static class RoomDimensionIntentRules
{
    /// <summary>
    /// Absolute distance tolerance for coincidence, collinearity and on-segment tests; where it is
    /// compared against products of unit vectors it acts as a unitless sine or cosine bound.
    /// </summary>
    public const double Tolerance = 0.000001;
    /// <summary>
    /// Upper bound on chord proposals kept per room and axis after ranking.
    /// </summary>
    public const int MaxCandidatesPerAxis = 12;
    /// <summary>
    /// Boundary segment in world coordinates plus, after ProjectLoops, its endpoints A and B as
    /// (tangent, axis) coordinates; Low, High and V are filled only by AxisCandidates for segments
    /// chosen as wall faces.
    /// </summary>
    private sealed class Segment
    {
        public long? WallId;
        public double[] Start = Array.Empty<double>(), End = Array.Empty<double>(), A = Array.Empty<double>(), B = Array.Empty<double>();
        public int LoopIndex, SegmentIndex;
        public double Low, High, V;
        /// <summary>
        /// Pairs loop and segment position to identify the segment in output; a new array is built
        /// on each access.
        /// </summary>
        public int[] Identity => new[] { LoopIndex, SegmentIndex };
    }
    /// <summary>
    /// Returns fallback only when the key is absent; a key present with a null value yields null.
    /// </summary>
    private static object? Get(IDictionary<string,object?> row,string key,object? fallback=null) => row.TryGetValue(key,out var value) ? value : fallback;
    private static long Id(IDictionary<string,object?> row)=>Convert.ToInt64(Get(row,"id",0),CultureInfo.InvariantCulture);
    /// <summary>
    /// Any enumerable value becomes a list of its items, and any other value, including null,
    /// becomes an empty list, so missing loops or points read as empty.
    /// </summary>
    private static List<object> Items(object? value)=>value is System.Collections.IEnumerable values ? values.Cast<object>().ToList() : new();
    private static double[] Vector(object? value)=>Items(value).Select(x=>Convert.ToDouble(x,CultureInfo.InvariantCulture)).ToArray();
    /// <summary>
    /// Dot, Sub and Cross read only the first two coordinates, treating every vector as planar.
    /// </summary>
    private static double Dot(double[] a,double[] b)=>a[0]*b[0]+a[1]*b[1];
    private static double[] Sub(double[] a,double[] b)=>new[]{a[0]-b[0],a[1]-b[1]};
    private static double Cross(double[] a,double[] b)=>a[0]*b[1]-a[1]*b[0];
    private static double Length(double[] vector)=>Math.Sqrt(Dot(vector,vector));
    private static bool Finite(double value)=>!double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Throws unless the vector has exactly two finite coordinates and a length above Tolerance, so
    /// the returned unit vector never comes from a near-zero length.
    /// </summary>
    private static double[] Normalize(double[] vector)
    {
        if(vector.Length!=2 || vector.Any(v=>!Finite(v))) throw new ArgumentException("Room dimension axes must have two finite coordinates.");
        var length=Length(vector); if(length<=Tolerance) throw new ArgumentException("Room dimension axes must be nonzero."); return new[]{vector[0]/length,vector[1]/length};
    }
    private static bool Near(double[] a,double[] b)=>Length(Sub(a,b))<=Tolerance;
    /// <summary>
    /// A point lies on the segment when its perpendicular distance (cross product divided by
    /// length) is within Tolerance and its projection falls in [-Tolerance, length+Tolerance]; the
    /// segment needs nonzero length because length is a divisor.
    /// </summary>
    private static bool OnSegment(double[] point,double[] first,double[] second)
    {
        var direction=Sub(second,first);var length=Length(direction);var projection=Dot(Sub(point,first),direction)/length;
        return Math.Abs(Cross(Sub(point,first),direction))<=Tolerance*length && projection>=-Tolerance && projection<=length+Tolerance;
    }
    /// <summary>
    /// Tests the closed segments first–second and third–fourth for any shared point. For
    /// non-parallel segments the parameters t and u may overshoot 0..1 by Tolerance divided by each
    /// segment's length, so the slack is a fixed distance rather than a fraction; parallel pairs
    /// fall back to endpoint-on-segment checks, which catch collinear overlap and touching.
    /// </summary>
    private static bool Intersects(double[] first,double[] second,double[] third,double[] fourth)
    {
        var a=Sub(second,first);var b=Sub(fourth,third);var denominator=Cross(a,b);var delta=Sub(third,first);
        // Degenerate zero-length chords are rejected before boundary predicates are called,
        // so a nonzero cross product is the only case where proper crossing is defined.
        if(Math.Abs(denominator)>1e-12*Length(a)*Length(b)){var t=Cross(delta,b)/denominator;var u=Cross(delta,a)/denominator;var fa=Tolerance/Length(a);var fb=Tolerance/Length(b);return t>=-fa && t<=1+fa && u>=-fb && u<=1+fb;}
        return OnSegment(first,third,fourth)||OnSegment(second,third,fourth)||OnSegment(third,first,second)||OnSegment(fourth,first,second);
    }
    /// <summary>
    /// Even-odd ray cast toward +x: an edge toggles the result when its endpoints lie on opposite
    /// sides of the point's y level (one above, one at or below) and the crossing is right of the
    /// point. This half-open test counts a shared vertex once and skips horizontal edges, so the
    /// division never has a zero denominator.
    /// </summary>
    private static bool Contains(double[] point,List<Segment> loop)
    {
        var inside=false;foreach(var segment in loop){var first=segment.Start;var second=segment.End;if((first[1]>point[1])!=(second[1]>point[1])){var x=first[0]+(point[1]-first[1])*(second[0]-first[0])/(second[1]-first[1]);if(point[0]<x)inside=!inside;}}return inside;
    }
    /// <summary>
    /// Converts the room's "loops" into validated straight segment loops, returning either the
    /// loops or the first failure reason. Checks run in this order: at least one loop, three or
    /// more segments per loop, straight segments with finite 2D points, no degenerate or
    /// noncollinear segment, closure, no backtracking, nonzero area, no contact between nonadjacent
    /// segments, and exactly one outer loop.
    /// </summary>
    private static (List<List<Segment>>? Loops,string? Reason) ReadBoundary(IDictionary<string,object?> room,Action? checkpoint)
    {
        var rawLoops=Items(Get(room,"loops",null));if(rawLoops.Count==0)return(null,"Native Room has no available Finish boundary loops.");var loops=new List<List<Segment>>();
        for(var loopIndex=0;loopIndex<rawLoops.Count;loopIndex++){var rawSegments=Items(rawLoops[loopIndex]);if(rawSegments.Count<3)return(null,"Native Room boundary loop has fewer than three segments.");var loop=new List<Segment>();
            // Only the first and last points become the segment's endpoints, and any intermediate
            // points must lie on that chord. A missing or null wall_id leaves WallId null, and
            // AxisCandidates never picks such a segment as a wall face.
            for(var segmentIndex=0;segmentIndex<rawSegments.Count;segmentIndex++){checkpoint?.Invoke();var raw=(IDictionary<string,object?>)rawSegments[segmentIndex];if(!PyText.Truthy(Get(raw,"straight",false)))return(null,"Curved Room boundaries require shape review; no exact straight approximation was used.");var points=Items(Get(raw,"points",null)).Select(Vector).ToList();if(points.Count<2 || points.Any(p=>p.Length!=2||p.Any(v=>!Finite(v))))return(null,"Room boundary contains unavailable or nonfinite segment endpoints.");var first=points[0];var last=points[^1];if(Near(first,last))return(null,"Room boundary contains a degenerate segment.");if(points.Any(p=>!OnSegment(p,first,last)))return(null,"A Room segment marked straight contains noncollinear points.");loop.Add(new Segment{Start=first,End=last,WallId=Get(raw,"wall_id",null) is null?null:Convert.ToInt64(Get(raw,"wall_id",null),CultureInfo.InvariantCulture),LoopIndex=loopIndex,SegmentIndex=segmentIndex});}
            // Each segment's end must meet the next segment's start within Tolerance, with the
            // last wrapping to the first, so the stored order is a closed cycle.
            for(var index=0;index<loop.Count;index++)if(!Near(loop[index].End,loop[(index+1)%loop.Count].Start))return(null,"Native Room boundary loop is not closed.");
            // Consecutive unit directions that are parallel (cross within Tolerance) yet opposed
            // (negative dot) mean the boundary doubles back on itself, e.g. (1,0) followed by
            // (-1,0).
            for(var index=0;index<loop.Count;index++){var first=Normalize(Sub(loop[index].End,loop[index].Start));var second=loop[(index+1)%loop.Count];var next=Normalize(Sub(second.End,second.Start));if(Math.Abs(Cross(first,next))<=Tolerance && Dot(first,next)<0)return(null,"Native Room boundary contains an overlapping backtracking edge.");}
            // Shoelace area measured from the loop's first vertex; orientation is ignored, and
            // only a magnitude at or below 1e-12 is rejected. Example: square
            // (0,0),(1,0),(1,1),(0,1) gives 1.
            var origin=loop[0].Start;var area=loop.Sum(segment=>Cross(Sub(segment.Start,origin),Sub(segment.End,origin)))/2;if(Math.Abs(area)<=1e-12)return(null,"Native Room boundary loop has no nonzero planar area.");loops.Add(loop);
        }
        // Compares every pair of segments across all loops, skipping only same-loop neighbours
        // (index difference 1, or count-1 for the wrap), which share an endpoint by construction.
        // Any other contact, including a hole touching the outer loop, rejects the boundary; the
        // pass is quadratic in segment count, with a checkpoint call per pair.
        var segments=loops.SelectMany(loop=>loop).ToList();for(var first=0;first<segments.Count;first++)for(var second=first+1;second<segments.Count;second++){checkpoint?.Invoke();var a=segments[first];var b=segments[second];if(a.LoopIndex==b.LoopIndex && (Math.Abs(a.SegmentIndex-b.SegmentIndex)==1 || Math.Abs(a.SegmentIndex-b.SegmentIndex)==loops[a.LoopIndex].Count-1))continue;if(Intersects(a.Start,a.End,b.Start,b.End))return(null,"Native Room boundary loops self-intersect or touch ambiguously.");}
        // A loop counts as outer when its first vertex lies inside no other loop; two side-by-side
        // loops would give a count of two and are rejected, while loops nested inside another do
        // not count.
        var outer=0;for(var index=0;index<loops.Count;index++)if(loops.Where((_,other)=>other!=index).Count(other=>Contains(loops[index][0].Start,other))==0)outer++;
        return outer==1?(loops,null):(null,"Native Room boundary has disconnected outer loops; its containment is ambiguous.");
    }
    /// <summary>
    /// True only for a single loop whose edge directions, after merging runs of consecutive
    /// same-direction segments, form exactly four runs meeting at right angles. If the first and
    /// last runs share a direction, the loop began mid-edge and the last run is dropped; e.g.
    /// half-bottom, right, top, left, half-bottom gives five runs reduced to four.
    /// </summary>
    private static bool Rectangular(List<List<Segment>> loops)
    {
        if(loops.Count!=1)return false;var directions=new List<double[]>();foreach(var segment in loops[0]){var direction=Normalize(Sub(segment.End,segment.Start));if(directions.Count==0||Math.Abs(Cross(directions[^1],direction))>Tolerance||Dot(directions[^1],direction)<0)directions.Add(direction);}if(directions.Count>1&&Math.Abs(Cross(directions[0],directions[^1]))<=Tolerance&&Dot(directions[0],directions[^1])>0)directions.RemoveAt(directions.Count-1);return directions.Count==4&&Enumerable.Range(0,4).All(index=>Math.Abs(Dot(directions[index],directions[(index+1)%4]))<=Tolerance);
    }
    /// <summary>
    /// Copies each segment with A and B set to the (tangent, axis) coordinates of its endpoints;
    /// AxisCandidates writes Low, High and V onto these copies, leaving the validated loops
    /// unchanged for the other axis.
    /// </summary>
    private static List<List<Segment>> ProjectLoops(List<List<Segment>> loops,double[] tangent,double[] axis)=>loops.Select(loop=>loop.Select(segment=>new Segment{Start=segment.Start,End=segment.End,WallId=segment.WallId,LoopIndex=segment.LoopIndex,SegmentIndex=segment.SegmentIndex,A=new[]{Dot(segment.Start,tangent),Dot(segment.Start,axis)},B=new[]{Dot(segment.End,tangent),Dot(segment.End,axis)}}).ToList()).ToList();
    /// <summary>
    /// Casts a line at tangent coordinate u across all loops, collects axis coordinates where edges
    /// cross it (half-open, as in Contains) and pairs the sorted values into inside spans. The
    /// chord passes only if some span runs from start to end within Tolerance, so no boundary lies
    /// between the walls; an odd count fails. Example: crossings 0, 3, 5, 8 give spans [0,3] and
    /// [5,8], rejecting a chord 0..8.
    /// </summary>
    private static bool ChordInside(List<List<Segment>> loops,double u,double start,double end)
    {
        var starts=new List<double>();foreach(var segment in loops.SelectMany(l=>l)){var a=segment.A;var b=segment.B;if((a[0]>u)!=(b[0]>u))starts.Add(a[1]+((u-a[0])/(b[0]-a[0]))*(b[1]-a[1]));}starts.Sort();if(starts.Count%2!=0)return false;for(var index=0;index<starts.Count;index+=2)if(Math.Abs(starts[index]-start)<=Tolerance && Math.Abs(starts[index+1]-end)<=Tolerance)return true;return false;
    }
    /// <summary>
    /// Cuts [low, high] along the tangent at every vertex and wherever an edge crosses the axis
    /// level start or end, clamped to the range. Between cuts the set of crossing edges and their
    /// order relative to start and end stay fixed, since crossings were rejected earlier, so one
    /// midpoint ChordInside test stands for each piece wider than Tolerance. Adjacent kept pieces
    /// are returned separately, not merged.
    /// </summary>
    private static List<(double Start,double End)> InsideCorridors(List<List<Segment>> loops,double low,double high,double start,double end,Action? checkpoint)
    {
        var positions=new List<double>{low,high}; foreach(var segment in loops.SelectMany(l=>l)){var a=segment.A;var b=segment.B;positions.Add(a[0]);positions.Add(b[0]);foreach(var offset in new[]{start,end})if(Math.Min(a[1],b[1])<offset && offset<Math.Max(a[1],b[1]))positions.Add(a[0]+((offset-a[1])/(b[1]-a[1]))*(b[0]-a[0]));}
        positions=positions.Select(v=>Math.Max(low,Math.Min(high,v))).Distinct().OrderBy(v=>v).ToList();var intervals=new List<(double Start,double End)>();for(var index=0;index<positions.Count-1;index++){checkpoint?.Invoke();var first=positions[index];var second=positions[index+1];if(second-first>Tolerance && ChordInside(loops,(first+second)/2,start,end))intervals.Add((first,second));}return intervals;
    }
    /// <summary>
    /// Builds chord candidates for one room and one axis between pairs of selected wall faces
    /// running along the tangent, using obstacles already projected in the same frame.
    /// </summary>
    private static List<Dictionary<string,object?>> AxisCandidates(IDictionary<string,object?> room,List<List<Segment>> boundaryLoops,HashSet<long> selectedIds,List<ArchitecturalDimensionRules.Obstacle> obstacles,string axisName,double[] axis,string obligationId,double minSpan,double minFrontage,double laneClearance,Action? checkpoint)
    {
        // The tangent is the axis turned a quarter turn clockwise and must match the tangent used
        // for the obstacle envelopes. Only segments hosted by a selected wall and perpendicular to
        // the axis within Tolerance become opposites; V is their mean axis position, and Low and
        // High are their tangent extent.
        var tangent=new[]{axis[1],-axis[0]};var loops=ProjectLoops(boundaryLoops,tangent,axis);var opposites=new List<Segment>();foreach(var segment in loops.SelectMany(l=>l)){var direction=Sub(segment.End,segment.Start);if(segment.WallId is null||!selectedIds.Contains(segment.WallId.Value)||Math.Abs(Dot(direction,axis))/Length(direction)>Tolerance)continue;segment.Low=Math.Min(segment.A[0],segment.B[0]);segment.High=Math.Max(segment.A[0],segment.B[0]);segment.V=(segment.A[1]+segment.B[1])/2;opposites.Add(segment);}
        // Sorting by V first means first.V ≤ second.V in each pair below, so second.V - first.V is
        // the clear span; the other keys fix the order for ties.
        opposites=opposites.OrderBy(s=>s.V).ThenBy(s=>s.WallId).ThenBy(s=>s.LoopIndex).ThenBy(s=>s.SegmentIndex).ToList();var candidates=new List<Dictionary<string,object?>>();
        for(var firstIndex=0;firstIndex<opposites.Count;firstIndex++)for(var secondIndex=firstIndex+1;secondIndex<opposites.Count;secondIndex++){
            // Pairs on one wall, pairs closer than minSpan, and pairs whose tangent extents share
            // less than minFrontage are skipped; e.g. extents 0..4 and 1..6 overlap on 1..4, a
            // frontage of 3.
            checkpoint?.Invoke();var first=opposites[firstIndex];var second=opposites[secondIndex];if(first.WallId==second.WallId||second.V-first.V<minSpan)continue;var overlapLow=Math.Max(first.Low,second.Low);var overlapHigh=Math.Min(first.High,second.High);if(overlapHigh-overlapLow<minFrontage)continue;
            // The two host walls are passed as allowed ids to the obstacle checks, since the chord
            // ends on their faces.
            var allowed=new HashSet<long>{first.WallId!.Value,second.WallId!.Value};
            // Each free interval gets a single line at its centre when its width is at most twice
            // laneClearance, and otherwise two lines each inset laneClearance from one side. With
            // laneClearance 0.5, free 0..3 gives u = 0.5 and 2.5, while free 0..0.8 gives u = 0.4
            // with clearance 0.4, reported as reduced.
            foreach(var corridor in InsideCorridors(loops,overlapLow,overlapHigh,first.V,second.V,checkpoint)){foreach(var free in ArchitecturalDimensionRules.FreeCorridors(obstacles,corridor.Start,corridor.End,first.V,second.V,allowed,checkpoint)){var usable=free.High-free.Low;if(usable+Tolerance<minFrontage)continue;var clearance=Math.Min(laneClearance,usable/2);var positions=usable<=2*laneClearance+Tolerance?new[]{(free.Low+free.High)/2}:new[]{free.Low+clearance,free.High-clearance};
                        // Each position is rechecked as an exact inside chord and kept only when
                        // PathBlocked returns no value. The record stores the raw overlap
                        // frontage, the usable free width and the actual distance to the nearer
                        // free edge.
                        foreach(var u in positions){if(!ChordInside(loops,u,first.V,second.V))continue;if(!ArchitecturalDimensionRules.PathBlocked(obstacles,u,first.V,second.V,allowed,checkpoint).HasValue)candidates.Add(new Dictionary<string,object?>{["room_id"]=room["id"],["room_uid"]=room["uid"],["obligation_id"]=obligationId,["axis_name"]=axisName,["dim_axis"]=axis,["wall_tangent"]=tangent,["u_position"]=u,["u_low"]=free.Low,["u_high"]=free.High,["v_start"]=first.V,["v_end"]=second.V,["boundary_positions"]=new[]{first.V,second.V},["wall_ids"]=new[]{first.WallId.Value,second.WallId.Value},["boundary_segment_ids"]=new[]{first.Identity,second.Identity},["requested_basis"]="Finish",["basis"]="Finish",["row_kind"]="room_clear",["usable_frontage"]=usable,["frontage"]=overlapHigh-overlapLow,["requested_lane_clearance"]=laneClearance,["actual_lane_clearance"]=Math.Min(u-free.Low,free.High-u),["lane_clearance_reduced"]=clearance+Tolerance<laneClearance,["clear_span"]=second.V-first.V});}
                }
            }
        }
        // Ranks widest usable frontage first, then widest overlap, then wall ids, segment
        // identities and position, and keeps at most MaxCandidatesPerAxis; the casts rely on the
        // value types written above.
        return candidates.OrderByDescending(p=>(double)p["usable_frontage"]).ThenByDescending(p=>(double)p["frontage"]).ThenBy(p=>((long[])p["wall_ids"])[0]).ThenBy(p=>((long[])p["wall_ids"])[1]).ThenBy(p=>((int[][])p["boundary_segment_ids"])[0][0]).ThenBy(p=>((int[][])p["boundary_segment_ids"])[0][1]).ThenBy(p=>((int[][])p["boundary_segment_ids"])[1][0]).ThenBy(p=>((int[][])p["boundary_segment_ids"])[1][1]).ThenBy(p=>(double)p["u_position"]).Take(MaxCandidatesPerAxis).ToList();
    }
    /// <summary>
    /// Builds a warning record whose element_ids holds the room id only when it is truthy; room
    /// fields come from Get, so the call with an empty room gives null ones.
    /// </summary>
    private static Dictionary<string,object?> Issue(IDictionary<string,object?> room,string code,string reason,string obligationId)=>new(){["code"]=code,["severity"]="warning",["reason"]=reason,["obligation_id"]=obligationId,["room_id"]=Get(room,"id",null),["room_uid"]=Get(room,"uid",null),["element_ids"]=PyText.Truthy(Get(room,"id",null))?new object?[]{room["id"]}:Array.Empty<object?>()};
    public static Dictionary<string,object?> PlanNativeRoomDimensions(IEnumerable<IDictionary<string,object?>> rooms,IEnumerable<IDictionary<string,object?>> selectedWallRecords,IEnumerable<IDictionary<string,object?>> contextWallRecords,double[]? rightAxis=null,double[]? upAxis=null,string direction="all",double minSpan=0.5,double minFrontage=0.5,double laneClearance=0.5,Action? checkpoint=null)
    {
        // Rejects unknown directions, nonfinite or nonpositive lengths, and axes that are not
        // perpendicular after normalization; the defaults are (1,0) and (0,1). Horizontal keeps
        // only view_x and vertical only view_y.
        if(direction!="all"&&direction!="horizontal"&&direction!="vertical")throw new ArgumentException("Room dimension direction must be all, horizontal or vertical.");foreach(var value in new[]{minSpan,minFrontage,laneClearance})if(!Finite(value)||value<=0)throw new ArgumentException("Room dimension lengths must be finite and positive.");var right=Normalize(rightAxis??new[]{1d,0});var up=Normalize(upAxis??new[]{0d,1});if(Math.Abs(Dot(right,up))>Tolerance)throw new ArgumentException("Room dimension view axes must be perpendicular.");var axes=new[]{("view_x",right),("view_y",up)}.ToList();if(direction!="all")axes=new List<(string,double[])>{axes[direction=="horizontal"?0:1]};
        // Only positive ids count as selected hosts. Context rows are keyed by id with selected
        // rows written last, so a selected row replaces a context row with the same id, and rows
        // sharing an id keep only the last one.
        var selected=selectedWallRecords.ToList();var selectedIds=new HashSet<long>(selected.Where(r=>Id(r)>0).Select(Id));var context=new Dictionary<long,IDictionary<string,object?>>();foreach(var row in contextWallRecords)context[Id(row)]=row;foreach(var row in selected)context[Id(row)]=row;var envelopes=axes.ToDictionary(a=>a.Item1,a=>ArchitecturalDimensionRules.ProjectObstacles(context.Values,new[]{a.Item2[1],-a.Item2[0]},a.Item2));
        var proposals=new List<Dictionary<string,object?>>();var semantic=new List<Dictionary<string,object?>>();var issues=new List<Dictionary<string,object?>>();var summaries=new List<Dictionary<string,object?>>();var identities=new HashSet<string>(StringComparer.Ordinal);var eligibleCount=0;
        // Rooms are processed in ordinal uid order, then by id, so output order does not depend on
        // input order.
        foreach(var room in rooms.OrderBy(r=>PyText.Str(Get(r,"uid","")),StringComparer.Ordinal).ThenBy(Id)){checkpoint?.Invoke();
            // Ineligible rooms get only a summary, with no requirement or issue.
            if(!PyText.Truthy(Get(room,"eligible",false))){summaries.Add(new(){["room_id"]=Get(room,"id",null),["room_uid"]=Get(room,"uid",null),["eligible"]=false,["proposal_count"]=0});continue;}
            // Throws unless an eligible room has a truthy uid and id, and on a repeated uid, since
            // the uid forms the requirement ids.
            if(!PyText.Truthy(Get(room,"uid",null))||!PyText.Truthy(Get(room,"id",null)))throw new ArgumentException("Eligible native Rooms require stable UID and element identity.");var uid=PyText.Str(room["uid"]);if(!identities.Add(uid))throw new ArgumentException("Native Room input contains duplicate room UIDs.");eligibleCount++;
            var requirements=new List<Dictionary<string,object?>>();
            // One requirement per requested axis, with id "intent:native_room:<uid>:<axis name>";
            // it is added as unverified, this method leaves it so, and proposals refer to it
            // through obligation_id.
            foreach(var axis in axes){var id="intent:native_room:"+uid+":"+axis.Item1;var requirement=new Dictionary<string,object?>{["id"]=id,["kind"]="room_clear",["host_id"]=room["id"],["room_id"]=room["id"],["room_uid"]=room["uid"],["axis_name"]=axis.Item1,["axis"]=axis.Item2,["source_ids"]=new object?[]{room["id"]},["state"]="unverified",["reason"]="Requested native Room clear dimension has no verified native row",["requested_basis"]="Finish"};semantic.Add(requirement);requirements.Add(requirement);}
            // A boundary failure produces one issue per axis requirement, carrying the
            // ReadBoundary reason, and no proposals for the room.
            var boundary=ReadBoundary(room,checkpoint);var roomPlanned=0;if(boundary.Reason!=null){foreach(var requirement in requirements)issues.Add(Issue(room,"native_room_boundary_unsupported",boundary.Reason!,(string)requirement["id"]!));}
            else {var loops=boundary.Loops!;if(!Rectangular(loops)){var reviewId="intent:native_room:"+uid+":shape_review";var reviewReason="Irregular or holed Room requires supplementary shape review; representative clear rows do not dimension its full construction shape.";semantic.Add(new(){["id"]=reviewId,["kind"]="room_shape_review",["host_id"]=room["id"],["room_id"]=room["id"],["room_uid"]=room["uid"],["source_ids"]=new object?[]{room["id"]},["state"]="unverified",["reason"]=reviewReason});issues.Add(Issue(room,"native_room_shape_review",reviewReason,reviewId));}
                // Non-rectangular rooms still get candidates, since the shape-review entry above
                // only marks that the rows miss part of the shape. An axis with no candidate
                // yields an unresolved issue tied to its requirement id.
                foreach(var requirement in requirements){var axisName=(string)requirement["axis_name"]!;var obligationId=(string)requirement["id"]!;var generated=AxisCandidates(room,loops,selectedIds,envelopes[axisName],axisName,(double[])requirement["axis"]!,obligationId,minSpan,minFrontage,laneClearance,checkpoint);proposals.AddRange(generated);roomPlanned+=generated.Count;if(generated.Count==0)issues.Add(Issue(room,"native_room_clear_unresolved","No finite Finish-boundary chord between selected wall hosts satisfies room containment, frontage and visible context clearance.",obligationId));}}
            // The rectangular flag is computed only when the boundary was read, and is false
            // otherwise.
            summaries.Add(new(){["room_id"]=room["id"],["room_uid"]=room["uid"],["number"]=Get(room,"number",""),["name"]=Get(room,"name",""),["eligible"]=true,["proposal_count"]=roomPlanned,["boundary_supported"]=boundary.Loops!=null,["rectangular"]=boundary.Loops!=null&&Rectangular(boundary.Loops)});
        }
        // With no eligible room, each axis gets one placeholder requirement with null room fields
        // and one unavailable issue.
        if(eligibleCount==0){foreach(var axis in axes){var id="intent:native_room:none:"+axis.Item1;var reason="No eligible native Room is available in the requested phase/view scope.";semantic.Add(new(){["id"]=id,["kind"]="room_clear",["room_id"]=null,["room_uid"]=null,["axis_name"]=axis.Item1,["axis"]=axis.Item2,["source_ids"]=Array.Empty<object?>(),["state"]="unverified",["reason"]=reason});issues.Add(Issue(new Dictionary<string,object?>(),"native_room_unavailable",reason,id));}}
        // Proposals are listed in room order, then axis order, then rank.
        return new(){["proposals"]=proposals,["semantic_requirements"]=semantic,["issues"]=issues,["room_summaries"]=summaries};
    }
}
