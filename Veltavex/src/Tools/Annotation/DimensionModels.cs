/*
 * Plain data holders for auto-dimension wall footprints, exterior classification, label
 * readability and text layout slots, with coordinates in Revit internal feet where stated. Only
 * Rect2D carries logic, normalizing its corners in the four-argument constructor.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.Annotation;

/// <summary>Native host Wall side footprint. X and Y are Revit internal feet.</summary>
public sealed class WallFootprint2D
{
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double Ux { get; set; }
    public double Uy { get; set; }
    public double Nx { get; set; }
    public double Ny { get; set; }
    public double Length { get; set; }
    public double HalfWidth { get; set; }
    public double MinX { get; set; }
    public double MaxX { get; set; }
    public double MinY { get; set; }
    public double MaxY { get; set; }
    public bool Structural { get; set; }
    public bool Curtain { get; set; }
    /// <summary>
    /// The list properties start as empty lists, so readers can enumerate them without null checks
    /// unless a caller assigns null.
    /// </summary>
    public List<double> OpeningSpanPositions { get; set; } = new();
    public List<double> BaySpanPositions { get; set; } = new();
    public List<double> ColumnPositions { get; set; } = new();
}

/// <summary>Deterministic exterior side selected from a Wall footprint.</summary>
public sealed class ExteriorClassificationResult
{
    /// <summary>
    /// Outward and SideSign stay null until a classification sets them, while Status defaults to
    /// "unknown" and Reason to empty text.
    /// </summary>
    public (double X, double Y)? Outward { get; set; }
    public int? SideSign { get; set; }
    public string Status { get; set; } = "unknown";
    public string Reason { get; set; } = "";
}

/// <summary>Segment text readability metrics.</summary>
public sealed class SegmentReadabilityMetrics
{
    public double SegmentLengthMm { get; set; }
    public double SegmentLengthPaperMm { get; set; }
    public string LabelText { get; set; } = "";
    public (double Width, double Height) BoxPaperMm { get; set; }
    public double ClearanceRatio { get; set; }
    public bool FitsInSegment { get; set; }
    public double RecommendedLateralStaggerMm { get; set; }
    public double RecommendedPerpendicularLeaderMm { get; set; }
}

/// <summary>Position assigned to one perimeter dimension segment.</summary>
public sealed class SegmentTextLayoutSlot
{
    public int Index { get; set; }
    public double S0 { get; set; }
    public double S1 { get; set; }
    public double Mid { get; set; }
    public double LengthFt { get; set; }
    public double LengthMm { get; set; }
    public bool IsShort { get; set; }
    public string Label { get; set; } = "";
    public double TextMid { get; set; }
    public double ShiftFt { get; set; }
    public int Lane { get; set; }
    public double PerpOffsetFt { get; set; }
    public bool NeedsLeader { get; set; }
}

/// <summary>Axis-aligned rectangle in Revit internal feet.</summary>
public sealed class Rect2D
{
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }

    /// <summary>
    /// Leaves every corner at zero and performs no normalization, so X0 ≤ X1 and Y0 ≤ Y1 hold only
    /// when the setters are given values in that order.
    /// </summary>
    public Rect2D() { }

    /// <summary>
    /// Corners may come in any order; (5, 2, 1, 7) gives X0 = 1, Y0 = 2, X1 = 5, Y1 = 7.
    /// </summary>
    public Rect2D(double x0, double y0, double x1, double y1)
    {
        X0 = Math.Min(x0, x1);
        Y0 = Math.Min(y0, y1);
        X1 = Math.Max(x0, x1);
        Y1 = Math.Max(y0, y1);
    }
}
