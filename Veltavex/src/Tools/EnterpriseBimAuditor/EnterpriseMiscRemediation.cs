/*
 * Builds reviewed, bounded model corrections for a fixed set of audit engines and later applies
 * them only if the model still matches what was reviewed. Prepare runs the chosen engine and
 * gathers per-element rows of proposed changes (string parameter edits, pinning, or Y moves). It
 * also records a JSON snapshot of each target's identity and current values, plus an optional
 * evidence context string. Execute runs Prepare again and compares the fresh rows, context and
 * snapshots with the review, throwing on any drift. Only then does it write the changes in a
 * checked transaction whose verification callback re-reads every touched element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.AiQcChecker;
using static Veltavex.Tools.EnterpriseBimAuditor.EnterpriseEvidence;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// Source-proven bounded mutations approved after native preview.
    /// </summary>
    public static class EnterpriseMiscRemediation
    {
        /// <summary>
        /// Prepare accepts only these identifiers, and each has its own branch there; any other
        /// value throws before the model is read.
        /// </summary>
        public static readonly IReadOnlyList<string> EngineIds = new[]
        {
            "room_finish_analytics",
            "qto_variance_audit",
            "offline_qc_rules",
            "titleblock_sheet_margin_audit",
            "keynote_specification_audit",
            "shared_parameter_guid_governance",
            "annotation_collision_audit",
        };

        /// <summary>
        /// Review checks compare these encoded strings for exact equality, so any difference in the
        /// serialized form counts as a change.
        /// </summary>
        private static string Encode(object value) =>
            Json.Serialize(value, true, null, true, false);

        /// <summary>
        /// Uses invariant culture so ids stored as strings parse the same on every locale; a null
        /// value yields 0.
        /// </summary>
        private static long Id(object value) =>
            Convert.ToInt64(value, CultureInfo.InvariantCulture);

        private static List<Dictionary<string, object>> Changes(
            Dictionary<string, object> row) => Rows(Get(row, "changes"));

        /// <summary>
        /// Re-resolves the parameter recorded in a change and confirms it still has the reviewed
        /// parameter id and string storage. If the parameter is missing or either check fails it
        /// throws, so a value is never read or written through a parameter other than the one that
        /// was previewed.
        /// </summary>
        private static Parameter Parameter(
            Element element, Dictionary<string, object> change)
        {
            var parameter = element.get_Parameter(
                (BuiltInParameter)Convert.ToInt32(change["bip"]));
            if (parameter == null ||
                Ids.Val(parameter.Id, -1) != Id(change["parameter_id"]) ||
                parameter.StorageType != StorageType.String)
                throw new InvalidOperationException(
                    "İncelenen parametrenin kimliği veya veri türü değişti.");
            return parameter;
        }

        /// <summary>
        /// Text notes report their anchor coordinate and tags their head position; any other
        /// element must have a point location, otherwise the position cannot be checked and this
        /// throws.
        /// </summary>
        private static double[] Position(Element element)
        {
            var point = element is TextNote text ? text.Coord :
                element is IndependentTag tag ? tag.TagHeadPosition :
                (element.Location as LocationPoint)?.Point ??
                throw new InvalidOperationException(
                    "Annotation position cannot be verified.");
            var value = new[] { point.X, point.Y, point.Z };
            EnterpriseMiscRemediationRules.RequireFinitePosition(value);
            return value;
        }

        /// <summary>
        /// Captures the bounding boxes and positions of every text note and tag in the view,
        /// alongside the audit, as the evidence context. Records are sorted by element id so that
        /// two captures of an unchanged view encode to the same string, whatever order the
        /// collectors return.
        /// </summary>
        private static Dictionary<string, object> AnnotationContext(
            Document doc, View view, Dictionary<string, object> audit)
        {
            var records = new List<Dictionary<string, object>>();
            foreach (var kind in new[] { typeof(TextNote), typeof(IndependentTag) })
                using (var collector = new FilteredElementCollector(doc, view.Id))
                    foreach (var element in collector.OfClass(kind))
                    {
                        using (var box = EnterpriseModelReader.Attempt(() => element.get_BoundingBox(view)))
                        {
                            double[] min = null, max = null;
                            // An element with no box in this view is kept with null bounds rather
                            // than skipped, so it still appears in the context.
                            if (box != null)
                            {
                                min = new[] { box.Min.X, box.Min.Y, box.Min.Z };
                                max = new[] { box.Max.X, box.Max.Y, box.Max.Z };
                                EnterpriseMiscRemediationRules.RequireFinitePosition(min);
                                EnterpriseMiscRemediationRules.RequireFinitePosition(max);
                            }
                            records.Add(new Dictionary<string, object>
                            {
                                ["id"] = Ids.Val(element.Id),
                                ["uid"] = element.UniqueId,
                                ["box_min"] = min,
                                ["box_max"] = max,
                                ["position"] = Position(element),
                            });
                        }
                    }
            return new Dictionary<string, object>
            {
                ["view"] = view.UniqueId,
                ["audit"] = audit,
                ["source_geometry"] = records.OrderBy(r => Id(r["id"])).ToList(),
            };
        }

        /// <summary>
        /// Snapshots identity fields and one current value per change, in the same order as the
        /// change list. Execute relies on that order when it swaps each value for its change's
        /// new_value. A "parameter" change reads the string value, "pinned" reads the pin flag, and
        /// any other kind reads the position.
        /// </summary>
        private static Dictionary<string, object> State(
            Element element, Dictionary<string, object> row)
        {
            var values = new List<object>();
            foreach (var change in Changes(row))
            {
                var kind = S(change["kind"]);
                values.Add(kind == "parameter" ? Parameter(element, change).AsString() :
                    kind == "pinned" ? (object)element.Pinned : Position(element));
            }
            return new Dictionary<string, object>
            {
                ["uid"] = element.UniqueId,
                ["pinned"] = element.Pinned,
                ["group_id"] = Ids.Val(element.GroupId),
                ["type_id"] = Ids.Val(element.GetTypeId()),
                ["owner_view_id"] = Ids.Val(element.OwnerViewId),
                ["values"] = values,
            };
        }

        /// <summary>
        /// The rows dictionary is keyed by element id, so each element yields one row however many
        /// changes are proposed for it.
        /// </summary>
        public static ReviewedMiscRemediation Prepare(
            Document doc, string engineId)
        {
            if (!EngineIds.Contains(engineId))
                throw new ArgumentException("Unknown native correction: " + engineId);
            var rows = new Dictionary<long, Dictionary<string, object>>();
            // Creates a row the first time an element is seen and returns the same row afterwards.
            Dictionary<string, object> Row(Element element) => rows.TryGetValue(
                Ids.Val(element.Id), out var row)
                ? row : rows[Ids.Val(element.Id)] = new Dictionary<string, object>
                {
                    ["element_id"] = Ids.Val(element.Id),
                    ["name"] = element.Name,
                    ["changes"] = new List<Dictionary<string, object>>(),
                    ["source_evidence"] = new Dictionary<string, object>(),
                };
            // Proposes a new value for a string parameter. A missing or read-only parameter is
            // skipped silently, but a non-string one throws. A second proposal for the same
            // parameter on one element is merged into the existing change: propose receives the
            // previous proposal, not the model value, and old_value keeps the model value.
            void Change(Element element, BuiltInParameter bip,
                Func<string, string> propose)
            {
                var parameter = element.get_Parameter(bip);
                if (parameter == null || parameter.IsReadOnly) return;
                if (parameter.StorageType != StorageType.String)
                    throw new InvalidOperationException(
                        "Expected a string parameter: " + parameter.Definition.Name);
                var changes = (List<Dictionary<string, object>>)Row(element)["changes"];
                var existing = changes.FirstOrDefault(
                    c => Get(c, "bip") != null && Convert.ToInt32(c["bip"]) == (int)bip);
                // A null model value is treated as empty for the proposal, while old_value records
                // the raw value.
                var old = existing != null ? S(existing["new_value"]) :
                    parameter.AsString() ?? "";
                var value = propose(old);
                // A null result or an unchanged value means there is nothing to change, so no
                // entry is added.
                if (value == null || value == old) return;
                if (existing != null)
                {
                    existing["new_value"] = value;
                    return;
                }
                changes.Add(new Dictionary<string, object>
                {
                    ["kind"] = "parameter",
                    ["bip"] = (int)bip,
                    ["parameter_id"] = Ids.Val(parameter.Id),
                    ["parameter_name"] = parameter.Definition.Name,
                    ["old_value"] = parameter.AsString(),
                    ["new_value"] = value,
                });
            }
            // Adds a tag to the instance comments unless the trimmed comment already contains the
            // token. For example, with a comment of " note " and no token present, the result is
            // "note " plus the tag. Chained calls accumulate: a second token on the same element
            // appends after the first tag.
            void Append(Element element, string token, string tag)
            {
                Change(element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                    old => old.Trim().Contains(token) ? null : (old.Trim() + " " + tag).Trim());
            }
            // Stays empty for engines that record no context, so Execute's comparison of context
            // strings then compares two empty strings.
            string evidence_engine = "";
            // Only rooms with positive area are considered; each finish that is blank after
            // trimming gets its default code, and finishes already filled are left alone.
            if (engineId == "room_finish_analytics")
            {
                foreach (Room room in EnterpriseModelReader.Elements(
                    doc, new[] { "OST_Rooms" }).OfType<Room>().Where(r => r.Area > 0))
                {
                    ((Dictionary<string, object>)Row(room)["source_evidence"])["area"] =
                        room.Area;
                    Change(room, BuiltInParameter.ROOM_FINISH_FLOOR,
                        old => old.Trim().Length != 0 ? null : "FL-01");
                    Change(room, BuiltInParameter.ROOM_FINISH_WALL,
                        old => old.Trim().Length != 0 ? null : "WL-01");
                    Change(room, BuiltInParameter.ROOM_FINISH_CEILING,
                        old => old.Trim().Length != 0 ? null : "CL-01");
                }
            }
            else if (engineId == "qto_variance_audit")
                foreach (var evidence in EnterpriseCollectors.CollectQtoWalls(doc))
                {
                    // Walls that no longer resolve are skipped rather than reported.
                    var element = doc.GetElement(Ids.Create(Id(evidence["wall_id"])));
                    if (element == null) continue;
                    Row(element)["source_evidence"] = evidence;
                    Append(element, "[QTO:", PyText.Format(
                        "[QTO: Gross={}m2 Net={}m2 Open={}m2]",
                        evidence["gross_area_sqm"], evidence["net_area_sqm"],
                        evidence["opening_area_sqm"]));
                }
            else if (engineId == "offline_qc_rules")
            {
                // Runs QC on the active view; the encoded report becomes the context, so a
                // different active view or QC result at execution time blocks the apply.
                var report = AiQcCheckerService.RunSourceDocumentQc(
                    doc, doc.ActiveView);
                evidence_engine = Encode(new Dictionary<string, object>
                {
                    ["view"] = doc.ActiveView.UniqueId, ["audit"] = report,
                });
                foreach (var issue in Rows(Get(report, "issues")))
                {
                    // The token falls back from rule id to category to a fixed label.
                    var token = "[QC-FLAG:" + S(Or(() => Get(issue, "rule_id"),
                        () => Get(issue, "category"), () => "QC-RULE")) + "]";
                    foreach (var raw in Items(Get(issue, "element_ids")))
                    {
                        // Ids that cannot be read or are not positive are skipped.
                        var id = Ids.SafeValue(raw, 0L);
                        var element = id > 0 ? doc.GetElement(Ids.Create(id)) : null;
                        if (element != null) Append(element, token, token);
                    }
                }
            }
            else if (engineId == "titleblock_sheet_margin_audit")
                foreach (Element titleBlock in EnterpriseModelReader.Elements(
                    doc, new[] { "OST_TitleBlocks" }).Where(e => !e.Pinned))
                    ((List<Dictionary<string, object>>)Row(titleBlock)["changes"]).Add(
                        new Dictionary<string, object>
                        {
                            ["kind"] = "pinned", ["old_value"] = false,
                            ["new_value"] = true,
                        });
            else if (engineId == "keynote_specification_audit")
                foreach (var item in new[]
                {
                    (BuiltInCategory.OST_Walls, "09 29 00"),
                    (BuiltInCategory.OST_Floors, "03 30 00"),
                    (BuiltInCategory.OST_Roofs, "07 50 00"),
                    (BuiltInCategory.OST_Ceilings, "09 51 00"),
                    (BuiltInCategory.OST_Doors, "08 11 00"),
                    (BuiltInCategory.OST_Windows, "08 50 00"),
                })
                    using (var collector = new FilteredElementCollector(doc))
                        foreach (var element in collector
                            .OfCategory(item.Item1).WhereElementIsElementType())
                            Change(element, BuiltInParameter.KEYNOTE_PARAM,
                                old => old.Trim().Length != 0 ? null : item.Item2);
            else if (engineId == "shared_parameter_guid_governance")
            {
                // The governance summary goes onto the project information comments; the score
                // falls back to health_score and then to 100.
                var report = (Dictionary<string, object>)
                    EnterpriseAuditService.RunSingle(doc, engineId)["raw_report"];
                evidence_engine = Encode(report);
                Append(doc.ProjectInformation, "[SP-GOV:", PyText.Format(
                    "[SP-GOV: Score={} Total={} Dups={}]",
                    Get(report, "governance_score", Get(report, "health_score", 100.0)),
                    Get(report, "total_parameters", 0),
                    Get(report, "duplicate_name_count", 0)));
            }
            else if (engineId == "annotation_collision_audit")
            {
                var audit = EnterpriseCollectors.AuditAnnotations(doc, doc.ActiveView);
                evidence_engine = Encode(AnnotationContext(doc, doc.ActiveView, audit));
                // Proposals with zero vertical offset are skipped. A proposal whose element no
                // longer exists throws instead of being dropped.
                foreach (var proposal in Rows(Get(audit, "deoverlap_proposals")))
                {
                    var id = Id(proposal["element_id"]);
                    var dy = N(proposal["dy_ft"]);
                    if (dy == 0) continue;
                    var element = doc.GetElement(Ids.Create(id)) ??
                        throw new InvalidOperationException("Annotation disappeared.");
                    var old = Position(element);
                    var row = Row(element);
                    row["source_evidence"] = proposal;
                    ((List<Dictionary<string, object>>)row["changes"]).Add(
                        new Dictionary<string, object>
                        {
                            ["kind"] = "move_y", ["old_value"] = old,
                            ["new_value"] = EnterpriseMiscRemediationRules.MoveY(old, dy),
                            ["dy_ft"] = dy,
                        });
                }
            }
            // Elements whose every proposal was skipped are dropped, and each approved row gets
            // its encoded State snapshot keyed by element id.
            var approved = rows.Values.Where(r => Changes(r).Count > 0).ToList();
            return new ReviewedMiscRemediation(doc, engineId, approved,
                approved.ToDictionary(r => Id(r["element_id"]), r => Encode(
                    State(doc.GetElement(Ids.Create(Id(r["element_id"]))), r))),
                evidence_engine);
        }

        public static Dictionary<string, object> Execute(
            Document doc, ReviewedMiscRemediation review,
            IEnumerable<long> selectedIds = null)
        {
            // The document must be the reviewed one, valid, editable and not inside an open
            // transaction, because the apply starts its own transaction.
            if (!Equals(doc, review.Document) || !doc.IsValidObject ||
                doc.IsReadOnly || doc.IsModifiable)
                throw new InvalidOperationException("Reviewed document is not writable.");
            // A null selection means every reviewed element; any id outside the review throws.
            var selected = new HashSet<long>(selectedIds ?? review.States.Keys);
            if (selected.Any(id => !review.States.ContainsKey(id)))
                throw new ArgumentException("Selection contains an unreviewed target.");
            var rows = review.Rows.Where(r => selected.Contains(Id(r["element_id"]))).ToList();
            // An empty selection returns a result with no ids and starts no transaction.
            if (rows.Count == 0)
                return EnterpriseMiscRemediationRules.Result(review.EngineId, Array.Empty<long>());
            // The engine is rerun on the current model; if its context string differs from the
            // reviewed one, nothing is applied.
            var fresh = Prepare(doc, review.EngineId);
            if (fresh.Context != review.Context)
                throw new InvalidOperationException(
                    "The reviewed model evidence changed. Refresh the preview.");
            // Rows are compared as whole encodings, so changed names, evidence, old values or
            // proposed values all abort the apply.
            var currentRows = fresh.Rows.ToDictionary(r => Id(r["element_id"]), Encode);
            var expected = new Dictionary<long, Dictionary<string, object>>();
            foreach (var row in rows)
            {
                var id = Id(row["element_id"]);
                if (!currentRows.TryGetValue(id, out var currentRow) ||
                    currentRow != Encode(row))
                    throw new InvalidOperationException(
                        "A reviewed target or proposed value changed.");
                var element = doc.GetElement(Ids.Create(id)) ??
                    throw new InvalidOperationException("Reviewed element removed.");
                // The current snapshot must match the reviewed one exactly; this catches edits to
                // values, pin state, group, type or owner view since the preview.
                var state = State(element, row);
                if (Encode(state) != review.States[id])
                    throw new InvalidOperationException(
                        "A reviewed element changed identity or state.");
                // The expected post-apply state is the snapshot with each value replaced
                // positionally by its change's new_value, and pinned forced to true when a pin
                // change is present.
                state["values"] = Changes(row).Select(c => c["new_value"]).ToList();
                if (Changes(row).Any(c => S(c["kind"]) == "pinned"))
                    state["pinned"] = true;
                expected[id] = state;
            }
            // The first callback writes the changes; the second re-reads every row and throws if
            // the result differs from the expected state.
            Transactions.ExecuteChecked(doc, "Veltavex: " + review.EngineId, () =>
            {
                foreach (var row in rows)
                {
                    var element = doc.GetElement(Ids.Create(Id(row["element_id"])));
                    foreach (var change in Changes(row))
                    {
                        var kind = S(change["kind"]);
                        // Pinning sets the flag directly; a move shifts the element along Y only,
                        // by the reviewed offset in feet.
                        if (kind == "pinned") element.Pinned = true;
                        else if (kind == "move_y")
                            ElementTransformUtils.MoveElement(
                                doc, element.Id, new XYZ(0, N(change["dy_ft"]), 0));
                        else
                        {
                            // Identity and storage type are checked again at write time, and a
                            // read-only parameter or a rejected Set throws.
                            var parameter = Parameter(element, change);
                            if (parameter.IsReadOnly ||
                                !parameter.Set(S(change["new_value"])))
                                throw new InvalidOperationException(
                                    "Revit rejected a reviewed parameter change.");
                        }
                    }
                }
            }, () =>
            {
                foreach (var row in rows)
                {
                    var id = Id(row["element_id"]);
                    var element = doc.GetElement(Ids.Create(id)) ??
                        throw new InvalidOperationException(
                            "A modified element disappeared.");
                    var current = State(element, row);
                    var desired = expected[id];
                    // Moved positions are checked through PositionMatches instead of by string
                    // equality. The desired values are then copied in, so the exact comparison
                    // below still covers every other field.
                    if (review.EngineId == "annotation_collision_audit")
                    {
                        var currentValues = (List<object>)current["values"];
                        var desiredValues = (List<object>)desired["values"];
                        for (var i = 0; i < currentValues.Count; i++)
                        {
                            var a = Items(currentValues[i]);
                            var b = Items(desiredValues[i]);
                            if (!EnterpriseMiscRemediationRules.PositionMatches(
                                a.Select(N).ToArray(), b.Select(N).ToArray()))
                                throw new InvalidOperationException(
                                    "Annotation movement was not retained.");
                        }
                        current["values"] = desired["values"];
                    }
                    if (Encode(current) != Encode(desired))
                        throw new InvalidOperationException(
                            "The reviewed values were not retained exactly.");
                }
                // Reaching this point means every row matched its expected state.
                return true;
            });
            // The result lists only the selected, applied element ids.
            return EnterpriseMiscRemediationRules.Result(
                review.EngineId, rows.Select(r => Id(r["element_id"])));
        }
    }
}
