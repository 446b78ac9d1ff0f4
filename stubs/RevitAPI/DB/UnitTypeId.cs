// Stand-in for Revit's API (Autodesk.Revit.DB.UnitTypeId, UnitUtils): unit ids and conversion from/to Revit's internal units (feet, square feet, cubic feet, ...).
namespace Autodesk.Revit.DB;

public static class UnitTypeId
{
    public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
    public static ForgeTypeId Inches { get; } = new("autodesk.unit.unit:inches-1.0.1");
    public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
    public static ForgeTypeId Centimeters { get; } = new("autodesk.unit.unit:centimeters-1.0.1");
    public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
    public static ForgeTypeId SquareFeet { get; } = new("autodesk.unit.unit:squareFeet-1.0.1");
    public static ForgeTypeId SquareInches { get; } = new("autodesk.unit.unit:squareInches-1.0.1");
    public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
    public static ForgeTypeId CubicFeet { get; } = new("autodesk.unit.unit:cubicFeet-1.0.1");
    public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
    public static ForgeTypeId CubicMetersPerHour { get; } = new("autodesk.unit.unit:cubicMetersPerHour-1.0.1");
    public static ForgeTypeId LitersPerSecond { get; } = new("autodesk.unit.unit:litersPerSecond-1.0.1");
    public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees-1.0.1");
    public static ForgeTypeId Radians { get; } = new("autodesk.unit.unit:radians-1.0.1");
    public static ForgeTypeId Celsius { get; } = new("autodesk.unit.unit:celsius-1.0.1");
    public static ForgeTypeId Kilograms { get; } = new("autodesk.unit.unit:kilograms-1.0.1");
    public static ForgeTypeId KilogramsPerCubicMeter { get; } = new("autodesk.unit.unit:kilogramsPerCubicMeter-1.0.1");
    public static ForgeTypeId Pascals { get; } = new("autodesk.unit.unit:pascals-1.0.1");
    public static ForgeTypeId Kilopascals { get; } = new("autodesk.unit.unit:kilopascals-1.0.1");
    public static ForgeTypeId Amperes { get; } = new("autodesk.unit.unit:amperes-1.0.1");
    public static ForgeTypeId Volts { get; } = new("autodesk.unit.unit:volts-1.0.1");
    public static ForgeTypeId VoltAmperes { get; } = new("autodesk.unit.unit:voltAmperes-1.0.1");
    public static ForgeTypeId Watts { get; } = new("autodesk.unit.unit:watts-1.0.1");
}

public static class UnitUtils
{
    // How many internal units one display unit holds; a value of 1 means the internal unit itself.
    private static readonly Dictionary<string, double> InternalPerUnit = new()
    {
        [UnitTypeId.Feet.TypeId] = 1.0,
        [UnitTypeId.Inches.TypeId] = 1.0 / 12.0,
        [UnitTypeId.Millimeters.TypeId] = 1.0 / 304.8,
        [UnitTypeId.Centimeters.TypeId] = 1.0 / 30.48,
        [UnitTypeId.Meters.TypeId] = 1.0 / 0.3048,
        [UnitTypeId.SquareFeet.TypeId] = 1.0,
        [UnitTypeId.SquareInches.TypeId] = 1.0 / 144.0,
        [UnitTypeId.SquareMeters.TypeId] = 1.0 / (0.3048 * 0.3048),
        [UnitTypeId.CubicFeet.TypeId] = 1.0,
        [UnitTypeId.CubicMeters.TypeId] = 1.0 / (0.3048 * 0.3048 * 0.3048),
        [UnitTypeId.CubicMetersPerHour.TypeId] = 1.0 / (0.3048 * 0.3048 * 0.3048 * 3600.0),
        [UnitTypeId.LitersPerSecond.TypeId] = 0.001 / (0.3048 * 0.3048 * 0.3048),
        [UnitTypeId.Radians.TypeId] = 1.0,
        [UnitTypeId.Degrees.TypeId] = Math.PI / 180.0,
        [UnitTypeId.Kilograms.TypeId] = 1.0,
        [UnitTypeId.KilogramsPerCubicMeter.TypeId] = 0.3048 * 0.3048 * 0.3048,
        [UnitTypeId.Pascals.TypeId] = 0.3048,
        [UnitTypeId.Kilopascals.TypeId] = 304.8,
        [UnitTypeId.Amperes.TypeId] = 1.0,
        [UnitTypeId.Volts.TypeId] = 0.3048 * 0.3048,
        [UnitTypeId.VoltAmperes.TypeId] = 0.3048 * 0.3048,
        [UnitTypeId.Watts.TypeId] = 0.3048 * 0.3048,
    };

    /// <summary>
    /// Celsius is converted below but is not in the table, so in this stub IsValidUnit and IsUnit
    /// give false for it, unlike Revit, where Celsius is a valid unit. The overload that takes a
    /// spec accepts any unit in the table for a spec other than length, area, volume and angle,
    /// while Revit checks the unit against every spec.
    /// </summary>
    public static bool IsValidUnit(ForgeTypeId unitTypeId) => unitTypeId is not null && InternalPerUnit.ContainsKey(unitTypeId.TypeId);
    public static bool IsUnit(ForgeTypeId typeId) => IsValidUnit(typeId);

    // Whether the unit measures the spec (lengths in length units, areas in area units, ...).
    public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) =>
        IsValidUnit(unitTypeId) && (specTypeId == SpecTypeId.Length ? new[] { UnitTypeId.Feet, UnitTypeId.Inches, UnitTypeId.Millimeters, UnitTypeId.Centimeters, UnitTypeId.Meters }.Contains(unitTypeId)
            : specTypeId == SpecTypeId.Area ? new[] { UnitTypeId.SquareFeet, UnitTypeId.SquareInches, UnitTypeId.SquareMeters }.Contains(unitTypeId)
            : specTypeId == SpecTypeId.Volume ? new[] { UnitTypeId.CubicFeet, UnitTypeId.CubicMeters }.Contains(unitTypeId)
            : specTypeId == SpecTypeId.Angle ? new[] { UnitTypeId.Degrees, UnitTypeId.Radians }.Contains(unitTypeId)
            : true);

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.Celsius) return value - 273.15;
        return value / Factor(unitTypeId);
    }

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.Celsius) return value + 273.15;
        return value * Factor(unitTypeId);
    }

    public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
        ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);

    private static double Factor(ForgeTypeId unitTypeId) =>
        unitTypeId is not null && InternalPerUnit.TryGetValue(unitTypeId.TypeId, out double f)
            ? f
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not a valid unit.");
}
