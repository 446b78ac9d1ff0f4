/*
 * Turns an audit engine's findings into reviewed Revit corrections in two phases, without changing
 * the model until the second. Prepare builds one row per target element, listing its changes by
 * kind with old and new values, and stores an encoded snapshot of that element's identity and
 * current values. Execute runs Prepare again and requires the selected rows and snapshots to match
 * exactly. It then applies the changes in one checked transaction, whose validator compares each
 * element with its snapshot patched to the new values. TransactionsByEngine lists the supported
 * engines and supplies each one's transaction name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.EnterpriseBimAuditor{
public static partial class EnterpriseGeometryRemediation{public static IReadOnlyCollection<string> EngineIds => TransactionsByEngine.Keys.ToList().AsReadOnly();
/// <summary>
/// Returns default when the key is absent, so State records null parameter_id or reference_id for
/// changes that lack them; a present value of another type makes the cast throw.
/// </summary>
static T G<T>(IDictionary<string,object> row,string key)=>row.TryGetValue(key,out var v)?(T)v:default!;
/// <summary>
/// Encoded text is the form used for every equality test here: change detection in AddParameter,
/// the state snapshots and Execute's row and state checks. Two values therefore count as equal
/// exactly when they encode the same.
/// </summary>
static string Encode(object? value)=>Json.Serialize(value,true,null,true,false);
/// <summary>
/// Reads a row's change list in stored order; the cast throws if an entry is not a string-to-object
/// dictionary.
/// </summary>
static List<Dictionary<string,object>> Changes(Dictionary<string,object> row)=>((IEnumerable)row["changes"]).Cast<Dictionary<string,object>>().ToList();
/// <summary>
/// Ids and references may be stored as boxed int or long; converting through invariant-culture
/// Convert lets comparisons ignore which.
/// </summary>
static long Long(object? value)=>Convert.ToInt64(value,CultureInfo.InvariantCulture);
/// <summary>
/// Looks a parameter up by name and returns null when there is none. More than one match throws
/// instead of choosing one, because a row must later resolve to the same parameter.
/// </summary>
static Parameter? Named(Element element,string name){var parameters=element.GetParameters(name).ToList();if(parameters.Count>1)throw new InvalidOperationException("Ambiguous '"+name+"' parameters on #"+element.Id.Val()+". Resolve the duplicate before reviewing this correction.");return parameters.SingleOrDefault();}
/// <summary>
/// Finds again the parameter a change was recorded against: by built-in parameter when the change
/// holds "bip", otherwise by name. It then rejects the parameter unless its id and storage type
/// still equal the recorded ones. Reading and writing both go through here, so a swapped or retyped
/// parameter stops the operation.
/// </summary>
static Parameter ResolveParameter(Element element,Dictionary<string,object> change){var p=change.ContainsKey("bip")?element.get_Parameter((BuiltInParameter)Convert.ToInt32(change["bip"],CultureInfo.InvariantCulture)):Named(element,(string)change["parameter_name"]);if(p is null||p.Id.Val()!=Long(change["parameter_id"])||p.StorageType.ToString()!=(string)change["storage_type"])throw new InvalidOperationException("A reviewed parameter changed identity or storage type.");return p;}
/// <summary>
/// Adds a change only for an existing, writable parameter whose proposal differs from its current
/// value. Missing or read-only parameters are skipped, a wrong storage type throws, a null proposal
/// means no change, and non-finite doubles throw. Difference is judged on encoded text, so
/// proposing 0.0 for a sill already at 0.0 adds nothing. "bip" is stored only for built-in lookups,
/// which decides how ResolveParameter finds the parameter later.
/// </summary>
static void AddParameter(List<Dictionary<string,object>> changes,Element element,string name,BuiltInParameter? bip,Func<object?,object?> propose,StorageType storage){Parameter? p=bip.HasValue?element.get_Parameter(bip.Value):Named(element,name);if(p is null||p.IsReadOnly)return;if(p.StorageType!=storage)throw new InvalidOperationException("The source correction requires a "+storage+" parameter: "+(name??bip.ToString()));object? old=storage==StorageType.String?p.AsString():storage==StorageType.Double?p.AsDouble():p.AsInteger();object? next=propose(old);if(next is null||Encode(next)==Encode(old))return;if(next is double d&&(double.IsNaN(d)||double.IsInfinity(d)))throw new InvalidOperationException("A correction value is not finite.");Dictionary<string,object> c=new(){{"kind","parameter"},{"parameter_id",p.Id.Val()},{"parameter_name",name??p.Definition.Name},{"storage_type",storage.ToString()},{"old_value",old},{"new_value",next}};if(bip.HasValue)c["bip"]=(int)bip.Value;changes.Add(c);}
/// <summary>
/// Returns null, meaning no change, when the trimmed comment already contains the token anywhere,
/// even with a different status after it. Otherwise it joins with " | " and trims spaces and bars
/// at both ends. With tag "FIRE-EGRESS:OK", an empty comment gives "FIRE-EGRESS:OK" and "Old" gives
/// "Old | FIRE-EGRESS:OK".
/// </summary>
public static string? AppendTag(string? comments,string token,string tag){string c=(comments??"").Trim();return c.Contains(token)?null:(c+" | "+tag).Trim(' ','|');}
/// <summary>
/// Comments is found by name, so an element carrying two Comments parameters makes Named throw
/// during Prepare.
/// </summary>
static void Tag(List<Dictionary<string,object>> changes,Element element,string token,string tag)=>AddParameter(changes,element,"Comments",null,value=>AppendTag(value as string,token,tag),StorageType.String);
/// <summary>
/// Already pinned elements yield no change, so Add drops them unless another change exists.
/// </summary>
static void Pin(List<Dictionary<string,object>> changes,Element element){if(!element.Pinned)changes.Add(new(){{"kind","pinned"},{"old_value",false},{"new_value",true}});}
/// <summary>
/// Records a boolean property change only when the current value differs from the target.
/// </summary>
static void Property(List<Dictionary<string,object>> changes,string kind,bool old,bool next){if(old!=next)changes.Add(new(){{"kind",kind},{"old_value",old},{"new_value",next}});}
/// <summary>
/// Reads the live value a change targets. View kinds cast the element, so such a row on a non-view
/// throws. Category and filter kinds first confirm that the category still has the recorded name,
/// or the filter the recorded UniqueId, before reading its state in the view. Every other kind is
/// read as a parameter through ResolveParameter.
/// </summary>
static object? Read(Element element,Dictionary<string,object> change){var kind=(string)change["kind"];if(kind=="pinned")return element.Pinned;if(kind=="crop_active")return ((View)element).CropBoxActive;if(kind=="crop_visible")return ((View)element).CropBoxVisible;if(kind=="section_active")return ((View3D)element).IsSectionBoxActive;if(kind=="category_hidden"||kind=="filter_enabled"){var id=Long(change["reference_id"]).FromInt();if(kind=="category_hidden"){var category=Category.GetCategory(element.Document,id);if(category is null||category.Name!=(string)change["reference_name"])throw new InvalidOperationException("A reviewed category changed.");return ((View)element).GetCategoryHidden(id);}var filter=element.Document.GetElement(id);if(filter is null||filter.UniqueId!=(string)change["reference_uid"])throw new InvalidOperationException("A reviewed view filter changed identity.");return ((View)element).GetIsFilterEnabled(id);}Parameter parameter=ResolveParameter(element,change);return parameter.StorageType==StorageType.String?parameter.AsString():parameter.StorageType==StorageType.Double?parameter.AsDouble():parameter.AsInteger();}
/// <summary>
/// Snapshots what must not change between review and execution: identity, type, group, design
/// option, owner view, pin state, view and family-instance links, and one value entry per change.
/// The entries follow change order, which Execute relies on when it writes change i's new_value
/// into values[i].
/// </summary>
static Dictionary<string,object?> State(Element element,Dictionary<string,object> row){Dictionary<string,object?> state=new(){{"uid",element.UniqueId},{"name",((Element)element).Name},{"class",element.GetType().FullName},{"type_id",element.GetTypeId().Val()},{"group_id",element.GroupId.Val()},{"design_option_id",(element.DesignOption?.Id).Val()},{"owner_view_id",element.OwnerViewId.Val()},{"pinned",element.Pinned}};if(element is View v){state["is_template"]=v.IsTemplate;state["view_type"]=v.ViewType.ToString();state["view_template_id"]=v.ViewTemplateId.Val();}if(element is FamilyInstance fi){state["host_uid"]=fi.Host?.UniqueId;state["symbol_uid"]=((Element)fi.Symbol)?.UniqueId;}state["values"]=Changes(row).Select(change=>{Parameter? parameter=(string)change["kind"]=="parameter"?ResolveParameter(element,change):null;return new Dictionary<string,object?>{{"kind",change["kind"]},{"parameter_id",G<object?>(change,"parameter_id")},{"reference_id",G<object?>(change,"reference_id")},{"read_only",parameter?.IsReadOnly},{"value",Read(element,change)}};}).ToList();return state;}
/// <summary>
/// Without types the category query is used; with types, one query runs per type, the results are
/// concatenated, and categories are ignored.
/// </summary>
static List<Element> Elements(Document doc,string[]? categories=null,params Type[] types){if(types.Length==0)return EnterpriseModelReader.Elements(doc,categories);List<Element> r=new();foreach(var t in types)r.AddRange(EnterpriseModelReader.Elements(doc,null,t));return r;}
/// <summary>
/// A missing key throws, and each listed id is converted to a long.
/// </summary>
static IEnumerable<long> ReportIds(Dictionary<string,object> report,string key)=>((IEnumerable)report[key]).Cast<object>().Select(Long);
/// <summary>
/// Every id the engine's raw report flags, read as the normalized element_ids are but without their
/// display cap of 50.
/// </summary>
static IEnumerable<long> RawIds(Dictionary<string,object> audit)=>EnterpriseOrchestrationRules.ExtractReportElementIds((Dictionary<string,object>)audit["raw_report"],int.MaxValue);
/// <summary>
/// Reads a stair measurement by reflection, so elements without the property get the fallback. A
/// null property value reads as 0, and 0 also becomes the fallback. Prepare passes 0, so a stair
/// without a riser value is skipped for BLONDEL stamps.
/// </summary>
static double StairProperty(Element element,string name,double fallback){var property=element.GetType().GetProperty(name);double value=property is null?fallback:Convert.ToDouble(property.GetValue(element)??0,CultureInfo.InvariantCulture);return value==0?fallback:value;}
/// <summary>
/// Builds the reviewed rows of one engine without changing the model: each target's changes and
/// its encoded state. Pin engines pin what is unpinned; the view engines re-enable disabled view
/// filters, crop regions of sheet views, section boxes of 3D sheet views and the critical categories
/// the visibility audit finds hidden; the normalize engines write the parameter their title names;
/// the stamp engines tag the Comments of the elements their audit reports (pinning them too where
/// the title says so).
/// </summary>
public static ReviewedGeometryRemediation Prepare(Document doc,string engineId){if(!TransactionsByEngine.ContainsKey(engineId))throw new ArgumentException("Unsupported geometry correction: "+engineId);List<Dictionary<string,object>> rows=new();Dictionary<long,string> states=new();
// Elements with no changes produce neither a row nor a snapshot. The snapshot is taken from
// current model values after the changes are built.
void Add(Element element,List<Dictionary<string,object>> changes){if(changes.Count==0)return;var row=new Dictionary<string,object>{{"element_id",element.Id.Val()},{"name",element.Name},{"changes",changes}};rows.Add(row);states[element.Id.Val()]=Encode(State(element,row));}
// Ids of every view placed on any sheet; the crop and section box engines consider only these
// views.
var placed=new HashSet<long>(Elements(doc,null,typeof(ViewSheet)).Cast<ViewSheet>().SelectMany(sheet=>sheet.GetAllPlacedViews()).Select(id=>id.Val()));
// Runs this engine's audit on demand; only branches that need the report call it.
Dictionary<string,object> Audit()=>EnterpriseAuditService.RunSingle(doc,engineId)!;
// Ids that resolve to no element are dropped. Ordering by id keeps row order deterministic, which
// the parking numbering depends on.
IEnumerable<Element> Flagged(IEnumerable<long> ids)=>ids.Select(id=>doc.GetElement(id.Create())).Where(e=>e!=null).OrderBy(e=>e.Id.Val());
// Each target gets at most one change, to the given built-in parameter. The null name makes
// AddParameter record the definition's name, and targets whose value already matches are left out.
void Set(IEnumerable<Element> targets,BuiltInParameter bip,Func<object?,object?> propose,StorageType storage){foreach(var element in targets){var changes=new List<Dictionary<string,object>>();AddParameter(changes,element,null!,bip,propose,storage);Add(element,changes);}}
// Pin engines: candidates are grids and levels, base points, walls whose type kind is Curtain, or
// model groups by category, and each unpinned one gets a pin change.
if(engineId is "datum_alignment_audit" or "site_coordinate_survey_audit" or "group_assembly_hygiene_audit" or "curtain_wall_grid_audit"){var targets=engineId=="datum_alignment_audit"?Elements(doc,new[]{"OST_Grids","OST_Levels"}):engineId=="site_coordinate_survey_audit"?Elements(doc,null,typeof(BasePoint)):engineId=="curtain_wall_grid_audit"?Elements(doc,null,typeof(Wall)).Where(w=>((Wall)w).WallType?.Kind==WallKind.Curtain).ToList():Elements(doc,new[]{"OST_IOSModelGroups"});foreach(var element in targets.OrderBy(e=>e.Id.Val())){var changes=new List<Dictionary<string,object>>();Pin(changes,element);Add(element,changes);}}
else if(engineId=="view_filter_graphic_override_audit"){foreach(View view in Elements(doc,null,typeof(View)).Cast<View>().Where(v=>!v.IsTemplate).OrderBy(v=>v.Id.Val())){var changes=new List<Dictionary<string,object>>();foreach(var filterId in view.GetFilters()){var filter=doc.GetElement(filterId);if(filter is null||view.GetIsFilterEnabled(filterId))continue;changes.Add(new(){{"kind","filter_enabled"},{"reference_id",filterId.Val()},{"reference_uid",filter.UniqueId},{"old_value",false},{"new_value",true}});}Add(view,changes);}}
else if(engineId=="view_crop_scale_audit"){foreach(View view in Elements(doc,null,typeof(View)).Cast<View>().Where(v=>placed.Contains(v.Id.Val())&&!v.IsTemplate&&v is not ViewSheet&&v is not ViewSchedule).OrderBy(v=>v.Id.Val())){var changes=new List<Dictionary<string,object>>();Property(changes,"crop_active",view.CropBoxActive,true);Add(view,changes);}}
else if(engineId=="scope_box_section_box_audit"){foreach(View3D view in Elements(doc,null,typeof(View3D)).Cast<View3D>().Where(v=>placed.Contains(v.Id.Val())&&!v.IsTemplate).OrderBy(v=>v.Id.Val())){var changes=new List<Dictionary<string,object>>();Property(changes,"section_active",view.IsSectionBoxActive,true);Add(view,changes);}}
else if(engineId=="category_visibility_audit"){foreach(View view in Flagged(ReportIds((Dictionary<string,object>)Audit()["raw_report"]!,"critical_hidden_ids")).Cast<View>()){var changes=new List<Dictionary<string,object>>();foreach(var bic in new[]{BuiltInCategory.OST_Walls,BuiltInCategory.OST_Doors,BuiltInCategory.OST_Windows,BuiltInCategory.OST_Rooms,BuiltInCategory.OST_Dimensions}){var category=Category.GetCategory(doc,bic);if(category!=null&&view.CanCategoryBeHidden(category.Id)&&view.GetCategoryHidden(category.Id))changes.Add(new(){{"kind","category_hidden"},{"reference_id",category.Id.Val()},{"reference_name",category.Name},{"old_value",true},{"new_value",false}});}Add(view,changes);}}
else if(engineId=="floor_ceiling_plenum_audit")Set(Flagged(RawIds(Audit())),BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM,old=>Math.Max(Convert.ToDouble(old,CultureInfo.InvariantCulture),7.874),StorageType.Double);
else if(engineId is "door_window_opening_audit" or "accessibility_ada_clearance_audit")Set(Flagged(engineId=="door_window_opening_audit"?ReportIds((Dictionary<string,object>)((Dictionary<string,object>)Audit()["raw_report"]!)["remediation"],"sill_reset_door_ids"):RawIds(Audit())),BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM,_=>0.0,StorageType.Double);
else if(engineId=="room_acoustics_rt60_sabine_audit")Set(Flagged(RawIds(Audit())),BuiltInParameter.ROOM_FINISH_CEILING,old=>string.IsNullOrWhiteSpace(old as string)?"Acoustic Ceiling":null,StorageType.String);
else if(engineId=="parking_vehicular_circulation_audit"){int n=0;foreach(var element in Elements(doc,new[]{"OST_Parking"}).OrderBy(e=>e.Id.Val())){var mark="P-"+(++n).ToString("000",CultureInfo.InvariantCulture);Set(new[]{element},BuiltInParameter.ALL_MODEL_MARK,_=>mark,StorageType.String);}}
else{var token=engineId switch{"structural_framing_column_audit"=>"STRUCT-CONTINUITY:","stair_railing_compliance_audit"=>"BLONDEL:","fire_egress_travel_audit"=>"FIRE-EGRESS:","fire_damper_smoke_compartment_audit"=>"FIRE-DAMPER:","facade_curtain_anchor_wind_load_audit"=>"FACADE-ANCHOR:","subregion_toposolid_grading_audit"=>"SITE-GRADING:","clash_avoidance_spatial_index"=>"CLASH-AVOIDANCE:","roof_drainage_parapet_audit"=>"ROOF-DRAINAGE:","elevator_shaft_core_coordination_audit"=>"SHAFT-CORE:","modular_prefab_volumetric_split_audit"=>"DFMA-MODULE:",_=>throw new NotSupportedException("Bu motorun yerel düzeltme bağlantısı henüz tamamlanmadı: "+engineId)};var result=Audit();
// Stairs are stamped with their Blondel value 2R+T in mm; the other engines with their audit status.
foreach(var element in Flagged(RawIds(result))){double riser=StairProperty(element,"ActualRiserHeight",0),tread=StairProperty(element,"ActualTreadDepth",0);if(token=="BLONDEL:"&&riser==0)continue;var changes=new List<Dictionary<string,object>>();if(engineId is "subregion_toposolid_grading_audit" or "elevator_shaft_core_coordination_audit")Pin(changes,element);Tag(changes,element,token,token+(token=="BLONDEL:"?PyText.Round((2*riser+tread)*304.8,0).ToString(CultureInfo.InvariantCulture):EnterpriseEvidence.S(result["status"])));Add(element,changes);}}
// The document, engine, rows and snapshots together form the review that Execute checks against.
return new ReviewedGeometryRemediation(doc,engineId,rows,states);}
/// <summary>
/// A null selection means every reviewed target, and any id outside the review throws. For the
/// selected rows, Prepare is run again, and each row must encode the same as the new row with its
/// id; changed findings, targets or proposals therefore stop the operation. The live state must
/// also still equal the snapshot. The expected post-change state copies each new_value into its
/// value entry, and pin changes into "pinned", for the validator. An empty selection skips all
/// checks and writes.
/// </summary>
public static Dictionary<string,object> Execute(Document doc,ReviewedGeometryRemediation review,IEnumerable<long>? selectedIds=null){if(!doc.Equals(review.Document)||!doc.IsValidObject||doc.IsReadOnly)throw new InvalidOperationException("The original reviewed document changed or is read-only.");var selected=selectedIds is null?new HashSet<long>(review.States.Keys):new HashSet<long>(selectedIds);if(selected.Any(id=>!review.States.ContainsKey(id)))throw new ArgumentException("Selection contains an unreviewed correction target.");var rows=review.Rows.Where(r=>selected.Contains(Long(r["element_id"]))).ToList();Dictionary<long,string> expected=new();if(rows.Count>0){var reviewRows=Prepare(doc,review.EngineId).Rows.ToDictionary(r=>Long(r["element_id"]),Encode);foreach(var row in rows){long id=Long(row["element_id"]);if(!reviewRows.TryGetValue(id,out var encoded)||encoded!=Encode(row))throw new InvalidOperationException("A source requirement, target, scope, or proposed value changed. Review this correction again.");var element=doc.GetElement(id.Create())??throw new InvalidOperationException("A reviewed target was deleted.");var state=State(element,row);if(Encode(state)!=review.States[id])throw new InvalidOperationException("A reviewed target or parameter changed.");var values=(List<Dictionary<string,object?>>)state["values"]!;var changes=Changes(row);for(int i=0;i<changes.Count;i++){values[i]["value"]=changes[i]["new_value"];if((string)changes[i]["kind"]=="pinned")state["pinned"]=changes[i]["new_value"];}expected[id]=Encode(state);}}
// Applies every change of the selected rows in one transaction. A flag that is not boolean true is
// written as false, and a parameter Set returning false throws. The second callback throws if any
// element is missing or its encoded state differs from the expected one. The result's key names
// depend on the engine group (pinned, stamped or updated), and some engines also receive an empty
// errors or skipped_ids list.
if(rows.Count>0)Transactions.ExecuteChecked(doc,"Veltavex: "+TransactionsByEngine[review.EngineId],()=>{foreach(var row in rows){var element=doc.GetElement(Long(row["element_id"]).Create())??throw new InvalidOperationException("A reviewed target is missing.");foreach(var change in Changes(row)){string kind=(string)change["kind"];bool flag=change["new_value"] is bool b&&b;if(kind=="pinned")element.Pinned=flag;else if(kind=="crop_active")((View)element).CropBoxActive=flag;else if(kind=="crop_visible")((View)element).CropBoxVisible=flag;else if(kind=="section_active")((View3D)element).IsSectionBoxActive=flag;else if(kind=="category_hidden")((View)element).SetCategoryHidden(Long(change["reference_id"]).FromInt(),flag);else if(kind=="filter_enabled")((View)element).SetIsFilterEnabled(Long(change["reference_id"]).FromInt(),flag);else{Parameter parameter=ResolveParameter(element,change);if(parameter.IsReadOnly)throw new InvalidOperationException("A reviewed parameter became read-only.");bool ok=parameter.StorageType==StorageType.String?parameter.Set((string)change["new_value"]):parameter.StorageType==StorageType.Double?parameter.Set(Convert.ToDouble(change["new_value"],CultureInfo.InvariantCulture)):parameter.Set(Convert.ToInt32(change["new_value"],CultureInfo.InvariantCulture));if(!ok)throw new InvalidOperationException("Revit rejected a reviewed parameter change.");}}}},()=>{foreach(var row in rows){long id=Long(row["element_id"]);var element=doc.GetElement(id.Create());if(element is null||Encode(State(element,row))!=expected[id])throw new InvalidOperationException("The reviewed correction was not retained exactly; the operation was rolled back.");}return true;});var ids=rows.Select(r=>Long(r["element_id"])).ToList();bool pinned=review.EngineId is "datum_alignment_audit" or "site_coordinate_survey_audit" or "curtain_wall_grid_audit" or "group_assembly_hygiene_audit";bool stamped=review.EngineId=="clash_avoidance_spatial_index";Dictionary<string,object> result=new(){{pinned?"pinned_count":stamped?"stamped_count":"updated_count",ids.Count},{pinned?"pinned_ids":stamped?"stamped_ids":"updated_ids",ids}};if(stamped)result["errors"]=new List<string>();if(review.EngineId is "site_coordinate_survey_audit" or "door_window_opening_audit" or "view_crop_scale_audit")result["skipped_ids"]=new List<long>();return result;
}
/// <summary>
/// Keys compare ordinally. A key's presence is what Prepare accepts and EngineIds exposes, and its
/// value becomes the transaction name after the "Veltavex: " prefix.
/// </summary>
static readonly Dictionary<string,string> TransactionsByEngine=new(StringComparer.Ordinal){{"datum_alignment_audit","Pin Unpinned Grids and Levels"},{"site_coordinate_survey_audit","Pin Site Base Points"},{"floor_ceiling_plenum_audit","Normalize Minimum Ceiling Headroom"},{"structural_framing_column_audit","Stamp Structural Continuity Tags"},{"door_window_opening_audit","Normalize Door Sill Heights"},{"stair_railing_compliance_audit","Stamp Stair Blondel Compliance Tags"},{"curtain_wall_grid_audit","Pin Unpinned Curtain Walls"},{"category_visibility_audit","Unhide Critical Categories in Views"},{"view_crop_scale_audit","Standardize Sheet View Crop Settings"},{"scope_box_section_box_audit","Enable 3D Section Boxes on Sheets"},{"fire_egress_travel_audit","Stamp Room Occupancy & Fire Egress Tags"},{"fire_damper_smoke_compartment_audit","Stamp Fire Damper Ratings"},{"facade_curtain_anchor_wind_load_audit","Stamp Facade Anchor & Firestop Tags"},{"subregion_toposolid_grading_audit","Pin & Tag Toposolid Site Surfaces"},{"clash_avoidance_spatial_index","Stamp 3D Spatial Clash Avoidance Tags"},{"accessibility_ada_clearance_audit","Normalize ADA Accessible Door Thresholds"},{"group_assembly_hygiene_audit","Pin Model Groups for Stability"},{"view_filter_graphic_override_audit","Re-enable Disabled View Filters"},{"parking_vehicular_circulation_audit","Number Parking Stalls Sequentially"},{"roof_drainage_parapet_audit","Stamp Roof Drainage & Parapet Tags"},{"elevator_shaft_core_coordination_audit","Pin & Tag Elevator Shaft Openings"},{"room_acoustics_rt60_sabine_audit","Backfill Room Acoustic Ceiling Finishes"},{"modular_prefab_volumetric_split_audit","Stamp DfMA Prefab Module Tags"}};
}
}
