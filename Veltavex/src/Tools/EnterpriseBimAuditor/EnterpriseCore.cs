/*
 * Runs a two-step correction on a Revit document: reviewed proposals first, changes afterwards.
 * Prepare runs an engine-specific audit and turns it into rows of old and new values, which are
 * renames, viewport moves, or blank-mark backfills. For each target it records a JSON snapshot,
 * plus a source context string that fingerprints the audit inputs. ReviewedCoreRemediation carries
 * all of this to Execute. Execute rebuilds the context and the snapshots and refuses to run if
 * either differs. It then applies the selected rows inside Transactions.ExecuteChecked with a
 * check delegate, which confirms that only the intended property changed and that it kept its new
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.EnterpriseBimAuditor {
    /// <summary>
    /// Holds a reviewed plan. Rows are kept as a JSON string, and each read of Rows parses that
    /// string again rather than handing out the list given to the constructor.
    /// </summary>
    public sealed class ReviewedCoreRemediation {
        internal Document Document { get; }
        public string EngineId { get; }
        internal string JsonRows { get; }
        internal Dictionary<long, string> States { get; }
        internal string SourceContext { get; }
        internal ReviewedCoreRemediation(Document doc, string engine, List<Dictionary<string, object>> rows, Dictionary<long, string> states, string sourceContext) {
            Document = doc; EngineId = engine; JsonRows = Json.Serialize(rows);
            // The states are copied into a new dictionary, so later edits to the caller's
            // dictionary do not alter the reviewed snapshots.
            States = new Dictionary<long, string>(states); SourceContext = sourceContext;
        }
        public List<Dictionary<string, object>> Rows => ((List<object>)Json.Parse(JsonRows)).Cast<Dictionary<string, object>>().ToList();
        /// <summary>
        /// Count is the number of distinct element ids; a row repeated for the same id is counted
        /// once.
        /// </summary>
        public int Count => States.Count;
    }

    public static class EnterpriseCoreRemediation {
        /// <summary>
        /// Turns any non-string enumerable into a list. Null, strings and scalars become an empty
        /// list.
        /// </summary>
        private static List<object> List(object value) { return value is IEnumerable e && !(value is string) ? e.Cast<object>().ToList() : new List<object>(); }
        /// <summary>
        /// Only these two engines run an audit. The other engines get an empty dictionary, so their
        /// source context is always "{}".
        /// </summary>
        private static Dictionary<string, object> Audit(Document doc, string engine) {
            if (engine == "template_compliance") return EnterpriseCollectors.AuditNaming(doc);
            if (engine == "sheet_viewport_audit") return ExecutiveAuditService.AuditSheetsAndViewports(doc).ToDictionary(kv => kv.Key, kv => kv.Value);
            return new Dictionary<string, object>();
        }
        /// <summary>
        /// Builds the fingerprint that Execute compares by string equality. For renames it is the
        /// serialized rename proposals. For viewports it is the reference center and sheet id, the
        /// sheet's UniqueId, and every viewport on that sheet in id order with its box center.
        /// </summary>
        private static string SourceContext(Document doc, string engine, Dictionary<string, object> audit) {
            if (engine == "template_compliance")
                return IronPythonJson.Dumps(audit.TryGetValue("rename_proposals", out object value) ? value : null);
            if (engine != "sheet_viewport_audit")
                return "{}";
            audit.TryGetValue("reference_center_ft", out object center);
            audit.TryGetValue("reference_sheet_id", out object sheetId);
            // A missing or unreadable sheet id becomes 0, which skips viewport collection and
            // gives a null sheet uid.
            long referenceSheetId = Ids.SafeValue(sheetId, 0);
            var viewports = new List<Dictionary<string, object>>();
            if (referenceSheetId > 0)
                using (var collector = new FilteredElementCollector(doc))
                foreach (Autodesk.Revit.DB.Viewport viewport in collector.OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>().Where(v => Ids.Val(v.SheetId) == referenceSheetId).OrderBy(v => Ids.Val(v.Id))) {
                    XYZ c = viewport.GetBoxCenter();
                    viewports.Add(new Dictionary<string, object> { ["id"] = Ids.Val(viewport.Id), ["uid"] = viewport.UniqueId, ["view_id"] = Ids.Val(viewport.ViewId), ["center"] = new[] { c.X, c.Y, c.Z } });
                }
            return IronPythonJson.Dumps(new Dictionary<string, object> { ["reference_center"] = center, ["reference_sheet_id"] = sheetId, ["reference_sheet_uid"] = referenceSheetId > 0 ? doc.GetElement(Ids.Create(referenceSheetId))?.UniqueId : null, ["reference_viewports"] = viewports });
        }
        /// <summary>
        /// Captures identity, pinning, group, design option, owner view and the full state of the
        /// Mark parameter. Viewports also get their center, sheet and view. Any difference in these
        /// fields makes Execute reject the target.
        /// </summary>
        private static string Snapshot(Element element) {
            var result = new Dictionary<string, object> {
                ["uid"] = element.UniqueId, ["name"] = element.Name, ["type"] = Ids.Val(element.GetTypeId()), ["pinned"] = element.Pinned,
                ["group"] = Ids.Val(element.GroupId), ["mark"] = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(), ["mark_id"] = Ids.Val(element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Id),
                ["mark_readonly"] = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.IsReadOnly, ["mark_storage"] = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.StorageType.ToString(),
                ["design_option"] = Ids.Val(element.DesignOption?.Id), ["owner_view"] = Ids.Val(element.OwnerViewId)
            };
            if (element is Autodesk.Revit.DB.Viewport viewport) {
                XYZ c = viewport.GetBoxCenter(); result["center"] = new[] { c.X, c.Y, c.Z }; result["sheet_id"] = Ids.Val(viewport.SheetId); result["view_id"] = Ids.Val(viewport.ViewId);
            }
            return IronPythonJson.Dumps(result);
        }

        /// <summary>
        /// Builds the plan for one engine id and throws ArgumentException for an unknown id. A
        /// rename target or viewport that no longer exists throws instead of being skipped.
        /// </summary>
        public static ReviewedCoreRemediation Prepare(Document doc, string engineId) {
            var rows = new List<Dictionary<string, object>>(); var states = new Dictionary<long, string>();
            // A repeated element adds a second row but overwrites the single snapshot for that id.
            void Add(Element element, object before, object after) { long id = Ids.Val(element.Id); rows.Add(new Dictionary<string, object> { ["element_id"] = id, ["name"] = element.Name, ["old_value"] = before, ["new_value"] = after }); states[id] = Snapshot(element); }
            var audit = Audit(doc, engineId);
            if (engineId == "template_compliance") {
                if (audit.TryGetValue("rename_proposals", out object values)) foreach (var row in List(values).OfType<IDictionary<string, object>>()) {
                    // The proposed name is trimmed, and a name that is blank after trimming is
                    // dropped without a row.
                    if (row.TryGetValue("element_id", out object idValue) && idValue != null && row.TryGetValue("proposed_name", out object name) && PyText.Truthy(name)) { var e = doc.GetElement(Ids.Create(idValue)) ?? throw new InvalidOperationException("A rename target disappeared."); string n = PyText.Str(name).Trim(); if (n.Length > 0) Add(e, e.Name, n); }
                }
            } else if (engineId == "sheet_viewport_audit") {
                // The center needs at least X and Y. Each viewport keeps its own Z. For example, a
                // reference of (1.5, 2.0) moves a viewport at (3, 4, 0) to (1.5, 2.0, 0).
                var center = audit.TryGetValue("reference_center_ft", out object c) ? List(c) : new List<object>();
                if (center.Count >= 2 && audit.TryGetValue("remediable_viewport_ids", out object ids)) {
                    double x = Convert.ToDouble(center[0]), y = Convert.ToDouble(center[1]);
                    // A NaN or infinite coordinate stops the whole plan before any row is added.
                    if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) throw new InvalidOperationException("Invalid viewport reference center.");
                    foreach (object id in List(ids)) { Autodesk.Revit.DB.Viewport viewport = doc.GetElement(Ids.Create(id)) as Autodesk.Revit.DB.Viewport ?? throw new InvalidOperationException("A viewport target disappeared."); XYZ current = viewport.GetBoxCenter(); Add(viewport, new[] { current.X, current.Y, current.Z }, new[] { x, y, current.Z }); }
                }
            } else if (engineId == "wall_coordination_audit" || engineId == "wall_elevation_planner" || engineId == "parameter_matrix_audit") {
                // Each rule pairs a mark prefix with a category. The parameter matrix engine
                // covers walls, doors and windows, and the wall engines cover walls only, with
                // W-ELEV or W as the prefix.
                foreach (var rule in engineId == "parameter_matrix_audit" ? new[] { ("W", BuiltInCategory.OST_Walls), ("D", BuiltInCategory.OST_Doors), ("WIN", BuiltInCategory.OST_Windows) } : new[] { (engineId == "wall_elevation_planner" ? "W-ELEV" : "W", BuiltInCategory.OST_Walls) })
                using (var collector = new FilteredElementCollector(doc))
                foreach (Element element in collector.OfCategory(rule.Item2).WhereElementIsNotElementType()) {
                    var mark = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    // Only editable, blank marks are filled, with prefix-elementId; wall 12345
                    // gets "W-12345". The old value is the blank string or null.
                    if (mark != null && !mark.IsReadOnly && string.IsNullOrWhiteSpace(mark.AsString())) Add(element, mark.AsString(), rule.Item1 + "-" + Ids.Val(element.Id));
                } } else throw new ArgumentException("Unknown core remediation engine: " + engineId);
            return new ReviewedCoreRemediation(doc, engineId, rows, states, SourceContext(doc, engineId, audit));
        }

        /// <summary>
        /// Selected ids default to every reviewed id. All guards run before any change is made.
        /// </summary>
        public static Dictionary<string, object> Execute(Document doc, ReviewedCoreRemediation reviewed, IEnumerable<long> selectedIds = null) {
            // The same document must still be open and writable.
            if (!Equals(doc, reviewed.Document) || !doc.IsValidObject || doc.IsReadOnly) throw new InvalidOperationException("Reviewed document changed or is read-only.");
            // The audit is re-run, so a change in the proposals or the reference sheet since
            // Prepare invalidates the whole plan.
            if (SourceContext(doc, reviewed.EngineId, Audit(doc, reviewed.EngineId)) != reviewed.SourceContext)
                throw new InvalidOperationException("Naming or viewport reference context changed. Refresh and review again.");
            var selected = selectedIds == null ? new HashSet<long>(reviewed.States.Keys) : new HashSet<long>(selectedIds);
            // Any id outside the reviewed set rejects the call rather than being ignored.
            if (selected.Any(id => !reviewed.States.ContainsKey(id))) throw new ArgumentException("Unreviewed core remediation target.");
            var rows = reviewed.Rows.Where(row => selected.Contains(Ids.SafeValue(row["element_id"]))).ToList();
            // Every selected target is re-snapshotted first, so a single drifted element stops all
            // changes.
            foreach (long id in selected) {
                var e = doc.GetElement(Ids.Create(id));
                if (e == null || Snapshot(e) != reviewed.States[id]) throw new InvalidOperationException("Reviewed target changed. Refresh and review again.");
            }
            // An empty selection returns a zero count without opening a transaction.
            if (rows.Count == 0) return new Dictionary<string, object> { ["updated_count"] = 0, ["updated_ids"] = new List<long>() };
            // The last fallback name covers wall_coordination_audit.
            string txName = reviewed.EngineId == "template_compliance" ? "Auto-Rename Non-Compliant Elements" :
                reviewed.EngineId == "sheet_viewport_audit" ? "Align Sheet Viewports to Reference Center" :
                reviewed.EngineId == "wall_elevation_planner" ? "Veltavex: Backfill Wall Elevation Marks" :
                reviewed.EngineId == "parameter_matrix_audit" ? "Veltavex - Backfill LOIN Element Marks" : "Veltavex - Backfill Missing Wall Marks";
            // The first delegate applies the rows. Renames set Name, viewports get SetBoxCenter
            // with the stored triple, and marks must be writable and accept Set, or the delegate
            // throws.
            Veltavex.Shared.Revit.Transactions.ExecuteChecked(doc, txName, () => {
                foreach (var row in rows) {
                    var element = doc.GetElement(Ids.Create(row["element_id"])) ?? throw new InvalidOperationException("Reviewed target disappeared before mutation.");
                    if (reviewed.EngineId == "template_compliance") element.Name = (string)row["new_value"];
                    else if (reviewed.EngineId == "sheet_viewport_audit") { var center = List(row["new_value"]).Select(Convert.ToDouble).ToArray(); ((Autodesk.Revit.DB.Viewport)element).SetBoxCenter(new XYZ(center[0], center[1], center[2])); }
                    else { var p = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); if (p == null || p.IsReadOnly || !p.Set((string)row["new_value"])) throw new InvalidOperationException("Mark change was not accepted."); }
                }
            }, () => {
                // The second delegate is the check passed to ExecuteChecked. It patches the
                // reviewed snapshot with the intended change and compares it to a fresh snapshot.
                foreach (var row in rows) {
                    long id = Ids.SafeValue(row["element_id"]); var element = doc.GetElement(Ids.Create(id));
                    var expected = (Dictionary<string, object>)Json.Parse(reviewed.States[id]);
                    // The UniqueId must match, so a reused element id is rejected.
                    if (element == null || (string)element.UniqueId != ((string)expected["uid"])) throw new InvalidOperationException("Updated target identity changed.");
                    var actual = (Dictionary<string, object>)Json.Parse(Snapshot(element));
                    // The center is dropped from both sides for viewports because it is the one
                    // field meant to change.
                    if (reviewed.EngineId == "template_compliance") expected["name"] = row["new_value"];
                    else if (reviewed.EngineId == "sheet_viewport_audit") { expected.Remove("center"); actual.Remove("center"); }
                    else expected["mark"] = row["new_value"];
                    // Both dictionaries are serialized the same way and compared as strings, so
                    // any other changed field fails the check.
                    if (IronPythonJson.Dumps(expected) != IronPythonJson.Dumps(actual)) throw new InvalidOperationException("An unrelated target or parameter state changed during the correction.");
                    // Each change must have stuck. Viewport centers may differ from the stored
                    // value by at most 0.0001 on each axis.
                    if (reviewed.EngineId == "template_compliance") { if (element.Name != (string)row["new_value"]) throw new InvalidOperationException("Rename retention check failed."); }
                    else if (reviewed.EngineId == "sheet_viewport_audit") { var expectedCenter = List(row["new_value"]).Select(Convert.ToDouble).ToArray(); XYZ c = ((Autodesk.Revit.DB.Viewport)element).GetBoxCenter(); if (Math.Abs(c.X - expectedCenter[0]) > 0.0001 || Math.Abs(c.Y - expectedCenter[1]) > 0.0001 || Math.Abs(c.Z - expectedCenter[2]) > 0.0001) throw new InvalidOperationException("Viewport alignment retention failed."); }
                    else if (element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() != (string)row["new_value"]) throw new InvalidOperationException("Mark retention check failed.");
                }
                return true;
            });
            // updated_ids follows row order and repeats an id if its row was duplicated.
            return new Dictionary<string, object> { ["updated_count"] = rows.Count, ["updated_ids"] = rows.Select(row => Ids.SafeValue(row["element_id"])).ToList() };
        }
    }
}
