/*
 * Turns loosely typed wall-opening records, keyed in snake_case such as opening_id, width_mm and
 * center_u_mm, into an HTML penetration report. Schedule, Coordination, HostWalls, Clusters, Risk
 * and Takeoff each reduce the same records to dictionaries: a schedule, a discipline breakdown,
 * per-wall totals, proximity clusters, structural risk scores and a firestop material takeoff.
 * Payload runs these on one record set and joins their outputs by opening id as a string. It
 * produces table-row HTML, per-opening inspector data with elevation SVGs, and KPI counts. Html
 * adds filter-panel options from a config dictionary and fills the page template. All markup comes
 * from named templates in one embedded JSON resource, formatted through F.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Tools;
namespace Veltavex.Tools.WallOpeningByElements
{
public static class PenetrationReportRules {
    /// <summary>
    /// The template dictionary is read from the assembly's embedded resource on first use and
    /// reused afterwards. A missing resource throws InvalidOperationException at that first use,
    /// not at type load. The JSON's top level must be an object, or the cast fails.
    /// </summary>
    static readonly Lazy<Dictionary<string, object>> Templates = new(() => {
        using var s=typeof(PenetrationReportRules).Assembly.GetManifestResourceStream("Veltavex.Tools.WallOpeningByElements.PenetrationTemplates.json")
            ??throw new InvalidOperationException("Missing penetration source templates");
        using var r=new StreamReader(s);return (Dictionary<string,object>)Json.Parse(r.ReadToEnd(),128);
    });
    /// <summary>
    /// Draws one opening on its wall face inside a width by height pixel canvas. It reads both
    /// schedule keys (WidthMm, CenterVMm, …) and raw record keys (width_mm, center_v_mm, …), so it
    /// works on either row shape. Cluster and risk are optional overlays.
    /// </summary>
    public static string ElevationSvg(IDictionary<string,object> row,IDictionary<string,object> cluster=null,IDictionary<string,object> risk=null,int width=340,int height=195){
        // When the primary key is present, its value is converted as is, even zero or a string.
        // Only when it is absent does N apply the secondary key and the fallback. A schedule row
        // with WidthMm = 0 therefore yields 0, which the clamps below then raise to 50.
        double Value(string primary,string secondary,double fallback)
            =>row.ContainsKey(primary)?Convert.ToDouble(row[primary],CultureInfo.InvariantCulture):N(row,secondary,fallback);
        var oid=G(row,"OpeningId",G(row,"opening_id",null));var wid=G(row,"HostWallId",G(row,"host_wall_id",null));
        var bwk=T(row,"BuildersWorkMark",T(row,"bwk_mark","BWK-001"));var name=T(row,"Name",T(row,"name","Wall Opening"));var status=T(row,"Status","OK");
        var lint=T(row,"LintelRequirement","");
        // Lower bounds keep the drawing readable: openings are at least 50 mm each way and the
        // wall at least 1200 mm tall.
        var w=Math.Max(50,Value("WidthMm","width_mm",200));var h=Math.Max(50,Value("HeightMm","height_mm",200));var wh=Math.Max(1200,Value("WallHeightMm","wall_height_mm",3000));
        var u=Value("CenterUMm","center_u_mm",1000);var v=Value("CenterVMm","center_v_mm",1500);var edge=Value("EdgeClearanceMm","edge_clearance_mm",400);
        // viewW is the horizontal wall span drawn, in mm. The scale fits both viewW and the wall
        // height inside the canvas minus fixed margins. With the defaults (340×195 px, w = 200,
        // edge = 400, wh = 3000): viewW = max(2400, 640, 1160) = 2400, and scale = min(284/2400,
        // 147/3000) = 0.049. That gives a wall of 117.6×147 px at wx = 111.2, wy = 24.
        var viewW=Math.Max(2400,Math.Max(w*3.2,edge*2.4+w));var scale=Math.Min((width-56)/viewW,(height-48)/wh);var drawW=viewW*scale;var drawH=wh*scale;
        // The opening gets at least 14×12 px so small sleeves stay visible, and never more than
        // the wall minus 8 px.
        var wx=(width-drawW)/2;var wy=(height-drawH)/2;var ow=Math.Max(14,Math.Min(drawW-8,w*scale));var oh=Math.Max(12,Math.Min(drawH-8,h*scale));
        // The left edge sits edge-clearance mm from the wall's left side, kept 8 px inside. The
        // vertical position uses v/wh clamped to 0.12–0.88 and is inverted because SVG y grows
        // downward. For example, v = 1500 and wh = 3000 give a ratio of 0.5, so oy = wy + 73.5 px.
        var ox=wx+Math.Max(8,Math.Min(drawW-ow-8,edge*scale));var oy=wy+drawH*(1-Math.Max(0.12,Math.Min(0.88,v/wh)));
        // oy is the centre line. The top edge is moved up by half the height and clamped 4 px
        // inside the wall, and the centre is then recomputed from the clamped edge.
        var oyClamp=Math.Max(wy+4,Math.Min(wy+drawH-oh-4,oy-oh/2));var ocx=ox+ow/2;var ocy=oyClamp+oh/2;
        // Red (critical) wins over amber (merge), and amber over blue. Edge clearance alone can
        // trigger red below 200 mm or amber from 200 to 399 mm, whatever the status text says.
        bool crit=edge<200||status.Contains("CRITICAL")||status.Contains("EDGE")||status.Contains("OVERSIZED");
        bool mergeTag=status.Contains("MERGE")||(edge>=200&&edge<400);
        string strokeColor=crit?"#DC2626":mergeTag?"#D97706":"#1763AB";
        string fillColor=crit?"rgba(220,38,38,0.16)":mergeTag?"rgba(217,119,6,0.16)":"rgba(23,99,171,0.15)";
        // The edge-dimension colour depends only on clearance: under 200 is red, under 400 is
        // amber, otherwise green.
        string edgeColor=edge<200?"#DC2626":(edge<400?"#D97706":"#059669");
        // Corner bars are drawn when the larger side is 350 mm or more, when the lintel text
        // contains one of the listed words, or when a supplied risk row is CRITICAL_SHEAR_ZONE or
        // HIGH. An empty risk dictionary has level "", so it adds nothing.
        var needsRebar=Math.Max(w,h)>=350||lint.Contains("Lento")||lint.Contains("Donati")||lint.Contains("Donatı")||(risk!=null&&new[]{"CRITICAL_SHEAR_ZONE","HIGH"}.Contains(T(risk,"risk_level","")));
        string rebarSvg="";string clusterSvg="";
        // L is 35% of the shorter pixel side, clamped to 8–16 px. Each cN pair is a short diagonal
        // crossing one corner of the opening, and lx1–lx2 at ly is a line just above the opening,
        // overhanging it by 8 px each side.
        if(needsRebar){var L=Math.Max(8,Math.Min(16,0.35*Math.Min(ow,oh)));rebarSvg=Template("render_wall_penetration_elevation_svg_1",new Dictionary<string,object>{["lx1"]=ox-8,["lx2"]=ox+ow+8,["ly"]=Math.Max(wy+2,oyClamp-4),["c1x1"]=ox-L,["c1y1"]=oyClamp+L,["c1x2"]=ox+L,["c1y2"]=oyClamp-L,["c2x1"]=ox+ow-L,["c2y1"]=oyClamp-L,["c2x2"]=ox+ow+L,["c2y2"]=oyClamp+L,["c3x1"]=ox-L,["c3y1"]=oyClamp+oh-L,["c3x2"]=ox+L,["c3y2"]=oyClamp+oh+L,["c4x1"]=ox+ow-L,["c4y1"]=oyClamp+oh+L,["c4x2"]=ox+ow+L,["c4y2"]=oyClamp+oh-L});}
        if(cluster!=null&&cluster.Count>0){
            // The cluster outline is at least the opening plus 14×10 px and at most the wall minus
            // 6 px. When the cluster lacks combined sizes, it falls back to the opening's own
            // size.
            var cw=Math.Min(drawW-6,Math.Max(ow+14,N(cluster,"combined_width_mm",w)*scale));var ch=Math.Min(drawH-6,Math.Max(oh+10,N(cluster,"combined_height_mm",h)*scale));
            clusterSvg=Template("render_wall_penetration_elevation_svg_2",new Dictionary<string,object>{["cx0"]=Math.Max(wx+3,ox-4),["cy0"]=Math.Max(wy+3,ocy-ch/2),["cw"]=cw,["ch"]=ch,["cid"]=E(T(cluster,"cluster_id","MSC")),["cmw"]=N(cluster,"combined_width_mm",w),["cmh"]=N(cluster,"combined_height_mm",h)});
        }
        // Pixel length of 500 mm at the current scale, clamped to 18–70 px. At scale 0.049 it is
        // 24.5 px.
        var scaleBar=Math.Max(18,Math.Min(70,500*scale));
        // Text values pass through E for HTML escaping; numbers go in raw for the template to
        // format.
        return Template("render_wall_penetration_elevation_svg_0",new Dictionary<string,object>{["W"]=width,["H"]=height,
            ["wx"]=wx,["wy"]=wy,["ww"]=drawW,["wh"]=drawH,["wid"]=E(wid),["wh_mm"]=wh,["cluster_svg"]=clusterSvg,["rebar_svg"]=rebarSvg,
            ["ox"]=ox,["oy"]=oyClamp,["ow"]=ow,["oh"]=oh,["fill"]=fillColor,["stroke"]=strokeColor,["oid_s"]=E(oid),["wid_s"]=E(wid),["bwk"]=E(bwk),
            ["name"]=E(name),["w_mm"]=w,["h_mm"]=h,["edge_mm"]=edge,["u_mm"]=u,["v_mm"]=v,
            ["ocx"]=ocx,["ocy"]=ocy,["ocy_txt"]=Math.Max(wy+11,oyClamp-6),["odim_y"]=Math.Min(wy+drawH-4,oyClamp+oh+11),
            ["ecol"]=edgeColor,["emid"]=(wx+ox)/2,["ety"]=Math.Max(wy+12,ocy-4),
            ["wx_lbl"]=wx+5,["wy_lbl"]=wy+11,
            ["compass_x"]=width-34,["compass_y"]=10,
            ["scale_x"]=width-scaleBar-12,["scale_y"]=height-8,["spx"]=scaleBar,["smid"]=scaleBar/2,
            ["foot_y"]=height-6,["rebar_badge"]=needsRebar?"• 45° Köşe Donatı / Lento":"• Standart Kılıf"});
    }
    /// <summary>
    /// Builds every section of the report from one record set. Each opening is keyed by its id as a
    /// string, so rows from the separate analyses can be joined.
    /// </summary>
    public static Dictionary<string,object> Payload(IEnumerable<IDictionary<string,object>> records,IDictionary<string,object> audit=null,IDictionary<string,object> extra=null){
        var rows=records.ToList();
        var auditValue=audit??new Dictionary<string,object>();
        // An audit is computed only when the caller gave none (or an empty one) and there are
        // records. An empty record list keeps the empty audit, so the KPIs use their fallbacks.
        if(auditValue.Count==0&&rows.Count>0)auditValue=PenetrationClearanceRules.Summarize(rows,100,150,0.75);
        var schedule=Schedule(rows,auditValue);
        var lintels=WallOpeningRules.ClassifyPenetrationFirestopAndLintelRequirements(rows,"BWK");
        var coordination=Coordination(rows);
        var clusters=Clusters(rows);
        var risks=Risk(rows);
        var takeoff=Takeoff(rows);
        var clusterByOpening=new Dictionary<string,Dictionary<string,object>>();
        // Cluster member ids are BigInteger values from SafeId; S turns them back into strings to
        // match schedule ids. If an id appeared in two clusters, the later one would win.
        foreach(var cluster in Rows(clusters["clusters"])){foreach(var id in (IEnumerable)cluster["member_ids"])clusterByOpening[S(id)]=cluster;}
        // Duplicate opening ids keep their last risk item. The same last-wins rule applies to
        // disciplines and takeoff items below.
        var riskByOpening=Rows(risks["items"]).GroupBy(r=>S(r["opening_id"])).ToDictionary(g=>g.Key,g=>g.Last());
        var discByOpening=Rows(coordination["rows"]).GroupBy(r=>S(r["OpeningId"])).ToDictionary(g=>g.Key,g=>T(g.Last(),"Discipline","Multi-Service / General"));
        var preview=extra!=null&&PyText.Truthy(G(extra,"is_preview",null));
        var rowsHtml=new List<string>();var penData=new Dictionary<string,object>();
        // Rows follow schedule order, and i also numbers fallback marks from BWK-001.
        for(int i=0;i<schedule.Count;i++){
            var sched=schedule[i];var oid=T(sched,"OpeningId","");var wid=T(sched,"HostWallId","");
            var bwk=T(sched,"BuildersWorkMark",$"BWK-{i+1:000}");var status=T(sched,"Status","OK");
            var disc=discByOpening.TryGetValue(oid,out var d)?d:"Multi-Service / General";
            // A missing risk item becomes an empty dictionary, so the inspector shows LOW and the
            // SVG gets no risk-driven rebar.
            var clu=clusterByOpening.TryGetValue(oid,out var c)?c:null;var sf=riskByOpening.TryGetValue(oid,out var r)?r:new Dictionary<string,object>();
            var wval=N(sched,"WidthMm");var hval=N(sched,"HeightMm");var whval=N(sched,"WallHeightMm");
            var uval=N(sched,"CenterUMm");var vval=N(sched,"CenterVMm");var edgeV=N(sched,"EdgeClearanceMm");
            // penData is keyed by opening id, so rows with the same or empty id overwrite each
            // other. Only the first 250 schedule rows get an elevation SVG; later ones carry an
            // empty string.
            penData[oid]=new Dictionary<string,object>{
                ["oid"]=oid,["wid"]=wid,["bwk"]=bwk,["name"]=T(sched,"Name","Wall Opening"),["disc"]=disc,
                ["w_mm"]=wval,["h_mm"]=hval,["wall_h_mm"]=whval,["u_mm"]=uval,["v_mm"]=vval,["edge_mm"]=edgeV,
                ["dims"]=F("{0:.0f} × {1:.0f} mm",wval,hval),["wall_h"]=F("{0:.0f} mm",whval),["uv"]=F("U={0:.0f}, V={1:.0f} mm",uval,vval),["edge"]=F("{0:.0f} mm",edgeV),
                ["fstop"]=T(sched,"FireStopSystem","-"),["lintel"]=T(sched,"LintelRequirement","-"),
                ["rebar"]=T(sf,"rebar_detail_tr",T(sched,"LintelRequirement","-")),["risk_level"]=T(sf,"risk_level","LOW"),
                ["status"]=status,["rec"]=T(sched,"Recommendation","-"),
                ["cluster_id"]=clu==null?"":T(clu,"cluster_id",""),["cluster_note"]=clu==null?"":T(clu,"recommendation_tr",""),
                ["is_preview"]=preview,
                ["svg"]=i<250?ElevationSvg(sched,clu,sf):""
            };
            // MERGE_CANDIDATE set by Schedule maps to warn. Any status other than exactly OK that
            // has no MERGE in it maps to crit.
            var clsBadge=status=="OK"?"ok":status.Contains("MERGE")?"warn":"crit";
            // In preview the opening cell is a fixed badge instead of the templated opening link.
            var openingLink=preview?"<span class=\"badge warn\" title=\"Dry-Run Önizleme Adayı\">ÖNİZLEME</span>":Template("build_penetration_studio_payload_4",new Dictionary<string,object>{["oid"]=E(oid)});
            // In preview the filter and selection targets are the wall id alone. Otherwise they
            // are the opening id, and the opening plus wall ids.
            rowsHtml.Add(Template("build_penetration_studio_payload_6",new Dictionary<string,object>{["bwk"]=E(bwk),["oid"]=E(oid),["oid_cell"]=openingLink,["wid"]=E(wid),["name"]=E(G(sched,"Name",null)),["disc"]=E(disc),
                ["w"]=wval,["h"]=hval,["wh"]=whval,["u"]=uval,["v"]=vval,["edge"]=edgeV,["fstop"]=E(G(sched,"FireStopSystem",null)),["lintel"]=E(G(sched,"LintelRequirement",null)),
                ["bcls"]=clsBadge,["st"]=E(status),["rec"]=E(G(sched,"Recommendation",null)),
                ["ftgt"]=E(preview?wid:oid),["stgt"]=E(preview?wid:oid+","+wid)}));
        }
        // The placeholder spans 11 columns so it fills the schedule table when no openings exist.
        if(rowsHtml.Count==0)rowsHtml.Add("<tr><td colspan=\"11\">Modelde henüz duvar rezervasyonu (Hosted Opening) bulunamadı. Link seçip \"Boşlukları Family İle Aç\" veya \"Kesişimleri Önizle (Dry-Run)\" ile rezervasyon analizi yapabilirsiniz.</td></tr>");
        var clusterRows=new List<string>();
        foreach(var cl in Rows(clusters["clusters"])){
            // Member ids become strings. In preview the csv target is the host wall instead of the
            // member list.
            var ids=((IEnumerable)cl["member_ids"]).Cast<object>().Select(S).ToList();var hw=T(cl,"host_wall_id","");
            var csv=preview?hw:string.Join(",",ids);
            clusterRows.Add(Template("build_penetration_studio_payload_8",new Dictionary<string,object>{["cid"]=E(cl["cluster_id"]),["wid"]=E(hw),["cnt"]=(int)N(cl,"member_count"),["m_str"]=E(string.Join(", ",ids.Select(id=>"#"+id))),["cw"]=N(cl,"combined_width_mm"),["ch"]=N(cl,"combined_height_mm"),["ca"]=N(cl,"combined_area_m2"),["cu"]=N(cl,"combined_center_u_mm"),["cv"]=N(cl,"combined_center_v_mm"),["web"]=N(cl,"min_inter_opening_web_mm"),["rec"]=E(cl["recommendation_tr"]),["m_csv"]=E(csv),["sec_csv"]=E(preview?hw:csv+","+hw)}));
        }
        if(clusterRows.Count==0)clusterRows.Add("<tr><td colspan=\"8\" style=\"color:#475569;\">Aynı duvarda birbirine 250 mm'den yakın birleştirilebilir (Multi-Service Box-Out) rezervasyon kümesi bulunmadı.</td></tr>");
        var riskRows=new List<string>();var takeItems=Rows(takeoff["items"]).GroupBy(r=>S(r["opening_id"])).ToDictionary(g=>g.Key,g=>g.Last());
        foreach(var rs in Rows(risks["items"])){
            var oid=T(rs,"opening_id","");var wid=T(rs,"host_wall_id","");var lvl=T(rs,"risk_level","LOW");
            var tkItem=takeItems.TryGetValue(oid,out var ti)?ti:new Dictionary<string,object>();
            // The two badge templates are formatted with the escaped id as their single positional
            // argument, not through Template's named values.
            var oidBadge=F((string)Templates.Value[preview?"build_penetration_studio_payload_9":"build_penetration_studio_payload_10"],E(oid));
            // The badge class is crit for any level containing CRITICAL or equal to HIGH, warn for
            // MEDIUM, and ok otherwise, including LOW.
            riskRows.Add(Template("build_penetration_studio_payload_11",new Dictionary<string,object>{["oid"]=E(oid),["oid_badge"]=oidBadge,["wid"]=E(wid),
                ["w"]=N(rs,"width_mm"),["h"]=N(rs,"height_mm"),["hr"]=N(rs,"height_ratio_pct"),["bcls"]=lvl.Contains("CRITICAL")||lvl=="HIGH"?"crit":lvl=="MEDIUM"?"warn":"ok",
                ["rlvl"]=E(lvl),["rscore"]=N(rs,"risk_score"),["rebar"]=E(G(rs,"rebar_detail_tr",null)),
                ["mastic"]=N(tkItem,"mastic_ml"),["board"]=N(tkItem,"mineral_wool_board_m2"),["mortar"]=N(tkItem,"firestop_mortar_liters"),
                ["collar"]=E(N(tkItem,"pipe_collar_qty")!=0?F("{0} ({1} ad.)",G(tkItem,"pipe_collar_size"),G(tkItem,"pipe_collar_qty")):"-")}));
        }
        if(riskRows.Count==0)riskRows.Add("<tr><td colspan=\"6\">Henüz değerlendirilecek rezervasyon kaydı yok.</td></tr>");
        // Takeoff always builds this dictionary with the four DN keys, so the lookups below find
        // them even when there are no records.
        var collars=(Dictionary<string,object>)takeoff["pipe_collars_by_dn"];
        // Audit values take priority where present. Otherwise totals fall back to the schedule
        // count and the merge count to Clusters' cluster_count. The edge KPI adds edge violations
        // and oversized openings together.
        var kpis=new Dictionary<string,object>{
            ["score"]=PyText.Round(Convert.ToDouble(G(auditValue,"penetration_safety_score",100.0)),1),
            ["total"]=(int)Convert.ToDouble(G(auditValue,"total_openings",schedule.Count)),
            ["tot_area"]=PyText.Round(N(coordination,"total_area_m2"),2),
            ["merge"]=(int)Convert.ToDouble(G(auditValue,"merge_cluster_count",clusters["cluster_count"])),
            ["bundled_cnt"]=(int)N(clusters,"bundled_opening_count"),
            ["edge"]=(int)(N(auditValue,"edge_violation_count")+N(auditValue,"oversized_count")),
            ["lintel"]=(int)N(lintels,"lintel_or_rebar_count"),
            ["mastic_cart"]=(int)N(takeoff,"intumescent_mastic_cartridges_310ml"),
            ["board_m2"]=PyText.Round(N(takeoff,"coated_firestop_board_m2"),2),
            ["mortar_bags"]=(int)N(takeoff,"firestop_mortar_bags_20kg"),
            ["collar_tot"]=(int)N(takeoff,"total_pipe_collars"),
            ["c50"]=(int)N(collars,"DN50"),["c100"]=(int)N(collars,"DN100"),["c150"]=(int)N(collars,"DN150"),["c200"]=(int)N(collars,"DN200_PLUS")
        };
        var result=new Dictionary<string,object>{["kpis"]=kpis,["rows_html"]=string.Join("\n",rowsHtml),["cluster_rows_html"]=string.Join("\n",clusterRows),
            ["risk_rows_html"]=string.Join("\n",riskRows),["pen_data"]=penData,["schedule_rows"]=schedule,["firestop_svg"]=(object)FirestopSvg(takeoff)};
        // Extra entries are copied last, so they override any computed key of the same name.
        if(extra!=null)foreach(var kv in extra)result[kv.Key]=kv.Value;
        return result;
    }
    /// <summary>
    /// Renders the complete report page. Config supplies filter options and control defaults; when
    /// preview is true, the payload is built with is_preview set.
    /// </summary>
    public static string Html(IEnumerable<IDictionary<string,object>> records,IDictionary<string,object> audit=null,string modelTitle="Revit BIM Model",
        IDictionary<string,object> config=null,bool preview=false){
        var cfg=config??new Dictionary<string,object>();
        // Reads a list option from config. Strings are excluded because a string is itself an
        // IEnumerable of chars. A missing or non-list value yields an empty list.
        List<string> L(string key)=>G(cfg,key,null) is IEnumerable items&&G(cfg,key,null) is not string?items.Cast<object>().Select(S).ToList():new List<string>();
        var links=L("link_names");var walls=L("wall_type_names");
        // When there is no selected_links key, every link is pre-checked. A present but empty list
        // checks none. The wall-type selection works the same way.
        var selectedLinks=cfg.ContainsKey("selected_links")?L("selected_links"):links;
        var selectedWalls=cfg.ContainsKey("selected_wall_types")?L("selected_wall_types"):walls;
        var linkItems=links.Select(n=>Template("render_penetration_html_report_1",new Dictionary<string,object>{["val"]=E(n),["lbl"]=E(n),["chk"]=selectedLinks.Contains(n)?"checked=\"checked\"":""})).ToList();
        var wallItems=walls.Select(n=>Template("render_penetration_html_report_2",new Dictionary<string,object>{["val_low"]=E(n),["val"]=E(n),["lbl"]=E(n),["chk"]=selectedWalls.Contains(n)?"checked=\"checked\"":""})).ToList();
        if(linkItems.Count==0)linkItems.Add("<div style=\"color:#475569;font-size:11.5px;padding:4px;\">Projede yüklü Revit Link (MEP) bulunamadı veya henüz taranmadı.</div>");
        // With no wall types known, a single pre-checked "all" pill with value * stands in.
        if(wallItems.Count==0)wallItems.Add("<label class=\"chk-pill wo-wtype-item\" data-wtype=\"all\"><input type=\"checkbox\" class=\"wo-wtype-chk\" value=\"*\" checked=\"checked\"/> <span>🧱 Tüm Model Duvar Tipleri</span></label>");
        var payload=Payload(records,audit,preview?new Dictionary<string,object>{["is_preview"]=true}:null);
        var kpis=(Dictionary<string,object>)payload["kpis"];
        // The values start as a copy of the KPIs, so the page template gets each KPI as a
        // top-level token beside the ones added here.
        var values=new Dictionary<string,object>(kpis)
        {
            ["model_title"]=E(modelTitle),["family_name"]=E(T(cfg,"sleeve_family_name","B3060_Wall Penetration Opening.rfa")),
            ["matched_wall_count"]=(int)N(cfg,"matched_wall_count"),["link_items_html"]=string.Join("\n",linkItems),
            ["wtype_items_html"]=string.Join("\n",wallItems),["rows"]=payload["rows_html"],["cluster_rows"]=payload["cluster_rows_html"],
            ["risk_rows"]=payload["risk_rows_html"],["inspector_json"]=ScriptJson(payload["pen_data"]),
            ["schedule_rows_json"]=ScriptJson(BrowserSchedule(Rows(payload["schedule_rows"]))),["firestop_svg"]=payload["firestop_svg"]
        };
        // Each tuple is (template token, config key, default). A chk_<token> value is "checked"
        // markup when the config value, or its default, is truthy.
        var booleanMap=new[]{("pipes","use_pipes",true),("ducts","use_ducts",true),("trays","use_trays",true),("conduits","use_conduits",false),
            ("duct_acc","use_duct_accessories",false),("sleeve","use_sleeve",true),("skip_curtain","skip_curtain",true),("only_struct","only_structural",false),
            ("only_ext","only_exterior",false),("only_int","only_interior",false),("limit_view","limit_view",false),("skip_exist","skip_exist",true),
            ("preview_only","preview_only",false)};
        foreach(var(token,key,fallback)in booleanMap)values[$"chk_{token}"]=PyText.Truthy(G(cfg,key,fallback))?"checked=\"checked\"":"";
        // chk_native is the inverse of chk_sleeve, so exactly one of the two options renders as
        // checked.
        values["chk_native"]=S(values["chk_sleeve"]).Length>0?"":"checked=\"checked\"";
        // Clearance and size inputs default to the listed millimetre values when their config keys
        // are missing.
        foreach(var(token,key,fallback)in new[]{("clr_top","clearance_top",25.0),("clr_bottom","clearance_bottom",25.0),("clr_left","clearance_left",25.0),
            ("clr_right","clearance_right",25.0),("minsize_mm","minsize_mm",50.0),("roundup_mm","roundup_mm",5.0)})values[token]=Convert.ToDouble(G(cfg,key,fallback));
        return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(Template("render_penetration_html_report_0",values),24);
    }
    static string ScriptJson(object value)=>Json.Serialize(value,false,null,false,false).Replace("<","\\u003c").Replace(">","\\u003e").Replace("&","\\u0026").Replace("\u2028","\\u2028").Replace("\u2029","\\u2029");
    /// <summary>
    /// Each row is copied so the payload's schedule rows stay unchanged. OpeningId and HostWallId
    /// become strings so large integer ids reach JavaScript as text rather than as doubles that
    /// lose precision.
    /// </summary>
    static List<Dictionary<string,object>> BrowserSchedule(IEnumerable<Dictionary<string,object>> rows)=>rows.Select(r=>{
        var copy=new Dictionary<string,object>(r);foreach(var key in new[]{"OpeningId","HostWallId"})if(G(copy,key,null)!=null)copy[key]=S(copy[key]);return copy;}).ToList();
    internal static object G(IDictionary<string,object> r,string k,object fallback=null)=>r.TryGetValue(k,out var v)?v:fallback;
    /// <summary>
    /// Unlike ElevationSvg's Value helper, this falls back whenever PyText.Truthy rejects the
    /// stored value, not only when the key is missing. Conversion uses the invariant culture.
    /// </summary>
    internal static double N(IDictionary<string,object> r,string k,double fallback=0)=>Convert.ToDouble(PyText.Truthy(G(r,k))?r[k]:fallback,CultureInfo.InvariantCulture);
    internal static string S(object v)=>v==null?"":PyText.Str(v);
    internal static string T(IDictionary<string,object> r,string k,string fallback="")=>PyText.Truthy(G(r,k))?S(r[k]):fallback;
    /// <summary>
    /// &amp; is replaced first so the entities produced by the later replacements are not escaped a
    /// second time.
    /// </summary>
    internal static string E(object v)=>S(v).Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;").Replace("'","&#39;");
    /// <summary>
    /// Only sequences typed as IDictionary&lt;string,object&gt; elements are accepted; null or any
    /// other shape gives an empty list. Rows that are already Dictionary instances are reused, not
    /// copied, so later writes to them change the caller's rows.
    /// </summary>
    internal static List<Dictionary<string,object>> Rows(object value)=>value is IEnumerable<IDictionary<string,object>> rows?
        rows.Select(r=>r as Dictionary<string,object> ?? new Dictionary<string,object>(r)).ToList():new List<Dictionary<string,object>>();
    internal static string F(string text,params object[] args)=>PyText.Format(text,args);
    /// <summary>
    /// Lowercases the text and maps Turkish letters to ASCII, so keyword tests such as "kanal" or
    /// "boru" match names in either spelling.
    /// </summary>
    internal static string Fold(string text)=>text.ToLowerInvariant().Replace('ı','i').Replace('İ','i').Replace('ş','s').Replace('ğ','g').Replace('ü','u').Replace('ö','o').Replace('ç','c');
    /// <summary>
    /// An unknown template name throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    internal static string Template(string name,Dictionary<string,object> values)=>F((string)Templates.Value[name],values);
    /// <summary>
    /// Produces one schedule row per record, in input order, with PascalCase keys. Status and
    /// detail come from audit findings, and the mark, area, firestop system and lintel text come
    /// from the lintel classification.
    /// </summary>
    public static List<Dictionary<string,object>> Schedule(IEnumerable<IDictionary<string,object>> records,IDictionary<string,object> audit=null){
        var rows=records.ToList();var audits=audit??new Dictionary<string,object>();
        var findings=new Dictionary<string,Dictionary<string,object>>();
        // Findings are keyed by opening id as a string; a later finding for the same id replaces
        // an earlier one.
        foreach(var f in Rows(G(audits,"findings",null)))if(G(f,"opening_id",null)!=null)findings[S(f["opening_id"])]=f;
        var mergeMembers=new Dictionary<string,Dictionary<string,object>>();
        foreach(var c in Rows(G(audits,"merge_clusters",null)))if(G(c,"member_ids",null) is IEnumerable members)foreach(var id in members)mergeMembers[S(id)]=c;
        var lintels=(Dictionary<string,object>)WallOpeningRules.ClassifyPenetrationFirestopAndLintelRequirements(rows,"BWK")["by_opening_id"];
        var result=new List<Dictionary<string,object>>();
        for(int i=0;i<rows.Count;i++){
            // A record without opening_id uses the key "", so it can only match findings or
            // lintels stored under an empty id.
            var row=rows[i];var oid=G(row,"opening_id",null);var key=S(oid);
            var finding=findings.TryGetValue(key,out var ff)?ff:new Dictionary<string,object>();
            var lint=lintels.TryGetValue(key,out var ll)?(Dictionary<string,object>)ll:new Dictionary<string,object>();
            var status=S(G(finding,"status","OK"));var detail=S(G(finding,"detail","Clearance within structural limits"));
            // Merge membership upgrades an OK status to MERGE_CANDIDATE and replaces the detail.
            // Any other status keeps its value and has the merge note appended after " | ". For
            // example, 3 members merged to 600×400 produce "Merge Cluster (3 openings -> 600x400
            // mm)".
            if(mergeMembers.TryGetValue(key,out var cluster)){
                var markCl=F("Merge Cluster ({} openings -> {:.0f}x{:.0f} mm)",G(cluster,"member_count",0),G(cluster,"merged_width_mm",0.0),G(cluster,"merged_height_mm",0.0));
                if(status=="OK"){status="MERGE_CANDIDATE";detail=markCl;}else detail+=" | "+markCl;
            }
            // Raw record values are passed through unconverted. Defaults fill missing keys,
            // including a BWK-<n> mark numbered from 1 by input position.
            result.Add(new Dictionary<string,object>{["OpeningId"]=oid,["BuildersWorkMark"]=G(lint,"builders_work_mark",F("BWK-{:03d}",i+1)),
                ["HostWallId"]=G(row,"host_wall_id",null),["Name"]=G(row,"name","Hosted Opening"),["WidthMm"]=G(row,"width_mm",0.0),["HeightMm"]=G(row,"height_mm",0.0),
                ["AreaM2"]=G(lint,"area_m2",0.0),["WallHeightMm"]=G(row,"wall_height_mm",0.0),["CenterUMm"]=G(row,"center_u_mm",0.0),["CenterVMm"]=G(row,"center_v_mm",0.0),
                ["EdgeClearanceMm"]=G(row,"edge_clearance_mm",0.0),["FireStopSystem"]=G(lint,"firestop_system","FS-MORTAR-120"),["LintelRequirement"]=G(lint,"lintel_requirement","Standart"),
                ["Status"]=status,["Recommendation"]=detail});
        }
        return result;
    }
    /// <summary>
    /// Classifies each scheduled opening by keywords in its folded name. The groups are tested in
    /// the order HVAC, then plumbing, then electrical, so the first match wins. For example, "Boru
    /// Kanalı" folds to "boru kanali", matches "kanal" and is counted as HVAC.
    /// </summary>
    public static Dictionary<string,object> Coordination(IEnumerable<IDictionary<string,object>> records){
        var rows=Schedule(records);var disc=new Dictionary<string,object>();var fire=new Dictionary<string,object>();double area=0;
        foreach(var r in rows){
            var name=Fold(T(r,"Name",""));
            var d=new[]{"duct","kanal","hvac","damper"}.Any(name.Contains)?"HVAC / Duct":new[]{"pipe","boru","plumb","tesisat","sprinkler"}.Any(name.Contains)?"Plumbing / Pipe":
                new[]{"cable","tray","conduit","tava","elektrik"}.Any(name.Contains)?"Electrical / CableTray":"Multi-Service / General";
            // The area total is rounded to 4 decimals after each addition. Each schedule row also
            // gets a Discipline key, which Payload reads later.
            disc[d]=(int)G(disc,d,0)+1;var fk=T(r,"FireStopSystem","Standard");fire[fk]=(int)G(fire,fk,0)+1;area=PyText.Round(area+N(r,"AreaM2"),4);r["Discipline"]=d;
        }
        return new Dictionary<string,object>{["total_openings"]=rows.Count,["total_area_m2"]=area,["discipline_breakdown"]=disc,["firestop_breakdown"]=fire,["rows"]=rows};
    }
    /// <summary>
    /// Groups the schedule by host wall; rows with a null wall id are collected under "Unknown".
    /// </summary>
    public static Dictionary<string,object> HostWalls(IEnumerable<IDictionary<string,object>> records,IDictionary<string,object> audit=null){
        var walls=new Dictionary<string,Dictionary<string,object>>();
        foreach(var r in Schedule(records,audit)){var wid=G(r,"HostWallId",null);var key=wid==null?"Unknown":S(wid);
            if(!walls.TryGetValue(key,out var w))walls[key]=w=new Dictionary<string,object>{["host_wall_id"]=wid,["opening_count"]=0,["total_opening_area_m2"]=0.0,["max_width_mm"]=0.0,["max_height_mm"]=0.0,["lintel_count"]=0,["bwk_marks"]=new List<string>()};
            w["opening_count"]=(int)w["opening_count"]+1;w["total_opening_area_m2"]=PyText.Round(N(w,"total_opening_area_m2")+N(r,"AreaM2"),4);
            w["max_width_mm"]=Math.Max(N(w,"max_width_mm"),N(r,"WidthMm"));w["max_height_mm"]=Math.Max(N(w,"max_height_mm"),N(r,"HeightMm"));
            // A wall's lintel count rises for each opening whose lintel text contains one of the
            // three phrases.
            if(new[]{"Lento Gerekli","İlave Donatı","Ilave Donati"}.Any(T(r,"LintelRequirement","").Contains))w["lintel_count"]=(int)w["lintel_count"]+1;
            if(T(r,"BuildersWorkMark","").Length>0)((List<string>)w["bwk_marks"]).Add(T(r,"BuildersWorkMark",""));}
        // Walls with the most openings come first, and ties are broken by larger total opening
        // area.
        var ordered=walls.Values.OrderByDescending(r=>N(r,"opening_count")).ThenByDescending(r=>N(r,"total_opening_area_m2")).ToList();
        // A wall counts as heavily perforated with three or more openings or at least one lintel
        // requirement.
        return new Dictionary<string,object>{["host_wall_count"]=ordered.Count,
            ["heavily_perforated_wall_count"]=ordered.Count(r=>N(r,"opening_count")>=3||N(r,"lintel_count")>0),["walls"]=ordered};
    }
    /// <summary>
    /// Text that is not an integer gives 0. BigInteger lets ids of any length parse without
    /// overflow.
    /// </summary>
    static BigInteger SafeId(object value)=>BigInteger.TryParse(S(value),NumberStyles.Integer,CultureInfo.InvariantCulture,out var id)?id:0;
    /// <summary>
    /// Groups openings on the same wall whose rectangles lie within gap mm of each other, using
    /// union-find. Each group of two or more becomes a padded, rounded-up combined box.
    /// </summary>
    public static Dictionary<string,object> Clusters(IEnumerable<IDictionary<string,object>> records,double gap=250,double padding=25,double roundUp=50){
        // A zero gap or round-up step is replaced by its default. Negative values are clamped to
        // 0, or to 1 for the step, so the later division by roundUp never divides by zero.
        gap=Math.Max(0,gap==0?250:gap);padding=Math.Max(0,padding);roundUp=Math.Max(1,roundUp==0?50:roundUp);
        var clusters=new List<Dictionary<string,object>>();int singletons=0;
        // Records without a host wall are skipped entirely and are not counted as singletons.
        // Walls are processed in SourceIdComparer order, which fixes the cluster numbering.
        foreach(var kv in records.Where(r=>G(r,"host_wall_id",null)!=null).GroupBy(r=>G(r,"host_wall_id",null)).OrderBy(g=>g.Key,SourceIdComparer.Instance)){
            // Each box is (minU, maxU, minV, maxV, w, h). Sizes default to 100 mm when N falls
            // back and never go below 10 mm.
            var list=kv.ToList();var boxes=list.Select(r=>{double uc=N(r,"center_u_mm"),vc=N(r,"center_v_mm");
                double w=Math.Max(10,N(r,"width_mm",100)),h=Math.Max(10,N(r,"height_mm",100));return(uc-w/2,uc+w/2,vc-h/2,vc+h/2,w,h);}).ToList();
            var parent=Enumerable.Range(0,list.Count).ToArray();
            // Find also halves the path as it walks, so later lookups on the same chain are
            // shorter.
            int Find(int i){while(parent[i]!=i){parent[i]=parent[parent[i]];i=parent[i];}return i;}
            var pairDist=new Dictionary<(int,int),double>();
            // dx and dy are the gaps between the rectangles' edges, 0 on any axis where they
            // overlap, and d is the distance between nearest edges. For example, spans 0–200 and
            // 350–450 with the same V give dx = 150, dy = 0 and d = 150, which is within 250, so
            // the two are joined.
            for(int i=0;i<list.Count;i++)for(int j=i+1;j<list.Count;j++){var a=boxes[i];var b=boxes[j];double dx=Math.Max(0,Math.Max(a.Item1-b.Item2,b.Item1-a.Item2));
                double dy=Math.Max(0,Math.Max(a.Item3-b.Item4,b.Item3-a.Item4));double d=Math.Sqrt(dx*dx+dy*dy);
                // Joining is transitive: A–B and B–C within the gap put A, B and C in one cluster
                // even when A and C are far apart. Only pairs within the gap record a distance.
                if(d<=gap){int pi=Find(i),pj=Find(j);if(pi!=pj)parent[pj]=pi;pairDist[(i,j)]=d;}}
            int groupIndex=0;
            // Openings are grouped by their final root. GroupBy keeps first-appearance order, so
            // clusters on a wall are numbered in record order.
            foreach(var members in Enumerable.Range(0,list.Count).GroupBy(Find).Select(g=>g.ToList()))
            {
                if(members.Count<2){singletons++;continue;}
                groupIndex++;double minX=members.Min(i=>boxes[i].Item1)-padding;double maxX=members.Max(i=>boxes[i].Item2)+padding;
                double minY=members.Min(i=>boxes[i].Item3)-padding;double maxY=members.Max(i=>boxes[i].Item4)+padding;
                // Sizes round up to the next multiple of roundUp. For example, members spanning U
                // 0–450 with 25 mm padding give a width of 500, which stays 500; a span of 510
                // would become 550.
                double cw=Math.Ceiling(Math.Max(10,maxX-minX)/roundUp)*roundUp;double ch=Math.Ceiling(Math.Max(10,maxY-minY)/roundUp)*roundUp;
                // The minimum web uses only the recorded within-gap pairs that lie inside this
                // cluster.
                var dist=pairDist.Where(kvp=>members.Contains(kvp.Key.Item1)&&members.Contains(kvp.Key.Item2)).Select(kvp=>kvp.Value).ToList();
                double minWeb=PyText.Round(dist.Count>0?dist.Min():0,1);
                // The cluster_id combines the wall key with a per-wall counter that restarts at
                // 01. Member ids are sorted numerically, and ids that are not integers become 0.
                clusters.Add(new Dictionary<string,object>{["cluster_id"]=F("MSC-{0}-{1:02d}",kv.Key,groupIndex),["host_wall_id"]=kv.Key,
                    ["member_ids"]=members.Select(i=>SafeId(G(list[i],"opening_id",null))).OrderBy(i=>i).ToList(),["member_count"]=members.Count,
                    ["combined_center_u_mm"]=PyText.Round((minX+maxX)/2,1),["combined_center_v_mm"]=PyText.Round((minY+maxY)/2,1),
                    ["combined_width_mm"]=PyText.Round(cw,1),["combined_height_mm"]=PyText.Round(ch,1),
                    ["combined_area_m2"]=PyText.Round(cw*ch/1e6,4),["sum_individual_area_m2"]=PyText.Round(members.Sum(i=>boxes[i].Item5*boxes[i].Item6/1e6),4),
                    ["min_inter_opening_web_mm"]=minWeb,["recommendation_tr"]=F("{0} yakın geçişi (min. {1:.0f} mm ara et kalınlığı) tek bir {2:.0f}x{3:.0f} mm kombine rezervasyonda (Multi-Service Box-Out) birleştirin",members.Count,minWeb,cw,ch)});
            }
        }
        return new Dictionary<string,object>{["cluster_count"]=clusters.Count,
            ["bundled_opening_count"]=clusters.Sum(r=>(int)r["member_count"]),["singleton_opening_count"]=singletons,
            ["max_gap_mm"]=gap,["clusters"]=clusters};
    }
    /// <summary>
    /// Scores each opening from 0 to 100 for structural risk from edge clearance, height ratio and
    /// size, then maps the score to a level and a rebar note.
    /// </summary>
    public static Dictionary<string,object> Risk(IEnumerable<IDictionary<string,object>> records)
    {
        var items=new List<Dictionary<string,object>>();int crit=0,high=0,diags=0;double sumSc=0;
        foreach(var r in records)
        {
            // A missing edge clearance defaults to 500 mm, so it adds no edge penalty. Wall height
            // defaults to 3000 mm and is never taken below 1000 mm.
            double w=N(r,"width_mm"),h=N(r,"height_mm"),wh=Math.Max(1000,N(r,"wall_height_mm",3000)),e=N(r,"edge_clearance_mm",500);
            double ratio=h/wh;double sc=0;var reasons=new List<string>();
            // Points are edge (55 below 200 mm, 25 below 400 mm), height ratio (35 above 0.35, 15
            // above 0.2) and size (20 from 600 mm, 10 from 350 mm). For example, e = 300, h = 800,
            // wh = 3000 and max side 800 score 25 + 15 + 20 = 60, which is CRITICAL_SHEAR_ZONE.
            if(e<200){sc+=55;reasons.Add(F("Perde uç/kolon bölgesine çok yakın ({:.0f} mm < 200 mm)",e));}else if(e<400){sc+=25;reasons.Add(F("Kenar mesafesi sınırlı ({:.0f} mm < 400 mm)",e));}
            if(ratio>0.35){sc+=35;reasons.Add(F("Boşluk/Duvar yükseklik oranı kritik ({:.1f}% > 35%)",ratio*100));}else if(ratio>0.2){sc+=15;reasons.Add(F("Boşluk/Duvar yükseklik oranı orta ({:.1f}%)",ratio*100));}
            if(Math.Max(w,h)>=600){sc+=20;reasons.Add(F("Geniş açıklık ({:.0f}x{:.0f} mm >= 600 mm)",w,h));}
            else if(Math.Max(w,h)>=350)sc+=10;
            // The raw maximum is 110, so the score is capped at 100.
            sc=Math.Min(100,PyText.Round(sc,1));
            var lvl=sc>=55?"CRITICAL_SHEAR_ZONE":sc>=30?"HIGH":sc>=15?"MEDIUM":"LOW";
            if(lvl=="CRITICAL_SHEAR_ZONE")crit++;else if(lvl=="HIGH")high++;
            // The heavy note applies to a 600 mm side or a critical level. The lighter note
            // applies to a 350 mm side or HIGH. Both count toward diagonal_trimmer_bar_count.
            string rebar;bool needs=Math.Max(w,h)>=600||lvl=="CRITICAL_SHEAR_ZONE";
            if(needs){rebar="Köşelerde 45° 2Ø16 çapraz yırtılma donatısı + 2Ø16 alt/üst lento başlığı + Ø8/100 etriye sıklaştırması";diags++;}
            else if(Math.Max(w,h)>=350||lvl=="HIGH"){rebar="Köşelerde 45° 2Ø14 çapraz donatı + çevresel 2Ø12 takviye filizi";diags++;}
            else rebar="Standart kılıf (Sleeve) yerleşimi — ilave yırtılma donatısı gerekmez";
            // The safety index is 100 minus the capped sum of quarter scores. For example, two
            // openings scoring 60 give 100 − 30 = 70, and four scoring 100 give 0.
            sumSc+=sc*0.25;
            items.Add(new Dictionary<string,object>{["opening_id"]=G(r,"opening_id",null),["host_wall_id"]=G(r,"host_wall_id",null),["width_mm"]=w,["height_mm"]=h,
                ["edge_clearance_mm"]=e,["height_ratio_pct"]=PyText.Round(ratio*100,1),["risk_level"]=lvl,["risk_score"]=sc,["rebar_detail_tr"]=rebar,["reasons_tr"]=reasons.Count>0?string.Join("; ",reasons):"TBDY 2018 / ACI 318 sınırları içinde"});
        }
        return new Dictionary<string,object>{["total_evaluated"]=items.Count,["critical_shear_zone_count"]=crit,["high_risk_count"]=high,["diagonal_trimmer_bar_count"]=diags,
            ["overall_structural_safety_index"]=Math.Max(0,PyText.Round(100-Math.Min(100,sumSc),1)),["items"]=items};
    }
    /// <summary>
    /// Estimates firestop materials per opening and in total. Wall thickness and annular gap are
    /// given in mm; zero means the default.
    /// </summary>
    public static Dictionary<string,object> Takeoff(IEnumerable<IDictionary<string,object>> records,double wallThickness=200,double annularGap=25){
        // Both values are converted to metres, with floors of 0.05 m and 0.005 m.
        double thickM=Math.Max(0.05,(wallThickness==0?200.0:wallThickness)/1000);double gapM=Math.Max(0.005,(annularGap==0?25.0:annularGap)/1000);
        double volT=0,boardT=0,mortT=0,mastT=0;var collarsDn=new Dictionary<string,object>{["DN50"]=0,["DN100"]=0,["DN150"]=0,["DN200_PLUS"]=0};
        var items=new List<Dictionary<string,object>>();
        foreach(var r in records){
            // The larger side stands in as the diameter, and each side is at least 20 mm.
            double w=Math.Max(20,N(r,"width_mm",100)),h=Math.Max(20,N(r,"height_mm",100)),diameter=Math.Max(w,h);
            double perim=2*(w/1000+h/1000);double areaM2=w/1000*h/1000;
            // The annular volume is perimeter × gap × thickness, in m³ × 1000 = litres. For a
            // 200×200 opening with the defaults: 0.8 × 0.025 × 0.2 × 1000 = 4 L. Mastic is 0.8 ×
            // 0.025 × 0.025 × 2 × 1e6 × 1.15 = 1150 ml.
            double anVol=perim*gapM*thickM*1000;double mastML=perim*gapM*0.025*2*1e6*1.15;
            double boardM2=0,mortL=0;string coll="None";
            string name=Fold(T(r,"name",""));
            volT+=anVol;mastT+=mastML;
            // Collars go only to openings named as pipes, or near-square ones (sides within 15
            // mm), up to a 300 mm diameter. The bucket is DN50 up to 65, DN100 up to 125, DN150 up
            // to 175, else DN200_PLUS, and each opening adds 2.
            if(name.Contains("pipe")||name.Contains("boru")||Math.Abs(w-h)<=15)
                if(diameter<=300){coll=diameter<=65?"DN50":diameter<=125?"DN100":diameter<=175?"DN150":"DN200_PLUS";collarsDn[coll]=(int)collarsDn[coll]+2;}
            // Above 400 mm an opening gets board and no mortar. From 150 up to 400 mm it gets
            // mortar; at 150 or less, neither. For example, 300×300 with 0.2 m thickness needs
            // 0.09 × 0.2 × 0.45 × 1000 × 1.1 = 8.91 L of mortar.
            if(diameter>400){boardM2=areaM2*2*1.15;boardT+=boardM2;}
            else if(diameter>150){mortL=areaM2*thickM*0.45*1000*1.1;mortT+=mortL;}
            items.Add(new Dictionary<string,object>{["opening_id"]=G(r,"opening_id",null),["annular_volume_liters"]=PyText.Round(anVol,2),["mastic_ml"]=PyText.Round(mastML,1),["mineral_wool_board_m2"]=PyText.Round(boardM2,3),["firestop_mortar_liters"]=PyText.Round(mortL,2),["pipe_collar_size"]=coll,["pipe_collar_qty"]=coll=="None"?0:2});
        }
        // Packs round up: 1150 ml gives ceil(1150/310) = 4 cartridges, and 8.91 L gives
        // ceil(8.91/12.5) = 1 bag. Zero totals give 0.
        return new Dictionary<string,object>{["total_openings"]=items.Count,["total_annular_volume_liters"]=PyText.Round(volT,2),
            ["intumescent_mastic_cartridges_310ml"]=mastT>0?(int)Math.Ceiling(mastT/310):0,["coated_firestop_board_m2"]=PyText.Round(boardT,2),
            ["firestop_mortar_bags_20kg"]=mortT>0?(int)Math.Ceiling(mortT/12.5):0,["pipe_collars_by_dn"]=collarsDn,
            ["total_pipe_collars"]=collarsDn.Values.Sum(v=>(int)v),["items"]=items};
    }
    /// <summary>
    /// Reads a Takeoff-shaped dictionary. Null or missing keys draw zeros.
    /// </summary>
    public static string FirestopSvg(IDictionary<string,object> boq=null){
        var b=boq??new Dictionary<string,object>();
        return Template("render_penetration_firestop_boq_svg_0",new Dictionary<string,object>{
            ["mc"]=(int)N(b,"intumescent_mastic_cartridges_310ml"),["bd"]=N(b,"coated_firestop_board_m2"),["mt"]=(int)N(b,"firestop_mortar_bags_20kg"),["cl"]=(int)N(b,"total_pipe_collars")});
    }
    /// <summary>
    /// Orders wall keys: two strings compare ordinally. Any other pair compares by SafeId, so
    /// numeric keys sort by value and text that is not an integer counts as 0.
    /// </summary>
    sealed class SourceIdComparer:IComparer<object>{
        internal static readonly SourceIdComparer Instance=new SourceIdComparer();
        public int Compare(object x,object y)=>x is string a&&y is string b?StringComparer.Ordinal.Compare(a,b):SafeId(x).CompareTo(SafeId(y));
    }
}
}
