// Stand-in for Revit's API (Autodesk.Revit.DB.WorksetTable, Workset): the document's workset names by id.
namespace Autodesk.Revit.DB;

public class WorksetTable : APIObject
{
    public Dictionary<int, string> Names { get; } = new();

    // A workset without a stored name is named by its id, as a fresh Revit workset would be.
    public Workset? GetWorkset(WorksetId id) => id is null || id.IntegerValue < 0 ? null
        : new Workset(id, Names.TryGetValue(id.IntegerValue, out var name) ? name : "Workset" + id.IntegerValue);
}

public class Workset : APIObject
{
    internal Workset(WorksetId id, string name) { Id = id; Name = name; }

    public WorksetId Id { get; }
    public string Name { get; }
}
