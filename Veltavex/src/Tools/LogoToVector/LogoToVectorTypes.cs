/*
 * Plain data types for turning a raster logo into vector geometry and reporting on the result.
 * LogoToVectorOptions and LogoRasterCandidate describe the request and the images found in the
 * model, and PreprocessedRasterResult carries a prepared raster. LogoVectorDocument holds the
 * result: colour layers of regions, each region an outer loop plus hole loops made of segments
 * whose control points are Vec2 values, together with a palette, statistics, preview strings and
 * warnings. The only behaviour is Vec2 arithmetic and equality and VectorSegment's chord length.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.LogoToVector
{
    /// <summary>
    /// Every property has a usable default, and the report falls back to new LogoToVectorOptions()
    /// when none is given. The mode strings are free text; the report only tests OutputMode against
    /// "generic_annotation", case-insensitively.
    /// </summary>
    public sealed class LogoToVectorOptions
    {
        public string SourceMode { get; set; } = "selected";
        public string OutputMode { get; set; } = "filled_regions";
        public string Preset { get; set; } = "logo";
        public string Clustering { get; set; } = "color-cluster";
        public string Hierarchical { get; set; } = "stacked";
        public string CurveMode { get; set; } = "spline";
        
        public int MaxColors { get; set; } = 8;
        public int FilterSpeckle { get; set; } = 6;
        public int ColorPrecision { get; set; } = 6;
        public int GradientStep { get; set; } = 24;
        public double SimplifyTolerance { get; set; } = 1.2;
        
        public bool AdaptiveThreshold { get; set; }
        public int BwThreshold { get; set; } = 128;
        
        public bool RemoveBackground { get; set; } = true;
        public int BgTolerance { get; set; } = 24;
        public bool AutoUpscale { get; set; } = true;

        public List<string> ExcludedColors { get; set; } = new List<string>();
        public List<string> LockedPalette { get; set; } = new List<string>();

        public double TargetWidthMm { get; set; } = 60.0;
        /// <summary>
        /// Defaults to 0, unlike TargetWidthMm, and the report shows this 0 whenever the document
        /// does not supply a positive height.
        /// </summary>
        public double TargetHeightMm { get; set; }
        public bool LockAspectRatio { get; set; } = true;
        
        public string LineStyleMode { get; set; } = "invisible";
        public bool IsMasking { get; set; } = true;
        public bool GroupRegions { get; set; } = true;
        public string OriginalImageAction { get; set; } = "keep";
        public string FamilyName { get; set; } = "PRMT_Logo_Vector";
        public string SaveRfaPath { get; set; } = "";
        public double MinCurveLengthMm { get; set; } = 0.95;
        public string SelectedCandidateKey { get; set; } = "";
    }

    /// <summary>
    /// The report lists Name, HostKind, HostName and both size pairs, and builds a focus link only
    /// for a positive ElementId, so a default candidate with ElementId 0 shows "-".
    /// </summary>
    public sealed class LogoRasterCandidate
    {
        public string Key { get; set; } = "";
        public long ElementId { get; set; }
        public long ImageTypeId { get; set; }
        public string Name { get; set; } = "";
        public string HostKind { get; set; } = "";
        
        public long OwnerViewId { get; set; }
        public string HostName { get; set; } = "";
        public long TitleBlockFamilyId { get; set; }
        public string TitleBlockFamilyName { get; set; } = "";
        
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double OriginXMm { get; set; }
        public double OriginYMm { get; set; }
        public string ThumbnailDataUri { get; set; } = "";
        public string FormatHint { get; set; } = "";
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Immutable 2D point with tolerant equality: two values are equal when each coordinate differs
    /// by less than 1e-9, so (1, 2) equals (1 + 5e-10, 2). Because of the tolerance, equality is
    /// not transitive, so a chain of nearly equal points need not all compare equal.
    /// </summary>
    public readonly struct Vec2 : IEquatable<Vec2>
    {
        public double X { get; }
        public double Y { get; }

        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Euclidean distance: from (0, 0) to (3, 4) the squared differences sum to 25, giving 5.
        /// </summary>
        public double DistanceTo(Vec2 other)
        {
            double dx = X - other.X;
            double dy = Y - other.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// Scales both coordinates by one number; no product of two vectors is defined.
        /// </summary>
        public static Vec2 operator *(Vec2 a, double s) => new Vec2(a.X * s, a.Y * s);

        public bool Equals(Vec2 other) => Math.Abs(X - other.X) < 1e-9 && Math.Abs(Y - other.Y) < 1e-9;
        public override bool Equals(object? obj) => obj is Vec2 v && Equals(v);
        // Equality is tolerant, so no finer hash stays consistent with it; all values share one hash.
        public override int GetHashCode() => 0;
    }

    /// <summary>
    /// IsCubic marks cubic segments; P0 and P3 are the end points that ChordLength measures
    /// between.
    /// </summary>
    public sealed class VectorSegment
    {
        public bool IsCubic { get; set; }
        public Vec2 P0 { get; set; }
        public Vec2 P1 { get; set; }
        public Vec2 P2 { get; set; }
        public Vec2 P3 { get; set; }

        /// <summary>
        /// Straight distance between the end points, ignoring P1 and P2, so for a curved cubic it
        /// is never more than the curve's length; a segment whose P0 equals P3 gives 0.
        /// </summary>
        public double ChordLength => P0.DistanceTo(P3);
    }

    /// <summary>
    /// Area and hole flag are stored values, not computed here, so they keep whatever was assigned
    /// even if Segments later changes.
    /// </summary>
    public sealed class VectorLoop
    {
        public List<VectorSegment> Segments { get; set; } = new List<VectorSegment>();
        public double SignedAreaMm2 { get; set; }
        public bool IsHole { get; set; }
    }

    /// <summary>
    /// One filled shape: a single outer boundary plus any number of hole loops, both starting
    /// empty.
    /// </summary>
    public sealed class VectorRegion
    {
        public VectorLoop OuterLoop { get; set; } = new VectorLoop();
        public List<VectorLoop> HoleLoops { get; set; } = new List<VectorLoop>();
    }

    /// <summary>
    /// The "#000000" default matches the zero bytes, but nothing here keeps HexColor and R, G, B in
    /// step once either side is set.
    /// </summary>
    public sealed class VectorColorLayer
    {
        public string HexColor { get; set; } = "#000000";
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public List<VectorRegion> Regions { get; set; } = new List<VectorRegion>();
        public int LayerIndex { get; set; }
    }

    /// <summary>
    /// The report writes Hex into an inline background style and the label, prints R, G and B as
    /// numbers and PixelPercent with one decimal, and uses the muted badge when Excluded is true.
    /// </summary>
    public sealed class VectorPaletteSwatch
    {
        public string Hex { get; set; } = "#000000";
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public double PixelPercent { get; set; }
        public int RegionCount { get; set; }
        public bool Excluded { get; set; }
    }

    /// <summary>
    /// Counters shown in the report's KPI cards; a fresh instance with all zeros is used when the
    /// document is null.
    /// </summary>
    public sealed class LogoVectorStats
    {
        public int LayerCount { get; set; }
        public int RegionCount { get; set; }
        public int HoleCount { get; set; }
        public int CurveCount { get; set; }
        public int SplineCount { get; set; }
        public int LineCount { get; set; }
        public int CollapsedSegments { get; set; }
        public int SkippedTinyLoops { get; set; }
        public long VTracerElapsedMs { get; set; }
        public bool Upscaled { get; set; }
        public int TracedWidthPx { get; set; }
        public int TracedHeightPx { get; set; }
    }

    /// <summary>
    /// Init-only properties, so values are fixed once the object initializer finishes; PngBytes
    /// starts as an empty array rather than null.
    /// </summary>
    public sealed class PreprocessedRasterResult
    {
        public byte[] PngBytes { get; init; } = Array.Empty<byte>();
        public int OriginalWidthPx { get; init; }
        public int OriginalHeightPx { get; init; }
        public int ProcessedWidthPx { get; init; }
        public int ProcessedHeightPx { get; init; }
        public List<VectorPaletteSwatch> DominantColors { get; init; } = new List<VectorPaletteSwatch>();
        public bool BackgroundRemoved { get; init; }
        public bool Upscaled { get; init; }
        public string ThumbnailDataUri { get; init; } = "";
        public string PreviewRasterDataUri { get; init; } = "";
    }

    /// <summary>
    /// Target sizes of 0 or less make the report use the options' sizes instead, and a blank
    /// PreviewSvg or RasterDataUri makes it show placeholder text.
    /// </summary>
    public sealed class LogoVectorDocument
    {
        public int SourceWidthPx { get; set; }
        public int SourceHeightPx { get; set; }
        public double TargetWidthMm { get; set; }
        public double TargetHeightMm { get; set; }
        
        public List<VectorColorLayer> Layers { get; set; } = new List<VectorColorLayer>();
        public List<VectorPaletteSwatch> Palette { get; set; } = new List<VectorPaletteSwatch>();
        public string PreviewSvg { get; set; } = "";
        public string RawVTracerSvg { get; set; } = "";
        public string ThumbnailDataUri { get; set; } = "";
        public string RasterDataUri { get; set; } = "";
        public LogoVectorStats Stats { get; set; } = new LogoVectorStats();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
