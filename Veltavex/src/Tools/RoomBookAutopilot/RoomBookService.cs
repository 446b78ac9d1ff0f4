/*
 * Reads rooms, levels, view templates, title blocks and sheets from the active Revit document and
 * turns them into hub reports, a UI context dictionary and the Revit views and sheet text of a
 * room book. RunHubExecution is the entry point. It parses the hub payload into options, gathers
 * the existing sheet numbers and names through CollectUiContext and the room candidates through
 * CollectCandidates. It then either calls CreateRoomBooks to write sheets or builds preview plans
 * without touching the model. The private helpers create callouts, interior elevations, crops,
 * scales and text notes, so they modify the document and need an open transaction. Several helpers
 * share caller-owned collections: name sets that they grow to keep names unique, and a slot
 * dictionary keyed "ELEV_" plus a compass code that records which elevation direction is already
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Veltavex.Core;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.RoomBookAutopilot
{
    /// <summary>Room Book Autopilot: sheet/görünüm üretimi Hub + /tool-plugin ile paylaşılır.</summary>
    public static partial class RoomBookService
    {
        /// <summary>
        /// Builds a key of the form "guid|path|title". Each part is read in its own try block, so a
        /// property that throws leaves only that part empty. An unsaved document gives something
        /// like "guid||Title". A null or invalid document gives an empty string, not "||".
        /// </summary>
        public static string GetDocumentKey(Document doc)
        {
            if (doc == null || !doc.IsValidObject) return string.Empty;
            string id = string.Empty;
            try { id = doc.CreationGUID.ToString("D", CultureInfo.InvariantCulture); }
            catch { id = string.Empty; }
            string path = string.Empty;
            try { path = doc.PathName ?? string.Empty; }
            catch { path = string.Empty; }
            string title = string.Empty;
            try { title = doc.Title ?? string.Empty; }
            catch { title = string.Empty; }
            return id + "|" + path + "|" + title;
        }

        /// <summary>
        /// Aktif belgeden UI baglamini (title block / sablon / seviye listeleri + mevcut paftalar) toplar.
        /// Bu calisma sadece okuma niteliginde oldugu icin transaction gerekmez.
        /// </summary>
        public static Dictionary<string, object> CollectUiContext(Document doc, string? lang = null, bool? dark = null)
        {
            // The lists start empty so that a null or invalid document still yields a dictionary
            // with every key, empty lists and the default title.
            List<string> titleBlocks = new List<string>();
            List<string> planTemplates = new List<string>();
            List<string> ceilingTemplates = new List<string>();
            List<string> elevationTemplates = new List<string>();
            List<string> levels = new List<string>();
            // These sets compare case-insensitively. RunHubExecution reads them back with an
            // ISet<string> cast, so the stored values must stay sets.
            HashSet<string> existingNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string title = "Aktif Revit Belgesi";

            if (doc != null && doc.IsValidObject)
            {
                if (!string.IsNullOrWhiteSpace(doc.Title)) title = doc.Title;

                // Title block types are deduplicated by their "Family : Type" display name,
                // ignoring case. The first spelling seen is kept, then the list is sorted.
                HashSet<string> tbSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FamilySymbol fs in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .OfType<FamilySymbol>())
                {
                    string name = FormatTitleBlockName(fs);
                    if (!string.IsNullOrEmpty(name) && tbSeen.Add(name))
                        titleBlocks.Add(name);
                }
                titleBlocks.Sort(StringComparer.OrdinalIgnoreCase);

                HashSet<string> planSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> ceilingSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> elevationSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only templates are kept. Each template goes to at most one list, chosen by its
                // ViewType. Deduplication is per type, so one name can appear in both the plan and
                // the ceiling lists.
                foreach (View v in new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .WhereElementIsNotElementType()
                    .OfType<View>())
                {
                    if (!v.IsTemplate) continue;
                    string n = (v.Name ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(n)) continue;

                    if (v.ViewType == ViewType.FloorPlan && planSeen.Add(n))
                        planTemplates.Add(n);
                    else if (v.ViewType == ViewType.CeilingPlan && ceilingSeen.Add(n))
                        ceilingTemplates.Add(n);
                    else if (v.ViewType == ViewType.Elevation && elevationSeen.Add(n))
                        elevationTemplates.Add(n);
                }
                planTemplates.Sort(StringComparer.OrdinalIgnoreCase);
                ceilingTemplates.Sort(StringComparer.OrdinalIgnoreCase);
                elevationTemplates.Sort(StringComparer.OrdinalIgnoreCase);

                // Levels are ordered by elevation, not by name. Distinct keeps the first, lowest
                // occurrence when two level names differ only in case.
                levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .WhereElementIsNotElementType()
                    .OfType<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => (l.Name ?? string.Empty).Trim())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (ViewSheet sheet in new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .WhereElementIsNotElementType()
                    .OfType<ViewSheet>())
                {
                    // Numbers and names are trimmed before they are stored, so " A-101 " and
                    // "a-101" count as the same existing sheet number.
                    if (!string.IsNullOrWhiteSpace(sheet.SheetNumber)) existingNumbers.Add(sheet.SheetNumber.Trim());
                    if (!string.IsNullOrWhiteSpace(sheet.Name)) existingNames.Add(sheet.Name!.Trim());
                }
            }

            // "lang" falls back to "tr" and "dark" to false. "doc_key" is an empty string when the
            // document is null or invalid.
            return new Dictionary<string, object>
            {
                ["doc_key"] = GetDocumentKey(doc),
                ["doc_title"] = title,
                ["lang"] = string.IsNullOrWhiteSpace(lang) ? "tr" : lang!,
                ["dark"] = dark ?? false,
                ["title_blocks"] = titleBlocks,
                ["plan_templates"] = planTemplates,
                ["ceiling_templates"] = ceilingTemplates,
                ["elevation_templates"] = elevationTemplates,
                ["levels"] = levels,
                ["existing_sheet_numbers"] = existingNumbers,
                ["existing_sheet_names"] = existingNames
            };
        }

        /// <summary>Plan filtrelerinden bagimsiz olarak aktif modeldeki tum mahalleri toplar.</summary>
        public static List<RoomBookCandidate> CollectCandidates(Document doc, Action<int, int, string>? progress = null, Func<bool>? cancelled = null)
        {
            // Null, invalid and family documents return an empty list without any progress
            // callback.
            List<RoomBookCandidate> list = new List<RoomBookCandidate>();
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument) return list;

            // Cache of level id to trimmed level name. Ids that are not positive are skipped, and
            // rooms on such levels fall back to a direct element lookup below.
            Dictionary<long, string> levelNames = new Dictionary<long, string>();
            foreach (Level level in new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .WhereElementIsNotElementType()
                .OfType<Level>())
            {
                long lid = Ids.SafeValue(level.Id);
                if (lid > 0L) levelNames[lid] = (level.Name ?? string.Empty).Trim();
            }

            // The rooms are materialised first so that the total count is known for progress
            // messages.
            List<Room> rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .OfType<Room>()
                .ToList();

            for (int i = 0; i < rooms.Count; i++)
            {
                // Cancellation is checked before each room. It throws instead of returning a
                // partial list, so callers must catch OperationCanceledException.
                if (cancelled != null && cancelled()) throw new OperationCanceledException("Mahal taraması kullanıcı tarafından iptal edildi.");

                Room room = rooms[i];
                long roomId = Ids.Value(room.Id);
                // Rooms whose id is not positive are skipped before the progress check, so a
                // skipped first room emits no "1/N" message.
                if (roomId <= 0L) continue;

                // Progress fires for the first room, the last room and every tenth room. With 25
                // rooms it reports 1/25, 10/25, 20/25 and 25/25.
                if (progress != null && (i == 0 || i == rooms.Count - 1 || (i + 1) % 10 == 0))
                    progress(i + 1, rooms.Count, $"Mahaller taranıyor ({i + 1}/{rooms.Count})...");

                // Revit reports area in square feet and volume in cubic feet. 100 ft² becomes
                // 9.290304 m², stored rounded as 9.2903. Max clamps any negative value to zero.
                double areaM2 = Math.Max(0d, room.Area * 0.09290304d);
                double volumeM3 = Math.Max(0d, room.Volume * 0.028316846592d);
                // The bounding box is in model coordinates because no view is passed.
                BoundingBoxXYZ bb = room.get_BoundingBox(null);
                // A room counts as placed and bounded only if it has a location, more than 0.01 m²
                // of area and a bounding box. Unplaced or unenclosed rooms fail the location or
                // area test.
                bool isBoundedAndPlaced = room.Location != null && areaM2 > 0.01 && bb != null;

                double wMm = 0d;
                double dMm = 0d;
                double hMm = 0d;
                if (bb != null)
                {
                    // Feet are converted to millimetres (1 ft = 304.8 mm), so a box 10 ft wide
                    // gives 3048 mm. These are the extents along the model X, Y and Z axes, so a
                    // rotated room reports the size of its axis-aligned box.
                    wMm = Math.Max(0d, (bb.Max.X - bb.Min.X) * 304.8d);
                    dMm = Math.Max(0d, (bb.Max.Y - bb.Min.Y) * 304.8d);
                    hMm = Math.Max(0d, (bb.Max.Z - bb.Min.Z) * 304.8d);
                }

                // Parameter text is preferred over the API property. The property is used only
                // when the parameter is missing, empty or throws.
                string number = ReadParamText(room, BuiltInParameter.ROOM_NUMBER, room.Number);
                string name = ReadParamText(room, BuiltInParameter.ROOM_NAME, room.Name);
                string dept = ReadParamText(room, BuiltInParameter.ROOM_DEPARTMENT, string.Empty);

                // The cache is tried first. Otherwise the level element is fetched, and a missing
                // level leaves the name empty.
                long lvlId = Ids.SafeValue(room.LevelId);
                string levelName;
                if (lvlId > 0L && levelNames.TryGetValue(lvlId, out string? cachedLev))
                    levelName = cachedLev;
                else
                    levelName = (doc.GetElement(room.LevelId) as Level)?.Name ?? string.Empty;

                string floorFinish = ReadParamText(room, BuiltInParameter.ROOM_FINISH_FLOOR, string.Empty);
                string wallFinish = ReadParamText(room, BuiltInParameter.ROOM_FINISH_WALL, string.Empty);
                string ceilingFinish = ReadParamText(room, BuiltInParameter.ROOM_FINISH_CEILING, string.Empty);
                string baseFinish = ReadParamText(room, BuiltInParameter.ROOM_FINISH_BASE, string.Empty);

                // Areas and volumes are rounded to 4 decimals and dimensions to 2 before they are
                // stored. The fingerprint below is computed from these rounded values.
                RoomBookCandidate c = new RoomBookCandidate
                {
                    RoomId = roomId,
                    UniqueId = room.UniqueId ?? string.Empty,
                    RoomNumber = number,
                    RoomName = name,
                    Department = dept,
                    LevelName = levelName,
                    AreaM2 = Math.Round(areaM2, 4),
                    VolumeM3 = Math.Round(volumeM3, 4),
                    WidthMm = Math.Round(wMm, 2),
                    DepthMm = Math.Round(dMm, 2),
                    HeightMm = Math.Round(hMm, 2),
                    FloorFinish = floorFinish,
                    WallFinish = wallFinish,
                    CeilingFinish = ceilingFinish,
                    BaseFinish = baseFinish,
                    IsPlacedAndBounded = isBoundedAndPlaced,
                    IsWetArea = RoomBookRules.IsWetAreaRoom(name, dept)
                };
                // The fingerprint is computed after every field is set. The hub path passes it
                // through fpById to CreateRoomBooks.
                c.Fingerprint = RoomBookRules.ComputeRoomFingerprint(c);
                list.Add(c);
            }

            // Sorting is by level name, then room number, then room name, all with ordinal
            // case-insensitive comparison, and finally by id so that equal keys still get a stable
            // order. Numbers compare as text, so "101" sorts before "20".
            list.Sort((a, b) =>
            {
                int k = StringComparer.OrdinalIgnoreCase.Compare(a.LevelName, b.LevelName);
                if (k != 0) return k;
                k = StringComparer.OrdinalIgnoreCase.Compare(a.RoomNumber, b.RoomNumber);
                if (k != 0) return k;
                k = StringComparer.OrdinalIgnoreCase.Compare(a.RoomName, b.RoomName);
                if (k != 0) return k;
                return a.RoomId.CompareTo(b.RoomId);
            });
            return list;
        }

        /// <summary>Sheet Id'sine gore (yedek: numara on eki) paftayi aktif gorunum yapar.</summary>
        public static (bool found, string sheetNumber) OpenSheetView(UIDocument? uidoc, Document doc, long sheetId, string? prefixFallback = null)
        {
            // A missing UI document returns not found instead of throwing, because a view change
            // needs the UI side.
            if (uidoc == null || doc == null || !doc.IsValidObject) return (false, string.Empty);
            ViewSheet? target = null;
            // If the id resolves to something other than a sheet, the cast gives null and the
            // prefix fallback is tried.
            if (sheetId > 0L)
                target = doc.GetElement(Ids.Create(sheetId)) as ViewSheet;
            if (target == null && !string.IsNullOrWhiteSpace(prefixFallback))
            {
                string pfx = prefixFallback!.Trim();
                // The prefix match ignores case and takes the first match in collector order. When
                // several sheets share the prefix, the choice is not sorted by number.
                target = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .WhereElementIsNotElementType()
                    .OfType<ViewSheet>()
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.SheetNumber) && s.SheetNumber!.StartsWith(pfx, StringComparison.OrdinalIgnoreCase));
            }
            if (target == null) return (false, string.Empty);
            // RequestViewChange asks Revit to switch the active view rather than setting it
            // directly. The returned number is the one of the sheet that was found.
            uidoc.RequestViewChange(target);
            return (true, target.SheetNumber ?? string.Empty);
        }

        /// <summary>Hub ToolCard girdisiyle (subAction + JSON) hizli yol: tarama / on izleme veya pafta uretimi.</summary>
        public static ToolExecutionReport RunHubExecution(Document doc, StudioToolCard? tool, string? argument = null)
        {
            // A missing subAction defaults to "audit". Any value other than the four write verbs
            // below falls through to the read-only preview path.
            ToolActionPayload payload = ToolActionPayload.Parse(argument);
            string sub = (payload.subAction ?? "audit").Trim().ToLowerInvariant();
            RoomBookOptions opts = OptionsFromHubPayload(payload);

            // When no tool card is given, fixed id and title values are used. executedAt is local
            // time in an invariant format.
            ToolExecutionReport report = new ToolExecutionReport
            {
                toolId = tool?.id ?? "solve.room_book",
                toolTitle = tool?.title ?? "Sheet & Room Book Autopilot",
                executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };

            // Family documents are rejected with a single failure, matching CollectCandidates,
            // which returns nothing for them.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            {
                report.failCount = 1;
                report.summary = "Geçerli bir aktif Revit proje (.rvt) belgesi açık değil.";
                return report;
            }

            // The UI context is collected here only for its existing sheet number and name sets.
            // If a cast fails, empty case-insensitive sets are used instead.
            Dictionary<string, object> ctx = CollectUiContext(doc);
            ISet<string> existingNumbers = ctx["existing_sheet_numbers"] as ISet<string> ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ISet<string> existingNames = ctx["existing_sheet_names"] as ISet<string> ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Candidates are collected on both paths without progress or cancellation callbacks.
            List<RoomBookCandidate> candidates = CollectCandidates(doc);

            if (sub == "create_room_book" || sub == "apply_selected" || sub == "run" || sub == "execute")
            {
                List<long> ids;
                // Explicit selected ids take priority over the scope option and are passed on as
                // given.
                if (payload.selectedIds != null && payload.selectedIds.Count > 0)
                    ids = payload.selectedIds;
                else if (string.Equals(opts.Scope, "selected_rooms", StringComparison.OrdinalIgnoreCase))
                {
                    // Kullanici "Seçili Mahaller" diyip hicbir sey secmedi: kapsam tum mahallere genisletilmez.
                    report.failCount = 1;
                    report.summary = "Seçili mahal kapsamında en az 1 mahal seçilmelidir (boş seçim tüm mahallere genişletilmez).";
                    return report;
                }
                else
                    ids = RoomBookRules.FilterCandidates(candidates, opts).Select(c => c.RoomId).ToList();

                // An empty id list is reported as a warning, not a failure, and nothing is
                // written.
                if (ids.Count == 0)
                {
                    report.warnCount = 1;
                    report.summary = "Üretilecek uygun ve yerleşik mahal bulunamadı.";
                    return report;
                }

                // Each candidate comes from a distinct room element, so the room ids are unique
                // keys for ToDictionary.
                Dictionary<long, string> fpById = candidates.ToDictionary(c => c.RoomId, c => c.Fingerprint);
                RoomBookExecutionResultDto res = CreateRoomBooks(doc, ids, opts, fpById, GetDocumentKey(doc));
                foreach (RoomBookSheetResultDto r in res.Sheets)
                {
                    // WARN stays WARN and SKIP becomes INFO. Any other status string, whatever its
                    // value, becomes a PASS row. INFO rows are counted in neither passCount nor
                    // warnCount.
                    string rowStatus = r.Status == "WARN" ? "WARN"
                                     : r.Status == "SKIP" ? "INFO"
                                     : "PASS";
                    if (rowStatus == "PASS") report.passCount++;
                    else if (rowStatus == "WARN") report.warnCount++;

                    // A created sheet's id, number and name are preferred. Rows without a sheet
                    // fall back to the room's id, number and name.
                    report.rows.Add(new ToolResultRow
                    {
                        elementId = r.SheetId > 0 ? r.SheetId : r.RoomId,
                        code = string.IsNullOrEmpty(r.SheetNumber) ? r.RoomNumber : r.SheetNumber,
                        name = string.IsNullOrEmpty(r.SheetName) ? r.RoomName : r.SheetName,
                        category = r.LevelName,
                        metric = $"1:{r.EffectiveScale} ({r.CreatedViewIds.Count} görünüm)",
                        status = rowStatus,
                        detail = r.Detail
                    });
                }
                // failCount is taken from the result totals rather than counted from the rows.
                report.failCount = res.FailedCount;
                report.summary = $"{res.CreatedCount} mahal föyü paftası ve {res.TotalViewsCreated} görünüm üretildi ({res.SkippedCount} atlandı, {res.ElapsedMs} ms).";
                return report;
            }

            // Default hub path: preview / audit (no doc writes).
            List<RoomSheetPlanDto> plans = RoomBookRules.BuildPreviewPlansWithExistingSheets(
                candidates,
                opts,
                existingNumbers,
                existingNames,
                841d,
                594d,
                180d,
                15d);
            foreach (RoomSheetPlanDto plan in plans)
            {
                string rowStatus = plan.Status == "WARN" ? "WARN"
                                 : plan.Status == "SKIP" ? "INFO"
                                 : "PASS";
                if (rowStatus == "PASS") report.passCount++;
                else if (rowStatus == "WARN") report.warnCount++;

                // The number and name are joined, then spaces and hyphens are trimmed from both
                // ends. An empty number gives " - Hol", which becomes "Hol".
                report.rows.Add(new ToolResultRow
                {
                    elementId = plan.RoomId,
                    code = string.IsNullOrEmpty(plan.SheetNumber) ? plan.RoomNumber : plan.SheetNumber,
                    name = (plan.RoomNumber + " - " + plan.RoomName).Trim(' ', '-'),
                    category = plan.LevelName,
                    metric = $"1:{plan.EffectiveScale} / {plan.Slots.Count} slot",
                    status = rowStatus,
                    detail = plan.Detail
                });
            }

            report.summary = $"Room Book ön izleme: {plans.Count} mahal planlandı ({report.passCount} hazır, {report.warnCount} uyarı).";

            // Export happens only on the preview path. A failure while saving is swallowed, so the
            // report is still returned.
            if (sub == "export_csv")
            {
                try
                {
                    StudioReportExporter.SaveReportFiles(report, doc.Title ?? "Proje");
                }
                catch
                {
                    // disk yazamazsa ana rapor yine de doner
                }
            }

            return report;
        }

        private static RoomBookOptions OptionsFromHubPayload(ToolActionPayload payload)
        {
            // Key/value and key/multi-value pairs are flattened into one case-insensitive
            // dictionary. A later pair with the same key overwrites an earlier one, so
            // multiOptions win over options.
            Dictionary<string, object?> flat = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (payload.options != null)
            {
                foreach (ToolOptionPair p in payload.options)
                {
                    if (!string.IsNullOrWhiteSpace(p.key))
                        flat[p.key.Trim()] = p.val;
                }
            }
            if (payload.multiOptions != null)
            {
                foreach (ToolMultiOptionPair p in payload.multiOptions)
                {
                    if (!string.IsNullOrWhiteSpace(p.key))
                        flat[p.key.Trim()] = (object?)p.vals;
                }
            }

            // Top-level selected ids are added only when no option already supplied
            // "selected_ids".
            if (payload.selectedIds != null && payload.selectedIds.Count > 0 && !flat.ContainsKey("selected_ids"))
                flat["selected_ids"] = payload.selectedIds;

            return RoomBookRules.OptionsFromDictionary(flat);
        }

        /// <summary>Mahal plani gorünümü: host kat planindan mahale sinirlanmis kucuk bir bolge (callout).
        /// Olusturulamazsa seviyeye bagli duz bir plana duser.</summary>
        private static (View? view, bool isCallout) CreateRoomPlanCalloutOrView(
            Document doc,
            ViewPlan? hostPlan,
            ElementId viewFamilyTypeId,
            ElementId levelId,
            BoundingBoxXYZ roomBb,
            double marginFt)
        {
            // The callout rectangle is the room bounding box grown by marginFt in X and Y, with Z
            // unchanged. A failing CreateCallout is swallowed and the plain level plan below is
            // tried.
            if (hostPlan != null && hostPlan.IsValidObject)
            {
                try
                {
                    XYZ min = new XYZ(roomBb.Min.X - marginFt, roomBb.Min.Y - marginFt, roomBb.Min.Z);
                    XYZ max = new XYZ(roomBb.Max.X + marginFt, roomBb.Max.Y + marginFt, roomBb.Max.Z);
                    View? callout = ViewSection.CreateCallout(doc, hostPlan.Id, viewFamilyTypeId, min, max);
                    if (callout != null) return (callout, true);
                }
                catch
                {
                    // callout olusturulamadi: asagisi fallback ile duz plan
                }
            }

            // The fallback needs both a valid level and a valid view type; otherwise (null, false)
            // is returned. An exception from ViewPlan.Create is not caught here. The isCallout
            // flag tells ApplyPlanCropSafe whether a crop still has to be computed.
            if (levelId != ElementId.InvalidElementId && viewFamilyTypeId != ElementId.InvalidElementId)
            {
                ViewPlan fb = ViewPlan.Create(doc, viewFamilyTypeId, levelId);
                return (fb, false);
            }

            return (null, false);
        }

        private static void ApplyPlanCropSafe(View view, BoundingBoxXYZ roomBb, double marginFt, bool isCallout)
        {
            try
            {
                // A callout already takes its extent from the rectangle it was created with, so
                // only the crop flags are set. A plain plan needs the computed 2D crop.
                if (!isCallout) ApplyPlanCrop2D(view, roomBb, marginFt);
                else
                {
                    view.CropBoxActive = true;
                    view.CropBoxVisible = true;
                }
            }
            catch
            {
                // If cropping fails, at least activating the crop is attempted, and any error from
                // that is ignored too.
                try { view.CropBoxActive = true; } catch { /* son care */ }
            }
        }

        /// <summary>Mahal icin istenen yonlerde (N/S/E/W) iç cephe görünümleri üretir.</summary>
        private static void CreateRoomInteriorElevations(
            Document doc,
            ViewPlan hostFloorPlan,
            IReadOnlyList<ElementId> orderedElevationVftIds,
            XYZ markerOrigin,
            int effScale,
            IReadOnlyList<string> requestedDirs,
            BoundingBoxXYZ roomBb,
            double marginFt,
            ElementId elevTplId,
            RoomBookCandidate candidate,
            RoomBookOptions opts,
            ISet<string> usedViewNames,
            IDictionary<string, View> slotViews,
            IList<long> createdViewIds,
            IList<string> createdViewNames)
        {
            // Each elevation type is tried in the given order, and the first type whose marker
            // supports at least four views wins. Each rejected marker is deleted if it has no
            // elevations, so tried types do not leave empty markers behind.
            ElevationMarker? marker = null;
            ElementId chosenFamilyId = ElementId.InvalidElementId;
            ElementId firstValidId = ElementId.InvalidElementId;

            foreach (ElementId fid in orderedElevationVftIds)
            {
                if (fid == ElementId.InvalidElementId) continue;
                if (firstValidId == ElementId.InvalidElementId) firstValidId = fid;

                ElevationMarker candidateMarker = ElevationMarker.CreateElevationMarker(doc, fid, markerOrigin, effScale);
                if (candidateMarker.MaximumViewCount >= 4)
                {
                    marker = candidateMarker;
                    chosenFamilyId = fid;
                    break;
                }
                try
                {
                    if (!candidateMarker.HasElevations())
                        doc.Delete(candidateMarker.Id); // dusuk ViewCount olan markeri temizle
                }
                catch { }
            }

            // If no type supports four views, a marker of the first valid type is created anyway
            // and the slot planner decides how to use it.
            if (marker == null && firstValidId != ElementId.InvalidElementId)
            {
                chosenFamilyId = firstValidId;
                marker = ElevationMarker.CreateElevationMarker(doc, chosenFamilyId, markerOrigin, effScale);
            }

            if (marker == null) return;

            // Every index is probed for availability. An index that throws counts as unavailable,
            // and this flag array drives the slot plan.
            int viewsSupported = Math.Max(0, marker.MaximumViewCount);
            bool[] availableFlags = new bool[viewsSupported];
            for (int i = 0; i < viewsSupported; i++)
            {
                try { availableFlags[i] = marker.IsAvailableIndex(i); }
                catch { availableFlags[i] = false; }
            }

            // The planner chooses between one marker with several indices and one single-view
            // marker per requested direction.
            ElevationMarkerSlotPlanDto plan = RoomBookRules.PlanElevationMarkerSlots(viewsSupported, availableFlags, requestedDirs);
            HashSet<string> requestedSet = new HashSet<string>(requestedDirs, StringComparer.OrdinalIgnoreCase);

            if (!plan.UseSingleMarkerPerDirection)
            {
                // Klasik: tek marker uzerinden birden cok cephe; yon, olusan gorunumun ViewDirection'indan okunur.
                foreach (int idx in plan.MultiMarkerIndices)
                {
                    if (idx < 0 || idx >= marker.MaximumViewCount) continue;
                    bool ok;
                    try { ok = marker.IsAvailableIndex(idx); }
                    catch { ok = false; }
                    if (!ok) continue;

                    // The direction of each index is not known beforehand. The view is created,
                    // the document is regenerated so that ViewDirection is current, and only then
                    // is the direction mapped to a compass code.
                    ViewSection? viewEl = marker.CreateElevation(doc, hostFloorPlan.Id, idx);
                    if (viewEl == null) continue;
                    doc.Regenerate();
                    string compassDir = DetectCompassCode(viewEl.ViewDirection);
                    // Views facing an unrequested direction, or a direction already held in
                    // slotViews, are deleted, so each direction gets at most one elevation.
                    if (!requestedSet.Contains(compassDir) || slotViews.ContainsKey("ELEV_" + compassDir))
                    {
                        doc.Delete(viewEl.Id);
                        continue;
                    }

                    FinalizeInteriorElevationView(
                        doc, viewEl, compassDir, roomBb, marginFt, elevTplId, effScale,
                        candidate, opts, usedViewNames, slotViews, createdViewIds, createdViewNames);
                }
                // The shared marker is deleted if every view on it was removed.
                try { if (!marker.HasElevations()) doc.Delete(marker.Id); } catch { }
            }
            else
            {
                // Yon basina ayri marker: ilk marker bossa silinir, her istenen yon icin tek gorunumlu
                // yeni bir marker olusturulur ve hedef yone dondurulur.
                try
                {
                    // The probing marker is discarded if empty. Each direction then gets a fresh
                    // marker that uses index 0 and is rotated into place.
                    if (!marker.HasElevations()) doc.Delete(marker.Id);
                }
                catch { }
                foreach (string reqDir in plan.SingleMarkerDirections)
                {
                    // Directions already filled are skipped, so no extra marker is created for
                    // them.
                    if (slotViews.ContainsKey("ELEV_" + reqDir)) continue;

                    ElevationMarker? singleMarker = ElevationMarker.CreateElevationMarker(doc, chosenFamilyId, markerOrigin, effScale);
                    bool avail;
                    // A marker without a usable index 0 is deleted and that direction is skipped.
                    try { avail = singleMarker.MaximumViewCount >= 1 && singleMarker.IsAvailableIndex(0); }
                    catch { avail = false; }
                    if (!avail)
                    {
                        try { doc.Delete(singleMarker.Id); } catch { }
                        continue;
                    }

                    ViewSection? viewEl = singleMarker.CreateElevation(doc, hostFloorPlan.Id, 0);
                    if (viewEl == null)
                    {
                        try { doc.Delete(singleMarker.Id); } catch { }
                        continue;
                    }
                    // The marker is rotated before the view is finalized, so the crop below is
                    // computed with the view's final right direction.
                    AlignMarkerToTargetDirection(doc, singleMarker.Id, viewEl, markerOrigin, TargetViewDirectionForCompass(reqDir));
                    FinalizeInteriorElevationView(
                        doc, viewEl, reqDir, roomBb, marginFt, elevTplId, effScale,
                        candidate, opts, usedViewNames, slotViews, createdViewIds, createdViewNames);
                }
            }
        }

        private static void FinalizeInteriorElevationView(
            Document doc,
            ViewSection elevView,
            string compassDir,
            BoundingBoxXYZ roomBb,
            double marginFt,
            ElementId elevTplId,
            int effScale,
            RoomBookCandidate candidate,
            RoomBookOptions opts,
            ISet<string> usedViewNames,
            IDictionary<string, View> slotViews,
            IList<long> createdViewIds,
            IList<string> createdViewNames)
        {
            // Cropping comes first, then template and scale, then naming. The "ELEV_" plus
            // direction key written here is the key the loops above check to avoid duplicates.
            ApplyElevationCrop(elevView, roomBb, marginFt);
            ApplyTemplateAndScale(doc, elevView, elevTplId, effScale);
            string baseName = RoomBookRules.FormatViewName(candidate, opts, compassDir);
            string uniqueName = RoomBookRules.BuildUniqueViewName(baseName, usedViewNames);
            elevView.Name = uniqueName;
            slotViews["ELEV_" + compassDir] = elevView;
            createdViewIds.Add(Ids.Value(elevView.Id));
            createdViewNames.Add(uniqueName);
        }

        private static XYZ TargetViewDirectionForCompass(string? dir)
        {
            // These targets match DetectCompassCode: "N" gives (0,-1,0), which maps back to "N".
            // Input is trimmed and case-insensitive, and unknown codes default to the "N"
            // direction.
            switch ((dir ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "N": return new XYZ(0, -1, 0);
                case "S": return new XYZ(0, 1, 0);
                case "E": return new XYZ(-1, 0, 0);
                case "W": return new XYZ(1, 0, 0);
                default: return new XYZ(0, -1, 0);
            }
        }

        /// <summary>Tek gorunumlu ElevationMarker'i, gorunum yonu istenen yone gelene kadar Z ekseninde dondurur.</summary>
        private static void AlignMarkerToTargetDirection(Document doc, ElementId markerId, View view, XYZ markerOrigin, XYZ desiredViewDirection)
        {
            // The document is regenerated so that ViewDirection reflects the marker's current
            // orientation. Directions are compared only in the XY plane, and a vertical or zero
            // direction leaves the marker unrotated.
            doc.Regenerate();
            XYZ currentViewDir = view.ViewDirection;
            XYZ curHorz = new XYZ(currentViewDir.X, currentViewDir.Y, 0);
            if (curHorz.GetLength() < 1e-9) return;
            curHorz = curHorz.Normalize();

            XYZ desHorz = new XYZ(desiredViewDirection.X, desiredViewDirection.Y, 0);
            if (desHorz.GetLength() < 1e-9) return;
            desHorz = desHorz.Normalize();

            // The 2D cross product and the clamped dot product give a signed angle in (-π, π]
            // through Atan2. Current (0,-1) and desired (1,0) give cross 1 and dot 0, so the angle
            // is π/2.
            double cross = curHorz.X * desHorz.Y - curHorz.Y * desHorz.X;
            double dot = Math.Max(-1.0, Math.Min(1.0, curHorz.DotProduct(desHorz)));
            double angle = Math.Atan2(cross, dot);
            if (Math.Abs(angle) <= 1e-6) return;

            // The axis is vertical through markerOrigin, so the marker turns about its own
            // creation point. A positive angle turns counterclockwise seen from above.
            using (Line axis = Line.CreateBound(
                markerOrigin,
                new XYZ(markerOrigin.X, markerOrigin.Y, markerOrigin.Z + 1.0)))
            {
                double remaining = angle;
                while (Math.Abs(remaining) > 1e-6)
                {
                    // The rotation is applied in steps of at most 90°, each followed by a
                    // regenerate. A half turn from (0,-1) to (0,1) has angle π and runs as two π/2
                    // steps.
                    double step = remaining > (Math.PI / 2.0)
                        ? (Math.PI / 2.0)
                        : (remaining < -(Math.PI / 2.0) ? -(Math.PI / 2.0) : remaining);
                    ElementTransformUtils.RotateElement(doc, markerId, axis, step);
                    doc.Regenerate();
                    remaining -= step;
                }
            }
        }

        /// <summary>Mahal adı / no / kat / alan / gövde / bitiş özeti: fiziksel ölçülendirme çizgisi değil, Revit TextNote (viewport <b>yukarısında</b> slot koridoru).</summary>
        private static void TryCreateSummaryTextNote(Document doc, ElementId sheetId, ElementId textNoteTypeId, double offsetXFt, double offsetYFt, ViewportSlotDto slot, string summaryNoteText)
        {
            // The anchor is the slot's top-left corner, converted from mm to feet and offset by
            // the title block origin. A slot centred at (200,100) mm with a 120×80 mm box gives x
            // = y = 140 mm, about 0.4593 ft each, before the offset.
            double cxFt = offsetXFt + ((slot.CenterXMm - (slot.BoxWidthMm * 0.5d)) / 304.8d);
            double cyFt = offsetYFt + ((slot.CenterYMm + (slot.BoxHeightMm * 0.5d)) / 304.8d);
            // The width is the slot width in feet but never below 0.15 ft. It is clamped further
            // to the limits of the text type below.
            double minWidthFt = Math.Max(0.15d, slot.BoxWidthMm / 304.8d);

            // CRLF and lone LF line breaks are both turned into CR, which the text is then given
            // as its line separator.
            string textForRevit = summaryNoteText.Replace("\r\n", "\n").Replace("\n", "\r");

            TextNoteOptions opts = new TextNoteOptions(textNoteTypeId)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left
            };

            // Bazı Revit/export sürümlerinde çok satırlı TextNote sadece tek satır gibi görünebilir.
            // Bu yüzden önce "genişlikli" overload'u deniyoruz; çağrı/Revit tipi yüzünden hata olursa
            // klasik TextNote.Create(...) overload'una fallback yapıyoruz.
            try
            {
                // The requested width is clamped between the minimum and maximum allowed by the
                // text type. If anything in this overload throws, the overload without a width is
                // tried, and a second failure is ignored.
                double minAllowed = TextElement.GetMinimumAllowedWidth(doc, textNoteTypeId);
                double maxAllowed = TextElement.GetMaximumAllowedWidth(doc, textNoteTypeId);
                double width = Math.Max(minAllowed, Math.Min(maxAllowed, minWidthFt));
                TextNote.Create(doc, sheetId, new XYZ(cxFt, cyFt, 0d), width, textForRevit, opts);
            }
            catch
            {
                try { TextNote.Create(doc, sheetId, new XYZ(cxFt, cyFt, 0d), textForRevit, opts); }
                catch { /* metin kutusu oluşturulamadıysa ana sonuç yine de döner */ }
            }
        }

        private static void ApplyPlanCrop2D(View view, BoundingBoxXYZ roomBb, double marginFt)
        {
            // The crop box has its own transform. Room corners are mapped into that local frame
            // with the inverse transform before their extents are taken.
            BoundingBoxXYZ baseBox = view.CropBox;
            Autodesk.Revit.DB.Transform inv = baseBox.Transform.Inverse;

            // Only the four bottom corners are used, because a plan crop is limited in X and Y
            // only.
            XYZ[] corners =
            {
                new XYZ(roomBb.Min.X, roomBb.Min.Y, roomBb.Min.Z),
                new XYZ(roomBb.Max.X, roomBb.Min.Y, roomBb.Min.Z),
                new XYZ(roomBb.Max.X, roomBb.Max.Y, roomBb.Min.Z),
                new XYZ(roomBb.Min.X, roomBb.Max.Y, roomBb.Min.Z)
            };

            double minLocalX = double.MaxValue;
            double minLocalY = double.MaxValue;
            double maxLocalX = double.MinValue;
            double maxLocalY = double.MinValue;

            foreach (XYZ c in corners)
            {
                XYZ p = inv.OfPoint(c);
                if (p.X < minLocalX) minLocalX = p.X;
                if (p.Y < minLocalY) minLocalY = p.Y;
                if (p.X > maxLocalX) maxLocalX = p.X;
                if (p.Y > maxLocalY) maxLocalY = p.Y;
            }

            // The margin is added in the crop's local units (feet) on all four sides.
            minLocalX -= marginFt;
            minLocalY -= marginFt;
            maxLocalX += marginFt;
            maxLocalY += marginFt;

            // The crop's existing Z range is kept, so the depth of the view is not changed by the
            // room crop.
            baseBox.Min = new XYZ(minLocalX, minLocalY, baseBox.Min.Z);
            baseBox.Max = new XYZ(maxLocalX, maxLocalY, baseBox.Max.Z);

            view.CropBox = baseBox;
            view.CropBoxActive = true;
            view.CropBoxVisible = true;
        }

        private static void ApplyElevationCrop(ViewSection elevView, BoundingBoxXYZ roomBb, double marginFt)
        {
            // All eight box corners are projected onto the view's right direction, measured from
            // the view origin. This gives the horizontal extent whatever way the elevation faces.
            XYZ[] corners =
            {
                new XYZ(roomBb.Min.X, roomBb.Min.Y, roomBb.Min.Z),
                new XYZ(roomBb.Max.X, roomBb.Min.Y, roomBb.Min.Z),
                new XYZ(roomBb.Max.X, roomBb.Max.Y, roomBb.Min.Z),
                new XYZ(roomBb.Min.X, roomBb.Max.Y, roomBb.Min.Z),
                new XYZ(roomBb.Min.X, roomBb.Min.Y, roomBb.Max.Z),
                new XYZ(roomBb.Max.X, roomBb.Min.Y, roomBb.Max.Z),
                new XYZ(roomBb.Max.X, roomBb.Max.Y, roomBb.Max.Z),
                new XYZ(roomBb.Min.X, roomBb.Max.Y, roomBb.Max.Z)
            };

            XYZ originWorld = elevView.Origin;
            XYZ rightW = elevView.RightDirection.Normalize();

            double minDist = double.MaxValue;
            double maxDist = double.MinValue;
            foreach (XYZ p in corners)
            {
                double d = (p - originWorld).DotProduct(rightW);
                if (d < minDist) minDist = d;
                if (d > maxDist) maxDist = d;
            }

            double u1 = minDist - marginFt;
            double u2 = maxDist + marginFt;
            // The bottom extends half a margin below the room and the top a full margin above it,
            // with at least 3 ft of height. A room from Z 0 to 9 ft with a 1 ft margin gives -0.5
            // to 10 ft.
            double zWorldMin = roomBb.Min.Z - marginFt * 0.5d;
            double zWorldMax = Math.Max(roomBb.Max.Z + marginFt, zWorldMin + 3.0d);

            // The corners are built from the view origin projected to Z 0, moved along the right
            // direction and placed at absolute Z, so the rectangle lies in the view plane.
            XYZ pByu1zLow = new XYZ(originWorld.X, originWorld.Y, 0d) + rightW * u1 + XYZ.BasisZ * zWorldMin;
            XYZ pByu2zLow = new XYZ(originWorld.X, originWorld.Y, 0d) + rightW * u2 + XYZ.BasisZ * zWorldMin;
            XYZ pByu2zHigh = new XYZ(originWorld.X, originWorld.Y, 0d) + rightW * u2 + XYZ.BasisZ * zWorldMax;
            XYZ pByu1zHigh = new XYZ(originWorld.X, originWorld.Y, 0d) + rightW * u1 + XYZ.BasisZ * zWorldMax;

            List<Curve> boundaryCrvs = new List<Curve>(4);
            try
            {
                XYZ[] rectPoints = { pByu1zLow, pByu2zLow, pByu2zHigh, pByu1zHigh };
                // Consecutive corners are joined and the last back to the first, giving the closed
                // loop that SetCropShape needs.
                for (int i = 0; i < 4; ++i)
                    boundaryCrvs.Add(Line.CreateBound(rectPoints[i], rectPoints[(i + 1) % 4]));

                using (CurveLoop loop = CurveLoop.Create(boundaryCrvs))
                using (ViewCropRegionShapeManager mgr = elevView.GetCropRegionShapeManager())
                {
                    mgr.SetCropShape(loop);
                    elevView.CropBoxActive = true;
                    elevView.CropBoxVisible = true;
                }
            }
            catch
            {
                // If the shape cannot be set, only the crop is activated and the default extent
                // stays.
                elevView.CropBoxActive = true;
            }
            finally
            {
                // The lines are disposed in finally whether or not the crop succeeded.
                foreach (Curve c in boundaryCrvs)
                    c.Dispose();
            }
        }

        private static void ClearUnderlaySafe(View view)
        {
            // Only plan views have an underlay, so other views are left alone.
            ViewPlan? plan = view as ViewPlan;
            if (plan == null) return;

            try
            {
                Parameter? upCat = plan.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_CATEGORY);
                // A read-only underlay parameter means the underlay cannot be changed here, so the
                // method returns without trying.
                if (upCat != null && upCat.IsReadOnly)
                    return;

                // Invalid ids for both bounds clear the underlay range. If this throws, the
                // parameters are set directly as a second attempt.
                plan.SetUnderlayRange(ElementId.InvalidElementId, ElementId.InvalidElementId);
            }
            catch
            {
                try
                {
                    Parameter? upCat = plan.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_CATEGORY);
                    if (upCat != null && !upCat.IsReadOnly)
                        upCat.Set(ElementId.InvalidElementId);

                    Parameter? upElev = plan.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_ELEVATION);
                    if (upElev != null && !upElev.IsReadOnly)
                        upElev.Set(ElementId.InvalidElementId);
                }
                catch
                {
                }
            }
        }

        private static void ApplyTemplateAndScale(Document doc, View view, ElementId templateId, int scale, bool clearUnderlay = false)
        {
            // The scale is clamped to at least 1, so 0 or a negative scale becomes 1:1.
            int target = Math.Max(1, scale);

            // Once template, sonra Regenerate ve en son scale.
            if (templateId != null && templateId != ElementId.InvalidElementId)
            {
                try
                {
                    view.ViewTemplateId = templateId;
                    doc.Regenerate();
                }
                catch
                {
                    // sablon uyumsuzsa: scale yine de asagida denenir
                }
            }
            else if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                // With no template requested, any template the view already carries is removed so
                // that it cannot override the scale set below.
                try
                {
                    doc.Regenerate();
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    doc.Regenerate();
                }
                catch { }
            }

            TryForceViewScale(doc, view, target);

            if (clearUnderlay)
            {
                ClearUnderlaySafe(view);
            }
        }

        private static void TryForceViewScale(Document doc, View view, int targetScale)
        {
            try
            {
                // The first attempt sets Scale unless the VIEW_SCALE parameter is read-only.
                Parameter? p = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
                if (p == null || !p.IsReadOnly) view.Scale = targetScale;
            }
            catch
            {
                // ilk deneme basarisizsa ikincisi
            }

            try
            {
                // If the scale did not take and a template is attached, the template is removed
                // and the scale applied again. Success can therefore leave the view without its
                // template.
                if (view.Scale != targetScale && view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    // Sablon scale'i override etmiş olabilir. Sablonu sıyırip scale'i tekrar uygula.
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    doc.Regenerate();
                    view.Scale = targetScale;
                }
            }
            catch { }

            try
            {
                // The last attempt writes the parameter directly. All failures are silent, so
                // callers cannot tell whether the target scale was applied.
                if (view.Scale != targetScale)
                {
                    Parameter? p2 = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
                    if (p2 != null && !p2.IsReadOnly) p2.Set(targetScale);
                }
            }
            catch { /* scale uygulanamazsa sessiz kalir */ }
        }

        /// <summary>Paftaya yerlesik antetin boyutlarini (mm) ve sol-alt kosesini (ft) olcer.</summary>
        private static void MeasurePlacedTitleBlock(Document doc, ViewSheet sheet, ref double widthMm, ref double heightMm, ref double offsetXFt, ref double offsetYFt)
        {
            try
            {
                // The first title block instance owned by the sheet is measured in sheet
                // coordinates.
                FamilyInstance? titleBlock = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .FirstOrDefault();
                BoundingBoxXYZ? tbBb = titleBlock?.get_BoundingBox(sheet);
                if (tbBb != null)
                {
                    double wMm = (tbBb.Max.X - tbBb.Min.X) * 304.8d;
                    double hMm = (tbBb.Max.Y - tbBb.Min.Y) * 304.8d;
                    // Sizes under 150 mm on either side are ignored and the ref values keep the
                    // caller's defaults. A 1.0×0.4 ft box gives 304.8×121.92 mm and is rejected.
                    if (wMm >= 150.0 && hMm >= 150.0)
                    {
                        widthMm = wMm;
                        heightMm = hMm;
                        offsetXFt = tbBb.Min.X;
                        offsetYFt = tbBb.Min.Y;
                    }
                }
            }
            catch
            {
                // sablon varsayilanlarda kalir
            }
        }

        /// <summary>Mahal lokasyonu varsa ondan; yoksa sinir kutu merkezi.</summary>
        private static XYZ ComputeRoomInteriorPoint(Room room, BoundingBoxXYZ bb)
        {
            // The location point is raised to 1 ft above the bottom of the bounding box. It is
            // returned if it lies in the room, and also when the in-room test throws.
            if (room.Location is LocationPoint lp && lp.Point != null)
            {
                XYZ pt = new XYZ(lp.Point.X, lp.Point.Y, bb.Min.Z + 1.0d);
                try
                {
                    if (room.IsPointInRoom(pt)) return pt;
                }
                catch
                {
                    return pt;
                }
            }
            // If there is no location, or the point is outside the room, the box centre at the
            // same height is used.
            return new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, bb.Min.Z + 1.0d);
        }

        /// <summary>Görünüm yönünden pusula kodu (+Y yukarı plan).</summary>
        private static string DetectCompassCode(XYZ viewDirection)
        {
            // The dominant horizontal axis decides the code, and a tie goes to Y. (0.6,-0.8) gives
            // "N"; (0.7,0.7) gives "S".
            if (Math.Abs(viewDirection.Y) >= Math.Abs(viewDirection.X))
                return viewDirection.Y <= 0.0d ? "N" : "S";
            return viewDirection.X <= 0.0d ? "E" : "W";
        }

        private static ViewPlan? FindPlanForLevel(IEnumerable<ViewPlan> plans, ElementId levelId)
        {
            // Templates and invalid views are dropped, so no template is ever chosen as a host
            // plan.
            List<ViewPlan> list = plans
                .Where(p => p != null && p.IsValidObject && !p.IsTemplate)
                .ToList();

            if (list.Count == 0) return null;

            List<ViewPlan> hostCandidates = levelId != ElementId.InvalidElementId
                ? list.Where(p => p.GenLevel != null && p.GenLevel!.Id == levelId).ToList()
                : list;

            // If no plan is generated from the level, any remaining plan is used rather than
            // returning null.
            if (hostCandidates.Count == 0) hostCandidates = list;

            // Ordering puts views without a primary view first (true sorts before false in
            // descending order). Next come names without site or life-safety keywords, then names
            // alphabetically.
            return hostCandidates
                .OrderByDescending(p => SafeGetPrimaryViewId(p) == ElementId.InvalidElementId)
                .ThenBy(p => ContainsSpecialPlanKeyword(p.Name))
                .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        private static ElementId SafeGetPrimaryViewId(View view)
        {
            try { return view.GetPrimaryViewId(); }
            catch { return ElementId.InvalidElementId; }
        }

        private static bool ContainsSpecialPlanKeyword(string? name)
        {
            // The name is passed through TurkishText.TrAsciiFold before the case-insensitive
            // substring tests.
            string n = TurkishText.TrAsciiFold(name ?? string.Empty);
            return n.IndexOf("site", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("life safety", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("vaziyet", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static ElementId FindPlanViewFamilyTypeId(Document doc, ViewFamily targetFamily)
        {
            List<ViewFamilyType> all = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .OfType<ViewFamilyType>()
                .Where(t => t.ViewFamily == targetFamily)
                .ToList();

            if (all.Count == 0) return ElementId.InvalidElementId;

            // The highest score wins, and ties keep collector order because ordering in LINQ is
            // stable.
            return all
                .OrderByDescending(t => ScorePlanViewFamilyType(t, targetFamily))
                .Select(t => t.Id)
                .FirstOrDefault()
                ?? ElementId.InvalidElementId;
        }

        private static int ScorePlanViewFamilyType(ViewFamilyType vft, ViewFamily targetFamily)
        {
            int score = 0;
            // Scores add up as 100 for no default template, 50 for a name without special
            // keywords, and 25 for an exact standard name. "Floor Plan" with no default template
            // scores 175.
            if (vft.DefaultTemplateId == ElementId.InvalidElementId) score += 100;

            string name = TurkishText.TrAsciiFold(vft.Name ?? string.Empty).Trim();
            if (!ContainsSpecialPlanKeyword(name)
                && name.IndexOf("working dimension", StringComparison.OrdinalIgnoreCase) < 0)
            {
                score += 50;
            }

            if (targetFamily == ViewFamily.FloorPlan
                && (string.Equals(name, "floor plan", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "kat plani", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "kat plan", StringComparison.OrdinalIgnoreCase)))
            {
                score += 25;
            }

            if (targetFamily == ViewFamily.CeilingPlan
                && (string.Equals(name, "ceiling plan", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "reflected ceiling plan", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "tavan plani", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "tavan plan", StringComparison.OrdinalIgnoreCase)))
            {
                score += 25;
            }

            return score;
        }

        private static List<ElementId> ResolveOrderedElevationTypeIds(Document doc, string? requestedName = null)
        {
            // Raw ids map back to native ElementIds after RoomBookRules ranks the types. Ids that
            // are not positive are left out of both collections.
            Dictionary<long, ElementId> nativeById = new Dictionary<long, ElementId>();
            List<ElevationTypeCandidateDto> candidates = new List<ElevationTypeCandidateDto>();
            foreach (ViewFamilyType vft in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .OfType<ViewFamilyType>())
            {
                if (vft.ViewFamily != ViewFamily.Elevation) continue;

                long rawId = Ids.Value(vft.Id);
                if (rawId <= 0L) continue;
                nativeById[rawId] = vft.Id;
                candidates.Add(new ElevationTypeCandidateDto
                {
                    Id = rawId,
                    Name = (vft.Name ?? string.Empty).Trim(),
                    TagName = ReadElevationTagName(doc, vft)
                });
            }

            List<long> orderedIds = RoomBookRules.OrderElevationTypeIds(candidates, requestedName);
            List<ElementId> orderedNative = new List<ElementId>(orderedIds.Count);
            // Ids returned by the ranking that were not collected here are dropped.
            foreach (long id in orderedIds)
            {
                if (nativeById.TryGetValue(id, out ElementId? native) && native != null)
                    orderedNative.Add(native);
            }
            return orderedNative;
        }

        private static string ReadElevationTagName(Document doc, ViewFamilyType vft)
        {
            try
            {
                // The built-in parameter is tried first, then a parameter looked up by the name
                // "Elevation Tag".
                Parameter? p = vft.get_Parameter(BuiltInParameter.ELEV_ELEVATION_TAG) ?? vft.LookupParameter("Elevation Tag");
                if (p == null) return string.Empty;

                // When the parameter holds an element id, that element's name is used. Otherwise
                // its display or string value is used. Any exception gives an empty name.
                ElementId familyId = p.AsElementId();
                if (familyId != null && familyId != ElementId.InvalidElementId)
                {
                    Element? fam = doc.GetElement(familyId);
                    if (fam != null && !string.IsNullOrWhiteSpace(fam.Name)) return fam.Name!.Trim();
                }
                string? raw = p.AsValueString() ?? p.AsString();
                return string.IsNullOrWhiteSpace(raw) ? string.Empty : raw!.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static ElementId ResolveTitleBlockId(Document doc, string? requestedName)
        {
            List<FamilySymbol> all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .OfType<FamilySymbol>()
                .ToList();

            if (all.Count == 0) return ElementId.InvalidElementId;

            string needle = (requestedName ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(needle))
            {
                // A requested name matches the "Family : Type" display name, the type name or the
                // family name, ignoring case. The first match in collector order wins.
                FamilySymbol? exact = all.FirstOrDefault(fs =>
                    string.Equals(FormatTitleBlockName(fs), needle, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fs.Name, needle, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fs.FamilyName, needle, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact.Id;
            }

            // With no match, the first title block whose display name contains "A1" is used, and
            // otherwise the first one found.
            FamilySymbol? def = all.FirstOrDefault(fs =>
                    FormatTitleBlockName(fs).IndexOf("A1", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? all[0];
            return def.Id;
        }

        private static ElementId? ResolveViewTemplateId(IEnumerable<View> templates, string? requestedName, ViewType expectedType)
        {
            // An empty name returns null rather than InvalidElementId. A match must have the
            // expected view type as well as the same name.
            string needle = (requestedName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(needle)) return null;

            View? match = templates.FirstOrDefault(t =>
                t.ViewType == expectedType &&
                string.Equals(t.Name, needle, StringComparison.OrdinalIgnoreCase));
            return match?.Id;
        }

        private static ElementId ResolveTextNoteTypeId(Document doc)
        {
            // The document's default text type is preferred, then any text type. InvalidElementId
            // is returned when the document has none.
            ElementId def = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            if (def != ElementId.InvalidElementId) return def;

            TextNoteType? any = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .OfType<TextNoteType>()
                .FirstOrDefault();
            return any?.Id ?? ElementId.InvalidElementId;
        }

        private static string BuildUniqueSheetName(string baseName, ISet<string> existingNames)
        {
            // The sanitised name falls back to "MAHAL FOYU" when empty. ISet.Add returns false for
            // a taken name.
            string cleaned = RoomBookRules.SanitizeRevitName(baseName, false);
            if (string.IsNullOrEmpty(cleaned)) cleaned = "MAHAL FOYU";
            if (existingNames.Add(cleaned)) return cleaned;
            // Suffixes start at " (2)", so a taken "MAHAL 101" becomes "MAHAL 101 (2)". The chosen
            // name is added to the set, so later sheets in the same run cannot reuse it.
            int i = 2;
            while (true)
            {
                string trial = cleaned + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
                if (existingNames.Add(trial)) return trial;
                i++;
            }
        }

        private static string FormatTitleBlockName(FamilySymbol fs)
        {
            // Gives "Family : Type", or whichever part is non-empty, or an empty string when both
            // are empty.
            string fam = (fs.FamilyName ?? string.Empty).Trim();
            string typ = (fs.Name ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(fam)) return typ;
            if (string.IsNullOrEmpty(typ)) return fam;
            return fam + " : " + typ;
        }

        private static string ReadParamText(Element el, BuiltInParameter bip, string? fallback)
        {
            try
            {
                Parameter? p = el.get_Parameter(bip);
                if (p != null && p.HasValue)
                {
                    // AsString covers text parameters and AsValueString covers formatted values of
                    // other storage types. A blank result falls through to the trimmed fallback.
                    string? s = p.AsString() ?? p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s)) return s!.Trim();
                }
            }
            catch
            {
                // fallback degerine duser
            }
            return (fallback ?? string.Empty).Trim();
        }

        /// <summary>
        /// Deletes every warning and lets the transaction continue. DeleteAllWarnings removes
        /// warnings only, so error-level failures stay in place for Revit's normal handling.
        /// </summary>
        private sealed class RoomBookFailuresPreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                try { failuresAccessor.DeleteAllWarnings(); }
                catch { }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
