/*
 * Holds one wall's areas as ready-to-show strings, all formatted once in the constructor through
 * WallAreaService.FormatArea for the given document. A missing opening or gross area shows as
 * "N/A". WallId, NetArea, OpeningArea and GrossArea are aliases of Id, Net, Cut and
 * WithoutInserts.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.WallAreaCalculator;

public sealed class WallAreaItem
{
    public string WallId => this.Id;

    public string NetArea => this.Net;

    public string OpeningArea => this.Cut;

    public string GrossArea => this.WithoutInserts;

    /// <summary>
    /// Cut is "N/A" only when cutArea was null, so this note marks walls with no opening figure.
    /// </summary>
    public string Note => (Cut == "N/A") ? "Exact insert probe unavailable" : "";

    public string Id { get; }

    public long RawId { get; }

    public string Name { get; }

    public string Net { get; }

    public string Cut { get; }

    public string WithoutInserts { get; }

    public string VoidPct { get; }

    public WallAreaItem(
        Document doc,
        long wallId,
        string name,
        double netArea,
        double? cutArea,
        double? withoutInsertsArea)
    {
        this.RawId = wallId;
        // Invariant culture keeps the id text free of locale-specific formatting.
        this.Id = wallId.ToString(CultureInfo.InvariantCulture);
        this.Name = name ?? string.Empty;
        this.Net = WallAreaService.FormatArea(doc, netArea);
        this.Cut = cutArea.HasValue ? WallAreaService.FormatArea(doc, cutArea.Value) : "N/A";
        this.WithoutInserts = withoutInsertsArea.HasValue ? WallAreaService.FormatArea(doc, withoutInsertsArea.Value) : "N/A";

        // Both values are needed and gross must be positive. For example, cut 12 and gross 48 give
        // "25.0%". Any other case yields "0.0%", so missing data looks like a wall with no
        // openings.
        if (withoutInsertsArea.HasValue && withoutInsertsArea.Value > 0 && cutArea.HasValue)
        {
            double pct = cutArea.Value / withoutInsertsArea.Value * 100.0;
            this.VoidPct = string.Format(CultureInfo.InvariantCulture, "{0:F1}%", pct);
        }
        else
        {
            this.VoidPct = "0.0%";
        }
    }
}
