// Stand-in for Revit's API (Autodesk.Revit.DB.ProjectLocation, ProjectPosition): the named site and its offset and angle to true north.
namespace Autodesk.Revit.DB;

public class ProjectLocation : Element
{
    public ProjectLocation(Document document, string name) : base(document, BuiltInCategory.INVALID) { Name = name; }

    public ProjectPosition Position { get; set; } = new ProjectPosition();

    public ProjectPosition GetProjectPosition(XYZ point) => Position;
}

public class ProjectPosition : APIObject
{
    public double Angle { get; set; }
}
