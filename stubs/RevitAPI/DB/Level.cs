// Stand-in for Revit's API (Autodesk.Revit.DB.Level): a named elevation.
namespace Autodesk.Revit.DB;

public class Level : Element
{
    private double elevation;

    public Level(Document document, double elevation) : base(document, BuiltInCategory.OST_Levels)
    {
        this.elevation = elevation;
    }

    public static Level Create(Document document, double elevation) => new(document, elevation);

    public double Elevation { get => elevation; set => Change(ref elevation, value, v => elevation = v); }
    /// <summary>
    /// This equals Elevation here, while Revit measures ProjectElevation from the project origin
    /// whatever the elevation base.
    /// </summary>
    public double ProjectElevation => elevation;
}
