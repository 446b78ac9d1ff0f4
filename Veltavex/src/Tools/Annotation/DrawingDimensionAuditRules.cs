/*
 * Decides whether a drawing's measured dimensions cover a list of dimension requirements, all held
 * as string-keyed dictionaries. Matches tests one requirement against one measurement: status
 * flags, an optional witness-plane offset, axis parallelism, resolving the wanted references,
 * their order, and the summed segment lengths. AuditDrawingCoverage runs Matches for each ready
 * requirement over every measurement, tallies the statuses and joins them with a layout result
 * into one verdict. CoverageSummary and DrawingAuditStatusText turn one or more such audit
 * dictionaries into text lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;
namespace Veltavex.Tools.Annotation;

public static class DrawingDimensionAuditRules
{
    static object Get(IDictionary<string,object> row,string key,object fallback=null){return row.TryGetValue(key,out var v)?v:fallback;}
    static List<object> Values(object value)=>value is System.Collections.IEnumerable e&&value is not string?e.Cast<object>().ToList():new();
    static bool Truth(object value)=>PyText.Truthy(value);
    static double Number(object value)=>Convert.ToDouble(value,CultureInfo.InvariantCulture);
    /// <summary>
    /// Numbers and bools are compared after conversion to double, so 2 and 2.0 are equal; anything
    /// else falls back to object equality.
    /// </summary>
    static bool Equal(object a,object b){bool Numeric(object v)=>v is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or bool;return Numeric(a)&&Numeric(b)?Number(a)==Number(b):Equals(a,b);}
    public static bool Matches(IDictionary<string,object> requirement,IDictionary<string,object> measurement,double toleranceMm=0.01)
    {
        // A measurement must be explicitly valid; a missing visible flag counts as visible, and
        // any truthy override rejects it.
        if(!Truth(Get(measurement,"valid",null))||!Truth(Get(measurement,"visible",true))||Truth(Get(measurement,"override",null)))return false;
        // The dot product of the line point with the witness normal is the point's distance along
        // that normal. For example, point (2,0,5) with normal (0,0,1) gives 5, which passes
        // position 5.5 under the default tolerance of 1.0.
        if(Get(requirement,"line_witness",null) is IDictionary<string,object> witness&&witness.Count>0){var point=Values(Get(measurement,"line_point_mm",null));var normal=Values(Get(witness,"normal",null));if(point.Count!=3||normal.Count!=3)return false;var offset=point.Zip(normal,(a,b)=>Number(a)*Number(b)).Sum();if(double.IsNaN(offset)||double.IsInfinity(offset)||Math.Abs(offset-Number(witness["position_mm"]))>Number(Get(witness,"tolerance_mm",1.0)))return false;}
        // The axes must be parallel or opposite, so |dot| must equal 1 within 1e-6. When either
        // axis is absent, dot is 1, so positions are never negated below.
        var wantedAxis=Values(Get(requirement,"axis",null));var ownAxis=Values(Get(measurement,"axis",null));var dot=wantedAxis.Count>0&&ownAxis.Count>0?wantedAxis.Zip(ownAxis,(a,b)=>Number(a)*Number(b)).Sum():1.0;if(wantedAxis.Count>0&&ownAxis.Count>0&&Math.Abs(Math.Abs(dot)-1)>1e-6)return false;
        var refs=Values(Get(measurement,"refs",null));var positions=Values(Get(measurement,"positions_mm",null));var wanted=Values(Get(requirement,"refs",null));var wantedPositions=Values(Get(requirement,"positions_mm",null));var owners=Values(Get(measurement,"reference_owners",null));var wantedOwners=Values(Get(requirement,"reference_owners",null));
        var indexes=new List<int>();
        for(var number=0;number<wanted.Count;number++)
        {
            var index=refs.FindIndex(value=>Equal(value,wanted[number]));
            if(index>=0){indexes.Add(index);continue;}
            // Without an id match, this flag forbids the position fallback.
            if(Truth(Get(requirement,"exact_references_only",null)))return false;
            var position=number<wantedPositions.Count?wantedPositions[number]:null;var owner=number<wantedOwners.Count?wantedOwners[number]:null;
            // Fallback takes the first measured position within toleranceMm of the wanted one,
            // with its sign flipped for opposite axes, and the same owner at that index if an
            // owner is wanted. With dot -1, a measured 12.0 matches a wanted -12.0.
            var found=Enumerable.Range(0,positions.Count).Where(i=>positions[i]!=null&&position!=null&&Math.Abs((dot>=0?Number(positions[i]):-Number(positions[i]))-Number(position))<=toleranceMm&&(owner==null||(i<owners.Count&&Equal(owners[i],owner)))).DefaultIfEmpty(-1).First();
            if(found<0)return false;indexes.Add(found);
        }
        // At least two distinct references are needed, and their indexes must run in one
        // direction, either ascending or descending.
        if(indexes.Count<2||indexes.Distinct().Count()!=indexes.Count||!(indexes.SequenceEqual(indexes.OrderBy(i=>i))||indexes.SequenceEqual(indexes.OrderByDescending(i=>i))))return false;
        var values=Values(Get(measurement,"values_mm",null));var wantedValues=Values(Get(requirement,"values_mm",null));
        for(var pair=0;pair<indexes.Count-1;pair++)
        {
            // values_mm[i] is the segment between references i and i+1, so the span from start to
            // stop sums values[start..stop-1]. Indexes 0 and 2 give values[0]+values[1].
            var start=Math.Min(indexes[pair],indexes[pair+1]);var stop=Math.Max(indexes[pair],indexes[pair+1]);
            // direct demands adjacent references; the length check ensures every needed segment
            // exists.
            if(Truth(Get(requirement,"direct",null))&&stop-start!=1)return false;if(stop>values.Count)return false;
            // Each span must be positive and finite, and it is compared with a wanted value only
            // where one is given for that pair.
            var actual=values.Skip(start).Take(stop-start).Sum(Number);if(actual<=0||double.IsNaN(actual)||double.IsInfinity(actual)||(pair<wantedValues.Count&&wantedValues[pair]!=null&&Math.Abs(actual-Number(wantedValues[pair]))>toleranceMm))return false;
        }
        return true;
    }
    public static Dictionary<string,object> AuditDrawingCoverage(IEnumerable<IDictionary<string,object>> requirements,IEnumerable<IDictionary<string,object>> measurements,IDictionary<string,object> layout=null,bool preview=false,double toleranceMm=0.01,Action checkpoint=null)
    {
        // Measurements are listed once because they are scanned again for every requirement.
        var actual=measurements.ToList();var rows=new List<Dictionary<string,object>>();
        // checkpoint runs before each requirement; the row copies the requirement's entries so the
        // input is not modified.
        foreach(var requirement in requirements){checkpoint?.Invoke();var row=new Dictionary<string,object>(requirement);
            if(!Equals(Get(requirement,"state","ready"),"ready")){row["status"]="unverified";row["dimension_ids"]=Array.Empty<object>();}
            else{var ids=actual.Where(measurement=>Matches(requirement,measurement,toleranceMm)).Select(measurement=>measurement["id"]).ToList();row["status"]=ids.Count>0?"covered":"missing";row["dimension_ids"]=ids;}
            rows.Add(row);
        }
        var covered=rows.Count(r=>Equals(r["status"],"covered"));var missing=rows.Count(r=>Equals(r["status"],"missing"));var unverified=rows.Count(r=>Equals(r["status"],"unverified"));
        // An empty or absent layout is replaced by an unverified placeholder, which keeps complete
        // false.
        var placement=layout is {Count:>0}?layout:new Dictionary<string,object>{["verified"]=false,["clear"]=false,["unknowns"]=new[]{"Layout has not been audited"}};
        // An empty requirement list never counts as met.
        var met=rows.Count>0&&missing==0&&unverified==0;var complete=met&&Truth(Get(placement,"verified",null))&&Truth(Get(placement,"clear",null));
        // In preview, drawing_complete stays false even when everything passes, and status reads
        // preview_pass.
        return new Dictionary<string,object>{["profile"]="selected_architectural_rules_v1",["rows"]=rows,["total"]=rows.Count,["covered"]=covered,["missing"]=missing,["unverified"]=unverified,["requirements_met"]=met,["layout"]=placement,["drawing_complete"]=complete&&!preview,["preview"]=preview,["status"]=complete?preview?"preview_pass":"complete_for_selected_rules":"incomplete"};
    }
    public static string CoverageSummary(IDictionary<string,object> audit)
    {
        if(audit==null||audit.Count==0)return "Drawing coverage has not been checked.";
        var l0=Get(audit,"layout") as IDictionary<string,object>??new Dictionary<string,object>();
        // The classified text-contact count is reported separately from the collisions list
        // counted below.
        var contacts=Get(l0,"text_contact_count")!=null?PyText.Str(l0["text_contact_count"])+" text contacts":"text contacts not classified";
        return $"Drawing rules: {PyText.Str(Get(audit,"status","incomplete"))}. {PyText.Str(Get(audit,"covered",0))} / {PyText.Str(Get(audit,"total",0))} covered; {PyText.Str(Get(audit,"missing",0))} missing; {PyText.Str(Get(audit,"unverified",0))} unverified; {contacts}; {Values(Get(l0,"collisions")).Count} rendered contacts; {Values(Get(l0,"outside")).Count} outside crop.";
    }
    public static string DrawingAuditStatusText(IDictionary<string,object> results)
    {
        // Any truthy errors entry replaces all audit text with a fixed message.
        if(Truth(Get(results,"errors",null)))return "\nDrawing completion has not been established for this failed operation.";
        // The drawing_audits list takes priority; the single drawing_audit is used only when that
        // list is empty.
        var audits=Values(Get(results,"drawing_audits",null));if(audits.Count==0&&Truth(Get(results,"drawing_audit",null)))audits.Add(results["drawing_audit"]);
        return string.Concat(audits.Select(audit=>"\n"+CoverageSummary(audit as IDictionary<string,object>)));
    }
}
