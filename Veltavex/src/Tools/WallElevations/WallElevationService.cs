/*
 * Creates, refreshes, names, places on sheets and deletes Revit elevation views for straight walls
 * and for room interiors. Each view is tagged with an extensible-storage entity that records its
 * host UniqueId and a ToolKind string, so later runs can find it again. The two batch methods walk
 * their inputs in chunks, each chunk in its own checked transaction inside one transaction group,
 * and build or update views as they go. They can then hand the collected slot views to
 * PlaceElevationsOnSheets. The candidate collectors only read the model and return one dictionary
 * per wall or room for a UI. Millimetre inputs become internal feet by dividing by 304.8.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Tools.WallElevations;

#nullable enable
namespace Veltavex.Tools.WallElevations
{
    public static class WallElevationService
    {
        /// <summary>
        /// Result of one batch run. The batch methods fill Views and SlotViews as they go, bump
        /// Skipped for each skipped side or direction, and set SheetsCreated from sheet placement.
        /// Only after the transaction group returns do they set either PreviewCount, clearing the
        /// lists and the sheet count, or CreatedCount and UpdatedCount.
        /// </summary>
        public sealed class BatchResult
        {
            public int CreatedCount { get; internal set; }

            public int UpdatedCount { get; internal set; }

            public int PreviewCount { get; internal set; }

            /// <summary>
            /// Counts skipped slots, not inputs: a wall in both-side mode, or a room with four
            /// directions, can add more than one here.
            /// </summary>
            public int Skipped { get; internal set; }

            public int SheetsCreated { get; internal set; }

            /// <summary>
            /// Every view created or updated in processing order; owned views that were skipped but
            /// still placed on sheets are not added to this list.
            /// </summary>
            public List<View> Views { get; } = new List<View>();

            /// <summary>
            /// Pairs each view with the slot key used by sheet packing. Keys are the wall id text,
            /// '{id}_F' and '{id}_B' in both-side mode, or '{roomId}_{dir}' for interiors. The same
            /// keys index slotLevels, slotOrder and slotOverrides in PlaceElevationsOnSheets.
            /// </summary>
            public List<(string SlotKey, View View)> SlotViews { get; } = new List<(string, View)>();
        }

        /// <summary>
        /// Used as the name of both the transaction group and every chunk transaction in
        /// CreateBatch; the embedded newline is part of the name.
        /// </summary>
        public const string DefaultTransactionTitle = "Wall Elevation \nView Creator";

        /// <summary>
        /// Finds the ownership schema by its fixed GUID. When create is true and none is
        /// registered, it builds one with two public string fields. With create false a missing
        /// schema yields null, which every reader turns into an empty owner. A found or newly built
        /// schema is always checked field by field before it is returned.
        /// </summary>
        public static Schema? OwnershipSchema(bool create = false)
        {
            // Every tag already written is found through this GUID; a different value would make
            // Lookup miss the existing schema, so those views would read as unowned.
            Guid schemaId = new Guid("36c8dc46-2fd5-4d1e-90da-38b379a68270");
            Schema? schema = Schema.Lookup(schemaId);
            if (schema is null && create)
            {
                using SchemaBuilder builder = new SchemaBuilder(schemaId);
                builder.SetSchemaName("VeltavexWallElevationV1");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("HostWallUniqueId", typeof(string));
                builder.AddSimpleField("ToolKind", typeof(string));
                schema = builder.Finish();
            }
            if (schema is not null)
            {
                // A missing field makes the null-conditional give null, which also fails the
                // check. A foreign schema under the same GUID therefore throws here instead of
                // being read with wrong types, and every ownership reader and writer inherits that
                // exception.
                if (schema.GetField("HostWallUniqueId")?.ValueType != typeof(string) ||
                    schema.GetField("ToolKind")?.ValueType != typeof(string))
                    throw new InvalidOperationException("Wall elevation ownership schema is incompatible.");
            }
            return schema;
        }

        /// <summary>
        /// Stored ToolKind values, matched by every reader with exact, case-sensitive equality. The
        /// front kind is the literal 'wall_elevation', written and read inline, so the three
        /// strings must stay distinct for front, back and room views to be told apart.
        /// </summary>
        public const string BackOwnershipToolKindValue = "wall_elevation_back";
        public const string RoomOwnershipToolKindValue = "room_interior_elevation";

        private static readonly Regex LegacyWallSuffixRegex = new Regex("^(?:.+\\s-\\s)?wall\\s+(?<wall_id>\\d+)(?:\\s+\\(\\d+\\))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns the stored host wall UniqueId only for views tagged with the front kind
        /// 'wall_elevation'. Back views, room views, untagged views, a null element and an
        /// unregistered schema all give an empty string.
        /// </summary>
        public static string ElevationOwner(Element? view)
        {
            if (view is null) return string.Empty;
            Schema? schema = OwnershipSchema(false);
            if (schema is null) return string.Empty;
            using Entity entity = view.GetEntity(schema);
            // An element without an entity of this schema returns an invalid Entity, so IsValid
            // guards both field reads; a stored null UniqueId becomes empty.
            return entity.IsValid() && entity.Get<string>(schema.GetField("ToolKind")) == "wall_elevation"
                ? entity.Get<string>(schema.GetField("HostWallUniqueId")) ?? string.Empty
                : string.Empty;
        }

        /// <summary>Returns the HostWallUniqueId of the back-elevation owner if this view is a back elevation, else "".</summary>
        public static string ElevationBackOwner(Element? view)
        {
            if (view is null) return string.Empty;
            Schema? schema = OwnershipSchema(false);
            if (schema is null) return string.Empty;
            using Entity entity = view.GetEntity(schema);
            // Same read as ElevationOwner but matched against the back kind, so a tagged view is
            // reported by at most one of the two readers.
            return entity.IsValid() && entity.Get<string>(schema.GetField("ToolKind")) == BackOwnershipToolKindValue
                ? entity.Get<string>(schema.GetField("HostWallUniqueId")) ?? string.Empty
                : string.Empty;
        }

        /// <summary>Merged: returns UID if this view is ANY type of wall elevation (front or back), else "".</summary>
        public static string ElevationAnyOwner(Element? view)
        {
            // Front ownership wins; only when it is empty is the back owner tried. A back hit is
            // prefixed so callers can tell the sides apart, e.g. back owner 'abc' gives
            // 'back:abc'. Room interior views give an empty string.
            string front = ElevationOwner(view);
            if (!string.IsNullOrEmpty(front)) return front;
            string back = ElevationBackOwner(view);
            return !string.IsNullOrEmpty(back) ? "back:" + back : string.Empty;
        }

        /// <summary>
        /// Tags the view with its wall and kind, creating the schema on first use, then reads the
        /// tag back and throws if it did not stick. SetEntity changes the view, so this needs an
        /// open transaction. The override must be blank, 'wall_elevation' or the back kind: any
        /// other value is read back through ElevationOwner, which matches only 'wall_elevation', so
        /// the check throws.
        /// </summary>
        public static void MarkElevation(Element view, Element wall, string? toolKindOverride = null)
        {
            if (view is null || wall is null || string.IsNullOrEmpty(wall.UniqueId))
                throw new InvalidOperationException("An elevation and its live wall are required for ownership.");

            // A null, empty or whitespace override means the front kind.
            string kind = string.IsNullOrWhiteSpace(toolKindOverride) ? "wall_elevation" : toolKindOverride!;
            Schema schema = OwnershipSchema(true)!;
            using Entity entity = new Entity(schema);
            entity.Set<string>(schema.GetField("HostWallUniqueId"), wall.UniqueId);
            entity.Set<string>(schema.GetField("ToolKind"), kind);
            // An element holds one entity per schema, so this replaces any earlier tag, and
            // re-marking can move a view between front and back.
            view.SetEntity(entity);

            // For back elevations read back via the 'back' check so the assertion passes.
            string verified = string.Equals(kind, BackOwnershipToolKindValue, StringComparison.Ordinal)
                ? ElevationBackOwner(view)
                : ElevationOwner(view);
            // Compared ordinally as whole strings, so a write that did not persist ends here, and
            // so does a read through the reader that does not match the kind.
            if (verified != wall.UniqueId)
                throw new InvalidOperationException("Wall elevation ownership was not retained.");
        }

        /// <summary>Returns the stored room owner value if this view is a room interior elevation, else "".</summary>
        public static string ElevationRoomOwner(Element? view)
        {
            if (view is null) return string.Empty;
            Schema? schema = OwnershipSchema(false);
            if (schema is null) return string.Empty;
            using Entity entity = view.GetEntity(schema);
            return entity.IsValid() && entity.Get<string>(schema.GetField("ToolKind")) == RoomOwnershipToolKindValue
                ? entity.Get<string>(schema.GetField("HostWallUniqueId")) ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Tags an interior elevation with the room kind and a combined value in the host field,
        /// then verifies it. The direction is trimmed and upper-cased, e.g. room 'room-uid' with '
        /// n ' is stored as 'room-uid|N'. DeleteOwnedViewsForElements recovers the room UniqueId by
        /// cutting at the first '|'.
        /// </summary>
        public static void MarkRoomElevation(Element view, Element room, string direction)
        {
            if (view is null || room is null || string.IsNullOrEmpty(room.UniqueId) || string.IsNullOrWhiteSpace(direction))
                throw new InvalidOperationException("An interior elevation, room, and compass direction are required for ownership.");

            // Stored value format: "{RoomUniqueId}|{DIR}".
            string value = room.UniqueId + "|" + direction.Trim().ToUpperInvariant();
            Schema schema = OwnershipSchema(true)!;
            using Entity entity = new Entity(schema);
            entity.Set<string>(schema.GetField("HostWallUniqueId"), value);
            entity.Set<string>(schema.GetField("ToolKind"), RoomOwnershipToolKindValue);
            view.SetEntity(entity);
            // Case-insensitive because the direction part was upper-cased on write; the UniqueId
            // part is compared the same way.
            if (!string.Equals(ElevationRoomOwner(view), value, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Room interior elevation ownership was not retained.");
        }

        /// <summary>当前语言下的墙类型显示名(族 : 类型)。</summary>
        public static string GetWallTypeName(Document? doc, Wall? wall)
        {
            // A null document or wall, a missing type, a thrown Revit call and empty names all end
            // at the 'Unknown Type' fallback. The combined family-and-type parameter is tried
            // first, then the bare type Name.
            if (doc is null || wall is null) return "Unknown Type";
            try
            {
                Element? type = doc.GetElement(wall.GetTypeId());
                if (type is not null)
                {
                    Parameter? p = type.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM);
                    if (p is not null && p.HasValue)
                    {
                        string val = p.AsString();
                        if (!string.IsNullOrEmpty(val)) return TurkishText.ToUnicode(val, true);
                    }
                    if (!string.IsNullOrEmpty(type.Name)) return TurkishText.ToUnicode(type.Name, true);
                }
            }
            catch { }
            return "Unknown Type";
        }

        /// <summary>把一堆墙按类型名聚合统计(降序、稳定平分)。</summary>
        public static List<(string Name, int Count)> WallTypeDistribution(Document doc, IEnumerable<Wall> walls, Func<Document, Wall, string>? nameGetter = null)
        {
            // Counts walls per display name and orders the groups by count descending, then by
            // TrFold of the name, then by the raw name, all ordinal, so ties always come out in
            // one order. Names from a custom getter are passed through ToUnicode too, so both
            // getters group alike. Null walls are skipped and a null sequence gives an empty list;
            // e.g. types A×2, B×2, C×5 come out C first, then A and B in folded-name order.
            Func<Document, Wall, string> getter = nameGetter ?? GetWallTypeName;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Wall w in walls ?? Enumerable.Empty<Wall>())
            {
                if (w is null) continue;
                string name = TurkishText.ToUnicode(getter(doc!, w), true);
                counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;
            }
            return counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => TurkishText.TrFold(kv.Key), StringComparer.Ordinal)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => (kv.Key, kv.Value))
                .ToList();
        }

        /// <summary>Resolves the wall elevation display name from the chosen instance parameter
        /// (ParameterChoice/(category,name)/string), falling back to "Wall {Id}" when it is empty.</summary>
        public static string PreferredElevationName(Wall wall, object? parameterIdentity)
        {
            // Reads the chosen parameter through ReadParameterText, which throws when the
            // parameter is missing, ambiguous or not text; only an empty or null value falls back.
            // A null identity skips the read, e.g. wall 12345 with no identity gives 'Wall 12345'.
            if (wall is null) throw new ArgumentNullException(nameof(wall));
            string paramText = parameterIdentity is null ? "" : ReadParameterText(wall, parameterIdentity);
            return paramText.Length > 0 ? paramText : "Wall " + wall.Id.Text();
        }

        /// <summary>Resolve a selected wall-name/exclusion parameter (typed instance-parameter identity or legacy
        /// "(category,name)" ValueTuple string identity) present on the element, FAILING CLOSED.</summary>
        public static string ReadParameterText(Element element, object? parameterIdentity)
        {
            // Accepts three identity shapes. ParameterChoice and a (string, string) tuple go to
            // the shared resolver. Any other object is turned into a name and matched by display
            // name, exactly first and then through TrFold on both sides. A null element or
            // identity returns empty; every other failure throws rather than picking a parameter.
            if (element is null || parameterIdentity is null) return string.Empty;
            Parameter? param;
            if (parameterIdentity is ParameterChoice typedChoice)
                param = Veltavex.Shared.Revit.Parameters.ResolveParameter(element, typedChoice.Key);
            else if (parameterIdentity is ValueTuple<string, string> pair)
                param = Veltavex.Shared.Revit.Parameters.ResolveParameter(element, (pair.Item1, pair.Item2));
            else
            {
                string name = TurkishText.ToUnicode(parameterIdentity, true);
                var matches = element.Parameters.Cast<Parameter>().Where(p => p.Definition.Name == name).ToList();
                // The folded pass only runs when no exact match exists, so a single exact hit wins
                // even if other names fold to the same text.
                if (matches.Count == 0) matches = element.Parameters.Cast<Parameter>().Where(p => TurkishText.TrFold(p.Definition.Name) == TurkishText.TrFold(name)).ToList();
                // Two parameters sharing the name are refused rather than one being picked.
                if (matches.Count > 1) throw new InvalidOperationException("The wall parameter is ambiguous: " + name);
                param = matches.SingleOrDefault();
            }
            // Reached when the resolver returns nothing or the name matched no parameter.
            if (param is null) throw new InvalidOperationException("The requested wall parameter is unavailable.");
            if (param.StorageType != StorageType.String) throw new InvalidOperationException("The wall naming/exclusion parameter is not text.");
            // A text parameter with no value reads as null and is returned as empty.
            return param.AsString() ?? "";
        }

        /// <summary>
        /// Turns a marker about a vertical axis through midpoint until its view faces
        /// desiredDirection in plan. Both directions are flattened to unit XY vectors, and
        /// atan2(cross, dot) gives the signed angle: positive is counterclockwise seen from above,
        /// matching a rotation about the upward axis. E.g. observed (1,0) and desired (0,-1) give
        /// cross -1, dot 0, angle -90°. Throws if the final dot is below 0.9999999, about 0.026°
        /// off.
        /// </summary>
        public static void AlignElevationMarker(
            Document doc,
            ElementId markerId,
            Autodesk.Revit.DB.View view,
            XYZ midpoint,
            XYZ desiredDirection)
        {
            // Regenerates first so ViewDirection reflects the marker's current state rather than a
            // pending change.
            doc.Regenerate();
            XYZ observed = FlattenUnitVector(view.ViewDirection);
            XYZ desired = FlattenUnitVector(desiredDirection);
            double cross = observed.X * desired.Y - observed.Y * desired.X;
            double dot = Math.Max(-1.0, Math.Min(1.0, observed.DotProduct(desired)));
            double signedAngle = Math.Atan2(cross, dot);

            // Already aligned within 1e-6 rad: no rotation, only the final check.
            if (Math.Abs(signedAngle) > 1.0e-6)
            {
                using Line axis = Line.CreateBound(
                    midpoint,
                    new XYZ(midpoint.X, midpoint.Y, midpoint.Z + 1.0));
                double remaining = signedAngle;
                const double OneStep = Math.PI / 2.0;
                // Turns in steps clamped to ±90°, regenerating after each. E.g. observed (1,0) and
                // desired (-1,0) give atan2(0,-1) = 180°, done as two 90° turns. Each pass
                // subtracts a step no larger than what remains, so the loop ends.
                while (Math.Abs(remaining) > 1.0e-6)
                {
                    double step = remaining > OneStep ? OneStep :
                        remaining < -OneStep ? -OneStep : remaining;
                    ElementTransformUtils.RotateElement(doc, markerId, axis, step);
                    doc.Regenerate();
                    remaining -= step;
                }
            }

            // Read again after the rotations, since only the regenerated view shows whether the
            // marker actually turned its view.
            XYZ finalDirection = FlattenUnitVector(view.ViewDirection);
            if (finalDirection.DotProduct(desired) < 0.9999999)
                throw new InvalidOperationException("Elevation marker did not align with the wall orientation");
        }

        /// <summary>
        /// Drops Z and normalizes, e.g. (3,4,7) becomes (0.6,0.8,0). A vertical or zero vector has
        /// no plan direction and throws.
        /// </summary>
        private static XYZ FlattenUnitVector(XYZ vector)
        {
            var flattened = new XYZ(vector.X, vector.Y, 0);
            if (flattened.GetLength() < 1e-9)
                throw new InvalidOperationException("Elevation direction is vertical or degenerate");
            return flattened.Normalize();
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns the first failure message: null wall,
        /// curtain wall (unless allowCurtain), location curve, straight line, 100 mm minimum
        /// length, then a readable height. A failing curtain-kind read is ignored, so such a wall
        /// goes on to the later checks.
        /// </summary>
        public static (bool IsValid, string Message) ValidateWallForElevation(Wall? wall, Autodesk.Revit.DB.View? activeView = null, bool allowCurtain = false)
        {
            if (wall is null) return (false, "Invalid wall element");

            if (!allowCurtain)
            {
                try
                {
                    if (wall.WallType is not null && wall.WallType.Kind == WallKind.Curtain) return (false, "Curtain walls require special handling");
                }
                catch { }
            }

            if (wall.Location is not LocationCurve loc || loc.Curve is null) return (false, "Wall has no valid location curve");

            Curve curve = loc.Curve;
            if (curve is not Line) return (false, "Curved walls are not supported");

            // The 100 mm limit is converted to internal length by the shared Units helper before
            // it is compared with the curve length.
            double minLength = Veltavex.Shared.Revit.Units.ToInternalLength(100, "mm"); // 100mm
            if (curve.Length < minLength) return (false, "Wall is too short (< 100mm)");

            // Verify wall height
            if (!TryGetWallHeightFeet(wall, activeView, out _))
                return (false, "Could not determine wall height");

            return (true, "Valid");
        }

        /// <summary>
        /// Prefers the unconnected height parameter when it is above 1e-6 ft. Otherwise it uses the
        /// bounding-box Z span in activeView, falling back to the model box when that is null. Each
        /// source sits in its own try, so a throwing parameter read still lets the box be tried.
        /// Returns false with 0 when both fail, including for a null wall.
        /// </summary>
        public static bool TryGetWallHeightFeet(Wall? wall, Autodesk.Revit.DB.View? activeView, out double heightFeet)
        {
            heightFeet = 0;
            try
            {
                Parameter? unconnectedHeight = wall?.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (unconnectedHeight is not null && unconnectedHeight.HasValue && unconnectedHeight.AsDouble() > 1e-6)
                {
                    heightFeet = unconnectedHeight.AsDouble();
                    return true;
                }
            }
            catch { }

            try
            {
                // The model box is only tried when the view box is null; a throw from the view box
                // skips both.
                BoundingBoxXYZ? bbox = wall?.get_BoundingBox(activeView) ?? wall?.get_BoundingBox(null);
                if (bbox is not null && bbox.Max.Z - bbox.Min.Z > 1e-6)
                {
                    heightFeet = bbox.Max.Z - bbox.Min.Z;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Sets a rectangular crop in the wall's vertical plane. Horizontally it runs along the
        /// wall line from its midpoint. Vertically it uses the limits from ElevationCropExtents,
        /// built from the wall height, the base offset and the four margins.
        /// </summary>
        private static void ApplyWallCropBox(Autodesk.Revit.DB.View elevation, Wall wall, double leftOffset, double rightOffset, double topOffset, double bottomOffset)
        {
            if (wall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line wallLine || wallLine.Length < 1.0e-3)
                throw new InvalidOperationException("A nondegenerate straight wall is required.");
            // Normalized parameter 0.5 puts the origin at the wall midpoint and BasisX along the
            // wall, so the crop is laid out in a wall-local frame.
            using var wallDerivatives = wallLine.ComputeDerivatives(0.5, true);
            XYZ origin = wallDerivatives.Origin;
            XYZ right = wallDerivatives.BasisX.Normalize();
            // Signed distances of the two ends from the midpoint along the wall, e.g. a 10 ft wall
            // gives -5 and +5. Either end may be the negative one, so min and max are taken below.
            double endA = (wallLine.GetEndPoint(0) - origin).DotProduct(right);
            double endB = (wallLine.GetEndPoint(1) - origin).DotProduct(right);
            const int WallHeightParam = (int)BuiltInParameter.WALL_USER_HEIGHT_PARAM;
            const int WallBaseOffsetParam = (int)BuiltInParameter.WALL_BASE_OFFSET;
            Parameter? userHeight = wall.get_Parameter((BuiltInParameter)WallHeightParam);
            Parameter? baseOffsetParameter = wall.get_Parameter((BuiltInParameter)WallBaseOffsetParam);
            double height;
            // The height parameter wins when positive. Otherwise the bounding-box height from
            // TryGetWallHeightFeet is used, and a wall with neither throws instead of getting a
            // zero-height crop.
            if (userHeight is not null && userHeight.HasValue && userHeight.AsDouble() > 1.0e-6)
                height = userHeight.AsDouble();
            else if (!TryGetWallHeightFeet(wall, activeView: null, out height) || height <= 1.0e-6)
                throw new InvalidOperationException("Wall height is unavailable.");
            // A missing or empty base offset counts as 0.
            double wallBaseOffset = baseOffsetParameter is not null && baseOffsetParameter.HasValue ? baseOffsetParameter.AsDouble() : 0.0;
            // ElevationCropExtents returns four limits. Item1 and Item2 are used as positions
            // along the wall and Item3 and Item4 as heights. All are relative to the midpoint,
            // whose Z is that of the location line.
            var bounds = WallElevationRules.ElevationCropExtents(Math.Min(endA, endB), Math.Max(endA, endB),
                height, wallBaseOffset, leftOffset, rightOffset, topOffset, bottomOffset);
            // Corners in loop order: along the wall at height Item3, up to Item4, then back along.
            // Consecutive points share one coordinate, so each edge is straight.
            var points = new[]
            {
                origin + right * bounds.Item1 + XYZ.BasisZ * bounds.Item3,
                origin + right * bounds.Item2 + XYZ.BasisZ * bounds.Item3,
                origin + right * bounds.Item2 + XYZ.BasisZ * bounds.Item4,
                origin + right * bounds.Item1 + XYZ.BasisZ * bounds.Item4
            };
            var boundaryCurves = new List<Autodesk.Revit.DB.Curve>();
            try
            {
                // Each edge runs from corner i to corner i+1 modulo 4, so the last one closes the
                // loop back to the first corner.
                for (int index = 0; index < 4; index++)
                    boundaryCurves.Add(Line.CreateBound(points[index], points[(index + 1) % 4]));
                using CurveLoop boundary = CurveLoop.Create(boundaryCurves);
                using ViewCropRegionShapeManager boundaryManager = elevation.GetCropRegionShapeManager();
                boundaryManager.SetCropShape(boundary);
                elevation.CropBoxActive = true;
            }
            finally { foreach (Autodesk.Revit.DB.Curve owned in boundaryCurves) owned.Dispose(); }
        }

        private static void ApplyViewTemplateSafe(Document doc, Autodesk.Revit.DB.View view, ElementId? templateId)
        {
            ApplyViewTemplateAndScaleSafe(doc, view, templateId, 0, false);
        }

        /// <summary>
        /// Applies an optional template, then forces an optional scale, trying several ways because
        /// a template can lock the scale. A template id is assigned only when it names a template
        /// of Elevation type or of the view's own type; any other id is ignored. With no template
        /// and a scale, any current template is removed first. The scale steps swallow their
        /// exceptions; the template assignment at the top does not.
        /// </summary>
        private static void ApplyViewTemplateAndScaleSafe(Document doc, Autodesk.Revit.DB.View view, ElementId? templateId, int targetScale = 0, bool unlockTemplateScaleIfNeeded = false)
        {
            if (templateId != null && templateId != ElementId.InvalidElementId)
            {
                // Regenerates after assignment, so the template's settings are in place before the
                // scale steps read the view.
                if (doc.GetElement(templateId) is Autodesk.Revit.DB.View template && template.IsTemplate && (template.ViewType == ViewType.Elevation || template.ViewType == view.ViewType))
                {
                    view.ViewTemplateId = templateId;
                    doc.Regenerate();
                }
            }
            else if (targetScale > 0)
            {
                // No template was chosen but a scale is wanted, so the current template is
                // detached to let the scale be written. A failure leaves it attached.
                if (view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    try
                    {
                        doc.Regenerate();
                        view.ViewTemplateId = ElementId.InvalidElementId;
                        doc.Regenerate();
                    }
                    catch { }
                }
            }

            if (targetScale > 0)
            {
                try
                {
                    Parameter? scaleParam = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
                    // A missing scale parameter is treated as writable, so the property setter is
                    // still tried.
                    if (scaleParam is null || !scaleParam.IsReadOnly)
                    {
                        view.Scale = targetScale;
                    }
                }
                catch { }

                // CreateElevationView and both batch update paths pass true whenever a scale is
                // set. A chosen template whose scale differs is therefore detached here, and the
                // scale wins over the template.
                if (unlockTemplateScaleIfNeeded)
                {
                    // If the scale still couldn't be set, the applied view template may be pinning it:
                    // unassign the template once and set the scale again.
                    try
                    {
                        if (view.Scale != targetScale && view.ViewTemplateId != ElementId.InvalidElementId)
                        {
                            view.ViewTemplateId = ElementId.InvalidElementId;
                            doc.Regenerate();
                            view.Scale = targetScale;
                        }
                    }
                    catch { }
                }

                // Reassert the scale parameter last in case an earlier assignment did not stick.
                try
                {
                    if (view.Scale != targetScale)
                    {
                        Parameter? reassert = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
                        if (reassert is not null && !reassert.IsReadOnly) reassert.Set(targetScale);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Active/limit the elevation view's far (back) clipping plane AND set the offset from the cut plane,
        /// so only geometry within that distance behind the wall is shown (no taller/further objects bleeding in).
        /// Both operations are fail-safe: the parameter setters are silently skipped when
        /// the plane/parameter is unavailable or read-only, so this never drops or breaks a view.
        /// </summary>
        public static void ApplyFarClipSafe(Autodesk.Revit.DB.View view, bool farClipActive, double farClipOffsetMm)
        {
            if (view is null || !view.IsValidObject) return;
            try
            {
                Parameter? activeParam = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
                // Writes 1 or 0 to the far-clip flag when the parameter exists and is writable;
                // otherwise the flag stays as it was.
                if (activeParam is not null && !activeParam.IsReadOnly) activeParam.Set(farClipActive ? 1 : 0);
            }
            catch { }
            // The offset is only written when clipping is being turned on with a positive, finite
            // millimetre value. Turning clipping off keeps whatever offset the view already had.
            if (!farClipActive || farClipOffsetMm <= 0.0 || double.IsNaN(farClipOffsetMm) || double.IsInfinity(farClipOffsetMm)) return;
            try
            {
                Parameter? offsetParam = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                // Millimetres to feet, e.g. the default 1500 mm becomes about 4.92 ft.
                if (offsetParam is not null && !offsetParam.IsReadOnly) offsetParam.Set(farClipOffsetMm / 304.8);
            }
            catch { }
        }

        /// <summary>Apply optional crop-box visibility, detail level and display style (fail-safe, instance-level).
        /// Null/empty leave the view untouched.</summary>
        public static void ApplyElevationGraphicsSafe(Autodesk.Revit.DB.View view, bool? cropBoxVisible = null, string? detailLevel = null, string? displayStyle = null)
        {
            if (view is null || !view.IsValidObject) return;
            if (cropBoxVisible.HasValue)
            {
                try { if (view.CropBoxVisible != cropBoxVisible.Value) view.CropBoxVisible = cropBoxVisible.Value; }
                catch { }
            }
            // Blank input normalizes to empty and leaves the detail level untouched. A normalized
            // value outside the three mapped tokens falls to the default arm, which reassigns the
            // current level.
            string dl = WallElevationRules.NormalizeDetailLevel(detailLevel);
            if (!string.IsNullOrEmpty(dl))
            {
                try
                {
                    Parameter? p = view.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL);
                    // A missing parameter is treated as writable, so the property setter still
                    // runs inside the try.
                    if (p is null || !p.IsReadOnly) view.DetailLevel = dl switch { "coarse" => ViewDetailLevel.Coarse, "medium" => ViewDetailLevel.Medium, "fine" => ViewDetailLevel.Fine, _ => view.DetailLevel };
                }
                catch { }
            }
            string ds = WallElevationRules.NormalizeDisplayStyle(displayStyle);
            if (!string.IsNullOrEmpty(ds))
            {
                try
                {
                    Parameter? p = view.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE);
                    // Maps hidden_line to HLR and consistent_colors to FlatColors; any other
                    // normalized token reassigns the current style.
                    if (p is null || !p.IsReadOnly) view.DisplayStyle = ds switch { "wireframe" => DisplayStyle.Wireframe, "hidden_line" => DisplayStyle.HLR, "shaded" => DisplayStyle.Shading, "consistent_colors" => DisplayStyle.FlatColors, _ => view.DisplayStyle };
                }
                catch { }
            }
        }

        /// <summary>Compute the wall's 2D normal direction from its location curve.
        /// orientationReference "wall_exterior" uses the Revit Wall.Orientation property
        /// (the exterior face normal for exterior walls).
        /// orientationReference "line_normal" (default) uses the 90° CW rotation of the location-curve direction.
        /// Returns (nx, ny) as Item1/Item2 — compatible with `.Item1`/`.Item2` AND ValueTuple deconstruction.</summary>
        private static (double, double) ComputeWallNormal2D(Wall? wall, string orientationReference = "line_normal")
        {
            // The (0,1) default is what a null wall, a missing or zero-length location curve, or a
            // thrown call returns.
            double nx = 0.0, ny = 1.0;
            if (wall is null) return (nx, ny);
            try
            {
                // Prefer Wall.Orientation when requested. Fall back to line_normal when Orientation is unavailable or zero.
                if (string.Equals(WallElevationRules.NormalizeOrientationReference(orientationReference), "wall_exterior", StringComparison.Ordinal))
                {
                    // Only X and Y of Orientation are used, rescaled to unit length, so a sloped
                    // vector still gives a plan direction. A zero plan part falls through to the
                    // line normal.
                    XYZ? o = wall.Orientation;
                    if (o is not null)
                    {
                        double olen = Math.Sqrt(o.X * o.X + o.Y * o.Y);
                        if (olen > 1e-9)
                            return (o.X / olen, o.Y / olen);
                    }
                }

                LocationCurve? lc = wall.Location as LocationCurve;
                if (lc is not null && lc.Curve is not null)
                {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);
                    double dx = p1.X - p0.X;
                    double dy = p1.Y - p0.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 1e-9)
                    {
                        // Rotates the curve direction 90° clockwise: a wall from (0,0) to (10,0)
                        // gives dx 10, dy 0 and normal (0,-1). This equals the BasisX × Z normal
                        // in CreateElevationView, so direction codes match the side on which a
                        // positive offset places the marker.
                        nx = dy / len;
                        ny = -dx / len;
                    }
                }
            }
            catch { }
            return (nx, ny);
        }

        /// <summary>Resolve the final display name for a wall elevation, honoring an explicit requested name
        /// (UI/row override), then the naming-template substitution of wall-derived tokens, then the
        /// shared PreferredElevationName fallback. Pure string logic; never mutates the wall.</summary>
        private static string ResolveRequestedWallName(Document doc, Wall wall, object? viewNameParam, string? namingTemplate, string? customOverride, string orientationReference = "line_normal")
        {
            // An explicit override is returned unchanged, with no template, no token substitution
            // and no parameter read. A missing naming parameter therefore cannot fail this wall.
            if (!string.IsNullOrWhiteSpace(customOverride))
                return customOverride!;

            // Computed before the template check, so a missing, ambiguous or non-text naming
            // parameter throws even when the template would not use it.
            string preferred = PreferredElevationName(wall, viewNameParam);

            // No template, or the bare '{Param}' template in any case with surrounding spaces,
            // means the preferred name as is.
            if (string.IsNullOrWhiteSpace(namingTemplate) || string.Equals(namingTemplate!.Trim(), "{Param}", StringComparison.OrdinalIgnoreCase))
                return preferred;

            // Build the token dict expected by BuildNamingTemplateName.
            string levelName = "-";
            // The level name falls back to '-' when the wall has no level or the lookup throws.
            try
            {
                if (wall.LevelId != null && wall.LevelId != ElementId.InvalidElementId)
                {
                    Level? lv = doc.GetElement(wall.LevelId) as Level;
                    if (lv is not null) levelName = TurkishText.ToUnicode(lv.Name ?? "-", true);
                }
            }
            catch { }
            (double nx, double ny) = ComputeWallNormal2D(wall, orientationReference);

            // Same six token keys as the simulation in CollectWallElevationCandidates; keep them
            // in step so the previewed and saved names agree.
            var tokens = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["wall_id"] = wall.Id.Text(),
                ["wall_mark"] = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty,
                ["wall_type"] = GetWallTypeName(doc, wall),
                ["level_name"] = levelName,
                ["dir"] = WallElevationRules.ComputeWallCompassCode(nx, ny),
                ["preferred_view_name"] = preferred
            };
            return WallElevationRules.BuildNamingTemplateName(namingTemplate!, tokens, preferred);
        }

        /// <summary>
        /// Creates one elevation for a wall. A marker is placed off the wall midpoint along its
        /// normal, and a view on marker slot 0 is turned to face the wall. The view then gets the
        /// wall crop, template and scale, far clip and graphics, a unique name and the ownership
        /// tag. It may be called with or without an open transaction.
        /// </summary>
        public static (View ElevationView, string Message) CreateElevationView(
            Document doc,
            Autodesk.Revit.DB.View activeView,
            Wall wall,
            ElementId elevationTypeId,
            double wallOffset,
            double leftOffset = 0,
            double rightOffset = 0,
            double topOffset = 0,
            double bottomOffset = 0,
            object? viewNameParam = null,
            bool autoPosition = true,
            ElevationViewIndex? viewIndex = null,
            ElementId? viewTemplateId = null,
            string? overrideName = null,
            int viewScale = 0,
            bool unlockScale = false,
            bool? farClipActive = null,
            double farClipOffsetMm = 1500.0,
            string? ownershipToolKindOverride = null,
            string orientationReference = "line_normal",
            bool? cropBoxVisible = null,
            string? detailLevel = null,
            string? displayStyle = null)
        {
            if (activeView is not ViewPlan || !activeView.IsValidObject || activeView.IsTemplate || !Equals(activeView.Document, doc))
                throw new ArgumentException("A valid plan view from this document is required.");
            // Without an open transaction the whole call is repeated inside
            // Transactions.ExecuteChecked. The inner call sees a modifiable document and takes the
            // normal path.
            if (!doc.IsModifiable)
                return Transactions.ExecuteChecked(doc, "Create Wall Elevation", () => CreateElevationView(doc, activeView, wall, elevationTypeId, wallOffset, leftOffset, rightOffset, topOffset, bottomOffset, viewNameParam, autoPosition, viewIndex, viewTemplateId, overrideName, viewScale, unlockScale, farClipActive, farClipOffsetMm, ownershipToolKindOverride, orientationReference, cropBoxVisible, detailLevel, displayStyle));
            // Only straight walls longer than 1e-3 ft are accepted; ValidateWallForElevation is
            // not called here.
            if (wall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line wallLine || wallLine.Length < 1.0e-3)
                throw new InvalidOperationException("A nondegenerate straight wall is required.");
            using var wallDerivatives = wallLine.ComputeDerivatives(0.5, true);
            XYZ point = wallDerivatives.Origin;
            // Plan normal from the wall direction crossed with Z, e.g. direction (1,0,0) gives
            // (0,-1,0). With 'wall_exterior' the wall's Orientation replaces it when its plan part
            // is longer than 1e-6.
            XYZ orientation = wallDerivatives.BasisX.Normalize().CrossProduct(XYZ.BasisZ).Normalize();
            if (WallElevationRules.NormalizeOrientationReference(orientationReference) == "wall_exterior")
            {
                try { var ext = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0); if (ext.GetLength() > 1.0e-6) orientation = ext.Normalize(); }
                catch { }
            }

            // A zero offset would put the marker on the wall line with no direction to face, so it
            // is rejected along with NaN and infinity. The sign picks the side, which is how back
            // and flipped elevations are made.
            if (double.IsNaN(wallOffset) || double.IsInfinity(wallOffset) || Math.Abs(wallOffset) < 1.0e-9)
                throw new ArgumentException("Wall offset must be nonzero and finite.");
            // E.g. midpoint (0,0), normal (0,-1) and offset 3 ft put the marker at (0,-3).
            XYZ markerLocation = point + orientation * wallOffset;
            // Explicit scale first, then the plan's scale, then 100.
            int effectiveScale = viewScale > 0 ? viewScale : (activeView.Scale > 0 ? activeView.Scale : 100);
            ElevationMarker marker = ElevationMarker.CreateElevationMarker(doc, elevationTypeId, markerLocation, effectiveScale);
            Autodesk.Revit.DB.ViewSection elevation = marker.CreateElevation(doc, activeView.Id, 0);
            // ViewDirection points toward the viewer, so aligning it with the midpoint-to-marker
            // vector makes the view look from the marker back at the wall. A negative offset flips
            // both the marker and the aim.
            AlignElevationMarker(doc, marker.Id, elevation, markerLocation, markerLocation - point);

            // The crop is built from the wall geometry alone, not from the marker, so it does not
            // depend on the offset.
            ApplyWallCropBox(elevation, wall, leftOffset, rightOffset, topOffset, bottomOffset);
            // Any explicit scale also turns on template unlocking, so the scale is enforced even
            // against a template that locks it.
            ApplyViewTemplateAndScaleSafe(doc, elevation, viewTemplateId, viewScale, unlockScale || viewScale > 0);
            if (farClipActive.HasValue) ApplyFarClipSafe(elevation, farClipActive.Value, farClipOffsetMm);
            ApplyElevationGraphicsSafe(elevation, cropBoxVisible, detailLevel, displayStyle);

            // A batch passes its shared index, so names registered earlier in the run are seen by
            // NextName; a lone call builds its own index.
            ElevationViewIndex localIndex = viewIndex ?? new ElevationViewIndex(doc);
            // overrideName bypasses PreferredElevationName. The batch always supplies it, already
            // template-resolved and suffixed.
            string preferredName = !string.IsNullOrWhiteSpace(overrideName) ? overrideName! : PreferredElevationName(wall, viewNameParam);

            elevation.Name = localIndex.NextName(preferredName, wall);
            // Ownership is retained even for wall-name-only views; otherwise the update path can never
            // discover or safely reuse the complete elevation set.
            MarkElevation(elevation, wall, ownershipToolKindOverride);
            // The view is registered on the same side it was tagged with, so later lookups in the
            // same run find it in the matching set.
            if (string.Equals(ownershipToolKindOverride, BackOwnershipToolKindValue, StringComparison.Ordinal)) localIndex.RegisterBack(elevation, wall); else localIndex.Register(elevation, wall);

            doc.Regenerate();
            return (elevation, $"Successfully created: {elevation.Name}");
        }

        /// <summary>
        /// Refreshes an existing owned view in place: crop, template and scale, far clip, graphics
        /// and optionally the name. The marker and view direction are not touched, so a wall that
        /// moved or turned keeps its old viewing side while its crop is recomputed from the current
        /// wall. The view must carry a front or back tag for exactly this wall.
        /// </summary>
        public static (View ElevationView, string Message) UpdateOwnedElevationView(
            Document doc,
            Autodesk.Revit.DB.View activeView,
            View ownedElevation,
            Wall wall,
            double leftOffset,
            double rightOffset,
            double topOffset,
            double bottomOffset,
            ElementId? viewTemplateId = null,
            string? desiredName = null,
            ElevationViewIndex? viewIndex = null,
            int viewScale = 0,
            bool unlockScale = false,
            bool? farClipActive = null,
            double farClipOffsetMm = 1500.0,
            bool? cropBoxVisible = null,
            string? detailLevel = null,
            string? displayStyle = null)
        {
            if (ownedElevation is null || !ownedElevation.IsValidObject || ownedElevation.IsTemplate)
                throw new InvalidOperationException("Owned elevation view is invalid or missing.");

            bool isFront = string.Equals(ElevationOwner(ownedElevation), wall.UniqueId, StringComparison.Ordinal);
            bool isBack  = string.Equals(ElevationBackOwner(ownedElevation), wall.UniqueId, StringComparison.Ordinal);
            // Views tagged for another wall, untagged views and room views are all refused, so an
            // update never rewrites a view that is not owned for this wall.
            if (!isFront && !isBack)
                throw new InvalidOperationException("Refused to update unowned elevation view.");

            ApplyWallCropBox(ownedElevation, wall, leftOffset, rightOffset, topOffset, bottomOffset);
            ApplyViewTemplateAndScaleSafe(doc, ownedElevation, viewTemplateId, viewScale, unlockScale || viewScale > 0);
            if (farClipActive.HasValue) ApplyFarClipSafe(ownedElevation, farClipActive.Value, farClipOffsetMm);
            ApplyElevationGraphicsSafe(ownedElevation, cropBoxVisible, detailLevel, displayStyle);

            // A blank desired name keeps the current name, and a sanitized name equal to the
            // current one skips NextName and re-registration.
            if (!string.IsNullOrWhiteSpace(desiredName))
            {
                string sanitized = WallElevationRules.SanitizeViewNameText(desiredName!);
                if (!string.IsNullOrEmpty(sanitized) && !string.Equals(ownedElevation.Name, sanitized, StringComparison.Ordinal))
                {
                    ElevationViewIndex localIndex = viewIndex ?? new ElevationViewIndex(doc);
                    ownedElevation.Name = localIndex.NextName(sanitized, wall);
                    // Re-registered on the side it is tagged with, as CreateElevationView does.
                    if (isBack) localIndex.RegisterBack(ownedElevation, wall);
                    else localIndex.Register(ownedElevation, wall);
                }
            }

            doc.Regenerate();
            return (ownedElevation, $"Updated owned elevation: {ownedElevation.Name}");
        }

        /// <summary>
        /// Grows a per-level plan rectangle in feet. Walls contribute their location-curve end
        /// points and other elements their model bounding box; a null level name uses the empty
        /// key. E.g. current (0,0,10,5) plus a wall from (12,-2) to (12,3) gives (0,-2,12,5). Any
        /// failure leaves the map unchanged for this element.
        /// </summary>
        private static void AccumulateElementBoundsFt(IDictionary<string, (double MinX, double MinY, double MaxX, double MaxY)> boundsMap, string? levelName, Element element)
        {
            try
            {
                double minX, minY, maxX, maxY;
                if (element is Wall w && w.Location is LocationCurve lc && lc.Curve is not null)
                {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);
                    minX = Math.Min(p0.X, p1.X); minY = Math.Min(p0.Y, p1.Y);
                    maxX = Math.Max(p0.X, p1.X); maxY = Math.Max(p0.Y, p1.Y);
                }
                else
                {
                    BoundingBoxXYZ? bbox = element.get_BoundingBox(null);
                    if (bbox is null) return;
                    minX = bbox.Min.X; minY = bbox.Min.Y; maxX = bbox.Max.X; maxY = bbox.Max.Y;
                }
                string key = levelName ?? string.Empty;
                if (!boundsMap.TryGetValue(key, out var cur))
                    boundsMap[key] = (minX, minY, maxX, maxY);
                else
                    boundsMap[key] = (Math.Min(cur.MinX, minX), Math.Min(cur.MinY, minY), Math.Max(cur.MaxX, maxX), Math.Max(cur.MaxY, maxY));
            }
            catch { }
        }

        /// <summary>
        /// Creates or refreshes wall elevations for every wall and can place them on sheets, all
        /// inside one transaction group made of chunked checked transactions. options must hold
        /// bool preview_mode, skip_existing and auto_position and the numeric millimetre offsets
        /// left, right, top, bottom and wall_offset. A missing key or a non-bool flag throws at the
        /// start, and an exception for any wall propagates out of the whole run.
        /// </summary>
        public static BatchResult CreateBatch(
            Document doc,
            View plan,
            IEnumerable<Wall> walls,
            ElementId? typeId,
            IDictionary<string, object?> options,
            object? nameParameter = null,
            Func<Autodesk.Revit.UI.UIDocument?>? active = null,
            IDictionary<long, string>? customNames = null,
            bool placeOnSheet = false,
            string sheetPrefix = "WE-",
            Action<int, int>? progress = null,
            bool updateOwned = false,
            ElementId? viewTemplateId = null,
            string? namingTemplate = null,
            ElementId? titleblockTypeId = null,
            int viewScale = 0,
            int sheetStartNumber = 1,
            double sheetGapMm = 18.0,
            IList<string>? slotOrder = null,
            IDictionary<string, WallSheetSlotOverrideDto>? slotOverrides = null,
            Action<int, int, string>? phaseProgress = null,
            bool excludeCurtain = true,
            string wallSideMode = "front",
            ISet<long>? flippedWallIds = null,
            bool? farClipActive = null,
            double farClipOffsetMm = 1500.0,
            bool groupByLevel = true,
            string planSheetMode = "none",
            int planSheetScale = 100,
            ElementId? viewportTypeId = null,
            bool placeExistingOnSheets = false,
            Action? checkCancel = null,
            string orientationReference = "line_normal",
            bool? cropBoxVisible = null,
            string? detailLevel = null,
            string? displayStyle = null,
            string? sheetNumberTemplate = null,
            bool autoFitPlanScale = true,
            ElementId? planViewTemplateId = null)
        {
            // Materialized once, so the chunk loop can index walls by position and use a fixed
            // count.
            var source = walls.ToList();
            var index = new ElevationViewIndex(doc);
            // Created with the plan, walls and UI accessor. ValidateContext runs before each wall,
            // Record after each view, RecordPlacements after sheets, and Validate at the end and
            // again in the group predicate.
            var retention = new ElevationRetention(doc, plan, source, active);
            var result = new BatchResult();
            bool preview = (bool)options["preview_mode"];
            bool skip = (bool)options["skip_existing"];
            // batch_size defaults to 10 and is clamped to 5..50, e.g. 100 becomes 50 and 2 becomes
            // 5.
            int batchSize = Math.Max(5, Math.Min(50, WallElevationRules.SafeInt(options.TryGetValue("batch_size", out object? bs) ? bs : 10, 10)));
            int createdCounter = 0;
            int updatedCounter = 0;

            // Sheet placement needs a non-zero viewport scale or every created elevation is
            // auto-fitted to its own wall size and printed side by side at wildly inconsistent
            // scales. When sheets are requested without an explicit scale, default to the plan
            // view scale (fallback 1:50) so all wall elevations line up.
            int effViewScale = viewScale > 0
                ? viewScale
                : (placeOnSheet ? (plan.Scale > 0 ? plan.Scale : 50) : 0);

            // Reads an option as an invariant-culture number of millimetres and returns feet, e.g.
            // 600 gives about 1.97 ft. A missing key throws.
            Func<string, double> offsetFeet = key => Convert.ToDouble(options[key], CultureInfo.InvariantCulture) / 304.8;

            // 'both' processes two sides, 'back' one side with the offset negated, and anything
            // else the front side.
            string normSideMode = WallElevationRules.NormalizeWallSideMode(wallSideMode);
            double leftFt = offsetFeet("left_offset"), rightFt = offsetFeet("right_offset");
            double topFt = offsetFeet("top_offset"), bottomFt = offsetFeet("bottom_offset");
            double baseWallOff = offsetFeet("wall_offset");
            bool autoPos = (bool)options["auto_position"];

            // Collect per-level plan views (for sheet placement: correct level plan per elevation slot,
            // sourced DIRECTLY from Revit so views on floors the user's per-row filter excluded are still available)
            List<ViewPlan> floorPlans = CollectFloorPlans(doc);
            // When plan is not a ViewPlan, every wall uses plan as is and CreateElevationView then
            // rejects it, so creating views needs a plan view.
            ViewPlan? fallbackPlan = plan as ViewPlan;
            // First plan seen for each level name, handed to sheet placement for plan slots;
            // case-insensitive like the other level maps.
            var levelPlanViews = new Dictionary<string, ViewPlan>(StringComparer.OrdinalIgnoreCase);
            // Per-level union bounds of the model elements (ft, plan coords) for deterministic near-fit sheet plan scaling.
            var levelBoundsFt = new Dictionary<string, (double MinX, double MinY, double MaxX, double MaxY)>(StringComparer.OrdinalIgnoreCase);
            // Level name and elevation for each slot key, read by sheet packing to group and order
            // slots.
            var slotLevels = new Dictionary<string, (string LevelName, double LevelElevationFt)>(StringComparer.OrdinalIgnoreCase);
            // Owned views that were skipped but should still be placed on sheets when
            // placeExistingOnSheets is set.
            var extraExistingSheetSlots = new List<(string SlotKey, View View)>();

            // The ENTIRE mutation (created/updated views, their markers and sheets) is one Revit
            // TransactionGroup so an operator cancel rolls back EVERYTHING, not just one batch.
            Transactions.ExecuteInTransactionGroup(doc, DefaultTransactionTitle, () => {
                // Each chunk is its own checked transaction. Cancellation is checked before every
                // chunk and again before every wall.
                for (int offset = 0; offset < source.Count; offset += batchSize)
                {
                    checkCancel?.Invoke();
                    int end = Math.Min(source.Count, offset + batchSize);
                    Transactions.ExecuteChecked(doc, DefaultTransactionTitle, () =>
                    {
                        for (int i = offset; i < end; i++)
                        {
                            checkCancel?.Invoke();
                            // Reports the zero-based index before the wall is processed; the full
                            // count is reported after the loop.
                            progress?.Invoke(i, source.Count);
                            retention.ValidateContext();
                            Wall wall = source[i];
                            // Level name and elevation stay empty and 0 when the wall has no level
                            // or the read throws.
                            string lvlName = string.Empty;
                            double lvlElevFt = 0.0;
                            try
                            {
                                if (wall.LevelId != null && wall.LevelId != ElementId.InvalidElementId)
                                {
                                    Level? lv = doc.GetElement(wall.LevelId) as Level;
                                    if (lv is not null)
                                    {
                                        lvlName = TurkishText.ToUnicode(lv.Name ?? string.Empty, true).Trim();
                                        lvlElevFt = lv.Elevation;
                                    }
                                }
                            }
                            catch { }

                            // Uses the floor plan of the wall's level when one exists, so each
                            // elevation is created from the plan for its own level.
                            View wallPlan = fallbackPlan is not null
                                ? ResolvePlanViewForLevel(doc, wall.LevelId, floorPlans, fallbackPlan)
                                : plan;

                            if (wallPlan is ViewPlan vp && !levelPlanViews.ContainsKey(lvlName))
                                levelPlanViews[lvlName] = vp;
                            // Bounds are gathered for every wall, including those skipped below,
                            // so plan slots on sheets cover the whole selection of each level.
                            AccumulateElementBoundsFt(levelBoundsFt, lvlName, wall);

                            // Validation and the base name are computed at most once per wall and
                            // shared by both sides in 'both' mode.
                            bool validated = false;
                            string? baseResolvedName = null;

                            // Walls listed in flippedWallIds get the offset negated, e.g. a 1000
                            // mm offset (about 3.28 ft) becomes -3.28 ft, moving the marker to the
                            // other side.
                            bool isFlipped = flippedWallIds != null && flippedWallIds.Contains(wall.Id.Value());
                            double signedWallOff = baseWallOff * (isFlipped ? -1.0 : 1.0);

                            // Handles one side of one wall in a fixed order. It skips an owned
                            // view, otherwise validates, resolves the name, and then updates the
                            // owned view or creates a new one. With skip off and updateOwned off,
                            // a new view is created even when one is already owned.
                            void ProcessSide(string slotKey, double signedWallOffInner, string sideSuffix, string? toolKindOverride)
                            {
                                bool useBack = string.Equals(toolKindOverride, BackOwnershipToolKindValue, StringComparison.Ordinal);
                                View? ownedEv;
                                // The back slot looks only at back-tagged views and the others
                                // only at front-tagged ones. 'back' mode passes no override, so
                                // its single view is tagged and found as a front view.
                                bool hasOwned = useBack ? index.TryGetOwnedBackView(wall, out ownedEv) : index.TryGetOwnedView(wall, out ownedEv);
                                // Skipping comes before validation, so an invalid wall that
                                // already has its view does not stop the run.
                                if (skip && hasOwned && !updateOwned)
                                {
                                    result.Skipped++;
                                    if (placeOnSheet && placeExistingOnSheets && ownedEv is not null && ownedEv.IsValidObject)
                                    {
                                        extraExistingSheetSlots.Add((slotKey, ownedEv));
                                        slotLevels[slotKey] = (lvlName, lvlElevFt);
                                    }
                                    return;
                                }

                                if (!validated)
                                {
                                    var validation = ValidateWallForElevation(wall, wallPlan as Autodesk.Revit.DB.View, !excludeCurtain);
                                    // An invalid wall throws rather than being skipped, ending the
                                    // run.
                                    if (!validation.IsValid) throw new InvalidOperationException($"Wall {wall.Id.Text()}: {validation.Message}");
                                    validated = true;
                                }
                                if (baseResolvedName is null)
                                {
                                    string? customGlobal = null;
                                    // A non-blank custom name keyed by the wall's numeric id
                                    // overrides template and parameter naming for both sides.
                                    if (customNames is not null && customNames.TryGetValue(wall.Id.Value(), out string? cName) && !string.IsNullOrWhiteSpace(cName))
                                        customGlobal = cName;
                                    baseResolvedName = ResolveRequestedWallName(doc, wall, nameParameter, namingTemplate, customGlobal, orientationReference);
                                }
                                // E.g. base 'Wall 123' becomes 'Wall 123 (A)' and 'Wall 123 (B)'
                                // in both-side mode.
                                string finalResolvedName = string.IsNullOrEmpty(sideSuffix) ? baseResolvedName : baseResolvedName + sideSuffix!;

                                // The update path needs both the flag and an owned view; sheet
                                // placement also forces scale unlocking.
                                if (updateOwned && hasOwned && ownedEv is not null)
                                {
                                    UpdateOwnedElevationView(doc, wallPlan as Autodesk.Revit.DB.View, ownedEv, wall, leftFt, rightFt, topFt, bottomFt, viewTemplateId, finalResolvedName, index, effViewScale, placeOnSheet || effViewScale > 0, farClipActive, farClipOffsetMm, cropBoxVisible, detailLevel, displayStyle);
                                    retention.Record(ownedEv, wall);
                                    result.Views.Add(ownedEv);
                                    result.SlotViews.Add((slotKey, ownedEv));
                                    slotLevels[slotKey] = (lvlName, lvlElevFt);
                                    updatedCounter++;
                                    return;
                                }

                                // The resolved name is passed as overrideName, so
                                // CreateElevationView does not recompute it; the signed offset
                                // chooses the side.
                                View ev = CreateElevationView(doc, wallPlan as Autodesk.Revit.DB.View, wall, typeId, signedWallOffInner, leftFt, rightFt, topFt, bottomFt, nameParameter, autoPos, index, viewTemplateId, finalResolvedName, effViewScale, placeOnSheet || effViewScale > 0, farClipActive, farClipOffsetMm, toolKindOverride, orientationReference, cropBoxVisible, detailLevel, displayStyle).ElevationView;
                                if (ev is null)
                                    throw new InvalidOperationException("Wall elevation creation did not produce a view.");
                                retention.Record(ev, wall);
                                result.Views.Add(ev);
                                result.SlotViews.Add((slotKey, ev));
                                slotLevels[slotKey] = (lvlName, lvlElevFt);
                                createdCounter++;
                            }

                            // Slot keys '{id}_F' and '{id}_B' keep the two sides apart in sheet
                            // packing; the other modes use the plain id.
                            if (normSideMode == "both")
                            {
                                ProcessSide($"{wall.Id.Text()}_F", signedWallOff, " (A)", null);
                                ProcessSide($"{wall.Id.Text()}_B", -signedWallOff, " (B)", BackOwnershipToolKindValue);
                            }
                            else if (normSideMode == "back")
                            {
                                ProcessSide(wall.Id.Text(), -signedWallOff, string.Empty, null);
                            }
                            else
                            {
                                ProcessSide(wall.Id.Text(), signedWallOff, string.Empty, null);
                            }
                        }
                    });
                }

                // ── Phase 2: place owned views on per-level sheets at true scale ──
                if (placeOnSheet && (result.SlotViews.Count + extraExistingSheetSlots.Count) > 0)
                {
                    checkCancel?.Invoke();
                    // Created and updated views come first, then skipped owned views, which is the
                    // order sheet packing receives them in.
                    var slotsForSheets = new List<(string SlotKey, View View)>(result.SlotViews.Count + extraExistingSheetSlots.Count);
                    slotsForSheets.AddRange(result.SlotViews);
                    slotsForSheets.AddRange(extraExistingSheetSlots);
                    phaseProgress?.Invoke(75, 100, $"Görünümler paftalara (Sheets) yerleştiriliyor ({slotsForSheets.Count} görünüm)...");
                    // All level maps gathered in the loop are passed along, so plan slots use the
                    // right level's plan and bounds.
                    result.SheetsCreated = PlaceElevationsOnSheets(doc, slotsForSheets, titleblockTypeId, sheetPrefix, effViewScale > 0 ? effViewScale : 50, sheetStartNumber, sheetGapMm, slotOrder, slotOverrides, "Wall Elevations", phaseProgress, groupByLevel, planSheetMode, planSheetScale, viewportTypeId, levelPlanViews, slotLevels, checkCancel, sheetNumberTemplate, autoFitPlanScale, planViewTemplateId, levelBoundsFt);
                    // Only views created or updated in this run are recorded; skipped views placed
                    // on sheets are not.
                    if (result.Views.Count > 0)
                        retention.RecordPlacements(result.Views);
                }

                progress?.Invoke(source.Count, source.Count);
                // Final check after all chunks and sheets, before the result is returned as the
                // group's value.
                retention.Validate();
                return result;
            }, batch => {
                    progress?.Invoke(source.Count, source.Count);
                    retention.Validate();
                    return !preview && (batch.Views.Count > 0 || batch.SheetsCreated > 0);
            });

            // Preview clears the view lists and sheet count after the group, keeping only how many
            // views the run produced; CreatedCount and UpdatedCount stay 0.
            if (preview)
            {
                result.PreviewCount = result.Views.Count;
                result.Views.Clear();
                result.SlotViews.Clear();
                result.SheetsCreated = 0;
            }
            else
            {
                result.CreatedCount = createdCounter;
                result.UpdatedCount = updatedCounter;
            }

            return result;
        }

        /// <summary>
        /// Maps trimmed template names to ids for one view type. A later template with the same
        /// name replaces the earlier one, blank names are dropped, and any failure returns what was
        /// gathered so far.
        /// </summary>
        private static Dictionary<string, ElementId> GetViewTemplatesByType(Document doc, ViewType viewType)
        {
            var templates = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            if (doc == null) return templates;
            try
            {
                using var collector = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View));
                foreach (var v in collector.OfType<Autodesk.Revit.DB.View>())
                {
                    if (v.IsTemplate && v.ViewType == viewType)
                    {
                        string name = TurkishText.ToUnicode(v.Name ?? string.Empty, true).Trim();
                        if (!string.IsNullOrEmpty(name)) templates[name] = v.Id;
                    }
                }
            }
            catch { }
            return templates;
        }

        public static Dictionary<string, ElementId> GetElevationViewTemplates(Document doc)
        {
            return GetViewTemplatesByType(doc, ViewType.Elevation);
        }

        public static Dictionary<string, ElementId> GetFloorPlanViewTemplates(Document doc)
        {
            return GetViewTemplatesByType(doc, ViewType.FloorPlan);
        }

        /// <summary>
        /// A preferred UniqueId wins only if it resolves to a valid, non-template floor plan.
        /// Otherwise the first collected floor plan is returned, or null when there is none.
        /// </summary>
        public static ViewPlan? ResolveAnyFloorPlan(Document doc, string? preferredUid = null)
        {
            if (doc is null || !doc.IsValidObject) return null;
            if (!string.IsNullOrWhiteSpace(preferredUid))
            {
                try
                {
                    if (doc.GetElement(preferredUid) is ViewPlan preferred
                        && preferred.IsValidObject && !preferred.IsTemplate
                        && preferred.ViewType == ViewType.FloorPlan)
                        return preferred;
                }
                catch { }
            }
            return CollectFloorPlans(doc).FirstOrDefault();
        }

        /// <summary>
        /// Keys are 'Family : Type', the type name alone when the family name is empty, or
        /// 'TitleBlock {id}' when the type name is empty. A repeated key keeps the last id.
        /// </summary>
        public static Dictionary<string, ElementId> GetTitleBlockTypes(Document doc)
        {
            var types = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            if (doc is null) return types;
            try
            {
                using var collector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType();
                foreach (FamilySymbol symbol in collector.OfType<FamilySymbol>())
                {
                    string familyName = TurkishText.ToUnicode(symbol.FamilyName ?? string.Empty, true).Trim();
                    string symbolName = TurkishText.ToUnicode(symbol.Name ?? string.Empty, true).Trim();
                    string key = !string.IsNullOrEmpty(familyName) && !string.IsNullOrEmpty(symbolName)
                        ? $"{familyName} : {symbolName}"
                        : string.IsNullOrEmpty(symbolName) ? $"TitleBlock {symbol.Id.Text()}" : symbolName;
                    types[key] = symbol.Id;
                }
            }
            catch { }
            return types;
        }

        // Paper size (mm) per title-block type + a model-view "strip" height (mm) reserved at the bottom for
        // captions, so N/S/E/W can be packed into one vertical strip on a square sheet. Used by the UI and the pipeline.
        public static Dictionary<string, Dictionary<string, double>> GetTitleBlockDimensions(Document doc)
        {
            var dims = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
            if (doc is null) return dims;
            try
            {
                // Measure actual paper fill for existing sheets of each title-block family.
                var measured = new Dictionary<long, (double WFt, double HFt)>();
                using (var sc = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType())
                {
                    foreach (FamilyInstance fi in sc.OfType<FamilyInstance>())
                    {
                        long tid = fi.GetTypeId().Value();
                        // Skips non-positive type ids and types already measured, so only one
                        // instance per type is measured.
                        if (tid <= 0 || measured.ContainsKey(tid)) continue;
                        try
                        {
                            View? owner = fi.OwnerViewId != ElementId.InvalidElementId
                                ? doc.GetElement(fi.OwnerViewId) as View : null;
                            BoundingBoxXYZ? bb = owner is not null
                                ? fi.get_BoundingBox(owner) : fi.get_BoundingBox(null);
                            if (bb is not null)
                            {
                                double wMm = (bb.Max.X - bb.Min.X) * 304.8;
                                double hMm = (bb.Max.Y - bb.Min.Y) * 304.8;
                                // Boxes under 150 mm on either side are not stored, so such types
                                // fall back to the name rules.
                                if (wMm >= 150.0 && hMm >= 150.0) measured[tid] = (wMm, hMm);
                            }
                        }
                        catch { }
                    }
                }

                Dictionary<string, ElementId> types = GetTitleBlockTypes(doc);
                foreach (var kv in types)
                {
                    // The 841 × 594 mm default applies to types with no measurement and no
                    // matching size token.
                    double w = 841.0;
                    double h = 594.0;

                    if (measured.TryGetValue(kv.Value.Value(), out var m))
                    {
                        w = m.WFt;
                        h = m.HFt;
                    }
                    else
                    {
                        // Tokens are tested in the order A0, A2, A3, A4 on the upper-cased key,
                        // and the first hit wins, e.g. 'ISO A3 Landscape' gives 420 × 297.
                        string upper = kv.Key.ToUpperInvariant();
                        if (upper.IndexOf("A0", StringComparison.Ordinal) >= 0) { w = 1189.0; h = 841.0; }
                        else if (upper.IndexOf("A2", StringComparison.Ordinal) >= 0) { w = 594.0; h = 420.0; }
                        else if (upper.IndexOf("A3", StringComparison.Ordinal) >= 0) { w = 420.0; h = 297.0; }
                        else if (upper.IndexOf("A4", StringComparison.Ordinal) >= 0) { w = 297.0; h = 210.0; }
                    }

                    // Strip height depends on width: under 500 mm gives 110 mm, e.g. 420 for A3;
                    // otherwise 180 mm, e.g. 841. PlaceElevationsOnSheets uses the same rule.
                    double strip = w < 500.0 ? 110.0 : 180.0;
                    dims[kv.Key] = new Dictionary<string, double>(StringComparer.Ordinal)
                    {
                        ["width_mm"] = w,
                        ["height_mm"] = h,
                        ["strip_mm"] = strip
                    };
                }
            }
            catch { }
            return dims;
        }

        /// <summary>
        /// Sheet numbers as stored, blanks skipped and duplicates kept; a failure returns the
        /// numbers read so far.
        /// </summary>
        public static List<string> GetExistingSheetNumbers(Document doc)
        {
            var list = new List<string>();
            if (doc is null) return list;
            try
            {
                using var collector = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet));
                foreach (ViewSheet s in collector.OfType<ViewSheet>())
                {
                    if (!string.IsNullOrWhiteSpace(s.SheetNumber)) list.Add(s.SheetNumber);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Elevation view family types keyed by their type-name parameter, else Name, else
        /// 'Elevation Type {id}'. A repeated name keeps the last id.
        /// </summary>
        public static Dictionary<string, ElementId> GetElevationViewTypes(Document doc)
        {
            var types = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            if (doc is null) return types;
            try
            {
                using var collector = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType));
                foreach (Element elem in collector)
                {
                    if (elem is ViewFamilyType vft && vft.ViewFamily == ViewFamily.Elevation)
                    {
                        string name = string.Empty;
                        try
                        {
                            Parameter? p = vft.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                            if (p is not null && p.HasValue) name = p.AsString() ?? string.Empty;
                        }
                        catch { }
                        if (string.IsNullOrEmpty(name)) name = vft.Name ?? $"Elevation Type {vft.Id.Text()}";
                        types[TurkishText.ToUnicode(name, true)] = vft.Id;
                    }
                }
            }
            catch { }
            return types;
        }

        /// <summary>
        /// Element types whose family name is 'Viewport' in any case, keyed by trimmed name or
        /// 'Viewport {id}'.
        /// </summary>
        public static Dictionary<string, ElementId> GetViewportTypes(Document doc)
        {
            var types = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            if (doc is null) return types;
            try
            {
                using var collector = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).WhereElementIsElementType();
                foreach (ElementType et in collector.OfType<ElementType>())
                {
                    if (string.Equals(et.FamilyName, "Viewport", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = TurkishText.ToUnicode(et.Name ?? string.Empty, true).Trim();
                        if (string.IsNullOrEmpty(name)) name = $"Viewport {et.Id.Text()}";
                        types[name] = et.Id;
                    }
                }
            }
            catch { }
            return types;
        }

        /// <summary>
        /// Valid, non-template floor plans in collector order. Any failure yields an empty list,
        /// which callers treat as no level plans.
        /// </summary>
        private static List<ViewPlan> CollectFloorPlans(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).WhereElementIsNotElementType()
                    .OfType<ViewPlan>()
                    .Where(vp => vp is not null && vp.IsValidObject && !vp.IsTemplate && vp.ViewType == ViewType.FloorPlan)
                    .ToList();
            }
            catch { return new List<ViewPlan>(); }
        }

        /// <summary>
        /// Picks the plan for a level: fallbackPlan when it is generated from that level, else the
        /// first floor plan of that level, else fallbackPlan. A missing or invalid level id also
        /// gives fallbackPlan, so with a non-null fallback the result is never null.
        /// </summary>
        private static ViewPlan? ResolvePlanViewForLevel(
            Document doc,
            ElementId? levelId,
            IList<ViewPlan> floorPlans,
            ViewPlan fallbackPlan)
        {
            long targetLevelId = levelId is not null && levelId != ElementId.InvalidElementId
                ? levelId.SignedOr(-1L) : -1L;
            if (targetLevelId > 0)
            {
                if (fallbackPlan.GenLevel is not null && fallbackPlan.GenLevel.Id.SignedOr(-1L) == targetLevelId)
                    return fallbackPlan;

                var levelPlan = floorPlans.FirstOrDefault(vp => vp.GenLevel is not null && vp.GenLevel.Id.SignedOr(-1L) == targetLevelId);
                if (levelPlan is not null) return levelPlan;
            }
            return fallbackPlan;
        }

        /// <summary>
        /// Makes a sheet-only copy of a level plan. It duplicates with detailing when allowed, else
        /// plainly, and names the copy '{Level} - Key Plan' or 'Key Plan'. The copy can get a
        /// template, is cropped to the level bounds plus a margin, and is scaled. Returns null when
        /// the source is unusable or no copy could be made; later steps swallow their own failures
        /// and still return the copy.
        /// </summary>
        private static ViewPlan? DuplicatePlanViewForSheet(Document doc, ViewPlan? sourcePlan, string? levelName, int planSheetScale, ElevationViewIndex index, ElementId? planViewTemplateId = null, (double MinX, double MinY, double MaxX, double MaxY)? cropBoundsFt = null, double targetBoxWidthMm = 0, double targetBoxHeightMm = 0, bool autoFitPlanScale = true)
        {
            if (doc is null || sourcePlan is null || !sourcePlan.IsValidObject || sourcePlan.IsTemplate)
                return null;

            ElementId dupId = ElementId.InvalidElementId;
            try
            {
                if (sourcePlan.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                    dupId = sourcePlan.Duplicate(ViewDuplicateOption.WithDetailing);
                else if (sourcePlan.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    dupId = sourcePlan.Duplicate(ViewDuplicateOption.Duplicate);
            }
            catch
            {
                // If the detailing duplicate throws, one plain duplicate is tried before giving
                // up.
                try
                {
                    if (sourcePlan.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                        dupId = sourcePlan.Duplicate(ViewDuplicateOption.Duplicate);
                }
                catch { }
            }

            // A failed duplicate or a non-plan result returns null, and the caller leaves the plan
            // slot empty.
            if (dupId == ElementId.InvalidElementId || doc.GetElement(dupId) is not ViewPlan dupPlan)
                return null;

            string lvl = string.IsNullOrWhiteSpace(levelName) ? "Key Plan" : levelName!.Trim() + " - Key Plan";
            // The copy is registered with no owner, so later plan copies in the same placement get
            // distinct names.
            dupPlan.Name = index.NextElementName(lvl, dupPlan);
            index.Register(dupPlan, null);

            if (planViewTemplateId != null && planViewTemplateId != ElementId.InvalidElementId)
            {
                try
                {
                    // Only a floor-plan template is applied; other ids are ignored.
                    if (doc.GetElement(planViewTemplateId) is ViewPlan tvp && tvp.IsTemplate && tvp.ViewType == ViewType.FloorPlan)
                    {
                        dupPlan.ViewTemplateId = planViewTemplateId;
                        doc.Regenerate();
                    }
                }
                catch { }
            }

            // 1500 mm in feet, about 4.92 ft, added on every side of the bounds.
            const double PlanCaptureMarginFt = 1500.0 / 304.8;
            // Bounds must have positive width and height; otherwise the crop is left as duplicated
            // and auto-fit is off.
            bool hasBounds = cropBoundsFt is { } cb && cb.MaxX > cb.MinX && cb.MaxY > cb.MinY;
            if (hasBounds)
            {
                var b = cropBoundsFt!.Value;
                try
                {
                    BoundingBoxXYZ cur = dupPlan.CropBox;
                    if (cur is not null)
                    {
                        // Plan coordinates are taken into the crop box's local frame. Min and max
                        // are re-sorted because the transform may flip axes, and the crop's Z
                        // range is kept.
                        Transform tInv = cur.Transform is not null && !cur.Transform.IsIdentity ? cur.Transform.Inverse : Transform.Identity;
                        XYZ pMin = tInv.OfPoint(new XYZ(b.MinX - PlanCaptureMarginFt, b.MinY - PlanCaptureMarginFt, 0));
                        XYZ pMax = tInv.OfPoint(new XYZ(b.MaxX + PlanCaptureMarginFt, b.MaxY + PlanCaptureMarginFt, 0));
                        cur.Min = new XYZ(Math.Min(pMin.X, pMax.X), Math.Min(pMin.Y, pMax.Y), cur.Min.Z);
                        cur.Max = new XYZ(Math.Max(pMin.X, pMax.X), Math.Max(pMin.Y, pMax.Y), cur.Max.Z);
                        // The crop is switched on but hidden, so only the cropped area shows on
                        // the sheet without a visible frame.
                        dupPlan.CropBoxActive = true;
                        dupPlan.CropBoxVisible = false;
                        dupPlan.CropBox = cur;
                    }
                }
                catch { }
            }

            int basePsc = planSheetScale > 0 ? planSheetScale : 50;
            // Auto-fit passes the margined crop size in mm and the target box size, e.g. bounds of
            // 20 × 10 ft give 9096 × 6048 mm. It needs bounds and a box larger than 20 mm each
            // way; otherwise the given plan scale (default 50) is used.
            int effPsc = autoFitPlanScale && hasBounds && targetBoxWidthMm > 20.0 && targetBoxHeightMm > 20.0
                ? WallElevationRules.ComputeAutoFitPlanScale((cropBoundsFt!.Value.MaxX - cropBoundsFt.Value.MinX + 2.0 * PlanCaptureMarginFt) * 304.8,
                    (cropBoundsFt.Value.MaxY - cropBoundsFt.Value.MinY + 2.0 * PlanCaptureMarginFt) * 304.8, targetBoxWidthMm, targetBoxHeightMm, basePsc)
                : basePsc;

            if (effPsc > 0)
            {
                try
                {
                    Parameter? scaleParam = dupPlan.get_Parameter(BuiltInParameter.VIEW_SCALE);
                    // Mirror the sheet-elevation behaviour: unlock a read-only scale by leaving any applied
                    // template first, only when there is no explicitly chosen template.
                    bool templaterNeeded = (scaleParam is null || scaleParam.IsReadOnly) && (planViewTemplateId is null || planViewTemplateId == ElementId.InvalidElementId) && autoFitPlanScale;
                    if (templaterNeeded && dupPlan.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        dupPlan.ViewTemplateId = ElementId.InvalidElementId;
                        doc.Regenerate();
                        scaleParam = dupPlan.get_Parameter(BuiltInParameter.VIEW_SCALE);
                    }

                    if (scaleParam is null || !scaleParam.IsReadOnly)
                    {
                        dupPlan.Scale = effPsc;
                    }
                }
                catch { }
            }

            doc.Regenerate();
            return dupPlan;
        }

        /// <summary>
        /// Maps each placed view id to its sheet id text and trimmed sheet number. The first
        /// viewport found for a view wins, and failures leave a partial map.
        /// </summary>
        private static Dictionary<long, (string SheetId, string SheetNumber)> BuildViewportSheetLookup(Document doc)
        {
            var lookup = new Dictionary<long, (string SheetId, string SheetNumber)>();
            try
            {
                using var vcol = new FilteredElementCollector(doc).OfClass(typeof(Viewport));
                foreach (Viewport vp in vcol.OfType<Viewport>())
                {
                    if (vp is null || !vp.IsValidObject) continue;
                    long viewIdKey = vp.ViewId.Value();
                    if (viewIdKey <= 0 || lookup.ContainsKey(viewIdKey)) continue;
                    if (doc.GetElement(vp.SheetId) is ViewSheet sheet && sheet.IsValidObject)
                        lookup[viewIdKey] = (sheet.Id.Text(), TurkishText.ToUnicode(sheet.SheetNumber ?? string.Empty, true).Trim());
                }
            }
            catch { }
            return lookup;
        }

        public static List<ParameterChoice> GetWallStringParameters(Document doc)
        {
            if (doc is null) return new List<ParameterChoice>();
            try
            {
                // Reads at most the first 25 walls in collector order, so a parameter present only
                // on later walls is not offered.
                var firstFew = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .Cast<Element>()
                    .Take(25)
                    .ToList();
                if (firstFew.Count == 0) return new List<ParameterChoice>();
                // Parameters may differ among wall types; evaluate an early bounded union instead of reading only the first instance.
                return Veltavex.Shared.Revit.Parameters.ParameterChoices(firstFew)
                    .Where(choice => choice.Storage == "String")
                    .ToList();
            }
            catch { return new List<ParameterChoice>(); }
        }

        /// <summary>
        /// Wall types keyed by combined family-and-type name, else Name, else 'Wall Type {id}'. A
        /// failing curtain check keeps the type, and repeated names keep the last id.
        /// </summary>
        public static Dictionary<string, ElementId> GetWallTypes(Document doc, bool excludeCurtain = true)
        {
            var wallTypes = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            if (doc is null) return wallTypes;

            try
            {
                foreach (Element elem in new FilteredElementCollector(doc).OfClass(typeof(WallType)))
                {
                    if (elem is WallType wt)
                    {
                        try
                        {
                            if (excludeCurtain && wt.Kind == WallKind.Curtain) continue;
                        }
                        catch { }

                        string name = string.Empty;
                        try
                        {
                            Parameter? p = wt.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM);
                            if (p is not null && p.HasValue)
                                name = p.AsString() ?? string.Empty;
                        }
                        catch { }

                        if (string.IsNullOrEmpty(name))
                        {
                            name = wt.Name ?? $"Wall Type {wt.Id.Text()}";
                        }

                        wallTypes[TurkishText.ToUnicode(name, true)] = wt.Id;
                    }
                }
            }
            catch { }
            return wallTypes;
        }

        /// <summary>
        /// Orders walls by level elevation, then midpoint X, then midpoint Y, with coordinates
        /// rounded to 0.01 ft so near-equal positions tie. LINQ ordering is stable, so full ties
        /// keep input order. E.g. midpoints at X 10.004 and 10.001 both round to 10.0 and are
        /// ordered by Y. Walls with no level or curve sort as elevation 0 or midpoint (0,0).
        /// </summary>
        public static List<Wall> SortWallsByPosition(Document doc, IEnumerable<Wall> walls)
        {
            var list = (walls ?? Enumerable.Empty<Wall>()).Where(w => w is not null).ToList();
            if (list.Count <= 1) return list;

            double GetLv(Wall w)
            {
                if (doc is null) return 0.0;
                try
                {
                    if (doc.GetElement(w.LevelId) is Level lv) return lv.Elevation;
                }
                catch { }
                return 0.0;
            }

            static (double Cx, double Cy) WallMidpoint(Wall w)
            {
                try
                {
                    if (w.Location is LocationCurve lc && lc.Curve is not null)
                    {
                        XYZ p0 = lc.Curve.GetEndPoint(0);
                        XYZ p1 = lc.Curve.GetEndPoint(1);
                        return ((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5);
                    }
                }
                catch { }
                return (0.0, 0.0);
            }

            return list.OrderBy(w => GetLv(w))
                       .ThenBy(w => Math.Round(WallMidpoint(w).Cx, 2))
                       .ThenBy(w => Math.Round(WallMidpoint(w).Cy, 2))
                       .ToList();
        }

        /// <summary>
        /// Builds one UI row per wall without changing the model. Walls come from the walls
        /// argument, else those visible in activeView, else the whole document, and are then sorted
        /// by position. Each row holds geometry in mm and m, the direction code, validity, owned
        /// front and back views, sheet info, exclusion, a simulated final name and a status.
        /// </summary>
        public static List<Dictionary<string, object>> CollectWallElevationCandidates(
            Document doc,
            Autodesk.Revit.DB.View? activeView = null,
            IEnumerable<Wall>? walls = null,
            object? viewNameParam = null,
            object? exceptionParam = null,
            string? exceptionText = null,
            string exceptionMode = "contains",
            string? namingTemplate = null,
            bool excludeCurtain = true,
            string orientationReference = "line_normal")
        {
            var list = new List<Dictionary<string, object>>();
            if (doc is null) return list;

            List<Wall> wallAll;
            if (walls is not null)
            {
                wallAll = walls.Where(w => w is not null).ToList();
            }
            else if (activeView is not null)
            {
                wallAll = new FilteredElementCollector(doc, activeView.Id).OfClass(typeof(Wall)).WhereElementIsNotElementType().OfType<Wall>().ToList();
            }
            else
            {
                wallAll = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().OfType<Wall>().ToList();
            }

            wallAll = SortWallsByPosition(doc, wallAll);
            // The index is built over the sorted walls; names are only simulated through NextName
            // below and nothing is registered.
            var localIndex = new ElevationViewIndex(doc, wallAll);

            var lookup = BuildViewportSheetLookup(doc);

            // Name used to collect the naming parameter's value among the sampled parameters: a
            // ParameterChoice gives its Name, a tuple its Item1, anything else its converted text.
            string viewNameParamName = viewNameParam is ParameterChoice pc ? pc.Name : (viewNameParam is ValueTuple<string, string> vt ? vt.Item1 : TurkishText.ToUnicode(viewNameParam ?? string.Empty, true).Trim());
            foreach (var wall in wallAll)
            {
                long wId = wall.Id.SafeValue(0);
                bool isCurtain = false;
                try
                {
                    if (wall.WallType is not null && wall.WallType.Kind == WallKind.Curtain) isCurtain = true;
                }
                catch { }

                // Excluded curtain walls are dropped from the list entirely rather than shown with
                // a status.
                if (excludeCurtain && isCurtain) continue;

                string wtName = GetWallTypeName(doc, wall);
                string lvlName = "-";
                double lvlElevFt = 0.0;
                try
                {
                    if (wall.LevelId != null && wall.LevelId != ElementId.InvalidElementId)
                    {
                        if (doc.GetElement(wall.LevelId) is Level lv)
                        {
                            lvlName = TurkishText.ToUnicode(lv.Name ?? "-", true);
                            lvlElevFt = lv.Elevation;
                        }
                    }
                }
                catch { }

                double locLenFt = 0.0;
                double stX = 0.0, stY = 0.0, enX = 0.0, enY = 0.0, mdX = 0.0, mdY = 0.0;
                try
                {
                    if (wall.Location is LocationCurve lc && lc.Curve is not null)
                    {
                        locLenFt = lc.Curve.Length;
                        XYZ p0 = lc.Curve.GetEndPoint(0);
                        XYZ p1 = lc.Curve.GetEndPoint(1);
                        XYZ mp = lc.Curve.Evaluate(0.5, true);
                        // End and mid points in mm, rounded to 0.1 mm; they stay 0 when the wall
                        // has no curve.
                        stX = Math.Round(p0.X * 304.8, 1);
                        stY = Math.Round(p0.Y * 304.8, 1);
                        enX = Math.Round(p1.X * 304.8, 1);
                        enY = Math.Round(p1.Y * 304.8, 1);
                        mdX = Math.Round(mp.X * 304.8, 1);
                        mdY = Math.Round(mp.Y * 304.8, 1);
                    }
                }
                catch { }

                // Height stays 0 when unknown, which makes both height and area show 0.
                TryGetWallHeightFeet(wall, activeView, out double heightFt);

                // Metres are rounded to 0.01, and area is computed from the rounded values, e.g.
                // 10 ft × 9 ft gives 3.05 m × 2.74 m = 8.36 m².
                double dimLenM = Math.Round(locLenFt * 0.3048, 2);
                double dimHgtM = Math.Round(heightFt * 0.3048, 2);
                double calcAreaM2 = Math.Round(dimLenM * dimHgtM, 2);

                (double nx, double ny) = ComputeWallNormal2D(wall, orientationReference);
                string dCode = WallElevationRules.ComputeWallCompassCode(nx, ny);

                var (isValid, reason) = ValidateWallForElevation(wall, activeView, !excludeCurtain);

                bool hasOwned = localIndex.TryGetOwnedView(wall, out View? ownedEv);
                string ownedViewId = ownedEv is not null ? ownedEv!.Id.Text() : string.Empty;
                // A missing view shows as an empty id and the name 'None'.
                string ownedViewName = ownedEv is not null ? TurkishText.ToUnicode(ownedEv!.Name ?? string.Empty, true) : "None";

                // Check for owned back (B-side) elevation
                bool hasOwnedBack = localIndex.TryGetOwnedBackView(wall, out View? ownedBackEv);
                string ownedBackViewId = ownedBackEv is not null ? ownedBackEv.Id.Text() : string.Empty;
                string ownedBackViewName = ownedBackEv is not null ? TurkishText.ToUnicode(ownedBackEv.Name ?? string.Empty, true) : "None";

                string sheetIdText = string.Empty;
                string sheetNumText = string.Empty;
                // Sheet data comes from the front view when it is on a sheet, otherwise from the
                // back view.
                if (ownedEv is not null && lookup.TryGetValue(ownedEv.Id.Value(), out var sInfo))
                {
                    sheetIdText = sInfo.SheetId;
                    sheetNumText = sInfo.SheetNumber;
                }
                else if (ownedBackEv is not null && lookup.TryGetValue(ownedBackEv.Id.Value(), out var bSInfo))
                {
                    sheetIdText = bSInfo.SheetId;
                    sheetNumText = bSInfo.SheetNumber;
                }

                bool isExcluded = false;
                string exceptionMatchedText = string.Empty;
                // Exclusion is evaluated only when both a parameter and a text are given. A
                // missing, ambiguous or non-text exception parameter throws out of the whole
                // collection.
                if (exceptionParam is not null && !string.IsNullOrWhiteSpace(exceptionText))
                {
                    exceptionMatchedText = ReadParameterText(wall, exceptionParam);
                    isExcluded = WallElevationRules.EvaluateParameterExclusion(exceptionMatchedText, exceptionText, exceptionMode);
                }

                string rawWallMark = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;
                string preferredName = PreferredElevationName(wall, viewNameParam);

                // Collect a bounded set of instance parameter values (Mark, Comments and the chosen
                // name parameter), keyed by parameter name; read failures are ignored.
                var discoveredParamValues = new Dictionary<string, string>(StringComparer.Ordinal);
                // Mark, Comments and the naming parameter, de-duplicated ignoring case. They go
                // through ReadParameterText's name matching, and a missing, ambiguous or non-text
                // parameter is simply left out.
                foreach (string candidateName in new[] { "Mark", "Comments", viewNameParamName ?? string.Empty }.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        string? valueText = ReadParameterText(wall, candidateName).Trim();
                        if (!string.IsNullOrEmpty(valueText)) discoveredParamValues[candidateName] = valueText!;
                    }
                    catch { }
                }

                // Live per-row simulation: resolve the EXACT name this wall WILL be given (and its dir),
                // so the UI can echo the real saved result.
                string wallId = wall.Id.Text();
                string wallMarkName = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;
                var nameTokens = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["wall_id"] = wallId,
                    ["wall_mark"] = wallMarkName,
                    ["wall_type"] = wtName,
                    ["level_name"] = lvlName,
                    ["dir"] = dCode,
                    ["preferred_view_name"] = preferredName
                };
                // Uses the same tokens as ResolveRequestedWallName, but no custom names and no
                // '(A)'/'(B)' side suffixes; CreateBatch applies those only when creating.
                string simulatedResolvedName = string.IsNullOrWhiteSpace(namingTemplate)
                    ? preferredName
                    : WallElevationRules.BuildNamingTemplateName(namingTemplate!, nameTokens, preferredName);

                string finalResolvedName = localIndex.NextName(simulatedResolvedName, wall);

                string stausStr;
                string statusReason;
                // Status precedence is exclusion, then an existing front view, then invalid
                // geometry, then ready; a wall with only a back view is reported by its validity.
                if (isExcluded)
                {
                    stausStr = "Excluded by Exception";
                    statusReason = $"Matched exception '{exceptionText}' ({exceptionMatchedText})";
                }
                else if (hasOwned)
                {
                    stausStr = "Existing Owned Elevation";
                    statusReason = $"Tool-owned elevation exists: {ownedViewName}";
                }
                else if (!isValid)
                {
                    stausStr = "Invalid Geometry";
                    statusReason = reason;
                }
                else
                {
                    stausStr = "Ready";
                    statusReason = "Ready to create elevation";
                }

                // Several keys carry the same value under two names, e.g. level and level_name, nx
                // and normal_x, proposed_name and resolved_view_name. wall_length_mm is the raw
                // value while length_mm passes through PyText.Round to one digit.
                list.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["wall_id"] = wall.Id.Text(), // UI shows the full ElementId (no silent cap)
                    ["wall_id_num"] = wId,
                    ["wall_name"] = wall.Name,
                    ["wall_mark"] = rawWallMark,
                    ["level_name"] = lvlName,
                    ["level_elevation_ft"] = lvlElevFt,
                    ["wall_length_mm"] = locLenFt * 304.8,
                    ["wall_height_mm"] = heightFt * 304.8,
                    ["length_mm"] = PyText.Round(locLenFt * 304.8, 1),
                    ["height_mm"] = PyText.Round(heightFt * 304.8, 1),
                    ["has_location_curve"] = wall.Location is LocationCurve,
                    ["is_curved"] = wall.Location is LocationCurve cl && cl.Curve is not Line,
                    ["has_owned_elevation"] = hasOwned,
                    ["owned_view_id"] = ownedViewId,
                    ["owned_view_name"] = ownedViewName,
                    ["has_owned_back_elevation"] = hasOwnedBack,
                    ["owned_back_view_id"] = ownedBackViewId,
                    ["owned_back_view_name"] = ownedBackViewName,
                    ["sheet_id"] = sheetIdText,
                    ["sheet_number"] = sheetNumText,
                    ["preferred_view_name"] = preferredName,
                    ["resolved_view_name"] = finalResolvedName,
                    ["unique_id"] = wall.UniqueId ?? string.Empty,
                    ["wall_type"] = wtName,
                    ["level"] = lvlName,
                    ["dir"] = dCode,
                    ["length_m"] = dimLenM,
                    ["height_m"] = dimHgtM,
                    ["area_m2"] = calcAreaM2,
                    ["proposed_name"] = finalResolvedName,
                    ["status"] = stausStr,
                    ["reason"] = statusReason,
                    ["is_valid"] = isValid,
                    ["has_existing_elevation"] = hasOwned,
                    ["excluded"] = isExcluded,
                    ["normal_x"] = nx,
                    ["normal_y"] = ny,
                    ["mid_x_mm"] = mdX,
                    ["mid_y_mm"] = mdY,
                    ["x0_mm"] = stX,
                    ["y0_mm"] = stY,
                    ["x1_mm"] = enX,
                    ["y1_mm"] = enY,
                    ["nx"] = nx, // backward-compat alias for normal_x
                    ["ny"] = ny, // backward-compat alias for normal_y
                    // Instance parameter values read above, keyed by parameter name.
                    ["param_values"] = discoveredParamValues
                });
            }
            return list;
        }

        /// <summary>
        /// Builds one UI row per room without changing the model. Each row holds the owned N/S/E/W
        /// views, sheet data, exclusion, a proposed name and a status. Rooms come from the
        /// argument, with null and invalid ones dropped, or from all room elements. They are
        /// ordered by level elevation, then by folded room number compared ordinally as text, not
        /// numerically.
        /// </summary>
        public static List<Dictionary<string, object>> CollectRoomElevationCandidates(
            Document doc,
            Autodesk.Revit.DB.View? activeView = null,
            IEnumerable<Element>? rooms = null,
            string? namingTemplate = null, object? exceptionParam = null, string? exceptionText = null, string exceptionMode = "contains")
        {
            var candidates = new List<Dictionary<string, object>>();
            if (doc is null) return candidates;

            var roomList = rooms is null
                ? new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements().ToList()
                : rooms.Where(r => r is not null && r.IsValidObject).ToList();

            roomList = roomList
                .OrderBy(r => { Level? lv = doc.GetElement(r.LevelId) as Level; return lv?.Elevation ?? 0.0; })
                .ThenBy(r => TurkishText.TrFold(r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? string.Empty), StringComparer.Ordinal)
                .ToList();

            var localIndex = new ElevationViewIndex(doc);
            var lookup = BuildViewportSheetLookup(doc);
            string[] cardinalDirs = { "N", "S", "E", "W" };

            foreach (var room in roomList)
            {
                string rawNum = TurkishText.ToUnicode(room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? string.Empty, true).Trim();
                string rawName = TurkishText.ToUnicode(room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty, true).Trim();
                // A blank number becomes 'RM' plus the element id, and a blank name becomes
                // 'Room'.
                string roomNum = string.IsNullOrEmpty(rawNum) ? "RM" + room.Id.Text() : rawNum;
                string roomNameStr = string.IsNullOrEmpty(rawName) ? "Room" : rawName;

                string lvlName = "-";
                double lvlElevFt = 0.0;
                try
                {
                    if (doc.GetElement(room.LevelId) is Level lv) { lvlName = TurkishText.ToUnicode(lv.Name ?? "-", true); lvlElevFt = lv.Elevation; }
                }
                catch { }

                // ROOM_AREA is in internal square feet, and 0.09290304 m² per ft² converts it,
                // e.g. 100 ft² gives 9.29 m².
                double fpAreaM2 = room.get_Parameter(BuiltInParameter.ROOM_AREA)?.AsDouble() ?? 0.0;
                double fpAreaSqm = Math.Round(fpAreaM2 * 0.09290304, 2);
                BoundingBoxXYZ? bbox = null;
                try { bbox = room.get_BoundingBox(activeView) ?? room.get_BoundingBox(null); } catch { }

                // Row length and height come from the bounding-box X and Z spans in metres with a
                // 0.5 m floor; without a box they default to 3.5 and 3.0.
                double dimLenM = bbox is not null ? Math.Round(Math.Max(0.5, (bbox.Max.X - bbox.Min.X) * 0.3048), 2) : 3.5;
                double dimHgtM = bbox is not null ? Math.Round(Math.Max(0.5, (bbox.Max.Z - bbox.Min.Z) * 0.3048), 2) : 3.0;

                // Room location point first, then box centre, then the origin; shown in mm rounded
                // to 0.1.
                XYZ centroid = (room.Location as LocationPoint)?.Point ?? (bbox is not null ? (bbox.Min + bbox.Max) * 0.5 : XYZ.Zero);
                double midX = Math.Round(centroid.X * 304.8, 1);
                double midY = Math.Round(centroid.Y * 304.8, 1);

                bool excluded = false;
                string exceptionMatchedText = string.Empty;
                if (exceptionParam is not null && !string.IsNullOrWhiteSpace(exceptionText))
                {
                    exceptionMatchedText = ReadParameterText(room, exceptionParam);
                    excluded = WallElevationRules.EvaluateParameterExclusion(exceptionMatchedText, exceptionText, exceptionMode);
                }

                var missingDirs = new List<string>();
                var ownedDirs = new List<string>();
                string ownedViewIdText = string.Empty;
                string resolvedSheetId = string.Empty;
                string resolvedSheetNum = string.Empty;

                // Checks N, S, E and W in turn. Owned view names are listed, and the first owned
                // view's id and the first sheet found are reported.
                foreach (string d in cardinalDirs)
                {
                    if (localIndex.TryGetRoomElevation(room, d, out View? ownedEv) && ownedEv is not null)
                    {
                        ownedDirs.Add(TurkishText.ToUnicode(ownedEv.Name ?? d, true));
                        if (string.IsNullOrEmpty(ownedViewIdText)) ownedViewIdText = ownedEv.Id.Text();
                        if (string.IsNullOrEmpty(resolvedSheetId) && lookup.TryGetValue(ownedEv.Id.Value(), out var sInfo))
                        {
                            resolvedSheetId = sInfo.SheetId;
                            resolvedSheetNum = sInfo.SheetNumber;
                        }
                    }
                    else
                    {
                        missingDirs.Add(d);
                    }
                }

                // Valid means an area above 1e-3 plus a location point or a bounding box.
                bool hasGeom = fpAreaM2 > 1e-3 && ((room.Location is LocationPoint || bbox is not null));
                bool isValid = hasGeom;
                bool hasAllDirs = ownedDirs.Count == cardinalDirs.Length;

                string pattern = string.IsNullOrWhiteSpace(namingTemplate) ? "IE_{RoomNo}_{RoomName}_{Dir}" : namingTemplate!;
                var tokens = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["wall_id"] = room.Id.Text(),
                    ["room_number"] = roomNum,
                    ["room_name"] = roomNameStr,
                    ["wall_type"] = $"{roomNum} - {roomNameStr}",
                    ["level_name"] = lvlName,
                    ["dir"] = "N/S/E/W",
                    ["preferred_view_name"] = $"IE_{roomNum}_{roomNameStr}"
                };
                // The direction token is 'N/S/E/W', so one proposal names all four views at once.
                string proposedName = WallElevationRules.BuildNamingTemplateName(pattern, tokens, $"IE_{roomNum}_{roomNameStr}_N/S/E/W");
                string resolvedName = proposedName;

                string status, reason;
                // Precedence is exclusion, invalid geometry, all four present, then ready. A
                // partial set lists what is missing in N, S, E, W order, e.g. 'Missing 2/4
                // directions: S, W'.
                if (excluded) { status = "Excluded by Exception"; reason = $"Matched exception '{exceptionText}' ({exceptionMatchedText})"; }
                else if (!hasGeom) { status = "Invalid Geometry"; reason = "Unplaced or unbounded room (0.00 m2)"; }
                else if (hasAllDirs) { status = "Existing Owned Elevation"; reason = "All 4 owned N/S/E/W interior elevations exist"; }
                else { status = "Ready"; reason = missingDirs.Count == cardinalDirs.Length ? "Ready to create 4 interior views (N, S, E, W)" : $"Missing {missingDirs.Count}/4 directions: {string.Join(", ", missingDirs)}"; }

                candidates.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["wall_id"] = room.Id.Text(),
                    ["room_id"] = room.Id.Text(),
                    ["room_number"] = roomNum,
                    ["room_name"] = roomNameStr,
                    ["wall_type"] = $"{roomNum} - {roomNameStr}",
                    ["level_name"] = lvlName,
                    ["level"] = lvlName,
                    ["level_elevation_ft"] = lvlElevFt,
                    ["length_m"] = dimLenM,
                    ["height_m"] = dimHgtM,
                    ["area_m2"] = fpAreaSqm,
                    ["missing_dirs"] = string.Join(", ", missingDirs),
                    ["dir"] = "N/S/E/W",
                    ["preferred_view_name"] = $"IE_{roomNum}_{roomNameStr}",
                    ["proposed_name"] = proposedName,
                    ["resolved_view_name"] = resolvedName,
                    ["owned_view_id"] = ownedViewIdText,
                    ["owned_view_name"] = ownedDirs.Count > 0 ? string.Join(", ", ownedDirs) : "None",
                    ["sheet_id"] = resolvedSheetId,
                    ["sheet_number"] = resolvedSheetNum,
                    ["mid_x_mm"] = midX,
                    ["mid_y_mm"] = midY,
                    ["has_existing_elevation"] = hasAllDirs,
                    ["has_owned_elevation"] = hasAllDirs,
                    ["is_valid"] = isValid,
                    ["excluded"] = excluded,
                    ["status"] = status,
                    ["reason"] = reason,
                });
            }
            return candidates;
        }

        /// <summary>
        /// Sorts a plan direction into 90° sectors centred on the axes: 45–135° is N, 135–225° W,
        /// 225–315° S, and anything else E, with lower bounds inclusive. E.g. (0,1) is 90° and N;
        /// (-1,-1) is 225° and S; (1,-1) is -45°, shifted to 315°, and E. Z is ignored.
        /// </summary>
        private static string DetectCompassCode(XYZ viewDirection)
        {
            double ang = Math.Atan2(viewDirection.Y, viewDirection.X) * 180.0 / Math.PI;
            if (ang < 0) ang += 360.0;
            if (ang >= 45.0 && ang < 135.0) return "N";
            if (ang >= 135.0 && ang < 225.0) return "W";
            if (ang >= 225.0 && ang < 315.0) return "S";
            return "E";
        }

        /// <summary>Crop the interior elevation to the room's 3D bounding box projected onto the view.</summary>
        private static void ApplyRoomElevationCropBox(Autodesk.Revit.DB.View elevView, Element room, double leftOffsetFt, double rightOffsetFt, double topOffsetFt, double bottomOffsetFt)
        {
            BoundingBoxXYZ? bbox = room.get_BoundingBox(null);
            // Without a bounding box only cropping is switched on, and the current crop shape
            // stays.
            if (bbox is null) { elevView.CropBoxActive = true; return; }

            var pts = new[]
            {
                new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Min.Z),
                new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Min.Z),
                new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Min.Z),
                new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Min.Z),
                new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Max.Z),
                new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Max.Z),
                new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Max.Z),
                new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Max.Z),
            };

            XYZ fpOrigin = elevView.Origin;
            XYZ fpRight = elevView.RightDirection.Normalize();

            double minH = double.MaxValue, maxH = double.MinValue;
            double minZ = bbox.Min.Z, maxZ = bbox.Max.Z;

            foreach (XYZ pt in pts)
            {
                // Projects all eight box corners on the view's right direction from its origin,
                // and the spread gives the horizontal extent. E.g. a 4 × 6 ft box seen along one
                // axis spans 4 or 6 ft.
                double h = (pt - fpOrigin).DotProduct(fpRight);
                if (h < minH) minH = h;
                if (h > maxH) maxH = h;
            }

            // Room interior views carry no wall height, so the height extent is the room's vertical
            // bounding-box range alone.
            var bounds = WallElevationRules.ElevationCropExtents(minH, maxH, Math.Max(1.0, maxZ - minZ), minZ, leftOffsetFt, rightOffsetFt, topOffsetFt, bottomOffsetFt);
            // The origin is dropped to Z = 0, so vertical limits are absolute heights based on the
            // box's minimum Z, unlike the wall crop, which measures from the location line. Height
            // is floored at 1 ft.
            XYZ p0 = new XYZ(fpOrigin.X, fpOrigin.Y, 0) + (fpRight * bounds.Item1) + (XYZ.BasisZ * bounds.Item3);
            XYZ p1 = new XYZ(fpOrigin.X, fpOrigin.Y, 0) + (fpRight * bounds.Item2) + (XYZ.BasisZ * bounds.Item3);
            XYZ p2 = new XYZ(fpOrigin.X, fpOrigin.Y, 0) + (fpRight * bounds.Item2) + (XYZ.BasisZ * bounds.Item4);
            XYZ p3 = new XYZ(fpOrigin.X, fpOrigin.Y, 0) + (fpRight * bounds.Item1) + (XYZ.BasisZ * bounds.Item4);

            var ownedBoundaryCurves = new List<Autodesk.Revit.DB.Curve>();
            try
            {
                XYZ[] cropPoints = new[] { p0, p1, p2, p3 };
                for (int index = 0; index < 4; index++)
                    ownedBoundaryCurves.Add(Line.CreateBound(cropPoints[index], cropPoints[(index + 1) % 4]));
                using CurveLoop boundaryLoop = CurveLoop.Create(ownedBoundaryCurves);
                using ViewCropRegionShapeManager boundaryManager = elevView.GetCropRegionShapeManager();
                boundaryManager.SetCropShape(boundaryLoop);
                elevView.CropBoxActive = true;
            }
            finally { foreach (Autodesk.Revit.DB.Curve owned in ownedBoundaryCurves) owned.Dispose(); }
        }

        /// <summary>
        /// Creates or refreshes up to four interior elevations per room on a shared marker at the
        /// room centre, then can place them on sheets. It uses the same chunked transactions in one
        /// group as CreateBatch, and the same option keys except wall_offset and auto_position. An
        /// unplaced room throws and ends the run; null or invalid rooms are skipped.
        /// </summary>
        public static BatchResult CreateRoomInteriorElevationsBatch(
            Document doc,
            ViewPlan defaultPlan,
            IList<Element> rooms,
            ElementId? typeId,
            IDictionary<string, object?> options,
            ElementId? viewTemplateId = null,
            string? namingTemplate = null,
            IDictionary<long, string>? customNames = null,
            bool placeOnSheet = false,
            string sheetPrefix = "IE-",
            ElementId? titleblockTypeId = null,
            bool updateOwned = false,
            int viewScale = 0,
            int sheetStartNumber = 1,
            double sheetGapMm = 18.0,
            IList<string>? slotOrder = null,
            IDictionary<string, WallSheetSlotOverrideDto>? slotOverrides = null,
            Action<int, int>? progress = null,
            Action<int, int, string>? phaseProgress = null,
            bool? farClipActive = null,
            double farClipOffsetMm = 1500.0,
            bool groupByLevel = true,
            string planSheetMode = "none",
            int planSheetScale = 100,
            ElementId? viewportTypeId = null,
            bool placeExistingOnSheets = false,
            Action? checkCancel = null,
            bool? cropBoxVisible = null,
            string? detailLevel = null,
            string? displayStyle = null,
            string? sheetNumberTemplate = null,
            bool autoFitPlanScale = true,
            ElementId? planViewTemplateId = null)
        {
            if (defaultPlan is null || !defaultPlan.IsValidObject || defaultPlan.IsTemplate)
                throw new ArgumentException("A valid active floor plan view is required for interior elevations.");
            var index = new ElevationViewIndex(doc);
            var result = new BatchResult();
            bool preview = (bool)options["preview_mode"];
            bool skip = (bool)options["skip_existing"];
            int batchSize = Math.Max(5, Math.Min(50, WallElevationRules.SafeInt(options.TryGetValue("batch_size", out object? bs) ? bs : 10, 10)));
            int createdCounter = 0;
            int updatedCounter = 0;
            // Same scale rule as CreateBatch: explicit, else the plan scale when placing on sheets
            // (50 if none), else 0, meaning no forced scale.
            int effViewScale = viewScale > 0 ? viewScale : (placeOnSheet ? (defaultPlan.Scale > 0 ? defaultPlan.Scale : 50) : 0);
            Func<string, double> offsetFeet = key => Convert.ToDouble(options[key], CultureInfo.InvariantCulture) / 304.8;
            double leftFt = offsetFeet("left_offset"), rightFt = offsetFeet("right_offset"), topFt = offsetFeet("top_offset"), bottomFt = offsetFeet("bottom_offset");

            List<ViewPlan> floorPlans = CollectFloorPlans(doc);
            var levelPlanViews = new Dictionary<string, ViewPlan>(StringComparer.OrdinalIgnoreCase);
            var levelBoundsFt = new Dictionary<string, (double, double, double, double)>(StringComparer.OrdinalIgnoreCase);
            var slotLevels = new Dictionary<string, (string, double)>(StringComparer.OrdinalIgnoreCase);
            var extraExistingSheetSlots = new List<(string SlotKey, View View)>();
            // Default pattern used when no naming template is given.
            string tplPattern = string.IsNullOrWhiteSpace(namingTemplate) ? "IE_{RoomNo}_{RoomName}_{Dir}" : namingTemplate!;

            // One TransactionGroup so a cancel rolls back every created interior view and marker.
            Transactions.ExecuteInTransactionGroup(doc, "Room Interior Elevations (N/S/E/W)", () => {
                for (int offset = 0; offset < rooms.Count; offset += batchSize)
                {
                    checkCancel?.Invoke();
                    int end = Math.Min(rooms.Count, offset + batchSize);
                    Transactions.ExecuteChecked(doc, "Room Interior Elevations (N/S/E/W)", () =>
                    {
                        for (int i = offset; i < end; i++)
                        {
                            checkCancel?.Invoke();
                            Element room = rooms[i];
                            // Reports one-based progress before the room is checked.
                            progress?.Invoke(i + 1, Math.Max(1, rooms.Count));
                            if (room is null || !room.IsValidObject) continue;
                            double areaFt = room.get_Parameter(BuiltInParameter.ROOM_AREA)?.AsDouble() ?? 0.0;
                            if (areaFt <= 1e-3) throw new InvalidOperationException($"Room {room.Id.Text()} is unplaced or has zero enclosed area.");

                            string rawNum = TurkishText.ToUnicode(room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? string.Empty, true).Trim();
                            string rawName = TurkishText.ToUnicode(room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty, true).Trim();
                            string roomNumStr = string.IsNullOrEmpty(rawNum) ? "RM" + room.Id.Text() : rawNum;
                            string roomNameStr = string.IsNullOrEmpty(rawName) ? "Room" : rawName;

                            string lvlName = "-"; double lvlElevFt = 0.0;
                            try { if (doc.GetElement(room.LevelId) is Level lv) { lvlName = TurkishText.ToUnicode(lv.Name ?? "-", true); lvlElevFt = lv.Elevation; } } catch { }
                            // Rooms without a level use the empty key for plan and bounds lookups,
                            // while slotLevels records the '-' name.
                            string lvlKey = lvlName == "-" ? string.Empty : lvlName;

                            // Plan for the room's level, else defaultPlan; the room's views are
                            // created from this plan.
                            ViewPlan rmPlan = ResolvePlanViewForLevel(doc, room.LevelId, floorPlans, defaultPlan);
                            if (!levelPlanViews.ContainsKey(lvlKey)) levelPlanViews[lvlKey] = rmPlan;
                            AccumulateElementBoundsFt(levelBoundsFt, lvlKey, room);

                            BoundingBoxXYZ? bbox = room.get_BoundingBox(null);
                            XYZ centroid = (room.Location as LocationPoint)?.Point ?? (bbox is not null ? (bbox.Min + bbox.Max) * 0.5 : XYZ.Zero);

                            string? customGlobalName = null;
                            // A trimmed custom name for the room id applies to all four
                            // directions, adjusted per direction below.
                            if (customNames is not null && customNames.TryGetValue(room.Id.Value(), out string? cName) && !string.IsNullOrWhiteSpace(cName))
                                customGlobalName = cName.Trim();

                            ElevationMarker? marker = null;
                            // Expected direction for marker slots 0..3; the real direction is read
                            // from each created view afterwards.
                            string[] cardinals = new[] { "W", "N", "E", "S" };
                            for (int cIdx = 0; cIdx < 4; cIdx++)
                            {
                                // Marker scale is the forced scale, else the level plan's scale,
                                // else 50.
                                int markerScale = effViewScale > 0 ? effViewScale : (rmPlan.Scale > 0 ? rmPlan.Scale : 50);
                                Autodesk.Revit.DB.ViewSection? ev = null;
                                string dirTag = cardinals[cIdx];

                                // Skip and update decisions use the expected direction, before any
                                // view exists.
                                if (skip && !updateOwned && index.TryGetRoomElevation(room, dirTag, out View? ownedEv))
                                {
                                    result.Skipped++;
                                    if (placeOnSheet && placeExistingOnSheets && ownedEv is not null && ownedEv.IsValidObject)
                                    {
                                        string slotKey = $"{room.Id.Text()}_{dirTag}";
                                        extraExistingSheetSlots.Add((slotKey, ownedEv));
                                        slotLevels[slotKey] = (lvlName, lvlElevFt);
                                    }
                                    continue;
                                }

                                var tokens = new Dictionary<string, object>(StringComparer.Ordinal)
                                {
                                    ["wall_id"] = room.Id.Text(),
                                    ["room_number"] = roomNumStr,
                                    ["room_name"] = roomNameStr,
                                    ["level_name"] = lvlName,
                                    ["dir"] = dirTag,
                                    ["preferred_view_name"] = $"IE_{roomNumStr}_{roomNameStr}_{dirTag}"
                                };

                                string finalResolvedName;
                                // A custom name containing {Dir} is run through the template.
                                // Otherwise '_{dir}' is appended unless already present, e.g.
                                // 'Kitchen' becomes 'Kitchen_N' and 'Kitchen_N' stays.
                                if (!string.IsNullOrEmpty(customGlobalName))
                                {
                                    finalResolvedName = customGlobalName!.IndexOf("{Dir}", StringComparison.OrdinalIgnoreCase) >= 0
                                        ? WallElevationRules.BuildNamingTemplateName(customGlobalName!, tokens, $"IE_{roomNumStr}_{roomNameStr}_{dirTag}")
                                        : customGlobalName!.EndsWith($"_{dirTag}", StringComparison.OrdinalIgnoreCase) ? customGlobalName! : $"{customGlobalName}_{dirTag}";
                                }
                                else
                                {
                                    finalResolvedName = WallElevationRules.BuildNamingTemplateName(tplPattern, tokens, $"IE_{roomNumStr}_{roomNameStr}_{dirTag}");
                                }

                                // The update path refreshes the owned view for the expected
                                // direction and renames it only when the resolved name differs;
                                // marker and direction are not touched.
                                if (updateOwned && index.TryGetRoomElevation(room, dirTag, out View? existingOwned) && existingOwned is not null)
                                {
                                    ApplyRoomElevationCropBox(existingOwned, room, leftFt, rightFt, topFt, bottomFt);
                                    ApplyViewTemplateAndScaleSafe(doc, existingOwned, viewTemplateId, effViewScale, placeOnSheet || effViewScale > 0);
                                    if (farClipActive.HasValue) ApplyFarClipSafe(existingOwned, farClipActive.Value, farClipOffsetMm);
                                    ApplyElevationGraphicsSafe(existingOwned, cropBoxVisible, detailLevel, displayStyle);

                                    if (!string.Equals(existingOwned.Name, finalResolvedName, StringComparison.Ordinal))
                                    {
                                        // NextElementName receives the room, and the view is
                                        // registered again under the same direction.
                                        existingOwned.Name = index.NextElementName(finalResolvedName, room);
                                        index.RegisterRoomView(existingOwned, room, dirTag);
                                    }

                                    string slotKey = $"{room.Id.Text()}_{dirTag}";
                                    result.Views.Add(existingOwned);
                                    result.SlotViews.Add((slotKey, existingOwned));
                                    slotLevels[slotKey] = (lvlName, lvlElevFt);
                                    updatedCounter++;
                                    continue;
                                }

                                // One marker is created per room, on first use, and shared by all
                                // four directions, so a room whose four views are all skipped or
                                // updated leaves no empty marker.
                                if (marker is null) marker = ElevationMarker.CreateElevationMarker(doc, typeId, centroid, markerScale);
                                // Normal case: the shared marker has at least four slots and this
                                // one is free, so the view takes marker slot cIdx.
                                if (marker.MaximumViewCount >= 4 && cIdx < marker.MaximumViewCount && marker.IsAvailableIndex(cIdx))
                                    ev = marker.CreateElevation(doc, rmPlan.Id, cIdx);
                                else
                                {
                                    // Reuse the marker only while it is still empty, otherwise create a new one,
                                    // and rotate it to face the requested direction.
                                    ElevationMarker marginMarker = marker.MaximumViewCount >= 1 && marker.CurrentViewCount == 0 && marker.IsAvailableIndex(0)
                                        ? marker : ElevationMarker.CreateElevationMarker(doc, typeId, centroid, markerScale);
                                    // When slot 0 is not available on the chosen marker, no view
                                    // is made and this direction is passed over without a count.
                                    if (marginMarker.MaximumViewCount >= 1 && marginMarker.IsAvailableIndex(0))
                                    {
                                        ev = marginMarker.CreateElevation(doc, rmPlan.Id, 0);
                                        if (ev is not null)
                                        {
                                            // Unit plan vectors for the expected direction; an
                                            // unknown tag falls back to east.
                                            var targetDir = dirTag switch { "N" => new XYZ(0, 1, 0), "S" => new XYZ(0, -1, 0), "E" => new XYZ(1, 0, 0), "W" => new XYZ(-1, 0, 0), _ => new XYZ(1, 0, 0) };
                                            AlignElevationMarker(
                                                doc,
                                                marginMarker.Id,
                                                ev,
                                                centroid,
                                                targetDir);
                                        }
                                    }
                                }
                                if (ev is not null)
                                {
                                    // Regenerates so ViewDirection reflects the new view before
                                    // the direction is read.
                                    doc.Regenerate();
                                    // Naming, ownership, slot key and the second skip check use
                                    // the detected direction, so names follow the view's real
                                    // facing even when slot order differs from W, N, E, S.
                                    string actDir = DetectCompassCode(ev.ViewDirection);
                                    tokens["dir"] = actDir;
                                    tokens["preferred_view_name"] = $"IE_{roomNumStr}_{roomNameStr}_{actDir}";

                                    if (!string.IsNullOrEmpty(customGlobalName))
                                    {
                                        // Here a custom name without {Dir} gets '_{dir}' appended
                                        // with no ends-with check.
                                        finalResolvedName = customGlobalName!.IndexOf("{Dir}", StringComparison.OrdinalIgnoreCase) >= 0
                                            ? WallElevationRules.BuildNamingTemplateName(customGlobalName!, tokens, $"IE_{roomNumStr}_{roomNameStr}_{actDir}")
                                            : $"{customGlobalName}_{actDir}";
                                    }
                                    else
                                    {
                                        finalResolvedName = WallElevationRules.BuildNamingTemplateName(tplPattern, tokens, $"IE_{roomNumStr}_{roomNameStr}_{actDir}");
                                    }

                                    // If the detected direction already has an owned view, the new
                                    // view is deleted and counted as skipped. The marker stays and
                                    // may serve later directions.
                                    if (skip && !updateOwned && index.TryGetRoomElevation(room, actDir, out View? skipOwned))
                                    {
                                        doc.Delete(ev.Id);
                                        result.Skipped++;
                                        if (placeOnSheet && placeExistingOnSheets && skipOwned is not null && skipOwned.IsValidObject)
                                        {
                                            string existingSlotKey = $"{room.Id.Text()}_{actDir}";
                                            extraExistingSheetSlots.Add((existingSlotKey, skipOwned));
                                            slotLevels[existingSlotKey] = (lvlName, lvlElevFt);
                                        }
                                        continue;
                                    }

                                    // The crop uses the new view's own origin and right direction,
                                    // so it must come after the view exists and has been
                                    // regenerated.
                                    ApplyRoomElevationCropBox(ev, room, leftFt, rightFt, topFt, bottomFt);
                                    ApplyViewTemplateAndScaleSafe(doc, ev, viewTemplateId, effViewScale, placeOnSheet || effViewScale > 0);
                                    if (farClipActive.HasValue) ApplyFarClipSafe(ev, farClipActive.Value, farClipOffsetMm);
                                    ApplyElevationGraphicsSafe(ev, cropBoxVisible, detailLevel, displayStyle);
                                    // Named before tagging. MarkRoomElevation reads its tag back
                                    // and throws on a mismatch, and then the view is registered
                                    // under the detected direction.
                                    ev.Name = index.NextElementName(finalResolvedName, room);
                                    MarkRoomElevation(ev, room, actDir);
                                    index.RegisterRoomView(ev, room, actDir);

                                    string slotKey = $"{room.Id.Text()}_{actDir}";
                                    result.Views.Add(ev);
                                    result.SlotViews.Add((slotKey, ev));
                                    slotLevels[slotKey] = (lvlName, lvlElevFt);
                                    createdCounter++;
                                }
                            }
                        }
                    });
                }

                if (placeOnSheet && (result.SlotViews.Count + extraExistingSheetSlots.Count) > 0)
                {
                    checkCancel?.Invoke();
                    phaseProgress?.Invoke(75, 100, $"Mahal görünümleri paftalara (Sheets) yerleştiriliyor ({result.SlotViews.Count + extraExistingSheetSlots.Count} görünüm)...");
                    var slotsForSheets = new List<(string SlotKey, View View)>(result.SlotViews.Count + extraExistingSheetSlots.Count);
                    slotsForSheets.AddRange(result.SlotViews);
                    slotsForSheets.AddRange(extraExistingSheetSlots);
                    // Same packing call as the wall batch, with the plan's scale (50 if none) as
                    // the fallback elevation scale and 'Room Elevations' as the sheet title base.
                    result.SheetsCreated = PlaceElevationsOnSheets(doc, slotsForSheets, titleblockTypeId, sheetPrefix, effViewScale > 0 ? effViewScale : (defaultPlan.Scale > 0 ? defaultPlan.Scale : 50), sheetStartNumber, sheetGapMm, slotOrder, slotOverrides, "Room Elevations", phaseProgress, groupByLevel, planSheetMode, planSheetScale, viewportTypeId, levelPlanViews, slotLevels, checkCancel, sheetNumberTemplate, autoFitPlanScale, planViewTemplateId, levelBoundsFt);
                }
                return result;
            }, batch => !preview && (batch.Views.Count > 0 || batch.SheetsCreated > 0));

            // As in CreateBatch, preview keeps only the count of views the run produced.
            if (preview)
            {
                result.PreviewCount = result.Views.Count;
                result.Views.Clear();
                result.SlotViews.Clear();
                result.SheetsCreated = 0;
            }
            else
            {
                result.CreatedCount = createdCounter;
                result.UpdatedCount = updatedCounter;
            }

            return result;
        }

        /// <summary>
        /// Gives every wall with a writable, blank Mark the value 'W-ELEV-{id}', e.g. wall 345 gets
        /// 'W-ELEV-345'. Targets are chosen before the transaction. Inside it, a rejected Set
        /// throws, and the verification lambda checks that every wall is still valid and holds its
        /// new mark. Returns the number of walls targeted, or 0 for a null document.
        /// </summary>
        public static int BackfillWallElevationMarks(Document doc, IEnumerable<Wall>? walls = null)
        {
            if (doc is null) return 0;
            using var wallCollector = new FilteredElementCollector(doc).OfClass(typeof(Wall));
            var source = (walls ?? wallCollector.OfType<Wall>()).ToList();
            var updates = new List<(Wall Wall, string Mark)>();
            foreach (Wall wall in source)
            {
                Parameter? markParam = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (markParam is null || markParam.IsReadOnly || !string.IsNullOrWhiteSpace(markParam.AsString())) continue;
                updates.Add((wall, "W-ELEV-" + wall.Id.Text()));
            }
            Transactions.ExecuteChecked(doc, "Backfill Wall Elevation Marks", () =>
            {
                foreach (var item in updates)
                    if (!item.Wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(item.Mark))
                        throw new InvalidOperationException("Wall Mark was rejected.");
            }, () => updates.All(x => x.Wall.IsValidObject && x.Wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() == x.Mark));
            return updates.Count;
        }

        /// <summary>
        /// Convenience overload: each valid view becomes a slot keyed by its own id text, with all
        /// layout options at their defaults.
        /// </summary>
        public static int PlaceElevationsOnSheets(
            Document doc,
            IList<View> views,
            ElementId? titleblockTypeId,
            string sheetPrefix = "WE-")
        {
            if (doc is null || views is null || views.Count == 0) return 0;
            var slots = views
                .Where(v => v is not null && v.IsValidObject)
                .Select(v => (v.Id.Text(), v))
                .ToList();
            return PlaceElevationsOnSheets(doc, slots, titleblockTypeId, sheetPrefix);
        }

        /// <summary>
        /// Packs views onto new sheets and returns how many sheets were created. It finds a title
        /// block, drops views already on a sheet, and creates one seed sheet to measure the real
        /// title-block rectangle. It then asks WallElevationRules for a multi-sheet plan, creates
        /// the remaining sheets, numbers them, and adds viewports and optional level-plan copies at
        /// the planned centres. It runs in the caller's transaction when one is open, else in its
        /// own checked transaction.
        /// </summary>
        public static int PlaceElevationsOnSheets(
            Document doc,
            IList<(string SlotKey, View View)> slotViews,
            ElementId? titleblockTypeId,
            string sheetPrefix = "WE-",
            int viewScale = 50,
            int sheetStartNumber = 1,
            double sheetGapMm = 18.0,
            IList<string>? slotOrder = null,
            IDictionary<string, WallSheetSlotOverrideDto>? slotOverrides = null,
            string sheetBaseTitle = "Wall Elevations",
            Action<int, int, string>? phaseProgress = null,
            bool groupByLevel = true,
            string planSheetMode = "none",
            int planSheetScale = 100,
            ElementId? viewportTypeId = null,
            IDictionary<string, ViewPlan>? levelPlanViews = null,
            IDictionary<string, (string LevelName, double LevelElevationFt)>? slotLevels = null,
            Action? checkCancel = null,
            string? sheetNumberTemplate = null,
            bool autoFitPlanScale = true,
            ElementId? planViewTemplateId = null,
            IDictionary<string, (double MinX, double MinY, double MaxX, double MaxY)>? levelBoundsFt = null)
        {
            if (doc is null || slotViews is null || slotViews.Count == 0) return 0;

            var tbId = titleblockTypeId ?? ElementId.InvalidElementId;
            if (tbId == ElementId.InvalidElementId)
            {
                // With no title block given, the first title-block type in the document is used;
                // if none is found the id stays invalid.
                if (new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().OfType<FamilySymbol>().FirstOrDefault() is FamilySymbol fs)
                    tbId = fs.Id;
            }

            string safePrefix = WallElevationRules.SanitizeSheetPrefix(sheetPrefix);
            string normPlanMode = WallElevationRules.NormalizePlanSheetMode(planSheetMode);
            // Packing scale is at least 1, and plan sheet scale is clamped to 10..1000, e.g. 5000
            // becomes 1000.
            int effPlanScale = Math.Max(1, viewScale);
            int effPlanSheetScale = Math.Max(10, Math.Min(1000, planSheetScale));
            int sheetsCreated = 0;
            // Views already shown in any viewport are excluded, since Revit places a model view on
            // at most one sheet. If nothing is left, no sheet is made.
            var existingViewportViewIds = new HashSet<long>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(Viewport))
                    .OfType<Viewport>()
                    .Select(vp => vp.ViewId.Value()));
            var unplaced = slotViews
                .Where(pair => pair.View is not null && pair.View.IsValidObject && !existingViewportViewIds.Contains(pair.View.Id.Value()))
                .ToList();
            if (unplaced.Count == 0) return 0;

            var placed = new List<(Viewport Viewport, ViewSheet Sheet, View View, string SheetNumber)>();
            using var existingSheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet));
            // Existing sheet numbers, compared ignoring case; the packing plan avoids them, and
            // each number chosen below is added.
            var occupied = new HashSet<string>(existingSheets.OfType<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);

            (double MinX, double MinY, double MaxX, double MaxY)? GetLevelBoundsFt(string lvl)
            {
                // Returns the exact level's bounds when present. For an empty or unknown level it
                // returns the union of all levels, e.g. (0,0,10,10) and (5,-5,20,8) give
                // (0,-5,20,10). Null when there are no bounds or the union is degenerate.
                if (levelBoundsFt is null || levelBoundsFt.Count == 0) return null;
                if (!string.IsNullOrEmpty(lvl) && levelBoundsFt.TryGetValue(lvl, out var b)) return b;
                double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
                foreach (var v in levelBoundsFt.Values)
                {
                    if (v.MinX < mnx) mnx = v.MinX;
                    if (v.MinY < mny) mny = v.MinY;
                    if (v.MaxX > mxx) mxx = v.MaxX;
                    if (v.MaxY > mxy) mxy = v.MaxY;
                }
                return mxx > mnx && mxy > mny ? (mnx, mny, mxx, mxy) : null;
            }

            // The whole placement, shared by the inline path and the transaction path;
            // VerifyPlacedSheets runs at its end.
            void PlaceStep()
            {
                checkCancel?.Invoke();
                {
                    if (tbId != ElementId.InvalidElementId && doc.GetElement(tbId) is FamilySymbol fs)
                    {
                        // An inactive title-block symbol is activated and regenerated before
                        // ViewSheet.Create uses it.
                        if (!fs.IsActive) { fs.Activate(); doc.Regenerate(); }
                    }

                    // The first sheet is made before packing so its actual title block can be
                    // measured; it becomes page one.
                    ViewSheet seedSheet = ViewSheet.Create(doc, tbId);
                    sheetsCreated++;
                    doc.Regenerate();

                    double twMm = 841.0;
                    double thMm = 594.0;
                    double offXFt = 0.0;
                    double offYFt = 0.0;
                    // Keeps 841 × 594 mm and zero offsets when no title block of at least 150 mm
                    // each way is found.
                    MeasurePlacedTitleBlockRect(doc, seedSheet, ref twMm, ref thMm, ref offXFt, ref offYFt);

                    // Same width rule as GetTitleBlockDimensions: 110 mm below 500 mm wide, else
                    // 180 mm.
                    double stripMm = twMm < 500.0 ? 110.0 : 180.0;

                    var items = new List<WallSheetInputItemDto>(unplaced.Count);
                    var usedKeys = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in unplaced)
                    {
                        string rawKey = pair.SlotKey;
                        View vv = pair.View;
                        // Blank keys become the view id, and a repeated key gets '_{viewId}'
                        // appended until unique, e.g. two slots '123' for views 900 and 901 become
                        // '123' and '123_901'.
                        string key = string.IsNullOrWhiteSpace(rawKey) ? vv.Id.Text() : rawKey.Trim();
                        while (usedKeys.ContainsKey(key))
                            key = key + "_" + vv.Id.Text();
                        usedKeys[key] = vv;

                        string slotLevelName = string.Empty;
                        double slotLevelElevationFt = 0.0;
                        // Level data is looked up by the final key, so a renamed duplicate gets no
                        // level.
                        if (slotLevels is not null && slotLevels.TryGetValue(key, out var sl))
                        {
                            slotLevelName = sl.LevelName ?? string.Empty;
                            slotLevelElevationFt = sl.LevelElevationFt;
                        }

                        BoundingBoxXYZ cropBox = vv.CropBox;
                        // Crop size in the view's frame, converted to mm and rescaled from the
                        // view's own scale to the packing scale, with a 400 mm floor. E.g. a 10 ft
                        // crop at 1:100 packed at 1:50 gives 3048 × 0.5 = 1524.
                        double viewScaleEff = vv.Scale > 0 ? vv.Scale : effPlanScale;
                        double normScale = (double)effPlanScale / (double)viewScaleEff;
                        double wFt = Math.Max(400.0, (cropBox.Max.X - cropBox.Min.X) * 304.8 * normScale);
                        double hFt = Math.Max(400.0, (cropBox.Max.Y - cropBox.Min.Y) * 304.8 * normScale);

                        items.Add(new WallSheetInputItemDto
                        {
                            SlotKey = key,
                            ElementIdText = vv.Id.Text(),
                            ViewTitle = vv.Name ?? ("View " + vv.Id.Text()),
                            LevelName = slotLevelName,
                            LevelElevationFt = slotLevelElevationFt,
                            CropWidthMm = wFt,
                            CropHeightMm = hFt
                        });
                    }

                    double usableW = twMm;
                    double usableH = thMm;

                    // Packing uses the full measured title block as the usable area and the strip
                    // height from its width; the plan decides page count, numbers, names and slot
                    // centres.
                    WallMultiSheetPlanDto packPlan = WallElevationRules.ComputeMultiSheetPackingLayout(
                        items,
                        effPlanScale,
                        usableW,
                        usableH,
                        stripMm,
                        15.0,
                        sheetGapMm,
                        safePrefix,
                        sheetStartNumber,
                        sheetBaseTitle,
                        slotOrder,
                        slotOverrides,
                        occupied,
                        groupByLevel,
                        normPlanMode,
                        effPlanSheetScale,
                        sheetNumberTemplate);

                    // Floor plans and a naming index are only gathered when plan slots may be
                    // requested.
                    List<ViewPlan> floorPlans = normPlanMode != "none"
                        ? CollectFloorPlans(doc) : new List<ViewPlan>();
                    ElevationViewIndex? planIndex = normPlanMode != "none"
                        ? new ElevationViewIndex(doc) : null;

                    for (int pIdx = 0; pIdx < packPlan.Sheets.Count; pIdx++)
                    {
                        checkCancel?.Invoke();
                        WallSheetPageDto sheetDto = packPlan.Sheets[pIdx];

                        ViewSheet sheet;
                        double gridOffXFt;
                        double gridOffYFt;

                        // Page one reuses the seed sheet and its measured offset. Later pages
                        // create and measure their own, keeping the seed size and zero offset if
                        // measurement fails.
                        if (pIdx == 0)
                        {
                            sheet = seedSheet;
                            gridOffXFt = offXFt;
                            gridOffYFt = offYFt;
                        }
                        else
                        {
                            sheet = ViewSheet.Create(doc, tbId);
                            sheetsCreated++;
                            doc.Regenerate();

                            double twMmSub = twMm;
                            double thMmSub = thMm;
                            gridOffXFt = 0.0;
                            gridOffYFt = 0.0;
                            MeasurePlacedTitleBlockRect(doc, sheet, ref twMmSub, ref thMmSub, ref gridOffXFt, ref gridOffYFt);
                        }

                        // The planned number is used while it is still free, and Add reserves it;
                        // otherwise a fresh number is formatted against the occupied set.
                        string sheetNum = occupied.Add(sheetDto.SheetNumber) ? sheetDto.SheetNumber : WallElevationRules.FormatSheetNumberFromTemplate(sheetNumberTemplate, safePrefix, sheetDto.LevelName, sheetDto.SheetIndex, occupied, sheetDto.IsPlanSheet);
                        sheet.SheetNumber = sheetNum;
                        sheet.Name = sheetDto.SheetName;

                        foreach (WallSheetViewportSlotDto slot in sheetDto.Slots)
                        {
                            checkCancel?.Invoke();
                            // For plan slots, the source plan comes from levelPlanViews by level
                            // name, else from floor plans by folded level name. Failing both, it
                            // is any valid level plan, the first floor plan or the active plan
                            // view. The copy is cropped to that level's bounds, and a plan that
                            // cannot be copied or placed is left out.
                            if (slot.IsPlanView)
                            {
                                ViewPlan? srcPlan = null;
                                if (!string.IsNullOrEmpty(slot.LevelName))
                                {
                                    if (levelPlanViews is not null && levelPlanViews.TryGetValue(slot.LevelName, out ViewPlan? levelPlan) && levelPlan is { IsValidObject: true })
                                        srcPlan = levelPlan;
                                    else
                                        srcPlan = floorPlans.FirstOrDefault(vp => vp.GenLevel is not null && TurkishText.TrFold(TurkishText.ToUnicode(vp.GenLevel.Name ?? string.Empty, true)) == TurkishText.TrFold(slot.LevelName));
                                }
                                if (srcPlan is null)
                                    srcPlan = (levelPlanViews?.Values.FirstOrDefault(vp => vp is { IsValidObject: true }))
                                              ?? floorPlans.FirstOrDefault() ?? (doc.ActiveView as ViewPlan);

                                (double MinX, double MinY, double MaxX, double MaxY)? cropBoundsFt = GetLevelBoundsFt(slot.LevelName);

                                ViewPlan? dupPlan = srcPlan is not null && planIndex is not null
                                    ? DuplicatePlanViewForSheet(doc, srcPlan, slot.LevelName, effPlanSheetScale, planIndex, planViewTemplateId, cropBoundsFt, slot.BoxWidthMm, slot.BoxHeightMm, autoFitPlanScale)
                                    : null;

                                if (dupPlan is not null && Viewport.CanAddViewToSheet(doc, sheet.Id, dupPlan.Id))
                                {
                                    // Slot centres are relative to the title block's lower-left
                                    // corner, so the measured offset is added to get sheet
                                    // coordinates.
                                    XYZ planLoc = new XYZ(gridOffXFt + slot.CenterXFt, gridOffYFt + slot.CenterYFt, 0);
                                    Viewport vp = Viewport.Create(doc, sheet.Id, dupPlan.Id, planLoc);
                                    ApplyViewportTypeSafe(vp, viewportTypeId);
                                    vp.SetBoxCenter(planLoc);
                                    placed.Add((vp, sheet, dupPlan, sheet.SheetNumber));
                                }
                            }
                            else
                            {
                                // For elevation slots, a key not in usedKeys is skipped, and a
                                // view that cannot go on this sheet throws out of the placement.
                                if (!usedKeys.TryGetValue(slot.SlotKey, out View? v) || v is null) continue;
                                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id))
                                    throw new InvalidOperationException("A requested elevation cannot be placed on its sheet.");
                                XYZ vpLoc = new XYZ(gridOffXFt + slot.CenterXFt, gridOffYFt + slot.CenterYFt, 0);
                                Viewport vp = Viewport.Create(doc, sheet.Id, v.Id, vpLoc);
                                ApplyViewportTypeSafe(vp, viewportTypeId);
                                vp.SetBoxCenter(vpLoc);
                                placed.Add((vp, sheet, v, sheet.SheetNumber));
                                // Progress moves from 75 up to at most 96 with the share placed,
                                // e.g. 10 of 20 gives 85.
                                phaseProgress?.Invoke(Math.Min(96, 75 + (int)Math.Round(20.0 * placed.Count / Math.Max(1, unplaced.Count))), 100, $"Pafta {sheet.SheetNumber}: görünüm yerleştirildi ({placed.Count}/{unplaced.Count})");
                            }
                        }
                    }

                    doc.Regenerate();
                    VerifyPlacedSheets();
                }
            }

            // Checks every recorded placement: the sheet and viewport are still valid, the sheet
            // number is unchanged, and the viewport still shows that view on that sheet. Any
            // mismatch throws.
            bool VerifyPlacedSheets()
            {
                foreach (var placement in placed)
                {
                    if (!placement.Sheet.IsValidObject || placement.Sheet.SheetNumber != placement.SheetNumber ||
                        !placement.Viewport.IsValidObject || placement.Viewport.ViewId != placement.View.Id ||
                        placement.Viewport.SheetId != placement.Sheet.Id)
                        throw new InvalidOperationException("An elevation sheet placement was not retained.");
                }
                return true;
            }
            // Inside an open transaction, as from the batch methods, the work runs directly;
            // otherwise ExecuteChecked wraps it with VerifyPlacedSheets as its check.
            if (doc.IsModifiable) PlaceStep();
            else Transactions.ExecuteChecked(doc, "Place Wall Elevations on Sheets", PlaceStep,
                () => VerifyPlacedSheets());
            return sheetsCreated;
        }

        /// <summary>
        /// Changes the type only when it is one of the viewport's valid types and differs from the
        /// current one; any failure leaves the type as it was.
        /// </summary>
        private static void ApplyViewportTypeSafe(Viewport viewport, ElementId? viewportTypeId)
        {
            if (viewport is null || !viewport.IsValidObject || viewportTypeId is null || viewportTypeId == ElementId.InvalidElementId) return;
            try
            {
                ICollection<ElementId> validTypes = viewport.GetValidTypes();
                if (validTypes is not null && validTypes.Contains(viewportTypeId) && viewport.GetTypeId() != viewportTypeId)
                    viewport.ChangeTypeId(viewportTypeId);
            }
            catch { }
        }

        /// <summary>
        /// Measures the first title block on the sheet in sheet coordinates. When both sides are at
        /// least 150 mm it writes width and height in mm and the lower-left corner in feet;
        /// otherwise the ref values keep what the caller passed.
        /// </summary>
        private static void MeasurePlacedTitleBlockRect(Document doc, ViewSheet sheet, ref double widthMm, ref double heightMm, ref double offsetXFt, ref double offsetYFt)
        {
            try
            {
                using var col = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType();
                FamilyInstance? fi = col.OfType<FamilyInstance>().FirstOrDefault();
                BoundingBoxXYZ? bb = fi?.get_BoundingBox(sheet);
                if (bb is not null)
                {
                    double wMm = (bb.Max.X - bb.Min.X) * 304.8;
                    double hMm = (bb.Max.Y - bb.Min.Y) * 304.8;
                    if (wMm >= 150.0 && hMm >= 150.0)
                    {
                        widthMm = wMm;
                        heightMm = hMm;
                        offsetXFt = bb.Min.X;
                        offsetYFt = bb.Min.Y;
                    }
                }
            }
            catch { }
        }

        public static string RenderWallElevationsHtmlReport(
            IEnumerable<IDictionary<string, object?>> candidateRows,
            int scaleDenominator = 50,
            IDictionary<string, object?>? uiContext = null)
        {
            return WallElevationRules.RenderWallElevationsHtmlReport(candidateRows, scaleDenominator, uiContext);
        }

        /// <summary>
        /// Deletes owned views of the given elements, then every elevation marker in the document
        /// left with no views. Ids are turned into UniqueIds of existing elements. Room mode
        /// matches room tags by the part before '|', and wall mode matches front or back tags. The
        /// active view is never deleted but counted as skipped; returns deleted views, deleted
        /// markers and that count.
        /// </summary>
        public static (int DeletedViews, int DeletedMarkers, int SkippedOtherViews) DeleteOwnedViewsForElements(
            Document doc,
            IEnumerable<long> elementIds,
            bool isRoomMode = false, Action? checkCancel = null)
        {
            if (doc is null || elementIds is null) return (0, 0, 0);

            var targetUids = new HashSet<string>(StringComparer.Ordinal);
            foreach (long eid in elementIds)
            {
                Element? el = doc.GetElement(Ids.Create(eid));
                if (el is not null && el.IsValidObject && !string.IsNullOrEmpty(el.UniqueId))
                {
                    targetUids.Add(el.UniqueId);
                }
            }

            // No existing element among the ids means nothing can match, so no transaction is
            // opened.
            if (targetUids.Count == 0) return (0, 0, 0);

            long activeViewId = doc.ActiveView is not null && doc.ActiveView.IsValidObject ? doc.ActiveView.Id.Value() : -1L;

            var viewsToDelete = new List<ElementId>();
            int skippedOtherCount = 0;

            using (var collector = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)))
            {
                foreach (var v in collector.OfType<Autodesk.Revit.DB.View>())
                {
                    checkCancel?.Invoke();
                    if (v is null || !v.IsValidObject || v.IsTemplate) continue;

                    bool isOurOwned = false;
                    if (isRoomMode)
                    {
                        string ownerVal = ElevationRoomOwner(v);
                        if (!string.IsNullOrEmpty(ownerVal))
                        {
                            int sep = ownerVal.IndexOf('|');
                            // E.g. 'room-uid|N' gives 'room-uid'; a value with no '|' or starting
                            // with one is compared whole.
                            string uid = sep > 0 ? ownerVal.Substring(0, sep) : ownerVal;
                            isOurOwned = targetUids.Contains(uid);
                        }
                    }
                    else
                    {
                        // Room tags never match here, since these two readers accept only the
                        // front and back kinds.
                        string frontOwner = ElevationOwner(v);
                        string backOwner = ElevationBackOwner(v);
                        isOurOwned = (!string.IsNullOrEmpty(frontOwner) && targetUids.Contains(frontOwner)) ||
                                     (!string.IsNullOrEmpty(backOwner) && targetUids.Contains(backOwner));
                    }

                    if (isOurOwned)
                    {
                        // The active view is kept and counted as skipped instead of being deleted.
                        if (v.Id.Value() == activeViewId)
                        {
                            skippedOtherCount++;
                            continue;
                        }
                        viewsToDelete.Add(v.Id);
                    }
                }
            }

            if (viewsToDelete.Count == 0) return (0, 0, skippedOtherCount);

            int deletedViews = 0;
            int deletedMarkers = 0;
            Transactions.ExecuteChecked(doc, "Delete Owned Wall Elevations", () => {
                checkCancel?.Invoke();
                // Deletion and marker cleanup share one checked transaction. Regenerating after
                // the delete lets markers report their reduced view counts.
                doc.Delete(viewsToDelete);
                deletedViews = viewsToDelete.Count;
                doc.Regenerate();

                // Every marker with no views is removed, including empty markers that never held
                // any of the deleted views.
                var orphans = new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)).WhereElementIsNotElementType()
                    .OfType<ElevationMarker>()
                    .Where(m => m is not null && m.IsValidObject && m.CurrentViewCount == 0)
                    .Select(m => m.Id)
                    .ToList();
                if (orphans.Count > 0)
                {
                    doc.Delete(orphans);
                    deletedMarkers = orphans.Count;
                }
            });

            return (deletedViews, deletedMarkers, skippedOtherCount);
        }
    }
}
