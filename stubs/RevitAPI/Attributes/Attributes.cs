// Stand-in for Revit's API (Autodesk.Revit.Attributes: TransactionAttribute, TransactionMode, RegenerationAttribute, RegenerationOption): attributes an add-in puts on its commands.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    Automatic = 0,
    Manual = 1,
}

public enum RegenerationOption
{
    Automatic = 0,
    Manual = 1,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegenerationAttribute : Attribute
{
    public RegenerationAttribute(RegenerationOption option) { }
}
