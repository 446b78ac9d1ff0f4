// Stand-in for Revit's API (Autodesk.Revit.DB failure handling: FailureHandlingOptions, IFailuresPreprocessor, FailuresAccessor, FailureMessage, FailureMessageAccessor, FailureDefinitionId, BuiltInFailures): the document's warnings and the preprocessor hook called on commit.
namespace Autodesk.Revit.DB;

public enum FailureSeverity
{
    None = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// This stub has only these two results; Revit also offers ProceedWithCommit and WaitForUserInput.
/// </summary>
public enum FailureProcessingResult
{
    Continue = 0,
    ProceedWithRollBack = 1,
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailureHandlingOptions : APIObject
{
    internal IFailuresPreprocessor? FailuresPreprocessor { get; private set; }

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { FailuresPreprocessor = preprocessor; return this; }
    /// <summary>
    /// These three setters ignore their flag and return the options unchanged in this stub, unlike
    /// Revit, where each setting is kept and applied when the transaction's failures are processed.
    /// </summary>
    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
    public FailureHandlingOptions SetForcedModalHandling(bool forcedModal) => this;
    public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) => this;
}

public class FailureDefinitionId : APIObject
{
    public FailureDefinitionId(Guid guid) { Guid = guid; }

    public Guid Guid { get; }
    public override bool Equals(object? obj) => obj is FailureDefinitionId other && other.Guid == Guid;
    public override int GetHashCode() => Guid.GetHashCode();
}

public static class BuiltInFailures
{
    public static class GroupFailures
    {
        public static FailureDefinitionId MembersExcluded { get; } = new(new Guid("0d8e4b5e-7f3c-4c59-9c1a-2a0f7a1d2c01"));
        public static FailureDefinitionId MembersExcludedWarn { get; } = new(new Guid("0d8e4b5e-7f3c-4c59-9c1a-2a0f7a1d2c02"));
    }
}

// A warning of the document (Document.GetWarnings) or of a transaction being committed.
public class FailureMessage : APIObject
{
    public FailureMessage(FailureDefinitionId id, string description, FailureSeverity severity, IEnumerable<ElementId>? failingElements = null, IEnumerable<ElementId>? additionalElements = null)
    {
        DefinitionId = id;
        Description = description;
        Severity = severity;
        FailingElements = (failingElements ?? Array.Empty<ElementId>()).ToList();
        AdditionalElements = (additionalElements ?? Array.Empty<ElementId>()).ToList();
    }

    internal FailureDefinitionId DefinitionId { get; }
    internal string Description { get; }
    internal FailureSeverity Severity { get; }
    internal List<ElementId> FailingElements { get; }
    internal List<ElementId> AdditionalElements { get; }

    public string GetDescriptionText() => Description;
    public FailureSeverity GetSeverity() => Severity;
    public FailureDefinitionId GetFailureDefinitionId() => DefinitionId;
    public ICollection<ElementId> GetFailingElements() => FailingElements.ToList();
    public ICollection<ElementId> GetAdditionalElements() => AdditionalElements.ToList();
}

public class FailureMessageAccessor : FailureMessage
{
    internal FailureMessageAccessor(FailureMessage message)
        : base(message.DefinitionId, message.Description, message.Severity, message.FailingElements, message.AdditionalElements) { Message = message; }

    internal FailureMessage Message { get; }
}

public class FailuresAccessor : APIObject
{
    private readonly Document document;
    private readonly Transaction transaction;

    internal FailuresAccessor(Document document, Transaction transaction)
    {
        this.document = document;
        this.transaction = transaction;
    }

    public IList<FailureMessageAccessor> GetFailureMessages() => document.PendingFailures.Select(f => new FailureMessageAccessor(f)).ToList();
    public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => GetFailureMessages().Where(f => f.GetSeverity() == severity).ToList();
    public void DeleteAllWarnings() => document.PendingFailures.RemoveAll(f => f.GetSeverity() == FailureSeverity.Warning);
}
