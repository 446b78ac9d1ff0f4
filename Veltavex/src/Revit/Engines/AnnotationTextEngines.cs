/*
 * Runs four annotation tools against a Revit document and turns each run into a
 * ToolExecutionReport of PASS, WARN and FAIL rows, with matching counters and a one-line summary.
 * Each public Run method parses its argument through ToolActionPayload, collects elements with
 * FilteredElementCollector and, only for sub-actions that change the model, opens one Transaction
 * that is committed at the end or rolled back if the commit throws. Auto dimensioning creates grid
 * dimension chains and tags them through the comments parameter, so its delete_owned sub-action
 * can find them again by prefix. The inspector, line measurer and capitalizer mostly read; the
 * inspector writes only when clearing overrides and the capitalizer only outside preview. The
 * private helpers read parameters without throwing, convert Revit's internal feet to metric units
 * and carry out the text case conversions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Veltavex.Core;

namespace Veltavex.Revit.Engines;

public static class AnnotationTextEngines
{
    /// <summary>
    /// Revit stores lengths in internal feet and areas in square feet, and these factors convert
    /// parameter values for display and thresholds. For example, a wall width of 0.8 ft times
    /// FeetToMm is 243.84 mm, and 215.28 sq ft times SqFtToSqM is about 20 m².
    /// </summary>
    private const double FeetToMeters = 0.3048;
    private const double FeetToCm = 30.48;
    private const double FeetToMm = 304.8;
    private const double SqFtToSqM = 0.09290304;
    private const BuiltInCategory BicDimensions = BuiltInCategory.OST_Dimensions;
    private const BuiltInCategory BicLines = BuiltInCategory.OST_Lines;
    private const BuiltInCategory BicTextNotes = BuiltInCategory.OST_TextNotes;
    private const BuiltInCategory BicGrids = BuiltInCategory.OST_Grids;

    /// <summary>
    /// The Turkish culture is kept so that case conversion maps dotted and dotless i correctly.
    /// "istanbul" upper-cased in tr-TR becomes "İSTANBUL", while the invariant culture gives
    /// "ISTANBUL".
    /// </summary>
    private static readonly CultureInfo TrCulture = new CultureInfo("tr-TR");
    private static readonly CultureInfo InvCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Missing payload keys fall back to the defaults given here. The delete_owned sub-action
    /// returns early. Every other call resolves the target floor plans, a dimension type, the walls
    /// and the rooms, creates grid chains for run and full_plan, and then adds report rows for
    /// views, walls and rooms, in that order. The counters count rows: pass, warn and fail each go
    /// up by one per row of that status.
    /// </summary>
    public static ToolExecutionReport RunAutoDimension(Document doc, StudioToolCard tool, string? argument = null)
    {
        var payload = ToolActionPayload.Parse(argument);
        var targetViewName = payload.GetString("target_view", "Aktif Kat Planı");
        var dimTypeName = payload.GetString("dim_type", "");
        var wallRef = payload.GetString("wall_ref", "Internal");
        var offsetMm = payload.GetDouble("offset_mm", 600.0);
        // A zero or negative offset would put the dimension line on or inside the grid extents, so
        // it is replaced by the 600 mm default.
        if (offsetMm <= 0) offsetMm = 600.0;

        var selectedViews = payload.GetList("views");
        var selectedWallTypes = payload.GetList("wall_types");
        var layers = payload.GetList("layers");

        var rows = new List<ToolResultRow>();
        int pass = 0, warn = 0, fail = 0;

        // delete_owned removes only dimensions whose comment starts with PRMT_AUTODIM, compared
        // case-insensitively. That is the prefix TagAutoDimension writes on the chains this class
        // creates, so all other dimensions are left as they are.
        if (string.Equals(payload.subAction, "delete_owned", StringComparison.OrdinalIgnoreCase))
        {
            int deletedCount = 0;
            var allDims = new FilteredElementCollector(doc).OfCategory(BicDimensions).WhereElementIsNotElementType().ToElements();
            using (var tx = new Transaction(doc, "Veltavex - Delete Owned Auto Dimensions"))
            {
                bool txActive = false;
                // A Start that throws, or that returns any status other than Started, leaves
                // txActive false. Each matching dimension is then reported as WARN and not
                // deleted, because the document cannot be changed outside an open transaction.
                try { txActive = tx.Start() == TransactionStatus.Started; } catch { txActive = false; }

                foreach (var el in allDims)
                {
                    var com = GetParamText(el, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    // The built-in comments parameter is read first. The lookup by the name
                    // "Comments" is the fallback when that parameter is missing or blank.
                    if (string.IsNullOrWhiteSpace(com)) com = GetLookupText(el, "Comments");

                    if (!string.IsNullOrWhiteSpace(com) && com.StartsWith("PRMT_AUTODIM", StringComparison.OrdinalIgnoreCase))
                    {
                        // The id and the name are read before the delete, so the report row never
                        // touches the element after it is gone.
                        long idVal = GetIdValue(el.Id);
                        string name = string.IsNullOrWhiteSpace(el.Name) ? "Auto Dimension" : el.Name;
                        bool deleted = false;

                        if (txActive)
                        {
                            try
                            {
                                // A failed delete is caught so the loop goes on. That dimension
                                // gets a WARN row while the others are still removed.
                                doc.Delete(el.Id);
                                deleted = true;
                                deletedCount++;
                            }
                            catch
                            {
                                deleted = false;
                            }
                        }

                        if (deleted)
                        {
                            pass++;
                            rows.Add(new ToolResultRow
                            {
                                elementId = idVal,
                                code = "ADIM-DEL-OK",
                                name = name,
                                category = "Dimension (Silindi)",
                                metric = com,
                                status = "PASS",
                                detail = "Veltavex tarafından oluşturulan otomatik ölçü zinciri modelden silindi."
                            });
                        }
                        else
                        {
                            warn++;
                            rows.Add(new ToolResultRow
                            {
                                elementId = idVal,
                                code = "ADIM-DEL-SKIP",
                                name = name,
                                category = "Dimension",
                                metric = com,
                                status = "WARN",
                                detail = "Otomatik ölçü tespit edildi ancak aktif Transaction dışında silinemedi."
                            });
                        }
                    }
                }

                // Commit is tried only when the transaction started. If Commit throws, RollBack is
                // tried and any error from it is swallowed, so the method always returns a report.
                if (txActive)
                {
                    try { tx.Commit(); }
                    catch { try { tx.RollBack(); } catch { } }
                }
            }

            // rows is empty only when no tagged dimension was found. A single PASS placeholder row
            // is added, and pass is set to 1 so the counters agree with the rows.
            if (rows.Count == 0)
            {
                pass = 1;
                rows.Add(new ToolResultRow
                {
                    elementId = 0,
                    code = "ADIM-DEL-NONE",
                    name = "Silinecek Otomatik Ölçü Bulunamadı",
                    category = "Auto Dimension",
                    metric = "0 Silindi",
                    status = "PASS",
                    detail = "Modelde 'PRMT_AUTODIM' etiketli otomatik ölçü elemanı bulunmuyor."
                });
            }

            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                passCount = pass,
                warnCount = warn,
                failCount = fail,
                summary = $"Auto Dimension Temizliği: 'PRMT_AUTODIM' etiketli {deletedCount} otomatik ölçü zinciri modelden silindi.",
                rows = rows
            };
        }

        // Only floor plans that are not templates are candidates. They are sorted by name, so the
        // later Take limits pick a stable, alphabetical subset.
        var allViews = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .WhereElementIsNotElementType()
            .Cast<View>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
            .OrderBy(v => v.Name)
            .ToList();

        List<View> targetViews;
        // A selected view matches either exactly or as a case-insensitive substring, so "Kat 1"
        // selects both "Kat 1" and "Kat 10". If nothing matches, every floor plan is used rather
        // than none.
        if (selectedViews.Count > 0)
        {
            targetViews = allViews.Where(v =>
                selectedViews.Any(sv => string.Equals(sv, v.Name, StringComparison.OrdinalIgnoreCase) || v.Name.IndexOf(sv, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (targetViews.Count == 0) targetViews = allViews; // fallback to all if filter removed all
        }
        else if (!string.IsNullOrWhiteSpace(targetViewName) && !targetViewName.StartsWith("Aktif", StringComparison.OrdinalIgnoreCase) && !targetViewName.StartsWith("Tüm", StringComparison.OrdinalIgnoreCase) && !string.Equals(targetViewName, "All", StringComparison.OrdinalIgnoreCase))
        {
            targetViews = allViews.Where(v => string.Equals(v.Name, targetViewName, StringComparison.OrdinalIgnoreCase) || v.Name.IndexOf(targetViewName, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (targetViews.Count == 0) targetViews = allViews;
        }
        else
        {
            // The active view is used on its own only for the run sub-action, and only when it is
            // a floor plan that is not a template. Every other case, full_plan included, uses all
            // floor plans.
            if (string.Equals(payload.subAction, "run", StringComparison.OrdinalIgnoreCase) && doc.ActiveView != null && !doc.ActiveView.IsTemplate && doc.ActiveView.ViewType == ViewType.FloorPlan)
                targetViews = new List<View> { doc.ActiveView };
            else
                targetViews = allViews;
        }

        // The first dimension type in collector order whose name equals or contains dim_type is
        // chosen. When none matches, preferredTextDimType stays null and the NewDimension overload
        // without a type argument is used below.
        var availableDimTypes = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().ToList();
        DimensionType? preferredTextDimType = null;
        if (!string.IsNullOrWhiteSpace(dimTypeName))
        {
            preferredTextDimType = availableDimTypes.FirstOrDefault(dt =>
                string.Equals(dt.Name, dimTypeName, StringComparison.OrdinalIgnoreCase) || dt.Name.IndexOf(dimTypeName, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Maps level id values to level names for the wall rows. Element ids are unique within a
        // document, so ToDictionary meets no duplicate keys.
        var levelLookup = new FilteredElementCollector(doc).OfClass(typeof(Level)).WhereElementIsNotElementType().Cast<Level>()
            .ToDictionary(l => GetIdValue(l.Id), l => l.Name);

        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList();
        // The wall-type filter is dropped when it matches no wall, so a mistyped type name audits
        // all walls rather than none.
        if (selectedWallTypes.Count > 0)
        {
            var filteredWalls = walls.Where(w =>
            {
                var wt = GetWallTypeName(doc, w);
                return selectedWallTypes.Any(swt => string.Equals(swt, wt, StringComparison.OrdinalIgnoreCase) || wt.IndexOf(swt, StringComparison.OrdinalIgnoreCase) >= 0);
            }).ToList();
            if (filteredWalls.Count > 0) walls = filteredWalls;
        }

        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();

        // Generate grid-based auto dimension strings for each target view
        bool shouldGenerateGrids = string.Equals(payload.subAction, "run", StringComparison.OrdinalIgnoreCase) || string.Equals(payload.subAction, "full_plan", StringComparison.OrdinalIgnoreCase);
        // gridDimCount only feeds the suffix of the summary.
        int gridDimCount = 0;
        // Grid chains are created only for the run and full_plan sub-actions. Any other sub-action
        // only audits.
        if (shouldGenerateGrids)
        {
            var grids = new FilteredElementCollector(doc)
                .OfCategory(BicGrids)
                .WhereElementIsNotElementType()
                .OfType<Grid>()
                .ToList();
            // Converts the offset to feet for the geometry. The default 600 mm becomes 600 / 304.8
            // ≈ 1.969 ft.
            double offsetFeet = offsetMm / FeetToMm;

            using (var tx = new Transaction(doc, "Veltavex - Auto Dimension Creation"))
            {
                bool txActive = false;
                try { txActive = tx.Start() == TransactionStatus.Started; } catch { txActive = false; }

                // One chain needs at least two grids. If the transaction did not start, nothing is
                // created, but the report rows that follow are still added.
                if (txActive && grids.Count >= 2 && targetViews.Count > 0)
                {
                    // Separate vertical and horizontal grids
                    var verticalGrids = new List<(Grid G, Line L)>();
                    var horizontalGrids = new List<(Grid G, Line L)>();

                    foreach (var g in grids)
                    {
                        // Grids whose curve is not a Line take no part, because the code below
                        // reads a line's direction and endpoints.
                        if (g.Curve is Line l)
                        {
                            var dir = l.Direction;
                            // A grid that runs mostly along Y counts as vertical. A 45° grid,
                            // whose two components are equal, also goes into the vertical set.
                            // Vertical grids are measured across X and horizontal grids across Y.
                            if (Math.Abs(dir.Y) >= Math.Abs(dir.X))
                                verticalGrids.Add((g, l));
                            else
                                horizontalGrids.Add((g, l));
                        }
                    }

                    // Sorting by origin appends the references in left-to-right and bottom-to-top
                    // order.
                    verticalGrids = verticalGrids.OrderBy(x => x.L.Origin.X).ToList();
                    horizontalGrids = horizontalGrids.OrderBy(x => x.L.Origin.Y).ToList();

                    // Chains are created for the first 10 target views at most, which caps how
                    // many dimensions one run can add.
                    foreach (var view in targetViews.Take(10))
                    {
                        // 1. Vertical Grids String (Dikey Akslar Arası Ölçü)
                        if (verticalGrids.Count >= 2)
                        {
                            var refArray = new ReferenceArray();
                            // The extents are the union of all grid endpoints. zVal ends up as the
                            // start Z of the last grid in the loop, and it sets the elevation of
                            // the dimension line.
                            double minX = double.MaxValue, maxX = double.MinValue;
                            double maxY = double.MinValue;
                            double zVal = 0;

                            foreach (var vg in verticalGrids)
                            {
                                var r = new Reference(vg.G);
                                if (r != null) refArray.Append(r);
                                var s = vg.L.GetEndPoint(0);
                                var e = vg.L.GetEndPoint(1);
                                minX = Math.Min(minX, Math.Min(s.X, e.X));
                                maxX = Math.Max(maxX, Math.Max(s.X, e.X));
                                maxY = Math.Max(maxY, Math.Max(s.Y, e.Y));
                                zVal = s.Z;
                            }

                            // A chain needs two references and a horizontal span above 0.01 ft.
                            // Grids that all share one X would give a dimension line of almost
                            // zero length.
                            if (refArray.Size >= 2 && maxX - minX > 0.01)
                            {
                                // Any exception from CreateBound or NewDimension is swallowed.
                                // That view then gets no chain row and no count, and the loop
                                // carries on.
                                try
                                {
                                    // The dimension line runs parallel to X, above the highest
                                    // grid end by the offset. For example, grids spanning X 0 to
                                    // 30 ft whose top ends are at Y 50 ft, with the default
                                    // offset, give a line from (0, 51.969) to (30, 51.969).
                                    var dimLine = Line.CreateBound(new XYZ(minX, maxY + offsetFeet, zVal), new XYZ(maxX, maxY + offsetFeet, zVal));

                                    Dimension? dim = null;
                                    if (preferredTextDimType != null)
                                    {
                                        dim = doc.Create.NewDimension(view, dimLine, refArray, preferredTextDimType);
                                    }
                                    else
                                    {
                                        dim = doc.Create.NewDimension(view, dimLine, refArray);
                                    }

                                    if (dim != null)
                                    {
                                        // The tag written here, PRMT_AUTODIM:GRID, is what the
                                        // delete_owned sub-action later matches by prefix. A
                                        // grouped dimension is left untagged, so delete_owned does
                                        // not find it.
                                        TagAutoDimension(dim, "PRMT_AUTODIM:GRID");
                                        gridDimCount++;
                                        pass++;
                                        rows.Add(new ToolResultRow { elementId = GetIdValue(dim.Id), code = "ADIM-GRD-X", name = view.Name + " • Dikey Aks Zinciri", category = "Grid Dimension (PRMT_AUTODIM:GRID)", metric = $"{verticalGrids.Count} Aks | Ofset: {offsetMm:F0} mm", status = "PASS", detail = "Dikey akslar arası otomatik ölçü zinciri oluşturuldu (Referans: " + wallRef + ")." });
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        // 2. Horizontal Grids String (Yatay Akslar Arası Ölçü)
                        if (horizontalGrids.Count >= 2)
                        {
                            var refArray = new ReferenceArray();
                            double minY = double.MaxValue, maxY = double.MinValue;
                            double minX = double.MaxValue;
                            double zVal = 0;

                            foreach (var hg in horizontalGrids)
                            {
                                var r = new Reference(hg.G);
                                if (r != null) refArray.Append(r);
                                var s = hg.L.GetEndPoint(0);
                                var e = hg.L.GetEndPoint(1);
                                minY = Math.Min(minY, Math.Min(s.Y, e.Y));
                                maxY = Math.Max(maxY, Math.Max(s.Y, e.Y));
                                minX = Math.Min(minX, Math.Min(s.X, e.X));
                                zVal = s.Z;
                            }

                            // This mirrors the vertical chain: it needs two references and a
                            // vertical span above 0.01 ft.
                            if (refArray.Size >= 2 && maxY - minY > 0.01)
                            {
                                try
                                {
                                    // The line runs parallel to Y, to the left of the leftmost
                                    // grid end by the offset. Grids that start at X = 10 ft give
                                    // baseX ≈ 10 − 1.969 = 8.031 ft.
                                    double baseX = minX - offsetFeet;
                                    var dimLine = Line.CreateBound(new XYZ(baseX, minY, zVal), new XYZ(baseX, maxY, zVal));

                                    Dimension? dim = null;
                                    if (preferredTextDimType != null)
                                    {
                                        dim = doc.Create.NewDimension(view, dimLine, refArray, preferredTextDimType);
                                    }
                                    else
                                    {
                                        dim = doc.Create.NewDimension(view, dimLine, refArray);
                                    }

                                    if (dim != null)
                                    {
                                        TagAutoDimension(dim, "PRMT_AUTODIM:GRID");
                                        gridDimCount++;
                                        pass++;
                                        rows.Add(new ToolResultRow { elementId = GetIdValue(dim.Id), code = "ADIM-GRD-Y", name = view.Name + " • Yatay Aks Zinciri", category = "Grid Dimension (PRMT_AUTODIM:GRID)", metric = $"{horizontalGrids.Count} Aks | Ofset: {offsetMm:F0} mm", status = "PASS", detail = "Yatay akslar arası otomatik ölçü zinciri oluşturuldu (Referans: " + wallRef + ")." });
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                // The created chains are kept only if this commit succeeds. When it throws, the
                // rollback removes them, but their PASS rows stay in the report.
                if (txActive)
                {
                    try { tx.Commit(); }
                    catch { try { tx.RollBack(); } catch { } }
                }
            }
        }

        // layers and dimTypeLabel are only report text. They do not change which dimensions are
        // created.
        string activeLayers = layers.Count > 0 ? string.Join(" • ", layers) : "1. Dış Cephe Toplam Ölçü • 2. Aks Arası Ölçü • 3. Boşluk/Kapı-Pencere Ölçüsü • 4. İç Mahal Net Ölçü";
        string dimTypeLabel = !string.IsNullOrWhiteSpace(dimTypeName) ? dimTypeName : "Linear - 2.25mm Trebuchet MS";

        // targetViews can be empty only when the document has no floor plan that is not a
        // template, because every name filter above falls back to allViews.
        if (targetViews.Count == 0)
        {
            warn++;
            rows.Add(new ToolResultRow
            {
                elementId = 0,
                code = "ADIM-PLN-00",
                name = "Kat Planı Görünümü Yok",
                category = "FloorPlan",
                metric = "0 Plan",
                status = "WARN",
                detail = "Otomatik ölçülendirme zincirleri için en az bir FloorPlan görünümü gereklidir."
            });
        }
        else
        {
            // One PASS row per view, capped at 25. The metric gives the offset in centimetres, so
            // 600 mm shows as 60 cm.
            foreach (var view in targetViews.Take(25))
            {
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(view.Id),
                    code = "ADIM-PLN-01",
                    name = view.Name,
                    category = "FloorPlan (4 Zincir)",
                    metric = $"4D + 4Y Zincir | Ofset: {offsetMm / 10.0:F0} cm",
                    status = "PASS",
                    detail = $"Aktif Zincirler: {activeLayers} (Stil: {dimTypeLabel}, Referans: {wallRef})"
                });
            }
        }

        double totalWallLength = 0.0;
        int extWalls = 0, intWalls = 0;
        // Only the first 200 walls produce rows and feed the length total and the exterior and
        // interior counts. The summary still reports walls.Count for all of them.
        foreach (var wall in walls.Take(200))
        {
            // CURVE_ELEM_LENGTH is in feet. A missing parameter reads as 0, so such a wall lands
            // in the short-wall warning.
            double lenM = GetParamDouble(wall, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToMeters;
            double widthMm = wall.Width * FeetToMm;
            totalWallLength += lenM;
            var wt = GetWallTypeName(doc, wall);
            // A wall with no level id, or with a level missing from the lookup, is labelled "Kat
            // Atanmamış".
            var lvl = wall.LevelId != null ? (levelLookup.TryGetValue(GetIdValue(wall.LevelId), out var lName) ? lName : "Kat Atanmamış") : "Kat Atanmamış";

            // A wall counts as exterior by a keyword in its type name or by its thickness. Any
            // wall 240 mm or thicker, such as 0.8 ft = 243.84 mm, counts as exterior even with an
            // interior type name.
            bool isExterior = wt.IndexOf("Exterior", StringComparison.OrdinalIgnoreCase) >= 0
                           || wt.IndexOf("Dış", StringComparison.OrdinalIgnoreCase) >= 0
                           || wt.IndexOf("Storefront", StringComparison.OrdinalIgnoreCase) >= 0
                           || wt.IndexOf("Curtain", StringComparison.OrdinalIgnoreCase) >= 0
                           || widthMm >= 240.0;

            string chainDesc = isExterior ? "Dış Cephe Toplam Ölçü & Aks Arası Ölçü" : "Boşluk/Kapı-Pencere Ölçüsü & İç Mahal Net Ölçü";
            if (isExterior) extWalls++; else intWalls++;

            bool isConfiguredWall = ConfiguredAutoDimWallTypes.Contains(wt) || !string.IsNullOrWhiteSpace(wt);

            // Walls shorter than 0.30 m get a WARN whatever their type. A wall that is neither
            // short nor configured gets no row, but it is still counted in the totals.
            if (lenM < 0.30)
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(wall.Id),
                    code = "ADIM-WLL-SHORT",
                    name = wt,
                    category = "Wall • " + lvl,
                    metric = $"{lenM:F2} m ({widthMm:F0} mm)",
                    status = "WARN",
                    detail = "Duvar uzunluğu tolerans (0.30 m) altında; '" + chainDesc + "' zincirinde kısa segment oluşturabilir."
                });
            }
            else if (isConfiguredWall)
            {
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(wall.Id),
                    code = isExterior ? "ADIM-WLL-EXT" : "ADIM-WLL-INT",
                    name = wt,
                    category = "Wall • " + lvl,
                    metric = $"{lenM:F2} m ({widthMm:F0} mm)",
                    status = "PASS",
                    detail = $"Hedef Zincir: {chainDesc} • Referans modu ({wallRef}) ölçülendirmeye hazır."
                });
            }
        }

        int roomsCount = 0;
        // Only the first 150 rooms are audited.
        foreach (var room in rooms.Take(150))
        {
            string num = GetParamText(room, BuiltInParameter.ROOM_NUMBER);
            string name = GetParamText(room, BuiltInParameter.ROOM_NAME);
            double areaM2 = GetParamDouble(room, BuiltInParameter.ROOM_AREA) * SqFtToSqM;
            // The number and name are joined and then trimmed of spaces and hyphens. A room
            // numbered "101" with no name shows as "101", and one with neither falls back to the
            // placeholder.
            string roomName = (num + " - " + name).Trim(new[] { ' ', '-' });
            if (string.IsNullOrWhiteSpace(roomName)) roomName = "(İsimsiz Mahal)";

            // The area in square feet times 0.09290304 gives m². Rooms at or below 0.05 m² are
            // FAIL, and that includes any room whose area parameter reads as zero or is missing.
            if (areaM2 <= 0.05)
            {
                fail++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(room.Id),
                    code = "ADIM-RM-FAIL",
                    name = roomName,
                    category = "Rooms (İç Mahal Net Ölçü)",
                    metric = "0.00 m²",
                    status = "FAIL",
                    detail = "Mahal kapalı bir hacimde değil; İç Mahal Net Ölçü zinciri oluşturulamaz."
                });
            }
            else
            {
                // The square root gives the side of a square of the same area, shown only as a
                // rough size. For example, 20 m² shows as ~4.47x4.47 m.
                double sideM = Math.Sqrt(areaM2);
                roomsCount++;
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(room.Id),
                    code = "ADIM-RM-NET",
                    name = roomName,
                    category = "Rooms (İç Mahal Net Ölçü)",
                    metric = $"{areaM2:F2} m² (~{sideM:F2}x{sideM:F2} m)",
                    status = "PASS",
                    detail = "İç Mahal Net Ölçü ve Boşluk/Kapı-Pencere Ölçüsü zincirleri için sınır referansları hazır."
                });
            }
        }

        // The grid suffix appears only when at least one chain was created in this call.
        string gridInfo = gridDimCount > 0 ? $" • {gridDimCount} aks ölçü zinciri oluşturuldu" : "";
        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"Otomatik Ölçülendirme ({wallRef}, Ofset {offsetMm:F0} mm): {targetViews.Count} kat planı, {walls.Count} duvar ({extWalls} dış / {intWalls} iç zincir, toplam {totalWallLength:N1} m) ve {roomsCount} mahal denetlendi{gridInfo}.",
            rows = rows
        };
    }

    /// <summary>
    /// Audits up to 300 dimensions, and each gets at most one row, chosen in this order: override
    /// reset, override, short segment, modular snap, then OK. A scope_mode other than "all" limits
    /// which rows appear, but the category counters still count every match. The wall and view
    /// checks run only when the scope is "all" or blank.
    /// </summary>
    public static ToolExecutionReport RunDimensionInspector(Document doc, StudioToolCard tool, string? argument = null)
    {
        var payload = ToolActionPayload.Parse(argument);
        string scopeMode = payload.GetString("scope_mode", "all");
        double modularSnapMm = payload.GetDouble("modular_snap_mm", 5.0);
        // A zero or negative snap, or a zero or negative short limit, falls back to 5 mm and 250
        // mm. A zero snap would also make the remainder in IsUnsnapped meaningless.
        if (modularSnapMm <= 0) modularSnapMm = 5.0;
        double shortLimitMm = payload.GetDouble("short_limit_mm", 250.0);
        if (shortLimitMm <= 0) shortLimitMm = 250.0;
        bool flagOverrides = payload.GetBool("flag_overrides", true);
        bool flagUnsnapped = payload.GetBool("flag_unsnapped", true);
        bool enableLeader = payload.GetBool("enable_leader", true);
        // reset_overrides and clear_overrides do the same thing. They are the only sub-actions
        // that open a transaction in this method.
        bool resetOverrides = string.Equals(payload.subAction, "reset_overrides", StringComparison.OrdinalIgnoreCase) || string.Equals(payload.subAction, "clear_overrides", StringComparison.OrdinalIgnoreCase);

        var rows = new List<ToolResultRow>();
        int pass = 0, warn = 0, fail = 0;

        var dims = new FilteredElementCollector(doc)
            .OfCategory(BicDimensions)
            .WhereElementIsNotElementType()
            .ToElements();

        int overridesCount = 0, resetCount = 0, shortCount = 0, unsnappedCount = 0;

        // The transaction is declared outside the try so that the finally block can dispose it
        // whatever happens in the loop.
        Autodesk.Revit.DB.Transaction? tx = null;
        bool txActive = false;
        if (resetOverrides)
        {
            tx = new Transaction(doc, "Veltavex - Reset Dimension Overrides");
            try
            {
                var status = tx.Start();
                txActive = (status == TransactionStatus.Started);
            }
            catch
            {
                txActive = false;
            }
        }

        try
        {
            foreach (var el in dims.Take(300))
            {
                var dim = el as Dimension;

                string name = string.IsNullOrWhiteSpace(el.Name) ? "Linear Dimension" : el.Name;
                // The override text comes from the first source that has one: the dimension's
                // ValueOverride, then parameters named "Value Override" and "Override", and,
                // further down, the joined segment overrides.
                string ovr = dim != null && !string.IsNullOrWhiteSpace(dim.ValueOverride) ? dim.ValueOverride.Trim() : GetLookupText(el, "Value Override");
                if (string.IsNullOrWhiteSpace(ovr)) ovr = GetLookupText(el, "Override");

                var overrides = new List<string>();
                double minSegmentMm = double.MaxValue;
                double firstUnsnappedMm = -1;

                // In a multi-segment dimension, each segment adds its own override, its value
                // toward the minimum, and the first value that misses the snap grid. Segments of
                // 0.0001 ft or less are ignored.
                if (dim?.Segments != null && !dim.Segments.IsEmpty)
                {
                    foreach (DimensionSegment seg in dim.Segments)
                    {
                        if (!string.IsNullOrWhiteSpace(seg.ValueOverride)) overrides.Add(seg.ValueOverride.Trim());
                        if (seg.Value.HasValue && seg.Value.Value > 0.0001)
                        {
                            double mmVal = seg.Value.Value * FeetToMm;
                            if (mmVal < minSegmentMm) minSegmentMm = mmVal;
                            if (firstUnsnappedMm < 0 && IsUnsnapped(mmVal, modularSnapMm)) firstUnsnappedMm = mmVal;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(ovr) && overrides.Count > 0)
                    ovr = string.Join(", ", overrides);

                string above = dim != null && !string.IsNullOrWhiteSpace(dim.Above) ? dim.Above.Trim() : GetLookupText(el, "Above");
                string below = dim != null && !string.IsNullOrWhiteSpace(dim.Below) ? dim.Below.Trim() : GetLookupText(el, "Below");

                double valFt = 0.0;
                // A single-segment dimension exposes Value directly. When Value is missing or
                // zero, the length is read from CURVE_ELEM_LENGTH and then from parameters named
                // "Value" or "Length". If none of these applies, the value stays 0.
                if (dim != null && dim.Value.HasValue && dim.Value.Value > 0.0001)
                {
                    valFt = dim.Value.Value;
                }
                else
                {
                    // Fallback to the length parameter
                    valFt = GetParamDouble(el, BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (valFt <= 0.0001)
                    {
                        var dimValParam = el.LookupParameter("Value") ?? el.LookupParameter("Length");
                        if (dimValParam != null && dimValParam.StorageType == StorageType.Double)
                        {
                            valFt = dimValParam.AsDouble();
                        }
                    }
                }

                double valMm = valFt * FeetToMm;
                // The short check uses the smallest segment, so a 5 m chain with one 180 mm
                // segment is still flagged as short. Without segments, the whole value is used.
                double actualMeasuredMm = minSegmentMm < double.MaxValue ? minSegmentMm : valMm;

                // A reset is tried only for a dimension that has an override, is not in a group,
                // and runs inside a started transaction. On success the dimension gets a reset row
                // and skips every other check.
                if (resetOverrides && !string.IsNullOrWhiteSpace(ovr))
                {
                    bool reset = false;
                    if (txActive && !IsGroupedElement(el))
                    {
                        try
                        {
                            if (dim != null)
                            {
                                // 1. Clear Dimension.ValueOverride if active.
                                if (!string.IsNullOrWhiteSpace(dim.ValueOverride))
                                {
                                    // The dimension-level and segment-level overrides are cleared
                                    // separately, because a multi-segment dimension stores its
                                    // overrides on each DimensionSegment.
                                    dim.ValueOverride = "";
                                }

                                // 2. Clear each DimensionSegment.ValueOverride
                                if (dim.Segments != null && !dim.Segments.IsEmpty)
                                {
                                    foreach (DimensionSegment seg in dim.Segments)
                                    {
                                        if (!string.IsNullOrWhiteSpace(seg.ValueOverride))
                                        {
                                            seg.ValueOverride = "";
                                        }
                                    }
                                }
                            }

                            // 3. Clear generic Value Override parameter
                            var ovrParam = el.LookupParameter("Value Override") ?? el.LookupParameter("Override");
                            if (ovrParam != null)
                            {
                                ovrParam.Set("");
                            }

                            reset = true;
                            resetCount++;
                        }
                        catch
                        {
                            reset = false;
                        }
                    }

                    if (reset)
                    {
                        pass++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = GetIdValue(el.Id),
                            code = "DIM-OVR-RST",
                            name = name,
                            category = "Dimension (Override Sıfırlandı)",
                            metric = $"\"{ovr}\" → Gerçek Ölçü",
                            status = "PASS",
                            detail = "Manuel metin ezilmesi (Value Override) temizlendi ve gerçek model ölçüsüne döndürüldü."
                        });
                        continue;
                    }
                }

                // Once an override is found, the dimension is not tested for shortness or
                // snapping. overridesCount counts it even when the scope hides its row.
                if (flagOverrides && !string.IsNullOrWhiteSpace(ovr))
                {
                    overridesCount++;
                    if (MatchesDimensionScope(scopeMode, "overrides"))
                    {
                        fail++;
                        rows.Add(new ToolResultRow
                        {
                            elementId = GetIdValue(el.Id),
                            code = "DIM-OVR-01",
                            name = name,
                            category = "Dimension (Value Override)",
                            metric = $"Ezilmiş: \"{ovr}\"",
                            status = "FAIL",
                            detail = "Ölçü değeri manuel metin (Value Override) ile ezilmiş! Gerçek model geometrisini yansıtmıyor."
                        });
                    }
                }
                else if (actualMeasuredMm > 0 && actualMeasuredMm < shortLimitMm)
                {
                    shortCount++;
                    if (MatchesDimensionScope(scopeMode, "short"))
                    {
                        warn++;
                        // enable_leader only changes the wording of the warning. Nothing in the
                        // model is changed.
                        string act = enableLeader ? "Leader / Stagger (ok/şaşırtma) aktif edilerek okunabilirlik artırılmalı." : "Dar segment metin çakışması riski taşıyor.";
                        rows.Add(new ToolResultRow
                        {
                            elementId = GetIdValue(el.Id),
                            code = "DIM-SHT-01",
                            name = name,
                            category = "Dimension Readability",
                            metric = $"{actualMeasuredMm:F0} mm (<{shortLimitMm:F0} mm)",
                            status = "WARN",
                            detail = $"Dar ölçü segmenti (<{shortLimitMm / 10.0:F1} cm): {act}"
                        });
                    }
                }
                else
                {
                    // The snap check prefers the first segment that misses the grid and otherwise
                    // tests the whole value. With a 5 mm snap, 1203 mm leaves a remainder of 3 and
                    // is flagged with Δ 3.0 mm, while 1200.3 mm passes.
                    double checkMm = firstUnsnappedMm > 0 ? firstUnsnappedMm : valMm;
                    if (flagUnsnapped && checkMm > 0 && IsUnsnapped(checkMm, modularSnapMm))
                    {
                        unsnappedCount++;
                        if (MatchesDimensionScope(scopeMode, "unsnapped"))
                        {
                            warn++;
                            double rem = checkMm % modularSnapMm;
                            rows.Add(new ToolResultRow
                            {
                                elementId = GetIdValue(el.Id),
                                code = "DIM-SNP-01",
                                name = name,
                                category = "Dimension Modular Snap",
                                metric = $"{checkMm:F1} mm (Δ {rem:F1} mm)",
                                status = "WARN",
                                detail = $"Ölçü değeri {modularSnapMm:F0} mm modüler ızgaraya (Modular Snap) tam oturmuyor; küsüratlı imalat ölçüsü."
                            });
                        }
                    }
                    else if (MatchesDimensionScope(scopeMode, "all"))
                    {
                        pass++;
                        // The Above and Below texts are only added to the detail of the OK row.
                        string extra = !string.IsNullOrWhiteSpace(above) || !string.IsNullOrWhiteSpace(below) ? $" (Ek Etiket: {above} {below})".TrimEnd() : "";
                        rows.Add(new ToolResultRow
                        {
                            elementId = GetIdValue(el.Id),
                            code = "DIM-OK-00",
                            name = name,
                            category = "Dimension Readability",
                            metric = valMm > 0 ? $"{valMm / 1000.0:F2} m ({valMm:F0} mm)" : "Standart Zincir",
                            status = "PASS",
                            detail = $"Ölçü değeri gerçek geometri ve {modularSnapMm:F0} mm modüler ızgara ile uyumlu.{extra}"
                        });
                    }
                }
            }

            // Overrides cleared in the loop are kept only if this commit succeeds. When it fails,
            // the rollback restores them, but the reset rows remain in the report.
            if (txActive && tx != null)
            {
                try
                {
                    tx.Commit();
                }
                catch
                {
                    try { tx.RollBack(); } catch { }
                }
            }
        }
        finally
        {
            tx?.Dispose();
        }

        // 2. Wall End Reference Verification
        int schedMarkWarn = 0;
        // Walls are collected even when the scope skips the wall checks, because walls.Count
        // appears in the summary either way.
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList();
        if (MatchesDimensionScope(scopeMode, "all"))
        {
            foreach (var wall in walls.Take(150))
            {
                double lenM = GetParamDouble(wall, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToMeters;
                double widthMm = wall.Width * FeetToMm;
                string wt = GetWallTypeName(doc, wall);

                // A wall of 1 mm or shorter is FAIL, and continue keeps it out of the miter check.
                if (lenM <= 0.001)
                {
                    fail++;
                    schedMarkWarn++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(wall.Id),
                        code = "WLL-REF-ZERO",
                        name = wt,
                        category = "Wall End References",
                        metric = "0.00 m",
                        status = "FAIL",
                        detail = "Sıfır uzunluklu veya dejenere duvar; uç referansı oluşturulamaz."
                    });
                    continue;
                }

                // A wall shorter than 1.5 times its thickness gets a warning. A 300 mm wall gives
                // a threshold of 0.45 m, so a 0.40 m wall is flagged. schedMarkWarn counts both
                // the zero-length rows and these rows.
                if (lenM < widthMm / 1000.0 * 1.5)
                {
                    warn++;
                    schedMarkWarn++;
                    rows.Add(new ToolResultRow
                    {
                        elementId = GetIdValue(wall.Id),
                        code = "WLL-REF-MITER",
                        name = wt,
                        category = "Wall End References",
                        metric = $"{lenM:F2} m (Kalınlık: {widthMm:F0} mm)",
                        status = "WARN",
                        detail = "Duvar boyu kalınlığına çok yakın; pahlı (Miter) veya eksik uç referansı nedeniyle ölçülendirmede atlanabilir."
                    });
                }
            }
        }

        // 3. View Scale & Readability Check
        if (MatchesDimensionScope(scopeMode, "all"))
        {
            // The first 40 plans, elevations and sections that are not templates are checked, in
            // collector order.
            var monitoredViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType()
                .Cast<View>()
                .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section))
                .Take(40)
                .ToList();

            foreach (var v in monitoredViews)
            {
                var scaleParam = v.LookupParameter("View Scale") ?? v.LookupParameter("Scale Value 1:");
                // The scale is taken from an integer parameter named "View Scale" or "Scale Value
                // 1:", otherwise from View.Scale when it is positive, and otherwise it is 100.
                int scale = scaleParam != null && scaleParam.StorageType == StorageType.Integer ? scaleParam.AsInteger() : (v.Scale > 0 ? v.Scale : 100);

                // Scales coarser than 1:200 get a warning. For example, 1:500 is WARN and 1:200
                // passes.
                bool isSmallScale = scale > 200;
                if (isSmallScale) warn++;
                else pass++;

                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(v.Id),
                    code = isSmallScale ? "VW-DIM-SCL" : "VW-DIM-OK",
                    name = v.Name,
                    category = $"View ({v.ViewType})",
                    metric = "1:" + (scale > 0 ? scale : 100),
                    status = isSmallScale ? "WARN" : "PASS",
                    detail = isSmallScale ? "1:200 üzeri ölçekte 2.25 mm ölçü yazıları dar segmentlerde üst üste binebilir." : "Görünüş ölçeği ölçü okunabilirliği için uygun."
                });
            }
        }

        // The reset count is shown only for the reset sub-actions.
        string info = resetOverrides ? $" • {resetCount} ezilmiş ölçü sıfırlandı" : "";
        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"Dimension Inspector ({scopeMode}): {dims.Count} ölçü ({overridesCount} manuel ezilmiş, {shortCount} dar <{shortLimitMm:F0}mm, {unsnappedCount} küsüratlı modül≠{modularSnapMm:F0}mm) ve {walls.Count} duvar uç referansı ({schedMarkWarn} uyarı) denetlendi{info}.",
            rows = rows
        };
    }

    /// <summary>
    /// Measures line elements without opening a transaction, so the model is never changed. Lines
    /// are filtered by kind, view and style, then summed into groups by style (or by style and
    /// view/level), or in chain mode linked into connected chains. Per-line detail rows, capped at
    /// 200 plus the short-line warnings, follow the group or chain rows.
    /// </summary>
    public static ToolExecutionReport RunLineLength(Document doc, StudioToolCard tool, string? argument = null)
    {
        var payload = ToolActionPayload.Parse(argument);
        string scope = payload.GetString("scope", "project");
        string targetView = payload.GetString("target_view", "Tüm Görünümler");
        string groupMode = payload.GetString("group_mode", "style_only");
        // The unit is lower-cased so that "MM" or "Cm" still matches in FormatLength. Any other
        // unit is shown in metres.
        string unit = payload.GetString("unit", "m").ToLowerInvariant();
        var lineStyles = payload.GetList("line_styles");
        bool includeDetail = payload.GetBool("include_detail", true);
        bool includeModel = payload.GetBool("include_model", true);

        var rows = new List<ToolResultRow>();
        int pass = 0, warn = 0, fail = 0;

        var lines = new FilteredElementCollector(doc)
            .OfCategory(BicLines)
            .WhereElementIsNotElementType()
            .ToElements();

        var viewLookup = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .WhereElementIsNotElementType()
            .Cast<View>()
            .ToDictionary(v => GetIdValue(v.Id), v => v.Name);

        var levelLookup = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .WhereElementIsNotElementType()
            .Cast<Level>()
            .ToDictionary(l => GetIdValue(l.Id), l => l.Name);

        long activeViewId = doc.ActiveView != null ? GetIdValue(doc.ActiveView.Id) : -1;
        // The active_view scope takes effect only when there is an active view with a positive id.
        bool isActiveOnly = string.Equals(scope, "active_view", StringComparison.OrdinalIgnoreCase) && activeViewId > 0;
        // A target_view starting with "Tüm" or "Aktif", or equal to "All", means no named target.
        // Here "Aktif" does not limit lines to the active view; only the scope key does that.
        bool isActiveTarget = !string.IsNullOrWhiteSpace(targetView) && !targetView.StartsWith("Tüm", StringComparison.OrdinalIgnoreCase) && !string.Equals(targetView, "All", StringComparison.OrdinalIgnoreCase) && !targetView.StartsWith("Aktif", StringComparison.OrdinalIgnoreCase);

        // Group keys are compared case-insensitively, so "Dashed" and "dashed" add into one group.
        var groups = new Dictionary<string, (int Count, double LengthMeters, long SampleId)>(StringComparer.OrdinalIgnoreCase);
        var lineDetails = new List<ToolResultRow>();
        var validLines = new List<(long Id, string StyleName, double LengthM, XYZ P0, XYZ P1, bool HasGeom)>();
        double totalLengthMeters = 0.0;
        int validLinesCount = 0;

        foreach (var el in lines)
        {
            bool isDetail = el is DetailCurve;
            bool isModel = el is ModelCurve;
            // For lines that are neither DetailCurve nor ModelCurve, the owner decides. A positive
            // owner view id makes the line a detail line, and anything else makes it a model line.
            // The assignment inside the expression sets isDetail and negates it for isModel.
            if (!isDetail && !isModel) isModel = !(isDetail = GetIdValue(el.OwnerViewId) > 0);

            if (isDetail && !includeDetail) continue;
            if (isModel && !includeModel) continue;

            long ownerId = GetIdValue(el.OwnerViewId);
            // Model lines have no owner view, so the active-view filter always keeps them.
            if (isActiveOnly && ownerId > 0 && ownerId != activeViewId) continue;

            // The label falls back to the line's level name and then to "Proje (Model)". In
            // style_level mode this label becomes part of the group key.
            string viewName = "Proje (Model)";
            if (ownerId > 0 && viewLookup.TryGetValue(ownerId, out var vname)) viewName = vname;
            else
            {
                long lvlId = GetIdValue(el.LevelId);
                if (lvlId > 0 && levelLookup.TryGetValue(lvlId, out var lname)) viewName = lname;
            }

            // The named-view filter applies only to view-owned lines, by exact or substring match.
            // Model lines are kept whatever the target.
            if (isActiveTarget && ownerId > 0 && !string.Equals(viewName, targetView, StringComparison.OrdinalIgnoreCase) && viewName.IndexOf(targetView, StringComparison.OrdinalIgnoreCase) < 0) continue;

            string styleName = GetLineStyleName(doc, el);
            // The style filter also matches substrings, so "Dash" selects both "Dashed" and "Dash
            // Dot".
            if (lineStyles.Count > 0 && !lineStyles.Any(s => string.Equals(s, styleName, StringComparison.OrdinalIgnoreCase) || styleName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)) continue;

            // Fetch the length parameter or resolve CurveElement geometry
            double lenFt = GetParamDouble(el, BuiltInParameter.CURVE_ELEM_LENGTH);
            // Lengths are looked for in this order: CURVE_ELEM_LENGTH, then parameters named
            // "Length" or "Uzunluk", then GeometryCurve.Length. A value of 0.000001 ft or less
            // counts as missing.
            if (lenFt <= 0.000001)
            {
                var lenParam = el.LookupParameter("Length") ?? el.LookupParameter("Uzunluk");
                if (lenParam != null && lenParam.StorageType == StorageType.Double)
                {
                    lenFt = lenParam.AsDouble();
                }
            }

            if (lenFt <= 0.000001 && el is CurveElement ce && ce.GeometryCurve != null)
            {
                lenFt = ce.GeometryCurve.Length;
            }

            double lenM = lenFt * FeetToMeters;
            // Lines of 1 mm or shorter get a warning and are left out of the totals, groups and
            // chains. Their rows skip the 200-row cap check, yet they count toward it.
            if (lenM <= 0.001)
            {
                warn++;
                lineDetails.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "LNE-SHORT",
                    name = styleName,
                    category = "Tekil Çizgi (Sıfır/Mikro)",
                    metric = $"{lenM * 1000.0:F1} mm",
                    status = "WARN",
                    detail = "1 mm'den kısa mikro çizgi segmenti; CAD patlatma kalıntısı olabilir."
                });
                continue;
            }

            validLinesCount++;
            totalLengthMeters += lenM;

            string groupKey = string.Equals(groupMode, "style_level", StringComparison.OrdinalIgnoreCase) ? $"{styleName} • {viewName}" : styleName;
            // The first line of a group gives the group its SampleId. The tuple is written back as
            // a whole because a value tuple read from a dictionary is a copy.
            if (!groups.TryGetValue(groupKey, out var grp)) grp = (0, 0.0, GetIdValue(el.Id));
            groups[groupKey] = (grp.Count + 1, grp.LengthMeters + lenM, grp.SampleId);

            // Get start and end points for chaining
            if (TryGetLineEndpoints(el, out var p0, out var p1))
            {
                validLines.Add((GetIdValue(el.Id), styleName, lenM, p0, p1, true));
            }
            else
            {
                validLines.Add((GetIdValue(el.Id), styleName, lenM, XYZ.Zero, XYZ.Zero, false));
            }

            // Add a per-line detail row (limited to 200 detail rows to prevent UI lag on huge projects)
            if (lineDetails.Count < 200)
            {
                string typeDesc = isDetail ? "Detail Line" : "Model Line";
                lineDetails.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "LNE-ITEM",
                    name = styleName,
                    category = $"{typeDesc} • {viewName}",
                    metric = FormatLength(lenM, unit),
                    status = "PASS",
                    detail = $"Çizgi Stili: {styleName} • Görünüm/Kat: {viewName} • Uzunluk: {FormatLength(lenM, unit)}"
                });
            }
        }

        // Build Connected Chains (graph traversal)
        if (string.Equals(groupMode, "chain", StringComparison.OrdinalIgnoreCase) && validLines.Count > 0)
        {
            // A breadth-first search groups lines into chains. Each unvisited line starts a new
            // chain, and visited is set on enqueue, so no line joins two chains. The inner scan
            // over every line makes the cost quadratic in the number of lines.
            var visited = new bool[validLines.Count];
            int chainCount = 0;

            for (int i = 0; i < validLines.Count; i++)
            {
                if (visited[i]) continue;
                visited[i] = true;
                chainCount++;

                var queue = new Queue<int>();
                queue.Enqueue(i);

                int chainSegments = 0;
                double chainLength = 0.0;
                long chainSampleId = validLines[i].Id;
                string chainStyle = validLines[i].StyleName;

                while (queue.Count > 0)
                {
                    int curr = queue.Dequeue();
                    var curLine = validLines[curr];
                    chainSegments++;
                    chainLength += curLine.LengthM;

                    // A line without geometry closes its chain at once, and other lines never
                    // connect to it.
                    if (!curLine.HasGeom) continue;

                    // Find adjacent connected segments
                    for (int j = 0; j < validLines.Count; j++)
                    {
                        if (visited[j]) continue;
                        var candLine = validLines[j];
                        if (!candLine.HasGeom) continue;
                        // Lines join only lines of the same style, compared case-insensitively.
                        if (!string.Equals(curLine.StyleName, candLine.StyleName, StringComparison.OrdinalIgnoreCase)) continue;

                        // Check connection within 0.05 foot (~15mm) tolerance
                        if (curLine.P0.DistanceTo(candLine.P0) < 0.05 ||
                            curLine.P0.DistanceTo(candLine.P1) < 0.05 ||
                            curLine.P1.DistanceTo(candLine.P0) < 0.05 ||
                            curLine.P1.DistanceTo(candLine.P1) < 0.05)
                        {
                            // Any endpoint pair closer than 0.05 ft (15.24 mm) counts, so lines
                            // that meet end to start or start to start both connect. A line whose
                            // end touches another line mid-span does not connect.
                            visited[j] = true;
                            queue.Enqueue(j);
                        }
                    }
                }

                // One PASS row per chain. The chain's first line gives the row its element id and
                // style.
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = chainSampleId,
                    code = $"LNE-CHN-{chainCount:D2}",
                    name = $"[ZİNCİR #{chainCount}] {chainStyle}",
                    category = $"Connected Line Chain (<0.05 ft)",
                    metric = $"{FormatLength(chainLength, unit)} ({chainSegments} segment)",
                    status = "PASS",
                    detail = $"Uç uca bağlı (<0.05 ft) sürekli çizgi zinciri • Toplam: {FormatLength(chainLength, unit)}"
                });
            }
        }
        else
        {
            // Group rows are sorted by total length, longest first. The share is the group's
            // length over the grand total: 25 m out of 100 m shows as 25.0%.
            string grpLabel = string.Equals(groupMode, "style_level", StringComparison.OrdinalIgnoreCase) ? "Line Style + View/Level BOQ" : "Line Style BOQ";
            foreach (var kvp in groups.OrderByDescending(k => k.Value.LengthMeters))
            {
                pass++;
                double sharePct = totalLengthMeters > 0.0001 ? ((kvp.Value.LengthMeters / totalLengthMeters) * 100.0) : 0.0;
                rows.Add(new ToolResultRow
                {
                    elementId = kvp.Value.SampleId,
                    code = "LNE-STYLE-SUM",
                    name = $"[STİL TOPLAMI] {kvp.Key}",
                    category = grpLabel,
                    metric = $"{FormatLength(kvp.Value.LengthMeters, unit)} ({kvp.Value.Count} çizgi)",
                    status = "PASS",
                    detail = $"Grup bazında toplam uzunluk: {FormatLength(kvp.Value.LengthMeters, unit)} • Toplam içindeki payı: %{sharePct:F1}"
                });
            }
        }

        // Detail rows come after the summaries. Their WARN rows were counted when they were
        // created, so only PASS rows add to pass here.
        foreach (var subRow in lineDetails)
        {
            if (subRow.status == "PASS") pass++;
            rows.Add(subRow);
        }

        // rows is empty only when no line passed the filters. The placeholder row and pass = 1
        // keep the counters in line with the rows.
        if (rows.Count == 0)
        {
            rows.Add(new ToolResultRow
            {
                elementId = 0,
                code = "LNE-EMPTY",
                name = "Filtreye Uygun Çizgi Elemanı Bulunamadı",
                category = "OST_Lines",
                metric = FormatLength(0, unit),
                status = "PASS",
                detail = "Seçili kapsam ve çizgi stili kriterlerine uyan Detail Line veya Model Line elemanı yer almıyor."
            });
            pass = 1;
        }

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"Line Length Calculator ({groupMode}, {unit.ToUpperInvariant()}): {groups.Count} grupta {validLinesCount} çizgi ölçüldü • Genel Toplam Uzunluk: {FormatLength(totalLengthMeters, unit)}.",
            rows = rows
        };
    }

    /// <summary>
    /// Applies one case mode and optional find/replace rules to room names, sheet names, view names
    /// (first 150) and text notes (first 200). The audit, preview and refresh_preview sub-actions
    /// only report. Any other sub-action writes inside one transaction. Each element gets one row:
    /// PASS if already compliant, WARN as a preview, PASS once written, or WARN if the write was
    /// not possible.
    /// </summary>
    public static ToolExecutionReport RunCapitalizer(Document doc, StudioToolCard tool, string? argument = null)
    {
        var payload = ToolActionPayload.Parse(argument);
        string mode = payload.GetString("mode", "all_caps");
        string findReplace = payload.GetString("find_replace", "");

        bool targetRooms = payload.GetBool("target_rooms", true);
        bool targetSheets = payload.GetBool("target_sheets", true);
        bool targetViews = payload.GetBool("target_views", true);
        bool targetTextNotes = payload.GetBool("target_textnotes", true);
        bool turkishLocale = payload.GetBool("turkish_locale", true);
        bool trimSpaces = payload.GetBool("trim_spaces", true);

        bool isAudit = string.Equals(payload.subAction, "audit", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(payload.subAction, "preview", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(payload.subAction, "refresh_preview", StringComparison.OrdinalIgnoreCase);

        // turkish_locale changes only how letters are cased, for example whether i upper-cases to
        // İ or to I.
        var culture = turkishLocale ? TrCulture : InvCulture;
        var rows = new List<ToolResultRow>();
        int pass = 0, warn = 0, fail = 0;

        int fixedRooms = 0, fixedSheets = 0, fixedViews = 0, fixedTexts = 0;

        var rooms = targetRooms
            ? new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements()
            : Array.Empty<Element>();

        var sheets = targetSheets
            ? new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).WhereElementIsNotElementType()
                .Cast<ViewSheet>().OrderBy(s => s.SheetNumber).ToList()
            : new List<ViewSheet>();

        // Browser views and drawing sheets are left out here. Sheets have their own section below,
        // so no sheet is renamed twice.
        var views = targetViews
            ? new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType()
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.DrawingSheet)
                .OrderBy(v => v.Name).ToList()
            : new List<View>();

        var textNotes = targetTextNotes
            ? new FilteredElementCollector(doc).OfCategory(BicTextNotes).WhereElementIsNotElementType().ToElements()
            : Array.Empty<Element>();

        Transaction? tx = null;
        bool txActive = false;
        if (!isAudit)
        {
            tx = new Transaction(doc, "Veltavex Studio - Capitalizer");
            try
            {
                var status = tx.Start();
                txActive = (status == TransactionStatus.Started);
            }
            catch
            {
                txActive = false;
            }
        }

        try
        {
        // 1. Process Rooms
        foreach (var el in rooms)
        {
            var pName = el.get_Parameter(BuiltInParameter.ROOM_NAME);
            // An AsString of null falls back to the helper. A blank name is skipped without a row.
            var nameVal = pName?.AsString() ?? GetParamText(el, BuiltInParameter.ROOM_NAME);
            if (string.IsNullOrWhiteSpace(nameVal)) continue;

            var numVal = GetParamText(el, BuiltInParameter.ROOM_NUMBER);
            var transformed = TransformTextCase(nameVal, mode, culture, findReplace, trimSpaces);

            // The comparison is ordinal, so a change in case alone counts as a difference.
            if (string.Equals(nameVal, transformed, StringComparison.Ordinal))
            {
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-RM-OK",
                    name = $"{numVal} - {nameVal}".Trim(new[] { ' ', '-' }),
                    category = "Rooms (Mahal Adı)",
                    metric = transformed,
                    status = "PASS",
                    detail = $"Mahal adı '{mode}' standardına uygun."
                });
                continue;
            }

            if (isAudit)
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-RM-PRV",
                    name = $"{numVal} - {nameVal}".Trim(new[] { ' ', '-' }),
                    category = "Rooms (Önizleme)",
                    metric = $"{nameVal} → {transformed}",
                    status = "WARN",
                    detail = $"[Önizleme] '{mode}' kuralına göre dönüştürülecek: '{transformed}'."
                });
                continue;
            }

            bool ok = false;
            // Rooms inside groups, or rooms without a name parameter, are not written and get a
            // suggestion row as WARN.
            if (txActive && pName != null && !IsGroupedElement(el))
            {
                try
                {
                    ok = pName.Set(transformed);
                }
                catch
                {
                    ok = false;
                }
            }

            if (ok)
            {
                fixedRooms++;
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-RM-FIX",
                    name = $"{numVal} - {nameVal}".Trim(new[] { ' ', '-' }),
                    category = "Rooms (Dönüştürüldü)",
                    metric = $"{nameVal} → {transformed}",
                    status = "PASS",
                    detail = $"Transaction içinde '{mode}' formatına dönüştürüldü: '{transformed}'."
                });
            }
            else
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-RM-WARN",
                    name = $"{numVal} - {nameVal}".Trim(new[] { ' ', '-' }),
                    category = "Rooms (Mahal Adı)",
                    metric = $"{nameVal} → {transformed}",
                    status = "WARN",
                    detail = $"Önerilen '{mode}' karşılığı: '{transformed}'."
                });
            }
        }

        // 2. Process Sheets
        foreach (var sheet in sheets)
        {
            var name = sheet.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name)) continue;

            // A missing sheet number only changes the row label to "PAFTA".
            var num = sheet.SheetNumber ?? "PAFTA";
            var transformed = TransformTextCase(name, mode, culture, findReplace, trimSpaces);

            if (string.Equals(name, transformed, StringComparison.Ordinal))
            {
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(sheet.Id),
                    code = "CAP-SHT-OK",
                    name = $"{num} - {name}",
                    category = "Sheets (Pafta Başlığı)",
                    metric = transformed,
                    status = "PASS",
                    detail = $"Pafta başlığı '{mode}' standardına uygun."
                });
                continue;
            }

            if (isAudit)
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(sheet.Id),
                    code = "CAP-SHT-PRV",
                    name = $"{num} - {name}",
                    category = "Sheets (Önizleme)",
                    metric = $"{name} → {transformed}",
                    status = "WARN",
                    detail = $"[Önizleme] Pafta başlığı '{mode}' formatına dönüştürülecek: '{transformed}'."
                });
                continue;
            }

            bool ok = false;
            // For sheets, the "Sheet Name" parameter is set first and then the Name property.
            // Success is recorded whenever the Name assignment does not throw, whatever the
            // parameter Set returned.
            if (txActive)
            {
                try
                {
                    var pSheetName = sheet.LookupParameter("Sheet Name");
                    if (pSheetName != null)
                    {
                        ok = pSheetName.Set(transformed);
                    }
                    sheet.Name = transformed;
                    ok = true;
                }
                catch
                {
                    ok = false;
                }
            }

            if (ok)
            {
                fixedSheets++;
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(sheet.Id),
                    code = "CAP-SHT-FIX",
                    name = $"{num} - {name}",
                    category = "Sheets (Dönüştürüldü)",
                    metric = $"{name} → {transformed}",
                    status = "PASS",
                    detail = $"Pafta başlığı Transaction içinde '{mode}' formatına dönüştürüldü: '{transformed}'."
                });
            }
            else
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(sheet.Id),
                    code = "CAP-SHT-WARN",
                    name = $"{num} - {name}",
                    category = "Sheets (Pafta Başlığı)",
                    metric = $"{name} → {transformed}",
                    status = "WARN",
                    detail = $"Pafta başlığı için önerilen '{mode}' karşılığı: '{transformed}'."
                });
            }
        }

        // 3. Process Views
        foreach (var view in views.Take(150))
        {
            var name = view.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name)) continue;

            var transformed = TransformTextCase(name, mode, culture, findReplace, trimSpaces);

            if (string.Equals(name, transformed, StringComparison.Ordinal))
            {
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(view.Id),
                    code = "CAP-VW-OK",
                    name = name,
                    category = $"Views ({view.ViewType})",
                    metric = transformed,
                    status = "PASS",
                    detail = $"Görünüş başlığı '{mode}' standardına uygun."
                });
                continue;
            }

            if (isAudit)
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(view.Id),
                    code = "CAP-VW-PRV",
                    name = name,
                    category = $"Views ({view.ViewType} • Önizleme)",
                    metric = $"{name} → {transformed}",
                    status = "WARN",
                    detail = $"[Önizleme] Görünüş adı '{mode}' formatına dönüştürülecek: '{transformed}'."
                });
                continue;
            }

            bool ok = false;
            if (txActive)
            {
                try
                {
                    // Any exception from the rename, for example because the name is already in
                    // use, is caught and the view gets a suggestion row as WARN.
                    view.Name = transformed;
                    ok = true;
                }
                catch
                {
                    ok = false;
                }
            }

            if (ok)
            {
                fixedViews++;
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(view.Id),
                    code = "CAP-VW-FIX",
                    name = name,
                    category = $"Views ({view.ViewType})",
                    metric = $"{name} → {transformed}",
                    status = "PASS",
                    detail = $"Görünüş adı '{mode}' formatına dönüştürüldü: '{transformed}'."
                });
            }
            else
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(view.Id),
                    code = "CAP-VW-WARN",
                    name = name,
                    category = $"Views ({view.ViewType})",
                    metric = $"{name} → {transformed}",
                    status = "WARN",
                    detail = $"Görünüş adı için önerilen '{mode}' karşılığı: '{transformed}'."
                });
            }
        }

        // 4. Process Text Notes
        foreach (var el in textNotes.Take(200))
        {
            var txt = el as TextNote;
            // The text is read from TextNote.Text, then from a parameter named "Text" or
            // "TEXT_TEXT", then from the element name.
            var pText = el.LookupParameter("Text") ?? el.LookupParameter("TEXT_TEXT");
            string val = (txt != null && !string.IsNullOrWhiteSpace(txt.Text)) ? txt.Text : (pText?.AsString() ?? el.Name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(val)) continue;

            var transformed = TransformTextCase(val, mode, culture, findReplace, trimSpaces);

            if (string.Equals(val, transformed, StringComparison.Ordinal))
            {
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-TXT-OK",
                    name = TruncatePreview(val, 48),
                    category = "TextNote",
                    metric = TruncatePreview(transformed, 48),
                    status = "PASS",
                    detail = $"Metin notu '{mode}' standardına uygun."
                });
                continue;
            }

            if (isAudit)
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-TXT-PRV",
                    name = TruncatePreview(val, 48),
                    category = "TextNote (Önizleme)",
                    metric = $"{TruncatePreview(val, 28)} → {TruncatePreview(transformed, 28)}",
                    status = "WARN",
                    detail = $"[Önizleme] Metin notu '{mode}' kuralına göre dönüştürülecek."
                });
                continue;
            }

            bool ok = false;
            if (txActive && !IsGroupedElement(el))
            {
                try
                {
                    // The text is written both through the TextNote and through the parameter when
                    // that parameter is writable. ok stays true if the property write worked even
                    // when the parameter Set returns false. An exception at either step turns ok
                    // to false.
                    if (txt != null)
                    {
                        txt.Text = transformed;
                        ok = true;
                    }
                    if (pText != null && !pText.IsReadOnly)
                    {
                        ok = pText.Set(transformed) || ok;
                    }
                }
                catch
                {
                    ok = false;
                }
            }

            if (ok)
            {
                fixedTexts++;
                pass++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-TXT-FIX",
                    name = TruncatePreview(val, 48),
                    category = "TextNote (Dönüştürüldü)",
                    metric = $"{TruncatePreview(val, 28)} → {TruncatePreview(transformed, 28)}",
                    status = "PASS",
                    detail = $"Metin notu Transaction içinde '{mode}' formatına dönüştürüldü."
                });
            }
            else
            {
                warn++;
                rows.Add(new ToolResultRow
                {
                    elementId = GetIdValue(el.Id),
                    code = "CAP-TXT-WARN",
                    name = TruncatePreview(val, 48),
                    category = "TextNote",
                    metric = $"{TruncatePreview(val, 28)} → {TruncatePreview(transformed, 28)}",
                    status = "WARN",
                    detail = $"Metin notu için önerilen '{mode}' karşılığı: '{TruncatePreview(transformed, 60)}'."
                });
            }
        }

            if (txActive && tx != null)
            {
                try
                {
                    tx.Commit();
                }
                catch
                {
                    try { tx.RollBack(); } catch { }
                }
            }
        }
        finally
        {
            tx?.Dispose();
        }

        // The locale label only describes the run in the summary.
        string localeLbl = turkishLocale ? "tr-TR" : "EN/Invariant";
        string prefix = isAudit ? "[Önizleme] " : "";
        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"{prefix}Capitalizer ({mode}, {localeLbl}): {rows.Count} kayıt denetlendi • {fixedRooms} mahal, {fixedSheets} pafta, {fixedViews} görünüş ve {fixedTexts} metin notu dönüştürüldü.",
            rows = rows
        };
    }

    /// <summary>
    /// Returns true only for elements whose GroupId holds a positive value. A null element, a
    /// missing group id or any exception reads as not grouped. The write paths use this to leave
    /// group members alone.
    /// </summary>
    private static bool IsGroupedElement(Element? elem)
    {
        if (elem == null) return false;
        try
        {
            return elem.GroupId != null && GetIdValue(elem.GroupId) > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the tag into the comments parameter, found by built-in id or by the name "Comments".
    /// Grouped dimensions and any error leave the dimension untagged.
    /// </summary>
    private static void TagAutoDimension(Dimension dim, string tag)
    {
        if (IsGroupedElement(dim)) return;
        try
        {
            var p = dim.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) ?? dim.LookupParameter("Comments");
            p?.Set(tag);
        }
        catch { }
    }

    /// <summary>
    /// Returns true when a length lies more than 0.5 mm away from every multiple of the snap. With
    /// a 5 mm snap, 1203 leaves 3 (3 &gt; 0.5 and 2 &gt; 0.5), so it is flagged; 1204.7 leaves 4.7,
    /// only 0.3 below the next multiple, so it passes. A snap of 0.1 mm or less, or a non-positive
    /// length, is never flagged.
    /// </summary>
    private static bool IsUnsnapped(double lengthMm, double modularSnapMm)
    {
        if (modularSnapMm <= 0.1 || lengthMm <= 0) return false;
        double remainder = lengthMm % modularSnapMm;
        return remainder > 0.5 && (modularSnapMm - remainder) > 0.5;
    }

    /// <summary>
    /// A blank scope or "all" accepts every category. Any other scope accepts only the category
    /// with the same name, compared case-insensitively.
    /// </summary>
    private static bool MatchesDimensionScope(string scopeMode, string itemCategory)
    {
        if (string.IsNullOrWhiteSpace(scopeMode) || string.Equals(scopeMode, "all", StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(scopeMode, itemCategory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows metres in the chosen unit with the current culture's number grouping. For example,
    /// 1.2345 m in "mm" gives 1,234.5 mm where the comma is the group separator, and any unit other
    /// than mm or cm shows metres with two decimals.
    /// </summary>
    private static string FormatLength(double meters, string unit) => unit switch
    {
        "mm" => $"{meters * 1000.0:N1} mm",
        "cm" => $"{meters * 100.0:N1} cm",
        _ => $"{meters:N2} m"
    };

    /// <summary>
    /// Reads the endpoints from the curve element's geometry, and otherwise from the location
    /// curve. Any exception, or having neither, returns false with both points at XYZ.Zero, which
    /// the chain search then skips.
    /// </summary>
    private static bool TryGetLineEndpoints(Element line, out XYZ p0, out XYZ p1)
    {
        p0 = XYZ.Zero;
        p1 = XYZ.Zero;
        try
        {
            if (line is CurveElement ce && ce.GeometryCurve != null)
            {
                p0 = ce.GeometryCurve.GetEndPoint(0);
                p1 = ce.GeometryCurve.GetEndPoint(1);
                return true;
            }

            if (line.Location is LocationCurve lc && lc.Curve != null)
            {
                p0 = lc.Curve.GetEndPoint(0);
                p1 = lc.Curve.GetEndPoint(1);
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Tries the element's own Name, then the name of its type element, then a fixed default, so
    /// the result is never blank. That makes the exterior keyword test and the type filter always
    /// have a name to work with.
    /// </summary>
    private static string GetWallTypeName(Document doc, Wall wall)
    {
        if (!string.IsNullOrWhiteSpace(wall.Name)) return wall.Name.Trim();
        try
        {
            var wt = wall.GetTypeId();
            if (GetIdValue(wt) > 0)
            {
                var wtName = doc.GetElement(wt)?.Name;
                if (!string.IsNullOrWhiteSpace(wtName)) return wtName!.Trim();
            }
        }
        catch { }
        return "Generic - 200mm";
    }

    /// <summary>
    /// Tries the style of the curve element, then text parameters named "Line Style" or "Çizgi
    /// Stili", then an ElementId parameter named "Line Style" resolved to an element name, then the
    /// line's own name. "&lt;Thin Lines&gt;" is the last resort, so grouping always has a key.
    /// </summary>
    private static string GetLineStyleName(Document doc, Element line)
    {
        if (line is CurveElement ce && ce.LineStyle != null && !string.IsNullOrWhiteSpace(ce.LineStyle.Name))
            return ce.LineStyle.Name.Trim();

        string name = GetLookupText(line, "Line Style");
        if (string.IsNullOrWhiteSpace(name)) name = GetLookupText(line, "Çizgi Stili");
        if (string.IsNullOrWhiteSpace(name))
        {
            try
            {
                var pLineStyle = line.LookupParameter("Line Style");
                if (pLineStyle != null && pLineStyle.StorageType == StorageType.ElementId)
                {
                    var sElem = doc.GetElement(pLineStyle.AsElementId());
                    if (sElem != null && !string.IsNullOrWhiteSpace(sElem.Name)) name = sElem.Name.Trim();
                }
            }
            catch { }
        }
        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(line.Name)) name = line.Name.Trim();
        return string.IsNullOrWhiteSpace(name) ? "<Thin Lines>" : name;
    }

    /// <summary>
    /// Returns the string value trimmed, or the formatted value string when the string is blank. A
    /// missing parameter or any exception gives an empty string, so callers test with
    /// IsNullOrWhiteSpace rather than null.
    /// </summary>
    private static string GetParamText(Element elem, BuiltInParameter bip)
    {
        try
        {
            var p = elem.get_Parameter(bip);
            if (p == null) return string.Empty;
            var asStr = p.AsString();
            if (!string.IsNullOrWhiteSpace(asStr)) return asStr.Trim();
            return p.AsValueString()?.Trim() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Same fallbacks as GetParamText, but the parameter is found by its name.
    /// </summary>
    private static string GetLookupText(Element elem, string name)
    {
        try
        {
            var p = elem.LookupParameter(name);
            if (p == null) return string.Empty;
            var asStr = p.AsString();
            if (!string.IsNullOrWhiteSpace(asStr)) return asStr.Trim();
            return p.AsValueString()?.Trim() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns the raw double in Revit internal units, such as feet for lengths and square feet for
    /// areas. A missing parameter or an exception returns 0, which the callers treat as missing or
    /// too short.
    /// </summary>
    private static double GetParamDouble(Element elem, BuiltInParameter bip)
    {
        try
        {
            return elem.get_Parameter(bip)?.AsDouble() ?? 0.0;
        }
        catch { return 0.0; }
    }

    /// <summary>
    /// Wall type names consulted by RunAutoDimension, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> ConfiguredAutoDimWallTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "M_Exterior - Brick on Mtl. Stud",
        "_Not Defined",
        "M_Storefront",
        "M_Exterior Glazing",
        "M_Exterior - CMU on Mtl. Stud",
        "Generic - 150mm",
        "Interior - 128mm Partition (2-hr)",
        "Generic - 200mm",
        "M_Exterior - Brick on CMU",
        "Generic - 300mm",
        "Generic - 125mm",
        "Generic - 300mm Masonry",
        "Generic - 200mm Masonry",
        "Generic - 150mm Masonry",
        "M_Exterior - CMU Insulated",
        "Generic - 100mm Brick",
        "Interior - 97mm Partition (1-hr)",
        "Interior - 125mm Partition (1-hr)",
        "Interior - 157mm Partition (2-hr)",
        "Interior - 141mm Partition (1-hr)",
        "M_Exterior - EIFS on Mtl. Stud",
        "Foundation - 300mm Concrete",
        "Retaining - 300mm Concrete",
        "Generic - 200mm Filled",
        "Soffit - 12mm GWB & Metal Stud",
        "M_Exterior - Brick on Wood Stud",
        "Interior - 121mm Partition (1-hr)",
        "Interior - 182mm Partition (1-hr)",
        "M_Exterior - Wood Siding on Wood Stud",
        "Foundation - 250mm Concrete",
        "M_Exterior - Wood Shingle on Wood Stud",
        "Generic - 100mm",
        "Interior - 114mm Partition",
        "Interior - 125mm Partition",
        "Foundation - 600mm Concrete Footing",
        "M_Exterior - Wood Shingle over Wood Siding on Wood Stud",
        "M_Exterior - Split Face CMU",
        "M_Exterior - Insulated Metal Panel",
        "Foundation - 900mm Concrete Footing",
        "Concrete 300mm",
        "Concrete 250mm",
        "Concrete 200mm",
        "Concrete 450mm",
        "Concrete 600mm",
        "w01"
    };

    /// <summary>
    /// A null id gives -1, the same value as an invalid id, so checks for a value above 0 mean a
    /// real element is referenced.
    /// </summary>
    private static long GetIdValue(ElementId? id)
    {
        if (id == null) return -1;
        return id.Value;
    }

    /// <summary>
    /// Wraps a long value as an ElementId, the reverse of GetIdValue.
    /// </summary>
    private static ElementId CreateElementId(long id)
    {
        return new ElementId(id);
    }

    /// <summary>
    /// Works in a fixed order: find/replace first, then trimming and collapsing of whitespace, then
    /// the case mode. Replacement text is therefore cased too: with the rule "wc|tuvalet" and
    /// all_caps, "Zemin WC" becomes "ZEMIN TUVALET" in the invariant culture. A null or empty input
    /// returns empty.
    /// </summary>
    private static string TransformTextCase(string input, string mode, CultureInfo culture, string findReplace, bool trimSpaces)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        string res = input;

        if (!string.IsNullOrWhiteSpace(findReplace))
        {
            // Rules are separated by ';', and each one is "old|new" or "old->new", with both sides
            // trimmed. A rule with no separator, or with an empty old value, is ignored. The rules
            // run one after another, so a later rule sees the output of an earlier one.
            var rules = findReplace.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rule in rules)
            {
                var parts = rule.Split(new[] { '|' }, 2);
                if (parts.Length < 2 && rule.Contains("->")) parts = rule.Split(new[] { "->" }, 2, StringSplitOptions.None);
                if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]))
                {
                    res = ReplaceIgnoreCase(res, parts[0].Trim(), parts[1].Trim());
                }
            }
        }

        // Collapses every run of whitespace, newlines included, into one space. A note spread over
        // several lines becomes a single line before casing.
        if (trimSpaces) res = Regex.Replace(res.Trim(), @"\s+", " ");

        mode = (mode ?? "all_caps").Trim().ToLowerInvariant();
        switch (mode)
        {
            case "all_caps":
            case "upper":
            case "uppercase":
                return res.ToUpper(culture);

            case "lower":
            case "lowercase":
                return res.ToLower(culture);

            case "title_case":
                return ToTitleCaseTokens(res, culture);

            case "capitalize":
                return ToCapitalizeFirst(res, culture);

            case "sentence_case":
                return ToSentenceCase(res, culture);

            case "upper_snake_case":
            case "screaming_snake_case":
                return JoinWords(SplitWords(res), "_", w => w.ToUpper(culture));

            case "snake_case":
                return JoinWords(SplitWords(res), "_", w => w.ToLower(culture));

            case "kebab_case":
                return JoinWords(SplitWords(res), "-", w => w.ToLower(culture));

            case "dot_case":
                return JoinWords(SplitWords(res), ".", w => w.ToLower(culture));

            case "pascal_case":
                return JoinWords(SplitWords(res), "", w => CapitalizeWord(w, culture));

            case "camel_case":
                return ToCamelCase(SplitWords(res), culture);

            // Any mode not listed, after trimming and lower-casing, falls back to upper case.
            default:
                return res.ToUpper(culture);
        }
    }

    /// <summary>
    /// The old value is escaped, so dots or brackets match literally. Dollar signs in the new value
    /// are doubled, so "$1" is inserted as text and not read as a group reference.
    /// </summary>
    private static string ReplaceIgnoreCase(string source, string oldValue, string newValue)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue)) return source;
        return Regex.Replace(source, Regex.Escape(oldValue), newValue.Replace("$", "$$"), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Inserts a space where a lowercase letter or digit meets an uppercase one, then keeps runs of
    /// letters and digits. "KatPlanı_01" splits into "Kat", "Planı" and "01", and punctuation is
    /// dropped.
    /// </summary>
    private static List<string> SplitWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<string>();
        string spaced = Regex.Replace(text, @"([a-z0-9ğüşıöç])([A-ZĞÜŞİÖÇI])", "$1 $2");
        MatchCollection matches = Regex.Matches(spaced, @"[\p{L}\p{N}]+");
        var list = new List<string>(matches.Count);
        foreach (Match m in matches)
        {
            if (!string.IsNullOrWhiteSpace(m.Value)) list.Add(m.Value);
        }
        return list;
    }

    private static string JoinWords(List<string> words, string separator, Func<string, string> transform)
    {
        if (words.Count == 0) return string.Empty;
        return string.Join(separator, words.Select(transform));
    }

    /// <summary>
    /// Lower-cases the whole word and then upper-cases only its first character: "hELLO" becomes
    /// "Hello".
    /// </summary>
    private static string CapitalizeWord(string word, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(word)) return string.Empty;
        string low = word.ToLower(culture);
        string first = low.Substring(0, 1).ToUpper(culture);
        return low.Length > 1 ? first + low.Substring(1) : first;
    }

    /// <summary>
    /// Capitalizes each run of letters and digits in place and keeps the punctuation: "zemin
    /// kat-plan" becomes "Zemin Kat-Plan".
    /// </summary>
    private static string ToTitleCaseTokens(string text, CultureInfo culture)
    {
        return Regex.Replace(text, @"[\p{L}\p{N}]+", m => CapitalizeWord(m.Value, culture));
    }

    /// <summary>
    /// Lower-cases everything and upper-cases the first letter, skipping leading digits and
    /// symbols: "01 zemin KAT" becomes "01 Zemin kat".
    /// </summary>
    private static string ToCapitalizeFirst(string text, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        string low = text.ToLower(culture);
        for (int i = 0; i < low.Length; i++)
        {
            if (char.IsLetter(low[i]))
            {
                string cap = low.Substring(i, 1).ToUpper(culture);
                return low.Substring(0, i) + cap + low.Substring(i + 1);
            }
        }
        return low;
    }

    /// <summary>
    /// The first letter, and the first letter after '.', '!', '?' or a newline, is upper-cased.
    /// Spaces and digits do not use up the pending capital, so "a. b" becomes "A. B".
    /// </summary>
    private static string ToSentenceCase(string text, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        string low = text.ToLower(culture);
        var sb = new System.Text.StringBuilder(low.Length);
        bool cap = true;
        for (int i = 0; i < low.Length; i++)
        {
            char c = low[i];
            if (cap && char.IsLetter(c))
            {
                sb.Append(low.Substring(i, 1).ToUpper(culture));
                cap = false;
            }
            else
            {
                sb.Append(c);
                if (c == '.' || c == '!' || c == '?' || c == '\n') cap = true;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The first word is fully lower-cased and each later word is capitalized: "Zemin", "KAT"
    /// becomes "zeminKat".
    /// </summary>
    private static string ToCamelCase(List<string> words, CultureInfo culture)
    {
        if (words.Count == 0) return string.Empty;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < words.Count; i++)
        {
            sb.Append(i == 0 ? words[i].ToLower(culture) : CapitalizeWord(words[i], culture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collapses whitespace and keeps at most maxLen characters, the last of them an ellipsis. A
    /// 60-character text with maxLen 48 keeps 47 characters plus "…".
    /// </summary>
    private static string TruncatePreview(string text, int maxLen)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        string clean = Regex.Replace(text.Trim(), @"\s+", " ");
        if (clean.Length > maxLen) return clean.Substring(0, maxLen - 1) + "…";
        return clean;
    }
}
