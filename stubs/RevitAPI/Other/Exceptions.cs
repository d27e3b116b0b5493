// Stands in for the host's API (Autodesk.Revit.Exceptions): the host's own exception tree.
namespace Autodesk.Revit.Exceptions;

public partial class ApplicationException : System.ApplicationException
{
    public ApplicationException() { }
    public ApplicationException(string message) : base(message) { }
}

public partial class ArgumentException : ApplicationException
{
    public ArgumentException() { }
    public ArgumentException(string message) : base(message) { }
}

public partial class ArgumentNullException : ArgumentException
{
    public ArgumentNullException(string message) : base(message) { }
}

public partial class ArgumentOutOfRangeException : ArgumentException
{
    public ArgumentOutOfRangeException(string message) : base(message) { }
}

public partial class ArgumentsInconsistentException : ArgumentException
{
    public ArgumentsInconsistentException(string message) : base(message) { }
}

public partial class InvalidOperationException : ApplicationException
{
    public InvalidOperationException() { }
    public InvalidOperationException(string message) : base(message) { }
}

public partial class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException(string message) : base(message) { }
}

/// <summary>What the host throws when the user cancels a pick (Esc).</summary>
public partial class OperationCanceledException : ApplicationException
{
    public OperationCanceledException() : base("The user aborted the pick operation.") { }
    public OperationCanceledException(string message) : base(message) { }
}

public partial class FileNotFoundException : ApplicationException
{
    public FileNotFoundException(string message) : base(message) { }
}
