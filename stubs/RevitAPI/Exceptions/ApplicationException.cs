// Stand-in for Revit's API (Autodesk.Revit.Exceptions.*): the exceptions the stand-in throws where Revit would.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : Exception
{
    public ApplicationException() { }
    public ApplicationException(string message) : base(message) { }
    public ApplicationException(string message, Exception innerException) : base(message, innerException) { }
}

public class ArgumentException : ApplicationException
{
    public ArgumentException(string message) : base(message) { }
}

public class ArgumentNullException : ArgumentException
{
    public ArgumentNullException(string message) : base(message) { }
}

public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException(string message) : base(message) { }
}

public class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
}

public class OperationCanceledException : ApplicationException
{
    public OperationCanceledException(string message) : base(message) { }
}
