/*
 * Gathers the wall references shown in a plan view that an overview dimension pass can use, and
 * returns them as an OverviewCapture holding events, reference bindings, issues, a plain payload
 * and a snapshot. It first checks the view's native model export, then checks each straight,
 * visible wall separately. For that wall it tests native planar faces against the exported line
 * segments on both view axes, falling back to vertical edges when no face qualifies. Each
 * unambiguous match becomes a scan event, and its id is bound to the Revit reference. Axes, issues
 * and openings that yield no binding get placeholder events marked unverified. The plain payload
 * adds bounds and lane spacings converted from paper millimetres to feet, and the snapshot records
 * the element, view and export state behind the events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation {
    public sealed partial class AutoDimensionService {
        /// <summary>
        /// Output order does not depend on input order: walls are walked by id, matches are sorted
        /// by key, and event ids are built from digests of their identifying values, not from
        /// counters.
        /// </summary>
        private static OverviewCapture CaptureOverviewSources(Document doc, View view, IReadOnlyList<Wall> walls, Dictionary<string, object?> settings) {
            // Returns true when point (pointX, pointY) lies on the segment from (startX, startY) to (endX, endY)
            // within 1E-06. The cross product bounds the perpendicular distance, and the
            // projection dot / length must fall in [0, length]. For example, with a segment from (0,0) to
            // (2,0), the point (1,0) passes and (3,0) fails.
            static bool OnSegment(double pointX, double pointY, double startX, double startY, double endX, double endY) {
                var segmentX = endX - startX;
                var segmentY = endY - startY;
                var length = Math.Sqrt(segmentX * segmentX + segmentY * segmentY);
                // A segment of near-zero length is treated as a point, so the test becomes a plain
                // distance check and avoids dividing by length.
                if (length <= 1E-06) {
                    return Math.Sqrt((pointX - startX) * (pointX - startX) + (pointY - startY) * (pointY - startY)) <= 1E-06;
                }
                // dot is the point's offset projected onto the segment, scaled by its length, so
                // dot / length is the distance from the start measured along the segment.
                var dot = (pointX - startX) * segmentX + (pointY - startY) * segmentY;
                return Math.Abs((pointX - startX) * segmentY - (pointY - startY) * segmentX) <= 1E-06 * length && dot / length >= -1E-06 && dot / length <= length + 1E-06;
            }
            var result = new OverviewCapture();
            // Source findings are kept as issues of the capture, keyed by code, with their host, reference and axis.
            void AddIssue(string code, string reason, long? owner = null, string? referenceKey = null, string? axisName = null) =>
                result.Issues.Add(new Dictionary<string, object> { ["code"] = code, ["reason"] = reason, ["host_id"] = owner, ["reference_key"] = referenceKey, ["axis_name"] = axisName });
            // World points in view (right, up) coordinates.
            double[] uv(double[] point) { var p = new XYZ(point[0], point[1], point.Length > 2 ? point[2] : 0.0); return new[] { p.DotProduct(view.RightDirection), p.DotProduct(view.UpDirection) }; }
            // Copies the primitive dictionary, so the payload's primitive entries are dictionaries
            // separate from the ones matched below.
            static Dictionary<string, object> UnitSafe(Dictionary<string, object> primitive) => new(primitive);
            // Used to drop plan regions whose element is no longer valid before they are listed.
            static bool Available(Element element) => element.IsValidObject;
            // An export error stops the whole capture instead of becoming an issue, because every
            // binding below depends on the exported primitives.
            var graphics = NativeViewGraphics.Capture(doc, view);
            var nativeErrors = (List<string>)graphics["errors"]!;
            if (nativeErrors.Count > 0) {
                throw new InvalidOperationException("Authoritative native MODEL export failed: " + string.Join("; ", nativeErrors));
            }
            // The export must carry this document's identity and this view's UniqueId. Otherwise
            // its primitives would be matched against walls of a different model or view.
            if ((string)graphics["document_uid"]! != NativeViewGraphics.DocumentIdentity(doc) ||
                (string)graphics["view_uid"]! != view.UniqueId) {
                throw new InvalidOperationException("Native MODEL export belongs to another document or view.");
            }
            // The primitives are dictionaries read below through owner_id, owner_uid, points,
            // occurrence_uid, id and category_id.
            var primitives = OverviewPrimitives(graphics);
            // Holds events for all walls. The per-axis placeholder step below searches it by owner
            // id and uid.
            var events = new List<Dictionary<string, object?>>();
            // Element state rows gathered here go into the snapshot as source_states.
            var sourceStates = new List<object?>();
            foreach (var wall in walls.OrderBy(wall => Ids.Value(wall.Id))) {
                var owner = Ids.Value(wall.Id);
                var ownerUid = wall.UniqueId;
                // Walls that are invalid, belong to another document or are hidden get only this
                // issue. They get no events or placeholders, because the loop continues before
                // those steps.
                if (!wall.IsValidObject || !Equals(wall.Document, doc) || wall.IsHidden(view)) {
                    AddIssue("overview_source_out_of_scope", "Source is not an original visible active-document wall.", owner);
                    continue;
                }
                // Only walls located by a straight line go on. The line's direction later decides
                // whether a face is a side face or an end face.
                if (wall.Location is not LocationCurve { Curve: Line wallLine }) {
                    AddIssue("overview_unsupported_wall", "Curved wall discovery/reference support is unavailable.", owner);
                    continue;
                }
                // A state row is recorded only for walls that passed both checks above.
                sourceStates.Add(new object?[] { owner, ownerUid, DimensionReferences.ProfileState(wall), DimensionReferences.SolidState(wall) });
                var wallProofWarnings = new List<string>();
                // NativeOverviewProofs fills wallProofWarnings, and each warning becomes an issue
                // tied to this wall.
                var proofs = NativeOverviewProofs(doc, wall, wallProofWarnings);
                foreach (var warning in wallProofWarnings) AddIssue("overview_native_geometry", warning, owner);
                // Keeps the export primitives that IdentityEquals assigns to this wall. The
                // primitive's owner id is passed as text and as a number, together with its owner
                // uid.
                var visibleWallPrimitives = primitives
                    .Where(primitive => DimensionReferences.IdentityEquals(
                        Convert.ToString(primitive["owner_id"], CultureInfo.InvariantCulture)!,
                        Convert.ToInt64(primitive["owner_id"], CultureInfo.InvariantCulture),
                        (string?)primitive["owner_uid"],
                        owner,
                        ownerUid))
                    .ToList();
                // Used after both axes to tell whether this wall produced any bound event at all.
                var eventsBefore = events.Count;
                // On view_x, coordinates are measured along RightDirection and extents along
                // UpDirection. On view_y the roles swap, so a vertical line on the sheet is a
                // view_x reference.
                foreach ((var axisName, var through, var along) in new[] {
                    ("view_x", view.RightDirection, view.UpDirection),
                    ("view_y", view.UpDirection, view.RightDirection)
                }) {
                    var candidates = new List<OverviewCandidate>();
                    foreach (var proof in proofs.Where(proof => proof.Kind == "planar_face")) {
                        var normalLength = proof.Normal!.GetLength();
                        // outward is the cosine between the face normal and the through direction.
                        // It is 0 for a zero-length normal, and such a face then fails the check
                        // below.
                        var outward = normalLength > 0 ? proof.Normal.DotProduct(through) / normalLength : 0.0;
                        // A face stays only if its normal is horizontal and points straight along
                        // through, within 1E-09. For example, with through (0,1,0), normal
                        // (0,-2,0) gives outward -1 and passes, but (1,1,0) gives about 0.707 and
                        // is skipped.
                        if (Math.Abs(proof.Normal.Z) > 1E-06 * normalLength || Math.Abs(Math.Abs(outward) - 1.0) > 1E-09) {
                            continue;
                        }
                        // This is the face's position on the through axis. Every endpoint of every
                        // trim loop must sit within 1E-06 of it, or the face is dropped.
                        var coordinate = proof.Origin!.DotProduct(through);
                        if (proof.Trim!.SelectMany(loop => loop).SelectMany(segment => new[] { segment.Item1, segment.Item2 })
                            .Any(point => Math.Abs(point.DotProduct(through) - coordinate) > 1E-06)) {
                            continue;
                        }
                        // The face is projected onto the along axis. A face with no projected
                        // extent gives no candidate.
                        var intervals = ProjectOverviewFace(proof, along);
                        if (intervals.Count == 0) continue;
                        // If the wall line is perpendicular to through, the wall runs along the
                        // along axis and the face is a side face. In that case, negative outward
                        // gives near_face and positive gives far_face. Otherwise the face is a
                        // wall end.
                        var parallel = Math.Abs(wallLine.Direction.DotProduct(through)) <= 1E-09;
                        candidates.Add(new OverviewCandidate {
                            Proof = proof,
                            Coordinate = coordinate,
                            Intervals = intervals,
                            Kind = parallel ? "wall_alignment" : "wall_end",
                            Role = parallel ? (outward < 0 ? "near_face" : "far_face") : "wall_end"
                        });
                    }
                    // Vertical edges are used only when no planar face qualified on this axis.
                    // Each edge becomes a zero-length interval at its along position.
                    if (candidates.Count == 0) {
                        foreach (var proof in proofs.Where(proof => proof.Kind == "vertical_edge")) {
                            var coordinate = proof.Origin!.DotProduct(along);
                            candidates.Add(new OverviewCandidate {
                                Proof = proof,
                                Coordinate = proof.Origin.DotProduct(through),
                                Intervals = [(coordinate, coordinate)],
                                Kind = "point_alignment",
                                Role = "point"
                            });
                        }
                    }
                    // Matches are keyed by the JSON of [occurrence, proof key]. Several primitives
                    // of one occurrence merge into one match, while the same reference in another
                    // occurrence stays separate.
                    var intervalsByReference = new Dictionary<string, OverviewMatch>(StringComparer.Ordinal);
                    foreach (var primitive in visibleWallPrimitives) {
                        var points = (double[][])primitive["points"]!;
                        // Each pair of consecutive points is one displayed segment. A primitive
                        // with fewer than two points adds nothing.
                        for (var index = 0; index + 1 < points.Length; index++) {
                            var first = new XYZ(points[index][0], points[index][1], points[index][2]);
                            var second = new XYZ(points[index + 1][0], points[index + 1][1], points[index + 1][2]);
                            // The segment endpoints are projected into the (through, along) plane
                            // used by the candidates.
                            var firstThrough = first.DotProduct(through);
                            var firstAlong = first.DotProduct(along);
                            var secondThrough = second.DotProduct(through);
                            var secondAlong = second.DotProduct(along);
                            foreach (var candidate in candidates) {
                                var segments = new List<(double, double)>();
                                // A point candidate matches when (coordinate, along value) lies on
                                // the displayed segment in that plane. It yields a zero-length
                                // interval.
                                if (candidate.Kind == "point_alignment") {
                                    var value = candidate.Intervals[0].Item1;
                                    if (OnSegment(candidate.Coordinate, value, firstThrough, firstAlong, secondThrough, secondAlong)) {
                                        segments.Add((value, value));
                                    }
                                } else if (
                                    Math.Abs(firstThrough - candidate.Coordinate) <= 1E-06 &&
                                    Math.Abs(secondThrough - candidate.Coordinate) <= 1E-06) {
                                    var low = Math.Min(firstAlong, secondAlong);
                                    var high = Math.Max(firstAlong, secondAlong);
                                    segments.AddRange(candidate.Intervals
                                        .Where(interval => Math.Min(high, interval.Item2) - Math.Max(low, interval.Item1) > 1E-06)
                                        .Select(interval => (Math.Max(low, interval.Item1), Math.Min(high, interval.Item2))));
                                }
                                if (segments.Count == 0) continue;
                                var occurrence = (string)primitive["occurrence_uid"]!;
                                var occurrenceKey = Json.Dumps(new[] { occurrence, candidate.Proof.Key }, (int?)null, 128);
                                if (!intervalsByReference.TryGetValue(occurrenceKey, out var matched)) {
                                    matched = new OverviewMatch { Candidate = candidate, Occurrence = occurrence };
                                    intervalsByReference[occurrenceKey] = matched;
                                }
                                // Each matching segment adds its clipped pieces and the primitive
                                // id to the same match.
                                matched.Intervals.AddRange(segments);
                                matched.Primitives.Add((string)primitive["id"]!);
                            }
                        }
                    }
                    const double IntervalTolerance = 1E-06;
                    // Ordinal sorting fixes the event order regardless of dictionary order.
                    var bindingRows = intervalsByReference.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToList();
                    var conflictingReferences = new HashSet<string>(StringComparer.Ordinal);
                    // Two different references from one occurrence whose coordinates differ by at
                    // most 1E-06 are both marked as conflicting. For example, faces at 12.0 and
                    // 12.0000004 are both marked. Matches from different occurrences never
                    // conflict.
                    for (var first = 0; first < bindingRows.Count; first++) {
                        for (var second = first + 1; second < bindingRows.Count; second++) {
                            var left = bindingRows[first].Value;
                            var right = bindingRows[second].Value;
                            if (left.Occurrence != right.Occurrence ||
                                left.Candidate.Proof.Key == right.Candidate.Proof.Key ||
                                Math.Abs(left.Candidate.Coordinate - right.Candidate.Coordinate) > IntervalTolerance) {
                                continue;
                            }
                            conflictingReferences.Add(bindingRows[first].Key);
                            conflictingReferences.Add(bindingRows[second].Key);
                        }
                    }
                    foreach (var pair in bindingRows) {
                        var match = pair.Value;
                        var candidate = match.Candidate;
                        var proof = candidate.Proof;
                        // A conflicting match gives only an issue carrying its reference key and
                        // axis. That issue later becomes an unresolved event.
                        if (conflictingReferences.Contains(pair.Key)) {
                            AddIssue("overview_ambiguous_reference", "Distinct native references share one displayed coordinate; no alias is assumed.", owner, proof.Key, axisName);
                            continue;
                        }
                        // The id digests the owner, the [occurrence, reference] pair and the axis,
                        // so each match on each axis gets its own id.
                        var eventId = "event:" + OverviewDigest(new object?[] { owner, ownerUid, new[] { match.Occurrence, proof.Key }, axisName });
                        events.Add(new Dictionary<string, object?> {
                            ["id"] = eventId,
                            ["owner_id"] = owner,
                            ["owner_uid"] = ownerUid,
                            ["reference_key"] = proof.Key,
                            ["occurrence_uid"] = match.Occurrence,
                            ["axis_name"] = axisName,
                            ["coordinate_ft"] = candidate.Coordinate,
                            ["scan_intervals_ft"] = MergeOverviewIntervals(match.Intervals).Select(interval => new[] { interval.Item1, interval.Item2 }).ToArray(),
                            ["kind"] = candidate.Kind,
                            ["support_role"] = candidate.Role,
                            ["crossing_id"] = "crossing:" + OverviewDigest(new object?[] { ownerUid, match.Occurrence, axisName }),
                            ["feature_id"] = "wall:" + ownerUid,
                            ["basis"] = "final_native_model_display_and_original_positive_finite_reference",
                            ["source_scope_id"] = "owner:" + ownerUid,
                            ["geometry_verified"] = true,
                            ["binding_verified"] = true,
                            ["native_measurement_verified"] = false,
                            ["target_section_verified"] = false,
                            ["primitive_ids"] = match.Primitives.OrderBy(value => value, StringComparer.Ordinal).ToList(),
                            ["reference_kind"] = proof.Kind
                        });
                        // Binding by event id lets later steps find the Revit reference from an
                        // event alone.
                        result.Bindings[eventId] = proof.Reference!;
                    }
                }
                // Reported only when neither axis produced a bound event for this wall.
                if (events.Count == eventsBefore) {
                    AddIssue("overview_no_finite_binding", "No unique original reference matches final finite visible wall support.", owner);
                }
                // Any axis without a bound event for this wall, including one whose matches were
                // all ambiguous, gets an unbound placeholder. Its coordinate is null and its
                // interval list is empty.
                foreach (var axisName in new[] { "view_x", "view_y" }) {
                    if (!events.Any(required => (long)required["owner_id"]! == owner &&
                            (string?)required["owner_uid"] == ownerUid && (string)required["axis_name"]! == axisName)) {
                        events.Add(new Dictionary<string, object?> {
                            ["id"] = "unbound:" + OverviewDigest(new object?[] { owner, axisName }),
                            ["axis_name"] = axisName,
                            ["owner_id"] = owner,
                            ["owner_uid"] = ownerUid,
                            ["reference_key"] = null,
                            ["coordinate_ft"] = null,
                            ["scan_intervals_ft"] = Array.Empty<double[]>(),
                            ["kind"] = "wall_alignment",
                            ["feature_id"] = "wall:" + ownerUid,
                            ["geometry_verified"] = false,
                            ["binding_verified"] = false,
                            ["native_measurement_verified"] = false,
                            ["reason"] = "No unique original finite displayed reference is available."
                        });
                    }
                }
            }

            // Openings are not turned into scan events here. Each host gets a calibration issue
            // and a state row of its uid, parameter state and solid state.
            foreach (var host in OverviewOpenings(doc, view, walls, settings)) {
                AddIssue("overview_opening_calibration_required", "Nearby named jambs require finite host support and native two-anchor calibration; nominal family widths are not ready scan events.", Ids.Value(host.Id));
                sourceStates.Add(new object?[] {
                    host.UniqueId,
                    DimensionReferences.ParameterState(host),
                    DimensionReferences.SolidState(host)
                });
            }
            // direction_mode "horizontal" keeps view_x and "vertical" keeps view_y, while any
            // other value keeps both. This affects only the unresolved events below; bound and
            // unbound events above always cover both axes.
            var direction = GetString(settings, "direction_mode", "all");
            var requiredAxes = direction == "horizontal" ? new[] { "view_x" } :
                direction == "vertical" ? new[] { "view_y" } :
                new[] { "view_x", "view_y" };
            // ToList copies the matching issues first. The loop body calls no AddIssue, but the copy
            // keeps the enumeration stable if that changes.
            foreach (var issue in result.Issues.Where(issue => issue["code"] is "overview_native_geometry" or
                "overview_ambiguous_reference" or "overview_unsupported_wall" or
                "overview_no_finite_binding" or "overview_opening_calibration_required").ToList()) {
                // Each listed code comes from an AddIssue call that passes an owner, so host_id
                // holds a long here. The ownerless region-mask issue is added later and is not
                // listed.
                var ownerId = (long)issue["host_id"]!;
                // Issues whose owner id no longer resolves to an element give no unresolved event.
                if (doc.GetElement(Ids.Create(ownerId)) is not Element owner) continue;
                foreach (var axisName in requiredAxes) {
                    // The code, reason and reference key are part of the digest, so, for example,
                    // two ambiguous references of one wall on one axis get distinct ids.
                    var unresolvedId = "unresolved:" + OverviewDigest(new object?[] {
                        ownerId,
                        issue["code"],
                        issue["reason"],
                        issue.TryGetValue("reference_key", out var reference) ? reference : null,
                        axisName
                    });
                    events.Add(new Dictionary<string, object?> {
                        ["id"] = unresolvedId,
                        ["feature_id"] = unresolvedId,
                        ["owner_id"] = ownerId,
                        ["owner_uid"] = owner.UniqueId,
                        ["axis_name"] = axisName,
                        ["kind"] = "wall_alignment",
                        ["reference_key"] = null,
                        ["coordinate_ft"] = null,
                        ["scan_intervals_ft"] = Array.Empty<double[]>(),
                        ["geometry_verified"] = false,
                        ["binding_verified"] = false,
                        ["native_measurement_verified"] = false,
                        ["source_failure_code"] = issue["code"],
                        ["reason"] = issue["reason"]
                    });
                }
            }
            // Only wall-category primitives feed the model bounds and the payload's primitive
            // list.
            var planPrimitives = primitives.Where(primitive =>
                Convert.ToInt64(primitive["category_id"], CultureInfo.InvariantCulture) ==
                (long)BuiltInCategory.OST_Walls).ToList();
            // Returns [minX, minY, maxX, maxY], or all zeros when there are no points.
            static double[] Bounds(List<double[]> points) {
                return points.Count == 0 ? [0, 0, 0, 0] :
                    [points.Min(point => point[0]), points.Min(point => point[1]),
                        points.Max(point => point[0]), points.Max(point => point[1])];
            }
            var modelBounds = Bounds(planPrimitives.SelectMany(primitive => (double[][])primitive["points"]!).Select(uv).ToList());
            var findingPoints = new List<double[]>();
            // A view_x event's coordinate is the x value and each interval endpoint is a y value;
            // view_y swaps them. For example, a view_x event at 5.0 with interval [2,8] adds the
            // points (5,2) and (5,8).
            foreach (var findingEvent in events.Where(@event => @event["coordinate_ft"] is not null)) {
                foreach (var interval in (double[][])findingEvent["scan_intervals_ft"]!) {
                    var coordinate = (double)findingEvent["coordinate_ft"]!;
                    foreach (var along in interval) {
                        findingPoints.Add((string)findingEvent["axis_name"]! == "view_x" ? new[] { coordinate, along } : new[] { along, coordinate });
                    }
                }
            }
            var scale = view.Scale;
            // Both settings are parsed as invariant-culture numbers, and both default to 6 mm.
            var clearanceMillimetres = Convert.ToDouble(GetString(settings, "room_lane_paper", "6"), CultureInfo.InvariantCulture);
            var compactSpacingMillimetres = Convert.ToDouble(
                GetString(settings, "paper_spacing_mm", "6"),
                CultureInfo.InvariantCulture);
            // A zero or negative scale or spacing stops the capture before any lane distance is
            // derived.
            if (scale <= 0 || clearanceMillimetres <= 0 || compactSpacingMillimetres <= 0) {
                throw new InvalidOperationException("Overview scale and printed lane spacing must be positive.");
            }
            // This issue has no host. It is added after the unresolved-event loop and is not one
            // of its codes.
            AddIssue("overview_region_mask_unverified", "Visible wall references do not establish an occupied-building, void or disconnected-wing mask; rows are display alignment only.");
            // Paper millimetres times the view scale, divided by 304.8 mm per foot, gives model
            // feet. For example, 6 mm at scale 100 gives about 1.97 ft, and the 50 used for the
            // minimum lane spacing gives about 16.4 ft. The bounds come from the bound events when
            // there are any, and otherwise from all wall primitives.
            result.Plain = new Dictionary<string, object?> {
                ["events"] = events,
                ["bounds_ft"] = findingPoints.Count == 0 ? modelBounds : Bounds(findingPoints),
                ["axes"] = graphics["frame"],
                ["regions"] = Array.Empty<object>(),
                ["selection_policy"] = "architectural_intervals",
                ["overview_safety_row_limit"] = 32,
                ["overview_min_lane_spacing_ft"] = 50.0 * scale / 304.8,
                ["overview_lane_clearance_ft"] = clearanceMillimetres * scale / 304.8,
                ["source_scope_id"] = view.UniqueId,
                ["model_bounds_ft"] = modelBounds,
                ["hierarchy"] = GetInt(settings, "overview_hierarchy_index", 1) == 0 ? "chains_only" : "chain_plus_overall",
                ["overview_top_clearance_ft"] = clearanceMillimetres * scale / 304.8,
                ["overview_tier_spacing_ft"] = compactSpacingMillimetres * scale / 304.8,
                ["primitives"] = planPrimitives.Select(UnitSafe).ToList(),
                ["issues"] = result.Issues,
                ["sourcePurpose"] = OverviewPurpose,
                ["target_section_verified"] = false,
                ["exterior_classification_verified"] = false
            };
            // Walls collected in this view are classified by ClassifyPlanWallScope. Only its
            // eligible walls enter the inventory, as (id, uid) pairs sorted by id.
            using var viewCollector = new FilteredElementCollector(doc, view.Id);
            var viewWalls = viewCollector.OfClass(typeof(Wall)).Cast<Wall>().ToList();
            var scope = DimensionReferences.ClassifyPlanWallScope(doc, view, viewWalls);
            var eligibleWalls = (List<Wall>)scope["eligible_walls"]!;
            var inventory = eligibleWalls.OrderBy(wall => Ids.Value(wall.Id))
                .Select(wall => new object?[] { Ids.Value(wall.Id), wall.UniqueId })
                .ToList();
            // Plan regions are collected from the whole document, not just this view, then checked
            // for validity and sorted by id.
            using var regionCollector = new FilteredElementCollector(doc);
            var regions = regionCollector.OfCategory((BuiltInCategory)(-2000191)).WhereElementIsNotElementType()
                .Where(Available)
                .OrderBy(region => Ids.Value(region.Id))
                .Select(region => new object?[] { Ids.Value(region.Id), region.UniqueId })
                .ToList();
            // model_export digests the distinct primitive ids in ordinal order, so repeated ids
            // and export order do not change it. events is the same list instance stored in the
            // plain payload.
            result.Snapshot = new Dictionary<string, object?> {
                ["inventory"] = inventory,
                ["plan_regions"] = regions,
                ["view"] = NativeRoomViewState(doc, view),
                ["view_parameters"] = DimensionReferences.ParameterState(view),
                ["model_export"] = OverviewDigest(primitives.Select(primitive => (string)primitive["id"]!).Distinct().OrderBy(value => value, StringComparer.Ordinal).ToList()),
                ["source_states"] = sourceStates,
                ["events"] = events
            };
            return result;
        }
    }
}
