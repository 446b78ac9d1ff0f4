/*
 * Builds per-room material reports from a Revit document and sends them to files, the browser and
 * room parameters. SelectRooms resolves and sorts the rooms. CollectReport then walks them in
 * order; for each room it calls ReadSourceContext and ReadBoundaryDetails, which runs
 * SpatialElementGeometryCalculator over every boundary face and matches wall hosts against a
 * door/window index that CollectHostedOpeningsByWall builds once per run. The result is a
 * dictionary with "headers" and "rows", and the CSV, Excel XML, XLSX, HTML, dry-run and
 * parameter-writing methods all read it back through ExtractHeaders and ExtractRows, so those two
 * keys are the contract between collection and output. Level-name and element-type caches live
 * only for one CollectReport call, and the geometry calculator is disposed when that call ends.
 * Parameter writes and 3D section-box edits run inside Transactions.ExecuteChecked blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.RoomMaterialCollector
{
    /// <summary>
    /// Room material/CSI report service for the "Oda Malzeme & CSI MasterFormat Raporu" window.
    ///
    /// Builds the room report rows (room data, boundary walls/floors/ceilings, their materials,
    /// optional area breakdown, finish schedule and skirting columns), exports them to CSV,
    /// Excel XML, XLSX and HTML, and writes summaries back into room parameters.
    ///
    /// Uses Revit's native SpatialElementGeometryCalculator for per-face boundary elements.
    /// </summary>
    public static partial class RoomMaterialService
    {
        /// <summary>
        /// True only when the element's category id equals the Rooms built-in category. A null
        /// element or a missing category gives false. SelectRooms pairs this check with an `is
        /// Room` type test, so an element must pass both to be kept.
        /// </summary>
        public static bool IsRoom(Element element)
        {
            if (element?.Category == null) return false;
            return element.Category.Id.SignedValue() == (long)BuiltInCategory.OST_Rooms;
        }

        /// <summary>
        /// Sorts by elevation ascending, then by name with an ordinal comparison, then by element
        /// id. Levels that share both elevation and name therefore still come back in a stable,
        /// repeatable order.
        /// </summary>
        public static List<Level> GetLevels(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(lv => lv.Elevation)
                .ThenBy(lv => lv.Name.ToUnicode(), StringComparer.Ordinal)
                .ThenBy(lv => Ids.Value(lv.Id))
                .ToList();
        }

        /// <summary>
        /// Room name from the "Room Name" BuiltInParameter first, with Element.Name as fallback.
        /// </summary>
        public static string RoomName(Room room)
        {
            // A null room yields an empty string. A non-empty ROOM_NAME parameter value wins. Only
            // when it is empty does the code fall back to Element.Name, and an exception while
            // reading that is swallowed into an empty string.
            if (room == null) return string.Empty;
            string value = room.GetParamString(BuiltInParameter.ROOM_NAME, string.Empty);
            if (!string.IsNullOrEmpty(value)) return value;
            try { return (room.Name ?? string.Empty).ToUnicode(); }
            catch { return string.Empty; }
        }

        public static string RoomNumber(Room room)
        {
            // Same lookup order as RoomName, using ROOM_NUMBER and then Room.Number. This value is
            // the primary sort key in SelectRooms, so a room with a blank number sorts ahead of
            // every numbered room.
            if (room == null) return string.Empty;
            string value = room.GetParamString(BuiltInParameter.ROOM_NUMBER, string.Empty);
            if (!string.IsNullOrEmpty(value)) return value;
            try { return (room.Number ?? string.Empty).ToUnicode(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The name of the element's level, or an empty string when it has none.
        /// </summary>
        public static string LevelName(Document doc, Element element)
        {
            if (element == null) return string.Empty;
            ElementId levelId = element.LevelId;
            // An element with no level, or with the invalid id, gets an empty name rather than a
            // lookup. The same empty string comes back when the id no longer resolves to an
            // element.
            if (levelId == null || levelId == ElementId.InvalidElementId) return string.Empty;
            Element level = doc.GetElement(levelId);
            return level == null ? string.Empty : (level.Name ?? string.Empty).ToUnicode();
        }

        /// <summary>
        /// Selects rooms for the chosen scope mode, returns the resolved rooms sorted by
        /// Room Number, then Room Name, then id, plus the count of skipped non-room scope elements.
        /// <list type="bullet">
        ///   <item><description><c>Selected Rooms</c> - the given selected element ids.</description></item>
        ///   <item><description><c>All Rooms</c> - every room in the model.</description></item>
        ///   <item><description><c>By Level</c> - the rooms on the given levels only
        ///   (an empty level selection returns no rooms).</description></item>
        /// </list>
        /// Every element is checked for the Room category; any non-room element is skipped and counted.
        /// </summary>
        public static (List<Room> Rooms, int SkippedNonRoomCount) SelectRooms(
            Document doc,
            string mode,
            IEnumerable<ElementId> selectedIds = null,
            IEnumerable<ElementId> levelIds = null)
        {
            // Every mode only fills this list. The Room check after the branch then decides which
            // elements are returned and which are counted as skipped.
            List<Element> scopeElements = new List<Element>();

            if (string.Equals(mode, "Selected Rooms", StringComparison.Ordinal))
            {
                // Duplicate ids in the selection are dropped by their id text, so a room selected
                // twice appears once. Invalid ids and ids that no longer resolve to an element are
                // skipped without being counted as non-room elements.
                HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
                if (selectedIds != null)
                {
                    foreach (ElementId id in selectedIds)
                    {
                        if (id == null || id == ElementId.InvalidElementId) continue;
                        string idText = id.Text();
                        if (!seenIds.Add(idText)) continue;
                        Element element = doc.GetElement(id);
                        if (element != null) scopeElements.Add(element);
                    }
                }
            }
            else if (string.Equals(mode, "All Rooms", StringComparison.Ordinal))
            {
                // Takes every non-type element in the Rooms category; each one still passes
                // through the same category and type check below.
                FilteredElementCollector collector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType();
                scopeElements.AddRange(collector);
            }
            else if (string.Equals(mode, "By Level", StringComparison.Ordinal))
            {
                // Empty level selection returns no rooms.
                HashSet<string> selectedLevelIds = new HashSet<string>(
                    (levelIds ?? Enumerable.Empty<ElementId>())
                        .Where(id => id != null && id != ElementId.InvalidElementId)
                        .Select(id => id.Text()),
                    StringComparer.Ordinal);
                // For each room, its level id is turned into invariant text and looked up in the
                // set built from levelIds. A room with no level never matches, and an empty or
                // null levelIds collection leaves the set empty, so no room is added.
                IEnumerable<Element> rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType();
                foreach (Element room in rooms)
                {
                    if (room.LevelId == null || room.LevelId == ElementId.InvalidElementId) continue;
                    if (selectedLevelIds.Contains(room.LevelId.SignedValue().ToString(CultureInfo.InvariantCulture)))
                    {
                        scopeElements.Add(room);
                    }
                }
            }
            else
            {
                // Mode strings are compared ordinally, so any difference in case or spacing from
                // the three literals ends up here as an ArgumentException.
                throw new ArgumentException("Unsupported room selection mode: " + mode);
            }

            List<Room> resolved = new List<Room>();
            int skippedNonRoomCount = 0;
            // An element can fail either the category test or the Room type test. Either way it is
            // counted in skippedNonRoomCount instead of raising, so a mixed selection still
            // returns its rooms.
            foreach (Element element in scopeElements)
            {
                if (IsRoom(element) && element is Room room)
                {
                    resolved.Add(room);
                }
                else
                {
                    skippedNonRoomCount++;
                }
            }
            // Sort keys are ordinal Room Number, then Room Name, then id. Ordinal order compares
            // characters, not numbers: the numbers 2, 10 and 101 sort as 10, 101, 2.
            resolved = resolved
                .OrderBy(r => RoomNumber(r), StringComparer.Ordinal)
                .ThenBy(r => RoomName(r), StringComparer.Ordinal)
                .ThenBy(r => Ids.Value(r.Id))
                .ToList();
            return (resolved, skippedNonRoomCount);
        }

        /// <summary>
        /// Calculates the room material report payload and returns
        /// {headers, rows}, one row per room keyed by column header.
        /// Returns null when cancelled.
        /// </summary>
        public static Dictionary<string, object> CollectReport(
            Document doc,
            IReadOnlyList<Room> rooms,
            bool includeArea = true,
            bool includeVolume = true,
            bool includeElements = true,
            bool includeMaterials = true,
            Action<int, int, string> progressCallback = null,
            Func<bool> isCancelledCallback = null,
            bool deductOpenings = true,
            bool includeBreakdown = false,
            bool includeFinishSchedule = false,
            bool includeSkirting = false,
            double skirtingHeightMm = 100.0)
        {
            // Turning on any one of breakdown, finish schedule or skirting switches to the studio
            // header set. Otherwise the base header set is used, and the row keys filled below
            // must match whichever set was chosen.
            bool anyExtra = includeBreakdown || includeFinishSchedule || includeSkirting;
            List<string> headers = anyExtra
                ? RoomMaterialMath.BuildStudioReportHeaders(
                    includeArea, includeVolume, includeElements, includeMaterials,
                    includeBreakdown, includeFinishSchedule, includeSkirting)
                : RoomMaterialMath.BuildReportHeaders(
                    includeArea, includeVolume, includeElements, includeMaterials);

            // The calculator is built only when some column needs boundary faces. If construction
            // throws, the message is kept in calcWarning and added to every room's notes. The
            // calculator then stays null, which makes ReadBoundaryDetails return empty boundary
            // data with a note.
            SpatialElementGeometryCalculator calculator = null;
            string calcWarning = null;
            if (includeElements || includeMaterials || includeBreakdown || includeSkirting)
            {
                try
                {
                    calculator = new SpatialElementGeometryCalculator(doc, CreateBoundaryOptions(doc));
                }
                catch (Exception calcException)
                {
                    calcWarning = "Spatial geometry calculator failed: "
                        + calcException.Message.ToUnicode() + ".";
                }
            }
            // The door/window index is built once per run, and only for breakdown or skirting, the
            // two outputs that use opening area and door width. Its own cancellation check throws
            // OperationCanceledException instead of returning null as the room loop does.
            Dictionary<long, List<FamilyInstance>> hostedOpeningsByWall = null;
            if (includeBreakdown || includeSkirting)
            {
                hostedOpeningsByWall = CollectHostedOpeningsByWall(doc, isCancelledCallback);
            }
            // Level names are cached by positive id once per run, so each row avoids a GetElement
            // call. A room whose level is missing from this map falls back to LevelName.
            Dictionary<long, string> levelNameById = new Dictionary<long, string>();
            // Type elements are cached across all rooms in this run. FormatElementLabel and
            // EstimateMaterialThicknessFeet share the cache, so each wall, floor or ceiling type
            // is fetched from the document at most once.
            Dictionary<long, Element> typeCache = new Dictionary<long, Element>();
            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).OfType<Level>())
            {
                long lvId = lv.Id.SafeValue();
                if (lvId > 0) levelNameById[lvId] = (lv.Name ?? string.Empty).ToUnicode();
            }
            // Read once per run. When it is false, every room with the Volume column gets a note
            // that its volume may be zero.
            bool volumeEnabled = VolumeComputationEnabled(doc);
            List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
            // The try/finally disposes the calculator on every exit path, including the null
            // return on cancellation and any exception thrown by a room.
            try
            {
                // A null rooms list gives zero iterations, so the report holds the headers and an
                // empty rows list.
                int totalRooms = rooms?.Count ?? 0;
                for (int i = 0; i < totalRooms; i++)
                {
                    // Cancellation is polled before each room. A cancel returns null and discards
                    // the rows already built; it does not return a partial report.
                    if (isCancelledCallback != null && isCancelledCallback()) return null;

                    Room room = rooms[i];
                    string roomNameValue = RoomName(room);
                    // Progress uses a 1-based index; the first of 12 rooms reports (1, 12, its
                    // name).
                    progressCallback?.Invoke(i + 1, totalRooms, roomNameValue);
                    List<string> notes = new List<string>();
                    (Dictionary<string, string> sourceContext, List<string> sourceContextNotes) =
                        ReadSourceContext(doc, room);
                    notes.AddRange(sourceContextNotes);

                    // Only a positive level id is looked up in the cache. Anything else, or a
                    // cache miss, goes through LevelName, which itself returns an empty string for
                    // a room with no level.
                    long levelIdValue = room.LevelId.SafeValue();
                    string levelNameValue = levelIdValue > 0 && levelNameById.TryGetValue(levelIdValue, out string ln)
                        ? ln
                        : LevelName(doc, room);

                    // Row keys use ordinal comparison, so exporters must look up columns with
                    // exactly the same spelling and case as these literals and the header lists.
                    Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        { "Room Number", RoomNumber(room) },
                        { "Room Name", roomNameValue },
                        { "Room ID", room.Id.Text() },
                        { "Level", levelNameValue },
                        { "Phase", sourceContext["Phase"] },
                        { "Phase ID", sourceContext["Phase ID"] },
                        { "Design Option", sourceContext["Design Option"] },
                        { "Design Option ID", sourceContext["Design Option ID"] }
                    };

                    // Room.Area is in square feet, and a failed read counts as 0. A non-positive
                    // area marks the room as unplaced or unenclosed: the area is still written, a
                    // note flags it, and the boundary geometry read is skipped.
                    double areaSqFt = 0.0;
                    try { areaSqFt = room.Area; } catch { areaSqFt = 0.0; }
                    bool hasArea = areaSqFt > 0.0;
                    if (!hasArea)
                    {
                        notes.Add("Room is unplaced or unenclosed; zero area is not a verified quantity.");
                    }

                    if (includeArea)
                    {
                        // Area is stored as an unrounded double. Any formatting is left to the
                        // exporters, unlike the breakdown columns below.
                        double areaM2 = RoomMaterialMath.ConvertSquareFeetToM2(areaSqFt);
                        row["Area (m²)"] = areaM2;
                    }
                    if (includeVolume)
                    {
                        if (!volumeEnabled)
                        {
                            notes.Add("Revit Area and Volume Computations is set to Areas only; volume values may be zero.");
                        }
                        // Room.Volume is in cubic feet, and a failed read counts as 0 before
                        // conversion.
                        double volumeCf = 0.0;
                        try { volumeCf = room.Volume; } catch { volumeCf = 0.0; }
                        double volumeM3 = RoomMaterialMath.ConvertCubicFeetToM3(volumeCf);
                        row["Volume (m³)"] = volumeM3;
                    }

                    if (includeElements || includeMaterials || includeBreakdown || includeSkirting)
                    {
                        if (!string.IsNullOrEmpty(calcWarning)) notes.Add(calcWarning);
                        // Boundary geometry is read only for rooms with positive area. Other rooms
                        // get empty data and the same note text as the calculator-missing path, so
                        // their element and material columns come out empty.
                        BoundaryReadDetails details = hasArea
                            ? ReadBoundaryDetails(doc, room, calculator, hostedOpeningsByWall, deductOpenings, typeCache)
                            : new BoundaryReadDetails
                            {
                                Data = CreateEmptyBoundaryData(),
                                Notes = new List<string> { "Boundary materials unavailable for this room." }
                            };
                        notes.AddRange(details.Notes);
                        // A missing key becomes an empty string, so every requested element column
                        // exists in the row even when Data lacks that entry.
                        if (includeElements)
                        {
                            string[] elemKeys = { "Walls", "Wall IDs", "Floors", "Floor IDs", "Ceilings", "Ceiling IDs" };
                            foreach (string key in elemKeys)
                            {
                                row[key] = details.Data.TryGetValue(key, out string v) ? v : string.Empty;
                            }
                        }
                        if (includeMaterials)
                        {
                            // Material columns are filled the same way as the element columns.
                            // Each cell joins the distinct materials that ReadBoundaryDetails
                            // found for that kind.
                            string[] matKeys = { "Wall Materials", "Floor Materials", "Ceiling Materials" };
                            foreach (string key in matKeys)
                            {
                                row[key] = details.Data.TryGetValue(key, out string v) ? v : string.Empty;
                            }
                        }
                        // Unlike Area and Volume, these values are stored as invariant strings
                        // with fixed decimals; a net wall area of 12.3456 becomes "12.35". Floor
                        // and ceiling areas are rounded with Math.Round before formatting, and
                        // finish volume keeps three decimals.
                        if (includeBreakdown)
                        {
                            (double wallNetM2, double wallGrossM2, _, double openingDeductionM2) =
                                RoomMaterialMath.ComputeWallOpeningDeduction(
                                    details.WallNetM2, details.OpeningAreaM2, deductOpenings);
                            row["Wall Net Area (m²)"] = wallNetM2.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Wall Gross Area (m²)"] = wallGrossM2.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Opening Deduction (m²)"] = openingDeductionM2.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Floor Net Area (m²)"] = System.Math.Round(details.FloorNetM2, 2).ToString("0.00", CultureInfo.InvariantCulture);
                            row["Ceiling Net Area (m²)"] = System.Math.Round(details.CeilingNetM2, 2).ToString("0.00", CultureInfo.InvariantCulture);
                            row["Finish Est. Volume (m³)"] = System.Math.Round(details.FinishVolumeM3, 3).ToString("0.000", CultureInfo.InvariantCulture);
                            row["Material Breakdown"] = details.BreakdownSummary;
                            // Holds the structured per-material list (category, material, net and
                            // gross area, volume) alongside the text summary, for use by later
                            // aggregation rather than as a display cell.
                            row["__material_entries"] = details.MaterialEntries;
                            // This note appears only in gross mode, and only when a positive
                            // opening deduction came back, that is, when openings were found on
                            // the room's walls.
                            if (!deductOpenings && openingDeductionM2 > 0.0)
                            {
                                notes.Add("Brüt mod: Kapı/pencere boşlukları duvar alanına eklendi.");
                            }
                        }
                        if (includeSkirting)
                        {
                            // The perimeter is read in feet and converted at 0.3048 m per foot, so
                            // 40 ft becomes 12.192 m. It is then passed with the summed door width
                            // and the skirting height to ComputeSkirtingMetrics.
                            double perimeterFt = 0.0;
                            try { perimeterFt = room.Perimeter; } catch { perimeterFt = 0.0; }
                            double perimeterM = perimeterFt * 0.3048;
                            (double grossM, double netM, double sqM) = RoomMaterialMath.ComputeSkirtingMetrics(
                                perimeterM, details.DoorWidthM, skirtingHeightMm);
                            row["Skirting Gross (m)"] = grossM.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Skirting Net (m)"] = netM.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Skirting Area (m²)"] = sqM.ToString("0.00", CultureInfo.InvariantCulture);
                        }
                    }

                    // Finish schedule columns come straight from the room's four finish parameters
                    // and do not depend on geometry, so they are filled even for unplaced rooms.
                    if (includeFinishSchedule)
                    {
                        row["Wall Finish"] = room.GetParamString(BuiltInParameter.ROOM_FINISH_WALL, string.Empty);
                        row["Floor Finish"] = room.GetParamString(BuiltInParameter.ROOM_FINISH_FLOOR, string.Empty);
                        row["Ceiling Finish"] = room.GetParamString(BuiltInParameter.ROOM_FINISH_CEILING, string.Empty);
                        row["Base Finish"] = room.GetParamString(BuiltInParameter.ROOM_FINISH_BASE, string.Empty);
                    }

                    // Notes from every step are gathered here. The list can hold repeats, such as
                    // one note per skipped face, before DeduplicateAndJoinNotes turns it into the
                    // single Notes cell.
                    row["Notes"] = RoomMaterialMath.DeduplicateAndJoinNotes(notes);
                    rows.Add(row);
                }
            }
            finally
            {
                if (calculator != null)
                {
                    // A failure during disposal is swallowed, so it cannot replace the report
                    // being returned or an exception already in flight.
                    try { calculator.Dispose(); } catch { }
                }
            }

            // This is the shape that ExtractHeaders and ExtractRows read back: "headers" is a
            // List<string> and "rows" is a list of row dictionaries.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "headers", headers },
                { "rows", rows }
            };
        }

        public static void WriteCsv(string path, IDictionary<string, object> report)
        {
            // Headers and rows come back through the tolerant extractors, so a null report or
            // missing keys produce a CSV built from empty lists rather than an exception at this
            // point.
            List<string> headers = ExtractHeaders(report);
            List<IDictionary<string, object>> rows = ExtractRows(report);

            byte[] bytes = RoomMaterialMath.BuildCsvUtf8BomBytes(headers, rows);

            // GetFullPath resolves a relative path against the current directory before the folder
            // is taken, so a bare file name still yields a folder. A missing folder is created
            // before writing.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllBytes(path, bytes);

            // After writing, a missing or zero-length file becomes an InvalidOperationException,
            // so the caller sees a failed export instead of a silently empty file.
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0)
            {
                throw new InvalidOperationException("CSV export did not create a non-empty file.");
            }
        }

        public static void WriteExcelXml(string path, IDictionary<string, object> report)
        {
            // Writes a hand-built SpreadsheetML 2003 workbook with one "Room Materials" sheet: a
            // bold grey header row, then one row per report row in header order. Every cell is
            // typed String, so numeric values such as Area appear as text in the sheet.
            List<string> headers = ExtractHeaders(report);
            List<IDictionary<string, object>> rows = ExtractRows(report);
            StringBuilder xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            xml.Append("<?mso-application progid=\"Excel.Sheet\"?>\n");
            xml.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"\n");
            xml.Append(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"\n");
            xml.Append(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"\n");
            xml.Append(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">\n");
            xml.Append("<Styles>\n");
            // The two styles are referenced by ss:StyleID below. CellWrap sets top alignment and
            // wrapping, so multi-line cells such as Notes or Material Breakdown show all their
            // lines.
            xml.Append("<Style ss:ID=\"Header\"><Font ss:Bold=\"1\"/><Interior ss:Color=\"#EDEDED\" ss:Pattern=\"Solid\"/></Style>\n");
            xml.Append("<Style ss:ID=\"CellWrap\"><Alignment ss:Vertical=\"Top\" ss:WrapText=\"1\"/></Style>\n");
            xml.Append("</Styles>\n");
            xml.Append("<Worksheet ss:Name=\"Room Materials\"><Table>\n");

            xml.Append("<Row>");
            foreach (string header in headers)
            {
                xml.Append("<Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">")
                    .Append(XmlCellEscape(header))
                    .Append("</Data></Cell>");
            }
            xml.Append("</Row>\n");

            foreach (IDictionary<string, object> row in rows)
            {
                xml.Append("<Row>");
                // Cells follow the order of headers. A header missing from a row leaves value
                // null, which XmlCellEscape turns into an empty cell, so columns stay aligned
                // across rows.
                foreach (string header in headers)
                {
                    object value;
                    row.TryGetValue(header, out value);
                    xml.Append("<Cell ss:StyleID=\"CellWrap\"><Data ss:Type=\"String\">")
                        .Append(XmlCellEscape(value))
                        .Append("</Data></Cell>");
                }
                xml.Append("</Row>\n");
            }

            xml.Append("</Table></Worksheet></Workbook>\n");

            // Encoding.UTF8.GetBytes emits no byte-order mark, so the three UTF-8 BOM bytes are
            // prepended by hand. The XML declaration also states UTF-8, so both agree.
            byte[] xmlBytes = Encoding.UTF8.GetBytes(xml.ToString());
            byte[] bom = { 0xEF, 0xBB, 0xBF };
            byte[] bytes = new byte[bom.Length + xmlBytes.Length];
            Buffer.BlockCopy(bom, 0, bytes, 0, bom.Length);
            Buffer.BlockCopy(xmlBytes, 0, bytes, bom.Length, xmlBytes.Length);

            // Folder creation and the non-empty file check follow the same steps as WriteCsv, with
            // an Excel XML specific message.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllBytes(path, bytes);

            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0)
            {
                throw new InvalidOperationException("Excel XML export did not create a non-empty file.");
            }
        }

        public static void WriteExcelXlsx(string path, IDictionary<string, object> report)
        {
            // XLSX output is handed to the shared ReportExport.ExportReport. The numeric list
            // names every numeric column CollectReport can emit, including the breakdown and
            // skirting columns that rows hold as formatted strings.
            List<string> headers = ExtractHeaders(report);
            List<IDictionary<string, object>> rows = ExtractRows(report);
            ReportExport.ExportReport(
                headers,
                rows,
                path,
                label: "Excel",
                numericHeaders: new[]
                {
                    "Area (m²)", "Volume (m³)",
                    "Wall Net Area (m²)", "Wall Gross Area (m²)",
                    "Opening Deduction (m²)",
                    "Floor Net Area (m²)", "Ceiling Net Area (m²)",
                    "Finish Est. Volume (m³)",
                    "Skirting Gross (m)", "Skirting Net (m)", "Skirting Area (m²)"
                },
                title: "Room Materials");
        }

        // ---------------------------------------------
        // Writes a compact material/volume summary into a writable Room parameter. The default
        // target is the built-in Comments parameter, but any writable string parameter that
        // exists on rooms can be picked.
        // ---------------------------------------------

        /// <summary>
        /// Collects writable Room string parameter names from up to the first 5 placed Rooms,
        /// "Comments" first, then the rest in case-insensitive alphabetical order.
        /// </summary>
        public static List<string> CollectWritableRoomStringParameters(Document doc)
        {
            // A case-insensitive sorted set merges names that differ only in case, keeping the
            // first spelling seen, and enumerates them alphabetically.
            SortedSet<string> namesSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            using (FilteredElementCollector roomCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType())
            {
                int validRoomsCount = 0;
                foreach (Element element in roomCollector)
                {
                    // Only Room instances with positive area count. Unplaced rooms are skipped and
                    // do not count toward the five-room limit.
                    if (element is not Room room || room.Area <= 0.0) continue;

                    validRoomsCount++;
                    // A parameter qualifies when it is not read-only and stores a string. Its
                    // definition name is trimmed, and empty names are dropped.
                    foreach (Parameter param in room.Parameters)
                    {
                        if (param is not null && !param.IsReadOnly && param.StorageType == StorageType.String)
                        {
                            string name = (param.Definition?.Name ?? string.Empty).ToUnicode().Trim();
                            if (!string.IsNullOrEmpty(name))
                            {
                                namesSet.Add(name);
                            }
                        }
                    }

                    // Scanning stops after the fifth qualifying room, so a parameter present only
                    // on later rooms is not offered.
                    if (validRoomsCount >= 5) break;
                }

                // "Comments" is placed first in every case, even when no scanned room exposes it.
                // Any case variant from the set is then skipped, so it is listed once.
                List<string> result = new List<string> { "Comments" };
                foreach (string name in namesSet)
                {
                    if (!string.Equals(name, "Comments", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(name);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Writes a summary of BOQ data into the built-in Comments parameter of each room.
        /// Rooms are matched to report rows by their Room ID (not by display index), so the
        /// write cannot shift onto the wrong room.
        /// </summary>
        public static int WriteCommentsSummaryToRooms(
            Document doc,
            IReadOnlyList<Room> rooms,
            IDictionary<string, object> report)
        {
            // Delegates with the default target, Comments, and without progress or cancellation
            // callbacks; the returned count is the number of rooms actually written.
            return WriteSummaryToRoomParameter(doc, rooms, report);
        }

        /// <summary>
        /// Builds a dry-run plan showing which rooms would have their target parameter written
        /// and what text would be applied, without actually writing.
        /// </summary>
        public static RoomMaterialWriteDryRunSummary BuildWriteDryRun(
            Document doc,
            IReadOnlyList<Room> rooms,
            IDictionary<string, object> report,
            string targetParameterName = "Comments")
        {
            // A blank or whitespace target falls back to Comments. Comments, matched
            // case-insensitively, resolves to the built-in ALL_MODEL_INSTANCE_COMMENTS parameter
            // instead of a name lookup; any other name goes through LookupParameter.
            string targetParam = string.IsNullOrWhiteSpace(targetParameterName) ? "Comments" : targetParameterName.Trim();
            bool useComments = string.Equals(targetParam, "Comments", StringComparison.OrdinalIgnoreCase);

            Dictionary<string, string> existingBodies = new Dictionary<string, string>(StringComparer.Ordinal);
            HashSet<string> skippedIds = new HashSet<string>(StringComparer.Ordinal);

            // Nothing is written here. Each writable room's current text goes into existingBodies
            // keyed by room id, and each unwritable room's id goes into skippedIds. Null or
            // invalid rooms appear in neither collection.
            if (rooms != null)
            {
                foreach (Room room in rooms)
                {
                    if (room is null || !room.IsValidObject) continue;
                    string roomId = room.Id.Text();

                    Parameter param = useComments
                        ? room.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                        : room.LookupParameter(targetParam);

                    // This is the same writability test WriteSummaryToRoomParameter uses, so the
                    // dry run and the real write agree on which rooms are skipped.
                    if (param is null || param.IsReadOnly || param.StorageType != StorageType.String)
                    {
                        skippedIds.Add(roomId);
                        continue;
                    }
                    existingBodies[roomId] = (param.AsString() ?? string.Empty).ToUnicode();
                }
            }

            // The plan itself is assembled by BuildWriteDryRunFromReport from the report rows, the
            // target name and these two collections.
            return RoomMaterialMath.BuildWriteDryRunFromReport(report, targetParam, existingBodies, skippedIds);
        }

        public static bool Open3DView(UIDocument uidoc, Document doc)
        {
            if (uidoc == null || doc == null) return false;
            // The active view is used if it is a non-template 3D view. Otherwise the first
            // non-template ThreeD view the collector returns is used, and false comes back when
            // there is none.
            View3D view3d = doc.ActiveView as View3D;
            if (view3d == null || view3d.IsTemplate)
            {
                view3d = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD);
            }
            if (view3d == null) return false;
            // RequestViewChange only asks Revit to switch views, so true means the request was
            // made.
            uidoc.RequestViewChange(view3d);
            return true;
        }

        /// <summary>
        /// Writes the report summary string into a specific room string parameter.
        /// </summary>
        public static int WriteSummaryToRoomParameter(
            Document doc,
            IReadOnlyList<Room> rooms,
            IDictionary<string, object> report,
            string targetParameterName = "Comments",
            Action<int, int, string> progressCallback = null,
            Func<bool> isCancelledCallback = null)
        {
            // With nothing to write, 0 is returned before any transaction opens.
            if (doc == null || rooms == null || rooms.Count == 0 || report == null) return 0;

            string targetParam = string.IsNullOrWhiteSpace(targetParameterName) ? "Comments" : targetParameterName.Trim();
            bool useComments = string.Equals(targetParam, "Comments", StringComparison.OrdinalIgnoreCase);

            // Index report rows by their Room ID so each room is
            // matched to ITS row deterministically, instead of assuming
            // the report row order equals the room order. A blank/unmatched
            // room Id simply skips the write for that room - never writes the wrong text.
            List<IDictionary<string, object>> reportRows = ExtractRows(report);
            Dictionary<string, IDictionary<string, object>> rowByRoomId =
                new Dictionary<string, IDictionary<string, object>>(StringComparer.Ordinal);
            // Rows without a Room ID, or with a blank one, are not indexed. If two rows carry the
            // same id, the later row replaces the earlier one.
            foreach (IDictionary<string, object> row in reportRows)
            {
                if (row.TryGetValue("Room ID", out object rowIdValue) && rowIdValue != null)
                {
                    string rowId = rowIdValue.ToUnicode().Trim();
                    if (!string.IsNullOrEmpty(rowId)) rowByRoomId[rowId] = row;
                }
            }

            int writtenCount = 0;
            // All writes go through one ExecuteChecked call whose label names Comments even when
            // another parameter is the target.
            Transactions.ExecuteChecked(doc, "Write Room Material BOQ to Comments", () =>
            {
                // The counter is reset at the start of the action, so the returned value reflects
                // only the pass in which the writes were made.
                writtenCount = 0;
                for (int i = 0; i < rooms.Count; i++)
                {
                    // Cancellation throws from inside the action. What happens to writes already
                    // made in this pass is decided by Transactions.ExecuteChecked.
                    if (isCancelledCallback != null && isCancelledCallback()) throw new OperationCanceledException("Oda parametre yazımı kullanıcı tarafından iptal edildi.");

                    Room room = rooms[i];
                    if (room == null || !room.IsValidObject) continue;
                    string roomId = room.Id.Text();
                    // A room with no matching row is skipped before progress is reported, so it
                    // neither gets written nor advances the visible progress.
                    if (!rowByRoomId.TryGetValue(roomId, out IDictionary<string, object> row)) continue;

                    // Progress fires at every tenth index and at the last one. With 25 rooms that
                    // is indices 0, 10, 20 and 24, reported as 1, 11, 21 and 25, provided those
                    // rooms had rows.
                    if (i % 10 == 0 || i == rooms.Count - 1)
                    {
                        progressCallback?.Invoke(i + 1, rooms.Count, RoomMaterialService.RoomName(room));
                    }

                    // The summary comes from that room's own row and replaces the parameter's
                    // current text rather than appending to it.
                    string summaryText = RoomMaterialMath.FormatRoomCommentsSummary(row);
                    Parameter param = useComments
                        ? room.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                        : room.LookupParameter(targetParam);

                    // An unwritable or non-string target is skipped without a note and is not
                    // counted, so the result can be lower than the number of matched rooms.
                    if (param is not null && !param.IsReadOnly && param.StorageType == StorageType.String)
                    {
                        param.Set(summaryText);
                        writtenCount++;
                    }
                }
            });

            return writtenCount;
        }

        /// <summary>
        /// Selects the given rooms in Revit and opens a 3D view whose section box is framed to
        /// the union of their bounding boxes.
        /// </summary>
        public static bool FrameRoomsInSectionBox(UIDocument uidoc, Document doc, IReadOnlyList<ElementId> roomIds)
        {
            // Returns false early when there is no UI document or no ids. Ids with no element or
            // no bounding box are skipped inside the loop.
            if (uidoc == null || roomIds == null || roomIds.Count == 0) return false;

            // Starting from the infinities lets the first box found set every extreme. The anyBox
            // flag then tells whether any box was seen at all.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            bool anyBox = false;
            foreach (ElementId id in roomIds)
            {
                Element element = doc.GetElement(id);
                // A null view argument asks for the element's model-space bounding box, not the
                // box within a particular view.
                BoundingBoxXYZ box = element?.get_BoundingBox(null);
                if (box == null) continue;
                anyBox = true;
                minX = System.Math.Min(minX, box.Min.X);
                minY = System.Math.Min(minY, box.Min.Y);
                minZ = System.Math.Min(minZ, box.Min.Z);
                maxX = System.Math.Max(maxX, box.Max.X);
                maxY = System.Math.Max(maxY, box.Max.Y);
                maxZ = System.Math.Max(maxZ, box.Max.Z);
            }
            if (!anyBox) return false;

            // Pads every side by 0.6 m converted to feet, about 1.9685 ft. An X range of 0 to 10
            // ft becomes roughly -1.97 to 11.97 ft.
            double padding = 0.6 * 3.280839895013123; // 0.6 m in feet
            BoundingBoxXYZ sectionBox = new BoundingBoxXYZ
            {
                Min = new XYZ(minX - padding, minY - padding, minZ - padding),
                Max = new XYZ(maxX + padding, maxY + padding, maxZ + padding)
            };

            View3D view3d = doc.ActiveView as View3D;
            // View selection mirrors Open3DView: the active non-template 3D view first, then the
            // first non-template ThreeD view in the document.
            if (view3d == null || view3d.IsTemplate)
            {
                view3d = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD);
            }
            if (view3d == null)
            {
                // With no usable 3D view, an isometric view is created from the first
                // three-dimensional ViewFamilyType, inside a transaction. If no such type exists,
                // false comes back without any change.
                ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (vft == null) return false;
                Transactions.ExecuteChecked(doc, "Room Materials - 3D Section Box", () =>
                {
                    view3d = View3D.CreateIsometric(doc, vft.Id);
                    view3d.IsSectionBoxActive = true;
                    view3d.SetSectionBox(sectionBox);
                });
            }
            else
            {
                // An existing view has its section box switched on and replaced with the padded
                // union box.
                Transactions.ExecuteChecked(doc, "Room Materials - 3D Section Box", () =>
                {
                    view3d.IsSectionBoxActive = true;
                    view3d.SetSectionBox(sectionBox);
                });
            }

            if (view3d == null) return false;
            // The view switch, selection and zoom happen after the transactions. Their failures
            // are swallowed, so true means the section box was set, not that the view was shown.
            try
            {
                uidoc.ActiveView = view3d;
                uidoc.Selection.SetElementIds(roomIds.ToList());
                uidoc.ShowElements(roomIds.ToList());
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Renders the HTML room material report (coverage summary and CSI MasterFormat
        /// division tables) and saves/opens it through
        /// <see cref="HtmlReportBuilder.SaveAndOpenHtmlReport"/>.
        /// </summary>
        public static string RenderRoomMaterialHtmlReport(
            IDictionary<string, object> report,
            string title = "Oda Malzeme & CSI MasterFormat Raporu",
            string outputPath = null,
            bool openBrowser = true,
            object doc = null,
            object uidoc = null,
            object classicWin = null)
        {
            // The rows are summarised twice, once for coverage and once into CSI MasterFormat
            // divisions. Both summaries and the report are rendered with the "tr" language code,
            // and the HTML is handed to SaveAndOpenHtmlReport, whose return string is passed back.
            List<IDictionary<string, object>> rows = ExtractRows(report);
            RoomMaterialCoverageSummary coverage = RoomMaterialMath.SummarizeRoomMaterialCoverage(rows);
            CsiMasterFormatSummary csi = RoomMaterialMath.AggregateRoomMaterialsByCsiMasterFormatDivision(rows);
            string html = RoomMaterialMath.RenderMaterialCollectorHtmlString(report, coverage, csi, title, "tr");
            return HtmlReportBuilder.SaveAndOpenHtmlReport(
                html,
                defaultPrefix: "veltavex_room_materials",
                outputPath: outputPath,
                openBrowser: openBrowser,
                title: title,
                classicWin: classicWin,
                doc: doc,
                uidoc: uidoc);
        }

        /// <summary>
        /// Builds the spatial-element boundary options the room collector uses. The boundary
        /// location is read from the model's Area and Volume Computations setting for rooms;
        /// falls back to the finish face when the settings cannot be read.
        /// </summary>
        private static SpatialElementBoundaryOptions CreateBoundaryOptions(Document doc)
        {
            // The boundary location follows the model's room setting in Area and Volume
            // Computations. The Finish fallback is used only when reading that setting throws.
            SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions();
            try
            {
                AreaVolumeSettings settings = AreaVolumeSettings.GetAreaVolumeSettings(doc);
                boundaryOptions.SpatialElementBoundaryLocation =
                    settings.GetSpatialElementBoundaryLocation(SpatialElementType.Room);
            }
            catch
            {
                boundaryOptions.SpatialElementBoundaryLocation =
                    SpatialElementBoundaryLocation.Finish;
            }
            return boundaryOptions;
        }

        /// <summary>
        /// Returns true when Revit's Area and Volume Computations setting has
        /// Volume enabled (or cannot be read) - the report then surfaces a note when Volume
        /// columns are checked so a zero volume is not mistaken for a calculated quantity.
        /// </summary>
        private static bool VolumeComputationEnabled(Document doc)
        {
            try
            {
                AreaVolumeSettings settings = AreaVolumeSettings.GetAreaVolumeSettings(doc);
                // A readable setting returns its ComputeVolumes flag directly.
                return settings.ComputeVolumes;
            }
            catch
            {
                // An unreadable setting counts as enabled, so no volume note is added in that
                // case.
                return true;
            }
        }

        /// <summary>
        /// Reads the source context fields:
        /// Phase / Phase ID / Design Option / Design Option ID.
        /// </summary>
        private static (Dictionary<string, string> Data, List<string> Notes) ReadSourceContext(Document doc, Room room)
        {
            // The phase is read from the ROOM_PHASE element id. A missing, non-positive or
            // unreadable id leaves both Phase fields blank with a note. An id that resolves to no
            // element keeps the id text and gets a note, but no name.
            List<string> notes = new List<string>();
            string phaseName = string.Empty;
            string phaseId = string.Empty;

            ElementId phaseElementId = ElementId.InvalidElementId;
            try
            {
                Parameter phaseParam = room.get_Parameter(BuiltInParameter.ROOM_PHASE);
                if (phaseParam != null && phaseParam.HasValue)
                {
                    phaseElementId = phaseParam.AsElementId() ?? ElementId.InvalidElementId;
                }
            }
            catch { phaseElementId = ElementId.InvalidElementId; }

            if (phaseElementId == null || phaseElementId.SafeValue() <= 0)
            {
                notes.Add("Room phase could not be resolved.");
            }
            else
            {
                Element phaseElement = doc.GetElement(phaseElementId);
                if (phaseElement == null)
                {
                    phaseId = phaseElementId.Text();
                    notes.Add(RoomMaterialMath.FormatPhaseIdNotResolvedNote(phaseId));
                }
                else
                {
                    phaseName = (phaseElement.Name ?? string.Empty).ToUnicode();
                    phaseId = phaseElement.Id.Text();
                }
            }

            // A room with no design option reports "Main Model" with a blank id. An option whose
            // id is non-positive keeps its name and gets a note, and an exception blanks both
            // fields and adds the same note.
            string designOptionName = "Main Model";
            string designOptionId = string.Empty;
            try
            {
                DesignOption option = room.DesignOption;
                if (option != null)
                {
                    designOptionName = (option.Name ?? string.Empty).ToUnicode();
                    long optionIdValue = option.Id.SafeValue();
                    designOptionId = optionIdValue > 0 ? optionIdValue.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    if (string.IsNullOrEmpty(designOptionId))
                    {
                        notes.Add("Room design option could not be resolved.");
                    }
                }
            }
            catch
            {
                designOptionName = string.Empty;
                designOptionId = string.Empty;
                notes.Add("Room design option could not be resolved.");
            }

            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Phase", phaseName },
                { "Phase ID", phaseId },
                { "Design Option", designOptionName },
                { "Design Option ID", designOptionId }
            };
            return (data, notes);
        }

        /// <summary>
        /// Returns the same nine keys ReadBoundaryDetails produces, all empty, so CollectReport
        /// reads element and material columns the same way on every path.
        /// </summary>
        private static Dictionary<string, string> CreateEmptyBoundaryData()
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Walls", string.Empty },
                { "Wall IDs", string.Empty },
                { "Floors", string.Empty },
                { "Floor IDs", string.Empty },
                { "Ceilings", string.Empty },
                { "Ceiling IDs", string.Empty },
                { "Wall Materials", string.Empty },
                { "Floor Materials", string.Empty },
                { "Ceiling Materials", string.Empty }
            };
        }


        /// <summary>
        /// Indexes door and window FamilyInstance placements by host wall id ONCE per run
        /// instead of scanning each wall's dependent elements per room.
        /// </summary>
        private static Dictionary<long, List<FamilyInstance>> CollectHostedOpeningsByWall(Document doc, Func<bool> isCancelledCallback = null)
        {
            // Keyed by the host's id value. Hosts can be any element, but ReadBoundaryDetails
            // later looks up only the ids of walls that bound the room.
            Dictionary<long, List<FamilyInstance>> byWall = new Dictionary<long, List<FamilyInstance>>();
            BuiltInCategory[] openingCategories =
            {
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows
            };
            foreach (BuiltInCategory category in openingCategories)
            {
                using FilteredElementCollector collector = new FilteredElementCollector(doc)
                    .OfCategory(category)
                    .WhereElementIsNotElementType();
                foreach (Element element in collector)
                {
                    // Cancellation is checked on every door and window, and surfaces as
                    // OperationCanceledException out of CollectReport.
                    if (isCancelledCallback != null && isCancelledCallback()) throw new OperationCanceledException("Oda malzeme analizi iptal edildi.");

                    // Only family instances with a host of positive id are indexed. Unhosted doors
                    // and windows never reach any room's opening totals.
                    if (element is FamilyInstance fi && fi.Host != null)
                    {
                        long hostId = fi.Host.Id.SafeValue();
                        if (hostId <= 0) continue;
                        if (!byWall.TryGetValue(hostId, out List<FamilyInstance> bucket))
                        {
                            bucket = new List<FamilyInstance>();
                            byWall[hostId] = bucket;
                        }
                        bucket.Add(fi);
                    }
                }
            }
            return byWall;
        }

        /// <summary>
        /// True when the room is the instance's From or To room in the room's phase, or in the
        /// default lookup when the phase is unknown. It is also true when neither side resolves or
        /// the lookup throws, so such openings count for any room bounded by their host wall.
        /// </summary>
        private static bool OpeningBelongsToRoom(FamilyInstance fi, Room room, Phase roomPhase)
        {
            try
            {
                Room fromRoom = roomPhase != null ? fi.get_FromRoom(roomPhase) : fi.FromRoom;
                Room toRoom = roomPhase != null ? fi.get_ToRoom(roomPhase) : fi.ToRoom;
                long roomIdValue = Ids.Value(room.Id);
                if (fromRoom != null && Ids.Value(fromRoom.Id) == roomIdValue) return true;
                if (toRoom != null && Ids.Value(toRoom.Id) == roomIdValue) return true;
                if (fromRoom == null && toRoom == null)
                {
                    return true;
                }
            }
            catch { return true; }
            return false;
        }

        /// <summary>
        /// Opening area (width × height) in m², and for a door its width in metres, which the
        /// skirting length loses.
        /// </summary>
        private static (double AreaM2, double DoorWidthM) MeasureOpeningMetrics(FamilyInstance fi)
        {
            // WINDOW_WIDTH and WINDOW_HEIGHT are read for doors too. A 3 ft by 7 ft door gives 21
            // sq ft converted to m², plus a door width of 3 × 0.3048 = 0.9144 m. A window adds
            // area only, with 0 width.
            double width = ReadInstanceOrSymbolLength(fi, BuiltInParameter.WINDOW_WIDTH);
            double height = ReadInstanceOrSymbolLength(fi, BuiltInParameter.WINDOW_HEIGHT);
            bool isDoor = fi.Category?.Id.Value == (long)BuiltInCategory.OST_Doors;
            return (RoomMaterialMath.ConvertSquareFeetToM2(width * height), isDoor ? width * 0.3048 : 0d);
        }

        /// <summary>
        /// For each parameter in turn, the instance value is tried first and then the type's. The
        /// first positive value wins, exceptions are swallowed, and 0 comes back when nothing
        /// positive is found.
        /// </summary>
        private static double ReadInstanceOrSymbolLength(FamilyInstance fi, params BuiltInParameter[] builtInParameters)
        {
            foreach (BuiltInParameter bip in builtInParameters)
            {
                try
                {
                    Parameter instanceParam = fi.get_Parameter(bip);
                    if (instanceParam != null && instanceParam.HasValue)
                    {
                        double value = instanceParam.AsDouble();
                        if (value > 0d) return value;
                    }
                    Parameter symbolParam = fi.Symbol?.get_Parameter(bip);
                    if (symbolParam != null && symbolParam.HasValue)
                    {
                        double value = symbolParam.AsDouble();
                        if (value > 0d) return value;
                    }
                }
                catch { }
            }
            return 0d;
        }

        /// <summary>
        /// Returns null for elements without a valid type. Both found and null results are cached
        /// under the type id, so repeated lookups skip GetElement.
        /// </summary>
        private static Element GetTypeElementCached(Document doc, Element element, Dictionary<long, Element> typeCache)
        {
            ElementId typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;
            long typeIdValue = typeId.SafeValue();
            if (typeIdValue <= 0) return null;
            if (typeCache != null && typeCache.TryGetValue(typeIdValue, out var cached)) return cached;
            Element result = doc.GetElement(typeId);
            if (typeCache != null) typeCache[typeIdValue] = result;
            return result;
        }

        /// <summary>
        /// Sums the thickness of compound-structure layers whose
        /// material id matches. Reads the wall/floor/ceiling TYPE's compound structure
        /// (through the type cache) so it stays cheap inside per-face loops.
        /// Falls back to 0.05 ft.
        /// </summary>
        private static double EstimateMaterialThicknessFeet(Element hostElement, ElementId matId, Dictionary<long, Element> typeCache = null)
        {
            try
            {
                // Only host objects whose type is HostObjAttributes with a compound structure are
                // measured; anything else falls through to the fallback thickness.
                if (hostElement is HostObject && GetTypeElementCached(hostElement.Document, hostElement, typeCache) is HostObjAttributes hostAttr)
                {
                    CompoundStructure cs = hostAttr.GetCompoundStructure();
                    if (cs != null)
                    {
                        double thickness = 0d;
                        long matIdValue = matId.SafeValue();
                        // A non-positive material id returns the fallback without scanning layers.
                        if (matIdValue <= 0) return 0.05d;
                        // Widths of every layer using the material are summed. Two layers of the
                        // same material, 0.04 ft and 0.02 ft thick, give 0.06 ft.
                        foreach (CompoundStructureLayer layer in cs.GetLayers())
                        {
                            if (layer.MaterialId.SignedOr(-1) == matIdValue)
                            {
                                if (layer.Width > 0d) thickness += layer.Width;
                            }
                        }
                        if (thickness > 0d) return thickness;
                    }
                }
            }
            catch { }
            // The 0.05 ft fallback, about 15 mm, applies when no layer matches, when there is no
            // compound structure, or when anything throws.
            return 0.05d;
        }

        /// <summary>
        /// Boundary data, notes and aggregated quantities read for one room.
        /// </summary>
        private sealed class BoundaryReadDetails
        {
            /// <summary>
            /// Data and Notes default to empty, non-null collections, so callers can read them even
            /// from the early-exit results that set only some fields.
            /// </summary>
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public List<string> Notes { get; set; } = new List<string>();
            /// <summary>
            /// Areas are in m² summed from boundary subfaces, with wall area taken before any
            /// opening adjustment. DoorWidthM is the summed door width, and FinishVolumeM3 is the
            /// sum of the per-subface volume estimates.
            /// </summary>
            public double WallNetM2 { get; set; }
            public double FloorNetM2 { get; set; }
            public double CeilingNetM2 { get; set; }
            public double OpeningAreaM2 { get; set; }
            public double DoorWidthM { get; set; }
            public double FinishVolumeM3 { get; set; }
            public string BreakdownSummary { get; set; } = string.Empty;
            public List<IDictionary<string, object>> MaterialEntries { get; set; } = new List<IDictionary<string, object>>();
        }

        /// <summary>
        /// Reads wall/floor/ceiling boundary elements and their material ids
        /// from SpatialElementGeometryCalculator, including the breakdown and skirting
        /// aggregation (wall/floor/ceiling net areas, hosted opening area and door width,
        /// finish volume estimate and per-material area bucketing).
        /// </summary>
        private static BoundaryReadDetails ReadBoundaryDetails(
            Document doc,
            Room room,
            SpatialElementGeometryCalculator calculator,
            Dictionary<long, List<FamilyInstance>> hostedOpeningsByWall,
            bool deductOpenings,
            Dictionary<long, Element> typeCache = null)
        {
            // Both maps are keyed by kind and then by id text. An element or material that bounds
            // several faces is therefore listed once, with the last label written.
            Dictionary<string, Dictionary<string, string>> boundaryElements = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                { "Wall", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "Floor", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "Ceiling", new Dictionary<string, string>(StringComparer.Ordinal) }
            };
            Dictionary<string, Dictionary<string, string>> boundaryMaterials = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                { "Wall", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "Floor", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "Ceiling", new Dictionary<string, string>(StringComparer.Ordinal) }
            };
            // Notes collect one entry per skipped face or subface. The same text can repeat many
            // times; CollectReport leaves joining them to DeduplicateAndJoinNotes.
            List<string> notes = new List<string>();

            // Per-material aggregation for the "Material Breakdown" column.
            Dictionary<string, (string Category, string MaterialLabel, double AreaM2, double VolumeM3)> materialAreaBreakdown =
                new Dictionary<string, (string, string, double, double)>(StringComparer.Ordinal);

            // Wall/floor/ceiling area and finish volume aggregators.
            HashSet<long> wallHostIds = new HashSet<long>();
            // These running totals start at zero, so every early return below reports zero
            // quantities along with empty data.
            double accumWallNetArea = 0d;
            double accumFloorNetArea = 0d;
            double accumCeilingNetArea = 0d;
            double accumFinishVolume = 0d;

            // A missing calculator, a calculation exception, a null result and a solid without
            // faces each return empty data with a single explanatory note.
            if (calculator == null)
            {
                notes.Add("Boundary materials unavailable for this room.");
                return new BoundaryReadDetails { Data = CreateEmptyBoundaryData(), Notes = notes };
            }

            SpatialElementGeometryResults result = null;
            try
            {
                result = calculator.CalculateSpatialElementGeometry(room);
            }
            catch (Exception ex)
            {
                notes.Add(RoomMaterialMath.FormatGeometryCalculationFailedNote(ex.Message.ToUnicode()));
                return new BoundaryReadDetails { Data = CreateEmptyBoundaryData(), Notes = notes };
            }
            if (result == null)
            {
                notes.Add("Room has no closed shell geometry.");
                return new BoundaryReadDetails { Data = CreateEmptyBoundaryData(), Notes = notes };
            }

            try
            {
                // The result is still disposed in the finally below, even for the no-faces early
                // return.
                Solid geometry = result.GetGeometry();
                if (geometry == null || geometry.Faces == null || geometry.Faces.Size == 0)
                {
                    notes.Add("Room geometry has no calculable faces.");
                    return new BoundaryReadDetails { Data = CreateEmptyBoundaryData(), Notes = notes };
                }

                foreach (Face face in geometry.Faces)
                {
                    IList<SpatialElementBoundarySubface> subfaces = null;
                    // A failure in GetBoundaryFaceInfo is treated the same as a face with no
                    // subfaces: the face is skipped with a note.
                    try { subfaces = result.GetBoundaryFaceInfo(face); }
                    catch { subfaces = null; }
                    if (subfaces == null || subfaces.Count == 0)
                    {
                        notes.Add("A room geometry face has no boundary subfaces and was skipped.");
                        continue;
                    }

                    foreach (SpatialElementBoundarySubface subface in subfaces)
                    {
                        if (subface == null) continue;
                        LinkElementId linkData = null;
                        try { linkData = subface.SpatialBoundaryElement; } catch { linkData = null; }
                        ElementId linkId = linkData?.LinkInstanceId;
                        ElementId hostId = linkData?.HostElementId;

                        // A positive LinkInstanceId means the bounding element lives in a linked
                        // model, which this document cannot resolve. The subface is noted with
                        // link and host ids and contributes nothing.
                        if (linkId != null && linkId.SafeValue() > 0)
                        {
                            long hostIdValue = hostId.SafeValue();
                            string hostText = hostIdValue > 0 ? hostIdValue.ToString(CultureInfo.InvariantCulture) : "none";
                            notes.Add(RoomMaterialMath.FormatLinkedBoundaryNotResolvedNote(linkId.Text(), hostText));
                            continue;
                        }

                        // A subface with no host id, such as a room separation face, is noted and
                        // skipped.
                        if (hostId == null || hostId.SafeValue() <= 0)
                        {
                            notes.Add("A boundary has no resolvable host element (for example a room separation face).");
                            continue;
                        }

                        Element hostElement = doc.GetElement(hostId);
                        if (hostElement == null)
                        {
                            notes.Add(RoomMaterialMath.FormatHostElementNotResolvedNote(hostId.Text()));
                            continue;
                        }

                        // Only walls, floors and ceilings are reported; any other bounding
                        // category is noted by id and skipped.
                        string kind = CategoryKind(hostElement);
                        if (string.IsNullOrEmpty(kind))
                        {
                            notes.Add(RoomMaterialMath.FormatElementOutsideCategoriesNote(hostElement.Id.Text()));
                            continue;
                        }

                        // The element is listed before its area or material is read, so it appears
                        // in the Walls, Floors or Ceilings column even when a later material step
                        // fails.
                        string elemKey = hostElement.Id.Text();
                        boundaryElements[kind][elemKey] = FormatElementLabel(doc, hostElement, typeCache);

                        // Wall ids gathered here are the only hosts checked later for doors and
                        // windows.
                        if (kind == "Wall") wallHostIds.Add(Ids.Value(hostElement.Id));

                        // Boundary face area drives both the Wall/Floor/Ceiling NET
                        // area aggregation and the breakdown table's per-material volume
                        // estimate. Negative areas are clamped to 0 so a stray sub-face
                        // can never produce a negative quantity.
                        double subfaceAreaSqFt = 0d;
                        try
                        {
                            Face sf = subface.GetSubface();
                            subfaceAreaSqFt = sf?.Area ?? 0d;
                        }
                        catch { subfaceAreaSqFt = 0d; }
                        double subfaceAreaM2 = System.Math.Max(0d, RoomMaterialMath.ConvertSquareFeetToM2(subfaceAreaSqFt));
                        // Area is added to the net totals before the material checks, so a subface
                        // with an unresolved face or material still counts toward net area but not
                        // toward the breakdown or the finish volume.
                        if (kind == "Wall") accumWallNetArea += subfaceAreaM2;
                        else if (kind == "Floor") accumFloorNetArea += subfaceAreaM2;
                        else if (kind == "Ceiling") accumCeilingNetArea += subfaceAreaM2;

                        Face boundingFace = null;
                        // GetBoundingElementFace returns the face on the bounding element, whose
                        // MaterialElementId gives the material reported for this subface.
                        try { boundingFace = subface.GetBoundingElementFace(); }
                        catch { boundingFace = null; }
                        if (boundingFace == null)
                        {
                            notes.Add("A boundary element face could not be resolved.");
                            continue;
                        }

                        ElementId materialId;
                        try { materialId = boundingFace.MaterialElementId; }
                        catch (Exception matEx)
                        {
                            notes.Add(RoomMaterialMath.FormatMaterialReadFailedNote(
                                kind, elemKey, matEx.Message.ToUnicode()));
                            continue;
                        }
                        // A null or non-positive material id, as on a face with no material, is
                        // noted and skipped.
                        if (materialId == null || materialId.SafeValue() <= 0)
                        {
                            notes.Add(RoomMaterialMath.FormatNoResolvedFaceMaterialNote(kind, elemKey));
                            continue;
                        }
                        Element materialElement = doc.GetElement(materialId);
                        if (materialElement == null)
                        {
                            notes.Add(RoomMaterialMath.FormatMaterialElementNotResolvedNote(
                                kind, elemKey, materialId.Text()));
                            continue;
                        }

                        // The label is "Name [id]", so two materials with the same name stay
                        // distinct in both the column text and the breakdown keys.
                        string materialKey = materialElement.Id.Text();
                        string materialLabel = (materialElement.Name ?? string.Empty).ToUnicode()
                            + " [" + materialKey + "]";
                        boundaryMaterials[kind][materialKey] = materialLabel;

                        // Per-material estimated volume drives the breakdown table's
                        // "Volume (m³)" column, using the thickness of the matching
                        // compound-structure layers.
                        double layerThicknessFeet = EstimateMaterialThicknessFeet(hostElement, materialId, typeCache);
                        // The estimate multiplies area by layer thickness: 100 sq ft × the 0.05 ft
                        // fallback gives 5 cubic ft, converted to m³.
                        double estimatedVolumeM3 = RoomMaterialMath.ConvertCubicFeetToM3(subfaceAreaSqFt * layerThicknessFeet);
                        accumFinishVolume += estimatedVolumeM3;

                        // Keying by kind and label keeps the same material on walls and on floors
                        // as two separate breakdown entries.
                        string breakdownKey = kind + "|" + materialLabel;
                        if (materialAreaBreakdown.TryGetValue(breakdownKey, out var agg))
                        {
                            materialAreaBreakdown[breakdownKey] = (
                                agg.Category,
                                agg.MaterialLabel,
                                agg.AreaM2 + subfaceAreaM2,
                                agg.VolumeM3 + estimatedVolumeM3);
                        }
                        else
                        {
                            materialAreaBreakdown[breakdownKey] = (kind, materialLabel, subfaceAreaM2, estimatedVolumeM3);
                        }
                    }
                }
            }
            finally
            {
                // The result is disposed whether the face loop finishes, returns early or throws.
                try { result.Dispose(); } catch { }
            }

            // Each kind with no detected boundary element gets its own note, for example when a
            // room has no ceiling.
            foreach (string kind in new[] { "Wall", "Floor", "Ceiling" })
            {
                if (boundaryElements[kind].Count == 0)
                {
                    notes.Add(RoomMaterialMath.FormatNoFinishBoundariesDetectedNote(kind));
                }
            }

            // Aggregate hosted openings (doors/windows) on wall hosts to derive door-width and
            // opening-area metrics.
            double openingArea = 0d;
            double doorWidthTotal = 0d;
            if (hostedOpeningsByWall != null && wallHostIds.Count > 0)
            {
                // The room's phase is resolved to a Phase for the From/To room test. On any
                // failure it stays null and OpeningBelongsToRoom uses the default FromRoom/ToRoom.
                Phase roomPhase = null;
                try
                {
                    Parameter phaseParam = room.get_Parameter(BuiltInParameter.ROOM_PHASE);
                    if (phaseParam != null && phaseParam.HasValue)
                    {
                        roomPhase = doc.GetElement(phaseParam.AsElementId()) as Phase;
                    }
                }
                catch { roomPhase = null; }

                // Each instance is counted at most once per room, however many wall ids lead to
                // it.
                HashSet<long> seenInstanceIds = new HashSet<long>();
                foreach (long hostId in wallHostIds)
                {
                    if (hostedOpeningsByWall.TryGetValue(hostId, out List<FamilyInstance> hosted))
                    {
                        foreach (FamilyInstance fi in hosted)
                        {
                            long instanceIdValue = Ids.Value(fi.Id);
                            if (!seenInstanceIds.Add(instanceIdValue)) continue;
                            if (!OpeningBelongsToRoom(fi, room, roomPhase)) continue;

                            (double openingAreaM2, double doorWidthM) = MeasureOpeningMetrics(fi);
                            openingArea += openingAreaM2;
                            doorWidthTotal += doorWidthM;
                        }
                    }
                }
            }

            // Gross/net factor for wall materials: scales wall net area up by the hosted
            // opening area whenever the room has wall area and openings were detected.
            double deductionFactor = accumWallNetArea > 1e-06 && openingArea > 0d
                ? (accumWallNetArea + openingArea) / accumWallNetArea
                : 1d;

            // The wall factor is (net + openings) / net when net wall area exceeds 1e-06 m² and
            // openings were found, otherwise 1. A 40 m² net wall with 4 m² of openings gives 1.1.
            List<IDictionary<string, object>> materialEntries = new List<IDictionary<string, object>>();
            List<string> breakdownLines = new List<string>();
            // Entries are listed by net area, largest first.
            foreach (var entry in materialAreaBreakdown.Values.OrderByDescending(v => v.AreaM2))
            {
                // Only wall entries are scaled. With factor 1.1, a 20 m² wall material becomes 22
                // m² gross, while floor and ceiling gross equal net.
                double materialAreaM2 = entry.Category == "Wall"
                    ? entry.AreaM2 * deductionFactor
                    : entry.AreaM2;
                materialEntries.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "category", entry.Category },
                    { "material", entry.MaterialLabel },
                    { "net_area_m2", System.Math.Round(entry.AreaM2, 2) },
                    { "gross_area_m2", System.Math.Round(materialAreaM2, 2) },
                    { "volume_m3", System.Math.Round(entry.VolumeM3, 3) }
                });
                // The text line shows the scaled wall area only in gross mode. In net mode, and
                // for every floor or ceiling entry, it shows the net area with two decimals.
                breakdownLines.Add(
                    entry.Category + ": " + entry.MaterialLabel + " = " +
                    (!deductOpenings && entry.Category == "Wall"
                        ? materialAreaM2
                        : entry.AreaM2).ToString("0.00", CultureInfo.InvariantCulture) + " m²");
            }

            // Each kind's labels and ids are sorted and joined by the shared math helpers, so
            // column text stays stable between runs.
            var (wallBody, wallIds) = RoomMaterialMath.SortAndJoinBoundaryItems(boundaryElements["Wall"]);
            var (floorBody, floorIds) = RoomMaterialMath.SortAndJoinBoundaryItems(boundaryElements["Floor"]);
            var (ceilingBody, ceilingIds) = RoomMaterialMath.SortAndJoinBoundaryItems(boundaryElements["Ceiling"]);

            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Walls", wallBody },
                { "Wall IDs", wallIds },
                { "Floors", floorBody },
                { "Floor IDs", floorIds },
                { "Ceilings", ceilingBody },
                { "Ceiling IDs", ceilingIds },
                { "Wall Materials", RoomMaterialMath.SortAndJoinMaterialLabels(boundaryMaterials["Wall"]) },
                { "Floor Materials", RoomMaterialMath.SortAndJoinMaterialLabels(boundaryMaterials["Floor"]) },
                { "Ceiling Materials", RoomMaterialMath.SortAndJoinMaterialLabels(boundaryMaterials["Ceiling"]) }
            };

            // DoorWidthM and OpeningAreaM2 stay 0 when no index was built or no wall bounded the
            // room.
            return new BoundaryReadDetails
            {
                Data = data,
                Notes = notes,
                WallNetM2 = accumWallNetArea,
                FloorNetM2 = accumFloorNetArea,
                CeilingNetM2 = accumCeilingNetArea,
                OpeningAreaM2 = openingArea,
                DoorWidthM = doorWidthTotal,
                FinishVolumeM3 = accumFinishVolume,
                BreakdownSummary = string.Join("\n", breakdownLines),
                MaterialEntries = materialEntries
            };
        }

        /// <summary>
        /// Maps an element's category to "Wall", "Floor" or "Ceiling"; null for any other category.
        /// </summary>
        private static string CategoryKind(Element element)
        {
            // Comparison uses the signed category id against the three built-in categories; any
            // other category, or none, yields null.
            if (element?.Category == null) return null;
            long id = element.Category.Id.SignedValue();
            if (id == (long)BuiltInCategory.OST_Walls) return "Wall";
            if (id == (long)BuiltInCategory.OST_Floors) return "Floor";
            if (id == (long)BuiltInCategory.OST_Ceilings) return "Ceiling";
            return null;
        }

        /// <summary>
        /// Element labels are "&lt;TypeName&gt;: &lt;Name&gt; [id]" when the type name differs from
        /// the instance name, otherwise "&lt;Name&gt; [id]", or "Element [id]" without a name.
        /// </summary>
        private static string FormatElementLabel(Document doc, Element element, Dictionary<long, Element> typeCache = null)
        {
            // With type "Basic Wall", name "Generic 200" and id 12345, the label is "Basic Wall:
            // Generic 200 [12345]". If the type name equals the instance name, the label is
            // "Generic 200 [12345]".
            string idText = element.Id.Text();
            string name = (element.Name ?? string.Empty).ToUnicode();
            string typeName = string.Empty;
            try
            {
                // A failed type lookup is swallowed and treated as no type name, so labelling
                // never stops a report.
                Element typeElement = GetTypeElementCached(doc, element, typeCache);
                if (typeElement != null) typeName = (typeElement.Name ?? string.Empty).ToUnicode();
            }
            catch { typeName = string.Empty; }

            if (!string.IsNullOrEmpty(typeName) && !string.Equals(typeName, name, StringComparison.Ordinal))
            {
                return typeName + ": " + name + " [" + idText + "]";
            }
            if (!string.IsNullOrEmpty(name)) return name + " [" + idText + "]";
            return "Element [" + idText + "]";
        }

        private static List<string> ExtractHeaders(IDictionary<string, object> report)
        {
            List<string> headers = new List<string>();
            // Accepts any enumerable under "headers" and skips null entries. A null report or a
            // missing or wrong-typed key yields an empty list.
            if (report != null && report.TryGetValue("headers", out object value) && value is IEnumerable enm)
            {
                foreach (object header in enm)
                {
                    if (header != null) headers.Add(header.ToUnicode());
                }
            }
            return headers;
        }

        private static List<IDictionary<string, object>> ExtractRows(IDictionary<string, object> report)
        {
            List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
            if (report != null && report.TryGetValue("rows", out object value) && value is IEnumerable enm)
            {
                foreach (object row in enm)
                {
                    // Only entries that are IDictionary<string, object> are kept; anything else
                    // under "rows" is dropped without a note.
                    if (row is IDictionary<string, object> dict)
                    {
                        rows.Add(dict);
                    }
                }
            }
            return rows;
        }

        private static string XmlCellEscape(object value)
        {
            // Null becomes an empty string, which is how missing row values become empty cells in
            // the workbook.
            string text = value == null ? string.Empty : value.ToUnicode();
            // Line breaks are normalised first and & is escaped before the other entities, so
            // entities made later are not escaped twice. Newlines end up as &#10; so they survive
            // inside an attribute-free Data cell.
            return text.Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;")
                .Replace("\n", "&#10;");
        }

    }
}
