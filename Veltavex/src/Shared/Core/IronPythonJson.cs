using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Shared.Core;

/// <summary>
/// Host-shared JSON helpers.
/// The name is historical: this is NOT IronPython-specific JSON anymore.
/// </summary>
public static class IronPythonJson
{
    /// <summary>Deterministic JSON encoder: dictionary keys are sorted ordinally and numbers use invariant formatting.</summary>
    public static string Dumps(object? value)
    {
        switch (value)
        {
            case string s:
                return Json.QuoteAscii(s);
            case double or float:
                // Both widths go through double, so a float prints its widened value, e.g. 0.1f
                // gives 0.10000000149011612.
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (Double.IsNaN(d) || Double.IsInfinity(d))
                    throw new ArgumentException("JSON cannot contain nonfinite numbers");
                // Keep 1.0 literal as 1.0, signed zero as -0.0 and decimal output
                // invariant across host cultures.
                string n = (d == 0.0 && BitConverter.DoubleToInt64Bits(d) < 0)
                    ? "-0"
                    : d.ToString("G17", CultureInfo.InvariantCulture);
                // G17 exponents such as 1E+20 become 1e+20 and 1E-05 becomes 1e-05, always signed
                // with at least two digits.
                if (n.IndexOf('E') >= 0)
                {
                    var pieces = n.Split('E');
                    int exponent = int.Parse(pieces[1], CultureInfo.InvariantCulture);
                    return pieces[0] + "e" + (exponent < 0 ? "-" : "+") +
                        Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture);
                }
                // Integral values gain ".0", e.g. 3 becomes 3.0, so doubles never read back as
                // integers; negative zero gives -0.0.
                return n.IndexOf('.') >= 0 ? n : n + ".0";
            case IDictionary<string, object?> dict:
                // Sorting keys ordinally makes the output independent of dictionary insertion
                // order.
                var dictPairs = dict.OrderBy(p => p.Key, StringComparer.Ordinal)
                                    .Select(p => $"{Dumps(p.Key)}:{Dumps(p.Value)}");
                return $"{{{string.Join(",", dictPairs)}}}";
            // Only string-keyed dictionaries are sorted here; other dictionaries are treated as
            // sequences of their entries.
            case IEnumerable enumerable when value is not string:
                var seqItems = enumerable.Cast<object?>().Select(Dumps);
                return $"[{string.Join(",", seqItems)}]";
        }

        // Values not handled above, such as integers, bools and null, go to the general
        // serializer.
        return Veltavex.Shared.Core.Json.Serialize(value, true, null, true, true);
    }
}
