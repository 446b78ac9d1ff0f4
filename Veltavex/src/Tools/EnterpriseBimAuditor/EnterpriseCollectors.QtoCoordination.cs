/*
 * Gathers Revit model data into lists of string-keyed dictionaries and hands each list to a rule
 * class that builds the audit result for curtain walls, quantity takeoff, room parameters, spatial
 * readiness and materials. Each audit method reads elements with a FilteredElementCollector or
 * EnterpriseModelReader, converts feet to millimetres or square metres where the rules need it,
 * and fills empty values with fixed fallbacks before calling the rule method.
 * AuditMasterBimCoordination runs several of these audits, plus services from other tools, and
 * merges their results into one synthesized report with a markdown summary. The private connector
 * helpers walk MEP connections to decide whether an element links to an element classified as
 * "Vent". No state is shared between calls apart from the Document passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static partial class EnterpriseCollectors
    {
        /// <summary>
        /// Runs three separate passes for walls, panels and mullions. Each pass has its own try, so
        /// a failing collector leaves only that list partial or empty. The inner try drops just the
        /// element that throws.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> AuditCurtainWalls(Document doc)
        {
            var walls = new List<System.Collections.Generic.Dictionary<string, object>>();
            var panels = new List<System.Collections.Generic.Dictionary<string, object>>();
            var mullions = new List<System.Collections.Generic.Dictionary<string, object>>();
            try
            {
                using (var wallCollector = new FilteredElementCollector(doc))
                {
                    foreach (var element in wallCollector.OfClass(typeof(Wall)).WhereElementIsNotElementType())
                    {
                        var wall = element as Wall;
                        try
                        {
                            // Revit gives a CurtainGrid only for curtain walls, so a null grid
                            // skips basic and stacked walls.
                            var grid = wall.CurtainGrid;
                            if (grid == null) continue;
                            walls.Add(new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["wall_id"] = Ids.Val(wall.Id, -1),
                                ["name"] = string.IsNullOrEmpty(wall.Name) ? "Curtain Wall" : wall.Name,
                                ["panel_count"] = grid.GetPanelIds()?.Count ?? 0,
                                ["is_pinned"] = wall.Pinned
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            try
            {
                using (var panelCollector = new FilteredElementCollector(doc))
                {
                    foreach (var element in panelCollector.OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsNotElementType())
                    {
                        try
                        {
                            // Uses the first of the two lookups that yields a value, and 0 when
                            // neither does. Height follows the same rule.
                            double width = LegacyParameterNumber(element, BuiltInParameter.WINDOW_WIDTH) ?? LegacyParameterNumber(element, BuiltInParameter.CURTAIN_WALL_PANELS_WIDTH) ?? 0;
                            double height = LegacyParameterNumber(element, BuiltInParameter.WINDOW_HEIGHT) ?? LegacyParameterNumber(element, BuiltInParameter.CURTAIN_WALL_PANELS_HEIGHT) ?? 0;
                            // The computed host area wins when present. Otherwise the area is
                            // width times height, but only when both are positive. For example, 4
                            // ft by 10 ft gives 40 sqft, while a missing width gives 0.
                            double area = LegacyParameterNumber(element, BuiltInParameter.HOST_AREA_COMPUTED) ?? (width > 0 && height > 0 ? width * height : 0);
                            panels.Add(new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["panel_id"] = Ids.Val(element.Id, -1),
                                ["name"] = string.IsNullOrEmpty(element.Name) ? "Curtain Panel" : element.Name,
                                ["width_ft"] = width,
                                ["height_ft"] = height,
                                ["area_sqft"] = area
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            try
            {
                using (var mullionCollector = new FilteredElementCollector(doc))
                {
                    foreach (var element in mullionCollector.OfCategory(BuiltInCategory.OST_CurtainWallMullions).WhereElementIsNotElementType())
                    {
                        try
                        {
                            mullions.Add(new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["mullion_id"] = Ids.Val(element.Id, -1),
                                ["name"] = string.IsNullOrEmpty(element.Name) ? "Mullion" : element.Name,
                                ["length_ft"] = LegacyParameterNumber(element, BuiltInParameter.CURVE_ELEM_LENGTH) ?? 0.0
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // The three lists and a fixed set of numeric arguments go to AuditCurtain, and its
            // dictionary is returned unchanged.
            return EnterpriseOpeningsCirculationRules.AuditCurtain(walls, panels, mullions, 0.492, 0.538, 0.164042, 0.0065, 0.049, 0.164);
        }

        /// <summary>
        /// Builds one row per element in the OST_Walls category. If the element read fails and
        /// Attempt yields null, the loop runs over an empty list and no rows come back.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, object>> CollectQtoWalls(Document doc)
        {
            var rows = new List<System.Collections.Generic.Dictionary<string, object>>();
            foreach (Element wall in EnterpriseModelReader.Attempt(
                () => EnterpriseModelReader.Elements(doc, new[] { "OST_Walls" })) ?? new List<Element>())
            {
                long id = Ids.Val(wall.Id, -1);
                // The length parameter is stored in feet, and 304.8 turns it into millimetres. A
                // missing length gives 0.
                double lengthMm = QtoParameter(wall, BuiltInParameter.CURVE_ELEM_LENGTH, 0.0, false) * 304.8;
                // The height falls back to 10 ft when it is missing or zero, because zeroFallsBack
                // is true. A wall with a length therefore always gets a nonzero gross estimate.
                double height = QtoParameter(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, 10.0, true);
                // Converts square feet to square metres.
                double hostArea = QtoParameter(wall, BuiltInParameter.HOST_AREA_COMPUTED, 0.0, false) * 0.09290304;
                // The length goes back to feet before multiplying. For example, 3048 mm is 10 ft,
                // and 10 ft times a height of 10 ft is 100 sqft, which is 9.290 sqm.
                double gross = lengthMm / 304.8 * height * 0.09290304;
                // When the net area is missing, it takes the gross value, so the opening area is
                // 0.
                if (hostArea <= 0 && gross > 0) hostArea = gross;
                // The gross area is raised to the net area so the opening area is never negative.
                // With a net of 12 sqm and a gross of 9.29, the gross becomes 12 and the opening
                // 0. With a net of 7, the opening is 2.29.
                if (gross < hostArea) gross = hostArea;
                string level = EnterpriseModelReader.Attempt(() => doc.GetElement(wall.LevelId)?.Name) ?? "Unassigned";
                string name = EnterpriseModelReader.Attempt(() => wall.Name) ?? "";
                rows.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["wall_id"] = id,
                    ["wall_name"] = (name.Length == 0 ? "Wall " + id : name).Trim(),
                    ["level_name"] = level.Length == 0 ? "Unassigned" : level,
                    ["gross_area_sqm"] = PyText.Round(gross, 3),
                    ["opening_area_sqm"] = PyText.Round(Math.Max(0.0, gross - hostArea), 3),
                    ["net_area_sqm"] = PyText.Round(hostArea, 3),
                    ["length_mm"] = PyText.Round(lengthMm, 1)
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns the fallback when the parameter is absent, has no value, or reading it throws. A
        /// stored zero is swapped for the fallback only when zeroFallsBack is set.
        /// </summary>
        private static double QtoParameter(Element element, BuiltInParameter parameter, double fallback, bool zeroFallsBack)
        {
            try
            {
                Parameter value = element.get_Parameter(parameter);
                if (value == null || !value.HasValue) return fallback;
                double resolved = value.AsDouble();
                return resolved == 0.0 && zeroFallsBack ? fallback : resolved;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// When a view is given, the collector is limited to curve elements visible in that view.
        /// Otherwise it covers the whole document. If collection fails, the method returns no rows.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, object>> CollectQtoCurves(
            Document doc, View view = null)
        {
            var rows = new List<System.Collections.Generic.Dictionary<string, object>>();
            List<CurveElement> curves;
            try
            {
                using (var collector = view == null
                    ? new FilteredElementCollector(doc)
                    : new FilteredElementCollector(doc, view.Id))
                {
                    curves = collector.OfClass(typeof(CurveElement)).Cast<CurveElement>().ToList();
                }
            }
            catch
            {
                curves = new List<CurveElement>();
            }
            foreach (CurveElement element in curves)
            {
                double lengthMm = 0.0;
                double[] start = null;
                double[] end = null;
                string lineStyle = EnterpriseModelReader.Attempt(() => element.LineStyle?.Name) ?? "Lines";
                try
                {
                    // If reading the geometry throws or it is null, the row is still added, with a
                    // length of 0 and null start and end points.
                    using (Curve curve = element.GeometryCurve)
                    {
                        if (curve != null)
                        {
                            lengthMm = curve.Length * 304.8;
                            XYZ startPoint = curve.GetEndPoint(0);
                            XYZ endPoint = curve.GetEndPoint(1);
                            if (startPoint != null && endPoint != null)
                            {
                                // Each coordinate is converted from feet to millimetres on its
                                // own, in X, Y, Z order.
                                start = new[] { startPoint.X * 304.8, startPoint.Y * 304.8, startPoint.Z * 304.8 };
                                end = new[] { endPoint.X * 304.8, endPoint.Y * 304.8, endPoint.Z * 304.8 };
                            }
                        }
                    }
                }
                catch { }
                rows.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["curve_id"] = Ids.Val(element.Id, -1),
                    ["line_style"] = lineStyle.Length == 0 ? "Lines" : lineStyle,
                    ["length_mm"] = PyText.Round(lengthMm, 2),
                    ["start_pt"] = start,
                    ["end_pt"] = end
                });
            }
            return rows;
        }

        /// <summary>
        /// Compares wall quantities against curves from the whole document, because no view is
        /// passed.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> AuditQtoVariance(Document doc)
        {
            return EnterpriseQtoRules.Summarize(CollectQtoWalls(doc), CollectQtoCurves(doc));
        }

        /// <summary>
        /// Prefers the built-in parameter. When that is absent, it looks the parameter up by its
        /// visible label. More than one match throws InvalidOperationException, and
        /// AuditRoomParameterSync does not catch it, so a single ambiguous room stops that whole
        /// audit. Returns a trimmed string, or an empty one when nothing is found.
        /// </summary>
        private static string RoomMaterialText(Element element, BuiltInParameter builtIn, string label)
        {
            Parameter parameter = element.get_Parameter(builtIn);
            if (parameter == null)
            {
                var exact = element.GetParameters(label);
                if (exact.Count > 1)
                    throw new InvalidOperationException("Ambiguous room parameter: " + label);
                parameter = exact.FirstOrDefault();
            }
            return (parameter?.AsString() ?? "").Trim();
        }

        /// <summary>
        /// Reads name, number, department and the four finishes for every placed room. Empty text
        /// is replaced with the room's own property or a fixed label.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> AuditRoomParameterSync(Document doc)
        {
            using (var collector = new FilteredElementCollector(doc))
            {
                var rooms = new List<System.Collections.Generic.Dictionary<string, object>>();
                foreach (Room room in collector.OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
                {
                    string name = RoomMaterialText(room, BuiltInParameter.ROOM_NAME, "Name");
                    string number = RoomMaterialText(room, BuiltInParameter.ROOM_NUMBER, "Number");
                    string department = RoomMaterialText(room, BuiltInParameter.ROOM_DEPARTMENT, "Department");
                    Level level = doc.GetElement(room.LevelId) as Level;
                    rooms.Add(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["room_id"] = Ids.Val(room.Id, -1),
                        ["room_name"] = name.Length > 0 ? name : (room.Name ?? "Unnamed"),
                        ["number"] = number.Length > 0 ? number : (room.Number ?? "?"),
                        ["department"] = department.Length > 0 ? department : "Unassigned",
                        ["level_name"] = level?.Name ?? "Unspecified Level",
                        ["area_sqft"] = room.Area,
                        ["perimeter_ft"] = room.Perimeter,
                        ["unbounded_height_ft"] = room.UnboundedHeight,
                        ["has_location"] = room.Location != null,
                        ["finishes"] = new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["Floor Finish"] = RoomMaterialText(room, BuiltInParameter.ROOM_FINISH_FLOOR, "Floor Finish"),
                            ["Wall Finish"] = RoomMaterialText(room, BuiltInParameter.ROOM_FINISH_WALL, "Wall Finish"),
                            ["Base Finish"] = RoomMaterialText(room, BuiltInParameter.ROOM_FINISH_BASE, "Base Finish"),
                            ["Ceiling Finish"] = RoomMaterialText(room, BuiltInParameter.ROOM_FINISH_CEILING, "Ceiling Finish")
                        }
                    });
                }
                // The return sits inside the using block, so the collector is disposed only after
                // the rules have run.
                return EnterpriseRoomMaterialRules.RoomSync(rooms);
            }
        }

        public static System.Collections.Generic.Dictionary<string, object> AuditSpatial3DReadiness(Document doc)
        {
            using (var collector = new FilteredElementCollector(doc))
            {
                var rooms = new List<System.Collections.Generic.Dictionary<string, object>>();
                foreach (Room room in collector.OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
                {
                    // A fresh boundary options object is created and disposed for each room.
                    using (var options = new SpatialElementBoundaryOptions())
                    {
                        var loops = room.GetBoundarySegments(options);
                        int segments = 0;
                        if (loops != null)
                        {
                            foreach (var loop in loops)
                            {
                                // Adds up the segments across all loops. Two loops of 4 and 6
                                // segments give a loop count of 2 and a segment count of 10. Each
                                // segment is disposed once counted, because only the totals are
                                // kept.
                                segments += loop.Count;
                                foreach (var segment in loop) segment.Dispose();
                            }
                        }
                        Parameter nameParam = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                        Parameter numberParam = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                        rooms.Add(new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["room_id"] = Ids.Val(room.Id, -1),
                            ["room_name"] = nameParam?.HasValue == true ? (nameParam.AsString() ?? "Room").Trim() : "Room",
                            ["room_number"] = numberParam?.HasValue == true ? (numberParam.AsString() ?? "").Trim() : "",
                            ["area_sqft"] = room.Area,
                            ["extrusion_height_ft"] = room.UnboundedHeight,
                            ["boundary_loop_count"] = loops?.Count ?? 0,
                            ["boundary_segment_count"] = segments,
                            ["has_location_point"] = room.Location is LocationPoint point && point.Point != null
                        });
                    }
                }
                return EnterpriseRoomMaterialRules.Spatial(rooms);
            }
        }

        public static System.Collections.Generic.Dictionary<string, object> AuditMaterialGovernance(Document doc)
        {
            using (var collector = new FilteredElementCollector(doc))
            {
                // Includes every material in the document. The appearance flag is true only when
                // the asset id value is positive, so an invalid id mapped to -1 gives false.
                var materials = collector.OfClass(typeof(Material))
                    .Cast<Material>()
                    .Select(mat => new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["material_id"] = Ids.Val(mat.Id, -1),
                        ["name"] = (mat.Name ?? "").Trim(),
                        ["material_class"] = (mat.MaterialClass ?? "").Trim(),
                        ["has_appearance_asset"] = Ids.Val(mat.AppearanceAssetId, -1) > 0
                    })
                    .ToList();
                return EnterpriseRoomMaterialRules.Materials(materials);
            }
        }

        /// <summary>
        /// The domain audits run in the order of the initializer below. Any exception thrown by one
        /// of them, such as an ambiguous room parameter, leaves the method without a result.
        /// Without an active view, the dimension domain reports fixed zero counts.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> AuditMasterBimCoordination(Document doc)
        {
            var domains = new System.Collections.Generic.Dictionary<string, object>
            {
                ["health_summary"] = AsDictionary(Veltavex.Tools.ModelHealthAuditor.ModelHealthService
                    .CollectAndAuditModelHealth(doc, "by_signature", null, null, 300, true, true, true)),
                ["underlay_summary"] = Veltavex.Tools.UnderlayViewPrep.UnderlayViewPrepService
                    .AuditPlanViews(doc, (IEnumerable<long>)null, false, (Action<int, int, string>)null, (Func<bool>)null, true),
                ["dimension_summary"] = doc.ActiveView != null
                    ? Veltavex.Tools.DimensionInspector.DimensionInspectorService
                        .AuditViewDimensionsAndWalls(doc, doc.ActiveView, null, null, 100.0, null, null)
                    : new System.Collections.Generic.Dictionary<string, object> { ["flagged_dimension_count"] = 0, ["flagged_wall_count"] = 0 },
                ["sheet_summary"] = AsDictionary(Veltavex.Tools.ModelHealthAuditor.ExecutiveAuditService
                    .AuditSheetsAndViewports(doc)),
                ["room_summary"] = AsDictionary(Veltavex.Tools.ModelHealthAuditor.ExecutiveAuditService
                    .AuditDocumentRoomAnalytics(doc)),
                ["wall_summary"] = AsDictionary(Veltavex.Tools.ModelHealthAuditor.ExecutiveAuditService
                    .AuditDocumentWallCoordination(doc)),
                ["naming_summary"] = AuditNaming(doc),
                ["parameter_summary"] = AuditParameterCompleteness(doc),
                ["qto_summary"] = ReadQto(doc),
                ["annotation_summary"] = AuditAnnotations(doc, doc.ActiveView),
                ["material_summary"] = AuditMaterialGovernance(doc),
                ["spatial_3d_summary"] = AuditSpatial3DReadiness(doc)
            };
            // The title falls back to "Revit Project". The markdown is built from the synthesized
            // result and then stored in that same dictionary, so it has to come after Synthesize.
            var result = EnterpriseMasterCoordinationRules.Synthesize((doc.Title ?? "Revit Project").Trim(), domains);
            result["markdown_summary"] = EnterpriseMasterCoordinationRules.Markdown(result);
            return result;
        }

        private static System.Collections.Generic.Dictionary<string, object> ReadQto(Document doc)
        {
            return AuditQtoVariance(doc);
        }

        /// <summary>
        /// Pipes and ducts give their own connector manager, while family instances give the
        /// manager of their MEP model. Any other element, or a failed read, returns null, which
        /// callers treat as connectors they cannot know. Logical connectors are filtered out.
        /// </summary>
        private static List<Connector> PhysicalConnectors(Element element)
        {
            var manager = element is MEPCurve curve
                ? EnterpriseModelReader.Attempt(() => curve.ConnectorManager)
                : (element as FamilyInstance == null ? null : EnterpriseModelReader.Attempt(() => (element as FamilyInstance).MEPModel?.ConnectorManager));
            return manager == null ? null : EnterpriseModelReader.Attempt(() =>
                manager.Connectors.Cast<Connector>().Where(c => c.ConnectorType != ConnectorType.Logical).ToList());
        }

        /// <summary>
        /// Looks first for a "System Classification" parameter or one of three built-in system
        /// parameters. If none is found, it falls back to the element's connectors, taking the pipe
        /// system type before the duct system type. The first non-null value is returned as an enum
        /// name.
        /// </summary>
        private static string SystemClassification(Document doc, Element element)
        {
            string value = EnterpriseModelReader.Text(doc, element, new[] { "System Classification" },
                new[] { "RBS_SYSTEM_CLASSIFICATION_PARAM", "RBS_DUCT_SYSTEM_TYPE_PARAM", "RBS_PIPING_SYSTEM_TYPE_PARAM" });
            if (value != null) return value;
            foreach (Connector connector in Connectors(element))
            {
                value = EnterpriseModelReader.Attempt(() => connector.PipeSystemType.ToString()) ??
                    EnterpriseModelReader.Attempt(() => connector.DuctSystemType.ToString());
                if (value != null) return value;
            }
            return null;
        }

        /// <summary>
        /// Walks the connected elements depth-first using an explicit stack. It returns true at the
        /// first element classified "Vent", including the start element. It returns false only when
        /// every reachable element was read without a failure, and null when some connectors could
        /// not be read and no vent was found.
        /// </summary>
        private static bool? VentConnected(Document doc, Element start)
        {
            var stack = new Stack<Element>();
            stack.Push(start);
            var visited = new HashSet<long>();
            bool inconclusive = false;
            while (stack.Count > 0)
            {
                Element current = stack.Pop();
                // An element can be pushed more than once before it is popped, so repeats are
                // skipped here. Ids that cannot be read map to 0 and share one visited slot.
                if (!visited.Add(Ids.Val(current.Id, 0))) continue;
                if (SystemClassification(doc, current) == "Vent") return true;
                List<Connector> connectors = PhysicalConnectors(current);
                if (connectors == null)
                {
                    inconclusive = true;
                    continue;
                }
                foreach (Connector connector in connectors)
                {
                    try
                    {
                        // AllRefs also links back to elements already walked, and the visited
                        // check below keeps them from being pushed again.
                        foreach (Connector refConnector in connector.AllRefs)
                        {
                            Element owner = refConnector.Owner;
                            if (!visited.Contains(Ids.Val(owner.Id, 0))) stack.Push(owner);
                        }
                    }
                    catch { inconclusive = true; }
                }
            }
            // A failure anywhere in the walk turns false into null, so callers cannot read a
            // partial search as "not connected".
            return inconclusive ? (bool?)null : false;
        }
    }
}
