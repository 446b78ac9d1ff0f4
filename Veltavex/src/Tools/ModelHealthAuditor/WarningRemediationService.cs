/*
 * Turns reviewed model-health warnings into a plan of concrete element edits, then applies that
 * plan inside one Revit transaction. Prepare copies the warning payloads and confirms that each
 * still matches a live document warning by fingerprint. It then snapshots every referenced element
 * as JSON and derives actions for joins, marks, spatial items, off-axis lines, overlapping walls
 * and duplicates. FilterActions narrows the plan to the actions a reviewer chose, keeping the
 * snapshots and fingerprints. Execute needs a document with no open transaction; it repeats the
 * snapshot and fingerprint checks before and inside the transaction, applies the actions in stored
 * order, verifies the results after regeneration and returns a report dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools;

namespace Veltavex.Tools.ModelHealthAuditor;

/// <summary>
/// Applies only structured remediation actions that were previously reviewed.
/// Each action is independently selectable by the caller without mutating rejected geometry.
/// </summary>
public static class WarningRemediationService
{
    /// <summary>
    /// Collects the positive element ids from a warning's "element_ids" entry. A missing key, or a
    /// value that is not enumerable, gives an empty list, so callers see no ids instead of an
    /// exception.
    /// </summary>
    private static List<long> IdsOf(Dictionary<string, object?> w)
    {
        if (!w.TryGetValue("element_ids", out var v) || v is not System.Collections.IEnumerable e)
            return new List<long>();
        return e.Cast<object>().Select(x => x.Value()).Where(id => id > 0).ToList();
    }

    /// <summary>
    /// A missing key gives an empty string, so the description keyword checks that use it simply
    /// fail to match.
    /// </summary>
    private static string Text(Dictionary<string, object?> w, string key) =>
        w.TryGetValue(key, out var v) ? TurkishText.ToUnicode(v, true) : "";

    /// <summary>
    /// Returns the built-in mark parameter whenever it exists, even if it is read-only. Only
    /// without it does it try the listed names in order, taking the first writable match. Callers
    /// still check IsReadOnly and storage type before planning or writing.
    /// </summary>
    private static Parameter? MarkParameter(Element element)
    {
        var builtIn = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (builtIn is not null)
            return builtIn;
        foreach (var name in new[] { "Mark", "İşaret", "Numara" })
        {
            var parameter = element.GetParameters(name)
                            .FirstOrDefault(p => !p.IsReadOnly);
            if (parameter is not null)
                return parameter;
        }
        return null;
    }

    /// <summary>
    /// Flattens a point to an [X, Y, Z] array so it can be serialized into the snapshot JSON.
    /// </summary>
    private static double[] Point(XYZ p) => new[] { p.X, p.Y, p.Z };

    /// <summary>Captures the semantic state that a qualified reviewer confirmed.</summary>
    private static string Snapshot(Document doc, long id)
    {
        // Throws when the element is gone, so Prepare, and Execute's revalidation, both fail if
        // any reviewed element has been deleted.
        var e = doc.GetElement(id.Create())
                ?? throw new InvalidOperationException($"Reviewed warning element is no longer available: {id}");
        // Execute compares these JSON strings for exact equality. Any change to identity, type,
        // category, pin state, group, mark, location, curve length, room area or tag host
        // therefore aborts the whole run.
        var values = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["unique_id"] = e.UniqueId,
            ["type_id"] = e.GetTypeId().SignedValue(),
            ["category_id"] = e.Category is null ? 0L : e.Category.Id.SignedValue(),
            ["pinned"] = e.Pinned,
            ["group_id"] = e.GroupId.SignedValue(),
            ["mark"] = MarkParameter(e)?.AsString()
        };
        if (e.Location is LocationCurve lc)
        {
            using var curve = lc.Curve;
            values["curve_type"] = curve.GetType().FullName;
            values["length"] = curve.Length;
            // Unbound curves have no end points, so only their type and length are recorded.
            if (curve.IsBound)
            {
                values["p0"] = Point(curve.GetEndPoint(0));
                values["p1"] = Point(curve.GetEndPoint(1));
            }
        }
        else if (e.Location is LocationPoint lp)
            values["location"] = Point(lp.Point);
        if (e is global::Autodesk.Revit.DB.Architecture.Room room)
            values["room_area"] = room.Area;
        // Tags also record their host room's unique id and location point, which is the point a
        // move_tag action targets.
        if (e is RoomTag tag)
        {
            values["host_room"] = tag.Room?.UniqueId;
            if (tag.Room?.Location is LocationPoint hostPoint)
                values["host_room_location"] = Point(hostPoint.Point);
        }
        return Json.Dumps(values);
    }

    /// <summary>
    /// Keeps duplicates in a list because callers remove one entry per selected fingerprint: two
    /// selected warnings with the same fingerprint need two matching live warnings. Ids combine
    /// failing and additional elements, drop non-positive values and are deduplicated, mirroring
    /// IdsOf.
    /// </summary>
    private static List<string> CurrentWarningFingerprints(Document doc) => doc.GetWarnings()
        .Select(w => ModelHealthRules.BuildWarningFingerprint(new Dictionary<string, object?>
        {
            ["signature"] = ModelHealthRules.NormalizeWarningSignature(w.GetDescriptionText()),
            ["element_ids"] = w.GetFailingElements().Concat(w.GetAdditionalElements())
                .Select(id => id.Val()).Where(id => id > 0).Distinct().ToList()
        }))
        .ToList();

    /// <summary>Classifies and plans changes without opening a transaction.</summary>
    public static ReviewedWarningRemediation Prepare(Document document,
        IEnumerable<Dictionary<string, object?>> warnings, string prefix = "PRM",
        bool allowDuplicateDeletion = false)
    {
        // Rejects null, invalidated and family documents before any planning.
        if (document is null || !document.IsValidObject || document.IsFamilyDocument)
            throw new InvalidOperationException("An active project document is required.");
        // Round-trips each warning through JSON so the plan works on freshly parsed dictionaries
        // rather than the caller's objects.
        var materialized = warnings.Select(w => (Dictionary<string, object?>)
            Json.Parse(Json.Dumps(w))!).ToList();
        var classified = ModelHealthRules.ClassifyWarningRemediationCandidates(
            materialized, allowDuplicateDeletion);
        // Revalidate from the project at preview time. A stale renderer payload must not be enough to
        // cause deletion/modification of elements.
        var selectedFingerprints = materialized.Select(ModelHealthRules.BuildWarningFingerprint).ToList();
        // Each selected fingerprint consumes one live match. Example: two selected warnings share
        // a fingerprint but only one such warning remains, so the second Remove fails and
        // preparation throws.
        var selectedRemaining = CurrentWarningFingerprints(document);
        foreach (var fingerprint in selectedFingerprints)
            if (!selectedRemaining.Remove(fingerprint))
                throw new InvalidOperationException(
                    "The selected warning changed. Refresh the audit before reviewing remediation.");
        // Snapshots every distinct referenced element, including those that end up with no action,
        // so Execute notices edits to any of them.
        var states = materialized.SelectMany(IdsOf).Distinct()
            .ToDictionary(id => id, id => Snapshot(document, id));
        var actions = new List<WarningRemediationAction>();
        var changed = new HashSet<long>();
        // Every action except unjoin claims its element in changed. One element can therefore get
        // at most one modifying action, though it may also be unjoined. The duplicate pass checks
        // changed so it does not hit this throw.
        void Add(WarningRemediationAction action)
        {
            if (action.Kind != "unjoin" && !changed.Add(action.ElementId))
                throw new InvalidOperationException("Multiple proposed changes target the same element. "
                    + "Review a smaller warning group.");
            actions.Add(action);
        }
        Element? Find(long id) => document.GetElement(id.Create());

        // Only the first two ids of a join warning are used, and an unjoin is planned only if
        // those two elements are joined right now.
        foreach (var w in classified["join"])
        {
            var ids = IdsOf(w);
            if (ids.Count < 2)
                continue;
            var left = Find(ids[0]);
            var right = Find(ids[1]);
            if (left is not null && right is not null
                && JoinGeometryUtils.AreElementsJoined(document, left, right))
                Add(new WarningRemediationAction("unjoin", ids[0], ids[1]));
        }

        // markedIds is shared by all mark warnings, so an element receives at most one new mark
        // even if it appears in several warnings.
        var markedIds = new HashSet<long>();
        int markSequence = 1;
        foreach (var w in classified["mark"])
        {
            var ids = IdsOf(w);
            for (int i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                // In a warning with several ids, the first element keeps its mark and the rest are
                // renumbered; a single-id warning is renumbered. The first id is still added to
                // markedIds, so later warnings will not renumber it either.
                if (!markedIds.Add(id) || (i == 0 && ids.Count > 1))
                    continue;
                var target = Find(id);
                if (target is null)
                    continue;
                // The number is padded to at least three digits, e.g. prefix PRM gives PRM-001,
                // PRM-002. The counter advances before the writability check, so an unwritable
                // parameter leaves a gap in the sequence.
                var value = prefix + "-" + (markSequence++).ToString("D3", CultureInfo.InvariantCulture);
                var parameter = MarkParameter(target);
                if (parameter is not null && !parameter.IsReadOnly
                    && parameter.StorageType == StorageType.String)
                    Add(new WarningRemediationAction("mark", id, 0, value));
            }
        }

        // Clearing the seen-set lets each warning category deduplicate its ids independently.
        markedIds.Clear();
        foreach (var w in classified["spatial"])
        {
            var description = Text(w, "description").ToLowerInvariant();
            foreach (var id in IdsOf(w))
            {
                if (!markedIds.Add(id))
                    continue;
                var element = Find(id);
                // A room is deleted only if its area is effectively zero and it either has no
                // location or the warning text says it is not in a properly enclosed region.
                if (element is global::Autodesk.Revit.DB.Architecture.Room r
                    && r.Area <= 0.000001 && (r.Location is null
                        || description.Contains("not in a properly enclosed")))
                {
                    Add(new WarningRemediationAction("delete_room", id, 0));
                    continue;
                }
                // A tag with its own point location and a placed host room is planned to move from
                // its current point to the room's location point. ApplyChecked later requires the
                // tag to sit at that exact point.
                if (element is RoomTag tag && tag.Room?.Location is LocationPoint host
                    && tag.Location is LocationPoint own)
                {
                    Add(new WarningRemediationAction("move_tag", id, 0, "", own.Point, host.Point));
                    continue;
                }
                // Any other element is deleted only when the text contains one of the keywords and
                // its category id equals the fixed value shown; everything else in the warning is
                // left unchanged.
                if ((description.Contains("separation") || description.Contains("room")
                     || description.Contains("duvar"))
                    && element?.Category is not null
                    && element.Category.Id.SignedValue() == -2000066L)
                    Add(new WarningRemediationAction("delete_separation", id, 0));
            }
        }

        markedIds.Clear();
        foreach (var w in classified["off_axis"])
        {
            foreach (var id in IdsOf(w))
            {
                if (!markedIds.Add(id))
                    continue;
                if (Find(id)?.Location is not LocationCurve lc)
                    continue;
                using var curve = lc.Curve;
                // Only bound straight lines are snapped; arcs and other curve types are skipped.
                if (curve is not Line line || !curve.IsBound)
                    continue;
                var p0 = curve.GetEndPoint(0);
                var p1 = curve.GetEndPoint(1);
                var dx = p1.X - p0.X;
                var dy = p1.Y - p0.Y;
                // Length and angle use only X and Y, so the snap is a plan rotation about the
                // start point.
                var length = Math.Sqrt(dx * dx + dy * dy);
                if (length <= 0.0001)
                    continue;
                var rawAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                // The angle is rounded to the nearest multiple of 45 degrees and snapped only when
                // it is off by more than 0.00001 and at most 1.5 degrees. Example: dx = 10, dy =
                // 0.2 gives about 1.146 degrees, which snaps to 0, so the new end is p0 plus about
                // 10.002 along X.
                var snappedAngle = PyText.Round(rawAngle / 45.0, 0) * 45.0;
                var deviation = Math.Abs(rawAngle - snappedAngle);
                if (deviation <= 0.00001 || deviation > 1.5)
                    continue;
                var radians = snappedAngle * Math.PI / 180.0;
                // The start point and planar length stay fixed, and the end keeps its original Z.
                var end = new XYZ(p0.X + length * Math.Cos(radians),
                                  p0.Y + length * Math.Sin(radians), p1.Z);
                Add(new WarningRemediationAction("snap_axis", id, 0, "", p0, end));
            }
        }

        foreach (var w in classified["overlap_trim"])
        {
            var ids = IdsOf(w);
            if (ids.Count < 2)
                continue;
            // Both elements must be walls whose locations are curves; the next check further
            // requires them to be bound straight lines.
            if (Find(ids[0]) is not Wall left || Find(ids[1]) is not Wall right
                || left.Location is not LocationCurve leftLocation
                || right.Location is not LocationCurve rightLocation)
                continue;
            using var lc = leftLocation.Curve;
            using var rc = rightLocation.Curve;
            if (lc is not Line leftLine || rc is not Line rightLine || !lc.IsBound
                || !rc.IsBound)
                continue;
            var la = lc.GetEndPoint(0);
            var lb = lc.GetEndPoint(1);
            var ra = rc.GetEndPoint(0);
            var rb = rc.GetEndPoint(1);
            var leftAxis = (lb - la).Normalize();
            var rightAxis = (rb - ra).Normalize();
            // The walls must lie on one line: their axes are parallel (same or opposite
            // direction), and the right wall's start lies on the left wall's line.
            if (leftAxis.CrossProduct(rightAxis).GetLength() > 0.000001
                || (ra - la).CrossProduct(leftAxis).GetLength() > 0.000001)
                continue;
            var length = lc.Length;
            // The right wall's end points are projected as distances along the left wall from its
            // start, then sorted into start and end.
            var p0 = (ra - la).DotProduct(leftAxis);
            var p1 = (rb - la).DotProduct(leftAxis);
            var start = Math.Min(p0, p1);
            var end = Math.Max(p0, p1);
            // Example: left from (0,0) to (10,0) and right from (8,0) to (15,0) give start 8, end
            // 15 and length 10, so the left wall is cut back to (0,0)-(8,0).
            if (0 < start && start < length && length < end)
                Add(new WarningRemediationAction("trim_overlap", ids[0], ids[1], "", la,
                                                 la + leftAxis * start));
            else if (start < 0 && 0 < end && end < length)
            {
                // Mirror case: right from (-5,0) to (3,0) gives start -5 and end 3, so the right
                // wall is cut to end at the left wall's start, giving (-5,0)-(0,0). The end points
                // are ordered to keep the right wall's direction. Containment or disjoint walls
                // match neither case and are skipped.
                var cut = la + leftAxis * start;
                Add(new WarningRemediationAction("trim_overlap", ids[1], ids[0], "",
                                                 p0 < p1 ? cut : la, p0 < p1 ? la : cut));
            }
        }

        foreach (var w in classified["duplicate"])
        {
            var description = Text(w, "description").ToLowerInvariant();
            // Only warnings whose text contains one of the two phrases are treated as duplicates.
            if (!description.Contains("identical instances") && !description.Contains("aynı yerde"))
                continue;
            // The lowest id in each group is kept and the rest are deleted, e.g. ids 305, 120, 410
            // keep 120 and delete 305 and 410. Ids already claimed by another action are skipped
            // instead of triggering Add's conflict error.
            var candidates = IdsOf(w).Distinct().OrderBy(x => x).ToList();
            foreach (long id in candidates.Skip(1))
                if (!changed.Contains(id))
                    Add(new WarningRemediationAction("delete_duplicate", id, 0));
        }
        return new ReviewedWarningRemediation(document, actions, states, selectedFingerprints,
            classified);
    }

    /// <summary>
    /// Keeps the preview evidence but narrows mutation to actions a reviewer explicitly selected.
    /// This avoids applying joins or relocations merely because another action in the same
    /// reviewed warning batch was safe.
    /// </summary>
    public static ReviewedWarningRemediation FilterActions(
             ReviewedWarningRemediation review,
             IEnumerable<WarningRemediationAction> selectedActions)
    {
        // The selected actions replace the plan as given. Snapshots, fingerprints and candidates
        // are carried over, so Execute still revalidates every originally reviewed element and
        // reports skips against the full candidate set.
        var actions = selectedActions.ToList();
        return new ReviewedWarningRemediation(
            review.Document, actions,
            review.ElementStates.ToDictionary(kv => kv.Key, kv => kv.Value),
            review.WarningFingerprints.ToList(), review.Candidates);
    }

    /// <summary>Executes the reviewed plan in one well-named transaction.</summary>
    public static Dictionary<string, object?> Execute(Document document,
                                                      ReviewedWarningRemediation review)
    {
        // Requires the document the review was prepared on, which must be writable, not a family,
        // and have no transaction already open, since this method opens its own.
        if (!Equals(document, review.Document) || document is null || !document.IsValidObject
            || document.IsReadOnly || document.IsFamilyDocument || document.IsModifiable)
            throw new InvalidOperationException("The reviewed project document is not available for a checked transaction.");

        // Runs once before the transaction opens and again inside it before any edit. After the
        // edits the snapshots no longer match, so it must not run later.
        void Revalidate()
        {
            // Concurrent edits must abort the transaction rather than changing a different element.
            foreach (var kv in review.ElementStates)
                if (Snapshot(document, kv.Key) != kv.Value)
                    throw new InvalidOperationException("Reviewed warning elements changed. Refresh the "
                        + "preview before applying.");
            // Uses the same one-removal-per-fingerprint rule as Prepare.
            var currentWarnings = CurrentWarningFingerprints(document);
            foreach (var fingerprint in review.WarningFingerprints)
                if (!currentWarnings.Remove(fingerprint))
                    throw new InvalidOperationException("Reviewed warning no longer matches the active document.");
        }

        // Postcondition after regeneration: deleted targets are gone, unjoined pairs are no longer
        // joined, marks equal the planned value and tags sit at their planned point. For every
        // other action, the curve end points must equal the planned Start and End within Revit's
        // tolerance. It returns false rather than throwing, and is also passed to
        // Transactions.ExecuteChecked.
        bool ApplyChecked()
        {
            foreach (var action in review.Actions)
            {
                var target = document.GetElement(action.ElementId.Create());
                if (action.Kind.StartsWith("delete_", StringComparison.Ordinal))
                {
                    if (target is not null)
                        return false;
                    continue;
                }
                if (target is null)
                    return false;
                if (action.Kind == "unjoin")
                {
                    var other = document.GetElement(action.SecondaryId.Create());
                    if (other is null || JoinGeometryUtils.AreElementsJoined(
                            document, target, other))
                        return false;
                }
                else if (action.Kind == "mark")
                {
                    if (MarkParameter(target)?.AsString() != action.Mark)
                        return false;
                }
                else if (action.Kind == "move_tag")
                {
                    if (target.Location is not LocationPoint p
                        || !p.Point.IsAlmostEqualTo(action.End))
                        return false;
                }
                else if (target.Location is not LocationCurve location)
                    return false;
                else
                {
                    using var curve = location.Curve;
                    if (!curve.GetEndPoint(0).IsAlmostEqualTo(action.Start)
                        || !curve.GetEndPoint(1).IsAlmostEqualTo(action.End))
                        return false;
                }
            }
            return true;
        }

        List<long> Ids(string kind) => review.Actions.Where(a => a.Kind == kind)
            .Select(a => a.ElementId).ToList();

        // Checking before the transaction lets a stale plan fail without ever starting one.
        Revalidate();
        var deleted = new HashSet<long>();
        // Every planned deletion target may disappear, so one delete can remove another planned
        // target as a dependent.
        var allowedDeletes = review.Actions.Where(a => a.Kind.StartsWith("delete_", StringComparison.Ordinal))
            .Select(a => a.ElementId).ToHashSet();
        return Transactions.ExecuteChecked(document,
            "Veltavex Warning Auto-Remediation",
            () =>
            {
                // Repeated inside the transaction, immediately before the first edit.
                Revalidate();
                // Actions run in stored order, which Prepare builds as unjoins, marks, spatial
                // fixes, axis snaps, overlap trims, then duplicate deletions.
                foreach (var action in review.Actions)
                {
                    var element = document.GetElement(action.ElementId.Create());
                    if (action.Kind.StartsWith("delete_", StringComparison.Ordinal))
                    {
                        if (element is null && deleted.Contains(action.ElementId))
                            continue; // identical nonhosted instances may delete together
                        if (element is null)
                            throw new InvalidOperationException("Reviewed deletion target disappeared.");
                        // Delete returns the ids of every element it removed, dependents included.
                        // Any id outside the planned deletions stops the run with an exception.
                        var ids = document.Delete(element.Id).Select(id => id.Val()).ToList();
                        if (ids.Any(id => !allowedDeletes.Contains(id)))
                            throw new InvalidOperationException("Deletion includes dependent elements outside the reviewed set. No changes retained.");
                        // Recorded so that a later target already removed as a dependent of this
                        // delete is skipped instead of being reported as missing.
                        deleted.UnionWith(ids);
                        continue;
                    }
                    if (element is null)
                        throw new InvalidOperationException("Reviewed target disappeared.");
                    // SecondaryId holds the other element of the pair.
                    if (action.Kind == "unjoin")
                        JoinGeometryUtils.UnjoinGeometry(document, element,
                                                document.GetElement(action.SecondaryId.Create()));
                    else if (action.Kind == "mark")
                    {
                        var parameter = MarkParameter(element);
                        if (parameter is null || parameter.IsReadOnly || !parameter.Set(action.Mark))
                            throw new InvalidOperationException("The reviewed Mark write was refused.");
                    }
                    else if (action.Kind == "move_tag")
                    {
                        if (element.Location is not LocationPoint tagLocation
                            || !tagLocation.Move(action.End - tagLocation.Point))
                            throw new InvalidOperationException("The reviewed tag move was refused.");
                    }
                    else
                    {
                        if (element.Location is not LocationCurve location)
                            throw new InvalidOperationException(
                                    "Reviewed linear geometry is no longer available.");
                        // Every kind not handled above ends here; in Prepare's plan that means
                        // snap_axis and trim_overlap. The location curve is replaced with a bound
                        // line between the planned points.
                        using var constrained = Line.CreateBound(action.Start, action.End);
                        location.Curve = constrained;
                    }
                }
                // Regeneration makes the join state and locations read by ApplyChecked reflect the
                // edits.
                document.Regenerate();
                if (!ApplyChecked())
                    throw new InvalidOperationException("Warning remediation postcondition failed.");

                var rows = review.Actions.Select(a => new Dictionary<string, object?>
                {
                    ["action"] = a.Kind,
                    ["element_id"] = a.ElementId,
                    ["secondary_id"] = a.SecondaryId,
                    ["mark"] = a.Mark
                }).ToList();
                var joinRows = review.Actions.Where(a => a.Kind == "unjoin")
                    .Select(a => new[] { a.ElementId, a.SecondaryId }).ToList();
                var unresolvedJoins = new List<Dictionary<string, object?>>();
                // A join candidate is reported as skipped when it has fewer than two ids, or when
                // its ordered first pair has no unjoin action, because it was not joined at
                // preparation or the action was not selected.
                foreach (var w in review.Candidates["join"])
                {
                    var ids = IdsOf(w);
                    if (ids.Count < 2)
                        unresolvedJoins.Add(new Dictionary<string, object?>
                        {
                            ["warning_index"] = w.TryGetValue("warning_index", out var i) ? i : 0,
                            ["reason"] = "Fewer than 2 elements"
                        });
                    else if (!joinRows.Any(p => p[0] == ids[0] && p[1] == ids[1]))
                        unresolvedJoins.Add(new Dictionary<string, object?> { ["pair"] = ids.Take(2).ToArray(),
                            ["reason"] = "Not joined or API refused" });
                }
                // These id lists feed both the per-category result blocks and the summary counts.
                var marked = Ids("mark");
                var deletedRooms = Ids("delete_room");
                var relocatedTags = Ids("move_tag");
                var separationLines = Ids("delete_separation");
                var snappedLines = Ids("snap_axis");
                var duplicateDeleted = Ids("delete_duplicate");
                var trimmed = review.Actions.Where(a => a.Kind == "trim_overlap")
                    .Select(a => new[] { a.ElementId, a.SecondaryId }).ToList();
                // Kept duplicates are recomputed from the candidates as the lowest id of each
                // qualifying group, whichever deletions were actually selected.
                var keptDuplicates = review.Candidates["duplicate"]
                    .Where(w => Text(w, "description").ToLowerInvariant().Contains("identical instances")
                                || Text(w, "description").ToLowerInvariant().Contains("aynı yerde"))
                    .Select(w => IdsOf(w).Distinct().OrderBy(x => x).ToList()).Where(g => g.Count >= 2)
                    .Select(g => g[0]).ToList();
                // An overlap pair counts as trimmed when some trim action holds both ids, in
                // either order.
                var unresolvedOverlaps = review.Candidates["overlap_trim"]
                    .Select(IdsOf).Where(ids => ids.Count >= 2 && !trimmed.Any(p =>
                        p.Contains(ids[0]) && p.Contains(ids[1]))).Select(ids => ids.Take(2).ToArray()).ToList();
                // The summary string is built from the same counts as the structured results; the
                // three spatial counts are added together.
                return new Dictionary<string, object?>
                {
                    ["dry_run"] = false, ["total_remediated"] = rows.Count,
                    ["manual_review_count"] = review.ManualReviewCount,
                    ["rows"] = rows,
                    ["join_result"] = new Dictionary<string, object?> { ["unjoined_count"] = joinRows.Count,
                        ["unjoined_pairs"] = joinRows, ["skipped_count"] = unresolvedJoins.Count,
                        ["skipped_pairs"] = unresolvedJoins },
                    ["mark_result"] = new Dictionary<string, object?> { ["updated_count"] = marked.Count,
                        ["updated_element_ids"] = marked, ["assigned_marks"] = review.Actions
                        .Where(a => a.Kind == "mark").ToDictionary(a => a.ElementId.ToString(CultureInfo.InvariantCulture), a => a.Mark) },
                    ["spatial_result"] = new Dictionary<string, object?> {
                        ["deleted_room_count"] = deletedRooms.Count, ["deleted_room_ids"] = deletedRooms,
                        ["relocated_tag_count"] = relocatedTags.Count, ["relocated_tag_ids"] = relocatedTags,
                        ["skipped_ids"] = review.Candidates["spatial"].SelectMany(IdsOf).Distinct()
                                .Except(deletedRooms).Except(relocatedTags).ToList() },
                    ["separation_line_result"] = new Dictionary<string, object?> {
                        ["deleted_line_count"] = separationLines.Count,
                        ["deleted_line_ids"] = separationLines },
                    ["off_axis_result"] = new Dictionary<string, object?> {
                        ["snapped_count"] = snappedLines.Count, ["snapped_element_ids"] = snappedLines,
                        ["skipped_ids"] = review.Candidates["off_axis"].SelectMany(IdsOf).Distinct().Except(snappedLines).ToList() },
                    ["overlap_trim_result"] = new Dictionary<string, object?> {
                        ["trimmed_count"] = trimmed.Count, ["trimmed_pairs"] = trimmed,
                        ["skipped_pairs"] = unresolvedOverlaps },
                    ["duplicate_result"] = new Dictionary<string, object?> {
                        ["kept_count"] = keptDuplicates.Count,
                        ["kept_element_ids"] = keptDuplicates, ["deleted_count"] = duplicateDeleted.Count,
                        ["deleted_element_ids"] = duplicateDeleted },
                    ["status_tr"] = $"Otomatik Onarım Tamamlandı: Toplam {rows.Count} uyarı aksiyonu uygulandı "
                        + $"(Join: {joinRows.Count}, Mark: {marked.Count}, Oda/Çizgi: {deletedRooms.Count + relocatedTags.Count + separationLines.Count}, "
                        + $"Aks Hizalama: {snappedLines.Count}, Çakışma Kırpma: {trimmed.Count}, Mükerrer Silinen: {duplicateDeleted.Count})."
                };
            },
            () => ApplyChecked(),
            null);
    }
}
