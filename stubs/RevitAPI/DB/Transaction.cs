// Stands in for the host's API (Transaction, SubTransaction, TransactionGroup) with real undo through the model's journal.
namespace Autodesk.Revit.DB;

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

public abstract partial class TransactionScopeBase : IDisposable
{
    private protected readonly Document Doc;
    private protected int JournalStart;
    private protected TransactionStatus Status = TransactionStatus.Uninitialized;

    private protected TransactionScopeBase(Document document) { Doc = document; }

    public bool IsValidObject => Doc.IsValidObject;
    public TransactionStatus GetStatus() => Status;
    public bool HasStarted() => Status == TransactionStatus.Started;
    public bool HasEnded() => Status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    private protected void Open()
    {
        if (Status == TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The scope has already been started.");
        JournalStart = Doc.Journal.Count;
        Doc.OpenScopes.Add(this);
        Status = TransactionStatus.Started;
    }

    private protected void Close(bool commit)
    {
        if (Status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The scope has not been started.");
        if (Doc.OpenScopes.LastOrDefault() != this)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A nested scope is still open.");
        if (!commit)
            Doc.Undo(JournalStart);
        Doc.OpenScopes.RemoveAt(Doc.OpenScopes.Count - 1);
        // Outside any open scope the journal is no longer needed for undo.
        if (Doc.OpenScopes.Count == 0)
            Doc.Journal.Clear();
        Status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
    }

    public virtual void Dispose()
    {
        if (Status == TransactionStatus.Started && Doc.OpenScopes.LastOrDefault() == this)
            Close(false);
    }
}

public partial class Transaction : TransactionScopeBase
{
    private FailureHandlingOptions _failureOptions = new();

    public Transaction(Document document) : base(document) { }
    public Transaction(Document document, string name) : base(document) { Name = name; }

    public string Name { get; private set; } = "";

    public TransactionStatus Start()
    {
        if (string.IsNullOrEmpty(Name))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
        if (Doc.IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
        Open();
        return Status;
    }

    public TransactionStatus Start(string name)
    {
        Name = name;
        return Start();
    }

    public TransactionStatus Commit()
    {
        var pending = Doc.Journal.Skip(JournalStart).ToList();
        Close(true);
        Doc.RaiseChanged(pending, Name);
        return Status;
    }

    public TransactionStatus Commit(FailureHandlingOptions options) { _failureOptions = options; return Commit(); }

    public TransactionStatus RollBack()
    {
        Close(false);
        return Status;
    }

    public TransactionStatus RollBack(FailureHandlingOptions options) => RollBack();

    public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;
    public void SetName(string name) => Name = name;
}

public partial class SubTransaction : TransactionScopeBase
{
    public SubTransaction(Document document) : base(document) { }

    public TransactionStatus Start()
    {
        if (!Doc.IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
        Open();
        return Status;
    }

    public TransactionStatus Commit() { Close(true); return Status; }
    public TransactionStatus RollBack() { Close(false); return Status; }
}

public partial class TransactionGroup : TransactionScopeBase
{
    public TransactionGroup(Document document) : base(document) { }
    public TransactionGroup(Document document, string name) : base(document) { Name = name; }

    public string Name { get; private set; } = "";

    public TransactionStatus Start()
    {
        if (Doc.IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start inside an open transaction.");
        Open();
        return Status;
    }

    public TransactionStatus Start(string name) { Name = name; return Start(); }
    public TransactionStatus Commit() { Close(true); return Status; }
    public TransactionStatus Assimilate() { Close(true); return Status; }
    public TransactionStatus RollBack() { Close(false); return Status; }
}

public partial class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor;
    internal bool ClearAfterRollback;
    internal bool DelayedMiniWarnings;

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
    public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) { DelayedMiniWarnings = delayedMiniWarnings; return this; }
    public FailureHandlingOptions SetForcedModalHandling(bool forcedModalHandling) => this;
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

public partial class FailuresAccessor
{
    internal FailuresAccessor(Document document) { Document = document; }
    public Document Document { get; }
    public IList<FailureMessageAccessor> GetFailureMessages() => [];
}

public partial class FailureMessageAccessor
{
    public string GetDescriptionText() => "";
    public FailureSeverity GetSeverity() => FailureSeverity.Warning;
}

public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
