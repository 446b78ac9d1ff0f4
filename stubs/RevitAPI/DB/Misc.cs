// Stand-in for Revit's API (Autodesk.Revit.DB small types: ElementOnPhaseStatus, WorksetId, DesignOption, ProjectInfo, Phase, PhaseArray): plain holders.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum ElementOnPhaseStatus
{
    None = 0,
    Existing = 2,
    Demolished = 3,
    New = 4,
    Temporary = 5,
}

public class WorksetId : IEquatable<WorksetId>
{
    public static readonly WorksetId InvalidWorksetId = new(-1);

    public WorksetId(int id) { IntegerValue = id; }

    public int IntegerValue { get; }
    public bool Equals(WorksetId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => Equals(obj as WorksetId);
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString();
}

public class DesignOption : Element
{
    public DesignOption(Document document) : base(document) { }

    public bool IsPrimary { get; set; }

    // The model has no design option being edited here.
    public static ElementId GetActiveDesignOptionId(Document document) => ElementId.InvalidElementId;
}

public class ProjectInfo : Element
{
    public ProjectInfo(Document document) : base(document, BuiltInCategory.INVALID) { }

    private string Text(string name) => LookupParameter(name)?.AsString() ?? string.Empty;
    private void SetText(string name, string value) => (LookupParameter(name) ?? AddParameter(name, StorageType.String, string.Empty)).Set(value);
}

public class Phase : Element
{
    public Phase(Document document, string name) : base(document) { Name = name; }
}

/// <summary>
/// This only enumerates, while Revit's PhaseArray also offers Size, IsEmpty and indexed access.
/// </summary>
public class PhaseArray : APIObject, IEnumerable<Phase>
{
    private readonly List<Phase> items;

    internal PhaseArray(IEnumerable<Phase> phases) { items = phases.ToList(); }

    public IEnumerator<Phase> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
