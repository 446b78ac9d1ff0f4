/*
 * Holds one standards finding for a single segment of a dimension. It pairs the measured size in
 * millimetres and the text shown with the nearest grid value and the remainder from it, plus a
 * written explanation and a recommended action. ToDictionary flattens it into snake_case keys for
 * output.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.DimensionInspector;

public sealed class DimensionStandardsFinding
{
    public long DimensionId { get; init; }
    public int SegmentIndex { get; init; }
    public string TypeName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "warning" when no severity is given.
    /// </summary>
    public string Severity { get; init; } = "warning";
    public double ActualMm { get; init; }
    public string DisplayedText { get; init; } = string.Empty;
    public double NearestGridMm { get; init; }
    public double GridRemainderMm { get; init; }
    public string Explanation { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;

    /// <summary>
    /// Returns a new ordinal-keyed dictionary on each call, so changing the result does not alter
    /// the finding.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["dimension_id"] = DimensionId,
            ["segment_index"] = SegmentIndex,
            ["type_name"] = TypeName,
            ["category"] = Category,
            ["severity"] = Severity,
            ["actual_mm"] = ActualMm,
            ["displayed_text"] = DisplayedText,
            ["nearest_grid_mm"] = NearestGridMm,
            ["grid_remainder_mm"] = GridRemainderMm,
            ["explanation"] = Explanation,
            ["recommended_action"] = RecommendedAction,
        };
    }
}
