/*
 * Builds, narrows and runs a reviewed, document-wide remediation plan for model-health findings.
 * Prepare gathers Mark values, plan-view underlay state and cramped dimensions in the active view,
 * and asks ModelHealthRules for a plan. It then stores a JSON snapshot of every enabled target
 * plus a fingerprint of all Marks. ExcludeCoveredWarningActions and SelectTargets edit the plan's
 * step dictionaries in place to drop targets and recount totals, and keep snapshots only for
 * targets still in play. Execute checks the snapshots, the Mark fingerprint and the view identity
 * against the live document, then sends each enabled step to its action, optionally inside one
 * transaction group.
 */
using System.Globalization;
using
    Autodesk.Revit.DB;
using
    Veltavex.Shared.Core;
using
    Veltavex.Shared.Revit;
using
    Veltavex.Tools.DimensionInspector;
using
    Veltavex.Tools.UnderlayViewPrep;
using
    Autodesk.Revit.DB.Architecture;

namespace Veltavex.Tools.ModelHealthAuditor;

/// <summary>Document-wide reviewed recovery for model-health warnings.</summary>
public static partial class DocumentRemediationService
{
    /// <summary>
    /// Returns null for an absent key, so callers can pass a missing field straight to
    /// PyText.Truthy or Ids helpers instead of catching KeyNotFoundException.
    /// </summary>
    private static object? Get(IDictionary<string, object?> row, string key) => row.TryGetValue(key, out var v) ? v : null;

    private static string Text(IDictionary<string, object?> row, string key) =>
        TurkishText.ToUnicode(Get(row, key));

    /// <summary>
    /// Keeps only items that are Dictionary&lt;string, object?&gt;. The dictionaries are the same
    /// objects held in the source collection, so writing to a returned row edits the plan. A
    /// non-enumerable value such as null yields an empty list.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(object? raw) =>
        raw is System.Collections.IEnumerable e
            ? e.Cast<object?>().OfType<Dictionary<string, object?>>().ToList()
            : new List<Dictionary<string, object?>>();

    /// <summary>
    /// Normalises each id through Ids.Value and removes duplicates while keeping first-seen order,
    /// so ["7", 7, "8"] would give [7, 8] if Ids.Value maps both forms to 7.
    /// </summary>
    private static List<long> IdList(object? raw) =>
        raw is System.Collections.IEnumerable e
            ? e.Cast<object?>().Select(Ids.Value).Distinct().ToList()
            : new List<long>();

    /// <summary>Placed model elements that carry a Mark parameter (types and annotations have none).</summary>
    private static IEnumerable<Element> MarkElements(Document doc) =>
        new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
            .Where(e => e.Category != null && e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) != null);

    /// <summary>
    /// A step counts only when its "enabled" field is truthy, so a step with no such key is treated
    /// as disabled.
    /// </summary>
    private static bool Enabled(Dictionary<string, object?> step) => PyText.Truthy(Get(step, "enabled"));

    /// <summary>
    /// Rows are sorted by element id, so the string depends only on the ids, unique ids and Mark
    /// values, not on collector order. Any added, removed or re-marked element changes it.
    /// </summary>
    private static string MarksFingerprint(Document doc) =>
        Json.Serialize(MarkElements(doc)
            .Select(e => new object[] { Ids.Val(e.Id), e.UniqueId, e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "" })
            .OrderBy(r => (long)r[0]).ToList());

    /// <summary>
    /// Serialises the target's state into one JSON string. Execute compares these strings for exact
    /// equality, so any recorded property that changes between review and run blocks execution.
    /// </summary>
    private static string Snapshot(Document doc, long id)
    {
        // Throws rather than recording an empty snapshot, so Prepare fails when a planned target
        // has already gone.
        Element e = doc.GetElement(Ids.Create(id))
            ?? throw new InvalidOperationException("Reviewed remediation target no longer exists: " + id);
        Dictionary<string, object?> snap = new()
        {
            ["uid"] = e.UniqueId,
            ["type"] = Ids.Val(e.GetTypeId()),
            ["category"] = Ids.Val(e.Category?.Id),
            ["pinned"] = e.Pinned,
            ["group"] = Ids.Val(e.GroupId),
            ["mark"] = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
        };
        // Area and placement are recorded for rooms because DeleteUnplacedRooms decides
        // eligibility from exactly these two values.
        if (e is Room room) { snap["area"] = room.Area; snap["located"] = room.Location != null; }
        // Template, underlay and top-level ids cover the state that the underlay-clearing step
        // depends on.
        if (e is View view)
        {
            snap["template"] = Ids.Val(view.ViewTemplateId);
            snap["underlay"] = Ids.Val(e.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_ID)?.AsElementId());
            snap["top"] = Ids.Val(e.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_TOP_LEVEL)?.AsElementId());
        }
        if (e is Dimension dim)
        {
            snap["owner_view"] = Ids.Val(dim.OwnerViewId);
            snap["leader"] = dim.HasLeader;
            // References are stored in stable string form so that a dimension re-hosted to other
            // geometry produces a different snapshot.
            snap["references"] = dim.References.Cast<Reference>()
                .Select(r => r.ConvertToStableRepresentation(doc)).ToList();
            // Multi-segment dimensions expose a text position per segment. Single-segment
            // dimensions report theirs on the dimension itself, hence the two different keys.
            if (dim.NumberOfSegments > 0)
                snap["text_positions"] = dim.Segments.Cast<DimensionSegment>()
                    .Select(s => Point(s.TextPosition)).ToList();
            else
                snap["text_position"] = Point(dim.TextPosition);
        }
        return Json.Serialize(snap);
    }
    internal static double[] Point(XYZ p) => new[] { p.X, p.Y, p.Z };

    public static ReviewedDocumentRemediation Prepare(
        Document doc,
        View? activeView = null,
        Dictionary<string, object?>? options = null,
        Dictionary<string, object?>? existingHealth = null)
    {
        // Family documents and invalid or null documents are rejected before any collection work
        // starts.
        if (doc is null || !doc.IsValidObject || doc.IsFamilyDocument)
            throw new ArgumentException("An active project document is required.");
        // A non-empty supplied health result is copied with an ordinal comparer, so adding
        // missing_mark_ids below does not alter the caller's dictionary. An empty or null one
        // triggers a full audit.
        Dictionary<string, object?> health = existingHealth is { Count: > 0 }
            ? new(existingHealth, StringComparer.Ordinal)
            : ModelHealthService.CollectAndAuditModelHealth(doc);
        List<object?> marks = new();
        List<string> missing = new();
        foreach (Element e in MarkElements(doc))
        {
            Parameter? p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (p == null) continue;
            // Trimming means a Mark of only spaces counts as missing. Elements whose empty Mark is
            // read-only are left out of both lists, because nothing could be written to them.
            string value = (p.AsString() ?? "").Trim();
            if (value.Length > 0) marks.Add(value);
            else if (!p.IsReadOnly) missing.Add(Ids.Text(e.Id));
        }
        health["missing_mark_ids"] = missing;
        // Only the plans output of the underlay audit is used. It is reshaped into string-keyed
        // rows for the rules engine.
        UnderlayViewPrepService.AuditPlanViews(doc, null, false, out var plans, null, null);
        List<Dictionary<string, object?>> planAudit = plans.Select(v => new Dictionary<string, object?>
        {
            ["view_id"] = v.ViewId.ToString(CultureInfo.InvariantCulture),
            ["view_name"] = v.ViewName,
            ["has_underlay"] = v.HasActiveUnderlay,
            ["is_template_locked"] = v.TemplateLocksUnderlay,
        }).ToList();
        List<Dictionary<string, object?>> dims = new();
        // Dimension findings are gathered only for a supplied view of one of these plan or
        // drafting types. Any other view, or no view, leaves dims empty, so no staggering targets
        // are planned.
        if (activeView is not null && activeView.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan
            or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.DraftingView
            && DimensionInspectorService.AuditViewDimensionsAndWalls(doc, activeView).TryGetValue("findings", out var findingsRaw))
        {
            foreach (var f in Rows(findingsRaw))
            {
                string category = Text(f, "category");
                // Only findings flagged as needing action in the two dimension categories become
                // targets. Each is reported as cramped with a segment count of 1, and f must carry
                // an element_id key or the indexer throws.
                if ((category == "Dimensions" || category == "Dimension Readability")
                    && PyText.Truthy(Get(f, "needs_action")))
                {
                    dims.Add(new Dictionary<string, object?>
                    {
                        ["dimension_id"] = Ids.Text(f["element_id"]),
                        ["status"] = "cramped",
                        ["cramped_segment_count"] = 1,
                    });
                }
            }
        }
        Dictionary<string, object?> plan = ModelHealthRules.BuildDocumentRemediationPlan(
            health, planAudit, dims, marks, options);
        // Targets from every enabled step are merged and de-duplicated before snapshotting, so an
        // id shared by two steps gets one snapshot.
        List<long> ids = Rows(plan["steps"]).Where(Enabled)
            .SelectMany(s => IdList(Get(s, "target_ids"))).Distinct().ToList();
        return new ReviewedDocumentRemediation(
            doc, plan,
            ids.ToDictionary(id => id, id => Snapshot(doc, id)),
            activeView,
            MarksFingerprint(doc));
    }

    internal static ReviewedDocumentRemediation ExcludeCoveredWarningActions(
        ReviewedDocumentRemediation review, ReviewedWarningRemediation warning)
    {
        Dictionary<string, object?> plan = review.Plan;
        // Only delete_room actions from the warning plan count as covered. Other warning action
        // kinds leave document targets untouched.
        var covered = new HashSet<long>(warning.Actions
            .Where(a => a.Kind == "delete_room")
            .Select(a => a.ElementId));
        foreach (var step in Rows(plan["steps"]))
        {
            if (Text(step, "action_type") != "delete_unplaced_rooms") continue;
            // For example, targets 10, 11 and 12 with room 11 covered leave 10 and 12, a
            // target_count of 2 and a step gain of min(15, 2 × 3) = 6.
            List<long> remainingIds = IdList(Get(step, "target_ids"))
                .Where(id => !covered.Contains(id)).ToList();
            step["target_ids"] = remainingIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList();
            step["target_count"] = remainingIds.Count;
            // Preview rows are filtered with the same covered set, so the preview stays consistent
            // with target_ids. Each row must have an element_id key.
            step["preview_items"] = Rows(Get(step, "preview_items"))
                .Where(row => !covered.Contains(Ids.Value(row["element_id"]))).ToList();
            step["estimated_score_gain"] = Math.Min(15, remainingIds.Count * 3);
        }
        // Rows is re-read after the edits above; because the step dictionaries were changed in
        // place, the recount sees the reduced target_count values.
        List<Dictionary<string, object?>> remainingSteps = Rows(plan["steps"])
            .Where(s => Enabled(s) && Convert.ToInt32(s["target_count"]) > 0).ToList();
        int remainingTargets = remainingSteps.Sum(s => Convert.ToInt32(s["target_count"]));
        plan["enabled_step_count"] = remainingSteps.Count;
        plan["actionable_step_count"] = remainingSteps.Count;
        plan["total_planned_actions"] = remainingTargets;
        plan["total_target_count"] = remainingTargets;
        plan["can_execute"] = remainingTargets > 0;
        // Step gains are summed and capped at 45, so three steps worth 15, 15 and 20 report 45.
        plan["estimated_score_gain"] = Math.Min(45,
            remainingSteps.Sum(s => Convert.ToInt32(s["estimated_score_gain"])));
        plan["dry_run_summary"] = remainingTargets +
            " additional document action(s), excluding room deletions already covered by the warning plan.";
        // Snapshots are kept only for ids still targeted by an enabled step, so Execute no longer
        // checks rooms that the warning plan will delete.
        HashSet<long> remaining = new HashSet<long>(Rows(plan["steps"]).Where(Enabled)
            .SelectMany(s => IdList(Get(s, "target_ids"))));
        return new ReviewedDocumentRemediation(
            review.Document,
            plan,
            review.States.Where(p => remaining.Contains(p.Key))
                .ToDictionary(p => p.Key, p => p.Value),
            review.ViewId > 0
                ? review.Document.GetElement(Ids.Create(review.ViewId)) as View
                : null,
            review.MarksFingerprint);
    }

    public static Dictionary<string, object?> DeleteUnplacedRooms(Document doc, IEnumerable<long> roomIds)
    {
        // Duplicates are dropped so each room is attempted once. The same set also bounds which
        // cascaded deletions are acceptable.
        var requested = roomIds.Distinct().ToList();
        List<string> deleted = new(), skipped = new();
        var allowed = new HashSet<long>(requested);
        // Every id reported as deleted must resolve to no element. It runs after regeneration
        // inside the transaction and is also passed to ExecuteChecked as its second delegate,
        // which returns true once the readback passes.
        void Verify()
        {
            foreach (string id in deleted)
                if (doc.GetElement(Ids.Create(id)) != null)
                    throw new InvalidOperationException("Unplaced room still exists after deletion: " + id);
        }
        Transactions.ExecuteChecked(doc, "Delete Unplaced Rooms", () =>
        {
            foreach (long id in requested)
            {
                // A missing element, a non-room, a placed room or a room with positive area is
                // skipped rather than failing the batch, because the document may have changed
                // since the review.
                if (doc.GetElement(Ids.Create(id)) is not Room room
                    || room.Location != null || room.Area > 0)
                { skipped.Add(id.ToString(CultureInfo.InvariantCulture)); continue; }
                // Pinned or grouped rooms abort the whole operation instead of being skipped,
                // since the reviewed state said otherwise.
                if (room.Pinned || Ids.Val(room.GroupId) > 0)
                    throw new InvalidOperationException("A reviewed room is pinned or grouped: " + id);
                // Delete returns every element removed by the cascade. The check below requires
                // that it includes the room and only requested ids. For example, deleting room 5
                // that also removes an unrequested element 9 throws.
                List<long> cascade = doc.Delete(room.Id).Select(eid => Ids.Val(eid)).ToList();
                if (!cascade.Contains(id) || cascade.Any(eid => !allowed.Contains(eid)))
                    throw new InvalidOperationException("Deleting the room would remove elements outside the reviewed targets.");
                deleted.Add(id.ToString(CultureInfo.InvariantCulture));
            }
            doc.Regenerate();
            Verify();
        }, () => { Verify(); return true; });
        return new Dictionary<string, object?>
        { ["deleted_room_ids"] = deleted, ["skipped_room_ids"] = skipped, ["deleted_count"] = deleted.Count };
    }

    public static Dictionary<string, object?> PopulateMissingElementMarks(
        Document doc, IEnumerable<Dictionary<string, object?>> assignments)
    {
        // Assignments lacking a truthy element id or proposed Mark are dropped silently and appear
        // in neither result list.
        var proposals = assignments.Where(a => PyText.Truthy(Get(a, "element_id")) && PyText.Truthy(Get(a, "proposed_mark"))).ToList();
        var updated = new Dictionary<long, string>();
        List<string> skipped = new();
        // Starts from all current non-empty Marks, compared case-insensitively. Adding each
        // proposal both detects a clash with an existing Mark and detects two proposals sharing a
        // value, for example "A-1" against "a-1", before any transaction opens.
        HashSet<string> reviewedComparisons = new(
            MarkElements(doc).Select(e => (e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "").Trim())
                .Where(v => v.Length > 0), StringComparer.OrdinalIgnoreCase);
        foreach (var proposal in proposals)
        {
            string value = Text(proposal, "proposed_mark");
            if (!reviewedComparisons.Add(value))
                throw new InvalidOperationException("Proposed Mark now conflicts with another element. Refresh the remediation plan.");
        }
        // Readback is trimmed and compared exactly with the stored value, so Revit normalising the
        // text would also raise a mismatch.
        void Verify()
        {
            foreach (var item in updated)
                if ((doc.GetElement(Ids.Create(item.Key))?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "").Trim() != item.Value)
                    throw new InvalidOperationException("Mark readback mismatch: " + item.Key);
        }
        Transactions.ExecuteChecked(doc, "Populate Missing Element Marks", () =>
        {
            foreach (var a in proposals)
            {
                long id = Ids.Value(a["element_id"]);
                Element? e = doc.GetElement(Ids.Create(id));
                Parameter? p = e?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                // Elements that already gained a Mark, lost the parameter or became read-only
                // since review are skipped, not overwritten.
                if (e == null || p == null || p.IsReadOnly || (p.AsString() ?? "").Trim().Length > 0)
                { skipped.Add(id.ToString(CultureInfo.InvariantCulture)); continue; }
                string value = Text(a, "proposed_mark");
                // Set returning false aborts the operation with an exception instead of recording
                // a partial update.
                if (!p.Set(value)) throw new InvalidOperationException("Revit rejected Mark assignment: " + id);
                updated[id] = value;
            }
            doc.Regenerate();
            Verify();
        }, () => { Verify(); return true; });
        return new Dictionary<string, object?>
        { ["updated_ids"] = updated.Keys.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList(), ["skipped_ids"] = skipped, ["updated_count"] = updated.Count };
    }

    public static ReviewedDocumentRemediation SelectTargets(
        ReviewedDocumentRemediation review, IEnumerable<long> selectedIds)
    {
        // The selection must be a subset of the reviewed snapshot keys. An empty selection passes
        // and leaves every step with no targets.
        var selected = new HashSet<long>(selectedIds);
        if (selected.Any(id => !review.States.ContainsKey(id)))
            throw new ArgumentException("Selection contains an unreviewed document remediation target.");
        Dictionary<string, object?> plan = review.Plan;
        foreach (var step in Rows(plan["steps"]))
        {
            var targets = IdList(Get(step, "target_ids")).Where(selected.Contains).ToList();
            step["target_ids"] = targets.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList();
            step["target_count"] = targets.Count;
            // Preview and Mark-assignment rows are filtered by element id too, so
            // populate_missing_marks later applies only the selected assignments.
            foreach (string key in new[] { "preview_items", "mark_assignments" })
                if (step.ContainsKey(key))
                    step[key] = Rows(step[key]).Where(row => selected.Contains(Ids.SafeValue(Get(row, "element_id")))).ToList();
        }
        // Only enabled steps with remaining targets count, so disabling or emptying a step lowers
        // both the step and target totals. can_execute becomes false when nothing is selected.
        List<Dictionary<string, object?>> enabledSteps = Rows(plan["steps"]).Where(s => Enabled(s) && Convert.ToInt32(s["target_count"]) > 0).ToList();
        int totalTargets = enabledSteps.Sum(s => Convert.ToInt32(s["target_count"]));
        plan["enabled_step_count"] = enabledSteps.Count;
        plan["actionable_step_count"] = enabledSteps.Count;
        plan["total_planned_actions"] = totalTargets;
        plan["total_target_count"] = totalTargets;
        plan["can_execute"] = totalTargets > 0;
        // The reviewed view must still resolve to the same unique id. A deleted view fails this
        // check, because null does not equal the stored unique id.
        if (review.ViewId > 0
            && review.Document.GetElement(Ids.Create(review.ViewId))?.UniqueId != review.ViewUniqueId)
            throw new InvalidOperationException("The reviewed view changed identity.");
        return new ReviewedDocumentRemediation(
            review.Document, plan,
            review.States.Where(p => selected.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value),
            review.ViewId > 0 ? review.Document.GetElement(Ids.Create(review.ViewId)) as View : null,
            review.MarksFingerprint);
    }

    public static Dictionary<string, object?> Execute(Document doc, ReviewedDocumentRemediation review, bool wrapInGroup = true)
    {
        // The document must be the reviewed one, valid, writable and not already inside a
        // transaction. Each action below opens its own transactions.
        if (!Equals(doc, review.Document) || !doc.IsValidObject || doc.IsReadOnly || doc.IsModifiable)
            throw new InvalidOperationException("The reviewed document must be active and writable outside a transaction.");

        // Re-snapshots every kept target and compares it with the reviewed string. The Mark
        // fingerprint is checked only when a Mark step is enabled, since other actions do not
        // depend on the Mark catalogue.
        void EnsureCurrent()
        {
            foreach (var s in review.States)
                if (Snapshot(doc, s.Key) != s.Value)
                    throw new InvalidOperationException("A reviewed remediation target changed. Refresh the plan.");
            if (Rows(review.Plan["steps"]).Any(s => Enabled(s) && Text(s, "action_type") == "populate_missing_marks")
                && review.MarksFingerprint != MarksFingerprint(doc))
                throw new InvalidOperationException("The document Mark catalogue changed. Refresh the plan.");
            if (review.ViewId > 0 && doc.GetElement(Ids.Create(review.ViewId))?.UniqueId != review.ViewUniqueId)
                throw new InvalidOperationException("The reviewed view changed or was removed.");
        }

        // Checked once before any group opens, and again inside Run, so changes made between
        // preparation and the group start are also caught.
        EnsureCurrent();
        Dictionary<string, object?> Run()
        {
            EnsureCurrent();
            List<Dictionary<string, object?>> details = new();
            foreach (var step in Rows(review.Plan["steps"]).Where(Enabled))
            {
                List<long> ids = IdList(Get(step, "target_ids"));
                // Steps emptied by selection or exclusion are skipped without a detail row.
                if (ids.Count == 0) continue;
                string action = Text(step, "action_type");
                string notes; int applied; int skipped; object modified;
                if (action == "delete_unplaced_rooms")
                {
                    Dictionary<string, object?> r = DeleteUnplacedRooms(doc, ids);
                    // Direct casts match the int and List<string> values that the local room and
                    // Mark methods place in their results. The results of the external services
                    // are read through Convert and IdList instead.
                    applied = (int)r["deleted_count"];
                    skipped = ((List<string>)r["skipped_room_ids"]).Count;
                    modified = r["deleted_room_ids"]!;
                    notes = "Deleted unplaced rooms";
                }
                else if (action == "populate_missing_marks")
                {
                    Dictionary<string, object?> r = PopulateMissingElementMarks(
                        doc, Rows(Get(step, "mark_assignments")));
                    applied = (int)r["updated_count"];
                    skipped = ((List<string>)r["skipped_ids"]).Count;
                    modified = r["updated_ids"]!;
                    notes = "Populated sequential Marks";
                }
                else if (action == "clear_plan_underlays")
                {
                    Dictionary<string, object?> r = UnderlayViewPrepService.ClearUnderlayOnViews(
                        doc, ids);
                    applied = Convert.ToInt32(r["cleared_count"]);
                    skipped = IdList(r["skipped_view_ids"]).Count;
                    modified = r["cleared_view_ids"]!;
                    notes = "Cleared plan view underlays";
                }
                else if (action == "stagger_cramped_dimensions"
                    && doc.GetElement(Ids.Create(review.ViewId)) is View dimView)
                {
                    Dictionary<string, object?> r = DimensionInspectorService.ApplyStaggerToDimensions(doc, dimView, ids);
                    applied = Convert.ToInt32(r["adjusted_count"]);
                    skipped = IdList(r["skipped_dimension_ids"]).Count;
                    modified = r["adjusted_dimension_ids"]!;
                    notes = "Staggered short dimension segments";
                }
                else { applied = 0; skipped = ids.Count; modified = Array.Empty<string>(); notes = "Skipped: no active view provided"; }
                details.Add(new Dictionary<string, object?>
                {
                    ["action_type"] = action, ["applied_count"] = applied,
                    ["skipped_count"] = skipped, ["failed_count"] = 0,
                    ["modified_ids"] = modified, ["notes"] = notes,
                });
            }
            // Per-step detail rows always report zero failures, because a failing action throws
            // instead of returning.
            return ModelHealthRules.SummarizeDocumentRemediationOutcome(review.Plan, details);
        }
        // With wrapInGroup the whole batch runs as one transaction group. Without it the steps run
        // directly, each in its own transactions.
        return wrapInGroup
            ? Transactions.ExecuteInTransactionGroup(doc, "Veltavex: Auto-Remediation Batch", Run)
            : Run();
    }
}
