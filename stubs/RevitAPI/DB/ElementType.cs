// Stand-in for Revit's API (Autodesk.Revit.DB.ElementType, Family, FamilySymbol): types and loaded families of the model.
namespace Autodesk.Revit.DB;

public class ElementType : Element
{
    public ElementType(Document document, BuiltInCategory category, string name) : base(document, category)
    {
        Name = name;
        AddComputedParameter(BuiltInParameter.ALL_MODEL_TYPE_NAME, StorageType.String, () => Name);
        AddComputedParameter(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, () => Name);
    }

    public virtual string FamilyName { get; set; } = string.Empty;
    /// <summary>
    /// Always true in this stub, where Revit answers false for types that cannot be renamed.
    /// </summary>
    public bool CanBeRenamed => true;

    public virtual ElementType Duplicate(string name)
    {
        BuiltInCategory category = Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
        var copy = (ElementType)(GetType().GetConstructor(new[] { typeof(Document), typeof(BuiltInCategory), typeof(string) }) is { } withCategory
            ? withCategory.Invoke(new object[] { Document, category, name })
            : Activator.CreateInstance(GetType(), Document, name)!);
        copy.FamilyName = FamilyName;
        foreach (Parameter p in Parameters.Where(p => !p.IsReadOnly))
        {
            Parameter added = p.Definition is InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID } d
                ? copy.AddParameter(d.BuiltInParameter, p.StorageType, null, p.Definition.GetDataType())
                : copy.AddParameter(p.Definition.Name, p.StorageType, null, p.Definition.GetDataType());
            CopyValue(p, added);
        }
        return copy;
    }

    internal static void CopyValue(Parameter from, Parameter to)
    {
        switch (from.StorageType)
        {
            case StorageType.String: if (from.AsString() is string s) to.Set(s); break;
            case StorageType.Double: to.Set(from.AsDouble()); break;
            case StorageType.Integer: to.Set(from.AsInteger()); break;
            case StorageType.ElementId: to.Set(from.AsElementId()); break;
        }
    }
}

public class Family : Element
{
    public Family(Document document, BuiltInCategory category, string name) : base(document)
    {
        Name = name;
        FamilyCategory = document.Settings.Categories.get_Item(category);
    }

    public Category FamilyCategory { get; set; }
    // The instance parameters each placed instance of the family gets (from a loaded family file or a model file's family type).
    internal List<(string Name, StorageType Type, ForgeTypeId? DataType)> InstanceParameters { get; } = new();
    public bool IsInPlace { get; set; }
    public bool IsEditable => !IsInPlace;

    public ISet<ElementId> GetFamilySymbolIds() =>
        new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Family?.Id == Id).Select(s => s.Id));
}

public class FamilySymbol : ElementType
{
    private bool active = true;
    private ElementId familyId = ElementId.InvalidElementId;

    public FamilyThermalProperties? ThermalProperties { get; set; }
    public FamilyThermalProperties? GetThermalProperties() => ThermalProperties;

    public FamilySymbol(Document document, BuiltInCategory category, string name) : base(document, category, name)
    {
        AddComputedParameter(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM, StorageType.String, () => FamilyName + ": " + Name);
    }

    public Family? Family
    {
        get => Document.GetElement(familyId) as Family;
        set => Change(ref familyId, value?.Id ?? ElementId.InvalidElementId, v => familyId = v);
    }

    public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
    public bool IsActive => active;
    public void Activate() => Change(ref active, true, v => active = v);
}
