/*
 * Builds native Revit linear dimension rows along walls and creates their dimensions in a view.
 * LocalRow turns a wall and its positioned references into a row on the view plane, and
 * UniqueNativePositions sorts and deduplicates those references. CreateNativeLocalRows drives the
 * work: it swaps in fallback references where opening references cannot be probed, can merge
 * continuous rows through ConsolidateNativeLocalRows and place surface lanes, then creates one
 * dimension per row while skipping overall rows that an earlier detail row already covers.
 * NativeTierSpacing separately measures formatted labels with WPF font metrics to widen exterior
 * row spacing, and on failure reports a non-blocking issue instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Veltavex.Shared.Revit;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    /// <summary>
    /// Returns a spacing in model feet for each exterior row; interior rows get no entry. Any
    /// ArgumentException or NotImplementedException raised on the way makes every exterior row fall
    /// back to the requested value.
    /// </summary>
    static Dictionary<NativeLocalRow, double> NativeTierSpacing(
        Document doc, View view, DimensionType style, List<NativeLocalRow> rows,
        double requested, List<Dictionary<string, object?>> issues)
    {
        var exterior = rows.Where(row => row.Exterior).ToList();
        var result = exterior.ToDictionary(row => row, _ => requested);
        try
        {
            // Active alternate units would change the label text, so they route to the fallback
            // instead of being measured.
            if (Convert.ToInt32(style.AlternateUnits, System.Globalization.CultureInfo.InvariantCulture) != 0)
                throw new ArgumentException(
                    "Active alternate-unit formatting requires native label review.");
            var fontName = style.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
            // TEXT_SIZE is held in feet, so multiplying by 304.8 gives paper millimetres; for
            // example 0.0082 ft is about 2.5 mm.
            var heightMm = (style.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0.0) * 304.8;
            var widthFactor = style.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1.0;
            var bold = (style.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() ?? 0) != 0;
            var italic = (style.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() ?? 0) != 0;
            if (string.IsNullOrWhiteSpace(fontName) || heightMm <= 0.0 || widthFactor <= 0.0)
                throw new ArgumentException("Native dimension style font metrics are unavailable.");
            var typeface = new Typeface(
                new System.Windows.Media.FontFamily(fontName),
                italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                System.Windows.FontStretches.Normal);
            // CapsHeight is a fraction of the em size and is needed below to turn the style's
            // height into a font size.
            if (!typeface.TryGetGlyphTypeface(out var glyph) || glyph.CapsHeight <= 0.0)
                throw new ArgumentException($"Font cap-height metrics are unavailable: {fontName}");
            using var units = doc.GetUnits();
            using var formatting = style.GetUnitsFormatOptions();
            // A style that follows defaults takes the project's format options for its spec;
            // otherwise its own options are copied.
            using var options = formatting.UseDefault
                ? units.GetFormatOptions(style.GetSpecTypeId())
                : new FormatOptions(formatting);
            if (options.UseDefault) throw new ArgumentException(
                "Project format options did not resolve native style defaults.");
            using var value_options = new FormatValueOptions();
            value_options.SetFormatOptions(options);
            // Cache keyed by exact label text, so repeated segment values are measured only once
            // per call.
            var labels = new Dictionary<string, (double Width, double Height)>(
                StringComparer.Ordinal);
            foreach (var row in exterior)
            {
                // These absolute dot products are the view-plane components of Axis and Outward.
                // The check below requires both to have unit length within the view plane and to
                // be perpendicular; otherwise the fallback applies.
                var outwardX = Math.Abs(row.Axis.DotProduct(view.RightDirection));
                var outwardY = Math.Abs(row.Axis.DotProduct(view.UpDirection));
                var upX = Math.Abs(row.Outward.DotProduct(view.RightDirection));
                var upY = Math.Abs(row.Outward.DotProduct(view.UpDirection));
                if (Math.Abs(outwardX * outwardX + outwardY * outwardY - 1) > 0.000001 ||
                    Math.Abs(upX * upX + upY * upY - 1) > 0.000001 ||
                    Math.Abs(row.Axis.DotProduct(row.Outward)) > 0.000001)
                    throw new ArgumentException(
                        "Exterior row directions are not perpendicular in the view plane.");
                var required = 0.0;
                // References arrive sorted and deduplicated from UniqueNativePositions, so each
                // consecutive difference is one segment length.
                for (var index = 0; index + 1 < row.References.Count; index++)
                {
                    var length = row.References[index + 1].position - row.References[index].position;
                    if (length <= 0.0 || double.IsNaN(length) || double.IsInfinity(length))
                        throw new ArgumentException("Expected native font-format length is not finite and positive.");
                    // Rebuilds the text the native dimension would show: prefix, value formatted
                    // with the resolved options, then suffix.
                    var label = style.Prefix + UnitFormatUtils.Format(
                        units, style.GetSpecTypeId(), length, false, value_options) + style.Suffix;
                    if (!labels.TryGetValue(label, out var metrics))
                    {
                        // The font size makes capital letters as tall as the style height:
                        // heightMm / CapsHeight is the em size in mm, and × 96 / 25.4 turns it
                        // into device-independent pixels. For example 2.5 mm with CapsHeight 0.7
                        // gives 3.57 mm, about 13.5 pixels.
                        var text = new System.Windows.Media.FormattedText(
                            label, System.Globalization.CultureInfo.CurrentCulture,
                            System.Windows.FlowDirection.LeftToRight, typeface,
                            heightMm / glyph.CapsHeight * 96.0 / 25.4,
                            System.Windows.Media.Brushes.Black, 1.0);
                        var geometry = text.BuildGeometry(new System.Windows.Point(0, 0));
                        // The box takes the larger of advance width and ink extent, includes any
                        // negative left or top overhang, and is converted back to mm. Width is
                        // scaled by the style's width factor, and 1.2 mm of padding is added in
                        // each direction.
                        metrics = ((Math.Max(text.WidthIncludingTrailingWhitespace,
                                             geometry.Bounds.Right) -
                                    Math.Min(0.0, geometry.Bounds.Left)) * 25.4 / 96.0 *
                                   widthFactor + 1.2,
                                   (Math.Max(text.Height, geometry.Bounds.Bottom) -
                                    Math.Min(0.0, geometry.Bounds.Top)) * 25.4 / 96.0 +
                                   1.2);
                        labels[label] = metrics;
                    }
                    // Weights the label box by how far Outward runs along the view's right and up
                    // directions, taking at least the full width or height for each share. The
                    // largest segment label sets the row's requirement.
                    required = Math.Max(required,
                        upX * Math.Max(metrics.Width,
                            outwardX * metrics.Width + outwardY * metrics.Height) +
                        upY * Math.Max(metrics.Height,
                            outwardY * metrics.Width + outwardX * metrics.Height));
                }
                // Converts paper mm to model feet: add 0.5 mm, multiply by the view scale, then
                // divide by 304.8. For example 4.5 mm at scale 100 gives 5 × 100 / 304.8 ≈ 1.64
                // ft. The result is never less than requested.
                result[row] = Math.Max(requested, (required + 0.5) * view.Scale / 304.8);
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotImplementedException)
        {
            issues.Add(new Dictionary<string, object?>
            {
                ["view_name"] = view.Name,
                ["category"] = "Native Font Spacing",
                ["element_id_text"] = "",
                ["reason"] = exception.Message,
                ["blocking"] = false
            });
            // Partial results are discarded, and all exterior rows get the requested spacing;
            // exceptions of other types propagate to the caller.
            return exterior.ToDictionary(row => row, _ => requested);
        }
        return result;
    }

    /// <summary>
    /// Returns references sorted by position, keeping one entry per stable reference string and per
    /// distinct position. A non-finite position throws.
    /// </summary>
    static List<(Reference reference, double position)> UniqueNativePositions(
        Document doc,
        IEnumerable<(Reference reference, double position)> candidates)
    {
        var result = new List<(Reference reference, double position)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // OrderBy is stable, so among equal positions the candidate that comes first in the input
        // is kept.
        foreach (var value in candidates.OrderBy(value => value.position))
        {
            if (double.IsNaN(value.position) || double.IsInfinity(value.position))
                throw new InvalidOperationException(
                    "Native dimension plane position is not finite.");
            var id = value.reference.ConvertToStableRepresentation(doc);
            if (!seen.Add(id)) continue;
            // A position within 1e-6 ft of the last kept one is dropped, so the kept positions
            // rise strictly.
            if (result.Count > 0 && Math.Abs(result[^1].position - value.position) <= 0.000001) continue;
            result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Builds a single-host row whose Origin lies on the view plane. The cast requires the wall to
    /// have a curve location.
    /// </summary>
    static NativeLocalRow LocalRow(
        Document doc, View view, Wall host, XYZ axis, XYZ outward, double offset,
        string kind, bool exterior,
        IEnumerable<(Reference reference, double position)> references,
        IEnumerable<(Reference reference, double position)> ends)
    {
        var source = ((LocationCurve)host.Location).Curve.GetEndPoint(0);
        // Removes the component of (source − view origin) along the view direction, which puts the
        // wall's start point on the view plane, then shifts it by offset along outward.
        // ContinuityOrigin keeps the unprojected point.
        var origin = source - view.ViewDirection * (source - view.Origin).DotProduct(view.ViewDirection)
                     + outward * offset;
        return new NativeLocalRow
        {
            Host = host, Kind = kind, Axis = axis, Outward = outward,
            Origin = origin,
            ContinuityOrigin = source,
            Exterior = exterior,
            Hosts = [Ids.Value(host.Id)],
            References = UniqueNativePositions(doc, references),
            Ends = UniqueNativePositions(doc, ends)
        };
    }

    /// <summary>
    /// Merges each run of rows grouped by ContinuousRunGroups into one replacement row and keeps
    /// all other rows unchanged and in order.
    /// </summary>
    static List<NativeLocalRow> ConsolidateNativeLocalRows(
        Document doc, List<NativeLocalRow> rows, double gap)
    {
        // Each descriptor's id is the row's original index, which maps runs back to rows. Rows of
        // kind facade_overall are filtered out, so they are never merged.
        var descriptors = rows.Select((row, index) =>
        {
            var left = RightAxis(row);
            // up is left turned 90° in plan. center is the wall start's offset across the run, and
            // side records which way Outward faces.
            var up = new XYZ(-left.Y, left.X, 0);
            // sign flips positions so low and high are measured along left. For example, if the
            // row axis opposes left and its ends sit at 2 and 5, low is −5 and high is −2.
            var sign = left.DotProduct(row.Axis) >= 0.0 ? 1 : -1;
            return new Dictionary<string, object?>
            {
                ["id"] = (long)index,
                ["axis"] = new[] { left.X, left.Y },
                ["center"] = row.ContinuityOrigin.DotProduct(up),
                ["side"] = row.Outward.DotProduct(up) >= 0.0 ? 1 : -1,
                ["exterior"] = row.Exterior,
                ["low"] = row.Ends.Min(value => sign * value.position),
                ["high"] = row.Ends.Max(value => sign * value.position),
                ["width"] = row.Host.Width,
                ["hosts"] = row.Hosts,
                ["level"] = Ids.SignedOr(row.Host.LevelId, -1),
                ["kind"] = row.Kind
            };
        }).Where(row => (string)row["kind"]! != "facade_overall").ToList();
        var replacements = new Dictionary<int, NativeLocalRow>();
        var removed = new HashSet<int>();
        foreach (var run in ArchitecturalDimensionRules.ContinuousRunGroups(
                     descriptors, gap, 1.0 / 304.8))
        {
            var selected = run.Select(id => rows[(int)id]).ToList();
            // The seed is the row with the widest reference span, with ties going to the lowest
            // host id. It supplies the host, kind, outward and origin of the merged row.
            var seed = selected.OrderByDescending(row => row.References.Max(value => value.position)
                                                         - row.References.Min(value => value.position))
                               .ThenBy(row => Ids.Value(row.Host.Id)).First();
            var axis = RightAxis(seed);
            var splitKeys = new HashSet<string>(StringComparer.Ordinal);
            for (var first = 0; first < selected.Count; first++)
            for (var second = first + 1; second < selected.Count; second++)
            {
                var a = selected[first]; var b = selected[second];
                if (a.Host.GetTypeId() != b.Host.GetTypeId() ||
                    Math.Abs(a.Host.Width - b.Host.Width) * 304.8 > 0.001 ||
                    Math.Abs((a.ContinuityOrigin - b.ContinuityOrigin).DotProduct(a.Outward)) > 0.000001)
                    continue;
                var aRun = RunReferences(a); var bRun = RunReferences(b);
                if (aRun.Count != 2 || bRun.Count != 2) continue;
                foreach (var ((endA, splitA), (endB, splitB)) in new[]
                         { (aRun[1], bRun[0]), (bRun[1], aRun[0]) })
                {
                    if (Math.Abs(splitA - splitB) > 0.000001) continue;
                    splitKeys.Add(endA.ConvertToStableRepresentation(doc));
                    splitKeys.Add(endB.ConvertToStableRepresentation(doc));
                }
            }
            // Sorting by position and then by stable string makes the choice among equal positions
            // independent of row order.
            var candidates = selected.SelectMany(row => row.References).OrderBy(value => value.position)
                                     .ThenBy(value => value.reference.ConvertToStableRepresentation(doc),
                                             StringComparer.Ordinal);
            var references = UniqueNativePositions(doc, candidates);
            if (references.Count < 2)
                throw new InvalidOperationException(
                    "Continuous native row lost its two physical end references.");
            // tierOffset is the farthest origin along the seed's outward direction, and
            // constantOffset scales it by the largest SurfaceTier, counting at least 1. For
            // example, with a tierOffset of 5 and a tier of 2, the merged row sits at 10.
            var tierOffset = selected.Max(row => row.Origin.DotProduct(seed.Outward));
            var constantOffset = selected.Max(row => tierOffset * Math.Max(1, row.SurfaceTier));
            // The origin moves only along Outward until its projection equals constantOffset.
            // Overall rows keep just the outermost references, and Ends is always the first and
            // last merged reference.
            var replacement = new NativeLocalRow
            {
                Host = seed.Host, Kind = seed.Kind, Axis = axis, Outward = seed.Outward,
                Origin = seed.Origin + seed.Outward * (constantOffset -
                                                        seed.Origin.DotProduct(seed.Outward)),
                ContinuityOrigin = seed.ContinuityOrigin,
                Exterior = seed.Exterior,
                Hosts = selected.SelectMany(row => row.Hosts).Distinct()
                                .OrderBy(id => id).ToList(),
                References = seed.Kind == "overall"
                    ? [references[0], references[^1]]
                    : references,
                Ends = [references[0], references[^1]]
            };
            // The merged row takes the slot of the run's lowest index, and every other member is
            // dropped.
            replacements[(int)run.Min()] = replacement;
            foreach (var id in run) removed.Add((int)id);
        }
        return [.. rows.Select((row, index) =>
           replacements.TryGetValue(index, out var replacement) ? replacement
                : removed.Contains(index) ? null : row)
                       .Where(row => row != null).Cast<NativeLocalRow>()];
    }

    /// <summary>
    /// Returns counts of dimensions created, rows counted as consolidated (duplicates or redundant
    /// overalls), and the opening ranges reported by creation.
    /// </summary>
    static (int created, int consolidated, int opening_ranges) CreateNativeLocalRows(
        Document doc, View view, List<NativeLocalRow> rows, bool continuous,
        double gap, DimensionType style, DimensionLayoutIndex existing,
        bool smartCuration, List<Dictionary<string, object?>> createdRows,
        bool surfaceLanes, ExteriorTopologyRules topology,
        IReadOnlyList<WallFootprint2D> footprints, double clearance, double spacing,
        List<Dictionary<string, object?>> issues)
    {
        // Only rows with fallback references are probed. A failure that cannot be omitted
        // propagates and stops the whole call.
        foreach (var row in rows.Where(row => row.FallbackReferences != null))
        {
            try { ProbeOpeningReferenceChain(doc, view, row.Origin, row.Axis, row.References, style); }
            catch (UnsupportedOpeningReferencesException failure) when (CanOmitOpeningFailure(failure))
            {
                var reason = "Wall " + Ids.Text(row.Host.Id) + ": openings " +
                             string.Join(", ", row.OpeningIds) +
                             " omitted; wall length retained. " + failure.Message;
                issues.Add(new Dictionary<string, object?>
                {
                    ["view_name"] = view.Name,
                    ["category"] = "Opening measurement",
                    ["code"] = "opening_measurement",
                    ["element_id_text"] = Ids.Text(row.Host.Id),
                    ["source_ids"] = row.Hosts.Concat(row.OpeningIds).ToList(),
                    ["reason"] = reason
                });
                // The fallback chain replaces the opening references, and opening ids are cleared
                // so later steps no longer link the row to those openings.
                row.References = UniqueNativePositions(doc, row.FallbackReferences!);
                row.OpeningIds.Clear();
            }
        }
        // Fallback substitution runs first, so consolidation and lane placement see each row's
        // final references.
        if (continuous) rows = ConsolidateNativeLocalRows(doc, rows, gap);
        if (surfaceLanes)
            rows = PlaceNativeSurfaceRows(doc, view, style, rows, topology,
                                          footprints, gap, clearance, spacing, issues);
        var created = 0; var consolidated = 0; var opens = 0;
        // Holds keys of detail rows that produced a dimension. An overall row is skipped only when
        // a matching detail appears earlier in the list.
        var exteriorDetailKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var overallKey = OverallKey(row);
            if (row.Kind == "overall" && overallKey != null &&
                exteriorDetailKeys.Contains(overallKey))
            {
                consolidated++;
                issues.Add(new Dictionary<string, object?>
                {
                    ["view_name"] = view.Name,
                    ["category"] = "Redundant overall",
                    ["code"] = "redundant_overall",
                    ["element_id_text"] = Ids.Text(row.Host.Id),
                    ["reason"] = "A verified single-label detail already measures these exact native endpoints and value."
                });
                continue;
            }
            // The bound line runs from Origin − Axis to Origin + Axis, so its length is twice the
            // axis vector's length.
            using var line = Line.CreateBound(row.Origin - row.Axis, row.Origin + row.Axis);
            var dimension = TryCreateLinearDimensionRow(
                doc, view, line, row.Axis, row.Outward, 0.0, row.Origin.Z,
                row.References, style, row.Kind, existing, smartCuration,
                out var duplicate, out var openingRanges);
            // Stamps host and sorted, distinct source ids onto the most recently recorded
            // requirement in the layout index.
            if (existing.Requirements.Count > 0)
            {
                existing.Requirements[^1]["host_id"] = Ids.Value(row.Host.Id);
                existing.Requirements[^1]["source_ids"] = row.Hosts
                    .Concat(row.References.Select(reference => Ids.Value(reference.reference.ElementId)))
                    .Distinct().OrderBy(id => id).ToList();
            }
            // A duplicate is counted as consolidated whether or not a dimension came back.
            if (duplicate) consolidated++;
            if (dimension == null) continue;
            created++; opens += openingRanges;
            // Only detail rows that produced a dimension can suppress a later overall row with the
            // same key.
            if (row.Kind == "detail" && overallKey != null)
                exteriorDetailKeys.Add(overallKey);
            var summary = BuildCreatedRowSummary(
                view, dimension, row.Kind, Ids.Text(row.Host.Id));
            summary["covered_host_ids"] = row.Hosts;
            summary["continuous"] = row.Hosts.Count > 1;
            createdRows.Add(summary);
        }
        return (created, consolidated, opens);
    }

    /// <summary>
    /// An opening failure may be omitted only when it carries no cleanup errors and its transaction
    /// did not possibly leave model changes behind.
    /// </summary>
    static bool CanOmitOpeningFailure(UnsupportedOpeningReferencesException error) =>
        !error.Data.Contains("cleanup_errors") &&
        !Transactions.ModelChangesMayBeRetained(error);
}
