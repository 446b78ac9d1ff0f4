/*
 * Audits annotation records for orphaned tags, placeholder TextNote text and overlapping bounding
 * boxes, and returns per-record findings with summary counts, a quality score and grade. Summarize
 * first builds a symmetric map of colliding ids from every pair of records, then classifies each
 * record, then calls ProposeOffsets on the same records to get upward shifts that would clear the
 * overlaps. XY and Overlap supply the shared box reading and intersection test for both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseAnnotationRules {
    /// <summary>
    /// Takes the first two items as X and Y. It returns null when there are fewer than two items or
    /// a number fails to parse, so callers treat that box as absent.
    /// </summary>
    private static double[]? XY(object? value) {
        var items=EnterpriseEvidence.Items(value);
        if(items.Count<2) return null;
        try { return new[]{EnterpriseEvidence.N(items[0]),EnterpriseEvidence.N(items[1])}; }
        catch(Exception ex) when(ex is FormatException or InvalidCastException) { return null; }
    }
    /// <summary>
    /// Any null corner makes the result false. The intersection must be wider and taller than 0.01,
    /// so boxes that only touch or barely graze do not count. For example, spans 0–1 and 0.995–2
    /// share 0.005 and do not overlap.
    /// </summary>
    private static bool Overlap(double[]? a,double[]? b,double[]? c,double[]? d)
        => a is not null && b is not null && c is not null && d is not null && (Math.Min(b[0],d[0])-Math.Max(a[0],c[0]))>0.01 && (Math.Min(b[1],d[1])-Math.Max(a[1],c[1]))>0.01;
    /// <summary>
    /// Works greedily in input order: each box is shifted only against boxes already placed, and
    /// earlier boxes never move.
    /// </summary>
    public static List<Dictionary<string,object?>> ProposeOffsets(IEnumerable<IDictionary<string,object?>> records,double clearance=0.15) {
        var placed=new List<(double[] Min,double[] Max)>();
        var output=new List<Dictionary<string,object?>>();
        foreach(var row in records) {
            var id=EnterpriseEvidence.Get(row,"element_id");
            var min=XY(EnterpriseEvidence.Get(row,"box_min_ft"));
            var max=XY(EnterpriseEvidence.Get(row,"box_max_ft"));
            // A row without a readable box is never placed, so later rows cannot collide with it.
            if(min is null || max is null) continue;
            var position=XY(EnterpriseEvidence.Get(row,"position_ft")) ?? new[]{(min[0]+max[0])/2,(min[1]+max[1])/2};
            // The 0.2 floor keeps each shift step from being tiny when a box is flat or inverted.
            var height=Math.Max(.2,max[1]-min[1]);
            double dy=0;
            // A clearance of exactly 0 is replaced by 0.15. The box arrays are shifted in place,
            // so the stored box records its final position. With height 1 and clearance 0.15, each
            // step adds 1.15 to dy.
            while(placed.Any(p=>Overlap(min,max,p.Min,p.Max))) { var shift=height+(clearance==0?.15:clearance); if(shift<=0) throw new ArgumentException("Annotation clearance must permit forward progress."); dy+=shift; min[1]+=shift; max[1]+=shift; }
            // Rows without an id still block later boxes, even though they never produce a
            // proposal.
            placed.Add((min,max));
            // Only rows that actually moved and have an id produce a proposal. The proposed
            // position is the original point raised by dy and rounded to 4 places.
            if(dy>.0001 && id is not null) output.Add(new() {["element_id"]=id,["annotation_type"]=EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,"annotation_type"),()=>"TextNote"),["current_position_ft"]=position,["proposed_position_ft"]=new[]{PyText.Round(position[0],4),PyText.Round(position[1]+dy,4)},["dy_ft"]=PyText.Round(dy,4)});
        }
        return output;
    }
    public static Dictionary<string,object?> Summarize(IEnumerable<IDictionary<string,object?>> input) {
        var records=input.ToList();
        var collisions=new Dictionary<object?, List<object?>>();
        for(var i=0;i<records.Count;i++) for(var j=i+1;j<records.Count;j++) {
            var left=records[i]; var right=records[j]; var leftId=EnterpriseEvidence.Get(left,"element_id"); var rightId=EnterpriseEvidence.Get(right,"element_id");
            // Rows without an id are left out of collision pairing entirely.
            if(leftId is null || rightId is null || !Overlap(XY(EnterpriseEvidence.Get(left,"box_min_ft")),XY(EnterpriseEvidence.Get(left,"box_max_ft")),XY(EnterpriseEvidence.Get(right,"box_min_ft")),XY(EnterpriseEvidence.Get(right,"box_max_ft")))) continue;
            if(!collisions.TryGetValue(leftId,out var a)) collisions[leftId]=a=new(); a.Add(rightId);
            if(!collisions.TryGetValue(rightId,out var b)) collisions[rightId]=b=new(); b.Add(leftId);
        }
        var findings=new List<Dictionary<string,object?>>(); int orphaned=0,placeholders=0,colliding=0;
        var pattern=new Regex(@"^(?:\?+(?:\s|$)|(?:todo|tbd|x{3,}|text|sample text|yazı|not)(?:\b|$))",RegexOptions.IgnoreCase);
        foreach(var row in records) {
            var id=EnterpriseEvidence.Get(row,"element_id"); var type=EnterpriseEvidence.S(EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,"annotation_type"),()=>"TextNote")).Trim();
            var text=EnterpriseEvidence.S(EnterpriseEvidence.Or(()=>EnterpriseEvidence.Get(row,"text"),()=>"")).Trim(); var orphan=EnterpriseEvidence.B(EnterpriseEvidence.Get(row,"is_orphaned"));
            // The placeholder check applies only to TextNote annotations. Empty text or a match at
            // the start of the trimmed text flags the row.
            var emptyDraft=type=="TextNote" && (text.Length==0 || pattern.IsMatch(text));
            var rawCollisions=id is not null && collisions.TryGetValue(id,out var value) ? value : new List<object?>();
            var clash=rawCollisions.Count>0;
            var reasons=new List<string>();
            var severity="Healthy";
            var status="Clean Annotation";
            // Orphaned takes precedence: later checks add reasons but leave a Critical severity
            // and status as they are. An overlap sets status only if nothing else has been
            // flagged.
            if(orphan) { orphaned++; reasons.Add("Tag has lost its host element reference"); severity="Critical"; status="Orphaned Tag"; }
            if(emptyDraft) { placeholders++; reasons.Add("TextNote contains draft placeholder or empty text ('"+(text.Length==0?"<empty>":text)+"')"); if(severity!="Critical") { severity="Warning"; status="Placeholder TextNote"; } }
            if(clash) { colliding++; reasons.Add("Bounding box overlaps with annotation(s): "+string.Join(", ",rawCollisions.Select(PyText.Str))); if(severity=="Healthy") { severity="Warning"; status="Overlapping Annotation"; } }
            var allIdsObj=new List<object?>();
            if(id!=null) allIdsObj.Add(id);
            // Collects the row's own id first, then each colliding id once.
            foreach(var c in rawCollisions) if(!allIdsObj.Contains(c)) allIdsObj.Add(c);
            findings.Add(new Dictionary<string,object?> {
                ["element_id"]=id,
                ["all_element_ids"]=allIdsObj,
                ["annotation_type"]=type,
                ["text"]=text,
                ["label"]="["+type+"] "+(text.Length==0?PyText.Str(id!):text.Substring(0,Math.Min(28,text.Length))),
                ["category"]="Annotations & Tags",
                ["status"]=status,
                ["severity"]=severity,
                ["needs_action"]=reasons.Count>0,
                ["is_orphaned"]=orphan,
                ["is_placeholder"]=emptyDraft,
                ["is_colliding"]=clash,
                ["colliding_ids"]=rawCollisions,
                ["detail"]=reasons.Count>0 ? string.Join("; ",reasons) : type+" placed cleanly without overlap"
            });
        }
        var proposals=ProposeOffsets(records);
        var healthy=findings.Count(f=>!EnterpriseEvidence.B(f["needs_action"]));
        // With 10 findings, 7 healthy and 1 orphan, the score is 70 − 8 = 62, clamped to 0–100.
        var score=findings.Count==0?100:Math.Max(0,Math.Min(100,PyText.Round(100.0*healthy/findings.Count-orphaned*8,1)));
        // Findings are ordered by severity rank, then by type, then by label, all compared
        // ordinally.
        return new() {["total_annotations"]=findings.Count,["healthy_count"]=healthy,["flagged_count"]=findings.Count-healthy,["orphaned_tag_count"]=orphaned,["placeholder_text_count"]=placeholders,["colliding_annotation_count"]=colliding,["annotation_quality_score"]=score,["annotation_quality_grade"]=EnterpriseNamingRules.Grade(score),["deoverlap_proposals"]=proposals,["remediable_annotation_ids"]=proposals.Select(p=>p["element_id"]).ToList(),["findings"]=findings.OrderBy(f=>EnterpriseNamingRules.SeverityRank(f["severity"])).ThenBy(f=>EnterpriseEvidence.S(f["annotation_type"]),StringComparer.Ordinal).ThenBy(f=>EnterpriseEvidence.S(f["label"]),StringComparer.Ordinal).ToList()};
    }
}
