/*
 * Collects planned dimension rows as keyed dictionaries and detects repeated dimensions.
 * RecordPrepared turns a line, its references and their positions (in feet) into a requirement row
 * in millimetres. Add registers a dimension under a key built from its sorted references, and
 * Contains checks a new dimension against those entries, counting hits in DuplicateMatches.
 * Contains only finds what Add has already stored. Two plain holders carry wall-end and opening
 * reference results.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.Annotation;
internal sealed class DimensionLayoutIndex {
    private const double MmPerFoot = 304.8;
    public List<Dictionary<string,object?>> Requirements { get; } = new();
    public List<Dictionary<string,object?>> SemanticRequirements { get; } = new();
    public HashSet<long> ExcludedLocalHostIds { get; } = new();
    public int DuplicateMatches { get; private set; }
    private readonly Dictionary<string,List<(XYZ direction,XYZ origin)>> _rows = new(StringComparer.Ordinal);
    public void RecordPrepared(Document document,Line line,ReferenceArray references,IReadOnlyList<double> positions,string kind){
        var direction=line.Direction.Normalize(); var refs=references.Cast<Reference>().ToList();
        // The row's host is the owner of the first reference, so an empty array throws here.
        // values_mm holds the gaps between neighbouring positions: positions 0, 1.0 and 2.5 ft
        // give 304.8 and 457.2 mm.
        var row=new Dictionary<string,object?>{["id"]="row:"+Requirements.Count,["kind"]=kind,["host_id"]=Ids.Value(refs[0].ElementId),["source_ids"]=refs.Select(r=>Ids.Value(r.ElementId)).Distinct().ToList(),["refs"]=refs.Select(r=>r.ConvertToStableRepresentation(document)).ToList(),["positions_mm"]=positions.Select(v=>v*MmPerFoot).ToList(),["reference_owners"]=refs.Select(r=>Ids.Value(r.ElementId)).ToList(),["values_mm"]=positions.Skip(1).Select((v,index)=>(v-positions[index])*MmPerFoot).ToList(),["axis"]=new[]{direction.X,direction.Y,direction.Z},["direct"]=kind is "overall" or "facade_overall" or "grid_overall" or "room_clear",["obligation_ids"]=new List<string>()};
        if(kind is "overview_chain" or "overview_overall" or "room_clear"){
            // The normal is the direction turned 90° in plan. position_mm is the line's signed
            // offset along it, so parallel lines in one lane share a value.
            var normal=new XYZ(-direction.Y,direction.X,0);
            var point=((Curve)line).GetEndPoint(0);
            row["line_witness"]=new Dictionary<string,object?>{["normal"]=new[]{normal.X,normal.Y,normal.Z},["position_mm"]=point.DotProduct(normal)*MmPerFoot,["tolerance_mm"]=1.0,["basis"]=kind=="room_clear"?"planned_native_room_lane":"overview_setting_out_lane"};
            if(kind.StartsWith("overview_",StringComparison.Ordinal)){row["direct"]=true;row["exact_references_only"]=true;row["measurement_basis"]="view_visible_setting_out";}
        }
        Requirements.Add(row);
    }
    /// <summary>
    /// Sorting the stable strings gives the same key for the same references in any order.
    /// </summary>
    private static string Signature(Document document,ReferenceArray references)=>Json.Dumps(references.Cast<Reference>().Select(r=>r.ConvertToStableRepresentation(document)).OrderBy(x=>x,StringComparer.Ordinal).ToArray(),null,128);
    public void Add(Document document,Line line,ReferenceArray references){
        var signature=Signature(document,references);
        // Several lines can share one key, so each key keeps a list of direction and origin pairs.
        if(!_rows.TryGetValue(signature,out var rows)) _rows[signature]=rows=new List<(XYZ,XYZ)>();
        rows.Add((line.Direction.Normalize(),((Curve)line).IsBound?((Curve)line).GetEndPoint(0):line.Origin));
    }
    public bool Contains(Document document,Line line,ReferenceArray references){
        if(!_rows.TryGetValue(Signature(document,references),out var rows))
            return false;
        var direction=line.Direction.Normalize();
        var origin=((Curve)line).IsBound?((Curve)line).GetEndPoint(0):line.Origin;
        foreach(var row in rows){
            // Skips stored lines that are not parallel or antiparallel, within 1e-6 of a unit dot
            // product.
            if(Math.Abs(Math.Abs(direction.DotProduct(row.direction))-1)>1e-6)
                continue;
            var delta=origin-row.origin;
            var perpendicular=delta-(row.direction*delta.DotProduct(row.direction));
            // Compares the squared off-axis distance with 1 mm squared. A 0.5 mm sideways offset
            // matches, while 2 mm does not.
            if(perpendicular.DotProduct(perpendicular)<=Math.Pow(1.0/MmPerFoot,2)){
                DuplicateMatches++;
                return true;
            }
        }
        return false;
    }
}
/// <summary>
/// IsValid needs both references. The positions and neighbour lists may stay empty.
/// </summary>
public sealed class WallEndReferenceResolution { public Reference? StartReference { get; set; } public Reference? EndReference { get; set; } public List<long> AnchorNeighborIds { get; } = new(); public List<long> CollinearChainIds { get; } = new(); public double? StartPositionFt { get; set; } public double? EndPositionFt { get; set; } public string Strategy { get; set; }="none"; public string DiagnosticReason { get; set; }=""; public bool IsValid => StartReference is not null && EndReference is not null; }
/// <summary>
/// InsertId starts as InvalidElementId until it is set.
/// </summary>
public sealed class OpeningReferenceEntry { public ElementId InsertId { get; set; } = ElementId.InvalidElementId; public List<(Reference reference,double positionFt,string edge)> References { get; set; } = new(); public string CategoryName { get; set; } = ""; public string UnsupportedReason { get; set; } = ""; }
