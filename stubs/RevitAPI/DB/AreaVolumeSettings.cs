// Stand-in for Revit's API (Autodesk.Revit.DB.AreaVolumeSettings, SpatialElementType): the model's area and volume computation setting; rooms bound at their finish faces and volumes are computed.
namespace Autodesk.Revit.DB;

public enum SpatialElementType
{
    Room = 0,
    Area = 1,
    Space = 2,
}

public class AreaVolumeSettings : APIObject
{
    public static AreaVolumeSettings GetAreaVolumeSettings(Document document) => new();

    public bool ComputeVolumes => true;

    public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType spatialElementType) => SpatialElementBoundaryLocation.Finish;
}
