/*
 * Builds a 2D paper-space scene of dimension label polygons, obstacles and diagnostic messages
 * from a capture of rendered graphics records and a list of dimension label parts.
 * BuildRenderedScene projects source points onto the frame's right and up vectors and scales them,
 * removes duplicate records, then uses PartFragments to match each part to text records under the
 * same root key. Matched text becomes a label whose outline comes from TextPolygonPoints and Hull.
 * Unclaimed text and strokes become obstacles, and a stroke becomes a label's leader only when
 * exactly one part matches it. Most per-item failures are added to unknowns instead of ending the
 * build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation;

public static class RenderedDimensionSceneRules
{
    /// <summary>
    /// Distance in source coordinates within which two points count as the same anchor. It is also
    /// the tie margin between the nearest and second-nearest part distances.
    /// </summary>
    private const double AnchorTolerance = 1e-6;
    /// <summary>
    /// Smallest envelope padding in paper millimeters. TextPolygonPoints rejects anything below it,
    /// and both public methods use it as their default.
    /// </summary>
    private const double MinimumPadding = 0.6;

    /// <summary>
    /// Returns fallback only when the key is absent. A key that is present but holds null returns
    /// null.
    /// </summary>
    private static object? Get(IDictionary<string, object?> r, string k, object? fallback = null) =>
        r.TryGetValue(k, out var v) ? v : fallback;

    /// <summary>
    /// A missing key throws ArgumentException with only the key name. BuildRenderedScene catches
    /// that type around envelope building, so a missing text field there becomes an unknowns entry.
    /// </summary>
    private static object Required(IDictionary<string, object?> r, string k) =>
        r.TryGetValue(k, out var v) ? v! : throw new ArgumentException($"'{k}'");

    private static bool Truth(object? value) =>
        Shared.Core.PyText.Truthy(value);

    /// <summary>
    /// Null becomes the empty string; every other value goes through PyText.Str.
    /// </summary>
    private static string S(object? value) => value is null ? string.Empty : Shared.Core.PyText.Str(value);

    /// <summary>
    /// Removes all whitespace so that text comparisons ignore spacing: "1 200" and "1200" give the
    /// same key.
    /// </summary>
    private static string Key(object? value)
        => string.Concat(S(value).Where(c => !char.IsWhiteSpace(c)));

    /// <summary>
    /// Strings are excluded so they are not split into characters. Any value that is not enumerable
    /// gives an empty list.
    /// </summary>
    private static List<object?> Values(object? value)
        => value is IEnumerable values && value is not string ? values.Cast<object?>().ToList() : [];

    /// <summary>
    /// Converts each element with the invariant culture, so a null element becomes 0.
    /// </summary>
    private static List<double> Numbers(object? value)
        => Values(value).Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();

    private static double N(IDictionary<string, object?> r, string key)
        => Convert.ToDouble(Required(r, key), CultureInfo.InvariantCulture);

    /// <summary>
    /// Zip stops at the shorter sequence, so a three-element point against a two-element vector
    /// uses only the first two components.
    /// </summary>
    private static double Dot(IEnumerable<double> a, IEnumerable<double> b)
        => a.Zip(b, (x, y) => x * y).Sum();

    private static double Distance(IEnumerable<double> a, IEnumerable<double> b)
        => Math.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

    /// <summary>
    /// Projects a source point onto the frame axes and scales it. Point (1,2,0) with right (1,0,0),
    /// up (0,1,0) and factor 3.048 gives (3.048, 6.096).
    /// </summary>
    private static (double X, double Y) Paper(object point, Dictionary<string, object?> frame)
    {
        var value = Numbers(point);
        var factor = N(frame, "factor");
        return (
            Dot(value, Numbers(frame["right"])) * factor,
            Dot(value, Numbers(frame["up"])) * factor);
    }

    private static double[][] Public(IEnumerable<(double X, double Y)> points)
        => points.Select(p => new[] { p.X, p.Y }).ToArray();

    /// <summary>
    /// Uses occurrence_uid when it is truthy. Otherwise it joins document uid, link instance id
    /// (default -1) and owner uid with "|". id is used only when owner_uid is absent, not when it
    /// is null.
    /// </summary>
    private static object Occurrence(IDictionary<string, object?> r)
        => Truth(Get(r, "occurrence_uid")) switch
        {
            true => r["occurrence_uid"]!,
            _ => (Shared.Core.PyText.Str(Get(r, "document_uid")) + "|" +
                  Shared.Core.PyText.Str(Get(r, "link_instance_id", -1)) + "|" +
                  Shared.Core.PyText.Str(Get(r, "owner_uid", Get(r, "id")))),
        };

    /// <summary>
    /// element_ids holds the link id when it is positive, otherwise the record id, and is empty
    /// when both are missing.
    /// </summary>
    private static Dictionary<string, object?> SourceMetadata(IDictionary<string, object?> r)
    {
        // A null link converts to 0, and 0 is not positive, so such a record is treated as
        // unlinked.
        var link = Convert.ToInt64(Get(r, "link_instance_id", -1), CultureInfo.InvariantCulture);
        var id = Get(r, "id");
        return new Dictionary<string, object?>
        {
            ["source_element_id"] = id,
            ["source_document_uid"] = Get(r, "document_uid"),
            ["link_instance_id"] = link,
            ["element_ids"] = link > 0 ? new object?[] { link } : id is null ? Array.Empty<object?>() : new[] { id },
        };
    }

    /// <summary>
    /// Only records whose link id is below zero (including the -1 default) get a key. Its shape
    /// matches PartKey when the part's dimension_id equals the record's id, which groups a
    /// dimension's texts and strokes with its parts. Linked records and link id 0 return null.
    /// </summary>
    private static string? RootKey(IDictionary<string, object?> r)
        => Convert.ToInt64(Get(r, "link_instance_id", -1), CultureInfo.InvariantCulture) < 0
            ? Json.Dumps(new object?[] { Get(r, "document_uid"), Get(r, "owner_uid"), Get(r, "id") })
            : null;

    private static string PartKey(IDictionary<string, object?> p)
        => Json.Dumps(new object?[]
        {
            Required(p, "document_uid"), Required(p, "owner_uid"), Required(p, "dimension_id")
        });

    /// <summary>
    /// Returns [minX, minY, maxX, maxY] of the given points.
    /// </summary>
    private static double[] Bounds(List<(double X, double Y)> points)
        => new[]
        {
            points.Min(p => p.X), points.Min(p => p.Y),
            points.Max(p => p.X), points.Max(p => p.Y),
        };

    /// <summary>
    /// Monotone-chain convex hull. Collinear points are dropped and the hull comes out
    /// counterclockwise. For corners (0,0),(0,1),(1,0),(1,1), the lower chain is (0,0),(1,0),(1,1),
    /// the upper chain is (1,1),(0,1),(0,0), and the result is (0,0),(1,0),(1,1),(0,1). A single
    /// distinct point yields an empty list.
    /// </summary>
    private static List<(double X, double Y)> Hull(IEnumerable<(double X, double Y)> points)
    {
        // The chain passes require the points sorted by X and then by Y. Exact duplicates are
        // removed first.
        var p = points.Distinct().OrderBy(v => v.X).ThenBy(v => v.Y).ToList();

        double Cross(
            (double X, double Y) a,
            (double X, double Y) b,
            (double X, double Y) c)
            => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        var lower = new List<(double X, double Y)>();
        foreach (var point in p)
        {
            // Pops while the turn is clockwise or near-collinear (cross at most 1e-12), so only
            // strict left turns stay on the chain.
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], point) <= 1e-12)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(point);
        }

        var upper = new List<(double X, double Y)>();
        // The reverse pass builds the upper chain with the same left-turn rule.
        foreach (var point in p.AsEnumerable().Reverse())
        {
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], point) <= 1e-12)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(point);
        }
        // Each chain's last point is the other chain's first point, so both are trimmed to avoid
        // repeating a corner.
        return lower.Take(Math.Max(0, lower.Count - 1))
            .Concat(upper.Take(Math.Max(0, upper.Count - 1)))
            .ToList();
    }

    /// <summary>
    /// Build an expanded native TextNode envelope in paper millimeters.
    /// </summary>
    public static double[][] TextPolygon(
        IDictionary<string, object?> record,
        IDictionary<string, object?> frame,
        double paddingMm = MinimumPadding
        )
        => Public(TextPolygonPoints(record, new Dictionary<string, object?>(frame), paddingMm));

    private static List<(double X, double Y)> TextPolygonPoints(
        IDictionary<string, object?> r,
        Dictionary<string, object?> frame,
        double padding
        )
    {
        // The explicit NaN test is needed because NaN < 0.6 is false and would otherwise pass.
        if (padding < MinimumPadding || double.IsNaN(padding) || double.IsInfinity(padding))
            throw new ArgumentException(
                "Rendered content envelopes require at least 0.6 mm edge padding.");
        var position = Paper(Required(r, "position"), frame);
        var basis = Numbers(Required(r, "base"));
        var up = Numbers(Required(r, "up"));
        var right = Numbers(frame["right"]);
        var normal = Numbers(frame["up"]);
        var factor = N(frame, "factor");
        // The text's base and up vectors are projected into paper units. Their lengths are the
        // paper scale along each text axis.
        var textBasis = (
            Dot(basis, right) * factor,
            Dot(basis, normal) * factor);
        var textUp = (
            Dot(up, right) * factor,
            Dot(up, normal) * factor);
        var basisScale = Math.Sqrt(textBasis.Item1 * textBasis.Item1 +
                                   textBasis.Item2 * textBasis.Item2);
        var upScale = Math.Sqrt(textUp.Item1 * textUp.Item1 + textUp.Item2 * textUp.Item2);
        // The record's width and height are multiplied by the projected axis lengths to get paper
        // extents.
        var width = N(r, "width") * basisScale;
        var height = N(r, "height") * upScale;
        // Text seen edge-on projects an axis to zero length. That case, and zero, negative or
        // non-finite extents, are rejected before the divisions below.
        if (basisScale <= 1e-12 || upScale <= 1e-12 || width <= 0 || height <= 0 ||
            double.IsNaN(width) || double.IsInfinity(width) ||
            double.IsNaN(height) || double.IsInfinity(height))
            throw new ArgumentException(
                "Native text has degenerate or nonfinite content axes/extents.");
        textBasis = (textBasis.Item1 / basisScale, textBasis.Item2 / basisScale);
        textUp = (textUp.Item1 / upScale, textUp.Item2 / upScale);
        // The corner mapping assumes perpendicular axes, so skewed projections (unit dot product
        // above 1e-8) are rejected.
        if (Math.Abs(textBasis.Item1 * textUp.Item1 + textBasis.Item2 * textUp.Item2) >
            1e-8)
            throw new ArgumentException("Native text axes are not orthogonal in this view.");
        var horizontal = S(Required(r, "horizontal"));
        var vertical = S(Required(r, "vertical"));
        // These offsets place the rectangle relative to the anchor. Center alignment with width 10
        // gives left = -5.
        double? left = horizontal switch
        {
            "Left" => 0d, "Center" => -width / 2, "Right" => -width, _ => null,
        };
        double? bottom = vertical switch
        {
            "Bottom" => 0d, "Middle" => -height / 2, "Top" => -height, _ => null,
        };
        if (left is null || bottom is null)
            throw new ArgumentException(
                $"Unsupported native text alignment: {horizontal}, {vertical}.");
        // Padded rectangle in text-local coordinates. Center/Bottom with width 10, height 3 and
        // padding 0.6 spans x from -5.6 to 5.6 and y from -0.6 to 3.6.
        var relativeMinX = left.Value - padding;
        var relativeMaxX = left.Value + width + padding;
        var relativeMinY = bottom.Value - padding;
        var relativeMaxY = bottom.Value + height + padding;
        var local = new[]
        {
            (relativeMinX, relativeMinY),
            (relativeMaxX, relativeMinY),
            (relativeMaxX, relativeMaxY),
            (relativeMinX, relativeMaxY),
        };
        // Each local corner (x, y) maps to position + x·base + y·up in paper space.
        return local.Select(p => (
            position.Item1 + textBasis.Item1 * p.Item1 + textUp.Item1 * p.Item2,
            position.Item2 + textBasis.Item2 * p.Item1 + textUp.Item2 * p.Item2)).ToList();
    }

    /// <summary>
    /// Keeps the first record for each key built from occurrence, kind and identity. Text identity
    /// is its placement, extents, alignment and string; other kinds use their points. Kept records
    /// are shallow copies.
    /// </summary>
    private static List<Dictionary<string, object?>> UniqueRecords(
        IEnumerable<IDictionary<string, object?>> records)
    {
        var unique = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            // object.Equals is used here, so only the string "text" selects the text identity.
            object? identity = Equals(Get(record, "kind"), "text")
                ? new object?[]
                {
                    Get(record, "position", Array.Empty<object?>()),
                    Get(record, "base", Array.Empty<object?>()),
                    Get(record, "up", Array.Empty<object?>()),
                    Get(record, "width"), Get(record, "height"),
                    Get(record, "horizontal"), Get(record, "vertical"),
                    Get(record, "text"),
                }
                : Get(record, "points", Array.Empty<object?>());
            var key = Json.Dumps(new object?[] { Occurrence(record), Get(record, "kind"), identity });
            if (!seen.Add(key)) continue;
            unique.Add(new Dictionary<string, object?>(record));
        }
        return unique;
    }

    /// <summary>
    /// Matches a part to text records in two stages. A single anchored record whose text is
    /// permitted wins outright. Otherwise the part looks for several nearby fragments from one
    /// occurrence that, joined in reading order, spell a permitted text. ownerParts are the parts
    /// that share this part's key, including the part itself.
    /// </summary>
    private static List<Dictionary<string, object?>> PartFragments(
        Dictionary<string, object?> part,
        List<Dictionary<string, object?>> candidates,
        List<Dictionary<string, object?>> ownerParts)
    {
        // Anchored records sit within AnchorTolerance of the part's text_position in source
        // coordinates.
        var anchored = candidates.Where(r =>
            Distance(Numbers(Required(r, "position")), Numbers(Required(part, "text_position"))) <=
            AnchorTolerance).ToList();
        // Permitted texts are the part's text plus any native formatted variants, all with
        // whitespace removed.
        var permitted = new HashSet<string>(Enumerable.Concat(
                new[] { Key(Required(part, "text")) },
                Values(Get(part, "native_formatted_texts")).Select(Key)),
            StringComparer.Ordinal);
        var textual = anchored.Where(r => permitted.Contains(Key(Required(r, "text")))).ToList();
        // Two or more permitted anchored records fall through to fragment matching instead of
        // being accepted here.
        if (textual.Count == 1) return textual;
        // At least one anchored record is required. Its base and up vectors later set the fragment
        // reading order.
        if (anchored.Count == 0) return [];
        var candidatesForPart = new List<Dictionary<string, object?>>();
        foreach (var record in candidates)
        {
            // Ranks every sibling part by distance from its text_position to this record, breaking
            // ties by ordinal id.
            var distances = ownerParts
                .Select(p => (
                    Distance(
                        Numbers(Required(record, "position")),
                        Numbers(Required(p, "text_position"))),
                    S(Required(p, "id"))))
                .OrderBy(p => p.Item1).ThenBy(p => p.Item2, StringComparer.Ordinal)
                .ToList();
            // A record counts for this part only if the part is strictly nearest. A second
            // distance within tolerance is treated as a tie and skipped.
            if (distances[0].Item2 != S(part["id"])) continue;
            if (distances.Count > 1 &&
                Math.Abs(distances[0].Item1 - distances[1].Item1) <= AnchorTolerance)
                continue;
            // Fragments must lie within max(2·width, 4·height) of the anchor. Width 5 and height 2
            // allow a distance of 10.
            var expectedMaximum = Math.Max(
                N(record, "width") * 2, N(record, "height") * 4);
            if (distances[0].Item1 <= expectedMaximum + AnchorTolerance)
                candidatesForPart.Add(record);
        }
        // At least two fragments, all from one occurrence, are needed.
        if (candidatesForPart.Count < 2 ||
            candidatesForPart.Select(r => Json.Dumps(Occurrence(r))).Distinct().Count() != 1)
            return [];
        // Tries left-to-right along the baseline, then top-to-bottom and left-to-right. The first
        // order whose concatenated text is permitted is returned: "1" at baseline 0 and "200" at 5
        // give "1200".
        var basis = Numbers(anchored[0]["base"]);
        var up = Numbers(anchored[0]["up"]);
        return new[]
        {
            candidatesForPart.OrderBy(r => Dot(Numbers(r["position"]), basis)).ToList(),
            candidatesForPart.OrderBy(r => -Dot(Numbers(r["position"]), up))
                .ThenBy(r => Dot(Numbers(r["position"]), basis)).ToList(),
        }.FirstOrDefault(order =>
            permitted.Contains(Key(string.Concat(order.Select(r => S(r["text"]))))))
        ?? [];
    }

    /// <summary>Lightweight Revit-free graphics scene for rendered dimensions.</summary>
    public static Dictionary<string, object?> BuildRenderedScene(
        IDictionary<string, object?> graphics,
        IEnumerable<IDictionary<string, object?>> partRecords,
        double paddingMm = MinimumPadding,
        Action? checkpoint = null)
    {
        var frameValues = (IDictionary<string, object?>)Required(graphics, "frame");
        // The factor turns source lengths into paper millimeters. Scale 100 gives 304.8 / 100 =
        // 3.048.
        var frame = new Dictionary<string, object?>
        {
            ["right"] = Required(frameValues, "right"),
            ["up"] = Required(frameValues, "up"),
            ["factor"] = 304.8 / N(graphics, "scale"),
        };
        var rawRecords = UniqueRecords(Values(Required(graphics, "records"))
            .Cast<IDictionary<string, object?>>());
        var parts = partRecords.Select(p => new Dictionary<string, object?>(p)).ToList();
        // Each text keeps its index in rawRecords. The index tracks which texts are claimed and
        // forms the ids of unclaimed text obstacles.
        var texts = rawRecords
            .Select((r, i) => (Index: i, Record: r))
            .Where(p => Equals(Get(p.Record, "kind"), "text")).ToList();
        // Groups every part by PartKey, so the lookup for each part below always finds a group.
        var fragmentsByPart = parts.GroupBy(PartKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var textsByRoot = texts
            .Where(p => RootKey(p.Record) is not null)
            .GroupBy(p => RootKey(p.Record)!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(p => p.Record).ToList(), StringComparer.Ordinal);

        var labels = new List<Dictionary<string, object?>>();
        var obstacles = new List<Dictionary<string, object?>>();
        var unknowns = Values(Get(graphics, "errors")).Select(S).ToList();
        // Indexes of texts already claimed by a label. Parts are processed in order, so an earlier
        // part keeps a shared text.
        var usedTexts = new HashSet<int>();
        // Maps each successfully labeled part's id to the part itself. Leader matching later
        // groups these parts by key.
        var fragmentByPartId = new Dictionary<string, Dictionary<string, object?>>(
            StringComparer.Ordinal);
        var unmapped = new List<object?>();

        foreach (var part in parts)
        {
            // Called once per part here and once per raw record in the stroke loop.
            checkpoint?.Invoke();
            var root = fragmentsByPart[PartKey(part)];
            // A part with no unlinked texts under its key gets an empty list and ends up unmapped.
            textsByRoot.TryGetValue(PartKey(part), out var rootTexts);
            var fragments = PartFragments(
                part, rootTexts ?? [], root);
            if (fragments.Count == 0)
            {
                unmapped.Add(part["id"]);
                unknowns.Add(
                    $"Dimension {S(part["dimension_id"])} part {S(part["index"])} has " +
                    "no unique rendered owner/anchor/content match.");
                continue;
            }
            // Reference matching works because PartFragments returns the same dictionary instances
            // held in rawRecords.
            var fragmentIndexes = texts
                .Where(p => fragments.Any(f => ReferenceEquals(p.Record, f))).Select(p => p.Index)
                .ToList();
            if (fragmentIndexes.Any(usedTexts.Contains))
            {
                unmapped.Add(part["id"]);
                unknowns.Add(
                    $"Dimension {S(part["dimension_id"])} has ambiguously shared " +
                    "rendered text fragments.");
                continue;
            }

            try
            {
                // A missing field on the part or a fragment, or a rejected envelope, throws
                // ArgumentException and is recorded below. The label's outline is the hull of all
                // fragment corners.
                var allCorners = fragments.SelectMany(r =>
                    TextPolygonPoints(r, frame, paddingMm)).ToList();
                var hull = Hull(allCorners);
                var axis = Numbers(Required(part, "axis"));
                // Label text is the fragment's own text when there is one fragment; otherwise it
                // is the part's text. leader_start is the part's origin in paper units.
                labels.Add(new Dictionary<string, object?>
                {
                    ["id"] = part["id"],
                    ["dimension_id"] = part["dimension_id"],
                    ["index"] = part["index"],
                    ["polygon"] = Public(hull),
                    ["box"] = Bounds(hull),
                    ["axis"] = new[]
                    {
                        Dot(axis, Numbers(frame["right"])),
                        Dot(axis, Numbers(frame["up"])),
                    },
                    ["text"] = fragments.Count == 1 ? fragments[0]["text"] : part["text"],
                    ["native_value_string"] = part["text"],
                    ["native_formatted_texts"] = Values(Get(part, "native_formatted_texts")),
                    ["mutable"] = Required(part, "mutable"),
                    ["is_new"] = Required(part, "is_new"),
                    ["owner_uid"] = part["owner_uid"],
                    ["document_uid"] = part["document_uid"],
                    ["occurrence_uid"] = Occurrence(fragments[0]),
                    ["leader_start"] = Public(new[] { Paper(Required(part, "origin"), frame) })[0],
                    ["native_geometry_verified"] = true,
                    ["content_basis"] = "native_TextNode_content_envelope",
                    ["padding_paper_mm"] = paddingMm,
                    ["native_text_transparency"] = fragments.Select(f => Get(f, "is_transparent")).ToList(),
                });
                // Texts are marked as used only after success, so a failed part's texts still
                // become obstacles below.
                foreach (var index in fragmentIndexes) usedTexts.Add(index);
                fragmentByPartId[S(part["id"])] = part;
            }
            catch (ArgumentException exception)
            {
                unmapped.Add(part["id"]);
                unknowns.Add($"Dimension {S(part["dimension_id"])} rendered text: {exception.Message}");
            }
        }

        // Every text not claimed by a label becomes an annotation_text obstacle. Envelope failures
        // are recorded in unknowns.
        foreach (var pair in texts.Where(p => !usedTexts.Contains(p.Index)))
        {
            try
            {
                var polygon = TextPolygonPoints(pair.Record, frame, paddingMm);
                var textObstacle = new Dictionary<string, object?>
                {
                    ["id"] = "rendered-text:" + pair.Index,
                    ["kind"] = "annotation_text",
                    ["polygon"] = Public(polygon),
                    ["occurrence_uid"] = Occurrence(pair.Record),
                    ["native_geometry_verified"] = true,
                };
                foreach (var item in SourceMetadata(pair.Record)) textObstacle[item.Key] = item.Value;
                obstacles.Add(textObstacle);
            }
            catch (ArgumentException exception)
            {
                unknowns.Add($"Rendered text {S(Get(pair.Record, "id"))}: {exception.Message}");
            }
        }

        // Occurrences that have annotation_curve or annotation_polyline records. An unfilled
        // model_ stroke flagged as annotation from one of these occurrences is skipped below.
        var partIdentitySet = new HashSet<string>(rawRecords
            .Where(r => Equals(Get(r, "kind"), "annotation_curve") ||
                        Equals(Get(r, "kind"), "annotation_polyline"))
            .Select(r => Json.Dumps(Occurrence(r)))
            , StringComparer.Ordinal);
        // Successfully labeled parts grouped by PartKey. Strokes look them up by RootKey, so
        // linked strokes never match a part.
        var fragmentRoots = fragmentByPartId.Values
            .GroupBy(PartKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var leadersByOwner = new Dictionary<string, List<List<(double X, double Y)>>>(
            StringComparer.Ordinal);
        for (var i = 0; i < rawRecords.Count; i++)
        {
            checkpoint?.Invoke();
            var s = rawRecords[i];
            var kind = S(Get(s, "kind"));
            if (!(new[] { "annotation_curve", "annotation_polyline", "model_line", "model_polyline" })
                .Contains(kind)) continue;
            if (Truth(Get(s, "annotation")) && kind.StartsWith("model_", StringComparison.Ordinal) &&
                !Truth(Get(s, "filled")) &&
                partIdentitySet.Contains(Json.Dumps(Occurrence(s)))) continue;
            var points = Values(Get(s, "points")).Select(Numbers).ToList();
            if (points.Count < 2)
            {
                unknowns.Add($"Rendered stroke {S(Get(s, "id"))} has insufficient points.");
                continue;
            }
            var paper = points.Select(p => Paper(p, frame)).ToList();
            // Strokes whose points all lie within 1e-8 paper units of the first point are dropped
            // without a message.
            if (paper.Max(p => Distance(new[] { paper[0].Item1, paper[0].Item2 }, new[] { p.X, p.Y })) <= 1e-8)
                continue;
            var polyline = new Dictionary<string, object?>
            {
                ["id"] = "rendered-curve:" + i,
                ["kind"] = Truth(Get(s, "annotation")) ? "annotation_stroke" : "model_stroke",
                ["polyline"] = Public(paper),
                ["occurrence_uid"] = Occurrence(s),
                ["native_geometry_verified"] = true,
                ["source_element_id"] = Get(s, "id"),
                ["owner_dimension"] = Equals(Get(s, "category"), "Dimensions")
                    ? Get(s, "id") : null,
            };
            foreach (var item in SourceMetadata(s)) polyline[item.Key] = item.Value;
            if (Truth(Get(s, "filled")))
            {
                try
                {
                    // Closure is checked on the first and last source points. The repeated last
                    // point is then removed from the paper polygon, and holes are projected as
                    // given.
                    if (Distance(points[0], points[^1]) > AnchorTolerance)
                        throw new ArgumentException("Filled native path is not a closed contour.");
                    var polygon = paper.Take(paper.Count - 1).ToList();
                    var holes = Values(Get(s, "holes")).Select(h => Public(
                        Values(h).Select(p => Paper(p!, frame)))).ToList();
                    var filledObstacle = new Dictionary<string, object?>(polyline)
                    {
                        ["kind"] = "rendered_filled",
                        ["polygon"] = Public(polygon),
                        ["holes"] = holes,
                    };
                    filledObstacle.Remove("polyline");
                    // The shape is added as rendered_filled and skips leader matching only if this
                    // audit does not throw ArgumentException. A failure keeps it as an ordinary
                    // stroke marked geometry_verified false.
                    RenderedDimensionLayoutRules.AuditRenderedLayout(
                        [], [filledObstacle], null, null, null);
                    obstacles.Add(filledObstacle);
                    continue;
                }
                catch (ArgumentException exception)
                {
                    polyline["geometry_verified"] = false;
                    unknowns.Add($"Rendered filled shape {S(Get(s, "id"))}: {exception.Message}");
                }
            }
            // A stroke is a leader when its two ends coincide with a labeled part's origin and
            // leader_end, in either direction.
            Dictionary<string, object?>? ownerPart = null;
            List<Dictionary<string, object?>>? roots = null;
            var rootKey = RootKey(s);
            if (rootKey is not null) fragmentRoots.TryGetValue(rootKey, out roots);
            roots ??= [];
            var endpointMatches = new List<Dictionary<string, object?>>();
            foreach (var p in roots)
            {
                var end = Get(p, "leader_end");
                if (end is null) continue;
                if ((Distance(points[0], Numbers(p["origin"])) <= AnchorTolerance &&
                     Distance(points[^1], Numbers(end)) <= AnchorTolerance) ||
                    (Distance(points[^1], Numbers(p["origin"])) <= AnchorTolerance &&
                     Distance(points[0], Numbers(end)) <= AnchorTolerance))
                    endpointMatches.Add(p);
            }
            if (endpointMatches.Count == 1)
            {
                ownerPart = endpointMatches[0];
                // The paper polyline is reversed if needed so that it always starts at the part's
                // origin.
                var oriented = Distance(points[0], Numbers(ownerPart["origin"])) <=
                               AnchorTolerance
                    ? paper : paper.AsEnumerable().Reverse().ToList();
                polyline["kind"] = "leader";
                polyline["is_leader"] = true;
                polyline["owner_label"] = ownerPart["id"];
                var ownerKey = S(ownerPart["id"]);
                if (!leadersByOwner.TryGetValue(ownerKey, out var ownerLeaders))
                    leadersByOwner[ownerKey] = ownerLeaders = [];
                ownerLeaders.Add(oriented);
            }
            else if (endpointMatches.Count > 1)
            {
                unknowns.Add($"Rendered leader {S(Get(s, "id"))} has ambiguous native segment endpoints.");
            }
            else
            {
                // For each part whose text sits off its origin along the axis, the stroke attaches
                // if every point lies on the axis line through the origin and the points span the
                // origin. Origin (0,0,0), axis (1,0,0) and points (-2,0,0),(3,0,0) give along
                // values -2 and 3 with perpendicular distance 0, so it attaches.
                var attach = new List<object?>();
                foreach (var part in roots)
                {
                    var axis = Numbers(part["axis"]);
                    var origin = Numbers(part["origin"]);
                    // Parts whose text has no axial offset from the origin are skipped.
                    if (Math.Abs(Dot(
                            Numbers(part["text_position"]).Zip(origin, (a, b) => a - b).ToList(), axis)) <=
                        AnchorTolerance) continue;
                    var delta = points.Select(p => p.Zip(origin, (a, b) => a - b).ToList()).ToList();
                    var along = delta.Select(d => Dot(d, axis)).ToList();
                    if (delta.Select(d => Math.Sqrt(Math.Max(0, Dot(d, d) - Math.Pow(Dot(d, axis), 2)))).Max() <=
                        AnchorTolerance && along.Min() <= 0 && along.Max() >= 0)
                        attach.Add(part["id"]);
                }
                if (attach.Count > 0) polyline["attachment_label_ids"] = attach;
            }
            obstacles.Add(polyline);
        }

        foreach (var label in labels)
        {
            // A leader is copied onto a label only when exactly one is found. Several leaders are
            // reported in unknowns instead.
            if (!leadersByOwner.TryGetValue(S(label["id"]), out var ownerLeaders)) continue;
            if (ownerLeaders.Count == 1)
                label["leader_polyline"] = Public(ownerLeaders[0]);
            else if (ownerLeaders.Count > 1)
                unknowns.Add(
                    $"Dimension label {S(label["id"])} has multiple candidate rendered leader routes.");
        }

        var idToElement = new Dictionary<string, object?>();
        foreach (var label in labels) idToElement[S(label["id"])] = new object?[] { label["dimension_id"] };
        // Every obstacle carries element_ids from SourceMetadata. Filled shapes copy it from their
        // polyline dictionary.
        foreach (var obstacle in obstacles) idToElement[S(obstacle["id"])] = Values(obstacle["element_ids"]);
        // Unmapped ids are deduplicated by their Json form, keeping the first, and sorted
        // ordinally by their string form.
        return new Dictionary<string, object?>
        {
            ["labels"] = labels,
            ["obstacles"] = obstacles,
            ["unknowns"] = unknowns,
            ["unmapped_label_ids"] = unmapped.GroupBy(v => Json.Dumps(v)).Select(g => g.First())
                .OrderBy(S, StringComparer.Ordinal).ToList(),
            ["bounds"] = null,
            ["id_to_element_ids"] = idToElement,
            ["plain_frame"] = frame,
            ["method"] = "native_rendered_2d_content_envelopes",
        };
    }
}
