using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.DimensionInspector;

/// <summary>
/// Text layout of one dimension row on paper: which segments are too short for their text and
/// where the text of those segments goes (parallel lanes above and below the dimension line).
/// </summary>
public static class DimensionInspectorSolver
{
    /// <summary>
    /// Lays out the text of each segment. A text box is (characters × text height × character
    /// width ratio × width factor) wide and one text height tall, in paper millimetres. A segment
    /// whose paper span is narrower than its box needs adjustment: its text moves to the first lane
    /// (1 up, 1 down, 2 up, 2 down, ...) where the box clears every box already placed in that lane
    /// by the gap. CollisionFree is false when no lane within maxLanes is clear. The null
    /// arguments take the defaults written beside them.
    /// </summary>
    public static List<SegmentLayoutSolution> SolveRowTextLayout(
        List<DimensionSegmentInput> segments,
        int viewScale = 50,
        double textHeightPaperMm = 2.5,
        double widthFactor = 1.0,
        double charWidthRatio = 0.6,
        double? textOffsetPaperMm = null,   // text centre above the dimension line: 1 mm + half the text height
        double? gapPaperMm = null,          // clearance between text boxes: 0.5 mm
        double? laneStepPaperMm = null,     // distance between lanes: text height + gap
        int? maxLanes = null,               // lanes tried on each side: 2
        double? boxPaddingPaperMm = null,   // extra box width: 0 mm
        double? minSpanPaperMm = null,      // a span below this always needs adjustment: 0 mm
        bool? firstLaneUp = null)           // the first moved text goes up: true
    {
        var result = new List<SegmentLayoutSolution>();
        if (segments == null || segments.Count == 0) return result;
        int scale = Math.Max(1, viewScale);
        double height = textHeightPaperMm > 0 ? textHeightPaperMm : 2.5;
        double factor = widthFactor > 0 ? widthFactor : 1.0;
        double gap = gapPaperMm ?? 0.5;
        double step = laneStepPaperMm ?? height + gap;
        double offset = textOffsetPaperMm ?? 1.0 + height / 2.0;
        int lanes = Math.Max(1, maxLanes ?? 2);
        int up = firstLaneUp == false ? -1 : 1;
        double paperToFt = scale / 304.8;

        var rows = segments.Select((s, i) =>
        {
            double start = Math.Min(s.StartFt, s.EndFt), end = Math.Max(s.StartFt, s.EndFt);
            double spanFt = end - start;
            string text = !string.IsNullOrEmpty(s.ValueOverride) ? s.ValueOverride!
                : !string.IsNullOrEmpty(s.Text) ? s.Text
                : Math.Round((s.ValueFt ?? spanFt) * 304.8).ToString("0", CultureInfo.InvariantCulture);
            text = (s.Prefix ?? "") + text + (s.Suffix ?? "");
            double boxW = text.Length * height * charWidthRatio * factor + (boxPaddingPaperMm ?? 0.0);
            double spanPaper = spanFt * 304.8 / scale;
            bool adjust = spanPaper + 1e-6 < boxW || spanPaper < (minSpanPaperMm ?? 0.0);
            return (Index: i, Text: text, SpanFt: spanFt, SpanPaper: spanPaper,
                MidPaper: (start + end) / 2.0 * 304.8 / scale, MidFt: (start + end) / 2.0, BoxW: boxW, Adjust: adjust);
        }).ToList();

        // Boxes already placed, by lane (0 = on the line), as [left, right] along the row in paper mm.
        var placed = new Dictionary<int, List<(double L, double R)>>();
        bool Clear(int lane, double l, double r) =>
            !placed.TryGetValue(lane, out var boxes) || boxes.All(b => r + gap <= b.L || l >= b.R + gap);
        void Place(int lane, double l, double r)
        {
            if (!placed.TryGetValue(lane, out var boxes)) placed[lane] = boxes = new List<(double L, double R)>();
            boxes.Add((l, r));
        }
        foreach (var row in rows.Where(r => !r.Adjust)) Place(0, row.MidPaper - row.BoxW / 2, row.MidPaper + row.BoxW / 2);

        var laneOf = new Dictionary<int, (int Lane, bool Free)>();
        for (int k = 0; k < rows.Count; k++)
        {
            var row = rows[k];
            if (!row.Adjust) continue;
            double l = row.MidPaper - row.BoxW / 2, r = row.MidPaper + row.BoxW / 2;
            int chosen = 0;
            for (int n = 1; n <= lanes && chosen == 0; n++)
                foreach (int lane in new[] { up * n, -up * n })
                    if (Clear(lane, l, r)) { chosen = lane; break; }
            bool free = chosen != 0;
            if (!free) chosen = up * lanes;
            Place(chosen, l, r);
            laneOf[k] = (chosen, free);
        }

        for (int k = 0; k < rows.Count; k++)
        {
            var row = rows[k];
            var (lane, free) = laneOf.TryGetValue(k, out var found) ? found : (0, true);
            double perp = lane == 0 ? 0.0 : lane * step;
            result.Add(new SegmentLayoutSolution
            {
                SegmentIndex = row.Index,
                Text = row.Text,
                SpanFt = row.SpanFt,
                SpanPaperMm = row.SpanPaper,
                MidFt = row.MidFt,
                BoxWPaperMm = row.BoxW,
                BoxHPaperMm = height,
                NeedsAdjustment = row.Adjust,
                AlongShiftPaperMm = 0.0,
                PerpShiftPaperMm = perp,
                AlongShiftModelFt = 0.0,
                PerpShiftModelFt = perp * paperToFt,
                BoxCenterXPaperMm = row.MidPaper,
                BoxCenterYPaperMm = offset + perp,
                CollisionFree = free,
            });
        }
        return result;
    }
}
