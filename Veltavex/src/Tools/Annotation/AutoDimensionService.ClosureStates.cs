/*
 * Holds the state objects and geometry helpers that AutoDimensionService works against while it
 * creates dimensions. NativeRoomGuard keeps JSON snapshots of native Rooms, view state and
 * explicit boundary Walls. It serializes them again on demand and throws InvalidOperationException
 * when any string differs; EnsureSourcesUnchanged runs the room check before the boundary-wall
 * check. SurfaceLaneRowState answers per-index questions about a NativeLocalRow list and records
 * issues, adding blocking ones to a shared index set that IsUnblockedRow filters by.
 * LaneReferenceCollector walks Revit geometry, recursing into instances with a composed transform,
 * and passes planar faces and straight edges lying on the lane plane at baseZ to AddReference.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DB = Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

/// <summary>
/// Direct Revit backend for AutoDimension.
/// </summary>
public sealed partial class AutoDimensionService
{
    /// <summary>
    /// Captured state for confirming that rooms and explicit boundary walls stay as they were; the
    /// checks compare plain strings, so snapshot, viewSnapshot and boundaryState only match if they
    /// come from the same serialization used in the Ensure methods.
    /// </summary>
    private sealed class NativeRoomGuard
        {
            public DB.Document doc;
            public DB.View view;
            public Dictionary<long, DB.Wall> selected;
            public bool restrict;
            public string snapshot;
            public string viewSnapshot;
            /// <summary>
            /// Maps a wall id value to the string passed to doc.GetElement; BoundarySourceState
            /// rejects any entry whose resolved wall has an id different from the key.
            /// </summary>
            public Dictionary<long, string> boundarySources;
            public string boundaryState;
            public List<Dictionary<string, object>> issues;

            internal void EnsureRoomsUnchanged()
            {
                // Recaptures rooms with the same selected-wall set and restrict flag, and dumps
                // the view state again with the same depth argument 128, so any difference in
                // either string means something changed.
                if (NativeRoomSnapshot(CaptureNativeRooms(doc, view, new HashSet<long>(selected.Keys), restrict)) != snapshot ||
                    Shared.Core.Json.Dumps(NativeRoomViewState(doc, view), null, 128) != viewSnapshot)
                    throw new InvalidOperationException("Native Room inventory, phase, view scope or Finish boundary changed during dimension creation.");
            }

            internal string BoundarySourceState()
            {
                return Shared.Core.Json.Dumps(
                    boundarySources.OrderBy(pair => pair.Key).Select(pair =>
                    {
                        // A missing or non-Wall element throws instead of being skipped, so a
                        // deleted boundary owner fails the check rather than silently shortening
                        // the list.
                        DB.Wall wall = doc.GetElement(pair.Value) as DB.Wall ??
                            throw new InvalidOperationException("Explicit Room boundary owner was removed.");
                        if (Ids.Value(wall.Id) != pair.Key || wall.IsHidden(view))
                            throw new InvalidOperationException(
                                "Explicit Room boundary owner changed identity or visibility.");
                        // Each entry carries key, lookup string, and parameter, profile and solid
                        // state, so a change in any one of them alters the dumped string.
                        return new object[]
                        {
                            pair.Key, pair.Value, DimensionReferences.ParameterState(wall), DimensionReferences.ProfileState(wall),
                            DimensionReferences.SolidState(wall)
                        };
                    }).ToList(), null, 128);
            }

            internal void EnsureSourcesUnchanged()
            {
                // The room check runs first, so a room change is reported with the room message
                // even when boundary walls changed too.
                EnsureRoomsUnchanged();
                if (BoundarySourceState() != boundaryState)
                    throw new InvalidOperationException("Explicit Room boundary source geometry changed.");
            }

            internal bool IsSelectedWallRow(Dictionary<string, object> row)
            {
                // The unboxing cast needs row["id"] to hold a boxed long; another numeric type
                // throws InvalidCastException, and a missing key throws KeyNotFoundException.
                return selected.ContainsKey((long)row["id"]);
            }

            internal void AddIssue(string reason, object room, string category = "Native Room")
            {
                issues.Add(new Dictionary<string, object>
                {
                    ["view_name"] = view.Name, ["category"] = category,
                    ["element_id_text"] = Convert.ToString(
                        room, CultureInfo.InvariantCulture) ?? "",
                    ["reason"] = reason
                });
            }

            internal bool IsBoundarySource(long id)
            {
                return boundarySources.ContainsKey(id);
            }
        }

    private sealed class RoomCandidateMatch
        {
            public Dictionary<string, object> candidate;

            internal bool IsCandidateRoom(Dictionary<string, object> record)
            {
                // Both values must be boxed longs for the casts to succeed.
                return (long)record["id"] == (long)candidate["room_id"];
            }
        }

    /// <summary>
    /// Per-row state shared by lane checks; every index argument is a position in rows, and blocked
    /// holds such positions.
    /// </summary>
    private sealed class SurfaceLaneRowState
    {
        public HashSet<long> selected;
        public List<Dictionary<string, object>> issues;
        public View view;
        public List<AutoDimensionService.NativeLocalRow> rows;
        public HashSet<int> blocked;
        public Dictionary<long, string> facades;
        public Dictionary<long, string> runs;

        internal bool IsSelectedFootprint(WallFootprint2D item)
        {
            return selected.Contains(item.Id);
        }

        /// <summary>
        /// Each call logs an UNVERIFIED issue; only block=true uses the "Unverified Surface Lane"
        /// category and adds the index to blocked, otherwise the row stays usable under
        /// "Architectural Lane Geometry".
        /// </summary>
        internal void ReportLaneIssue(int index, string reason, bool block)
        {
            issues.Add(new Dictionary<string, object>
            {
                ["view_name"] = view.Name, ["category"] = block ? "Unverified Surface Lane" : "Architectural Lane Geometry",
                ["element_id_text"] = string.Join(", ", rows[index].Hosts), ["reason"] = reason,
                ["blocking"] = block, ["status"] = "UNVERIFIED"
            });
            if (block)
            {
                blocked.Add(index);
            }
        }

        internal bool IsExteriorRow(int index)
        {
            return rows[index].Exterior;
        }

        internal long LowestHostId(int index)
        {
            // Min throws InvalidOperationException if the row has no hosts.
            return rows[index].Hosts.Min();
        }

        internal string RowKind(int index)
        {
            return rows[index].Kind;
        }

        internal string FacadeKeyOf(long id)
        {
            // A missing facade key gives null, whereas RunKeyOf throws KeyNotFoundException for an
            // id absent from runs.
            return (!facades.TryGetValue(id, out string a)) ? null : a;
        }

        internal string RunKeyOf(long id)
        {
            return runs[id];
        }

        /// <summary>
        /// Only the index is consulted; the (row, index) shape matches LINQ's indexed Where, so
        /// filtering rows with it keeps those whose position is not in blocked.
        /// </summary>
        internal bool IsUnblockedRow(AutoDimensionService.NativeLocalRow row, int index)
        {
            return !blocked.Contains(index);
        }
    }

    private sealed partial class LaneReferenceCollector
        {
            /// <summary>
            /// Accepts only a bound straight edge whose two transformed endpoints both lie at baseZ
            /// and at coordinate along axis, each within DrawingTolerance.Feet; the reference goes
            /// to AddReference at the endpoints' mean axis position with 1 as the last argument,
            /// where faces pass 0.
            /// </summary>
            internal void AddEdgeReference(DB.Curve curve, DB.Reference reference, Transform transform)
            {
                if (curve is not Line || !curve.IsBound)
                    return;
                DB.XYZ p0 = transform.OfPoint(curve.GetEndPoint(0));
                DB.XYZ p1 = transform.OfPoint(curve.GetEndPoint(1));
                if (Math.Abs(p0.Z - baseZ) > DrawingTolerance.Feet || Math.Abs(p1.Z - baseZ) > DrawingTolerance.Feet ||
                    Math.Abs(p0.DotProduct(axis) - coordinate) > DrawingTolerance.Feet ||
                    Math.Abs(p1.DotProduct(axis) - coordinate) > DrawingTolerance.Feet)
                {
                    return;
                }
                // Tangent positions are ordered into a min/max span before ReachesLane, since the
                // edge may run in either direction.
                double t0 = p0.DotProduct(tangent), t1 = p1.DotProduct(tangent);
                if (ReachesLane(Math.Min(t0, t1), Math.Max(t0, t1)))
                {
                    AddReference(reference, (p0.DotProduct(axis) + p1.DotProduct(axis)) * 0.5, 1);
                }
            }

            /// <summary>
            /// Symbol geometry of a nested GeometryInstance is visited with the outer transform
            /// multiplied by the instance transform, so every point ends up in the frame of the
            /// top-level call.
            /// </summary>
            internal void CollectReferences(DB.GeometryElement geometry, Transform transform)
            {
                foreach (DB.GeometryObject obj in geometry)
                {
                    if (obj is GeometryInstance instance)
                    {
                        using DB.GeometryElement sym = instance.GetSymbolGeometry();
                        using Transform t = transform.Multiply(instance.Transform);
                        CollectReferences(sym, t);
                        continue;
                    }
                    if (obj is Solid solid)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            if (face is not PlanarFace planar)
                                continue;
                            // Keeps only vertical faces whose normal is parallel or antiparallel
                            // to axis (|n·axis| ≈ 1, n.Z ≈ 0) and whose plane sits at coordinate
                            // along axis.
                            XYZ planarNormal = transform.OfVector(planar.FaceNormal).Normalize();
                            XYZ planarOrigin = transform.OfPoint(planar.Origin);
                            if (Math.Abs(planarNormal.Z) > 1e-09 ||
                                Math.Abs(Math.Abs(planarNormal.DotProduct(axis)) - 1.0) > 1e-09 ||
                                Math.Abs(planarOrigin.DotProduct(axis) - coordinate) > DrawingTolerance.Feet)
                            {
                                continue;
                            }
                            // The outline is flattened to (tangent, Z) segments; any non-line edge
                            // marks the face inexact, and such a face is skipped after the loop
                            // because the crossing math below assumes straight segments.
                            FaceOutline faceOutline = default;
                            faceOutline.segments = new List<(double, double, double, double)>();
                            bool exactLines = true;
                            foreach (DB.EdgeArray loop in face.EdgeLoops)
                            {
                                foreach (Edge edge in loop)
                                {
                                    using Curve curve = edge.AsCurve();
                                    if (curve is not Line)
                                    {
                                        exactLines = false;
                                        continue;
                                    }
                                    XYZ p0 = transform.OfPoint(curve.GetEndPoint(0));
                                    XYZ p1 = transform.OfPoint(curve.GetEndPoint(1));
                                    faceOutline.segments.Add((
                                        p0.DotProduct(tangent), p0.Z,
                                        p1.DotProduct(tangent), p1.Z));
                                }
                            }
                            if (!exactLines)
                                continue;

                            // Collects tangent positions where the outline meets the line Z =
                            // baseZ: endpoints lying on it, plus interior crossings by linear
                            // interpolation, where the strict inequalities keep the divisor
                            // nonzero.
                            List<double> crossings = new List<double>();
                            foreach (var segment in faceOutline.segments)
                            {
                                if (Math.Abs(segment.Item2 - baseZ) <= DrawingTolerance.Feet)
                                    crossings.Add(segment.Item1);
                                if (Math.Abs(segment.Item4 - baseZ) <= DrawingTolerance.Feet)
                                    crossings.Add(segment.Item3);
                                if (Math.Min(segment.Item2, segment.Item4) < baseZ &&
                                    baseZ < Math.Max(segment.Item2, segment.Item4))
                                {
                                    crossings.Add(segment.Item1 +
                                        (baseZ - segment.Item2) * (segment.Item3 - segment.Item1) /
                                        (segment.Item4 - segment.Item2));
                                }
                            }
                            // Sorting and dropping values within tolerance of the last kept root
                            // collapses corners counted by two segments, e.g. crossings 0, 0, 10,
                            // 10 become roots 0 and 10.
                            var orderedCrossings = crossings.OrderBy(value => value).ToList();
                            List<double> roots = new List<double>();
                            foreach (double crossing in orderedCrossings)
                            {
                                if (roots.Count == 0 || crossing - roots[roots.Count - 1] > DrawingTolerance.Feet)
                                    roots.Add(crossing);
                            }
                            var intervals = new List<(double, double)>();
                            // A gap between neighbouring roots is kept only if its midpoint is
                            // inside the face, and touching kept gaps merge, so roots 0, 4, 10
                            // with both midpoints inside give the single interval (0, 10).
                            for (int i = 0; i + 1 < roots.Count; i++)
                            {
                                double a = roots[i], b = roots[i + 1];
                                if (b - a <= DrawingTolerance.Feet)
                                    continue;
                                if (!IsInsideFace((a + b) * 0.5, ref faceOutline))
                                    continue;
                                if (intervals.Count > 0 && Math.Abs(intervals[intervals.Count - 1].Item2 - a) <= DrawingTolerance.Feet)
                                {
                                    intervals[intervals.Count - 1] = (intervals[intervals.Count - 1].Item1, b);
                                }
                                else
                                {
                                    intervals.Add((a, b));
                                }
                            }
                            // The face reference is added at most once per face, at the plane's
                            // axis position, and only if some merged interval satisfies
                            // ReachesLane.
                            if (intervals.Any(IntervalReachesLane))
                            {
                                AddReference(planar.Reference, planarOrigin.DotProduct(axis), 0);
                            }
                        }
                        // Solid edges are checked independently of faces, so one solid can
                        // contribute both face and edge references.
                        foreach (Edge edge in solid.Edges)
                        {
                            using Curve curve = edge.AsCurve();
                            AddEdgeReference(curve, edge.Reference, transform);
                        }
                        continue;
                    }
                    if (obj is Line line)
                    {
                        AddEdgeReference(line, line.Reference, transform);
                    }
                }
            }

            /// <summary>
            /// A point within tolerance of a segment counts as inside; otherwise even-odd ray
            /// casting toward +u toggles for each segment straddling baseZ that is crossed right of
            /// u. For a square outline with tangent 0..10 and Z 0..3 at baseZ 1, u = 5 toggles only
            /// at the right edge (u = 10), so inside is true.
            /// </summary>
            internal bool IsInsideFace(double u, ref FaceOutline faceOutline)
            {
                bool inside = false;
                foreach (var segment in faceOutline.segments)
                {
                    double dx = segment.Item3 - segment.Item1;
                    double dz = segment.Item4 - segment.Item2;
                    double len = Math.Sqrt(dx * dx + dz * dz);
                    double cross = (u - segment.Item1) * dz - (baseZ - segment.Item2) * dx;
                    double projection = ((u - segment.Item1) * dx + (baseZ - segment.Item2) * dz) / len;
                    // The len test keeps degenerate segments out of the boundary test; cross / len
                    // is the perpendicular distance, and projection must fall within the segment's
                    // extent.
                    if (len > DrawingTolerance.Feet && Math.Abs(cross) <= DrawingTolerance.Feet * len &&
                        projection >= -DrawingTolerance.Feet && projection <= len + DrawingTolerance.Feet)
                    {
                        return true;
                    }
                    // The straddle condition guarantees dz is nonzero before the division.
                    if ((segment.Item2 > baseZ) != (segment.Item4 > baseZ) &&
                        u < segment.Item1 + (baseZ - segment.Item2) * dx / dz)
                        inside = !inside;
                }
                return inside;
            }

            internal bool IntervalReachesLane((double, double) interval)
            {
                return ReachesLane(interval.Item1, interval.Item2);
            }
        }

        private static class CachedDelegates
        {
            public static Func<WallFootprint2D, Dictionary<string, object>> ToWallRuleRecord;
            public static Func<View, bool> ViewFilter;
            public static Func<WallType, string> WallTypeName;
            public static Func<DimensionType, string> DimensionTypeName;
            public static Func<ElementId, long> ElementIdValue;
            public static Func<XYZ, double[]> PointCoordinates;
            public static Func<ElementId, long> OtherElementIdValue;
        }

        private struct SolidCaptureTally
        {
            public List<string> localErrors;
            public int zero;
            public List<Dictionary<string, object>> solids;
            public int nonbody;
        }

        private struct CapturedLine
        {
            public DB.Line line;
        }

        private struct CapturedWallContext
        {
            public Document doc;
            public Wall wall;
        }

        private struct FaceOutline
        {
            /// <summary>
            /// Each tuple holds the tangent position and Z of a segment's start, then of its end,
            /// in the transformed frame.
            /// </summary>
            public List<(double, double, double, double)> segments;
        }
    }
