// Stand-in for Revit's API (Autodesk.Revit.DB.Transaction, SubTransaction, TransactionGroup, TransactionStatus): start/commit/roll back over the document's undo log.
namespace Autodesk.Revit.DB;

public enum TransactionStatus
{
    Uninitialized = 0,
    Started = 1,
    RolledBack = 2,
    Committed = 3,
    Pending = 4,
    Error = 5,
    Proceed = 6,
}

public class Transaction : APIObject
{
    private readonly Document document;
    private FailureHandlingOptions failureHandlingOptions = new();
    private int mark;
    private TransactionStatus status = TransactionStatus.Uninitialized;

    public Transaction(Document document) : this(document, string.Empty) { }
    public Transaction(Document document, string name) { this.document = document; Name = name; }

    public string Name { get; private set; }

    public TransactionStatus Start(string name) { Name = name; return Start(); }

    public TransactionStatus Start()
    {
        if (status == TransactionStatus.Started || document.ActiveTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in the document.");
        if (string.IsNullOrEmpty(Name))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
        mark = document.UndoMark;
        document.ActiveTransaction = this;
        return status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => Commit(failureHandlingOptions);

    public TransactionStatus Commit(FailureHandlingOptions options)
    {
        RequireStarted();
        var accessor = new FailuresAccessor(document, this);
        FailureProcessingResult result = options.FailuresPreprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
        if (result == FailureProcessingResult.ProceedWithRollBack || document.PendingFailures.Any(f => f.GetSeverity() >= FailureSeverity.Error))
            return RollBack();
        document.Warnings.AddRange(document.PendingFailures);
        document.PendingFailures.Clear();
        document.ActiveTransaction = null;
        document.ForgetUndoIfClosed();
        status = TransactionStatus.Committed;
        document.RaiseChanged();
        return status;
    }

    public TransactionStatus RollBack() => RollBack(failureHandlingOptions);

    public TransactionStatus RollBack(FailureHandlingOptions options)
    {
        RequireStarted();
        document.RollBackTo(mark);
        document.PendingFailures.Clear();
        document.ClearChanges();
        document.ActiveTransaction = null;
        document.ForgetUndoIfClosed();
        return status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => status;
    public bool HasStarted() => status == TransactionStatus.Started;
    public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
    public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureHandlingOptions = options;

    private void RequireStarted()
    {
        if (status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
    }

    public override void Dispose()
    {
        if (status == TransactionStatus.Started) RollBack();
    }
}

public class SubTransaction : APIObject
{
    private readonly Document document;
    private int mark;
    private TransactionStatus status = TransactionStatus.Uninitialized;

    public SubTransaction(Document document) { this.document = document; }

    /// <summary>
    /// A second Start is not refused here; Revit throws on an already started sub-transaction.
    /// </summary>
    public TransactionStatus Start()
    {
        if (document.ActiveTransaction is null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        mark = document.UndoMark;
        return status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        return status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        document.RollBackTo(mark);
        return status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => status;
    public bool HasStarted() => status == TransactionStatus.Started;

    public override void Dispose()
    {
        if (status == TransactionStatus.Started) RollBack();
    }
}

public class TransactionGroup : APIObject
{
    private readonly Document document;
    private int mark;
    private TransactionStatus status = TransactionStatus.Uninitialized;

    public TransactionGroup(Document document) : this(document, string.Empty) { }
    public TransactionGroup(Document document, string name) { this.document = document; Name = name; }

    public string Name { get; private set; }

    public TransactionStatus Start(string name) { Name = name; return Start(); }

    public TransactionStatus Start()
    {
        if (document.ActiveTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start inside an open transaction.");
        mark = document.UndoMark;
        document.OpenGroups++;
        return status = TransactionStatus.Started;
    }

    public TransactionStatus Assimilate() => Close(TransactionStatus.Committed);

    public TransactionStatus RollBack()
    {
        if (status == TransactionStatus.Started && document.ActiveTransaction is null) document.RollBackTo(mark);
        return Close(TransactionStatus.RolledBack);
    }

    private TransactionStatus Close(TransactionStatus result)
    {
        if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
        if (document.ActiveTransaction is not null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is still open in the group.");
        document.OpenGroups--;
        document.ForgetUndoIfClosed();
        return status = result;
    }

    public TransactionStatus GetStatus() => status;

    public override void Dispose()
    {
        if (status == TransactionStatus.Started && document.ActiveTransaction is null) RollBack();
    }
}
