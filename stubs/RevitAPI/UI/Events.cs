// Stand-in for Revit's API (Autodesk.Revit.UI.Events.IdlingEventArgs): the Idling event's arguments.
namespace Autodesk.Revit.UI.Events;

public class IdlingEventArgs : EventArgs
{
}
