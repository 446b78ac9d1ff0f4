// Stand-in for Revit's API (Autodesk.Revit.DB.FillPatternElement, FillPattern, FillPatternTarget): a named fill pattern and the pattern it holds (drafting or model).
namespace Autodesk.Revit.DB;

public enum FillPatternTarget
{
    Drafting = 0,
    Model = 1,
}

public class FillPattern : APIObject
{
    public FillPattern(string name, FillPatternTarget target) { Name = name; Target = target; }

    public string Name { get; set; }
    public FillPatternTarget Target { get; set; }
    // No pattern grids are kept: a pattern named like Revit's "<Solid fill>" is the solid fill.
    public bool IsSolidFill => Name.Contains("Solid", StringComparison.OrdinalIgnoreCase);
}

public class FillPatternElement : Element
{
    private readonly FillPatternTarget target;

    public FillPatternElement(Document document, string name, FillPatternTarget target) : base(document) { Name = name; this.target = target; }

    public FillPattern GetFillPattern() => new(Name, target);
}
