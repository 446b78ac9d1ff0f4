// Stand-in for Revit's API (Autodesk.Revit.DB.Group, GroupType): a group of elements and its named type.
namespace Autodesk.Revit.DB;

public class GroupType : ElementType
{
    public GroupType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }

    public IEnumerable<Group> Groups => new FilteredElementCollector(Document).OfClass(typeof(Group)).Cast<Group>().Where(g => g.GetTypeId() == Id).ToList();
}

public class Group : Element
{
    private readonly List<ElementId> memberIds;

    public Group(Document document, GroupType type, ICollection<ElementId> memberIds) : base(document, type.Category?.BuiltInCategory ?? BuiltInCategory.OST_IOSModelGroups)
    {
        SetTypeIdOnCreate(type.Id);
        this.memberIds = memberIds.ToList();
        foreach (ElementId id in this.memberIds) if (document.GetElement(id) is Element member) member.GroupId = Id;
    }

    public GroupType GroupType => (GroupType)Document.GetElement(GetTypeId())!;
    public IList<ElementId> GetMemberIds() => memberIds.ToList();
}
