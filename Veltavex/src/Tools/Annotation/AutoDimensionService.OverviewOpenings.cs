/*
 * Works with the overview view that an auto-dimension run keeps. It brings that view to the front
 * once no transaction is open. It picks the door and window instances hosted by the given walls
 * and turns each wall's openings into one native dimension chain, plus one requirement record per
 * opening. Other helpers read a wall's planar faces and vertical edges into OverviewProof records,
 * project a face's straight trim onto a tangent to get merged spans, and reduce graphics records
 * to hashed model-line primitives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Veltavex.Tools.Annotation
{
public sealed partial class AutoDimensionService
{
/// <summary>
/// Returns false without touching the UI when the report is unsuccessful, is a dry run or has no
/// overview_views. Otherwise it uses only the first entry's overview_view_id. If that view is
/// already active it is shown at once. If not, a view change is requested and an Idling handler
/// confirms it later, so true means the view was shown or requested, not that the change was
/// confirmed.
/// </summary>
public static bool RevealOverview(
Autodesk.Revit.UI.UIDocument uidoc,
Dictionary<string, object> report,
Action<string> onStatus = null)
{
// The value must be exactly a List<Dictionary<string, object>>; any other list type is treated as
// having no views.
if (!GetBool(report, "success", false) ||
        GetBool(report, "dry_run", false) ||
        !report.TryGetValue("overview_views", out var values) ||
        !(values is List<Dictionary<string, object>> views) ||
        views.Count == 0)
    return false;
Autodesk.Revit.DB.Document doc = uidoc.Document;
// A modifiable document means a transaction is still open, so the method refuses rather than
// changing views inside it.
if (doc.IsModifiable)
    throw new InvalidOperationException("Finish the model transaction before opening the overview.");
var overview = doc.GetElement(Veltavex.Shared.Revit.Ids.Create(Convert.ToInt64(
        views[0]["overview_view_id"],
        System.Globalization.CultureInfo.InvariantCulture))) as Autodesk.Revit.DB.View
    ?? throw new InvalidOperationException("The retained overview is unavailable.");
string target = overview.UniqueId;
Dictionary<string, object> identity = OverviewRecord(overview);
// The view's own record must still name this view as its target and point to a source element that
// still exists; a missing record, a different target or a deleted source all fail here.
if (identity == null || !Equals(identity["target_uid"], target) ||
        doc.GetElement((string)identity["source_uid"]) == null)
    throw new InvalidOperationException("The retained overview no longer matches its owned source.");
// Already active: show it directly and skip the Idling wait.
if (uidoc.ActiveView.UniqueId == target)
{
ShowActive(uidoc, overview);
return true;
}
Autodesk.Revit.UI.UIApplication application = uidoc.Application;
int ticks = 0;
EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> callback = null;
// Runs on each Idling event until the active view is the target and its record still checks out,
// then unsubscribes itself and shows it. ticks limits the wait: on the 401st call it unsubscribes
// and reports that the change was not confirmed.
callback = delegate(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs args)
{
if (++ticks > 400)
{
application.Idling -= callback;
onStatus?.Invoke("The clash-free overview view change was not confirmed.");
return;
}
if (!(sender is Autodesk.Revit.UI.UIApplication current))
    return;
var activeDoc = current.ActiveUIDocument?.Document;
// Ticks with no active document or with an open transaction are skipped, but they still count
// toward the limit.
if (activeDoc == null || activeDoc.IsModifiable)
    return;
var active = current.ActiveUIDocument.ActiveView;
Dictionary<string, object> activeIdentity = OverviewRecord(active);
if (active.UniqueId != target || activeIdentity == null || !Equals(activeIdentity["target_uid"], target) ||
        activeDoc.GetElement((string)activeIdentity["source_uid"]) == null)
    return;
application.Idling -= callback;
ShowActive(current.ActiveUIDocument, active);
onStatus?.Invoke("Opened the clash-free sectioned output view.");
};
application.Idling += callback;
// If the request throws, the handler is removed so it does not stay subscribed, and the exception
// is rethrown.
try { uidoc.RequestViewChange(overview); }
catch { application.Idling -= callback; throw; }
return true;
}
/// <summary>
/// Collects family instances in the view that are not hidden, are hosted by one of walls, and are
/// either doors with include_doors set or windows with include_windows set. Both flags default to
/// false, so settings without them give an empty list. Results are ordered by id value, so grouping
/// and output order repeat from run to run.
/// </summary>
private static List<Autodesk.Revit.DB.FamilyInstance> OverviewOpenings(
Autodesk.Revit.DB.Document doc,
Autodesk.Revit.DB.View view,
IReadOnlyList<Autodesk.Revit.DB.Wall> walls,
Dictionary<string, object> settings)
{
var wallIds = new HashSet<long>(System.Linq.Enumerable.Select(
walls,
wall => Veltavex.Shared.Revit.Ids.Value(wall.Id)));
using (var collector = new Autodesk.Revit.DB.FilteredElementCollector(doc, view.Id))
return System.Linq.Enumerable.ToList(
System.Linq.Enumerable.OrderBy(
System.Linq.Enumerable.Where(
System.Linq.Enumerable.Cast<Autodesk.Revit.DB.FamilyInstance>(
collector.OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))),
instance => instance.Host != null &&
            wallIds.Contains(Veltavex.Shared.Revit.Ids.Value(instance.Host.Id)) &&
            !instance.IsHidden(view) &&
            instance.Category != null &&
            ((Veltavex.Shared.Revit.Ids.SignedValue(instance.Category.Id) ==
            (long)Autodesk.Revit.DB.BuiltInCategory.OST_Doors &&
            GetBool(settings, "include_doors", false)) ||
            (Veltavex.Shared.Revit.Ids.SignedValue(instance.Category.Id) ==
            (long)Autodesk.Revit.DB.BuiltInCategory.OST_Windows &&
            GetBool(settings, "include_windows", false)))),
instance => Veltavex.Shared.Revit.Ids.Value(instance.Id)));
}
/// <summary>
/// For each wall hosting selected openings, builds one chain from the wall's two end references
/// plus each opening's two jamb references, probes it, and creates it outside the wall body.
/// Returns the number of dimensions created and appends issues, created rows, requirement records
/// and offered ids to the caller's lists.
/// </summary>
private int CreateOverviewOpeningRows(
Autodesk.Revit.DB.View view,
List<Autodesk.Revit.DB.Wall> walls,
Dictionary<string, object> settings,
Autodesk.Revit.DB.DimensionType style,
DimensionLayoutIndex index,
List<Dictionary<string, object>> created,
List<Dictionary<string, object>> issues,
List<Dictionary<string, object>> requirements,
HashSet<long> offered)
{
// An overview opening finding, reported on the overview view against the element id.
Dictionary<string, object> Issue(long id, string reason) => new Dictionary<string, object>
{ ["view_name"] = view.Name, ["category"] = "Overview hosted opening", ["element_id_text"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["reason"] = reason };
int count = 0;
foreach (var group in OverviewOpenings(_doc, view, walls, settings)
.GroupBy(opening => Veltavex.Shared.Revit.Ids.Value(opening.Host.Id)))
{
// The group key came from a host found in walls, so one match is expected; a wall listed twice
// would make Single throw.
var wall = System.Linq.Enumerable.Single(walls, candidate =>
        Veltavex.Shared.Revit.Ids.Value(candidate.Id) == group.Key);
if (!(wall.Location is Autodesk.Revit.DB.LocationCurve location) ||
        !(location.Curve is Autodesk.Revit.DB.Line line))
{
issues.Add(Issue(group.Key, "Hosted opening has no linear native wall anchors."));
continue;
}
Autodesk.Revit.DB.XYZ axis = line.Direction.Normalize();
Autodesk.Revit.DB.XYZ normal = DeterminePlacementNormal(
        wall, line, "architectural", GetString(settings, "wall_side", "external"), null);
// 0.32808398950131235 ft equals 100 mm.
WallEndReferenceResolution anchors = DimensionReferences.ResolveWallEndReferences(
        _doc,
        wall,
        view,
        axis,
        walls,
        0.32808398950131235);
(double Min, double Max)? bodyBounds = NativeWallBodyBounds(wall, normal);
if (!anchors.IsValid || !bodyBounds.HasValue)
{
issues.Add(Issue(group.Key, "Opening chain has no verified native host ends and full-body printed clearance."));
continue;
}
// The chain starts with the wall's two end anchors; jamb pairs are appended after them.
var references = new List<(Autodesk.Revit.DB.Reference Reference, double Position)>
{
(anchors.StartReference, anchors.StartPositionFt.Value),
(anchors.EndReference, anchors.EndPositionFt.Value)
};
var resolved = new List<Autodesk.Revit.DB.FamilyInstance>();
var unsupported = new List<Autodesk.Revit.DB.FamilyInstance>();
bool hostOnly = false;
foreach (var opening in group)
{
OpeningReferenceEntry entry = DimensionReferences.ResolveOpeningReferencesOnWall(
            _doc,
            wall,
            opening,
            axis,
            "jambs");
// Only openings that resolve to exactly two jamb references take part; the others are reported and
// left out.
if (entry.References.Count != 2)
{
issues.Add(Issue(
        Veltavex.Shared.Revit.Ids.Value(opening.Id),
        entry.UnsupportedReason ??
        "Opening requires two distinct original named jamb references."));
continue;
}
// An opening is added here before validation, so this list holds every opening that had two
// references, even if ValidateGroup then rejects it. The wall gets a row only when this list is
// non-empty.
unsupported.Add(opening);
try
{
List<(Autodesk.Revit.DB.Reference Reference, double Position)> openingReferences =
entry.References.Select(item => (Reference: item.reference, Position: item.positionFt)).OrderBy(item => item.Position).ToList();
OpeningCalibrationRules.ValidateGroup(
            openingReferences.Select(item => item.Position),
            "jambs");
references.AddRange(openingReferences);
resolved.Add(opening);
}
catch (UnsupportedOpeningReferencesException ex) when (CanOmitOpeningFailure(ex))
{
issues.Add(Issue(
            Veltavex.Shared.Revit.Ids.Value(opening.Id),
            "Opening " + Veltavex.Shared.Revit.Ids.Text(opening.Id) +
            " omitted from wall " + Veltavex.Shared.Revit.Ids.Text(wall.Id) +
            ": " + ex.Message));
}
}
if (unsupported.Count == 0)
continue;
// The offset is the body's far bound plus 6 mm of paper scaled to model feet. At scale 100 that
// adds 600 / 304.8 ≈ 1.97 ft.
double offset = bodyBounds.Value.Max +
        6d * view.Scale / 304.8;
Autodesk.Revit.DB.XYZ start = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
// Projects the wall midpoint onto the view plane through view.Origin, then shifts it along normal
// so that, with normal perpendicular to the view direction, its normal coordinate becomes offset.
Autodesk.Revit.DB.XYZ point =
start - view.ViewDirection * (start - view.Origin).DotProduct(view.ViewDirection) +
normal * (offset - start.DotProduct(normal));
if (resolved.Count > 0)
{
try
{
// The combined chain is checked before it is created. On a failure that can be omitted, every
// opening on this wall is dropped and the chain falls back to the two host anchors.
ProbeOpeningReferenceChain(_doc, view, point, axis, references, style);
}
catch (UnsupportedOpeningReferencesException ex) when (CanOmitOpeningFailure(ex))
{
issues.Add(Issue(
            Veltavex.Shared.Revit.Ids.Value(wall.Id),
            "Wall " + Veltavex.Shared.Revit.Ids.Text(wall.Id) +
            ": openings " + string.Join(", ", resolved.Select(
            opening => Veltavex.Shared.Revit.Ids.Text(opening.Id))) +
            " omitted; wall length retained. " + ex.Message));
references = new List<(Autodesk.Revit.DB.Reference Reference, double Position)>
{
(anchors.StartReference, anchors.StartPositionFt.Value),
(anchors.EndReference, anchors.EndPositionFt.Value)
};
resolved.Clear();
hostOnly = true;
}
}
// This also covers walls where every opening failed validation.
if (resolved.Count == 0)
hostOnly = true;
Autodesk.Revit.DB.Dimension dimension = TryCreateLinearDimensionRow(
        _doc,
        view,
        line,
        axis,
        normal,
        offset - start.DotProduct(normal),
        view.Origin.Z,
        references,
        style,
        "overview_chain",
        index,
        true,
        out bool accepted,
        out _);
// Neither created nor accepted: this wall gets no requirement tagging, no row and no requirement
// records.
if (dimension == null && !accepted)
continue;
// Takes the last requirement in the index to be the one just recorded for this row and tags it
// with the opening obligation ids; the list is empty for a host-only chain.
index.Requirements.Last()["obligation_ids"] = System.Linq.Enumerable.ToList(
System.Linq.Enumerable.Select(
resolved,
opening => "overview:opening:" + opening.UniqueId));
if (dimension != null)
{
Dictionary<string, object> row = BuildCreatedRowSummary(
        view,
        dimension,
        "overview_chain",
        Veltavex.Shared.Revit.Ids.Text(wall.Id));
row["overview_role"] = hostOnly ? "opening_chain_anchor_fallback" : "hosted_opening_chain";
row["measurement_basis"] = hostOnly ? "native_host_anchors" : "native_two_anchor_hosted_opening";
row["opening_ids"] = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
        resolved, opening => Veltavex.Shared.Revit.Ids.Value(opening.Id)));
created.Add(row);
count++;
}
// Requirement records are still written when the row was accepted without a dimension; they are
// then marked unverified with no dimension id.
foreach (var opening in resolved)
{
offered.Add(Veltavex.Shared.Revit.Ids.Value(opening.Id));
requirements.Add(new Dictionary<string, object>
{
["id"] = "overview:opening:" + opening.UniqueId,
["kind"] = "opening_width_and_setting_out",
["owner_id"] = Veltavex.Shared.Revit.Ids.Value(opening.Id),
["host_id"] = Veltavex.Shared.Revit.Ids.Value(wall.Id),
["state"] = dimension == null ? "unverified" : "verified",
["native_measurement_verified"] = dimension != null,
["basis"] = "native_two_anchor_hosted_opening",
["dimension_id"] = dimension == null
    ? (long?)null
    : Veltavex.Shared.Revit.Ids.Value(dimension.Id)
});
}
}
return count;
}
/// <summary>
/// Returns the lowercase hex SHA-256 of the UTF-8 JSON of CanonicalEvidence(value), which is 64
/// characters. Equal canonical evidence gives equal digests, so the digest works as a content key
/// for primitive ids.
/// </summary>
private static string OverviewDigest(object value)
{
using (var sha = System.Security.Cryptography.SHA256.Create())
return BitConverter.ToString(
        sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
        Veltavex.Shared.Core.IronPythonJson.Dumps(CanonicalEvidence(value)))))
        .Replace("-", "").ToLowerInvariant();
}
/// <summary>
/// Sorts by Min, then by Max, and folds each interval into the previous one when it starts no more
/// than 1e-6 past that one's end. Example: (0,2), (2.0000005,3), (5,6) gives (0,3), (5,6). Empty
/// input gives an empty list.
/// </summary>
private static List<(double Min, double Max)> MergeOverviewIntervals(
    IEnumerable<(double Min, double Max)> intervals)
{
var result = new List<(double Min, double Max)>();
foreach (var item in System.Linq.Enumerable.ThenBy(
    System.Linq.Enumerable.OrderBy(intervals, value => value.Min),
    value => value.Max))
{
if (result.Count > 0 && item.Min <= result[result.Count - 1].Max + 1E-06)
result[result.Count - 1] = (result[result.Count - 1].Min, Math.Max(result[result.Count - 1].Max, item.Max));
else result.Add(item);
}
return result;
}
/// <summary>
/// Reads the wall's fine-detail geometry with references. It adds one proof per planar face whose
/// edges are all bounded lines and one per vertical straight edge. Geometry instances, curved faces
/// and faces with curved trim are reported in issues, not approximated. ResolveOverviewReference
/// takes doc and wall by ref, so later items and the stable keys use whatever it leaves in them.
/// </summary>
private static List<OverviewProof> NativeOverviewProofs(
Autodesk.Revit.DB.Document doc,
Autodesk.Revit.DB.Wall wall,
List<string> issues)
{
var proofs = new List<OverviewProof>();
using (var options = new Autodesk.Revit.DB.Options
{ ComputeReferences = true, IncludeNonVisibleObjects = false, DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine })
using (Autodesk.Revit.DB.GeometryElement geometry = wall.get_Geometry(options))
{
if (geometry == null) return proofs;
foreach (var item in geometry)
{
if (item is Autodesk.Revit.DB.GeometryInstance)
{ issues.Add("Original wall geometry instance occurrence is unsupported in scanner v1."); continue; }
if (!(item is Autodesk.Revit.DB.Solid solid) || solid.Volume <= 0) continue;
foreach (var faceObject in solid.Faces)
{
if (!(faceObject is Autodesk.Revit.DB.PlanarFace face))
{ issues.Add("Curved wall face has no exact straight scanner support."); continue; }
Autodesk.Revit.DB.Reference reference = ResolveOverviewReference(face.Reference, ref doc, ref wall);
if (reference == null) continue;
var loops = new List<List<(Autodesk.Revit.DB.XYZ Start, Autodesk.Revit.DB.XYZ End)>>();
bool curved = false;
foreach (Autodesk.Revit.DB.EdgeArray loop in face.EdgeLoops)
{
var segments = new List<(Autodesk.Revit.DB.XYZ Start, Autodesk.Revit.DB.XYZ End)>();
foreach (Autodesk.Revit.DB.Edge edgeObject in loop)
using (Autodesk.Revit.DB.Curve curve = edgeObject.AsCurve())
{
// A single edge that is not a line, or is unbounded, marks the whole face as curved; the other
// edges are still read, but the face is dropped.
if (!(curve is Autodesk.Revit.DB.Line) || !curve.IsBound) { curved = true; continue; }
segments.Add((curve.GetEndPoint(0), curve.GetEndPoint(1)));
}
loops.Add(segments);
}
if (!curved && loops.Count > 0)
proofs.Add(new OverviewProof
{
Reference = reference,
Key = reference.ConvertToStableRepresentation(doc),
Origin = face.Origin,
Normal = face.FaceNormal,
Trim = loops
});
else issues.Add("Native face trim is curved or unavailable; no approximation used.");
}
foreach (Autodesk.Revit.DB.Edge edgeObject in solid.Edges)
using (Autodesk.Revit.DB.Curve curve = edgeObject.AsCurve())
{
if (!(curve is Autodesk.Revit.DB.Line) || !curve.IsBound) continue;
Autodesk.Revit.DB.XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
// Keeps only edges whose ends share X and Y within 1e-6, that is, vertical edges. For these the
// proof stores the start in Origin and the end in Normal.
if (Math.Sqrt(Math.Pow(start.X - end.X, 2) + Math.Pow(start.Y - end.Y, 2)) > 1E-06) continue;
Autodesk.Revit.DB.Reference reference = ResolveOverviewReference(
edgeObject.Reference, ref doc, ref wall);
if (reference != null) proofs.Add(new OverviewProof
{
Reference = reference,
Key = reference.ConvertToStableRepresentation(doc),
Kind = "vertical_edge",
Origin = start,
Normal = end
});
}
}
}
return proofs;
}
/// <summary>
/// Maps each trim segment to (position along tangent, Z) and cuts the tangent axis at every segment
/// end. For each slice it takes the Z values where segments cross the slice midpoint. It keeps the
/// slice if the sorted crossings, taken in pairs, give a gap over 1e-6, and skips slices with an
/// odd count. Example: a face spanning t 0 to 4 and Z 0 to 3 gives crossings 0 and 3 at t=2, so the
/// result is (0,4).
/// </summary>
private static List<(double Min, double Max)> ProjectOverviewFace(
OverviewProof proof,
Autodesk.Revit.DB.XYZ tangent)
{
List<(double, double, double, double)> segments = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
System.Linq.Enumerable.SelectMany(proof.Trim, loop => loop),
segment => (segment.Start.DotProduct(tangent), segment.Start.Z,
segment.End.DotProduct(tangent), segment.End.Z)));
var breaks = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
System.Linq.Enumerable.Distinct(System.Linq.Enumerable.SelectMany(segments,
segment => new[] { segment.Item1, segment.Item3 })), value => value));
var spans = new List<(double Min, double Max)>();
for (int index = 0; index + 1 < breaks.Count; index++)
{
double min = breaks[index], max = breaks[index + 1];
if (max - min <= 1E-06) continue;
double middle = (min + max) / 2;
var hits = new List<double>();
foreach (var segment in segments)
if (segment.Item1 > middle != segment.Item3 > middle)
hits.Add(segment.Item2 + (middle - segment.Item1) /
        (segment.Item3 - segment.Item1) * (segment.Item4 - segment.Item2));
hits.Sort();
if (hits.Count % 2 != 0) continue;
for (int hit = 0; hit + 1 < hits.Count; hit += 2)
if (hits[hit + 1] - hits[hit] > 1E-06) { spans.Add((min, max)); break; }
}
return MergeOverviewIntervals(spans);
}
/// <summary>
/// Keeps records that are not annotation, not filled, are model_line or model_polyline, use
/// host_world_ft_final_hlr space and have at least two points. Each becomes a primitive keyed by a
/// digest of its identity, category, kind and points. source_record_index counts every record,
/// skipped ones included, so it points back to the record's position in records.
/// </summary>
private static List<Dictionary<string, object>> OverviewPrimitives(
Dictionary<string, object> graphics)
{
var result = new List<Dictionary<string, object>>();
int source = 0;
foreach (Dictionary<string, object> record in (List<Dictionary<string, object>>)graphics["records"])
{
int index = source++;
string kind = (string)record["kind"];
if (Convert.ToBoolean(record.GetValueOrDefault("annotation", false),
System.Globalization.CultureInfo.InvariantCulture) ||
(kind != "model_line" && kind != "model_polyline") ||
(string)record["coordinate_space"] != "host_world_ft_final_hlr" ||
Convert.ToBoolean(record.GetValueOrDefault("filled", false),
System.Globalization.CultureInfo.InvariantCulture) ||
!(record["points"] is double[][] points) ||
points.Length < 2) continue;
var identity = new object[] { record["document_uid"], record["owner_uid"], record["id"],
record["link_instance_id"], record["instance_path"] };
result.Add(new Dictionary<string, object>
{
["id"] = "primitive:" + OverviewDigest(new object[] { identity, record["category_id"], kind, points }),
["owner_id"] = record["id"],
["owner_uid"] = record["owner_uid"],
["document_uid"] = record["document_uid"],
["occurrence_uid"] = record["occurrence_uid"],
["link_instance_id"] = record["link_instance_id"],
["instance_path"] = record["instance_path"],
["category_id"] = record["category_id"],
["points"] = points,
["source_record_index"] = (object)index
});
}
return result;
}
}
}
