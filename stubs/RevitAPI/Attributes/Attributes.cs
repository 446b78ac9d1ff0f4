// Stand-in for Revit's API (Autodesk.Revit.Attributes: TransactionAttribute, TransactionMode, RegenerationAttribute, RegenerationOption, JournalingAttribute, JournalingMode): attributes an add-in puts on its commands.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    Automatic = 0,
    Manual = 1,
    ReadOnly = 2,
}

public enum RegenerationOption
{
    Automatic = 0,
    Manual = 1,
}

public enum JournalingMode
{
    UsingCommandData = 0,
    NoCommandData = 1,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { Mode = mode; }

    public TransactionMode Mode { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegenerationAttribute : Attribute
{
    public RegenerationAttribute(RegenerationOption option) { Option = option; }

    public RegenerationOption Option { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class JournalingAttribute : Attribute
{
    public JournalingAttribute(JournalingMode mode) { Mode = mode; }

    public JournalingMode Mode { get; }
}
