// Stands in for the host's API (Transaction, SubTransaction) with real undo through the model's journal.
namespace Autodesk.Revit.DB;

/// <summary>
/// Only four statuses exist here, unlike the host, whose enum also has Pending, Error and Proceed.
/// </summary>
public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

public abstract partial class TransactionScopeBase : IDisposable
{
    private protected readonly Document Doc;
    private protected int JournalStart;
    private protected TransactionStatus Status = TransactionStatus.Uninitialized;

    private protected TransactionScopeBase(Document document) { Doc = document; }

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

    /// <summary>
    /// No failure processing runs here. In the host, unresolved failures can roll the transaction
    /// back, and Commit then returns RolledBack.
    /// </summary>
    public TransactionStatus Commit()
    {
        var pending = Doc.Journal.Skip(JournalStart).ToList();
        Close(true);
        Doc.RaiseChanged(pending);
        return Status;
    }

    public TransactionStatus RollBack()
    {
        Close(false);
        return Status;
    }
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
