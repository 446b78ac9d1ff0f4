// Stand-in for Revit's API (Autodesk.Revit.DB.Parameter, ParameterSet): a value stored on an element (or computed from it), typed by StorageType; Set is undone on roll back.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public class Parameter : APIObject
{
    private object? value;
    private readonly Func<object?>? compute;
    private readonly bool readOnly;

    public Parameter(Element element, Definition definition, StorageType storageType, object? value, bool isReadOnly = false)
    {
        Element = element;
        Definition = definition;
        StorageType = storageType;
        this.value = Normalize(storageType, value);
        readOnly = isReadOnly;
    }

    public Parameter(Element element, Definition definition, StorageType storageType, Func<object?> compute)
        : this(element, definition, storageType, null, true)
    {
        this.compute = compute;
    }

    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public override bool IsReadOnly => readOnly;
    public bool HasValue => Current is not null && !(Current is string s && s.Length == 0 && StorageType != StorageType.String);
    public bool IsShared => Definition is ExternalDefinition;
    public Guid GUID => Definition is ExternalDefinition external ? external.GUID : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
    /// <summary>
    /// For a definition that is not internal, this hashes the name, and string hashes change
    /// between .NET runs. Revit gives the id of the shared parameter element.
    /// </summary>
    public ElementId Id => Definition is InternalDefinition internalDefinition ? internalDefinition.Id : new ElementId(Definition.Name.GetHashCode() & 0x7fffffff);

    private object? Current => compute is not null ? Normalize(StorageType, compute()) : value;

    public string? AsString() => StorageType == StorageType.String ? Current as string : null;
    public double AsDouble() => StorageType == StorageType.Double && Current is double d ? d : 0.0;
    public int AsInteger() => StorageType == StorageType.Integer && Current is int i ? i : 0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId && Current is ElementId id ? id : ElementId.InvalidElementId;

    public string? AsValueString()
    {
        object? current = Current;
        switch (StorageType)
        {
            case StorageType.String:
                return current as string;
            case StorageType.Integer:
                // This gives raw digits, so a Yes/No parameter reads "1" or "0" where Revit shows
                // "Yes" or "No".
                return current is int i ? i.ToString(CultureInfo.InvariantCulture) : null;
            case StorageType.ElementId:
                if (current is not ElementId id || id == ElementId.InvalidElementId) return null;
                return Element.Document?.GetElement(id)?.Name ?? id.ToString();
            case StorageType.Double:
                if (current is not double d) return null;
                ForgeTypeId spec = Definition.GetDataType();
                return Element.Document is Document doc && (spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Volume || spec == SpecTypeId.Angle)
                    ? doc.GetUnits().Format(spec, d, false)
                    : FormatDouble(d, spec);
            default:
                return null;
        }
    }

    // Formats as a metric project would show it: lengths in mm, areas in m², volumes in m³, angles in degrees.
    internal static string FormatDouble(double d, ForgeTypeId spec)
    {
        if (spec == SpecTypeId.Length) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters).ToString("0", CultureInfo.InvariantCulture);
        if (spec == SpecTypeId.Area) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.SquareMeters).ToString("0.00", CultureInfo.InvariantCulture) + " m²";
        if (spec == SpecTypeId.Volume) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.CubicMeters).ToString("0.00", CultureInfo.InvariantCulture) + " m³";
        if (spec == SpecTypeId.Angle) return (d * 180.0 / Math.PI).ToString("0.00", CultureInfo.InvariantCulture) + "°";
        return d.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public bool Set(string value) => StorageType == StorageType.String && Store(value);
    public bool Set(double value) => StorageType == StorageType.Double && Store(value);
    public bool Set(int value) => (StorageType == StorageType.Integer || StorageType == StorageType.Double) && Store(value);
    public bool Set(ElementId value) => StorageType == StorageType.ElementId && Store(value);

    public bool SetValueString(string text)
    {
        if (StorageType == StorageType.String) return Set(text);
        // Only the leading number is kept, and it is read in fixed units whatever suffix is typed:
        // "1,200 mm" becomes 1.2 mm and "1.5 m" sets 1.5 mm. Revit parses with the document's
        // units and honours typed unit symbols.
        string number = new string((text ?? string.Empty).Trim().TakeWhile(c => char.IsDigit(c) || c is '.' or ',' or '-' or '+').ToArray()).Replace(',', '.');
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return false;
        if (StorageType == StorageType.Integer) return Set((int)Math.Round(parsed));
        if (StorageType != StorageType.Double) return false;
        ForgeTypeId spec = Definition.GetDataType();
        if (spec == SpecTypeId.Length) parsed = UnitUtils.ConvertToInternalUnits(parsed, UnitTypeId.Millimeters);
        else if (spec == SpecTypeId.Area) parsed = UnitUtils.ConvertToInternalUnits(parsed, UnitTypeId.SquareMeters);
        else if (spec == SpecTypeId.Volume) parsed = UnitUtils.ConvertToInternalUnits(parsed, UnitTypeId.CubicMeters);
        else if (spec == SpecTypeId.Angle) parsed = parsed * Math.PI / 180.0;
        return Set(parsed);
    }

    // Stand-in helper: the value a model file gives (read-only parameters included).
    public void SetOnCreate(object? newValue) => value = Normalize(StorageType, newValue);

    private bool Store(object? newValue)
    {
        // A read-only or computed parameter gives false here, while Revit's Set throws
        // InvalidOperationException for a read-only parameter.
        if (readOnly || compute is not null) return false;
        object? old = value;
        Element.Document?.Track(() => value = old, Element.Id);
        value = Normalize(StorageType, newValue);
        return true;
    }

    private static object? Normalize(StorageType storageType, object? raw)
    {
        if (raw is null) return null;
        switch (storageType)
        {
            case StorageType.Double: return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            case StorageType.Integer: return raw is bool b ? (b ? 1 : 0) : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            case StorageType.String: return Convert.ToString(raw, CultureInfo.InvariantCulture);
            case StorageType.ElementId: return raw as ElementId ?? new ElementId(Convert.ToInt64(raw, CultureInfo.InvariantCulture));
            default: return raw;
        }
    }
}

/// <summary>
/// This only enumerates, while Revit's ParameterSet also has Size, Insert and Contains.
/// </summary>
public class ParameterSet : APIObject, IEnumerable<Parameter>
{
    private readonly List<Parameter> items;

    public ParameterSet() : this(new List<Parameter>()) { }
    internal ParameterSet(IEnumerable<Parameter> parameters) { items = parameters.ToList(); }

    public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
