/*
 * Wraps Revit Transaction, TransactionGroup and SubTransaction calls so that each start, commit,
 * assimilation and rollback is checked against the status it should return, and throws
 * InvalidOperationException when it does not. ExecuteChecked runs one function in a single
 * transaction. AtomicOperation runs a function inside a group, then assimilates the group or rolls
 * it back according to a retain predicate applied to the function's result; the group helpers and
 * AtomicDimensions are built on it. Rollback failures are gathered by CleanupActions and written
 * into the primary exception's Data under the shared keys. ModelChangesMayBeRetained,
 * TransactionErrorState, DimensionErrorResult and the message builders read those keys back to
 * report whether model changes may remain.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Exc = System.Exception;

namespace Veltavex.Shared.Revit;

public static partial class Transactions
{
    /// <summary>
    /// These key names are used both in Exception.Data and in result dictionaries, so writers and
    /// readers must agree on the exact strings.
    /// </summary>
    public const string KeyCleanupErrors = "cleanup_errors";
    public const string KeyCleanupActions = "cleanup_actions";
    public const string KeyModelChangesMayBeRetained = "model_changes_may_be_retained";

    /// <summary>True when an exception or rollback status may have left model changes.</summary>
    public static bool ModelChangesMayBeRetained(object? source)
    {
        // Cases are tested in order, so a status dictionary and the two specific error types are
        // matched before the general exception case reads Data. A CompletedOperationError always
        // counts as retained because its work was already committed.
        switch (source)
        {
            case IDictionary<string, object?> status:
                // A missing key and a value PyText.Truthy rejects both give false.
                return status.TryGetValue(KeyModelChangesMayBeRetained, out object? retained) && PyText.Truthy(retained);
            case TransactionCleanupError cleanup:
                return cleanup.ModelChangesMayBeRetained;
            case CompletedOperationError:
                return true;
            case Exc ex:
                return ex.Data.Contains(KeyModelChangesMayBeRetained) && PyText.Truthy(ex.Data[KeyModelChangesMayBeRetained]);
            default:
                return false;
        }
    }

    /// <summary>
    /// Yields nothing when the Data entry is absent or not enumerable, so callers can append to it
    /// without null checks.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<object> CleanupErrorsOf(Exc ex)
        => ex.Data[KeyCleanupErrors] is System.Collections.IEnumerable errors
            ? errors.Cast<object>()
            : System.Linq.Enumerable.Empty<object>();

    /// <summary>
    /// Null entries become empty strings so the action list stays a plain sequence of names.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> CleanupActionsOf(Exc ex)
        => ex.Data[KeyCleanupActions] is System.Collections.IEnumerable actions
            ? actions.Cast<object>().Select(o => o?.ToString() ?? string.Empty)
            : System.Linq.Enumerable.Empty<string>();

    /// <summary>Normalize would-retain state for operations whose helper returns a result dictionary.</summary>
    public static System.Collections.Generic.Dictionary<string, object?> TransactionErrorState(Exc error)
    {
        // The three confirmation flags are the inverse of retention: if changes may remain,
        // neither the rollback nor the retained count can be confirmed.
        var retained = ModelChangesMayBeRetained(error);
        return new System.Collections.Generic.Dictionary<string, object?>
        {
            [KeyModelChangesMayBeRetained] = retained,
            ["retained_count_known"] = !retained,
            ["rollback_confirmed"] = !retained,
            ["rolled_back"] = !retained,
            [KeyCleanupErrors] = CleanupErrorsOf(error).Select(e => e is Exc ex ? ex.Message : e?.ToString() ?? string.Empty).ToList(),
            [KeyCleanupActions] = CleanupActionsOf(error).ToList(),
        };
    }

    /// <summary>Make a batch outcome explicit after an exception rolled back the group.</summary>
    public static System.Collections.Generic.Dictionary<string, object?> DimensionErrorResult(
        Exc error,
        System.Collections.Generic.IDictionary<string, object?>? existingResult = null)
    {
        // A supplied existingResult is modified in place rather than copied.
        System.Collections.Generic.IDictionary<string, object?> result = existingResult
            ?? new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal);
        var state = TransactionErrorState(error);
        // Read before the counts are overwritten below. For example, attempted 0, successful 3 and
        // proposed 5 give attempted 5.
        long attempted = System.Math.Max(System.Math.Max(ToLongOrZero(result, "attempted_dimensions"),
                                                         ToLongOrZero(result, "successful_dimensions")),
                                         ToLongOrZero(result, "proposed_dimensions"));
        result["attempted_dimensions"] = attempted;
        // When changes may remain, the created count is unknown and is stored as null; otherwise
        // it is 0, because the group was rolled back.
        object? created = PyText.Truthy(state[KeyModelChangesMayBeRetained]) ? null : (object)0L;
        // The state values overwrite any keys of the same name already present in the result.
        foreach (var kv in state)
            result[kv.Key] = kv.Value;
        result["success"] = false;
        result["created"] = created;
        result["successful_dimensions"] = created;
        result["dimension_breakdown"] = new System.Collections.Generic.Dictionary<string, object?> { ["elements"] = created };
        result["proposed_dimensions"] = 0L;
        result["proposed_detail"] = 0L;
        result["proposed_overall"] = 0L;
        result["review_rows"] = new System.Collections.Generic.List<object?>();
        result["drawing_audit"] = null;
        result["drawing_audits"] = new System.Collections.Generic.List<object?>();
        // These defaults are set only when the key is missing, so earlier totals and skip reasons
        // are kept.
        if (!result.ContainsKey("total_elements")) result["total_elements"] = 0L;
        if (!result.ContainsKey("skipped_dimensions")) result["skipped_dimensions"] = 0L;
        if (!result.ContainsKey("skipped_reasons")) result["skipped_reasons"] = new System.Collections.Generic.List<object?>();
        // The message is appended when errors is already an IList. Any other value under errors is
        // replaced by a new one-item list.
        if (result.TryGetValue("errors", out var existing) && existing is IList errors)
            errors.Add(error.Message);
        else
            result["errors"] = new System.Collections.Generic.List<object?> { error.Message };
        // Returns the same instance when it is already a Dictionary. Otherwise the mutated input
        // is copied into a new ordinal dictionary.
        return result as System.Collections.Generic.Dictionary<string, object?>
            ?? new System.Collections.Generic.Dictionary<string, object?>(result, System.StringComparer.Ordinal);
    }

    /// <summary>
    /// A missing key, a null value or a failed conversion gives 0. For example, "12" gives 12 and
    /// "abc" gives 0.
    /// </summary>
    private static long ToLongOrZero(System.Collections.Generic.IDictionary<string, object?> d, string key)
    {
        if (!d.TryGetValue(key, out var v) || v is null) return 0;
        try { return System.Convert.ToInt64(v, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    /// <summary>Describe whether a failure could have retained changes.</summary>
    public static string FailureRetentionMessage(object? source)
        => ModelChangesMayBeRetained(source)
            ? "Changes may remain; the retained count is unknown. Review the document before retrying."
            : "No changes retained.";

    /// <summary>
    /// Render an operation failure in a shown warning, preferring a completed business
    /// result so a later cleanup/report step cannot obscure it as a retryable mutation.
    /// </summary>
    public static string OperationFailureMessage(Exc error, object? completedResult = null)
    {
        // An explicit completedResult takes precedence over the one carried by a
        // CompletedOperationError.
        object? result = completedResult ?? (object?)(error as CompletedOperationError)?.CompletedResult;
        if (result is null)
        {
            // When changes may remain, only the exception's type name is shown, followed by the
            // joined cleanup messages when there are any.
            if (ModelChangesMayBeRetained(error))
            {
                var cleanup = string.Join("; ", CleanupErrorsOf(error).Select(e => e is Exc ce ? ce.Message : e?.ToString() ?? string.Empty));
                return FailureRetentionMessage(error)
                    + " Operation error: " + error.GetType().Name + "."
                    + (cleanup.Length > 0 ? " Cleanup: " + cleanup : string.Empty);
            }
            // Without possible retention, the raw error message follows the retention text.
            return FailureRetentionMessage(error) + " " + error.Message;
        }
        string body;
        // For a dictionary result, only the principal keys that are present are listed. Any other
        // keys are left out of the message.
        if (result is System.Collections.Generic.IDictionary<string, object?> dict)
        {
            // Lead with the principal outcome keys that actually exist, in a fixed order.
            string[] principal = { "created", "updated", "changed", "removed", "unchanged", "skipped",
                                   "elements", "unset", "Walls Created", "Floors Created", "Ceilings Created",
                                   "Existing Elements", "Existing Categories", "Needs Review" };
            // Keys follow the array order, not the dictionary's. For example,
            // {"skipped":1,"created":3} renders as "created=3, skipped=1", with values formatted
            // by PyText.Str.
            body = string.Join(", ", principal.Where(dict.ContainsKey).Select(k => k + "=" + PyText.Str(dict[k])));
        }
        else
        {
            body = "completed=" + PyText.Str(result);
        }
        // If none of the principal keys are present, the body is empty and the plain "Operation
        // completed." is used.
        string detail = body.Length > 0 ? "Operation completed: reported " + body + "." : "Operation completed.";
        // The wrapped original error is preferred, so the message names the later failure rather
        // than the wrapper.
        Exc cleanupFailure = (error as CompletedOperationError)?.OriginalError ?? error;
        return detail + " Later cleanup or result reporting failed: " + cleanupFailure.Message + ". Do not repeat the operation just to dismiss this error.";
    }

    /// <summary>
    /// Run cleanup actions, throwing TransactionCleanupError if there is no primary
    /// exception, otherwise recording the failures on the primary exception.
    /// </summary>
    public static void CleanupActions(
        System.Collections.Generic.IEnumerable<(string Name, System.Action Action)> actions,
        Exc? primary = null, bool committed = false)
    {
        // Every action runs even if an earlier one throws, and failures are collected in run
        // order.
        var errors = new System.Collections.Generic.List<(string Name, Exc Error)>();
        foreach (var (name, action) in actions)
        {
            try { action(); }
            catch (Exc ex) { errors.Add((name, ex)); }
        }
        // Nothing is recorded or thrown when every action succeeded.
        if (errors.Count == 0) return;
        // With no primary exception to attach them to, the cleanup failures become the thrown
        // error themselves.
        if (primary is null)
            throw new TransactionCleanupError(errors, committed);
        try
        {
            // New failures are appended after any already recorded, so repeated cleanup on the
            // same exception accumulates entries. The combined lists are stored back as arrays.
            var retainedErrors = CleanupErrorsOf(primary).ToList();
            var retainedActions = CleanupActionsOf(primary).ToList();
            retainedErrors.AddRange(errors.Select(e => (object?)e.Error));
            retainedActions.AddRange(errors.Select(e => e.Name));
            primary.Data[KeyCleanupErrors] = retainedErrors.ToArray();
            primary.Data[KeyCleanupActions] = retainedActions.ToArray();
            // The match is ordinal and case-sensitive. A failed action named "rollback" or "group
            // rollback", as used by ExecuteChecked and AtomicOperation, marks the model as
            // possibly changed.
            if (committed || errors.Any(e => e.Name.Contains("rollback")))
                primary.Data[KeyModelChangesMayBeRetained] = true;
        }
        catch (Exc) { /* Exceptions whose Data cannot be written keep the primary error unchanged. */ }
    }

    // Checked contextual transitions.
    private static void RequireStatus(object? actual, string expected, string action)
    {
        // The status enum is compared by its name. A null status becomes "None", which never
        // matches, so it throws.
        string name = actual?.ToString() ?? "None";
        if (name != expected)
            throw new System.InvalidOperationException($"{action} returned {name}; expected {expected}");
    }

    /// <summary>Start and verify a Revit Transaction.</summary>
    public static void StartChecked(Autodesk.Revit.DB.Transaction transaction)
        => RequireStatus(transaction.Start(), "Started", "Transaction start");

    /// <summary>Start and verify a Revit TransactionGroup.</summary>
    public static void StartChecked(Autodesk.Revit.DB.TransactionGroup group)
        => RequireStatus(group.Start(), "Started", "Transaction start");

    /// <summary>Start and verify a Revit SubTransaction.</summary>
    public static void StartChecked(Autodesk.Revit.DB.SubTransaction sub)
        => RequireStatus(sub.Start(), "Started", "Transaction start");

    /// <summary>Commit and verify a Revit Transaction.</summary>
    public static void CommitChecked(Autodesk.Revit.DB.Transaction transaction,
                                     string action = "Transaction commit")
    {
        // The options are read, changed and set back on the transaction before Commit, so forced
        // modal handling applies to this commit.
        var opts = transaction.GetFailureHandlingOptions();
        opts.SetForcedModalHandling(true);
        transaction.SetFailureHandlingOptions(opts);
        // Any status other than Committed throws, with the action text in the message.
        RequireStatus(transaction.Commit(), "Committed", action);
    }

    /// <summary>Commit and verify a Revit SubTransaction.</summary>
    public static void CommitSubtransactionChecked(Autodesk.Revit.DB.SubTransaction sub,
                                                   string action = "SubTransaction commit")
        => RequireStatus(sub.Commit(), "Committed", action);

    /// <summary>Assimilate and verify a Revit TransactionGroup.</summary>
    public static void AssimilateChecked(Autodesk.Revit.DB.TransactionGroup group,
                                         string action = "Group assimilation")
        => RequireStatus(group.Assimilate(), "Committed", action);

    // A started lifecycle object is rolled back and the rollback verified.
    // Uninitialized, RolledBack and Committed need no extra API call; any other
    // status is not normalized to RolledBack.
    public static void RollbackIfStarted(Autodesk.Revit.DB.Transaction transaction)
        => RollbackIfStartedCore(transaction.GetStatus().ToString(), () => transaction.RollBack());

    /// <summary>Verify a TransactionGroup's contextual rollback state.</summary>
    public static void RollbackIfStarted(Autodesk.Revit.DB.TransactionGroup group)
        => RollbackIfStartedCore(group.GetStatus().ToString(), () => group.RollBack());

    /// <summary>Verify a SubTransaction's contextual rollback state.</summary>
    public static void RollbackIfStarted(Autodesk.Revit.DB.SubTransaction sub)
        => RollbackIfStartedCore(sub.GetStatus().ToString(), () => sub.RollBack());

    /// <summary>
    /// A Started object is rolled back and must then report RolledBack. Uninitialized, RolledBack
    /// and Committed are accepted with no call. Any other status name throws rather than being
    /// treated as rolled back.
    /// </summary>
    private static void RollbackIfStartedCore(string status, System.Func<Autodesk.Revit.DB.TransactionStatus> rollBack)
    {
        if (status == "Started")
        {
            RequireStatus(rollBack(), "RolledBack", "Transaction rollback");
            return;
        }
        if (status is not ("Uninitialized" or "RolledBack" or "Committed"))
            throw new System.InvalidOperationException("Cannot confirm rollback from transaction status " + status);
    }

    /// <summary>Conservative batch policy: retain only positive, uncancelled successes.</summary>
    public static bool DefaultAtomicRetain(object? result)
    {
        // A result that is not a string-keyed dictionary is never retained.
        if (result is not System.Collections.Generic.IDictionary<string, object?> d) return false;
        bool success = d.TryGetValue("success", out var s) && PyText.Truthy(s);
        bool cancelled = d.TryGetValue("cancelled", out var c) && PyText.Truthy(c);
        bool preview = d.TryGetValue("preview", out var p) && PyText.Truthy(p);
        // A missing or null created value counts as 0. Unlike ToLongOrZero, a value
        // Convert.ToInt64 cannot handle throws here.
        long created = d.TryGetValue("created", out var raw) && raw is not null
            ? System.Convert.ToInt64(raw, CultureInfo.InvariantCulture)
            : 0L;
        // For example, success true with created 2 is retained. The same result with created 0,
        // cancelled true or preview true is rolled back.
        return success && !cancelled && !preview && created > 0L;
    }

    /// <summary>
    /// Execute database writes inside a transaction group with a transaction per step.
    /// This is the canonical Revit write boundary for batch operations.
    /// </summary>
    public static T ExecuteInTransactionGroup<T>(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Func<T> function,
        System.Func<T, bool>? retainPredicate = null)
        => AtomicOperation(document, name, function,
                           retainPredicate ?? ((T res) => res is not System.Collections.Generic.IDictionary<string, object?> d
                               || ((!d.TryGetValue("cancelled", out var c) || !PyText.Truthy(c))
                                   && (!d.TryGetValue("preview", out var p) || !PyText.Truthy(p))
                                   && !(d.TryGetValue("success", out var s) && s is bool ok && !ok)
                                   && !(d.TryGetValue("ok", out var okValue) && okValue is bool okFlag && !okFlag))));

    /// <summary>
    /// Passing null makes the generic overload use its lenient default, which retains any
    /// non-dictionary result such as this true. The group is therefore assimilated unless the
    /// action throws.
    /// </summary>
    public static void ExecuteInTransactionGroup(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Action function)
        => ExecuteInTransactionGroup(document, name, () => { function(); return true; }, null);

    /// <summary>Compatibility name; both public spellings share this one implementation.</summary>
    public static void ExecuteGroup(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Action function)
        => ExecuteInTransactionGroup(document, name, function);

    /// <summary>Execute one checked transaction.</summary>
    public static void ExecuteChecked(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Action function,
        System.Func<bool?>? validateAfterCommit = null,
        System.Action<Autodesk.Revit.DB.Transaction>? configureTransaction = null)
        => ExecuteChecked<object?>(document, name, () => { function(); return null; },
                                   validateAfterCommit, configureTransaction);

    /// <summary>
    /// Execute one checked transaction and return the function's result. A failure before the
    /// commit is confirmed rolls the transaction back (cleanup failures are recorded on the
    /// error); a post-commit validation that returns false raises a CompletedOperationError,
    /// because the committed changes stay.
    /// </summary>
    public static T ExecuteChecked<T>(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Func<T> function,
        System.Func<bool?>? validateAfterCommit = null,
        System.Action<Autodesk.Revit.DB.Transaction>? configureTransaction = null)
    {
        // The using declaration disposes the transaction when the method exits, whatever the
        // outcome.
        using var transaction = new Autodesk.Revit.DB.Transaction(document, name);
        // Configuration runs before Start, while the transaction is still uninitialized.
        configureTransaction?.Invoke(transaction);
        // Start is outside the try, so a failed start throws without any rollback attempt.
        StartChecked(transaction);
        T result;
        try
        {
            result = function();
            // Commit is inside the try, so a commit that does not report Committed also leads to
            // the rollback below.
            CommitChecked(transaction);
        }
        catch (Exc ex)
        {
            // A rollback failure is recorded on ex rather than replacing it. The bare throw then
            // rethrows the original exception.
            CleanupActions(new (string, System.Action)[] { ("rollback", () => RollbackIfStarted(transaction)) }, ex);
            throw;
        }
        // Only an explicit false fails the validation; null and true pass. The committed result
        // travels with the error because the changes stay.
        if (validateAfterCommit != null && validateAfterCommit() == false)
            throw new CompletedOperationError(new System.InvalidOperationException(name + ": validation after commit failed."), result);
        return result;
    }

    /// <summary>
    /// The transaction-group boundary: the function runs inside a group, which is assimilated
    /// when the retain predicate (DefaultAtomicRetain when null) accepts the result and rolled
    /// back otherwise. An exception rolls the group back and propagates.
    /// </summary>
    public static T AtomicOperation<T>(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Func<T> function,
        System.Func<T, bool>? retainPredicate = null)
    {
        // The using declaration disposes the group when the method exits, after it has been
        // assimilated or rolled back.
        using var group = new Autodesk.Revit.DB.TransactionGroup(document, name);
        StartChecked(group);
        try
        {
            T result = function();
            // A null predicate falls back to DefaultAtomicRetain, which is stricter than the
            // default used by ExecuteInTransactionGroup.
            if ((retainPredicate ?? (r => DefaultAtomicRetain(r)))(result))
                AssimilateChecked(group);
            else
                RollbackIfStarted(group);
            // The result is returned whether the group was kept or rolled back, so callers must
            // read the result to know which.
            return result;
        }
        catch (Exc ex)
        {
            // The action name contains "rollback", so a failed group rollback marks the exception
            // as possibly retaining changes.
            CleanupActions(new (string, System.Action)[] { ("group rollback", () => RollbackIfStarted(group)) }, ex);
            throw;
        }
    }

    /// <summary>
    /// Named step group for the common aggregate-result operation shape.
    /// Every step has its own transaction; exception rollback is delegated to AtomicOperation.
    /// </summary>
    public static bool ExecuteGroupChecked(
        Autodesk.Revit.DB.Document document,
        string name,
        System.Collections.Generic.IEnumerable<(string Name, System.Action Func)> stepFunctions)
    {
        // Each step commits its own transaction inside the group. The returned dictionary is
        // judged by DefaultAtomicRetain: success true with created at least 1 assimilates the
        // group, and zero steps give created 0, so the group is rolled back.
        AtomicOperation<System.Collections.Generic.IDictionary<string, object?>>(document, name, () =>
        {
            int created = 0;
            foreach (var (stepName, func) in stepFunctions)
            {
                // An empty step name is labelled "step". A failing step rolls back its own
                // transaction and rethrows, and AtomicOperation then rolls back the whole group.
                ExecuteChecked(document,
                               name + ": " + (string.IsNullOrEmpty(stepName) ? "step" : stepName),
                               func);
                created += 1;
            }
            return new System.Collections.Generic.Dictionary<string, object?>
            {
                ["success"] = true,
                ["created"] = created,
            };
        }, null);
        // Always true when no exception escapes; failures reach the caller only as exceptions.
        return true;
    }

    /// <summary>Preserve historical AtomicDimensions result shape while using the new atomic boundary.</summary>
    public static System.Collections.Generic.Dictionary<string, object?> AtomicDimensions(
        Autodesk.Revit.DB.Document document,
        System.Func<System.Collections.Generic.Dictionary<string, object?>> function)
    {
        // The inner result is wrapped so DefaultAtomicRetain can judge it by its own success and
        // created keys.
        var atomic = AtomicOperation(document, "Auto Dimensions", () =>
        {
            var result = function();
            // Any truthy errors entry makes success false, so the whole group is rolled back even
            // if some dimensions were created.
            bool partial = result.TryGetValue("errors", out var errs) && PyText.Truthy(errs);
            // A missing or unconvertible successful_dimensions gives 0. The group is then rolled
            // back even without errors.
            long created = ToLongOrZero(result, "successful_dimensions");
            return new System.Collections.Generic.Dictionary<string, object?>
            {
                ["success"] = !partial,
                ["created"] = created,
                ["result"] = result,
            };
        }, null);
        // The caller's own dictionary is taken back out of the wrapper and is the object returned.
        var res = (System.Collections.Generic.Dictionary<string, object?>)atomic["result"]!;
        // Once the group is rolled back, the counts still report dimensions that no longer exist,
        // so they are rewritten below.
        if (res.TryGetValue("errors", out var e) && PyText.Truthy(e))
        {
            // A reported partial failure must not retain or expose diagnostics for
            // elements whose automatic dimensions were already rolled back.
            res["attempted_dimensions"] = System.Math.Max(ToLongOrZero(res, "attempted_dimensions"),
                                                         ToLongOrZero(res, "successful_dimensions"));
            res["success"] = false;
            res["successful_dimensions"] = 0L;
            res["created"] = 0L;
            res["dimension_breakdown"] = new System.Collections.Generic.Dictionary<string, object?> { ["elements"] = 0L };
            res["drawing_audit"] = null;
            res["drawing_audits"] = new System.Collections.Generic.List<object?>();
            res["rolled_back"] = true;
            res["rollback_confirmed"] = true;
            res["retained_count_known"] = true;
            // Rollback here went through AtomicOperation without an exception, so it counts as
            // confirmed and the model as unchanged.
            res[KeyModelChangesMayBeRetained] = false;
        }
        return res;
    }

    /// <summary>
    /// Builds a progress dictionary from raw counts, clamping bad input instead of throwing.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> SummarizeBatchTransactionProgress(
        long totalItems,
        long completedItems,
        long failedItems = 0,
        long batchSize = 50)
    {
        // Negative totals and counts are clamped to 0.
        long total = System.Math.Max(0L, totalItems);
        long completed = System.Math.Max(0L, completedItems);
        long failed = System.Math.Max(0L, failedItems);
        // A batch size of 0 becomes 50, and a negative size becomes 1.
        long size = System.Math.Max(1L, batchSize == 0 ? 50 : batchSize);
        // Processed is capped at total only when total is known. For example, total 120, completed
        // 70 and failed 10 give 80 processed.
        long processed = total > 0 ? System.Math.Min(total, completed + failed) : completed + failed;
        // With the same numbers, progress is 80/120*100 rounded to 2 places, about 66.67. A total
        // of 0 reports 100.
        double pct = total > 0 ? PyText.Round((double)processed / total * 100.0, 2) : 100.0;
        // Ceiling division: 120 items in batches of 50 give 3 batches. A total of 0 gives 0
        // batches.
        long totalBatches = total > 0 ? (total + size - 1) / size : 0;
        return new System.Collections.Generic.Dictionary<string, object?>
        {
            ["total_items"] = total,
            ["completed_items"] = completed,
            ["failed_items"] = failed,
            ["processed_items"] = processed,
            ["progress_pct"] = pct,
            ["batch_size"] = size,
            ["total_batches"] = totalBatches,
        };
    }
}

/// <summary>
/// Batch transaction checkpointer: commits and restarts the transaction every Size items.
/// </summary>
public sealed class BatchCheckpoint
{
    /// <summary>
    /// Each commit threshold is a fixed distance of Size items from the last committed count.
    /// </summary>
    public BatchCheckpoint(int size)
    {
        // A size of zero or less is rejected, because Advance would then commit on every call.
        if (size <= 0) throw new System.ArgumentException("Batch size must be positive");
        Size = size;
    }

    public int Size { get; }
    /// <summary>
    /// Starts at 0, so the first commit happens once created reaches Size.
    /// </summary>
    public int LastCommitted { get; private set; }

    /// <summary>
    /// created is the running total of items. With Size 50, a total of 49 returns false, and 50
    /// commits, restarts the transaction and moves the next threshold to 100.
    /// </summary>
    public bool Advance(Autodesk.Revit.DB.Transaction transaction, int created)
    {
        if (created - LastCommitted < Size) return false;
        // If the commit throws, LastCommitted is left unchanged and the transaction is not
        // restarted.
        Transactions.CommitChecked(transaction, "Transaction commit");
        LastCommitted = created;
        // Restarting keeps a transaction open for the items that follow. Items after the last
        // threshold are not committed here.
        Transactions.StartChecked(transaction);
        return true;
    }
}
