/*
 * Holds one row of a per-style line length summary, turning the numbers into fixed display strings
 * once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.LineLength
{
    public sealed class LineResultItem
    {
        public LineResultItem(string style, int count, double lengthFt, string lengthDisplay, double totalFt = 0, IEnumerable<long>? elementIds = null)
        {
            Style = style ?? string.Empty;
            Count = count;
            LengthFt = lengthFt.ToString("F2", CultureInfo.InvariantCulture);
            LengthDisplay = lengthDisplay ?? string.Empty;
            // A zero or negative total gives 0% instead of dividing by it.
            double pct = totalFt > 0 ? (lengthFt / totalFt) * 100.0 : 0.0;
            Percent = pct.ToString("F1", CultureInfo.InvariantCulture) + "%";
            // Twelve cells of about 8.333% (100/12) each: 50% gives 6.0002, which rounds to 6
            // filled cells, and the clamp keeps shares over 100% or below zero at 12 or 0.
            int filled = Math.Max(0, Math.Min(12, (int)Math.Round(pct / 8.333)));
            ShareBar = new string('█', filled) + new string('░', 12 - filled);
            // Copies the ids into a new list, and null gives an empty list instead of null.
            ElementIds = elementIds?.ToList() ?? new List<long>();
        }

        public string Style { get; }
        public int Count { get; }
        public string LengthFt { get; }
        public string LengthDisplay { get; }
        public string Percent { get; }
        public string ShareBar { get; }
        public List<long> ElementIds { get; }
    }
}
