/*
 * Plans and applies a fixed set of metadata corrections to a Revit document in two phases. Prepare
 * gathers elements of the classes tied to one engine id. For each element that needs a correction
 * it builds a row of proposed changes and stores a serialized snapshot of the element's identity
 * and current values. Execute rebuilds each chosen snapshot and refuses to run if any differs from
 * the reviewed one, predicts the snapshot after the change, applies all rows in one named
 * transaction, then compares each element against its prediction. State builds the snapshots in
 * every phase, so they can be compared as serialized strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using RevitParameter = Autodesk.Revit.DB.Parameter;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterpriseDeliveryRemediation
    {
        /// <summary>
        /// Maps each supported engine id to the transaction name used when applying it. Its keys
        /// are the only engine ids Prepare accepts, and the ordinal comparer means ids must match
        /// case exactly.
        /// </summary>
        private static readonly Dictionary<string, string> TransactionsByEngine = new(StringComparer.Ordinal)
        {
            ["workset_governance_audit"] = "Veltavex: Stamp Workset Governance Tags",
            ["family_performance_audit"] = "Veltavex: Stamp In-Place Family Performance Tags",
            ["schedule_governance_audit"] = "Veltavex: Enable Schedule Grand Totals",
            ["cad_import_dwg_hygiene_audit"] = "Veltavex: Pin CAD Instances",
            ["design_option_governance_audit"] = "Veltavex: Reset Secondary Design Option View Locks",
            ["revision_cloud_issuance_audit"] = "Veltavex: Backfill Revision Cloud Comments",
            ["transmittal_readiness_audit"] = "Veltavex - Backfill Sheet Transmittal Metadata"
        };

        /// <summary>
        /// Copies the keys into a new read-only list on every access.
        /// </summary>
        public static IReadOnlyCollection<string> EngineIds => TransactionsByEngine.Keys.ToList().AsReadOnly();

        /// <summary>
        /// Returns the fallback, null by default, when the key is absent. State uses it for
        /// parameter_id, which pinned and grand_totals changes never carry.
        /// </summary>
        static object G(IDictionary<string, object> row, string key, object fallback = null)
        { return row.TryGetValue(key, out var value) ? value : fallback; }

        /// <summary>
        /// Assumes the row came from Prepare; a missing "changes" entry or an item that is not a
        /// string-keyed dictionary throws.
        /// </summary>
        static List<Dictionary<string, object>> Changes(Dictionary<string, object> row)
        { return ((IEnumerable<object>)row["changes"]).Cast<Dictionary<string, object>>().ToList(); }

        /// <summary>
        /// Returns null, meaning no change, when the comments already hold any ISO19650-WS: tag, so
        /// re-running neither stacks tags nor replaces a different workset tag. Otherwise it
        /// appends and trims separators: null comments with "ISO19650-WS:RVT_Links" give " |
        /// ISO19650-WS:RVT_Links", trimmed to "ISO19650-WS:RVT_Links", while "Note" gives "Note |
        /// ISO19650-WS:RVT_Links".
        /// </summary>
        public static string AppendWorksetTag(string comments, string tag)
        {
            var current = (comments ?? "").Trim();
            return current.Contains("ISO19650-WS:") ? null : (current + " | " + tag).Trim(' ', '|');
        }

        /// <summary>
        /// Follows the same pattern as AppendWorksetTag. Because the check uses the shorter marker,
        /// any comment already containing "BEP-PERF:IN_PLACE" counts as tagged.
        /// </summary>
        public static string AppendFamilyWarning(string comments)
        {
            var current = (comments ?? "").Trim();
            const string marker = "BEP-PERF:IN_PLACE";
            return current.Contains(marker)
                ? null
                : (current + " | BEP-PERF:IN_PLACE_CONVERT_TO_LOADABLE").Trim(' ', '|');
        }

        /// <summary>
        /// Returns null when no parameter has the name, and throws when several do, so an edit
        /// never lands on an arbitrary one of several duplicates.
        /// </summary>
        static RevitParameter NamedParameter(Element element, string name)
        {
            var matching = element.GetParameters(name).ToList();
            if (matching.Count > 1)
                throw new InvalidOperationException($"Ambiguous '{name}' parameters on element {element.Id.Value()}; resolve the duplicate before reviewing this correction.");
            return matching.SingleOrDefault();
        }

        /// <summary>
        /// Finds the changed parameter again, by built-in id when the change has "bip" and by name
        /// otherwise. It then requires the parameter's id to equal the recorded parameter_id, so a
        /// different parameter reusing the name is never read or written.
        /// </summary>
        static RevitParameter ResolveParameter(Element element, Dictionary<string, object> change)
        {
            var parameter = change.ContainsKey("bip")
                ? element.get_Parameter((BuiltInParameter)Convert.ToInt32(change["bip"], CultureInfo.InvariantCulture))
                : NamedParameter(element, (string)change["parameter_name"]);
            if (parameter == null || parameter.Id.Val(-1) != Convert.ToInt64(change["parameter_id"], CultureInfo.InvariantCulture))
                throw new InvalidOperationException("A reviewed parameter changed identity or is missing.");
            return parameter;
        }

        /// <summary>
        /// Reads the current value a change targets: the pin flag, the schedule's grand-total flag,
        /// or the parameter's string or element id number. A parameter whose storage is now neither
        /// string nor ElementId throws.
        /// </summary>
        static object ReadValue(Element element, Dictionary<string, object> change)
        {
            var kind = (string)change["kind"];
            if (kind == "pinned") return element.Pinned;
            if (kind == "grand_totals")
            { using var definition = ((ViewSchedule)element).Definition; return definition.ShowGrandTotal; }
            var parameter = ResolveParameter(element, change);
            if (parameter.StorageType != StorageType.String && parameter.StorageType != StorageType.ElementId)
                throw new InvalidOperationException("A reviewed parameter changed storage type.");
            return parameter.StorageType == StorageType.String ? (object)parameter.AsString() : parameter.AsElementId().Val(-1);
        }

        /// <summary>
        /// Builds the snapshot compared at review, before applying and after applying. It holds
        /// identity fields (unique id, name, type, group, design option, owner view, class), the
        /// pin state, class-specific flags, and one entry per change with its current value, in the
        /// same order as the row's changes. Any drift in these fields between Prepare and Execute
        /// makes the serialized strings differ.
        /// </summary>
        static Dictionary<string, object> State(Element element, Dictionary<string, object> row, string engine)
        {
            var data = new Dictionary<string, object>
            {
                ["uid"] = element.UniqueId, ["name"] = element.Name,
                ["type_id"] = element.GetTypeId().Val(-1), ["group_id"] = element.GroupId.Val(-1),
                ["design_option_id"] = (element.DesignOption?.Id).Val(-1),
                ["pinned"] = element.Pinned, ["owner_view_id"] = element.OwnerViewId.Val(-1),
                ["class"] = element.GetType().FullName
            };
            // Symbol and family unique ids expose a swapped type or family; null symbols record
            // nulls and is_in_place false.
            if (element is FamilyInstance instance)
            {
                data["symbol_uid"] = instance.Symbol?.UniqueId;
                data["family_uid"] = instance.Symbol?.Family?.UniqueId;
                data["is_in_place"] = instance.Symbol?.Family?.IsInPlace ?? false;
            }
            // ViewSchedule is itself a View, so this branch comes first and the else-if serves all
            // other views.
            if (element is ViewSchedule schedule)
            {
                data["is_template"] = schedule.IsTemplate;
                data["is_revision"] = schedule.IsTitleblockRevisionSchedule;
                data["is_internal"] = schedule.IsInternalKeynoteSchedule;
            }
            else if (element is View view)
                data["is_template"] = view.IsTemplate;
            if (element is ViewSheet sheet)
                data["is_placeholder"] = sheet.IsPlaceholder;
            if (element is ImportInstance importInstance)
            {
                data["is_linked"] = importInstance.IsLinked;
                data["view_specific"] = importInstance.ViewSpecific;
            }
            // The revision's unique id and Issued flag let issuing or reassigning the revision
            // between review and apply fail the comparison.
            if (element is RevisionCloud cloud)
            {
                data["revision_id"] = cloud.RevisionId.Val(-1);
                var revision = element.Document.GetElement(cloud.RevisionId) as Revision;
                data["revision_uid"] = revision?.UniqueId; data["revision_issued"] = revision?.Issued;
            }
            // Design option rows hold exactly one change, and Single throws otherwise. Its
            // old_value is the option locked on the view, and recording that option's unique id
            // and primary flag catches an option that was replaced or made primary. Because
            // old_value never changes, the expected post-apply snapshot still describes the same
            // option.
            if (engine == "design_option_governance_audit")
            {
                var optionParameter = Changes(row).Single();
                var optionId = Ids.Create(Convert.ToInt64((object)optionParameter["old_value"], CultureInfo.InvariantCulture));
                var option = element.Document.GetElement(optionId) as DesignOption;
                data["reviewed_option_uid"] = option?.UniqueId; data["reviewed_option_primary"] = option?.IsPrimary;
            }
            var values = new List<Dictionary<string, object>>();
            foreach (var change in Changes(row))
            {
                var kind = (string)change["kind"];
                // Pin and grand-total changes have no parameter, so their storage_type and
                // read_only entries stay null.
                RevitParameter parameter = kind == "pinned" || kind == "grand_totals" ? null : ResolveParameter(element, change);
                values.Add(new Dictionary<string, object>
                {
                    ["kind"] = change["kind"],
                    ["parameter_id"] = G(change, "parameter_id"),
                    ["storage_type"] = parameter?.StorageType.ToString(),
                    ["read_only"] = parameter == null ? (bool?)null : parameter.IsReadOnly,
                    ["value"] = ReadValue(element, change)
                });
            }
            data["values"] = values;
            return data;
        }

        /// <summary>
        /// Records a text change only when the parameter exists, is writable, and propose returns a
        /// non-null value that differs from the old one. Missing or read-only parameters are
        /// skipped silently, but a non-text parameter throws. The built-in id takes priority over
        /// the name, and when no name is given the definition's name is recorded.
        /// </summary>
        static void AddText(List<Dictionary<string, object>> changes, Element element,
                            string name, BuiltInParameter? bip, Func<string,string> propose)
        {
            var parameter = bip.HasValue ? element.get_Parameter(bip.Value) : NamedParameter(element, name);
            if (parameter == null || parameter.IsReadOnly) return;
            if (parameter.StorageType != StorageType.String)
                throw new InvalidOperationException("The source correction requires a text parameter: " + (name ?? bip.ToString()));
            var old = parameter.AsString();
            var value = propose(old);
            if (value == null || value == old) return;
            var change = new Dictionary<string, object>
            {
                ["kind"] = "text", ["parameter_id"] = parameter.Id.Val(-1),
                ["parameter_name"] = name ?? parameter.Definition.Name, ["old_value"] = old, ["new_value"] = value
            };
            // Storing the built-in id as an int makes ResolveParameter find the parameter again by
            // id rather than by name.
            if (bip.HasValue) change["bip"] = (int)bip.Value;
            changes.Add(change);
        }

        /// <summary>
        /// Gathers instances, not types, of each class in turn, disposing each collector after use.
        /// </summary>
        static IEnumerable<Element> Collect(Document doc, params Type[] types)
        {
            var values = new List<Element>();
            foreach (var type in types)
                using (var collector = new FilteredElementCollector(doc))
                    values.AddRange(collector.OfClass(type).WhereElementIsNotElementType().ToElements());
            return values;
        }

        /// <summary>
        /// Validates the document and engine id, then scans the engine's classes and proposes
        /// changes per element. Elements with no change get neither a row nor a snapshot. The
        /// defaults fill blank sheet drawn-by and checked-by fields; a null default produces no
        /// change.
        /// </summary>
        public static ReviewedDeliveryRemediation Prepare(Document doc, string engineId,
            string defaultDrawnBy = "BIM Team", string defaultCheckedBy = "QA Lead")
        {
            if (doc == null || !doc.IsValidObject || doc.IsReadOnly) throw new InvalidOperationException("An editable source document is required.");
            if (!TransactionsByEngine.ContainsKey(engineId)) throw new ArgumentException("Unsupported delivery correction: " + engineId);
            // Any id not matched above falls to ViewSheet; after the check at 173 that can only be
            // transmittal_readiness_audit.
            var classes = engineId == "workset_governance_audit"
                ? new[] { typeof(Grid), typeof(Level), typeof(RevitLinkInstance) }
                : engineId == "family_performance_audit" ? new[] { typeof(FamilyInstance) }
                : engineId == "schedule_governance_audit" ? new[] { typeof(ViewSchedule) }
                : engineId == "cad_import_dwg_hygiene_audit" ? new[] { typeof(ImportInstance) }
                : engineId == "design_option_governance_audit" ? new[] { typeof(View) }
                : engineId == "revision_cloud_issuance_audit" ? new[] { typeof(RevisionCloud) }
                : new[] { typeof(ViewSheet) };
            var rows = new List<Dictionary<string, object>>();
            var states = new Dictionary<long, string>();
            // Only for the CAD engine, pin candidates are the shared CAD audit's unpinned_cad_ids,
            // converted with Ids.Value so they compare with element ids; for other engines the set
            // is null.
            var cadPinnable = engineId == "cad_import_dwg_hygiene_audit"
                ? new HashSet<long>(((System.Collections.IEnumerable)EnterpriseCollectors.AuditCadImports(doc)["unpinned_cad_ids"])
                    .Cast<object>().Select(Ids.Value))
                : null;
            foreach (var element in Collect(doc, classes))
            {
                var id = element.Id.Value();
                var changes = new List<Dictionary<string, object>>();
                if (engineId == "workset_governance_audit")
                    AddText(changes, element, "Comments", null, current => AppendWorksetTag(current,
                        element is RevitLinkInstance ? "ISO19650-WS:RVT_Links" : "ISO19650-WS:Shared_Levels_and_Grids"));
                else if (engineId == "family_performance_audit")
                {
                    var symbol = ((FamilyInstance)element).Symbol;
                    // The != true test treats a null family as not in-place, so only in-place
                    // family instances are tagged.
                    if (symbol == null || symbol.Family?.IsInPlace != true) continue;
                    AddText(changes, element, "Comments", null, AppendFamilyWarning);
                }
                else if (engineId == "schedule_governance_audit")
                {
                    var schedule = (ViewSchedule)element;
                    // Template, title-block revision and internal keynote schedules are skipped.
                    // Other schedules with grand totals off get a change that carries no parameter
                    // id.
                    if (schedule.IsTemplate || schedule.IsTitleblockRevisionSchedule || schedule.IsInternalKeynoteSchedule) continue;
                    using (var definition = schedule.Definition)
                        if (definition != null && !definition.ShowGrandTotal)
                            changes.Add(new Dictionary<string, object> { ["kind"] = "grand_totals", ["old_value"] = false, ["new_value"] = true });
                }
                else if (engineId == "cad_import_dwg_hygiene_audit")
                {
                    // Pins only imports that the CAD audit listed and that are still unpinned at
                    // this point.
                    if (cadPinnable.Contains(id) && !element.Pinned)
                        changes.Add(new Dictionary<string, object> { ["kind"] = "pinned", ["old_value"] = false, ["new_value"] = true });
                }
                else if (engineId == "design_option_governance_audit")
                {
                    // Template views are skipped. Views whose option id is positive and points at
                    // a non-primary DesignOption get a change whose new value is -1; Execute
                    // applies it as InvalidElementId.
                    if (((View)element).IsTemplate) continue;
                    var parameter = element.get_Parameter(BuiltInParameter.VIEW_DESIGN_OPTION_ID);
                    if (parameter == null || parameter.IsReadOnly || !parameter.HasValue) continue;
                    if (parameter.StorageType != StorageType.ElementId) throw new InvalidOperationException("View option lock is not an ElementId parameter.");
                    var oldValue = Ids.SafeValue(parameter.AsElementId(), 0);
                    if (oldValue <= 0) continue;
                    var option = doc.GetElement(Ids.Create(oldValue)) as DesignOption;
                    if (option == null || option.IsPrimary) continue;
                    changes.Add(new Dictionary<string, object> {
                        ["kind"] = "element_id", ["bip"] = (int)BuiltInParameter.VIEW_DESIGN_OPTION_ID,
                        ["parameter_id"] = parameter.Id.Val(-1), ["parameter_name"] = parameter.Definition.Name,
                        ["old_value"] = oldValue, ["new_value"] = -1L
                    });
                }
                else if (engineId == "revision_cloud_issuance_audit")
                {
                    // Only blank fields are filled: Comments gets a fixed verified marker, and
                    // Mark gets "REV-" plus the element id, so element 12345 gets "REV-12345".
                    AddText(changes, element, "Comments", null,
                        current => string.IsNullOrWhiteSpace(current) ? "ISO19650-REV-DELTA:VERIFIED" : null);
                    AddText(changes, element, "Mark", null,
                        current => string.IsNullOrWhiteSpace(current) ? "REV-" + id.ToString(CultureInfo.InvariantCulture) : null);
                }
                else if (engineId == "transmittal_readiness_audit")
                {
                    // Placeholder sheets are skipped; blank drawn-by and checked-by fields take
                    // the defaults.
                    if (((ViewSheet)element).IsPlaceholder) continue;
                    AddText(changes, element, null, BuiltInParameter.SHEET_DRAWN_BY,
                        current => string.IsNullOrWhiteSpace(current) ? defaultDrawnBy : null);
                    AddText(changes, element, null, BuiltInParameter.SHEET_CHECKED_BY,
                        current => string.IsNullOrWhiteSpace(current) ? defaultCheckedBy : null);
                }
                if (changes.Count == 0) continue;
                var row = new Dictionary<string, object>
                {
                    ["element_id"] = id, ["unique_id"] = element.UniqueId, ["name"] = element.Name,
                    ["engine_id"] = engineId, ["changes"] = changes
                };
                rows.Add(row);
                // The snapshot is taken after the row exists because State reads the row's
                // changes. The keys of states define which ids Execute may select.
                states[id] = Json.Serialize(State(element, row, engineId));
            }
            return new ReviewedDeliveryRemediation(doc, engineId, rows, states);
        }

        /// <summary>
        /// Applies a review to the same document object. A null selection means every reviewed row;
        /// any id outside the review throws before anything runs. The result lists the changed ids
        /// under keys that depend on the engine.
        /// </summary>
        public static Dictionary<string, object> Execute(Document doc,
            ReviewedDeliveryRemediation review, IEnumerable<long> selectedIds = null)
        {
            if (!object.Equals(doc, review.Document) || !doc.IsValidObject || doc.IsReadOnly)
                throw new InvalidOperationException("The original reviewed document changed or is read-only.");
            var selected = selectedIds == null
                ? new HashSet<long>(review.States.Keys)
                : new HashSet<long>(selectedIds);
            if (selected.Any(id => !review.States.ContainsKey(id)))
                throw new ArgumentException("Selection contains an unreviewed correction target.");
            // Every selected id was checked against States, so each one has exactly one row here.
            var rows = review.Rows.Where(r => selected.Contains(((object)r["element_id"]).Value())).ToList();
            var expected = new Dictionary<long, string>();
            foreach (var row in rows)
            {
                var id = ((object)row["element_id"]).Value();
                var element = doc.GetElement(Ids.Create(id))
                    ?? throw new InvalidOperationException("A reviewed element was deleted.");
                // Any identity, flag or value drift since review aborts the whole run before any
                // write, even if only one element changed.
                var state = State(element, row, review.EngineId);
                if (Json.Serialize(state) != review.States[id])
                    throw new InvalidOperationException("A reviewed element, parameter, or source option changed. Review this correction again.");
                var values = (List<Dictionary<string, object>>)state["values"];
                var changes = Changes(row);
                // Overwrites each value with its new_value to predict the post-apply snapshot,
                // relying on values and changes sharing the same order. A pin change also sets the
                // top-level pinned field, which is part of the snapshot.
                for (var i = 0; i < changes.Count; ++i)
                {
                    values[i]["value"] = changes[i]["new_value"];
                    if ((string)changes[i]["kind"] == "pinned") state["pinned"] = true;
                }
                expected[id] = Json.Serialize(state);
            }
            // With no rows, no transaction is started. Otherwise all rows go through one call
            // named for the engine, and validateAfterCommit checks every element against its
            // prediction.
            if (rows.Count > 0) Transactions.ExecuteChecked(doc, 
                TransactionsByEngine[review.EngineId],
                () =>
                {
                    foreach (var row in rows)
                    {
                        var element = doc.GetElement(Ids.Create(((object)row["element_id"]).Value()))
                            ?? throw new InvalidOperationException("A reviewed target is missing.");
                        foreach (var change in Changes(row))
                        {
                            var kind = (string)change["kind"];
                            // Pin and grand-total changes are set directly. Parameter changes are
                            // found again and checked for write access once more inside the
                            // transaction.
                            if (kind == "pinned") element.Pinned = true;
                            else if (kind == "grand_totals")
                            { using var definition = ((ViewSchedule)element).Definition; definition.ShowGrandTotal = true; }
                            else
                            {
                                var parameter = ResolveParameter(element, change);
                                if (parameter.IsReadOnly) throw new InvalidOperationException("A reviewed parameter became read-only.");
                                // Text changes write new_value. Any other kind, which Prepare only
                                // produces as element_id, is cleared to InvalidElementId whatever
                                // new_value holds; a false return from Set throws.
                                if (!(kind == "text" ? parameter.Set((string)change["new_value"])
                                      : parameter.Set(ElementId.InvalidElementId)))
                                    throw new InvalidOperationException("Revit rejected the reviewed parameter change.");
                            }
                        }
                    }
                },
                validateAfterCommit: () =>
                {
                    // A deleted element or any difference from the predicted snapshot throws.
                    foreach (var row in rows)
                    {
                        var id = ((object)row["element_id"]).Value();
                        var element = doc.GetElement(Ids.Create(id));
                        if (element == null || Json.Serialize(State(element, row, review.EngineId)) != expected[id])
                            throw new InvalidOperationException("The reviewed correction was not retained exactly; the operation was rolled back.");
                    }
                    return true;
                });
            // The count equals the number of selected rows, so it is zero when nothing was
            // selected; for CAD imports skipped_ids is always empty.
            var changed = rows.Select(r => ((object)r["element_id"]).Value()).ToList();
            return review.EngineId == "cad_import_dwg_hygiene_audit"
                ? new Dictionary<string, object> { ["pinned_count"] = changed.Count, ["pinned_ids"] = changed, ["skipped_ids"] = new List<long>() }
                : new Dictionary<string, object> { ["updated_count"] = changed.Count, ["updated_ids"] = changed };
        }
    }
}
