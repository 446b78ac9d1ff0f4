/*
 * Gathers fire and wet-area audit evidence from a Revit document. It covers sanitary and vent
 * pipes, cleanroom rooms and the doors between them, wet rooms with their fixtures, wall fire
 * ratings with the ducts and dampers that cross them, and a per-room egress summary. Each
 * collector builds one dictionary per element from EnterpriseModelReader helpers. CollectWetAreas
 * starts from the output of CollectSanitary and appends room records to it. AuditFireEgress first
 * counts doors per room, then attaches those counts to room summaries that it hands to
 * EnterpriseSiteFireRules.AuditEgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static partial class EnterpriseCollectors
    {
        public static EvidenceCollection CollectSanitary(Autodesk.Revit.DB.Document doc)
        {
            return EnterpriseModelReader.Collect(doc, new[] { "OST_PipeCurves" }, delegate (Autodesk.Revit.DB.Document d, Autodesk.Revit.DB.Element e)
            {
                // A pipe with no readable classification is kept, so pipes of unknown system still
                // appear with a null classification rather than being dropped.
                var cls = SystemClassification(d, e);
                if (cls != null && cls != "Sanitary" && cls != "Vent") return null;
                var r = EnterpriseModelReader.Identity(e);
                r["record_kind"] = "pipe";
                r["system_classification"] = cls;
                r["diameter_mm"] = EnterpriseModelReader.Numeric(d, e, new[] { "Diameter" }, new[] { "RBS_PIPE_DIAMETER_PARAM" }, Autodesk.Revit.DB.UnitTypeId.Millimeters);
                r["vent_connected"] = VentConnected(d, e);
                double? slope = EnterpriseModelReader.Numeric(d, e, new[] { "Slope" }, new[] { "RBS_PIPE_SLOPE" }, null);
                // Slope is stored as a ratio and turned into a positive percentage, so a slope of
                // -0.02 becomes 2.0.
                r["slope_pct"] = slope.HasValue ? (double?)(Math.Abs(slope.Value) * 100.0) : null;
                // Connectors whose flow cannot be read are discarded, so the pipe's flow is the
                // largest readable connector value; with no readable connector it stays null.
                List<double?> flows = Connectors(e).Select(c => EnterpriseModelReader.Attempt(() => (double?)Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(c.Flow, Autodesk.Revit.DB.UnitTypeId.LitersPerSecond))).Where(n => n.HasValue).ToList();
                List<double?> drops = Connectors(e).Select(c => EnterpriseModelReader.Attempt(() => (double?)Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(c.PressureDrop, Autodesk.Revit.DB.UnitTypeId.Pascals))).Where(n => n.HasValue).ToList();
                r["flow_lps"] = flows.Count > 0 ? flows.Max() : null;
                r["pressure_drop_pa"] = drops.Count > 0 ? drops.Max() : null;
                double? length = CurveLength(e);
                // Curve length is in feet and 0.3048 converts it to metres, so 10 ft gives 3.048
                // m.
                r["length_m"] = length.HasValue ? (double?)(length.Value * 0.3048) : null;
                return r;
            }, null);
        }

        /// <summary>
        /// Sums supply airflow in m³/h over the terminals located in the room, taking each
        /// terminal's largest supply connector. For example, terminals with connectors {200} and
        /// {150, 300} give 200 + 300 = 500. The result is null when no terminal contributes, or as
        /// soon as one matching terminal has unreadable connectors or flows, because the total
        /// would otherwise be understated.
        /// </summary>
        private static double? RoomAirflow(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Architecture.Room room, List<Autodesk.Revit.DB.Element> terminals)
        {
            var values = new List<double>();
            foreach (var terminal in terminals)
            {
                // Terminals are matched by comparing room ids, with 0 standing in for a terminal
                // whose room cannot be found.
                if (Veltavex.Shared.Revit.Ids.Val(RoomOf(doc, terminal)?.Id, 0L) != Veltavex.Shared.Revit.Ids.Val(room.Id, 0L)) continue;
                var connectors = PhysicalConnectors(terminal);
                if (connectors == null) return null;
                var supply = connectors.Where(c => EnterpriseModelReader.Attempt(() => c.DuctSystemType.ToString()) == "SupplyAir").ToList();
                // Terminals without a supply connector, such as return or exhaust grilles, are
                // skipped without invalidating the total.
                if (supply.Count == 0) continue;
                var flows = supply.Select(c => EnterpriseModelReader.Attempt(() => (double?)Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(c.Flow, Autodesk.Revit.DB.UnitTypeId.CubicMetersPerHour))).ToList();
                if (flows.Any(f => !f.HasValue)) return null;
                values.Add(flows.Max(f => f.Value));
            }
            return values.Count > 0 ? (double?)values.Sum() : null;
        }

        public static EvidenceCollection CollectCleanrooms(Autodesk.Revit.DB.Document doc)
        {
            var result = new EvidenceCollection();
            try
            {
                var rooms = EnterpriseModelReader.Elements(doc, new[] { "OST_Rooms" }, null).Cast<Autodesk.Revit.DB.Architecture.Room>().ToList();
                var doors = EnterpriseModelReader.Elements(doc, new[] { "OST_Doors" }, null);
                var terminals = EnterpriseModelReader.Elements(doc, new[] { "OST_DuctTerminal" }, null);
                var phase = LastPhase(doc);
                foreach (var room in rooms)
                {
                    var iso = EnterpriseModelReader.Text(doc, room, new[] { "ISO Class", "Cleanroom Grade" }, null);
                    // A room is treated as a cleanroom when it has an ISO class or grade text, or
                    // when its "Is Cleanroom" flag is explicitly true; an unknown flag does not
                    // qualify it.
                    if (iso == null && EnterpriseModelReader.YesNo(doc, room, new[] { "Is Cleanroom" }, null) != true) continue;
                    var r = EnterpriseModelReader.Identity(room);
                    double? volume = EnterpriseModelReader.Attempt(() => (double?)Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(room.Volume, Autodesk.Revit.DB.UnitTypeId.CubicMeters));
                    double? flow = RoomAirflow(doc, room, terminals);
                    r["record_kind"] = "room";
                    r["iso_class"] = iso;
                    r["pressure_pa"] = EnterpriseModelReader.Numeric(doc, room, new[] { "Design Pressure", "Room Pressure" }, null, Autodesk.Revit.DB.UnitTypeId.Pascals);
                    r["volume_m3"] = volume;
                    r["supply_flow_m3h"] = flow;
                    // Air changes per hour is supply flow divided by volume, for example 500 m³/h
                    // over 50 m³ gives 10. A null or non-positive volume makes the comparison
                    // false and yields null instead of a division by zero.
                    r["supply_ach"] = flow.HasValue && volume > 0 ? (double?)(flow / volume) : null;
                    r["required_ach"] = EnterpriseModelReader.Numeric(doc, room, new[] { "Required ACH" }, null, null);
                    r["containment_mode"] = EnterpriseModelReader.Text(doc, room, new[] { "Containment Mode" }, null);
                    r["hepa_filter_grade"] = EnterpriseModelReader.Text(doc, room, new[] { "HEPA Filter Grade" }, null);
                    r["is_airlock"] = EnterpriseModelReader.YesNo(doc, room, new[] { "Is Airlock" }, null);
                    result.Add(r);
                }

                // The index is built before any door record is added, so it holds only cleanroom
                // records. A duplicate element id would throw here and end the collection through
                // the catch with an error message.
                var records = result.ToDictionary(r => Convert.ToInt64(r["element_id"]), r => r);
                foreach (var door in doors)
                {
                    var fi = door as Autodesk.Revit.DB.FamilyInstance;
                    // A door that is not a family instance has no rooms, so both of its ids fall
                    // to 0.
                    Autodesk.Revit.DB.Architecture.Room fromRoom = fi == null ? null : EnterpriseModelReader.Attempt(() => fi.get_FromRoom(phase));
                    Autodesk.Revit.DB.Architecture.Room toRoom = fi == null ? null : EnterpriseModelReader.Attempt(() => fi.get_ToRoom(phase));
                    long fromId = Veltavex.Shared.Revit.Ids.Val(fromRoom?.Id, 0L);
                    long toId = Veltavex.Shared.Revit.Ids.Val(toRoom?.Id, 0L);
                    // Only doors touching at least one collected cleanroom become transfer
                    // records.
                    if (!records.ContainsKey(fromId) && !records.ContainsKey(toId)) continue;
                    // The pressure of a cleanroom side comes from its record. The other side is
                    // read straight from that room's parameters, so a transfer into an ordinary
                    // corridor can still get a pressure difference.
                    double? p1 = records.TryGetValue(fromId, out var r1) ? EnterpriseEvidence.OptionalFloat(r1["pressure_pa"]) : fromRoom == null ? null : EnterpriseModelReader.Numeric(doc, fromRoom, new[] { "Design Pressure", "Room Pressure" }, null, Autodesk.Revit.DB.UnitTypeId.Pascals);
                    double? p2 = records.TryGetValue(toId, out var r2) ? EnterpriseEvidence.OptionalFloat(r2["pressure_pa"]) : toRoom == null ? null : EnterpriseModelReader.Numeric(doc, toRoom, new[] { "Design Pressure", "Room Pressure" }, null, Autodesk.Revit.DB.UnitTypeId.Pascals);
                    var r = EnterpriseModelReader.Identity(door);
                    r["record_kind"] = "transfer";
                    r["from_room_id"] = fromId;
                    r["to_room_id"] = toId;
                    // The difference is absolute, so the record does not say which side is at
                    // higher pressure.
                    r["delta_p_pa"] = p1.HasValue && p2.HasValue ? (double?)Math.Abs(p1.Value - p2.Value) : null;
                    r["has_interlock"] = EnterpriseModelReader.YesNo(doc, door, new[] { "Has Interlock", "Door Interlock" }, null);
                    result.Add(r);
                }
            }
            catch (Exception ex) { result.Errors.Add("Cleanroom collection: " + ex.Message); }
            return result;
        }

        public static EvidenceCollection CollectWetAreas(Autodesk.Revit.DB.Document doc)
        {
            // The sanitary pipe records form the start of the result, so a failure in the room
            // loop below still leaves the pipe records, plus any wet rooms already added,
            // alongside the error message.
            var result = CollectSanitary(doc);
            try
            {
                var fixtures = EnterpriseModelReader.Elements(doc, new[] { "OST_PlumbingFixtures" }, null);
                foreach (var room in EnterpriseModelReader.Elements(doc, new[] { "OST_Rooms" }, null))
                {
                    var isWetArea = EnterpriseModelReader.YesNo(doc, room, new[] { "Is Wet Area" }, null);
                    // Rooms flagged true or left unflagged are both recorded, and only an explicit
                    // false excludes a room.
                    if (isWetArea != false)
                    {
                        var drains = fixtures.Where(f => Veltavex.Shared.Revit.Ids.Val(RoomOf(doc, f)?.Id, 0L) == Veltavex.Shared.Revit.Ids.Val(room.Id, 0L)).ToList();
                        var floorDrains = drains.Select(f => EnterpriseModelReader.YesNo(doc, f, new[] { "Is Floor Drain" }, null)).ToList();
                        var vented = drains.Select(f => VentConnected(doc, f)).ToList();
                        var r = EnterpriseModelReader.Identity(room);
                        r["record_kind"] = "wet_room";
                        r["is_wet_area"] = isWetArea;
                        // If any fixture's floor-drain flag is unknown, the count becomes null
                        // rather than a possible undercount.
                        r["floor_drain_count"] = floorDrains.Any(d => !d.HasValue) ? (int?)null : floorDrains.Count(d => d == true);
                        r["fixture_count"] = drains.Count;
                        // This follows the same rule as the drain count: one fixture with unknown
                        // vent status makes the unvented count null.
                        r["unvented_fixture_count"] = vented.Any(v => !v.HasValue) ? (int?)null : vented.Count(v => v == false);
                        r["threshold_drop_mm"] = EnterpriseModelReader.Numeric(doc, room, new[] { "Threshold Drop" }, null, Autodesk.Revit.DB.UnitTypeId.Millimeters);
                        r["has_waterproofing"] = EnterpriseModelReader.YesNo(doc, room, new[] { "Has Waterproofing" }, null);
                        result.Add(r);
                    }
                }
            }
            catch (Exception ex) { result.Errors.Add("Wet area collection: " + ex.Message); }
            return result;
        }

        /// <summary>
        /// Tags every record with the evidence schema name, evaluates the records against the given
        /// domain together with the collection's error state, and returns the catalog projection of
        /// that evaluation.
        /// </summary>
        private static Dictionary<string, object> SiteFireReport(EvidenceCollection records, string domain, bool nested = false)
        {
            foreach (var r in records) r["_evidence_schema"] = "revit_model_evidence_v1";
            return EnterpriseEvidence.CatalogProjection(EnterpriseEvidence.Evaluate(records, domain, records.Error), nested);
        }

        public static Dictionary<string, object> AuditFireEgress(Autodesk.Revit.DB.Document doc)
        {
            // Maps a room id to the number of doors that open into it on the last phase. It is
            // filled by the first pass and read by the second, so the passes must run in this
            // order.
            var roomDoors = new Dictionary<long, int>();
            var rooms = new List<Dictionary<string, object>>();
            try
            {
                var phase = LastPhase(doc);
                using (var col = new Autodesk.Revit.DB.FilteredElementCollector(doc))
                {
                    foreach (var fi in col.OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors).WhereElementIsNotElementType())
                    {
                        try
                        {
                            // A set is used so that a door reporting the same room on both sides
                            // counts once for that room.
                            var owners = new HashSet<long>();
                            // Without a phase no rooms are resolved, so no door is counted and
                            // every room later gets a null door count.
                            if (phase != null && fi is Autodesk.Revit.DB.FamilyInstance door)
                            {
                                try { var r = door.get_FromRoom(phase); if (r != null) owners.Add(Veltavex.Shared.Revit.Ids.Val(r.Id, -1L)); } catch { }
                                try { var r = door.get_ToRoom(phase); if (r != null) owners.Add(Veltavex.Shared.Revit.Ids.Val(r.Id, -1L)); } catch { }
                            }
                            foreach (var rid in owners)
                            {
                                // Ids that could not be read come back as -1 and are not counted.
                                if (rid > 0) roomDoors[rid] = (roomDoors.TryGetValue(rid, out int c) ? c : 0) + 1;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                using (var col = new Autodesk.Revit.DB.FilteredElementCollector(doc))
                {
                    foreach (var el in col.OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                    {
                        try
                        {
                            if (!(el is Autodesk.Revit.DB.Architecture.Room room)) continue;
                            // Rooms with an area of about zero are skipped.
                            if (room.Area <= 0.01) continue;
                            long id = Veltavex.Shared.Revit.Ids.Val(room.Id, -1L);
                            string name = "";
                            using (var p = room.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_NAME))
                                if (p != null && p.HasValue) name = p.AsString() ?? "";
                            double diag = 0.0;
                            try
                            {
                                using (var bb = room.get_BoundingBox(null))
                                {
                                    if (bb != null)
                                    {
                                        double dx = bb.Max.X - bb.Min.X;
                                        double dy = bb.Max.Y - bb.Min.Y;
                                        // This is the plan diagonal of the bounding box in feet,
                                        // using X and Y only, so a 30 by 40 ft box gives 50. It
                                        // stays 0 when the box cannot be read.
                                        diag = Math.Sqrt(dx * dx + dy * dy);
                                    }
                                }
                            }
                            catch { }
                            rooms.Add(new Dictionary<string, object>
                            {
                                { "room_id", id },
                                { "name", name.Length > 0 ? name : "Room" },
                                { "number", room.Number ?? "" },
                                { "area_sqft", room.Area },
                                { "perimeter_ft", room.Perimeter },
                                { "bbox_diagonal_ft", diag },
                                { "exit_door_count", roomDoors.TryGetValue(id, out int c) ? (int?)c : null },
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // The room summaries, with areas and lengths in feet, are passed together with
            // thresholds fixed here.
            return EnterpriseSiteFireRules.AuditEgress(rooms, 100.0, 50L, 75.0, 3.937);
        }

        public static EvidenceCollection CollectFireCompartments(Autodesk.Revit.DB.Document doc)
        {
            return EnterpriseModelReader.Collect(doc, new[] { "OST_Walls" }, delegate (Autodesk.Revit.DB.Document d, Autodesk.Revit.DB.Element wall)
            {
                var wr = GeometryFireMinutes(d, wall);
                // Walls with a known rating of zero or less are skipped. Walls with an unreadable
                // rating are kept with a null rating.
                if (wr.HasValue && wr <= 0) return null;
                var r = EnterpriseModelReader.Identity(wall);
                r["fire_rating_min"] = wr;
                // Count undampered penetrations
                r["undampered_penetration_count"] = null;
                // Both counts stay null unless every duct penetration and its damper query can be
                // evaluated.
                r["underrated_damper_count"] = null;
                var intersections = GeometrySolidIntersections(d, wall, new[] { "OST_DuctCurves" });
                if (intersections != null)
                {
                    var undamperedCounts = new List<int>();
                    int underratedCount = 0;
                    bool canComputeUnderrated = true;
                    foreach (var duct in intersections)
                    {
                        // Each time, this queries the dampers that intersect the wall, then
                        // matches them to the current duct by bounding-box overlap. A failed query
                        // stops the loop and leaves both counts null.
                        var dampers = GeometrySolidIntersections(d, wall, new[] { "OST_DuctAccessory" });
                        if (dampers == null) { canComputeUnderrated = false; break; }
                        var ductBox = GeometryBox(duct);
                        int dampersInDuct = 0;
                        foreach (var dmp in dampers)
                        {
                            var dampBox = GeometryBox(dmp);
                            if (ductBox.HasValue && dampBox.HasValue && SiteBoxesIntersect(ductBox.Value, dampBox.Value))
                            {
                                // Only accessories explicitly flagged as fire dampers count. An
                                // unknown flag is treated as not a fire damper.
                                bool isFireDamper = EnterpriseModelReader.YesNo(d, dmp, new[] { "Is Fire Damper" }, null) == true;
                                if (isFireDamper)
                                {
                                    dampersInDuct++;
                                    var dmpRating = GeometryFireMinutes(d, dmp);
                                    if (!dmpRating.HasValue)
                                    {
                                        // A damper with no readable rating marks the record as
                                        // missing that field and is not counted as underrated.
                                        r["_missing_fields"] = new[] { "damper_fire_rating_min" };
                                    }
                                    else if (wr.HasValue && dmpRating < wr.Value * 0.75)
                                    {
                                        underratedCount++;
                                    }
                                }
                            }
                        }
                        // A duct whose box could not be read matches no damper, so it is counted
                        // as undampered.
                        undamperedCounts.Add(dampersInDuct);
                    }
                    if (canComputeUnderrated)
                    {
                        // The undampered count is the number of ducts with no fire damper
                        // overlapping them. With no intersecting ducts, both counts are 0.
                        r["undampered_penetration_count"] = undamperedCounts.Count(c => c == 0);
                        r["underrated_damper_count"] = underratedCount;
                    }
                }
                return r;
            }, null);
        }

        /// <summary>
        /// Tests overlap of two axis-aligned boxes given as (min, max) corners, on all three axes.
        /// Touching faces count as intersecting; for example, X ranges 0–2 and 2–5 overlap because
        /// 2 &gt;= 2.
        /// </summary>
        private static bool SiteBoxesIntersect(System.ValueTuple<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> a, System.ValueTuple<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> b)
        {
            return a.Item2.X >= b.Item1.X && b.Item2.X >= a.Item1.X &&
                   a.Item2.Y >= b.Item1.Y && b.Item2.Y >= a.Item1.Y &&
                   a.Item2.Z >= b.Item1.Z && b.Item2.Z >= a.Item1.Z;
        }

        /// <summary>
        /// Turns a (min, max) box into a two-row array, with the minimum corner's X, Y and Z first
        /// and the maximum corner second.
        /// </summary>
        private static double[][] SiteBoxArray(System.ValueTuple<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> b)
        {
            return new[] {
                new double[] { b.Item1.X, b.Item1.Y, b.Item1.Z },
                new double[] { b.Item2.X, b.Item2.Y, b.Item2.Z }
            };
        }
    }
}
