// Stand-in for Revit's API (Autodesk.Revit.DB.Definition, InternalDefinition, ExternalDefinition): a parameter's name, data type and group.
namespace Autodesk.Revit.DB;

public abstract class Definition : APIObject
{
    protected Definition(string name, ForgeTypeId? dataType)
    {
        Name = name;
        DataType = dataType ?? new ForgeTypeId();
    }

    public string Name { get; }
    internal ForgeTypeId DataType { get; }
    internal ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId();

    public ForgeTypeId GetDataType() => DataType;
}

public class InternalDefinition : Definition
{
    private static long nextSharedId = 900000;
    // One project parameter (by name) is one definition id on every element it is bound to.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> projectIds = new();

    public InternalDefinition(string name, BuiltInParameter builtInParameter, ForgeTypeId? dataType = null) : base(name, dataType)
    {
        BuiltInParameter = builtInParameter;
        Id = builtInParameter != BuiltInParameter.INVALID ? new ElementId(builtInParameter) : new ElementId(projectIds.GetOrAdd(name, _ => Interlocked.Increment(ref nextSharedId)));
    }

    public BuiltInParameter BuiltInParameter { get; }
    public ElementId Id { get; }
}

public class ExternalDefinition : Definition
{
    public ExternalDefinition(string name, Guid guid, ForgeTypeId? dataType = null) : base(name, dataType) { GUID = guid; }

    public Guid GUID { get; }
}
