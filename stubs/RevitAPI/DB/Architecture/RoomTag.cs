// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture.RoomTag): a tag element pointing at its room; orphaned when the room is gone.
namespace Autodesk.Revit.DB.Architecture;

public class RoomTag : Element
{
    public RoomTag(Document document, Room? room) : base(document, BuiltInCategory.OST_RoomTags) { Room = room; }

    public Room? Room { get; set; }
    public bool IsOrphaned => Room is null || Document.GetElement(Room.Id) is null;
}
