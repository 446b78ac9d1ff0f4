/*
 * Measures wall areas in a Revit document and writes a chosen area figure back to a wall
 * parameter. Exact measurement starts from each wall's computed area. It discovers the wall's
 * inserts and cutting voids and deletes them inside a SubTransaction or Transaction that is always
 * rolled back. After regenerating, it re-reads the area and then checks that the rollback restored
 * the wall and every deleted element. MeasureWallsBatch shares one such probe across many walls
 * and falls back to MeasureWall for any wall it cannot read from the shared probe.
 * BuildFastWallAreaMeasurements uses that batch, or an estimate from insert width and height.
 * WriteAreas re-measures every wall before writing inside one transaction group and checks the
 * values before and after commit.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;

using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.WallAreaCalculator
{
    /// <summary>
    /// Wall area measurement and writing via Revit API.
    /// Exact measurement uses rollback-only insert deletion probing.
    /// </summary>
    public static partial class WallAreaService
    {
        /// <summary>
        /// User-requested cancellation; throws <see cref="AreaCancelledException"/>.
        /// </summary>
        private static void CheckCancelled(Func<bool> cancelled)
        {
            // A null delegate means the operation cannot be cancelled. The delegate is polled at
            // loop heads and before probes, so cancellation takes effect between steps rather than
            // in the middle of one. The measuring methods rethrow this exception after their probe
            // cleanup instead of turning it into a fallback result.
            if (cancelled != null && cancelled())
            {
                throw new AreaCancelledException(
                    "Cancelled. No area writes were retained.");
            }
        }

        /// <summary>
        /// UI progress callback; failures are swallowed so report generation never
        /// aborts because the progress host disappeared mid-measurement.
        /// </summary>
        private static void NotifyProgress(Action<int, int> progress, int current, int total)
        {
            // No callback means no reporting; returning early keeps a null delegate from raising
            // an exception that would only be caught and discarded on every call.
            if (progress == null)
            {
                return;
            }

            // Exceptions from the callback are discarded, so a failing progress host cannot
            // interrupt a measurement or a write that is under way. The callback receives current
            // and total exactly as passed.
            try
            {
                progress(current, total);
            }
            catch
            {
                // Ignore caller-side progress failures.
            }
        }

        /// <summary>
        /// Configures failure handling for a probe transaction that is always rolled back:
        /// failures are cleared after rollback and handled by <see cref="RollbackProbeFailuresPreprocessor"/>.
        /// </summary>
        private static void ConfigureRollbackProbeTransaction(Transaction transaction)
        {
            // Only the Transaction path of the probes calls this; the SubTransaction path keeps
            // the failure handling of the transaction that encloses it. A null transaction or null
            // options leave everything unchanged.
            if (transaction == null)
            {
                return;
            }

            try
            {
                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                if (options == null)
                {
                    return;
                }

                try
                {
                    // Each setter is wrapped on its own so that one unsupported option does not
                    // stop the later ones. Each result falls back to the previous options object
                    // when a setter returns null, so the chain never loses the earlier settings.
                    options = options.SetClearAfterRollback(true) ?? options;
                }
                catch
                {
                }

                try
                {
                    // Mini warnings are not delayed, so probe failures are handled during this
                    // transaction and are not deferred to a later one.
                    options = options.SetDelayedMiniWarnings(false) ?? options;
                }
                catch
                {
                }

                try
                {
                    // Forced modal handling is switched off, so the preprocessor installed next
                    // decides probe failures without a modal dialog being forced.
                    options = options.SetForcedModalHandling(false) ?? options;
                }
                catch
                {
                }

                try
                {
                    // The preprocessor sees each failure batch first: it discards warnings and
                    // requests rollback on errors.
                    options = options.SetFailuresPreprocessor(
                        new RollbackProbeFailuresPreprocessor()) ?? options;
                }
                catch
                {
                }

                try
                {
                    // The options take effect only here, after all setters have run; if this call
                    // fails, the transaction keeps its default failure handling.
                    transaction.SetFailureHandlingOptions(options);
                }
                catch
                {
                }
            }
            catch
            {
                // Probe tolerance hooks are not supported by every Revit/document state.
            }
        }

        /// <summary>
        /// Clears intentional probe warnings and rolls the probe back on any error-level failure.
        /// </summary>
        private sealed class RollbackProbeFailuresPreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                // A null accessor is treated as nothing to handle, and Continue is returned.
                if (failuresAccessor == null)
                {
                    return FailureProcessingResult.Continue;
                }

                try
                {
                    // Warnings are deleted first, because deleting inserts can raise warnings
                    // during the probe. Only the messages that remain after this call are checked
                    // for severity.
                    failuresAccessor.DeleteAllWarnings();
                }
                catch
                {
                }

                IList<FailureMessageAccessor> failures;
                try
                {
                    failures = failuresAccessor.GetFailureMessages();
                }
                catch
                {
                    // If the remaining messages cannot be read, the list is empty and the method
                    // returns Continue.
                    failures = new List<FailureMessageAccessor>();
                }

                foreach (FailureMessageAccessor failure in failures)
                {
                    try
                    {
                        // The first message at Error severity or above ends the scan with
                        // ProceedWithRollBack. A message whose severity cannot be read is skipped,
                        // and with no qualifying message the transaction continues.
                        if (failure.GetSeverity() >= FailureSeverity.Error)
                        {
                            return FailureProcessingResult.ProceedWithRollBack;
                        }
                    }
                    catch
                    {
                        // Continue scanning remaining messages.
                    }
                }

                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Re-reads the wall from the document and confirms element identity / UniqueId.
        /// </summary>
        private static Element RequireWallInDoc(Document doc, Element wall)
        {
            // Returns the element the document currently holds for the wall's id, so later reads
            // use the live object. Every failure path throws the same message, so callers treat
            // any mismatch as a wall that has gone.
            if (doc == null || wall == null)
            {
                throw new InvalidOperationException("Wall is no longer available in the active document.");
            }

            if (wall.Id == null || wall.Id == ElementId.InvalidElementId)
            {
                throw new InvalidOperationException("Wall is no longer available in the active document.");
            }

            Element live;
            try
            {
                live = doc.GetElement(wall.Id);
            }
            catch
            {
                // An exception from GetElement is treated the same as a missing element.
                live = null;
            }

            if (live == null)
            {
                throw new InvalidOperationException("Wall is no longer available in the active document.");
            }

            // When the document returns a different object for the same id, the ids are compared
            // as long values. The fallback arguments differ (-1 and -2), so two fallback results
            // cannot match each other. UniqueIds are then compared ordinally, but only when both
            // are non-empty, so an unreadable UniqueId on either side does not reject the wall.
            if (!ReferenceEquals(live, wall))
            {
                long liveSigned = Ids.SignedOr(live.Id, -1L);
                long wallSigned = Ids.SignedOr(wall.Id, -2L);
                if (liveSigned != wallSigned)
                {
                    throw new InvalidOperationException("Wall is no longer available in the active document.");
                }

                string liveUid = null;
                string wallUid = null;
                try { liveUid = live.UniqueId; } catch { }
                try { wallUid = wall.UniqueId; } catch { }
                if (!string.IsNullOrEmpty(liveUid)
                    && !string.IsNullOrEmpty(wallUid)
                    && !string.Equals(liveUid, wallUid, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Wall is no longer available in the active document.");
                }
            }

            return live;
        }

        /// <summary>Net wall area in ft² — exact, from Revit API.</summary>
        public static double NetArea(Element wall)
        {
            // Reads HOST_AREA_COMPUTED in internal square feet. A null wall, a missing or empty
            // parameter and a failing read all throw InvalidOperationException. MeasureWallsBatch
            // with skipUncomputed, and the estimate loop of BuildFastWallAreaMeasurements, catch
            // that exception to drop such walls.
            if (wall == null)
            {
                throw new InvalidOperationException("Wall has no computed area.");
            }

            Parameter p;
            try
            {
                p = wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            }
            catch
            {
                p = null;
            }

            if (p == null || !p.HasValue)
            {
                throw new InvalidOperationException("Wall has no computed area.");
            }

            double val;
            try
            {
                val = p.AsDouble();
            }
            catch (Exception ex)
            {
                // The original read exception is kept as the inner exception.
                throw new InvalidOperationException(
                    "Wall has an invalid computed area.",
                    ex);
            }

            return WallAreaMath.ValidateFiniteArea(val, "Wall area");
        }

        /// <summary>
        /// Candidate ids whose deletion reveals the uncut wall area: host inserts and
        /// cutting void instances, deduplicated, excluding the wall itself and ids that
        /// no longer resolve in the document.
        /// </summary>
        public static List<ElementId> DiscoverWallInsertIds(Document doc, Element wall)
        {
            // Returns an empty list, never null, so callers can test Count directly. MeasureWall
            // and MeasureWallsBatch treat zero candidates as a wall with no openings and skip the
            // probe.
            List<ElementId> uniqueIds = new List<ElementId>();
            if (doc == null || wall == null)
            {
                return uniqueIds;
            }

            // The wall's own id is excluded because embedded walls are requested below, and the
            // host must never appear in its own delete list.
            long selfId = Ids.SignedOr(wall.Id, -1L);
            HashSet<long> seen = new HashSet<long>();
            // Local helper shared by both discovery sources. Ids are dropped in this order: null
            // or invalid, negative value, the wall itself, a value already seen. A surviving id is
            // kept only if it still resolves. Example: FindInserts gives 501 and 502 and the void
            // list gives 502 again, so the result is [501, 502] in discovery order.
            void AddUnique(IEnumerable<ElementId> candidates)
            {
                if (candidates == null)
                {
                    return;
                }

                foreach (ElementId id in candidates)
                {
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        continue;
                    }

                    long v = Ids.SignedOr(id, -1L);
                    if (v < 0 || v == selfId || !seen.Add(v))
                    {
                        continue;
                    }

                    try
                    {
                        if (doc.GetElement(id) != null)
                        {
                            uniqueIds.Add(id);
                        }
                    }
                    catch
                    {
                        // Skip ids that cannot be resolved.
                    }
                }
            }

            // Host-attached inserts and manually assigned/reciprocal inserts.
            if (wall is HostObject host)
            {
                try
                {
                    // The arguments are addRectOpenings, includeShadows, includeEmbeddedWalls and
                    // includeSharedEmbeddedInserts. Rectangular openings, embedded walls and
                    // shared embedded inserts are collected; shadows are not. Because embedded
                    // walls can be returned, MeasureWallsBatch checks whether an insert is itself
                    // a wall of the batch.
                    AddUnique(host.FindInserts(
                        true,
                        false,
                        true,
                        true));
                }
                catch
                {
                    // Continue with remaining discovery.
                }
            }

            // Manual void cuts.
            try
            {
                // Void instances that cut the wall are a second source. A failure in either source
                // still leaves what the other one found.
                AddUnique(InstanceVoidCutUtils.GetCuttingVoidInstances(wall));
            }
            catch
            {
                // Continue with remaining discovery.
            }

            return uniqueIds;
        }

        /// <summary>
        /// Deletes probe inserts (all at once, then one by one if that fails) and returns the
        /// ids Revit removed plus the requested ids that could not be deleted. Caller MUST rollback.
        /// </summary>
        private static (List<ElementId>, HashSet<long>) DeleteProbeInsertIdsWithTracking(
            Document doc,
            IReadOnlyList<ElementId> insertIds)
        {
            // Item1 lists each id Revit actually removed without duplicates, including dependents
            // deleted along with a requested id. Item2 holds the requested id values that did not
            // end up deleted. Both callers treat an entry in Item2 as a reading that would still
            // contain an opening. An empty request returns two empty collections.
            List<ElementId> domainDeleted = new List<ElementId>();
            HashSet<long> viewSpecificDeleted = new HashSet<long>();
            HashSet<long> unresolved = new HashSet<long>();
            if (insertIds == null || insertIds.Count == 0)
            {
                return (domainDeleted, unresolved);
            }

            try
            {
                // The first attempt deletes every requested id in one call, and Revit returns the
                // full set it removed. Example: for a request of [501, 502], Revit might remove
                // {501, 502, 777}; then Item1 is [501, 502, 777] and Item2 is empty. If only {501}
                // is removed, Item2 is {502}.
                ICollection<ElementId> deleted = doc.Delete(insertIds.ToList());
                if (deleted != null)
                {
                    foreach (ElementId id in deleted)
                    {
                        long v = Ids.SignedOr(id, -1L);
                        if (v >= 0 && viewSpecificDeleted.Add(v))
                        {
                            domainDeleted.Add(id);
                        }
                    }
                }

                // Any requested id with a non-negative value that is not among the deleted ids is
                // reported as unresolved.
                foreach (ElementId id in insertIds)
                {
                    long v = Ids.SignedOr(id, -1L);
                    if (v >= 0 && !viewSpecificDeleted.Contains(v))
                    {
                        unresolved.Add(v);
                    }
                }
                return (domainDeleted, unresolved);
            }
            catch
            {
                // If the bulk call throws, each id is deleted on its own. Ids already recorded as
                // deleted are skipped. An id that no longer resolves is also skipped and is not
                // marked unresolved.
                foreach (ElementId id in insertIds)
                {
                    long v = Ids.SignedOr(id, -1L);
                    if (v >= 0 && viewSpecificDeleted.Contains(v))
                    {
                        continue;
                    }

                    try
                    {
                        Element candidate = doc.GetElement(id);
                        if (candidate == null)
                        {
                            continue;
                        }

                        // A single delete that returns nothing, or that throws, marks that id
                        // unresolved. The loop continues so the remaining ids are still tried, and
                        // dependents removed here are added to Item1 once each.
                        ICollection<ElementId> singleDeleted = doc.Delete(id);
                        if (singleDeleted != null && singleDeleted.Count > 0)
                        {
                            foreach (ElementId deletedId in singleDeleted)
                            {
                                long signedDeleted = Ids.SignedOr(deletedId, -1L);
                                if (signedDeleted >= 0 && viewSpecificDeleted.Add(signedDeleted))
                                {
                                    domainDeleted.Add(deletedId);
                                }
                            }
                        }
                        else if (v >= 0)
                        {
                            unresolved.Add(v);
                        }
                    }
                    catch
                    {
                        if (v >= 0)
                        {
                            unresolved.Add(v);
                        }

                        continue;
                    }
                }

                return (domainDeleted, unresolved);
            }
        }

        /// <summary>
        /// After <see cref="Transactions.RollbackIfStarted"/>, ensure every host and every deleted
        /// insert id is back, with host net area numerically equivalent to the pre-probe
        /// baseline. Throws <see cref="InvalidOperationException"/> when state is suspect.
        /// </summary>
        private static void VerifyBatchRollbackRestoredHostsAndDependents(
            Document doc,
            Dictionary<long, (Element wall, ElementId wallId, double net, List<ElementId> insertIds)> wallEntries,
            IReadOnlyList<long> insertWallIds,
            IReadOnlyDictionary<long, string> originalWallUids,
            IReadOnlyList<ElementId> uniqueBatchInsertIds,
            IReadOnlyList<ElementId> deletedIds)
        {
            // First verify hosts: each wall's live data must match the pre-probe net/id/UID.
            foreach (long wid in insertWallIds)
            {
                // Runs after the shared probe has been rolled back and disposed. wallEntries holds
                // each host's net area read before the probe. Each host is re-resolved and
                // compared on id, UniqueId and net area through IsHostRestoredAfterRollback, and a
                // missing wall or a failed comparison throws.
                var entry = wallEntries[wid];
                Element live = null;
                try { live = doc.GetElement(entry.wallId); } catch { live = null; }
                if (live == null)
                {
                    throw new InvalidOperationException(
                        "Wall state changed after rolling back insert probe.");
                }

                long signedExpected = Ids.SignedOr(entry.wallId, -1L);
                long signedLive = Ids.SignedOr(live.Id, -2L);
                // The UniqueId captured before the probe may be null when it could not be read; it
                // is passed to the comparison unchanged.
                originalWallUids.TryGetValue(wid, out string expectedUid);
                string liveUid = null;
                try { liveUid = live.UniqueId; } catch { }

                // NetArea throws when the restored wall has no computed area, which also aborts
                // the check.
                double liveNet = NetArea(live);
                if (!WallAreaMath.IsHostRestoredAfterRollback(
                        signedExpected,
                        signedLive,
                        expectedUid,
                        liveUid,
                        entry.net,
                        liveNet))
                {
                    throw new InvalidOperationException(
                        "Wall state changed after rolling back insert probe.");
                }
            }

            // Then dependents: every requested and every deleted id must resolve again
            // in the document; a missing element means the state is suspect.
            var verifyIds = new List<ElementId>();
            // Requested ids and the ids Revit deleted are merged without duplicates, so dependents
            // that were removed only as a side effect must resolve again too.
            var verifySeen = new HashSet<long>();
            if (uniqueBatchInsertIds != null)
            {
                foreach (ElementId id in uniqueBatchInsertIds)
                {
                    long v = Ids.SignedOr(id, -1L);
                    if (v >= 0 && verifySeen.Add(v))
                    {
                        verifyIds.Add(id);
                    }
                }
            }
            if (deletedIds != null)
            {
                foreach (ElementId id in deletedIds)
                {
                    long v = Ids.SignedOr(id, -1L);
                    if (v >= 0 && verifySeen.Add(v))
                    {
                        verifyIds.Add(id);
                    }
                }
            }

            // Inserts are checked for existence only; their geometry and parameters are not
            // compared.
            foreach (ElementId id in verifyIds)
            {
                Element live = null;
                try { live = doc.GetElement(id); } catch { live = null; }
                if (live == null)
                {
                    throw new InvalidOperationException(
                        "Insert state changed after rolling back insert probe.");
                }
            }
        }

        /// <summary>
        /// After <see cref="Transactions.RollbackIfStarted"/>, ensure the host and every
        /// deleted insert id resolve again in the document; net must still match the baseline.
        /// Throws <see cref="InvalidOperationException"/> if state looks wrong (restore-failure path).
        /// </summary>
        private static void VerifyRollbackRestoredHostAndDependents(
            Document doc,
            Element originalWall,
            ElementId wallId,
            double originalNetArea,
            IReadOnlyList<ElementId> insertIds,
            IReadOnlyList<ElementId> deletedIds)
        {
            // Single-wall counterpart of the batch check, run as the last cleanup step of
            // MeasureWall. The expected id and UniqueId come from the wall object captured before
            // the probe, and originalNetArea is the baseline net. A missing wall, a failed
            // comparison or a NetArea failure throws.
            Element live = null;
            try { live = doc.GetElement(wallId); } catch { live = null; }
            if (live == null)
            {
                throw new InvalidOperationException(
                    "Wall state changed after rolling back insert probe.");
            }

            long signedExpected = Ids.SignedOr(originalWall.Id, -1L);
            long signedLive = Ids.SignedOr(live.Id, -2L);
            string expectedUid = null;
            string liveUid = null;
            try { expectedUid = originalWall.UniqueId; } catch { }
            try { liveUid = live.UniqueId; } catch { }

            double liveNet = NetArea(live);
            if (!WallAreaMath.IsHostRestoredAfterRollback(
                    signedExpected,
                    signedLive,
                    expectedUid,
                    liveUid,
                    originalNetArea,
                    liveNet))
            {
                throw new InvalidOperationException(
                    "Wall state changed after rolling back insert probe.");
            }

            // Merges requested and deleted ids without duplicates, as in the batch check; negative
            // id values are ignored.
            var ids = new List<ElementId>();
            var seen = new HashSet<long>();
            if (insertIds != null)
            {
                foreach (ElementId id in insertIds)
                {
                    long v = Ids.SignedOr(id, -1L);
                    if (v >= 0 && seen.Add(v))
                    {
                        ids.Add(id);
                    }
                }
            }

            // deletedIds may include elements not in insertIds (dependent closure);
            // probe those ids too so rollback restore is meaningfully verified.
            if (deletedIds != null)
            {
                foreach (ElementId id in deletedIds)
                {
                    long v = Ids.SignedOr(id, -1L);
                    if (v >= 0 && seen.Add(v))
                    {
                        ids.Add(id);
                    }
                }
            }

            foreach (ElementId id in ids)
            {
                Element candidate = null;
                try { candidate = doc.GetElement(id); } catch { candidate = null; }
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "Insert state changed after rolling back insert probe.");
                }
            }
        }

        /// <summary>
        /// User-visible wall label used by wall-area CSV/HTML drill-down.
        /// Uses the element name, falling back to the family-and-type parameter.
        /// </summary>
        public static string WallLabel(Element wall)
        {
            // Never returns null or blank. The element name is tried first, then the
            // family-and-type value, then a fixed placeholder, and both readable values are
            // trimmed. The label is also the sort key of CompareWallsByLabelThenId and one of the
            // texts the type filter in CollectWalls matches.
            if (wall == null)
            {
                return "<Unnamed Wall>";
            }

            string name = string.Empty;
            try
            {
                name = wall.Name ?? string.Empty;
            }
            catch
            {
                name = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }

            try
            {
                Parameter typeParam = wall.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
                if (typeParam != null)
                {
                    string value = typeParam.AsValueString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch
            {
                // Fall through to safe default.
            }

            return "<Unnamed Wall>";
        }

        /// <summary>Materializes document levels once for a scan instead of one FilteredElementCollector per wall.</summary>
        private static Dictionary<long, string> BuildLevelNameCache(Document doc)
        {
            // Maps each level's id value to its trimmed name. Levels with a negative id or a blank
            // name are left out, and WallLevelName then looks those up directly. An exception
            // during iteration keeps the entries already added.
            var cache = new Dictionary<long, string>();
            if (doc == null)
            {
                return cache;
            }

            try
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (Element e in collector.OfClass(typeof(Level)).WhereElementIsNotElementType())
                    {
                        long lid = Ids.SignedOr(e.Id, -1L);
                        if (lid >= 0 && !string.IsNullOrWhiteSpace(e.Name))
                        {
                            cache[lid] = e.Name.Trim();
                        }
                    }
                }
            }
            catch
            {
                // Return whatever levels were collected before the API context changed.
            }

            return cache;
        }

        /// <summary>WallType materialization cache: Revit stores the same type name and width for thousands of walls.</summary>
        private static Dictionary<long, (string name, double widthMm, int layers)> BuildWallTypeMetaCache(Document doc)
        {
            // Holds one entry per WallType id value: the trimmed name, the width in millimetres
            // and the layer count of the compound structure. A failed width or layer read leaves
            // that value at 0 without dropping the entry.
            var cache = new Dictionary<long, (string, double, int)>();
            if (doc == null)
            {
                return cache;
            }

            try
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (Element e in collector.OfClass(typeof(WallType)))
                    {
                        if (!(e is WallType wt))
                        {
                            continue;
                        }

                        long id = Ids.SignedOr(wt.Id, -1L);
                        if (id < 0)
                        {
                            continue;
                        }

                        string name = string.IsNullOrWhiteSpace(wt.Name) ? string.Empty : wt.Name.Trim();
                        double widthMm = 0;
                        int layers = 0;
                        try
                        {
                            // Width is in internal feet and is converted at 304.8 mm per foot,
                            // rounded to one decimal. Example: 0.65617 ft × 304.8 = 199.99 mm,
                            // which is stored as 200.0.
                            widthMm = Math.Round(wt.Width * 304.8, 1);
                        }
                        catch
                        {
                        }

                        try
                        {
                            CompoundStructure cs = wt.GetCompoundStructure();
                            if (cs != null)
                            {
                                var layerList = cs.GetLayers();
                                // Types without a compound structure keep 0 layers.
                                layers = layerList != null ? layerList.Count : 0;
                            }
                        }
                        catch
                        {
                        }

                        cache[id] = (name, widthMm, layers);
                    }
                }
            }
            catch
            {
                // Return the partial cache; callers fall back to live element reads.
            }

            return cache;
        }

        /// <summary>Level display name for a wall; prefers LevelId, then WALL_BASE_CONSTRAINT.</summary>
        public static string WallLevelName(Document doc, Element wall)
        {
            // Uncached form: no level lookups are kept between calls.
            return WallLevelName(doc, wall, null);
        }

        /// <summary>Level display name honouring a pre-built id-indexed cache (see <see cref="BuildLevelNameCache"/>).</summary>
        private static string WallLevelName(Document doc, Element wall, Dictionary<long, string> levelCache)
        {
            // Tries the wall's LevelId first, then WALL_BASE_CONSTRAINT. A null doc or wall, or a
            // wall for which neither source gives a level with a non-blank name, gets the
            // placeholder. Each source's exceptions are swallowed so the next source is still
            // tried.
            if (doc == null || wall == null)
            {
                return "<Unassigned>";
            }

            try
            {
                ElementId lid = wall.LevelId;
                long lidSigned = Ids.SignedOr(lid, -1L);
                if (lid != null && lid != ElementId.InvalidElementId && lidSigned >= 0)
                {
                    // A cache hit returns without reading the document. A miss reads the level and
                    // stores its trimmed name, so the caller's dictionary grows during a scan.
                    if (levelCache != null
                        && levelCache.TryGetValue(lidSigned, out string cached))
                    {
                        return cached;
                    }

                    Element lvl = doc.GetElement(lid);
                    if (lvl != null && !string.IsNullOrWhiteSpace(lvl.Name))
                    {
                        string name = lvl.Name.Trim();
                        if (levelCache != null)
                        {
                            levelCache[lidSigned] = name;
                        }
                        return name;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Parameter baseP = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (baseP != null && baseP.HasValue)
                {
                    ElementId lid = baseP.AsElementId();
                    long lidSigned = Ids.SignedOr(lid, -1L);
                    if (lid != null
                        && lid != ElementId.InvalidElementId
                        && lidSigned >= 0)
                    {
                        if (levelCache != null
                            && levelCache.TryGetValue(lidSigned, out string cached))
                        {
                            return cached;
                        }

                        Element lvl = doc.GetElement(lid);
                        if (lvl != null && !string.IsNullOrWhiteSpace(lvl.Name))
                        {
                            string name = lvl.Name.Trim();
                            if (levelCache != null)
                            {
                                levelCache[lidSigned] = name;
                            }
                            return name;
                        }
                    }
                }
            }
            catch
            {
            }

            return "<Unassigned>";
        }

        /// <summary>
        /// Exact Net plus Cut (deducted inserts) = WithoutInserts via rollback-only
        /// deletion probing: insert discovery → SubTransaction (Transaction fallback) →
        /// delete inserts → regenerate → read area → roll back and verify the restore.
        /// </summary>
        public static WallAreaMath.WallMeasurementResult MeasureWall(
            Document doc,
            Element wall,
            Func<bool> cancelled = null)
        {
            // Cancellation is checked before anything is read, then the wall is re-resolved and
            // every later read uses validWall. Label, level and net area are read before any
            // probe, so they describe the untouched model. Net is also the baseline that the check
            // after rollback compares against.
            CheckCancelled(cancelled);
            Element validWall = RequireWallInDoc(doc, wall);
            ElementId wallId = validWall.Id;
            long idNum = Ids.SignedOr(wallId, -1L);
            string name = WallLabel(validWall);
            string levelName = WallLevelName(doc, validWall);
            double net = NetArea(validWall);
            List<ElementId> insertIds = DiscoverWallInsertIds(doc, validWall);
            List<long> insertIdValues = insertIds
                .Select(id => Ids.SignedOr(id, -1L))
                .Where(v => v >= 0)
                .ToList();
            // With no candidates there is nothing to delete, so cut is 0 and without-inserts
            // equals net. The result is marked exact without opening a transaction.
            if (insertIds.Count == 0)
            {
                // TypeName starts as the label; PopulateExtraWallMetadata replaces it when the
                // wall type has a non-blank name.
                var noInsert = new WallAreaMath.WallMeasurementResult
                {
                    WallElement = validWall,
                    Id = idNum,
                    Name = name,
                    TypeName = name,
                    LevelName = levelName,
                    Net = net,
                    Cut = 0.0,
                    WithoutInserts = net,
                    ExactProbe = true,
                    InsertCount = 0,
                    InsertIds = insertIdValues,
                    Note = "No openings (Exact)",
                };
                PopulateExtraWallMetadata(doc, validWall, noInsert);
                return noInsert;
            }

            CheckCancelled(cancelled);

            // IsModifiable is true when a transaction is already open. Only a SubTransaction can
            // then be started inside it; otherwise a new Transaction is needed. If the flag cannot
            // be read, the Transaction path is taken.
            bool docModifiable = false;
            try
            {
                docModifiable = doc.IsModifiable;
            }
            catch
            {
                docModifiable = false;
            }

            SubTransaction subTx = null;
            Transaction tx = null;
            List<ElementId> deletedIds = new List<ElementId>();
            double? cutProbeAfter = null;
            double? withoutInsertsProbe = null;
            Exception probeError = null;
            bool probeRolledBack = false;
            try
            {
                if (docModifiable)
                {
                    subTx = new SubTransaction(doc);
                    Transactions.StartChecked(subTx);
                }
                else
                {
                    tx = new Transaction(doc, "Probe detected wall inserts");
                    ConfigureRollbackProbeTransaction(tx);
                    Transactions.StartChecked(tx);
                }
                // Set only after the start succeeded, so the finally block rolls back only a probe
                // that really started and otherwise just disposes.
                probeRolledBack = true;

                var deleteResult = DeleteProbeInsertIdsWithTracking(doc, insertIds);
                deletedIds = deleteResult.Item1;
                // An empty deletion result means nothing changed, so a "measured" area would equal
                // net and look exact while being wrong. Throwing here turns the result into the
                // non-exact path instead. A requested insert that was not deleted takes the same
                // path, because the reading would leave that opening in place.
                if (deletedIds.Count == 0 || deleteResult.Item2.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Detected wall inserts could not be deleted for area probing.");
                }

                // Regenerating makes the computed area reflect the deletions before it is read.
                doc.Regenerate();
                double netWithoutInserts = NetArea(validWall);
                // A reading more than the tolerance below net means the deletions shrank the wall,
                // so the probe is rejected. Example: net 100 ft² and a reading of 98 ft² throw
                // when the tolerance is under 2. A reading of 112 gives a cut of 12 and a
                // without-inserts value of 112.
                if (netWithoutInserts + WallAreaMath.GetAreaTolerance(net) < net)
                {
                    throw new InvalidOperationException(
                        "Wall area decreased after deleting inserts.");
                }

                // Clamping keeps the cut non-negative and without-inserts at least net when the
                // reading lies within tolerance below net. Example: a reading of 99.99 against net
                // 100 gives a cut of 0 and without-inserts of 100.
                cutProbeAfter = Math.Max(0d, netWithoutInserts - net);
                withoutInsertsProbe = Math.Max(net, netWithoutInserts);
            }
            catch (Exception ex)
            {
                probeError = ex;
            }
            finally
            {
                // Cleanup runs on success and on failure. The actions are queued as rollback,
                // dispose, then the restore check. Anything escaping CleanupActions is rethrown
                // and replaces the measurement, so a probe whose undo cannot be confirmed never
                // yields a result.
                Exception rollbackError = null;
                if (probeRolledBack)
                {
                    try
                    {
                        var verificationCleanup = new List<(string Label, Action Action)>();
                        if (subTx != null)
                        {
                            verificationCleanup.Add((
                                "rollback insert probe",
                                () => Transactions.RollbackIfStarted(subTx)));
                            verificationCleanup.Add((
                                "dispose insert probe",
                                () => subTx.Dispose()));
                        }
                        else if (tx != null)
                        {
                            verificationCleanup.Add((
                                "rollback insert probe",
                                () => Transactions.RollbackIfStarted(tx)));
                            verificationCleanup.Add((
                                "dispose insert probe",
                                () => tx.Dispose()));
                        }

                        // Roll back, dispose, then verify that the wall and its inserts were
                        // restored; a failed restore is a hard error.
                        verificationCleanup.Add((
                            "verify rollback restored wall and inserts",
                            () => VerifyRollbackRestoredHostAndDependents(
                                doc,
                                validWall,
                                wallId,
                                net,
                                insertIds,
                                deletedIds)));
                        Transactions.CleanupActions(verificationCleanup, null, false);
                    }
                    catch (Exception ex)
                    {
                        rollbackError = ex;
                    }
                }
                else
                {
                    // The probe never started, so there is nothing to roll back; errors while
                    // disposing are ignored.
                    try { subTx?.Dispose(); } catch { }
                    try { tx?.Dispose(); } catch { }
                }

                if (rollbackError != null)
                {
                    throw rollbackError;
                }
            }

            // Never swallow user cancellation into a silent fallback.
            if (probeError is AreaCancelledException)
            {
                throw probeError;
            }

            // Any other probe failure keeps the measurement but sets Cut and WithoutInserts to
            // null, which marks it non-exact. WriteAreas refuses such results.
            if (probeError != null)
            {
                cutProbeAfter = null;
                withoutInsertsProbe = null;
            }

            // The result counts as exact only when both probe values survived.
            bool exactProbe =
                cutProbeAfter.HasValue && withoutInsertsProbe.HasValue;
            WallAreaMath.WallMeasurementResult result;
            result = new WallAreaMath.WallMeasurementResult
            {
                WallElement = validWall,
                Id = idNum,
                Name = name,
                TypeName = name,
                LevelName = levelName,
                Net = net,
                Cut = cutProbeAfter,
                WithoutInserts = withoutInsertsProbe,
                ExactProbe = exactProbe,
                InsertCount = insertIds.Count,
                InsertIds = insertIdValues,
                Note = exactProbe
                    ? $"Exact rollback probe ({insertIds.Count} opening(s))"
                    : "Exact insert probe unavailable"
            };

            PopulateExtraWallMetadata(doc, validWall, result);
            return result;
        }

        /// <summary>
        /// Insert discovery per wall, then deletes all hosts' inserts in a single shared
        /// subtransaction, regenerates, reads the probe area per wall, and rolls the shared
        /// transaction back. Walls that cannot be measured from the shared probe fall back
        /// to the per-wall exact measurement.
        /// </summary>
        public static Dictionary<long, WallAreaMath.WallMeasurementResult> MeasureWallsBatch(
            Document doc,
            IEnumerable<Element> walls,
            Func<bool> cancelled = null,
            Func<Document, Element, Func<bool>, WallAreaMath.WallMeasurementResult>
                perWallExact = null,
            int batchThreshold = 6,
            bool skipUncomputed = false,
            bool forcePerWallExact = false,
            Action<int, int> progress = null)
        {
            // Results are keyed by wall id value. A null document or wall sequence gives an empty
            // dictionary.
            var results = new Dictionary<long, WallAreaMath.WallMeasurementResult>();
            if (doc == null || walls == null)
            {
                return results;
            }

            // A List passed by the caller is used as it is; any other sequence is materialized
            // once, so the count and every pass see the same walls.
            var wallList = walls as List<Element> ?? walls.ToList();
            int totalWalls = wallList.Count;
            int processedWalls = 0;

            // Level-name and WallType caches are materialized once per batch.
            var levelCache = BuildLevelNameCache(doc);
            // perWallExact lets callers replace the single-wall measurement; without one,
            // MeasureWall handles every fallback.
            var wallTypeCache = BuildWallTypeMetaCache(doc);
            Func<Document, Element, Func<bool>, WallAreaMath.WallMeasurementResult> fallbackExact =
                perWallExact ?? MeasureWall;

            var wallEntries = new Dictionary<long, (Element wall, ElementId wallId, double net, List<ElementId> insertIds)>();
            var zeroInsertWallIds = new List<long>();
            var insertWallIds = new List<long>();

            // Discovery pass with one progress step per input wall. A wall that no longer resolves
            // throws and aborts the batch, while duplicates and negative ids are skipped. When
            // NetArea fails, skipUncomputed leaves the wall out of the results instead of
            // rethrowing.
            foreach (Element wall in wallList)
            {
                CheckCancelled(cancelled);
                processedWalls++;
                NotifyProgress(progress, processedWalls, Math.Max(1, totalWalls));

                Element validWall = RequireWallInDoc(doc, wall);
                long idNum = Ids.SignedOr(validWall.Id, -1L);
                if (idNum < 0 || wallEntries.ContainsKey(idNum))
                {
                    continue;
                }

                double net;
                try
                {
                    net = NetArea(validWall);
                }
                catch
                {
                    if (skipUncomputed)
                    {
                        continue;
                    }

                    throw;
                }

                List<ElementId> insertIds = DiscoverWallInsertIds(doc, validWall);
                // wallEntries stores the live element, its id, the baseline net and the candidate
                // inserts. The later passes and the rollback check read only these stored values.
                wallEntries[idNum] = (validWall, validWall.Id, net, insertIds);
                if (insertIds.Count == 0)
                {
                    zeroInsertWallIds.Add(idNum);
                }
                else
                {
                    insertWallIds.Add(idNum);
                }
            }

            // Walls without inserts have a cut of exactly 0 and equal net/without_inserts,
            // so measure them inline from the cached net.
            foreach (long zid in zeroInsertWallIds)
            {
                // These results reuse the net from the discovery pass and the shared level and
                // type caches, so no further area read is needed.
                var entry = wallEntries[zid];
                string zname = WallLabel(entry.wall);
                var noInsert = new WallAreaMath.WallMeasurementResult
                {
                    WallElement = entry.wall,
                    Id = zid,
                    Name = zname,
                    TypeName = zname,
                    LevelName = WallLevelName(doc, entry.wall, levelCache),
                    Net = entry.net,
                    Cut = 0.0,
                    WithoutInserts = entry.net,
                    ExactProbe = true,
                    InsertCount = 0,
                    Note = "No openings (Exact)",
                };
                PopulateExtraWallMetadata(doc, entry.wall, noInsert, wallTypeCache);
                results[zid] = noInsert;
            }

            if (insertWallIds.Count == 0)
            {
                return results;
            }

            // Small batches are measured wall by wall. Example: with the default threshold 6, five
            // walls with inserts take this path and six share one probe. A threshold of 0 or less
            // counts as 1, and forcePerWallExact always takes this path.
            if (forcePerWallExact || insertWallIds.Count < Math.Max(1, batchThreshold))
            {
                foreach (long wid in insertWallIds)
                {
                    CheckCancelled(cancelled);
                    var entry = wallEntries[wid];
                    results[wid] = fallbackExact(doc, entry.wall, cancelled);
                }

                return results;
            }

            CheckCancelled(cancelled);
            // Builds the shared delete list: each insert id once, a map from insert id to every
            // host that listed it, and the UniqueIds captured for the check after rollback.
            var allWallIdSet = new HashSet<long>(wallEntries.Keys);
            var uniqueBatchInsertIds = new List<ElementId>();
            var seenInsertIdValues = new HashSet<long>();
            // A host whose insert is itself a wall of this batch cannot be measured from
            // the shared probe; it is marked unmeasurable and falls back to per-wall measurement.
            var insertOwners = new Dictionary<long, List<long>>();
            var unmeasurableBatchWallIds = new HashSet<long>();
            var originalWallUids = new Dictionary<long, string>();
            foreach (long wid in insertWallIds)
            {
                var entry = wallEntries[wid];
                string origUid = null;
                try { origUid = entry.wall.UniqueId; } catch { }
                originalWallUids[wid] = origUid;
                foreach (ElementId insertId in entry.insertIds)
                {
                    long v = Ids.SignedOr(insertId, -1L);
                    if (v < 0)
                    {
                        continue;
                    }

                    // An insert that is itself a wall of this batch would also remove a wall being
                    // measured. It is left out of the delete list, and its host moves to the
                    // per-wall path.
                    if (allWallIdSet.Contains(v))
                    {
                        unmeasurableBatchWallIds.Add(wid);
                        continue;
                    }

                    if (!insertOwners.TryGetValue(v, out var owners))
                    {
                        owners = new List<long>();
                        insertOwners[v] = owners;
                    }
                    owners.Add(wid);
                    if (seenInsertIdValues.Add(v))
                    {
                        uniqueBatchInsertIds.Add(insertId);
                    }
                }
            }

            bool docModifiable = false;
            try
            {
                docModifiable = doc.IsModifiable;
            }
            catch
            {
                docModifiable = false;
            }

            SubTransaction subTx = null;
            Transaction tx = null;
            List<ElementId> batchDeleted = new List<ElementId>();
            var batchProbeResults = new Dictionary<long, WallAreaMath.WallMeasurementResult>();
            Exception batchError = null;
            bool probeRolledBack = false;
            // When every insert was excluded, no probe starts, probeRolledBack stays false, and
            // all hosts fall to the per-wall path below.
            if (uniqueBatchInsertIds.Count > 0)
            {
                try
                {
                    if (docModifiable)
                    {
                        subTx = new SubTransaction(doc);
                        Transactions.StartChecked(subTx);
                    }
                    else
                    {
                        tx = new Transaction(doc, "Probe detected wall inserts (batch)");
                        ConfigureRollbackProbeTransaction(tx);
                        Transactions.StartChecked(tx);
                    }
                    probeRolledBack = true;

                    var deleteResult = DeleteProbeInsertIdsWithTracking(doc, uniqueBatchInsertIds);
                    batchDeleted = deleteResult.Item1;
                    // Each requested insert id that was not deleted marks every host that listed
                    // it as unmeasurable, since their readings would still contain that opening.
                    // Other hosts keep their shared result.
                    foreach (long wid in deleteResult.Item2)
                    {
                        if (insertOwners.TryGetValue(wid, out var owners))
                        {
                            foreach (long ownerWid in owners)
                            {
                                unmeasurableBatchWallIds.Add(ownerWid);
                            }
                        }
                    }

                    // Nothing deleted means the regenerated areas would just equal net, so the
                    // whole batch is failed into the fallback.
                    if (batchDeleted.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "Detected wall inserts could not be deleted for batch area probing.");
                    }

                    doc.Regenerate();
                    // Read each measurable host's area with all batch inserts removed.
                    foreach (long wid in insertWallIds)
                    {
                        // Every batch insert is gone at the same time during these readings. A
                        // reading more than the tolerance below net, or any exception for one
                        // wall, leaves that wall without a probe result, and the other walls
                        // continue.
                        if (unmeasurableBatchWallIds.Contains(wid))
                        {
                            continue;
                        }

                        // A cancellation thrown here is caught as batchError and rethrown only
                        // after the rollback below.
                        CheckCancelled(cancelled);
                        var entry = wallEntries[wid];
                        try
                        {
                            double netAfter = NetArea(entry.wall);
                            if (netAfter + WallAreaMath.GetAreaTolerance(entry.net) < entry.net)
                            {
                                continue;
                            }

                            string wname = WallLabel(entry.wall);
                            // Cut and without-inserts follow the same rule as in MeasureWall.
                            // Example: net 80 and a reading of 95 give a cut of 15 and
                            // without-inserts of 95.
                            batchProbeResults[wid] = new WallAreaMath.WallMeasurementResult
                            {
                                WallElement = entry.wall,
                                Id = wid,
                                Name = wname,
                                TypeName = wname,
                                LevelName = WallLevelName(doc, entry.wall, levelCache),
                                Net = entry.net,
                                Cut = Math.Max(0d, netAfter - entry.net),
                                WithoutInserts = Math.Max(entry.net, netAfter),
                                ExactProbe = true,
                                InsertCount = entry.insertIds.Count,
                                InsertIds = entry.insertIds
                                    .Select(id => Ids.SignedOr(id, -1L))
                                    .Where(v => v >= 0)
                                    .ToList(),
                                Note =
                                    $"Exact batch probe ({entry.insertIds.Count} opening(s))"
                            };
                            PopulateExtraWallMetadata(
                                doc,
                                entry.wall,
                                batchProbeResults[wid],
                                wallTypeCache);
                        }
                        catch
                        {
                            // Missing probe result falls back to per-wall exact path.
                        }
                    }
                }
                catch (Exception ex)
                {
                    batchError = ex;
                }
            }

            // Rollback and the restore check run outside the probe's try block, so they happen
            // whether the probe succeeded or not. A failed check throws before any batch result is
            // used.
            Exception batchRollbackError = null;
            if (probeRolledBack)
            {
                try
                {
                    var batchVerificationCleanup = new List<(string Label, Action Action)>();
                    if (subTx != null)
                    {
                        batchVerificationCleanup.Add((
                            "rollback batch insert probe",
                            () => Transactions.RollbackIfStarted(subTx)));
                        batchVerificationCleanup.Add((
                            "dispose batch insert probe",
                            () => subTx.Dispose()));
                    }
                    else if (tx != null)
                    {
                        batchVerificationCleanup.Add((
                            "rollback batch insert probe",
                            () => Transactions.RollbackIfStarted(tx)));
                        batchVerificationCleanup.Add((
                            "dispose batch insert probe",
                            () => tx.Dispose()));
                    }

                    // Roll back, dispose, then verify; any host/dependent restore failure
                    // propagates and no batch probe result is applied.
                    batchVerificationCleanup.Add((
                        "verify batch rollback restored walls and inserts",
                        () => VerifyBatchRollbackRestoredHostsAndDependents(
                            doc,
                            wallEntries,
                            insertWallIds,
                            originalWallUids,
                            uniqueBatchInsertIds,
                            batchDeleted)));
                    Transactions.CleanupActions(batchVerificationCleanup, null, false);
                }
                catch (Exception ex)
                {
                    batchRollbackError = ex;
                }
            }
            else
            {
                try { subTx?.Dispose(); } catch { }
                try { tx?.Dispose(); } catch { }
            }

            if (batchRollbackError != null)
            {
                throw batchRollbackError;
            }

            // Cancellation is rethrown only after the restore has been confirmed.
            if (batchError is AreaCancelledException)
            {
                throw batchError;
            }

            // A shared result is used only when the probe raised no error and the wall was not
            // marked unmeasurable. Every other wall with inserts is measured by fallbackExact,
            // each in its own probe.
            foreach (long wid in insertWallIds)
            {
                if (batchError == null
                    && !unmeasurableBatchWallIds.Contains(wid)
                    && batchProbeResults.TryGetValue(wid, out var probeResult))
                {
                    results[wid] = probeResult;
                    continue;
                }

                CheckCancelled(cancelled);
                var entry = wallEntries[wid];
                results[wid] = fallbackExact(doc, entry.wall, cancelled);
            }

            return results;
        }

        /// <summary>
        /// Estimated cut without deleting anything: the sum of width × height of the wall's inserts,
        /// read from the instance and then from its type; inserts without both sizes add nothing.
        /// </summary>
        private static double EstimateWallInsertsCutAreaFast(Document doc, Element wall, double net)
        {
            // Sums WINDOW_WIDTH × WINDOW_HEIGHT over the discovered inserts. Each dimension is
            // taken from the instance first, then from its type, and a missing dimension stays 0
            // so that insert adds nothing. Example: two windows of 3 ft × 4 ft plus a void cut
            // with neither parameter give 24 ft².
            double total = 0d;
            foreach (ElementId id in DiscoverWallInsertIds(doc, wall))
            {
                Element insert = doc.GetElement(id);
                if (insert == null)
                {
                    continue;
                }

                Element type = doc.GetElement(insert.GetTypeId());
                double width = ReadPositiveDoubleBip(insert, new[] { BuiltInParameter.WINDOW_WIDTH });
                double height = ReadPositiveDoubleBip(insert, new[] { BuiltInParameter.WINDOW_HEIGHT });
                if (width <= 0d && type != null) width = ReadPositiveDoubleBip(type, new[] { BuiltInParameter.WINDOW_WIDTH });
                if (height <= 0d && type != null) height = ReadPositiveDoubleBip(type, new[] { BuiltInParameter.WINDOW_HEIGHT });
                total += width * height;
            }

            return total;
        }

        /// <summary>
        /// Returns the first positive, finite double value (in Revit internal units) among the
        /// given built-in parameters; 0 when none has one.
        /// </summary>
        private static double ReadPositiveDoubleBip(Element elem, BuiltInParameter[] bips)
        {
            // Parameters are tried in array order. A missing parameter, non-double storage, NaN,
            // infinity, zero, a negative value or a read exception each move on to the next one.
            foreach (BuiltInParameter bip in bips)
            {
                try
                {
                    Parameter p = elem.get_Parameter(bip);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        double ft = p.AsDouble();
                        if (!double.IsNaN(ft) && !double.IsInfinity(ft) && ft > 0d)
                        {
                            return ft;
                        }
                    }
                }
                catch
                {
                    // try next BuiltInParameter slot
                }
            }

            return 0d;
        }

        /// <summary>Batch insert-probe exact measurement with per-wall fallback; no transaction writes.</summary>
        public static List<WallAreaMath.WallMeasurementResult> BuildFastWallAreaMeasurements(
            Document doc,
            IEnumerable<Element> walls,
            bool runExactProbe = true,
            Func<bool> cancelled = null,
            bool forcePerWallExact = false,
            Action<int, int> progress = null)
        {
            // Null walls are dropped first, and the WallType cache is built once and shared by
            // both branches.
            var measurements = new List<WallAreaMath.WallMeasurementResult>();
            if (doc == null || walls == null)
            {
                return measurements;
            }

            var wallList = walls.Where(w => w != null).ToList();
            if (wallList.Count == 0)
            {
                return measurements;
            }

            var wallTypeCache = BuildWallTypeMetaCache(doc);
            // Exact branch. MeasureWallsBatch runs with skipUncomputed, so walls without a
            // computed area have no result and are left out here. Output follows the input order
            // until SortMeasurementsOpeningsFirst reorders it.
            if (runExactProbe && !doc.IsReadOnly)
            {
                Dictionary<long, WallAreaMath.WallMeasurementResult> batchResults =
                    MeasureWallsBatch(
                        doc,
                        wallList,
                        cancelled,
                        batchThreshold: 6,
                        skipUncomputed: true,
                        forcePerWallExact: forcePerWallExact,
                        progress: progress);

                foreach (Element wall in wallList)
                {
                    if (batchResults.TryGetValue(Ids.SignedOr(wall.Id, -1L), out var measurement))
                    {
                        // Refresh metadata after the probe transaction has been rolled back.
                        PopulateExtraWallMetadata(doc, wall, measurement, wallTypeCache);
                        measurements.Add(measurement);
                    }
                }

                return WallAreaMath.SortMeasurementsOpeningsFirst(measurements);
            }

            // Read-only fallback (or caller-disabled batch probe): level from levelId (parameter
            // fallback), type name cached per WallType id, insert count from insert discovery.
            var levelCache = BuildLevelNameCache(doc);
            // Estimate branch, used when runExactProbe is false or the document is read-only. The
            // read-only flag only picks the note text that tells the two cases apart.
            bool docIsReadOnly = false;
            try
            {
                docIsReadOnly = doc.IsReadOnly;
            }
            catch
            {
                docIsReadOnly = false;
            }

            for (int i = 0; i < wallList.Count; i++)
            {
                Element validWall = wallList[i];
                CheckCancelled(cancelled);
                NotifyProgress(progress, i + 1, wallList.Count);
                double net;
                try
                {
                    net = NetArea(validWall);
                }
                catch
                {
                    // Walls without a computed area are skipped instead of failing the scan.
                    continue;
                }

                List<ElementId> insertIds = DiscoverWallInsertIds(doc, validWall);
                List<long> ids = insertIds
                    .Select(id => Ids.SignedOr(id, -1L))
                    .Where(v => v >= 0)
                    .ToList();

                // Without-inserts is net plus the estimate. Example: net 80 ft² and an estimated
                // cut of 24 ft² give 104 ft², reported with ExactProbe false.
                double cutAfter = EstimateWallInsertsCutAreaFast(doc, validWall, net);
                double without = net + cutAfter;

                string wallName = WallLabel(validWall);
                string note;
                if (ids.Count > 0)
                {
                    note = docIsReadOnly
                        ? $"Estimated openings (Read-only fallback, {ids.Count} opening(s))"
                        : $"Estimated openings (Fast mode, {ids.Count} opening(s))";
                }
                else
                {
                    note = docIsReadOnly
                        ? "No openings (Read-only fallback)"
                        : "No openings (Fast mode)";
                }

                var item = new WallAreaMath.WallMeasurementResult
                {
                    WallElement = validWall,
                    Id = Ids.SignedOr(validWall.Id, -1L),
                    Name = wallName,
                    TypeName = wallName,
                    LevelName = WallLevelName(doc, validWall, levelCache),
                    Net = net,
                    Cut = cutAfter,
                    WithoutInserts = without,
                    ExactProbe = false,
                    InsertCount = ids.Count,
                    InsertIds = ids,
                    Note = note
                };
                PopulateExtraWallMetadata(doc, validWall, item, wallTypeCache);
                measurements.Add(item);
            }

            return WallAreaMath.SortMeasurementsOpeningsFirst(measurements);
        }

        /// <summary>
        /// Reads optional wall type metadata (type name, width in mm, layer count) and the
        /// structural flag without API writes. Missing values remain empty/zero.
        /// </summary>
        private static void PopulateExtraWallMetadata(
            Document doc,
            Element wall,
            WallAreaMath.WallMeasurementResult item,
            Dictionary<long, (string name, double widthMm, int layers)> wallTypeCache = null)
        {
            // TypeName is overwritten only by a non-blank type name, so otherwise the label set by
            // the caller stays. A cache hit copies width and layers. A miss reads the WallType and
            // adds its values to the cache, and an element whose type is not a WallType keeps its
            // defaults.
            try
            {
                ElementId typeId = wall.GetTypeId();
                long typeLong = Ids.SignedOr(typeId, -1L);
                if (typeId != null && typeId != ElementId.InvalidElementId && typeLong >= 0)
                {
                    if (wallTypeCache != null && wallTypeCache.TryGetValue(typeLong, out var cached))
                    {
                        if (!string.IsNullOrWhiteSpace(cached.name))
                        {
                            item.TypeName = cached.name;
                        }

                        item.WidthMm = cached.widthMm;
                        item.LayersCount = cached.layers;
                    }
                    else if (doc.GetElement(typeId) is WallType wt)
                    {
                        string tn = string.IsNullOrWhiteSpace(wt.Name) ? string.Empty : wt.Name.Trim();
                        if (!string.IsNullOrWhiteSpace(tn))
                        {
                            item.TypeName = tn;
                        }

                        double w = 0.0;
                        int layers = 0;
                        try
                        {
                            w = Math.Round(wt.Width * 304.8, 1);
                            item.WidthMm = w;
                        }
                        catch
                        {
                        }

                        try
                        {
                            CompoundStructure cs = wt.GetCompoundStructure();
                            if (cs != null)
                            {
                                var layerList = cs.GetLayers();
                                layers = layerList != null ? layerList.Count : 0;
                                item.LayersCount = layers;
                            }
                        }
                        catch
                        {
                        }

                        if (wallTypeCache != null)
                        {
                            // The miss is cached with whatever was read, so a failed width read is
                            // stored as 0.
                            wallTypeCache[typeLong] = (tn, w, layers);
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The wall is marked structural only when WALL_STRUCTURAL_SIGNIFICANT holds 1; a
                // missing parameter leaves IsStructural unchanged.
                Parameter sp = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                if (sp != null && sp.HasValue)
                {
                    item.IsStructural = sp.AsInteger() == 1;
                }
            }
            catch
            {
            }
        }

        /// <summary>Parameters of a supported kind present on every wall; choices are intersected across walls.</summary>
        public static List<AreaParameterChoiceInfo> AreaParameterChoices(
            IEnumerable<Element> walls)
        {
            // Each non-null wall contributes its own list of candidate parameters, and
            // IntersectCommonParameterChoices combines the lists. A null sequence gives an empty
            // list.
            if (walls == null)
            {
                return new List<AreaParameterChoiceInfo>();
            }

            var lists = new List<IReadOnlyList<AreaParameterChoiceInfo>>();
            foreach (Element element in walls)
            {
                if (element == null)
                {
                    continue;
                }

                var local = new List<AreaParameterChoiceInfo>();
                ParameterSet set = null;
                try
                {
                    set = element.Parameters;
                }
                catch
                {
                    set = null;
                }

                if (set != null)
                {
                    foreach (Parameter p in set)
                    {
                        if (p == null)
                        {
                            continue;
                        }

                        // An unreadable IsReadOnly counts as read-only. ClassifyParameterKind
                        // returns null for kinds it does not accept, and such a parameter is
                        // dropped.
                        bool readOnly = true;
                        try
                        {
                            readOnly = p.IsReadOnly;
                        }
                        catch
                        {
                            readOnly = true;
                        }

                        string storageName = Veltavex.Shared.Revit.Parameters.StorageName(p);
                        object storageType = Veltavex.Shared.Revit.Parameters.DataType(p);
                        string kind = WallAreaMath.ClassifyParameterKind(
                            storageName,
                            storageType,
                            readOnly);
                        if (kind == null)
                        {
                            continue;
                        }

                        string label = string.Empty;
                        try
                        {
                            label = p.Definition?.Name?.Trim() ?? string.Empty;
                        }
                        catch
                        {
                            label = string.Empty;
                        }

                        // Parameters without a definition name are skipped, because the label is
                        // what is offered for choice.
                        if (string.IsNullOrEmpty(label))
                        {
                            continue;
                        }

                        (string origin, string identity) = Veltavex.Shared.Revit.Parameters.ParameterKey(p);
                        // The origin and identity pair is the key that WriteAreas and the dry run
                        // pass to ResolveParameter to find the same parameter on each wall.
                        local.Add(
                            new AreaParameterChoiceInfo(label, origin, identity, kind));
                    }
                }

                // A wall whose Parameters cannot be read still adds an empty list.
                lists.Add(local);
            }

            return WallAreaMath.IntersectCommonParameterChoices(lists);
        }

        /// <summary>
        /// Detects the area unit Revit is configured to display for the active project.
        /// Returns one of: "m2", "ft2", "in2". Defaults to "m2".
        /// </summary>
        public static string DetectProjectAreaUnitMode(Document doc)
        {
            // Reads the display unit of the Area spec from the project units. ForgeTypeId equality
            // is tried first, then a lower-cased substring test on the raw TypeId, which accepts
            // both singular and plural spellings. Any other unit, a null unit id, an invalid
            // document or an exception gives m2.
            if (doc == null || !doc.IsValidObject)
            {
                return "m2";
            }

            try
            {
                using (Autodesk.Revit.DB.Units units = doc.GetUnits())
                {
                    using (FormatOptions fo = units.GetFormatOptions(SpecTypeId.Area))
                    {
                        ForgeTypeId unitTypeId = fo.GetUnitTypeId();
                        if (unitTypeId == null)
                        {
                            return "m2";
                        }

                        if (unitTypeId == UnitTypeId.SquareFeet)
                        {
                            return "ft2";
                        }

                        if (unitTypeId == UnitTypeId.SquareInches)
                        {
                            return "in2";
                        }

                        string raw = (unitTypeId.TypeId ?? string.Empty).ToLowerInvariant();
                        if (raw.Contains("squarefeet") || raw.Contains("squarefoot"))
                        {
                            return "ft2";
                        }

                        if (raw.Contains("squareinches") || raw.Contains("squareinch"))
                        {
                            return "in2";
                        }
                    }
                }
            }
            catch { /* fall through to the metric default */ }

            return "m2";
        }

        /// <summary>Formats an area given in ft² for display with two decimals.</summary>
        public static string FormatArea(Document doc, double areaInSquareFeet)
        {
            // Delegates to the shared formatter with two decimals. WriteAreas and the dry run use
            // it as their default text formatter.
            return Veltavex.Shared.Revit.Units.FormatArea(doc, areaInSquareFeet, 2);
        }

        /// <summary>Re-measures each wall exactly and writes the selected area metric to the chosen parameter.</summary>
        public static (int OkCount, int FailureCount) WriteAreas(
            Document doc,
            IEnumerable<WallAreaMath.WallMeasurementResult> measurements,
            AreaParameterChoiceInfo choice,
            string metric = "net",
            Func<Document, double, string> formatter = null,
            Func<bool> cancelled = null,
            Action<int, int> progress = null,
            Func<Document, Element, Func<bool>, WallAreaMath.WallMeasurementResult> measure = null)
        {
            // A missing choice, an unknown metric and a missing document each throw before any
            // wall is read. The metric picks the figure that is written: net, cut or
            // without_inserts.
            if (choice == null)
            {
                throw new InvalidOperationException("No target parameter was provided.");
            }

            if (metric != "net" && metric != "cut" && metric != "without_inserts")
            {
                throw new InvalidOperationException(
                    "Unsupported area metric: " + metric);
            }

            if (doc == null)
            {
                throw new InvalidOperationException("No active document was provided.");
            }

            // The formatter turns the internal ft² value into text for parameters that are not of
            // the area kind. measure defaults to MeasureWall, so every write uses a fresh exact
            // probe instead of the values carried in measurements.
            Func<Document, double, string> fmt = formatter
                ?? ((document, value) => WallAreaService.FormatArea(document, value));
            Func<Document, Element, Func<bool>, WallAreaMath.WallMeasurementResult> exactMeasure =
                measure ?? WallAreaService.MeasureWall;
            List<WallAreaMath.WallMeasurementResult> ms = measurements != null
                ? measurements.ToList()
                : new List<WallAreaMath.WallMeasurementResult>();

            // An empty input returns (0, 0) without opening a transaction.
            if (ms.Count == 0)
            {
                return (0, 0);
            }

            // Progress counts two steps per wall, one for measuring and one for writing. Example:
            // 5 walls give a total of 10; measuring reports 1 to 5 and writing reports 6 to 10.
            int measureTotal = ms.Count * 2;
            NotifyProgress(progress, 0, measureTotal);

            var workItems = new List<WriteWorkItem>(ms.Count);
            var key = (choice.Origin, choice.Identity);
            for (int mi = 0; mi < ms.Count; mi++)
            {
                CheckCancelled(cancelled);
                WallAreaMath.WallMeasurementResult measurement = ms[mi];
                // The wall object carried in the measurement is used when present; otherwise its
                // id is resolved again. RequireWallInDoc throws for a wall that cannot be found,
                // which stops the whole write.
                Element wall = measurement.WallElement as Element;
                if (wall == null && measurement.Id >= 0)
                {
                    try
                    {
                        wall = doc.GetElement(Ids.Create(measurement.Id));
                    }
                    catch
                    {
                        wall = null;
                    }
                }

                Element validWall = RequireWallInDoc(doc, wall);
                WallAreaMath.WallMeasurementResult exact = exactMeasure(doc, validWall, cancelled);
                // A non-exact result has a null Cut or WithoutInserts. Any such wall aborts the
                // run before a transaction is opened.
                if (!exact.WithoutInserts.HasValue || !exact.Cut.HasValue)
                {
                    throw new InvalidOperationException(
                        "Exact wall area measurement is unavailable for one or more walls.");
                }

                // Example: metric cut with a Cut of 12.5 gives a target of 12.5 ft². Any other
                // metric value was already rejected above.
                double target = metric == "cut"
                    ? exact.Cut.Value
                    : metric == "without_inserts"
                        ? exact.WithoutInserts.Value
                        : exact.Net;
                double validOut = WallAreaMath.ValidateFiniteArea(target, "Target area");

                // The parameter is resolved and classified again on each wall. A parameter that is
                // gone, has become read-only or has changed kind since the choice was built stops
                // the run before anything is written.
                Parameter p = Veltavex.Shared.Revit.Parameters.ResolveParameter(validWall, key);
                if (p == null)
                {
                    throw new InvalidOperationException(
                        "Selected parameter is not available on all walls.");
                }

                if (p.IsReadOnly)
                {
                    throw new InvalidOperationException(
                        "Selected parameter became read-only.");
                }

                string currentKind = WallAreaMath.ClassifyParameterKind(
                    Veltavex.Shared.Revit.Parameters.StorageName(p),
                    Veltavex.Shared.Revit.Parameters.DataType(p),
                    p.IsReadOnly);
                if (!string.Equals(currentKind, choice.Kind, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Selected parameter changed type before writing.");
                }

                object expected;
                bool matches;
                // Area parameters receive the number in internal units and match within the area
                // tolerance. Other kinds receive the formatted text and match only exactly.
                // Example: a stored 12.5 against a target of 12.5 needs no write, while a stored
                // 12.0 does.
                if (choice.Kind == "area")
                {
                    expected = validOut;
                    var current = Veltavex.Shared.Revit.Parameters.ReadValue(p);
                    matches = current is double d
                        && Math.Abs(d - validOut) <= WallAreaMath.GetAreaTolerance(validOut);
                }
                else
                {
                    string text = fmt(doc, validOut) ?? string.Empty;
                    expected = text;
                    var current = Veltavex.Shared.Revit.Parameters.ReadValue(p);
                    matches = current is string cs
                        && string.Equals(cs, text, StringComparison.Ordinal);
                }

                workItems.Add(new WriteWorkItem
                {
                    Wall = validWall,
                    WallId = validWall.Id,
                    Key = key,
                    Kind = choice.Kind,
                    Expected = expected,
                    NeedsWrite = !matches
                });
                NotifyProgress(progress, mi + 1, measureTotal);
            }

            // When every wall already holds the expected value, nothing is written and the success
            // count equals the number of walls.
            if (workItems.All(w => !w.NeedsWrite))
            {
                NotifyProgress(progress, measureTotal, measureTotal);
                return (workItems.Count, 0);
            }

            // Transaction group assimilated into a single undo step.
            var group = new TransactionGroup(doc, "Write measured wall areas");
            // The group starts before the transaction; the catch below undoes them in the reverse
            // order.
            Transaction transaction = null;
            int written = 0;
            Transactions.StartChecked(group);
            try
            {
                transaction = new Transaction(doc, "Write measured wall areas");
                Transactions.StartChecked(transaction);
                for (int wi = 0; wi < workItems.Count; wi++)
                {
                    CheckCancelled(cancelled);
                    WriteWorkItem w = workItems[wi];
                    // Only items that need a write call Set. Expected is a double for the area
                    // kind and a string otherwise, which the casts rely on. A false return from
                    // Set throws.
                    if (w.NeedsWrite)
                    {
                        Parameter p = Veltavex.Shared.Revit.Parameters.ResolveParameter(w.Wall, w.Key);
                        if (p == null || p.IsReadOnly)
                        {
                            throw new InvalidOperationException(
                                "Failed to write the area value to the selected parameter.");
                        }

                        bool ok = w.Kind == "area"
                            ? p.Set((double)w.Expected)
                            : p.Set((string)w.Expected);
                        if (!ok)
                        {
                            throw new InvalidOperationException(
                                "Failed to write the area value to the selected parameter.");
                        }
                    }

                    // written counts every work item, including those that already matched, so a
                    // completed run returns the number of walls.
                    written++;
                    NotifyProgress(progress, ms.Count + wi + 1, measureTotal);
                }

                // Regenerating first makes the checks below read values that include the writes.
                doc.Regenerate();

                // Re-read every target from the live document before and after commit so a
                // dropped/stale write is caught.
                void VerifyWrittenAreas()
                {
                    // Every work item is checked, including those that were not written, and the
                    // first mismatch throws. Area values must lie within tolerance of the expected
                    // number; text must match ordinally.
                    foreach (WriteWorkItem w in workItems)
                    {
                        Element el = null;
                        try { el = doc.GetElement(w.WallId); } catch { el = null; }
                        if (el == null)
                        {
                            throw new InvalidOperationException(
                                "Wall is no longer available after writing areas.");
                        }

                        Parameter p = Veltavex.Shared.Revit.Parameters.ResolveParameter(el, w.Key);
                        if (p == null)
                        {
                            throw new InvalidOperationException(
                                "Target parameter disappeared while writing areas.");
                        }

                        string currentKind = WallAreaMath.ClassifyParameterKind(
                            Veltavex.Shared.Revit.Parameters.StorageName(p),
                            Veltavex.Shared.Revit.Parameters.DataType(p),
                            p.IsReadOnly);
                        if (!string.Equals(currentKind, w.Kind, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                "Target parameter changed type while writing areas.");
                        }

                        object current = Veltavex.Shared.Revit.Parameters.ReadValue(p);
                        if (w.Kind == "area")
                        {
                            double expectedNumber = (double)w.Expected;
                            if (current is double cd
                                && !(Math.Abs(cd - expectedNumber)
                                    > WallAreaMath.GetAreaTolerance(expectedNumber)))
                            {
                                continue;
                            }

                            throw new InvalidOperationException(
                                "Written area value was not retained by Revit.");
                        }
                        else
                        {
                            string expectedText = (string)w.Expected;
                            if (current is string ct
                                && string.Equals(ct, expectedText, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            throw new InvalidOperationException(
                                "Written text value was not retained by Revit.");
                        }
                    }
                }
                // This check runs inside the open transaction. A failure here reaches the catch,
                // which rolls back both the transaction and the group.
                VerifyWrittenAreas();

                Transactions.CommitChecked(
                    transaction,
                    "Transaction commit");
                // Checking again after commit still happens inside the group, so a failure here
                // rolls the group back and undoes the committed transaction.
                VerifyWrittenAreas();
                Transactions.CleanupActions(
                    new List<(string Label, Action Action)>
                    {
                        ("dispose area write transaction", transaction.Dispose)
                    },
                    null,
                    false);
                // Cleared so the catch does not try to roll back or dispose a transaction that is
                // already committed and disposed.
                transaction = null;

                // Assimilating the group merges the write into one undo step.
                Transactions.AssimilateChecked(
                    group,
                    "Group assimilation");
            }
            catch (Exception ex)
            {
                // The rollback order is transaction, then group, each followed by its dispose. The
                // original exception is passed along and rethrown.
                var rollbackCleanup = new List<(string Label, Action Action)>();
                if (transaction != null)
                {
                    rollbackCleanup.Add((
                        "rollback area write transaction",
                        () => Transactions.RollbackIfStarted(transaction)));
                    rollbackCleanup.Add((
                        "dispose area write transaction",
                        () => transaction.Dispose()));
                }
                rollbackCleanup.Add((
                    "rollback area write group",
                    () => Transactions.RollbackIfStarted(group)));
                rollbackCleanup.Add((
                    "dispose area write group",
                    () => group.Dispose()));
                Transactions.CleanupActions(rollbackCleanup, ex, false);
                throw;
            }

            Transactions.CleanupActions(
                new List<(string Label, Action Action)>
                {
                    ("dispose area write group", group.Dispose)
                },
                null,
                false);
            // The failure count is 0 on every return, because failures surface as exceptions
            // instead.
            return (written, 0);
        }

        /// <summary>
        /// Per-wall plan built in the measuring pass and read by the write and checking passes.
        /// </summary>
        private sealed class WriteWorkItem
        {
            public Element Wall { get; set; }
            /// <summary>
            /// The id is kept separately so the checks resolve the wall from the document again
            /// instead of using the stored element.
            /// </summary>
            public ElementId WallId { get; set; } = ElementId.InvalidElementId;
            public string Kind { get; set; } = string.Empty;
            // (origin, identity) key used to re-resolve the target parameter on each wall.
            public (string origin, string identity) Key { get; set; }
            /// <summary>
            /// Holds a double when Kind is area and a string otherwise.
            /// </summary>
            public object Expected { get; set; }
            public bool NeedsWrite { get; set; }
        }

        /// <summary>Collects walls by scope + optional topology/type filters. excludeCurtain skips WallType.Kind==Curtain; includeStacked=false drops stacked members (stacked parents are always skipped).</summary>
        public static List<Element> CollectWalls(
            Document doc,
            UIDocument uidoc = null,
            string scopeMode = "all",
            object levelId = null,
            string typeFilter = "",
            bool excludeCurtain = true,
            bool includeStacked = true)
        {
            // Modes are compared after trimming and lower-casing: selected, active_view, level,
            // and anything else for the whole document. Level mode without a level id yields no
            // walls. active_view without an active view falls through to the whole-document
            // branch. Each branch keeps only elements that pass IsWallElement.
            var walls = new List<Element>();
            if (doc == null)
            {
                return walls;
            }

            string mode = (scopeMode ?? "all").Trim().ToLowerInvariant();
            long ostWallsId = (long)BuiltInCategory.OST_Walls;

            if (mode == "selected")
            {
                if (uidoc != null)
                {
                    try
                    {
                        // If the selection API fails, the list keeps whatever was added before the
                        // exception.
                        foreach (ElementId id in uidoc.Selection.GetElementIds())
                        {
                            Element e = doc.GetElement(id);
                            if (IsWallElement(e, ostWallsId))
                            {
                                walls.Add(e);
                            }
                        }
                    }
                    catch
                    {
                        // Keep empty walls list on selection API failures.
                    }
                }
            }
            else if (mode == "active_view" && doc.ActiveView != null)
            {
                View active = doc.ActiveView;
                try
                {
                    // A view that does not allow element iteration adds nothing.
                    if (FilteredElementCollector.IsViewValidForElementIteration(
                        doc,
                        active.Id))
                    {
                        var col = new FilteredElementCollector(doc, active.Id)
                            .OfCategory(BuiltInCategory.OST_Walls)
                            .WhereElementIsNotElementType();
                        walls.AddRange(col.ToElements().Where(e => IsWallElement(e, ostWallsId)));
                    }
                }
                catch
                {
                    // Keep what was collected before API failure.
                }
            }
            else if (mode == "level" && levelId != null)
            {
                // Walls are compared by id value: a wall's LevelId, or its base constraint when
                // LevelId is negative. Example: with levelId 311, a wall without a level but with
                // base constraint 311 is kept.
                long filterVal = Ids.SignedOr(levelId, -1L);
                var col = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType();
                foreach (Element e in col)
                {
                    if (!IsWallElement(e, ostWallsId))
                    {
                        continue;
                    }

                    long lid = Ids.SignedOr(e.LevelId, -1L);
                    if (lid < 0)
                    {
                        try
                        {
                            Parameter bp = e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                            if (bp != null && bp.HasValue)
                            {
                                lid = Ids.SignedOr(bp.AsElementId(), -1L);
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (lid == filterVal)
                    {
                        walls.Add(e);
                    }
                }
            }
            else if (mode != "level")
            {
                var col = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType();
                walls.AddRange(col.ToElements().Where(e => IsWallElement(e, ostWallsId)));
            }

            // Stacked containers are always removed after scope collection; stacked members and
            // curtain walls are removed depending on the flags.
            walls = walls
                .Where(w => PassesWallTopologyFilter(w, excludeCurtain, includeStacked))
                .ToList();

            if (!string.IsNullOrWhiteSpace(typeFilter))
            {
                // The type filter is a substring match on the label or the level name. Both sides
                // go through TurkishText.TrFold and are compared ordinally, so a wall is kept when
                // either folded text contains the folded filter.
                string filterFold = TurkishText.TrFold(typeFilter.Trim());
                var levelCache = BuildLevelNameCache(doc);
                walls = walls
                    .Where(w =>
                        TurkishText.TrFold(WallLabel(w)).IndexOf(filterFold, StringComparison.Ordinal) >= 0
                        || TurkishText.TrFold(WallLevelName(doc, w, levelCache)).IndexOf(filterFold, StringComparison.Ordinal) >= 0)
                    .ToList();
            }

            // Sorting by label and then id gives repeated scans a stable order.
            walls.Sort(CompareWallsByLabelThenId);

            return walls;
        }

        /// <summary>
        /// Structural topology/type filter: stacked walls are containers, so
        /// IsStackedWall is always skipped and IsStackedWallMember honours
        /// <paramref name="includeStacked"/>; curtain walls are skipped when
        /// <paramref name="excludeCurtain"/> is set.
        /// </summary>
        private static bool PassesWallTopologyFilter(
            Element element,
            bool excludeCurtain,
            bool includeStacked)
        {
            // Elements that are not Wall instances always pass. A check that throws counts as
            // passing, so a wall that cannot be read is kept.
            if (element is Wall wall)
            {
                try
                {
                    if (wall.IsStackedWall)
                    {
                        return false;
                    }
                }
                catch
                {
                }

                if (!includeStacked)
                {
                    try
                    {
                        if (wall.IsStackedWallMember)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                    }
                }

                if (excludeCurtain)
                {
                    try
                    {
                        if (wall.WallType != null
                            && wall.WallType.Kind == WallKind.Curtain)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return true;
        }

        private static bool IsWallElement(Element element, long ostWallsId)
        {
            if (element == null)
            {
                return false;
            }

            // Wall instances qualify directly. Other elements qualify when their category id
            // equals the OST_Walls value, and a missing category or failed read rejects them.
            if (element is Wall)
            {
                return true;
            }

            try
            {
                Category cat = element.Category;
                return cat != null && Ids.SignedOr(cat.Id, 0L) == ostWallsId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Dry-run plan map capturing current parameter values for preview before any write occurs.</summary>
        public static Dictionary<string, object> BuildParameterWriteDryRunPlan(
            Document doc,
            IReadOnlyList<WallAreaMath.WallMeasurementResult> measurements,
            AreaParameterChoiceInfo choice,
            string metric = "net",
            Func<Document, double, string> formatter = null,
            Func<bool> cancelled = null,
            string lang = "tr")
        {
            // Collects the current value of the chosen parameter per wall id so WallAreaMath can
            // compare it with the planned values; nothing is written. Without a document or a
            // choice the map stays empty, and the plan is built from the measurements alone.
            var currentByWall = new Dictionary<long, object>();
            IReadOnlyList<WallAreaMath.WallMeasurementResult> ms = measurements
                ?? Array.Empty<WallAreaMath.WallMeasurementResult>();

            if (doc != null && choice != null)
            {
                var key = (choice.Origin, choice.Identity);
                foreach (WallAreaMath.WallMeasurementResult item in ms)
                {
                    CheckCancelled(cancelled);
                    // Items with an id of zero or below are skipped. Walls that cannot be
                    // resolved, or that lack the parameter, get no entry.
                    if (item == null || item.Id <= 0)
                    {
                        continue;
                    }

                    Element wall = item.WallElement as Element;
                    if (wall == null)
                    {
                        try
                        {
                            wall = doc.GetElement(Ids.Create(item.Id));
                        }
                        catch
                        {
                            wall = null;
                        }
                    }

                    if (wall == null)
                    {
                        continue;
                    }

                    try
                    {
                        Parameter parameter = Veltavex.Shared.Revit.Parameters.ResolveParameter(wall, key);
                        if (parameter != null)
                        {
                            currentByWall[item.Id] = Veltavex.Shared.Revit.Parameters.ReadValue(parameter);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The formatter is narrowed to a function of one argument bound to doc before it is
            // passed on.
            Func<Document, double, string> fmt = formatter
                ?? ((document, value) => WallAreaService.FormatArea(document, value));

            return WallAreaMath.BuildParameterWriteDryRunPlan(
                ms,
                choice,
                metric,
                currentByWall,
                ft2 => fmt(doc, ft2),
                lang);
        }

        /// <summary>Switches active view to a non-template plan or 3D view and selects the wall in UI.</summary>
        public static (bool Ok, string ViewName) OpenWallView(
            Document doc,
            UIDocument uidoc,
            long wallId)
        {
            // Returns false only for invalid input or a wall that cannot be found. After that it
            // returns true even if no view could be switched to or the selection failed.
            if (doc == null || uidoc == null || wallId <= 0L)
            {
                return (false, string.Empty);
            }

            ElementId eid = Ids.Create(wallId);
            Element wall = null;
            try
            {
                wall = doc.GetElement(eid);
            }
            catch
            {
                wall = null;
            }

            if (wall == null)
            {
                return (false, string.Empty);
            }

            // The host level comes from LevelId, falling back to WALL_BASE_CONSTRAINT, as in
            // CollectWalls.
            long hostLevelId = Ids.SignedOr(wall.LevelId, -1L);
            if (hostLevelId < 0)
            {
                try
                {
                    Parameter bp = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                    if (bp != null && bp.HasValue)
                    {
                        hostLevelId = Ids.SignedOr(bp.AsElementId(), -1L);
                    }
                }
                catch
                {
                }
            }

            View target = null;
            try
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    var viewPlans = collector
                        .OfClass(typeof(View))
                        .WhereElementIsNotElementType()
                        .Cast<View>()
                        .ToList();

                    // The first choice is the first non-template floor plan whose generating level
                    // is the host level. Otherwise the first non-template, non-perspective 3D view
                    // is used. Example: a wall on a level that has only a ceiling plan opens a 3D
                    // view.
                    if (hostLevelId >= 0)
                    {
                        target = viewPlans.FirstOrDefault(v =>
                            v != null
                            && !v.IsTemplate
                            && v is ViewPlan plan
                            && plan.ViewType == ViewType.FloorPlan
                            && plan.GenLevel != null
                            && Ids.SignedOr(plan.GenLevel.Id, -1L) == hostLevelId);
                    }

                    if (target == null)
                    {
                        target = viewPlans.FirstOrDefault(v =>
                            v != null
                            && !v.IsTemplate
                            && v is View3D v3
                            && !v3.IsPerspective);
                    }
                }
            }
            catch
            {
                target = null;
            }

            if (target != null)
            {
                try
                {
                    // The active view is assigned only when it differs from the target.
                    if (uidoc.ActiveView == null
                        || Ids.SignedOr(uidoc.ActiveView.Id, -1L) != Ids.SignedOr(target.Id, -2L))
                    {
                        uidoc.ActiveView = target;
                    }
                }
                catch
                {
                }
            }

            try
            {
                var selection = new List<ElementId> { eid };
                uidoc.Selection.SetElementIds(selection);
                uidoc.ShowElements(selection);
            }
            catch
            {
            }

            // Reports the chosen view's name, or the current active view's name when no view was
            // chosen.
            string viewName = target?.Name ?? uidoc.ActiveView?.Name ?? string.Empty;
            return (true, viewName);
        }

        /// <summary>Selects the wall's discovered insert ids in UI.</summary>
        public static int SelectWallInserts(
            Document doc,
            UIDocument uidoc,
            long wallId)
        {
            // Returns the number of discovered insert ids, even when selecting or showing them
            // fails. 0 covers invalid input, a missing wall and a wall without inserts.
            if (doc == null || uidoc == null || wallId <= 0L)
            {
                return 0;
            }

            Element wall = null;
            try
            {
                wall = doc.GetElement(Ids.Create(wallId));
            }
            catch
            {
                wall = null;
            }

            if (wall == null)
            {
                return 0;
            }

            List<ElementId> insertIds = DiscoverWallInsertIds(doc, wall);
            if (insertIds.Count == 0)
            {
                return 0;
            }

            try
            {
                uidoc.Selection.SetElementIds(insertIds);
                uidoc.ShowElements(insertIds);
            }
            catch
            {
            }

            return insertIds.Count;
        }

        /// <summary>Main wall area UI entry; injects the brand block into HTML report output.</summary>
        public static string RenderWallAreaHtmlReport(
            Document doc,
            IReadOnlyList<WallAreaMath.WallMeasurementResult> measurements,
            string scopeLabel = "All Walls",
            int skippedCount = 0,
            IEnumerable<AreaParameterChoiceInfo> parameterChoices = null,
            string selectedParamKey = "",
            string selectedParamLabel = "",
            bool useGrossArea = false,
            double blockLengthMm = 390.0,
            double blockHeightMm = 190.0,
            double wallThicknessMm = 200.0,
            double mortarJointMm = 10.0,
            double plasterThicknessMm = 20.0,
            string lang = "tr",
            IDictionary<string, object> uiState = null,
            IDictionary<string, object> dryRunPlan = null,
            string displayUnit = "auto")
        {
            // A blank language becomes tr. Only en, in any letter case, switches the scope suffix
            // to English, and the skipped count is appended to the scope label in either language.
            string normalizedLang = string.IsNullOrWhiteSpace(lang) ? "tr" : lang.Trim();
            bool localizedEnglish = string.Equals(
                normalizedLang,
                "en",
                StringComparison.OrdinalIgnoreCase);

            // The detected project unit is passed along with the caller's displayUnit.
            string unitMode = DetectProjectAreaUnitMode(doc);

            string resolvedScopeLabel = localizedEnglish
                ? $"{scopeLabel}; skipped: {skippedCount}"
                : $"{scopeLabel}; atlanan: {skippedCount}";

            // Level choices come from WallAreaStudio only when a document is present.
            string rawHtml = WallAreaMath.RenderWallAreaHtmlReport(
                measurements,
                scopeLabel: resolvedScopeLabel,
                customCsvFilename: null,
                csvSeparator: null,
                parameterChoices: parameterChoices,
                selectedParamKey: selectedParamKey,
                selectedParamLabel: selectedParamLabel,
                useGrossArea: useGrossArea,
                blockLengthMm: blockLengthMm,
                blockHeightMm: blockHeightMm,
                wallThicknessMm: wallThicknessMm,
                mortarJointMm: mortarJointMm,
                plasterThicknessMm: plasterThicknessMm,
                lang: normalizedLang,
                uiState: uiState,
                dryRunPlan: dryRunPlan,
                displayUnit: displayUnit,
                unitMode: unitMode,
                levelChoices: doc == null ? null : WallAreaStudio.LevelChoices(doc));

            // Branding is applied to the finished HTML.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(rawHtml, 24);
        }

        private static int CompareWallsByLabelThenId(Element a, Element b)
        {
            // Labels compare ordinally with case ignored, and ties are broken by id value.
            // Example: "Basic Wall" with id 20 and "basic wall" with id 10 tie on label, so id 10
            // sorts first.
            int labelCmp = string.Compare(WallLabel(a), WallLabel(b), StringComparison.OrdinalIgnoreCase);
            if (labelCmp != 0)
            {
                return labelCmp;
            }

            long ia = Ids.SignedOr(a.Id, 0L);
            long ib = Ids.SignedOr(b.Id, 0L);
            return ia.CompareTo(ib);
        }
    }
}
