/*
 * Places exterior native dimension rows onto verified surface lanes, and supplies the record,
 * geometry and serialization helpers that this placement and the dimension-text handling rely on.
 * PlaceNativeSurfaceRows first sorts host walls into facade clusters and physical runs. It then
 * checks each exterior multi-host or facade-total row for one connected component, one run or a
 * common facade, and measured physical bounds. Rows that pass become fact records for
 * ArchitecturalLaneRules.PlanSurfaceLanes, and placed lanes move the row origin outward. The small
 * holder classes carry captured evidence, curtain envelopes, local rows and text-handle state
 * between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation
{
    public sealed partial class AutoDimensionService
    {
        private static readonly Guid OverviewSchemaId = new Guid("9bd99e4d-e469-41c4-a769-3cd5dafb6545");
        /// <summary>
        /// Holds captured overview data: plain and snapshot records, references keyed by ordinal
        /// string, and a list of issue records.
        /// </summary>
        private sealed class OverviewCapture { public Dictionary<string,object> Plain=new Dictionary<string,object>(); public Dictionary<string,object> Snapshot=new Dictionary<string,object>(); public Dictionary<string,Reference> Bindings=new Dictionary<string,Reference>(StringComparer.Ordinal); public List<Dictionary<string,object>> Issues=new List<Dictionary<string,object>>(); }
        /// <summary>
        /// A planar-face proof carries its reference, an origin and normal, and trim loops stored
        /// as lists of start/end segments.
        /// </summary>
        private sealed class OverviewProof { public string Key=""; public string Kind="planar_face"; public Reference Reference; public XYZ Origin; public XYZ Normal; public List<List<(XYZ Start,XYZ End)>> Trim=new List<List<(XYZ,XYZ)>>(); }
        /// <summary>
        /// Pairs a proof with its kind, role, a scalar coordinate and the lo/hi intervals it covers
        /// along that coordinate.
        /// </summary>
        private sealed class OverviewCandidate { public OverviewProof Proof; public string Kind=""; public string Role=""; public double Coordinate; public List<(double Lo,double Hi)> Intervals=new List<(double,double)>(); }
        private sealed class OverviewMatch { public OverviewCandidate Candidate; public string Occurrence=""; public List<(double Lo,double Hi)> Intervals=new List<(double,double)>(); public HashSet<string> Primitives=new HashSet<string>(StringComparer.Ordinal); }
        /// <summary>
        /// Returns the input rows minus those blocked here or by the lane planner, and mutates
        /// Origin in place on every row given a placed lane. Rows never turned into facts, such as
        /// interior rows, single-host detail rows, and rows stopped by an unverified curtain
        /// envelope, come back with their origins unchanged. Every block or skip is reported
        /// through issues.
        /// </summary>
        private static List<NativeLocalRow> PlaceNativeSurfaceRows(Document doc,View view,DimensionType style,List<NativeLocalRow> rows,ExteriorTopologyRules topology,IReadOnlyList<WallFootprint2D> footprints,double gap,double clearance,double spacing,List<Dictionary<string,object>> issues)
        {
            Dictionary<NativeLocalRow,double> tierSpacing=NativeTierSpacing(doc,view,style,rows,spacing,issues);
            // Only walls that host at least one exterior row take part in facade clustering and
            // run assignment.
            HashSet<long> selected=new HashSet<long>(rows.Where(row=>row.Exterior).SelectMany(row=>row.Hosts));
            List<Dictionary<string,object>> classes=new List<Dictionary<string,object>>();
            foreach(WallFootprint2D footprint in footprints.Where(item=>selected.Contains(item.Id))) {
                Dictionary<string,object> preliminary=topology.Classify(footprint.Id);
                // Footprints whose topology status is not exterior are left out of clustering, so
                // their ids get no facade key below.
                if((string)preliminary["status"]!="exterior") continue;
                int side=Convert.ToInt32(preliminary["side"],CultureInfo.InvariantCulture);
                Dictionary<string,object> candidate=WallRuleRecord(footprint);
                // The footprint normal is flipped by the classified side; for example, a normal of
                // (0,1) with side -1 gives an outward of (0,-1).
                candidate["outward"]=new[]{footprint.Nx*side,footprint.Ny*side};
                candidate["component"]=topology.Component(footprint.Id);
                classes.Add(candidate);
            }
            Dictionary<long,string> facades=new Dictionary<long,string>();
            // The clustering distance is four gaps with a floor of 2: a gap of 0.25 gives 2, and a
            // gap of 1 gives 4.
            foreach(Dictionary<string,object> cluster in ArchitecturalDimensionRules.ClusterExteriorFacades(classes,Math.Max(gap*4,2))) {
                List<long> sorted=((List<long>)cluster["wall_ids"]).OrderBy(value=>value).ToList();
                // The facade key is the JSON of the sorted wall ids, so every wall in one cluster
                // maps to the same string whatever the order in which the cluster listed them.
                string key=Json.Dumps(sorted);
                foreach(long id in (List<long>)cluster["wall_ids"]) facades[id]=key;
            }
            // Each selected wall starts as its own run; exterior multi-host rows other than facade
            // totals then merge their hosts into one continuous run, and a later row overwrites an
            // earlier key for a shared host.
            Dictionary<long,string> runs=selected.ToDictionary(id=>id,id=>"wall:"+id.ToString(CultureInfo.InvariantCulture));
            foreach(NativeLocalRow row in rows.Where(row=>row.Exterior&&row.Kind!="facade_overall"&&row.Hosts.Count>1)) {
                string key="continuous:"+Json.Dumps(row.Hosts.OrderBy(id=>id).ToList());
                foreach(long id in row.Hosts) runs[id]=key;
            }
            List<Dictionary<string,object>> facts=new List<Dictionary<string,object>>();
            // Holds indexes into rows, so the final filter can drop by position.
            HashSet<int> blocked=new HashSet<int>();
            // A blocked row is dropped from placement; an unblocked one keeps its original baseline. Both are reported.
            void NativeBlock(int id,string reason,bool block){if(block)blocked.Add(id);issues.Add(new Dictionary<string,object>{["view_name"]=view.Name??"View",["category"]="Surface Lane",["element_id_text"]=string.Join(",",rows[id].Hosts),["reason"]=reason});}
            Dictionary<string,List<XYZ>> atlas=new Dictionary<string,List<XYZ>>(StringComparer.Ordinal);
            Dictionary<int,XYZ> outwards=new Dictionary<int,XYZ>();
            // Only exterior facade totals and multi-host rows get surface lanes. Ordering by
            // lowest host id, then kind, makes the first row to seed an atlas direction the same
            // on every pass.
            foreach(int rowId in Enumerable.Range(0,rows.Count).Where(id=>rows[id].Exterior&&(rows[id].Kind=="facade_overall"||rows[id].Hosts.Count>1)).OrderBy(id=>rows[id].Hosts.Min(hostId=>hostId)).ThenBy(id=>rows[id].Kind,StringComparer.Ordinal)) {
                NativeLocalRow row=rows[rowId];
                var components=row.Hosts.Select(topology.Component).Distinct().ToList();
                var runIds=row.Hosts.Select(id=>runs[id]).Distinct().ToList();
                var facadeIds=row.Hosts.Select(id=>facades.TryGetValue(id,out string facade)?facade:null).Distinct().ToList();
                string facadeId=facadeIds.Count==1?facadeIds[0]:null;
                // A row is blocked when its hosts span several components, have an unresolved
                // component, or mix runs. A facade total may span runs only when all of its hosts
                // share one facade key.
                if(components.Count!=1||!components[0].HasValue||(runIds.Count!=1&&(row.Kind!="facade_overall"||facadeId==null))) { NativeBlock(rowId,"A surface lane requires one verified connected component and one physical run, or a known common facade for its total.",true); continue; }
                string importance=runIds.Count==1?runIds[0]:"facade_overall:"+facadeId;
                // Rows in the same component and facade, or the same run when there is no facade,
                // share one list of outward directions.
                string atlasKey=Json.Dumps(new object[]{components[0].Value,facadeId??importance});
                List<XYZ> directions;
                if(!atlas.TryGetValue(atlasKey,out directions)) atlas[atlasKey]=directions=new List<XYZ>();
                XYZ own=row.Outward.Normalize();
                // A direction is reused only when X and Y both match within 1e-10, so rows facing
                // opposite ways in one facade keep separate entries.
                XYZ outward=directions.FirstOrDefault(seed=>Math.Abs(seed.X-own.X)<=1e-10&&Math.Abs(seed.Y-own.Y)<=1e-10);
                if(outward==null) { outward=own; directions.Add(own); }
                // Every projection uses the shared atlas direction; the row's
                // own outward is left untouched.
                if(Math.Abs(outward.Z)>1e-10||Math.Abs(row.Axis.DotProduct(outward))>1e-10) { NativeBlock(rowId,"Native row is not perpendicular to a finite horizontal outward direction.",true); continue; }
                // Each entry is the (near, far) projection of one host onto the outward direction;
                // only Far feeds the outer bound fact.
                List<(double Near,double Far)> bounds=new List<(double,double)>();
                bool blockedBounds=false;
                // Curtain walls are bounded by their captured panel envelope.
                foreach(long id in row.Hosts) {
                    Wall host=doc.GetElement(Ids.Create(id)) as Wall??throw new InvalidOperationException("A physical surface source wall was removed.");
                    if(DimensionReferences.UsesCurtainHostGeometry(host)) {
                        CurtainEnvelope curtain=CaptureCurtainEnvelope(host);
                        // An unverified envelope only reports. The row is not blocked, but it is
                        // skipped before reaching the facts, so it keeps its original origin.
                        if(!curtain.Verified) { NativeBlock(rowId,curtain.Reason+" Original native baseline retained.",false); blockedBounds=true; break; }
                        // The envelope is bounded by the extreme projections of its captured
                        // points onto the outward direction.
                        var projections=curtain.Points.Select(point=>point.DotProduct(outward)).ToList();
                        bounds.Add((projections.Min(),projections.Max()));
                        continue;
                    }
                    // A facade total only accepts hosts whose location line runs
                    // along the facade; each such host is still bounded by its
                    // own physical body.
                    bool alongFacade=row.Kind=="facade_overall"&&host.Location is LocationCurve lc&&lc.Curve is Line axis&&Math.Abs(axis.Direction.Normalize().DotProduct(outward))<=1e-10;
                    // A host whose location line is not perpendicular to the outward direction, or
                    // that is not a straight line at all, blocks the whole facade total.
                    if(row.Kind=="facade_overall"&&!alongFacade) { NativeBlock(rowId,"Facade overall spans genuinely different physical host directions; surface hierarchy is unverified.",true); blockedBounds=true; break; }
                    (double near,double far)?wallBounds=NativeWallBodyBounds(host,outward);
                    // A missing body bound, or a depth of 1e-8 or less, blocks the row.
                    if(wallBounds==null||wallBounds.Value.far-wallBounds.Value.near<=1e-8) { NativeBlock(rowId,"A wall has no positive original-body physical outer bounds.",true); blockedBounds=true; break; }
                    bounds.Add(wallBounds.Value);
                }
                if(blockedBounds) continue;
                // This rotates the outward direction a quarter turn clockwise in plan; an outward
                // of (0,1) gives an axis of (1,0).
                XYZ axisVector=new XYZ(outward.Y,-outward.X,0);
                // The sign aligns reference positions with the rotated axis, so the interval below
                // is measured in the fact axis direction even when the row axis points the other
                // way.
                double sign=row.Axis.DotProduct(axisVector)>=0?1:-1;
                // The offset is the same clearance for every fact, while row_spacing comes from
                // the per-row tier spacing computed at the start.
                facts.Add(new Dictionary<string,object>{{"row_id",rowId},{"kind",row.Kind},{"exterior",true},{"surface_verified",true},{"axis",new[]{axisVector.X,axisVector.Y}},{"outward",new[]{outward.X,outward.Y}},{"interval",new[]{row.References.Min(value=>sign*value.position),row.References.Max(value=>sign*value.position)}},{"outer_bound",bounds.Max(value=>value.Far)},{"component",components[0].Value},{"run",importance},{"facade",facadeId},{"offset",clearance},{"row_spacing",tierSpacing[row]}});
                outwards[rowId]=outward;
            }
            foreach(Dictionary<string,object> surfaceCandidate in (List<Dictionary<string,object>>)ArchitecturalLaneRules.PlanSurfaceLanes(facts)["rows"])
            {
                int id=Convert.ToInt32(surfaceCandidate["row_id"],CultureInfo.InvariantCulture);
                Dictionary<string,object> lane=(Dictionary<string,object>)surfaceCandidate["surface_lane"];
                // The planner's reason for a row not being placed becomes the issue text, and the
                // row is removed from the result.
                if((string)lane["status"]!="placed") { NativeBlock(id,(string)lane["reason"],true); continue; }
                NativeLocalRow row=rows[id];
                XYZ outward=outwards[id];
                double currentOutward=row.Origin.DotProduct(outward);
                double offset=(double)lane["outward_coordinate"];
                // This shifts the origin only along the outward direction. With a current
                // projection of 10 and a planned coordinate of 12, the origin moves 2 units
                // outward and keeps its position along the axis.
                row.Origin=row.Origin+outward*(offset-currentOutward);
            }
            return rows.Where((row,id)=>!blocked.Contains(id)).ToList();
        }
        internal static double RecordNumber(IDictionary<string,object> row,string key)
        {
            // This throws when the key is missing or the value cannot be converted to a number.
            return Convert.ToDouble(row[key],CultureInfo.InvariantCulture);
        }
        internal static XYZ RecordDirection(IDictionary<string,object> row,string key)
        {
            // The record value must already be a double array; its first two entries are read as a
            // plan vector, and any Z is dropped.
            double[] value=(double[])row[key];
            return new XYZ(value[0],value[1],0).Normalize();
        }
        /// <summary>
        /// Flattens the origin and the three basis vectors into twelve numbers. It throws when any
        /// of them is NaN or infinite, or when the determinant magnitude is 1e-12 or less.
        /// </summary>
        internal static double[] TransformCoordinates(Transform transform) { double[] values=new[]{transform.Origin.X,transform.Origin.Y,transform.Origin.Z,transform.BasisX.X,transform.BasisX.Y,transform.BasisX.Z,transform.BasisY.X,transform.BasisY.Y,transform.BasisY.Z,transform.BasisZ.X,transform.BasisZ.Y,transform.BasisZ.Z}; if(values.Any(value=>double.IsNaN(value)||double.IsInfinity(value))||Math.Abs(transform.Determinant)<=1e-12) throw new InvalidOperationException("Curtain geometry transform is singular or nonfinite."); return values; }
        private static XYZ CanonicalAxis(NativeLocalRow row)
        {
            // Flips the axis so that X is positive, or, when X is within 1e-8 of zero, so that Y
            // is non-negative. For example, (-1,0) becomes (1,0) and (0,-1) becomes (0,1), so
            // opposite-facing rows compare equal.
            return row.Axis.X<-1e-8 || (Math.Abs(row.Axis.X)<=1e-8&&row.Axis.Y<0)?-row.Axis:row.Axis;
        }
        private static Reference StableReference(Reference reference,Document doc,Wall wall)
        {
            if(reference==null) return null;
            // The reference is round-tripped through its stable string. It is rejected when the
            // parsed copy belongs to another element or does not serialize back to the same
            // string.
            string stable=reference.ConvertToStableRepresentation(doc);
            Reference parsed=Reference.ParseFromStableRepresentation(doc,stable);
            if(parsed.ElementId!=wall.Id||parsed.ConvertToStableRepresentation(doc)!=stable) return null;
            return parsed;
        }
        /// <summary>
        /// Verified gates use of Points; when it is false, Reason holds the text copied into the
        /// row issue.
        /// </summary>
        private sealed class CurtainEnvelope { public bool Verified; public string Reason=""; public List<XYZ> Points=new List<XYZ>(); public Dictionary<string,object> State=new Dictionary<string,object>(); }
        internal static object CanonicalEvidence(object current)
        {
            // Dictionaries are checked before generic enumerables because they are enumerable too;
            // they become key/value pairs sorted by ordinal key, so equal content gives equal
            // output.
            IDictionary<string,object> dictionary=current as IDictionary<string,object>;
            if(dictionary!=null) return dictionary.OrderBy(item=>item.Key,StringComparer.Ordinal).Select(item=>new object[]{item.Key,CanonicalEvidence(item.Value)}).ToList();
            IEnumerable values=current as IEnumerable;
            // Strings are excluded so they stay whole values rather than becoming lists of
            // characters.
            if(values!=null&&!(current is string)) return values.Cast<object>().Select(CanonicalEvidence).ToList();
            if(current is double value)
            {
                if(double.IsNaN(value)||double.IsInfinity(value)) throw new InvalidOperationException("Overview evidence contains nonfinite coordinates.");
                // Finite doubles are rounded to nine places through PyText.Round, and NaN or
                // infinity throws rather than being serialized.
                return PyText.Round(value,9);
            }
            return current;
        }
        internal static object NativeProperty(object item,string name)
        {
            try
            {
                // A property missing from the runtime type yields null, and an XYZ value becomes a
                // three-number array.
                object value=item.GetType().GetProperty(name)?.GetValue(item);
                if(value is XYZ point) return new[]{point.X,point.Y,point.Z};
                return value;
            }
            catch(TargetInvocationException error) when(error.InnerException is Autodesk.Revit.Exceptions.InvalidOperationException||error.InnerException is Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Only Revit invalid-operation or application exceptions thrown by the getter are
                // caught. They become a marker array naming the property and the exception type,
                // and any other failure still throws.
                return new[]{"native_property_unavailable",name,error.InnerException.GetType().Name};
            }
        }
        internal static IEnumerable<Dictionary<string,object>> Records(object value)
        {
            IEnumerable values=value as IEnumerable;
            // Anything that is not enumerable yields no records, while an element that is not a
            // string-keyed dictionary fails during the cast.
            return values==null?Enumerable.Empty<Dictionary<string,object>>():values.Cast<Dictionary<string,object>>();
        }
        /// <summary>
        /// Holds the per-row state used by placement. Hosts are wall ids, References are the
        /// (reference, position) pairs that form the measured interval, and Origin is the only
        /// field surface placement rewrites.
        /// </summary>
        sealed class NativeLocalRow { public List<long> Hosts=new List<long>(); public XYZ Axis,Outward,Origin,ContinuityOrigin; public Wall Host; public string Kind="detail"; public bool Exterior; public List<(Reference reference,double position)> References=new List<(Reference,double)>(),Ends=new List<(Reference,double)>(),FallbackReferences; public List<long> OpeningIds=new List<long>(); public int SurfaceTier; }
        internal static string TextlessState(Dimension dimension)
        {
            // Builds the identity state without text-related content: the leader flag, one
            // parameter id, and each segment's text and leader are stripped, so dimensions that
            // differ only in their text serialize identically.
            Dictionary<string,object> state=DimensionIdentity.TargetState(dimension);
            state.Remove("has_leader");
            state["parameters"]=((List<object[]>)state["parameters"]).Where(parameter=>(long)parameter[0]!=-1004515).ToList();
            foreach(Dictionary<string,object> segment in (List<Dictionary<string,object>>)state["segments"]) { segment.Remove("text"); segment.Remove("leader"); }
            return IronPythonJson.Dumps(state);
        }
        /// <summary>
        /// Reads and writes either the whole dimension, when Segment is null, or one segment.
        /// Adjustable also requires the target to be unlocked. FullText puts Above and Below on
        /// their own lines only when they are non-empty.
        /// </summary>
        private sealed class NativeTextHandle { public Dimension Dimension; public DimensionSegment Segment; public XYZ Position { get { return Segment==null?Dimension.TextPosition:Segment.TextPosition; } set { if(Segment==null) Dimension.TextPosition=value; else Segment.TextPosition=value; } } public XYZ Origin { get { return Segment==null?Dimension.Origin:Segment.Origin; } } public XYZ Leader { get { return Segment==null?Dimension.LeaderEndPosition:Segment.LeaderEndPosition; } } public string Prefix { get { return Segment==null?Dimension.Prefix:Segment.Prefix; } } public string Suffix { get { return Segment==null?Dimension.Suffix:Segment.Suffix; } } public string Above { get { return Segment==null?Dimension.Above:Segment.Above; } } public string Below { get { return Segment==null?Dimension.Below:Segment.Below; } } public string Override { get { return Segment==null?Dimension.ValueOverride:Segment.ValueOverride; } } public string ValueString { get { return Segment==null?Dimension.ValueString:Segment.ValueString; } } public double? Value { get { return Segment==null?Dimension.Value:Segment.Value; } } public bool Adjustable { get { return (Segment==null?Dimension.IsTextPositionAdjustable():Segment.IsTextPositionAdjustable())&&!(Segment==null?Dimension.IsLocked:Segment.IsLocked); } } public string FullText(string value) { return (string.IsNullOrEmpty(Above)?"":Above+"\n")+Prefix+value+Suffix+(string.IsNullOrEmpty(Below)?"":"\n"+Below); } }
        /// <summary>
        /// Layout casts the layout entry of Plain and throws when that entry is absent. Handles are
        /// keyed by ordinal string.
        /// </summary>
        private sealed class NativeDrawingScene { public Dictionary<string,object> Plain=new Dictionary<string,object>(); public Dictionary<string,object> Layout => (Dictionary<string,object>)Plain["layout"]; public Dictionary<string,NativeTextHandle> Handles=new Dictionary<string,NativeTextHandle>(StringComparer.Ordinal); public XYZ Right,Up; public double Factor; }
    }
}
