/*
 * Applies view-governance rules to loosely typed records, which are string-keyed dictionaries
 * describing views, templates, scope boxes and crop settings, and returns dictionaries of
 * findings, counts, ids and 0–100 scores. Small private helpers (G, T, I, Clean, S, List, Rows)
 * read fields tolerantly, so missing or falsy values fall back to defaults and non-dictionary rows
 * are skipped. EvaluateVisibility grades one view, and AuditVisibility runs it over many, gathers
 * ids through Ids and turns them into coverage and a penalty score. The crop/scale, scope-box,
 * sheet-fit and partition functions each read their own record shape and build findings through
 * Add or fScope. Calls share no state beyond the read-only Critical and Presets arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
namespace Veltavex.Tools.EnterpriseBimAuditor{
public static class EnterpriseViewGovernanceRules{
/// <summary>
/// Default critical categories, used when the caller passes null or an empty list.
/// </summary>
static readonly string[] Critical=new[]{"Walls","Doors","Windows","Rooms","Dimensions"};
/// <summary>
/// Profile keys reported by AuditVisibility; CleanupPreset switches on the same four strings.
/// </summary>
static readonly string[] Presets=new[]{"clean_architectural","mep_clearance","presentation_minimal","structural_coordination"};
static object G(IDictionary<string,object> r,string k,object fallback=null){object v;return r.TryGetValue(k,out v)?v:fallback;}
/// <summary>
/// Truthiness test used for every optional field: null, false, "", an empty collection and numeric
/// zero are all false, and any other object is true.
/// </summary>
static bool T(object v){if(v==null)return false;if(v is bool b)return b;if(v is string s)return s.Length>0;if(v is ICollection c)return c.Count>0;if(v is IConvertible)return System.Convert.ToDouble(v,System.Globalization.CultureInfo.InvariantCulture)!=0;return true;}
/// <summary>
/// Falsy values give 0, and floating values are truncated toward zero (for example 12.9 becomes
/// 12); anything else goes through Convert.ToInt64 with the invariant culture.
/// </summary>
static long I(object v){if(!T(v))return 0;if(v is double d)return(long)d;if(v is float f)return(long)f;if(v is decimal m)return(long)m;return System.Convert.ToInt64(v,System.Globalization.CultureInfo.InvariantCulture);}
static long Id(IDictionary<string,object> r,string k="element_id"){return I(G(r,k));}
/// <summary>
/// A stored 0 is falsy, so it is replaced by the fallback just as a missing key is.
/// </summary>
static double D(IDictionary<string,object> r,string k,double fallback){return T(G(r,k))?System.Convert.ToDouble(G(r,k),System.Globalization.CultureInfo.InvariantCulture):fallback;}
static string Clean(object v)=>v==null?"":PyText.Str(v).Trim();
static string S(IDictionary<string,object> r,string k,string fallback="")=>T(G(r,k))?Clean(G(r,k)):fallback;
/// <summary>
/// Accepts a null sequence and keeps only dictionary elements; callers that count the raw list can
/// therefore count rows this filter drops.
/// </summary>
static IEnumerable<IDictionary<string,object>> Rows(IEnumerable<object> rows)=>(rows??Array.Empty<object>()).OfType<IDictionary<string,object>>();
/// <summary>
/// A bare string is split into one-character strings, so "Walls" yields "W","a","l","l","s"; a
/// value that is neither a string nor enumerable yields nothing.
/// </summary>
static IEnumerable<object> List(object value){if(value is IEnumerable e&&!(value is string))return e.Cast<object>();return value is string s?s.Select(c=>(object)c.ToString()):Array.Empty<object>();}
 /// <summary>
 /// The profile is trimmed and lowercased before matching, so " MEP_Clearance " selects
 /// mep_clearance; null or any unknown name falls to the default branch, which also resets p so the
 /// reported profile is clean_architectural.
 /// </summary>
 public static Dictionary<string,object> CleanupPreset(string profile="clean_architectural"){var p=(profile??"").Trim().ToLowerInvariant();string title,desc;string[]model,ann;switch(p){case "structural_coordination":title="Structural Coordination View";desc="Hides furniture, casework, planting, and entourage to isolate load-bearing elements.";model=new[]{"Casework","Entourage","Furniture","Furniture Systems","Planting","Specialty Equipment"};ann=new[]{"Furniture Tags","Room Tags"};break;case "mep_clearance":title="MEP Clearance & Penetration Review";desc="Hides soft interior furnishings while retaining walls, floors, ceilings, ducts, pipes, and cable trays.";model=new[]{"Casework","Entourage","Furniture","Furniture Systems","Planting"};ann=new[]{"Furniture Tags","Casework Tags"};break;case "presentation_minimal":title="Presentation Minimal Plan";desc="Hides technical grids, reference planes, scope boxes, and elevation markers for clean client plans.";model=new[]{"Analytical Members","Site"};ann=new[]{"Elevations","Grids","Reference Planes","Scope Boxes","Sections"};break;default:p="clean_architectural";title="Clean Architectural Documentation";desc="Hides analytical, imported CAD clutter, and MEP routing analytical centerlines.";model=new[]{"Analytical Members","Analytical Nodes","Analytical Panels","Analytical Spaces","Air Terminal Boxes","Duct Placeholders","Pipe Placeholders"};ann=new[]{"Analytical Member Tags","Reference Planes","Scope Boxes"};break;}
 // total_categories is the sum of both lists, for example 7 + 3 = 10 for the default profile.
 return new Dictionary<string,object>{["profile"]=p,["title"]=title,["description"]=desc,["model_categories"]=model.ToList(),["annotation_categories"]=ann.ToList(),["total_categories"]=model.Length+ann.Length};
 }
 /// <summary>
 /// Grades one view record; maxHidden 0 is treated as 35, and the returned dictionary is the row
 /// shape that AuditVisibility reads.
 /// </summary>
 public static Dictionary<string,object> EvaluateVisibility(IDictionary<string,object> record,IEnumerable<object> criticalCategories=null,int maxHidden=35){
 var r=record??new Dictionary<string,object>();
 object id=G(r,"view_id"),templateId=G(r,"template_id");
 string name=Clean(G(r,"view_name")),type=Clean(G(r,"view_type"));
 if(name.Length==0)name="Unnamed View";
 if(type.Length==0)type="FloorPlan";
 // A view counts as controlled when it is itself a template, or when template_id is present and is
 // neither numeric -1 nor the text "-1"; a null id means uncontrolled, while 0 still counts as
 // assigned.
 bool template=T(G(r,"is_template",false)),hasTemplate=template||!(templateId is null||(templateId is IConvertible&&!(templateId is string)&&System.Convert.ToDouble(templateId,System.Globalization.CultureInfo.InvariantCulture)==-1)||PyText.Str(templateId)=="-1");
 bool onSheet=T(G(r,"is_on_sheet",false));
 // Duplicates stay in this list and raise hidden_category_count, while the set built next removes
 // them.
 var hidden=List(G(r,"hidden_categories")).Select(Clean).Where(s=>s.Length>0).ToList();
 // Lowercasing both sides makes the critical-category match case-insensitive, even though the
 // comparer is ordinal.
 var hiddenSet=new HashSet<string>(hidden.Select(s=>s.ToLowerInvariant()),StringComparer.Ordinal);
 var critical=(criticalCategories is null?Critical.Cast<object>():criticalCategories).ToList();
 // An empty caller list falls back to the defaults as well, so a view is always checked against at
 // least one category.
 if(critical.Count==0)critical=Critical.Cast<object>().ToList();
 // Matched names keep the caller's spelling (trimmed), not the spelling found in the record.
 var criticalHidden=critical.Select(Clean).Where(s=>s.Length>0&&hiddenSet.Contains(s.ToLowerInvariant())).ToList();
 // The sheet and working cases are mutually exclusive on is_on_sheet, so a view raises at most one
 // of the two no-template findings.
 bool uncontrolledSheet=!template&&onSheet&&!hasTemplate,uncontrolled=!template&&!onSheet&&!hasTemplate,excessive=hidden.Count>(maxHidden==0?35:maxHidden);
 var findings=new List<string>();string severity="OK",status="Compliant";
 // Each check appends its finding, but severity and status are taken only from the first check
 // that sets them, in the order High, Medium, Low.
 if(criticalHidden.Count>0){findings.Add("Critical categories hidden: "+string.Join(", ",criticalHidden));severity="High";status="Critical Category Hidden";}
 // A hidden critical category has already set High, so in that case the status stays "Critical
 // Category Hidden" and this finding only adds to the detail text.
 if(uncontrolledSheet){findings.Add("Sheet-placed view has no assigned View Template");if(severity!="High"){severity="High";status="Uncontrolled Sheet View";}}
 if(uncontrolled){findings.Add("View has no assigned View Template");if(severity=="OK"){severity="Medium";status="No View Template Assigned";}}
 // For example, hiding critical categories while also exceeding the limit gives severity High,
 // status "Critical Category Hidden", and a detail joining both findings with "; ".
 if(excessive){findings.Add(hidden.Count+" categories hidden (exceeds "+(maxHidden==0?35:maxHidden)+" threshold)");if(severity=="OK"){severity="Low";status="Excessive Hidden Categories";}}
 return new Dictionary<string,object>{["element_id"]=id,["view_id"]=id,["view_name"]=name,["view_type"]=type,["is_template"]=template,["has_template"]=hasTemplate,["template_id"]=templateId,["is_on_sheet"]=onSheet,["hidden_category_count"]=hidden.Count,["hidden_critical_categories"]=criticalHidden,["uncontrolled_sheet_view"]=uncontrolledSheet,["uncontrolled_working_view"]=uncontrolled,["excessive_hidden"]=excessive,["needs_action"]=findings.Count>0,["severity"]=severity,["status"]=status,["label"]=name+" ["+(template?"Template":type)+"] ("+PyText.Str(id)+")",["detail"]=findings.Count>0?string.Join("; ",findings):"Visibility governance compliant."};
 }
 /// <summary>
 /// Evaluates every dictionary record with the same criticalCategories and maxHidden, then totals
 /// the results.
 /// </summary>
 public static Dictionary<string,object> AuditVisibility(IEnumerable<object> records,IEnumerable<object> criticalCategories=null,int maxHidden=35){
 var rows=Rows(records).Select(r=>EvaluateVisibility(r,criticalCategories,maxHidden)).ToList();
 var templates=rows.Where(r=>T(r["is_template"])).ToList();var views=rows.Where(r=>!T(r["is_template"])).ToList();
 var controlled=views.Where(r=>T(r["has_template"])).ToList();
 // Critical hits are counted over templates as well as views, whereas the sheet and
 // template-coverage counts use non-template views only.
 var critical=Ids(rows,r=>List(r["hidden_critical_categories"]).Any());
 var uncontrolledSheet=Ids(views,r=>T(r["uncontrolled_sheet_view"]));
 // This list holds sheet and working views without a template, which is why the score below
 // subtracts the sheet count before applying its 3-point penalty.
 var uncontrolled=Ids(views,r=>!T(r["has_template"]));
 var excessive=Ids(rows,r=>T(r["excessive_hidden"]));
 // Only rows that need action are listed, ordered High, Medium, Low and then by view name; the
 // name is never null because EvaluateVisibility defaults it.
 var findings=rows.Where(r=>T(r["needs_action"])).OrderBy(r=>r["severity"] as string=="High"?0:r["severity"] as string=="Medium"?1:r["severity"] as string=="Low"?2:3).ThenBy(r=>r["view_name"] as string,StringComparer.Ordinal).ToList();
 // The score is taken from the id lists, so rows without a view_id lower no count. Example: 1
 // critical, 1 sheet view, 3 uncontrolled in total and 2 excessive gives 100-12-10-3*2-2*2 = 68.
 // Coverage for 3 controlled out of 4 views is 75.0, and with no views it is 100.
 return new Dictionary<string,object>{["total_evaluated"]=rows.Count,["template_count"]=templates.Count,["view_count"]=views.Count,["controlled_view_count"]=controlled.Count,["template_coverage_pct"]=views.Count>0?PyText.Round(controlled.Count*100.0/views.Count,1):100.0,["visibility_governance_score"]=rows.Count>0?PyText.Round(Math.Max(0,100-12*critical.Count-10*uncontrolledSheet.Count-3*Math.Max(0,uncontrolled.Count-uncontrolledSheet.Count)-2*excessive.Count),1):100.0,["critical_hidden_count"]=critical.Count,["critical_hidden_ids"]=critical,["uncontrolled_sheet_view_count"]=uncontrolledSheet.Count,["uncontrolled_sheet_view_ids"]=uncontrolledSheet,["uncontrolled_view_count"]=uncontrolled.Count,["uncontrolled_view_ids"]=uncontrolled,["excessive_hidden_count"]=excessive.Count,["excessive_hidden_ids"]=excessive,["presets_available"]=Presets.ToList(),["findings"]=findings};
 }
   /// <summary>
   /// Returns the view_id of each row that passes the test and has a non-null id, keeping
   /// duplicates and input order.
   /// </summary>
   internal static List<object> Ids(IEnumerable<Dictionary<string,object>> rows,Func<Dictionary<string,object>,bool> test)=>rows.Where(r=>test(r)&&r["view_id"]!=null).Select(r=>r["view_id"]).ToList();
 /// <summary>
 /// Compares the hidden-category sets of two records; each output list is sorted ordinally, and
 /// difference_count is the size of the symmetric difference, for example {A,B} against {B,C} gives
 /// 2.
 /// </summary>
 public static Dictionary<string,object> DiffVisibility(IDictionary<string,object> a=null,IDictionary<string,object> b=null){a??=new Dictionary<string,object>();b??=new Dictionary<string,object>();var ah=CategorySet(a);var bh=CategorySet(b);var onlyA=ah.Except(bh).OrderBy(s=>s,StringComparer.Ordinal).ToList();var onlyB=bh.Except(ah).OrderBy(s=>s,StringComparer.Ordinal).ToList();return new Dictionary<string,object>{["template_a_name"]=Name(a,"Template_A"),["template_b_name"]=Name(b,"Template_B"),["hidden_only_in_a"]=onlyA,["hidden_only_in_b"]=onlyB,["hidden_in_both"]=ah.Intersect(bh).OrderBy(s=>s,StringComparer.Ordinal).ToList(),["difference_count"]=onlyA.Count+onlyB.Count};}
   /// <summary>
   /// view_name is preferred, then name, then the caller's fallback label.
   /// </summary>
   internal static string Name(IDictionary<string,object> r,string fallback){var v=G(r,"view_name");if(!T(v))v=G(r,"name");return T(v)?PyText.Str(v):fallback;}
   /// <summary>
   /// Unlike EvaluateVisibility, this set is case-sensitive, so "Walls" and "walls" count as a
   /// difference.
   /// </summary>
   internal static HashSet<string> CategorySet(IDictionary<string,object> r)=>new HashSet<string>(List(G(r,"hidden_categories")).Select(PyText.Str).Select(s=>s.Trim()).Where(s=>s.Length>0),StringComparer.Ordinal);
 public static Dictionary<string,object> AuditCropScale(IEnumerable<object> records=null,IEnumerable<long> allowedScales=null){
  var rows=(records??Array.Empty<object>()).ToList();
  // The default allowed list is used only when allowedScales is null; an empty list makes every
  // positive scale non-standard.
  var allowed=new HashSet<long>(allowedScales??new long[]{1,2,5,10,20,25,50,100,200,250,500,1000,2000});
  var findings=new List<Dictionary<string,object>>();var rem=new List<long>();int uncropped=0,visible=0,nonstd=0,missing=0,placed=0;
  // Defaults: scale 100 when the key is missing (an explicit null reads as 0 and skips the scale
  // check), crop active true, crop border hidden. annotation_crop_active is kept raw because only
  // a real bool is checked later.
  foreach(var raw in Rows(rows)){long id=Id(raw,"view_id"),scale=I(G(raw,"scale",100L));string name=S(raw,"name","View"),vt=S(raw,"view_type","ViewPlan");bool onSheet=T(G(raw,"is_placed_on_sheet",false)),crop=T(G(raw,"crop_box_active",true)),visibleB=T(G(raw,"crop_box_visible",false));var ac=G(raw,"annotation_crop_active");
   if(onSheet)placed++;
   // Add returns the finding so the scale can be attached to it as an extra key.
   if(scale>0&&!allowed.Contains(scale)){nonstd++;Add("VIEW_NON_STANDARD_SCALE","warning","View '"+name+"' (#"+id+", "+vt+") uses non-standard scale 1:"+scale+".",findings,id,name)["scale"]=scale;}
   if(onSheet&&!crop){uncropped++;rem.Add(id);Add("VIEW_SHEET_UNCROPPED","error","Sheet-placed view '"+name+"' (#"+id+") has CropBoxActive=False (unbounded viewport).",findings,id,name);}
   // This check requires an active crop, so it never fires together with the uncropped check
   // above.
   if(onSheet&&crop&&visibleB){visible++;rem.Add(id);Add("VIEW_SHEET_CROP_BORDER_VISIBLE","warning","Sheet-placed view '"+name+"' (#"+id+") has CropBoxVisible=True on deliverable sheet.",findings,id,name);}
   // A string such as "False" fails the bool pattern and is ignored, as is a missing key.
   if(onSheet&&crop&&ac is bool acb){if(!acb){missing++;rem.Add(id);Add("VIEW_SHEET_MISSING_ANNOTATION_CROP","info","Sheet-placed view '"+name+"' (#"+id+") has AnnotationCrop=False.",findings,id,name);}}
  }
  // Findings are ordered error, warning, info, then by view name, then by numeric id.
  findings=findings.OrderBy(r=>r["severity"] as string=="error"?0:r["severity"] as string=="warning"?1:2).ThenBy(r=>r["view_name"] as string,StringComparer.Ordinal).ThenBy(r=>Id(r,"view_id")).ToList();
  // rows.Count includes non-dictionary entries, so they only keep the score from defaulting to
  // 100. Example: 1 uncropped, 2 visible borders, 1 odd scale and 1 missing annotation crop gives
  // 100-12-10-5-2 = 71. Remediation ids drop non-positive values and duplicates.
  return new Dictionary<string,object>{["status"]=findings.Count==0?"healthy":uncropped>0?"critical":"Needs Attention",["score"]=rows.Count>0?Math.Max(0.0,PyText.Round(100-12*uncropped-5*visible-5*nonstd-2*missing,1)):100.0,["metrics"]=new Dictionary<string,object>{["audited_view_count"]=rows.Count,["placed_view_count"]=placed,["uncropped_sheet_view_count"]=uncropped,["visible_crop_border_count"]=visible,["non_standard_scale_count"]=nonstd,["missing_anno_crop_count"]=missing,["finding_count"]=findings.Count},["remediation_view_ids"]=rem.Where(id=>id>0).Distinct().OrderBy(id=>id).ToList(),["findings"]=findings};
 }
 public static Dictionary<string,object> CalculateSheetFit(IEnumerable<object> records=null,double sheetWidth=760,double sheetHeight=560){
  // A 0 dimension takes the default, and any result below 100 is raised to 100. i counts every
  // record, so a row without a view_id is identified by its 1-based position.
  double sw=Math.Max(100,sheetWidth==0?760:sheetWidth),sh=Math.Max(100,sheetHeight==0?560:sheetHeight);var rows=new List<Dictionary<string,object>>();int i=0,overflow=0;
  // Paper size is crop size divided by the scale, so 30000 x 20000 at 1:50 is 600 x 400 and fits
  // 760 x 560. At 1:20 it is 1500 x 1000; the search then tries 20 and 25 and settles on 50. When
  // no candidate fits, the current scale is kept.
  foreach(var obj in records??Array.Empty<object>()){i++;if(!(obj is IDictionary<string,object> r))continue;object id=G(r,"view_id");if(!T(id))id=i;long cur=Math.Max(1,T(G(r,"scale"))?I(G(r,"scale")):100);double cw=D(r,"crop_width_mm",30000),chh=D(r,"crop_height_mm",20000);double pw=PyText.Round(cw/cur,1),ph=PyText.Round(chh/cur,1);bool fits=pw<=sw&&ph<=sh;long rec=cur;if(!fits){overflow++;foreach(long s in new[]{20,25,50,100,200,500})if(cw/s<=sw&&chh/s<=sh){rec=s;break;}}rows.Add(new Dictionary<string,object>{["view_id"]=id,["current_scale"]=cur,["paper_width_mm"]=pw,["paper_height_mm"]=ph,["fits_on_sheet"]=fits,["recommended_scale"]=rec});}
  return new Dictionary<string,object>{["view_count"]=rows.Count,["overflow_count"]=overflow,["rows"]=rows};
 }
 /// <summary>
 /// Scores scope boxes and sheet-placed 3D views in one pass, and the score counts raw entries from
 /// both lists.
 /// </summary>
 public static Dictionary<string,object> AuditScope(IEnumerable<object> scopeRecords=null,IEnumerable<object> viewRecords=null){
  var scopes=(scopeRecords??Array.Empty<object>()).ToList();var views=(viewRecords??Array.Empty<object>()).ToList();var findings=new List<Dictionary<string,object>>();var unused=new List<long>();int unusedC=0,defaultC=0,unb=0;
  // Missing assignment counts read as 0, so such a box is unused; its id is listed only when
  // positive. The name check matches bare generic names with optional spacing and a trailing
  // number, such as "Scope Box 3" or "ScopeBox".
  foreach(var r in Rows(scopes)){long id=Id(r);string name=S(r,"name","Scope Box");if(Id(r,"assigned_view_count")<=0&&Id(r,"assigned_datum_count")<=0){unusedC++;if(id>0)unused.Add(id);fScope("SCOPE_BOX_UNUSED","warning",id,"Scope Boxes","Scope Box #"+id+" ('"+name+"') is not assigned to any view, grid, or level.",findings);}if(Regex.IsMatch(name,@"^(scope\s*box|kapsam\s*kutusu)\s*\d*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)){defaultC++;fScope("SCOPE_BOX_DEFAULT_NAME","info",id,"Scope Boxes","Scope Box #"+id+" uses generic default name '"+name+"'; rename by zone/sector.",findings);}}
  // Perspective views are skipped; an orthographic view on a sheet with no active section box gets
  // a warning.
  foreach(var r in Rows(views)){long id=Id(r,"view_id");if(!T(G(r,"is_perspective",false))&&T(G(r,"is_placed_on_sheet",false))&&!T(G(r,"is_section_box_active",false))){unb++;fScope("VIEW3D_SHEET_MISSING_SECTION_BOX","warning",id,"3D Views","Orthographic 3D view '"+S(r,"name","3D View")+"' (#"+id+") is placed on a sheet without an active Section Box.",findings);}}
  // Warnings sort ahead of the info-level default-name findings, then by rule id and element id;
  // status is only ever healthy or Needs Attention.
  findings=findings.OrderBy(r=>r["severity"] as string=="warning"?1:2).ThenBy(r=>r["rule_id"] as string,StringComparer.Ordinal).ThenBy(r=>Id(r,"element_id")).ToList();return new Dictionary<string,object>{["status"]=findings.Count==0?"healthy":"Needs Attention",["score"]=scopes.Count+views.Count>0?Math.Max(0.0,PyText.Round(100-6*unusedC-6*unb-3*defaultC,1)):100.0,["metrics"]=new Dictionary<string,object>{["scope_box_count"]=scopes.Count,["view3d_count"]=views.Count,["unused_scope_box_count"]=unusedC,["default_name_count"]=defaultC,["unbounded_3d_count"]=unb,["finding_count"]=findings.Count},["unused_scope_box_ids"]=unused.Distinct().OrderBy(id=>id).ToList(),["findings"]=findings};
 }
 /// <summary>
 /// Zero inputs take their defaults, and lower bounds apply after that. With the defaults, tiles
 /// are 36 x 26, the step is 34 x 24 after the 2 overlap, giving ceil(80/34) = 3 columns by
 /// ceil(60/24) = 3 rows, 9 zones. Row letters cycle A to Z, so Zone_B3 is row 2, column 3.
 /// </summary>
 public static Dictionary<string,object> PlanScopePartition(double width=80,double length=60,long scale=50,double overlap=2){double w=Math.Max(10,width==0?80:width),l=Math.Max(10,length==0?60:length),o=Math.Max(0.5,overlap==0?2:overlap);long s=Math.Max(1,scale==0?50:scale);double zw=.72*s,zh=.52*s;int cols=Math.Max(1,(int)Math.Ceiling(w/Math.Max(5,zw-o))),rows=Math.Max(1,(int)Math.Ceiling(l/Math.Max(5,zh-o)));var zones=new List<Dictionary<string,object>>();for(int r2=0;r2<rows;r2++)for(int c=0;c<cols;c++)zones.Add(new Dictionary<string,object>{["zone_name"]="Zone_"+(char)(65+r2%26)+(c+1).ToString(System.Globalization.CultureInfo.InvariantCulture),["row"]=r2+1,["col"]=c+1,["tile_width_m"]=PyText.Round(zw,1),["tile_length_m"]=PyText.Round(zh,1),["matchline_overlap_m"]=o});return new Dictionary<string,object>{["scale"]=s,["columns"]=cols,["rows"]=rows,["scope_box_count"]=zones.Count,["zones"]=zones};}
 /// <summary>
 /// Builds a view finding that stores the id under view_id, element_id and a one-item element_ids
 /// list, appends it to sink and returns it for extra keys.
 /// </summary>
 static Dictionary<string,object> Add(string rule,string severity,string message,List<Dictionary<string,object>> sink,long id,string name){var f=new Dictionary<string,object>{["rule_id"]=rule,["severity"]=severity,["view_id"]=id,["element_id"]=id,["element_ids"]=new List<long>{id},["view_name"]=name,["message"]=message};sink.Add(f);return f;}
 /// <summary>
 /// Scope findings carry a category instead of a view id and name, and AuditScope sorts them by
 /// element_id.
 /// </summary>
 static void fScope(string rule,string severity,long id,string category,string message,List<Dictionary<string,object>> sink)=>sink.Add(new Dictionary<string,object>{["rule_id"]=rule,["severity"]=severity,["element_id"]=id,["element_ids"]=new List<long>{id},["category"]=category,["message"]=message});
}
}
