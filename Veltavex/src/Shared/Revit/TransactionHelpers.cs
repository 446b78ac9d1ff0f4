namespace Veltavex.Shared.Revit;

/// <summary>Raised when cleanup of a transaction (rollback, disposal and
/// similar steps) fails. Records each failed cleanup action with its error
/// and whether model changes may have been retained.</summary>
public sealed class TransactionCleanupError : Exception
{
    public TransactionCleanupError(IList<(string Action, Exception Error)> errors, bool committed = false)
        : base(BuildMessage(errors, committed))
    {
        CleanupErrors = errors.Select(e => e.Error).ToArray();
        CleanupActions = errors.Select(e => e.Action).ToArray();
        // Any action name containing "rollback" (case-sensitive) marks changes as possibly
        // retained, since the rollback may not have undone them.
        ModelChangesMayBeRetained = committed || errors.Any(e => e.Action.Contains("rollback"));
        Data["cleanup_errors"] = CleanupErrors;
        Data["cleanup_actions"] = CleanupActions;
        Data["model_changes_may_be_retained"] = ModelChangesMayBeRetained;
    }

    public IReadOnlyList<Exception> CleanupErrors { get; }
    public IReadOnlyList<string> CleanupActions { get; }
    public bool ModelChangesMayBeRetained { get; }

    private static string BuildMessage(IList<(string Action, Exception Error)> errors, bool committed)
    {
        bool rollbackFailed = committed || errors.Any(e => e.Action.Contains("rollback"));
        string prefix = committed ? "Committed changes may remain; review the document state."
            : rollbackFailed ? "Rollback was not confirmed; review the document state."
            : "The transaction ended, but API cleanup failed.";
        // Only the first failure is shown in the message; an empty list throws here while the base
        // constructor runs.
        return $"{prefix} {errors[0].Action}: {errors[0].Error.Message}";
    }
}

/// <summary>The operation itself completed but a later finalization step
/// threw. Surfaced as its own type, with the original error inside it and a
/// copy of the completed result, so a caller can tell that model changes may
/// be retained instead of treating the run as a clean failure.</summary>
public sealed class CompletedOperationError : Exception
{
    public CompletedOperationError(Exception cause, object completedResult)
        : base("Operation completed, but finalization failed: " + cause.Message, cause)
    {
        OriginalError = cause;
        // A dictionary result is copied with ordinal keys so the exception keeps its own snapshot.
        // Other result objects are stored as given.
        CompletedResult = completedResult is IDictionary<string, object?> map
            ? new Dictionary<string, object?>(map, StringComparer.Ordinal)
            : completedResult;
        // Completion means the model was already changed, so this is set unconditionally.
        Data["model_changes_may_be_retained"] = true;
    }

    public Exception OriginalError { get; }
    public object? CompletedResult { get; }

    public bool OperationCompleted => true;
    public bool ModelChangesMayBeRetained => true;
    public bool RetainedCountKnown => true;

}
