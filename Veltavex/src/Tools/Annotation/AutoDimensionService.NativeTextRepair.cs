/*
 * Moves native Revit dimension text off colliding drawing content, then reduces view and room
 * state to plain values. RepairNativeTrackedText runs inside one checked transaction. For each
 * eligible view it picks that view's finished room boundary dimensions and hands their ids to
 * ResolveNativeTextCollisions. That method runs solver passes against captured native scenes:
 * apply the moves, regenerate, capture again, then keep the batch, roll back single labels, or
 * undo it all. The remaining helpers turn view settings, crop bounds and room finish boundaries
 * into arrays and a JSON snapshot that does not depend on where or in which direction a loop
 * starts.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    /// <summary>
    /// Returns the last accepted scene's layout plus counts and settings. A negative
    /// maxNativePasses runs no passes, so the layout of the first capture comes back with adjusted
    /// ids relative to the desired points.
    /// </summary>
    private static Dictionary<string, object?> ResolveNativeTextCollisions(Document doc, View view,
        IEnumerable<long> dimensionIds, bool allowExisting = false, int maxNativePasses = 3,
        bool textFirst = false, int? maxModelIncrease = 3)
    {
        var ids = dimensionIds.ToList();
        var state = CaptureNativeDrawing(doc, view, ids, allowExisting);
        // Desired model point for each mutable label: its anchor shifted by the dx/dy view offsets
        // through the view's Right/Up axes and Factor. Labels that are not mutable get no entry,
        // so they are never moved; a repeated label id throws here.
        var desired = DrawingRows(state.Plain["labels"])
            .Where(label => GetBool(label, "mutable", false)).Select(label => new
            {
                id = (string)label["id"]!,
                point = RenderedDimensionLayoutRules.ViewToModel(
                    label["anchor"],
                    GetDouble(label, "dx")!.Value,
                    GetDouble(label, "dy")!.Value,
                    state.Right!,
                    state.Up!,
                    state.Factor)
            }).ToDictionary(item => item.id, item => item.point, StringComparer.Ordinal);
        // Per-label model contact counts, taken from a precomputed "model_contact_counts" entry
        // when it is present. Otherwise every label starts at zero and each "label_model_stroke"
        // detail adds one to its pair's first id, so two such details naming L1 first give L1 a
        // count of 2.
        static Dictionary<string, int> Contacts(NativeDrawingScene scene)
        {
            if (scene.Layout.TryGetValue("model_contact_counts", out var native))
            {
                if (native is IDictionary<string, object?> dictionary)
                    return dictionary.ToDictionary(
                        pair => pair.Key,
                        pair => Convert.ToInt32(pair.Value, System.Globalization.CultureInfo.InvariantCulture),
                        StringComparer.Ordinal);
                if (native is IDictionary<string, int> typed)
                    return new Dictionary<string, int>(typed, StringComparer.Ordinal);
            } var counts = DrawingRows(scene.Plain["labels"]).ToDictionary(label => (string)label["id"]!, _ => 0, StringComparer.Ordinal);
            var detailCollisions = scene.Layout.TryGetValue("collision_details", out var details) ? details : null;
            foreach (var item in DrawingRows(detailCollisions))
                if (GetString(item, "kind", "") == "label_model_stroke")
                {
                    var pair = DrawingStrings(item["pair"]);
                    counts[pair[0]] = counts.TryGetValue(pair[0], out var value) ? value + 1 : 1;
                }
            return counts; } static int Compare(IReadOnlyList<int> first, IReadOnlyList<int> last)
        {
            for (var index = 0; index < first.Count; index++)
                if (first[index] != last[index]) return first[index].CompareTo(last[index]);
            return 0;
        } var initialHorizontal = new Dictionary<string, object?>(state.Layout);
        var nativePasses = 0; var rejectedBatches = 0;
        var partiallyRestored = new HashSet<string>(StringComparer.Ordinal);
        // Baseline contact counts stay fixed at the first capture for every pass, so the allowed
        // increase never compounds across passes.
        var baseline = Contacts(state);
        for (var pass = 0; pass < Math.Max(0, maxNativePasses); pass++)
        {
            // Gives the solver where each movable label would sit at its desired point. The box
            // centre in view units is shifted by the offset from the handle to the target,
            // projected on Right/Up and scaled by Factor. For a box [0,0,10,4] the centre is
            // (5,2); an offset of 0.1 along Right with Factor 100 gives x = 15.
            var nativeMeasurements = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (var label in DrawingRows(state.Plain["labels"]))
            {
                var id = (string)label["id"]!;
                if (desired.ContainsKey(id) && state.Handles.ContainsKey(id) &&
                    label.TryGetValue("box", out var value) && value is not null)
                {
                    var box = ((System.Collections.IEnumerable)value).Cast<object?>().Select(item => Convert.ToDouble(item,
                        System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    var delta = desired[id] - state.Handles[id].Position;
                    nativeMeasurements[id] = new[]
                    {
                        (box[0] + box[2]) * .5 + delta.DotProduct(state.Right!) * state.Factor,
                        (box[1] + box[3]) * .5 + delta.DotProduct(state.Up!) * state.Factor
                    };
                }
            } var rendered = RenderedDimensionLayoutRules.SolveRenderedLayout(
                DrawingRows(state.Plain["labels"]), DrawingRows(state.Plain["obstacles"]),
                state.Plain["bounds"] as double[], DrawingStrings(state.Plain["unknowns"]),
                displacementOrigins: nativeMeasurements.Count == 0 ? null : nativeMeasurements, textFirst: textFirst,
                maxModelIncrease: maxModelIncrease, modelBaseline: baseline);
            // Keeps each handle's original and moved positions so a rejected label or batch can be
            // put back exactly.
            var applied = new List<(string Id, NativeTextHandle Handle, XYZ Original, XYZ Moved)>();
            foreach (var move in DrawingRows(rendered["moves"]))
            {
                var id = (string)move["id"]!;
                if (!desired.ContainsKey(id) || !state.Handles.TryGetValue(id, out var handle)) continue;
                var original = handle.Position;
                // Solver moves come in view units, so dx and dy are divided by Factor before being
                // applied along the view's Right and Up axes.
                var candidate = original + state.Right! * (Convert.ToDouble(move["dx"], System.Globalization.CultureInfo.InvariantCulture) / state.Factor)
                                + state.Up! * (Convert.ToDouble(move["dy"], System.Globalization.CultureInfo.InvariantCulture) / state.Factor);
                // Skips any move that would land more than 18 view units from the label's desired
                // point; the extra millionth absorbs rounding at exactly 18.
                if (candidate.DistanceTo(desired[id]) * state.Factor > 18.000001) continue;
                handle.Position = candidate;
                applied.Add((id, handle, original, candidate));
            } if (applied.Count == 0) break; doc.Regenerate();
            // If Revit snapped or altered a placed position by more than 1e-6, the method throws
            // instead of scoring a layout it did not ask for.
            foreach (var item in applied)
                if (item.Handle.Position.DistanceTo(item.Moved) > 1e-6)
                    throw new InvalidOperationException("Revit did not retain the rendered dimension text position.");
            var candidateScene = CaptureNativeDrawing(doc, view, ids, allowExisting); nativePasses += 1;
            // A label is rejected when it became unmapped after this batch but was mapped before
            // it.
            var rejected = new HashSet<string>(DrawingStrings(candidateScene.Plain["unmapped_label_ids"])
                .Except(DrawingStrings(state.Plain["unmapped_label_ids"])), StringComparer.Ordinal);
            // In text-first mode a label is also rejected when its contacts exceed baseline plus
            // increase. With baseline 1 and increase 3, a count of 5 is rejected and 4 is kept.
            if (textFirst && maxModelIncrease is not null)
            {
                foreach (var (id, count) in Contacts(candidateScene))
                    if (count > (baseline.TryGetValue(id, out var original) ? original : 0) + maxModelIncrease.Value)
                        rejected.Add(id);
            } var rolledBack = false;
            // Only rejected labels go back to their old positions. partiallyRestored collects them
            // over every pass for the report.
            foreach (var item in applied)
                if (rejected.Contains(item.Id)) { item.Handle.Position = item.Original; partiallyRestored.Add(item.Id); rolledBack = true; }
            // After a partial rollback the scene is captured again, so the checks below judge the
            // layout that actually remains.
            if (rolledBack) { doc.Regenerate(); candidateScene = CaptureNativeDrawing(doc, view, ids, allowExisting); }
            // The whole batch is undone when text-first still leaves a label over its allowed
            // baseline-plus-increase model contacts, or when the new score is not strictly better
            // than the previous one; ties count as no gain.
            if (textFirst && maxModelIncrease is not null && Contacts(candidateScene).Any(pair =>
                    pair.Value > (baseline.TryGetValue(pair.Key, out var limit) ? limit : 0) + maxModelIncrease.Value)
                || Compare(RenderedDimensionLayoutRules.Score(candidateScene.Layout), RenderedDimensionLayoutRules.Score(state.Layout)) >= 0)
            {
                // Every move in the batch is reverted, and the restored score must equal the
                // previous one or the method throws. Any undone batch ends all remaining passes.
                foreach (var item in applied) item.Handle.Position = item.Original; doc.Regenerate();
                var restored = CaptureNativeDrawing(doc, view, ids, allowExisting);
                if (Compare(RenderedDimensionLayoutRules.Score(restored.Layout), RenderedDimensionLayoutRules.Score(state.Layout)) != 0)
                    throw new InvalidOperationException("Revit did not restore the previous rendered layout.");
                rejectedBatches += 1; state = restored; break;
            }
            // The batch is accepted, and passes stop early once the layout reports itself clear.
            state = candidateScene; if (GetBool(state.Layout, "clear", false)) break;
        } var adjusted = desired.Where(pair =>
            { var h = state.Handles[pair.Key]; return h.Position.DistanceTo(pair.Value) * state.Factor > .000001; })
            .Select(pair => pair.Key).OrderBy(id => id, StringComparer.Ordinal).ToList();
        // adjusted lists, in ordinal order, each label whose final handle lies more than a
        // millionth of a view unit from its desired point. initial_collision_count comes from the
        // pre-move copy and needs its "collisions" entry to exist.
        var updated = new Dictionary<string, object?>(state.Layout)
        {
            ["adjusted_label_ids"] = adjusted,
            ["adjusted_count"] = adjusted.Count,
            ["initial_collision_count"] = ((System.Collections.IEnumerable)initialHorizontal["collisions"]!).Cast<object>().Count()
        };
        updated["native_passes"] = nativePasses;
        updated["rejected_batches"] = rejectedBatches;
        updated["existing_text_repair_authorized"] = allowExisting;
        updated["text_first"] = textFirst;
        // The contact limit is reported only in text-first mode; otherwise it is null even if a
        // value was passed.
        updated["max_model_contact_increase"] = textFirst ? maxModelIncrease : null;
        updated["original_model_contact_counts"] = baseline;
        updated["partially_restored_label_ids"] = partiallyRestored.OrderBy(id => id, StringComparer.Ordinal).ToList();
        updated["method"] = "native_rendered_text_and_curves";
        // The final scene's labels, obstacles and unmapped ids travel with the layout, as the repair report reads them.
        updated["labels"] = state.Plain["labels"];
        updated["obstacles"] = state.Plain["obstacles"];
        updated["unmapped_label_ids"] = state.Plain["unmapped_label_ids"];
        return updated;
    }

    /// <summary>
    /// Uses the eligible views among those given, falling back to the active view only when none
    /// qualify. A null selection falls back to the stored selection, and an empty set means every
    /// matching dimension.
    /// </summary>
    private Dictionary<string, object?> RepairNativeTrackedText(IList<View> views, ICollection<ElementId>? selectedIds)
    {
        var targetViews = views.Where(IsDimensionEligibleView).ToList();
        if (targetViews.Count == 0 && IsDimensionEligibleView(_activeView)) targetViews.Add(_activeView);
        var selected = new HashSet<long>((selectedIds ?? _selectedIds).Select(id => id.Value()));
        var reports = new List<Dictionary<string, object?>>();
        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        var records = new Dictionary<string, string>(StringComparer.Ordinal);
        var inspected = 0;
        // All views are handled in one checked transaction, so every regenerate and rollback in
        // the passes happens inside it.
        Transactions.ExecuteChecked(_doc, "Resolve drawing dimension text collisions", () =>
        {
            foreach (var view in targetViews)
            {
                // Keeps dimensions that depend on the view, are owned by that same view, and are
                // finished room boundary dimensions.
                var ids = view.GetDependentElements(new ElementClassFilter(typeof(Dimension)))
                    .Where(item => _doc.GetElement(item) is Dimension dimension && dimension.View?.Id == view.Id
                                   && DimensionLayoutEngine.IsFinishedRoomBoundaryDimension(dimension))
                    .ToList();
                if (selected.Count > 0) ids = ids.Where(item => selected.Contains(item.Value())).ToList();
                // Sorting by element id fixes the order in which dimensions are recorded and
                // handed to the resolver.
                ids.Sort((left, right) => left.Value().CompareTo(right.Value()));
                inspected += ids.Count;
                foreach (var id in ids)
                {
                    // Under each dimension key, the element's UniqueId is kept, along with a JSON
                    // record of that dimension's labels captured on their own before any repair.
                    expected[DimensionLayoutEngine.DimensionKey(id)] = _doc.GetElement(id).UniqueId;
                    records[DimensionLayoutEngine.DimensionKey(id)] = JsonSerializer.Serialize(
                        DrawingRows(CaptureNativeDrawing(_doc, view, new[] { id.Value() }).Plain["labels"]));
                }
                var report = ResolveNativeTextCollisions(_doc, view, ids.Select(item => item.Value()));
                // A view's report is kept only when its final scene has labels, obstacles or
                // unmapped ids.
                if (DrawingRows(report["labels"]).Count > 0 || DrawingRows(report["obstacles"]).Count > 0 || DrawingStrings(report["unmapped_label_ids"]).Count > 0)
                    reports.Add(report);
            }
        });
        // The fixed count adds up adjusted_count over the kept reports only.
        var fixedCount = reports.Sum(report => Convert.ToInt32(report["adjusted_count"],
            System.Globalization.CultureInfo.InvariantCulture));
        return new Dictionary<string, object?>
        {
            ["success"] = true,
            ["inspected_count"] = inspected,
            ["fixed_count"] = fixedCount,
            ["reports"] = reports,
            ["status_text"] = $"Checked {inspected} eligible dimension rows; repositioned {fixedCount} labels using retained native render evidence."
        };
    }

    private static double[] PointState(XYZ value) => new[] { value.X, value.Y, value.Z };

    /// <summary>
    /// Null bounds give null. The box is disposed after its min, max, transform origin and three
    /// basis vectors are copied into six coordinate triples.
    /// </summary>
    private static object? BoundsState(BoundingBoxXYZ? box)
    {
        if (box is null) return null;
        using (box)
            return new object[] { PointState(box.Min), PointState(box.Max), PointState(box.Transform.Origin),
                PointState(box.Transform.BasisX), PointState(box.Transform.BasisY), PointState(box.Transform.BasisZ) };
    } private static long? ParameterId(Element element, BuiltInParameter parameter)
    {
        var parameterValue = element.get_Parameter(parameter);
        // Returns null when the parameter is missing or does not store an element id, and also for
        // non-positive ids.
        if (parameterValue?.StorageType != StorageType.ElementId) return null;
        var identifier = parameterValue.AsElementId().SafeValue();
        return identifier > 0 ? identifier : null;
    }

    /// <summary>
    /// Builds an ordered fingerprint of the view from its identity, template, scale, axes,
    /// parameter state, crop, vertical range, level, design option and reference level, so any
    /// change to these alters the array.
    /// </summary>
    private static object? NativeRoomViewState(Document doc, View view)
    {
        var vertical = Veltavex.Tools.UnderlayViewPrep.UnderlayViewPrepService.ResolveViewVerticalBoundsFt(doc, view);
        // Missing design options and non-positive ids are both reported as null.
        var design = view.DesignOption?.Id.SafeValue() ?? 0L;
        return new object?[] { view.UniqueId, view.Id.Value(), view.ViewTemplateId.SignedOr(-1L), view.Scale,
            PointState(view.Origin), PointState(view.RightDirection), PointState(view.UpDirection), PointState(view.ViewDirection),
            DimensionReferences.ParameterState(view), view.CropBoxActive, BoundsState(view.CropBox),
            vertical.BottomFeet, vertical.TopFeet, vertical.HeightFeet,
            ParameterId(view, BuiltInParameter.PLAN_VIEW_LEVEL), design <= 0 ? null : design,
            ParameterId(view, BuiltInParameter.VIEWER_REFERENCE_LEVEL) };
    }

    /// <summary>
    /// Returns one segment list per finish-face boundary loop of the room, and an empty list when
    /// Revit gives no loops.
    /// </summary>
    private static List<List<Dictionary<string, object?>>> CaptureFinishBoundaries(Document doc, Room room)
    {
        var results = new List<List<Dictionary<string, object?>>>();
        using var options = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };
        var loops = room.GetBoundarySegments(options);
        if (loops is null) return results;
        foreach (var rawLoop in loops)
        {
            var segments = new List<Dictionary<string, object?>>();
            foreach (var raw in rawLoop)
                using (raw)
                using (var geometry = raw.GetCurve())
                {
                    var ownerId = raw.ElementId.SignedOr(-1L);
                    // The owner element is looked up only for positive ids, so wall_id stays null
                    // for unowned or linked segments.
                    var owner = ownerId > 0 ? doc.GetElement(raw.ElementId) : null;
                    // A straight line keeps just its two endpoints, other curves are tessellated,
                    // and a missing curve yields no points.
                    var points = geometry is null ? new List<XYZ>() : geometry is Line line
                        ? new List<XYZ> { line.GetEndPoint(0), line.GetEndPoint(1) } : geometry.Tessellate().ToList();
                    segments.Add(new Dictionary<string, object?>
                    {
                        ["wall_id"] = owner is Wall ? ownerId : null,
                        ["owner_id"] = ownerId,
                        ["owner_uid"] = owner?.UniqueId ?? "",
                        ["linked_owner_id"] = raw.LinkElementId.SignedOr(-1L),
                        ["straight"] = geometry is Line,
                        ["points_3d"] = points.Select(PointState).ToArray(),
                        ["points"] = points.Select(point => new[] { point.X, point.Y }).ToArray()
                    });
                }
            results.Add(segments);
        }
        return results;
    }

    /// <summary>
    /// Makes a room boundary record independent of loop start and direction. Each loop is written
    /// in both directions at every starting segment, and the ordinally smallest JSON is kept. A
    /// loop A,B,C yields ABC, BCA, CAB and the reversed CBA, BAC, ACB, so any of these orders gives
    /// the same string.
    /// </summary>
    private static string NativeRoomSnapshot(List<Dictionary<string, object?>> records)
    {
        var snapshot = new List<Dictionary<string, object?>>();
        foreach (var record in records)
        {
            var item = new Dictionary<string, object?>(record);
            var loops = new List<string>();
            foreach (var loop in (List<List<Dictionary<string, object?>>>)record["loops"]!)
            {
                var forward = loop.Select(segment => (object)new object[]
                {
                    segment["owner_id"]!, segment["owner_uid"]!, segment["wall_id"] ?? 0L, segment["linked_owner_id"]!,
                    segment["straight"]!, segment["points_3d"]!
                }).ToList();
                // Reversing a loop also reverses each segment's points, so a traversal backwards
                // matches geometry that was captured the other way.
                var reverse = loop.AsEnumerable().Reverse().Select(segment => (object)new object[]
                {
                    segment["owner_id"]!, segment["owner_uid"]!, segment["wall_id"] ?? 0L, segment["linked_owner_id"]!,
                    segment["straight"]!, ((double[][])segment["points_3d"]!).AsEnumerable().Reverse().ToArray()
                }).ToList();
                var rotations = new List<string>();
                foreach (var ring in new[] { forward, reverse })
                    for (var start = 0; start < ring.Count; start += 1)
                        rotations.Add(Json.Dumps(ring.Skip(start).Concat(ring.Take(start)).ToList()));
                // An empty loop produces no rotations and is written as an empty JSON list.
                loops.Add(rotations.Count == 0 ? "[]" : rotations.OrderBy(value => value, StringComparer.Ordinal).First());
            }
            item.Remove("loops");
            // Loop strings are sorted, so the order in which Revit lists a room's loops does not
            // change the snapshot.
            item["boundary"] = loops.OrderBy(value => value, StringComparer.Ordinal).ToList();
            snapshot.Add(item);
        }
        return Json.Dumps(snapshot);
    }

}
