/*
 * Runs the wall, view and sheet tools described by a StudioToolCard against a Revit document, and
 * turns each run into a ToolExecutionReport made of PASS, WARN, FAIL or INFO rows. Most Run
 * methods follow one pattern: read options from ToolActionPayload, collect and filter elements
 * with FilteredElementCollector, open a Transaction when a sub-action or flag asks for model
 * changes, and commit it only when at least one change was counted, rolling it back otherwise.
 * Rows and the pass, warn and fail counters are built in the same loop that makes the changes. Two
 * methods hand their work to RoomBookService and LogoToVectorService. The private helpers at the
 * end handle id conversion, tolerant parameter reads, unique naming and bounding-box math.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Core;
using Veltavex.Tools.LogoToVector;
using Veltavex.Tools.RoomBookAutopilot;
using Veltavex.Tools.ViewportLine;
using Veltavex.Tools.WallAreaCalculator;

namespace Veltavex.Revit.Engines;

public static class WallViewSheetEngines
{
    /// <summary>
    /// Revit stores lengths internally in decimal feet and areas in square feet, and these factors
    /// convert them to metric. For example, 100 sq ft × 0.09290304 = 9.290304 m² and 10 ft × 304.8
    /// = 3048 mm. Millimetre inputs are divided by FeetToMm to get feet.
    /// </summary>
    private const double SqFtToSqM = 0.09290304;
    private const double FeetToMeters = 0.3048;
    private const double FeetToCm = 30.48;
    private const double FeetToMm = 304.8;

    /// <summary>
    /// Measures net, gross, opening (cut) and double-face areas for the filtered walls, and can
    /// write one chosen metric into a wall parameter. It returns per-type summary rows followed by
    /// per-wall rows. Areas stay in square feet during the whole calculation and are turned into
    /// the effective display unit only when text is built.
    /// </summary>
    public static ToolExecutionReport RunWallAreaCalculator(Document doc, StudioToolCard tool, string? argument = null)
    {
        // Every option has a default, so a missing key falls back to all walls, all levels, no
        // type filter, the net metric and the Comments parameter. The level default matches one of
        // the all-levels labels tested in hasLevelFilter.
        var parsed = ToolActionPayload.Parse(argument);
        string scopeMode = parsed.GetString("scope_mode", "all");
        string levelFilter = parsed.GetString("level_filter", "Tüm Katlar");
        string typeFilter = parsed.GetString("type_filter", "");
        string metricMode = parsed.GetString("metric_mode", "net");
        string targetParam = parsed.GetString("target_param", "Comments");
        string displayUnit = parsed.GetString("display_unit", "auto");
        var deductOpen = parsed.GetBool("deduct_openings", true);
        var excludeCurtain = parsed.GetBool("exclude_curtain", true);
        var includeStacked = parsed.GetBool("include_stacked", true);
        // Four different spellings turn on the opening-only filter. With it on, walls that have
        // neither inserts nor a positive cut area are dropped before they reach any total or row.
        bool onlyOpenings = parsed.GetBool("only_openings", false) ||
                            parsed.GetBool("with_openings", false) ||
                            string.Equals(parsed.GetString("opening_filter", ""), "with_openings", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(parsed.GetString("opening_filter", ""), "only_openings", StringComparison.OrdinalIgnoreCase);
        // Writing happens when the write_param flag or the write_comments sub-action is given. The
        // exact probe defaults to true, so by default a transaction is opened even for a run that
        // writes nothing, and it is rolled back at the end.
        var writeParam = parsed.GetBool("write_param", false) || string.Equals(parsed.subAction, "write_comments", StringComparison.OrdinalIgnoreCase);
        var exactProbe = parsed.GetBool("exact_probe", true) || string.Equals(parsed.subAction, "exact_probe", StringComparison.OrdinalIgnoreCase);

        // The project's area unit mode feeds the display-unit resolution, so an 'auto' display
        // unit can follow the document. unitSym is used only in the summary line.
        string projectUnit = Veltavex.Tools.WallAreaCalculator.WallAreaService.DetectProjectAreaUnitMode(doc);
        string effectiveUnit = Veltavex.Tools.WallAreaCalculator.WallAreaMath.ResolveEffectiveDisplayUnit(displayUnit, projectUnit);
        string unitSym = Veltavex.Tools.WallAreaCalculator.WallAreaMath.GetAreaUnitSymbol(effectiveUnit);

        // A null set means there is no selection filter. An empty selection list is treated
        // exactly like no selection.
        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        // With the selected scope but nothing selected, the method stops early with one warning.
        // It does not fall back to the whole model.
        if (string.Equals(scopeMode, "selected", StringComparison.OrdinalIgnoreCase) && selectedIdSet is null)
        {
            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                warnCount = 1,
                summary = "Seçili duvar bulunamadı; 'Seçili Duvarlar' kapsamı tüm modele genişletilmedi.",
                rows = new List<ToolResultRow>()
            };
        }

        // The active_view scope collects only the walls visible in the active view, and falls back
        // to the whole document when no view is active. Any other scope value, including
        // 'selected', starts from all walls and relies on the id set in the filter loop.
        IEnumerable<Wall> wallsSource = string.Equals(scopeMode, "active_view", StringComparison.OrdinalIgnoreCase) && doc.ActiveView is not null
            ? new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList()
            : new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList();

        // Maps level ids to level names, which are used both for the level filter and for row
        // labels. Unnamed levels get the placeholder 'Kat'.
        var allLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToDictionary(l => GetIdValue(l.Id), l => l.Name ?? "Kat");

        // A blank filter, 'Tüm Katlar' or 'All' means no level filtering. All three are compared
        // case-insensitively.
        bool hasLevelFilter = !string.IsNullOrWhiteSpace(levelFilter) &&
                              !string.Equals(levelFilter, "Tüm Katlar", StringComparison.OrdinalIgnoreCase) &&
                              !string.Equals(levelFilter, "All", StringComparison.OrdinalIgnoreCase);

        int skippedCurtain = 0;
        var wallsList = new List<Wall>();

        foreach (Wall w in wallsSource)
        {
            // The filters run in this order: selection, curtain walls (the only ones counted, in
            // skippedCurtain), stacked walls, level name, then type name.
            if (selectedIdSet is not null && !selectedIdSet.Contains(GetIdValue(w.Id))) continue;
            if (excludeCurtain && w.WallType?.Kind == WallKind.Curtain)
            {
                skippedCurtain++;
                continue;
            }
            if (!includeStacked && w.WallType?.Kind == WallKind.Stacked) continue;
            if (hasLevelFilter)
            {
                // A wall passes the level filter on an exact or substring match of its level name,
                // ignoring case, so the filter 'Kat 1' also accepts 'Kat 10'. A wall whose level
                // is not found gets an empty name and is dropped.
                string wLvlName = allLevels.TryGetValue(GetIdValue(w.LevelId), out var ln) ? ln : "";
                if (!string.Equals(wLvlName, levelFilter, StringComparison.OrdinalIgnoreCase) &&
                    wLvlName.IndexOf(levelFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            }
            if (!string.IsNullOrWhiteSpace(typeFilter))
            {
                // Type filtering is a case-insensitive substring match on the resolved type name.
                // That name falls back to the element name when the type cannot be read.
                string tName = GetElementTypeName(doc, w);
                if (tName.IndexOf(typeFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            }
            wallsList.Add(w);
        }

        int pass = 0, warn = 0, fail = 0, written = 0;
        int wallsAnalyzed = 0, totalOpenings = 0;
        double totalNet = 0d, totalGross = 0d, totalDoubleFace = 0d, totalLengthM = 0d;

        // Per-type aggregates keyed by type name, ignoring case: the first wall's id, the wall
        // count, a thickness, and the summed length and areas. Walls with different type ids but
        // the same name merge into one entry.
        var byType = new Dictionary<string, (long firstId, int count, double thickness, double modelLength, double modelNet, double modelGross, double modelDoubleFace)>(StringComparer.OrdinalIgnoreCase);
        var measurements = new List<Veltavex.Tools.WallAreaCalculator.WallAreaMath.WallMeasurementResult>();
        // rowMap holds one row per wall id. The rows are emitted later in the order returned by
        // SortMeasurementsOpeningsFirst, not in collection order.
        var rowMap = new Dictionary<long, ToolResultRow>();

        // One outer transaction serves both the exact probe and parameter writing. If Start throws
        // or does not return Started, txStarted stays false and both features are skipped
        // silently, while the measurement still runs.
        bool canWrite = writeParam || exactProbe;
        Transaction? wTx = null;
        bool txStarted = false;
        if (canWrite)
        {
            try
            {
                wTx = new Transaction(doc, "Veltavex - Wall Area Write");
                txStarted = wTx.Start() == TransactionStatus.Started;
            }
            catch
            {
                txStarted = false;
            }
        }

        try
        {
            foreach (Wall w in wallsList)
            {
                long eid = GetIdValue(w.Id);
                // HOST_AREA_COMPUTED is the wall's computed area in square feet, and negative
                // values are clamped to zero. A missing or unreadable parameter reads as 0 through
                // GetParamDouble.
                double rawNetSqFt = Math.Max(0.0, GetParamDouble(w, BuiltInParameter.HOST_AREA_COMPUTED));
                double netSqM = rawNetSqFt * SqFtToSqM;
                double lengthM = GetParamDouble(w, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToMeters;
                double heightM = GetParamDouble(w, BuiltInParameter.WALL_USER_HEIGHT_PARAM) * FeetToMeters;
                // When the user height is missing or at most 1 cm, the height is derived as area
                // over length: 27 m² over 10 m gives 2.7 m. If that cannot be done either, 3.0 m
                // is assumed. This height feeds only the gross estimate and the row text.
                if (heightM <= 0.01) heightM = (netSqM > 0.01 && lengthM > 0.05) ? netSqM / lengthM : 3.0;
                // Wall.Width is in feet, so a width of 0.656 ft becomes 20.0 cm here.
                double thicknessCm = w.Width * FeetToCm;
                // The double-face value is twice the net area and stays in square feet, the same
                // unit as rawNetSqFt. Every formatter call in this method receives values in that
                // unit.
                double doubleFaceSqM = rawNetSqFt * 2.0;

                // Insert ids come from WallAreaService. Their count drives the opening total, the
                // exact probe and the opening-only filter.
                var insertIds = Veltavex.Tools.WallAreaCalculator.WallAreaService.DiscoverWallInsertIds(doc, w);
                int inserts = insertIds.Count;
                // Gross is first estimated as length × height converted back to square feet (10 m
                // × 2.7 m = 27 m² ≈ 290.6 sq ft). It is never taken below the net area, so cutSqFt
                // cannot go negative.
                double estSqM = lengthM * heightM / SqFtToSqM;
                double grossWithInserts = Math.Max(rawNetSqFt, estSqM);

                // The exact probe needs the started transaction, at least one insert, and a wall
                // that is not in a group. Its result replaces the estimate only when it is not
                // smaller than the net area, and any exception leaves the estimate in place.
                if (exactProbe && txStarted && inserts > 0 && !IsGroupedElement(w))
                {
                    try
                    {
                        // The sub-transaction nests inside wTx. Rolling it back restores the
                        // deleted inserts before the next wall is measured, so the probe leaves no
                        // change in the model.
                        using var st = new SubTransaction(doc);
                        if (st.Start() == TransactionStatus.Started)
                        {
                            doc.Delete(insertIds);
                            // Regeneration updates the computed area after the deletion, so the
                            // value read next is the wall's area without any inserts.
                            doc.Regenerate();
                            double freshArea = GetParamDouble(w, BuiltInParameter.HOST_AREA_COMPUTED);
                            if (freshArea >= rawNetSqFt) grossWithInserts = freshArea;
                            st.RollBack();
                        }
                    }
                    catch { }
                }

                // Cut area is the part of gross that is not in net. A tolerance of 1e-6 sq ft
                // treats rounding noise as no opening in the opening-only test.
                double cutSqFt = Math.Max(0.0, grossWithInserts - rawNetSqFt);

                // Walls skipped here count toward no total, no type aggregate and no row.
                if (onlyOpenings && inserts == 0 && cutSqFt <= 0.000001) continue;

                wallsAnalyzed++;
                totalOpenings += inserts;
                // The chosen metric follows this order: double_face first; then gross, which also
                // covers every other mode when openings are not deducted; then cut; otherwise net.
                // For example, metric 'cut' with deduct_openings false yields the gross area, not
                // the cut area.
                double displayNet = deductOpen ? rawNetSqFt : grossWithInserts;
                double displayMetric = string.Equals(metricMode, "double_face", StringComparison.OrdinalIgnoreCase) ? doubleFaceSqM
                    : string.Equals(metricMode, "gross", StringComparison.OrdinalIgnoreCase) || !deductOpen ? grossWithInserts
                    : string.Equals(metricMode, "cut", StringComparison.OrdinalIgnoreCase) ? cutSqFt
                    : displayNet;

                long typeId = GetIdValue(w.GetTypeId());
                string typeName = GetElementTypeName(doc, w);
                // A wall whose level is missing or unnamed is labelled 'Kat Tanımsız' here, unlike
                // the empty name used by the level filter.
                string levelName = allLevels.TryGetValue(GetIdValue(w.LevelId), out var lvlNm) && !string.IsNullOrWhiteSpace(lvlNm) ? lvlNm : "Kat Tanımsız";
                // Totals and type aggregates are added before the fail check, so walls with no
                // measurable area still count in the sums, the type counts and the summary wall
                // count.
                totalNet += rawNetSqFt; totalGross += grossWithInserts; totalDoubleFace += doubleFaceSqM; totalLengthM += lengthM;

                // A new type entry starts with this wall's id and thickness. Later walls keep the
                // first id but replace the thickness whenever theirs is positive, so the reported
                // thickness is the last positive one seen.
                if (!byType.TryGetValue(typeName, out var agg)) agg = (typeId, 0, thicknessCm, 0d, 0d, 0d, 0d);
                byType[typeName] = (
                    agg.firstId,
                    agg.count + 1,
                    thicknessCm > 0 ? thicknessCm : agg.thickness,
                    agg.modelLength + lengthM,
                    agg.modelNet + rawNetSqFt,
                    agg.modelGross + grossWithInserts,
                    agg.modelDoubleFace + doubleFaceSqM
                );

                // The gross value is converted to square metres so the fail test can compare net
                // and gross against the same 0.01 m² threshold.
                double measSqM = grossWithInserts * SqFtToSqM;
                // Name and TypeName both carry the type name. In this method the list is used only
                // to order the output rows.
                measurements.Add(new Veltavex.Tools.WallAreaCalculator.WallAreaMath.WallMeasurementResult
                {
                    Id = eid,
                    Name = typeName,
                    TypeName = typeName,
                    LevelName = levelName,
                    Net = rawNetSqFt,
                    Cut = cutSqFt,
                    WithoutInserts = grossWithInserts,
                    ExactProbe = exactProbe,
                    InsertCount = inserts
                });

                // A wall fails only when both net and gross are at most 0.01 m², which is about
                // 0.1076 sq ft. Its FAIL row is stored, and the write step is never reached for
                // it.
                if (netSqM <= 0.01 && measSqM <= 0.01)
                {
                    fail++;
                    rowMap[eid] = new ToolResultRow
                    {
                        elementId = eid,
                        code = $"WLL-AREA-00",
                        name = typeName,
                        category = $"Wall • {levelName}",
                        metric = WallAreaMath.FormatAreaInDisplayUnit(0.0, effectiveUnit),
                        status = "FAIL",
                        detail = $"Geometrisi veya alanı hesaplanamayan duvar (Kalınlık: {thicknessCm:F1} cm, Uzunluk: {lengthM:F2} m)."
                    };
                    continue;
                }

                bool paramWritten = false;
                // A parameter is written only inside the started transaction, only for a non-blank
                // target name, and never on elements that belong to a group.
                if (writeParam && txStarted && !string.IsNullOrWhiteSpace(targetParam) && !IsGroupedElement(w))
                {
                    try
                    {
                        // The lookup by name is tried first. When the target is 'Comments' and the
                        // lookup misses, the built-in instance comments parameter is used instead.
                        Parameter? p = w.LookupParameter(targetParam);
                        if (p is null && string.Equals(targetParam, "Comments", StringComparison.OrdinalIgnoreCase))
                            p = w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);

                        if (p is not null && !p.IsReadOnly)
                        {
                            // A double parameter receives the raw square-foot metric. A string
                            // parameter gets labelled text, for example 'Net: … (Net:… / Brüt:…)',
                            // built from display-unit values. Other storage types are left
                            // unchanged and count as not written.
                            if (p.StorageType == StorageType.Double) paramWritten = p.Set(displayMetric);
                            else if (p.StorageType == StorageType.String)
                            {
                                string label = string.Equals(metricMode, "double_face", StringComparison.OrdinalIgnoreCase) ? "Çift Yüz" :
                                               string.Equals(metricMode, "gross", StringComparison.OrdinalIgnoreCase) ? "Brüt" :
                                               string.Equals(metricMode, "cut", StringComparison.OrdinalIgnoreCase) ? "Boşluk" : "Net";
                                string disp = WallAreaMath.FormatAreaInDisplayUnit(displayMetric, effectiveUnit);
                                string dispNet = WallAreaMath.FormatAreaInDisplayUnit(rawNetSqFt, effectiveUnit);
                                string dispGross = WallAreaMath.FormatAreaInDisplayUnit(grossWithInserts, effectiveUnit);
                                paramWritten = p.Set($"{label}: {disp} (Net:{dispNet} / Brüt:{dispGross})");
                            }
                            if (paramWritten) written++;
                        }
                    }
                    catch { paramWritten = false; }
                }

                // A wall is PASS when its net area is at least 0.1 m² and its thickness at least 5
                // cm. A wall below either limit but above the fail threshold is a WARN.
                bool rich = netSqM >= 0.1 && thicknessCm >= 5d;
                if (rich) pass++; else warn++;

                string netStr = WallAreaMath.FormatAreaInDisplayUnit(rawNetSqFt, effectiveUnit);
                string grossStr = WallAreaMath.FormatAreaInDisplayUnit(grossWithInserts, effectiveUnit);
                string facesStr = WallAreaMath.FormatAreaInDisplayUnit(doubleFaceSqM, effectiveUnit);
                string writeTag = paramWritten ? $" • [{targetParam} Yazıldı]" : "";

                rowMap[eid] = new ToolResultRow
                {
                    elementId = eid,
                    code = paramWritten ? "WLL-WRT" : "WLL-AREA",
                    name = typeName,
                    category = $"Wall • {levelName}",
                    metric = $"Net: {netStr} | Brüt: {grossStr} | Çift Yüz: {facesStr}",
                    status = rich ? "PASS" : "WARN",
                    detail = $"Kalınlık: {thicknessCm:F1} cm | Boy: {lengthM:F2} m | Yükseklik: {heightM:F2} m | Boşluk (Insert): {inserts} adet{writeTag}"
                };
            }

            // Changes are kept only when writing was requested and at least one parameter changed.
            // A probe-only run always ends in a rollback.
            if (wTx is not null && txStarted)
            {
                if (writeParam && written > 0) wTx.Commit(); else wTx.RollBack();
            }
        }
        catch
        {
            // Any exception in the loop rolls the whole transaction back, but the rows and totals
            // built so far are still reported.
            if (wTx is not null && txStarted) { try { wTx.RollBack(); } catch { } }
        }
        finally { wTx?.Dispose(); }

        var rows = new List<ToolResultRow>();
        int typeIndex = 0;
        // Type summary rows come first, ordered by summed net area with the largest first. Each
        // one is PASS and adds to the pass count, so the report's pass total includes types as
        // well as walls.
        foreach (var kv in byType.OrderByDescending(k => k.Value.modelNet))
        {
            typeIndex++;
            var t = kv.Value;
            string tNet = WallAreaMath.FormatAreaInDisplayUnit(t.modelNet, effectiveUnit);
            string tGross = WallAreaMath.FormatAreaInDisplayUnit(t.modelGross, effectiveUnit);
            string tFaces = WallAreaMath.FormatAreaInDisplayUnit(t.modelDoubleFace, effectiveUnit);
            rows.Add(new ToolResultRow
            {
                elementId = t.firstId > 0 ? t.firstId : 0,
                code = $"TYP-{typeIndex:D2}",
                name = $"[TİP ÖZETİ] {kv.Key} ({t.count} Adet)",
                category = "Duvar Tipi Metraj Özeti",
                metric = $"Net: {tNet} | Brüt: {tGross} | Çift Yüz: {tFaces}",
                status = "PASS",
                detail = $"Toplam Uzunluk: {t.modelLength:N2} m | Kalınlık: {t.thickness:F1} cm | Çift Yüz Sıva/Boya: {tFaces}"
            });
            pass++;
        }

        // Wall rows follow in the order produced by SortMeasurementsOpeningsFirst, looked up by
        // wall id. A measurement without a stored row is skipped.
        foreach (var m in WallAreaMath.SortMeasurementsOpeningsFirst(measurements))
        {
            if (rowMap.TryGetValue(m.Id, out var r)) rows.Add(r);
        }

        string totalNetStr = WallAreaMath.FormatAreaInDisplayUnit(totalNet, effectiveUnit);
        string totalGrossStr = WallAreaMath.FormatAreaInDisplayUnit(totalGross, effectiveUnit);
        string totalFacesStr = WallAreaMath.FormatAreaInDisplayUnit(totalDoubleFace, effectiveUnit);

        string suffix = onlyOpenings ? " • Yalnızca boşluklu duvarlar" : "";
        // The write count appears in the summary whenever writing was requested, even when it is
        // zero.
        string writeInfo = writeParam ? $" • {written} duvara '{targetParam}' yazıldı" : "";

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"{wallsAnalyzed} duvar ({byType.Count} tip, {totalOpenings} boşluk, Birim: {unitSym}) hesaplandı • Net: {totalNetStr} • Brüt: {totalGrossStr} • Çift Yüz: {totalFacesStr} • Boy: {totalLengthM:N2} m{suffix}{writeInfo}.",
            rows = rows
        };
    }

    /// <summary>
    /// Creates or audits four interior elevations (N, S, E, W) for each room. When wall types are
    /// named or no room is in scope, it also handles single elevations per wall. Each new view gets
    /// a unique name, the sheet scale and a widened crop box, and can be placed on sheets before
    /// the single transaction is committed.
    /// </summary>
    public static ToolExecutionReport RunWallElevations(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);

        string elevTypeName = parsed.GetString("elevation_type", "");
        // Offsets are in millimetres. wall_off_mm shifts the wall elevation marker off the wall
        // (negative by default). The side and vertical offsets widen the crop box and are used as
        // absolute values.
        double wallOffMm = parsed.GetDouble("wall_off_mm", -400.0);
        double sideOffMm = parsed.GetDouble("side_off_mm", 200.0);
        double vertOffMm = parsed.GetDouble("vert_off_mm", 200.0);
        var selectedLevels = parsed.GetList("levels");
        var selectedWallTypes = parsed.GetList("wall_types");
        var skipExisting = parsed.GetBool("skip_exist", true);
        var excludeCurtain = parsed.GetBool("exclude_curtain", true);
        var placeOnSheet = parsed.GetBool("place_on_sheet", false);
        string sheetPrefix = parsed.GetString("sheet_prefix", "IC-");
        // The sheet scale falls back to 50 when WallElevationRules cannot parse the text. The
        // sheet start number is at least 1, and the gap is clamped to 6–80 mm, so a value of 100
        // becomes 80.
        int sheetScale = Veltavex.Tools.WallElevations.WallElevationRules.ParseScaleDenominator(parsed.GetString("sheet_scale", "50"), 50);
        int sheetStart = Math.Max(1, parsed.GetInt("sheet_start_number", 1));
        double sheetGapMm = Math.Max(6.0, Math.Min(80.0, parsed.GetDouble("sheet_gap_mm", 18.0)));

        // Views are created only for the create_elevations or run sub-actions. Any other
        // sub-action produces the same rows as a naming plan and changes nothing.
        bool createRequested = string.Equals(parsed.subAction, "create_elevations", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(parsed.subAction, "run", StringComparison.OrdinalIgnoreCase);

        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        var rows = new List<ToolResultRow>();

        var allLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToDictionary(l => GetIdValue(l.Id), l => l.Name ?? "Kat");
        // Rooms are kept when they are in the selection (if there is one) and, when a level list
        // is given, when any listed level matches the room's level name exactly or as a substring.
        // With no level list, rooms on all levels are kept.
        var allRooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements()
            .Where(r => 
            {
                if (selectedIdSet is not null && !selectedIdSet.Contains(GetIdValue(r.Id))) return false;
                if (selectedLevels.Count > 0)
                {
                    string lvlName = allLevels.TryGetValue(GetIdValue(r.LevelId), out var ln) ? ln : "";
                    if (!selectedLevels.Any(sl => string.Equals(sl, lvlName, StringComparison.OrdinalIgnoreCase) || lvlName.IndexOf(sl, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
                }
                return true;
            }).ToList();

        // existingViews holds the names of non-template elevation views for the prefix test.
        // existingNames is a case-insensitive set built from it, and every newly created name is
        // added to it so that later views cannot take the same name.
        var existingViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.ViewType == ViewType.Elevation).Select(v => v.Name ?? string.Empty).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var existingNames = new HashSet<string>(existingViews, StringComparer.OrdinalIgnoreCase);

        var elevTypes = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(vft => vft.ViewFamily == ViewFamily.Elevation).ToList();
        ViewFamilyType? chosenElevType = null;
        if (!string.IsNullOrWhiteSpace(elevTypeName))
        {
            // A requested elevation type is matched by exact or substring name. If none matches,
            // RoomBookRules chooses a preferred type id, and the first elevation type is the last
            // fallback. With no elevation family types at all, nothing can be created.
            chosenElevType = elevTypes.FirstOrDefault(vft => string.Equals(vft.Name, elevTypeName, StringComparison.OrdinalIgnoreCase) ||
                                                            (vft.Name is not null && vft.Name.IndexOf(elevTypeName, StringComparison.OrdinalIgnoreCase) >= 0));
        }
        if (chosenElevType is null && elevTypes.Count > 0)
        {
            long preferredElevId = RoomBookRules.SelectPreferredElevationTypeId(elevTypes.Select(et => new ElevationTypeCandidateDto { Id = GetIdValue(et.Id), Name = et.Name ?? string.Empty }), null);
            chosenElevType = elevTypes.FirstOrDefault(vft => GetIdValue(vft.Id) == preferredElevId) ?? elevTypes.FirstOrDefault();
        }

        var allPlans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(vp => !vp.IsTemplate && vp.ViewType == ViewType.FloorPlan).ToList();
        // The anchor plan is the active view when it is a plan, otherwise the first floor plan. It
        // is used when a room's level has no floor plan and as the host plan for every wall
        // elevation.
        ViewPlan? anchorPlan = (doc.ActiveView as ViewPlan) ?? allPlans.FirstOrDefault();

        var dirs = new[] { "N", "S", "E", "W" };
        int passCount = 0, warnCount = 0, failCount = 0;
        int created = 0, skipped = 0, planned = 0, missingFaces = 0, sheetPlaced = 0;

        var createdViewsForSheets = new List<(string ctx, View view)>();
        // Millimetre inputs become feet: -400 mm / 304.8 ≈ -1.312 ft and 200 mm ≈ 0.656 ft. Only
        // the wall offset keeps its sign.
        double wallOffFt = wallOffMm / FeetToMm;
        double sideOffFt = Math.Abs(sideOffMm) / FeetToMm;
        double vertOffFt = Math.Abs(vertOffMm) / FeetToMm;

        Transaction? eTx = null;
        bool txStarted = false;
        // A transaction is opened only for a create request when both an elevation type and an
        // anchor plan exist.
        if (createRequested && chosenElevType is not null && anchorPlan is not null)
        {
            try
            {
                eTx = new Transaction(doc, "Veltavex - Create Wall Elevations");
                txStarted = eTx.Start() == TransactionStatus.Started;
            }
            catch
            {
                txStarted = false;
            }
        }

        try
        {
            foreach (var room in allRooms)
            {
                // ROOM_AREA is zero for unplaced or unbounded rooms. Such rooms get a FAIL row and
                // no elevations.
                double roomSizeSqM = GetParamDouble(room, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
                string roomNo = GetParamText(room, BuiltInParameter.ROOM_NUMBER);
                string roomName = GetParamText(room, BuiltInParameter.ROOM_NAME);

                if (roomSizeSqM <= 0.01)
                {
                    failCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(room.Id),
                        code = "ELV-RM-00",
                        name = $"{roomNo} - {roomName}".Trim(new[] { ' ', '-' }),
                        category = "Rooms (İç Cephe)",
                        metric = "0.00 m²",
                        status = "FAIL",
                        detail = "Yerleşmemiş veya kapalı sınırı olmayan mahal için iç cephe görünüşü oluşturulamaz."
                    });
                    continue;
                }

                // A blank room number becomes 'RM' plus the element id, and a blank name becomes
                // 'Mahal'. This gives base names such as 'IE_101_Lobby'; each direction adds '_N',
                // '_S', '_E' or '_W'.
                string cleanNo = string.IsNullOrWhiteSpace(roomNo) ? $"RM{GetIdValue(room.Id)}" : roomNo.Trim();
                string cleanName = string.IsNullOrWhiteSpace(roomName) ? "Mahal" : roomName.Trim();
                string basePrefix = $"IE_{cleanNo}_{cleanName}";

                var missingDirs = new List<string>();
                var createdFaces = new List<string>();
                var createdElevIds = new List<long>();

                // The host plan is the first floor plan whose generating level is the room's
                // level, falling back to the anchor plan.
                ViewPlan activeOrFirst = allPlans.FirstOrDefault(vp => vp.GenLevel is not null && GetIdValue(vp.GenLevel.Id) == GetIdValue(room.LevelId)) ?? anchorPlan!;
                ElevationMarker? mainMarker = null;
                // The marker origin is the room's location point, else the centre of its bounding
                // box, else the origin. One marker is created on first need for each room and
                // shared by its four directions when it has enough slots.
                XYZ centerPt = (room.Location as LocationPoint)?.Point ?? GetBoundingCenter(room.get_BoundingBox(null)) ?? XYZ.Zero;

                for (int i = 0; i < dirs.Length; i++)
                {
                    string dir = dirs[i];
                    // planned counts every direction that is checked, including directions skipped
                    // because they already exist.
                    planned++;
                    string expName = $"{basePrefix}_{dir}";
                    // A direction counts as existing on an exact name match. It also counts when
                    // any elevation name starts with this room's "IE_{number}_" prefix and ends
                    // with "_N"/"_S"/"_E"/"_W", so a renamed room still matches its own views.
                    bool exists = existingNames.Contains(expName) ||
                                  existingViews.Any(ev => ev.StartsWith("IE_" + cleanNo + "_", StringComparison.OrdinalIgnoreCase) && ev.EndsWith("_" + dir, StringComparison.OrdinalIgnoreCase));

                    // With skip_exist on, an existing direction is skipped before creation and is
                    // counted neither as created nor as missing.
                    if (exists && skipExisting) continue;

                    // When creation is not requested or fails, control falls through to the
                    // missing check. A direction that exists but was not skipped is then not
                    // reported as missing.
                    if (createRequested && txStarted && chosenElevType is not null && activeOrFirst is not null)
                    {
                        try
                        {
                            if (mainMarker is null)
                            {
                                // Room markers use a fixed scale of 50. The sheet scale is applied
                                // to each created view afterwards.
                                mainMarker = ElevationMarker.CreateElevationMarker(doc, chosenElevType.Id, centerPt, 50);
                            }

                            ViewSection? newElevView = null;

                            // A marker with four or more slots gets each direction in its matching
                            // slot; the slots' view directions (toward the viewer) point W, N, E,
                            // S, and the N view looks at the north wall, so its direction points S
                            // (as below): N, S, E, W → 3, 1, 0, 2. Otherwise a single-slot marker
                            // is used per direction and then rotated to face the wall.
                            int slot = dir switch { "N" => 3, "S" => 1, "E" => 0, "W" => 2, _ => i };
                            // Slot-based creation needs a marker with at least four slots whose
                            // target slot is still free.
                            if (mainMarker.MaximumViewCount >= 4 && slot < mainMarker.MaximumViewCount && mainMarker.IsAvailableIndex(slot))
                            {
                                newElevView = mainMarker.CreateElevation(doc, activeOrFirst.Id, slot);
                            }
                            else
                            {
                                // The shared marker is reused for a single-slot view only while it
                                // has no views yet. Every other direction gets its own new marker
                                // at the same centre point.
                                ElevationMarker targetMarker = (mainMarker.MaximumViewCount >= 1 && mainMarker.CurrentViewCount == 0 && mainMarker.IsAvailableIndex(0)) 
                                                               ? mainMarker 
                                                               : ElevationMarker.CreateElevationMarker(doc, chosenElevType.Id, centerPt, 50);

                                if (targetMarker.MaximumViewCount >= 1 && targetMarker.IsAvailableIndex(0))
                                {
                                    newElevView = targetMarker.CreateElevation(doc, activeOrFirst.Id, 0);
                                    if (newElevView is not null)
                                    {
                                        XYZ faceDir = dir switch
                                        {
                                            "N" => new XYZ(0, -1, 0),
                                            "S" => new XYZ(0, 1, 0),
                                            "E" => new XYZ(-1, 0, 0),
                                            "W" => new XYZ(1, 0, 0),
                                            _ => new XYZ(0, -1, 0)
                                        };
                                        // AlignElevationMarker turns the single-slot marker so the
                                        // new view faces the chosen direction from the room
                                        // centre.
                                        Veltavex.Tools.WallElevations.WallElevationService.AlignElevationMarker(doc, targetMarker.Id, newElevView, centerPt, faceDir);
                                    }
                                }
                            }

                            if (newElevView is not null)
                            {
                                // The unique name is taken from existingNames before the new name
                                // is added there, so an existing 'IE_101_Lobby_N' yields
                                // 'IE_101_Lobby_N_2'. If the rename fails, Revit's default name
                                // stays, but the planned name is still recorded as taken.
                                string uniqueName = EnsureUniqueViewName(existingNames, expName);
                                try { ((Element)newElevView).Name = uniqueName; } catch { }

                                // The view template is removed before the scale is set, so the
                                // view's own scale is what the template would otherwise control.
                                // Any failure here is ignored, and the view keeps its current
                                // scale.
                                if (sheetScale > 0)
                                {
                                    try
                                    {
                                        if (newElevView.ViewTemplateId != ElementId.InvalidElementId)
                                        {
                                            newElevView.ViewTemplateId = ElementId.InvalidElementId;
                                        }
                                        newElevView.Scale = sheetScale;
                                    }
                                    catch { }
                                }

                                // The crop box grows on the left and right by the side offset and
                                // on the top and bottom by the vertical offset, as
                                // AdjustElevationCropBox does.
                                AdjustElevationCropBox(newElevView, sideOffFt, vertOffFt);

                                existingNames.Add(uniqueName);
                                createdFaces.Add(dir);
                                createdElevIds.Add(GetIdValue(newElevView.Id));
                                // The sheet context key pairs the room id with the direction, for
                                // example '1234_N', and is passed to the sheet placement service.
                                createdViewsForSheets.Add(($"{GetIdValue(room.Id)}_{dir}", newElevView));
                                created++;
                                // continue skips the missing check, so a created direction is
                                // never reported as missing.
                                continue;
                            }
                        }
                        catch { }
                    }

                    if (!exists)
                    {
                        missingDirs.Add(dir);
                        missingFaces++;
                    }
                }

                // A room is complete when no direction ended up missing, which covers directions
                // that existed or were created. A complete room adds a pass and any other room
                // adds a warn.
                bool isComplete = missingDirs.Count == 0;
                if (isComplete) passCount++; else warnCount++;

                string status = $"{basePrefix}_N/S/E/W";
                // The metric text shows how many faces were created when any were. Otherwise it
                // shows ready faces out of four, so one missing direction gives '3/4'.
                string metricText = createdFaces.Count > 0 ? $"+{createdFaces.Count} Görünüş Üretildi" : $"{4 - missingDirs.Count}/4 Görünüş Hazır";
                string detail = createdFaces.Count > 0
                    ? $"{createdFaces.Count} iç cephe görünüşü oluşturuldu ({string.Join(", ", createdFaces.Select(d => basePrefix + "_" + d))}) • Crop Offset: Yan {sideOffMm:0} mm, Düşey {vertOffMm:0} mm."
                    : isComplete
                        ? $"4 yönlü iç cephe görünüşleri ({status}) modelde mevcut." 
                        : $"Adlandırma Planı: {status} • Eksik yönler ({missingDirs.Count}/4): {string.Join(", ", missingDirs.Select(d => basePrefix + "_" + d))}";

                // The row points at the first created elevation if there is one, otherwise at the
                // room itself.
                rows.Add(new ToolResultRow
                {
                    elementId = createdElevIds.Count > 0 ? createdElevIds[0] : GetIdValue(room.Id),
                    code = createdFaces.Count > 0 ? "ELV-NEW" : isComplete ? "ELV-OK" : "ELV-PLN",
                    name = $"{cleanNo} - {cleanName}",
                    category = "Interior Elevation Planı",
                    metric = metricText,
                    status = isComplete ? "PASS" : "WARN",
                    detail = detail
                });
            }

            // The wall elevations run when no room is in scope or when wall types were named. At
            // most 50 walls that pass the filters and have a location curve are processed, in
            // collector order.
            if (allRooms.Count == 0 || selectedWallTypes.Count > 0)
            {
                var wallsSource = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => 
                {
                    if (selectedIdSet is not null && !selectedIdSet.Contains(GetIdValue(w.Id))) return false;
                    if (excludeCurtain && w.WallType?.Kind == WallKind.Curtain) return false;
                    if (selectedLevels.Count > 0)
                    {
                        string lvl = allLevels.TryGetValue(GetIdValue(w.LevelId), out var ln) ? ln : "";
                        if (!selectedLevels.Any(sl => string.Equals(sl, lvl, StringComparison.OrdinalIgnoreCase) || lvl.IndexOf(sl, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
                    }
                    if (selectedWallTypes.Count > 0)
                    {
                        string wt = GetElementTypeName(doc, w);
                        if (!selectedWallTypes.Any(st => string.Equals(st, wt, StringComparison.OrdinalIgnoreCase) || wt.IndexOf(st, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
                    }
                    return w.Location is LocationCurve;
                }).Take(50).ToList();

                foreach (var wall in wallsSource)
                {
                    long wId = GetIdValue(wall.Id);
                    string typeNm = GetElementTypeName(doc, wall);
                    // Wall views are named 'WE_{id}_{type}'. An existing view with exactly that
                    // name is the only thing checked to decide whether to skip.
                    string wallView = $"WE_{wId}_{typeNm}";

                    planned++;

                    // An existing wall view is reported as PASS without creating anything. With
                    // skip_exist off, another view is created under a suffixed name.
                    if (existingNames.Contains(wallView) && skipExisting)
                    {
                        passCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = wId,
                            code = "ELV-W-OK",
                            name = wallView,
                            category = "Wall Elevation",
                            metric = "Mevcut",
                            status = "PASS",
                            detail = $"Duvar cephe görünüşü ({wallView}) modelde mevcut."
                        });
                        continue;
                    }

                    if (createRequested && txStarted && chosenElevType is not null && anchorPlan is not null && wall.Location is LocationCurve lc && lc.Curve is not null)
                    {
                        try
                        {
                            // The marker sits at the curve midpoint (normalised parameter 0.5),
                            // shifted along the wall's Orientation by the wall offset. With the
                            // default -400 mm it moves about 1.312 ft to the side opposite
                            // Orientation.
                            XYZ midPt = lc.Curve.Evaluate(0.5, true);
                            XYZ normal = wall.Orientation ?? XYZ.BasisY;
                            XYZ cutPt = midPt + normal * wallOffFt;

                            // Unlike the room markers, this marker uses the sheet scale, or 50
                            // when that is not positive. It is always hosted on the anchor plan.
                            var marker = ElevationMarker.CreateElevationMarker(doc, chosenElevType.Id, cutPt, sheetScale > 0 ? sheetScale : 50);
                            ViewSection? newWallElev = marker.CreateElevation(doc, anchorPlan.Id, 0);
                            if (newWallElev is not null)
                            {
                                // The view is turned to look from the cut point toward the wall.
                                XYZ wallFaceDir = wallOffFt > 0 ? normal : normal.Negate();
                                Veltavex.Tools.WallElevations.WallElevationService.AlignElevationMarker(doc, marker.Id, newWallElev, cutPt, wallFaceDir);
                                string uniqueName = EnsureUniqueViewName(existingNames, wallView);
                                try { ((Element)newWallElev).Name = uniqueName; } catch { }
                                if (sheetScale > 0)
                                {
                                    try
                                    {
                                        if (newWallElev.ViewTemplateId != ElementId.InvalidElementId)
                                        {
                                            newWallElev.ViewTemplateId = ElementId.InvalidElementId;
                                        }
                                        newWallElev.Scale = sheetScale;
                                    }
                                    catch { }
                                }
                                AdjustElevationCropBox(newWallElev, sideOffFt, vertOffFt);

                                existingNames.Add(uniqueName);
                                // Wall views use the wall id alone as the sheet context key.
                                createdViewsForSheets.Add((GetIdValue(wall.Id).ToString(CultureInfo.InvariantCulture), newWallElev));
                                created++;
                                passCount++;
                                rows.Add(new ToolResultRow
                                {
                                    elementId = GetIdValue(newWallElev.Id),
                                    code = "ELV-W-NEW",
                                    name = uniqueName,
                                    category = "Wall Elevation",
                                    metric = $"Offset: {wallOffMm:0} mm",
                                    status = "PASS",
                                    detail = $"Duvar #{wId} için cephe görünüşü oluşturuldu (Yan: {sideOffMm:0} mm, Düşey: {vertOffMm:0} mm)."
                                });
                                continue;
                            }
                        }
                        catch { }
                    }

                    // A wall whose view was not created, for any reason, is reported as planned,
                    // counted as missing, and counted as a warning.
                    missingFaces++;
                    warnCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = wId,
                        code = "ELV-W-PLN",
                        name = wallView,
                        category = "Wall Elevation",
                        metric = "Planlandı",
                        status = "WARN",
                        detail = $"Duvar #{wId} ({typeNm}) cephe görünüşü hazır (Duvar Ofseti: {wallOffMm:0} mm, Yan: {sideOffMm:0} mm, Düşey: {vertOffMm:0} mm)."
                    });
                }
            }

            // Sheet placement runs inside the same transaction and only when at least one view was
            // created. If placement throws, the catch rolls back the new views as well.
            if (eTx is not null && txStarted)
            {
                if (created > 0)
                {
                    if (placeOnSheet && createdViewsForSheets.Count > 0)
                    {
                        sheetPlaced = Veltavex.Tools.WallElevations.WallElevationService.PlaceElevationsOnSheets(
                            doc, createdViewsForSheets, null, sheetPrefix, sheetScale, sheetStart, sheetGapMm);
                    }
                    eTx.Commit();
                }
                else eTx.RollBack();
            }
        }
        catch
        {
            if (eTx is not null && txStarted) { try { eTx.RollBack(); } catch { } }
        }
        finally { eTx?.Dispose(); }

        // The sheet note appears only when the placement service returns a positive count.
        string sheetInfo = sheetPlaced > 0 ? $" • {sheetPlaced} paftaya (1:{sheetScale}) yerleştirildi" : "";
        string createJob = created > 0 ? $" • {created} yeni cephe görünüşü oluşturuldu{sheetInfo}" : "";

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = passCount,
            warnCount = warnCount,
            failCount = failCount,
            summary = $"{allRooms.Count} mahal ve {existingViews.Count} cephe görünüşü incelendi • {planned} planlanan görünümden {missingFaces} eksik raporlandı{createJob}.",
            rows = rows
        };
    }

    /// <summary>
    /// Writes a generated mark to each wall whose source value is empty, then copies each wall's
    /// code with a per-insert suffix to its hosted doors and windows. The audit and preview
    /// sub-actions run the same logic without a transaction, so they report proposals and write
    /// nothing.
    /// </summary>
    public static ToolExecutionReport RunWallMarkTo(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);

        string sourceParam = parsed.GetString("source_param", "Mark");
        string targetParam = parsed.GetString("target_param", "Mark");
        string writeMode = parsed.GetString("write_mode", "overwrite");
        string suffixPattern = parsed.GetString("suffix_pattern", "-{NUMBER}");
        var hostedTypes = parsed.GetList("hosted_types");

        bool isPreview = string.Equals(parsed.subAction, "audit", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(parsed.subAction, "preview", StringComparison.OrdinalIgnoreCase);

        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        var rows = new List<ToolResultRow>();

        var allWalls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        // The selection narrows the walls only when at least one selected id is a wall. A
        // selection that holds no walls falls back to every wall in the document.
        var walls = selectedIdSet is not null && allWalls.Any(w => selectedIdSet.Contains(GetIdValue(w.Id)))
            ? allWalls.Where(w => selectedIdSet.Contains(GetIdValue(w.Id))).ToList()
            : allWalls;

        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToDictionary(l => GetIdValue(l.Id), l => l.Name ?? "L0");

        // Doors and windows are gathered once and indexed by their host wall's id. Instances
        // hosted on anything other than a wall are ignored.
        var allFamInst = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
        var allWinInst = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();

        var wallToHosted = new Dictionary<long, List<FamilyInstance>>();
        foreach (var fi in allFamInst.Concat(allWinInst))
        {
            if (fi.Host is Wall w)
            {
                // With a hosted_types list, an instance is kept when an entry equals its type
                // name, equals its 'Category: Type' label, or is contained in that label.
                if (hostedTypes.Count > 0)
                {
                    string famType = GetElementTypeName(doc, fi);
                    string catName = fi.Category?.Name ?? "";
                    string fullLabel = catName + ": " + famType;
                    if (!hostedTypes.Any(st => string.Equals(st, famType, StringComparison.OrdinalIgnoreCase) || string.Equals(st, fullLabel, StringComparison.OrdinalIgnoreCase) || fullLabel.IndexOf(st, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                }
                long wId = GetIdValue(w.Id);
                if (!wallToHosted.TryGetValue(wId, out var list))
                {
                    list = new List<FamilyInstance>();
                    wallToHosted[wId] = list;
                }
                list.Add(fi);
            }
        }

        int passCount = 0, warnCount = 0, failCount = 0;
        int writtenWalls = 0, writtenHosted = 0;

        // typeIndexDict counts walls per type id, in processing order, to number the generated
        // marks.
        var typeIndexDict = new Dictionary<long, int>();
        bool isEmptyOnly = string.Equals(writeMode, "empty_only", StringComparison.OrdinalIgnoreCase);

        Transaction? mTx = null;
        bool txStarted = false;
        if (!isPreview)
        {
            try
            {
                mTx = new Transaction(doc, "Veltavex - Wall Mark Transfer");
                txStarted = mTx.Start() == TransactionStatus.Started;
            }
            catch
            {
                txStarted = false;
            }
        }

        try
        {
            foreach (Wall w in walls)
            {
                long wId = GetIdValue(w.Id);
                var typeId = w.GetTypeId();
                long typeIdVal = GetIdValue(typeId);
                Element? typeElem = typeIdVal > 0 ? doc.GetElement(typeId) : null;

                string typeName = typeElem is not null && !string.IsNullOrWhiteSpace(typeElem.Name) ? typeElem.Name : string.IsNullOrWhiteSpace(w.Name) ? "Duvar" : w.Name;
                string typeMark = typeElem is not null ? GetLookupText(typeElem, "Type Mark") : string.Empty;
                if (string.IsNullOrWhiteSpace(typeMark)) typeMark = GetLookupText(w, "Type Mark");

                string level = levels.TryGetValue(GetIdValue(w.LevelId), out var lvlNm) && !string.IsNullOrWhiteSpace(lvlNm) ? lvlNm : "L0";

                // The running index per type keeps each generated mark unique within its type, so
                // the third wall with type mark 'A' gets 'W-A-003'. The index advances for every
                // wall, including walls that already have a value.
                int tIndex;
                typeIndexDict.TryGetValue(typeIdVal, out tIndex);
                tIndex++;
                typeIndexDict[typeIdVal] = tIndex;

                // With the source 'Type Mark', the wall's type mark is the source value. Otherwise
                // the named instance parameter is read as text.
                string wallSource = string.Equals(sourceParam, "Type Mark", StringComparison.OrdinalIgnoreCase)
                    ? typeMark
                    : GetLookupText(w, sourceParam);

                // The parameter written is the wall's own parameter with the source name. When the
                // wall has no instance parameter of that name, its Mark is used instead.
                Parameter? wMarkP = w.LookupParameter(sourceParam) ?? w.LookupParameter("Mark");
                // The mark stem is the trimmed type mark, else the type id digits, else 'STD'. D3
                // pads the index to three digits, so 7 becomes '007'.
                string generatedMark = !string.IsNullOrWhiteSpace(typeMark) ? typeMark.Trim() : typeIdVal > 0 ? typeIdVal.ToString(CultureInfo.InvariantCulture) : "STD";
                string generatedMarkStr = $"W-{generatedMark}-{tIndex:D3}";
                // A wall that already has a source value keeps that value as its code. Only a wall
                // with an empty value uses the generated mark.
                string proposedWallCode = !string.IsNullOrWhiteSpace(wallSource) ? wallSource : generatedMarkStr;

                List<FamilyInstance>? hostedList;
                wallToHosted.TryGetValue(wId, out hostedList);
                int hostedCount = hostedList?.Count ?? 0;

                // For an empty source value, the generated mark is written when a transaction is
                // open and the parameter is writable on a wall outside any group. Otherwise the
                // mark is reported as a suggestion with WARN, which is always the case in preview
                // mode.
                if (string.IsNullOrWhiteSpace(wallSource))
                {
                    bool writeSuccess = false;
                    if (txStarted && wMarkP is not null && !wMarkP.IsReadOnly && !IsGroupedElement(w))
                    {
                        try { writeSuccess = wMarkP.Set(generatedMarkStr); } catch { writeSuccess = false; }
                    }

                    if (writeSuccess)
                    {
                        writtenWalls++;
                        passCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = wId,
                            code = generatedMarkStr,
                            name = typeName,
                            category = $"Wall • {level}",
                            metric = $"Atandı: {generatedMarkStr} ({hostedCount} Hosted)",
                            status = "PASS",
                            detail = $"Duvar '{sourceParam}' parametresine '{generatedMarkStr}' atandı."
                        });
                    }
                    else
                    {
                        warnCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = wId,
                            code = generatedMarkStr,
                            name = typeName,
                            category = $"Wall • {level}",
                            metric = $"Önerilen: {generatedMarkStr} ({hostedCount} Hosted)",
                            status = "WARN",
                            detail = $"Duvar '{sourceParam}' boş (Önerilen: {generatedMarkStr})."
                        });
                    }
                }
                else
                {
                    passCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = wId,
                        code = proposedWallCode,
                        name = typeName,
                        category = $"Wall • {level}",
                        metric = $"{sourceParam}: {proposedWallCode} ({hostedCount} Hosted)",
                        status = "PASS",
                        detail = $"Duvar '{sourceParam}' tanımlı ({proposedWallCode}) ve {hostedCount} kapı/pencere bileşenine aktarıma hazır."
                    });
                }

                // Each hosted instance gets the wall code plus a suffix taken from its 1-based
                // position in the host list. With '-{NUMBER}', code 'W-A-003' gives 'W-A-003-01',
                // 'W-A-003-02' and so on.
                if (hostedList is not null && hostedList.Count > 0)
                {
                    for (int k = 0; k < hostedList.Count; k++)
                    {
                        FamilyInstance fi = hostedList[k];
                        long fId = GetIdValue(fi.Id);
                        string famTypeName = GetElementTypeName(doc, fi);
                        string categoryName = fi.Category?.Name ?? "Hosted";

                        string suffix = FormatHostedSuffix(suffixPattern, k + 1);
                        string proposedHostedCode = proposedWallCode + suffix;

                        // The target parameter falls back to Mark. The current value is read as a
                        // string, so a parameter that does not store text reads as empty.
                        Parameter? hListP = fi.LookupParameter(targetParam) ?? fi.LookupParameter("Mark");
                        string hListCurrent = hListP?.AsString()?.Trim() ?? "";

                        // In empty_only mode an existing value is kept and reported as PASS. Any
                        // other mode writes over it.
                        if (isEmptyOnly && !string.IsNullOrWhiteSpace(hListCurrent))
                        {
                            passCount++;
                            rows.Add(new ToolResultRow
                            {
                                elementId = fId,
                                code = hListCurrent,
                                name = famTypeName,
                                category = $"{categoryName} • Host #{wId}",
                                metric = $"Korundu: {hListCurrent}",
                                status = "PASS",
                                detail = $"Mevcut '{targetParam}' korundu (empty_only modu)."
                            });
                            continue;
                        }

                        bool hostedSuccess = false;
                        if (txStarted && hListP is not null && !hListP.IsReadOnly && !IsGroupedElement(fi))
                        {
                            try { hostedSuccess = hListP.Set(proposedHostedCode); } catch { hostedSuccess = false; }
                        }

                        if (hostedSuccess)
                        {
                            writtenHosted++;
                            passCount++;
                            rows.Add(new ToolResultRow
                            {
                                elementId = fId,
                                code = proposedHostedCode,
                                name = famTypeName,
                                category = $"{categoryName} • Host #{wId}",
                                metric = $"{targetParam} ← {proposedHostedCode}",
                                status = "PASS",
                                detail = $"Duvar ({proposedWallCode}) kodu kapı/pencere '{targetParam}' parametresine '{proposedHostedCode}' olarak aktarıldı."
                            });
                        }
                        else
                        {
                            // A write that did not happen counts as PASS in preview mode and as
                            // WARN otherwise.
                            if (isPreview) passCount++; else warnCount++;
                            rows.Add(new ToolResultRow
                            {
                                elementId = fId,
                                code = proposedHostedCode,
                                name = famTypeName,
                                category = $"{categoryName} • Host #{wId}",
                                metric = $"Önizleme: {proposedHostedCode}",
                                status = isPreview ? "PASS" : "WARN",
                                detail = $"Hedef '{targetParam}': {proposedHostedCode} (Mevcut: {(string.IsNullOrWhiteSpace(hListCurrent) ? "Boş" : hListCurrent)})."
                            });
                        }
                    }
                }
            }

            // The transaction is committed when any wall or hosted value was written, and a failed
            // commit leads to a rollback attempt. This method has no catch around the loop, so an
            // exception from it propagates after the finally disposes the transaction.
            if (mTx is not null && txStarted)
            {
                try
                {
                    if (writtenWalls > 0 || writtenHosted > 0) mTx.Commit();
                    else mTx.RollBack();
                }
                catch
                {
                    try { mTx.RollBack(); } catch { }
                }
            }
        }
        finally { mTx?.Dispose(); }

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = passCount,
            warnCount = warnCount,
            failCount = failCount,
            summary = $"{walls.Count} duvar ve {wallToHosted.Values.Sum(v => v.Count)} kapı/pencere işlendi • {writtenWalls} duvara kod üretildi, {writtenHosted} kapı/pencereye '{targetParam}' aktarıldı.",
            rows = rows
        };
    }

    /// <summary>
    /// Finds walls whose bounding boxes overlap MEP elements from the host model and the chosen
    /// links, and sizes a rectangular reservation for each hit. It can create those openings, and
    /// rates walls without hits by thickness and area.
    /// </summary>
    public static ToolExecutionReport RunWallOpenings(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);

        // Clearances are added on each side, in millimetres. The rounding step is at least 1 mm,
        // so the ceiling division used for sizing never divides by zero.
        double clearanceTopMm = parsed.GetDouble("clearance_top_mm", 25.0);
        double clearanceLeftMm = parsed.GetDouble("clearance_left_mm", 25.0);
        double roundUpMm = Math.Max(1.0, parsed.GetDouble("round_up_mm", 10.0));
        var selectedLinks = parsed.GetList("links");
        var mepCats = parsed.GetList("mep_categories");
        var skipCurtain = parsed.GetBool("skip_curtain", true);
        var skipStructural = parsed.GetBool("skip_structural", false);
        var mergeClusters = parsed.GetBool("merge_clusters", true);

        bool createRequested = string.Equals(parsed.subAction, "create_openings", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(parsed.subAction, "run", StringComparison.OrdinalIgnoreCase);

        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        var rows = new List<ToolResultRow>();

        var allWalls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w =>
        {
            if (selectedIdSet is not null && !selectedIdSet.Contains(GetIdValue(w.Id))) return false;
            if (skipCurtain && w.WallType?.Kind == WallKind.Curtain) return false;
            if (skipStructural)
            {
                // The structural filter reads a parameter named 'Structural' and skips walls where
                // its integer value is 1.
                Parameter? structParam = w.LookupParameter("Structural");
                if (structParam is not null && structParam.AsInteger() == 1) return false;
            }
            return true;
        }).ToList();

        // A link is kept when no link names were given or when its name contains any of the given
        // texts.
        var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Where(l =>
            selectedLinks.Count == 0 || selectedLinks.Any(sl => (l.Name ?? "").IndexOf(sl, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

        // The given category names are mapped to MEP built-in categories, with a default set when
        // nothing matches.
        var bics = ResolveMepCategories(mepCats);

        var allMepBoxes = new List<(long id, string cat, string src, XYZ min, XYZ max)>();
        // Host-model MEP boxes use the identity transform. Each loaded link's boxes are moved into
        // host coordinates with the link's total transform, and a link with no document, or one
        // that throws, is skipped.
        CollectMepBoundingBoxes(doc, Transform.Identity, "Aktif Model", bics, allMepBoxes);

        foreach (var link in links)
        {
            try
            {
                var linkDoc = link.GetLinkDocument();
                if (linkDoc is not null)
                {
                    var transf = link.GetTotalTransform() ?? Transform.Identity;
                    CollectMepBoundingBoxes(linkDoc, transf, link.Name ?? "RVT Link", bics, allMepBoxes);
                }
            }
            catch { }
        }

        double sideOffFt = clearanceLeftMm / FeetToMm;
        double vertOffFt = clearanceTopMm / FeetToMm;
        // Hits within 250 mm (≈ 0.820 ft) of each other are merged into one reservation when
        // merge_clusters is on.
        double mergeToleranceFt = 250.0 / FeetToMm;

        int passCount = 0, warnCount = 0, failCount = 0;
        int createdOpenings = 0, mepHitsFound = 0;
        int analyzed = 0;

        Transaction? oTx = null;
        bool txStarted = false;
        // The transaction opens only for a create request and only when at least one MEP box was
        // collected.
        if (createRequested && allMepBoxes.Count > 0)
        {
            try
            {
                oTx = new Transaction(doc, "Veltavex - Create Wall Openings");
                txStarted = oTx.Start() == TransactionStatus.Started;
            }
            catch
            {
                txStarted = false;
            }
        }

        try
        {
            foreach (Wall w in allWalls)
            {
                long wId = GetIdValue(w.Id);
                double netSqMWall = GetParamDouble(w, BuiltInParameter.HOST_AREA_COMPUTED) * SqFtToSqM;
                double lengthMWall = GetParamDouble(w, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToMeters;
                double thickCmWall = w.Width * FeetToCm;
                string wallType = GetElementTypeName(doc, w);

                // A wall with a net area up to 0.01 m² or a length up to 5 cm fails and is not
                // tested for hits.
                if (netSqMWall <= 0.01 || lengthMWall <= 0.05)
                {
                    failCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = wId,
                        code = "OPN-ERR",
                        name = wallType,
                        category = "Walls (MEP Rezervasyon)",
                        metric = $"{thickCmWall:F1} cm | {netSqMWall:F2} m²",
                        status = "FAIL",
                        detail = "Geçersiz duvar geometrisi; MEP rezervasyon/boşluk analizi yapılamadı."
                    });
                    continue;
                }

                var bb = w.get_BoundingBox(null);
                var wallIntersects = new List<(long id, string cat, string src, XYZ min, XYZ max)>();

                // The test compares the axis-aligned boxes of the wall and of each MEP element, so
                // it finds box overlaps rather than exact geometric contact.
                if (bb is not null && allMepBoxes.Count > 0)
                {
                    foreach (var box in allMepBoxes)
                    {
                        if (BoxesIntersect3D(bb.Min, bb.Max, box.min, box.max))
                        {
                            wallIntersects.Add(box);
                        }
                    }
                }

                if (wallIntersects.Count > 0)
                {
                    var finalHits = mergeClusters ? MergeMepHits(wallIntersects, mergeToleranceFt) : wallIntersects;

                    foreach (var hit in finalHits)
                    {
                        mepHitsFound++;

                        // The opening rectangle is the hit box grown by the clearances and clamped
                        // to the wall's box. The side clearance is applied in both X and Y, and
                        // the top clearance in Z.
                        XYZ rectMin = new XYZ(
                            Math.Max(bb.Min.X, hit.min.X - sideOffFt),
                            Math.Max(bb.Min.Y, hit.min.Y - sideOffFt),
                            Math.Max(bb.Min.Z, hit.min.Z - vertOffFt)
                        );
                        XYZ rectMax = new XYZ(
                            Math.Min(bb.Max.X, hit.max.X + sideOffFt),
                            Math.Min(bb.Max.Y, hit.max.Y + sideOffFt),
                            Math.Min(bb.Max.Z, hit.max.Z + vertOffFt)
                        );

                        // The width is the hit's extent along the wall, within the wall's box,
                        // plus clearance on both sides, with a minimum of 100 mm. Example: a 200
                        // mm pipe with 25 mm clearance gives 250 mm.
                        double ixFt = Math.Max(0.0, Math.Min(bb.Max.X, hit.max.X) - Math.Max(bb.Min.X, hit.min.X));
                        double iyFt = Math.Max(0.0, Math.Min(bb.Max.Y, hit.max.Y) - Math.Max(bb.Min.Y, hit.min.Y));
                        // The overlap is projected onto the wall's direction using the components
                        // of its normal. For Orientation (0,1,0) the width comes from ixFt, and
                        // for (1,0,0) it comes from iyFt.
                        XYZ wallNormal = w.Orientation ?? XYZ.BasisY;
                        double dxMm = Math.Max(100.0, ((Math.Abs(ixFt * wallNormal.Y) + Math.Abs(iyFt * wallNormal.X)) * FeetToMm) + (2.0 * clearanceLeftMm));
                        // The height is the hit's full Z extent, not clamped to the wall, plus
                        // twice the top clearance, with a minimum of 100 mm.
                        double dyMm = Math.Max(100.0, ((hit.max.Z - hit.min.Z) * FeetToMm) + (2.0 * clearanceTopMm));

                        // Both sizes are rounded up to the step, so 253 mm with a 10 mm step
                        // becomes 260 mm. The rounded sizes appear only in the row text;
                        // NewOpening receives the unrounded clamped rectangle.
                        double roundedDxMm = Math.Ceiling(dxMm / roundUpMm) * roundUpMm;
                        double roundedDyMm = Math.Ceiling(dyMm / roundUpMm) * roundUpMm;

                        long oId = wId;
                        bool createdOp = false;

                        if (createRequested && txStarted)
                        {
                            try
                            {
                                // NewOpening with a wall and two corner points makes a rectangular
                                // wall opening. If it fails, the row stays a detected hit.
                                var op = doc.Create.NewOpening(w, rectMin, rectMax);
                                if (op is not null)
                                {
                                    createdOp = true;
                                    createdOpenings++;
                                    long newOpId = GetIdValue(op.Id);
                                    if (newOpId > 0) oId = newOpId;
                                }
                            }
                            catch { createdOp = false; }
                        }

                        // Every hit, whether an opening was created or not, counts as PASS and as
                        // analysed.
                        passCount++;
                        analyzed++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = oId,
                            code = createdOp ? "OPN-NEW" : "OPN-HIT",
                            name = $"{wallType} × {hit.cat}",
                            category = $"MEP Kesişimi ({hit.src})",
                            metric = $"{roundedDxMm:0} × {roundedDyMm:0} mm Rezervasyon",
                            status = "PASS",
                            detail = createdOp
                                ? $"Duvar #{wId} üzerinde MEP #{hit.id} geçişi için {roundedDxMm:0}×{roundedDyMm:0} mm dikdörtgen rezervasyon boşluğu açıldı (Pay: ±{clearanceLeftMm:0}/{clearanceTopMm:0} mm)."
                                : $"Duvar #{wId} ile MEP #{hit.id} kesişimi tespit edildi • Gereken Boşluk: {roundedDxMm:0}×{roundedDyMm:0} mm (Yuvarlama: {roundUpMm:0} mm)."
                        });
                    }
                }
                else
                {
                    // A wall without hits is suitable at 10 cm thickness and 1.5 m² net area or
                    // more. Any other wall gets a warning whose reason names the limit or limits
                    // it missed.
                    bool hasSpaceForOpening = thickCmWall >= 10.0;
                    bool hasSufficientArea = netSqMWall >= 1.5;
                    bool isSuitable = hasSpaceForOpening && hasSufficientArea;

                    if (isSuitable) { passCount++; analyzed++; } else warnCount++;

                    string reason = isSuitable
                        ? $"MEP geçiş ve rezervasyon boşluğu açmaya uygun (Kalınlık >= 10 cm, Alan >= 1.5 m² • Bağlı Model: {links.Count}, MEP Elemanı: {allMepBoxes.Count})."
                        : !hasSpaceForOpening && !hasSufficientArea
                            ? $"İnce ve küçük duvar (Kalınlık: {thickCmWall:F1} cm < 10 cm, Alan: {netSqMWall:F2} m² < 1.5 m²) — sleeve/rezervasyon önerilmez."
                            : !hasSpaceForOpening
                                ? $"Duvar kalınlığı yetersiz ({thickCmWall:F1} cm < 10 cm) — MEP geçiş manşonu için ince."
                                : $"Duvar net alanı düşük ({netSqMWall:F2} m² < 1.5 m²) — geniş şaft/rezervasyon boşluğu için dar.";

                    rows.Add(new ToolResultRow
                    {
                        elementId = wId,
                        code = isSuitable ? "OPN-RDY" : "OPN-LIM",
                        name = wallType,
                        category = "Walls (MEP Rezervasyon)",
                        metric = $"Kalınlık: {thickCmWall:F1} cm | Alan: {netSqMWall:F2} m² | Boy: {lengthMWall:F2} m",
                        status = isSuitable ? "PASS" : "WARN",
                        detail = reason
                    });
                }
            }

            // The transaction is committed only when at least one opening was created.
            if (oTx is not null && txStarted)
            {
                if (createdOpenings > 0) oTx.Commit();
                else oTx.RollBack();
            }
        }
        catch
        {
            if (oTx is not null && txStarted) { try { oTx.RollBack(); } catch { } }
        }
        finally { oTx?.Dispose(); }

        string mepSummary = mepHitsFound > 0 ? $" • {mepHitsFound} MEP kesişimi tespit edildi, {createdOpenings} rezervasyon boşluğu açıldı" : "";

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = passCount,
            warnCount = warnCount,
            failCount = failCount,
            summary = $"{allWalls.Count} duvar, {links.Count} bağlı model ve {allMepBoxes.Count} MEP hattı analiz edildi • {analyzed} uygun kayıt{mepSummary}.",
            rows = rows
        };
    }

    /// <summary>
    /// Works on plan views: it clears their underlay setting, or duplicates them into working
    /// copies without an underlay. It can also detach view templates and set crop box options. The
    /// preview and audit sub-actions report the same rows without a transaction.
    /// </summary>
    public static ToolExecutionReport RunUnderlayPrep(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);

        string actionMode = parsed.GetString("action_mode", "clear");
        // The suffix is appended to the source view name for duplicates, and a blank suffix
        // becomes ' - Working'.
        string workingSuffix = parsed.GetString("working_suffix", " - Working (No Underlay)");
        bool detachTemplates = parsed.GetBool("detach_templates", false);
        bool ensureCropActive = parsed.GetBool("enable_crop_view", true);
        bool disableCropVis = parsed.GetBool("disable_crop_visible", false);

        bool isPreview = string.Equals(parsed.subAction, "audit", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(parsed.subAction, "preview", StringComparison.OrdinalIgnoreCase);

        var selectedViews = parsed.GetList("views");
        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        var rows = new List<ToolResultRow>();

        // Floor, ceiling and engineering plans are included. The selection set and the name list,
        // matched exactly or as a substring, narrow them.
        var allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate &&
            (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan)).Where(v =>
            {
                if (selectedIdSet is not null && !selectedIdSet.Contains(GetIdValue(v.Id))) return false;
                if (selectedViews.Count > 0)
                {
                    string vn = v.Name ?? "";
                    if (!selectedViews.Any(sv => string.Equals(sv, vn, StringComparison.OrdinalIgnoreCase) || vn.IndexOf(sv, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
                }
                return true;
            }).ToList();

        int passCount = 0, warnCount = 0, failCount = 0;
        int cleaned = 0, duplicated = 0;
        bool duplicateRequested = string.Equals(actionMode, "duplicate", StringComparison.OrdinalIgnoreCase);

        // The using block disposes the transaction whether or not it was started.
        using (var uTx = new Transaction(doc, "Veltavex - Underlay View Prep"))
        {
            bool txStarted = false;
            if (!isPreview)
            {
                try
                {
                    txStarted = uTx.Start() == TransactionStatus.Started;
                }
                catch
                {
                    txStarted = false;
                }
            }

            foreach (View vp in allViews)
            {
                // VIEW_UNDERLAY_BOTTOM_ID holds the underlay's level id. A missing parameter
                // yields -1, and a set underlay yields a positive id.
                Parameter? underlayP = vp.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
                long existingUnderlayId = underlayP is not null ? GetIdValue(underlayP.AsElementId()) : -1;
                bool hasUnderlay = existingUnderlayId > 0;
                bool hasTemplate = GetIdValue(vp.ViewTemplateId) > 0;

                // In duplicate mode each view is copied without detailing, renamed, detached if
                // asked, and has its underlay cleared. On success the source view is not processed
                // further. If duplication fails, the view falls through to the normal clearing
                // logic.
                if (duplicateRequested && txStarted)
                {
                    try
                    {
                        ElementId dupId = vp.Duplicate(ViewDuplicateOption.Duplicate);
                        View? newVp = doc.GetElement(dupId) as View;
                        if (newVp is not null)
                        {
                            // Duplicate names are not checked for uniqueness. If the rename fails,
                            // Revit's generated name stays.
                            string newName = (vp.Name ?? "Plan") + (string.IsNullOrWhiteSpace(workingSuffix) ? " - Working" : workingSuffix);
                            try { ((Element)newVp).Name = newName; } catch { }
                            
                            if (detachTemplates && GetIdValue(newVp.ViewTemplateId) > 0)
                            {
                                try { newVp.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                            }

                            Parameter? clP = newVp.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
                            // The copy is counted as duplicated and cleaned whatever this Set call
                            // returns.
                            clP?.Set(ElementId.InvalidElementId);

                            if (ensureCropActive)
                            {
                                try { newVp.CropBoxActive = true; } catch { }
                            }
                            if (disableCropVis)
                            {
                                try { newVp.CropBoxVisible = false; } catch { }
                            }

                            duplicated++;
                            cleaned++;
                            passCount++;

                            rows.Add(new ToolResultRow
                            {
                                elementId = GetIdValue(newVp.Id),
                                code = "UND-DUP",
                                name = newVp.Name ?? newName,
                                category = $"View ({vp.ViewType})",
                                metric = "Çoğaltıldı & Underlay Kapatıldı",
                                status = "PASS",
                                detail = $"'{vp.Name}' görünümü kopyalandı, altlık temizlendi (CropActive={ensureCropActive}, CropVisible={!disableCropVis})."
                            });
                            continue;
                        }
                    }
                    catch { }
                }

                // A view without an underlay still gets the template and crop changes inside the
                // transaction. These do not count as cleaning, so they are kept only if some other
                // view was cleaned or duplicated.
                if (!hasUnderlay)
                {
                    if (txStarted)
                    {
                        if (detachTemplates && hasTemplate)
                        {
                            try { vp.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                        }
                        if (ensureCropActive)
                        {
                            try { vp.CropBoxActive = true; } catch { }
                        }
                        if (disableCropVis)
                        {
                            try { vp.CropBoxVisible = false; } catch { }
                        }
                    }
                    passCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(vp.Id),
                        code = "UND-CLN",
                        name = vp.Name ?? "Plan Görünümü",
                        category = $"View ({vp.ViewType})",
                        metric = "Underlay Kapalı (None)",
                        status = "PASS",
                        detail = hasTemplate ? "Underlay kapalı ve View Template atanmış; baskıya ve ölçülendirmeye hazır." : "Underlay kapalı; baskıya ve ölçülendirmeye hazır."
                    });
                }
                else
                {
                    bool cleared = false;
                    // The template detach here has no try of its own, so an exception from it
                    // skips the underlay clear and the view is reported as locked (UND-LCK).
                    if (txStarted && underlayP is not null)
                    {
                        try
                        {
                            if (detachTemplates && hasTemplate)
                            {
                                vp.ViewTemplateId = ElementId.InvalidElementId;
                            }
                            cleared = underlayP.Set(ElementId.InvalidElementId);
                            if (ensureCropActive)
                            {
                                try { vp.CropBoxActive = true; } catch { }
                            }
                            if (disableCropVis)
                            {
                                try { vp.CropBoxVisible = false; } catch { }
                            }
                        }
                        catch { cleared = false; }
                    }

                    if (cleared)
                    {
                        cleaned++; passCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = GetIdValue(vp.Id),
                            code = "UND-FIX",
                            name = vp.Name ?? "Plan Görünümü",
                            category = $"View ({vp.ViewType})",
                            metric = $"Otomatik Kapatıldı (Eski: #{existingUnderlayId})",
                            status = "PASS",
                            detail = "Açık unutulmuş Underlay (altlık) Transaction içinde ElementId.InvalidElementId ile otomatik kapatıldı."
                        });
                    }
                    else
                    {
                        warnCount++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = GetIdValue(vp.Id),
                            code = "UND-LCK",
                            name = vp.Name ?? "Plan Görünümü",
                            category = $"View ({vp.ViewType})",
                            metric = $"Underlay Aktif (#{existingUnderlayId})",
                            status = "WARN",
                            detail = hasTemplate ? "Görünümde Underlay açık ve View Template tarafından kilitli; şablon içinden Underlay ayarını kapatın veya 'Şablonu Ayır' seçeneğini kullanın." : "Görünümde Underlay açık; pafta baskısında çift çizgi oluşmaması için kapatılmalı."
                        });
                    }
                }
            }

            // The changes are committed only when at least one view was cleaned or duplicated.
            if (txStarted)
            {
                try
                {
                    if (cleaned > 0 || duplicated > 0) uTx.Commit();
                    else uTx.RollBack();
                }
                catch
                {
                    try { uTx.RollBack(); } catch { }
                }
            }
        }

        string duplicateInfo = duplicated > 0 ? $" ({duplicated} yeni çalışma görünümü çoğaltıldı)" : "";

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = passCount,
            warnCount = warnCount,
            failCount = failCount,
            summary = $"{allViews.Count} plan görünümü denetlendi • {cleaned} görünümde Underlay temizlendi{duplicateInfo}, {passCount} görünüm baskıya hazır.",
            rows = rows
        };
    }

    /// <summary>
    /// Hides or shows chosen categories in view templates and printable working views, then reports
    /// template use and underlay state. The categories come from given names, from presets for
    /// analytical and MEP categories, and from the categories of imported instances.
    /// </summary>
    public static ToolExecutionReport RunRemoveCategories(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);

        string visibilityMode = parsed.GetString("visibility_mode", "hide");
        string targetScope = parsed.GetString("target_scope", "views_and_templates");
        var selectedCats = parsed.GetList("categories");
        var selectedTargets = parsed.GetList("target_views");
        bool presetImports = parsed.GetBool("preset_imports", true);
        bool presetAnalytical = parsed.GetBool("preset_analytical", true);
        bool presetMep = parsed.GetBool("preset_mep", false);

        bool isApply = string.Equals(parsed.subAction, "apply", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(parsed.subAction, "run", StringComparison.OrdinalIgnoreCase);

        // Any visibility mode other than 'unhide' or 'show' means hide.
        bool hideReq = !string.Equals(visibilityMode, "unhide", StringComparison.OrdinalIgnoreCase) &&
                       !string.Equals(visibilityMode, "show", StringComparison.OrdinalIgnoreCase);

        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        var rows = new List<ToolResultRow>();

        var allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
        // views_only skips templates and templates_only skips working views. Any other scope
        // checks both.
        bool checkTemplates = !string.Equals(targetScope, "views_only", StringComparison.OrdinalIgnoreCase);
        bool checkViews = !string.Equals(targetScope, "templates_only", StringComparison.OrdinalIgnoreCase);

        var templates = checkTemplates ? allViews.Where(v => v.IsTemplate).Where(v => MatchesTargetFilter(v, selectedTargets, selectedIdSet)).OrderBy(v => v.Name).ToList() : new List<View>();
        
        // Working views are printable, non-template plans, elevations and sections that pass the
        // target filter, ordered by name.
        var workingViews = checkViews ? allViews.Where(v => !v.IsTemplate && v.CanBePrinted &&
            (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.Elevation || 
             v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.Section))
            .Where(v => MatchesTargetFilter(v, selectedTargets, selectedIdSet)).OrderBy(v => v.Name).ToList() : new List<View>();

        var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
        // The count of non-linked imports is used only in the warning text. All imports, linked or
        // not, feed the import preset.
        var importCount = imports.Count(i => !i.IsLinked);

        var bics = ResolveTargetCategories(doc, selectedCats, presetImports, presetAnalytical, presetMep, imports);

        // Counts how many non-template views use each template, so that active templates can be
        // told apart from idle ones.
        var viewTemplateCounts = new Dictionary<long, int>();
        foreach (View wv in allViews.Where(v => !v.IsTemplate))
        {
            long tId = GetIdValue(wv.ViewTemplateId);
            if (tId > 0)
            {
                viewTemplateCounts.TryGetValue(tId, out var c);
                viewTemplateCounts[tId] = c + 1;
            }
        }

        int passCount = 0, warnCount = 0, failCount = 0;
        int catsChanged = 0;

        Transaction? vTx = null;
        bool txStarted = false;
        // The transaction opens only for apply or run with at least one category. Otherwise
        // ApplyCategoryVisibilityToView returns 0 and every row is audit-only.
        if (isApply && bics.Count > 0)
        {
            try
            {
                vTx = new Transaction(doc, "Veltavex - Remove Categories Visibility");
                txStarted = vTx.Start() == TransactionStatus.Started;
            }
            catch
            {
                txStarted = false;
            }
        }

        try
        {
            foreach (var tmpl in templates)
            {
                long tId = GetIdValue(tmpl.Id);
                viewTemplateCounts.TryGetValue(tId, out int assignedToCount);
                bool hasAssignments = assignedToCount > 0;

                int changed = ApplyCategoryVisibilityToView(tmpl, bics, hideReq, txStarted);
                // catsChanged counts changed views and templates, not categories.
                if (changed > 0) catsChanged++;

                // A template passes when it is assigned to a view or was changed. A template that
                // is unassigned and unchanged warns as idle.
                if (hasAssignments || changed > 0) passCount++;
                else warnCount++;

                rows.Add(new ToolResultRow
                {
                    elementId = tId,
                    code = changed > 0 ? "VWT-UPD" : (hasAssignments ? "VWT-ACT" : "VWT-IDL"),
                    name = tmpl.Name ?? "View Template",
                    category = $"View Template ({tmpl.ViewType})",
                    metric = changed > 0 ? $"{changed} Kategori {(hideReq ? "Gizlendi" : "Açıldı")} ({assignedToCount} Görünüm)" : $"{assignedToCount} Görünüme Atanmış",
                    status = (hasAssignments || changed > 0) ? "PASS" : "WARN",
                    detail = changed > 0
                        ? $"Şablonda {changed} hedef kategori {(hideReq ? "gizlendi" : "görünür yapıldı")}."
                        : hasAssignments
                            ? $"Şablon aktif olarak {assignedToCount} görünümü yönetiyor; yardımcı/altlık kategori gizleme disiplinine uygun."
                            : "Hiçbir görünüme atanmamış atıl View Template; şablon kütüphanesini sadeleştirin veya ilgili görünümlere bağlayın."
                });
            }

            foreach (var wv in workingViews)
            {
                long tId = GetIdValue(wv.ViewTemplateId);
                bool hasTemplate = tId > 0;

                Parameter? underlayP = wv.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
                bool hasUnderlay = underlayP is not null && GetIdValue(underlayP.AsElementId()) > 0;

                int changed = ApplyCategoryVisibilityToView(wv, bics, hideReq, txStarted);
                if (changed > 0) catsChanged++;

                // A working view passes when it was changed, or when it has a template and no
                // underlay. Otherwise it warns, for a missing template or for an open underlay.
                if ((hasTemplate && !hasUnderlay) || changed > 0)
                {
                    passCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(wv.Id),
                        code = changed > 0 ? "CAT-UPD" : "CAT-OK",
                        name = wv.Name ?? "Görünüm",
                        category = $"View ({wv.ViewType})",
                        metric = changed > 0 ? $"{changed} Kategori {(hideReq ? "Gizlendi" : "Açıldı")}" : $"Şablonlu (#{tId})",
                        status = "PASS",
                        detail = changed > 0
                            ? $"Görünümde {changed} kategori ({(hideReq ? "Hide" : "Unhide")}) Transaction ile güncellendi."
                            : "Görünüm kategori görünürlüğü View Template ile kilitli ve altlık temiz."
                    });
                }
                else
                {
                    warnCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(wv.Id),
                        code = "CAT-WRN",
                        name = wv.Name ?? "Görünüm",
                        category = $"View ({wv.ViewType})",
                        metric = hasTemplate ? "Şablonlu • Altlık Açık" : "Şablonsuz Görünüm",
                        status = "WARN",
                        detail = !hasTemplate
                            ? $"Görünümde View Template yok; baskıda görünmemesi gereken yardımcı/CAD ({importCount} Import) kategorileri için şablon atayın."
                            : "Görünümde altlık (Underlay) açık; baskı öncesi yardımcı kategorileri ve altlığı gizleyin."
                    });
                }
            }

            if (vTx is not null && txStarted)
            {
                // The transaction is committed when any view or template reported a change.
                if (catsChanged > 0) vTx.Commit();
                else vTx.RollBack();
            }
        }
        catch
        {
            if (vTx is not null && txStarted) { try { vTx.RollBack(); } catch { } }
        }
        finally { vTx?.Dispose(); }

        string jobInfo = catsChanged > 0 ? $" • {catsChanged} görünüm/şablonda {bics.Count} kategori {(hideReq ? "gizlendi" : "açıldı")}" : "";

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = passCount,
            warnCount = warnCount,
            failCount = failCount,
            summary = $"{templates.Count} Görünüş Şablonu ve {workingViews.Count} çalışma görünümü tarandı ({passCount} PASS, {warnCount} WARN){jobInfo}.",
            rows = rows
        };
    }

    /// <summary>
    /// Styles viewport crop boundaries on sheets with a chosen line pattern, weight and colour, or
    /// audits viewport centres against a millimetre grid and snaps them to it. Line styling returns
    /// from its own branch. The alignment and audit path runs for every other sub-action.
    /// </summary>
    public static ToolExecutionReport RunViewportLiner(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);

        string scope = ViewportLineAudit.NormalizeScopeAlias(parsed.GetString("scope", "all_sheets"));
        // The snap grid is at least 1 mm; the default is 5 mm.
        double snapMm = Math.Max(1.0, parsed.GetDouble("snap_mm", 5.0));

        string sub = (parsed.subAction ?? string.Empty).Trim();
        bool lineApply = string.Equals(sub, "apply_lines", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(sub, "apply", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(sub, "style_boundaries", StringComparison.OrdinalIgnoreCase);

        // Alignment is requested by align_drift or align_viewports and never runs together with
        // line styling.
        bool viewportAlignReq = !lineApply && (string.Equals(sub, "align_drift", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(sub, "align_viewports", StringComparison.OrdinalIgnoreCase));

        var selectedIdSet = parsed.selectedIds is { Count: > 0 }
            ? new HashSet<long>(parsed.selectedIds)
            : null;

        bool isActiveSheetScope = string.Equals(scope, "active_sheet", StringComparison.OrdinalIgnoreCase);
        bool isSelectedScope = string.Equals(scope, "selected", StringComparison.OrdinalIgnoreCase);
        ViewSheet? activeSheet = isActiveSheetScope ? doc.ActiveView as ViewSheet : null;

        // The active-sheet scope needs an active sheet that is neither a template nor a
        // placeholder. Otherwise a single warning row is returned.
        if (isActiveSheetScope)
        {
            if (activeSheet is null || activeSheet.IsTemplate || activeSheet.IsPlaceholder)
            {
                return new ToolExecutionReport
                {
                    toolId = tool.id,
                    toolTitle = tool.title,
                    passCount = 0,
                    warnCount = 1,
                    failCount = 0,
                    summary = "Aktif görünüm bir pafta (ViewSheet) değil; 'Aktif Pafta' kapsamı için bir pafta açın veya 'Tüm Paftalar' kapsamını seçin.",
                    rows = new List<ToolResultRow>
                    {
                        new()
                        {
                            elementId = doc.ActiveView is not null ? GetIdValue(doc.ActiveView.Id) : 0,
                            code = "VL-SCOPE",
                            name = doc.ActiveView?.Name ?? "Aktif Görünüm",
                            category = "Sheets (Kapsam Uyarısı)",
                            metric = "0 Pafta",
                            status = "WARN",
                            detail = "Aktif görünüm bir ViewSheet değil. Crop sınır stili veya hizalama için pafta görünümü açın ya da 'Tüm Paftalar' kapsamını seçin."
                        }
                    }
                };
            }
        }

        if (isSelectedScope && selectedIdSet is null)
        {
            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = 0,
                warnCount = 1,
                failCount = 0,
                summary = "Seçili pafta veya viewport bulunamadı; 'Seçili' kapsamı tüm paftalara genişletilmedi.",
                rows = new List<ToolResultRow>()
            };
        }

        var allPlacedViewports = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>().ToList();

        // Viewports are grouped by sheet id. The groups serve as a fallback when a sheet cannot
        // list its own viewports, and to match selected viewport ids to their sheets.
        var viewportsBySheetId = new Dictionary<long, List<Autodesk.Revit.DB.Viewport>>();
        foreach (var vp in allPlacedViewports)
        {
            long sheetIdVal = GetIdValue(vp.SheetId);
            if (sheetIdVal > 0)
            {
                if (!viewportsBySheetId.TryGetValue(sheetIdVal, out var list))
                {
                    list = new List<Autodesk.Revit.DB.Viewport>();
                    viewportsBySheetId[sheetIdVal] = list;
                }
                list.Add(vp);
            }
        }

        var rows = new List<ToolResultRow>();
        // With a selection, a sheet is kept when it is selected itself or holds a selected
        // viewport. Sheets are ordered by sheet number.
        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s =>
        {
            if (s.IsTemplate || s.IsPlaceholder) return false;
            long sId = GetIdValue(s.Id);
            if (isActiveSheetScope && activeSheet is not null && sId != GetIdValue(activeSheet.Id)) return false;
            if (selectedIdSet is not null)
            {
                if (selectedIdSet.Contains(sId)) return true;
                if (viewportsBySheetId.TryGetValue(sId, out var vps))
                {
                    if (vps.Any(vp => selectedIdSet.Contains(GetIdValue(vp.Id)))) return true;
                }
                return false;
            }
            return true;
        }).OrderBy(s => s.SheetNumber).ToList();

        var allTitleblocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements();

        var expected = new Dictionary<string, (double wFt, double hFt)>(StringComparer.OrdinalIgnoreCase);
        // Title block sizes are keyed by their 'Sheet Number' text and stored as rounded
        // millimetres, so 2.7559 ft becomes 840. A later title block with the same number replaces
        // an earlier one.
        foreach (var tb in allTitleblocks)
        {
            string tbNo = GetLookupText(tb, "Sheet Number");
            if (!string.IsNullOrWhiteSpace(tbNo))
            {
                double wFt = Math.Round(GetParamDouble(tb, BuiltInParameter.SHEET_WIDTH) * FeetToMm);
                double hFt = Math.Round(GetParamDouble(tb, BuiltInParameter.SHEET_HEIGHT) * FeetToMm);
                expected[tbNo] = (wFt, hFt);
            }
        }

        int passCount = 0, warnCount = 0, failCount = 0;
        int viewCount = 0;

        if (lineApply)
        {
            string patternName = parsed.GetString("line_pattern", parsed.GetString("pattern_name", "Solid"));
            int strokeWidth = parsed.GetInt("line_weight", 3);
            // A weight outside 1–16 returns a failure report before anything is touched.
            if (strokeWidth is < 1 or > 16)
            {
                return new ToolExecutionReport
                {
                    toolId = tool.id,
                    toolTitle = tool.title,
                    failCount = 1,
                    summary = "Çizgi kalınlığı 1 ile 16 arasında olmalıdır.",
                    rows = new List<ToolResultRow>()
                };
            }

            // The colour text is looked up under three keys, then a default. It must parse as
            // R,G,B or #RRGGBB, or a failure report is returned.
            string colorText = parsed.GetString("line_color", parsed.GetString("color_rgb", parsed.GetString("color_hex", "#1763AB")));
            if (string.IsNullOrWhiteSpace(colorText)) colorText = "#1763AB";
            if (!ViewportLineAudit.TryParseRgbText(colorText, out var rgb))
            {
                return new ToolExecutionReport
                {
                    toolId = tool.id,
                    toolTitle = tool.title,
                    failCount = 1,
                    summary = "Geçerli bir R,G,B veya #RRGGBB çizgi rengi girin.",
                    rows = new List<ToolResultRow>()
                };
            }

            var patternChoices = ViewportLineService.GetLinePatternChoices(doc);
            // A line pattern must match by name. Only a blank name falls back to the first
            // available pattern.
            var pattern = patternChoices.FirstOrDefault(p => string.Equals(p.Name, patternName, StringComparison.OrdinalIgnoreCase)) ??
                          (string.IsNullOrWhiteSpace(patternName) ? patternChoices.FirstOrDefault() : null);

            if (pattern is null)
            {
                return new ToolExecutionReport
                {
                    toolId = tool.id,
                    toolTitle = tool.title,
                    failCount = 1,
                    summary = $"Seçilen çizgi deseni '{patternName}' belgede bulunamadı.",
                    rows = new List<ToolResultRow>()
                };
            }

            List<Autodesk.Revit.DB.Viewport> placedViewports = new();
            // Viewport ids are de-duplicated across sheets before the viewports are handed to the
            // style service.
            var viewportIds = new HashSet<long>();
            var sheetPlan = new List<(ViewSheet sheet, long sheetId, string sheetNo, string sheetName, List<Autodesk.Revit.DB.Viewport> sheetViewports, int viewCount, string anteText)>();

            foreach (var sheet in sheets)
            {
                long sheetVal = GetIdValue(sheet.Id);
                string sheetNo = string.IsNullOrWhiteSpace(sheet.SheetNumber) ? "PAFTA" : sheet.SheetNumber;
                string sheetName = string.IsNullOrWhiteSpace(sheet.Name) ? "(İsimsiz Pafta)" : sheet.Name;

                var sheetViewports = GetSheetViewports(sheet, sheetVal, viewportsBySheetId, selectedIdSet);
                int sheetViewCount = sheetViewports.Count;
                viewCount += sheetViewCount;

                // The title block text shows the expected size when its width is positive, and
                // otherwise a generic label that depends on whether any title block exists.
                string antetText = expected.TryGetValue(sheetNo, out var exp) && exp.wFt > 0
                    ? $"{exp.wFt:0}x{exp.hFt:0} mm Antet"
                    : allTitleblocks.Count > 0 ? "Standart Antet" : "Antet Yok";

                foreach (var vp in sheetViewports)
                {
                    if (viewportIds.Add(GetIdValue(vp.Id)))
                    {
                        placedViewports.Add(vp);
                    }
                }

                sheetPlan.Add((sheet, sheetVal, sheetNo, sheetName, sheetViewports, sheetViewCount, antetText));
            }

            // With no viewport at all, every sheet gets a warning and the style service is not
            // called.
            if (placedViewports.Count == 0)
            {
                foreach (var sp in sheetPlan)
                {
                    warnCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = sp.sheetId,
                        code = sp.sheetNo,
                        name = sp.sheetName,
                        category = "Sheets (Crop Sınır Stili)",
                        metric = $"0 Görünüş | {sp.anteText}",
                        status = "WARN",
                        detail = "Pafta üzerinde crop sınır stili uygulanacak viewport bulunmuyor."
                    });
                }

                return new ToolExecutionReport
                {
                    toolId = tool.id,
                    toolTitle = tool.title,
                    passCount = passCount,
                    warnCount = warnCount,
                    failCount = failCount,
                    summary = $"{sheets.Count} pafta tarandı • Crop sınır stili uygulanacak viewport bulunamadı.",
                    rows = rows
                };
            }

            var color = new Color(rgb.r, rgb.g, rgb.b);
            // ApplyViewportBoundaryStyle receives all viewports at once. Its Errors, Updated,
            // Total and SkippedLocked values are reported per sheet and in the summary.
            var result = ViewportLineService.ApplyViewportBoundaryStyle(doc, placedViewports, pattern.ElementId, strokeWidth, color);
            string colorDisplayText = $"#{rgb.r:X2}{rgb.g:X2}{rgb.b:X2}";

            foreach (var sp in sheetPlan)
            {
                if (sp.viewCount == 0)
                {
                    warnCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = sp.sheetId,
                        code = sp.sheetNo,
                        name = sp.sheetName,
                        category = "Sheets (Crop Sınır Stili)",
                        metric = $"0 Görünüş | {sp.anteText}",
                        status = "WARN",
                        detail = "Pafta üzerinde yerleşmiş görünüm (Viewport) bulunmuyor; boş pafta."
                    });
                }
                else
                {
                    var sheetWarnings = new List<string>();
                    foreach (var vp in sp.sheetViewports)
                    {
                        // A service error is assigned to a sheet when it contains the label of one
                        // of that sheet's views.
                        if (doc.GetElement(vp.ViewId) is View v)
                        {
                            string viewLabel = ViewportLineService.ViewLabel(v);
                            foreach (var err in result.Errors)
                            {
                                if (!string.IsNullOrWhiteSpace(viewLabel) && err.IndexOf(viewLabel, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    sheetWarnings.Add(err);
                                }
                            }
                        }
                    }

                    bool hasWarn = sheetWarnings.Count > 0;
                    // A sheet warns only when it has matching errors and the service updated no
                    // viewport at all. The Updated count is for the whole run, not per sheet.
                    if (hasWarn && result.Updated == 0) warnCount++; else passCount++;

                    string warnText = hasWarn ? " • Atlanan: " + string.Join("; ", sheetWarnings.Distinct()) : "";
                    rows.Add(new ToolResultRow
                    {
                        elementId = sp.sheetId,
                        code = sp.sheetNo + " [STYLE]",
                        name = sp.sheetName,
                        category = "Sheets (Crop Sınır Stili)",
                        metric = $"{sp.viewCount} Görünüş | {pattern.Name} W:{strokeWidth} {colorDisplayText}",
                        status = hasWarn && result.Updated == 0 ? "WARN" : "PASS",
                        detail = $"Crop sınır stili işlendi (Desen: {pattern.Name}, Kalınlık: {strokeWidth}, Renk: {colorDisplayText}){warnText}"
                    });
                }
            }

            string skipInfo = result.SkippedLocked > 0
                ? $" • {result.SkippedLocked} viewport atlandı"
                : "";

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = passCount,
                warnCount = warnCount,
                failCount = failCount,
                summary = $"{sheets.Count} pafta / {result.Total} viewport işlendi • {result.Updated} crop sınır çizgisi güncellendi ({pattern.Name}, Kalınlık: {strokeWidth}, Renk: {colorDisplayText}){skipInfo}.",
                rows = rows
            };
        }

        int aligned = 0;
        Transaction? gTx = null;
        bool txStarted = false;
        // The alignment transaction opens only for an align request and only when any viewport
        // exists.
        if (viewportAlignReq && allPlacedViewports.Count > 0)
        {
            try
            {
                gTx = new Transaction(doc, "Veltavex - Viewport Grid Align");
                txStarted = gTx.Start() == TransactionStatus.Started;
            }
            catch
            {
                txStarted = false;
            }
        }

        try
        {
            foreach (var sheet in sheets)
            {
                long sheetVal = GetIdValue(sheet.Id);
                string sheetNo = string.IsNullOrWhiteSpace(sheet.SheetNumber) ? "PAFTA" : sheet.SheetNumber;
                string sheetName = string.IsNullOrWhiteSpace(sheet.Name) ? "(İsimsiz Pafta)" : sheet.Name;

                ICollection<ElementId> placedViewIds;
                // If the query for placed views fails, an empty list is used. Placed views supply
                // the listed names, and viewports supply the count.
                try { placedViewIds = sheet.GetAllPlacedViews() ?? new HashSet<ElementId>(); } catch { placedViewIds = Array.Empty<ElementId>(); }

                var sheetViewports = GetSheetViewports(sheet, sheetVal, viewportsBySheetId, selectedIdSet);

                // When the sheet is matched only through selected viewports, only those viewports
                // count. Otherwise the larger of the placed-view count and the viewport count is
                // used.
                int viewCountThis = (selectedIdSet is not null && !selectedIdSet.Contains(sheetVal))
                    ? sheetViewports.Count
                    : Math.Max(placedViewIds.Count, sheetViewports.Count);
                viewCount += viewCountThis;

                bool hasExp = expected.TryGetValue(sheetNo, out var exp);
                string antetText = hasExp && exp.wFt > 0 ? $"{exp.wFt:0}x{exp.hFt:0} mm Antet" : allTitleblocks.Count > 0 ? "Standart Antet" : "Antet Yok";
                string rev = GetParamText(sheet, BuiltInParameter.SHEET_CURRENT_REVISION);

                if (viewCountThis == 0)
                {
                    warnCount++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = sheetVal,
                        code = sheetNo,
                        name = sheetName,
                        category = "Sheets (Viewport Hizalama)",
                        metric = $"0 Görünüş | {antetText}",
                        status = "WARN",
                        detail = "Pafta üzerinde yerleşmiş görünüm (Viewport) bulunmuyor; boş pafta."
                    });
                    continue;
                }

                var viewNames = new List<string>();
                // At most four view names are listed, with '(+n)' added for the rest.
                foreach (var vid in placedViewIds.Take(4))
                {
                    var v = doc.GetElement(vid);
                    if (v is not null && !string.IsNullOrWhiteSpace(v.Name)) viewNames.Add(v.Name);
                }

                int viewportsAligned = 0;
                int viewportsOffGrid = 0;

                foreach (var vp in sheetViewports)
                {
                    try
                    {
                        var centerPoint = vp.GetBoxCenter() ?? XYZ.Zero;
                        double xMm = centerPoint.X * FeetToMm;
                        double yMm = centerPoint.Y * FeetToMm;
                        // Centres are snapped in millimetres to the nearest grid step: x = 103.4
                        // mm with a 5 mm step rounds to 105 mm, which is 1.6 mm away. Math.Round
                        // rounds halves to even, so 102.5 mm snaps to 100 mm.
                        double tgtX = Math.Round(xMm / snapMm) * snapMm;
                        double tgtY = Math.Round(yMm / snapMm) * snapMm;
                        double distMm = Math.Sqrt(Math.Pow(xMm - tgtX, 2) + Math.Pow(yMm - tgtY, 2));

                        // A drift over 0.25 mm is moved when aligning and is otherwise counted as
                        // off grid. The centre's Z value is kept.
                        if (distMm > 0.25)
                        {
                            if (viewportAlignReq && txStarted)
                            {
                                var newCenter = new XYZ(tgtX / FeetToMm, tgtY / FeetToMm, centerPoint.Z);
                                vp.SetBoxCenter(newCenter);
                                viewportsAligned++;
                                aligned++;
                            }
                            else
                            {
                                viewportsOffGrid++;
                            }
                        }
                    }
                    catch { }
                }

                // A sheet passes with eight or fewer views, a title block available, and no
                // viewport left off the grid. Viewports that were aligned do not count against it.
                bool isRichAnte = viewCountThis <= 8 && (hasExp || allTitleblocks.Count > 0) && viewportsOffGrid == 0;
                if (isRichAnte) passCount++; else warnCount++;

                string viewsSummary = viewNames.Count > 0
                    ? string.Join(", ", viewNames) + (viewCountThis > viewNames.Count ? $" (+{viewCountThis - viewNames.Count})" : "")
                    : $"{viewCountThis} görünüm";

                string alignInfo = viewportsAligned > 0 ? $" • {viewportsAligned} Viewport {snapMm:0} mm ızgaraya hizalandı"
                    : viewportsOffGrid > 0 ? $" • {viewportsOffGrid} Viewport {snapMm:0} mm ızgaradan sapmalı"
                    : $" • {snapMm:0} mm ızgaraya tam hizalı";

                rows.Add(new ToolResultRow
                {
                    elementId = sheetVal,
                    code = viewportsAligned > 0 ? sheetNo + " [ALIGN]" : sheetNo,
                    name = sheetName,
                    category = "Sheets (Viewport Hizalama)",
                    metric = $"{viewCountThis} Görünüş | {antetText}",
                    status = isRichAnte ? "PASS" : "WARN",
                    detail = isRichAnte
                        ? $"Başlık hizası ve antet uyumu doğrulandı{alignInfo} • Rev: {(string.IsNullOrWhiteSpace(rev) ? "-" : rev)} • Görünümler: {viewsSummary}"
                        : $"Pafta yerleşimi ({viewCountThis} görünüş) veya hiza kontrolü gerekli{alignInfo} • Görünümler: {viewsSummary}"
                });
            }

            if (gTx is not null && txStarted)
            {
                // The transaction is committed only when some viewport was moved.
                if (aligned > 0) gTx.Commit();
                else gTx.RollBack();
            }
        }
        catch
        {
            if (gTx is not null && txStarted) { try { gTx.RollBack(); } catch { } }
        }
        finally { gTx?.Dispose(); }

        string finalAlignInfo = aligned > 0 ? $" • {aligned} Viewport {snapMm:0} mm ızgaraya hizalandı" : "";
        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = passCount,
            warnCount = warnCount,
            failCount = failCount,
            summary = $"{sheets.Count} pafta ve {viewCount} yerleşmiş görünüş (Viewport) tarandı • {passCount} pafta başlık hizalama ve antet standardına uygun{finalAlignInfo}.",
            rows = rows
        };
    }

    /// <summary>
    /// Forwards the whole run to RoomBookService, which reads the argument itself.
    /// </summary>
    public static ToolExecutionReport RunRoomBookAutopilot(Document doc, StudioToolCard tool, string? argument = null)
    {
        return RoomBookService.RunHubExecution(doc, tool, argument);
    }

    /// <summary>
    /// Lists the embedded raster images that LogoToVectorService finds. Title block images are
    /// flagged WARN and others PASS, and no model change is made.
    /// </summary>
    public static ToolExecutionReport RunLogoToVector(Document doc, StudioToolCard tool, string? argument = null)
    {
        var parsed = ToolActionPayload.Parse(argument);
        string mode = parsed.GetString("source_mode", "scan");

        var candidates = LogoToVectorService.ScanDocumentImages(null, doc);
        var rows = new List<ToolResultRow>(candidates.Count);
        int tbCount = 0;

        foreach (var cand in candidates)
        {
            // The 'selected' mode keeps only candidates flagged as selected. The summary still
            // quotes the full candidate count.
            if (string.Equals(mode, "selected", StringComparison.OrdinalIgnoreCase) && !cand.IsSelected)
                continue;

            bool isTitleBlock = string.Equals(cand.HostKind, "TitleBlock", StringComparison.OrdinalIgnoreCase);
            if (isTitleBlock) tbCount++;

            rows.Add(new ToolResultRow
            {
                elementId = cand.ElementId,
                code = isTitleBlock ? "LV-TB" : "LV-SH",
                name = cand.Name,
                category = $"{cand.HostKind} • {cand.HostName}",
                metric = $"{cand.PixelWidth}x{cand.PixelHeight} px | {cand.WidthMm:0.#} x {cand.HeightMm:0.#} mm",
                status = isTitleBlock ? "WARN" : "PASS",
                detail = isTitleBlock 
                    ? $"Title Block anteti '{cand.TitleBlockFamilyName}' içinde gömülü raster — Studio UI ile vektöre çevrilebilir." 
                    : $"Konum: ({cand.OriginXMm:0.#}, {cand.OriginYMm:0.#}) mm • Format: {cand.FormatHint}"
            });
        }

        // An empty result gets one INFO row, which counts as neither pass nor warn.
        if (rows.Count == 0)
        {
            rows.Add(new ToolResultRow
            {
                elementId = 0,
                code = "LV-00",
                name = "Gömülü Raster İmaj Bulunamadı",
                category = doc.IsFamilyDocument ? "FamilyDoc" : "Project",
                metric = "0 öğe",
                status = "INFO",
                detail = "Logo To Vector Studio içinden harici PNG / JPEG / BMP / TIFF dosyası yükleyebilirsiniz."
            });
        }

        // The pass count is taken from the rows, and the warn count is the number of title block
        // images kept.
        int pass = rows.Count(r => r.status == "PASS");
        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            passCount = pass,
            warnCount = tbCount,
            failCount = 0,
            summary = $"Logo To Vector taraması tamamlandı: {candidates.Count} gömülü raster logo bulundu ({tbCount} adet Title Block anteti içinde).",
            rows = rows
        };
    }

    // --- HELPERS ---

    private static XYZ? GetBoundingCenter(BoundingBoxXYZ? bb)
    {
        // Returns the midpoint of the box, or null when the box or either corner is missing, so
        // callers can chain a fallback.
        if (bb?.Min is null || bb.Max is null) return null;
        return new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, (bb.Min.Z + bb.Max.Z) * 0.5);
    }

    /// <summary>
    /// Tries the desired name, then the suffixes _2 to _999, then a random four-hex-digit suffix.
    /// The set is not changed here; callers add the chosen name to it.
    /// </summary>
    private static string EnsureUniqueViewName(HashSet<string> existingNames, string desiredName)
    {
        if (!existingNames.Contains(desiredName)) return desiredName;
        for (int i = 2; i < 1000; i++)
        {
            string cand = $"{desiredName}_{i}";
            if (!existingNames.Contains(cand)) return cand;
        }
        return desiredName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
    }

    /// <summary>
    /// Activates the crop box and widens it, ignoring any error. In an elevation's crop coordinates
    /// X runs across the view and Y runs up, so 200 mm adds about 0.656 ft at each edge. Z, the
    /// depth, is left untouched.
    /// </summary>
    private static void AdjustElevationCropBox(ViewSection elevView, double sideOffFt, double vertOffFt)
    {
        try
        {
            elevView.CropBoxActive = true;
            var cb = elevView.CropBox;
            if (cb is not null && cb.Min is not null && cb.Max is not null)
            {
                cb.Min = new XYZ(cb.Min.X - sideOffFt, cb.Min.Y - vertOffFt, cb.Min.Z);
                cb.Max = new XYZ(cb.Max.X + sideOffFt, cb.Max.Y + vertOffFt, cb.Max.Z);
                elevView.CropBox = cb;
            }
        }
        catch { }
    }

    /// <summary>
    /// A blank pattern or 'none' gives no suffix. {LETTER} becomes A–Z by position, wrapping after
    /// 26 (position 27 gives 'A'), and {NUMBER} becomes two digits (3 gives '03'). Token detection
    /// ignores case, while replacement covers the upper- and lower-case forms. A pattern with
    /// neither token yields '-03' style suffixes.
    /// </summary>
    private static string FormatHostedSuffix(string suffixPattern, int index1Based)
    {
        if (string.IsNullOrWhiteSpace(suffixPattern) || string.Equals(suffixPattern, "none", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        if (suffixPattern.IndexOf("{LETTER}", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            char letter = (char)('A' + ((index1Based - 1) % 26));
            return suffixPattern.Replace("{LETTER}", letter.ToString()).Replace("{letter}", letter.ToString());
        }

        if (suffixPattern.IndexOf("{NUMBER}", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return suffixPattern
                .Replace("{NUMBER}", index1Based.ToString("D2", CultureInfo.InvariantCulture))
                .Replace("{number}", index1Based.ToString("D2", CultureInfo.InvariantCulture));
        }

        return $"-{index1Based:D2}";
    }

    /// <summary>
    /// With no names, the result is pipes, ducts, cable trays and conduits. Otherwise English or
    /// Turkish keywords in each name add categories, and the same four are used when nothing
    /// matched. Duplicates are removed.
    /// </summary>
    private static List<BuiltInCategory> ResolveMepCategories(List<string> mepCats)
    {
        var bics = new List<BuiltInCategory>();
        if (mepCats is null || mepCats.Count == 0)
        {
            bics.Add(BuiltInCategory.OST_PipeCurves);
            bics.Add(BuiltInCategory.OST_DuctCurves);
            bics.Add(BuiltInCategory.OST_CableTray);
            bics.Add(BuiltInCategory.OST_Conduit);
            return bics;
        }

        foreach (var c in mepCats)
        {
            if (c.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("Boru", StringComparison.OrdinalIgnoreCase) >= 0) bics.Add(BuiltInCategory.OST_PipeCurves);
            if (c.IndexOf("Duct", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("Kanal", StringComparison.OrdinalIgnoreCase) >= 0) bics.Add(BuiltInCategory.OST_DuctCurves);
            if (c.IndexOf("Cable", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("Tava", StringComparison.OrdinalIgnoreCase) >= 0) bics.Add(BuiltInCategory.OST_CableTray);
            if (c.IndexOf("Conduit", StringComparison.OrdinalIgnoreCase) >= 0) bics.Add(BuiltInCategory.OST_Conduit);
        }
        if (bics.Count == 0)
        {
            bics.Add(BuiltInCategory.OST_PipeCurves);
            bics.Add(BuiltInCategory.OST_DuctCurves);
            bics.Add(BuiltInCategory.OST_CableTray);
            bics.Add(BuiltInCategory.OST_Conduit);
        }
        return bics.Distinct().ToList();
    }

    /// <summary>
    /// Each element's box corners are transformed and sorted again into min and max, because a
    /// transform can reorder coordinates. The result is still an axis-aligned box in host
    /// coordinates. A category that throws is skipped.
    /// </summary>
    private static void CollectMepBoundingBoxes(Document targetDoc, Transform transform, string sourceLabel, List<BuiltInCategory> categories, List<(long id, string cat, string src, XYZ min, XYZ max)> output)
    {
        foreach (var bic in categories)
        {
            try
            {
                var elems = new FilteredElementCollector(targetDoc).OfCategory(bic).WhereElementIsNotElementType().ToElements();
                foreach (var e in elems)
                {
                    var bb = e.get_BoundingBox(null);
                    if (bb?.Min is not null && bb.Max is not null)
                    {
                        XYZ t1 = transform.OfPoint(bb.Min);
                        XYZ t2 = transform.OfPoint(bb.Max);
                        XYZ min = new XYZ(Math.Min(t1.X, t2.X), Math.Min(t1.Y, t2.Y), Math.Min(t1.Z, t2.Z));
                        XYZ max = new XYZ(Math.Max(t1.X, t2.X), Math.Max(t1.Y, t2.Y), Math.Max(t1.Z, t2.Z));
                        string cat = e.Category?.Name ?? bic.ToString().Replace("OST_", "");
                        output.Add((GetIdValue(e.Id), cat, sourceLabel, min, max));
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// The intervals are closed, so boxes that only touch on a face count as intersecting.
    /// </summary>
    private static bool BoxesIntersect3D(XYZ minA, XYZ maxA, XYZ minB, XYZ maxB)
    {
        return (minA.X <= maxB.X && maxA.X >= minB.X) &&
               (minA.Y <= maxB.Y && maxA.Y >= minB.Y) &&
               (minA.Z <= maxB.Z && maxA.Z >= minB.Z);
    }

    /// <summary>
    /// Makes a single greedy pass: each unconsumed hit absorbs later hits within the tolerance of
    /// its growing box, and keeps the first hit's id, category and source. A hit consumed earlier
    /// is not checked again against boxes that grow later, so the result depends on input order.
    /// </summary>
    private static List<(long id, string cat, string src, XYZ min, XYZ max)> MergeMepHits(List<(long id, string cat, string src, XYZ min, XYZ max)> hits, double toleranceFt)
    {
        var merged = new List<(long id, string cat, string src, XYZ min, XYZ max)>();
        var consumed = new bool[hits.Count];

        for (int i = 0; i < hits.Count; i++)
        {
            if (consumed[i]) continue;
            consumed[i] = true;
            var current = hits[i];
            for (int j = i + 1; j < hits.Count; j++)
            {
                if (consumed[j]) continue;
                var next = hits[j];
                var expMin = new XYZ(current.min.X - toleranceFt, current.min.Y - toleranceFt, current.min.Z - toleranceFt);
                var expMax = new XYZ(current.max.X + toleranceFt, current.max.Y + toleranceFt, current.max.Z + toleranceFt);
                if (BoxesIntersect3D(expMin, expMax, next.min, next.max))
                {
                    consumed[j] = true;
                    current = (current.id, current.cat, current.src, 
                               new XYZ(Math.Min(current.min.X, next.min.X), Math.Min(current.min.Y, next.min.Y), Math.Min(current.min.Z, next.min.Z)),
                               new XYZ(Math.Max(current.max.X, next.max.X), Math.Max(current.max.Y, next.max.Y), Math.Max(current.max.Z, next.max.Z)));
                }
            }
            merged.Add(current);
        }
        return merged;
    }

    /// <summary>
    /// Selection ids filter first. A name list then needs an exact or substring match. With
    /// neither, every view matches.
    /// </summary>
    private static bool MatchesTargetFilter(View view, List<string>? selectedTargets, HashSet<long>? selectedIdSet)
    {
        if (selectedIdSet is not null && !selectedIdSet.Contains(GetIdValue(view.Id))) return false;
        if (selectedTargets is not null && selectedTargets.Count > 0)
        {
            string vn = view.Name ?? "";
            return selectedTargets.Any(st => string.Equals(st, vn, StringComparison.OrdinalIgnoreCase) || vn.IndexOf(st, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        return true;
    }

    /// <summary>
    /// Collects category ids by name match, the analytical preset and the MEP preset, plus the
    /// categories of import instances. The dictionary keyed by id value removes duplicates, and ids
    /// 0 and -1 are skipped.
    /// </summary>
    private static List<ElementId> ResolveTargetCategories(Document doc, List<string> selectedCats, bool presetImports, bool presetAnalytical, bool presetMep, List<ImportInstance> imports)
    {
        var ids = new Dictionary<long, ElementId>();
        try
        {
            foreach (Autodesk.Revit.DB.Category c in doc.Settings.Categories)
            {
                if (c is not null && !string.IsNullOrWhiteSpace(c.Name))
                {
                    string cName = c.Name;
                    bool m = selectedCats.Any(sc => string.Equals(sc, cName, StringComparison.OrdinalIgnoreCase) || cName.IndexOf(sc, StringComparison.OrdinalIgnoreCase) >= 0);
                    
                    if (!m && presetAnalytical && cName.IndexOf("Analytical", StringComparison.OrdinalIgnoreCase) >= 0) m = true;
                    if (!m && presetMep)
                    {
                        if (cName.IndexOf("Duct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            cName.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            cName.IndexOf("Cable Tray", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            cName.IndexOf("Conduit", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            m = true;
                        }
                    }

                    if (m)
                    {
                        long cIdVal = GetIdValue(c.Id);
                        if (cIdVal != 0 && cIdVal != -1)
                        {
                            ids[cIdVal] = c.Id;
                        }
                    }
                }
            }
        }
        catch { }

        if (presetImports)
        {
            foreach (var i in imports)
            {
                if (i.Category?.Id != null)
                {
                    long iIdVal = GetIdValue(i.Category.Id);
                    if (iIdVal != 0 && iIdVal != -1)
                    {
                        ids[iIdVal] = i.Category.Id;
                    }
                }
            }
        }

        return ids.Values.ToList();
    }

    /// <summary>
    /// Returns how many categories were set, or 0 without an open transaction or categories.
    /// Categories the view cannot hide are skipped. A category already in the requested state still
    /// counts as changed.
    /// </summary>
    private static int ApplyCategoryVisibilityToView(View view, List<ElementId> categoryIds, bool hide, bool txStarted)
    {
        if (!txStarted || categoryIds.Count == 0) return 0;
        int changed = 0;
        foreach (var cid in categoryIds)
        {
            try
            {
                if (view.CanCategoryBeHidden(cid))
                {
                    view.SetCategoryHidden(cid, hide);
                    changed++;
                }
            }
            catch { }
        }
        return changed;
    }

    /// <summary>
    /// Returns the trimmed type name, else the element's name, else a fixed default label.
    /// </summary>
    private static string GetElementTypeName(Document doc, Element elem)
    {
        try
        {
            ElementId typeId = elem.GetTypeId();
            if (GetIdValue(typeId) > 0)
            {
                Element? typeElem = doc.GetElement(typeId);
                if (typeElem is not null && !string.IsNullOrWhiteSpace(typeElem.Name)) return typeElem.Name.Trim();
            }
        }
        catch { }
        return !string.IsNullOrWhiteSpace(elem.Name) ? elem.Name.Trim() : "Standart Duvar Tipi";
    }

    /// <summary>
    /// Prefers the string value and falls back to the formatted value, so numeric parameters come
    /// back as display text. Errors give an empty string.
    /// </summary>
    private static string GetParamText(Element elem, BuiltInParameter bip)
    {
        try
        {
            Parameter? p = elem.get_Parameter(bip);
            if (p is null) return string.Empty;
            string s = p.AsString();
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return p.AsValueString()?.Trim() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Works like GetParamText but finds the parameter by its display name.
    /// </summary>
    private static string GetLookupText(Element elem, string name)
    {
        try
        {
            Parameter? p = elem.LookupParameter(name);
            if (p is null) return string.Empty;
            string s = p.AsString();
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return p.AsValueString()?.Trim() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns Revit's internal value (feet or square feet), or 0 when the parameter is missing or
    /// unreadable.
    /// </summary>
    private static double GetParamDouble(Element elem, BuiltInParameter bip)
    {
        try { return elem.get_Parameter(bip)?.AsDouble() ?? 0.0; }
        catch { return 0.0; }
    }

    /// <summary>
    /// An element counts as grouped when its group id is positive. The area and mark writers skip
    /// such elements.
    /// </summary>
    private static bool IsGroupedElement(Element? elem)
    {
        if (elem is null) return false;
        try { return elem.GroupId is not null && GetIdValue(elem.GroupId) > 0; }
        catch { return false; }
    }

    /// <summary>
    /// A null id becomes -1, the same value as an invalid element id, so callers test for a value
    /// above 0 to find a real id.
    /// </summary>
    private static long GetIdValue(ElementId? id)
    {
        return id is null ? -1 : (long)id.Value;
    }

    /// <summary>
    /// Wraps a 64-bit id value into an ElementId.
    /// </summary>
    private static ElementId CreateElementId(long id)
    {
        return new ElementId(id);
    }

    /// <summary>
    /// Reads the viewports from the sheet, and falls back to the grouped map when the sheet returns
    /// none. When the sheet itself is not selected, only the selected viewports are kept.
    /// </summary>
    private static List<Autodesk.Revit.DB.Viewport> GetSheetViewports(ViewSheet sheet, long sheetId, Dictionary<long, List<Autodesk.Revit.DB.Viewport>> viewportsBySheetId, HashSet<long>? selectedIdSet)
    {
        var results = new List<Autodesk.Revit.DB.Viewport>();
        try
        {
            var vpIds = sheet.GetAllViewports();
            if (vpIds is not null && vpIds.Count > 0)
            {
                foreach (var vpId in vpIds)
                {
                    if (sheet.Document.GetElement(vpId) is Autodesk.Revit.DB.Viewport vp)
                    {
                        results.Add(vp);
                    }
                }
            }
        }
        catch { }

        if (results.Count == 0 && viewportsBySheetId.TryGetValue(sheetId, out var cached))
        {
            results.AddRange(cached);
        }

        if (selectedIdSet is not null && !selectedIdSet.Contains(sheetId))
        {
            results = results.Where(vp => selectedIdSet.Contains(GetIdValue(vp.Id))).ToList();
        }

        return results;
    }
}
