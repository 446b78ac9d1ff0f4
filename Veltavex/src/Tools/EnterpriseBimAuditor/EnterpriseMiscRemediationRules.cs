/*
 * Validates three-coordinate annotation positions, shifts them along the second axis and builds
 * result dictionaries whose key names depend on the engine id. MoveY checks its input, applies the
 * offset and then checks the shifted copy. PositionMatches compares two positions with a fixed
 * tolerance. Result reports how many ids changed and which ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterpriseMiscRemediationRules
    {
        public static void RequireFinitePosition(double[] position)
        {
            // The length must be exactly three, and every coordinate must be neither NaN nor
            // infinity.
            if (position.Length != 3 || position.Any(value => double.IsNaN(value) || double.IsInfinity(value)))
            {
                throw new InvalidOperationException("Native annotation position must contain three finite coordinates.");
            }
        }

        public static double[] MoveY(double[] originalPosition, double dy)
        {
            RequireFinitePosition(originalPosition);
            if (double.IsNaN(dy) || double.IsInfinity(dy)) throw new InvalidOperationException("Annotation offset must be finite.");
            double[] moved = new[] { originalPosition[0], originalPosition[1] + dy, originalPosition[2] };
            // Adding two finite values can overflow to infinity, for example 1e308 + 1e308, so the
            // shifted copy is checked again.
            RequireFinitePosition(moved);
            return moved;
        }

        public static bool PositionMatches(double[] actual, double[] expected)
        {
            if (actual.Length != 3 || expected.Length != 3) return false;
            // Zip pairs the coordinates by index, and each pair must be finite and within 1e-8.
            // For example, 1.0 against 1.000000005 matches, but 1.0 against 1.00000002 does not.
            return actual.Zip(expected, (a, b) => !double.IsNaN(a) && !double.IsInfinity(a) && !double.IsNaN(b) && !double.IsInfinity(b) && Math.Abs(a - b) <= 1e-8).All(value => value);
        }

        public static Dictionary<string, object> Result(string engineId, IEnumerable<long> changedIds)
        {
            // The ids are enumerated once here, so the count and the listed ids come from the same
            // pass.
            List<long> ids = changedIds.ToList();
            if (engineId == "qto_variance_audit" || engineId == "shared_parameter_guid_governance")
            {
                return new Dictionary<string, object> { ["stamped_count"] = ids.Count, ["stamped_ids"] = ids, ["errors"] = Array.Empty<string>() };
            }
            if (engineId == "offline_qc_rules")
            {
                return new Dictionary<string, object> { ["remediated_count"] = ids.Count, ["total_remediated"] = ids.Count, ["remediated_ids"] = ids, ["errors"] = Array.Empty<string>() };
            }
            // Any other engine id, including null, gets the "updated" keys and no errors entry.
            return new Dictionary<string, object> { ["updated_count"] = ids.Count, ["updated_ids"] = ids };
        }
    }
}
