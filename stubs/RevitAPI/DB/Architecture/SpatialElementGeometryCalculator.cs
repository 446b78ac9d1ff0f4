// Stand-in for Revit's API (Autodesk.Revit.DB.SpatialElementGeometryCalculator, SpatialElementGeometryResults, SpatialElementBoundarySubface, SubfaceType, LinkElementId): a room's solid (its outline extruded to its height) and, per face, the wall, floor or ceiling bounding it.
namespace Autodesk.Revit.DB;

public enum SubfaceType
{
    Top = 0,
    Bottom = 1,
    Side = 2,
}

public class LinkElementId : APIObject
{
    public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }

    public ElementId HostElementId { get; }
    /// <summary>
    /// Always invalid in this stub, unlike Revit, which gives the link instance when the bounding
    /// element lies in a linked model.
    /// </summary>
    public ElementId LinkInstanceId => ElementId.InvalidElementId;
}

public class SpatialElementBoundarySubface : APIObject
{
    private readonly Face subface;
    private readonly Face? boundingFace;

    internal SpatialElementBoundarySubface(Face subface, SubfaceType type, ElementId boundingElement, Face? boundingFace)
    {
        this.subface = subface; SubfaceType = type; SpatialBoundaryElement = new LinkElementId(boundingElement); this.boundingFace = boundingFace;
    }

    public SubfaceType SubfaceType { get; }
    public LinkElementId SpatialBoundaryElement { get; }
    public Face GetSubface() => subface;
    public Face? GetBoundingElementFace() => boundingFace;
}

public class SpatialElementGeometryResults : APIObject
{
    private readonly Document document;
    private readonly SpatialElement room;
    private readonly Solid solid;

    internal SpatialElementGeometryResults(Document document, SpatialElement room, Solid solid) { this.document = document; this.room = room; this.solid = solid; }

    public Solid GetGeometry() => solid;

    // Side faces report the wall along their lower edge (from the room's boundary); the bottom (top) face the floor (ceiling)
    // on the room's level whose outline holds the room's point, with the material of its layer facing the room (first / last).
    public IList<SpatialElementBoundarySubface> GetBoundaryFaceInfo(Face face)
    {
        XYZ n = face.ComputeNormal(new UV(0, 0));
        IList<XYZ> corners = face.Corners;
        if (Math.Abs(n.Z) > 0.9)
        {
            XYZ at = ((LocationPoint)room.Location!).Point;
            CeilingAndFloor? slab = new FilteredElementCollector(document).OfCategory(n.Z > 0 ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Floors)
                .OfType<CeilingAndFloor>().FirstOrDefault(s => s.LevelId == room.LevelId && s.Profile.Sum(l => SpatialElement.Crossings(l.Points(), at)) % 2 == 1);
            var layers = (document.GetElement(slab?.GetTypeId() ?? ElementId.InvalidElementId) as HostObjAttributes)?.GetCompoundStructure()?.GetLayers();
            Face? slabFace = slab is null ? null : new PlanarFace(corners.ToList()) { MaterialElementId = (n.Z > 0 ? layers?.LastOrDefault() : layers?.FirstOrDefault())?.MaterialId ?? ElementId.InvalidElementId };
            return new List<SpatialElementBoundarySubface> { new(face, n.Z > 0 ? SubfaceType.Top : SubfaceType.Bottom, slab?.Id ?? ElementId.InvalidElementId, slabFace) };
        }
        XYZ mid = (corners[0] + corners[1]) / 2;
        BoundarySegment? nearest = room.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(l => l)
            .OrderBy(s => s.GetCurve().Distance(new XYZ(mid.X, mid.Y, s.GetCurve().GetEndPoint(0).Z))).FirstOrDefault();
        ElementId wallId = nearest?.ElementId ?? ElementId.InvalidElementId;
        Face? wallFace = null;
        if (document.GetElement(wallId) is Wall wall)
        {
            ElementId material = (wall.WallType?.GetCompoundStructure()?.GetLayers().FirstOrDefault()?.MaterialId) ?? ElementId.InvalidElementId;
            wallFace = new PlanarFace(corners.ToList()) { MaterialElementId = material };
        }
        return new List<SpatialElementBoundarySubface> { new(face, SubfaceType.Side, wallId, wallFace) };
    }
}

public class SpatialElementGeometryCalculator : APIObject
{
    private readonly Document document;

    public SpatialElementGeometryCalculator(Document document) : this(document, new SpatialElementBoundaryOptions()) { }
    /// <summary>
    /// The options are ignored in this stub; in Revit they set where the boundary lies, for example
    /// at wall finish or center.
    /// </summary>
    public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { this.document = document; }

    public static bool CanCalculateGeometry(SpatialElement spatialElement) => spatialElement.Outline.Count > 0 && spatialElement.Location is not null;

    public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement)
    {
        if (!CanCalculateGeometry(spatialElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The spatial element is not placed or not bounded.");
        Solid solid = (Solid)GeometryElement.FromElement(spatialElement).First(o => o is Solid);
        return new SpatialElementGeometryResults(document, spatialElement, solid);
    }
}
