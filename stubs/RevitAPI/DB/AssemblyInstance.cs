// Stand-in for Revit's API (Autodesk.Revit.DB.AssemblyInstance): an assembly of member elements.
namespace Autodesk.Revit.DB;

public class AssemblyInstance : Element
{
    private readonly List<ElementId> memberIds;

    public AssemblyInstance(Document document, ICollection<ElementId> memberIds) : base(document, BuiltInCategory.INVALID) { this.memberIds = memberIds.ToList(); }

    public ICollection<ElementId> GetMemberIds() => memberIds.ToList();
}
