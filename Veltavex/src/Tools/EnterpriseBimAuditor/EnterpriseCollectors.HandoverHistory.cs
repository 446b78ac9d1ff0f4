/*
 * Gathers audit evidence from a Revit model: shaft clearances, room reverberation, prefabricated
 * assembly weight and size, asset handover data, and titleblock sheet layout. It also compares the
 * current audit digest with a saved per-project baseline and summarises element phasing. Most
 * collectors hand EnterpriseModelReader.Collect a per-element callback that builds one record.
 * Each callback first fills its derived fields with null, and a field gets a number only when
 * every input it needs could be read. Geometry values come in feet, and multiplying by 304.8 turns
 * them into millimetres.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.EnterpriseBimAuditor;
public static partial class EnterpriseCollectors{
/// <summary>
/// Pit depth is the lowest stop minus the bottom of the geometry box, for example 0 mm minus
/// (-4.921 ft × 304.8 = -1500 mm) gives 1500 mm. Overhead is the top of the box minus the highest
/// stop. The enclosure rating is the smallest fire rating among the walls GeometrySpatial finds in
/// the box, and it is set only if at least one wall was found and every wall has a rating.
/// </summary>
public static EvidenceCollection CollectShafts(Document doc){return EnterpriseModelReader.Collect(doc,new[]{"OST_ShaftOpening"},(d,element)=>{var r=EnterpriseModelReader.Identity(element);r["pit_depth_mm"]=null;r["overhead_mm"]=null;r["enclosure_rating_min"]=null;var l=EnterpriseModelReader.Numeric(d,element,new[]{"Lowest Stop Elevation"},null,UnitTypeId.Millimeters);var u=EnterpriseModelReader.Numeric(d,element,new[]{"Highest Stop Elevation"},null,UnitTypeId.Millimeters);r["lowest_stop_mm"]=l;r["highest_stop_mm"]=u;var box=GeometryBox(element);if(box.HasValue){if(l.HasValue)r["pit_depth_mm"]=l.Value-box.Value.Min.Z*304.8;if(u.HasValue)r["overhead_mm"]=box.Value.Max.Z*304.8-u.Value;var ratings=GeometrySpatial(d,box.Value,new[]{"OST_Walls"}).Select(wall=>GeometryFireMinutes(d,wall)).ToList();if(ratings.Count>0&&ratings.All(value=>value.HasValue))r["enclosure_rating_min"]=ratings.Min();}return r;});}
/// <summary>
/// Reverberation time uses Sabine's formula: 0.161 × volume divided by absorption area. For
/// example, 200 m³ with 40 m² of absorption gives 0.805 s. Absorption sums area × coefficient over
/// each boundary subface. One subface with a missing area, or a coefficient that is missing or
/// outside 0–1, leaves both absorption and RT60 null. The volume from the calculated solid replaces
/// Room.Volume. Any exception from the geometry calculation is swallowed, so the record keeps
/// whatever it held at that point.
/// </summary>
public static EvidenceCollection CollectRoomAcoustics(Document doc){return EnterpriseModelReader.Collect(doc,new[]{"OST_Rooms"},(d,element)=>{var room=(Room)element;var r=EnterpriseModelReader.Identity(room);r["volume_m3"]=GeometryNumber(()=>room.Volume,UnitTypeId.CubicMeters);r["absorption_area_m2"]=null;r["rt60_seconds"]=null;r["required_rt60_seconds"]=EnterpriseModelReader.Numeric(d,room,new[]{"Maximum RT60"},null,null);using(var calculator=new SpatialElementGeometryCalculator(d)){try{Solid solid;using(var results=calculator.CalculateSpatialElementGeometry(room)){solid=results.GetGeometry();var volume=GeometryNumber(()=>solid.Volume,UnitTypeId.CubicMeters);r["volume_m3"]=volume;double absorption=0;bool valid=true;foreach(Face face in solid.Faces)foreach(var info in results.GetBoundaryFaceInfo(face))using(info){var material=info.GetBoundingElementFace();var materialElement=material.MaterialElementId.Val()>0?EnterpriseModelReader.Attempt(()=>d.GetElement(material.MaterialElementId)):null;var coefficient=materialElement!=null?EnterpriseModelReader.Numeric(d,materialElement,new[]{"Sound Absorption Coefficient","NRC"}):null;var subface=info.GetSubface();var area=GeometryNumber(()=>subface.Area,UnitTypeId.SquareMeters);if(coefficient==null||area==null||coefficient<0||coefficient>1){valid=false;}else absorption+=area.Value*coefficient.Value;}if(valid&&absorption>0){r["absorption_area_m2"]=absorption;if(volume.HasValue)r["rt60_seconds"]=.161*volume.Value/absorption;}}}catch{}return r;}});}
/// <summary>
/// Assemblies are picked by type, not by category. Each member's mass is the sum over its materials
/// of volume (converted to m³) × structural density, for example 0.5 m³ at 7850 kg/m³ gives 3925
/// kg. A member with no materials, or any unknown density, leaves the gross weight null. A missing
/// member, material or structural asset throws, and the catch leaves both weight and lug count
/// null. The lug count is set only when every member's flag is known, so an assembly with no
/// members gets 0 lugs and a null weight.
/// </summary>
public static EvidenceCollection CollectPrefab(Document doc){return EnterpriseModelReader.Collect(doc,Array.Empty<string>(),(d,element)=>{var assembly=(AssemblyInstance)element;var r=EnterpriseModelReader.Identity(assembly);r["gross_weight_kg"]=null;r["length_mm"]=null;r["width_mm"]=null;r["height_mm"]=null;r["lifting_lug_count"]=null;r["splice_clearance_mm"]=EnterpriseModelReader.Numeric(d,element,new[]{"Splice Clearance"},null,UnitTypeId.Millimeters);r["crane_swl_kg"]=EnterpriseModelReader.Numeric(d,element,new[]{"Crane SWL"},null,UnitTypeId.Kilograms);var box=GeometryBox(element);if(box.HasValue){r["length_mm"]=(box.Value.Max.X-box.Value.Min.X)*304.8;r["width_mm"]=(box.Value.Max.Y-box.Value.Min.Y)*304.8;r["height_mm"]=(box.Value.Max.Z-box.Value.Min.Z)*304.8;}try{var masses=new List<double?>();var lugs=new List<bool?>();var masses_valid=true;foreach(var id in assembly.GetMemberIds()){var member=d.GetElement(id)??throw new InvalidOperationException("Assembly member unavailable.");lugs.Add(EnterpriseModelReader.YesNo(d,member,new[]{"Is Lifting Lug"},null));var materials=member.GetMaterialIds(false);if(materials.Count==0)masses_valid=false;foreach(var materialId in materials){var material=d.GetElement(materialId) as Material??throw new InvalidOperationException("Assembly material unavailable.");var asset=d.GetElement(material.StructuralAssetId) as PropertySetElement??throw new InvalidOperationException("Structural material asset unavailable.");using(var structural=asset.GetStructuralAsset()){var density=GeometryNumber(()=>structural.Density,UnitTypeId.KilogramsPerCubicMeter);masses.Add(density==null?null:UnitUtils.ConvertFromInternalUnits(member.GetMaterialVolume(materialId),UnitTypeId.CubicMeters)*density.Value);}}}if(masses_valid&&masses.Count>0&&masses.All(value=>value.HasValue))r["gross_weight_kg"]=masses.Sum(value=>value!.Value);if(lugs.All(value=>value.HasValue))r["lifting_lug_count"]=lugs.Count(value=>value==true);}catch{}return r;},typeof(AssemblyInstance));}
/// <summary>
/// Builds the shared COBie fields used by both CollectCobie and CollectFmHandover, so both
/// collections report the same identity and classification columns. For each field, the arrays list
/// the candidate parameter names passed to EnterpriseModelReader.Text.
/// </summary>
private static Dictionary<string,object?> CobieRecord(Document doc,Element element){var r=EnterpriseModelReader.Identity(element);r["cobie_type_name"]=EnterpriseModelReader.Text(doc,element,new[]{"COBie.Type.Name"});r["cobie_space_name"]=EnterpriseModelReader.Text(doc,element,new[]{"COBie.Component.Space"});r["manufacturer"]=EnterpriseModelReader.Text(doc,element,new[]{"COBie.Type.Manufacturer","Manufacturer"},new[]{"ALL_MODEL_MANUFACTURER"});r["serial_number"]=EnterpriseModelReader.Text(doc,element,new[]{"COBie.Component.SerialNumber","Serial Number"});r["asset_identifier"]=EnterpriseModelReader.Text(doc,element,new[]{"COBie.Component.AssetIdentifier","Asset Identifier"});r["ifc_export_as"]=EnterpriseModelReader.Text(doc,element,new[]{"IfcExportAs"});r["classification"]=EnterpriseModelReader.Text(doc,element,new[]{"Uniclass","OmniClass Number"},new[]{"CLASSIFICATION_CODE","ASSEMBLY_CODE","OMNICLASS_CODE","UNIFORMAT_CODE"});return r;}
public static EvidenceCollection CollectCobie(Document doc){return EnterpriseModelReader.Collect(doc,AssetCategories,CobieRecord);}
/// <summary>
/// Adds maintenance, model, warranty and service-life fields on top of the COBie record, over the
/// same asset categories.
/// </summary>
public static EvidenceCollection CollectFmHandover(Document doc){return EnterpriseModelReader.Collect(doc,AssetCategories,(d,e)=>{var r=CobieRecord(d,e);r["model_number"]=EnterpriseModelReader.Text(d,e,new[]{"Model","COBie.Type.ModelNumber"},new[]{"ALL_MODEL_MODEL"});r["pm_frequency"]=EnterpriseModelReader.Text(d,e,new[]{"PM Frequency","COBie.Job.Frequency"});r["pm_job_plan"]=EnterpriseModelReader.Text(d,e,new[]{"PM Job Plan","COBie.Job.TaskNumber"});r["warranty_months"]=EnterpriseModelReader.Numeric(d,e,new[]{"Warranty Months"});r["service_life_years"]=EnterpriseModelReader.Numeric(d,e,new[]{"Expected Service Life"});r["om_manual_url"]=EnterpriseModelReader.Text(d,e,new[]{"O&M Manual URL"},new[]{"ALL_MODEL_URL"});return r;});}
/// <summary>
/// Placeholder sheets are skipped. Paper size and overflow are measured only when a sheet has
/// exactly one titleblock. A viewport, or a schedule that is not a titleblock revision schedule,
/// counts as overflowing when its outline extends past the titleblock box by more than 0.002 ft
/// (about 0.6 mm). If any viewport outline throws, or any schedule box is missing, the overflow
/// count stays null instead of being undercounted. The titleblock box is disposed in the finally
/// block.
/// </summary>
public static EvidenceCollection CollectTitleblockSheets(Document doc){var r=new EvidenceCollection();try{var blocks=EnterpriseModelReader.Elements(doc,new[]{"OST_TitleBlocks"});var viewports=EnterpriseModelReader.Elements(doc,null,typeof(Viewport)).Cast<Viewport>().ToList();var tables=EnterpriseModelReader.Elements(doc,null,typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList();foreach(var element in EnterpriseModelReader.Elements(doc,null,typeof(ViewSheet))){var sheet=(ViewSheet)element;if(sheet.IsPlaceholder)continue;var row=EnterpriseModelReader.Identity(sheet);var sheetBlocks=blocks.Where(block=>block.OwnerViewId==sheet.Id).ToList();row["sheet_number"]=sheet.SheetNumber;row["titleblock_count"]=sheetBlocks.Count;row["drawn_by"]=EnterpriseModelReader.Text(doc,sheet,new[]{"Drawn By"},new[]{"SHEET_DRAWN_BY"});row["checked_by"]=EnterpriseModelReader.Text(doc,sheet,new[]{"Checked By"},new[]{"SHEET_CHECKED_BY"});row["width_mm"]=null;row["height_mm"]=null;row["viewport_overflow_count"]=null;row["revision_ids"]=EnterpriseModelReader.Attempt(()=>sheet.GetAllRevisionIds().Select(id=>id.Val()).ToList());if(sheetBlocks.Count==1){var block=sheetBlocks[0];row["width_mm"]=EnterpriseModelReader.Numeric(doc,block,new[]{"Sheet Width"},new[]{"SHEET_WIDTH"},UnitTypeId.Millimeters);row["height_mm"]=EnterpriseModelReader.Numeric(doc,block,new[]{"Sheet Height"},new[]{"SHEET_HEIGHT"},UnitTypeId.Millimeters);var box=EnterpriseModelReader.Attempt(()=>block.get_BoundingBox(sheet));try{if(box!=null){int overflow=0;bool valid=true;bool Outside(XYZ minimum,XYZ maximum)=>minimum.X<box.Min.X-0.002||minimum.Y<box.Min.Y-0.002||maximum.X>box.Max.X+0.002||maximum.Y>box.Max.Y+0.002;foreach(var viewport in viewports.Where(v=>v.SheetId==sheet.Id)){try{using var outline=viewport.GetBoxOutline();if(Outside(outline.MinimumPoint,outline.MaximumPoint))overflow++;}catch{valid=false;}}foreach(var table in tables.Where(schedule=>schedule.OwnerViewId==sheet.Id&&!schedule.IsTitleblockRevisionSchedule)){using var outline=EnterpriseModelReader.Attempt(()=>table.get_BoundingBox(sheet));if(outline==null)valid=false;else if(Outside(outline.Min,outline.Max))overflow++;}if(valid)row["viewport_overflow_count"]=overflow;}}finally{box?.Dispose();}}
// If an exception occurs, the sheets collected so far are kept and one error message is recorded
// for the whole collection.
r.Add(row);}}catch(Exception ex){r.Errors.Add("Sheet collection: "+ex.Message);}return r;}
/// <summary>
/// Digests the "standard_qa" executive audit bundle. Its project title selects the stored baseline.
/// </summary>
public static Dictionary<string,object?> AuditSnapshotDiff(Document doc){var current=EnterpriseHistoryPhaseRules.Digest(Veltavex.Tools.ModelHealthAuditor.ExecutiveAuditService.CollectExecutiveAuditBundle(doc,null,"standard_qa").ToDictionary(p=>p.Key,p=>p.Value));
var baseline=ReadAuditBaseline((string?)current["project_title"]);
// With no baseline, the digest is compared with itself, and has_previous_baseline records that
// this happened.
var diff=EnterpriseHistoryPhaseRules.Compare(baseline??current,current);
diff["has_previous_baseline"]=baseline!=null;
diff["markdown_summary"]=EnterpriseHistoryPhaseRules.Markdown(diff);
// The readiness score simply repeats the current score from the comparison.
diff["readiness_score"]=diff["current_score"];
return diff;}
/// <summary>
/// Returns null when the history file, its ui_state.projects object, or the matching project entry
/// is absent. It throws if the file's top level is not a JSON object.
/// </summary>
public static Dictionary<string,object?>? ReadAuditBaseline(string?title,string?dataDirectory=null){string path=Path.Combine(dataDirectory??AuditHistoryDirectory(),
"audit_history_store.json");
if(!File.Exists(path))return null;
// The second argument to Json.Parse is 128.
var root=Veltavex.Shared.Core.Json.Parse(File.ReadAllText(path),128)as Dictionary<string,object?>
?? throw new InvalidDataException("Audit history must contain a JSON object.");
if(!root.TryGetValue("ui_state",out var ui)||ui is not Dictionary<string,object?> state||!state.TryGetValue("projects",out var projects)||projects is not Dictionary<string,object?> all)return null;
// Turns the title into a key: trim, lower-case, replace each run of characters other than a–z,
// 0–9, _ and - with one underscore, then strip underscores from the ends. For example, "North Wing
// #2" becomes "north_wing_2". A null, empty or all-symbol title falls back to default_project.
string key=System.Text.RegularExpressions.Regex.Replace((string.IsNullOrEmpty(title)?"default_project":title!).Trim().ToLowerInvariant(),"[^a-z0-9_-]+","_").Trim('_');
if(key.Length==0)key="default_project";
if(!all.TryGetValue(key,out var project)||project is not Dictionary<string,object?> row)return null;
// The stored title must equal the caller's exact title. This rejects other titles that normalise
// to the same key.
if(!row.TryGetValue("project_title",out var value)||!Equals(value,title))return null;
// Returns a shallow copy so callers can change it without altering the parsed tree.
return new Dictionary<string,object?>(row);}
/// <summary>
/// VELTAVEX_USER_DATA_ROOT overrides the location and must be an absolute path, otherwise an
/// exception is thrown. Without it, APPDATA is used, or ~/.config when APPDATA is empty, followed
/// by Veltavex/settings.
/// </summary>
private static string AuditHistoryDirectory(){var root=Environment.GetEnvironmentVariable("VELTAVEX_USER_DATA_ROOT");
if(!string.IsNullOrEmpty(root)){if(!Path.IsPathRooted(root))throw new ArgumentException("VELTAVEX_USER_DATA_ROOT must be absolute.");
return Path.Combine(root,"settings");}
var configHome=Environment.GetEnvironmentVariable("APPDATA");
var baseRoot=string.IsNullOrEmpty(configHome)?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
".config"):configHome;
return Path.Combine(baseRoot,"Veltavex","settings");}
/// <summary>
/// Collects the phase list, the phased elements in six building categories, and the non-template
/// plan views, then passes all three to EnterpriseHistoryPhaseRules.Phases.
/// </summary>
public static Dictionary<string,object?> AuditPhases(Document doc){
var phases=doc.Phases.Cast<Phase>().Select(phase=>new Dictionary<string,object?>{["phase_id"]=phase.Id.Val(),["name"]=phase.Name??""}).ToList();
var elements=new List<Dictionary<string,object?>>();
var categories=new[]{("Walls",BuiltInCategory.OST_Walls),("Doors",BuiltInCategory.OST_Doors),
("Windows",BuiltInCategory.OST_Windows),("Floors",BuiltInCategory.OST_Floors),("Roofs",BuiltInCategory.OST_Roofs),
("Ceilings",BuiltInCategory.OST_Ceilings)};
foreach(var(name,category)in categories){using var collector=new FilteredElementCollector(doc);
// Elements that cannot carry phases are skipped.
foreach(var element in collector.OfCategory(category).WhereElementIsNotElementType()){if(!element.HasPhases())continue;
// Only family instances can report a host, so for other elements host_id is null.
Element? host=element is FamilyInstance f?f.Host:null;
elements.Add(new Dictionary<string,object?>{["element_id"]=element.Id.Val(),["category"]=name,["name"]=element.Name??"",
["phase_created_id"]=element.CreatedPhaseId.Val(),["phase_demolished_id"]=element.DemolishedPhaseId.Val(),
["host_id"]=host?.Id.Val()});}}
const BuiltInParameter viewPhaseParameter=BuiltInParameter.VIEW_PHASE;using var views=new FilteredElementCollector(doc);
// A plan view whose phase parameter is missing or empty gets phase_id -1.
var planViews=views.OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v=>!v.IsTemplate).Select(v=>new Dictionary<string,object?>{["view_id"]=v.Id.Val(),["name"]=v.Name??"",
["phase_id"]=v.get_Parameter(viewPhaseParameter)?.HasValue==true
?v.get_Parameter(viewPhaseParameter)!.AsElementId().Val():-1}).ToList();
return EnterpriseHistoryPhaseRules.Phases(phases,elements,planViews);}}
