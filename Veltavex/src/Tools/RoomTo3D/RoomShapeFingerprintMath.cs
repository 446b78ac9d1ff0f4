using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomTo3D
{
    /// <summary>
    /// Order- and noise-independent fingerprints of geometry states: numbers are rounded, lists
    /// sorted with one total order, and the JSON text of the state hashed with SHA-256.
    /// </summary>
    public static class RoomShapeFingerprintMath
    {
        /// <summary>Rounded to 6 decimals, with negative zero written as zero.</summary>
        public static double Number(double value)
        {
            double rounded = Math.Round(value, 6, MidpointRounding.AwayFromZero);
            return rounded == 0 ? 0.0 : rounded;
        }

        /// <summary>Lower-case hex SHA-256 of the state's Json.Dumps text.</summary>
        public static string Digest(object state)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Dumps(state, null, 128)))).ToLowerInvariant();

        public static List<object> Sorted(IEnumerable<object> values)
        {
            var list = values.ToList();
            list.Sort(Compare);
            return list;
        }

        /// <summary>
        /// A curve as [type name, rounded length, points]; the points are taken in the direction
        /// that sorts first, so a reversed curve gives the same state.
        /// </summary>
        public static List<object> Curve(string typeName, double length, IEnumerable<IList<double>> points)
        {
            var forward = points.Select(p => (object)p.Select(Number).ToList()).ToList();
            var backward = Enumerable.Reverse(forward).ToList();
            return new List<object> { typeName, Number(length), Compare(backward, forward) < 0 ? backward : forward };
        }

        /// <summary>
        /// Total order over states: null, then bools, numbers, strings, lists (element by
        /// element, shorter first on a tie); other values by their JSON text.
        /// </summary>
        public static int Compare(object? a, object? b)
        {
            int rank = Rank(a).CompareTo(Rank(b));
            if (rank != 0) return rank;
            switch (a)
            {
                case null: return 0;
                case bool x: return x.CompareTo((bool)b!);
                case string s: return string.CompareOrdinal(s, (string)b!);
                case IEnumerable x:
                    var left = x.Cast<object?>().ToList();
                    var right = ((IEnumerable)b!).Cast<object?>().ToList();
                    for (int i = 0; i < Math.Min(left.Count, right.Count); i++)
                    {
                        int c = Compare(left[i], right[i]);
                        if (c != 0) return c;
                    }
                    return left.Count.CompareTo(right.Count);
            }
            if (Rank(a) == 2) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            return string.CompareOrdinal(Json.Dumps(a), Json.Dumps(b));
        }

        static int Rank(object? value) => value switch
        {
            null => 0,
            bool => 1,
            string => 3,
            IEnumerable => 4,
            IConvertible c when c.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal => 2,
            _ => 5,
        };
    }
}
