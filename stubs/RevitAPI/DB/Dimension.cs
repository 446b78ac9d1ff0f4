// Stand-in for Revit's API (Autodesk.Revit.DB.Dimension, DimensionSegment, DimensionSegmentArray, DimensionType, DimensionStyleType): dimensions along a line between referenced elements, measured from the model.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>
/// Revit's enum has more styles, such as angular and radial.
/// </summary>
public enum DimensionStyleType
{
    Linear = 0,
    Diameter = 7,
    Diagonal = 9,
}

public class DimensionType : ElementType
{
    public DimensionType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    public DimensionType(Document document, string name) : this(document, BuiltInCategory.OST_Dimensions, name) { }

    public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
    public int AlternateUnits { get; set; }
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    /// <summary>
    /// This is always Length here, whatever the style, where Revit gives the spec the type
    /// measures.
    /// </summary>
    public ForgeTypeId GetSpecTypeId() => SpecTypeId.Length;
    public FormatOptions GetUnitsFormatOptions() => new();
}

public class DimensionSegment : APIObject
{
    private readonly Dimension owner;
    private readonly double? value;
    private readonly XYZ origin;

    internal DimensionSegment(Dimension owner, double value, XYZ origin) { this.owner = owner; this.value = value; this.origin = origin; }

    public double? Value => value;
    public string ValueString => Parameter.FormatDouble(value ?? 0.0, SpecTypeId.Length);
    public string ValueOverride { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public string Above { get; set; } = string.Empty;
    public string Below { get; set; } = string.Empty;
    public XYZ Origin => origin;
    // Text sits at the segment's middle until it is moved.
    private XYZ? textPosition;
    public XYZ TextPosition { get => textPosition ?? origin; set => textPosition = value; }
    public XYZ LeaderEndPosition { get; set; } = XYZ.Zero;
    public bool IsLocked { get; set; }
    public bool IsTextPositionAdjustable() => true;
}

public class DimensionSegmentArray : APIObject, IEnumerable<DimensionSegment>
{
    private readonly List<DimensionSegment> items;

    internal DimensionSegmentArray(IEnumerable<DimensionSegment> segments) { items = segments.ToList(); }

    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public DimensionSegment get_Item(int index) => items[index];
    public IEnumerator<DimensionSegment> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Dimension : Element
{
    private readonly Line line;
    private readonly List<Reference> references;
    private string valueOverride = string.Empty;
    private DimensionSegmentArray? segments;

    public Dimension(Document document, ElementId viewId, Line line, ReferenceArray references, ElementId typeId) : base(document, BuiltInCategory.OST_Dimensions)
    {
        OwnerViewId = viewId;
        this.line = line;
        this.references = references.ToList();
        SetTypeIdOnCreate(typeId);
    }

    public Curve Curve => line;
    public ReferenceArray References { get { var a = new ReferenceArray(); foreach (Reference r in references) a.Append(r); return a; } }
    public DimensionType? DimensionType => Document.GetElement(GetTypeId()) as DimensionType;
    public int NumberOfSegments => references.Count > 2 ? references.Count - 1 : 0;
    /// <summary>
    /// With two references this gives one segment though NumberOfSegments is 0, where Revit's
    /// Segments is empty; the array is built on first read and then kept.
    /// </summary>
    public DimensionSegmentArray Segments => segments ??= new DimensionSegmentArray(Positions().Zip(Positions().Skip(1), (a, b) => new DimensionSegment(this, Math.Abs(b - a), line.EvaluateRaw((a + b) / 2))));

    public double? Value => NumberOfSegments == 0 && Positions().Count == 2 ? Math.Abs(Positions()[1] - Positions()[0]) : null;
    public string ValueString => Value is double v ? Parameter.FormatDouble(v, SpecTypeId.Length) : string.Empty;
    public string ValueOverride { get => valueOverride; set => Change(ref valueOverride, value ?? string.Empty, v => valueOverride = v); }
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public string Above { get; set; } = string.Empty;
    public string Below { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public bool HasLeader { get; set; }
    public XYZ Origin => line.IsBound ? line.Evaluate(0.5, true) : line.Origin;
    private XYZ? textPosition;
    public XYZ TextPosition { get => textPosition ?? Origin; set => textPosition = value; }
    public XYZ LeaderEndPosition { get; set; } = XYZ.Zero;
    public bool IsTextPositionAdjustable() => true;
    public bool AreSegmentsEqual { get; set; }
    public bool AreReferencesAvailable => true;
    public View? View => Document.GetElement(OwnerViewId) as View;

    // Where each referenced element meets the dimension line (by projecting its location on the line), in order along it.
    private IList<double> Positions() =>
        references.Select(r => r.GlobalPoint ?? ReferencePoint(Document.GetElement(r.ElementId)))
            .Where(p => p is not null)
            .Select(p => (p! - line.Origin).DotProduct(line.Direction))
            .OrderBy(t => t)
            .ToList();

    /// <summary>
    /// A reference without a GlobalPoint is measured at its element's point, curve middle or box
    /// center, not at the referenced face or edge as in Revit; references with no position are
    /// dropped.
    /// </summary>
    private static XYZ? ReferencePoint(Element? element) => element?.Location switch
    {
        LocationPoint lp => lp.Point,
        LocationCurve lc => lc.Curve.Evaluate(0.5, true),
        _ => element?.get_BoundingBox(null) is BoundingBoxXYZ b ? (b.Min + b.Max) / 2 : null,
    };
}
