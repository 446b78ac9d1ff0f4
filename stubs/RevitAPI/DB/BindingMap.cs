// Stand-in for Revit's API (Autodesk.Revit.DB.BindingMap and bindings): which categories each project parameter is bound to.
namespace Autodesk.Revit.DB;

public abstract class Binding : APIObject { }

public abstract class ElementBinding : Binding
{
    public CategorySet Categories { get; set; } = new CategorySet();
}

public class BindingMap : APIObject
{
    /// <summary>
    /// There is no Insert in this stub, unlike Revit's BindingMap, so the map stays empty.
    /// </summary>
    private readonly List<KeyValuePair<Definition, Binding>> items = new();

    public DefinitionBindingMapIterator ForwardIterator() => new(items);
}

public class DefinitionBindingMapIterator : APIObject
{
    private readonly List<KeyValuePair<Definition, Binding>> items;
    private int index = -1;

    internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }

    public Definition Key => items[index].Key;
    public object Current => items[index].Value;

    public void Reset() => index = -1;
    public bool MoveNext() => ++index < items.Count;
}

public class SharedParameterElement : Element
{
    public SharedParameterElement(Document document, string name, Guid guid) : base(document, BuiltInCategory.INVALID) { Name = name; GuidValue = guid; }

    public Guid GuidValue { get; }
}
