/*
 * Parses and converts lengths, areas and volumes between Revit internal units (feet, square feet,
 * cubic feet) and display units such as millimeters, meters or the project's own formats. Most
 * conversions first try the Revit UnitUtils API with a ForgeTypeId and drop back to the fixed
 * factors declared below when the id cannot be read or the call throws. Text input flows from
 * ParseLengthToMm or ParseLengthToInternal into ParseProjectLength, which tries Revit's
 * UnitFormatUtils.TryParse against the document units and then local parsers for feet-inch
 * notation, metric suffixes, fractions and bare numbers. Number and ParseNumber act as the shared
 * gate that rejects null, bool and non-finite values, and ValidateSignAndZero applies the negative
 * and zero rules at the end of each parse. The class keeps no mutable state, only constants and
 * compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Revit
{
    /// <summary>Length, area and volume conversions between internal and display units.</summary>
    public static class Units
    {
        /// <summary>
        /// The length factors follow from one foot being exactly 0.3048 m, and the area and volume
        /// factors are its square and cube, e.g. 0.3048 × 0.3048 = 0.09290304. They are used
        /// whenever the Revit unit API cannot be used.
        /// </summary>
        public const double MmPerFoot = 304.8;
        public const double CmPerFoot = 30.48;
        public const double MetersPerFoot = 0.3048;
        public const double SqMetersPerSqFoot = 0.09290304;
        public const double CuMetersPerCuFoot = 0.028316846592;
        /// <summary>
        /// Accepts one optional sign, digits with at most one '.' or ',' decimal separator (or a
        /// leading separator as in ',5'), and an optional exponent; '2,5' passes while '1.234,5'
        /// fails because a second separator is not allowed.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"^[+-]?(?:\d+(?:[.,]\d*)?|[.,]\d+)(?:[eE][+-]?\d+)?$", RegexOptions.Compiled);
        /// <summary>
        /// Unsigned fractions such as '3/8', with spaces allowed around the slash; the mixed form
        /// on the next line adds a whole part joined by spaces or a hyphen, as in '6 1/2' or
        /// '6-1/2'.
        /// </summary>
        private static readonly Regex PureFractionRegex = new Regex(@"^(\d+)\s*/\s*(\d+)$", RegexOptions.Compiled);
        private static readonly Regex MixedFractionRegex = new Regex(@"^(\d+)(?:\s+|-)(\d+)\s*/\s*(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// The lazy first group stops at the earliest foot marker (an apostrophe, or 'feet'/'ft'
        /// starting at a word boundary, with an optional dot), so 5'-6" splits into '5' and '-6"';
        /// the second group is everything after the marker.
        /// </summary>
        private static readonly Regex FeetSplitRegex = new Regex(@"^(.*?)(?:'|\b(?:feet|ft)\.?)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches only when the inch marker ends the text, capturing what precedes a double quote
        /// or 'in', 'inch', 'inches'.
        /// </summary>
        private static readonly Regex InchesSuffixRegex = new Regex(@"^(.*?)(?:""|\b(?:inches|inch|in)\.?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Requires the whole string to be one signed number, optionally with spaces after the
        /// sign, followed by mm, cm or m; '12,5 cm' and '- 40mm' match, while '1 m 20 cm' does not.
        /// </summary>
        private static readonly Regex MetricSuffixRegex = new Regex(@"^([+-]?\s*\d+(?:[.,]\d+)?)\s*(mm|cm|m)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Looks for any quote or prime character, typographic ones included, or a whole-word feet
        /// or inch unit; a single match anywhere sends text to the feet-inch parser.
        /// </summary>
        private static readonly Regex ImperialHintRegex = new Regex(@"(?:'|""|\u2032|\u2033|\u2018|\u2019|\u201c|\u201d|\b(?:ft|feet|in|inch|inches)\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Rejects null and bool up front, checks doubles and floats for NaN and infinity, converts
        /// the integer kinds and decimal directly, and parses every other type from its trimmed
        /// ToString text. Text must pass NumberRegex first, then a comma decimal separator becomes
        /// a dot for an invariant-culture parse, so '2,5' yields 2.5.
        /// </summary>
        public static double ParseNumber(object value)
        {
            if (value == null || value is bool) throw new ArgumentException("Enter a number without thousands separators");
            if (value is double doubleValue)
            {
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue)) throw new ArgumentException("Number must be finite");
                return doubleValue;
            }
            if (value is float floatValue)
            {
                if (float.IsNaN(floatValue) || float.IsInfinity(floatValue)) throw new ArgumentException("Number must be finite");
                return floatValue;
            }
            if (value is int || value is long || value is short || value is byte || value is sbyte || value is uint || value is ulong || value is ushort || value is decimal)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            string text = (value.ToString() ?? string.Empty).Trim();
            if (!NumberRegex.IsMatch(text)) throw new ArgumentException("Enter a number without thousands separators");
            // An exponent that overflows, as in '1e400', passes the regex but ends in the 'Number
            // must be finite' error whether TryParse fails or returns infinity.
            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed))
                throw new ArgumentException("Number must be finite");
            return parsed;
        }

        /// <summary>
        /// Returns the shortest invariant general-format text that parses back to exactly the same
        /// double, trying 1 to 17 significant digits. For 0.1 the G1 text '0.1' already
        /// round-trips; for 1.0/3 the loop continues until G16 gives '0.3333333333333333'.
        /// </summary>
        public static string FormatFiniteNumber(object value)
        {
            if (value == null || value is bool) throw new ArgumentException("Number must be finite");
            double number;
            try { number = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { throw new ArgumentException("Number must be finite"); }
            if (double.IsNaN(number) || double.IsInfinity(number)) throw new ArgumentException("Number must be finite");
            for (int significant = 1; significant <= 17; significant++)
            {
                string candidate = number.ToString("G" + significant.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                if (double.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed == number) return candidate;
            }
            return number.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses each optional argument through ParseNumber, treating null as 0, and returns
        /// internal and metric values keyed by ordinal unit names, each passed to PyText.Round with
        /// its own digit count. With feet = 1 the raw products are 304.8 mm, 30.48 cm and 0.3048 m
        /// before that step.
        /// </summary>
        public static Dictionary<string, double> ConvertRevitInternalLengthAndAreaUnits(object feet = null, object sqft = null, object cuft = null)
        {
            double feetValue = feet is string feetText ? ParseNumber(feetText) : feet == null ? 0.0 : ParseNumber(feet);
            double sqftValue = sqft is string sqftText ? ParseNumber(sqftText) : sqft == null ? 0.0 : ParseNumber(sqft);
            double cuftValue = cuft is string cuftText ? ParseNumber(cuftText) : cuft == null ? 0.0 : ParseNumber(cuft);
            return new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["feet"] = PyText.Round(feetValue, 6),
                ["mm"] = PyText.Round(feetValue * MmPerFoot, 3),
                ["cm"] = PyText.Round(feetValue * CmPerFoot, 4),
                ["m"] = PyText.Round(feetValue * MetersPerFoot, 5),
                ["sqft"] = PyText.Round(sqftValue, 4),
                ["sqm"] = PyText.Round(sqftValue * SqMetersPerSqFoot, 4),
                ["cuft"] = PyText.Round(cuftValue, 4),
                ["cum"] = PyText.Round(cuftValue * CuMetersPerCuFoot, 4)
            };
        }

        /// <summary>
        /// Aliases that forward, directly or through another alias, to conversions below that try
        /// the Revit unit identifier first and use the class constants when it is unavailable.
        /// </summary>
        public static double FeetToMillimeters(double feet) => InternalToMillimeters(feet);
        public static double MillimetersToFeet(double mm) => MillimetersToInternal(mm);
        public static double FeetToCentimeters(double feet) => ConvertFeetToCm(feet);
        public static double CentimetersToFeet(double cm) => ConvertCmToFeet(cm);
        /// <summary>
        /// The three-argument private overload is chosen here, so the Revit meters id is tried and
        /// 0.3048 is used when the id cannot be read or the API call fails.
        /// </summary>
        public static double FeetToMeters(double feet) => ConvertLengthFromInternal(feet, SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Meters), MetersPerFoot);
        public static double MetersToFeet(double meters) => ConvertLengthToInternal(meters, SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Meters), 1.0 / MetersPerFoot);
        public static double SquareFeetToSquareMeters(double sqFt) => FromInternalArea(sqFt, SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.SquareMeters));
        public static double SquareMetersToSquareFeet(double sqM) => ToInternalArea(sqM, SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.SquareMeters));
        public static double SqFtToSqM(double sqFt) => SquareFeetToSquareMeters(sqFt);
        public static double SqMToSqFt(double sqM) => SquareMetersToSquareFeet(sqM);

        /// <summary>
        /// Passes the input through Number to reject NaN and infinity, then asks Revit to convert
        /// from internal cubic feet when cubic meters is a valid volume unit. Any exception from
        /// the Revit calls is swallowed and the constant used instead, e.g. 10 cu ft gives
        /// 0.28316846592 cu m.
        /// </summary>
        public static double CubicFeetToCubicMeters(double cuFt)
        {
            double value = Number(cuFt);
            try
            {
                Autodesk.Revit.DB.ForgeTypeId target = Autodesk.Revit.DB.UnitTypeId.CubicMeters;
                if (Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Volume, target))
                    return Number(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(value, target));
            }
            catch { }
            return value * CuMetersPerCuFoot;
        }

        /// <summary>
        /// Inverse of CubicFeetToCubicMeters with the same fallback rule; dividing by the constant
        /// makes 1 cu m come out near 35.3147 cu ft.
        /// </summary>
        public static double CubicMetersToCubicFeet(double cuM)
        {
            double value = Number(cuM);
            try
            {
                Autodesk.Revit.DB.ForgeTypeId source = Autodesk.Revit.DB.UnitTypeId.CubicMeters;
                if (Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Volume, source))
                    return Number(Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(value, source));
            }
            catch { }
            return value / CuMetersPerCuFoot;
        }

        public static double CuFtToCuM(double cuFt) => CubicFeetToCubicMeters(cuFt);
        public static double CuMToCuFt(double cuM) => CubicMetersToCubicFeet(cuM);

        /// <summary>
        /// Evaluates the getter inside a try so that a failure when reading a UnitTypeId property
        /// is caught here and turned into null; callers treat null as the signal to use the fixed
        /// factors.
        /// </summary>
        private static Autodesk.Revit.DB.ForgeTypeId SafeUnitTypeId(Func<Autodesk.Revit.DB.ForgeTypeId> getter)
        {
            try { return getter(); }
            catch { return null; }
        }

        private static Autodesk.Revit.DB.ForgeTypeId SafeSpecTypeId(Func<Autodesk.Revit.DB.ForgeTypeId> getter)
        {
            try { return getter(); }
            catch { return null; }
        }

        /// <summary>
        /// Finiteness gate used by the conversions: same type rules as ParseNumber with its own
        /// message for null and bool, and any other type, such as a string, handed on to
        /// ParseNumber.
        /// </summary>
        private static double Number(object value)
        {
            if (value is bool || value == null) throw new ArgumentException("A finite numeric quantity is required");
            if (value is double doubleValue)
            {
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue)) throw new ArgumentException("Number must be finite");
                return doubleValue;
            }
            if (value is float floatValue)
            {
                if (float.IsNaN(floatValue) || float.IsInfinity(floatValue)) throw new ArgumentException("Number must be finite");
                return floatValue;
            }
            if (value is int || value is long || value is short || value is byte || value is sbyte || value is uint || value is ulong || value is ushort || value is decimal)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return ParseNumber(value);
        }

        /// <summary>
        /// Maps typographic primes and curly single quotes to an apostrophe, double primes and
        /// curly double quotes to a straight double quote, and the minus sign and en dash to a
        /// hyphen, so the regexes and marker counting below only deal with ASCII markers. The text
        /// itself comes from TurkishText.ToUnicode.
        /// </summary>
        private static string NormalizeImperialQuotes(object rawText)
        {
            return TurkishText.ToUnicode(rawText, false)
                .Replace('′', '\'')
                .Replace('’', '\'')
                .Replace('‘', '\'')
                .Replace('″', '"')
                .Replace('”', '"')
                .Replace('“', '"')
                .Replace('−', '-')
                .Replace('–', '-');
        }

        /// <summary>
        /// Shared final check: the value is rechecked for finiteness, a negative value fails when
        /// allowNegative is false, and with allowZero false anything within 1e-12 of zero counts as
        /// zero, so 5e-13 is rejected as well as 0.
        /// </summary>
        private static double ValidateSignAndZero(double result, bool allowNegative = true, bool allowZero = true)
        {
            double value = Number(result);
            if (!allowNegative && value < 0.0) throw new ArgumentException("Length cannot be negative");
            if (!allowZero && Math.Abs(value) <= 1e-12) throw new ArgumentException("Length must be nonzero");
            return value;
        }

        /// <summary>
        /// Reports whether input carries its own unit. Null, bool and boxed int, long, double,
        /// float and decimal values return false, while text returns true for any imperial marker,
        /// a trailing mm/cm/m suffix or a slash; '12 mm', '3/4' and '6"' are true, '12' is false.
        /// </summary>
        public static bool HasExplicitLengthUnitNotation(object value)
        {
            if (value == null || value is bool || value is int || value is long || value is double || value is float || value is decimal) return false;
            string normalized = NormalizeImperialQuotes(value).Trim();
            if (normalized.Length == 0) return false;
            if (ImperialHintRegex.IsMatch(normalized)) return true;
            if (MetricSuffixRegex.IsMatch(normalized)) return true;
            if (normalized.IndexOf('/') >= 0) return true;
            return false;
        }

        /// <summary>
        /// Parses one unsigned part of a feet-inch value: a pure fraction, a mixed number, or a
        /// decimal via ParseNumber. A leading sign is refused because the sign belongs to the whole
        /// length; '6 1/2' and '6-1/2' both give 6.5 and '3/0' fails on the denominator. Digit runs
        /// too large for int make int.Parse throw OverflowException instead of ArgumentException.
        /// </summary>
        private static double ParseNonnegativeMixedOrDecimal(string token)
        {
            string clean = token.Trim();
            if (clean.Length == 0 || clean[0] == '+' || clean[0] == '-') throw new ArgumentException("Invalid fractional length component: '" + token + "'");
            Match pure = PureFractionRegex.Match(clean);
            if (pure.Success)
            {
                int numerator = int.Parse(pure.Groups[1].Value, CultureInfo.InvariantCulture);
                int denominator = int.Parse(pure.Groups[2].Value, CultureInfo.InvariantCulture);
                if (denominator <= 0) throw new ArgumentException("Fraction denominator must be positive");
                return (double)numerator / denominator;
            }
            Match mixed = MixedFractionRegex.Match(clean);
            if (mixed.Success)
            {
                int whole = int.Parse(mixed.Groups[1].Value, CultureInfo.InvariantCulture);
                int numerator = int.Parse(mixed.Groups[2].Value, CultureInfo.InvariantCulture);
                int denominator = int.Parse(mixed.Groups[3].Value, CultureInfo.InvariantCulture);
                if (denominator <= 0) throw new ArgumentException("Fraction denominator must be positive");
                return whole + (double)numerator / denominator;
            }
            double decimalValue = ParseNumber(clean);
            if (decimalValue < 0.0) throw new ArgumentException("Negative component not allowed inside compound imperial length");
            return decimalValue;
        }

        /// <summary>Parses feet/inch strings, including fractional inches.</summary>
        public static double ParseFractionalImperialLength(object valueStr, bool allowNegative = true, bool allowZero = true)
        {
            // Strips one leading sign, counts apostrophes and double quotes, then splits at the
            // first foot marker; text after it, minus one optional hyphen, is read as inches with
            // or without an inch marker, and without a foot marker the text must end in an inch
            // marker. 5'-6 1/2" gives 5 + 6.5/12 ≈ 5.5417 ft, '-2 ft 3 in' gives -2.25 and 9"
            // gives 0.75.
            if (valueStr == null || valueStr is bool) throw new ArgumentException("An imperial length string is required");
            string text = NormalizeImperialQuotes(valueStr).Trim();
            if (text.Length == 0) throw new ArgumentException("An imperial length string cannot be empty");
            double sign = 1.0;
            if (text[0] == '+' || text[0] == '-')
            {
                if (text[0] == '-') sign = -1.0;
                text = text.Substring(1).Trim();
                // A second sign, as in '+-5'', or a sign with nothing after it is rejected.
                if (text.Length == 0 || text[0] == '+' || text[0] == '-') throw new ArgumentException("Invalid sign in imperial length: '" + valueStr + "'");
            }
            int footMarkers = 0;
            int inchMarkers = 0;
            foreach (char marker in text)
            {
                if (marker == '\'') footMarkers++;
                else if (marker == '"') inchMarkers++;
            }
            // More than one apostrophe or double quote cannot be split unambiguously, so text like
            // 5'6' is refused; word markers are not counted here and are caught by the duplicate
            // check below.
            if (footMarkers > 1 || inchMarkers > 1) throw new ArgumentException("Ambiguous quote markers in imperial length: '" + valueStr + "'");
            Match feetMatch = FeetSplitRegex.Match(text);
            if (feetMatch.Success)
            {
                string feetToken = feetMatch.Groups[1].Value.Trim();
                string remainder = feetMatch.Groups[2].Value.Trim();
                if (feetToken.Length == 0) throw new ArgumentException("Missing feet value before foot marker: '" + valueStr + "'");
                // A second foot marker in the remainder, such as the 'ft' in '5 ft 6 ft', means
                // feet were given twice.
                if (FeetSplitRegex.IsMatch(remainder)) throw new ArgumentException("Duplicate foot marker in imperial length: '" + valueStr + "'");
                double feet = ParseNonnegativeMixedOrDecimal(feetToken);
                double inches = 0.0;
                if (remainder.Length > 0)
                {
                    // The hyphen is the usual separator in text like 5'-6"; it is dropped once,
                    // and a hyphen with nothing after it is an error.
                    if (remainder.StartsWith("-", StringComparison.Ordinal))
                    {
                        remainder = remainder.Substring(1).Trim();
                        if (remainder.Length == 0) throw new ArgumentException("Trailing separator in imperial length: '" + valueStr + "'");
                    }
                    Match inchMatch = InchesSuffixRegex.Match(remainder);
                    // A remainder without an inch marker is still read as inches, so 5' 6 gives
                    // 5.5 ft.
                    string inchToken = inchMatch.Success ? inchMatch.Groups[1].Value.Trim() : remainder;
                    if (inchToken.Length == 0) throw new ArgumentException("Missing inches value in imperial length: '" + valueStr + "'");
                    inches = ParseNonnegativeMixedOrDecimal(inchToken);
                }
                // Inches are divided by 12 and the sign is applied to the whole sum before the
                // sign and zero rules run.
                return ValidateSignAndZero(sign * (feet + inches / 12.0), allowNegative, allowZero);
            }
            Match inchesOnly = InchesSuffixRegex.Match(text);
            if (inchesOnly.Success)
            {
                string inchToken = inchesOnly.Groups[1].Value.Trim();
                if (inchToken.Length == 0) throw new ArgumentException("Missing inches value before inch marker: '" + valueStr + "'");
                double inches = ParseNonnegativeMixedOrDecimal(inchToken);
                return ValidateSignAndZero(sign * (inches / 12.0), allowNegative, allowZero);
            }
            // Text with neither a foot nor an inch marker, such as a bare '5', ends here.
            throw new ArgumentException("Value does not carry valid imperial feet/inches notation: '" + valueStr + "'");
        }

        /// <summary>
        /// Lower-cased identifier text of a Revit unit, or an empty string for null, used by the
        /// substring tests below; ToString is used when reading TypeId throws.
        /// </summary>
        private static string UnitIdToken(Autodesk.Revit.DB.ForgeTypeId unitId)
        {
            if (unitId == null) return string.Empty;
            try { return (unitId.TypeId ?? string.Empty).ToLowerInvariant(); }
            catch { return (unitId.ToString() ?? string.Empty).ToLowerInvariant(); }
        }

        /// <summary>
        /// Treats any id containing a feet, foot, ft or inch fragment as imperial, which includes
        /// feet-and-fractional-inches ids; the empty token from null is not imperial.
        /// </summary>
        private static bool IsImperialUnitId(Autodesk.Revit.DB.ForgeTypeId unitId)
        {
            string token = UnitIdToken(unitId);
            return token.Contains("feet") || token.Contains("foot") || token.Contains("ft") ||
                token.Contains("inch") || token.Contains("fractionalinches") || token.Contains("feetfractionalinches");
        }

        /// <summary>
        /// True only for inch-based ids without a feet fragment, so a pure inches id matches and
        /// feet-and-fractional-inches does not; this decides when a bare number is divided by 12.
        /// </summary>
        private static bool IsInchUnitId(Autodesk.Revit.DB.ForgeTypeId unitId)
        {
            string token = UnitIdToken(unitId);
            return (token.Contains("inch") || token == "in") && !token.Contains("feet") && !token.Contains("foot") && !token.Contains("ft");
        }

        /// <summary>
        /// Private helper for fixed units: tries Revit only when the id is non-null and valid for
        /// length, and on a null or invalid id or any thrown error multiplies by the caller's
        /// fallback factor. The public overloads with the same name take an object or a string
        /// token instead.
        /// </summary>
        private static double ConvertLengthToInternal(double numVal, Autodesk.Revit.DB.ForgeTypeId unitId, double fallbackFactorToFeet)
        {
            if (unitId != null)
            {
                try
                {
                    if (Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Length, unitId))
                        return Number(Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(numVal, unitId));
                }
                catch { }
            }
            return Number(numVal * fallbackFactorToFeet);
        }

        /// <summary>
        /// Mirror of the helper above for converting out of internal feet, with the same fallback
        /// rule.
        /// </summary>
        private static double ConvertLengthFromInternal(double feetVal, Autodesk.Revit.DB.ForgeTypeId unitId, double fallbackFactorFromFeet)
        {
            if (unitId != null)
            {
                try
                {
                    if (Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Length, unitId))
                        return Number(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(feetVal, unitId));
                }
                catch { }
            }
            return Number(feetVal * fallbackFactorFromFeet);
        }

        /// <summary>
        /// Derives a feet-per-unit factor from the id text when the Revit API cannot be used.
        /// Millimeter and centimeter are tested before meter because their names contain 'meter',
        /// and inch before the general imperial test so inch ids get 1/12 rather than 1; a
        /// millimeters id yields 1/304.8. Unrecognised ids throw.
        /// </summary>
        private static double FallbackFactorToFeet(Autodesk.Revit.DB.ForgeTypeId unitId)
        {
            string token = UnitIdToken(unitId);
            if (token.Contains("millimeter") || token == "mm") return 1.0 / MmPerFoot;
            if (token.Contains("centimeter") || token == "cm") return 1.0 / CmPerFoot;
            if ((token.Contains("meter") && !token.Contains("milli") && !token.Contains("centi")) || token == "m") return 1.0 / MetersPerFoot;
            if (IsInchUnitId(unitId)) return 1.0 / 12.0;
            if (IsImperialUnitId(unitId)) return 1.0;
            throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
        }

        /// <summary>
        /// Reciprocal of FallbackFactorToFeet, e.g. 304.8 for millimeters, throwing the same
        /// exception for unrecognised ids.
        /// </summary>
        private static double FallbackFactorFromFeet(Autodesk.Revit.DB.ForgeTypeId unitId)
        {
            return 1.0 / FallbackFactorToFeet(unitId);
        }

        /// <summary>
        /// Converts a value in the given unit to internal feet. Strings with any imperial marker
        /// are parsed as feet-inch text and the unit id is ignored, so "2'" gives 2.0 even with a
        /// millimeters id. Other input goes through Number and then Revit; an invalid length unit
        /// is rethrown as ArgumentException, while other exceptions use the id-derived fallback
        /// factor.
        /// </summary>
        public static double ConvertToInternalUnits(object valueStr, Autodesk.Revit.DB.ForgeTypeId fromForgeUnitTypeId)
        {
            if (fromForgeUnitTypeId == null) throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
            if (valueStr is string textValue && ImperialHintRegex.IsMatch(NormalizeImperialQuotes(textValue)))
                return ParseFractionalImperialLength(textValue, true, true);
            double numVal = Number(valueStr);
            try
            {
                if (!Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Length, fromForgeUnitTypeId))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return Number(Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(numVal, fromForgeUnitTypeId));
            }
            catch (ArgumentException) { throw; }
            catch { return Number(numVal * FallbackFactorToFeet(fromForgeUnitTypeId)); }
        }

        /// <summary>
        /// Same rules in the other direction, without the feet-inch text shortcut: the value must
        /// already be numeric feet or numeric text.
        /// </summary>
        public static double ConvertFromInternalUnits(object value, Autodesk.Revit.DB.ForgeTypeId toForgeUnitTypeId)
        {
            if (toForgeUnitTypeId == null) throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
            double val = Number(value);
            try
            {
                if (!Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Length, toForgeUnitTypeId))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return Number(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(val, toForgeUnitTypeId));
            }
            catch (ArgumentException) { throw; }
            catch { return Number(val * FallbackFactorFromFeet(toForgeUnitTypeId)); }
        }

        /// <summary>
        /// Converts internal feet to the given unit, defaulting to millimeters; if even the
        /// millimeters id cannot be read, multiplies by 304.8 directly.
        /// </summary>
        public static double ConvertLengthFromInternal(double feetValue, Autodesk.Revit.DB.ForgeTypeId toUnitTypeId = null)
        {
            Autodesk.Revit.DB.ForgeTypeId target = toUnitTypeId ?? SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Millimeters);
            if (target != null) return ConvertFromInternalUnits(feetValue, target);
            return Number(feetValue * MmPerFoot);
        }

        /// <summary>
        /// The trimmed, lower-cased token picks the target unit, with null meaning mm; feet come
        /// back unchanged and inches are feet times 12, so 0.5 ft with 'in' gives 6. Any other
        /// token throws.
        /// </summary>
        public static double ConvertLengthFromInternal(double feetValue, string unitToken)
        {
            double val = Number(feetValue);
            string token = (unitToken ?? "mm").Trim().ToLowerInvariant();
            switch (token)
            {
                case "mm": case "millimeter": case "millimeters": return InternalToMillimeters(val);
                case "cm": case "centimeter": case "centimeters": return ConvertFeetToCm(val);
                case "m": case "meter": case "meters": return FeetToMeters(val);
                case "ft": case "foot": case "feet": return Number(val);
                case "in": case "inches": case "inch": return val * 12.0;
                default: throw new ArgumentException("Unsupported length unit token: '" + unitToken + "'");
            }
        }

        /// <summary>
        /// Takes object input so strings with imperial markers still reach the feet-inch parser
        /// inside ConvertToInternalUnits; bare values default to millimeters, with a plain division
        /// by 304.8 if the id lookup fails.
        /// </summary>
        public static double ConvertLengthToInternal(object value, Autodesk.Revit.DB.ForgeTypeId fromUnitTypeId = null)
        {
            Autodesk.Revit.DB.ForgeTypeId source = fromUnitTypeId ?? SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Millimeters);
            if (source != null) return ConvertToInternalUnits(value, source);
            return Number(value) / MmPerFoot;
        }

        /// <summary>
        /// Token-based inverse of the overload above; 'in' divides by 12, so 18 inches gives 1.5
        /// ft.
        /// </summary>
        public static double ConvertLengthToInternal(double value, string unitToken)
        {
            double val = Number(value);
            string token = (unitToken ?? "mm").Trim().ToLowerInvariant();
            switch (token)
            {
                case "mm": case "millimeter": case "millimeters": return MillimetersToInternal(val);
                case "cm": case "centimeter": case "centimeters": return ConvertCmToFeet(val);
                case "m": case "meter": case "meters": return MetersToFeet(val);
                case "ft": case "foot": case "feet": return Number(val);
                case "in": case "inches": case "inch": return Number(val / 12.0);
                default: throw new ArgumentException("Unsupported length unit token: '" + unitToken + "'");
            }
        }

        /// <summary>
        /// Alias overloads; the Document overload reorders its arguments for ParseLengthToInternal
        /// and carries the sign, zero and bareIsMm flags.
        /// </summary>
        public static double ToInternalLength(double value, Autodesk.Revit.DB.ForgeTypeId unitTypeId = null) => ConvertLengthToInternal(value, unitTypeId);
        public static double ToInternalLength(double value, string unitToken) => ConvertLengthToInternal(value, unitToken);
        public static double ToInternalLength(object value, Autodesk.Revit.DB.ForgeTypeId unitTypeId = null) => ConvertLengthToInternal(value, unitTypeId);
        public static double ToInternalLength(Autodesk.Revit.DB.Document doc, object text, bool allowNegative = true, bool allowZero = true, bool bareIsMm = false)
            => ParseLengthToInternal(text, doc, allowNegative, allowZero, bareIsMm);

        public static double FromInternalLength(double feetValue, Autodesk.Revit.DB.ForgeTypeId unitTypeId = null) => ConvertLengthFromInternal(feetValue, unitTypeId);

        /// <summary>
        /// Converts to the document's length display unit; a null document or a null unit id gives
        /// millimeters, while a closed document throws from SafeDocLengthUnitId.
        /// </summary>
        public static double FromInternalLength(Autodesk.Revit.DB.Document doc, double feetValue)
        {
            if (doc == null) return InternalToMillimeters(feetValue);
            var u = SafeDocLengthUnitId(doc);
            return u != null ? ConvertFromInternalUnits(feetValue, u) : InternalToMillimeters(feetValue);
        }

        /// <summary>
        /// Reads text that matches MetricSuffixRegex; spaces inside the number part are removed, so
        /// '- 12.5 cm' becomes -12.5 and converts through the token overload to about -0.4101 ft.
        /// </summary>
        private static double ParseExplicitMetricLengthFeet(string text)
        {
            Match m = MetricSuffixRegex.Match(text.Trim());
            if (!m.Success) throw new ArgumentException("Not an explicit metric length string: '" + text + "'");
            double num = ParseNumber(m.Groups[1].Value.Replace(" ", ""));
            string unit = m.Groups[2].Value.ToLowerInvariant();
            return ConvertLengthToInternal(num, unit);
        }

        /// <summary>
        /// Returns the document's length format unit, null for a null document, and throws for a
        /// document that is no longer valid; Units and FormatOptions are disposed after the read.
        /// Unlike GetActiveProjectDisplayUnitsForgeTypeIdForLength it does not check the unit
        /// against the length spec.
        /// </summary>
        private static Autodesk.Revit.DB.ForgeTypeId SafeDocLengthUnitId(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return null;
            if (!doc.IsValidObject) throw new ArgumentException("An open document is required to determine project units");
            using (var u = doc.GetUnits())
            using (var f = u.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length))
                return f.GetUnitTypeId();
        }

        /// <summary>
        /// Central length parser returning internal feet. Numeric non-string input is read in
        /// defaultUnitTypeId or else the project display unit. Text goes first to Revit's
        /// UnitFormatUtils.TryParse with the document units, then to local parsers in order:
        /// imperial markers, metric suffix, fractions, and a bare number in the default or document
        /// unit. Every successful path ends in ValidateSignAndZero.
        /// </summary>
        public static double ParseProjectLength(Autodesk.Revit.DB.Document doc, object text, bool allowNegative = true, bool allowZero = true, Autodesk.Revit.DB.ForgeTypeId defaultUnitTypeId = null)
        {
            if (text == null || text is bool) throw new ArgumentException("Enter a valid length in project units.");
            if (!(text is string) && text is IConvertible)
            {
                // A bare 1000 in a millimeters project becomes 1000/304.8 ≈ 3.2808 ft; without a
                // document or explicit unit there is nothing to read it in, so it throws.
                double numericProject = Number(text);
                Autodesk.Revit.DB.ForgeTypeId projectUnits = defaultUnitTypeId;
                if (projectUnits == null && doc != null) projectUnits = GetActiveProjectDisplayUnitsForgeTypeIdForLength(doc);
                if (projectUnits == null) throw new ArgumentException("An open document or explicit unit is required to convert bare numeric length.");
                return ValidateSignAndZero(ConvertToInternalUnits(numericProject, projectUnits), allowNegative, allowZero);
            }
            // Non-numeric objects are turned into text by TurkishText.ToUnicode before trimming
            // and quote normalisation.
            string s = TurkishText.ToUnicode(text, false).Trim();
            if (s.Length == 0) throw new ArgumentException("Enter a non-empty length in project units.");
            string normalized = NormalizeImperialQuotes(s).Trim();
            bool revitParseFailed = false;
            if (doc != null)
            {
                if (!doc.IsValidObject) throw new ArgumentException("An open document is required to determine project units");
                // Only errors other than ArgumentException are absorbed here, and they clear the
                // failure flag so the later paths, the bare-number one included, stay open; an
                // ArgumentException from ValidateSignAndZero still reaches the caller.
                try
                {
                    using (Autodesk.Revit.DB.Units u = doc.GetUnits())
                    {
                        if (Autodesk.Revit.DB.UnitFormatUtils.TryParse(u, Autodesk.Revit.DB.SpecTypeId.Length, normalized, out double value))
                            return ValidateSignAndZero(value, allowNegative, allowZero);
                        // Retries with a dot when the text has a comma but no dot, giving
                        // decimal-comma input such as '2,5' a second chance as '2.5'.
                        if (normalized.IndexOf(',') >= 0 && normalized.IndexOf('.') < 0 &&
                            Autodesk.Revit.DB.UnitFormatUtils.TryParse(u, Autodesk.Revit.DB.SpecTypeId.Length, normalized.Replace(',', '.'), out value))
                            return ValidateSignAndZero(value, allowNegative, allowZero);
                        // Records that Revit saw the text and refused it; this blocks the
                        // bare-number path at the end while leaving the explicit-unit parsers
                        // below available.
                        revitParseFailed = true;
                    }
                }
                catch (Exception ex) when (!(ex is ArgumentException)) { revitParseFailed = false; }
            }
            // Explicit notation is parsed locally even after a Revit refusal; the sign and zero
            // rules run inside the imperial parser and again here.
            if (ImperialHintRegex.IsMatch(normalized)) return ValidateSignAndZero(ParseFractionalImperialLength(normalized, allowNegative, allowZero), allowNegative, allowZero);
            if (MetricSuffixRegex.IsMatch(normalized)) return ValidateSignAndZero(ParseExplicitMetricLengthFeet(normalized), allowNegative, allowZero);
            // A slash without a unit symbol is accepted only when the default or document unit is
            // imperial: '1 1/2' means 1.5 ft in a feet unit and 1.5/12 = 0.125 ft in an inches
            // unit. With no document and no default the unit is null, which is not imperial, so
            // the text is refused.
            if (normalized.IndexOf('/') >= 0)
            {
                Autodesk.Revit.DB.ForgeTypeId imperialUnit = defaultUnitTypeId ?? SafeDocLengthUnitId(doc);
                if (IsImperialUnitId(imperialUnit))
                {
                    // The sign is taken off by hand because ParseNonnegativeMixedOrDecimal rejects
                    // signed tokens.
                    double fractionSign = normalized.StartsWith("-", StringComparison.Ordinal) ? -1.0 : 1.0;
                    string fractionToken = (normalized[0] == '+' || normalized[0] == '-') ? normalized.Substring(1).Trim() : normalized;
                    double fraction = fractionSign * ParseNonnegativeMixedOrDecimal(fractionToken);
                    if (IsInchUnitId(imperialUnit)) fraction /= 12.0;
                    return ValidateSignAndZero(fraction, allowNegative, allowZero);
                }
                throw new ArgumentException("Fractional length requires an explicit unit symbol (e.g. 1'-6 1/2\" or 6\").");
            }
            // Reached when Revit refused the text and no explicit notation was found, so a plain
            // number the project format rejected is not reinterpreted.
            if (revitParseFailed) throw new ArgumentException("Enter a valid length in the displayed project units: '" + s + "'");
            double plainNumber = ParseNumber(normalized);
            // Bare numbers are read in the default unit or the document's length unit, e.g. 300 in
            // a millimeters project gives about 0.9843 ft.
            Autodesk.Revit.DB.ForgeTypeId oldTypeId = defaultUnitTypeId ?? SafeDocLengthUnitId(doc);
            if (oldTypeId == null) throw new ArgumentException("An open document or explicit unit is required to parse bare length input.");
            return ValidateSignAndZero(ConvertToInternalUnits(plainNumber, oldTypeId), allowNegative, allowZero);
        }

        /// <summary>
        /// Converts a bare number to millimeters by unit token: empty or null means mm, cm
        /// multiplies by 10 and m by 1000, ft and in go through feet, and 'project' reads the
        /// number in the document's display unit. So 2.5 with 'm' gives 2500 mm and 3 with 'in'
        /// gives 76.2 mm. Unknown tokens throw.
        /// </summary>
        private static double BareNumberToMm(object numVal, string defaultUnit = "mm", Autodesk.Revit.DB.Document doc = null, bool allowNegative = true, bool allowZero = true)
        {
            double n = Number(numVal);
            string u = (defaultUnit ?? "mm").Trim().ToLowerInvariant();
            switch (u)
            {
                case "mm": case "millimeter": case "millimeters": case "": return ValidateSignAndZero(n, allowNegative, allowZero);
                case "cm": case "centimeter": case "centimeters": return ValidateSignAndZero(n * 10.0, allowNegative, allowZero);
                case "m": case "meter": case "meters": return ValidateSignAndZero(n * 1000.0, allowNegative, allowZero);
                case "ft": case "foot": case "feet": return ValidateSignAndZero(InternalToMillimeters(n), allowNegative, allowZero);
                case "in": case "inches": case "inch": return ValidateSignAndZero(InternalToMillimeters(n / 12.0), allowNegative, allowZero);
                case "project": return ValidateSignAndZero(InternalToMillimeters(ParseProjectLength(doc, n, allowNegative, allowZero)), allowNegative, allowZero);
                default: throw new ArgumentException("Unsupported default length unit: '" + defaultUnit + "'");
            }
        }

        /// <summary>
        /// Parses any length input to millimeters. Numbers skip text handling and use defaultUnit;
        /// strings carrying their own unit go through ParseProjectLength and are converted from
        /// feet, so "1'" gives 304.8; other strings are read as plain numbers in defaultUnit, so
        /// '250' gives 250. A bare '3/4' with no document reaches the fraction branch of
        /// ParseProjectLength and is refused there.
        /// </summary>
        public static double ParseLengthToMm(object text, Autodesk.Revit.DB.Document doc = null, bool allowNegative = true, bool allowZero = true, string defaultUnit = "mm")
        {
            if (text == null || text is bool) throw new ArgumentException("A finite length value is required.");
            if (!(text is string) && text is IConvertible) return BareNumberToMm(text, defaultUnit, doc, allowNegative, allowZero);
            string s = TurkishText.ToUnicode(text, false).Trim();
            if (s.Length == 0) throw new ArgumentException("Length input cannot be empty.");
            if (HasExplicitLengthUnitNotation(s)) return ValidateSignAndZero(InternalToMillimeters(ParseProjectLength(doc, s, allowNegative, allowZero)), allowNegative, allowZero);
            return BareNumberToMm(ParseNumber(s), defaultUnit, doc, allowNegative, allowZero);
        }

        /// <summary>
        /// Returns millimeters as a double only when the input names its own unit, such as '6"'
        /// giving 152.4; otherwise the original object is handed back untouched, so callers receive
        /// either a number or the raw input.
        /// </summary>
        public static object NormalizeLengthInputMm(object rawTxt, Autodesk.Revit.DB.Document doc = null)
        {
            if (HasExplicitLengthUnitNotation(rawTxt)) return ParseLengthToMm(rawTxt, doc);
            return rawTxt;
        }

        /// <summary>
        /// With bareIsMm, unit-less input is taken as millimeters and converted to feet; otherwise
        /// the project-unit rules of ParseProjectLength apply.
        /// </summary>
        public static double ParseLengthToInternal(object text, Autodesk.Revit.DB.Document doc = null, bool allowNegative = true, bool allowZero = true, bool bareIsMm = false)
        {
            if (bareIsMm) return MillimetersToInternal(ParseLengthToMm(text, doc, allowNegative, allowZero, "mm"));
            return ParseProjectLength(doc, text, allowNegative, allowZero);
        }

        /// <summary>
        /// Strict lookup of the document's length display unit: a null or closed document, or a
        /// unit not valid for length, throws instead of returning null.
        /// </summary>
        public static Autodesk.Revit.DB.ForgeTypeId GetActiveProjectDisplayUnitsForgeTypeIdForLength(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null || !doc.IsValidObject) throw new ArgumentException("An open document is required to determine project units");
            using (Autodesk.Revit.DB.Units units = doc.GetUnits())
            using (Autodesk.Revit.DB.FormatOptions format = units.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length))
            {
                Autodesk.Revit.DB.ForgeTypeId unitTypeId = format.GetUnitTypeId();
                if (unitTypeId == null || !Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Length, unitTypeId))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return unitTypeId;
            }
        }

        /// <summary>
        /// Display label for project lengths: the format's symbol label first, then a short name
        /// from the unit id with millimeter and centimeter tested before meter, then Revit's unit
        /// label. A null or closed document, an unmatched id or any exception yields 'mm'.
        /// </summary>
        public static string GetProjectLengthUnitLabel(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null || !doc.IsValidObject) return "mm";
            try
            {
                using (Autodesk.Revit.DB.Units u = doc.GetUnits())
                using (Autodesk.Revit.DB.FormatOptions fo = u.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length))
                {
                    Autodesk.Revit.DB.ForgeTypeId symbol = fo.GetSymbolTypeId();
                    if (symbol != null && !symbol.Empty())
                    {
                        string lbl = Autodesk.Revit.DB.LabelUtils.GetLabelForSymbol(symbol);
                        if (!string.IsNullOrWhiteSpace(lbl)) return lbl.Trim();
                    }
                    Autodesk.Revit.DB.ForgeTypeId unitType = fo.GetUnitTypeId();
                    string id = UnitIdToken(unitType);
                    if (id.Contains("millimeter")) return "mm";
                    if (id.Contains("centimeter")) return "cm";
                    if (id.Contains("meter")) return "m";
                    if (IsInchUnitId(unitType)) return "in";
                    if (IsImperialUnitId(unitType)) return "ft";
                    if (unitType != null)
                    {
                        string ulbl = Autodesk.Revit.DB.LabelUtils.GetLabelForUnit(unitType);
                        if (!string.IsNullOrWhiteSpace(ulbl)) return ulbl.Trim();
                    }
                }
            }
            catch { }
            return "mm";
        }

        /// <summary>
        /// Without a document the value is printed as feet in fixed-point with 0 to 15 decimals, so
        /// 1.23456 at precision 2 gives '1.23 ft'; with a document Revit formats it in the project
        /// length format and precision is not used. Closed documents and invalid length units
        /// throw.
        /// </summary>
        public static string FormatLengthForDisplay(object value, Autodesk.Revit.DB.Document doc = null, int precision = 2)
        {
            double val = Number(value);
            if (doc == null)
            {
                if (precision < 0 || precision > 15) throw new ArgumentException("Length display precision must be an integer from 0 to 15");
                return val.ToString("F" + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + " ft";
            }
            if (!doc.IsValidObject) throw new ArgumentException("An open document is required to determine project units");
            using (Autodesk.Revit.DB.Units u = doc.GetUnits())
            using (Autodesk.Revit.DB.FormatOptions fo = u.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length))
            {
                Autodesk.Revit.DB.ForgeTypeId unitTypeId = fo.GetUnitTypeId();
                if (unitTypeId == null || !Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Length, unitTypeId))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return Autodesk.Revit.DB.UnitFormatUtils.Format(u, Autodesk.Revit.DB.SpecTypeId.Length, val, false);
            }
        }

        /// <summary>
        /// Both FormatLength overloads only reorder arguments for FormatLengthForDisplay.
        /// </summary>
        public static string FormatLength(double feetValue, Autodesk.Revit.DB.Document doc = null, int precision = 2)
            => FormatLengthForDisplay(feetValue, doc, precision);

        public static string FormatLength(Autodesk.Revit.DB.Document doc, double feetValue, int precision = 2)
            => FormatLengthForDisplay(feetValue, doc, precision);

        /// <summary>
        /// Converts an area to internal square feet after validating the unit against the area
        /// spec. If Revit fails with anything but ArgumentException, the id text decides: square
        /// meters divide by 0.09290304, so 10 m² gives about 107.639 sq ft, square feet pass
        /// through, and other ids throw.
        /// </summary>
        public static double ConvertAreaToInternalUnits(object value, Autodesk.Revit.DB.ForgeTypeId sourceUnit)
        {
            if (sourceUnit == null) throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
            double val = Number(value);
            try
            {
                if (!Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Area, sourceUnit))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return Number(Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(val, sourceUnit));
            }
            catch (ArgumentException) { throw; }
            catch
            {
                string id = UnitIdToken(sourceUnit);
                if (id.Contains("squaremeter") || id == "sqm" || id == "m2") return Number(val / SqMetersPerSqFoot);
                if (id.Contains("squarefeet") || id.Contains("squarefoot") || id == "sqft") return val;
                throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
            }
        }

        /// <summary>
        /// Inverse of ConvertAreaToInternalUnits with the same validation and text-based fallback;
        /// 100 sq ft gives 9.290304 m² on that fallback.
        /// </summary>
        public static double ConvertAreaFromInternalUnits(object valueSqft, Autodesk.Revit.DB.ForgeTypeId targetUnitType, Autodesk.Revit.DB.Units docUnits = null)
        {
            if (targetUnitType == null) throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
            double val = Number(valueSqft);
            try
            {
                if (!Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Area, targetUnitType))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return Number(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(val, targetUnitType));
            }
            catch (ArgumentException) { throw; }
            catch
            {
                string id = UnitIdToken(targetUnitType);
                if (id.Contains("squaremeter") || id == "sqm" || id == "m2") return Number(val * SqMetersPerSqFoot);
                if (id.Contains("squarefeet") || id.Contains("squarefoot") || id == "sqft") return val;
                throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
            }
        }

        /// <summary>
        /// Defaults to square meters; if that id cannot be read, divides by the constant directly.
        /// </summary>
        public static double ToInternalArea(double value, Autodesk.Revit.DB.ForgeTypeId unitTypeId = null)
        {
            Autodesk.Revit.DB.ForgeTypeId u = unitTypeId ?? SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.SquareMeters);
            return u != null ? ConvertAreaToInternalUnits(value, u) : Number(value) / SqMetersPerSqFoot;
        }

        public static double ToInternalArea(object value, Autodesk.Revit.DB.ForgeTypeId sourceUnit) => ConvertAreaToInternalUnits(value, sourceUnit);

        /// <summary>
        /// Defaults to square meters as the target; if that id cannot be read, multiplies by the
        /// constant directly.
        /// </summary>
        public static double FromInternalArea(double sqFtValue, Autodesk.Revit.DB.ForgeTypeId unitTypeId = null, Autodesk.Revit.DB.Units docUnits = null)
        {
            Autodesk.Revit.DB.ForgeTypeId u = unitTypeId ?? SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.SquareMeters);
            return u != null ? ConvertAreaFromInternalUnits(sqFtValue, u, docUnits) : Number(sqFtValue) * SqMetersPerSqFoot;
        }

        /// <summary>
        /// Uses the document's area display unit when the document is open, otherwise square
        /// meters; both calls sit inside the using block so the Units object is still alive while
        /// they run.
        /// </summary>
        public static double FromInternalArea(Autodesk.Revit.DB.Document doc, double sqFtValue)
        {
            if (doc == null || !doc.IsValidObject) return FromInternalArea(sqFtValue, null, null);
            using (Autodesk.Revit.DB.Units u = doc.GetUnits())
            {
                Autodesk.Revit.DB.ForgeTypeId ft = GetAreaDisplayUnits(u);
                return ConvertAreaFromInternalUnits(sqFtValue, ft, u);
            }
        }

        /// <summary>
        /// Returns the project area unit, throwing for null units or a unit not valid for area;
        /// FormatAreaValue calls it only for this check.
        /// </summary>
        public static Autodesk.Revit.DB.ForgeTypeId GetAreaDisplayUnits(Autodesk.Revit.DB.Units docUnits)
        {
            if (docUnits == null) throw new ArgumentException("Project units are required");
            using (Autodesk.Revit.DB.FormatOptions fo = docUnits.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Area))
            {
                Autodesk.Revit.DB.ForgeTypeId u = fo.GetUnitTypeId();
                if (u == null || !Autodesk.Revit.DB.UnitUtils.IsValidUnit(Autodesk.Revit.DB.SpecTypeId.Area, u))
                    throw new ArgumentException("The selected unit is not valid for the requested length or area quantity");
                return u;
            }
        }

        /// <summary>
        /// Finds whether the unit is a length or an area unit, requires it to equal the project's
        /// format unit for that spec, and returns the format's symbol label or an empty string when
        /// the format has no symbol. A unit valid for neither spec, or a mismatch such as meters
        /// against a millimeters project, throws.
        /// </summary>
        public static string GetUnitSymbol(Autodesk.Revit.DB.ForgeTypeId displayUnits, Autodesk.Revit.DB.Units docUnits)
        {
            if (displayUnits == null) throw new ArgumentException("A valid length or area display unit is required");
            Autodesk.Revit.DB.ForgeTypeId[] specs = new[] { Autodesk.Revit.DB.SpecTypeId.Length, Autodesk.Revit.DB.SpecTypeId.Area };
            foreach (Autodesk.Revit.DB.ForgeTypeId spec in specs)
            {
                if (!Autodesk.Revit.DB.UnitUtils.IsValidUnit(spec, displayUnits)) continue;
                if (docUnits == null) throw new ArgumentException("Project units are required");
                using (Autodesk.Revit.DB.FormatOptions fo = docUnits.GetFormatOptions(spec))
                {
                    Autodesk.Revit.DB.ForgeTypeId formatUnit = fo.GetUnitTypeId();
                    if (formatUnit == null || !Autodesk.Revit.DB.UnitUtils.IsValidUnit(spec, formatUnit) || formatUnit != displayUnits)
                        throw new ArgumentException("Requested display unit does not match the project format");
                    Autodesk.Revit.DB.ForgeTypeId sym = fo.GetSymbolTypeId();
                    return sym == null || sym.Empty() ? string.Empty : Autodesk.Revit.DB.LabelUtils.GetLabelForSymbol(sym);
                }
            }
            throw new ArgumentException("A valid length or area display unit is required");
        }

        /// <summary>
        /// True only when Revit recognises the id as a unit; null or any thrown error gives false.
        /// </summary>
        public static bool ValidateDisplayUnit(Autodesk.Revit.DB.ForgeTypeId unitType)
        {
            if (unitType == null) return false;
            try { return Autodesk.Revit.DB.UnitUtils.IsUnit(unitType); }
            catch { return false; }
        }

        public static double ConvertAreaToSpecificUnit(object valueSqft, Autodesk.Revit.DB.ForgeTypeId targetUnit) => ConvertAreaFromInternalUnits(valueSqft, targetUnit);

        /// <summary>
        /// The value is in internal square feet; the display-unit lookup runs only so an unusable
        /// project area unit throws before formatting.
        /// </summary>
        public static string FormatAreaValue(object valueToFormat, Autodesk.Revit.DB.Units docUnits)
        {
            double v = Number(valueToFormat);
            if (docUnits == null) throw new ArgumentException("Project units are required");
            GetAreaDisplayUnits(docUnits);
            return Autodesk.Revit.DB.UnitFormatUtils.Format(docUnits, Autodesk.Revit.DB.SpecTypeId.Area, v, false);
        }

        public static string FormatProjectAreaForDoc(Autodesk.Revit.DB.Document doc, object valueSqft)
        {
            // Number runs before the document check, so a non-numeric value fails first even with
            // no document.
            double sqft = Number(valueSqft);
            if (doc == null || !doc.IsValidObject) throw new ArgumentException("An open document is required to format project area");
            using (Autodesk.Revit.DB.Units u = doc.GetUnits())
                return FormatAreaValue(sqft, u);
        }

        /// <summary>
        /// An open document uses the project area format; otherwise the value is shown in square
        /// meters with precision clamped to 0–15, unlike FormatLengthForDisplay which throws. For
        /// example 10 sq ft at precision 2 gives '0.93 m²', and precision 20 is treated as 15.
        /// </summary>
        public static string FormatArea(double sqFtValue, Autodesk.Revit.DB.Document doc = null, int precision = 2)
        {
            if (doc != null && doc.IsValidObject) return FormatProjectAreaForDoc(doc, sqFtValue);
            double sqM = SquareFeetToSquareMeters(sqFtValue);
            int p = Math.Max(0, Math.Min(15, precision));
            return sqM.ToString("F" + p.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + " m²";
        }

        public static string FormatArea(Autodesk.Revit.DB.Document doc, double sqFtValue, int precision = 2)
            => FormatArea(sqFtValue, doc, precision);

        /// <summary>
        /// No fallback factors here: both ids must be Revit units, the input is checked by Number,
        /// and the converted result is checked again for finiteness.
        /// </summary>
        public static double ConvertAnyUnits(object value, Autodesk.Revit.DB.ForgeTypeId fromUnit, Autodesk.Revit.DB.ForgeTypeId toUnit)
        {
            if (!ValidateDisplayUnit(fromUnit) || !ValidateDisplayUnit(toUnit)) throw new ArgumentException("Explicit valid source and target units are required");
            return Number(Autodesk.Revit.DB.UnitUtils.Convert(Number(value), fromUnit, toUnit));
        }

        /// <summary>
        /// The Revit centimeters id is used when readable, with ConvertToInternalUnits applying its
        /// own fallback inside; only a failed id lookup divides by 30.48 here.
        /// </summary>
        public static double ConvertCmToFeet(object cmValue)
        {
            Autodesk.Revit.DB.ForgeTypeId cm = SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Centimeters);
            return cm != null ? ConvertToInternalUnits(cmValue, cm) : Number(cmValue) / CmPerFoot;
        }

        public static double ConvertFeetToCm(object feetValue)
        {
            Autodesk.Revit.DB.ForgeTypeId cm = SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Centimeters);
            return cm != null ? ConvertFromInternalUnits(feetValue, cm) : Number(feetValue) * CmPerFoot;
        }

        /// <summary>
        /// Millimeter conversions follow the same two-level fallback as the centimeter pair; 1000
        /// mm becomes about 3.2808 ft either way.
        /// </summary>
        public static double MillimetersToInternal(object mmValue)
        {
            Autodesk.Revit.DB.ForgeTypeId mm = SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Millimeters);
            return mm != null ? ConvertToInternalUnits(mmValue, mm) : Number(mmValue) / MmPerFoot;
        }

        /// <summary>
        /// Several length paths above convert feet to millimeters through this method, including
        /// ParseLengthToMm for unit-bearing text; 1 ft gives 304.8.
        /// </summary>
        public static double InternalToMillimeters(object feetValue)
        {
            Autodesk.Revit.DB.ForgeTypeId mm = SafeUnitTypeId(() => Autodesk.Revit.DB.UnitTypeId.Millimeters);
            return mm != null ? ConvertFromInternalUnits(feetValue, mm) : Number(feetValue) * MmPerFoot;
        }
    }
}
