// Stand-in for Revit's API (Autodesk.Revit.DB.FamilyManager, FamilyParameter, FamilyType): the parameters and types of a family document.
namespace Autodesk.Revit.DB;

public class FamilyManager : APIObject
{
    private readonly List<FamilyParameter> parameters = new();
    private readonly List<FamilyType> types = new();

    public FamilyType? CurrentType { get; set; }

    public FamilyType NewType(string typeName)
    {
        var type = new FamilyType(typeName);
        types.Add(type);
        return CurrentType = type;
    }

    public FamilyParameter? get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

    public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
    {
        if (get_Parameter(parameterName) is not null) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name is already in use.");
        var definition = new InternalDefinition(parameterName, BuiltInParameter.INVALID, specTypeId) { GroupTypeId = groupTypeId };
        // Every spec but text gets Double storage in this stub, while in Revit an integer or
        // yes/no parameter stores an Integer.
        var parameter = new FamilyParameter(definition, specTypeId == SpecTypeId.String.Text ? StorageType.String : StorageType.Double, isInstance);
        parameters.Add(parameter);
        return parameter;
    }
}

public class FamilyParameter : APIObject
{
    internal FamilyParameter(Definition definition, StorageType storageType, bool isInstance)
    {
        Definition = definition;
        StorageType = storageType;
        IsInstance = isInstance;
    }

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsInstance { get; }
}

public class FamilyType : APIObject
{
    internal FamilyType(string name) { Name = name; }

    public string Name { get; }
}
