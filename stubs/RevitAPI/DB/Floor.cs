// Stand-in for Revit's API (Autodesk.Revit.DB.CeilingAndFloor, Floor, Ceiling): slabs drawn from boundary loops on a level, with their area from the outline.
namespace Autodesk.Revit.DB;

public class CeilingAndFloor : HostObject
{
    public CeilingAndFloor(Document document, BuiltInCategory category, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) : base(document, category)
    {
        Profile = profile.ToList();
        SetTypeIdOnCreate(typeId);
        LevelId = levelId;
        AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0, SpecTypeId.Length);
        AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty);
        AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty);
        AddComputedParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, () => Area, SpecTypeId.Area);
        AddComputedParameter(BuiltInParameter.HOST_THICKNESS_PARAM, StorageType.Double, () => Thickness, SpecTypeId.Length);
    }

    public IList<CurveLoop> Profile { get; }
    public double Area => Profile.Select((loop, i) => Math.Abs(SpatialElement.SignedArea(loop)) * (i == 0 ? 1 : -1)).Sum();
    public double Thickness => (Document.GetElement(GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0.0;

    protected override double MaterialVolume() => Area * Thickness;

    protected override BoundingBoxXYZ? ComputeBoundingBox()
    {
        var pts = Profile.SelectMany(l => l.Points()).ToList();
        if (pts.Count == 0) return null;
        double z = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0) + (get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0.0);
        return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), z - Thickness), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), z) };
    }
}

public class Floor : CeilingAndFloor
{
    public Floor(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) : base(document, BuiltInCategory.OST_Floors, profile, typeId, levelId) { }

    /// <summary>
    /// No argument is checked in this stub; Revit's Floor.Create throws for an empty or invalid
    /// profile or for a type id that is not a floor type.
    /// </summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) => new(document, profile, floorTypeId, levelId);
}

public class Ceiling : CeilingAndFloor
{
    public Ceiling(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) : base(document, BuiltInCategory.OST_Ceilings, profile, typeId, levelId)
    {
        AddParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 8.0, SpecTypeId.Length);
    }

    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) =>
        new(document, profile, ceilingTypeId, levelId);
}
