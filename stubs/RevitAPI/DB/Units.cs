// Stand-in for Revit's API (Autodesk.Revit.DB.Units, FormatOptions, SymbolTypeId, UnitFormatUtils): the document's display units per spec (metric by default: mm, m², m³), and formatting/parsing with them.
using System.Globalization;

namespace Autodesk.Revit.DB;

public static class SymbolTypeId
{
    public static ForgeTypeId Mm { get; } = new("autodesk.unit.symbol:mm-1.0.1");
    public static ForgeTypeId Cm { get; } = new("autodesk.unit.symbol:cm-1.0.1");
    public static ForgeTypeId Meter { get; } = new("autodesk.unit.symbol:meter-1.0.1");
    public static ForgeTypeId MSup2 { get; } = new("autodesk.unit.symbol:mSup2-1.0.1");
    public static ForgeTypeId MSup3 { get; } = new("autodesk.unit.symbol:mSup3-1.0.1");
    public static ForgeTypeId FootSingleQuote { get; } = new("autodesk.unit.symbol:footSingleQuote-1.0.1");
    public static ForgeTypeId FtSup2 { get; } = new("autodesk.unit.symbol:ftSup2-1.0.1");
    public static ForgeTypeId Degree { get; } = new("autodesk.unit.symbol:degree-1.0.1");

    internal static string Text(ForgeTypeId symbol) =>
        symbol == Mm ? "mm" : symbol == Cm ? "cm" : symbol == Meter ? "m" : symbol == MSup2 ? "m²" : symbol == MSup3 ? "m³"
        : symbol == FootSingleQuote ? "'" : symbol == FtSup2 ? "ft²" : symbol == Degree ? "°" : string.Empty;
}

public class FormatOptions : APIObject
{
    private ForgeTypeId unitTypeId = new();
    private ForgeTypeId symbolTypeId = new();

    public FormatOptions() { UseDefault = true; }
    public FormatOptions(ForgeTypeId unitTypeId) { this.unitTypeId = unitTypeId; }
    public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { this.unitTypeId = unitTypeId; this.symbolTypeId = symbolTypeId; }
    public FormatOptions(FormatOptions other) { unitTypeId = other.unitTypeId; symbolTypeId = other.symbolTypeId; Accuracy = other.Accuracy; UseDefault = other.UseDefault; }

    public bool UseDefault { get; set; }
    public double Accuracy { get; set; } = 1.0;
    public ForgeTypeId GetUnitTypeId() => unitTypeId;
    public ForgeTypeId GetSymbolTypeId() => symbolTypeId;
}

public class Units : APIObject
{
    private readonly Dictionary<string, FormatOptions> options = new();

    public Units(UnitSystem unitSystem)
    {
        bool metric = unitSystem == UnitSystem.Metric;
        options[SpecTypeId.Length.TypeId] = metric ? new FormatOptions(UnitTypeId.Millimeters, SymbolTypeId.Mm) { Accuracy = 1 } : new FormatOptions(UnitTypeId.Feet, SymbolTypeId.FootSingleQuote) { Accuracy = 0.01 };
        options[SpecTypeId.Area.TypeId] = metric ? new FormatOptions(UnitTypeId.SquareMeters, SymbolTypeId.MSup2) { Accuracy = 0.01 } : new FormatOptions(UnitTypeId.SquareFeet, SymbolTypeId.FtSup2) { Accuracy = 0.01 };
        options[SpecTypeId.Volume.TypeId] = metric ? new FormatOptions(UnitTypeId.CubicMeters, SymbolTypeId.MSup3) { Accuracy = 0.01 } : new FormatOptions(UnitTypeId.CubicFeet) { Accuracy = 0.01 };
        options[SpecTypeId.Angle.TypeId] = new FormatOptions(UnitTypeId.Degrees, SymbolTypeId.Degree) { Accuracy = 0.01 };
    }

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        new(options.TryGetValue(specTypeId.TypeId, out FormatOptions? f) ? f : new FormatOptions(new ForgeTypeId()) { Accuracy = 0.01 });

    internal string Format(ForgeTypeId specTypeId, double value, bool forEditing)
    {
        FormatOptions f = GetFormatOptions(specTypeId);
        double shown = UnitUtils.IsValidUnit(f.GetUnitTypeId()) ? UnitUtils.ConvertFromInternalUnits(value, f.GetUnitTypeId()) : value;
        double accuracy = f.Accuracy > 0 ? f.Accuracy : 0.01;
        shown = Math.Round(shown / accuracy) * accuracy;
        int decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(accuracy) - 1e-9));
        string text = shown.ToString("F" + decimals, CultureInfo.InvariantCulture);
        string symbol = SymbolTypeId.Text(f.GetSymbolTypeId());
        return forEditing || symbol.Length == 0 ? text : text + " " + symbol;
    }

    internal bool TryParse(ForgeTypeId specTypeId, string text, out double value)
    {
        value = 0;
        string trimmed = (text ?? string.Empty).Trim();
        var units = new (string symbol, ForgeTypeId unit)[]
        {
            ("mm", UnitTypeId.Millimeters), ("cm", UnitTypeId.Centimeters), ("m²", UnitTypeId.SquareMeters), ("m2", UnitTypeId.SquareMeters),
            ("m³", UnitTypeId.CubicMeters), ("m3", UnitTypeId.CubicMeters), ("ft²", UnitTypeId.SquareFeet), ("m", UnitTypeId.Meters), ("'", UnitTypeId.Feet), ("°", UnitTypeId.Degrees),
        };
        ForgeTypeId unit = GetFormatOptions(specTypeId).GetUnitTypeId();
        foreach (var (symbol, u) in units)
            if (trimmed.EndsWith(symbol, StringComparison.OrdinalIgnoreCase)) { trimmed = trimmed[..^symbol.Length].Trim(); unit = u; break; }
        // Only a number with at most one trailing symbol from the list is read, so a combined
        // feet-and-inches form such as 5' 6", which Revit's parser accepts, fails here.
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return false;
        value = UnitUtils.IsValidUnit(unit) ? UnitUtils.ConvertToInternalUnits(number, unit) : number;
        return true;
    }
}

public enum UnitSystem
{
    Imperial = 0,
    Metric = 1,
}

public static class UnitFormatUtils
{
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) => units.Format(specTypeId, value, forEditing);
    /// <summary>
    /// The FormatValueOptions argument is ignored in this stub, so the text always follows the
    /// given Units alone, while Revit applies the options it is given.
    /// </summary>
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions options) => units.Format(specTypeId, value, forEditing);
    public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value) => units.TryParse(specTypeId, stringToParse, out value);
}

public class FormatValueOptions : APIObject
{
    /// <summary>
    /// Empty body in this stub, so the options are not kept, while Revit stores them for
    /// formatting.
    /// </summary>
    public void SetFormatOptions(FormatOptions formatOptions) { }
}
