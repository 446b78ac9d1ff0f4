// Stand-in for Revit's API (Autodesk.Revit.DB.ElevationMarker): a marker holding up to four elevation views looking in the four plan directions.
namespace Autodesk.Revit.DB;

public class ElevationMarker : Element
{
    private readonly ElementId?[] views = new ElementId?[4];
    private readonly XYZ origin;
    private readonly int scale;

    private ElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int scale) : base(document)
    {
        this.origin = origin;
        this.scale = scale;
        SetTypeIdOnCreate(viewFamilyTypeId);
        Location = new LocationPoint(origin);
    }

    public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale) =>
        new(document, viewFamilyTypeId, origin, initialViewScale);

    public int MaximumViewCount => 4;
    public int CurrentViewCount => views.Count(v => v is not null && Document.GetElement(v) is not null);
    public bool HasElevations() => CurrentViewCount > 0;
    public bool IsAvailableIndex(int index) => index >= 0 && index < 4 && (views[index] is null || Document.GetElement(views[index]!) is null);

    // Index 0 to 3 give the views whose ViewDirection (toward the viewer) points W, N, E, S, turning clockwise by quarter turns.
    public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
    {
        if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("The index is not available on this marker.");
        double angle = -index * Math.PI / 2;
        XYZ toward = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
        var view = new ViewSection(document, ViewType.Elevation, "Elevation " + (CurrentViewCount + 1) + " - " + "abcd"[index])
        {
            Origin = origin,
            ViewDirection = -toward,
            UpDirection = XYZ.BasisZ,
            Scale = scale,
        };
        view.SetTypeIdOnCreate(GetTypeId());
        ElementId? old = views[index];
        Document.Track(() => views[index] = old);
        views[index] = view.Id;
        return view;
    }

    // Turning the marker turns the views it holds with it (called by ElementTransformUtils.RotateElement).
    internal void RotateViews(Line axis, double angle)
    {
        Transform turn = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0));
        foreach (ElementId? id in views)
            if (id is not null && Document.GetElement(id) is View view)
            {
                view.ViewDirection = turn.OfVector(view.ViewDirection);
                view.Origin = turn.OfPoint(view.Origin);
            }
    }
}
