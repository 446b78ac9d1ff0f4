/*
 * Copies and checks room parameters inside a Revit project. It pins down a room's phase and design
 * option, copies chosen parameter values from source to target elements with checks before and
 * after writing, gathers room, wall and door/window data into plain dictionaries, applies proposed
 * finish values from a plan, and writes an HTML report. The transfer path runs
 * PrepareParameterAssignments, which reads and compares every source/target value;
 * ApplyParameterAssignments then re-checks that snapshot, writes only changed values inside a
 * transaction and reads every value back. The analysis path, RunFullRoomSyncIntelligencePass,
 * feeds collected or supplied rows into RoomParameterSynchronizerRules and passes the results to
 * RenderRoomSyncHtmlReport, while ApplyRoomParameterSyncPlan reads the same proposal keys to write
 * values. All members are static; caches and tracking dictionaries live only for the length of one
 * call.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.RoomParameterSynchronizer;

public static class RoomParameterSynchronizerService
{
    /// <summary>
    /// Returns the element's design option as id, unique id and display name. An element in no
    /// design option yields -1, a null unique id and "Main Model", and ValidateContext compares
    /// exactly these values with the stored context. A design option object that is no longer valid
    /// throws instead of being treated as main model, and a null option name becomes "Design
    /// Option".
    /// </summary>
    private static (
        long OptionId,
        string OptionUid,
        string OptionName
    ) ReadOption(Element element)
    {
        var option = element.DesignOption;
        if (option is null)
            return (-1L, null, "Main Model");
        if (!option.IsValidObject)
            throw new RoomModelContextError("An element design option is no longer available");
        return (option.Id.Value(), option.UniqueId, option.Name ?? "Design Option");
    }

    /// <summary>
    /// Reads the phase only from the room's own ROOM_PHASE_ID parameter. A missing parameter, a
    /// storage other than ElementId or a null id throws rather than taking a phase from a view. Any
    /// exception while turning the id into a number is rewrapped as RoomModelContextError, so
    /// callers see a single error type.
    /// </summary>
    private static long ReadPhaseId(Element room)
    {
        var parameter = room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID);
        if (
            parameter is null
            || parameter.StorageType != StorageType.ElementId
            || parameter.AsElementId() is null
        )
            throw new RoomModelContextError(
                "Room Phase Id is unavailable; no phase may be inferred from the active view"
            );
        try
        {
            return parameter.AsElementId().Value();
        }
        catch (Exception)
        {
            throw new RoomModelContextError("Room does not have a valid Phase Id");
        }
    }

    /// <summary>
    /// Rejects null, no-longer-valid and family documents, because rooms and phases are read only
    /// from a project document.
    /// </summary>
    private static void RequireValidDocument(Document document)
    {
        if (document is null || !document.IsValidObject || document.IsFamilyDocument)
            throw new RoomModelContextError("An open project document is required");
    }

    /// <summary>
    /// Builds the snapshot that ValidateContext later re-checks. The room must be valid and belong
    /// to the given document, matched by reference or by Equals. Its phase id must resolve to a
    /// Phase element in this document. The design option is read from the room itself, not from a
    /// view.
    /// </summary>
    public static RoomModelContext GetRoomContext(Document document, Element room)
    {
        RequireValidDocument(document);
        // && binds tighter than ||, so the document test fails only when the room's document is
        // neither the same reference nor Equals to the given one.
        if (room is null || !room.IsValidObject || room.Document != document && !room.Document.Equals(document))
            throw new RoomModelContextError("Room context requires a valid room from this exact document");
        var phaseId = ReadPhaseId(room);
        var phase =
            document.GetElement(Ids.Create(phaseId))
            as Phase;
        if (phase is null)
            throw new RoomModelContextError("Room Phase Id does not resolve to a phase in this document");
        var (optionId, optionUid, optionName) = ReadOption(room);
        return new RoomModelContext(document, room, phase, optionId, optionUid, optionName);
    }

    /// <summary>
    /// Re-checks a stored context against the live model before it is used again. The room is
    /// looked up anew by unique id, and the stored phase id must still resolve to a Phase. The
    /// room's current phase id, option id and option unique id must all equal the stored ones. Any
    /// difference throws and asks the caller to reload; on success the live room element is
    /// returned.
    /// </summary>
    public static Element ValidateContext(Document document, RoomModelContext context)
    {
        RequireValidDocument(document);
        if (
            context is null
            || context.Document != document && !context.Document.Equals(document)
        )
            throw new RoomModelContextError("Room context belongs to a different document");

        var room = document.GetElement(context.RoomUid);
        if (room is null || !room.IsValidObject)
            throw new RoomModelContextError("The source room is no longer available");
        var phase =
            document.GetElement(Ids.Create(context.PhaseId))
            as Phase;
        // Comparing the unique id as well as the id catches a phase id that now points to a
        // different phase.
        if (phase is null || phase.UniqueId != context.PhaseUid)
            throw new RoomModelContextError("The source room phase changed; reload room data");
        // The option name is ignored here, so renaming a design option does not invalidate a
        // context.
        var (optionId, optionUid, _) = ReadOption(room);
        if (
            ReadPhaseId(room) != context.PhaseId
            || optionId != context.OptionId
            || optionUid != context.OptionUid
        )
            throw new RoomModelContextError(
                "The source room phase or design option changed; reload room data"
            );
        return room;
    }

    private static bool ValuesEqual(string storage, object left, object right) =>
        storage == "Double" && left is not null && right is not null
            ? Convert.ToDouble(left, CultureInfo.InvariantCulture).Equals(
                Convert.ToDouble(right, CultureInfo.InvariantCulture)
            )
            : Equals(left, right);

    /// <summary>
    /// Turns a read source value into the form that is stored and compared later: ElementId values
    /// pass through Ids.SignedInt64, and every other storage is returned as it is. A null value
    /// throws because unset sources are kept only as review rows; the caller in this class skips
    /// null before calling.
    /// </summary>
    private static object NormalizeExpected(
        Document doc,
        ParameterChoice choice,
        object value
    )
    {
        if (value is null)
            throw new ParameterTransferError(
                "Unset sources are retained for review and must never be written."
            );
        return choice.Storage == "ElementId" ? Ids.SignedInt64(value) : value;
    }

    /// <summary>
    /// Chooses the Parameter.Set overload from the storage name and returns Set's result, which
    /// ApplyParameterAssignments treats as a rejection when false. Strings pass through
    /// TurkishText.ToUnicode, and null is written as an empty string. Integers and doubles are
    /// converted with the invariant culture. An ElementId value of -1 writes InvalidElementId, and
    /// any other number goes through Ids.FromInt. An unknown storage name throws.
    /// </summary>
    private static bool WriteSingleValue(Parameter targetParam, string storage, object expected) =>
        storage switch
        {
            "String" => targetParam.Set(TurkishText.ToUnicode(expected ?? string.Empty, true)),
            "Integer" => targetParam.Set(Convert.ToInt32(expected, CultureInfo.InvariantCulture)),
            "Double" => targetParam.Set(Convert.ToDouble(expected, CultureInfo.InvariantCulture)),
            "ElementId" => targetParam.Set(
                Convert.ToInt64(expected, CultureInfo.InvariantCulture) == -1L
                    ? ElementId.InvalidElementId
                    : Ids.FromInt(expected)
            ),
            _ => throw new ParameterTransferError(
                $"Unsupported parameter storage type: {storage}"
            ),
        };

    /// <summary>
    /// One planned copy of one parameter from a source element to a target element, captured at
    /// review time and immutable afterwards. The unique ids and parameter ids let
    /// ApplyParameterAssignments find the same elements and parameters again and detect that they
    /// changed.
    /// </summary>
    public sealed class PreparedParameterAssignment
    {
        public Element SourceElement { get; init; }
        public Element TargetElement { get; init; }
        public ParameterChoice Choice { get; init; }
        public string Storage { get; init; } = string.Empty;
        /// <summary>
        /// Normalized source value to write; null when the source is unset.
        /// </summary>
        public object Value { get; init; }
        public object SourceValue { get; init; }
        public bool Unset { get; init; }
        public bool Duplicate { get; init; }
        /// <summary>
        /// Target's raw value as read at review; the pre-write check requires the target to still
        /// hold it.
        /// </summary>
        public object Before { get; init; }
        /// <summary>
        /// True only for a set, non-duplicate source whose value differs from Before; only these
        /// rows are ever written.
        /// </summary>
        public bool Changed { get; init; }
        public string SourceUid { get; init; } = string.Empty;
        public string TargetUid { get; init; } = string.Empty;
        public long SourceParameterId { get; init; }
        public long TargetParameterId { get; init; }
    }

    /// <summary>
    /// Reads every source/target pair for every chosen parameter and returns one assignment per
    /// combination, in pair order and then choice order, without writing anything. An empty pair or
    /// choice list, a null choice, a null, invalid or foreign element, or a pair whose source and
    /// target share an id throws ParameterTransferError. So does any per-parameter mismatch. The
    /// result is therefore either complete or not returned at all.
    /// </summary>
    public static List<PreparedParameterAssignment> PrepareParameterAssignments(
        Document doc,
        IEnumerable<(Element SourceElement, Element TargetElement)> pairs,
        IEnumerable<ParameterChoice> parameterChoices
    )
    {
        // Both inputs are materialized once, so lazy sequences are enumerated a single time and
        // null counts as empty.
        var choices = parameterChoices?.ToList() ?? [];
        var pairList = pairs?.ToList() ?? [];
        if (choices.Count == 0 || pairList.Count == 0)
            throw new ParameterTransferError("Select at least one parameter and one target.");
        if (choices.Any(c => c == null))
            throw new ParameterTransferError(
                "Parameters must be selected from explicit ParameterChoice definitions."
            );
        var resultAssignments = new List<PreparedParameterAssignment>();
        // Maps (target unique id, choice key) to the first normalized value proposed for it. Only
        // set sources are entered, so unset rows never conflict with anything.
        var targetTracking = new Dictionary<(string, (string, string)), object>();

        foreach (var (elemSrc, elemDst) in pairList)
        {
            if (elemSrc is null || elemDst is null)
                throw new ParameterTransferError("Source and target elements are required.");
            if (
                !elemSrc.IsValidObject
                || !elemDst.IsValidObject
                || !elemSrc.Document.Equals(doc)
                || !elemDst.Document.Equals(doc)
            )
                throw new ParameterTransferError(
                    "Source and target must belong to the active document."
                );
            // Comparing numeric ids rejects a pair that would copy an element onto itself.
            if (elemSrc.Id.Value() == elemDst.Id.Value())
                throw new ParameterTransferError("Source and target must not be the same element.");

            foreach (var parameterChoice in choices)
            {
                Parameter sourceParameter,
                    targetParameter;
                // Resolution failures are rewrapped as ParameterTransferError with the same
                // message, so callers only need to catch one type.
                try
                {
                    sourceParameter = elemSrc.ResolveParameter(parameterChoice.Key);
                    targetParameter = elemDst.ResolveParameter(parameterChoice.Key);
                }
                catch (Exception ex)
                {
                    throw new ParameterTransferError(ex.Message);
                }
                var sourceStorage = sourceParameter.StorageName();
                var targetStorage = targetParameter.StorageName();
                // Both sides must match the choice's storage name and spec exactly, so a value is
                // never carried across storage types or specs.
                if (
                    sourceStorage != parameterChoice.Storage
                    || targetStorage != parameterChoice.Storage
                    || sourceParameter.DataType() != parameterChoice.Spec
                    || targetParameter.DataType() != parameterChoice.Spec
                )
                    throw new ParameterTransferError(
                        $"Parameter {parameterChoice.Label} has mismatched definition, storage, or spec."
                    );
                if (targetParameter.IsReadOnly)
                    throw new ParameterTransferError(
                        $"Target parameter {parameterChoice.Label} is read-only."
                    );

                object rawValueSrc,
                    rawValueDst;
                try
                {
                    // Read failures are rewrapped as ParameterTransferError, like resolution
                    // failures.
                    rawValueSrc = sourceParameter.ReadValue();
                    rawValueDst = targetParameter.ReadValue();
                }
                catch (Exception ex)
                {
                    throw new ParameterTransferError(ex.Message);
                }

                // A null source value stays null and is flagged Unset below instead of being
                // normalized.
                var normalizedValue =
                    rawValueSrc is null ? null : NormalizeExpected(doc, parameterChoice, rawValueSrc);
                var duplicate = false;
                // Example: pairs A→T and B→T with the same choice and the values "Oak" and "Oak"
                // give A→T with Duplicate false and B→T with Duplicate true. If B proposed "Tile"
                // instead, the whole preparation throws rather than picking a winner.
                if (rawValueSrc is not null)
                {
                    var trackingKey = (elemDst.UniqueId, parameterChoice.Key);
                    duplicate = targetTracking.TryGetValue(trackingKey, out var previous);
                    if (
                        duplicate
                        && !ValuesEqual(parameterChoice.Storage, previous, normalizedValue)
                    )
                        throw new ParameterTransferError(
                            "Different sources propose conflicting values for the same target parameter."
                        );
                    targetTracking[trackingKey] = normalizedValue;
                }

                // Changed leaves out unset and duplicate rows, so each target parameter is written
                // at most once. It compares the target's raw current value with the normalized
                // source value through ValuesEqual.
                resultAssignments.Add(
                    new PreparedParameterAssignment
                    {
                        SourceElement = elemSrc,
                        TargetElement = elemDst,
                        Choice = parameterChoice,
                        Storage = parameterChoice.Storage,
                        Value = normalizedValue,
                        SourceValue = rawValueSrc,
                        Unset = rawValueSrc is null,
                        Duplicate = duplicate,
                        Before = rawValueDst,
                        Changed =
                            rawValueSrc is not null
                            && !duplicate
                            && !ValuesEqual(parameterChoice.Storage, rawValueDst, normalizedValue),
                        SourceUid = elemSrc.UniqueId,
                        TargetUid = elemDst.UniqueId,
                        SourceParameterId = Ids.SignedInt64(sourceParameter.Id),
                        TargetParameterId = Ids.SignedInt64(targetParameter.Id),
                    }
                );
            }
        }
        return resultAssignments;
    }

    /// <summary>
    /// Prepares assignments afresh from the pairs, re-checks them, writes only the Changed rows
    /// inside a transaction group, and returns the counts "updated", "unchanged", "unset" and
    /// "targets". validatePair runs for each pair before the transaction and again inside it.
    /// cancelled is polled before preparation, before each check and before each write. progress
    /// receives (writes done, writes pending) after each write. With requireChanges set, a batch
    /// with nothing to write throws instead of returning zeros.
    /// </summary>
    public static Dictionary<string, object> ApplyParameterAssignments(
        Document doc,
        IEnumerable<(Element SourceElement, Element TargetElement)> pairs,
        IEnumerable<ParameterChoice> parameterChoices,
        string transactionName = "Synchronize Parameters",
        Action<Element, Element> validatePair = null,
        bool requireChanges = false,
        Func<bool> cancelled = null,
        Action<int, int> progress = null
    )
    {
        if (doc is null)
            throw new ParameterTransferError("An active Revit document is required.");
        // A read-only document is rejected before any preparation, because the method exists to
        // write.
        if (!doc.IsValidObject || doc.IsReadOnly)
            throw new ParameterTransferError("The source document is no longer writable.");
        if (cancelled?.Invoke() ?? false)
            throw new OperationCanceledException("Cancelled. All parameter changes were rolled back.");
        var pairList = pairs?.ToList() ?? [];
        var preparedList = PrepareParameterAssignments(doc, pairList, parameterChoices ?? []);
        var finalAssignments = preparedList;
        // Only Changed rows are written; duplicate, unset and unchanged rows are still re-verified
        // before and after the write.
        var finalPending = preparedList.Where(a => a.Changed).ToList();
        // Maps (target unique id, choice key) to the value each pending row writes.
        // ValidateAssignment uses it after writing to know what a target, or a source that was
        // also written as a target, should now hold.
        var expectedTargets = new Dictionary<(string, (string, string)), object>();
        foreach (var item in finalPending)
        {
            var trackingKey = (item.TargetUid, item.Choice.Key);
            if (
                expectedTargets.TryGetValue(trackingKey, out var previous)
                && !ValuesEqual(item.Storage, previous, item.Value)
            )
                throw new ParameterTransferError(
                    "Two reviewed sources propose different values for the same target parameter."
                );
            expectedTargets[trackingKey] = item.Value;
        }

        // This local function shares its name with the static ValidateContext, and calls inside
        // this method resolve to it. It only polls cancelled and throws OperationCanceledException
        // when that returns true.
        void ValidateContext()
        {
            if (cancelled?.Invoke() ?? false)
                throw new OperationCanceledException(
                    "Cancelled. All parameter changes were rolled back."
                );
        }

        // Finds source and target again by unique id and re-resolves the parameter. It then
        // requires the same parameter ids, storage and spec and a still-writable target, and
        // compares the live values with what review expects. With afterWrite false, the source
        // must still read SourceValue and the target must still read Before. With afterWrite true,
        // each side is compared with the value written to it in this batch when expectedTargets
        // has one. The target parameter is returned so WriteCore writes through the object it just
        // checked.
        Parameter ValidateAssignment(PreparedParameterAssignment item, bool afterWrite)
        {
            ValidateContext();
            var source = doc.GetElement(item.SourceUid);
            var target = doc.GetElement(item.TargetUid);
            if (source is null || target is null || !source.IsValidObject || !target.IsValidObject)
                throw new ParameterTransferError(
                    "A reviewed source or target no longer exists."
                );
            var sourceParameter = source.ResolveParameter(item.Choice.Key);
            var targetParameter = target.ResolveParameter(item.Choice.Key);
            if (
                Ids.SignedInt64(sourceParameter.Id) != item.SourceParameterId
                || Ids.SignedInt64(targetParameter.Id) != item.TargetParameterId
                || sourceParameter.StorageName() != item.Storage
                || targetParameter.StorageName() != item.Storage
                || sourceParameter.DataType() != item.Choice.Spec
                || targetParameter.DataType() != item.Choice.Spec
                || targetParameter.IsReadOnly
            )
                throw new ParameterTransferError(
                    "A reviewed parameter definition or write permission changed."
                );
            // Example: with assignments A→R and R→S on the same key, R is written with A's value.
            // The after-write check of R→S must therefore expect A's value on R as source, not R's
            // reviewed value.
            var expected = item.SourceValue;
            if (
                afterWrite
                && expectedTargets.TryGetValue(
                    (item.SourceUid, item.Choice.Key),
                    out var sourceEdited
                )
            )
                expected = sourceEdited;
            var current = sourceParameter.ReadValue();
            var beforeCurrent = item.Before;
            if (
                afterWrite
                && expectedTargets.TryGetValue(
                    (item.TargetUid, item.Choice.Key),
                    out var targetEdited
                )
            )
                beforeCurrent = targetEdited;
            // Source and target are compared with the storage-aware ValuesEqual, so a double read
            // back as 2.5 matches a stored 2.5 whatever numeric type either side was boxed as.
            if (
                !ValuesEqual(item.Storage, current, expected)
                || !ValuesEqual(item.Storage, targetParameter.ReadValue(), beforeCurrent)
            )
                throw new ParameterTransferError(
                    "A source or target changed after review, or Revit did not retain the requested value. Refresh before applying."
                );
            return targetParameter;
        }

        // Only reads: it re-checks every assignment in after-write mode, including unchanged,
        // duplicate and unset rows, then polls cancellation. It writes nothing.
        void VerifyAndWrite()
        {
            foreach (var item in finalAssignments)
                ValidateAssignment(item, true);
            ValidateContext();
        }

        // Runs inside the checked transaction. It repeats validatePair and the pre-write check for
        // every assignment, keeping each returned target parameter, then writes each pending row,
        // regenerates and verifies all rows.
        void WriteCore()
        {
            if (validatePair is not null)
                foreach (var (elemSrc, elemDst) in pairList)
                    validatePair(elemSrc, elemDst);
            // ToDictionary is keyed by the assignment instances themselves. The class has no
            // equality override, so each row is its own key and keeps its own resolved target
            // parameter.
            var writeParameters = finalAssignments.ToDictionary(
                item => item,
                item => ValidateAssignment(item, false)
            );
            var writesDone = 0;
            foreach (var item in finalPending)
            {
                ValidateContext();
                var targetParameter = writeParameters[item];
                // Read-only is checked again at the moment of writing, not only during validation.
                if (targetParameter.IsReadOnly)
                    throw new ParameterTransferError(
                        $"Target parameter {item.Choice.Label} is read-only."
                    );
                // A false result from Set stops the batch and names the parameter label and the
                // target id.
                if (!WriteSingleValue(targetParameter, item.Storage, item.Value))
                    throw new ParameterTransferError(
                        $"Revit rejected assignment for parameter {item.Choice.Label} on element {item.TargetElement.Id.Text()}."
                    );
                // Example: with four pending rows, progress receives (1,4), (2,4), (3,4) and
                // (4,4).
                progress?.Invoke(++writesDone, finalPending.Count);
            }
            // Polling once more after the last write means a late cancel still throws inside the
            // transaction, before Regenerate.
            ValidateContext();
            // Force derived/type-linked parameter engines to materialize in the same
            // transaction, then read every target back from the Revit database before
            // Transaction.Commit. A mismatch rolls the whole batch back.
            doc.Regenerate();
            VerifyAndWrite();
        }

        // These checks run before any transaction is opened, so a stale review or a failing
        // validatePair throws without touching the model.
        if (validatePair is not null)
            foreach (var (elemSrc, elemDst) in pairList)
                validatePair(elemSrc, elemDst);
        foreach (var item in finalAssignments)
            ValidateAssignment(item, false);
        ValidateContext();

        // Duplicate rows fall into none of the counts. Example: one changed row, one duplicate row
        // and one unset row give updated 1, unchanged 0 and unset 1.
        var counters = (
            Updated: finalPending.Count,
            Unchanged: finalAssignments.Count(item =>
                !item.Unset && !item.Duplicate && !item.Changed
            ),
            Unset: finalAssignments.Count(item => item.Unset)
        );
        // When nothing is pending, no transaction is opened at all.
        if (finalPending.Count == 0)
        {
            if (requireChanges)
                throw new ParameterTransferError("No target parameter values needed changes.");
            return new Dictionary<string, object>
            {
                ["updated"] = 0,
                ["unchanged"] = counters.Unchanged,
                ["unset"] = counters.Unset,
                ["targets"] = 0,
            };
        }
        // The group callback runs WriteCore in its own checked transaction and, once
        // ExecuteChecked returns, runs VerifyAndWrite again. Values are therefore read back both
        // inside the transaction after Regenerate and after it. An exception from either stage
        // leaves the callback without returning true.
        Transactions.ExecuteInTransactionGroup(
            doc,
            transactionName,
            () =>
            {
                Transactions.ExecuteChecked(doc, transactionName, WriteCore);
                VerifyAndWrite();
                return true;
            }
        );
        // targets counts distinct target element ids among written rows: two parameters written on
        // one room give updated 2 and targets 1.
        var updatedTargets = new HashSet<long>(
            finalPending.Select(i => i.TargetElement.Id.Value())
        );
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["updated"] = finalPending.Count,
            ["unchanged"] = counters.Unchanged,
            ["unset"] = counters.Unset,
            ["targets"] = updatedTargets.Count,
        };
    }

    /// <summary>
    /// Tries each parameter name in order and returns the first trimmed, non-empty value read
    /// through GetParamString. It returns an empty string when no name gives text or the element is
    /// null, which lets callers pass a possibly-null type element for instance-then-type fallbacks.
    /// </summary>
    private static string SafeParamStr(Element elem, params string[] names)
    {
        if (elem == null)
            return string.Empty;
        foreach (var name in names)
        {
            var val = elem.GetParamString(name, string.Empty).Trim();
            if (!string.IsNullOrEmpty(val))
                return val;
        }
        return string.Empty;
    }

    /// <summary>
    /// Reads every non-type element of the Rooms category into one dictionary per room. Each holds
    /// id, number, name, department, metric area and perimeter, the requested parameter strings and
    /// a few repeated fields. A null or empty key list falls back to
    /// RoomParameterSynchronizerRules.FinishParameterKeys. Cancellation is checked before each room
    /// and rethrown. Any other exception ends collection quietly and returns the rooms gathered so
    /// far; a null or invalid document returns an empty list.
    /// </summary>
    public static List<Dictionary<string, object>> CollectRoomsSnapshotFromRevit(
        Document doc,
        IList<string> parameterKeys = null,
        Func<bool> isCancelled = null,
        Action<int, int, string> progress = null
    )
    {
        IList<string> keysToUse =
            parameterKeys != null && parameterKeys.Count > 0
                ? parameterKeys
                : RoomParameterSynchronizerRules.FinishParameterKeys;
        var rooms = new List<Dictionary<string, object>>();
        if (doc == null || !doc.IsValidObject)
            return rooms;

        try
        {
            using var finishCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();
            var roomElems = finishCollector.ToElements();
            // roomTotal is at least 1, so progress never reports a total of zero. Progress fires
            // on the first room, the last room and every 25th: with 60 rooms it reports 1, 25, 50
            // and 60.
            var roomTotal = Math.Max(1, roomElems.Count);
            var roomDone = 0;
            foreach (var elemObj in roomElems)
            {
                if (isCancelled != null && isCancelled())
                    throw new OperationCanceledException("Room snapshot collection cancelled.");
                roomDone++;
                if (
                    progress != null
                    && (roomDone == 1 || roomDone == roomTotal || roomDone % 25 == 0)
                )
                    progress(roomDone, roomTotal, null);
                // Non-Element entries are skipped after they have already been counted for
                // progress.
                if (elemObj is not Element elem)
                    continue;
                double areaSqFt = 0.0;
                double perimeterFt = 0.0;
                // Area and perimeter stay 0 when the element is not a SpatialElement or when
                // either getter throws.
                if (elemObj is SpatialElement se)
                {
                    try
                    {
                        areaSqFt = se.Area;
                    }
                    catch { }
                    try
                    {
                        perimeterFt = se.Perimeter;
                    }
                    catch { }
                }

                // Name and number come from parameters first, trying "Name" then "Room Name", and
                // "Number" then "Room Number". They fall back to the element's Name, or to the
                // SpatialElement Number, only when both parameters are empty.
                var name = SafeParamStr(elem, "Name", "Room Name");
                if (string.IsNullOrEmpty(name))
                    try
                    {
                        name = TurkishText.ToUnicode(elem.Name ?? string.Empty, true).Trim();
                    }
                    catch { }
                var number = SafeParamStr(elem, "Number", "Room Number");
                if (string.IsNullOrEmpty(number) && elemObj is SpatialElement se2)
                    try
                    {
                        number = TurkishText.ToUnicode(se2.Number ?? string.Empty, true).Trim();
                    }
                    catch { }

                var parameters = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var key in keysToUse)
                    parameters[key] = SafeParamStr(elem, key);

                // Area converts square feet to square metres by 0.09290304, and perimeter converts
                // feet to metres by 0.3048, each rounded to three decimals away from zero: 100 sq
                // ft gives 9.290304, stored as 9.29. "parameters" and "finishes" hold the same
                // dictionary instance, so a change through either key shows under both.
                rooms.Add(
                    new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["id"] = elem.Id.SafeValue(),
                        ["number"] = number,
                        ["name"] = name,
                        ["department"] = SafeParamStr(elem, "Department", "Bölüm", "Departman"),
                        ["area_sqm"] = Math.Round(areaSqFt * 0.09290304, 3, MidpointRounding.AwayFromZero),
                        ["perimeter_m"] = Math.Round(perimeterFt * 0.3048, 3, MidpointRounding.AwayFromZero),
                        ["parameters"] = parameters,
                        ["room_id"] = elem.Id.Text(),
                        ["room_name"] = elem.GetParamString(BuiltInParameter.ROOM_NAME, ""),
                        ["area_sqft"] = areaSqFt,
                        ["finishes"] = parameters,
                    }
                );
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch { }
        return rooms;
    }

    /// <summary>
    /// Returns one dictionary per wall and one per hosted door or window, each with fire rating and
    /// acoustic rating text. A rating missing on the instance is taken from its type. Doors and
    /// windows that are not FamilyInstances or have no host are skipped. Cancellation is rethrown;
    /// any other exception returns whatever was collected so far; a null or invalid document
    /// returns two empty lists.
    /// </summary>
    public static (
        List<Dictionary<string, object>> Walls,
        List<Dictionary<string, object>> Openings
    ) CollectWallsAndHostedOpeningsFromRevit(
        Document doc,
        Func<bool> isCancelled = null,
        Action<int, int, string> progress = null
    )
    {
        var walls = new List<Dictionary<string, object>>();
        var openings = new List<Dictionary<string, object>>();
        if (doc == null || !doc.IsValidObject)
            return (walls, openings);

        // Caches type lookups by numeric type id for the whole call, null results included, so
        // elements sharing a type call GetElement once. getType returns null for a null, invalid
        // or non-positive type id or when anything throws.
        var typeCache = new Dictionary<long, Element>();
        Element getType(Element elem)
        {
            try
            {
                var typeId = elem.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    return null;
                var tidVal = typeId.SafeValue();
                if (tidVal <= 0)
                    return null;
                if (!typeCache.TryGetValue(tidVal, out var te))
                {
                    te = doc.GetElement(typeId);
                    typeCache[tidVal] = te;
                }
                return te;
            }
            catch
            {
                return null;
            }
        }

        try
        {
            using (
                var wallCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
            )
            {
                var scanned = 0;
                foreach (var elemObj in wallCollector)
                {
                    scanned++;
                    // Cancellation is polled only on every 40th wall, so up to 39 more walls can
                    // be read after a cancel request.
                    if ((scanned % 40 == 0) && (isCancelled != null && isCancelled()))
                        throw new OperationCanceledException(
                            "Wall audit collection cancelled."
                        );
                    if (elemObj is not Element wa)
                        continue;
                    // A null type is fine here, because SafeParamStr returns an empty string for a
                    // null element.
                    var wt = getType(wa);
                    var fire = SafeParamStr(wa, "Fire Rating", "Yangın Dayanımı");
                    if (string.IsNullOrEmpty(fire))
                        fire = SafeParamStr(wt, "Fire Rating", "Yangın Dayanımı");
                    var acoustic = SafeParamStr(
                        wa,
                        "STC",
                        "Acoustic Rating",
                        "Ses Yalıtımı"
                    );
                    if (string.IsNullOrEmpty(acoustic))
                        acoustic = SafeParamStr(wt, "STC", "Acoustic Rating", "Ses Yalıtımı");
                    walls.Add(
                        new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["id"] = wa.Id.SafeValue(),
                            ["name"] = TurkishText.ToUnicode(wa.Name ?? string.Empty, true),
                            ["fire_rating"] = fire,
                            ["acoustic_rating"] = acoustic,
                        }
                    );
                }
                // Progress is reported in two coarse steps only: 50 of 100 after walls and 100 of
                // 100 after openings.
                if (progress != null)
                    progress(50, 100, null);
            }

            {
                // openingsIdx runs across both categories, so the every-40th cancellation check
                // does not restart for windows. Cancellation is also polled at the start of each
                // category.
                var openingsIdx = 0;
                foreach (var cat in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
                {
                    var catStr = cat == BuiltInCategory.OST_Doors ? "Door" : "Window";
                    if (isCancelled != null && isCancelled())
                        throw new OperationCanceledException("Opening audit collection cancelled.");
                    using var openingCollector = new FilteredElementCollector(doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType();
                    foreach (var elemObj in openingCollector)
                    {
                        openingsIdx++;
                        if ((openingsIdx % 40 == 0) && (isCancelled != null && isCancelled()))
                            throw new OperationCanceledException(
                                "Opening audit collection cancelled."
                            );
                        // Only family instances with a host are kept, so each opening row carries
                        // the host element's id in host_id.
                        if (elemObj is not FamilyInstance fi)
                            continue;
                        var host = fi.Host;
                        if (host is null)
                            continue;
                        var oi = getType(fi);
                        var fire2 = SafeParamStr(fi, "Fire Rating", "Yangın Dayanımı");
                        if (string.IsNullOrEmpty(fire2))
                            fire2 = SafeParamStr(oi, "Fire Rating", "Yangın Dayanımı");
                        var acoustic2 = SafeParamStr(
                            fi,
                            "STC",
                            "Acoustic Rating",
                            "Ses Yalıtımı"
                        );
                        if (string.IsNullOrEmpty(acoustic2))
                            acoustic2 = SafeParamStr(oi, "STC", "Acoustic Rating", "Ses Yalıtımı");
                        openings.Add(
                            new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                ["id"] = fi.Id.SafeValue(),
                                ["host_id"] = host.Id.SafeValue(),
                                ["category"] = catStr,
                                ["mark"] = SafeParamStr(fi, "Mark", "Door Number"),
                                ["fire_rating"] = fire2,
                                ["acoustic_rating"] = acoustic2,
                            }
                        );
                    }
                }
                if (progress != null)
                    progress(100, 100, null);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch { }
        return (walls, openings);
    }

    /// <summary>
    /// Writes proposed string values from a plan's "proposals" list onto target elements in a
    /// single checked transaction. It returns counts of updated rooms, written parameters and
    /// skipped proposals. Proposals whose confidence_score is below minConfidence are dropped
    /// before counting, and a missing score counts as 0. With the default 0.65, a score of 0.7 is
    /// kept and 0.6 is dropped.
    /// </summary>
    public static Dictionary<string, object> ApplyRoomParameterSyncPlan(
        Document doc,
        IDictionary<string, object> planReport,
        double minConfidence = 0.65,
        Func<bool> isCancelled = null,
        Action<int, int, string> progress = null
    )
    {
        var proposals = new List<IDictionary<string, object>>();
        if (planReport != null && planReport.TryGetValue("proposals", out var propsObj))
            if (propsObj is System.Collections.IEnumerable enPropsObj)
                foreach (var p in enPropsObj)
                    if (p is IDictionary<string, object> pd)
                    {
                        double conf =
                            pd.TryGetValue("confidence_score", out var cObj) && cObj != null
                                ? Convert.ToDouble(cObj, CultureInfo.InvariantCulture)
                                : 0.0;
                        if (conf >= minConfidence)
                            proposals.Add(pd);
                    }

        // A null or invalid document reports every kept proposal as skipped without writing; an
        // empty kept list reports all zeros.
        if (doc == null || !doc.IsValidObject || proposals.Count == 0)
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["updated_rooms"] = 0,
                ["updated_parameters"] = 0,
                ["skipped"] = proposals.Count,
            };

        var updatedRooms = 0;
        var updatedParams = 0;
        var skipped = 0;

        Transactions.ExecuteChecked(
            doc,
            "Room Sync Advisor — Apply Parameters",
            () =>
            {
                var propsDone = 0;
                var propsTotal = Math.Max(1, proposals.Count);
                foreach (var p in proposals)
                {
                    // Cancellation and progress are handled per proposal, and progress receives
                    // (proposals done, kept proposals).
                    if (isCancelled != null && isCancelled())
                        throw new OperationCanceledException(
                            "Room sync advisor plan apply cancelled."
                        );
                    propsDone++;
                    progress?.Invoke(
                        propsDone,
                        propsTotal,
                        null
                    );
                    // A proposal without a positive target_id, or whose id no longer resolves to
                    // an element, is counted as skipped.
                    long tid =
                        p.TryGetValue("target_id", out var idObj)
                            ? Ids.SafeValue(idObj, 0L)
                            : 0L;
                    if (tid <= 0)
                    {
                        skipped++;
                        continue;
                    }
                    var targetElem = doc.GetElement(Ids.Create(tid));
                    if (targetElem == null)
                    {
                        skipped++;
                        continue;
                    }

                    bool applied = false;
                    // proposed_parameters may be a string-to-string or a string-to-object
                    // dictionary. Each entry is written only to a writable String parameter found
                    // by name through LookupParameter; any other parameter is passed over
                    // silently.
                    if (
                        p.TryGetValue("proposed_parameters", out var prmsObj)
                        && prmsObj is IDictionary<string, string> prmsStr
                    )
                        foreach (var kv in prmsStr)
                        {
                            var prm = targetElem.LookupParameter(kv.Key);
                            if (
                                prm != null
                                && !prm.IsReadOnly
                                && prm.StorageType == StorageType.String
                            )
                                try
                                {
                                    // A Set call that throws is ignored. The parameter count rises
                                    // whenever Set returns without throwing, whatever it returns.
                                    prm.Set(TurkishText.ToUnicode(kv.Value, true));
                                    updatedParams++;
                                    applied = true;
                                }
                                catch { }
                        }
                    else if (
                        p.TryGetValue("proposed_parameters", out var prmsObj2)
                        && prmsObj2 is IDictionary<string, object> prmsObj2d
                    )
                        foreach (var kv in prmsObj2d)
                        {
                            var prm = targetElem.LookupParameter(kv.Key);
                            if (
                                prm != null
                                && !prm.IsReadOnly
                                && prm.StorageType == StorageType.String
                            )
                                try
                                {
                                    prm.Set(
                                        TurkishText.ToUnicode(
                                            kv.Value ?? string.Empty,
                                            true
                                        )
                                    );
                                    updatedParams++;
                                    applied = true;
                                }
                                catch { }
                        }

                    // A proposal counts as an updated room when at least one of its parameters was
                    // written, and as skipped otherwise.
                    if (applied)
                        updatedRooms++;
                    else
                        skipped++;
                }
            }
        );

        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["updated_rooms"] = updatedRooms,
            ["updated_parameters"] = updatedParams,
            ["skipped"] = skipped,
        };
    }

    /// <summary>
    /// Turns a plan, a finish matrix, room anomalies and a wall audit into KPI cards and table
    /// sections. It builds the HTML through HtmlReportBuilder, saves or opens it through
    /// SaveAndOpenHtmlReport, and returns the HTML, the path and three counts. All inputs are
    /// optional. Unlike ApplyRoomParameterSyncPlan, it shows every proposal whatever its
    /// confidence.
    /// </summary>
    public static Dictionary<string, object> RenderRoomSyncHtmlReport(
        IDictionary<string, object> planReport,
        IList<Dictionary<string, object>> finishMatrix = null,
        IList<Dictionary<string, object>> anomalies = null,
        IDictionary<string, object> wallAudit = null,
        string outputPath = null,
        bool openBrowser = false,
        object classicWin = null,
        Document doc = null,
        Autodesk.Revit.UI.UIDocument uidoc = null,
        object customHandler = null
    )
    {
        var proposals = new List<IDictionary<string, object>>();
        if (planReport != null && planReport.TryGetValue("proposals", out var propsObj))
            if (propsObj is System.Collections.IEnumerable enPropsObj)
                foreach (var p in enPropsObj)
                    if (p is IDictionary<string, object> pd)
                        proposals.Add(pd);

        var matrix = finishMatrix ?? new List<Dictionary<string, object>>();
        var anom = anomalies ?? new List<Dictionary<string, object>>();
        var auditIssues = new List<Dictionary<string, object>>();
        // Audit findings that are already Dictionary instances are used as they are, other
        // IDictionary findings are copied into an ordinal dictionary, and anything else is
        // dropped.
        if (wallAudit != null && wallAudit.TryGetValue("findings", out var audObj))
            if (audObj is System.Collections.IEnumerable enAud)
                foreach (var a in enAud)
                    if (a is Dictionary<string, object> ad)
                        auditIssues.Add(ad);
                    else if (a is IDictionary<string, object> ai)
                        auditIssues.Add(new Dictionary<string, object>(ai, StringComparer.Ordinal));

        // The average reads confidence_pct on a 0–100 scale, shown with a percent sign, while the
        // high-confidence count compares confidence_score with 0.80. A proposal missing the key
        // counts as 0 in either. Example: percentages 90 and 60 average 75.0, which just reaches
        // the good tone threshold of 75.
        double avgConf =
            proposals.Count > 0
                ? proposals.Average(p =>
                    p.TryGetValue("confidence_pct", out var v) && v != null
                        ? Convert.ToDouble(v, CultureInfo.InvariantCulture)
                        : 0.0
                )
                : 0.0;
        int highConf = proposals.Count(p =>
            p.TryGetValue("confidence_score", out var cs)
            && cs != null
            && Convert.ToDouble(cs, CultureInfo.InvariantCulture) >= 0.80
        );
        // Missing or null total_rooms and archetype_count show as 0.
        int rTotal =
            planReport != null
            && planReport.TryGetValue("total_rooms", out var rt)
            && rt != null
                ? Convert.ToInt32(rt, CultureInfo.InvariantCulture)
                : 0;
        int aCount =
            planReport != null
            && planReport.TryGetValue("archetype_count", out var ac)
            && ac != null
                ? Convert.ToInt32(ac, CultureInfo.InvariantCulture)
                : 0;

        // The fourth card adds room anomalies to audit findings and is good only when both lists
        // are empty.
        var kpis = new List<ExecutiveKpi>
        {
            new ExecutiveKpi
            {
                Label = "Taranan Oda",
                Value = rTotal.ToString(CultureInfo.InvariantCulture),
                Sub = $"Arketip Kaynak: {aCount}",
                Tone = "info",
            },
            new ExecutiveKpi
            {
                Label = "Senkronizasyon Önerisi",
                Value = proposals.Count.ToString(CultureInfo.InvariantCulture),
                Sub = $"Yüksek Güven (>=80%): {highConf}",
                Tone = proposals.Count > 0 ? "good" : "info",
            },
            new ExecutiveKpi
            {
                Label = "Ortalama Güven Skoru",
                Value = $"{avgConf:F1}%",
                Sub = "İsim + Departman + Alan Benzerliği",
                Tone = avgConf >= 75.0 ? "good" : "warn",
            },
            new ExecutiveKpi
            {
                Label = "Veri / Duvar Anomalisi",
                Value = (anom.Count + auditIssues.Count).ToString(CultureInfo.InvariantCulture),
                Sub = $"Oda: {anom.Count} | Yangın/Akustik: {auditIssues.Count}",
                Tone = (anom.Count + auditIssues.Count) == 0 ? "good" : "warn",
            },
        };

        // Each proposal becomes one flat row whose keys match the section 1 column keys. Missing
        // target or source fields become empty strings; a target number "101" with name "Office"
        // shows as "101 — Office".
        var enriched = new List<Dictionary<string, object>>();
        foreach (var p in proposals)
        {
            var prmsStr = p.TryGetValue("proposed_parameters", out var pObj) ? pObj as IDictionary<string, string> : null;
            var prmsObj = p.TryGetValue("proposed_parameters", out var ppObj) ? ppObj as IDictionary<string, object> : null;

            // Prefers a non-empty value from a string dictionary as it is. Next it takes a
            // non-null object value converted through TurkishText.ToUnicode and trimmed. It shows
            // "-" when neither gives text.
            string GetPrm(string key)
            {
                if (prmsStr != null && prmsStr.TryGetValue(key, out var vStr) && !string.IsNullOrEmpty(vStr))
                    return vStr;
                if (prmsObj != null && prmsObj.TryGetValue(key, out var vObj) && vObj != null)
                {
                    var convertedVal = TurkishText.ToUnicode(vObj, true).Trim();
                    if (!string.IsNullOrEmpty(convertedVal)) return convertedVal;
                }
                return "-";
            }

            var tId = p.TryGetValue("target_id", out var tIdObj) ? TurkishText.ToUnicode(tIdObj, true) : string.Empty;
            var tNum = p.TryGetValue("target_number", out var tNumObj) ? TurkishText.ToUnicode(tNumObj, true) : string.Empty;
            var tName = p.TryGetValue("target_name", out var tNameObj) ? TurkishText.ToUnicode(tNameObj, true) : string.Empty;
            var sNum = p.TryGetValue("source_number", out var sNumObj) ? TurkishText.ToUnicode(sNumObj, true) : string.Empty;
            var sName = p.TryGetValue("source_name", out var sNameObj) ? TurkishText.ToUnicode(sNameObj, true) : string.Empty;
            var confPct = p.TryGetValue("confidence_pct", out var cObj) && cObj != null ? Convert.ToDouble(cObj, CultureInfo.InvariantCulture) : 0.0;

            enriched.Add(
                new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["element_id"] = tId,
                    ["target"] = $"{tNum} — {tName}",
                    ["source"] = $"{sNum} — {sName}",
                    ["confidence"] = $"{confPct:F1}%",
                    ["Floor Finish"] = GetPrm("Floor Finish"),
                    ["Wall Finish"] = GetPrm("Wall Finish"),
                    ["Base Finish"] = GetPrm("Base Finish"),
                    ["Ceiling Finish"] = GetPrm("Ceiling Finish"),
                }
            );
        }

        // Sections 1 and 2 are always present even when empty. Each column Key names the row
        // dictionary key it displays, so finish matrix rows are read through these keys.
        var sections = new List<ExecutiveReportSection>
        {
            new ExecutiveReportSection
            {
                Title = "1. Oda Parametre Senkronizasyon Önerileri (Archetype Matching)",
                Subtitle =
                    "Benzerlik algoritması ile eşleşen kaynak odalardan hedef odalara aktarılması önerilen kaplama parametreleri.",
                Columns = new List<ExecutiveReportColumn>
                {
                    new ExecutiveReportColumn
                    {
                        Key = "element_id",
                        Label = "Hedef ID",
                        Mono = true,
                    },
                    new ExecutiveReportColumn { Key = "target", Label = "Hedef Oda" },
                    new ExecutiveReportColumn { Key = "source", Label = "Eşleşen Arketip Oda" },
                    new ExecutiveReportColumn
                    {
                        Key = "confidence",
                        Label = "Güven Skoru",
                        Mono = true,
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "Floor Finish",
                        Label = "Döşeme Kaplaması",
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "Wall Finish",
                        Label = "Duvar Kaplaması",
                    },
                    new ExecutiveReportColumn { Key = "Base Finish", Label = "Süpürgelik" },
                    new ExecutiveReportColumn
                    {
                        Key = "Ceiling Finish",
                        Label = "Tavan Kaplaması",
                    },
                },
                Rows = enriched,
            },
            new ExecutiveReportSection
            {
                Title = "2. Departman & Fonksiyon Bazlı Kaplama Şablon Matrisi",
                Subtitle =
                    "Projedeki departman ve mekan tiplerine göre otomatik çıkarılan standart kaplama şablonu.",
                Columns = new List<ExecutiveReportColumn>
                {
                    new ExecutiveReportColumn
                    {
                        Key = "department",
                        Label = "Departman",
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "program_bucket",
                        Label = "Program Sınıfı",
                        Mono = true,
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "room_count",
                        Label = "Oda Adedi",
                        Mono = true,
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "total_area_sqm",
                        Label = "Toplam Alan (m²)",
                        Mono = true,
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "Floor Finish",
                        Label = "Standart Döşeme",
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "Wall Finish",
                        Label = "Standart Duvar",
                    },
                    new ExecutiveReportColumn
                    {
                        Key = "Ceiling Finish",
                        Label = "Standart Tavan",
                    },
                },
                Rows = matrix,
            },
        };

        // The anomaly and audit sections are added only when they have rows, and their titles keep
        // the numbers 3 and 4 even when section 3 is left out.
        if (anom.Count > 0)
            sections.Add(
                new ExecutiveReportSection
                {
                    Title = "3. Oda Veri & Geometri Anomalileri",
                    Subtitle =
                        "Eksik departman, boş kaplama verisi, mikro alan veya ince-uzun geometri tespit edilen odalar.",
                    Columns = new List<ExecutiveReportColumn>
                    {
                        new ExecutiveReportColumn
                        {
                            Key = "room_id",
                            Label = "Oda ID",
                            Mono = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "room_number",
                            Label = "Oda No",
                            Mono = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "room_name",
                            Label = "Oda Adı",
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "department",
                            Label = "Departman",
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "area_sqm",
                            Label = "Alan (m²)",
                            Mono = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "severity",
                            Label = "Seviye",
                            Badge = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "anomaly_codes",
                            Label = "Bulgular",
                        },
                    },
                    Rows = anom,
                }
            );

        if (auditIssues.Count > 0)
            sections.Add(
                new ExecutiveReportSection
                {
                    Title = "4. Duvar — Kapı/Pencere Yangın & Akustik Tutarlılık Denetimi",
                    Subtitle =
                        "Yangın veya akustik dayanımlı duvarlar üzerindeki uyumsuz kapı ve pencere elemanları.",
                    Columns = new List<ExecutiveReportColumn>
                    {
                        new ExecutiveReportColumn
                        {
                            Key = "opening_id",
                            Label = "Eleman ID",
                            Mono = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "opening_category",
                            Label = "Kategori",
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "opening_mark",
                            Label = "Mark",
                            Mono = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "host_wall_id",
                            Label = "Duvar ID",
                            Mono = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "wall_fire_rating",
                            Label = "Duvar Yangın",
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "opening_fire_rating",
                            Label = "Kapı/Pencere Yangın",
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "status",
                            Label = "Durum",
                            Badge = true,
                        },
                        new ExecutiveReportColumn
                        {
                            Key = "issues",
                            Label = "Uyumsuzluk Detayı",
                        },
                    },
                    Rows = auditIssues,
                }
            );

        var html = HtmlReportBuilder.BuildExecutiveHtmlReport(
            "Veltavex — Mekansal Oda & Kaplama Parametre Senkronizasyon Raporu",
            "Arketip oda eşleştirme motoru, departman kaplama matrisi ve yangın/akustik tutarlılık denetimi.",
            kpis,
            sections,
            "SPATIAL SYNC ADVISOR"
        );
        // outputPath, openBrowser and the window, document and handler objects pass unchanged to
        // SaveAndOpenHtmlReport, and its return value is reported as output_path.
        var outPath = HtmlReportBuilder.SaveAndOpenHtmlReport(
            html,
            "room_parameter_sync_report",
            outputPath,
            openBrowser,
            null,
            classicWin,
            doc,
            uidoc,
            customHandler
        );
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["html"] = html,
            ["output_path"] = outPath,
            ["proposal_count"] = proposals.Count,
            ["anomaly_count"] = anom.Count,
            ["wall_audit_issue_count"] = auditIssues.Count,
        };
    }

    /// <summary>
    /// Runs the whole analysis in order. Rooms, then walls and openings, are each copied from the
    /// override sequences or collected from the document. RoomParameterSynchronizerRules then
    /// builds the plan, finish matrix, anomalies and wall audit, and the HTML report is rendered
    /// last. Cancellation is checked before and between stages. Progress runs 0–40 for rooms and
    /// 40–80 for walls and openings, then reports 90 before the report.
    /// </summary>
    public static Dictionary<string, object> RunFullRoomSyncIntelligencePass(
        Document doc = null,
        IEnumerable<IDictionary<string, object>> roomsOverride = null,
        IEnumerable<IDictionary<string, object>> wallsOverride = null,
        IEnumerable<IDictionary<string, object>> openingsOverride = null,
        double minConfidence = 0.65,
        bool openReport = false,
        string outputPath = null,
        object classicWin = null,
        Autodesk.Revit.UI.UIDocument uidoc = null,
        object customHandler = null,
        Func<bool> isCancelled = null,
        Action<int, int, string> progress = null
    )
    {
        if (isCancelled != null && isCancelled())
            throw new OperationCanceledException("Room sync intelligence pass cancelled.");
        // Override rows are copied into new top-level ordinal dictionaries. Collection progress is
        // scaled into 0–40: room 30 of 60 reports 20.
        var rooms = roomsOverride != null
            ? roomsOverride.Select(r => new Dictionary<string, object>(r, StringComparer.Ordinal)).ToList()
            : CollectRoomsSnapshotFromRevit(doc, null, isCancelled, (c, t, _) => progress?.Invoke(Math.Min(40, (int)((double)c * 40 / Math.Max(1, t))), 100, null));

        if (isCancelled != null && isCancelled())
            throw new OperationCanceledException("Room sync intelligence pass cancelled.");

        List<Dictionary<string, object>> wallsList;
        List<Dictionary<string, object>> openingsList;
        // Overrides are used only when both walls and openings are given; if either is null, both
        // are collected from the document. The wall scan's 50/100 and 100/100 reports become 60
        // and 80.
        if (wallsOverride != null && openingsOverride != null)
        {
            wallsList = wallsOverride.Select(w => new Dictionary<string, object>(w, StringComparer.Ordinal)).ToList();
            openingsList = openingsOverride.Select(o => new Dictionary<string, object>(o, StringComparer.Ordinal)).ToList();
        }
        else
        {
            var scanRes = CollectWallsAndHostedOpeningsFromRevit(doc, isCancelled, (c, t, _) => progress?.Invoke(40 + Math.Min(40, (int)((double)c * 40 / Math.Max(1, t))), 100, null));
            wallsList = scanRes.Walls;
            openingsList = scanRes.Openings;
        }

        if (isCancelled != null && isCancelled())
            throw new OperationCanceledException("Room sync intelligence pass cancelled.");

        var plan = RoomParameterSynchronizerRules.AdaptPlanForDisplay(RoomParameterSynchronizerRules.ProposeRoomParameterSyncPlan(rooms, minConfidence));
        // The matrix is taken from the "matrix" entry by a direct cast, so that entry must be a
        // List of dictionaries or the pass throws.
        var finishMatrix = (List<Dictionary<string, object>>)RoomParameterSynchronizerRules.BuildDepartmentFinishMatrixTemplate(rooms)["matrix"];
        var anomalies = RoomParameterSynchronizerRules.DetectRoomDepartmentAndFinishAnomalies(rooms, 1.5, 6.0);
        var wallAudit = RoomParameterSynchronizerRules.AuditHostToHostedFireAndAcousticConsistency(wallsList, openingsList);

        progress?.Invoke(90, 100, null);

        var report = RenderRoomSyncHtmlReport(plan, finishMatrix, anomalies, wallAudit, outputPath, openReport, classicWin, doc, uidoc, customHandler);

        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["plan"] = plan,
            ["finish_matrix"] = finishMatrix,
            ["anomalies"] = anomalies,
            ["wall_audit"] = wallAudit,
            ["report"] = report,
        };
    }

    /// <summary>
    /// Switches the UI to a 3D view and returns whether that worked, along with the view name. A
    /// non-template 3D active view is kept. Otherwise the first non-template 3D view named "{3D}",
    /// ignoring case, is chosen, and failing that the first non-template 3D view met in the scan.
    /// No candidate, or an exception while setting ActiveView, returns false and an empty name.
    /// </summary>
    public static (bool ok, string viewName) Open3DView(Autodesk.Revit.UI.UIDocument uidoc, Document doc)
    {
        if (uidoc == null || doc == null || !doc.IsValidObject)
            return (false, string.Empty);
        var target = uidoc.ActiveView as View3D;
        if (target is null || target.IsTemplate)
        {
            target = null;
            using var viewCollector = new FilteredElementCollector(doc).OfClass(typeof(View3D));
            View3D firstWalkthrough = null;
            foreach (var e in viewCollector)
            {
                if (e is not View3D v || v.IsTemplate)
                    continue;
                if (string.Equals(v.Name, "{3D}", StringComparison.OrdinalIgnoreCase))
                {
                    target = v;
                    break;
                }
                // Only the first non-template 3D view met is kept as the fallback; later ones do
                // not replace it.
                firstWalkthrough ??= v;
            }
            target ??= firstWalkthrough;
        }
        if (target is null)
            return (false, string.Empty);
        try
        {
            uidoc.ActiveView = target;
            return (true, TurkishText.ToUnicode(target.Name ?? "{3D}", true));
        }
        catch
        {
            return (false, string.Empty);
        }
    }
}
