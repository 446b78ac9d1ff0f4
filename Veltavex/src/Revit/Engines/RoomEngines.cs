/*
 * Runs room-based Revit tools: quantity take-off, finish-code assignment, 3D finish elements,
 * DirectShape room masses, 3D room labels and parameter sync between similar rooms. Each public
 * Run method follows the same steps. It parses a ToolActionPayload from the argument string,
 * collects all room instances and narrows them by scope, level or selection. It reads areas and
 * volumes from built-in parameters in internal feet units and converts them to metres. When the
 * payload asks for writing, it opens one Transaction before the room loop and commits it after the
 * loop. It returns a ToolExecutionReport of per-room rows and pass/warn/fail counts. The private
 * helpers share boundary measuring, parameter read/write fallbacks and the skipping of grouped
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Veltavex.Core;
using Veltavex.Revit.Engines;

namespace Veltavex.Revit.Engines
{
    /// <summary>
    /// Stateless static class; the only shared data are the conversion constants and the Turkish
    /// culture, so the Run methods can be called in any order and hold nothing between calls.
    /// </summary>
    public static class RoomEngines
    {
        /// <summary>
        /// Revit reports area in square feet, and 0.3048² gives this factor, so 100 sq ft becomes
        /// 9.29 m².
        /// </summary>
        private const double SqFtToSqM = 0.09290304;
        /// <summary>
        /// Cubic feet to cubic metres (0.3048³); ROOM_VOLUME values are multiplied by it, so 1000
        /// cu ft becomes about 28.32 m³.
        /// </summary>
        private const double CuFtToCuM = 0.0283168466;
        private const double FeetToMeters = 0.3048;
        /// <summary>
        /// A foot is 304.8 mm, so payload heights in millimetres become internal feet; 3000 mm
        /// gives about 9.843 ft.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;
        /// <summary>
        /// Used for uppercasing room names so Turkish letters map correctly: "lobi".ToUpper(tr-TR)
        /// gives "LOBİ", which matches the dotted keywords in ClassifyRoomFinishes, while an
        /// invariant uppercase would give "LOBI".
        /// </summary>
        private static readonly System.Globalization.CultureInfo TrCulture = new System.Globalization.CultureInfo("tr-TR");

        /// <summary>
        /// Mahalden Malzeme Cetveli — Gelişmiş yerleşik mahal alanı/hacim/duvar çevresi
        /// ve saha imalat sınıflaması toplayarak nesne bazlı detay tablosu üretir.
        /// </summary>
        public static ToolExecutionReport RunRoomMaterialCollector(Document doc, StudioToolCard tool, string argument = null)
        {
            var payload = ToolActionPayload.Parse(argument);
            string scope = payload.GetString("scope", "all");
            // Fallback wall height in millimetres, used only for rooms with no usable volume; it
            // is converted to metres and given a lower bound further down.
            double wallHeightMm = payload.GetDouble("default_height_mm", 3000);
            string targetParam = payload.GetString("target_param", "Comments");
            var levels = payload.GetList("levels");
            bool includeMaterials = payload.GetBool("include_materials", true);
            bool includeVolume = payload.GetBool("include_volume", true);
            // Write mode turns on either through the boolean flag or when the sub-action itself is
            // "write_comments" (any case); without it the method only measures and reports.
            bool writeComments = payload.GetBool("write_comments", false)
                || string.Equals(payload.subAction, "write_comments", StringComparison.OrdinalIgnoreCase);

            var rows = new List<ToolResultRow>();
            // Includes unplaced and unbounded rooms, which Revit reports with zero area; the loop
            // turns those into FAIL rows rather than filtering them out here.
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            // With scope "selected" but no matching selected ids, FilterRoomsByScope falls back to
            // the level rule and then to every room, so a stale selection never yields an empty
            // run.
            var targetRooms = FilterRoomsByScope(doc, rooms, scope, levels, payload.selectedIds);

            int pass = 0; int warn = 0; int fail = 0;
            int writtenCount = 0;
            double sumArea = 0; double sumVolume = 0; double sumNetWall = 0;
            
            // Metres with a floor of 2.0: 1500 mm gives 1.5, which becomes 2.0, and 3000 mm gives
            // 3.0.
            double defaultH = Math.Max(2.0, wallHeightMm / 1000.0);
            // Finish location measures boundaries on the finish faces of bounding walls, so
            // perimeter and wall surfaces are interior dimensions; one options object is reused
            // for every room.
            var boundaryOpts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

            // Stays null in read-only runs, which makes the commit, rollback and dispose steps
            // below no-ops.
            Transaction txWrite = null;
            try
            {
                if (writeComments)
                {
                    txWrite = new Transaction(doc, "Veltavex - Room Material Collector Write");
                    txWrite.Start();
                }

                foreach (var r in targetRooms)
                {
                    long id = GetIdValue(r.Id);
                    string number = GetRoomNumber(r);
                    string name = GetRoomName(r);
                    string level = GetRoomLevelName(doc, r);

                    // Example: 215.28 sq ft × 0.09290304 ≈ 20.00 m².
                    double areaM2 = GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
                    double volM3 = GetParamDouble(r, BuiltInParameter.ROOM_VOLUME) * CuFtToCuM;

                    // The 0.01 m² threshold catches unplaced rooms and rooms without closed
                    // boundaries; they get a FAIL row, are kept out of every total and get no
                    // parameter write.
                    if (areaM2 <= 0.01)
                    {
                        fail++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = id,
                            code = string.IsNullOrWhiteSpace(number) ? "MTR-UNPLACED" : number,
                            name = FormatRoomTitle(number, name),
                            category = level,
                            metric = "0.00 m² | 0.00 m³",
                            status = "FAIL",
                            detail = "Yerleşmemiş veya kapalı sınırları olmayan mahal; metraj hesabına dahil edilmedi."
                        });
                        continue;
                    }

                    // With materials off the labels become "-" and hasFinish below is forced true,
                    // so every placed room then counts as PASS.
                    string floorLbl = includeMaterials ? GetParamText(r, BuiltInParameter.ROOM_FINISH_FLOOR) : "-";
                    string wallLbl = includeMaterials ? GetParamText(r, BuiltInParameter.ROOM_FINISH_WALL) : "-";
                    string ceilLbl = includeMaterials ? GetParamText(r, BuiltInParameter.ROOM_FINISH_CEILING) : "-";
                    
                    // Average clear height from volume ÷ area, clamped to 2.2–8.0 m: 60 m³ over 20
                    // m² gives 3.0, 200 m³ over 20 m² gives 10, which becomes 8.0, and a room
                    // without volume uses defaultH.
                    double effH = (volM3 > 0.01) ? Math.Max(2.2, Math.Min(8.0, volM3 / areaM2)) : defaultH;
                    // Revit volume is preferred; without it the volume is area × effH (20 m² × 3.0
                    // = 60 m³); with include_volume off it is 0, so the volume total stays 0.
                    double computedVol = includeVolume ? (volM3 > 0.01 ? volM3 : (areaM2 * effH)) : 0.0;

                    // Perimeter comes from the room's finish boundary segments, opening area from
                    // the inserts of the bounding walls, and wallCount is the number of distinct
                    // bounding elements.
                    var boundaryMetrics = ComputeExactRoomBoundaryMetrics(doc, r, boundaryOpts, areaM2);
                    double perimM = boundaryMetrics.perimeterM;
                    double openingsM2 = boundaryMetrics.openingsM2;
                    int wallCount = boundaryMetrics.wallCount;
                    
                    double rawWallM2 = perimM * effH;
                    // Openings may take away at most 65 % of the gross area, and the result never
                    // drops below 0.5 m². For 18 m perimeter × 3.0 m = 54 m² with 5.4 m² of
                    // openings the net is 48.6 m². With 40 m² of openings the deduction is capped
                    // at 35.1, giving 18.9 m².
                    double netWallM2 = Math.Max(0.5, rawWallM2 - Math.Min(rawWallM2 * 0.65, openingsM2));

                    // Aggregate totals
                    sumArea += areaM2; sumVolume += computedVol; sumNetWall += netWallM2;

                    // A room counts as fully finished only when the floor, wall and ceiling finish
                    // parameters are all non-blank; any blank one makes the row WARN.
                    bool hasFinish = !includeMaterials || (!string.IsNullOrWhiteSpace(floorLbl) && !string.IsNullOrWhiteSpace(wallLbl) && !string.IsNullOrWhiteSpace(ceilLbl));

                    bool wroteComment = false;
                    if (writeComments && txWrite != null)
                    {
                        // Floor and ceiling both take the room area while the wall takes the net
                        // wall surface, so the written text carries the same quantities as the
                        // report row.
                        string boundaryBlock = $"Z:{FallbackDash(floorLbl)} ({areaM2:F2}m²) | D:{FallbackDash(wallLbl)} ({netWallM2:F2}m²) | T:{FallbackDash(ceilLbl)} ({areaM2:F2}m²)";
                        // Tries a parameter of that name first, then the built-in mapping (for
                        // example "Comments"); grouped rooms or read-only parameters return false
                        // and the room is simply not counted as written.
                        wroteComment = TryWriteRoomParameter(r, targetParam, boundaryBlock);
                        if (wroteComment) writtenCount++;
                    }

                    // PASS or WARN depends only on the finish parameters, never on whether the
                    // comment write succeeded.
                    if (hasFinish) pass++; else warn++;
                    // Wording depends on the data: an opening deduction note when openings exist,
                    // a bounding-element count when walls were found, otherwise a note that the
                    // perimeter is an equivalent one taken from the parameter or the area.
                    string wallSpcTxt = openingsM2 > 0.01 ? $" (Boşluk düşümü: -{openingsM2:F2} m², {wallCount} duvar)" : (wallCount > 0 ? $" ({wallCount} sınır duvarı)" : " (Eşdeğer çevre)");
                    string wroteTag = wroteComment ? " • [" + targetParam + " yazıldı]" : string.Empty;

                    rows.Add(new ToolResultRow
                    {
                        elementId = id,
                        code = string.IsNullOrWhiteSpace(number) ? $"RM-{id}" : number,
                        name = FormatRoomTitle(number, name),
                        category = level,
                        metric = $"{areaM2:F2} m²{(includeVolume ? $" | {computedVol:F2} m³" : "")} | Çevre:{perimM:F2} m",
                        status = hasFinish ? "PASS" : "WARN",
                        detail = $"Döşeme: {FallbackDash(floorLbl)} ({areaM2:F2} m²) • Duvar: {FallbackDash(wallLbl)} ({netWallM2:F2} m²){wallSpcTxt} • Tavan: {FallbackDash(ceilLbl)} ({areaM2:F2} m²){wroteTag}"
                    });
                }

                // Commits only a transaction that actually started; in read-only runs txWrite is
                // null and nothing happens.
                if (txWrite != null && txWrite.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) txWrite.Commit();
            }
            catch (Exception ex)
            {
                // Rolling back undoes every comment written in this run, including those for rooms
                // processed before the failure, while the rows already added stay in the report;
                // the extra WARN row records that.
                if (txWrite != null && txWrite.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) txWrite.RollBack();
                warn++;
                rows.Add(new ToolResultRow
                {
                    code = "MTR-TX",
                    name = "Metraj Parametre Yazımı",
                    category = "Room Material Collector",
                    metric = "Salt-Okunur",
                    status = "WARN",
                    detail = $"Parametre yazımı tamamlanamadı ({ex.Message}); metraj hesapları raporlandı."
                });
            }
            finally
            {
                // Runs on every path, so a transaction left unstarted or already finished is still
                // released.
                txWrite?.Dispose();
            }

            // Appended only in write mode; the count covers successful writes, even if the
            // transaction was later rolled back.
            string writeSummary = writeComments ? $" • {writtenCount} mahale '{targetParam}' özeti yazıldı" : string.Empty;

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = pass,
                warnCount = warn,
                failCount = fail,
                summary = $"{targetRooms.Count} mahal tarandı ({pass} tam kaplamalı, {warn} eksik kaplamalı, {fail} yerleşmemiş) • Net Alan: {sumArea:N2} m² • Hacim: {sumVolume:N2} m³ • Net Duvar Yüzeyi: {sumNetWall:N2} m²{writeSummary}.",
                rows = rows
            };
        }

        /// <summary>
        /// Mahal kaplamaları — Akıllı program türüne göre kaplama kodu atar/günceller.
        /// </summary>
        public static ToolExecutionReport RunChangeFinishes(Document doc, StudioToolCard tool, string argument = null)
        {
            // All finish codes and flags come from the payload; blank codes mean the code derived
            // from the room name is used instead.
            var payload = ToolActionPayload.Parse(argument);
            // "Tüm Katlar" (and "All") are treated by FilterRoomsByLevelAndSelection as no level
            // filter.
            string filter = payload.GetString("level_filter", "Tüm Katlar");
            string floor = payload.GetString("floor_code", "");
            string wall = payload.GetString("wall_code", "");
            string ceil = payload.GetString("ceiling_code", "");
            bool applyFloors = payload.GetBool("apply_floors", true);
            bool applyWalls = payload.GetBool("apply_walls", true);
            bool applyCeilings = payload.GetBool("apply_ceilings", true);
            // When true, only finish parameters that are currently blank are filled; existing
            // codes are left as they are.
            bool onlyUnassigned = payload.GetBool("only_unassigned", true);
            bool syncBoundaryWalls = payload.GetBool("sync_bounding_elements", true);
            // Only the "audit" and "preview" sub-actions are read-only; any other sub-action,
            // including none, opens a transaction and writes.
            bool isPreview = string.Equals(payload.subAction, "audit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(payload.subAction, "preview", StringComparison.OrdinalIgnoreCase);

            var rows = new List<ToolResultRow>();
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            var targetRooms = FilterRoomsByLevelAndSelection(doc, rooms, filter, payload.selectedIds);

            int passCount = 0;
            int warnCount = 0;
            int failCount = 0;
            int updatedCount = 0;
            int syncedWallCount = 0;

            var boundaryOpts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

            Transaction tx = null;
            try
            {
                // The transaction exists only in write mode, and each later write is guarded by
                // isPreview so preview never touches the document.
                if (!isPreview)
                {
                    tx = new Transaction(doc, "Veltavex - Change Room Finishes");
                    tx.Start();
                }

                foreach (var r in targetRooms)
                {
                    long id = GetIdValue(r.Id);
                    string number = GetRoomNumber(r);
                    string name = GetRoomName(r);
                    // Holds the value of GetRoomLevelName; it is shown in the category column next
                    // to the name-based classification.
                    string program = GetRoomLevelName(doc, r);

                    double areaM2 = GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
                    // Rooms of zero or near-zero area get no finish codes and no boundary-wall
                    // sync.
                    if (areaM2 <= 0.01)
                    {
                        failCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = id,
                            code = "FIN-UNPLACED",
                            name = FormatRoomTitle(number, name),
                            category = program,
                            metric = "0.00 m²",
                            status = "FAIL",
                            detail = "Yerleşmemiş mahal; kaplama kodu ataması yapılmadı."
                        });
                        continue;
                    }

                    // Keyword classification of the room name, for example "Banyo 2" → wet-area
                    // set, "Depo" → technical set; it supplies the defaults used when the payload
                    // code is blank.
                    var (autoProg, dFinish, wFinish, cFinish) = ClassifyRoomFinishes(name);

                    // An explicit payload code always wins over the classified default, for each
                    // of the three finishes on its own.
                    string finalFloor = !string.IsNullOrWhiteSpace(floor) ? floor : dFinish;
                    string finalWall = !string.IsNullOrWhiteSpace(wall) ? wall : wFinish;
                    string finalCeil = !string.IsNullOrWhiteSpace(ceil) ? ceil : cFinish;

                    string curFloor = GetParamText(r, BuiltInParameter.ROOM_FINISH_FLOOR);
                    string curWall = GetParamText(r, BuiltInParameter.ROOM_FINISH_WALL);
                    string curCeil = GetParamText(r, BuiltInParameter.ROOM_FINISH_CEILING);

                    var changes = new List<string>();
                    if (applyFloors)
                    {
                        // Gate for the floor: with onlyUnassigned on, a room whose floor finish
                        // already reads "Parke" is skipped even if it differs from the target
                        // code.
                        bool hasFloor = Convert.ToBoolean(!onlyUnassigned || string.IsNullOrWhiteSpace(curFloor));
                        if (hasFloor)
                        {
                            // Ordinal comparison, so a value that differs only in letter case
                            // still counts as a change and is rewritten.
                            if (!string.Equals(curFloor, finalFloor, StringComparison.Ordinal))
                            {
                                // In preview the change is only recorded. In write mode it counts
                                // only when TrySetParamText succeeds, so grouped rooms or
                                // read-only parameters leave no change entry. Updating curFloor
                                // makes the row metric and the wall-sync text show the new value.
                                if (isPreview || TrySetParamText(r, BuiltInParameter.ROOM_FINISH_FLOOR, finalFloor))
                                {
                                    curFloor = finalFloor;
                                    changes.Add($"Döşeme -> {finalFloor}");
                                }
                            }
                        }
                    }

                    if (applyWalls)
                    {
                        bool hasWall = Convert.ToBoolean(!onlyUnassigned || string.IsNullOrWhiteSpace(curWall));
                        if (hasWall)
                        {
                            if (!string.Equals(curWall, finalWall, StringComparison.Ordinal))
                            {
                                if (isPreview || TrySetParamText(r, BuiltInParameter.ROOM_FINISH_WALL, finalWall))
                                {
                                    curWall = finalWall;
                                    changes.Add($"Duvar -> {finalWall}");
                                }
                            }
                        }
                    }

                    if (applyCeilings)
                    {
                        bool hasCeil = Convert.ToBoolean(!onlyUnassigned || string.IsNullOrWhiteSpace(curCeil));
                        if (hasCeil)
                        {
                            if (!string.Equals(curCeil, finalCeil, StringComparison.Ordinal))
                            {
                                if (isPreview || TrySetParamText(r, BuiltInParameter.ROOM_FINISH_CEILING, finalCeil))
                                {
                                    curCeil = finalCeil;
                                    changes.Add($"Tavan -> {finalCeil}");
                                }
                            }
                        }
                    }

                    // A room counts as updated when at least one of the three finishes changed (or
                    // would change in preview).
                    if (changes.Count > 0) updatedCount++;

                    // Revit Transaction içi 1:1 RoomToWall Text Sync
                    int localSync = 0;
                    // Runs only inside the write transaction; preview never touches bounding
                    // walls.
                    if (syncBoundaryWalls && !isPreview)
                    {
                        if (r is SpatialElement sRoom)
                        {
                            try
                            {
                                var boundaryLoops = sRoom.GetBoundarySegments(boundaryOpts);
                                var syncedWallIds = new HashSet<long>();
                                string cellTag = string.IsNullOrWhiteSpace(number) ? $"RM-{id}" : number;

                                // Built from the values after the changes above, so walls get the
                                // codes the room ended up with, prefixed by the room number or an
                                // RM- id tag.
                                string syncPayloadText = $"[{cellTag}] Z:{FallbackDash(curFloor)} | D:{FallbackDash(curWall)} | T:{FallbackDash(curCeil)}";

                                if (boundaryLoops != null)
                                {
                                    foreach (IList<BoundarySegment> loop in boundaryLoops)
                                    {
                                        if (loop == null) continue;
                                        foreach (BoundarySegment bseg in loop)
                                        {
                                            // Segments without a bounding element, such as those
                                            // carrying an invalid id, have nothing to write to and
                                            // are skipped.
                                            if (bseg?.ElementId == null || bseg.ElementId == ElementId.InvalidElementId) continue;
                                            long wallIdVal = GetIdValue(bseg.ElementId);
                                            // The per-room set writes each bounding wall once even
                                            // when it bounds several segments; a wall shared by
                                            // two rooms is written again by the room processed
                                            // later, so its last text wins.
                                            if (wallIdVal <= 0L || syncedWallIds.Contains(wallIdVal)) continue;

                                            syncedWallIds.Add(wallIdVal);
                                            var wallElem = doc.GetElement(bseg.ElementId);
                                            if (wallElem != null)
                                            {
                                                // 1:1 Sync target parameter:"Comments"
                                                bool syncedOk = TryWriteRoomParameter(wallElem, "Comments", syncPayloadText);
                                                if (syncedOk)
                                                {
                                                    localSync++;
                                                    syncedWallCount++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    // Every placed room counts as PASS, whether codes changed or were kept.
                    passCount++;

                    string radioTxt = localSync > 0 ? $" • {localSync} çevre duvara işlendi" : string.Empty;

                    rows.Add(new ToolResultRow
                    {
                        elementId = id,
                        code = string.IsNullOrWhiteSpace(number) ? $"FIN-{id}" : number,
                        name = FormatRoomTitle(number, name),
                        category = $"{program} • {autoProg}",
                        metric = $"{FallbackDash(curFloor)} / {FallbackDash(curWall)} / {FallbackDash(curCeil)}",
                        status = "PASS",
                        detail = changes.Count > 0 ? $"{(isPreview ? "Önizleme (Atanacak)" : "Uygulandı")} ({string.Join(", ", changes)}) • Alan: {areaM2:F2} m²{radioTxt}" : $"Mevcut kaplama kodları korundu • Alan: {areaM2:F2} m²{radioTxt}"
                    });
                }

                // A single commit covers every room's finish changes and wall comments at once.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.Commit();
            }
            catch (Exception ex)
            {
                // An exception that escapes the loop rolls back all finish and wall writes of this
                // run; rows built before the failure remain in the report.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.RollBack();
                warnCount++;
                rows.Add(new ToolResultRow
                {
                    code = "FIN-TX",
                    name = "Kaplama Güncelleme İşlemi",
                    category = "Finish Manager",
                    metric = "Salt-Okunur",
                    status = "WARN",
                    detail = $"Kaplama Transaction işlemi tamamlanamadı ({ex.Message})."
                });
            }
            finally
            {
                tx?.Dispose();
            }

            // The wall count adds up successful writes across all rooms, so a wall written by two
            // rooms counts twice.
            string syncTextSummary = syncedWallCount > 0 ? $" • {syncedWallCount} çevre duvar Comments parametresine işlendi" : string.Empty;

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = passCount,
                warnCount = warnCount,
                failCount = failCount,
                summary = $"{targetRooms.Count} mahal denetlendi • {updatedCount} mahalde kaplama kodları {(isPreview ? "önizlendi" : "güncellendi")}{syncTextSummary}.",
                rows = rows
            };
        }

        /// <summary>
        /// 3B İnce Yapı Büyüklük Cetveli (Finish By Room Data) — 3B kaplama çıkarımı ve Floor/Wall/Ceiling (Join) Transaction üretimi.
        /// </summary>
        public static ToolExecutionReport RunFinishByRoomData(Document doc, StudioToolCard tool, string argument = null)
        {
            var payload = ToolActionPayload.Parse(argument);
            string filter = payload.GetString("level_filter", "Tüm Katlar");
            // Used twice: as the height of the created finish walls (at least 100 mm) and, when
            // above 100 mm, as the clear height for the wall quantity.
            double clearHeight = payload.GetDouble("wall_height_mm", 3000);
            double ceilHeight = payload.GetDouble("ceiling_height_mm", 2700);
            double floorOffset = payload.GetDouble("floor_offset_mm", 0);
            string paramFloor = payload.GetString("floor_param", "Floor Finish");
            string paramWall = payload.GetString("wall_param", "Wall Finish");
            string paramCeil = payload.GetString("ceiling_param", "Ceiling Finish");

            bool createFloors = payload.GetBool("create_floors", true);
            bool createWalls = payload.GetBool("create_walls", true);
            bool createCeilings = payload.GetBool("create_ceilings", true);
            bool joinWalls = payload.GetBool("join_walls", true);

            // A create_floors, create_walls or create_ceilings sub-action limits creation to that
            // one element kind and overrides the payload flags.
            if (string.Equals(payload.subAction, "create_floors", StringComparison.OrdinalIgnoreCase)) { createFloors = true; createWalls = false; createCeilings = false; }
            else if (string.Equals(payload.subAction, "create_walls", StringComparison.OrdinalIgnoreCase)) { createWalls = true; createFloors = false; createCeilings = false; }
            else if (string.Equals(payload.subAction, "create_ceilings", StringComparison.OrdinalIgnoreCase)) { createCeilings = true; createFloors = false; createWalls = false; }

            // Writing needs a sub-action starting with "create"; any other sub-action only
            // produces the take-off.
            bool isWrite = !string.IsNullOrWhiteSpace(payload.subAction) && payload.subAction.StartsWith("create", StringComparison.OrdinalIgnoreCase);

            var rows = new List<ToolResultRow>();
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            var targetRooms = FilterRoomsByLevelAndSelection(doc, rooms, filter, payload.selectedIds);

            // Element types are collected once per run and shared by all rooms; wall types keep
            // only Basic walls.
            var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).WhereElementIsElementType().Cast<FloorType>().ToList();
            var wallTypes = new FilteredElementCollector(doc).OfClass(typeof(WallType)).WhereElementIsElementType().Cast<WallType>().Where(wt => wt.Kind == WallKind.Basic).ToList();
            var ceilingTypes = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).WhereElementIsElementType().Cast<CeilingType>().ToList();

            var boundaryOpts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

            int pass_c = 0; int warn_c = 0; int fail_c = 0;
            double sumFloorM2 = 0, sumWallMt = 0, sumWallM2 = 0, sumCeilM2 = 0;
            int createdFloors = 0, createdWalls = 0, createdCeilings = 0, joinedWalls = 0;

            // Heights are clamped to at least 100 mm before conversion: 50 mm gives 100 mm ≈ 0.328
            // ft, and 2700 mm gives about 8.858 ft.
            double backHeightFt = Math.Max(100.0, clearHeight) * MmToFeet;
            double ceilHeightFt = Math.Max(100.0, ceilHeight) * MmToFeet;
            double floorOffsetFt = floorOffset * MmToFeet;

            // Groups rooms by their floor + wall + ceiling finish combination (case-insensitive),
            // accumulating room count, floor m², wall m², ceiling m² and skirting metres for the
            // group rows at the end.
            var fMap = new Dictionary<string, (int c, double fm, double wm, double cm, double skm)>(StringComparer.OrdinalIgnoreCase);

            Transaction tx = null;
            try
            {
                if (isWrite)
                {
                    tx = new Transaction(doc, "Veltavex - Finish By Room Data 3D Creation");
                    tx.Start();
                }

                foreach (var r in targetRooms)
                {
                    long id = GetIdValue(r.Id);
                    string number = GetRoomNumber(r);
                    string name = GetRoomName(r);
                    string program = GetRoomLevelName(doc, r);

                    double areaM2 = GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
                    double volM3 = GetParamDouble(r, BuiltInParameter.ROOM_VOLUME) * CuFtToCuM;

                    // Zero-area rooms stay out of the totals, the groups and the element creation.
                    if (areaM2 <= 0.01)
                    {
                        fail_c++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = id, code = "FBR-00", name = FormatRoomTitle(number, name), category = program, metric = "0.00 m²",
                            status = "FAIL", detail = "Alanı hesaplanmayan mahal; imalat metrajına ve 3B üretime dahil edilmedi."
                        });
                        continue;
                    }

                    var (autoProg, dFinish, wFinish, cFinish) = ClassifyRoomFinishes(name);
                    // Finish names come from the named parameters (with built-in mapping
                    // fallback); blank ones are replaced by the name-based classification just
                    // below.
                    string finalFloor = GetRoomNamedParameterText(r, paramFloor);
                    string finalWall = GetRoomNamedParameterText(r, paramWall);
                    string finalCeil = GetRoomNamedParameterText(r, paramCeil);

                    // Records whether any finish had to be defaulted; in report mode this turns
                    // the row into a WARN.
                    bool isAutoFb = string.IsNullOrWhiteSpace(finalFloor) || string.IsNullOrWhiteSpace(finalWall) || string.IsNullOrWhiteSpace(finalCeil);
                    if (string.IsNullOrWhiteSpace(finalFloor)) finalFloor = dFinish;
                    if (string.IsNullOrWhiteSpace(finalWall)) finalWall = wFinish;
                    if (string.IsNullOrWhiteSpace(finalCeil)) finalCeil = cFinish;

                    var boundaryMetrics = ComputeExactRoomBoundaryMetrics(doc, r, boundaryOpts, areaM2);
                    double perimM = boundaryMetrics.perimeterM;
                    double openingsM2 = boundaryMetrics.openingsM2;

                    // Skirting length is the perimeter less 0.9 m, but at least 1.0: 14.0 m gives
                    // 13.1 m, and 1.5 m gives 1.0 m.
                    double sk1Mt = Math.Max(1.0, perimM - (0.9));
                    // A wall_height_mm above 100 is used directly (3000 gives 3.0 m). Otherwise
                    // the height is volume ÷ area clamped to 2.4–6.0 m, or 3.0 m when there is no
                    // volume.
                    double designClearH = clearHeight > 100 ? clearHeight / 1000.0 : ((volM3 > 0.01) ? Math.Max(2.4, Math.Min(6.0, volM3 / areaM2)) : 3.0);
                    double grossWallM2 = perimM * designClearH;
                    // With openings, up to 60 % of the gross area can be deducted; without them 88
                    // % of the gross is kept; the floor is 1.0 m². For 14 m × 3.0 m = 42 m² gross,
                    // 3.6 m² of openings gives 38.4 and no openings gives 36.96.
                    double netWallM2 = openingsM2 > 0.01 ? Math.Max(1.0, grossWallM2 - Math.Min(grossWallM2 * 0.6, openingsM2)) : Math.Max(1.0, grossWallM2 * 0.88);
                    double ceilM2 = areaM2;

                    sumFloorM2 += areaM2; sumWallMt += sk1Mt; sumWallM2 += netWallM2; sumCeilM2 += ceilM2;

                    // The key text is also the group row's display name.
                    string gKey = $"{finalFloor} + {finalWall} + {finalCeil}";
                    if (fMap.TryGetValue(gKey, out var stats)) fMap[gKey] = (stats.c + 1, stats.fm + areaM2, stats.wm + netWallM2, stats.cm + ceilM2, stats.skm + sk1Mt);
                    else fMap[gKey] = (1, areaM2, netWallM2, ceilM2, sk1Mt);

                    var createdTags = new List<string>();
                    // Rows point at the room by default; a created floor takes over, and a ceiling
                    // does only when no floor was created.
                    long resultElementId = id;

                    if (isWrite && tx != null)
                    {
                        // Creation needs the room's level, since floors, ceilings and walls are
                        // hosted on r.LevelId; rooms without a valid level get quantities but no
                        // elements.
                        if (r is SpatialElement sRoom && r.LevelId != null && GetIdValue(r.LevelId) > 0L)
                        {
                            string rmCell = string.IsNullOrWhiteSpace(number) ? $"RM-{id}" : number;
                            string rmInfoTag = "FinishByRoom:" + rmCell;

                            IList<IList<BoundarySegment>> bLoops = null;
                            // A boundary read failure leaves bLoops null, which yields no curve
                            // loops and no walls, so the room gets only its quantities.
                            try { bLoops = sRoom.GetBoundarySegments(boundaryOpts); } catch { bLoops = null; }
                            // All closed loops go to floors and ceilings, so inner loops become
                            // holes in them.
                            var curveLoops = BuildCurveLoopsFromBoundary(bLoops);

                            // 1. Floor
                            if (createFloors && curveLoops.Count > 0)
                            {
                                // Falls back from an exact name to a substring match and then to
                                // the first floor type; null comes back only when the model has no
                                // floor types.
                                var floorType = ResolveElementTypeId(floorTypes, finalFloor);
                                if (floorType != null)
                                {
                                    try
                                    {
                                        var floorElem = Autodesk.Revit.DB.Floor.Create(doc, curveLoops, floorType, r.LevelId);
                                        if (floorElem != null)
                                        {
                                            // Lifts the new floor by the payload offset; the
                                            // result is ignored, so a parameter that cannot be set
                                            // leaves the floor at level height.
                                            TrySetParamDouble(floorElem, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, floorOffsetFt);
                                            // The FinishByRoom tag in Comments links each created
                                            // element back to its room number.
                                            TrySetParamText(floorElem, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, rmInfoTag);
                                            createdFloors++;
                                            long flId = GetIdValue(floorElem.Id);
                                            if (flId > 0L) resultElementId = flId;
                                            createdTags.Add("Floor#" + flId);
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // 2. Ceiling
                            if (createCeilings && curveLoops.Count > 0)
                            {
                                var ceilType = ResolveElementTypeId(ceilingTypes, finalCeil);
                                if (ceilType != null)
                                {
                                    try
                                    {
                                        var ceilElem = Autodesk.Revit.DB.Ceiling.Create(doc, curveLoops, ceilType, r.LevelId);
                                        if (ceilElem != null)
                                        {
                                            // Sets the ceiling height above level to the clamped
                                            // ceiling_height_mm value.
                                            TrySetParamDouble(ceilElem, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, ceilHeightFt);
                                            TrySetParamText(ceilElem, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, rmInfoTag);
                                            createdCeilings++;
                                            long clId = GetIdValue(ceilElem.Id);
                                            if (clId > 0L && resultElementId == id) resultElementId = clId;
                                            createdTags.Add("Ceiling#" + clId);
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // 3. Walls
                            if (createWalls && bLoops != null && bLoops.Count > 0)
                            {
                                var wallType = ResolveElementTypeId(wallTypes, finalWall);
                                if (wallType != null)
                                {
                                    int localCreated = 0; int localJoins = 0;
                                    // Only the first boundary loop gets finish walls; other loops
                                    // of the room get none.
                                    var segmentsLoop = bLoops[0]; // Outer boundary loop
                                    if (segmentsLoop != null)
                                    {
                                        foreach (var bSeg in segmentsLoop)
                                        {
                                            if (bSeg == null) continue;
                                            try
                                            {
                                                Curve segCurve = bSeg.GetCurve();
                                                // Skips missing curves and segments of 0.05 ft or
                                                // shorter.
                                                if (segCurve == null || segCurve.Length <= 0.05) continue;

                                                // One basic wall per boundary segment along the
                                                // finish boundary curve, with the height
                                                // backHeightFt above a base offset of floorOffsetFt,
                                                // not flipped and not structural.
                                                Wall wallElem = Wall.Create(doc, segCurve, wallType, r.LevelId, backHeightFt, floorOffsetFt, false, false);
                                                if (wallElem != null)
                                                {
                                                    TrySetParamText(wallElem, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, rmInfoTag);
                                                    createdWalls++; localCreated++;

                                                    // Join with the bounding element
                                                    if (joinWalls && bSeg.ElementId != null && bSeg.ElementId != ElementId.InvalidElementId && GetIdValue(bSeg.ElementId) > 0L)
                                                    {
                                                        try
                                                        {
                                                            var bElem = doc.GetElement(bSeg.ElementId);
                                                            // Checking AreElementsJoined first avoids joining
                                                            // the same pair twice.
                                                            if (bElem != null && !JoinGeometryUtils.AreElementsJoined(doc, wallElem, bElem))
                                                            {
                                                                JoinGeometryUtils.JoinGeometry(doc, wallElem, bElem);
                                                                joinedWalls++; localJoins++;
                                                            }
                                                        }
                                                        catch { }
                                                    }
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                    if (localCreated > 0) createdTags.Add($"{localCreated} Duvar{(localJoins > 0 ? $" ({localJoins} Join)" : "")}");
                                }
                            }
                        }
                    }

                    // In write mode every placed room counts as PASS; WARN is reported only in
                    // take-off mode when a finish came from the name-based defaults.
                    if (isAutoFb && !isWrite) warn_c++; else pass_c++;
                    string createdSummary = createdTags.Count > 0 ? " • 3B Üretildi: [" + string.Join(", ", createdTags) + "]" : string.Empty;

                    rows.Add(new ToolResultRow
                    {
                        elementId = resultElementId,
                        code = string.IsNullOrWhiteSpace(number) ? $"FBR-{id}" : number,
                        name = FormatRoomTitle(number, name),
                        category = $"{program} ({autoProg})",
                        metric = $"Z:{areaM2:F1}m² | S:{sk1Mt:F1}mt | D:{netWallM2:F1}m² | T:{ceilM2:F1}m²",
                        status = (isAutoFb && !isWrite) ? "WARN" : "PASS",
                        detail = $"Döşeme: {finalFloor} ({areaM2:F2} m²) • Süpürgelik: {sk1Mt:F2} mtül • Duvar: {finalWall} ({netWallM2:F2} m²) • Tavan: {finalCeil} ({ceilM2:F2} m²){createdSummary}"
                    });
                }

                // One commit covers all floors, ceilings, walls and joins created for every room.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.Commit();
            }
            catch (Exception ex)
            {
                // The rollback removes every element created in this run, while the rows, totals
                // and group rows built from the quantities are still returned.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.RollBack();
                warn_c++;
                rows.Add(new ToolResultRow
                {
                    code = "FBR-TX", name = "3B Kaplama Üretim İşlemi", category = "Finish By Room Data",
                    metric = "Salt-Okunur / Önizleme", status = "WARN",
                    detail = $"3B Döşeme/Duvar/Tavan üretim Transaction'ı tamamlanamadı ({ex.Message}); metraj cetveli raporlandı."
                });
            }
            finally
            {
                tx?.Dispose();
            }

            int mIndex = 1;
            // Group summary rows are appended after the room rows, ordered by total floor area
            // from largest down and numbered GRP-01, GRP-02 and so on, with element id 0.
            foreach (var m in fMap.OrderByDescending(k => k.Value.fm))
            {
                var v = m.Value;
                rows.Add(new ToolResultRow
                {
                    elementId = 0L,
                    code = $"GRP-{mIndex:D2}",
                    name = "İmalat Grubu: " + m.Key,
                    category = $"Malzeme Özeti ({v.c} Mahal)",
                    metric = $"Z:{v.fm:F1}m² | S:{v.skm:F1}mt | D:{v.wm:F1}m² | T:{v.cm:F1}m²",
                    status = "PASS",
                    detail = $"Toplam Döşeme: {v.fm:N2} m² • Toplam Süpürgelik: {v.skm:N2} mtül • Toplam Duvar: {v.wm:N2} m² • Toplam Tavan: {v.cm:N2} m²"
                });
                mIndex++;
            }

            // The created-element counts come from successful Create calls in this run.
            string createSummary = isWrite ? $" • 3B Üretim: {createdFloors} Döşeme, {createdWalls} Duvar ({joinedWalls} Join), {createdCeilings} Tavan oluşturuldu" : string.Empty;
            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = pass_c,
                warnCount = warn_c,
                failCount = fail_c,
                summary = $"İnce Yapı İmalat Cetveli: Döşeme {sumFloorM2:N2} m² • Süpürgelik {sumWallMt:N2} mtül • Duvar {sumWallM2:N2} m² • Tavan {sumCeilM2:N2} m² ({fMap.Count} malzeme grubu){createSummary}.",
                rows = rows
            };
        }

        /// <summary>
        /// Mahalden 3B - DirectShape Üretim Geometri Analizi
        /// </summary>
        public static ToolExecutionReport RunRoomTo3D(Document doc, StudioToolCard tool, string argument = null)
        {
            var payload = ToolActionPayload.Parse(argument);
            string scope = payload.GetString("scope", "all");
            string filter = payload.GetString("level_filter", "Tüm Katlar");
            // The prefix starts every DirectShape name this tool creates, and it is how earlier
            // shapes are found for overwrite or reuse.
            string namePrefix = payload.GetString("family_prefix", "RoomShape_");
            if (string.IsNullOrWhiteSpace(namePrefix)) namePrefix = "RoomShape_";

            double fixedHMm = payload.GetDouble("fixed_height_mm", 3000);
            bool useSolid = payload.GetBool("use_calculated_solid", true);
            bool overwrite = payload.GetBool("overwrite_existing", true);
            // Only the "create_views" or "run" sub-actions create shapes; every other sub-action
            // only measures.
            bool isWrite = string.Equals(payload.subAction, "create_views", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(payload.subAction, "run", StringComparison.OrdinalIgnoreCase);

            var rows = new List<ToolResultRow>();
            var allRooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            // Scope "level" goes through the level-filter helper. Every other scope goes through
            // FilterRoomsByScope with the level filter wrapped in a list (empty for "Tüm Katlar"),
            // so "by_level" also honours level_filter.
            var targetRooms = (!string.Equals(scope, "level", StringComparison.OrdinalIgnoreCase)) 
                ? FilterRoomsByScope(doc, allRooms, scope, !string.Equals(filter, "Tüm Katlar", StringComparison.OrdinalIgnoreCase) ? new List<string> { filter } : new List<string>(), payload.selectedIds) 
                : FilterRoomsByLevelAndSelection(doc, allRooms, filter, payload.selectedIds);

            int passCount = 0; int warnCount = 0; int failCount = 0; int createdDirectCount = 0;
            double sumVol = 0;
            double defaultH = Math.Max(2.0, fixedHMm / 1000.0);
            var boundaryOpts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

            Transaction tx = null;
            try
            {
                // Maps the names of existing prefixed DirectShapes to their ids, case-insensitive;
                // it is filled before the transaction so shapes created in this run are never
                // matched.
                var existingShapes = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                SpatialElementGeometryCalculator spatialCalc = null;
                if (isWrite)
                {
                    foreach (var exDs in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).WhereElementIsNotElementType().ToElements())
                    {
                        if (!string.IsNullOrWhiteSpace(exDs.Name) && exDs.Name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                            existingShapes[exDs.Name] = exDs.Id;
                    }

                    tx = new Autodesk.Revit.DB.Transaction(doc, "Veltavex - RoomTo3D DirectShape");
                    tx.Start();
                }

                // One geometry calculator serves all rooms; if it cannot be built, every room
                // falls back to the boundary extrusion.
                if (isWrite && useSolid)
                {
                    try { spatialCalc = new SpatialElementGeometryCalculator(doc, boundaryOpts); } catch { spatialCalc = null; }
                }

                foreach (var r in targetRooms)
                {
                    long id = GetIdValue(r.Id);
                    string number = GetRoomNumber(r);
                    string name = GetRoomName(r);
                    string level = GetRoomLevelName(doc, r);
                    double areaM2 = GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
                    double volM3 = GetParamDouble(r, BuiltInParameter.ROOM_VOLUME) * CuFtToCuM;

                    if (areaM2 <= 0.01)
                    {
                        failCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = id, code = "3D-FAIL", name = FormatRoomTitle(number, name), category = level, metric = "0.00 m³",
                            status = "FAIL", detail = "Mahal alanı 0 m² olduğu için 3B Generic Model / DirectShape kütlesine dönüştürülemez."
                        });
                        continue;
                    }

                    // A volume above 0.05 m³ means Revit computed a real room volume; rooms
                    // without one get the fixed height and WARN unless a shape is created.
                    bool hasCalculatedGeom = volM3 > 0.05;
                    // With use_calculated_solid off the fixed height is used even when Revit has a
                    // volume: 25 m² with a 75 m³ volume gives 3.0 m when the option is on, and the
                    // defaultH value when it is off.
                    double effectiveH = (useSolid && hasCalculatedGeom) ? Math.Max(2.2, Math.Min(8.0, volM3 / areaM2)) : defaultH;
                    double effectiveVol = (useSolid && hasCalculatedGeom) ? volM3 : (areaM2 * effectiveH);
                    sumVol += effectiveVol;

                    // Alan tabanlı eşdeğer kutu ölçüleri
                    double estimatedSq = Math.Sqrt(areaM2 / 1.25);
                    double estEngWidth = areaM2 / Math.Max(0.1, estimatedSq);

                    string roomLabel = string.IsNullOrWhiteSpace(number) ? $"RM{id}" : number;
                    string objName = string.IsNullOrWhiteSpace(name) ? "Mahal" : name;
                    // For example "RoomShape_101_Ofis"; rooms that share number and name share
                    // this key, so they hit the same existing shape.
                    string uniqueShapeName = namePrefix + roomLabel + "_" + objName;

                    long createdDSId = id;
                    bool createdFlag = false;

                    if (isWrite && tx != null && r is SpatialElement sRoom)
                    {
                        try
                        {
                            // Without overwrite an existing shape is reused and the row points at
                            // it. With overwrite it is deleted before recreation, and a failed
                            // delete is ignored.
                            if (existingShapes.TryGetValue(uniqueShapeName, out ElementId existId))
                            {
                                if (!overwrite) { createdDSId = GetIdValue(existId); }
                                else { try { doc.Delete(existId); } catch { } }
                            }

                            // Creation runs when overwriting or when no shape of this name exists
                            // yet.
                            if (overwrite || !existingShapes.ContainsKey(uniqueShapeName))
                            {
                                Solid geom = null;
                                // The calculated solid is used only when the calculator exists and
                                // Revit says it can compute this room.
                                if (useSolid && spatialCalc != null && SpatialElementGeometryCalculator.CanCalculateGeometry(sRoom))
                                {
                                    try { geom = spatialCalc.CalculateSpatialElementGeometry(sRoom)?.GetGeometry(); } catch { geom = null; }
                                }

                                // Extrusion height in feet: 3.0 m ÷ 0.3048 ≈ 9.843 ft.
                                double hHeightFt = effectiveH / FeetToMeters;
                                // The fallback covers a missing solid or one below 0.000001 cubic
                                // feet: it extrudes the finish boundary loops, and without loops a
                                // box around the room point sized from the estimated rectangle.
                                if (geom == null || geom.Volume <= 0.000001)
                                {
                                    var boundaryLoops = BuildCurveLoopsFromBoundary(sRoom.GetBoundarySegments(boundaryOpts));
                                    if (boundaryLoops.Count == 0)
                                        boundaryLoops = BuildFallbackBoxCurveLoop(GetRoomLocationPoint(doc, r), estimatedSq / FeetToMeters, estEngWidth / FeetToMeters);

                                    if (boundaryLoops.Count > 0)
                                        geom = GeometryCreationUtilities.CreateExtrusionGeometry(boundaryLoops, XYZ.BasisZ, hHeightFt);
                                }

                                if (geom != null)
                                {
                                    // Mahal kütlesini Generic Model DirectShape olarak oluştur
                                    var newDS = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                                    newDS.SetShape(new List<GeometryObject> { geom });
                                    // The name set here is what the next run's existingShapes
                                    // lookup matches against.
                                    newDS.SetName(uniqueShapeName);

                                    // The comment records the room id, label, level, area and
                                    // volume on the shape.
                                    string infoTag = $"RoomTo3D | RoomID:{id} | {roomLabel} - {objName} | Kat:{level} | Alan:{areaM2:F2}m² | Hacim:{effectiveVol:F2}m³";
                                    TrySetParamText(newDS, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, infoTag);

                                    var dsElemId = GetIdValue(newDS.Id);
                                    if (dsElemId > 0L) createdDSId = dsElemId;

                                    createdFlag = true;
                                    createdDirectCount++;
                                }
                            }
                        }
                        catch { }
                    }

                    // PASS when Revit supplied a volume or a shape was created; otherwise WARN,
                    // because only the fixed-height envelope exists.
                    if (hasCalculatedGeom || createdFlag) passCount++; else warnCount++;
                    string createDesc = createdFlag ? $"DirectShape oluşturuldu ('{uniqueShapeName}') • Net Alan: {areaM2:F2} m² • H: {effectiveH:F2} m • Hacim: {effectiveVol:F2} m³" : (hasCalculatedGeom) ? $"3B Kütle dönüşümüne hazır ('{uniqueShapeName}') • Net Alan: {areaM2:F2} m² • Kat Yüksekliği: {effectiveH:F2} m • Hacim: {effectiveVol:F2} m³" : $"Sabit H={effectiveH:F2} m ile '{uniqueShapeName}' ({effectiveVol:F2} m³) 3B zarf hesaplandı.";

                    rows.Add(new ToolResultRow
                    {
                        elementId = createdDSId,
                        code = string.IsNullOrWhiteSpace(number) ? $"3D-{id}" : number,
                        name = FormatRoomTitle(number, name),
                        category = level,
                        metric = $"{estimatedSq:F2} x {estEngWidth:F2} x {effectiveH:F2} m ({effectiveVol:F2} m³)",
                        status = (hasCalculatedGeom || createdFlag) ? "PASS" : "WARN",
                        detail = createDesc
                    });
                }

                // One commit covers all deletions and all new DirectShapes.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.Commit();
            }
            catch (Exception ex)
            {
                // The rollback also restores any shapes deleted for overwrite in this run.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.RollBack();
                warnCount++;
                rows.Add(new ToolResultRow
                {
                    code = "3D-TX", name = "DirectShape 3B Kütle Üretimi", category = "RoomTo3D", metric = "Salt-Okunur / Önizleme", status = "WARN",
                    detail = $"DirectShape Transaction işlemi tamamlanamadı ({ex.Message}); hacim analizi raporlandı."
                });
            }
            finally
            {
                tx?.Dispose();
            }

            string writeSummary = isWrite ? $" • {createdDirectCount} adet 3B DirectShape kütlesi üretildi" : string.Empty;

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = passCount,
                warnCount = warnCount,
                failCount = failCount,
                summary = $"{targetRooms.Count} mahalin 3B kütle/geometri uygunluğu analiz edildi ({passCount} hazır, {warnCount} sabit yükseklikli, {failCount} geçersiz) • Toplam 3B Hacim: {sumVol:N2} m³{writeSummary}.",
                rows = rows
            };
        }

        /// <summary>
        /// 3B Oda Etiketi — Mahal Alan Etiketi
        /// </summary>
        public static ToolExecutionReport RunRoom3DName(Document doc, StudioToolCard tool, string argument = null)
        {
            var payload = ToolActionPayload.Parse(argument);
            string scope = payload.GetString("scope", "all");
            // Height of the label above the room point, in millimetres.
            double zOffsetMm = payload.GetDouble("z_offset_mm", 1200);
            string lookupFamilyName = payload.GetString("family_name", "3B-Oda Etiketi");
            if (string.IsNullOrWhiteSpace(lookupFamilyName)) lookupFamilyName = "3B-Oda Etiketi";

            bool includeNumber = payload.GetBool("include_number", true);
            bool includeArea = payload.GetBool("include_area", true);
            bool updateExisting = payload.GetBool("update_existing", true);
            // Only the "run" sub-action writes; anything else just computes label text and
            // coordinates.
            bool isWrite = string.Equals(payload.subAction, "run", StringComparison.OrdinalIgnoreCase);

            var rows = new List<ToolResultRow>();
            var allRooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            var targetRooms = FilterRoomsByScope(doc, allRooms, scope, new List<string>(), payload.selectedIds);

            // Counts non-template 3D views; the number is only reported and no view is changed.
            var views3D = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType()
                          .Cast<View>().Where(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD).ToList();

            int passCount = 0; int warnCount = 0; int failCount = 0; int positionedCount = 0;
            double offFt = zOffsetMm * MmToFeet;
            double offM = zOffsetMm / 1000.0;

            Transaction tx = null;
            try
            {
                if (isWrite)
                {
                    tx = new Transaction(doc, "Veltavex - 3D Room Name");
                    tx.Start();
                }

                foreach (var r in targetRooms)
                {
                    long id = GetIdValue(r.Id);
                    string number = GetRoomNumber(r);
                    string name = GetRoomName(r);
                    string level = GetRoomLevelName(doc, r);
                    double levelElevM = GetRoomLevelElevationMeters(doc, r);

                    double areaM2 = GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
                    if (areaM2 <= 0.01)
                    {
                        failCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = id, code = "TAG3D-SKIP", name = FormatRoomTitle(number, name), category = level,
                            metric = "Etiketlenemez", status = "FAIL", detail = "Yerleşmemiş / alanı 0 m² olan mahal için 3B etiket konumu oluşturulamaz."
                        });
                        continue;
                    }

                    var locationPt = GetRoomLocationPoint(doc, r);
                    // The room point (internal feet) raised by the offset; the label box is
                    // centred here.
                    var tagPointFt = new XYZ(locationPt.X, locationPt.Y, locationPt.Z + offFt);

                    double tagXMeters = tagPointFt.X * FeetToMeters;
                    double tagYMeters = tagPointFt.Y * FeetToMeters;
                    // Z in metres: a non-zero room Z plus the offset is used as is. With Z at 0 it
                    // is the level elevation plus the offset: a level at 3.5 m with 1200 mm gives
                    // 4.70 m.
                    double tagZMeters = Math.Abs(locationPt.Z) > 0.0001 ? (tagPointFt.Z * FeetToMeters) : (levelElevM + offM);

                    string coordsText = $"({tagXMeters:F2}, {tagYMeters:F2}, {tagZMeters:F2}) m";
                    // A room needs both a number and a name to count as PASS.
                    bool isIdentified = !string.IsNullOrWhiteSpace(number) && !string.IsNullOrWhiteSpace(name);

                    string roomLabel = string.IsNullOrWhiteSpace(number) ? $"RM-{id}" : number;
                    // Turkish uppercase, so "Ofis" becomes "OFİS".
                    string objName = string.IsNullOrWhiteSpace(name) ? "İSİMSİZ" : name.ToUpper(TrCulture);

                    // Display format building
                    List<string> displayLines = new List<string>();
                    if (includeNumber) displayLines.Add(roomLabel);
                    displayLines.Add(objName);
                    if (includeArea) displayLines.Add(areaM2.ToString("F1") + " m²");

                    // For example "101 | OFİS | 24.5 m²" with both options on; the area uses the
                    // current culture's decimal separator.
                    string displayName = string.Join(" | ", displayLines);

                    bool createdOrUpdated = false;

                    // 3B Mahal Etiketi
                    if (isWrite && tx != null)
                    {
                        // With update_existing off, rooms whose ROOM_3D_TAG value is already
                        // filled are skipped entirely.
                        string currentLink = GetLookupText(r, "ROOM_3D_TAG");
                        if (updateExisting || string.IsNullOrWhiteSpace(currentLink))
                        {
                            // Both parameter writes happen before the shape, so a failed shape
                            // creation still leaves the text link and comment.
                            bool setLink = TrySetLookupText(r, "ROOM_3D_TAG", displayName + " @ " + coordsText);
                            bool setComments = TryWriteRoomParameter(r, "Comments", $"[{lookupFamilyName}] {displayName} @ {coordsText}");
                            // Create a DirectShape 3D label in the model
                            try
                            {
                                // 0.6 ft sides halve to 0.3 ft, above the 0.25 ft minimum, so the
                                // label is a 0.6 × 0.6 ft square at the tag point, extruded 0.25
                                // ft.
                                var loop = BuildFallbackBoxCurveLoop(tagPointFt, 0.6, 0.6);
                                if (loop.Count > 0)
                                {
                                    var sEx = GeometryCreationUtilities.CreateExtrusionGeometry(loop, XYZ.BasisZ, 0.25);
                                    var dsLb = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                                    dsLb.SetShape(new List<GeometryObject> { sEx });
                                    dsLb.SetName("[" + lookupFamilyName + "] " + displayName);
                                    TrySetParamText(dsLb, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, $"Room3DTag:{id} | {displayName} | {coordsText}");
                                    createdOrUpdated = true;
                                }
                            }
                            catch { createdOrUpdated = (setLink || setComments); }

                            // Counts rooms where the shape or either parameter write succeeded.
                            if (createdOrUpdated || setLink || setComments) positionedCount++;
                        }
                    }

                    // Pass or warn follows only the room's number and name, not the write result.
                    if (isIdentified) passCount++; else warnCount++;

                    rows.Add(new ToolResultRow
                    {
                        elementId = id,
                        code = roomLabel,
                        name = FormatRoomTitle(number, name),
                        category = level + $" (Z={tagZMeters:+0.00;-0.00;0.00} m)",
                        metric = displayName + " • " + coordsText,
                        status = isIdentified ? "PASS" : "WARN",
                        detail = !isWrite ? $"3B Mahal Etiketi hazır • Merkez Koordinat: {coordsText} • Uygun 3B Görünüm: {views3D.Count} adet" : $"3B Mahal Etiketi {(createdOrUpdated ? "oluşturuldu" : "güncellendi")} ('{lookupFamilyName}') • Konum: {coordsText} • 3B Görünüm: {views3D.Count} adet"
                    });
                }

                // One commit covers all labels and parameter writes of the run.
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.Commit();
            }
            catch (Exception ex)
            {
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.RollBack();
                warnCount++;
                rows.Add(new ToolResultRow
                {
                    code = "TAG3D-TX", name = "3B Mahal Etiketi İşlemi", category = "3D Room Name", metric = "Salt-Okunur / Önizleme", status = "WARN",
                    detail = $"3B etiket Transaction işlemi tamamlanamadı ({ex.Message}); konum verileri raporlandı."
                });
            }
            finally
            {
                tx?.Dispose();
            }

            string writeSummary = isWrite ? $" • {positionedCount} mahalde 3B etiket konumu oluşturuldu/güncellendi" : string.Empty;

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = passCount,
                warnCount = warnCount,
                failCount = failCount,
                summary = $"{targetRooms.Count} mahal için 3B etiket ve koordinatlar hazırlandı ({passCount} tam, {warnCount} eksik kimlikli, {failCount} yerleşmemiş) • Modelde {views3D.Count} adet 3B görünüm mevcut{writeSummary}.",
                rows = rows
            };
        }

        /// <summary>
        /// Room Parameter Synchronizer — copies the chosen parameters from a reference room to the
        /// rooms similar to it: same name (use_type_filter), area within area_tolerance % of the
        /// reference (use_area_filter), same level (use_level_filter). Without a chosen reference,
        /// each room name's reference is the room with the most filled values. Only "run" writes;
        /// every other action only reports.
        /// </summary>
        public static ToolExecutionReport RunRoomParameterSynchronizer(Document doc, StudioToolCard tool, string argument = null)
        {
            var payload = ToolActionPayload.Parse(argument);
            string levelFilter = payload.GetString("selected_level", "Tüm Katlar");
            // The room-type selection falls back to name_pattern, and an empty value disables the
            // name filter.
            string pattern = payload.GetString("selected_room_type", payload.GetString("name_pattern", ""));
            // Percent to fraction: 25 becomes 0.25.
            double tolerance = payload.GetDouble("area_tolerance", 25) / 100.0;
            bool useType = payload.GetBool("use_type_filter", true);
            bool useArea = payload.GetBool("use_area_filter", true);
            bool sameLevel = payload.GetBool("use_level_filter", false);
            // "__NONE__" entries are dropped, and an empty list falls back to the six default
            // finish, department and comment parameters.
            var syncParams = payload.GetList("sync_params").Where(p => p != "__NONE__").ToList();
            if (syncParams.Count == 0) syncParams = new List<string> { "Floor Finish", "Wall Finish", "Ceiling Finish", "Base Finish", "Department", "Comments" };
            bool isPreview = !string.Equals(payload.subAction, "run", StringComparison.OrdinalIgnoreCase);

            // Only rooms with a positive area take part, so unplaced rooms are never sources or
            // targets.
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements()
                .Where(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) > 0).ToList();
            // Collects the source labels from the id list plus the single source_room value,
            // ignoring "__NONE__", blanks and labels starting with "Otomatik", and resolves each
            // through FindRoomByLabel.
            var namedSources = payload.GetList("source_room_ids").Append(payload.GetString("source_room", ""))
                .Where(label => label != "__NONE__" && !string.IsNullOrWhiteSpace(label) && !label.StartsWith("Otomatik", StringComparison.OrdinalIgnoreCase))
                .Select(label => (label, room: FindRoomByLabel(rooms, label))).ToList();
            var unknownSources = namedSources.Where(n => n.room == null).Select(n => n.label).ToList();
            // Distinct removes a room named twice, for example once by label and once by number.
            var sources = namedSources.Select(n => n.room).Where(r => r != null).Distinct().ToList();
            if (namedSources.Count == 0)
            {
                // With no named source, each room name (case-insensitive) gets the room with the
                // most non-blank sync parameters; OrderByDescending is stable, so ties go to the
                // earliest room in collector order.
                sources = rooms.GroupBy(r => GetRoomName(r), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(r => syncParams.Count(p => !string.IsNullOrWhiteSpace(GetRoomNamedParameterText(r, p)))).First()).ToList();
            }
            var sourceIds = new HashSet<long>(sources.Select(r => GetIdValue(r.Id)));
            // Sources are never targets; the optional pattern is matched as a Turkish-uppercase
            // substring of the room name.
            var targets = FilterRoomsByLevelAndSelection(doc, rooms, levelFilter, payload.selectedIds)
                .Where(r => !sourceIds.Contains(GetIdValue(r.Id)))
                .Where(r => string.IsNullOrWhiteSpace(pattern) || GetRoomName(r).ToUpper(TrCulture).Contains(pattern.ToUpper(TrCulture)))
                .ToList();

            var rows = new List<ToolResultRow>();
            int matched = 0, changedRooms = 0, writtenValues = 0, warnCount = 0;
            // A single unresolved label empties the target list, so no room is synced even when
            // the other labels resolved.
            if (unknownSources.Count > 0)
            {
                targets.Clear();
                warnCount++;
                rows.Add(new ToolResultRow { code = "SYNC-SRC", name = "Mahal Parametre Senkronizasyonu", category = "Room Sync", metric = "Salt-Okunur", status = "WARN", detail = $"Kaynak mahal bulunamadı ({string.Join(", ", unknownSources)}); hiçbir değer yazılmadı." });
            }
            Transaction tx = null;
            try
            {
                if (!isPreview)
                {
                    tx = new Transaction(doc, "Veltavex - Room Parameter Sync");
                    tx.Start();
                }

                foreach (var target in targets)
                {
                    double area = GetParamDouble(target, BuiltInParameter.ROOM_AREA);
                    // Takes the first source that passes every enabled test. The area test is
                    // relative to the source: with a 20 m² source and tolerance 0.25, targets from
                    // 15 to 25 m² match (compared in square feet, same ratio).
                    var source = sources.FirstOrDefault(s =>
                        (!useType || string.Equals(GetRoomName(s), GetRoomName(target), StringComparison.OrdinalIgnoreCase)) &&
                        (!useArea || Math.Abs(area - GetParamDouble(s, BuiltInParameter.ROOM_AREA)) <= tolerance * GetParamDouble(s, BuiltInParameter.ROOM_AREA)) &&
                        (!sameLevel || GetIdValue(s.LevelId) == GetIdValue(target.LevelId)));
                    // Targets without a matching source get no row at all.
                    if (source == null) continue;
                    matched++;

                    var changes = new List<string>();
                    foreach (var p in syncParams)
                    {
                        string value = GetRoomNamedParameterText(source, p);
                        string current = GetRoomNamedParameterText(target, p);
                        // Blank source values never clear a target, and equal values are not
                        // rewritten.
                        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, current, StringComparison.Ordinal)) continue;
                        // In preview every differing value counts as pending; in run mode a value
                        // counts only when TryWriteRoomParameter succeeds.
                        if (isPreview || TryWriteRoomParameter(target, p, value))
                        {
                            changes.Add($"{p}: {FallbackDash(current)} → {value}");
                            writtenValues++;
                        }
                    }
                    if (changes.Count > 0) changedRooms++;

                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(target.Id),
                        code = GetRoomNumber(target),
                        name = FormatRoomTitle(GetRoomNumber(target), GetRoomName(target)),
                        category = GetRoomLevelName(doc, target),
                        metric = $"Kaynak: {FormatRoomTitle(GetRoomNumber(source), GetRoomName(source))} • {area * SqFtToSqM:F2} m²",
                        status = "PASS",
                        detail = changes.Count > 0 ? $"{(isPreview ? "Önizleme (Aktarılacak)" : "Senkronize edildi")}: {string.Join(", ", changes)}" : "Değerler kaynakla aynı."
                    });
                }

                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.Commit();
            }
            catch (Exception ex)
            {
                if (tx != null && tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) tx.RollBack();
                warnCount++;
                rows.Add(new ToolResultRow { code = "SYNC-TX", name = "Mahal Parametre Senkronizasyonu", category = "Room Sync", metric = "Salt-Okunur", status = "WARN", detail = $"Senkronizasyon işlemi tamamlanamadı ({ex.Message})." });
            }
            finally
            {
                tx?.Dispose();
            }

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = rows.Count - warnCount,
                warnCount = warnCount,
                summary = $"{sources.Count} kaynak mahal • {matched} benzer mahal • {changedRooms} mahalde {writtenValues} değer {(isPreview ? "önizlendi" : "senkronize edildi")}.",
                rows = rows
            };
        }

        #region --- Helper Private Methods ---

        /// <summary>
        /// Scope "selected" returns the selected rooms that exist; with none it falls through.
        /// "by_level" or "level" keeps rooms whose level name is in the list (case-insensitive).
        /// Any other case returns the full list unchanged.
        /// </summary>
        private static IList<Element> FilterRoomsByScope(Document doc, IList<Element> allRooms, string scope, List<string> selectedLevels, List<long> selectedIds)
        {
            if (string.Equals(scope, "selected", StringComparison.OrdinalIgnoreCase) && selectedIds != null && selectedIds.Count > 0)
            {
                var idSet = new HashSet<long>(selectedIds);
                var filtered = allRooms.Where(r => idSet.Contains(GetIdValue(r.Id))).ToList();
                if (filtered.Count > 0) return filtered;
            }
            if ((string.Equals(scope, "by_level", StringComparison.OrdinalIgnoreCase) || string.Equals(scope, "level", StringComparison.OrdinalIgnoreCase)) && selectedLevels != null && selectedLevels.Count > 0)
            {
                var lvlSet = new HashSet<string>(selectedLevels, StringComparer.OrdinalIgnoreCase);
                return allRooms.Where(r => lvlSet.Contains(GetRoomLevelName(doc, r))).ToList();
            }
            return allRooms;
        }

        /// <summary>
        /// The level filter is applied first and the selection second; a selection that matches
        /// none of the level-filtered rooms is ignored, so the level-filtered set comes back.
        /// </summary>
        private static IList<Element> FilterRoomsByLevelAndSelection(Document doc, IList<Element> allRooms, string levelFilter, List<long> selectedIds)
        {
            IEnumerable<Element> q = allRooms;
            if (!string.IsNullOrWhiteSpace(levelFilter) && !string.Equals(levelFilter, "Tüm Katlar", StringComparison.OrdinalIgnoreCase) && !string.Equals(levelFilter, "All", StringComparison.OrdinalIgnoreCase))
            {
                q = q.Where(r => string.Equals(GetRoomLevelName(doc, r), levelFilter, StringComparison.OrdinalIgnoreCase));
            }
            var results = q.ToList();
            if (selectedIds != null && selectedIds.Count > 0)
            {
                var idSet = new HashSet<long>(selectedIds);
                var match = results.Where(r => idSet.Contains(GetIdValue(r.Id))).ToList();
                if (match.Count > 0) return match;
            }
            return results;
        }

        /// <summary>
        /// Returns the perimeter in metres, the summed opening area of the bounding walls and the
        /// count of distinct bounding elements (walls or not); any Revit error leaves the partial
        /// sums and moves on to the fallback.
        /// </summary>
        private static (double perimeterM, double openingsM2, int wallCount) ComputeExactRoomBoundaryMetrics(Document doc, Element room, SpatialElementBoundaryOptions boundaryOpts, double areaM2)
        {
            double totalPerimFt = 0;
            double totalOpeningM2 = 0;
            var uniqueWallIds = new HashSet<long>();
            var uniqueInsertIds = new HashSet<long>();

            if (room is SpatialElement sRoom)
            {
                try
                {
                    var boundaryLoops = sRoom.GetBoundarySegments(boundaryOpts);
                    if (boundaryLoops != null)
                    {
                        foreach (var loop in boundaryLoops)
                        {
                            if (loop == null) continue;
                            foreach (var bSeg in loop)
                            {
                                if (bSeg == null) continue;
                                var curve = bSeg.GetCurve();
                                // The perimeter adds up every segment of every loop, so inner
                                // loops add to it.
                                if (curve != null && curve.Length > 0) totalPerimFt += curve.Length;

                                if (bSeg.ElementId != null && bSeg.ElementId != ElementId.InvalidElementId)
                                {
                                    long bId = GetIdValue(bSeg.ElementId);
                                    // HashSet.Add returns false for a repeat, so each bounding
                                    // element is inspected once however many segments it bounds.
                                    if (bId > 0L && uniqueWallIds.Add(bId))
                                    {
                                        var bElem = doc.GetElement(bSeg.ElementId);
                                        if (bElem is Wall wElem)
                                        {
                                            try
                                            {
                                                // Collects inserts hosted by the wall, including
                                                // rectangular openings, excluding shadows and
                                                // embedded walls; every insert counts, whichever
                                                // room it opens into.
                                                var inserts = wElem.FindInserts(true, false, false, false);
                                                if (inserts != null)
                                                {
                                                    foreach (var insId in inserts)
                                                    {
                                                        long iId = GetIdValue(insId);
                                                        // An insert reached through two bounding walls is
                                                        // counted once.
                                                        if (iId > 0L && uniqueInsertIds.Add(iId))
                                                        {
                                                            var insElem = doc.GetElement(insId);
                                                            totalOpeningM2 += EstimateOpeningAreaM2(insElem);
                                                        }
                                                    }
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            double perimM = totalPerimFt * FeetToMeters;
            // When the boundary gave no length, the ROOM_PERIMETER parameter is used, and failing
            // that the perimeter of a square of the same area: 25 m² gives 4 × 5 = 20 m.
            if (perimM <= 0.05)
            {
                double prm = GetParamDouble(room, BuiltInParameter.ROOM_PERIMETER) * FeetToMeters;
                perimM = prm > 0.05 ? prm : 4.0 * Math.Sqrt(Math.Max(0.01, areaM2));
            }
            return (perimM, totalOpeningM2, uniqueWallIds.Count);
        }

        /// <summary>
        /// The area comes from the insert's model bounding box: the larger horizontal side times
        /// the height. The result is accepted only when the width is 0.2–12 m and the height is
        /// 0.2–8 m. A 0.9 × 0.3 m footprint that is 2.1 m tall gives 1.89 m², and anything outside
        /// the range falls back to a fixed value.
        /// </summary>
        private static double EstimateOpeningAreaM2(Element insertElem)
        {
            if (insertElem == null) return 0.0;
            try
            {
                var bbox = insertElem.get_BoundingBox(null);
                if (bbox != null)
                {
                    double sx = Math.Abs(bbox.Max.X - bbox.Min.X) * FeetToMeters;
                    double sy = Math.Abs(bbox.Max.Y - bbox.Min.Y) * FeetToMeters;
                    double sz = Math.Abs(bbox.Max.Z - bbox.Min.Z) * FeetToMeters;
                    double wOpt = Math.Max(sx, sy);
                    if (wOpt > 0.2 && sz > 0.2 && wOpt < 12.0 && sz < 8.0) return wOpt * sz;
                }
            }
            catch { }
            return 1.8; // Standart 0.9x2.0m kapı boşluğu konsensüsü
        }

        /// <summary>
        /// Turns boundary segments into closed CurveLoops. Loops with fewer than three segments or
        /// three usable curves are dropped, as are curves of 0.0001 ft or shorter. Loops that
        /// CurveLoop.Create rejects as non-contiguous are also dropped, and so are open loops. An
        /// empty result means nothing can be extruded or hosted.
        /// </summary>
        private static IList<CurveLoop> BuildCurveLoopsFromBoundary(IList<IList<BoundarySegment>> boundaryLoops)
        {
            var loops = new List<CurveLoop>();
            if (boundaryLoops == null) return loops;
            foreach (var loopSegs in boundaryLoops)
            {
                if (loopSegs == null || loopSegs.Count < 3) continue;
                var curves = new List<Curve>();
                foreach (var seg in loopSegs)
                {
                    var c = seg?.GetCurve();
                    if (c != null && c.Length > 0.0001) curves.Add(c);
                }
                if (curves.Count >= 3)
                {
                    try
                    {
                        var cl = CurveLoop.Create(curves);
                        if (cl != null && !cl.IsOpen()) loops.Add(cl);
                    }
                    catch { }
                }
            }
            return loops;
        }

        /// <summary>
        /// A rectangle centred on the point at its Z height, with half-sizes of at least 0.25 ft;
        /// any failure returns an empty list, which callers treat as "no geometry".
        /// </summary>
        private static IList<CurveLoop> BuildFallbackBoxCurveLoop(XYZ center, double widthFeet, double lengthFeet)
        {
            var loops = new List<CurveLoop>();
            try
            {
                double halfW = Math.Max(0.25, widthFeet * 0.5);
                double halfL = Math.Max(0.25, lengthFeet * 0.5);

                var p1 = new XYZ(center.X - halfW, center.Y - halfL, center.Z);
                var p2 = new XYZ(center.X + halfW, center.Y - halfL, center.Z);
                var p3 = new XYZ(center.X + halfW, center.Y + halfL, center.Z);
                var p4 = new XYZ(center.X - halfW, center.Y + halfL, center.Z);

                var crv = new List<Curve>
                {
                    Line.CreateBound(p1, p2),
                    Line.CreateBound(p2, p3),
                    Line.CreateBound(p3, p4),
                    Line.CreateBound(p4, p1)
                };
                loops.Add(CurveLoop.Create(crv));
            }
            catch { }
            return loops;
        }

        /// <summary>
        /// The type is chosen in this order: an exact name match ignoring case, then a name that
        /// contains or is contained in the wanted name ("Seramik" finds "Seramik 60x60"), then the
        /// first type. Null comes back only for an empty list.
        /// </summary>
        private static ElementId ResolveElementTypeId<T>(IList<T> types, string preferredName) where T : ElementType
        {
            if (types == null || types.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                var match = types.FirstOrDefault(t => string.Equals(t.Name, preferredName, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match.Id;
                var loose = types.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.Name) && (t.Name.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0 || preferredName.IndexOf(t.Name, StringComparison.OrdinalIgnoreCase) >= 0));
                if (loose != null) return loose.Id;
            }
            return types[0].Id;
        }

        /// <summary>
        /// A room matches the label as its full "number - name" title, its number alone, or a label
        /// starting with "number -"; the first match in list order is returned.
        /// </summary>
        private static Element FindRoomByLabel(IList<Element> rooms, string label)
        {
            if (string.IsNullOrWhiteSpace(label) || label.StartsWith("Otomatik", StringComparison.OrdinalIgnoreCase)) return null;
            foreach (var r in rooms)
            {
                string num = GetRoomNumber(r);
                string nm = GetRoomName(r);
                if (string.Equals(FormatRoomTitle(num, nm), label, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(num, label, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(num) && label.StartsWith(num + " -", StringComparison.OrdinalIgnoreCase))) return r;
            }
            return null;
        }

        /// <summary>
        /// Tries Room, ToRoom and then FromRoom, each on its own guard, so a throwing property only
        /// skips to the next one.
        /// </summary>
        private static Element ResolveFamilyInstanceRoom(FamilyInstance fi)
        {
            try { if (fi.Room != null) return fi.Room; } catch { }
            try { if (fi.ToRoom != null) return fi.ToRoom; } catch { }
            try { if (fi.FromRoom != null) return fi.FromRoom; } catch { }
            return null;
        }

        /// <summary>
        /// Uses the room's location point, else the centre of its bounding box at the bottom Z,
        /// else the origin at the level elevation converted back to feet.
        /// </summary>
        private static XYZ GetRoomLocationPoint(Document doc, Element room)
        {
            try
            {
                if (room.Location is LocationPoint lp && lp.Point != null) return lp.Point;
                var bbox = room.get_BoundingBox(null);
                if (bbox != null && bbox.Min != null && bbox.Max != null)
                    return new XYZ((bbox.Min.X + bbox.Max.X) * 0.5, (bbox.Min.Y + bbox.Max.Y) * 0.5, bbox.Min.Z);
            }
            catch { }
            double elMeters = GetRoomLevelElevationMeters(doc, room);
            return new XYZ(0, 0, elMeters / FeetToMeters);
        }

        /// <summary>
        /// A parameter found by name wins; otherwise known English or Turkish names map to the room
        /// built-ins. The result is never null, and blank reads as empty.
        /// </summary>
        private static string GetRoomNamedParameterText(Element elem, string paramName)
        {
            if (string.IsNullOrWhiteSpace(paramName)) return string.Empty;
            string val = GetLookupText(elem, paramName);
            if (!string.IsNullOrWhiteSpace(val)) return val;
            if (TryMapRoomBuiltInParameter(paramName, out var bip))
            {
                var txt = GetParamText(elem, bip);
                if (!string.IsNullOrWhiteSpace(txt)) return txt;
            }
            return string.Empty;
        }

        /// <summary>
        /// The named parameter is tried first; if it is missing, read-only or not text, the
        /// built-in mapping is tried for known names.
        /// </summary>
        private static bool TryWriteRoomParameter(Element elem, string paramName, string value)
        {
            if (string.IsNullOrWhiteSpace(paramName)) return false;
            if (TrySetLookupText(elem, paramName, value)) return true;
            if (TryMapRoomBuiltInParameter(paramName, out var bip)) return TrySetParamText(elem, bip, value);
            return false;
        }

        private static bool TryMapRoomBuiltInParameter(string paramName, out BuiltInParameter bip)
        {
            // Trimmed and lower-cased invariantly, so "Floor Finish " and "floor finish" both map.
            var u = paramName.Trim().ToLowerInvariant();
            switch (u)
            {
                case "floor finish": case "döşeme kaplaması": bip = BuiltInParameter.ROOM_FINISH_FLOOR; return true;
                case "wall finish": case "duvar kaplaması": bip = BuiltInParameter.ROOM_FINISH_WALL; return true;
                case "tavan kaplaması": case "ceiling finish": bip = BuiltInParameter.ROOM_FINISH_CEILING; return true;
                case "base finish": case "süpürgelik": bip = BuiltInParameter.ROOM_FINISH_BASE; return true;
                case "department": case "departman": bip = BuiltInParameter.ROOM_DEPARTMENT; return true;
                case "comments": case "açıklama": bip = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS; return true;
                case "room name": case "name": bip = BuiltInParameter.ROOM_NAME; return true;
                case "room number": case "number": bip = BuiltInParameter.ROOM_NUMBER; return true;
            }
            // On no match, the out value is still set to the comments built-in but false is
            // returned, so callers ignore it.
            bip = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS;
            return false;
        }

        /// <summary>
        /// Maps a room name to a program label and default floor, wall and ceiling codes by
        /// substring keywords. The first group that matches wins, in the order wet, technical,
        /// circulation, then the default. "Mutfak Holü" gives "MUTFAK HOLÜ", which hits MUTFAK
        /// before HOL and so is a wet area.
        /// </summary>
        private static (string prog, string floorCode, string wallCode, string ceilCode) ClassifyRoomFinishes(string roomName)
        {
            string up = (roomName ?? string.Empty).ToUpper(TrCulture);
            // The invariant uppercase is used for the English keywords, which contain no
            // Turkish-specific letters.
            string upEn = (roomName ?? string.Empty).ToUpperInvariant();
            if (up.Contains("WC") || up.Contains("BANYO") || up.Contains("TUVALET") || up.Contains("DUŞ") || up.Contains("MUTFAK") || up.Contains("ISLAK") || up.Contains("LAVABO") || upEn.Contains("BATH") || upEn.Contains("KITCHEN"))
                return ("Islak Hacim", "Seramik", "Seramik", "Alçıpan Asma Tavan");
            if (up.Contains("TEKNİK") || up.Contains("DEPO") || up.Contains("OTOPARK") || up.Contains("SIĞINAK") || up.Contains("KAZAN") || up.Contains("JENERATÖR") || up.Contains("ELEKTRİK") || up.Contains("MEKANİK") || up.Contains("ARŞİV"))
                return ("Teknik / Servis", "Epoksi", "Su Bazlı Boya", "Alçıpan Asma Tavan");
            if (up.Contains("HOL") || up.Contains("KORİDOR") || up.Contains("LOBİ") || up.Contains("GİRİŞ") || up.Contains("MERDİVEN") || up.Contains("SAHANLIK") || up.Contains("FUAYE") || up.Contains("ANTRE") || upEn.Contains("HALL") || upEn.Contains("CORRIDOR"))
                return ("Sirkülasyon", "Seramik", "Su Bazlı Boya", "Alçıpan Asma Tavan");
            return ("Ofis / Yaşam Mahalli", "Laminat Parke", "Su Bazlı Boya", "Alçıpan Asma Tavan");
        }

        /// <summary>
        /// The ROOM_NUMBER parameter comes first, then SpatialElement.Number trimmed, else an empty
        /// string.
        /// </summary>
        private static string GetRoomNumber(Element room)
        {
            string val = GetParamText(room, BuiltInParameter.ROOM_NUMBER);
            if (!string.IsNullOrWhiteSpace(val)) return val;
            if (room is SpatialElement sp && !string.IsNullOrWhiteSpace(sp.Number)) return sp.Number.Trim();
            return string.Empty;
        }

        /// <summary>
        /// The ROOM_NAME parameter comes first, then the element name trimmed, else an empty
        /// string.
        /// </summary>
        private static string GetRoomName(Element room)
        {
            string val = GetParamText(room, BuiltInParameter.ROOM_NAME);
            if (!string.IsNullOrWhiteSpace(val)) return val;
            if (!string.IsNullOrWhiteSpace(room.Name)) return room.Name.Trim();
            return string.Empty;
        }

        /// <summary>
        /// The name of the hosting Level comes first, then a "Level" parameter looked up by name,
        /// else the fixed "Kat Belirsiz" text, so level grouping always has a key.
        /// </summary>
        private static string GetRoomLevelName(Document doc, Element room)
        {
            try
            {
                if (room.LevelId != null && GetIdValue(room.LevelId) > 0L)
                {
                    var lvl = doc.GetElement(room.LevelId) as Level;
                    if (lvl != null && !string.IsNullOrWhiteSpace(lvl.Name)) return lvl.Name;
                }
            }
            catch { }
            string look = GetLookupText(room, "Level");
            if (!string.IsNullOrWhiteSpace(look)) return look;
            return "Kat Belirsiz";
        }

        /// <summary>
        /// Level elevation in metres, or 0.0 when the room has no readable level.
        /// </summary>
        private static double GetRoomLevelElevationMeters(Document doc, Element room)
        {
            try
            {
                if (room.LevelId != null && GetIdValue(room.LevelId) > 0L)
                {
                    var lvl = doc.GetElement(room.LevelId) as Level;
                    if (lvl != null) return lvl.Elevation * FeetToMeters;
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Produces "101 - Ofis", or just the part that exists; FindRoomByLabel matches labels in
        /// this same format.
        /// </summary>
        private static string FormatRoomTitle(string number, string name)
        {
            if (string.IsNullOrWhiteSpace(number) && string.IsNullOrWhiteSpace(name)) return "(İsimsiz Mahal)";
            if (string.IsNullOrWhiteSpace(number)) return name;
            if (string.IsNullOrWhiteSpace(name)) return number;
            return number + " - " + name;
        }

        private static string FallbackDash(string value) => !string.IsNullOrWhiteSpace(value) ? value : "-";

        /// <summary>
        /// The stored string comes first, then the formatted display value for non-text parameters,
        /// trimmed; a missing parameter or any exception gives an empty string.
        /// </summary>
        private static string GetParamText(Element elem, BuiltInParameter bip)
        {
            try
            {
                var p = elem.get_Parameter(bip);
                if (p == null) return string.Empty;
                var val = p.AsString();
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                return p.AsValueString()?.Trim() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Same reading rules as GetParamText, but looks the parameter up by its display name, so a
        /// shared or project parameter can be found.
        /// </summary>
        private static string GetLookupText(Element elem, string name)
        {
            try
            {
                var p = elem.LookupParameter(name);
                if (p == null) return string.Empty;
                var val = p.AsString();
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                return p.AsValueString()?.Trim() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Raw internal units; a missing parameter or error gives 0.0, which the area checks treat
        /// as an unplaced room.
        /// </summary>
        private static double GetParamDouble(Element elem, BuiltInParameter bip)
        {
            try { return elem.get_Parameter(bip)?.AsDouble() ?? 0.0; }
            catch { return 0.0; }
        }

        /// <summary>
        /// An element counts as grouped when its group id is positive; the Try setters refuse such
        /// elements and return false.
        /// </summary>
        private static bool IsGroupedElement(Element elem)
        {
            if (elem == null) return false;
            try { return elem.GroupId != null && GetIdValue(elem.GroupId) > 0L; }
            catch { return false; }
        }

        /// <summary>
        /// Writes only a writable string parameter on a non-grouped element and returns the result
        /// of Set.
        /// </summary>
        private static bool TrySetParamText(Element elem, BuiltInParameter bip, string value)
        {
            if (IsGroupedElement(elem)) return false;
            try
            {
                var p = elem.get_Parameter(bip);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same guards as the text setter, but requires Double storage; the value must already be
        /// in internal units, such as feet for heights.
        /// </summary>
        private static bool TrySetParamDouble(Element elem, BuiltInParameter bip, double value)
        {
            if (IsGroupedElement(elem)) return false;
            try
            {
                var p = elem.get_Parameter(bip);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        /// <summary>
        /// Name-based version of the text setter, used first by TryWriteRoomParameter.
        /// </summary>
        private static bool TrySetLookupText(Element elem, string paramName, string value)
        {
            if (IsGroupedElement(elem)) return false;
            try
            {
                var p = elem.LookupParameter(paramName);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null id becomes -1, so every "&gt; 0" id check rejects it.
        /// </summary>
        private static long GetIdValue(ElementId id) => id != null ? id.Value : -1L;
        private static ElementId CreateId(long id) => new Autodesk.Revit.DB.ElementId(id);

        #endregion
    }
}
