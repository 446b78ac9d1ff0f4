/*
 * Audits room and material records given as string-keyed dictionaries and returns report
 * dictionaries with counts, scores, grades and per-record findings. Room records feed three
 * checks: finish syncing, which copies finishes from the most similar fully finished room; a
 * per-department table of the most common finishes; and 3D readiness from boundary, height and
 * location data. Material records are checked for generic names and missing classes, and a finish
 * string can be matched to a material id by name. The small helpers at the top read and convert
 * loose values and are shared by every check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
namespace Veltavex.Tools.EnterpriseBimAuditor;
public static class EnterpriseRoomMaterialRules
{
    /// <summary>
    /// The four finish parameters every room is checked for. A room with all four set can act as a
    /// source for other rooms.
    /// </summary>
    static readonly string[] Keys = { "Floor Finish", "Wall Finish", "Base Finish", "Ceiling Finish" };
    /// <summary>
    /// Returns the fallback only when the key is absent. A key that is present with a null value
    /// returns null.
    /// </summary>
    internal static object? G(IDictionary<string, object?> r, string k, object? fallback = null) => r.TryGetValue(k, out var v) ? v : fallback;
    internal static bool B(object? v) => PyText.Truthy(v);
    internal static string S(object? v) => PyText.Str(v);
    internal static string Clean(object? v) => B(v) ? S(v).Trim() : "";
    /// <summary>
    /// Values that are not truthy, or that fail invariant-culture conversion, give the fallback
    /// instead of throwing.
    /// </summary>
    internal static double N(object? v, double fallback = 0) { try { return B(v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : fallback; } catch { return fallback; } }
    /// <summary>
    /// Truncates toward zero after converting to double, so "3.9" becomes 3 and "-2.5" becomes -2.
    /// </summary>
    internal static int I(object? v, int fallback = 0) { try { return B(v) ? (int)Math.Truncate(Convert.ToDouble(v, CultureInfo.InvariantCulture)) : fallback; } catch { return fallback; } }
    /// <summary>
    /// Copies each dictionary element into a new Dictionary and drops any elements that are not
    /// dictionaries. A string or a non-enumerable value gives an empty list.
    /// </summary>
    internal static List<Dictionary<string,object?>> Rows(object? v) => v is System.Collections.IEnumerable e && v is not string ? e.Cast<object?>().OfType<IDictionary<string,object?>>().Select(r=>new Dictionary<string,object?>(r)).ToList() : new();
    /// <summary>
    /// Scores are on a 0–100 scale: 90 and above is A, and each lower 10-point band drops one
    /// letter, down to F below 60.
    /// </summary>
    internal static string Grade(double s) => s >= 90 ? "A" : s >= 80 ? "B" : s >= 70 ? "C" : s >= 60 ? "D" : "F";
    /// <summary>
    /// Uses the given id key first and falls back to "element_id".
    /// </summary>
    static object? Id(IDictionary<string,object?> r, string key) => G(r,key,G(r,"element_id"));
    /// <summary>
    /// Lowercases the text and splits it on anything that is not a-z or 0-9, keeping tokens of two
    /// or more characters. With removeDigits, standalone numbers with an optional letter suffix
    /// (such as "101" or "102a") are blanked first.
    /// </summary>
    static HashSet<string> Tokens(string text, bool removeDigits = false) { text = text.Trim().ToLowerInvariant(); if (removeDigits) text = Regex.Replace(text, @"\b\d+[a-z]?\b", " "); return new(Regex.Split(text, @"[^a-z0-9]+").Where(t=>t.Length>=2), StringComparer.Ordinal); }
    static Dictionary<string,object?> Finishes(IDictionary<string,object?> row)
    {
        // Reads the nested "finishes" dictionary first. For each key missing there, it falls back
        // to the same key on the row itself.
        var src = G(row,"finishes") as IDictionary<string,object?> ?? new Dictionary<string,object?>();
        var result = new Dictionary<string,object?>();
        foreach (var key in Keys)
        {
            var value = Clean(G(src,key,G(row,key,"")));
            // Empty values and the placeholders none, null and unassigned (in any case) count as
            // not set.
            if (value.Length>0 && !new[]{"none","null","unassigned"}.Contains(value.ToLowerInvariant())) result[key]=value;
        }
        return result;
    }
    public static double Similarity(IDictionary<string,object?> source, IDictionary<string,object?> target)
    {
        var a=Tokens(Clean(G(source,"room_name")),true); var b=Tokens(Clean(G(target,"room_name")),true);
        // Jaccard overlap of the room-name tokens with numbers removed. For example, "Office 101"
        // and "Office 102A" both reduce to {office} and score 1.0.
        var name=a.Count>0&&b.Count>0?(double)a.Intersect(b).Count()/a.Union(b).Count():0;
        var da=Clean(G(source,"department")).ToLowerInvariant(); var db=Clean(G(target,"department")).ToLowerInvariant();
        // If either department is blank the score is a neutral 0.5. Otherwise it is 1 when they
        // match case-insensitively and 0 when they don't.
        var dept=da.Length>0&&db.Length>0?(da==db?1:0):0.5;
        double area;double other;try{area=Math.Max(0,Convert.ToDouble(B(G(source,"area_sqft"))?G(source,"area_sqft"):0,CultureInfo.InvariantCulture));other=Math.Max(0,Convert.ToDouble(B(G(target,"area_sqft"))?G(target,"area_sqft"):0,CultureInfo.InvariantCulture));}catch{area=other=0;}
        // Uses the ratio of the smaller area to the larger one. For 200 and 250 sqft this is 1 -
        // 50/250 = 0.8. It falls back to 0.5 when either area is zero or cannot be converted.
        var geom=area>0&&other>0?Math.Max(0,1-Math.Abs(area-other)/Math.Max(area,other)):0.5;
        // Weighted blend clamped to [0,1]. With name 1, department 1 and geometry 0.8: 0.6 + 0.25
        // + 0.12 = 0.97.
        return PyText.Round(Math.Max(0,Math.Min(1,name*.6+dept*.25+geom*.15)),3);
    }
    public static Dictionary<string,object?> RoomSync(IEnumerable<IDictionary<string,object?>>? records, object? minSimilarity=null)
    {
        // The threshold defaults to 0.55 and is clamped to [0.1, 1].
        var min=Math.Max(.1,Math.Min(1,N(minSimilarity,.55))); var rows=(records??Array.Empty<Dictionary<string,object?>>()).ToList();
        // Only rooms with all four finishes set become archetypes, so each archetype can fill any
        // missing key.
        var archetypes=rows.Where(r=>Finishes(r).Count==4).ToList(); var proposals=new List<Dictionary<string,object?>>(); var unmatched=new List<object?>();
        foreach(var target in rows)
        {
            // Rooms without an id are skipped and do not count as unmatched. Rooms that already
            // have all four finishes are skipped as well.
            var id=Id(target,"room_id"); if(id is null) continue; var finishes=Finishes(target); var missing=Keys.Where(k=>!finishes.ContainsKey(k)).ToList(); if(missing.Count==0) continue;
            IDictionary<string,object?>? best=null; double score=-1;
            // An archetype is never compared with the same room, judged by the string form of its
            // id. Because the comparison is a strict >, ties keep the archetype found first.
            foreach(var a in archetypes){ if(S(Id(a,"room_id"))==S(id))continue; var s=Similarity(a,target); if(s>score){score=s;best=a;} }
            // When no archetype reaches the threshold, the room's id is added to
            // unmatched_room_ids.
            if(best is null||score<min){unmatched.Add(id);continue;}
            var source=Finishes(best); var copy=missing.Where(source.ContainsKey).ToDictionary(k=>k,k=>source[k]); if(copy.Count==0){unmatched.Add(id);continue;}
            // If the room has no name, the label "Room <id>" is used in its place.
            proposals.Add(new(){["target_room_id"]=id,["target_room_name"]=B(G(target,"room_name"))?S(G(target,"room_name")):"Room "+S(id),["source_room_id"]=Id(best,"room_id"),["source_room_name"]=B(G(best,"room_name"))?S(G(best,"room_name")):"Room "+S(G(best,"room_id")),["similarity"]=score,["missing_keys"]=missing,["parameters_to_copy"]=copy});
        }
        return new(){["total_rooms"]=rows.Count,["archetype_count"]=archetypes.Count,["matched_target_count"]=proposals.Count,["unmatched_target_count"]=unmatched.Count,["min_similarity"]=min,["unmatched_room_ids"]=unmatched,["proposals"]=proposals};
    }
    public static Dictionary<string,object?> DepartmentMatrix(IEnumerable<IDictionary<string,object?>>? records)
    {
        // Departments are trimmed, and blank ones are grouped under "UNASSIGNED".
        var groups=(records??Array.Empty<Dictionary<string,object?>>()).GroupBy(r=>Clean(G(r,"department")).Length>0?Clean(G(r,"department")):"UNASSIGNED",StringComparer.Ordinal);
        var matrix=new List<Dictionary<string,object?>>();
        foreach(var g in groups.OrderBy(g=>g.Key,StringComparer.Ordinal))
        {
            var row=new Dictionary<string,object?>{["department"]=g.Key,["room_count"]=g.Count()};
            // Picks the most frequent value for each finish in the department. Ties go to the
            // ordinally smallest value, and "" is used when no room in the group sets that finish.
            foreach(var key in Keys)row[key]=g.Select(Finishes).Where(f=>f.ContainsKey(key)).Select(f=>S(f[key])).GroupBy(v=>v,StringComparer.Ordinal).OrderByDescending(x=>x.Count()).ThenBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Key).FirstOrDefault()??"";
            matrix.Add(row);
        }
        return new(){["department_count"]=matrix.Count,["finish_keys"]=Keys.ToList(),["matrix"]=matrix};
    }
    public static Dictionary<string,object?> SpatialRecord(IDictionary<string,object?> row)
    {
        var id=Id(row,"room_id"); var name=(B(G(row,"room_name"))?S(G(row,"room_name")):"Room "+S(id)).Trim(); var num=Clean(G(row,"room_number"));
        // has_location_point defaults to true when the area is positive.
        var area=Math.Max(0,N(G(row,"area_sqft"),0)); var height=N(G(row,"extrusion_height_ft"),0); var loops=I(G(row,"boundary_loop_count"),0); var segs=I(G(row,"boundary_segment_count"),0); var hasLoc=B(G(row,"has_location_point",area>0));
        // Floor area in square feet times height in feet gives cubic feet, and 0.0283168466
        // converts that to cubic metres. For example, 100 sqft at 10 ft is 1000 ft³, or 28.32 m³.
        var volume=PyText.Round(Math.Max(0,area*Math.Max(0,height))*0.0283168466,2); var findings=new List<string>(); var sev="Healthy"; var status="Ready for 3D & Tag"; var needs=false; var room3d=true; var tag=true;
        // A missing boundary is the most severe check. It blocks both the room-to-3D conversion
        // and tag placement.
        if(area<=0.001||loops<1||segs<3){findings.Add("Missing closed 2D boundary loop (segments: "+segs+")");sev="Critical";status="Invalid 3D Boundary";needs=true;room3d=tag=false;}
        // A low height only raises severity to Warning when nothing Critical was found already. It
        // blocks 3D conversion but not tagging.
        if(height<1){findings.Add("Extrusion height ("+height.ToString("F2",CultureInfo.InvariantCulture)+" ft) below minimum 1.0 ft");if(sev!="Critical"){sev="Warning";status="Invalid Extrusion Height";}needs=true;room3d=false;}
        // A missing location sets its own status only if the room is still Healthy. Tagging is
        // blocked in every case.
        if(!hasLoc){findings.Add("Missing Room LocationPoint for 3D tag placement");if(sev=="Healthy"){sev="Warning";status="Missing 3D Tag Point";}needs=true;tag=false;}
        // When there are no findings, the detail text reports loop, segment and volume figures
        // instead.
        return new(){["element_id"]=id,["all_element_ids"]=id is null?new List<object?>():new List<object?>{id},["room_id"]=id,["label"]=num.Length>0?num+" - "+name:name,["category"]="3D Spatial Readiness",["status"]=status,["severity"]=sev,["needs_action"]=needs,["ready_for_room_to_3d"]=room3d,["ready_for_3d_tag"]=tag,["boundary_loop_count"]=loops,["boundary_segment_count"]=segs,["extrusion_height_ft"]=PyText.Round(height,2),["estimated_volume_cum"]=volume,["detail"]=findings.Count>0?string.Join("; ",findings):"Loops: "+loops+" | Segments: "+segs+" | Volume: "+volume.ToString("F2",CultureInfo.InvariantCulture)+" m3"};
    }
    /// <summary>
    /// Orders rows as Critical, then Warning, then everything else, and within each severity by the
    /// given field using ordinal comparison.
    /// </summary>
    static List<Dictionary<string,object?>> Sort(IEnumerable<Dictionary<string,object?>> rows,string field)=>rows.OrderBy(r=>S(r["severity"])=="Critical"?0:S(r["severity"])=="Warning"?1:2).ThenBy(r=>S(r[field]),StringComparer.Ordinal).ToList();
    public static Dictionary<string,object?> Spatial(IEnumerable<IDictionary<string,object?>>? records)
    {
        // The score is the share of rooms that need no action. For example, 3 flagged rooms out of
        // 10 gives 70.0, which is grade C. An empty input scores 100.
        var findings=Sort((records??Array.Empty<Dictionary<string,object?>>()).Select(SpatialRecord),"label"); var total=findings.Count; var flagged=findings.Count(r=>B(r["needs_action"])); var score=total>0?PyText.Round((double)(total-flagged)/total*100,1):100;
        return new(){["total_rooms"]=total,["ready_for_room_to_3d_count"]=findings.Count(r=>B(r["ready_for_room_to_3d"])),["ready_for_3d_tag_count"]=findings.Count(r=>B(r["ready_for_3d_tag"])),["flagged_room_count"]=flagged,["total_estimated_volume_cum"]=PyText.Round(findings.Sum(r=>N(r["estimated_volume_cum"],0)),2),["readiness_score"]=score,["readiness_grade"]=Grade(score),["flagged_room_ids"]=findings.Where(r=>B(r["needs_action"])&&r["element_id"]!=null).Select(r=>r["element_id"]).ToList(),["findings"]=findings};
    }
    /// <summary>
    /// A name counts as generic if it is blank, starts with one of the listed placeholder words, or
    /// ends in copy/kopya with optional digits. For example, "Generic - Concrete" and "Concrete
    /// Copy 2" both match.
    /// </summary>
    public static bool GenericMaterial(object? name)=>Clean(name).Length==0||Regex.IsMatch(Clean(name),@"^(?:default|generic|material|by category|unnamed|yeni malzeme|varsayılan)\b|(?:copy|kopya)\s*\d*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    public static Dictionary<string,object?> MaterialRecord(IDictionary<string,object?> row)
    {
        // A class counts as missing when it is blank or one of the listed placeholder classes, in
        // any case.
        var id=Id(row,"material_id"); var name=Clean(G(row,"name")); var cls=Clean(G(row,"material_class")); var generic=GenericMaterial(name); var missing=cls.Length==0||new[]{"unassigned","generic","none","miscellaneous"}.Contains(cls.ToLowerInvariant());
        // A missing appearance asset is added to the detail text but does not change status,
        // severity or needs_action.
        var findings=new List<string>(); if(generic)findings.Add("Generic or copy-suffixed material name ('"+(name.Length>0?name:"Unnamed")+"')"); if(missing)findings.Add("Missing or unassigned MaterialClass"); if(!B(G(row,"has_appearance_asset",true)))findings.Add("Missing appearance asset");
        string cls2=cls.Length>0?cls:"Unassigned"; return new(){["element_id"]=id,["all_element_ids"]=id is null?new List<object?>():new List<object?>{id},["material_id"]=id,["name"]=name,["material_class"]=cls2,["label"]=(name.Length>0?name:"Unnamed")+" ["+cls2+"]",["category"]="Material Governance",["status"]=generic?"Generic Material Name":missing?"Missing Material Class":"Governed Material",["severity"]=generic||missing?"Warning":"Healthy",["needs_action"]=generic||missing,["is_generic_name"]=generic,["missing_class"]=missing,["detail"]=findings.Count>0?string.Join("; ",findings):"Class: '"+cls+"' | Standardized material definition"};
    }
    public static Dictionary<string,object?> Materials(IEnumerable<IDictionary<string,object?>>? records)
    {
        // Governed materials are those with no needs_action flag, and the score is their share of
        // the total.
        var findings=Sort((records??Array.Empty<Dictionary<string,object?>>()).Select(MaterialRecord),"name"); var total=findings.Count; var governed=findings.Count(r=>!B(r["needs_action"])); var score=total>0?PyText.Round((double)governed/total*100,1):100;
        return new(){["total_materials"]=total,["governed_count"]=governed,["flagged_count"]=total-governed,["generic_name_count"]=findings.Count(r=>B(r["is_generic_name"])),["missing_class_count"]=findings.Count(r=>B(r["missing_class"])),["governance_score"]=score,["governance_grade"]=Grade(score),["flagged_material_ids"]=findings.Where(r=>B(r["needs_action"])&&r["element_id"]!=null).Select(r=>r["element_id"]).ToList(),["findings"]=findings};
    }
    public static object? MatchMaterial(object? finish, IEnumerable<IDictionary<string,object?>>? records)
    {
        // Matching is case-insensitive on the trimmed finish text. A blank finish returns null.
        var target=Clean(finish).ToLowerInvariant(); if(target.Length==0)return null; var tokens=Tokens(target); object? bestId=null; double best=0;
        // An exact name match returns at once. Otherwise, containment in either direction scores
        // 0.85, and anything else uses token Jaccard overlap. A candidate needs at least 0.45 to
        // be chosen, and ties keep the earlier record.
        foreach(var r in records??Array.Empty<Dictionary<string,object?>>()){var id=Id(r,"material_id"); var name=Clean(G(r,"name")).ToLowerInvariant(); if(name.Length==0||id is null)continue;if(name==target)return id;var t=Tokens(name);var score=target.Contains(name)||name.Contains(target)?.85:tokens.Count>0&&t.Count>0?(double)tokens.Intersect(t).Count()/tokens.Union(t).Count():0;if(score>best&&score>=.45){best=score;bestId=id;}}
        // Returns null when no material reaches 0.45.
        return bestId;
    }
}
