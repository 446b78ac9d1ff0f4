// Stand-in for Revit's API (Autodesk.Revit.DB.HostObject, HostObjAttributes, Wall, WallType, WallKind): walls drawn along their location line, with height and thickness from their parameters and type.
namespace Autodesk.Revit.DB;

public enum WallKind
{
    Unknown = -1,
    Basic = 0,
    Curtain = 1,
    Stacked = 2,
}

public class HostObject : Element
{
    public HostObject(Document document, BuiltInCategory category) : base(document, category) { }

    // Instances hosted by this element (doors, windows, ...).
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeWalls, bool includeAll) =>
        new FilteredElementCollector(Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.Host?.Id == Id).Select(f => f.Id).ToList();
}

public class HostObjAttributes : ElementType
{
    public HostObjAttributes(Document document, BuiltInCategory category, string name) : base(document, category, name) { }

    public CompoundStructure? GetCompoundStructure() => CompoundStructure;
    public void SetCompoundStructure(CompoundStructure structure) => CompoundStructure = structure;
    internal CompoundStructure? CompoundStructure { get; set; }
}

public class WallType : HostObjAttributes
{
    public WallType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    public WallType(Document document, string name) : this(document, BuiltInCategory.OST_Walls, name) { }

    public WallKind Kind { get; set; } = WallKind.Basic;
    public double Width => CompoundStructure?.GetWidth() ?? get_Parameter(BuiltInParameter.HOST_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
    public WallFunction Function => (WallFunction)(get_Parameter(BuiltInParameter.FUNCTION_PARAM)?.AsInteger() ?? 0);
}

public enum WallFunction
{
    Interior = 0,
    Exterior = 1,
    Foundation = 2,
    Retaining = 3,
    Soffit = 4,
}

public class Wall : HostObject
{
    private bool flipped;

    public Wall(Document document, Curve curve, WallType type, ElementId levelId, double height, double offset) : base(document, BuiltInCategory.OST_Walls)
    {
        SetTypeIdOnCreate(type.Id);
        LevelId = levelId;
        Location = new LocationCurve(curve);
        AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height, SpecTypeId.Length);
        AddParameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, offset, SpecTypeId.Length);
        AddParameter(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0, SpecTypeId.Length);
        AddParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, levelId);
        AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId);
        AddParameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, 0);
        AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty);
        AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty);
        AddComputedParameter(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, () => (Location as LocationCurve)?.Curve.Length ?? 0.0, SpecTypeId.Length);
        AddComputedParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, ComputedArea, SpecTypeId.Area);
        AddComputedParameter(BuiltInParameter.HOST_THICKNESS_PARAM, StorageType.Double, () => Width, SpecTypeId.Length);
        AddComputedParameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, StorageType.ElementId, () => GetTypeId());
    }

    // Creates a wall (inside an open transaction), as Revit's Wall.Create does.
    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        var type = document.GetElement(wallTypeId) as WallType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
        var wall = new Wall(document, curve, type, levelId, height, offset);
        if (flip) wall.Flip();
        if (structural) wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)!.Set(1);
        return wall;
    }

    public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
    {
        ElementId typeId = document.GetDefaultElementTypeId(ElementTypeGroup.WallType);
        return Create(document, curve, typeId, levelId, 10.0, 0.0, false, structural);
    }

    public WallType WallType
    {
        get => (WallType)Document.GetElement(GetTypeId())!;
        set => ChangeTypeId(value.Id);
    }

    public double Width => WallType?.Width ?? 0.0;
    public bool Flipped => flipped;
    public void Flip() => Change(ref flipped, !flipped, v => flipped = v);
    public bool IsStackedWall => WallType?.Kind == WallKind.Stacked;
    /// <summary>
    /// Always false in this stub; Revit returns true for a wall that is a member of a stacked wall.
    /// </summary>
    public bool IsStackedWallMember => false;
    /// <summary>
    /// A new, empty grid is made on each read; Revit returns the curtain wall's grid with its
    /// panels and mullions.
    /// </summary>
    public CurtainGrid? CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid() : null;

    // Exterior side normal: to the right of the location line's direction (left when flipped).
    public XYZ Orientation
    {
        get
        {
            if (Location is not LocationCurve lc) return XYZ.BasisY;
            XYZ d = lc.Curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
            XYZ n = new XYZ(d.Y, -d.X, 0);
            return flipped ? -n : n;
        }
    }

    protected override double ModelHeight()
    {
        ElementId top = get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId;
        double baseElevation = (Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0;
        double offset = get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
        if (Document.GetElement(top) is Level topLevel)
            return topLevel.Elevation + (get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0.0) - baseElevation - offset;
        return get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0.0;
    }

    // Length times height, less the openings of the hosted doors and windows.
    private object ComputedArea()
    {
        double length = (Location as LocationCurve)?.Curve.Length ?? 0.0;
        // FindInserts in this stub ignores all four flags and gives only family instances whose
        // Host is this wall. So openings and embedded walls that Revit can include are never
        // subtracted here.
        double openings = FindInserts(true, false, false, false).Select(id => Document.GetElement(id) as FamilyInstance)
            .Where(f => f is not null)
            .Sum(f => (f!.Symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? f.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? 0.0)
                      * (f.Symbol?.get_Parameter(BuiltInParameter.WINDOW_HEIGHT)?.AsDouble() ?? f.get_Parameter(BuiltInParameter.WINDOW_HEIGHT)?.AsDouble() ?? 0.0));
        return Math.Max(0.0, length * ModelHeight() - openings);
    }

    protected override double MaterialVolume() => (double)ComputedArea() * Width;

    protected override BoundingBoxXYZ? ComputeBoundingBox()
    {
        if (Location is not LocationCurve lc) return null;
        double half = Width / 2, z0 = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0) + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0);
        IList<XYZ> pts = lc.Curve.Tessellate();
        return new BoundingBoxXYZ
        {
            Min = new XYZ(pts.Min(p => p.X) - half, pts.Min(p => p.Y) - half, z0),
            Max = new XYZ(pts.Max(p => p.X) + half, pts.Max(p => p.Y) + half, z0 + ModelHeight()),
        };
    }
}

public class CurtainGrid : APIObject
{
    /// <summary>
    /// Always empty in this stub; Revit lists the grid's panel ids here and its mullion ids in
    /// GetMullionIds.
    /// </summary>
    public ICollection<ElementId> GetPanelIds() => new List<ElementId>();
    public ICollection<ElementId> GetMullionIds() => new List<ElementId>();
}
