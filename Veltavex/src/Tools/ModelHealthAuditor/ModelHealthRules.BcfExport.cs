/*
 * Builds BCF 2.1 export packages from warning topics, and groups warnings into clusters of
 * elements that share them. RenderBcfVisualizationInfoXml turns one topic into viewpoint XML with
 * a selection, a colouring, an orthographic camera and clipping planes. ExportWarningBcfZip calls
 * it for each topic together with RenderBcfMarkupXml, adds the version, project, schema and a JSON
 * manifest, then writes the archive to a temporary file and moves it into place.
 * BuildWarningElementInteractionGraph links every pair of element ids found in one warning, takes
 * the ids from GraphIds, and walks the links breadth-first to form ranked clusters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor;

public static partial class ModelHealthRules
{
    public static string RenderBcfVisualizationInfoXml(Dictionary<string,object> topic)
    {
        // The camera comes from the topic's "camera" entry or, through WOr, from one computed from
        // "bounds_mm". Whichever is used must hold the three vectors and "view_to_world_scale"
        // that are read by key further down.
        var camera = WDict(WOr(
            WGet(topic,"camera",null),
            ComputeBcfCameraFromBoundsMm(
                WGet(topic,"bounds_mm",null) as Dictionary<string,object>,900d)));
        // Indexing rather than WGet means a topic without "viewpoint_guid" throws
        // KeyNotFoundException.
        var root = new XElement("VisualizationInfo",new XAttribute("Guid",topic["viewpoint_guid"]));
        var components = new XElement("Components");
        root.Add(components);
        components.Add(new XElement("ViewSetupHints",new XAttribute("SpacesVisible","true"),new XAttribute("SpaceBoundariesVisible","true"),new XAttribute("OpeningsVisible","true")));
        var records = WDList(WGet(topic,"components",null));
        // When "components" is absent, each entry of "element_ids" becomes a record carrying only
        // an authoring_tool_id, so those components get no IfcGuid attribute.
        if (WGet(topic,"components",null)==null)records=WL(WGet(topic,"element_ids",null)).Select(id=>PFDict("authoring_tool_id",WS(id))).ToList();
        // The same records are written twice, once under Selection and once under the Color
        // element, so both list identical components.
        void AddComponents(XElement parent)
        {
            foreach(var item in records)
            {
                var component=new XElement("Component");
                var ifcGuid=WS(item,"ifc_guid","");
                if(ifcGuid.Length>0)
                {
                    // A compressed IFC GUID is exactly 22 characters, and its first character is 0
                    // to 3. An empty value just omits the attribute, while a malformed one aborts
                    // the whole render.
                    if(!Regex.IsMatch(ifcGuid,@"^[0-3][0-9A-Za-z_$]{21}$"))throw new ArgumentException("Invalid compressed IFC GUID");
                    component.Add(new XAttribute("IfcGuid",ifcGuid));
                }
                component.Add(new XElement("OriginatingSystem","Autodesk Revit (Veltavex)"));
                component.Add(new XElement("AuthoringToolId",WS(item,"authoring_tool_id","")));
                parent.Add(component);
            }
        }
        // Each axis key is read by indexer, so a vector missing x, y or z throws. The "R" format
        // with the invariant culture writes text that parses back to the same double whatever the
        // machine locale.
        void Vector(XElement parent,string name,Dictionary<string,object> value)
        {
            var vector=new XElement(name);
            foreach(var axis in new[]{"x","y","z"})
            {
                var v=WN(value[axis]);
                if(double.IsNaN(v)||double.IsInfinity(v))throw new ArgumentException("BCF camera contains non-finite coordinates");
                vector.Add(new XElement(axis.ToUpperInvariant(),v.ToString("R",System.Globalization.CultureInfo.InvariantCulture)));
            }
            parent.Add(vector);
        }
        if(records.Count>0)
        {
            var selection=new XElement("Selection");
            AddComponents(selection);
            components.Add(selection);
        }
        components.Add(new XElement("Visibility",new XAttribute("DefaultVisibility","true")));
        if(records.Count>0)
        {
            // The comparison is exact and case-sensitive: "CRITICAL" gives DC2626, "HIGH" gives
            // D97706, and any other or missing severity gives 2563EB.
            var hex=WS(topic,"severity","")==
                "CRITICAL"?"DC2626":WS(topic,"severity","")==
                "HIGH"?"D97706":"2563EB";
            var coloring=new XElement("Coloring");
            var colorElement=new XElement("Color",new XAttribute("Color",hex));
            AddComponents(colorElement);
            coloring.Add(colorElement);
            components.Add(coloring);
        }
        var orthographic=new XElement("OrthogonalCamera");
        root.Add(orthographic);
        Vector(orthographic,"CameraViewPoint",WDict(camera["camera_view_point"]));
        Vector(orthographic,"CameraDirection",WDict(camera["camera_direction"]));
        Vector(orthographic,"CameraUpVector",WDict(camera["camera_up_vector"]));
        var scale=WN(camera["view_to_world_scale"]);
        // Writing !(scale>0) also rejects NaN, because every comparison with NaN is false; zero
        // and negative scales are rejected as well.
        if(!(scale>0)||double.IsInfinity(scale))throw new ArgumentException("BCF camera scale must be positive and finite");
        orthographic.Add(new XElement("ViewToWorldScale",scale.ToString("R",System.Globalization.CultureInfo.InvariantCulture)));
        // ClippingPlanes is added only when at least one plane exists, and each plane needs both
        // "location" and "direction".
        var clipping=WDList(WGet(camera,"clipping_planes",null));
        if(clipping.Count>0)
        {
            var planes=new XElement("ClippingPlanes");
            root.Add(planes);
            foreach(var item in clipping)
            {
                var plane=new XElement("ClippingPlane");
                Vector(plane,"Location",WDict(item["location"]));
                Vector(plane,"Direction",WDict(item["direction"]));
                planes.Add(plane);
            }
        }
        // The result is single-line XML with no declaration, because XElement.ToString does not
        // write one.
        return root.ToString(SaveOptions.DisableFormatting);
    }

    public static Dictionary<string,object> ExportWarningBcfZip(
        Dictionary<string,object> dashboard,string outputPath,int? maxTopics=100,
        string groupMode="by_signature",IEnumerable<Dictionary<string,object>>suppliedTopics=null)
    {
        // Supplied topics take precedence, and in that case maxTopics and groupMode are not used
        // to build anything, though groupMode is still reported in the manifest and the result.
        var topics=suppliedTopics?.ToList()??BuildWarningBcfTopics(dashboard,maxTopics,groupMode);
        // Ordinal sorting fixes the order of archive entries, so identical inputs produce entries
        // in the same order. Add throws on a repeated name.
        var files=new SortedDictionary<string,byte[]>(StringComparer.Ordinal);
        void Text(string name,string content)=>files.Add(name,Encoding.UTF8.GetBytes(content));
        Text("bcf.version","<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Version xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"  xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" VersionId=\"2.1\">\n  <DetailedVersion>2.1</DetailedVersion>\n</Version>\n");
        // The project GUID is derived from the model identity, or from "warning-export", so
        // repeated exports of one model reuse the same project id.
        var projectGuid=DeterministicBcfGuid("project::"+WS(WOr(WGet(dashboard,"model_identity",null),"warning-export")));
        Text("project.bcfp",new XElement("ProjectExtension",new XElement("Project",new XAttribute("ProjectId",projectGuid),new XElement("Name",WOr(WGet(dashboard,"model_title",null),"Veltavex warning export"))),new XElement("ExtensionSchema","extensions.xsd")).ToString(SaveOptions.DisableFormatting));
        Text("extensions.xsd",WS(LoadWarningResource("warning-bcf-schema.json"),"markup.xsd",""));
        var topicSummaries=new List<Dictionary<string,object>>();
        foreach(var topic in topics)
        {
            var guid=WS(topic,"topic_guid","");
            // The pattern only checks for 36 hex digits or hyphens, not their positions. The GUID
            // becomes the topic folder name, and a repeat is caught here before the Add would
            // throw.
            if(!Regex.IsMatch(guid,@"^[0-9a-fA-F-]{36}$")||files.ContainsKey(guid+"/markup.bcf"))throw new ArgumentException("Invalid or duplicate BCF topic GUID");
            Text(guid+"/markup.bcf",RenderBcfMarkupXml(topic));
            Text(guid+"/viewpoint.bcfv",RenderBcfVisualizationInfoXml(topic));
            if(WTruthy(WGet(topic,"snapshot_png",null)))
            {
                // A truthy snapshot that is not a byte array, such as a base64 string, throws
                // rather than being skipped.
                if(!(topic["snapshot_png"] is byte[] png))throw new ArgumentException("Snapshot must contain PNG bytes");
                ValidateWarningSnapshotPng(png);
                files.Add(guid+"/snapshot.png",png);
            }
            if(WTruthy(WGet(topic,"svg_snapshot",null)))Text(guid+"/snapshot.svg",WS(topic,"svg_snapshot",""));
            topicSummaries.Add(PFDict("topic_guid",guid,"group_id",WGet(topic,"group_id",null),"title",WGet(topic,"title",null),"priority",WGet(topic,"priority",null),"assigned_to",WGet(topic,"assigned_to",null),"element_count",WL(WGet(topic,"element_ids",null)).Count,"snapshot_available",WTruthy(WGet(topic,"snapshot_png",null))));
        }
        Text("veltavex_bcf_manifest.json",Json.Serialize(PFDict("generator","Veltavex","bcf_version","2.1","group_mode",groupMode,"project_guid",projectGuid,"topic_count",topics.Count,"topics",topicSummaries),false,null,false,false));
        var path=Path.GetFullPath(outputPath);
        // The temporary file sits beside the target with a random suffix, so the final Replace or
        // Move stays in one directory.
        var temporaryPath=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        try
        {
            using(var stream=File.Create(temporaryPath))using(var archive=new ZipArchive(stream,ZipArchiveMode.Create))foreach(var item in files)using(var entry=archive.CreateEntry(item.Key,CompressionLevel.Optimal).Open())entry.Write(item.Value,0,item.Value.Length);
            // After a successful Replace or Move the temporary file is gone, so the finally block
            // only removes leftovers from a failed write.
            if(File.Exists(path))File.Replace(temporaryPath,path,null);else File.Move(temporaryPath,path);
        }
        finally {if(File.Exists(temporaryPath))File.Delete(temporaryPath);}
        // The caller's outputPath is returned as given, not the full path computed above.
        return PFDict("output_path",outputPath,"topic_count",topics.Count,"topic_guids",topics.Select(t=>t["topic_guid"]).ToList(),"group_mode",groupMode,"snapshot_count",topics.Count(t=>WTruthy(WGet(t,"snapshot_png",null))));
    }
    /// <summary>
    /// Only positive ids count. For example, ids [0, 5, -1] yield [5]. The single element_id is
    /// used only when no positive id remains, and only if it is itself positive.
    /// </summary>
    static List<long> GraphIds(Dictionary<string,object> w){var ids=WIds(w).Where(id=>id>0).ToList();if(ids.Count==0&&WTruthy(WGet(w,"element_id",null)))
    {var id=Convert.ToInt64(w["element_id"],System.Globalization.CultureInfo.InvariantCulture);if(id>0)ids.Add(id);}return ids;}
    /// <summary>
    /// touch maps each element to the warnings naming it, nb holds neighbours, and edges stores
    /// each pair as (min, max) so that either order counts once.
    /// </summary>
    public static Dictionary<string,object> BuildWarningElementInteractionGraph(IEnumerable<Dictionary<string,object>> warnings){var items=(warnings??new List<Dictionary<string,object>>()).ToList();var touch=new Dictionary<long,List<Dictionary<string,object>>>();var nb=new Dictionary<long,HashSet<long>>();var category=new Dictionary<long,string>();var level=new Dictionary<long,string>();var edges=new HashSet<Tuple<long,long>>();
        // The category at position i labels the i-th id, falling back to the first category. The
        // first warning to touch an element fixes its category and level. Every pair of ids in one
        // warning is joined; ids [3,7,9] give edges (3,7), (3,9) and (7,9).
        foreach(var w in items){var ids=GraphIds(w);var cats=WL(WGet(w,"categories",null)).Select(WS).ToList();if(cats.Count==0)cats.Add("Model Elements");var lv=WS(WOr(WGet(w,"level_name",null),"Genel Model"));for(int i=0;i<ids.Count;i++){var id=ids[i];if(!touch.ContainsKey(id)){touch[id]=new List<Dictionary<string,object>>();nb[id]=new HashSet<long>();category[id]=i<cats.Count?cats[i]:cats[0];level[id]=lv;}touch[id].Add(w);}for(int i=0;i<ids.Count;i++)for(int j=i+1;j<ids.Count;j++){var a=ids[i];var b=ids[j];if(a!=b){nb[a].Add(b);nb[b].Add(a);edges.Add(Tuple.Create(Math.Min(a,b),Math.Max(a,b)));}}}
        var seen=new HashSet<long>();var clusters=new List<Dictionary<string,object>>();
        // Starting from ascending ids and visiting neighbours in ascending order keeps membership
        // and order stable. Warnings are keyed by warning_id, or by their list position, so one
        // shared by several elements appears once. The hub has the most warnings, then the most
        // neighbours, then the smallest id.
        foreach(var start in touch.Keys.OrderBy(x=>x).ToList()){if(!seen.Add(start))continue;var comp=new List<long>();var q=new Queue<long>();q.Enqueue(start);while(q.Count>0){var id=q.Dequeue();comp.Add(id);foreach(var n in nb[id].OrderBy(x=>x))if(seen.Add(n))q.Enqueue(n);}var clusterWarnings=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);foreach(var id in comp)foreach(var w in touch[id])clusterWarnings[WS(WOr(WGet(w,"warning_id",null),"OBJECT-"+items.IndexOf(w).ToString()))] =w;var clusterList=clusterWarnings.Values.ToList();var hub=comp.OrderByDescending(id=>touch[id].Count).ThenByDescending(id=>nb[id].Count).ThenBy(id=>id).First();var first=clusterList.OrderByDescending(w=>WN(w,"severity_rank",2d)).ThenByDescending(w=>WN(w,"regen_penalty_ms",0d)).First();var domains=clusterList.Select(w=>WS(w,"domain_id","")).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToList();
            // A cascading chain needs at least two warnings and two elements; a single warning on
            // several elements does not qualify.
            clusters.Add(new Dictionary<string,object>(StringComparer.Ordinal){["hub_element_id"]=hub,["hub_category"]=category[hub],["hub_level"]=level[hub],["hub_warning_count"]=touch[hub].Count,["element_ids"]=comp.OrderBy(x=>x).ToList(),["element_count"]=comp.Count,["warning_count"]=clusterList.Count,["is_cascading_chain"]=clusterList.Count>=2 && comp.Count>=2,["domains"]=domains,["cross_domain_cascade"]=domains.Count>=2,["highest_severity"]=WOr(WGet(first,"severity",null),"HIGH"),["highest_severity_rank"]=Convert.ToInt32(WN(first,"severity_rank",3d)),["total_regen_penalty_ms"]=WR(clusterList.Sum(w=>WN(w,"regen_penalty_ms",0d)),1),["warnings"]=clusterList});
        }
        clusters=clusters.OrderByDescending(c=>WN(c,"warning_count",0d)).ThenByDescending(c=>WN(c,"highest_severity_rank",0d)).ThenByDescending(c=>WN(c,"total_regen_penalty_ms",0d)).ThenBy(c=>Convert.ToInt64(c["hub_element_id"],System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // "D2" pads to two digits, so the first cluster is CSC-01, while a hundredth would be
        // CSC-100.
        for(int i=0;i<clusters.Count;i++)clusters[i]["cluster_id"]="CSC-"+(i+1).ToString("D2",System.Globalization.CultureInfo.InvariantCulture);
        // max_cluster_size reports the largest warning_count among clusters, or 0 when there are
        // none.
        return new Dictionary<string,object>{["total_nodes"]=touch.Count,["total_edges"]=edges.Count,["cascade_clusters"]=clusters,["multi_warning_clusters"]=clusters.Where(c=>WN(c,"warning_count",0d)>=2).ToList(),["max_cluster_size"]=clusters.Count==0?0:clusters.Max(c=>Convert.ToInt32(c["warning_count"],System.Globalization.CultureInfo.InvariantCulture))};
    }
}
