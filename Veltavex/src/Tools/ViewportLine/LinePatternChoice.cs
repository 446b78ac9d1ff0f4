using Autodesk.Revit.DB;

namespace Veltavex.Tools.ViewportLine
{
    /// <summary>A line pattern offered for viewport boundaries ("Solid" first, then the document's patterns).</summary>
    public sealed class LinePatternChoice
    {
        public string Name { get; init; } = string.Empty;
        public ElementId ElementId { get; init; } = ElementId.InvalidElementId;

        public override string ToString() => Name;
    }
}
