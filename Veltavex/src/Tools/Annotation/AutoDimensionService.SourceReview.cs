/*
 * Builds a JSON snapshot of everything a dimensioning run depends on: the source views, their
 * measured and context walls with inserts, visible grids and column-category elements, and the
 * dimension type. EnsureCurrentSources recomputes that snapshot and compares it with
 * reviewedSources, so a snapshot must already be stored there, then runs the overview guards.
 * Elements are added in id order, so unchanged sources produce an identical string.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    private sealed partial class SourceReviewScope
    {
        /// <summary>
        /// States are appended in a fixed order: per-view wall data first, then grids and columns
        /// per view, and the dimension type last. Reordering any step changes the string and breaks
        /// comparison with earlier snapshots.
        /// </summary>
        internal string SourceState()
        {
            var states = new List<object?>();
            foreach (var entry in perViewList)
            {
                var view = (View)entry["view"]!;
                // A deleted view, or one from another document, throws instead of being skipped,
                // so it can never yield a matching snapshot.
                if (!view.IsValidObject || !Equals(view.Document, service._doc))
                    throw new System.InvalidOperationException("A source view is no longer available.");
                states.Add(NativeRoomViewState(service._doc, view));
                // The overview annotation state is recorded only for layout family index 1.
                if (layoutFamilyIndex == 1)
                    states.Add(OverviewAnnotationState(service._doc, view));
                // The last argument is true when walls are limited by selection or by an
                // allowed-type filter.
                if (nativeRoomDimensions)
                    states.Add(NativeRoomSnapshot(CaptureNativeRooms(
                        service._doc,
                        view,
                        new HashSet<System.Int64>(((List<Wall>)entry["measured_walls"]!).Select(w => Ids.Value(w.Id))),
                        selectedWallsOnly || allowedWallTypes is not null)));
                // Sorting by id keeps the snapshot independent of list order; for example, walls
                // with ids 7 and 3 are always written as 3 then 7.
                foreach (var wallElement in ((List<Wall>)entry["context_walls"]!).OrderBy(w => Ids.Value(w.Id)))
                {
                    if (!wallElement.IsValidObject || !Equals(wallElement.Document, service._doc))
                        throw new System.InvalidOperationException("A source wall is no longer available.");
                    states.Add(new object?[]
                    {
                        wallElement.UniqueId,
                        DimensionReferences.ParameterState(wallElement),
                        DimensionReferences.ProfileState(wallElement),
                        DimensionReferences.SolidState(wallElement, null)
                    });
                    // A curtain envelope is captured only in surface-lane layout and only for
                    // walls whose host geometry is curtain-based.
                    if (surfaceLaneLayout && DimensionReferences.UsesCurtainHostGeometry(wallElement))
                        states.Add(CaptureCurtainEnvelope(wallElement).State);
                    // All four FindInserts flags are true, and inserts are also sorted by id.
                    foreach (var insertId in wallElement.FindInserts(true, true, true, true).OrderBy(Ids.Value))
                    {
                        var insert = service._doc.GetElement(insertId) ?? throw new System.InvalidOperationException(
                            "A source opening is no longer available.");
                        states.Add(new object?[]
                        {
                            insert.UniqueId,
                            DimensionReferences.ParameterState(insert),
                            DimensionReferences.SolidState(insert, null)
                        });
                    }
                }
            }
            // An element visible in several source views is recorded once for each view.
            foreach (var entry in perViewList)
            {
                var sourceView = (View)entry["view"]!;
                using (var gathered = new FilteredElementCollector(service._doc, sourceView.Id))
                {
                    // An element is kept only if it is not hidden in this view and it is either a
                    // grid with grids enabled, or in one of two fixed categories with columns
                    // enabled.
                    foreach (var element in gathered.WhereElementIsNotElementType().Where(element =>
                                 !element.IsHidden(sourceView) &&
                                 ((includeGrids && element is Grid) ||
                                  (includeColumns && element.Category is not null && (Ids.SignedValue(element.Category.Id) == -2000100L || Ids.SignedValue(element.Category.Id) == -2001330L)))
                        ).OrderBy(element => Ids.Value(element.Id)))
                    {
                        states.Add(new object?[] { element.UniqueId, DimensionReferences.ParameterState(element), DimensionReferences.SolidState(element, null) });
                    }
                }
            }
            // The dimension type goes last, so a style or format change also alters the snapshot.
            states.Add(new object?[]
            {
                dimType.UniqueId,
                DimensionReferences.ParameterState(dimType),
                DimensionReferences.NativeFormatState(service._doc, dimType)
            });
            return Json.Dumps(states, null, 128);
        }

        internal void EnsureCurrentSources()
        {
            // Any difference from the reviewed snapshot aborts the operation before the guards
            // run.
            if (SourceState() != reviewedSources)
                throw new System.InvalidOperationException(
                    "Source geometry, view or dimension style changed during the operation.");
            foreach (var guard in overviewGuards)
                guard();
        }
    }
}
