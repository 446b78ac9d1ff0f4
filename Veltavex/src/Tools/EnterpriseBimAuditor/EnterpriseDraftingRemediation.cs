/*
 * Finds drafting problems in a Revit document and fixes them in two steps. Prepare scans one kind
 * of problem and records, for each target, the proposed old and new values plus a serialized
 * snapshot of the element. It also records a context string for the document. Execute takes that
 * review and first checks that the document, the context and every selected snapshot are still the
 * same. It then applies the change in a transaction and rebuilds the snapshots to confirm that
 * only the intended field changed. Prepare must run first, on the same Document object that is
 * later passed to Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using Veltavex.Tools.Capitalizer;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// Holds one review between Prepare and Execute: the proposed rows, a snapshot per element id,
    /// and the context string that Execute recomputes and compares.
    /// </summary>
    public sealed class ReviewedDraftingRemediation
    {
        internal Document Document { get; }
        internal string Kind { get; }
        /// <summary>
        /// Rows are kept as JSON text, so each read of Rows parses a new copy and edits to that
        /// copy never alter the stored review.
        /// </summary>
        internal string JsonRows { get; }
        /// <summary>
        /// Copied at construction, so later changes to the caller's dictionary do not reach the
        /// review; each value is the serialized State of that element.
        /// </summary>
        internal Dictionary<long,string> States { get; }
        internal string Context { get; }
        internal ReviewedDraftingRemediation(Document doc,string kind,List<Dictionary<string,object>> rows,Dictionary<long,string> states,string context)
        {
            Document=doc; Kind=kind; JsonRows=Json.Serialize(rows); States=new Dictionary<long,string>(states); Context=context;
        }
        public List<Dictionary<string,object>> Rows => ((List<object>)Json.Parse(JsonRows)).Cast<Dictionary<string,object>>().ToList();
        /// <summary>
        /// Counts distinct element ids in States, not rows.
        /// </summary>
        public int Count => States.Count;
    }
    public static class EnterpriseDraftingRemediation
    {
        /// <summary>
        /// Collects each warning's description and element ids from both its failing and additional
        /// elements. Non-positive ids are dropped, and the rest are de-duplicated and sorted so the
        /// list serializes the same way each time; for example, failing {12,7} with additional {7}
        /// gives [7,12].
        /// </summary>
        private static List<Dictionary<string,object>> WarningRecords(Document doc)
        {
            var result=new List<Dictionary<string,object>>();
            foreach(FailureMessage w in doc.GetWarnings()) try{
                result.Add(new Dictionary<string,object>{["description"]=w.GetDescriptionText(),["ids"]=w.GetFailingElements().Concat(w.GetAdditionalElements()).Select(id=>Ids.Val(id,-1L)).Where(id=>id>0).Distinct().OrderBy(id=>id).ToList()});
            } finally { w.Dispose(); }
            return result;
        }
        /// <summary>
        /// Produces the fingerprint that Execute compares against. For warning_hubs it is the whole
        /// warning list, for same_phase_demolition it is every phase's id, unique id and name, and
        /// for the other kinds it is the active view's id and unique id. Switching views between
        /// review and execution therefore blocks typography and dimension fixes.
        /// </summary>
        private static string Context(Document doc,string kind)
        {
            if(kind=="warning_hubs") return IronPythonJson.Dumps(WarningRecords(doc));
            if(kind=="same_phase_demolition") return IronPythonJson.Dumps(doc.Phases.Cast<Phase>().Select(p=>new object[]{Ids.Val(p.Id,-1L),p.UniqueId,p.Name}).ToList());
            return IronPythonJson.Dumps(new object[]{Ids.Val(doc.ActiveView.Id,-1L),doc.ActiveView.UniqueId});
        }
        /// <summary>
        /// Snapshots identity, placement and context fields of an element. Prepare uses it to store
        /// the reviewed state, and Execute uses it both to detect drift before editing and to
        /// verify the result afterwards.
        /// </summary>
        private static Dictionary<string,object> State(Element element)
        {
            var d=new Dictionary<string,object>{["uid"]=element.UniqueId,["type"]=Ids.Val(element.GetTypeId(),-1L),["owner_view"]=Ids.Val(element.OwnerViewId,-1L),["pinned"]=element.Pinned,["group"]=Ids.Val(element.GroupId,-1L),["name"]=element.Name};
            // Text notes also record plain text, unit styles and paragraphs; the typography check
            // in Execute strips these three keys because the edit is expected to change them.
            if(element is TextNote text) using(FormattedText f=text.GetFormattedText()) { FormattedNoteSnapshot snap=CapitalizerService.FormattedSnapshot(f); d["text"]=snap.Text; d["styles"]=snap.UnitStyles; d["paragraphs"]=snap.Paragraphs.Select(p=>(object)new object[]{p.Text,p.Level,p.NumberWidth}).ToList(); }
            if(element is Dimension dim)
            {
                var segs=new List<object>();
                // A dimension with no segments records its own value and override as a single
                // pair, so "segments" always holds at least one entry; each segment is disposed
                // even if reading fails.
                using(DimensionSegmentArray array=dim.Segments) if(array!=null&&array.Size>0) { foreach(DimensionSegment segment in array) try{ segs.Add(new object[]{segment.Value,segment.ValueOverride}); } finally{segment.Dispose();} } else segs.Add(new object[]{dim.Value,dim.ValueOverride});
                // References are stored in stable string form, so re-hosting the dimension changes
                // the snapshot.
                d["main_override"]=dim.ValueOverride; d["segments"]=segs; d["references"]=dim.References.Cast<Reference>().Select(r=>r.ConvertToStableRepresentation(element.Document)).ToList();
            }
            if(element.HasPhases()) { d["created_phase"]=Ids.Val(element.CreatedPhaseId,-1L); d["demolished_phase"]=Ids.Val(element.DemolishedPhaseId,-1L); }
            Parameter comment=element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // When the comments parameter is absent, its text, read-only flag and storage are null
            // and its id is -1; an element with no design option also records -1.
            d["comments"]=comment?.AsString(); d["comments_id"]=Ids.Val(comment?.Id,-1L); d["comments_readonly"]=comment?.IsReadOnly; d["comments_storage"]=comment?.StorageType.ToString(); d["design_option"]=Ids.Val(element.DesignOption?.Id,-1L);
            return d;
        }
        /// <summary>
        /// Builds the reviewed rows of one kind without changing the model: notes of the active
        /// view not in Turkish all-caps; dimensions of the active view with a value override;
        /// keystone elements of the warning graph; elements demolished in their own phase.
        /// </summary>
        public static ReviewedDraftingRemediation Prepare(Document doc,string kind)
        {
            var rows=new List<Dictionary<string,object>>(); var states=new Dictionary<long,string>();
            // Appends one row and stores that element's snapshot under its id.
            void Add(Element e,object oldValue,object newValue){ long id=Ids.Val(e.Id,-1L); rows.Add(new Dictionary<string,object>{["element_id"]=id,["name"]=e.Name,["old_value"]=oldValue,["new_value"]=newValue}); states[id]=IronPythonJson.Dumps(State(e)); }
            // With no active view, the invalid id is used as the owner-view filter instead of
            // dereferencing null.
            ElementId viewId=doc.ActiveView?.Id??ElementId.InvalidElementId;
            // Typography proposes the all-caps tr-TR mapping of each note in the active view; a
            // null text is treated as empty, and notes whose mapped text equals their current text
            // get no row.
            if(kind=="typography")
                foreach(TextNote note in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>().Where(n=>n.OwnerViewId==viewId))
                { string upper=CapitalizerService.CaseMapping(note.Text??"","all_caps","tr-TR").Item1; if(upper!=(note.Text??"")) Add(note,note.Text,upper); }
            else if(kind=="dimension_overrides")
                foreach(Dimension dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().Where(d=>d.OwnerViewId==viewId))
                {
                    // Gathers every non-blank segment override and the main override; for example,
                    // segments "EQ" and "" with no main override give the old value "EQ", and the
                    // proposed value is always empty.
                    var overrides=new List<string>();
                    using(DimensionSegmentArray array=dim.Segments) if(array!=null&&array.Size>0) foreach(DimensionSegment segment in array) try{ if(!string.IsNullOrWhiteSpace(segment.ValueOverride)) overrides.Add(segment.ValueOverride); } finally{segment.Dispose();}
                    if(!string.IsNullOrWhiteSpace(dim.ValueOverride)) overrides.Add(dim.ValueOverride);
                    if(overrides.Count>0) Add(dim,string.Join(" | ",overrides),"");
                }
            else if(kind=="warning_hubs")
                foreach(var finding in ((IEnumerable<object>)EnterpriseCollectors.AuditWarningRootcause(doc)["findings"]).Cast<Dictionary<string,object>>().Where(f=>(string)f["rule_id"]=="WARNING_KEYSTONE_ROOT_CAUSE"))
                {
                    // A finding whose element no longer exists yields a null parameter and is
                    // skipped, as is one whose comments parameter is read-only.
                    Element e=doc.GetElement(Ids.Create(finding["element_id"])); Parameter p=e?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if(p==null||p.IsReadOnly) continue;
                    // The tag is built from the fixed prefix, the finding's warning degree and a
                    // fixed suffix; AppendTag returning null means no row is proposed.
                    string tag=EnterpriseGeometryRemediation.AppendTag(p.AsString(),"WARNING-HUB:","WARNING-HUB:"+PyText.Str(finding["warning_degree"])+"_WARNINGS");
                    if(tag!=null) Add(e,p.AsString(),tag);
                }
            else if(kind=="same_phase_demolition")
                foreach(Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().Where(e=>e.HasPhases()&&Ids.Val(e.DemolishedPhaseId,-1L)>0&&e.DemolishedPhaseId==e.CreatedPhaseId))
                    Add(e,Ids.Val(e.DemolishedPhaseId,-1L),-1L);
            else throw new ArgumentException("Unsupported drafting correction: "+kind);
            // Same-phase demolition rows record the demolished phase id as the old value and -1 as
            // the new one; context is captured after scanning and stored with the rows.
            return new ReviewedDraftingRemediation(doc,kind,rows,states,Context(doc,kind));
        }
        public static Dictionary<string,object> Execute(Document doc,ReviewedDraftingRemediation reviewed,IEnumerable<long> selectedIds=null)
        {
            // The review is bound to the exact Document object it was built from.
            if(!Equals(doc,reviewed.Document)||!doc.IsValidObject||doc.IsReadOnly) throw new InvalidOperationException("The reviewed document changed or is read-only.");
            if(Context(doc,reviewed.Kind)!=reviewed.Context) throw new InvalidOperationException("Reviewed phase/warning context changed; review again.");
            // A null selection means every reviewed element; an empty selection leads to the
            // zero-count return below.
            var selected=selectedIds==null?new HashSet<long>(reviewed.States.Keys):new HashSet<long>(selectedIds);
            // Any id outside the review rejects the whole call before anything is edited.
            if(selected.Any(id=>!reviewed.States.ContainsKey(id))) throw new ArgumentException("Unreviewed drafting target.");
            var rows=reviewed.Rows.Where(r=>selected.Contains(Ids.SafeValue(r["element_id"],0L))).ToList();
            var targets=new Dictionary<long,Element>();
            foreach(long id in selected)
            {
                // Each selected element is re-snapshotted, and a missing element or any
                // difference, such as a toggled pin, aborts before any transaction opens.
                Element e=doc.GetElement(Ids.Create(id)); if(e==null||IronPythonJson.Dumps(State(e))!=reviewed.States[id]) throw new InvalidOperationException("A reviewed target changed; refresh the review.");
                targets[id]=e;
            }
            if(rows.Count==0) return new Dictionary<string,object>{["updated_count"]=0,["updated_ids"]=new List<long>()};
            // Typography runs as a transaction group around the note change. The number of notes
            // changed must equal the number of rows, or the group throws.
            if(reviewed.Kind=="typography") { Transactions.ExecuteGroup(doc,"Standardize Text Notes Uppercase",()=>{
                CapitalizerChangeResult r=CapitalizerService.ChangeNotes(doc,rows.Select(row=>targets[Ids.SafeValue(row["element_id"],0L)]).ToList(),"all_caps","tr-TR");
                if(!r.Success||r.Cancelled||r.Changed!=rows.Count) throw new InvalidOperationException("Typography operation did not retain every reviewed target.");
                foreach(Dictionary<string,object> row in rows)
                {
                    long id=Ids.SafeValue(row["element_id"],0L); TextNote note=doc.GetElement(Ids.Create(id)) as TextNote ?? throw new InvalidOperationException("Reviewed note disappeared.");
                    Dictionary<string,object> actual=State(note); Dictionary<string,object> expected=(Dictionary<string,object>)Json.Parse(reviewed.States[id]);
                    // The note must end up with exactly the reviewed new text.
                    if(PyText.Str(actual["text"])!=PyText.Str(row["new_value"])) throw new InvalidOperationException("The exact reviewed text was not retained.");
                    // Formatting keys are removed from both sides so that only identity and
                    // context fields are compared.
                    foreach(string key in new[]{"text","styles","paragraphs"}) {actual.Remove(key);expected.Remove(key);}
                    if(IronPythonJson.Dumps(actual)!=IronPythonJson.Dumps(expected)) throw new InvalidOperationException("Reviewed note identity or context changed.");
                }
            }); return new Dictionary<string,object>{["updated_count"]=rows.Count,["updated_ids"]=rows.Select(r=>Ids.SafeValue(r["element_id"],0L)).ToList()}; }
            // Only the three non-typography kinds reach this point, because Prepare rejects any
            // other kind and typography returns above.
            string txn = reviewed.Kind=="dimension_overrides" ? "Veltavex: Clear Fake Dimension Overrides" : reviewed.Kind=="warning_hubs" ? "Stamp Warning Root-Cause Hub Tags" : "Veltavex: Clear Same-Phase Demolition Errors";
            // The first delegate edits the targets, and the second re-reads them afterwards and
            // must return true.
            Transactions.ExecuteChecked(doc,txn,()=>{
                foreach(Dictionary<string,object> row in rows)
                {
                    // Targets come from the pre-check, so each is the element whose snapshot was
                    // confirmed.
                    Element e=targets[Ids.SafeValue(row["element_id"],0L)];
                    if(reviewed.Kind=="same_phase_demolition") e.DemolishedPhaseId=ElementId.InvalidElementId;
                    else if(reviewed.Kind=="warning_hubs") { Parameter p=e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if(p==null||p.IsReadOnly||!p.Set((string)row["new_value"])) throw new InvalidOperationException("Warning hub tag was not stored."); }
                    else { Dimension d=(Dimension)e; using(DimensionSegmentArray segments=d.Segments) { if(segments!=null&&segments.Size>0) foreach(DimensionSegment segment in segments) try{if(!string.IsNullOrWhiteSpace(segment.ValueOverride)) segment.ValueOverride="";}finally{segment.Dispose();} if(!string.IsNullOrWhiteSpace(d.ValueOverride)) d.ValueOverride=""; } }
                }
            }, ()=>{
                foreach(Dictionary<string,object> row in rows)
                {
                    long id=Ids.SafeValue(row["element_id"],0L);
                    Element e=doc.GetElement(Ids.Create(id));
                    // Parsed fresh for each row so the expected state can be edited without
                    // touching the stored review.
                    var saved=(Dictionary<string,object>)Json.Parse(reviewed.States[id]);
                    if(e==null||e.UniqueId!=(string)saved["uid"]) throw new InvalidOperationException("Updated target identity changed.");
                    // The expected state is the saved snapshot with only the intended field
                    // changed; every other key must match exactly.
                    Dictionary<string,object> actual=State(e); Dictionary<string,object> expectedState=saved;
                    // The expected demolished phase is -1, matching how State records a cleared
                    // phase, which the check below confirms.
                    if(reviewed.Kind=="same_phase_demolition") expectedState["demolished_phase"]=-1L;
                    else if(reviewed.Kind=="warning_hubs") expectedState["comments"] = row["new_value"];
                    else { foreach(List<object> s in (List<object>)expectedState["segments"]) if(!string.IsNullOrWhiteSpace(s[1] as string)) s[1]=""; if(!string.IsNullOrWhiteSpace(expectedState["main_override"] as string)) expectedState["main_override"]=""; }
                    // Comparing serialized forms catches changes to any key, including references,
                    // pin state and comments.
                    if(IronPythonJson.Dumps(expectedState)!=IronPythonJson.Dumps(actual)) throw new InvalidOperationException("A reviewed drafting value or unrelated context changed during correction.");
                    if(reviewed.Kind=="same_phase_demolition"&&Ids.Val(e.DemolishedPhaseId,-1L)!=-1L) throw new InvalidOperationException("Demolition phase change was not retained.");
                    if(reviewed.Kind=="warning_hubs"&&e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()!=(string)row["new_value"]) throw new InvalidOperationException("Warning hub tag retention failed.");
                    // A last check that no segment override is left non-blank after clearing.
                    if(reviewed.Kind=="dimension_overrides"&&((List<object>)State(e)["segments"]).Cast<object[]>().Any(v=>!string.IsNullOrWhiteSpace(v[1] as string))) throw new InvalidOperationException("Dimension override retention check failed.");
                }
                return true;
            });
            // Reports the rows applied, with ids in review order.
            return new Dictionary<string,object>{["updated_count"]=rows.Count,["updated_ids"]=rows.Select(r=>Ids.SafeValue(r["element_id"],0L)).ToList()};
        }
    }
}
