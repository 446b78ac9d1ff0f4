/*
 * Collects wall-hosted family instances and their host walls from a Revit document, turns a chosen
 * wall or wall-type parameter into a preview plan of per-element writes onto the hosted instances,
 * and then applies that plan in batched transactions. Data flows from the inventory scans
 * (HostedTypeChoices or CollectCombinedStudioInventory) through SelectedElements and HostWalls
 * into BuildTransferPlan. Its snapshots record numeric ids, unique ids, and before and desired
 * values. ApplyTransferPlan re-resolves those snapshots against the live model before and inside
 * each transaction, and reads every written value back afterwards. Sequential wall numbering
 * follows the same preview, re-check, write and read-back order through BuildSequentialWallPlan
 * and ApplySequentialWallPlan, and an HTML report summarises the inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.WallMarkTo;

/// <summary>
/// Business logic for wall-hosted parameter transfer with multi-level pre-validation safeguard.
/// </summary>
public static class WallMarkService
{
    /// <summary>
    /// Title of the transaction group and of a single-batch transaction when the caller passes a
    /// null or whitespace name to ApplyTransferPlan.
    /// </summary>
    public const string DefaultTransactionName = "Transfer wall-hosted parameter values";

    // ─── Hosting Type Selector Logic ──────────────────────────────────────

    /// <summary>
    /// Returns distinct family types that are hosted by walls in the active Revit document.
    /// </summary>
    public static List<HostedTypeChoice> HostedTypeChoices(Document doc)
    {
        // A null document yields an empty list instead of throwing, so a caller can bind the
        // result without a guard.
        if (doc == null)
        {
            return new List<HostedTypeChoice>();
        }

        // Keyed by the symbol id as text. Each value holds the display label, the category name
        // and every instance of that type found so far; ordinal comparison keeps id strings exact.
        var byType = new Dictionary<string, (string Label, string Category, List<FamilyInstance> Elements)>(StringComparer.Ordinal);
        // Collects all placed family instances; the checks below keep only those whose host is a
        // live Wall.
        var hostInstances = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType();

        foreach (var obj in hostInstances)
        {
            if (obj is not FamilyInstance fam || !fam.IsValidObject)
            {
                continue;
            }

            // Instances hosted by something other than a wall, unhosted instances, and instances
            // whose wall is no longer valid are all skipped.
            if (fam.Host is not Wall wall || !wall.IsValidObject)
            {
                continue;
            }

            // Any exception while reading Symbol is treated the same as a missing symbol, and that
            // instance is left out of every type group.
            FamilySymbol symbol = null;
            try
            {
                symbol = fam.Symbol;
            }
            catch
            {
                symbol = null;
            }

            if (symbol == null)
            {
                continue;
            }

            var typeId = Ids.Text(symbol.Id);
            // Label and category are built once per type, from the first instance met; later
            // instances of the same type are only appended, so the category always comes from that
            // first instance.
            if (!byType.TryGetValue(typeId, out var meta))
            {
                // Family name fallback chain: Family.Name, then FamilyName, then the literal
                // "Unknown Family". Both an exception and an empty result move on to the next
                // source.
                string familyName = string.Empty;
                try
                {
                    familyName = TurkishText.ToUnicode(symbol.Family?.Name, keepNewlines: true);
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(familyName))
                {
                    try
                    {
                        familyName = TurkishText.ToUnicode(symbol.FamilyName, keepNewlines: true);
                    }
                    catch
                    {
                    }
                }

                if (string.IsNullOrEmpty(familyName))
                {
                    familyName = "Unknown Family";
                }

                // Type name fallback chain: symbol Name, then the SYMBOL_NAME_PARAM string, then
                // "Unknown Type". The label therefore never has an empty type part.
                string typeName = string.Empty;
                try
                {
                    typeName = TurkishText.ToUnicode(symbol.Name, keepNewlines: true);
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(typeName))
                {
                    try
                    {
                        Parameter pType = symbol.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                        typeName = pType != null ? TurkishText.ToUnicode(pType.AsString(), keepNewlines: true) : string.Empty;
                    }
                    catch
                    {
                    }
                }

                if (string.IsNullOrEmpty(typeName))
                {
                    typeName = "Unknown Type";
                }

                // Starts at "Hosted" and is replaced only when the instance has a category with a
                // non-empty name.
                string catName = "Hosted";
                try
                {
                    if (fam.Category != null && !string.IsNullOrEmpty(fam.Category.Name))
                    {
                        catName = TurkishText.ToUnicode(fam.Category.Name, keepNewlines: true);
                    }
                }
                catch
                {
                }

                // Example: family "Single-Flush", type "0915 x 2134mm", id text "12345" gives
                // "Single-Flush: 0915 x 2134mm [type 12345]". CollectCombinedStudioInventory
                // splits this shape back apart at ": " and " [type ", so the format must stay in
                // step with that parser.
                string rowLabel = $"{familyName}: {typeName} [type {typeId}]";
                meta = (rowLabel, catName, new List<FamilyInstance>());
                byType[typeId] = meta;
            }

            // The tuple is a value copy, but its list is a shared reference, so Add updates the
            // list stored in the dictionary without writing the tuple back.
            meta.Elements.Add(fam);
        }

        // Sorts by the TrFold form of the label using ordinal comparison, then by id text, so
        // types with identical labels still come out in a fixed order.
        return byType.Select(kv => new HostedTypeChoice(kv.Key, kv.Value.Label, kv.Value.Elements, kv.Value.Category))
            .OrderBy(c => TurkishText.TrFold(c.Label), StringComparer.Ordinal)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Flattens selected hosted type elements into a list of unique FamilyInstances.
    /// </summary>
    public static List<FamilyInstance> SelectedElements(IEnumerable<HostedTypeChoice> typeItems)
    {
        // Result order follows the choice order and then the element order inside each choice,
        // with each instance kept only at its first appearance.
        var elements = new List<FamilyInstance>();
        // Deduplicates by UniqueId, so an instance listed under two choices is returned once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // A null sequence gives an empty list; null choices and choices with no element list are
        // skipped below.
        if (typeItems == null)
        {
            return elements;
        }

        foreach (var item in typeItems)
        {
            if (item?.Elements == null)
            {
                continue;
            }

            foreach (var el in item.Elements)
            {
                // seen.Add runs only after the null and validity checks pass, so an invalid
                // element never claims a UniqueId that a later valid copy would need.
                if (el != null && el.IsValidObject && seen.Add(el.UniqueId))
                {
                    elements.Add(el);
                }
            }
        }

        return elements;
    }

    /// <summary>
    /// Gets unique host walls for the supplied FamilyInstance elements.
    /// </summary>
    public static List<Wall> HostWalls(IEnumerable<Element> elements)
    {
        // Walls come back in first-seen order, deduplicated by UniqueId, so several doors in one
        // wall yield that wall once.
        var walls = new List<Wall>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        if (elements == null)
        {
            return walls;
        }

        foreach (var element in elements)
        {
            // Elements that are not family instances, or whose host is not a valid wall, are
            // skipped silently here; BuildTransferPlan throws in the same situation instead.
            if (element is not FamilyInstance fam)
            {
                continue;
            }

            if (fam.Host is not Wall wall || !wall.IsValidObject)
            {
                continue;
            }

            if (seen.Add(wall.UniqueId))
            {
                walls.Add(wall);
            }
        }

        return walls;
    }

    /// <summary>
    /// Retrieves valid WallType elements for the supplied host walls.
    /// </summary>
    public static List<Element> HostWallTypes(Document doc, IEnumerable<Wall> walls)
    {
        // Type ids are deduplicated by their signed numeric value, so walls sharing a WallType
        // contribute one entry.
        var types = new List<Element>();
        var seen = new HashSet<long>();

        if (doc == null || walls == null)
        {
            return types;
        }

        foreach (var wall in walls)
        {
            if (wall == null || !wall.IsValidObject)
            {
                continue;
            }

            try
            {
                var typeId = wall.GetTypeId();
                var val = Ids.SignedValue(typeId);
                // Ids whose signed value is zero or negative are never looked up. Any exception
                // while reading a wall's type skips only that wall.
                if (val > 0 && seen.Add(val))
                {
                    var typeElement = doc.GetElement(typeId);
                    if (typeElement != null && typeElement.IsValidObject)
                    {
                        types.Add(typeElement);
                    }
                }
            }
            catch
            {
            }
        }

        return types;
    }

    // ─── Preview & Transfer Engine ────────────────────────────────────────

    /// <summary>
    /// Builds an isolated compute-only WallMarkTransferPlan sequence of verified changes.
    /// </summary>
    public static WallMarkTransferPlan BuildTransferPlan(
        Document doc,
        IEnumerable<Element> elements,
        ParameterChoice source,
        ParameterChoice target,
        bool enableSuffix = false,
        string suffixPattern = "-{LETTER}",
        string sourceScope = "wall",
        string overwriteMode = "all",
        Action<int, int> progressCallback = null,
        Func<bool> isCancelled = null)
    {
        // The three required arguments are checked before the document is touched at all.
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // Storage and Spec must match exactly, with ordinal comparison. For example, a String
        // source with an Integer target throws here, before any element is read.
        if (!string.Equals(source.Storage, target.Storage, StringComparison.Ordinal) ||
            !string.Equals(source.Spec, target.Spec, StringComparison.Ordinal))
        {
            throw new ArgumentException("Selected source and target parameters do not have compatible types.");
        }

        // A suffix is appended to the text form of the value, so it is only allowed when both
        // sides store strings.
        if (enableSuffix)
        {
            if (source.Storage != "String" || target.Storage != "String")
            {
                throw new ArgumentException("Suffix numbering is only available for text parameters.");
            }
        }

        // Validate suffix pattern parse correctness upfront
        if (enableSuffix)
        {
            // The generated suffix is discarded. The call exists so that a pattern GenerateSuffix
            // cannot expand fails here, before any element is read, rather than partway through
            // the loop.
            WallMarkMath.GenerateSuffix(suffixPattern, 0);
        }

        // Anything other than "wall_type" (trimmed, case-insensitive), including null, falls back
        // to "wall". For example, " Wall_Type " becomes "wall_type", while "type" becomes "wall".
        var selectedScope = string.Equals((sourceScope ?? string.Empty).Trim(), "wall_type", StringComparison.OrdinalIgnoreCase) ? "wall_type" : "wall";
        // Overwrite mode is normalized the same way: only "empty_only" is recognised, and every
        // other value means "all".
        var selectedOverwriteMode = string.Equals((overwriteMode ?? string.Empty).Trim(), "empty_only", StringComparison.OrdinalIgnoreCase) ? "empty_only" : "all";
        // Null and invalid elements are dropped silently, but a valid element without a wall host
        // makes the loop below throw.
        var targetElements = (elements ?? Enumerable.Empty<Element>()).Where(e => e != null && e.IsValidObject).ToList();
        // Targets are grouped by host wall UniqueId. hosts maps that same key to the Wall object
        // so the wall does not need to be looked up again.
        var byHost = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
        var hosts = new Dictionary<string, Wall>(StringComparer.Ordinal);

        foreach (var element in targetElements)
        {
            // One unhosted or badly hosted element rejects the whole plan; no partial plan is ever
            // returned.
            if (element is not FamilyInstance family || family.Host is not Wall host || !host.IsValidObject)
            {
                throw new ArgumentException($"Element {Ids.Text(element.Id)} does not have a valid host wall.");
            }

            var uid = host.UniqueId;
            hosts[uid] = host;
            if (!byHost.TryGetValue(uid, out var children))
            {
                children = new List<Element>();
                byHost[uid] = children;
            }

            children.Add(element);
        }

        // TargetCount counts the filtered targets and HostCount the distinct host walls. The
        // per-outcome lists and counters start empty and are filled by the loop.
        var plan = new WallMarkTransferPlan
        {
            Document = doc,
            SourceScope = selectedScope,
            OverwriteMode = selectedOverwriteMode,
            Source = source,
            Target = target,
            TargetCount = targetElements.Count,
            HostCount = byHost.Count
        };

        // Total work estimate for progress reporting (targets)
        var progressTotal = Math.Max(targetElements.Count, 1);
        // Counts targets visited across all hosts, so progress runs from 1 to the target total.
        // The total above is clamped to at least 1 so it is never reported as zero.
        var processedForPreview = 0;

        // Hosts are visited in ascending element-id order and, below, children in ascending id
        // order within each host. This makes the snapshot order and the suffix index given to each
        // child repeatable between runs.
        var hostOrdered = byHost.Keys.OrderBy(uid => Ids.Value(hosts[uid].Id)).ToList();
        foreach (var hostUid in hostOrdered)
        {
            var host = hosts[hostUid];
            Element sourceElement = host;
            // In wall_type scope the value is read from the host's WallType rather than the wall
            // itself. Each host is still handled separately, so walls sharing a type read the same
            // value once per wall.
            if (selectedScope == "wall_type")
            {
                var typeId = host.GetTypeId();
                // A null type id or one with a non-positive value counts as missing and makes the
                // plan throw.
                var wallType = typeId != null && Ids.SignedValue(typeId) > 0
                    ? doc.GetElement(typeId)
                    : null;
                if (wallType == null || !wallType.IsValidObject)
                {
                    throw new ArgumentException($"Host wall {Ids.Text(host.Id)} does not have a valid WallType.");
                }

                sourceElement = wallType;
            }

            // The source parameter is resolved and checked per host, because the same key can have
            // a different storage or spec on different elements.
            var sourceParameter = Parameters.ResolveParameter(sourceElement, source.Key);
            if (Parameters.StorageName(sourceParameter) != source.Storage ||
                Parameters.DataType(sourceParameter) != source.Spec)
            {
                throw new ArgumentException("A source parameter does not match the selected parameter definition.");
            }

            // Read once per host and shared by all of that host's children.
            var sourceValue = Parameters.ReadValue(sourceParameter);
            var children = byHost[hostUid].OrderBy(e => Ids.Value(e.Id)).ToList();

            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                // Progress is reported before the cancel check, so the count includes the element
                // at which a cancel is noticed.
                processedForPreview++;
                progressCallback?.Invoke(processedForPreview, progressTotal);

                if (isCancelled != null && isCancelled())
                {
                    // Cancelling throws and no plan is returned. This method only reads the model
                    // and never writes to it.
                    throw new TransferCancelled("Parameter transfer preview was cancelled.");
                }

                // Every target is checked for writability and a matching definition; the first
                // failure aborts the whole preview.
                var targetParameter = Parameters.ResolveParameter(child, target.Key);
                if (targetParameter.IsReadOnly)
                {
                    throw new ArgumentException($"Target parameter is read-only on element {Ids.Text(child.Id)}.");
                }

                if (Parameters.StorageName(targetParameter) != target.Storage ||
                    Parameters.DataType(targetParameter) != target.Spec)
                {
                    throw new ArgumentException("A target parameter does not match the selected parameter definition.");
                }

                // Stored as Before in the snapshot; ResolveVerifiedSnapshot later requires the
                // live value to still equal it.
                var beforeVal = Parameters.ReadValue(targetParameter);

                // Handle Source Unset (null or empty string in Source Wall)
                bool isSourceEmpty = sourceValue == null || (source.Storage == "String" && string.Equals(sourceValue as string, string.Empty, StringComparison.Ordinal));
                // An empty source is null for any storage, or the empty string for text. A numeric
                // zero is not empty. These rows are recorded in UnsetSources and Snapshots with
                // Value equal to Before, never go into Changes, and are checked before the
                // overwrite mode.
                if (isSourceEmpty)
                {
                    string wId = Ids.Text(sourceElement.Id);
                    string hostWallId = Ids.Text(host.Id);
                    string targetId = Ids.Text(child.Id);

                    plan.UnsetSources.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["source_id"] = wId,
                        ["host_wall_id"] = hostWallId,
                        ["target_id"] = targetId
                    });

                    plan.Snapshots.Add(new TransferPlanSnapshot
                    {
                        SourceId = wId,
                        SourceUniqueId = sourceElement.UniqueId,
                        HostWallId = hostWallId,
                        HostWallUniqueId = host.UniqueId,
                        TargetId = targetId,
                        TargetUniqueId = child.UniqueId,
                        SourceKey = source.Key,
                        TargetKey = target.Key,
                        Storage = target.Storage,
                        Spec = target.Spec,
                        SourceValue = sourceValue,
                        Before = beforeVal,
                        Value = beforeVal,
                        Action = "unset"
                    });
                    continue;
                }

                // Empty-Only Overwrite Policy Enforcement
                if (selectedOverwriteMode == "empty_only" && !WallMarkMath.IsEmptyTargetValue(beforeVal, source.Storage))
                {
                    // Populated targets in empty_only mode are counted and kept in Snapshots only,
                    // so apply re-checks them but never writes them.
                    plan.SkippedPopulated++;
                    string wId = Ids.Text(sourceElement.Id);
                    string hostWallId = Ids.Text(host.Id);
                    string targetId = Ids.Text(child.Id);

                    plan.Snapshots.Add(new TransferPlanSnapshot
                    {
                        SourceId = wId,
                        SourceUniqueId = sourceElement.UniqueId,
                        HostWallId = hostWallId,
                        HostWallUniqueId = host.UniqueId,
                        TargetId = targetId,
                        TargetUniqueId = child.UniqueId,
                        SourceKey = source.Key,
                        TargetKey = target.Key,
                        Storage = target.Storage,
                        Spec = target.Spec,
                        SourceValue = sourceValue,
                        Before = beforeVal,
                        Value = beforeVal,
                        Action = "skipped_populated"
                    });
                    continue;
                }

                string generatedSuffix = string.Empty;
                if (enableSuffix)
                {
                    // A suffix is added only when a host has more than one target, with i as the
                    // position in the id-sorted child list. For example, three doors in a wall
                    // with value "W1" get "W1" plus GenerateSuffix(pattern, 0), then 1, then 2; a
                    // single door gets plain "W1".
                    generatedSuffix = children.Count > 1
                        ? WallMarkMath.GenerateSuffix(suffixPattern, i)
                        : string.Empty;
                }

                // With a suffix, the value becomes the invariant-culture string of the source
                // value plus the suffix. Without one, the typed source value is used unchanged.
                object desiredValue = enableSuffix
                    ? Convert.ToString(sourceValue, CultureInfo.InvariantCulture) + generatedSuffix
                    : sourceValue;

                // Comparison is storage-aware. A target already holding the desired value is
                // counted as unchanged, snapshotted, and left out of Changes.
                if (WallMarkMath.ValuesEqual(beforeVal, desiredValue, target.Storage))
                {
                    plan.Unchanged++;
                    string wId = Ids.Text(sourceElement.Id);
                    string hostWallId = Ids.Text(host.Id);
                    string targetId = Ids.Text(child.Id);

                    plan.Snapshots.Add(new TransferPlanSnapshot
                    {
                        SourceId = wId,
                        SourceUniqueId = sourceElement.UniqueId,
                        HostWallId = hostWallId,
                        HostWallUniqueId = host.UniqueId,
                        TargetId = targetId,
                        TargetUniqueId = child.UniqueId,
                        SourceKey = source.Key,
                        TargetKey = target.Key,
                        Storage = target.Storage,
                        Spec = target.Spec,
                        SourceValue = sourceValue,
                        Before = beforeVal,
                        Value = desiredValue,
                        Action = "unchanged"
                    });
                    continue;
                }

                // A non-null current value that will be replaced is listed in Conflicts with
                // before and after strings for display. For text, only the empty string counts as
                // blank; for numeric storage, any non-null value, zero included, is a conflict.
                // The row still goes on to Changes.
                if (beforeVal != null)
                {
                    bool isBeforeEmpty = target.Storage == "String" && string.Equals(beforeVal as string, string.Empty, StringComparison.Ordinal);
                    if (!isBeforeEmpty)
                    {
                        plan.Conflicts.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["source_id"] = Ids.Text(sourceElement.Id),
                            ["host_wall_id"] = Ids.Text(host.Id),
                            ["target_id"] = Ids.Text(child.Id),
                            ["before"] = WallMarkMath.FormatPreviewValue(beforeVal, target.Storage),
                            ["after"] = WallMarkMath.FormatPreviewValue(desiredValue, target.Storage)
                        });
                    }
                }

                // The same snapshot object is added to both Changes and Snapshots, so both lists
                // share one instance per change.
                var snapshot = new TransferPlanSnapshot
                {
                    SourceId = Ids.Text(sourceElement.Id),
                    SourceUniqueId = sourceElement.UniqueId,
                    HostWallId = Ids.Text(host.Id),
                    HostWallUniqueId = host.UniqueId,
                    TargetId = Ids.Text(child.Id),
                    TargetUniqueId = child.UniqueId,
                    SourceKey = source.Key,
                    TargetKey = target.Key,
                    Storage = target.Storage,
                    Spec = target.Spec,
                    SourceValue = sourceValue,
                    Before = beforeVal,
                    Value = desiredValue,
                    Action = "change"
                };

                plan.Changes.Add(snapshot);
                plan.Snapshots.Add(snapshot);
            }
        }

        return plan;
    }

    /// <summary>
    /// Re-finds a previewed row in the live document and throws ArgumentException at the first sign
    /// of drift: a missing source or target, changed hosting, a changed WallType, a changed
    /// parameter definition, or a source or target value that differs from the preview. It returns
    /// the target element, its resolved parameter and the snapshot for writing.
    /// </summary>
    private static (Element Element, Parameter Parameter, TransferPlanSnapshot Snapshot) ResolveVerifiedSnapshot(
        Document doc,
        TransferPlanSnapshot item,
        string sourceScope)
    {
        Element sourceElement = null;
        try
        {
            // Looked up by UniqueId, and any exception counts as not found.
            sourceElement = doc.GetElement(item.SourceUniqueId);
        }
        catch
        {
            sourceElement = null;
        }

        // The numeric id text must also still match the snapshot, so a UniqueId that now resolves
        // to an element with a different id is rejected.
        if (sourceElement == null || !sourceElement.IsValidObject || Ids.Text(sourceElement.Id) != item.SourceId)
        {
            throw new ArgumentException($"Source element {item.SourceId} is no longer available.");
        }

        Element targetElement = null;
        try
        {
            targetElement = doc.GetElement(item.TargetUniqueId);
        }
        catch
        {
            targetElement = null;
        }

        if (targetElement == null || !targetElement.IsValidObject || Ids.Text(targetElement.Id) != item.TargetId)
        {
            throw new ArgumentException($"Target element {item.TargetId} is no longer available.");
        }

        // The target must still be a family instance hosted by a valid wall; which wall is checked
        // below according to the scope.
        if (targetElement is not FamilyInstance family || family.Host is not Wall host || !host.IsValidObject)
        {
            throw new ArgumentException($"Element {item.TargetId} is no longer hosted by wall {item.SourceId}.");
        }

        if (sourceScope == "wall_type")
        {
            // In wall_type scope the source is a type, so the host wall's identity is checked
            // against the stored host id and unique id instead.
            if (host.UniqueId != item.HostWallUniqueId || Ids.Text(host.Id) != item.HostWallId)
            {
                throw new ArgumentException($"Element {item.TargetId} is no longer hosted by wall {item.HostWallId}.");
            }

            // The host's current type id must equal the source type's id. A wall switched to
            // another type after preview aborts the apply.
            if (Ids.SignedValue(host.GetTypeId()) != Ids.SignedValue(sourceElement.Id))
            {
                throw new ArgumentException($"Host wall {item.HostWallId} changed its WallType after preview.");
            }
        }
        else
        {
            // In wall scope the source element is the host wall itself, so matching unique ids
            // prove that the hosting is unchanged.
            if (host.UniqueId != sourceElement.UniqueId)
            {
                throw new ArgumentException($"Element {item.TargetId} is no longer hosted by wall {item.SourceId}.");
            }
        }

        var sourceParameter = Parameters.ResolveParameter(sourceElement, item.SourceKey);
        if (Parameters.StorageName(sourceParameter) != item.Storage || Parameters.DataType(sourceParameter) != item.Spec)
        {
            throw new ArgumentException($"Source parameter definition changed on element {item.SourceId}.");
        }

        // The source value must be unchanged since the preview. This stops the apply from writing
        // a stale value copied from a wall that has since been edited.
        if (!WallMarkMath.ValuesEqual(Parameters.ReadValue(sourceParameter), item.SourceValue, item.Storage))
        {
            throw new ArgumentException($"Source parameter value changed on element {item.SourceId} after preview.");
        }

        var targetParameter = Parameters.ResolveParameter(targetElement, item.TargetKey);
        if (targetParameter.IsReadOnly)
        {
            throw new ArgumentException($"Target parameter is read-only on element {item.TargetId}.");
        }

        if (Parameters.StorageName(targetParameter) != item.Storage ||
            Parameters.DataType(targetParameter) != item.Spec)
        {
            throw new ArgumentException($"Target parameter definition changed on element {item.TargetId}.");
        }

        // Comparison is against Before, not Value. For unset, skipped and unchanged rows those two
        // may be equal, but a target edited by hand since the preview fails here either way.
        if (!WallMarkMath.ValuesEqual(Parameters.ReadValue(targetParameter), item.Before, item.Storage))
        {
            throw new ArgumentException($"Target parameter value changed on element {item.TargetId} after preview.");
        }

        return (targetElement, targetParameter, item);
    }

    /// <summary>
    /// Converts the planned value to the CLR type for the snapshot's storage, with invariant
    /// culture. Null text becomes the empty string, an out-of-range integer makes Convert.ToInt32
    /// throw OverflowException, and an ElementId value passes through Int64 into Ids.FromInt.
    /// Unknown storage throws before Set is called.
    /// </summary>
    private static void WriteVerifiedParameter(Parameter parameter, TransferPlanSnapshot item)
    {
        bool ok = item.Storage switch
        {
            "String" => parameter.Set(Convert.ToString(item.Value, CultureInfo.InvariantCulture) ?? string.Empty),
            "Integer" => parameter.Set(Convert.ToInt32(item.Value, CultureInfo.InvariantCulture)),
            "Double" => parameter.Set(Convert.ToDouble(item.Value, CultureInfo.InvariantCulture)),
            "ElementId" => parameter.Set(Ids.FromInt(Convert.ToInt64(item.Value, CultureInfo.InvariantCulture))),
            _ => throw new ArgumentException("Unsupported parameter storage type: " + item.Storage)
        };

        // Set reporting false is turned into an exception, so a refused write stops the batch
        // instead of being skipped.
        if (!ok)
        {
            throw new InvalidOperationException($"Revit rejected setting parameter on element {item.TargetId}.");
        }
    }

    /// <summary>
    /// Reads each written parameter back and compares it with the planned Value using storage-aware
    /// equality; the first mismatch throws. It is used both after Regenerate inside a batch and as
    /// the verification callback handed to ExecuteChecked.
    /// </summary>
    internal static void VerifyWrittenValues(IReadOnlyList<(Element Element, Parameter Parameter, TransferPlanSnapshot Snapshot)> resolvedItems)
    {
        foreach (var (_, parameter, item) in resolvedItems)
        {
            var after = Parameters.ReadValue(parameter);
            if (!WallMarkMath.ValuesEqual(after, item.Value, item.Storage))
            {
                throw new InvalidOperationException($"Element {item.TargetId} did not retain the transferred value.");
            }
        }
    }

    /// <summary>
    /// Applies value transfer changes to target elements in batches atomically within Revit transactions.
    /// </summary>
    public static int ApplyTransferPlan(
        Document doc,
        WallMarkTransferPlan plan,
        string transactionName = DefaultTransactionName,
        int? batchSize = null,
        Action<int, int> progressCallback = null,
        Func<bool> isCancelled = null)
    {
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (plan == null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        // A plan keeps the document it was built from, and applying it to any other document is
        // refused.
        if (!Equals(plan.Document, doc))
        {
            throw new ArgumentException("Transfer plan belongs to another document.");
        }

        // When a batch size is given it must be at least 1; null means a single batch of all
        // changes.
        if (batchSize.HasValue && batchSize.Value <= 0)
        {
            throw new ArgumentException("Batch size must be a positive integer.");
        }

        // A full pre-check outside any transaction: every previewed row, including unset, skipped
        // and unchanged ones, must still resolve. Drift anywhere aborts before the first write.
        // Changes is used only when a plan carries no snapshots.
        var revalidateSnapshots = plan.Snapshots.Count > 0 ? plan.Snapshots : plan.Changes;
        foreach (var snapshot in revalidateSnapshots)
        {
            ResolveVerifiedSnapshot(doc, snapshot, plan.SourceScope);
        }

        var total = plan.Changes.Count;
        // With nothing to write, the method returns 0 only after the pre-check, so drift is still
        // reported.
        if (total == 0)
        {
            return 0;
        }

        // Example: 250 changes with batch size 100 gives offsets 0, 100 and 200, so batches of
        // 100, 100 and 50 titled "(1/3)", "(2/3)" and "(3/3)".
        var size = batchSize ?? total;
        var batches = new List<List<TransferPlanSnapshot>>();
        for (var offset = 0; offset < total; offset += size)
        {
            batches.Add(plan.Changes.Skip(offset).Take(size).ToList());
        }

        int processedIndex = 0;
        var txTitleBase = string.IsNullOrWhiteSpace(transactionName) ? DefaultTransactionName : transactionName;

        // All batch transactions run inside one transaction group named with the base title.
        Transactions.ExecuteGroup(doc, txTitleBase, () =>
        {
            for (int b = 0; b < batches.Count; b++)
            {
                var batch = batches[b];
                var txTitle = batches.Count == 1 ? txTitleBase : $"{txTitleBase} ({b + 1}/{batches.Count})";
                var resolvedBatch = new List<(Element Element, Parameter Parameter, TransferPlanSnapshot Snapshot)>(batch.Count);

                // Each batch first resolves all of its items and only then writes. A cancel or
                // drift found during resolution throws before any Set in that batch.
                Transactions.ExecuteChecked(doc, txTitle, () =>
                {
                    // Resets the list so it holds only the items resolved in the current run of
                    // this body.
                    resolvedBatch.Clear();
                    foreach (var item in batch)
                    {
                        // The counter is shared across batches, so progress runs from 1 to total
                        // over the whole apply.
                        processedIndex++;
                        progressCallback?.Invoke(processedIndex, total);

                        if (isCancelled != null && isCancelled())
                        {
                            throw new TransferCancelled("Parameter transfer was cancelled; no elements were modified.");
                        }

                        // Re-verified inside the transaction as well, because the model may have
                        // changed between the pre-check and this batch.
                        resolvedBatch.Add(ResolveVerifiedSnapshot(doc, item, plan.SourceScope));
                    }

                    foreach (var (element, parameter, snapshot) in resolvedBatch)
                    {
                        WriteVerifiedParameter(parameter, snapshot);
                    }

                    // Regenerates before reading back so the check sees the model's values after
                    // regeneration rather than before it.
                    doc.Regenerate();
                    VerifyWrittenValues(resolvedBatch);
                },
                () =>
                {
                    // The same read-back check is given to ExecuteChecked as its second callback;
                    // a mismatch throws rather than returning false.
                    VerifyWrittenValues(resolvedBatch);
                    return true;
                },
                null);
            }
        });

        // Returns the planned change count, which is reached only when no batch threw.
        return total;
    }

    /// <summary>
    /// Holds every list produced by one inventory scan. All of them start empty, so a null document
    /// still returns a usable object. The dictionary lists use snake_case keys that
    /// RenderWallMarkHtmlReport reads.
    /// </summary>
    public sealed class CombinedStudioInventory
    {
        public List<HostedTypeChoice> TypeChoices { get; set; } = new();
        public List<FamilyInstance> AllHostedElements { get; set; } = new();
        public List<Wall> AllHostWalls { get; set; } = new();
        public List<ParameterChoice> WallSourceChoices { get; set; } = new();
        public List<ParameterChoice> WallTypeSourceChoices { get; set; } = new();
        public List<ParameterChoice> TargetChoices { get; set; } = new();
        public List<Dictionary<string, object>> HostedTypeRecords { get; set; } = new();
        public List<Dictionary<string, object>> FireAcousticPairs { get; set; } = new();
        public List<Wall> AllWalls { get; set; } = new();
        public List<WallMarkMath.WallNumberingCandidateRecord> Candidates { get; set; } = new();
        public List<ParameterChoice> WallStringParams { get; set; } = new();
        public List<ParameterChoice> WallTypeStringParams { get; set; } = new();
    }

    /// <summary>
    /// Traverses document elements to build the comprehensive studio inventory.
    /// </summary>
    public static CombinedStudioInventory CollectCombinedStudioInventory(
        Document doc,
        Action<int, int, string> progress = null,
        Func<bool> isCancelled = null)
    {
        // The scan runs in order: hosted instances grouped by type with per-wall counts, all
        // walls, levels, a WallType cache, common parameter choices, fire and acoustic pairs with
        // type records, and finally numbering candidates. Progress is reported at fixed points 10,
        // 35, 55, 72 and 88, never 100.
        var result = new CombinedStudioInventory();
        if (doc == null)
        {
            return result;
        }

        progress?.Invoke(10, 100, null);

        // Checked between phases and inside every element loop, so a cancel throws
        // TransferCancelled and no partial inventory is returned.
        static void ThrowIfCancelled(Func<bool> isCancelled)
        {
            if (isCancelled != null && isCancelled())
            {
                throw new TransferCancelled("Envanter taraması kullanıcı tarafından iptal edildi.");
            }
        }

        // Caches WallTypes by signed id value. Non-positive ids return null and are not cached.
        // Failed lookups are not cached either, so they are tried again on the next call.
        static Element GetCachedWallType(Document doc, Autodesk.Revit.DB.ElementId wtId, Dictionary<long, Element> wallTypesById)
        {
            long wtIdVal = Ids.SignedValue(wtId);
            if (wtIdVal <= 0)
            {
                return null;
            }

            if (wallTypesById.TryGetValue(wtIdVal, out var cached))
            {
                return cached;
            }

            try
            {
                var te = doc.GetElement(wtId);
                if (te != null && te.IsValidObject)
                {
                    wallTypesById[wtIdVal] = te;
                    return te;
                }
            }
            catch
            {
            }

            return null;
        }

        // Caches the fire rating text per WallType, including an empty result, so a type without a
        // rating is read only once. The two parameter names are passed to GetParamString in the
        // order shown, with "" as the default.
        static string GetCachedFireRating(Document doc, Autodesk.Revit.DB.ElementId wtId, Dictionary<long, Element> wallTypesById, Dictionary<long, string> wallTypeFireById)
        {
            long wtIdVal = Ids.SignedValue(wtId);
            if (wtIdVal <= 0)
            {
                return string.Empty;
            }

            if (wallTypeFireById.TryGetValue(wtIdVal, out var cached))
            {
                return cached;
            }

            var te = GetCachedWallType(doc, wtId, wallTypesById);
            var fire = te != null 
                ? Parameters.GetParamString(te, new[] { "Fire Rating", "Yangın Dayanımı" }, "") 
                : string.Empty;

            wallTypeFireById[wtIdVal] = fire;
            return fire;
        }

        ThrowIfCancelled(isCancelled);

        // 1. Pass over FamilyInstance items (hosted items)
        var typesMap = new Dictionary<string, (string Label, string Category, List<FamilyInstance> Elements)>(StringComparer.Ordinal);
        // Counts hosted instances per wall id value, and feeds HostedCount on the numbering
        // candidates.
        var hostCountMap = new Dictionary<long, int>();

        // The collector is disposed when the pass ends.
        using (var hostInstances = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType())
        {
            foreach (var obj in hostInstances)
            {
                ThrowIfCancelled(isCancelled);
                if (obj is not FamilyInstance fam || !fam.IsValidObject)
                {
                    continue;
                }

                if (fam.Host is not Wall wall || !wall.IsValidObject)
                {
                    continue;
                }

                // Track host wall totals
                var wallIdVal = Ids.Value(wall.Id);
                if (!hostCountMap.TryGetValue(wallIdVal, out int cVal))
                {
                    cVal = 0;
                }

                // Counted before the symbol is read, so instances whose symbol cannot be read
                // still add to their wall's hosted count even though they join no type group.
                hostCountMap[wallIdVal] = cVal + 1;

                FamilySymbol symbol = null;
                try
                {
                    symbol = fam.Symbol;
                }
                catch
                {
                    symbol = null;
                }

                if (symbol != null)
                {
                    var typeId = Ids.Text(symbol.Id);
                    // Same label, fallback and category rules as HostedTypeChoices; the label
                    // format must match the parser used for HostedTypeRecords further down.
                    if (!typesMap.TryGetValue(typeId, out var meta))
                    {
                        string familyName = string.Empty;
                        try
                        {
                            familyName = TurkishText.ToUnicode(symbol.Family?.Name, keepNewlines: true);
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(familyName))
                        {
                            try
                            {
                                familyName = TurkishText.ToUnicode(symbol.FamilyName, keepNewlines: true);
                            }
                            catch
                            {
                            }
                        }
                        if (string.IsNullOrEmpty(familyName))
                        {
                            familyName = "Unknown Family";
                        }

                        string typeName = string.Empty;
                        try
                        {
                            typeName = TurkishText.ToUnicode(symbol.Name, keepNewlines: true);
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(typeName))
                        {
                            try
                            {
                                Parameter pType = symbol.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                                typeName = pType != null ? TurkishText.ToUnicode(pType.AsString(), keepNewlines: true) : string.Empty;
                            }
                            catch
                            {
                            }
                        }
                        if (string.IsNullOrEmpty(typeName))
                        {
                            typeName = "Unknown Type";
                        }

                        string catName = "Hosted";
                        try
                        {
                            if (fam.Category != null && !string.IsNullOrEmpty(fam.Category.Name))
                            {
                                catName = TurkishText.ToUnicode(fam.Category.Name, keepNewlines: true);
                            }
                        }
                        catch
                        {
                        }

                        string rowLabel = $"{familyName}: {typeName} [type {typeId}]";
                        meta = (rowLabel, catName, new List<FamilyInstance>());
                        typesMap[typeId] = meta;
                    }

                    meta.Elements.Add(fam);
                }
            }
        }

        // Same ordering as HostedTypeChoices: the folded label first, then the id text.
        result.TypeChoices = typesMap.Select(kv => new HostedTypeChoice(kv.Key, kv.Value.Label, kv.Value.Elements, kv.Value.Category))
            .OrderBy(c => TurkishText.TrFold(c.Label), StringComparer.Ordinal)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();

        // Hosted elements and host walls are derived from the type groups. A wall whose only
        // hosted instances lack a readable symbol therefore has a non-zero hosted count but is
        // missing from AllHostWalls.
        result.AllHostedElements = SelectedElements(result.TypeChoices);
        result.AllHostWalls = HostWalls(result.AllHostedElements);
        progress?.Invoke(35, 100, null);

        // 2. Collect all walls
        ThrowIfCancelled(isCancelled);
        // Every valid wall in the document is collected, hosted or not; these feed the numbering
        // candidates and the string parameter lists.
        using (var wallColl = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType())
        {
            foreach (var el in wallColl)
            {
                ThrowIfCancelled(isCancelled);
                if (el is Wall w && w.IsValidObject)
                {
                    result.AllWalls.Add(w);
                }
            }
        }

        // 3. Collect Levels for elevation & name (dictionary lookup)
        var levelsDict = new Dictionary<long, (string Name, double Elev)>();
        using (var levelColl = new FilteredElementCollector(doc).OfClass(typeof(Level)).WhereElementIsNotElementType())
        {
            foreach (var l in levelColl)
            {
                if (l is Level lvl && lvl.IsValidObject)
                {
                    // A level with a null name is stored as "L0", and the elevation is kept for
                    // numbering candidates.
                    levelsDict[Ids.Value(lvl.Id)] = (TurkishText.ToUnicode(lvl.Name ?? "L0", keepNewlines: true), lvl.Elevation);
                }
            }
        }

        // 3.5. Pre-fetch and cache WallType elements per WallType Id
        var wallTypesById = new Dictionary<long, Element>();
        var wallTypeFireById = new Dictionary<long, string>();
        // Warms the WallType cache for every wall, so wallTypesById.Values is the set of distinct
        // valid types of all walls. Step 6 relies on this and only does cache lookups.
        foreach (var w in result.AllWalls)
        {
            GetCachedWallType(doc, w.GetTypeId(), wallTypesById);
        }

        progress?.Invoke(55, 100, null);

        // 4. Collect parameter choices
        ThrowIfCancelled(isCancelled);
        // Distinct WallTypes of host walls only, used as the choice pool for the wall_type source
        // scope.
        var hostTypes = new List<Element>();
        var seenWtIds = new HashSet<long>();
        foreach (var wall in result.AllHostWalls)
        {
            var wtIdVal = Ids.SignedValue(wall.GetTypeId());
            if (wtIdVal > 0 && seenWtIds.Add(wtIdVal))
            {
                var te = GetCachedWallType(doc, wall.GetTypeId(), wallTypesById);
                if (te != null)
                {
                    hostTypes.Add(te);
                }
            }
        }

        // Choices are computed only for non-empty lists. Source choices are not limited to
        // writable parameters, because sources are only read, while targets must be writable.
        result.WallSourceChoices = result.AllHostWalls.Count > 0 ? Parameters.CommonParameterChoices(result.AllHostWalls) : new();
        result.WallTypeSourceChoices = hostTypes.Count > 0 ? Parameters.CommonParameterChoices(hostTypes) : new();
        result.TargetChoices = result.AllHostedElements.Count > 0 ? Parameters.CommonParameterChoices(result.AllHostedElements, writable: true) : new();
        // Writable text parameters shared by all walls, offered as targets for sequential
        // numbering.
        result.WallStringParams = result.AllWalls.Count > 0
            ? Parameters.CommonParameterChoices(result.AllWalls.Cast<Element>().ToList(), writable: true).Where(c => string.Equals(c.Storage, "String", StringComparison.Ordinal)).ToList()
            : new();

        // Uses every cached WallType, not just the types of host walls.
        var uniqueWallTypesForNumbering = wallTypesById.Values.ToList();
        result.WallTypeStringParams = uniqueWallTypesForNumbering.Count > 0
            ? Parameters.CommonParameterChoices(uniqueWallTypesForNumbering, writable: true).Where(c => string.Equals(c.Storage, "String", StringComparison.Ordinal)).ToList()
            : new();

        progress?.Invoke(72, 100, null);

        // 5. Build Host-to-Hosted Fire & Acoustic Pairs
        ThrowIfCancelled(isCancelled);
        
        // Cache Symbol (Family Type) Fire Ratings to avoid redundant lookups
        var symbolFireById = new Dictionary<long, string>();

        // Builds one fire and acoustic pair per hosted instance with a valid wall host, plus one
        // summary record per type.
        foreach (var typeChoice in result.TypeChoices)
        {
            ThrowIfCancelled(isCancelled);
            
            // Holds up to five distinct host wall ids per type, in first-seen order.
            var sampleHostIds = new List<string>();
            foreach (var hostedFam in typeChoice.Elements)
            {
                if (hostedFam?.Host is Wall hostWall && hostWall.IsValidObject)
                {
                    var wId = Ids.Text(hostWall.Id);
                    if (!sampleHostIds.Contains(wId) && sampleHostIds.Count < 5)
                    {
                        sampleHostIds.Add(wId);
                    }

                    // The wall's rating is read from the instance parameter first, then from its
                    // WallType through the cache.
                    string wType = Parameters.GetParamString(hostWall, new[] { "Fire Rating", "Yangın Dayanımı" }, "");
                    if (string.IsNullOrEmpty(wType))
                    {
                        wType = GetCachedFireRating(doc, hostWall.GetTypeId(), wallTypesById, wallTypeFireById);
                    }

                    // The hosted rating is read from the instance first, then from its symbol.
                    // Symbol results are cached by id, and symbols with non-positive ids are read
                    // each time.
                    string fireRating = Parameters.GetParamString(hostedFam, new[] { "Fire Rating", "Yangın Dayanımı" }, "");
                    if (string.IsNullOrEmpty(fireRating) && hostedFam.Symbol != null)
                    {
                        long symIdVal = Ids.SignedValue(hostedFam.Symbol.Id);
                        if (symIdVal > 0 && symbolFireById.TryGetValue(symIdVal, out var cachedSymFire))
                        {
                            fireRating = cachedSymFire;
                        }
                        else
                        {
                            fireRating = Parameters.GetParamString(hostedFam.Symbol, new[] { "Fire Rating", "Yangın Dayanımı" }, "");
                            if (symIdVal > 0)
                            {
                                symbolFireById[symIdVal] = fireRating;
                            }
                        }
                    }

                    // Acoustic ratings are read from instance parameters only, with no type
                    // fallback, trying the names in the order listed.
                    string wAcous = Parameters.GetParamString(hostWall, new[] { "STC", "Acoustic Rating", "Akustik Performans" }, "");
                    string hAcous = Parameters.GetParamString(hostedFam, new[] { "STC", "Acoustic Rating", "Akustik Performans" }, "");

                    result.FireAcousticPairs.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["host_wall_id"] = wId,
                        ["hosted_id"] = Ids.Text(hostedFam.Id),
                        ["hosted_category"] = typeChoice.CategoryName,
                        ["wall_fire_rating"] = wType,
                        ["hosted_fire_rating"] = fireRating,
                        ["wall_acoustic_rating"] = wAcous,
                        ["hosted_acoustic_rating"] = hAcous
                    });
                }
            }

            var elementIds = typeChoice.Elements.Select(e => Ids.Text(e.Id)).ToList();
            var labelStr = typeChoice.Label ?? string.Empty;
            string famName = labelStr;
            string typeName = string.Empty;
            // Splits the label at the first ": ". For example, "Single-Flush: 0915 x 2134mm [type
            // 12345]" gives family "Single-Flush" and type "0915 x 2134mm". A family name that
            // itself contains ": " is cut at that point, and a label without the separator becomes
            // the family name with an empty type.
            int sep = labelStr.IndexOf(": ", StringComparison.Ordinal);
            if (sep > 0)
            {
                famName = labelStr.Substring(0, sep);
                int typeMarker = labelStr.IndexOf(" [type ", sep + 2, StringComparison.Ordinal);
                // The marker must come after a non-empty type part; if it is absent, the rest of
                // the label after ": " is taken as the type name.
                typeName = typeMarker > sep + 2
                    ? labelStr.Substring(sep + 2, typeMarker - (sep + 2))
                    : labelStr.Substring(sep + 2);
            }

            result.HostedTypeRecords.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["type_id"] = typeChoice.Id,
                ["label"] = typeChoice.Label,
                ["family_name"] = famName,
                ["type_name"] = typeName,
                ["category"] = typeChoice.CategoryName,
                ["instance_count"] = typeChoice.Elements.Count,
                ["sample_host_ids"] = sampleHostIds.Count > 0 ? string.Join(", ", sampleHostIds) : "-",
                ["first_instance_id"] = elementIds.Count > 0 ? elementIds[0] : typeChoice.Id
            });
        }

        // 6. Build wall numbering candidates
        foreach (var w in result.AllWalls)
        {
            ThrowIfCancelled(isCancelled);
            
            long wIdVal = Ids.Value(w.Id);
            var wtIdVal = Ids.SignedValue(w.GetTypeId());
            // te stays null when the wall's type id is non-positive or its lookup failed during
            // warm-up.
            wallTypesById.TryGetValue(wtIdVal, out Element te);

            // The type name falls back to the wall's own name, then to "Wall".
            string wtName = te != null && !string.IsNullOrWhiteSpace(te.Name) ? TurkishText.ToUnicode(te.Name, keepNewlines: true) : TurkishText.ToUnicode(w.Name ?? "Wall", keepNewlines: true);
            string lName = "L0";
            double lElev = 0.0;
            // A wall whose level is missing from the map gets "L0" at elevation 0.0, and a blank
            // level name also becomes "L0".
            if (levelsDict.TryGetValue(Ids.SignedValue(w.LevelId), out var lTuple))
            {
                lName = string.IsNullOrWhiteSpace(lTuple.Name) ? "L0" : lTuple.Name;
                lElev = lTuple.Elev;
            }

            // Mark is looked up by built-in parameter first, then by name. A missing parameter is
            // reported as read-only so numbering will not target it.
            var pMark = w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) ?? w.LookupParameter("Mark");
            string curMark = pMark != null ? TurkishText.ToUnicode(pMark.AsString(), keepNewlines: true) : string.Empty;
            bool isMarkRo = pMark == null || pMark.IsReadOnly;

            // Type Mark comes from the wall's type, and the same text fills both TypeMark and
            // CurrentTypeMark.
            var pType = te?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK) ?? te?.LookupParameter("Type Mark");
            string curTypeMark = pType != null ? TurkishText.ToUnicode(pType.AsString(), keepNewlines: true) : string.Empty;
            bool isTypeRo = pType == null || pType.IsReadOnly;

            result.Candidates.Add(new WallMarkMath.WallNumberingCandidateRecord
            {
                ElementId = wIdVal,
                ElementIdText = Ids.Text(w.Id),
                UniqueId = w.UniqueId ?? string.Empty,
                WallTypeId = wtIdVal > 0 ? wtIdVal : 0L,
                WallTypeIdText = wtIdVal > 0 ? wtIdVal.ToString(CultureInfo.InvariantCulture) : "0",
                WallTypeUniqueId = te?.UniqueId ?? string.Empty,
                WallTypeName = wtName,
                TypeMark = curTypeMark,
                LevelName = lName,
                LevelElevation = lElev,
                CurrentMark = curMark,
                CurrentTypeMark = curTypeMark,
                HostedCount = hostCountMap.TryGetValue(wIdVal, out int hVal) ? hVal : 0,
                IsMarkReadOnly = isMarkRo,
                IsTypeMarkReadOnly = isTypeRo
            });
        }

        progress?.Invoke(88, 100, null);
        return result;
    }

    /// <summary>
    /// Selects and shows existing elements from raw ids, first switching to a floor plan on the
    /// level of the first element whose level can be found, or else to a non-perspective 3D view.
    /// Failures while switching views, selecting or showing are swallowed, so the result reports
    /// success whenever at least one id resolved.
    /// </summary>
    public static (bool Success, string ViewName, int ShownCount) OpenElementView(Document doc, UIDocument uidoc, IEnumerable<long> elementIds)
    {
        if (doc == null || uidoc == null || elementIds == null)
        {
            return (false, string.Empty, 0);
        }

        var ids = new List<ElementId>();
        var seen = new HashSet<long>();
        // -1 means no level found yet. Later elements are tried only while it stays negative, so
        // the first element with a readable level decides the view.
        long hostLevelId = -1;

        foreach (var raw in elementIds)
        {
            // Non-positive and repeated ids are skipped before any lookup.
            if (raw <= 0 || !seen.Add(raw))
            {
                continue;
            }

            ElementId id = Ids.Create(raw);
            Element el = null;
            try
            {
                el = doc.GetElement(id);
            }
            catch
            {
                el = null;
            }

            if (el == null || !el.IsValidObject)
            {
                continue;
            }

            ids.Add(id);

            if (hostLevelId < 0)
            {
                // For an instance hosted by a valid wall, the wall's level is used; any other
                // element uses its own LevelId.
                Element hostEl = el is FamilyInstance host && host.Host is Wall wall && wall.IsValidObject ? wall : el;
                hostLevelId = Ids.SignedOr(hostEl.LevelId, -1);
                if (hostLevelId < 0)
                {
                    try
                    {
                        // When LevelId gives no level, the base constraint parameter is tried as a
                        // fallback.
                        var pLvl = hostEl.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                        if (pLvl != null && pLvl.HasValue)
                        {
                            hostLevelId = Ids.SignedOr(pLvl.AsElementId(), -1);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        if (ids.Count == 0)
        {
            return (false, string.Empty, 0);
        }

        View target = null;
        try
        {
            using var coll = new FilteredElementCollector(doc);
            var views = coll.OfClass(typeof(View)).WhereElementIsNotElementType().Cast<View>().ToList();

            if (hostLevelId >= 0)
            {
                // Takes the first non-template floor plan whose generating level matches, in
                // collector order.
                target = views.FirstOrDefault(v => v != null && !v.IsTemplate && v is ViewPlan plan && plan.ViewType == ViewType.FloorPlan && plan.GenLevel != null && Ids.SignedOr(plan.GenLevel.Id, -1) == hostLevelId);
            }

            if (target == null)
            {
                // Fallback: the first non-template 3D view that is not a perspective, again in
                // collector order.
                target = views.FirstOrDefault(v => v != null && !v.IsTemplate && v is View3D v3 && !v3.IsPerspective);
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
                // Different fallbacks, -1 and -2, ensure that two unreadable ids never compare
                // equal. The view is switched only when it differs from the active one.
                if (uidoc.ActiveView == null || Ids.SignedOr(uidoc.ActiveView.Id, -1) != Ids.SignedOr(target.Id, -2))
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
            uidoc.Selection.SetElementIds(ids);
            uidoc.ShowElements(ids);
        }
        catch
        {
        }

        bool success = true;
        // Reports the chosen view's name, or the active view's name when no target view was found.
        string viewName = target?.Name ?? uidoc.ActiveView?.Name ?? string.Empty;
        return (success, viewName, ids.Count);
    }

    public static (List<HostedTypeChoice> TypeChoices, List<FamilyInstance> AllHostedElements, List<Wall> AllHostWalls,
                   List<ParameterChoice> WallSourceChoices, List<ParameterChoice> WallTypeSourceChoices, List<ParameterChoice> TargetChoices,
                   List<Dictionary<string, object>> HostedTypeRecords, ValueTuple<List<Dictionary<string, object>>> Meta)
        CollectStudioInventory(Document doc, Func<bool> isCancelled = null)
    {
        // Runs the full combined scan, numbering candidates included, without progress. The fire
        // and acoustic pairs are returned wrapped in a one-element ValueTuple as Meta.
        var combined = CollectCombinedStudioInventory(doc, null, isCancelled);
        return (combined.TypeChoices, combined.AllHostedElements, combined.AllHostWalls,
                combined.WallSourceChoices, combined.WallTypeSourceChoices, combined.TargetChoices,
                combined.HostedTypeRecords, new ValueTuple<List<Dictionary<string, object>>>(combined.FireAcousticPairs));
    }

    /// <summary>
    /// Builds and saves an Executive HTML Report mapping hosted types, host walls, and parameter options.
    /// </summary>
    public static Dictionary<string, object> RenderWallMarkHtmlReport(
        IEnumerable<IDictionary<string, object>> hostedTypeRecords,
        IEnumerable<ParameterChoice> sourceChoices = null,
        IEnumerable<ParameterChoice> targetChoices = null,
        int distinctWallCount = 0,
        IEnumerable<IDictionary<string, object>> fireAcousticPairs = null,
        string outputPath = null,
        bool openBrowser = false)
    {
        // Null inputs become empty lists, so a report can be rendered with no data.
        var records = (hostedTypeRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
        var wallSourceDefs = (sourceChoices ?? Enumerable.Empty<ParameterChoice>()).ToList();
        var hostedTargetDefs = (targetChoices ?? Enumerable.Empty<ParameterChoice>()).ToList();

        // Missing or null instance counts add 0; any other value goes through Convert.ToInt32,
        // which throws if it is not numeric.
        int totalInstances = records.Sum(r => r.TryGetValue("instance_count", out var c) && c != null ? Convert.ToInt32(c, CultureInfo.InvariantCulture) : 0);

        // The audit result must carry a "mismatch_count" entry, which sets the tone of the last
        // KPI tile: "good" at zero and "warn" otherwise.
        var fireAcousticAudit = WallMarkMath.AuditHostToHostedFireAndAcousticConsistency(fireAcousticPairs);
        int mismatchCount = Convert.ToInt32(fireAcousticAudit["mismatch_count"], CultureInfo.InvariantCulture);

        // 1. KPIs
        var kpis = new List<ExecutiveKpi>
        {
            new()
            {
                // Five KPI tiles: type count, instance total, the caller-supplied host wall count,
                // source-to-target parameter counts, and fire/acoustic mismatches.
                Label = "Hosted Family Types",
                Value = records.Count.ToString(CultureInfo.InvariantCulture),
                Sub = "Wall-Hosted Symbols",
                Tone = "info"
            },
            new()
            {
                Label = "Hosted Instances",
                Value = totalInstances.ToString(CultureInfo.InvariantCulture),
                Sub = "Doors, Windows & Openings",
                Tone = "good"
            },
            new()
            {
                Label = "Host Walls",
                Value = distinctWallCount.ToString(CultureInfo.InvariantCulture),
                Sub = "Source Host Elements",
                Tone = "info"
            },
            new()
            {
                Label = "Common Parameters",
                Value = $"{wallSourceDefs.Count} -> {hostedTargetDefs.Count}",
                Sub = "Wall Source -> Hosted Target",
                Tone = "info"
            },
            new()
            {
                Label = "Fire/Acoustic Uyumsuzluğu",
                Value = mismatchCount.ToString(CultureInfo.InvariantCulture),
                Sub = "Duvar vs Kapı/Boşluk",
                Tone = mismatchCount == 0 ? "good" : "warn"
            }
        };

        // 2. Sections
        var typesRows = records.Select(r => new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["element_id"] = TurkishText.ToUnicode(r.TryGetValue("first_instance_id", out var fid) && fid != null ? fid : (r.TryGetValue("type_id", out var tid) ? tid : string.Empty), keepNewlines: true),
            ["type_id"] = TurkishText.ToUnicode(r.TryGetValue("type_id", out var ti) ? ti : string.Empty, keepNewlines: true),
            ["label"] = TurkishText.ToUnicode(r.TryGetValue("label", out var l) ? l : string.Empty, keepNewlines: true),
            ["category"] = TurkishText.ToUnicode(r.TryGetValue("category", out var c) ? c : "Hosted", keepNewlines: true),
            ["instance_count"] = Convert.ToString(r.TryGetValue("instance_count", out var cnt) && cnt != null ? cnt : 0, CultureInfo.InvariantCulture),
            ["sample_host_ids"] = TurkishText.ToUnicode(r.TryGetValue("sample_host_ids", out var shid) ? shid : "-", keepNewlines: true)
        }).ToList();

        // Each role is capped at 80 definitions, so this table holds at most 160 rows.
        var paramsRows = new List<Dictionary<string, object>>();
        foreach (var p in wallSourceDefs.Take(80))
        {
            paramsRows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["role"] = "Host Wall (Source)",
                ["name"] = p.Name,
                ["storage"] = p.Storage,
                ["label"] = p.Label
            });
        }

        foreach (var p in hostedTargetDefs.Take(80))
        {
            paramsRows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["role"] = "Hosted Element (Target Writable)",
                ["name"] = p.Name,
                ["storage"] = p.Storage,
                ["label"] = p.Label
            });
        }

        var sections = new List<ExecutiveReportSection>
        {
            new()
            {
                Title = "Wall-Hosted Family Types",
                Subtitle = "Parametre aktarımı yapılacak duvar-konuklu (wall-hosted) family tiplerini işaretleyin.",
                Columns = new List<ExecutiveReportColumn>
                {
                    new() { Key = "type_id", Label = "Type ID", Mono = true },
                    new() { Key = "label", Label = "Family & Type" },
                    new() { Key = "category", Label = "Category", Badge = true },
                    new() { Key = "instance_count", Label = "Instances", Mono = true },
                    new() { Key = "sample_host_ids", Label = "Sample Host Wall IDs", Mono = true }
                },
                Rows = typesRows
            },
            new()
            {
                Title = "Available Common Parameters (Host Wall & Hosted Elements)",
                Subtitle = "Üstteki Komut Güvertesinden kaynak (Host Wall) ve hedef (Hosted Element) parametre adlarını seçebilirsiniz.",
                Columns = new List<ExecutiveReportColumn>
                {
                    new() { Key = "role", Label = "Parameter Scope", Badge = true },
                    new() { Key = "name", Label = "Parameter Name", Mono = true },
                    new() { Key = "storage", Label = "Storage Type", Mono = true },
                    new() { Key = "label", Label = "Full Definition" }
                },
                Rows = paramsRows
            }
        };

        // Add Fire/Acoustic Audit Section if mismatches exist
        if (fireAcousticAudit.TryGetValue("mismatches", out var mmVal) && mmVal is System.Collections.IList mmList && mmList.Count > 0)
        {
            var auditRows = new List<Dictionary<string, object>>();
            foreach (var item in mmList)
            {
                if (item is IDictionary<string, object> m)
                {
                    auditRows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["element_id"] = TurkishText.ToUnicode(m.TryGetValue("hosted_id", out var d) ? d : string.Empty, keepNewlines: true),
                        ["host_wall_id"] = TurkishText.ToUnicode(m.TryGetValue("host_wall_id", out var h) ? h : string.Empty, keepNewlines: true),
                        ["hosted_category"] = TurkishText.ToUnicode(m.TryGetValue("hosted_category", out var hc) ? hc : string.Empty, keepNewlines: true),
                        ["check_type"] = TurkishText.ToUnicode(m.TryGetValue("check_type", out var ct) ? ct : string.Empty, keepNewlines: true),
                        ["wall_value"] = TurkishText.ToUnicode(m.TryGetValue("wall_value", out var wv) ? wv : string.Empty, keepNewlines: true),
                        ["hosted_value"] = TurkishText.ToUnicode(m.TryGetValue("hosted_value", out var hv) ? hv : string.Empty, keepNewlines: true),
                        ["message_tr"] = TurkishText.ToUnicode(m.TryGetValue("message_tr", out var msg) ? msg : string.Empty, keepNewlines: true)
                    });
                }
            }

            sections.Add(new ExecutiveReportSection
            {
                Title = "Duvar — Boşluk Yangın & Akustik Dayanım Uyumsuzlukları",
                Subtitle = "Yangın veya akustik dayanımlı duvarlarda bulunan ancak dayanım sınıfı eksik/farklı olan kapı, pencere ve boşluklar.",
                Columns = new List<ExecutiveReportColumn>
                {
                    new() { Key = "element_id", Label = "Hosted ID", Mono = true },
                    new() { Key = "host_wall_id", Label = "Host Wall ID", Mono = true },
                    new() { Key = "hosted_category", Label = "Category" },
                    new() { Key = "check_type", Label = "Bulgu Tipi", Badge = true },
                    new() { Key = "wall_value", Label = "Duvar Değeri", Mono = true },
                    new() { Key = "hosted_value", Label = "Eleman Değeri", Mono = true },
                    new() { Key = "message_tr", Label = "Açıklama" }
                },
                Rows = auditRows
            });
        }

        // The title, the subtitle counts and the sections are assembled into one HTML string
        // before it is saved.
        var finalHtml = HtmlReportBuilder.BuildExecutiveHtmlReport(
            "Wall Mark To — Host-to-Hosted Parameter Transfer Studio",
            $"{totalInstances} Hosted Elements across {distinctWallCount} Host Walls ({records.Count} Family Types)",
            kpis,
            sections,
            "VELTAVEX BIM");

        var finalPath = HtmlReportBuilder.SaveAndOpenHtmlReport(
            finalHtml,
            "veltavex_wall_mark_to",
            outputPath,
            openBrowser);

        // Returns the HTML, the saved path, the totals and the raw audit, so callers can report
        // without parsing the HTML.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["html"] = finalHtml,
            ["output_path"] = finalPath,
            ["total_instances"] = totalInstances,
            ["type_count"] = records.Count,
            ["fire_acoustic_audit"] = fireAcousticAudit
        };
    }

    public static (List<Wall> AllWalls, List<WallMarkMath.WallNumberingCandidateRecord> Candidates, List<ParameterChoice> WallStringParams, List<ParameterChoice> WallTypeStringParams)
        CollectWallNumberingInventory(Document doc, Func<bool> isCancelled = null)
    {
        // A null document returns four empty lists without running a scan.
        if (doc == null)
        {
            return (new(), new(), new(), new());
        }

        // The full combined scan still runs, hosted-type work included, and only the numbering
        // subset is returned.
        var combined = CollectCombinedStudioInventory(doc, null, isCancelled);
        return (combined.AllWalls, combined.Candidates, combined.WallStringParams, combined.WallTypeStringParams);
    }

    /// <summary>
    /// Ties an in-memory numbering plan to its document and target parameter.
    /// ApplySequentialWallPlan uses Document to refuse foreign documents and TargetChoice.Key to
    /// resolve the parameter on each element.
    /// </summary>
    public sealed class RevitSequentialWallPlan
    {
        public Document Document { get; set; }
        public ParameterChoice TargetChoice { get; set; }
        public WallMarkMath.InMemorySequentialPlan Plan { get; set; } = new();
    }

    public static RevitSequentialWallPlan BuildSequentialWallPlan(
        Document doc,
        IEnumerable<Wall> selectedWalls,
        ParameterChoice targetChoice,
        WallMarkMath.SequentialNumberingOptions options,
        System.Collections.Generic.IReadOnlyList<WallMarkMath.WallNumberingCandidateRecord> precollectedCandidates = null,
        Func<bool> isCancelled = null)
    {
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (targetChoice == null)
        {
            throw new ArgumentNullException(nameof(targetChoice));
        }

        // Numbering writes text, so only String storage is accepted.
        if (!string.Equals(targetChoice.Storage, "String", StringComparison.Ordinal))
        {
            throw new ArgumentException("Sequential numbering requires a writable Text (String) parameter.");
        }

        var normalized = WallMarkMath.NormalizeSequentialOptions(options);
        // The name of the chosen parameter overrides any target name carried in the options.
        normalized.TargetParamName = targetChoice.Name;

        var walls = (selectedWalls ?? Enumerable.Empty<Wall>())
            .Where(w => w != null && w.IsValidObject)
            .ToList();
            
        // Caller-supplied candidates avoid a full document rescan; otherwise one is run here.
        var candidates = precollectedCandidates ?? CollectWallNumberingInventory(doc, isCancelled).Candidates;

        // ToDictionary throws if two candidates share a UniqueId.
        var candMap = candidates.ToDictionary(c => c.UniqueId, c => c, StringComparer.Ordinal);
        var selectedCands = new List<WallMarkMath.WallNumberingCandidateRecord>(walls.Count);
        var typeMap = new Dictionary<long, Element>();

        foreach (var w in walls)
        {
            if (isCancelled != null && isCancelled())
            {
                throw new TransferCancelled("Sıralı duvar poz planı iptal edildi.");
            }

            // Selected walls that have no candidate record are left out of the plan without an
            // error.
            if (candMap.TryGetValue(w.UniqueId, out var c))
            {
                // Resolve target parameter value upfront to pass it to plan builder
                Element scope = w;
                // In type_mark mode the value lives on the WallType. Types are cached by id value,
                // and a wall whose type id is non-positive or fails to load aborts the plan.
                if (normalized.TargetKind == "type_mark")
                {
                    var typeId = w.GetTypeId();
                    var typeIdVal = Ids.SignedValue(typeId);
                    Element wt = null;
                    if (typeIdVal > 0 && !typeMap.TryGetValue(typeIdVal, out wt))
                    {
                        wt = doc.GetElement(typeId);
                        if (wt != null && wt.IsValidObject)
                        {
                            typeMap[typeIdVal] = wt;
                        }
                    }

                    if (wt == null || !wt.IsValidObject)
                    {
                        throw new ArgumentException($"Wall {Ids.Text(w.Id)} does not have a valid WallType.");
                    }

                    scope = wt;
                }

                var param = Parameters.ResolveParameter(scope, targetChoice.Key);
                if (!string.Equals(Parameters.StorageName(param), "String", StringComparison.Ordinal))
                {
                    throw new ArgumentException($"Target parameter '{targetChoice.Name}' must be Text/String.");
                }

                // Records the current value and its read-only state on the candidate record
                // itself, keyed by parameter name. Precollected candidates passed in are therefore
                // mutated.
                var currentVal = TurkishText.ToUnicode(Parameters.ReadValue(param), keepNewlines: true);
                c.ExtraParamValues[targetChoice.Name] = currentVal;
                c.ExtraParamReadOnly[targetChoice.Name] = param.IsReadOnly;
                selectedCands.Add(c);
            }
        }

        // Only candidates for selected walls go into the plan builder.
        var plan = WallMarkMath.BuildSequentialWallNumberingPlan(selectedCands, normalized, doc);
        return new RevitSequentialWallPlan
        {
            Document = doc,
            TargetChoice = targetChoice,
            Plan = plan
        };
    }

    /// <summary>
    /// Finds a numbering target by UniqueId first, then by the numeric id parsed from TargetId when
    /// the unique id is empty or its lookup fails. It then requires the id text and any stored
    /// unique id to match, the parameter to still be text, and the current normalized value to
    /// equal Before.
    /// </summary>
    private static (Element Element, Parameter Parameter, WallMarkMath.SequentialNumberingSnapshot Snapshot) ResolveVerifiedSequentialSnapshot(
        Document doc,
        WallMarkMath.SequentialNumberingSnapshot snap,
        ParameterChoice targetChoice)
    {
        Element target = null;
        if (!string.IsNullOrEmpty(snap.TargetUniqueId))
        {
            try
            {
                target = doc.GetElement(snap.TargetUniqueId);
            }
            catch
            {
                target = null;
            }
        }

        if (target == null && long.TryParse(snap.TargetId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var legacyTargetId) && legacyTargetId > 0)
        {
            try
            {
                target = doc.GetElement(Ids.Create(legacyTargetId));
            }
            catch
            {
                target = null;
            }
        }

        if (target == null || !target.IsValidObject || !string.Equals(Ids.Text(target.Id), snap.TargetId, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Reviewed wall/type target {snap.TargetId} is missing or invalid.");
        }

        if (!string.IsNullOrEmpty(snap.TargetUniqueId) && !string.Equals(target.UniqueId, snap.TargetUniqueId, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Reviewed wall/type target {snap.TargetId} identity changed.");
        }

        var param = Parameters.ResolveParameter(target, targetChoice.Key);
        if (!string.Equals(Parameters.StorageName(param), "String", StringComparison.Ordinal))
        {
            throw new ArgumentException($"Target parameter '{targetChoice.Name}' type changed after preview.");
        }

        // Read-only targets are refused only for rows that will actually be written.
        if (snap.Action == "change" && param.IsReadOnly)
        {
            throw new ArgumentException($"Target parameter '{targetChoice.Name}' became read-only on element {snap.TargetId}.");
        }

        var curVal = TurkishText.ToUnicode(Parameters.ReadValue(param), keepNewlines: true);
        // A null Before compares as the empty string, so a parameter that was blank at preview and
        // still reads empty passes.
        var before = snap.Before ?? string.Empty;
        if (!string.Equals(curVal, before, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Target element {snap.TargetId} '{targetChoice.Name}' changed after preview.");
        }

        return (target, param, snap);
    }

    /// <summary>
    /// Reads each written value back, normalized the same way as at preview, and requires an exact
    /// ordinal match with After.
    /// </summary>
    internal static void VerifySequentialWrittenValues(IReadOnlyList<(Element Element, Parameter Parameter, WallMarkMath.SequentialNumberingSnapshot Snapshot)> items)
    {
        foreach (var (_, param, snap) in items)
        {
            var curVal = TurkishText.ToUnicode(Parameters.ReadValue(param), keepNewlines: true);
            if (!string.Equals(curVal, snap.After, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Element {snap.TargetId} did not retain sequential value '{snap.After}'.");
            }
        }
    }

    public static int ApplySequentialWallPlan(
        Document doc,
        RevitSequentialWallPlan revitPlan,
        int? batchSize = null,
        Action<int, int> progressCallback = null,
        Func<bool> isCancelled = null)
    {
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        if (revitPlan == null)
        {
            throw new ArgumentNullException(nameof(revitPlan));
        }

        if (!Equals(revitPlan.Document, doc))
        {
            throw new ArgumentException("Sequential numbering plan belongs to another document.");
        }

        var plan = revitPlan.Plan;
        // Every previewed row except read-only ones is re-checked before any transaction starts,
        // so drift anywhere aborts the whole apply.
        var snapshotsToVerify = plan.Snapshots.Count > 0 ? plan.Snapshots : plan.Changes;
        foreach (var snap in snapshotsToVerify)
        {
            if (snap.Action == "readonly")
            {
                continue;
            }

            ResolveVerifiedSequentialSnapshot(doc, snap, revitPlan.TargetChoice);
        }

        var total = plan.Changes.Count;
        if (total == 0)
        {
            return 0;
        }

        // Unlike ApplyTransferPlan, a zero or negative batch size falls back to one batch instead
        // of throwing.
        int size = batchSize.HasValue && batchSize.Value > 0 ? batchSize.Value : total;
        var batches = new List<List<WallMarkMath.SequentialNumberingSnapshot>>();
        for (int offset = 0; offset < total; offset += size)
        {
            batches.Add(plan.Changes.Skip(offset).Take(size).ToList());
        }

        int processed = 0;
        Transactions.ExecuteGroup(doc, "Veltavex - Sequential Wall Numbering", () =>
        {
            for (int b = 0; b < batches.Count; b++)
            {
                var batch = batches[b];
                var txTitle = batches.Count == 1 ? "Veltavex - Sequential Wall Numbering" : $"{"Veltavex - Sequential Wall Numbering"} ({b + 1}/{batches.Count})";
                var resolved = new List<(Element Element, Parameter Parameter, WallMarkMath.SequentialNumberingSnapshot Snapshot)>(batch.Count);

                // Same order as the transfer apply: resolve the whole batch, then write,
                // regenerate and read back, with the read-back also handed to ExecuteChecked as
                // its verification callback.
                Transactions.ExecuteChecked(doc, txTitle, () =>
                {
                    resolved.Clear();
                    foreach (var snap in batch)
                    {
                        processed++;
                        progressCallback?.Invoke(processed, total);

                        if (isCancelled != null && isCancelled())
                        {
                            throw new TransferCancelled("Sıralı duvar numaralandırma iptal edildi.");
                        }

                        resolved.Add(ResolveVerifiedSequentialSnapshot(doc, snap, revitPlan.TargetChoice));
                    }

                    foreach (var (_, param, snap) in resolved)
                    {
                        // Writes the planned text, and a refused Set throws rather than skipping
                        // the element.
                        if (!param.Set(snap.After))
                        {
                            throw new InvalidOperationException($"Failed setting '{revitPlan.TargetChoice.Name}' on element {snap.TargetId}.");
                        }
                    }

                    doc.Regenerate();
                    VerifySequentialWrittenValues(resolved);
                },
                () =>
                {
                    VerifySequentialWrittenValues(resolved);
                    return true;
                },
                null);
            }
        });

        // Returns the planned change count, which is reached only when every batch succeeded.
        return total;
    }
}
