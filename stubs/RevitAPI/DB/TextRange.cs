// Stand-in for Revit's API (Autodesk.Revit.DB.TextRange, FormatStatus, ListType): a span of a FormattedText and the states its formatting can report.
namespace Autodesk.Revit.DB;

public enum FormatStatus
{
    None = 0,
    Mixed = 1,
    All = 2,
}

public enum ListType
{
    None = 0,
}

public class TextRange : APIObject
{
    public TextRange(int start, int length) { Start = start; Length = length; }

    public int Start { get; set; }
    public int Length { get; set; }
    public int End => Start + Length;
}
