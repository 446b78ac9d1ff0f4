/*
 * Audits BIM model records, each a string-keyed dictionary, in three domains: workset placement,
 * family hygiene and schedule health. EvaluateWorkset and EvaluateFamily fill missing fields with
 * defaults and classify one record. SummarizeWorksets and SummarizeFamilies run them over a
 * collection, collect the ids of flagged records and subtract fixed penalties from 100.
 * AuditSchedules does its own per-schedule rule checks. Csv, Export, Output, ReportSpec and
 * RenderHtml then turn a summary for domain "workset", "family" or "schedule" into CSV rows,
 * Markdown and JSON, a capped item list or HTML, reading templates from an embedded JSON resource.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
namespace Veltavex.Tools.EnterpriseBimAuditor
{
 /// <summary>Worksharing, imported-family hygiene, and view-schedule audits.</summary>
 public static class EnterpriseWorksharingRules
 {
  /// <summary>
  /// Each keyword is matched case-insensitively as a substring of the workset name, so "Grids-Ext"
  /// counts as a datum workset; this list is used when the caller passes null or an empty list.
  /// </summary>
  public static readonly string[] DatumKeywords = {"shared levels","grids","datum","aks","kot"};
  /// <summary>
  /// These are substring keywords for link worksets, and this list is used under the same fallback
  /// rule as the datum keywords.
  /// </summary>
  public static readonly string[] LinkKeywords = {"link","rvt","xref","cad","dwg"};
  /// <summary>
  /// Each prefix is uppercased and tested with Contains against the uppercased schedule name, so a
  /// match anywhere in the name marks the schedule as a deliverable, not only at the start.
  /// </summary>
  public static readonly string[] DeliverablePrefixes = {"SCH-","QTO-","DOOR SCHEDULE","WINDOW SCHEDULE","ROOM FINISH","METRAJ","MAHAL LİSTESİ","KAPI LİSTESİ","PENCERE LİSTESİ"};
  /// <summary>
  /// The fallback is returned only when the key is absent; a key that is present with a null value
  /// yields null.
  /// </summary>
  private static object G(IDictionary<string,object> d,string k,object fallback=null){object v;return d.TryGetValue(k,out v)?v:fallback;}
  /// <summary>
  /// Or treats every non-truthy value as missing, so empty strings and zeros are replaced as well
  /// as nulls; Clean maps null to "" before trimming.
  /// </summary>
  private static bool B(object v){return PyText.Truthy(v);} private static string S(object v){return PyText.Str(v);} private static string Clean(object v){return v==null?"":S(v).Trim();} private static object Or(object v,object fallback){return B(v)?v:fallback;}
  /// <summary>
  /// Falsy values become 0. Strings are parsed as invariant integers, so "12.5" throws, while
  /// floating types are truncated by the cast, so 3.9 becomes 3.
  /// </summary>
  private static long I(object v){if(!B(v))return 0; if(v is string s) return long.Parse(s.Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture); return v is double||v is float||v is decimal ? (long)Convert.ToDouble(v,CultureInfo.InvariantCulture):Convert.ToInt64(v,CultureInfo.InvariantCulture);}
  /// <summary>
  /// There is no fallback here, so a string that is not a number throws.
  /// </summary>
  private static double N(object v){return Convert.ToDouble(v,CultureInfo.InvariantCulture);} 
  /// <summary>
  /// Strings are excluded so that a string is not split into characters; null and non-enumerable
  /// values give an empty list.
  /// </summary>
  private static List<object> Items(object v){var e=v as IEnumerable; return e==null || v is string ? new List<object>() : e.Cast<object>().ToList();}
  /// <summary>
  /// Elements that are not dictionaries are dropped without error.
  /// </summary>
  private static List<IDictionary<string,object>> Rows(object v){return Items(v).OfType<IDictionary<string,object>>().ToList();}
  /// <summary>
  /// Blank fields take defaults: name "Element", category "Walls", workset "Workset1".
  /// </summary>
  public static Dictionary<string,object> EvaluateWorkset(IDictionary<string,object> record,IEnumerable<string> datumKeywords=null,IEnumerable<string> linkKeywords=null)
  {var row=record??new Dictionary<string,object>();object id=G(row,"element_id");string name=Clean(G(row,"name")),category=Clean(G(row,"category")),ws=Clean(G(row,"workset_name"));if(name.Length==0)name="Element";if(category.Length==0)category="Walls";if(ws.Length==0)ws="Workset1";
   // Category tests are exact and case-sensitive ("Grids", "Levels" and the three link
   // categories). model flags a non-datum, non-link element on a datum-named workset; for example,
   // category "Doors" on "Shared Levels and Grids" sets model.
   var datum=(datumKeywords??DatumKeywords).ToList();if(datum.Count==0)datum=DatumKeywords.ToList();var links=(linkKeywords??LinkKeywords).ToList();if(links.Count==0)links=LinkKeywords.ToList();string lower=ws.ToLowerInvariant();bool datumWs=datum.Any(k=>lower.Contains(k.ToLowerInvariant()));bool linkWs=links.Any(k=>lower.Contains(k.ToLowerInvariant()));bool isDatum=category=="Grids"||category=="Levels";bool isLink=new[]{"Revit Links","CAD Links","RVT Links"}.Contains(category);bool misDatum=isDatum&&!datumWs,misLink=isLink&&!linkWs,model=!isDatum&&!isLink&&datumWs;
   string status="Workset Compliant",severity="OK",detail="Workset assignment compliant.";
   // Only one status is reported. Datum is checked before link and link before model, and model
   // already excludes both datum and link categories.
   if(misDatum){detail=$"Datum ({category}) on '{ws}' instead of Shared Levels and Grids";severity="High";status="Misplaced Datum Workset";}
   else if(misLink){detail=$"Link ({category}) on '{ws}' instead of dedicated Link workset";severity="High";status="Misplaced Link Workset";}
   else if(model){detail=$"Model element ({category}) placed on Datum workset '{ws}'";severity="Medium";status="Model Element on Datum Workset";}
   // Because a blank workset name defaults to "Workset1", a record with no workset counts as
   // default here.
   return new Dictionary<string,object>{["element_id"]=id,["name"]=name,["category"]=category,["workset_name"]=ws,["is_default_workset"]=lower=="workset1"||lower=="default",["misplaced_datum"]=misDatum,["misplaced_link"]=misLink,["model_on_datum_ws"]=model,["needs_action"]=misDatum||misLink||model,["severity"]=severity,["status"]=status,["label"]=$"{name} [{category}] ({S(id)}) -> '{ws}'",["detail"]=detail};}
  public static Dictionary<string,object> SummarizeWorksets(IEnumerable<object> records,bool isWorkshared=false,IEnumerable<string> datumKeywords=null,IEnumerable<string> linkKeywords=null)
  {var all=(records??Array.Empty<object>()).OfType<IDictionary<string,object>>().Select(r=>EvaluateWorkset(r,datumKeywords,linkKeywords)).ToList();
   // Flagged records with a null element_id are left out of the id lists, and therefore out of the
   // counts and the score. Example: 2 datum, 1 link and 3 model findings give 100-16-10-15=59,
   // floored at 0.
   List<object> ids(string key)=>all.Where(r=>B(r[key])&&r["element_id"]!=null).Select(r=>r["element_id"]).ToList();var dm=ids("misplaced_datum");var ml=ids("misplaced_link");var mos=ids("model_on_datum_ws");double score=Math.Max(0,100-dm.Count*8-ml.Count*10-mos.Count*5);
   // Worksets are grouped by name with ordinal ordering. Findings keep input order. With 3 default
   // records out of 8, default_workset_pct is 37.5.
   return new Dictionary<string,object>{["is_workshared"]=isWorkshared,["total_elements"]=all.Count,["workset_governance_score"]=PyText.Round(score,1),["misplaced_datum_count"]=dm.Count,["misplaced_datum_ids"]=dm,["misplaced_link_count"]=ml.Count,["misplaced_link_ids"]=ml,["model_on_datum_count"]=mos.Count,["model_on_datum_ids"]=mos,["default_workset_pct"]=all.Count==0?0:PyText.Round(all.Count(r=>B(r["is_default_workset"]))*100.0/all.Count,1),["workset_distribution"]=all.GroupBy(r=>S(r["workset_name"])).OrderBy(g=>g.Key,StringComparer.Ordinal).Select(g=>new Dictionary<string,object>{["workset_name"]=g.Key,["element_count"]=g.Count()}).ToList(),["findings"]=all.Where(r=>B(r["needs_action"])).ToList()};}
  /// <summary>
  /// Findings accumulate while severity keeps the highest level seen: in-place sets High, orphans
  /// set Medium unless the level is already High, and unused sets Low only when nothing else was
  /// set. An in-place type is never counted as unused.
  /// </summary>
  public static Dictionary<string,object> EvaluateFamily(IDictionary<string,object> record)
  {var row=record??new Dictionary<string,object>();object id=G(row,"symbol_id");string family=Clean(G(row,"family_name")),sym=Clean(G(row,"symbol_name")),cat=Clean(G(row,"category"));if(family.Length==0)family="Family";if(sym.Length==0)sym="Type";if(cat.Length==0)cat="Generic Models";bool inPlace=B(G(row,"is_in_place",false));long count=I(G(row,"instance_count",0)),orphans=I(G(row,"unhosted_orphan_count",0));bool unused=count==0&&!inPlace;var findings=new List<string>();string sev="OK",status="Active Loadable Family";if(inPlace){findings.Add($"In-Place family ({count} instance(s)) degrades regeneration performance");sev="High";status="In-Place Family Hazard";}
   // For an in-place family that also has orphans, the message is appended but the status stays
   // "In-Place Family Hazard".
   if(orphans>0){findings.Add($"{orphans} instance(s) lost host reference (<not associated>)");if(sev!="High"){sev="Medium";status="Unhosted Orphan Instances";}}
   // A type with 0 instances but orphans above 0 stays Medium and gets the purge message as well.
   if(unused){findings.Add("0 placed instances in model (purge candidate)");if(sev=="OK"){sev="Low";status="Unused Family Type";}}
   // element_id and symbol_id carry the same id. Detail joins every finding with "; ".
   return new Dictionary<string,object>{["element_id"]=id,["symbol_id"]=id,["family_name"]=family,["symbol_name"]=sym,["category"]=cat,["is_in_place"]=inPlace,["is_unused"]=unused,["instance_count"]=count,["unhosted_orphan_count"]=orphans,["needs_action"]=findings.Count>0,["severity"]=sev,["status"]=status,["label"]=$"{family}: {sym} [{cat}] ({S(id)})",["detail"]=findings.Count>0?string.Join("; ",findings):$"{count} active instance(s)."};}
  /// <summary>
  /// The unused share is scaled to at most 20 points. Example: 1 in-place, 2 orphan and 5 unused
  /// out of 20 give 10+16+5=31, so the score is 69. Findings are sorted High, Medium, Low, then by
  /// family name using ordinal comparison.
  /// </summary>
  public static Dictionary<string,object> SummarizeFamilies(IEnumerable<object> records)
  {var all=(records??Array.Empty<object>()).OfType<IDictionary<string,object>>().Select(EvaluateFamily).ToList();List<object> ids(Func<Dictionary<string,object>,bool> test)=>all.Where(r=>test(r)&&r["symbol_id"]!=null).Select(r=>r["symbol_id"]).ToList();var inP=ids(r=>B(r["is_in_place"]));var unused=ids(r=>B(r["is_unused"]));var orph=ids(r=>I(r["unhosted_orphan_count"])>0);double ratio=all.Count==0?0:(double)unused.Count/all.Count;double penalty=inP.Count*10+orph.Count*8+PyText.Round(ratio*20,1);return new Dictionary<string,object>{["total_symbols"]=all.Count,["total_placed_instances"]=all.Sum(r=>I(r["instance_count"])),["family_hygiene_score"]=PyText.Round(Math.Max(0,100-penalty),1),["in_place_count"]=inP.Count,["in_place_symbol_ids"]=inP,["unused_symbol_count"]=unused.Count,["unused_symbol_ids"]=unused,["orphan_symbol_count"]=orph.Count,["orphan_symbol_ids"]=orph,["findings"]=all.Where(r=>B(r["needs_action"])).OrderBy(r=>Array.IndexOf(new[]{"High","Medium","Low","OK"},S(r["severity"]))).ThenBy(r=>S(r["family_name"]),StringComparer.Ordinal).ToList()};}
  /// <summary>
  /// placed_instance_count is preferred, and instance_count is used only when that key is absent. A
  /// missing or zero size counts as 380 KB. One family can fall into several buckets. Example: 3
  /// unused, 1 in-place and 2 heavy give 0.96+0.85+0.90=2.71 MB.
  /// </summary>
  public static Dictionary<string,object> EstimateFamilySavings(IEnumerable<object> records)
  {int unused=0,inPlace=0,heavy=0;foreach(var d in (records??Array.Empty<object>()).OfType<IDictionary<string,object>>()){long c=I(G(d,"placed_instance_count",G(d,"instance_count",0)));bool i=B(G(d,"is_in_place",false));double s=N(Or(G(d,"estimated_size_kb",380.0),380.0));if(c==0&&!i)unused++;if(i)inPlace++;if(s>=1500)heavy++;}double size=PyText.Round(unused*0.32+inPlace*0.85+heavy*0.45,2);return new Dictionary<string,object>{["unused_symbol_count"]=unused,["in_place_family_count"]=inPlace,["heavy_family_count"]=heavy,["estimated_file_size_savings_mb"]=size,["estimated_ram_savings_mb"]=PyText.Round(size*4.5,1)};}
  /// <summary>
  /// Placed ids pass through I, so string and numeric ids compare equal, and null ids are skipped.
  /// A row cap of 0 means 250.
  /// </summary>
  public static Dictionary<string,object> AuditSchedules(IEnumerable<object> records,IEnumerable<object> placedScheduleIds=null,IEnumerable<string> deliverablePrefixes=null,long maxUnfilteredRows=250)
  {var placed=new HashSet<long>((placedScheduleIds??Array.Empty<object>()).Where(x=>x!=null).Select(I));var prefixes=(deliverablePrefixes??DeliverablePrefixes).Select(p=>p.ToUpperInvariant()).ToList();long threshold=maxUnfilteredRows==0?250:maxUnfilteredRows;int audited=0,empty=0,orphan=0,large=0,hiddenAll=0,placedFacts=0;var findings=new List<Dictionary<string,object>>();
   // Keynote, revision and internal schedules are skipped before counting. is_itemized defaults to
   // true. A schedule counts as placed if its id is in the set or it carries its own placed flag.
   foreach(var d in (records??Array.Empty<object>()).OfType<IDictionary<string,object>>()){if(B(G(d,"is_keynote_or_revision",false))||B(G(d,"is_internal",false)))continue;long sid=I(G(d,"schedule_id",0)),rows=I(G(d,"row_count",0)),fields=I(G(d,"field_count",0)),hidden=I(G(d,"hidden_field_count",0)),filters=I(G(d,"filter_count",0)),sort=I(G(d,"sort_group_count",0));string name=S(Or(G(d,"name",""),"")).Trim(),upper=name.ToUpperInvariant(),category=S(Or(G(d,"category_name",""),"Multi-Category"));bool itemized=B(G(d,"is_itemized",true)),totals=B(G(d,"has_grand_totals",false));audited++;bool isPlaced=placed.Contains(sid)||B(G(d,"is_placed_on_sheet",false));bool deliverable=prefixes.Any(p=>upper.Contains(p));if(isPlaced)placedFacts++;
    // This rule fires only when at least one field exists, since hidden>=fields would always hold
    // for 0 fields.
    if(fields>0&&hidden>=fields){hiddenAll++;findings.Add(Finding("SCH_ALL_FIELDS_HIDDEN","error",sid,name,category,$"Schedule '{name}' has {fields} field(s) but all fields are marked hidden."));}
    // An empty schedule that is neither a deliverable nor placed produces no finding. A placed
    // empty schedule is an error, an unplaced one a warning.
    if(rows<=0&&(deliverable||isPlaced)){empty++;findings.Add(Finding("SCH_EMPTY_DELIVERABLE",isPlaced?"error":"warning",sid,name,category,$"Deliverable/placed schedule '{name}' contains 0 data rows."));}
    // An unplaced, empty deliverable gets both this finding and the empty finding, and both
    // counters rise.
    if(deliverable&&!isPlaced){orphan++;findings.Add(Finding("SCH_ORPHAN_DELIVERABLE","warning",sid,name,category,$"Deliverable schedule '{name}' is not placed on any drawing sheet."));}
    // The comparison is strict, so with the default cap 251 rows fire and 250 do not.
    if(filters==0&&itemized&&rows>threshold){large++;findings.Add(Finding("SCH_UNFILTERED_ITEMIZED_BLOAT","warning",sid,name,category,$"Schedule '{name}' itemizes {rows} rows with 0 filters (threshold {threshold}); consider adding level/phase filters or disabling 'Itemize every instance'."));}
    // This info finding feeds no counter or penalty, but it still makes the status "Needs
    // Attention" instead of "healthy".
    if(!itemized&&sort==0&&!totals)findings.Add(Finding("SCH_COLLAPSED_WITHOUT_SORT_OR_TOTALS","info",sid,name,category,$"Schedule '{name}' has 'Itemize every instance' disabled but defines 0 sorting/grouping fields and no grand totals."));}
   // Status is "critical" when any all-hidden or empty finding exists. Example: 1 hidden, 1 empty
   // and 2 orphan give 100-15-10-10=65. With nothing audited the score is 100.
   var ordered=findings.OrderBy(f=>Array.IndexOf(new[]{"error","warning","info"},S(f["severity"]))).ThenBy(f=>S(f["schedule_name"]),StringComparer.Ordinal).ThenBy(f=>I(f["schedule_id"])).ToList();string status=ordered.Count==0?"healthy":(hiddenAll+empty>0?"critical":"Needs Attention");double score=audited==0?100:Math.Max(0,PyText.Round(100-hiddenAll*15-empty*10-orphan*5-large*5,1));return new Dictionary<string,object>{["status"]=status,["score"]=score,["metrics"]=new Dictionary<string,object>{["audited_schedule_count"]=audited,["placed_schedule_count"]=placedFacts,["empty_schedule_count"]=empty,["orphan_deliverable_count"]=orphan,["unfiltered_large_count"]=large,["all_hidden_field_count"]=hiddenAll,["finding_count"]=ordered.Count},["findings"]=ordered};}
  /// <summary>
  /// element_ids is a one-element array holding the schedule id.
  /// </summary>
  private static Dictionary<string,object> Finding(string rule,string severity,long sid,string name,string category,string message){return new Dictionary<string,object>{["rule_id"]=rule,["severity"]=severity,["schedule_id"]=sid,["schedule_name"]=name,["category_name"]=category,["element_ids"]=new long[]{sid},["message"]=message};}
  /// <summary>
  /// Single throws unless exactly one manifest resource name ends with this suffix. The stream is
  /// parsed again on every call.
  /// </summary>
  private static Dictionary<string,object> Resource(){var assembly=typeof(EnterpriseWorksharingRules).Assembly;using(var stream=assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n=>n.EndsWith(".EnterpriseWorksharingData.json",StringComparison.Ordinal))))using(var reader=new StreamReader(stream))return (Dictionary<string,object>)Json.Parse(reader.ReadToEnd());}
  public static Dictionary<string,object> ScheduleTemplates(){var r=Resource();return new Dictionary<string,object>{["template_count"]=6,["templates"]=r["schedule_templates"]};}
  /// <summary>
  /// Requested disciplines are trimmed and uppercased, but resource values are compared as stored.
  /// Rows without a discipline key always pass. An empty list means "ARC". The discipline key is
  /// removed from the copies, which are sorted by code.
  /// </summary>
  public static Dictionary<string,object> WorksetAllocation(IEnumerable<object> disciplines=null){var values=(disciplines??new object[]{"ARC","STR","MEP"}).ToList();if(values.Count==0)values.Add("ARC");var allowed=new HashSet<string>(values.Select(v=>S(Or(v,"")).Trim().ToUpperInvariant()),StringComparer.Ordinal);var rows=Rows(Resource()["worksets"]).Where(r=>!r.ContainsKey("discipline")||allowed.Contains(S(r["discipline"]))).Select(r=>{var copy=new Dictionary<string,object>(r);copy.Remove("discipline");return copy;}).OrderBy(r=>S(r["code"]),StringComparer.Ordinal).ToList();return new Dictionary<string,object>{["workset_count"]=rows.Count,["worksets"]=rows};}
  /// <summary>
  /// For "schedule", a nested "report" dictionary is used when present, and "violations" is read
  /// only when findings is falsy. Any domain other than schedule or workset is treated as family.
  /// Index is the position in the raw list, so skipped entries leave gaps. With no rows, the
  /// domain's placeholder row from the resource is returned.
  /// </summary>
  public static List<Dictionary<string,object>> Csv(string domain,IDictionary<string,object> summary){var s=summary??new Dictionary<string,object>();IDictionary<string,object> report=domain=="schedule" ? (G(s,"report",null) as IDictionary<string,object> ?? s) : s;var raw=Items(Or(G(report,"findings",null),domain=="schedule"?G(report,"violations",null):null));var rows=new List<Dictionary<string,object>>();for(int i=0;i<raw.Count;i++){if(!(raw[i] is IDictionary<string,object> f))continue;if(domain=="schedule")rows.Add(new Dictionary<string,object>{["Index"]=i+1,["ScheduleId"]=G(f,"schedule_id",G(f,"element_id","")),["ScheduleName"]=S(Or(G(f,"name",null),Or(G(f,"label",null),"ViewSchedule"))),["Status"]=S(Or(G(f,"status",null),Or(G(f,"severity",null),"WARNING"))),["Detail"]=S(Or(G(f,"detail",null),Or(G(f,"description",null),"")))});else{string idKey=domain=="workset"?"ElementId":"SymbolId";rows.Add(new Dictionary<string,object>{["Index"]=i+1,[idKey]=G(f,domain=="workset"?"element_id":"symbol_id",""),["Label"]=S(Or(G(f,"label",null),domain=="workset"?"Element":"Family Symbol")),["Status"]=S(Or(G(f,"status",null),"Issue")),["Severity"]=S(Or(G(f,"severity",null),"Medium")),["Detail"]=S(Or(G(f,"detail",null),""))});}}if(rows.Count==0)rows.Add((Dictionary<string,object>)((Dictionary<string,object>)Resource()["empty_csv"])[domain]);return rows;}
  /// <summary>
  /// Any domain other than "workset" gets the family Markdown. The JSON holds the whole summary as
  /// given.
  /// </summary>
  public static Dictionary<string,object> Export(string domain,IDictionary<string,object> summary){var r=summary??new Dictionary<string,object>();string Val(string key,object fallback)=>S(G(r,key,fallback));string[] lines=domain=="workset" ? new[]{"# Worksharing & Workset Governance Report","","- **Workshared Model:** `"+Val("is_workshared",false)+"`","- **Workset Governance Score:** `"+Val("workset_governance_score",100.0)+"/100`","- **Misplaced Datums (Grids/Levels):** `"+Val("misplaced_datum_count",0)+"`","- **Misplaced Links:** `"+Val("misplaced_link_count",0)+"`","- **Model Elements on Datum Workset:** `"+Val("model_on_datum_count",0)+"`",""}:new[]{"# Family & In-Place Geometry Performance Report","","- **Family Hygiene Score:** `"+Val("family_hygiene_score",100.0)+"/100`",$"- **Total Family Types:** `{Val("total_symbols",0)}` (`{Val("total_placed_instances",0)}` placed instances)","- **In-Place Families:** `"+Val("in_place_count",0)+"`","- **Unused Family Types (Purgeable):** `"+Val("unused_symbol_count",0)+"`",""};return new Dictionary<string,object>{["json"]=Json.Serialize(r,true,2,true,false),["markdown"]=string.Join("\n",lines)+"\n"};}
  /// <summary>
  /// At most 40 findings are kept, counted after entries that are not dictionaries are dropped. A
  /// missing id gives an empty element_ids array.
  /// </summary>
  public static Dictionary<string,object> Output(string domain,IDictionary<string,object> summary){var s=summary??new Dictionary<string,object>();bool ws=domain=="workset";var items=Rows(G(s,"findings",null)).Take(40).Select(f=>{object id=G(f,ws?"element_id":"symbol_id");var e=new Dictionary<string,object>();e["category"]=(ws?"Workset Governance":"Family Performance")+" ("+S(G(f,"severity","Medium"))+")";e["label"]=S(G(f,"label",ws?"Element":"Family Symbol"))+" — "+S(G(f,"status","Issue"));e["detail"]=G(f,"detail","");e["element_ids"]=id==null?new object[0]:new[]{id};return e;}).ToList();string title=ws?$"Worksharing & Workset Governance Audit (Score: {S(G(s,"workset_governance_score",100.0))}/100, Workshared: {S(G(s,"is_workshared",false))})":$"Family & In-Place Geometry Performance Audit (Score: {S(G(s,"family_hygiene_score",100.0))}/100, Symbols: {S(G(s,"total_symbols",0))})";return new Dictionary<string,object>{["title"]=title,["items"]=items};}
  /// <summary>
  /// KPI slots are written by position, so the "kpis" array in the embedded resource must keep this
  /// order per domain: workset needs at least three entries, family four, schedule two. The score
  /// key differs per domain; for "schedule" a missing or null readiness_score falls back to
  /// schedule_score and then to 100.
  /// </summary>
  public static Dictionary<string,object> ReportSpec(string domain,IDictionary<string,object> summary)
  {var src=summary??new Dictionary<string,object>();var data=src;if(domain=="schedule"&&G(src,"report",null) is IDictionary<string,object> report)data=report;var spec=(Dictionary<string,object>)((Dictionary<string,object>)Resource()["reports"])[domain];var rows=Csv(domain,summary);double score=N(G(data,domain=="workset"?"workset_governance_score":domain=="family"?"family_hygiene_score":"readiness_score",null)??(domain=="schedule"?G(data,"schedule_score",null):null)??100.0);var kpis=Rows(spec["kpis"]);if(domain=="workset"){kpis[0]["value"]=score.ToString("F1",CultureInfo.InvariantCulture)+"/100";kpis[0]["tone"]=score>=80?"good":"warn";kpis[1]["value"]=B(G(data,"is_workshared",false))?"Aktif":"Tekil Dosya";kpis[2]["value"]=Items(G(data,"findings",null)).Count;kpis[2]["tone"]=B(G(data,"findings",null))?"warn":"good";}
   else if(domain=="family"){long t=I(G(data,"total_symbols",0)),ip=I(G(data,"in_place_count",0)),u=I(G(data,"unused_symbol_count",0));kpis[0]["value"]=t;kpis[1]["value"]=ip;kpis[1]["tone"]=ip>0?"bad":"good";kpis[2]["value"]=u;kpis[2]["tone"]=u>0?"warn":"good";kpis[3]["value"]=score.ToString("F1",CultureInfo.InvariantCulture)+"/100";kpis[3]["tone"]=score>=80?"good":"warn";}
   else {kpis[0]["value"]=score.ToString("F1",CultureInfo.InvariantCulture)+"/100";kpis[0]["tone"]=score>=80?"good":"warn";kpis[1]["value"]=rows.Count;}
   // Only the first section is filled. {count} is the CSV row count, which includes the
   // placeholder row, so an empty summary shows 1.
   var section=Rows(spec["sections"])[0];section["title"]=S(section["title"]).Replace("{count}",rows.Count.ToString(CultureInfo.InvariantCulture));section["rows"]=rows;return spec;}
  /// <summary>
  /// The result holds only the HTML string and the row count; output_path is set to null. The row
  /// count comes from a second Csv call and matches the section's rows.
  /// </summary>
  public static Dictionary<string,object> RenderHtml(string domain,IDictionary<string,object> summary){var spec=ReportSpec(domain,summary);string html=HtmlReportBuilder.BuildExecutiveHtmlReport(S(spec["tool_title"]),S(spec["subtitle"]),Items(spec["kpis"]),Items(spec["sections"]),S(spec["badge_text"]),null);return new Dictionary<string,object>{["html"]=html,["output_path"]=null,["row_count"]=Csv(domain,summary).Count};}
 }
}
