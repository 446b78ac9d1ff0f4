// Stand-in for Revit's API (Autodesk.Revit.DB.BasicFileInfo): the saved-by version of a model or family file (the "format" of the stand-in's JSON files).
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB;

public class BasicFileInfo : APIObject
{
    private BasicFileInfo(string format) { Format = format; }

    public string Format { get; }

    public static BasicFileInfo Extract(string file) =>
        new((JsonNode.Parse(System.IO.File.ReadAllText(file)) as JsonObject)?["format"]?.ToString() ?? string.Empty);
}
