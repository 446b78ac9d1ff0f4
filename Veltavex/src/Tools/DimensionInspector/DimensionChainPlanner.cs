/*
 * Plain data carriers for auditing a chain of dimension segments. A caller fills
 * DimensionChainAuditInput with one DimensionSegmentInput per segment. It gets back a
 * DimensionChainReadabilityAudit that summarizes the chain and holds one SegmentLayoutSolution per
 * placed label. Each solution can flatten itself with ToDictionary for output keyed by snake_case
 * names.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.DimensionInspector;

/// <summary>
/// One segment of a chain, with its start and end positions and the pieces of text shown for it.
/// </summary>
public sealed class DimensionSegmentInput
{
    public int SegmentIndex { get; init; }

    public double StartFt { get; init; }
    public double EndFt { get; init; }
    /// <summary>
    /// Nullable, so a segment may carry no measured value at all.
    /// </summary>
    public double? ValueFt { get; init; }

    /// <summary>
    /// Has no initializer, unlike the other non-nullable strings here, so it stays null unless an
    /// object initializer sets it.
    /// </summary>
    public string Text { get; init; }
    /// <summary>
    /// Each of these optional text pieces is null when not set.
    /// </summary>
    public string? ValueOverride { get; init; }
    public string? Prefix { get; init; }
    public string? Suffix { get; init; }
    public string? Above { get; init; }
    public string? Below { get; init; }
}

public sealed class DimensionChainAuditInput
{
    public long DimensionId { get; init; }
    public string TypeName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a new input has zero segments rather than a null list.
    /// </summary>
    public List<DimensionSegmentInput> Segments { get; init; } = new();
}

public sealed class SegmentLayoutSolution
{
    public int SegmentIndex { get; init; }
    public string Text { get; init; } = string.Empty;
    public double SpanFt { get; init; }
    public double SpanPaperMm { get; init; }
    public double MidFt { get; init; }

    public double BoxWPaperMm { get; init; }
    public double BoxHPaperMm { get; init; }

    public bool NeedsAdjustment { get; init; }
    public double AlongShiftPaperMm { get; init; }
    public double PerpShiftPaperMm { get; init; }
    public double AlongShiftModelFt { get; init; }
    public double PerpShiftModelFt { get; init; }
    public double BoxCenterXPaperMm { get; init; }
    public double BoxCenterYPaperMm { get; init; }
    public bool CollisionFree { get; init; }

    /// <summary>
    /// Builds a new dictionary on every call, using an ordinal, case-sensitive comparer, so lookups
    /// must match the snake_case keys exactly.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["segment_index"] = SegmentIndex,
            ["text"] = Text,
            ["span_ft"] = SpanFt,
            ["span_paper_mm"] = SpanPaperMm,
            ["mid_ft"] = MidFt,
            ["box_w_paper_mm"] = BoxWPaperMm,
            ["box_h_paper_mm"] = BoxHPaperMm,
            ["needs_adjustment"] = NeedsAdjustment,
            ["along_shift_paper_mm"] = AlongShiftPaperMm,
            ["perp_shift_paper_mm"] = PerpShiftPaperMm,
            ["along_shift_model_ft"] = AlongShiftModelFt,
            ["perp_shift_model_ft"] = PerpShiftModelFt,
            ["box_center_x_paper_mm"] = BoxCenterXPaperMm,
            ["box_center_y_paper_mm"] = BoxCenterYPaperMm,
            ["collision_free"] = CollisionFree,
        };
    }
}

public sealed class DimensionChainReadabilityAudit
{
    public long DimensionId { get; init; }
    public int SegmentCount { get; init; }
    public int ShortSegmentCount { get; init; }
    /// <summary>
    /// Nullable, unlike the count fields beside it.
    /// </summary>
    public double? MinPaperSpanMm { get; init; }
    public bool NeedsStagger { get; init; }
    public List<SegmentLayoutSolution> Placements { get; init; } = new();
}
