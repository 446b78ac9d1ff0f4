/*
 * Turns a penetration clearance audit into reviewed edits of each element's comments parameter,
 * then applies them only if nothing has changed since review. Prepare records proposed old and new
 * values, the serialized audit and a JSON state snapshot per element. Execute re-runs the audit,
 * compares both snapshots, writes the selected values in one transaction and re-reads them to
 * confirm they held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.WallOpeningByElements;
using Json = Veltavex.Shared.Core.IronPythonJson;
namespace Veltavex.Tools.EnterpriseBimAuditor;
public static class EnterprisePenetrationRemediation
{
 /// <summary>
 /// Prefers the built-in instance comments parameter, then tries the listed names in order; a name
 /// matching more than one parameter throws rather than picking one, and null means no target was
 /// found.
 /// </summary>
 private static Parameter? Comments(Element element)
 {Parameter? built=element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);if(built!=null)return built;foreach(string name in new[]{"Comments","Yorumlar","Açıklama"}){var found=element.GetParameters(name);if(found.Count>1)throw new InvalidOperationException("Ambiguous penetration comments parameter: "+name);if(found.Count==1)return found[0];}return null;}
 /// <summary>
 /// Execute compares this snapshot by exact string, so any change to the type, the parameter's
 /// identity, storage, read-only flag, text value or host invalidates the review.
 /// </summary>
 private static string State(Element element,Parameter parameter)
 {Dictionary<string,object?>state=new(){{"uid",element.UniqueId},{"type",Ids.Val(element.GetTypeId())},{"parameter",Ids.Val(parameter.Id)}};
  state["storage"]=parameter.StorageType.ToString();state["readonly"]=parameter.IsReadOnly;state["value"]=parameter.AsString();
  state["host_uid"]=element is Opening opening?opening.Host?.UniqueId:(element as FamilyInstance)?.Host?.UniqueId;
  return Json.Dumps(state);}
 public static ReviewedPenetrationRemediation Prepare(Document doc)
 {var audit=PenetrationAuditService.Collect(doc);
  var tags=EnterprisePenetrationTagRules.Tags(PenetrationClearanceRules.Summarize(audit,100d,150d,0.75));
  var rows=new List<Dictionary<string,object?>>();var states=new Dictionary<long,string>();
  foreach(var item in tags){Element? element=doc.GetElement(Ids.Create(item.Key));if(element==null)continue;Parameter? parameter=Comments(element);
   // Skipped elements get neither a row nor a state, so Execute treats them as unreviewed.
   if(parameter==null||parameter.IsReadOnly||parameter.StorageType!=StorageType.String)continue;
   string original=parameter.AsString()??"";string updated=EnterprisePenetrationTagRules.Append(original,item.Value);
   // A comment that already holds its tag gets no row, because Append then returns the original
   // unchanged.
   if(original==updated)continue;rows.Add(new(){{"element_id",item.Key},{"name",element.Name},{"old_value",original},{"new_value",updated}});states[item.Key]=State(element,parameter);}
  return new ReviewedPenetrationRemediation(doc,rows,Json.Dumps(audit),states);}
 public static Dictionary<string,object?> Execute(Document doc,ReviewedPenetrationRemediation reviewed,IEnumerable<long>? selectedIds=null)
 {if(!Equals(doc,reviewed.Document)||!doc.IsValidObject||doc.IsReadOnly)throw new InvalidOperationException("The reviewed penetration document changed or is read-only.");
  // Comparing the freshly serialized audit with the reviewed one catches any geometry or host
  // change in the model, not only on tagged elements.
  if(Json.Dumps(PenetrationAuditService.Collect(doc))!=reviewed.SourceContext)throw new InvalidOperationException("Reviewed opening geometry or host context changed; review again.");
  // With no selection every reviewed element is written; any id outside the review is rejected
  // before the document is checked.
  HashSet<long> selected=selectedIds==null?new HashSet<long>(reviewed.States.Keys):new HashSet<long>(selectedIds);if(selected.Any(id=>!reviewed.States.ContainsKey(id)))throw new ArgumentException("Unreviewed penetration target.");
  var rows=reviewed.Rows.Where(row=>selected.Contains(Ids.SafeValue(row["element_id"]))).ToList();
  foreach(long id in selected){Element? element=doc.GetElement(Ids.Create(id));Parameter? parameter=element==null?null:Comments(element);if(element==null||parameter==null||State(element,parameter)!=reviewed.States[id])throw new InvalidOperationException("A reviewed penetration parameter or identity changed.");}
  // The first callback writes each new value and throws if Set returns false; the second
  // re-resolves each element, requires the reviewed unique id, the same parameter id and the new
  // text, and throws otherwise.
  if(rows.Count>0)Transactions.ExecuteChecked(doc,"Veltavex: Stamp Penetration Clearance Tags",()=>{foreach(var row in rows)if(!Comments(doc.GetElement(Ids.Create(row["element_id"])))!.Set((string)row["new_value"]!))throw new InvalidOperationException("Penetration tag was not accepted.");},()=>{foreach(var row in rows){long id=Ids.SafeValue(row["element_id"]);Element? element=doc.GetElement(Ids.Create(id));var expected=(Dictionary<string,object?>)Veltavex.Shared.Core.Json.Parse(reviewed.States[id],128)!;Parameter? parameter=element==null?null:Comments(element);if(element==null||element.UniqueId!=(string)expected["uid"]!||parameter==null||Ids.Val(parameter.Id)!=Convert.ToInt64(expected["parameter"])||parameter.AsString()!=(string)row["new_value"]!)throw new InvalidOperationException("Penetration tag retention failed.");}return true;});
  var changed=rows.Select(row=>Ids.SafeValue(row["element_id"])).ToList();
  return new(){{"updated_count",changed.Count},{"updated_ids",changed},{"stamped_count",changed.Count},{"stamped_ids",changed}};}
}
