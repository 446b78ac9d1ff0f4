/*
 * Plans and creates grid dimension rows, indexes the dimensions already placed in a view, reads
 * loosely typed settings, captures curtain-wall envelopes and audits a prepared drawing's
 * dimension coverage. Grid creation gathers the view's linear grids and straight wall endpoints,
 * hands them to ArchitecturalDimensionRules.PlanGridChains, and turns each planned span into a row
 * through TryCreateLinearDimensionRow, checked against the DimensionLayoutIndex built by
 * CollectExistingDimensionSignatures. The audit merges obligations from that index, from selected
 * walls, grids and columns, and from per-view issues, then scores them with
 * DrawingDimensionAuditRules.AuditDrawingCoverage against a captured drawing. GetBool, GetInt and
 * GetString let settings and audit dictionaries hold either typed values or their text.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using System.Globalization;
using DimensionType = Autodesk.Revit.DB.DimensionType;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Options = Autodesk.Revit.DB.Options;
using Transaction = Autodesk.Revit.DB.Transaction;
using Wall = Autodesk.Revit.DB.Wall;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService {
    /// <summary>
    /// Returns how many grid rows were actually created and appends one summary per created row to
    /// createdRows; spans the planner returns but TryCreateLinearDimensionRow rejects add nothing.
    /// </summary>
    private static int CreateStructuralGridDimensionsInView(
        Document doc, View view, double offsetFt, double originZ, DimensionType dimType,
        DimensionLayoutIndex existingSignatures, bool smartCuration,
        List<Dictionary<string, object?>> createdRows,
        double rowSpacing = 0.9842519685039369, double extraTierOffset = 0.0,
        string direction = "all"
    ) {
        var gridInfos = DimensionReferences.CollectLinearGridsInView(doc, view);
        // Keyed by numeric element id so planned spans can map grid ids back to their references;
        // ToDictionary throws if two collected entries share an id.
        var byId = gridInfos.ToDictionary(g => Veltavex.Shared.Revit.Ids.Value(g.grid.Id));
        // The planner works on plain arrays, so each grid is reduced to its id and the U/V
        // coordinates of its two endpoints.
        var gridsJson = gridInfos.Select(g => new Dictionary<string, object?> {
            ["id"] = Veltavex.Shared.Revit.Ids.Value(g.grid.Id),
            ["start"] = new[] { g.start.U, g.start.V },
            ["end"] = new[] { g.end.U, g.end.V },
        }).ToList();

        // Only walls located by a straight line contribute, and each such wall adds two separate
        // [X, Y] entries, one per endpoint, so the list holds points rather than segments.
        var wallLines = new List<double[]>();
        using (var wallCollector = new FilteredElementCollector(doc, view.Id)) {
            foreach (Element wObj in wallCollector.OfClass(typeof(Autodesk.Revit.DB.Wall))) {
                if (wObj.Location is not LocationCurve lc || lc.Curve is not Line w) continue;
                foreach (int ep in new[] { 0, 1 }) {
                    var pt = w.GetEndPoint(ep);
                    wallLines.Add(new[] { pt.X, pt.Y });
                }
            }
        }

        // The view's right and up directions are flattened to XY so the planner can orient chains
        // in the view's own axes.
        var spans = ArchitecturalDimensionRules.PlanGridChains(
            gridsJson, wallLines, offsetFt, rowSpacing, extraTierOffset, direction,
            new[] { view.RightDirection.X, view.RightDirection.Y },
            new[] { view.UpDirection.X, view.UpDirection.Y });

        int created = 0;
        foreach (var span in spans) {
            // Each span is a dictionary from the planner; a missing key or a value of another type
            // throws here and stops the remaining spans.
            var gridIds = (List<long>)span["grid_ids"];
            var positions = (List<double>)span["positions"];
            var dimAxis = (double[])span["dim_axis"];
            var gridAxis = (double[])span["grid_axis"];
            var startArr = (double[])span["line_start"];
            var endArr = (double[])span["line_end"];

            var dimAxisXyz = new XYZ(dimAxis[0], dimAxis[1], 0);
            var gridAxisXyz = new XYZ(gridAxis[0], gridAxis[1], 0);
            // The dimension line is placed at originZ, while both axes are flattened to Z = 0.
            using var dimLine = Line.CreateBound(
                new XYZ(startArr[0], startArr[1], originZ),
                new XYZ(endArr[0], endArr[1], originZ));

            // Positions are read by the same index as gridIds, so both lists must line up; an id
            // the planner returns that was not collected above throws KeyNotFoundException.
            var refs = gridIds.Select((id, i) => (byId[id].reference, positions[i])).ToList();
            var dim = TryCreateLinearDimensionRow(
                doc, view, dimLine, dimAxisXyz, gridAxisXyz, 0.0, originZ, refs, dimType,
                (string)span["row_kind"], existingSignatures,
                smartCuration, out _, out _);
            // A null result means no row was placed; a created row is summarized with the first
            // grid id of its chain as the source key.
            if (dim is not null) {
                created++;
                createdRows.Add(BuildCreatedRowSummary(view, dim, (string)span["row_kind"], gridIds[0].ToString(CultureInfo.InvariantCulture)));
            }
        }
        return created;
    }

    /// <summary>
    /// Only dimensions owned by this view and visible in it are indexed, optionally limited to one
    /// dimension type; dimensions whose curve is not a Line are skipped.
    /// </summary>
    private static DimensionLayoutIndex CollectExistingDimensionSignatures(Document doc, View view, DimensionType? style) {
        var index = new DimensionLayoutIndex();
        using var collector = new FilteredElementCollector(doc, view.Id);
        foreach (Dimension dim in collector.OfClass(typeof(Dimension))) {
            if (dim.OwnerViewId != view.Id || dim.IsHidden(view)) continue;
            if (style != null && dim.GetTypeId() != style.Id) continue;
            // Any exception from reading the curve or references is swallowed, so one unreadable
            // dimension never aborts building the index.
            try {
                using var curve = dim.Curve;
                using var refs = dim.References;
                if (curve is Line line) index.Add(doc, line, refs);
            } catch {
                // Ignore malformed or non-linear dimension instances.
            }
        }
        return index;
    }

    /// <summary>
    /// The two branches return positions in different frames. A dimension without segments gives
    /// absolute positions centred on the origin's projection: origin projecting to 10 ft with value
    /// 4 gives [8, 12]. A segmented dimension gives cumulative offsets from 0: segment values 3 and
    /// 5 give [0, 3, 8].
    /// </summary>
    private static List<double> ExtractDimensionSegmentPositionsFt(Dimension dim, XYZ axisDir) {
        var positions = new List<double>();
        try {
            var axis = axisDir.Normalize();
            if (dim.Origin is null) return positions;
            var projBase = dim.Origin.DotProduct(axis);
            if (dim.NumberOfSegments == 0 && dim.Value.HasValue) {
                positions.Add(projBase - 0.5 * dim.Value.Value);
                positions.Add(projBase + 0.5 * dim.Value.Value);
                return positions;
            }

            if (dim.Segments is null) return positions;
            double cumulative = 0.0;
            positions.Add(0.0);
            foreach (DimensionSegment seg in dim.Segments) {
                // A segment without a value counts as zero length, which repeats the previous
                // position.
                double segLen = seg.Value ?? 0.0;
                cumulative += segLen;
                positions.Add(cumulative);
            }
        } catch {
            // Ignore unsupported parametric geometry.
        }
        return positions;
    }

    /// <summary>
    /// Builds a text key that is the same for rows drawn in opposite directions. The axis is
    /// flipped to point toward +X, or toward +Y when vertical, so (-1, 0) and (1, 0) agree. With a
    /// start point at Y = 5.123 and positions 0 and 3.10, the result is "1,0|C=5.12|P=0,3.1".
    /// </summary>
    private static string BuildRowSignature(Line dimLine, IReadOnlyList<double> sortedPositions) {
        var axis = dimLine.Direction.Normalize();
        if (axis.X < -1e-6 || (Math.Abs(axis.X) <= 1e-6 && axis.Y < 0)) axis = -axis;
        var perp = new XYZ(-axis.Y, axis.X, 0);
        // The perpendicular offset of the line's start, rounded to hundredths, separates parallel
        // rows at different distances.
        double baseOffset = Math.Round(dimLine.GetEndPoint(0).DotProduct(perp), 2);
        var body = string.Join(",", sortedPositions.Select(p => Math.Round(p, 2).ToString("0.##", CultureInfo.InvariantCulture)));
        return string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##}|C={2:0.##}|P={3}", axis.X, axis.Y, baseOffset, body);
    }

    private static Dictionary<string, object?> BuildCreatedRowSummary(View view, Dimension dim, string kind, string sourceKey) {
        // A dimension without segments reports zero segments but still measures one span, so it is
        // recorded as 1.
        int segments = dim.NumberOfSegments > 0 ? dim.NumberOfSegments : 1;
        return new Dictionary<string, object?> {
            ["dimension_id"] = Veltavex.Shared.Revit.Ids.Value(dim.Id),
            ["dimension_id_text"] = Veltavex.Shared.Revit.Ids.Text(dim.Id),
            ["view_id"] = Veltavex.Shared.Revit.Ids.Value(view.Id),
            ["view_name"] = view.Name ?? "View",
            ["kind"] = kind,
            ["segment_count"] = segments,
            ["source_key"] = sourceKey,
            ["summary"] = string.Format(CultureInfo.InvariantCulture,
                "{0} row #{1} ({2} segment(s)) on {3}", kind, Veltavex.Shared.Revit.Ids.Text(dim.Id), segments, sourceKey),
        };
    }

    /// <summary>
    /// Accepts a real bool or any value whose invariant text parses as true/false,
    /// case-insensitively; anything else, including a missing key or null, gives the fallback.
    /// </summary>
    private static bool GetBool(Dictionary<string, object?>? dict, string key, bool fallback) {
        if (dict != null && dict.TryGetValue(key, out var value) && value is not null) {
            if (value is bool b) return b;
            if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed)) return parsed;
        }
        return fallback;
    }

    /// <summary>
    /// Boxed ints are returned directly; other types go through their invariant text, so a boxed
    /// long "12" parses while "3.0" or an out-of-range value falls back.
    /// </summary>
    private static int GetInt(Dictionary<string, object?>? dict, string key, int fallback) {
        if (dict != null && dict.TryGetValue(key, out var value) && value is not null) {
            if (value is int i) return i;
            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        return fallback;
    }

    /// <summary>
    /// Any non-null value is returned as its invariant text, so numbers and bools come back in
    /// invariant form.
    /// </summary>
    private static string GetString(Dictionary<string, object?>? dict, string key, string fallback) {
        if (dict != null && dict.TryGetValue(key, out var value) && value is not null)
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
        return fallback;
    }

    /// <summary>
    /// Builds a case-insensitive set of the non-blank entries in a list value; a lone string value
    /// is not a sequence of objects and yields an empty set.
    /// </summary>
    private static HashSet<string> ExtractStringSet(Dictionary<string, object?>? dict, string key) {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (dict != null && dict.TryGetValue(key, out var value)) {
            if (value is IEnumerable<object> enumerable) {
                foreach (var item in enumerable) {
                    var s = Convert.ToString(item, CultureInfo.InvariantCulture) ?? "";
                    if (!string.IsNullOrWhiteSpace(s)) result.Add(s);
                }
            } else if (value is IEnumerable<string> strings) {
                foreach (var item in strings) if (!string.IsNullOrWhiteSpace(item)) result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Records the host and each curtain child body, then takes the child inventory and host
    /// identity again. If either changed during capture, the envelope is reported unverified with a
    /// reason.
    /// </summary>
    private static CurtainEnvelope CaptureCurtainEnvelope(Autodesk.Revit.DB.Wall host) {
        var result = new CurtainEnvelope();
        var errors = new List<string>();
        var bodies = new List<Dictionary<string, object?>>();
        // Non-curtain walls and curtain walls without a grid return at once, with the reason
        // placed both on the result and in its state.
        if (host.WallType.Kind != WallKind.Curtain || host.CurtainGrid is null) {
            result.Reason = "Original curtain-grid inventory is unavailable.";
            result.State["reason"] = result.Reason;
            return result;
        }
        var inv1 = Elements(host);
        if (inv1.Count == 0) errors.Add("Curtain child inventory is empty.");
        var inv1Hash = Hash(inv1);
        var hostIdentity = Identity(host);
        AddCurtainBody(host, host, "host", true, result, errors, bodies);
        foreach (var (role, body) in inv1) AddCurtainBody(host, body, role, false, result, errors, bodies);
        var inv2 = Elements(host);
        // Host identity is compared through its JSON serialization (depth 128), so any change in
        // the captured values counts as a change.
        if (Hash(inv2) != inv1Hash || Veltavex.Shared.Core.Json.Dumps(Identity(host), null, 128) != Veltavex.Shared.Core.Json.Dumps(hostIdentity, null, 128)) errors.Add("Curtain identity or child inventory changed during capture.");
        // Verified needs both no errors and at least one collected point; an error-free capture
        // without points gets its own reason text.
        result.Verified = errors.Count == 0 && result.Points.Count > 0;
        result.Reason = errors.Count == 0 ? (result.Verified ? "" : "Positive native curtain envelope is unavailable.") : string.Join(" ", errors.Distinct());
        // State is replaced as a whole here, so the early-return state shape (reason only) differs
        // from this full one.
        result.State = new Dictionary<string, object?> { ["verified"] = result.Verified, ["host"] = hostIdentity, ["inventory"] = inv1Hash, ["bodies"] = bodies, ["reason"] = result.Reason,
            ["sourcePurpose"] = "envelope_clearance_only" };
        return result;
    }

    /// <summary>
    /// Builds the obligation list the drawing must satisfy and audits it against the native drawing
    /// capture. In overview mode, wall-span, grid and column obligations are left out.
    /// </summary>
    private Dictionary<string, object?> AuditNativePreparedDrawing(
        View view, DimensionLayoutIndex index,
        IReadOnlyList<Wall> walls, Dictionary<string, object?>? settings,
        List<Dictionary<string, object?>> issues, bool preview,
        NativeDrawingScene? original = null,
        bool overview = false
    ) {
        // A scene the caller already captured is reused instead of capturing the view again.
        var capture = original ?? CaptureNativeDrawing(_doc, view);
        // Requirement rows are copied so the states and reasons added below never change the
        // index's own rows.
        var obligations = index.Requirements.Select(row => new Dictionary<string, object?>(row)).ToList();
        var represented = new HashSet<string>(obligations.SelectMany(row => DrawingStrings(row["obligation_ids"])), StringComparer.Ordinal);
        // Semantic requirements with no covering prepared row become unverified obligations;
        // adding each id to represented keeps a repeated id from being added twice.
        foreach (var requirement in index.SemanticRequirements) {
            if (represented.Contains((string)requirement["id"]!)) continue;
            var unresolved = new Dictionary<string, object?>(requirement) { ["state"] = "unverified" };
            if (!unresolved.ContainsKey("reason")) unresolved["reason"] = "Requested measurement has no verified native requirement.";
            obligations.Add(unresolved);
            represented.Add((string)unresolved["id"]!);
        }
        if (!overview) {
            // With the defaults (detail and overall on), this runs unless all four rules are
            // switched off.
            if (GetBool(settings, "include_detail", true) || GetBool(settings, "include_bays", false) || GetBool(settings, "include_overall", true) || GetBool(settings, "include_facade_overall", false)) {
            // Walls already used as a source of a detail, bays, overall or facade_overall row are
            // treated as covered and get no fallback wall_span obligation.
            var removeWideSpans = new HashSet<long>(obligations
                .Where(row => new[] { "detail", "bays", "overall", "facade_overall" }.Contains(GetString(row, "kind", "")))
                .SelectMany(row => ((System.Collections.IEnumerable)row["source_ids"]!).Cast<object?>().Select(value => Convert.ToInt64(value, CultureInfo.InvariantCulture))));
            foreach (var wall in walls) {
                if (index.ExcludedLocalHostIds.Contains(Veltavex.Shared.Revit.Ids.Value(wall.Id))) continue;
                if (removeWideSpans.Contains(Veltavex.Shared.Revit.Ids.Value(wall.Id))) continue;
                obligations.Add(new Dictionary<string, object?> {
                    ["id"] = "wall:" + Veltavex.Shared.Revit.Ids.Text(wall.Id), ["kind"] = "wall_span",
                    ["host_id"] = Veltavex.Shared.Revit.Ids.Value(wall.Id), ["source_ids"] = new[] { Veltavex.Shared.Revit.Ids.Value(wall.Id) },
                    ["state"] = "unverified", ["reason"] = "No verified wall-end dimension requirement could be prepared."
                });
            }
            }
        }
        // Issue categories listed here become unverified obligations even when the issue is not
        // marked blocking.
        var mismatched = new HashSet<string>(new[] { "Missing Wall Ends", "Unknown Exterior", "Opening References", "Opening calibration", "Opening measurement", "Unsupported Opening Family",
            "Overview hosted opening", "Room Clear References", "Interior Chain References", "Room Clear Layout", "Interior Chain Layout", "Native Room References", "Native Room",
            "Unverified Surface Lane", "Facade References", "Native Room Geometry"}, StringComparer.Ordinal);
        if (!overview) {
        if (GetBool(settings, "include_grids", false) || GetBool(settings, "include_columns", false)) {
            using var collector = new FilteredElementCollector(_doc, view.Id);
            // Every visible non-type element in the view is scanned once, covering both grid and
            // column checks.
            foreach (var element in collector.WhereElementIsNotElementType().Where(element => !element.IsHidden(view))) {
                long id = Veltavex.Shared.Revit.Ids.Value(element.Id);
                if (GetBool(settings, "include_grids", false) && element is Grid) {
                    // A selected grid gets a fallback grid_chain obligation only when no
                    // grid_chain or grid_overall row already lists it as a source.
                    if (!obligations.Any(row => new[] { "grid_chain", "grid_overall" }.Contains(GetString(row, "kind", "")) && ((System.Collections.IEnumerable)row["source_ids"]!).Cast<object?>().Any(value => Convert.ToInt64(value, CultureInfo.InvariantCulture) == id)))
                        obligations.Add(new Dictionary<string, object?> { ["id"] = "grid:" + Veltavex.Shared.Revit.Ids.Text(element.Id), ["kind"] = "grid_chain",
                            ["source_ids"] = new[] { id }, ["state"] = "unverified", ["reason"] = "No supported native grid chain covers this selected grid." });
                }
                // Only unhosted instances in the architectural or structural column categories are
                // measured.
                if (GetBool(settings, "include_columns", false) && element is FamilyInstance column && column.Host is null && column.Category is not null &&
                    new long[] { (int)BuiltInCategory.OST_Columns, (int)BuiltInCategory.OST_StructuralColumns }.Contains(Veltavex.Shared.Revit.Ids.SignedValue(column.Category.Id))) {
                    // Each column yields two obligations, one along the view's right direction (x)
                    // and one along its up direction (y).
                    foreach (var (axis, direction) in new[] { ("x", view.RightDirection.Normalize()), ("y", view.UpDirection.Normalize()) }) {
                        var candidates = DimensionReferences.OriginalColumnFaces(_doc, column, direction);
                        var obligation = new Dictionary<string, object?> { ["id"] = "column:" + id + ":" + axis, ["kind"] = "column_" + axis, ["host_id"] = id,
                            ["source_ids"] = new[] { id }, ["axis"] = PointState(direction), ["direct"] = false };
                        if (candidates.Count < 2) {
                            obligation["state"] = "unverified";
                            obligation["reason"] = "Column planar faces are unavailable in this measurement direction.";
                        } else {
                            // The first and last candidate faces bound the measurement; positions
                            // in feet are converted to millimetres, so faces at 1.0 and 2.5 ft
                            // give a value of 457.2 mm.
                            var last = candidates[^1];
                            obligation["refs"] = new[] { candidates[0].reference.ConvertToStableRepresentation(_doc), last.reference.ConvertToStableRepresentation(_doc) };
                            obligation["positions_mm"] = new[] { candidates[0].position * 304.8, last.position * 304.8 };
                            obligation["reference_owners"] = new[] { id, id };
                            obligation["values_mm"] = new[] { (last.position - candidates[0].position) * 304.8 };
                        }
                        obligations.Add(obligation);
                    }
                }
            }
        }
        }
        // Issues are matched to this view by view name, so two views sharing a name share their
        // issues.
        foreach (var issue in issues.Where(issue => issue.TryGetValue("view_name", out var viewName) && Equals(viewName, view.Name))) {
            string category = Convert.ToString(issue.TryGetValue("category", out var c) ? c : null, CultureInfo.InvariantCulture) ?? "";
            // Each added diagnostic takes the current obligation count in its id, and the count
            // grows with every add, so ids stay distinct.
            if ((issue.TryGetValue("blocking", out var b) ? b is bool flag && flag : false) || mismatched.Contains(category))
                obligations.Add(new Dictionary<string, object?> { ["id"] = "diagnostic:" + obligations.Count, ["kind"] = category, ["state"] = "unverified",
                    ["reason"] = issue.TryGetValue("reason", out var reason) ? reason : "Required geometry is unverified." });
        }
        // Obligations are checked against the captured plain measurements and layout with a
        // tolerance of 0.01.
        var audit = DrawingDimensionAuditRules.AuditDrawingCoverage(obligations,
            DrawingRows(capture.Plain["measurements"]), capture.Layout, preview,
            0.01, null);
        audit["view_id"] = Veltavex.Shared.Revit.Ids.Value(view.Id);
        audit["view_name"] = view.Name;
        audit["checked_at_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        audit["scope"] = "Chosen visible hosts and enabled dimension rules; native rendered text and visible curves";
        if (overview) {
            audit["profile"] = "overview_view_visible_setting_out_v1";
            // An overview counts as complete only when requirements are met, the captured layout
            // is verified and clear, and the run is not a preview; the detailed completeness flags
            // are forced false.
            audit["overview_native_complete"] = GetBool(audit,"requirements_met",false) && GetBool(capture.Layout,"verified",false) && GetBool(capture.Layout,"clear",false) && !preview;
            audit["detailed_drawing_complete"] = false; audit["drawing_complete"] = false;
            audit["sourcePurpose"] = OverviewPurpose;
        } else if (GetBool(settings, "native_room_dimensions", false))
            audit["profile"] = "native_room_construction_v1";
        return audit;
    }
}
