/*
 * Audits quantity takeoff data held in loosely typed, string-keyed rows. Wall rows are checked for
 * gross, opening and net area consistency, and curve rows for duplicate coincident geometry and
 * short lengths. Each row becomes a finding dictionary with a status, a severity and a
 * needs_action flag. Summarize is the entry point: it runs both evaluations, rolls wall areas up
 * per level and scores the share of healthy findings. A separate wrapper class runs an operation
 * delegate and copies the first count key it finds in the result into updated_count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core; using static Veltavex.Shared.Core.PyText;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// These rules keep no static state, and each call builds fresh dictionaries. Only
    /// EvaluateCurves carries state across rows, and that state lasts for one call.
    /// </summary>
    public static class EnterpriseQtoRules
    {
        /// <summary>
        /// Parses any value through EnterpriseEvidence.N. Null, and any format, cast or
        /// null-argument failure, return the fallback instead of throwing.
        /// </summary>
        private static double Number(object value, double fallback = 0)
        { if (value == null) return fallback; try { return EnterpriseEvidence.N(value); } catch (Exception exception) when (exception is FormatException|| exception is InvalidCastException || exception is ArgumentNullException) { return fallback; } }
        /// <summary>
        /// Values that EnterpriseEvidence.B treats as falsy are read as 0 before parsing, so empty
        /// or missing quantities count as zero rather than taking the parse fallback.
        /// </summary>
        private static double Zero(object value) { return Number(EnterpriseEvidence.B(value)?value:0); }
        private static string F(double value, int places) { return PyText.Format("{:." + places.ToString() + "f}", new object[]{value}); }
        /// <summary>
        /// Prefers the type-specific id column and falls back to the generic element_id column.
        /// </summary>
        private static object Id(IDictionary<string,object> row, string name) { return EnterpriseEvidence.Get(row, name, EnterpriseEvidence.Get(row, "element_id")); }
        /// <summary>
        /// Uses the fallback when EnterpriseEvidence.Or finds the column value falsy, then trims
        /// the text.
        /// </summary>
        private static string Label(IDictionary<string,object> row, string name, string fallback) { return EnterpriseEvidence.S(EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,name), ()=>fallback)).Trim(); }

        /// <summary>
        /// Classifies one wall row. The checks run in order, so a zero-area wall is reported as
        /// Critical even if its reported net also disagrees with gross minus opening.
        /// </summary>
        public static Dictionary<string,object> EvaluateWall(IDictionary<string,object> row)
        {
            var element=Id(row,"wall_id"); var displayName=Label(row,"wall_name","Wall "+PyText.Str(element)); var levelName=Label(row,"level_name","Unassigned");
            var gross=Math.Max(0,Zero(EnterpriseEvidence.Get(row,"gross_area_sqm"))); var opening=Math.Max(0,Zero(EnterpriseEvidence.Get(row,"opening_area_sqm")));
            // Net falls back to gross minus opening when it is absent or unparseable. The
            // discrepancy is how far the reported net strays from that derived value: gross 10,
            // opening 2 and net 7.5 give 0.5.
            var net=Number(EnterpriseEvidence.Get(row,"net_area_sqm",gross-opening),gross-opening); var reported=Math.Abs(gross-opening-net);
            string status,severity,detail; bool needsAction;
            // A net at or under 0.001 m2, or openings covering the whole gross area, is Critical.
            // Otherwise a discrepancy above 0.15 m2, like the 0.5 above, gives a Warning.
            if (gross<=0.001||net<=0.001||(opening>=gross&&gross>0)) { status="Zero or Negative Net Area"; severity="Critical"; needsAction=true; detail="Gross "+F(gross,2)+" m2, Opening "+F(opening,2)+" m2 -> Net "+F(net,2)+" m2"; }
            else if (reported>0.15) { status="Net Area Discrepancy"; severity="Warning"; needsAction=true; detail="Reported net "+F(net,2)+" m2 differs from Gross-Opening ("+F(gross-opening,2)+" m2) by "+F(reported,2)+" m2"; }
            else { status="Valid Wall QTO"; severity="Healthy"; needsAction=false; detail="Gross "+F(gross,2)+" m2 | Opening "+F(opening,2)+" m2 | Net "+F(net,2)+" m2"; }
            return new Dictionary<string,object>{{"element_id",element},{"all_element_ids",element==null?new object[0]:new[]{element}},{"domain","Wall QTO"},{"level_name",levelName},{"label","["+levelName+"] "+displayName},{"category","Quantity Takeoff"},{"status",status},{"severity",severity},{"needs_action",needsAction},{"gross_area_sqm",Round(gross,3)},{"opening_area_sqm",Round(opening,3)},{"net_area_sqm",Round(net,3)},{"length_mm",Round(EnterpriseEvidence.N(EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,"length_mm"),()=>0)),1)},{"detail",detail}};
        }

        /// <summary>
        /// Needs at least two coordinates, with none of the first three null. Z defaults to 0, and
        /// all coordinates are rounded to two places so near-identical points share a key.
        /// Unparseable coordinates yield null, which turns off duplicate detection for that row.
        /// </summary>
        private static double[] Point(object value) { var p=EnterpriseEvidence.Items(value); if (p.Count<2||p.Take(3).Any(v=>v==null)) return null; try { return new[]{Round(EnterpriseEvidence.N(p[0]),2),Round(EnterpriseEvidence.N(p[1]),2),p.Count>2?Round(EnterpriseEvidence.N(p[2]),2):0.0}; } catch (Exception exception) when (exception is FormatException|| exception is InvalidCastException || exception is ArgumentNullException) { return null; } }
        private static string Segment(IDictionary<string,object> row)
        {
            // Orders the endpoints by x, then y, then z, so a reversed curve gets the same key.
            // Start (1,2,0) and end (0,5,0) are swapped to give 0|5|0|1|2|0.
            var a=Point(EnterpriseEvidence.Get(row,"start_pt")); var b=Point(EnterpriseEvidence.Get(row,"end_pt")); if (a==null||b==null) return null; int order=0; for (int i=0;i<3&&order==0;i++) order=a[i].CompareTo(b[i]); if (order>0) { var swap=a;a=b;b=swap; }
            return string.Join("|", a.Concat(b).Select(v=>v.ToString("R",System.Globalization.CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Evaluates curves in input order. The first curve on a segment is not flagged as a
        /// duplicate, and each later coincident curve is marked as a duplicate of it.
        /// </summary>
        public static List<Dictionary<string,object>> EvaluateCurves(IEnumerable<IDictionary<string,object>> records, object minimumLength=null)
        {
            // The threshold defaults to 5 mm when no truthy value is given, and it is never below
            // 0.5 mm.
            var minimum=Math.Max(0.5,Number(EnterpriseEvidence.B(minimumLength)?minimumLength:5,5)); var seen=new Dictionary<string,object>(); var output=new List<Dictionary<string,object>>();
            foreach (var row in records)
            {
                // When the segment was seen earlier, first receives the element id stored for it.
                var element=Id(row,"curve_id"); object first=null; var style=Label(row,"line_style","Lines"); var length=Math.Max(0,Zero(EnterpriseEvidence.Get(row,"length_mm"))); var segment=Segment(row); var duplicate=segment!=null&&seen.TryGetValue(segment,out first);
                // Only the first occurrence is recorded, so every duplicate points back to the
                // same original curve.
                if (segment!=null&&!duplicate) seen[segment]=element;
                string status,severity,detail; bool needsAction;
                // The duplicate status takes precedence over the micro status, but is_micro is
                // still set from the length, so the summary counts see both.
                if (duplicate) { status="Duplicate Coincident Curve"; severity="Warning"; needsAction=true; detail="Coincident with curve "+PyText.Str(first)+" ("+F(length,1)+" mm, style '"+style+"')"; }
                else if (length<minimum) { status="Micro Curve Segment"; severity="Warning"; needsAction=true; detail="Length "+F(length,2)+" mm is below "+F(minimum,1)+" mm takeoff threshold"; }
                else { status="Valid Takeoff Curve"; severity="Healthy"; needsAction=false; detail="Style '"+style+"' | Length "+F(length,1)+" mm"; }
                // Groups a duplicate with its original unless the two ids are equal.
                var group=element==null?new List<object>():new List<object>{element}; if (first!=null&&!group.Any(i=>EnterpriseEvidence.Equal(i,first))) group.Add(first);
                output.Add(new Dictionary<string,object>{{"element_id",element},{"all_element_ids",group},{"domain","Curve QTO"},{"line_style",style},{"label","["+style+"] Curve "+PyText.Str(element)},{"category","Quantity Takeoff"},{"status",status},{"severity",severity},{"needs_action",needsAction},{"length_mm",Round(length,2)},{"is_duplicate",duplicate},{"is_micro",length<minimum},{"detail",detail}});
            }
            return output;
        }
        /// <summary>
        /// Accumulates raw wall rows into one bucket per level name. Sums are rounded to three
        /// places after each addition, and buckets come back sorted by ordinal level name.
        /// </summary>
        public static List<Dictionary<string,object>> SummarizeLevels(IEnumerable<IDictionary<string,object>> records)
        {
            var levels=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
            foreach (var row in records)
            {
                var name=Label(row,"level_name","Unassigned"); if (!levels.TryGetValue(name,out var bucket)) levels[name]=bucket=new Dictionary<string,object>{{"level_name",name},{"wall_count",0},{"gross_area_sqm",0.0},{"opening_area_sqm",0.0},{"net_area_sqm",0.0},{"opening_ratio_pct",0.0}};
                // Net defaults to gross minus opening here as well. Negative net values are
                // clipped to 0 only when added to the total.
                double gross=Math.Max(0,EnterpriseEvidence.N(EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,"gross_area_sqm"),()=>0))); double opening=Math.Max(0,EnterpriseEvidence.N(EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,"opening_area_sqm"),()=>0))); double net=EnterpriseEvidence.N(EnterpriseEvidence.Get(row,"net_area_sqm",gross-opening));
                bucket["wall_count"]=Convert.ToInt32(bucket["wall_count"])+1; bucket["gross_area_sqm"]=Round(EnterpriseEvidence.N(bucket["gross_area_sqm"])+gross,3); bucket["opening_area_sqm"]=Round(EnterpriseEvidence.N(bucket["opening_area_sqm"])+opening,3); bucket["net_area_sqm"]=Round(EnterpriseEvidence.N(bucket["net_area_sqm"])+Math.Max(0,net),3);
            }
            // The ratio is computed once all rows are in, and a level with no gross area keeps 0.
            // For example, 25 of opening over 100 of gross gives 25.0.
            foreach (var bucket in levels.Values) if (EnterpriseEvidence.N(bucket["gross_area_sqm"])>0) bucket["opening_ratio_pct"]=Round(EnterpriseEvidence.N(bucket["opening_area_sqm"])/EnterpriseEvidence.N(bucket["gross_area_sqm"])*100,1);
            return levels.OrderBy(b=>b.Key,StringComparer.Ordinal).Select(b=>b.Value).ToList();
        }
        public static Dictionary<string,object> Summarize(IEnumerable<IDictionary<string,object>> walls=null, IEnumerable<IDictionary<string,object>> curves=null)
        {
            // Wall rows are materialized because they feed both EvaluateWall and the level rollup.
            // Reliability is the percentage of findings that do not need action, and it is 100
            // when there are none: 6 healthy of 8 gives 75.0.
            var wallRows=(walls??Enumerable.Empty<IDictionary<string,object>>()).ToList(); var wallFindings=wallRows.Select(EvaluateWall).ToList(); var curveFindings=EvaluateCurves(curves??Enumerable.Empty<IDictionary<string,object>>()); var findings=wallFindings.Concat(curveFindings).ToList(); int healthy=findings.Count(r=>!EnterpriseEvidence.B(r["needs_action"])); double reliability=findings.Count==0?100:Math.Max(0,Math.Min(100,Round(100.0*healthy/findings.Count,1)));
            // Curve length totals skip duplicates and convert millimetres to metres. Findings are
            // ordered by severity rank, then domain, then label.
            return new Dictionary<string,object>{{"total_walls",wallFindings.Count},{"total_curves",curveFindings.Count},{"flagged_wall_count",wallFindings.Count(r=>EnterpriseEvidence.B(r["needs_action"]))},{"flagged_curve_count",curveFindings.Count(r=>EnterpriseEvidence.B(r["needs_action"]))},{"duplicate_curve_count",curveFindings.Count(r=>EnterpriseEvidence.B(r["is_duplicate"]))},{"micro_curve_count",curveFindings.Count(r=>EnterpriseEvidence.B(r["is_micro"]))},{"total_gross_area_sqm",Round(wallFindings.Sum(r=>EnterpriseEvidence.N(r["gross_area_sqm"])),2)},{"total_net_area_sqm",Round(wallFindings.Sum(r=>Math.Max(0,EnterpriseEvidence.N(r["net_area_sqm"]))),2)},{"total_net_curve_length_m",Round(curveFindings.Where(r=>!EnterpriseEvidence.B(r["is_duplicate"])).Sum(r=>EnterpriseEvidence.N(r["length_mm"]))/1000,2)},{"qto_reliability_score",reliability},{"qto_reliability_grade",EnterpriseNamingRules.Grade(reliability)},{"level_rollup",SummarizeLevels(wallRows)},{"findings",findings.OrderBy(r=>EnterpriseNamingRules.SeverityRank(r["severity"])).ThenBy(r=>EnterpriseEvidence.S(r["domain"]),StringComparer.Ordinal).ThenBy(r=>EnterpriseEvidence.S(r["label"]),StringComparer.Ordinal).ToList()}};
        }
    }

    /// <summary>
    /// Pairs an engine id and its rows with an execute delegate whose result has its applied count
    /// normalized.
    /// </summary>
    public sealed class EnterpriseReviewedOperation
    {
        public string EngineId { get; }
        public List<Dictionary<string,object>> Rows { get; }
        internal Func<IEnumerable<long>,Dictionary<string,object>> Execute { get; }
        internal EnterpriseReviewedOperation(string id, List<Dictionary<string,object>> rows, Func<IEnumerable<long>,Dictionary<string,object>> execute)
        {
            // Scans the count keys in this order, copies the first one present into updated_count
            // as an int, then stops. updated_count is checked first, so an existing value is kept
            // and only converted. If no key is present, the result is returned unchanged.
            EngineId=id; Rows=rows; Execute=selected=>{ var result=execute(selected); foreach (var key in new[]{"updated_count","stamped_count","pinned_count","renamed_count","synchronized_count","aligned_count","nudged_count","remediated_count","total_applied","applied_count"}) if (result.TryGetValue(key,out var count)) { result["updated_count"]=Convert.ToInt32(count); break; } return result; };
        }
    }
}
