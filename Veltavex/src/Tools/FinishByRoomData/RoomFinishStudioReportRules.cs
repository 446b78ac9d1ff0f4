/*
 * Turns room records into a flat report state: one row per room with codes and chosen types for
 * floor, wall and ceiling, sorted finish-type pools per category, and a sorted list of levels.
 * Html builds that state, counts rooms whose category has a code but no chosen type, and fills an
 * embedded HTML template's placeholders with counts, level options, two SVGs and the state as JSON
 * before adding branding. Record prepares one Revit row in the shape State reads, adding the
 * selection flag and the names of the available types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.FinishByRoomData;

public static class RoomFinishStudioReportRules
{
    /// <summary>
    /// An existing key returns its stored value even when that value is null; the fallback is used
    /// only when the key is absent.
    /// </summary>
    private static object G(IDictionary<string,object> row,string key,object? fallback=null)=>row.TryGetValue(key,out var v)?v:fallback;
    private static string U(object? value)=>TurkishText.ToUnicode(value,true);
    /// <summary>
    /// Keys are tried in order and the first truthy value wins; null when none is.
    /// </summary>
    private static object? First(IDictionary<string,object> row,params string[] keys)=>keys.Select(k=>G(row,k)).FirstOrDefault(PyText.Truthy);
    /// <summary>
    /// Strings are excluded so a single name is not split into characters; any non-list value
    /// yields an empty list.
    /// </summary>
    private static List<object> List(object? value)=>value is System.Collections.IEnumerable e && value is not string?e.Cast<object>().ToList():new List<object>();
    private static string Resource(string suffix)
    {
        // The manifest name is the namespace prefix plus the suffix, matched exactly.
        using var stream=typeof(RoomFinishStudioReportRules).Assembly.GetManifestResourceStream("Veltavex.Tools.FinishByRoomData."+suffix)??throw new InvalidOperationException("Missing original room finish report resource");
        using var reader=new StreamReader(stream);return reader.ReadToEnd();
    }
    /// <summary>Convert a Revit data row to the plain object shape consumed by the report code.</summary>
    public static Dictionary<string,object?> Record(Veltavex.Shared.Revit.ScheduleDataItem row)=>new(RoomFinishReportRules.Record(row))
    {
        ["IsSelected"]=row.IsSelected,["AvailableFloorTypes"]=row.AvailableFloorTypes.Where(t=>t!=null).Select(t=>t.Name).ToList(),
        ["AvailableWallTypes"]=row.AvailableWallTypes.Where(t=>t!=null).Select(t=>t.Name).ToList(),["AvailableCeilingTypes"]=row.AvailableCeilingTypes.Where(t=>t!=null).Select(t=>t.Name).ToList(),
    };
    public static Dictionary<string,object?> State(IEnumerable<IDictionary<string,object?>> records,IDictionary<string,object?>? finishTypes=null)
    {
        // The ordinal sets drop duplicate type names across all sources.
        var pools=new Dictionary<string,HashSet<string>>{["Floor"]=new(StringComparer.Ordinal),["Wall"]=new(StringComparer.Ordinal),["Ceiling"]=new(StringComparer.Ordinal)};
        // AddTypes is a local function declared further down; finish types are looked up under the
        // keys "Floor", "Wall" and "Ceiling".
        if(finishTypes!=null)foreach(var c in pools.Keys)AddTypes(c,G(finishTypes,c));
        var rows=new List<Dictionary<string,object?>>();var levels=new HashSet<string>(StringComparer.Ordinal);
        foreach(var item in records??[])
        {
            // A record with no room id gets its position, so the third record without one gets
            // "3".
            string rname=U(First(item,"RoomName","room_name")??"-"),lvl=U(First(item,"LevelName","level_name","level")??"-"),rid=U(First(item,"RoomElementIdDisplay","room_id")??(rows.Count+1));
            var row=new Dictionary<string,object?>{["rid"]=rid,["rname"]=rname,["lvl"]=lvl};
            foreach(var c in pools.Keys)
            {
                // "Floor" gives "floor" and "f", producing row keys fcode and ftype, and likewise
                // w and c; Html's missing count relies on these prefixes.
                string p=c.ToLowerInvariant(),pk=p.Substring(0,1);
                string code=U(First(item,c+"TypeCode",p+"_code")),selected=U(First(item,"Selected"+c+"Type","Selected"+c+"TypeName",p+"_type"));
                // A "-" placeholder is treated as no value.
                if(code=="-")code="";if(selected=="-")selected="";
                row[pk+"code"]=code;row[pk+"type"]=selected;AddTypes(c,G(item,"Available"+c+"Types"));
                // A chosen type joins the pool even when it is not among the available types.
                if(selected.Length>0)pools[c].Add(selected);
            }
            // A record without IsSelected counts as selected. The "-" placeholder level is kept
            // off the level filter.
            row["sel"]=PyText.Truthy(G(item,"IsSelected",true))?1:0;rows.Add(row);if(lvl.Length>0&&lvl!="-")levels.Add(lvl);
        }
        void AddTypes(string category,object? raw)
        {
            // Option items give their Name; other values are converted to text, trimmed and
            // skipped when blank.
            foreach(var t in List(raw)){string name=t is FinishTypeOptionItem f?f.Name:U(t);name=name.Trim();if(name.Length>0)pools[category].Add(name);}
        }
        return new Dictionary<string,object?>{["rows"]=rows,
            ["finish_types"]=pools.ToDictionary(kv=>kv.Key,kv=>(object)kv.Value.OrderBy(n=>n,StringComparer.Ordinal).ToList(),StringComparer.Ordinal),
            ["levels"]=levels.OrderBy(n=>n,StringComparer.Ordinal).ToList()};
    }
    public static string Html(IEnumerable<IDictionary<string,object?>> records,IDictionary<string,object?>? finishTypes=null,string language="tr")
    {
        // Records are read into a list once because they feed both State and the coverage SVG.
        var list=(records??Array.Empty<Dictionary<string,object?>>()).ToList();var state=State(list,finishTypes);
        var rows=(List<Dictionary<string,object?>>)state["rows"]!;var levels=(List<string>)state["levels"]!;
        // A room counts once as unmatched if any category has a code but no chosen type; fcode
        // "F1" with an empty ftype is enough.
        int missing=rows.Count(r=>new[]{"f","w","c"}.Any(p=>U(r[p+"code"]).Length>0&&U(r[p+"type"]).Length==0));
        // "</" and the U+2028 and U+2029 line separators are escaped so the inlined JSON cannot
        // close an enclosing script element or break a script string.
        string state_json=Json.Serialize(state,false,null,false,false)
            .Replace("</","<\\/").Replace("\u2028","\\u2028").Replace("\u2029","\\u2029");
        // The empty-valued "all levels" option comes first, ahead of the sorted levels.
        string options="<option value=\"\" data-i18n=\"rf.all_levels\">Tüm Katlar</option>"+string.Concat(levels.Select(l=>"<option value=\""+TurkishText.HtmlAttrEscape(l)+"\">"+TurkishText.HtmlAttrEscape(l)+"</option>"));
        // The state JSON goes in last, so a placeholder-like text inside room data is not replaced
        // by an earlier step.
        string html=Resource("RoomFinishStudioTemplate.txt")
            .Replace("__RF_LANG__",TurkishText.HtmlAttrEscape(language)).Replace("__RF_CNT__",U(rows.Count)).Replace("__RF_SEL_CNT__",U(rows.Count(r=>Equals(r["sel"],1))))
            .Replace("__RF_MATCHED_CNT__",U(rows.Count-missing)).Replace("__RF_UNMATCHED_CNT__",U(missing)).Replace("__RF_LEVEL_OPTIONS__",options)
            .Replace("__RF_SVG__",Resource("RoomFinishSectionTemplate.txt"))
            .Replace("__RF_STACK_SVG__",FinishSelectionRules.RenderRoomFinishesLayerStackSvg(RoomFinishReportRules.Coverage(list))).Replace("__RF_STATE_JSON__",state_json);
        return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(html,24);
    }
}
