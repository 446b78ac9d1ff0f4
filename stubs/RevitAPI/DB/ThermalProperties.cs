// Stand-in for Revit's API (Autodesk.Revit.DB.FamilyThermalProperties): a window or door type's thermal values.
namespace Autodesk.Revit.DB;

public class FamilyThermalProperties : APIObject
{
    public double SolarHeatGainCoefficient { get; set; }
    public double VisualLightTransmittance { get; set; }
}
