/*
 * Runs a fixed audit of 75 numbered rules against an open Revit document and returns a report
 * whose rows carry PASS, WARN or FAIL. RunEnterprise75 first gathers every element set it needs up
 * front, then evaluates rules 1 to 74 in order, each appending one row through the local AddRow,
 * which also keeps running PASS/WARN/FAIL counters. Rule 75 turns those counters into a 0–100
 * score. Only after all rows exist does the optional argument payload start a transaction that
 * corrects room-name case and plan underlays, and then narrow the returned rows by wave and
 * status. The counts in the report always cover all 75 rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Core;

namespace Veltavex.Revit.Engines;

/// <summary>
/// 15 kategori / 75 kuralın tam otomatik BIM denetim motoru.
/// Tüm denetimler gerçek modelden hesaplanır.
/// </summary>
public static partial class ManageEngines
{
    /// <summary>
    /// Every rule reads only the collections gathered at the top, so the document is queried once
    /// per element class rather than once per rule. Rows are appended in rule order 1..75, and the
    /// score row depends on exactly 74 rows existing before it runs. The model is changed only when
    /// the argument's subAction is remediate_bep, and those changes happen after all rows are
    /// built, so the returned rows describe the model as it was before remediation. The tool card
    /// supplies only the id and title copied into the report.
    /// </summary>
    public static ToolExecutionReport RunEnterprise75(Document doc, StudioToolCard tool, string? argument = null)
    {
        // Capacity 75 matches the number of AddRow calls below; the list is later swapped for a
        // filtered copy rather than trimmed in place.
        var rows = new List<ToolResultRow>(75);
        // Counters captured by AddRow. Once rule 75 has been added they include the score row as
        // well, and they are reported unfiltered.
        var pass = 0; var warn = 0; var fail = 0;

        // Local function that both records a row and tallies its status, so no rule can add a row
        // without it being counted. elementId is the element the row points at; 0 means the row
        // points at no element.
        void AddRow(int index, string category, string title, long elementId, string value, string status, string detail)
        {
            // The D2 format pads the index, so rule 7 becomes ENT-07 and rule 75 ENT-75; the wave
            // filters further down look for the literal code ENT-75.
            rows.Add(new ToolResultRow { code = $"ENT-{index:D2}", category = category, name = title, elementId = elementId, metric = value, status = status, detail = detail });
            // Any status other than exactly "PASS" or "FAIL" (ordinal, case-sensitive) lands in
            // the warning counter.
            if (status == "PASS") pass++;
            else if (status == "FAIL") fail++;
            else warn++;
        }

        // [Pre-computation] Core model collector'ları bir kez toplanır (her kural için tekrar sorgu yapılmaz).
        var projectInfo = doc.ProjectInformation;
        // Id of the Project Information element, used as the target of the project rules and of
        // the score row; 0 when the document has none.
        var infoEid = projectInfo is not null ? GetIdValue(projectInfo.Id) : 0L;
        // Sorted ascending by elevation so that levels[0] is the lowest level and the
        // close-elevation rule only has to compare neighbours.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).WhereElementIsNotElementType().Cast<Level>().OrderBy(l => l.Elevation).ToList();
        // No placement filter is applied here; rooms with zero area are split off later by the
        // area rules, and rooms and areas are read only through built-in parameters.
        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
        var areas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType().ToElements();
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>().ToList();
        // Wall types come from the walls category with WhereElementIsElementType, so this counts
        // every loaded wall type whether or not any wall uses it.
        var wallTypes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsElementType().ToElements();
        var viewsAll = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType().Cast<View>().ToList();
        // All view rules work from partitions of this one collector result: templates are split
        // off first, and the remaining lists filter regularViews by ViewType.
        var viewTemplates = viewsAll.Where(v => v.IsTemplate).ToList();
        // Sheets are excluded because they are collected separately as ViewSheet, and templates
        // are excluded so a template is never judged as a working view.
        var regularViews = viewsAll.Where(v => !v.IsTemplate && v.ViewType != ViewType.DrawingSheet).ToList();
        // Engineering plans count as plans, so they fall under the template, underlay,
        // printability and sheet-placement rules too.
        var planViews = regularViews.Where(v => v.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan).ToList();
        // Sections are grouped with elevations and share the template rule for both.
        var elevationViews = regularViews.Where(v => v.ViewType is ViewType.Elevation or ViewType.Section).ToList();
        var threeDViews = regularViews.Where(v => v.ViewType == ViewType.ThreeD).ToList();
        var scheduleViews = regularViews.Where(v => v.ViewType == ViewType.Schedule).ToList();
        // Drafting and detail views are only counted, for the density rule.
        var detailViews = regularViews.Where(v => v.ViewType is ViewType.DraftingView or ViewType.Detail).ToList();
        var sheetsAll = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).WhereElementIsNotElementType().Cast<ViewSheet>().ToList();
        // Placeholder sheets are kept apart: every sheet rule uses only real sheets, and
        // placeholders are reported on their own in rule 52.
        var sheets = sheetsAll.Where(s => !s.IsPlaceholder).ToList();
        var placeholderSheets = sheetsAll.Where(s => s.IsPlaceholder).ToList();
        // Title block instances, not types; rule 56 compares their count with the sheet count and
        // rule 57 reads their size parameters.
        var titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements();
        // Placed family instances; with the symbol list below they feed the in-place, unused-type
        // and instance-per-type rules.
        var families = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).WhereElementIsElementType().Cast<FamilySymbol>().ToList();
        // Import instances cover both imported and linked CAD; IsLinked splits them for rules 66
        // and 67.
        var cadImports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType().Cast<ImportInstance>().ToList();
        var revitLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType().Cast<RevitLinkInstance>().ToList();
        // Starts empty so that the warning rules still have a list to read.
        IList<FailureMessage> modelWarnings = Array.Empty<FailureMessage>();
        // If GetWarnings throws, the list stays empty and all four warning rules pass instead of
        // the whole audit aborting.
        try { modelWarnings = doc.GetWarnings() ?? Array.Empty<FailureMessage>(); } catch { }

        // ─── 01 BEP & PROJE KÜNYESİ ───
        var projectName = projectInfo is not null ? GetLookupText(projectInfo, "Project Name") : "";
        // A value equal to the label text "Project Name" in any case is treated as unfilled, as is
        // a blank one; the project rules can only reach WARN, never FAIL.
        var projNameOk = !string.IsNullOrWhiteSpace(projectName) && !projectName.Equals("Project Name", StringComparison.OrdinalIgnoreCase);
        AddRow(1, "Dalga 01 • BEP & Proje Künyesi", "Proje Adı (Project Name) Tanımı", infoEid,
            string.IsNullOrWhiteSpace(projectName) ? "(Boş)" : projectName, projNameOk ? "PASS" : "WARN",
            projNameOk ? "ISO 19650 proje adı tanımlı." : "Project Information > Project Name alanını doldurun.");

        var projNumber = projectInfo is not null ? GetLookupText(projectInfo, "Project Number") : "";
        // Besides blank values and the label text itself, the literal "0001" is rejected; any
        // other value passes.
        var projNumOk = !string.IsNullOrWhiteSpace(projNumber) && !projNumber.Equals("Project Number", StringComparison.OrdinalIgnoreCase) && !projNumber.Equals("0001", StringComparison.OrdinalIgnoreCase);
        AddRow(2, "Dalga 01 • BEP & Proje Künyesi", "Proje Numarası (Project Number) Kodu", infoEid,
            string.IsNullOrWhiteSpace(projNumber) ? "(Boş)" : projNumber, projNumOk ? "PASS" : "WARN",
            projNumOk ? "Proje numarası BEP kodlamasına uygun." : "Project Number alanına kurumsal proje kodunu girin.");

        var client = projectInfo is not null ? GetLookupText(projectInfo, "Client Name") : "";
        // Only "Owner" in any case is rejected besides blank values.
        var clientOk = !string.IsNullOrWhiteSpace(client) && !client.Equals("Owner", StringComparison.OrdinalIgnoreCase);
        AddRow(3, "Dalga 01 • BEP & Proje Künyesi", "İşveren / İdare (Client Name) Bilgisi", infoEid,
            string.IsNullOrWhiteSpace(client) ? "(Boş)" : client, clientOk ? "PASS" : "WARN",
            clientOk ? "İşveren / kurum bilgisi kayıtlı." : "Client Name parametresini eksiksiz tanımlayın.");

        var status = projectInfo is not null ? GetLookupText(projectInfo, "Project Status") : "";
        // Any non-blank status passes; the text of the phase is not checked against a list.
        var statusOk = !string.IsNullOrWhiteSpace(status);
        AddRow(4, "Dalga 01 • BEP & Proje Künyesi", "Proje Fazı / Teslim Durumu (Project Status)", infoEid,
            string.IsNullOrWhiteSpace(status) ? "(Boş)" : status, statusOk ? "PASS" : "WARN",
            statusOk ? "Proje fazı (Ön Proje / Kesin / Uygulama) tanımlı." : "Project Status alanında teslim aşamasını belirtin.");

        var address = projectInfo is not null ? GetLookupText(projectInfo, "Project Address") : "";
        var author = projectInfo is not null ? GetLookupText(projectInfo, "Author") : "";
        // Either field alone is enough, so an address with no author passes; the metric shows only
        // Tanımlı or Eksik, not the values.
        var addrOk = !string.IsNullOrWhiteSpace(address) || !string.IsNullOrWhiteSpace(author);
        AddRow(5, "Dalga 01 • BEP & Proje Künyesi", "Proje Adresi ve Müellif Künyesi", infoEid,
            addrOk ? "Tanımlı" : "Eksik", addrOk ? "PASS" : "WARN",
            addrOk ? "Adres veya müellif bilgisi mevcut." : "Project Address ve Author alanlarını doldurun.");

        // ─── 02 KAT & KOT BÜTÜNLÜĞÜ ───
        var firstLevelEid = levels.Count > 0 ? GetIdValue(levels[0].Id) : 0L;
        // A model without levels is a FAIL; firstLevelEid is then 0 and every level rule below
        // points at no element.
        AddRow(6, "Dalga 02 • Kat & Kot Bütünlüğü", "Model Kat (Level) Varlığı", firstLevelEid,
            $"{levels.Count} Kat", levels.Count > 0 ? "PASS" : "FAIL",
            levels.Count > 0 ? "Modelde geçerli kat tanımları mevcut." : "Modelde hiç Level elemanı bulunamadı.");

        // A level name is flagged when blank, when CopySuffixRegex matches it, or when it starts
        // with "Level " in any case, so "Level 1" is flagged while "Levels" is not.
        var badNamed = levels.Where(l => string.IsNullOrWhiteSpace(l.Name) || CopySuffixRegex.IsMatch(l.Name!) || l.Name!.StartsWith("Level ", StringComparison.OrdinalIgnoreCase)).ToList();
        // Points at the first offending level, or at the lowest level when none offends.
        AddRow(7, "Dalga 02 • Kat & Kot Bütünlüğü", "Kat Adlandırma BEP Standart Uyumu", badNamed.Count > 0 ? GetIdValue(badNamed[0].Id) : firstLevelEid,
            $"{levels.Count - badNamed.Count}/{levels.Count} Uygun", badNamed.Count == 0 ? "PASS" : "WARN",
            badNamed.Count == 0 ? "Tüm kat adları kurumsal sözlüğe uygun." : $"{badNamed.Count} katta varsayılan ('Level X') veya kopya adlandırma var.");

        // firstGapId starts at the lowest level and is overwritten on each hit, so after the loop
        // it holds the upper level of the last close pair found.
        var zeroGap = 0; long firstGapId = firstLevelEid;
        // Because levels is sorted, each neighbouring pair is compared once; levels at 0, 0.1 and
        // 3.0 after conversion give one close pair and zeroGap 1.
        for (var i = 1; i < levels.Count; i++)
        {
            // Elevation is in Revit's internal feet; scaled by FeetToMeters it is compared with
            // 0.15, which the row text presents as 15 cm. Math.Abs keeps the test symmetric for
            // equal elevations.
            if (Math.Abs(levels[i].Elevation - levels[i - 1].Elevation) * FeetToMeters < 0.15) { zeroGap++; firstGapId = GetIdValue(levels[i].Id); }
        }
        AddRow(8, "Dalga 02 • Kat & Kot Bütünlüğü", "Çakışan veya Çok Yakın Kat Kotları (<15 cm)", firstGapId, $"{zeroGap} Çakışma",
            zeroGap == 0 ? "PASS" : "WARN",
            zeroGap == 0 ? "Kat kotları arasında çakışma veya mikro fark yok." : "Birbirine 15 cm'den yakın kat kotları döşeme/duvar bağlantısını bozabilir.");

        // Negative means below -0.05 after conversion, so a level only a few millimetres under
        // zero is not treated as a basement.
        var negLevels = levels.Where(l => l.Elevation * FeetToMeters < -0.05).ToList();
        // A negative level passes if its name contains a hyphen, starts with B in any case, or
        // contains BODRUM in any case; "B1", "-1" and "1. BODRUM" pass, "Otopark" does not.
        var badBasementNaming = negLevels.Where(l => !l.Name.Contains("-") && !l.Name.StartsWith("B", StringComparison.OrdinalIgnoreCase) && l.Name.IndexOf("BODRUM", StringComparison.OrdinalIgnoreCase) < 0).ToList();
        AddRow(9, "Dalga 02 • Kat & Kot Bütünlüğü", "Bodrum / Negatif Kot İsim Tutarlılığı",
            badBasementNaming.Count > 0 ? GetIdValue(badBasementNaming[0].Id) : firstLevelEid, $"{negLevels.Count} Negatif Kot",
            badBasementNaming.Count == 0 ? "PASS" : "WARN",
            badBasementNaming.Count == 0 ? "Negatif kotlu katlar bodrum önekiyle tutarlı." : $"{badBasementNaming.Count} negatif kotlu katın adında Bodrum/B öneki eksik.");

        // Only walls and rooms mark a level as used, so a level holding just floors or family
        // instances still counts as empty.
        var levelIdsWithElements = new HashSet<long>();
        // Ids of 0 or below, as from an invalid LevelId, are skipped so they never match a real
        // level.
        foreach (var w in walls) { var lv = GetIdValue(w.LevelId); if (lv > 0) levelIdsWithElements.Add(lv); }
        foreach (var r in rooms) { var lv = GetIdValue(r.LevelId); if (lv > 0) levelIdsWithElements.Add(lv); }
        var emptyLevels = levels.Where(l => !levelIdsWithElements.Contains(GetIdValue(l.Id))).ToList();
        // Up to two empty levels still PASS; the third gives WARN.
        AddRow(10, "Dalga 02 • Kat & Kot Bütünlüğü", "Eleman Barındırmayan Boş Kat Kontrolü", emptyLevels.Count > 0 ? GetIdValue(emptyLevels[0].Id) : firstLevelEid,
            $"{emptyLevels.Count} Boş Kat", emptyLevels.Count <= 2 ? "PASS" : "WARN",
            emptyLevels.Count <= 2 ? "Katlar aktif model elemanlarıyla ilişkili." : $"{emptyLevels.Count} katta hiçbir duvar veya mahal referansı bulunmuyor.");

        // ─── 03 MAHAL GEOMETRİ & ALAN ───
        var firstRoomEid = rooms.Count > 0 ? GetIdValue(rooms[0].Id) : 0L;
        // Missing rooms only warn, unlike missing levels; firstRoomEid is 0 when there are none
        // and is the fallback target for all room rules.
        AddRow(11, "Dalga 03 • Mahal Geometri & Alan", "Mahal (Room) Veri Seti Varlığı", firstRoomEid,
            $"{rooms.Count} Mahal", rooms.Count > 0 ? "PASS" : "WARN",
            rooms.Count > 0 ? "Modelde mahal (Room) elemanları tanımlanmış." : "Modelde hiç Room elemanı bulunmuyor.");

        // ROOM_AREA at or below 0.001 in internal square feet marks a room as unplaced or
        // unenclosed, which is a FAIL; the threshold sits just above zero so tiny non-zero areas
        // are caught as well.
        var unplacedRooms = rooms.Where(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) <= 0.001).ToList();
        AddRow(12, "Dalga 03 • Mahal Geometri & Alan", "Yerleşmemiş / Alanı Sıfır Mahaller", unplacedRooms.Count > 0 ? GetIdValue(unplacedRooms[0].Id) : firstRoomEid,
            $"{unplacedRooms.Count} Sorunlu", unplacedRooms.Count == 0 ? "PASS" : "FAIL",
            unplacedRooms.Count == 0 ? "Sıfır alanlı veya yerleşmemiş mahal yok." : $"{unplacedRooms.Count} mahalin alanı 0 m² (Not Placed / Redundant).");

        // placedRooms is the exact complement of unplacedRooms; the size, volume and net-area
        // rules use only it, so an unplaced room is never reported twice.
        var placedRooms = rooms.Where(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) > 0.001).ToList();
        // After SqFtToSqM conversion a placed room under 1.2 is flagged, so a 1.0 m² room warns
        // and a 1.5 m² room does not.
        var tinyRooms = placedRooms.Where(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM < 1.2).ToList();
        AddRow(13, "Dalga 03 • Mahal Geometri & Alan", "Mikro / Şaft İçi İstenmeyen Mahaller (<1.20 m²)",
            tinyRooms.Count > 0 ? GetIdValue(tinyRooms[0].Id) : firstRoomEid, $"{tinyRooms.Count} Mikro Mahal",
            tinyRooms.Count == 0 ? "PASS" : "WARN",
            tinyRooms.Count == 0 ? "1.20 m² altında şüpheli mikro mahal yok." : $"{tinyRooms.Count} mahal 1.20 m²'den küçük; şaft veya duvar boşluğu olabilir.");

        // Uses the same converted area; a single room of 3000 m² is enough for WARN.
        var hugeRooms = placedRooms.Where(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM > 2500).ToList();
        AddRow(14, "Dalga 03 • Mahal Geometri & Alan", "Aşırı Büyük / Sınırı Kaçmış Mahaller (>2500 m²)",
            hugeRooms.Count > 0 ? GetIdValue(hugeRooms[0].Id) : firstRoomEid, $"{hugeRooms.Count} Mahal",
            hugeRooms.Count == 0 ? "PASS" : "WARN",
            hugeRooms.Count == 0 ? "Mahal büyüklükleri normal mimari sınırlar içinde." : $"{hugeRooms.Count} mahal 2500 m² üzerinde; oda ayırıcı (Room Separator) eksik olabilir.");

        // Only placed rooms are tested, so an unplaced room with zero volume is reported by rule
        // 12 and not again here.
        var noVol = placedRooms.Where(r => GetParamDouble(r, BuiltInParameter.ROOM_VOLUME) <= 0.001).ToList();
        AddRow(15, "Dalga 03 • Mahal Geometri & Alan", "Mahal Hacim Hesabı (Area and Volume Computations)", noVol.Count > 0 ? GetIdValue(noVol[0].Id) : firstRoomEid,
            $"{placedRooms.Count - noVol.Count}/{placedRooms.Count} Hacimli", noVol.Count == 0 ? "PASS" : "WARN",
            noVol.Count == 0 ? "Tüm geçerli mahallerde 3B hacim (ROOM_VOLUME) hesaplanıyor." : $"{noVol.Count} mahalde hacim 0 m³; Volume Computations ayarını açın.");

        // Unlike the finish rules, the name and number rules cover every room, placed or not, and
        // a blank value is a FAIL.
        var missingNames = rooms.Where(r => string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_NAME))).ToList();
        AddRow(16, "Dalga 04 • Mahal Kimlik & Numara", "Mahal Adı (ROOM_NAME) Doluluk Kontrolü", missingNames.Count > 0 ? GetIdValue(missingNames[0].Id) : firstRoomEid,
            $"{missingNames.Count} Eksik", missingNames.Count == 0 ? "PASS" : "FAIL",
            missingNames.Count == 0 ? "Tüm mahallerin adı tanımlı." : $"{missingNames.Count} mahalde ROOM_NAME parametresi boş.");

        // Same test as the name rule, on ROOM_NUMBER.
        var missingNums = rooms.Where(r => string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_NUMBER))).ToList();
        AddRow(17, "Dalga 04 • Mahal Kimlik & Numara", "Mahal Numarası (ROOM_NUMBER) Doluluk Kontrolü", missingNums.Count > 0 ? GetIdValue(missingNums[0].Id) : firstRoomEid,
            $"{missingNums.Count} Eksik", missingNums.Count == 0 ? "PASS" : "FAIL",
            missingNums.Count == 0 ? "Tüm mahallerin numarası tanımlı." : $"{missingNums.Count} mahalde ROOM_NUMBER parametresi boş.");

        // Pairs each room with its number, drops blanks, then groups case-insensitively, so "a101"
        // and "A101" collide. Numbers 101, 101, 102, 102, 102 give two groups holding five rooms.
        var dupNumGroups = rooms.Select(r => (r, GetParamText(r, BuiltInParameter.ROOM_NUMBER))).Where(x => !string.IsNullOrWhiteSpace(x.Item2)).GroupBy(x => x.Item2, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
        // The metric shows rooms inside duplicate groups (5 in the example) while the detail text
        // shows distinct duplicated numbers (2); the row points at the first room of the first
        // group.
        var totalDupRooms = dupNumGroups.Sum(g => g.Count());
        AddRow(18, "Dalga 04 • Mahal Kimlik & Numara", "Mükerrer Mahal Numarası Tekillik Denetimi",
            dupNumGroups.Count > 0 ? GetIdValue(dupNumGroups[0].First().r.Id) : firstRoomEid, $"{totalDupRooms} Mükerrer",
            dupNumGroups.Count == 0 ? "PASS" : "WARN",
            dupNumGroups.Count == 0 ? "Tüm mahal numaraları benzersiz." : $"{dupNumGroups.Count} farklı mahal numarası birden fazla odaya verilmiş.");

        // A name passes only if it is ordinally identical to its own upper-case form under
        // TrCulture, so names without letters such as "101" pass. This same list is what the
        // remediate_bep branch corrects, so the rooms changed are exactly the ones reported here.
        var badCase = rooms.Where(r => { var n = GetParamText(r, BuiltInParameter.ROOM_NAME); return !string.IsNullOrWhiteSpace(n) && !string.Equals(n, n.ToUpper(TrCulture), StringComparison.Ordinal); }).ToList();
        AddRow(19, "Dalga 04 • Mahal Kimlik & Numara", "Mahal İsimleri Türkçe Büyük Harf (İ/I) Standardı",
            badCase.Count > 0 ? GetIdValue(badCase[0].Id) : firstRoomEid, $"{rooms.Count - badCase.Count}/{rooms.Count} Büyük Harf",
            badCase.Count == 0 ? "PASS" : "WARN",
            badCase.Count == 0 ? "Mahal adları Türkçe büyük harf standardında." : $"{badCase.Count} mahal adında küçük harf kullanımı tespit edildi.");

        // Only an exact, case-insensitive match to "Room" or "Oda" counts; "Room 1" or "Oda-2" are
        // not flagged.
        var genericRoomName = rooms.Where(r => { var n = GetParamText(r, BuiltInParameter.ROOM_NAME); return n.Equals("Room", StringComparison.OrdinalIgnoreCase) || n.Equals("Oda", StringComparison.OrdinalIgnoreCase); }).ToList();
        AddRow(20, "Dalga 04 • Mahal Kimlik & Numara", "Jenerik 'Room / Oda' İsimli Mahal Kontrolü", genericRoomName.Count > 0 ? GetIdValue(genericRoomName[0].Id) : firstRoomEid,
            $"{genericRoomName.Count} Jenerik", genericRoomName.Count == 0 ? "PASS" : "WARN",
            genericRoomName.Count == 0 ? "Jenerik 'Room' adıyla bırakılmış mahal yok." : $"{genericRoomName.Count} mahal varsayılan 'Room/Oda' ismiyle bırakılmış.");

        // Repeats the placedRooms filter; the finish rules use it so unplaced rooms never count as
        // missing finishes.
        var placedOnly = rooms.Where(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) > 0.001).ToList();
        // The metric reads filled/total over placed rooms, for example 8/10 Dolu when two rooms
        // lack a floor finish.
        var missingFloorF = placedOnly.Where(r => string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_FLOOR))).ToList();
        AddRow(21, "Dalga 05 • İnce Yapı & Kaplama", "Mahal Döşeme Kaplaması (ROOM_FINISH_FLOOR)", missingFloorF.Count > 0 ? GetIdValue(missingFloorF[0].Id) : firstRoomEid,
            $"{placedOnly.Count - missingFloorF.Count}/{placedOnly.Count} Dolu", missingFloorF.Count == 0 ? "PASS" : "WARN",
            missingFloorF.Count == 0 ? "Tüm mahallerde döşeme kaplaması tanımlı." : $"{missingFloorF.Count} mahalde döşeme kaplama bilgisi eksik.");

        // Same pattern as the floor finish rule, on ROOM_FINISH_WALL.
        var missingWallF = placedOnly.Where(r => string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_WALL))).ToList();
        AddRow(22, "Dalga 05 • İnce Yapı & Kaplama", "Mahal Duvar Kaplaması (ROOM_FINISH_WALL)", missingWallF.Count > 0 ? GetIdValue(missingWallF[0].Id) : firstRoomEid,
            $"{placedOnly.Count - missingWallF.Count}/{placedOnly.Count} Dolu", missingWallF.Count == 0 ? "PASS" : "WARN",
            missingWallF.Count == 0 ? "Tüm mahallerde duvar kaplaması tanımlı." : $"{missingWallF.Count} mahalde duvar kaplama bilgisi eksik.");

        // Same pattern again, on ROOM_FINISH_CEILING.
        var missingCeilF = placedOnly.Where(r => string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_CEILING))).ToList();
        AddRow(23, "Dalga 05 • İnce Yapı & Kaplama", "Mahal Tavan Kaplaması (ROOM_FINISH_CEILING)", missingCeilF.Count > 0 ? GetIdValue(missingCeilF[0].Id) : firstRoomEid,
            $"{placedOnly.Count - missingCeilF.Count}/{placedOnly.Count} Dolu", missingCeilF.Count == 0 ? "PASS" : "WARN",
            missingCeilF.Count == 0 ? "Tüm mahallerde tavan kaplaması tanımlı." : $"{missingCeilF.Count} mahalde tavan kaplama bilgisi eksik.");

        // Wet rooms are picked by substring on the TrCulture upper-cased name, so "Personel WC"
        // and "banyo 2" both match; the search strings are upper case because the name is
        // upper-cased first.
        var wetRooms = placedOnly.Where(r => { var n = GetParamText(r, BuiltInParameter.ROOM_NAME).ToUpper(TrCulture); return n.Contains("WC") || n.Contains("BANYO") || n.Contains("DUŞ") || n.Contains("ISLAK") || n.Contains("TUVALET"); }).ToList();
        // A wet room needs both a floor and a wall finish; a missing ceiling finish is not counted
        // here.
        var wetMissing = wetRooms.Where(r => string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_FLOOR)) || string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_WALL))).ToList();
        AddRow(24, "Dalga 05 • İnce Yapı & Kaplama", "Islak Hacim Su Yalıtım / Seramik Kaplama Tanımı", wetMissing.Count > 0 ? GetIdValue(wetMissing[0].Id) : firstRoomEid,
            $"{wetMissing.Count} Eksik Islak Hacim", wetMissing.Count == 0 ? "PASS" : "WARN",
            wetMissing.Count == 0 ? "Islak hacimlerin zemin ve duvar kaplamaları eksiksiz." : $"{wetMissing.Count} ıslak hacimde (WC/Banyo) kaplama kodu eksik.");

        // A room counts as complete only when all three finish parameters are non-blank.
        var finishComplete = placedOnly.Count(r => !string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_FLOOR)) && !string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_WALL)) && !string.IsNullOrWhiteSpace(GetParamText(r, BuiltInParameter.ROOM_FINISH_CEILING)));
        // With no placed rooms the ratio is 1.0, so the rule passes on an empty model instead of
        // dividing by zero.
        var finishPct = placedOnly.Count == 0 ? 1.0 : (double)finishComplete / placedOnly.Count;
        // Three bands: at least 0.8 PASS, at least 0.4 WARN, below that FAIL. 7 of 10 complete
        // gives 0.7, WARN, and the metric prints %70 (7/10).
        AddRow(25, "Dalga 05 • İnce Yapı & Kaplama", "Tam Kaplama Matrisi Tamamlanma Oranı (3/3 Kaplama)", firstRoomEid,
            $"%{finishPct * 100:F0} ({finishComplete}/{placedOnly.Count})", finishPct >= 0.8 ? "PASS" : (finishPct >= 0.4 ? "WARN" : "FAIL"),
            finishPct >= 0.8 ? "Mahal ince yapı listesi yüksek oranda tamamlanmış." : "Mahal listesi metrajı için eksik kaplama parametrelerini tamamlayın.");

        // ─── 06 AREA & EMSAL BÜTÜNLÜĞÜ ───
        var firstAreaEid = areas.Count > 0 ? GetIdValue(areas[0].Id) : firstRoomEid;
        // With no areas the area rules fall back to the first room, or to 0 when there are no
        // rooms either; missing areas only warn.
        AddRow(26, "Dalga 06 • Area & Emsal Bütünlüğü", "Brüt / Emsal Alan (OST_Areas) Şeması Varlığı", firstAreaEid,
            $"{areas.Count} Area Elemanı", areas.Count > 0 ? "PASS" : "WARN",
            areas.Count > 0 ? "Modelde Area Plan / alan hesap elemanları mevcut." : "Emsal ve brüt alan kontrolü için Area elemanları tanımlanabilir.");

        // Areas use the same ROOM_AREA parameter and 0.001 threshold as rooms; any zero-area
        // element makes this a FAIL.
        var zeroArea = areas.Where(a => GetParamDouble(a, BuiltInParameter.ROOM_AREA) <= 0.001).ToList();
        AddRow(27, "Dalga 06 • Area & Emsal Bütünlüğü", "Sıfır Alanlı / Kapanmamış Area Elemanları",
            zeroArea.Count > 0 ? GetIdValue(zeroArea[0].Id) : firstAreaEid, $"{zeroArea.Count} Sorunlu Area",
            zeroArea.Count == 0 ? "PASS" : "FAIL",
            zeroArea.Count == 0 ? "Tüm Area elemanları kapalı sınır içinde." : $"{zeroArea.Count} Area elemanının alanı 0.00 m².");

        // The net sum covers placed rooms only.
        var netAreaSum = placedRooms.Sum(r => GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM);
        // Each area is clamped at zero before summing, so a negative value cannot lower the gross
        // total.
        var grossAreaSum = areas.Sum(a => Math.Max(0, GetParamDouble(a, BuiltInParameter.ROOM_AREA) * SqFtToSqM));
        // With no areas the check passes outright. Otherwise gross must reach 85% of net: net 1000
        // m² needs at least 850 m² of areas, so 800 m² gives WARN.
        var ratioOk = areas.Count == 0 || grossAreaSum >= netAreaSum * 0.85;
        AddRow(28, "Dalga 06 • Area & Emsal Bütünlüğü", "Net Mahal Alanı / Brüt Area Oranı Tutarlılığı", firstAreaEid,
            $"Net: {netAreaSum:F1} m² | Area: {grossAreaSum:F1} m²", ratioOk ? "PASS" : "WARN",
            ratioOk ? "Net ve brüt alan toplamları rasyonel aralıkta." : "Toplam Area alanı, toplam net mahal alanından beklenmedik biçimde düşük.");

        // An area counts as unnamed only when both its ROOM_NAME parameter and its element Name
        // are blank.
        var unnamedArea = areas.Where(a => string.IsNullOrWhiteSpace(GetParamText(a, BuiltInParameter.ROOM_NAME)) && string.IsNullOrWhiteSpace(a.Name)).ToList();
        AddRow(29, "Dalga 06 • Area & Emsal Bütünlüğü", "Area İsimlendirme Tamlığı", unnamedArea.Count > 0 ? GetIdValue(unnamedArea[0].Id) : firstAreaEid,
            $"{areas.Count - unnamedArea.Count}/{areas.Count} İsimli", unnamedArea.Count == 0 ? "PASS" : "WARN",
            unnamedArea.Count == 0 ? "Tüm Area elemanları adlandırılmış." : $"{unnamedArea.Count} Area elemanının adı boş.");

        // Mirrors the room-number grouping but keeps only the groups, so the metric counts
        // duplicated numbers, and the row always points at the first area rather than at an
        // offender.
        var areaNums = areas.Select(a => GetParamText(a, BuiltInParameter.ROOM_NUMBER)).Where(n => !string.IsNullOrWhiteSpace(n)).GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
        AddRow(30, "Dalga 06 • Area & Emsal Bütünlüğü", "Area Numarası Tekillik Kontrolü", firstAreaEid, $"{areaNums.Count} Mükerrer Grup",
            areaNums.Count == 0 ? "PASS" : "WARN",
            areaNums.Count == 0 ? "Area numaralarında mükerrerlik yok." : $"{areaNums.Count} Area numarası birden fazla kez kullanılmış.");

        // ─── 07 DUVAR GEOMETRİ & TOLERANS ───
        var firstWallEid = walls.Count > 0 ? GetIdValue(walls[0].Id) : 0L;
        // Every Wall instance is in this list; firstWallEid is 0 when there are none and is the
        // fallback target for wall rules.
        AddRow(31, "Dalga 07 • Duvar Geometri & Tolerans", "Duvar (Wall) Eleman Varlığı", firstWallEid,
            $"{walls.Count} Duvar", walls.Count > 0 ? "PASS" : "WARN",
            walls.Count > 0 ? "Modelde mimari/yapısal duvar elemanları mevcut." : "Modelde hiç Wall elemanı bulunamadı.");

        // Length from CURVE_ELEM_LENGTH scaled by FeetToMeters; values at or below 0.0001 are
        // skipped so walls without a readable length are not flagged, leaving 0.0001 < length <
        // 0.15.
        var shortWalls = walls.Where(w => { var l = GetParamDouble(w, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToMeters; return l > 0.0001 && l < 0.15; }).ToList();
        AddRow(32, "Dalga 07 • Duvar Geometri & Tolerans", "Mikro / Kıymık Duvar Parçaları (<15 cm Uzunluk)",
            shortWalls.Count > 0 ? GetIdValue(shortWalls[0].Id) : firstWallEid, $"{shortWalls.Count} Kısa Duvar",
            shortWalls.Count == 0 ? "PASS" : "WARN",
            shortWalls.Count == 0 ? "15 cm'den kısa istenmeyen duvar parçası yok." : $"{shortWalls.Count} duvar 15 cm'den kısa; modelleme hatası veya kopuk birleşim olabilir.");

        // Converted HOST_AREA_COMPUTED at or below 0.01 is a FAIL; there is no lower guard here,
        // so a zero reading is always counted.
        var zeroWallArea = walls.Where(w => GetParamDouble(w, BuiltInParameter.HOST_AREA_COMPUTED) * SqFtToSqM <= 0.01).ToList();
        AddRow(33, "Dalga 07 • Duvar Geometri & Tolerans", "Sıfır Yüzey Alanlı / Geometri Hatası Olan Duvarlar",
            zeroWallArea.Count > 0 ? GetIdValue(zeroWallArea[0].Id) : firstWallEid, $"{zeroWallArea.Count} Sorunlu Duvar",
            zeroWallArea.Count == 0 ? "PASS" : "FAIL",
            zeroWallArea.Count == 0 ? "Tüm duvarların hesaplanan yüzey alanı (HOST_AREA_COMPUTED) geçerli." : $"{zeroWallArea.Count} duvarın net alanı sıfır veya negatif; boşluk/kesim çakışmasını inceleyin.");

        // Wall.Width is in feet and is scaled by FeetToMm; widths under 40 are counted, but up to
        // five such walls still PASS and the sixth gives WARN.
        var thinWalls = walls.Where(w => w.Width > 0 && w.Width * FeetToMm < 40).ToList();
        AddRow(34, "Dalga 07 • Duvar Geometri & Tolerans", "Aşırı İnce Duvar Kalınlığı Kontrolü (<40 mm)",
            thinWalls.Count > 0 ? GetIdValue(thinWalls[0].Id) : firstWallEid, $"{thinWalls.Count} İnce Duvar",
            thinWalls.Count <= 5 ? "PASS" : "WARN",
            thinWalls.Count <= 5 ? "Duvar kalınlıkları standart aralıkta." : $"{thinWalls.Count} duvar 40 mm'den ince; bitiş duvarı değilse tip katmanlarını kontrol edin.");

        // No width > 0 guard is needed because only values above 800 are counted.
        var thickWalls = walls.Where(w => w.Width * FeetToMm > 800).ToList();
        AddRow(35, "Dalga 07 • Duvar Geometri & Tolerans", "Aşırı Kalın Duvar Kalınlığı Kontrolü (>800 mm)",
            thickWalls.Count > 0 ? GetIdValue(thickWalls[0].Id) : firstWallEid, $"{thickWalls.Count} Kalın Duvar",
            thickWalls.Count == 0 ? "PASS" : "WARN",
            thickWalls.Count == 0 ? "80 cm üzeri olağandışı duvar kalınlığı yok." : $"{thickWalls.Count} duvar 800 mm'den kalın; birim veya katman kalınlığı hatası olabilir.");

        // ─── 08 DUVAR TİP & STANDARTLAR ───
        var firstWtEid = wallTypes.Count > 0 ? GetIdValue(wallTypes[0].Id) : firstWallEid;
        // Substring match in any case, so "Generic - 200mm" and "Default Wall" are both flagged;
        // loaded types are judged whether used or not.
        var genericT = wallTypes.Where(wt => wt.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0 || wt.Name.IndexOf("Default", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        AddRow(36, "Dalga 08 • Duvar Tip & Standartlar", "Jenerik ('Generic') Duvar Tipi Kullanımı", genericT.Count > 0 ? GetIdValue(genericT[0].Id) : firstWtEid,
            $"{genericT.Count} Generic Tip", genericT.Count == 0 ? "PASS" : "WARN",
            genericT.Count == 0 ? "Modelde 'Generic' isimli şablon duvar tipi yok." : $"{genericT.Count} duvar tipi hala 'Generic' adıyla kullanılıyor.");

        // CopySuffixRegex is the same pattern used for levels, views, sheets and family types; a
        // null name is tested as an empty string.
        var copyT = wallTypes.Where(wt => CopySuffixRegex.IsMatch(wt.Name ?? "")).ToList();
        AddRow(37, "Dalga 08 • Duvar Tip & Standartlar", "Kopya ('Copy 1 / Kopya') İsimli Duvar Tipleri", copyT.Count > 0 ? GetIdValue(copyT[0].Id) : firstWtEid,
            $"{copyT.Count} Kopya Tip", copyT.Count == 0 ? "PASS" : "WARN",
            copyT.Count == 0 ? "Kopya ekli duvar tipi bulunmuyor." : $"{copyT.Count} duvar tipinde 'Copy/Kopya' eki var; Naming Controller ile temizleyin.");

        // An invalid LevelId yields an id of 0 or below and the wall is reported.
        var noLevelWalls = walls.Where(w => GetIdValue(w.LevelId) <= 0).ToList();
        AddRow(38, "Dalga 08 • Duvar Tip & Standartlar", "Referans Katı (LevelId) Atanmamış Duvarlar", noLevelWalls.Count > 0 ? GetIdValue(noLevelWalls[0].Id) : firstWallEid,
            $"{noLevelWalls.Count} Katsız Duvar", noLevelWalls.Count == 0 ? "PASS" : "WARN",
            noLevelWalls.Count == 0 ? "Tüm duvarlar geçerli bir kata (Level) bağlı." : $"{noLevelWalls.Count} duvarın Base Constraint / LevelId bağlantısı tanımsız.");

        // Totals are summed over every wall, converted to m² and m respectively.
        var totNetWallAreaSqm = walls.Sum(w => GetParamDouble(w, BuiltInParameter.HOST_AREA_COMPUTED) * SqFtToSqM);
        var totWallLengthM = walls.Sum(w => GetParamDouble(w, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToMeters);
        // Average height is total area divided by total length: 300 m² over 100 m gives 3.00 m.
        // When total length is 0.01 m or less it defaults to 3.0, which lies inside the passing
        // band.
        var avgHeight = totWallLengthM > 0.01 ? (totNetWallAreaSqm / totWallLengthM) : 3.0;
        // Passes for 1.5 to 8.0 inclusive, or when there are no walls at all.
        var heightOk = walls.Count == 0 || (avgHeight >= 1.5 && avgHeight <= 8.0);
        AddRow(39, "Dalga 08 • Duvar Tip & Standartlar", "Ortalama Duvar net Yüksekliği (Alan/Uzunluk Rasyosu)", firstWallEid,
            $"{avgHeight:F2} m Ortalama", heightOk ? "PASS" : "WARN",
            heightOk ? "Toplam duvar alanı / uzunluk rasyosu mimari kat yüksekliğiyle uyumlu." : "Ortalama duvar yüksekliği olağandışı; Top Constraint / Unconnected Height değerlerini denetleyin.");

        // The allowed number of wall types is the larger of 25 and half the wall count plus 10,
        // with integer division: 100 walls allow 60 types, 20 walls allow 25.
        var typeVariety = wallTypes.Count <= Math.Max(25, walls.Count / 2 + 10);
        AddRow(40, "Dalga 08 • Duvar Tip & Standartlar", "Duvar Tip Çeşitliliği / Enflasyonu Kontrolü", firstWtEid,
            $"{wallTypes.Count} Tip / {walls.Count} Duvar", typeVariety ? "PASS" : "WARN",
            typeVariety ? "Duvar tipi sayısı proje ölçeğiyle orantılı." : "Çok fazla duvar tipi tanımlanmış; mükerrer tipleri birleştirin (Purge Unused).");

        // ─── 09 GÖRÜNÜM & ŞABLON ───
        var firstViewEid = regularViews.Count > 0 ? GetIdValue(regularViews[0].Id) : 0L;
        // A ViewTemplateId of 0 or below means no template is assigned; the metric shows
        // templated/total plans.
        var planNoTpl = planViews.Where(v => GetIdValue(v.ViewTemplateId) <= 0).ToList();
        AddRow(41, "Dalga 09 • Görünüm & Şablon", "Kat ve Tavan Planlarında View Template Zorunluluğu", planNoTpl.Count > 0 ? GetIdValue(planNoTpl[0].Id) : firstViewEid,
            $"{planViews.Count - planNoTpl.Count}/{planViews.Count} Şablonlu", planNoTpl.Count == 0 ? "PASS" : "WARN",
            planNoTpl.Count == 0 ? "Tüm plan görünümlerinde View Template aktif." : $"{planNoTpl.Count} plan görünümünde View Template atanmamış.");

        // Same test for elevations and sections together.
        var elevCutNoTpl = elevationViews.Where(v => GetIdValue(v.ViewTemplateId) <= 0).ToList();
        AddRow(42, "Dalga 09 • Görünüm & Şablon", "Kesit ve Cephelerde View Template Zorunluluğu", elevCutNoTpl.Count > 0 ? GetIdValue(elevCutNoTpl[0].Id) : firstViewEid,
            $"{elevationViews.Count - elevCutNoTpl.Count}/{elevationViews.Count} Şablonlu", elevCutNoTpl.Count == 0 ? "PASS" : "WARN",
            elevCutNoTpl.Count == 0 ? "Tüm kesit ve cephelerde View Template aktif." : $"{elevCutNoTpl.Count} kesit/cephe görünümünde View Template atanmamış.");

        // A plan has an underlay when VIEW_UNDERLAY_BOTTOM_ID holds a positive element id; a view
        // without the parameter, or one that throws, counts as having none. The remediation branch
        // clears exactly this parameter.
        var underlayOn = planViews.Where(v => { try { var p = v.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID); return p is not null && GetIdValue(p.AsElementId()) > 0; } catch { return false; } }).ToList();
        AddRow(43, "Dalga 09 • Görünüm & Şablon", "Kat Planlarında Açık Unutulmuş Underlay (Altlık) Kontrolü", underlayOn.Count > 0 ? GetIdValue(underlayOn[0].Id) : firstViewEid,
            $"{underlayOn.Count} Açık Underlay", underlayOn.Count == 0 ? "PASS" : "WARN",
            underlayOn.Count == 0 ? "Hiçbir plan görünümünde açık Underlay yok." : $"{underlayOn.Count} planda Underlay açık; baskıda çift çizgi oluşmaması için kapatın.");

        // Covers every working view type, not only plans.
        var copyViews = regularViews.Where(v => CopySuffixRegex.IsMatch(v.Name ?? "")).ToList();
        AddRow(44, "Dalga 09 • Görünüm & Şablon", "Kopya ('Copy 1 / Kopya') İsimli Görünümler", copyViews.Count > 0 ? GetIdValue(copyViews[0].Id) : firstViewEid,
            $"{copyViews.Count} Kopya Görünüm", copyViews.Count == 0 ? "PASS" : "WARN",
            copyViews.Count == 0 ? "Tüm görünüm adları özgün ve temiz." : $"{copyViews.Count} görünümde 'Copy 1 / Kopya' eki bulunuyor.");

        // Passes on at least one template; the count is not compared with the number of views.
        AddRow(45, "Dalga 09 • Görünüm & Şablon", "Kurumsal View Template Kütüphanesi Varlığı", viewTemplates.Count > 0 ? GetIdValue(viewTemplates[0].Id) : firstViewEid,
            $"{viewTemplates.Count} Şablon", viewTemplates.Count > 0 ? "PASS" : "WARN",
            viewTemplates.Count > 0 ? $"Modelde {viewTemplates.Count} adet View Template tanımlı." : "Modelde hiç View Template bulunmuyor.");

        // ─── 10 GÖRÜNÜM ORGANİZASYONU ───
        var notPrintable = planViews.Where(v => !v.CanBePrinted).ToList();
        // Only plan views are tested for CanBePrinted.
        AddRow(46, "Dalga 10 • Görünüm Organizasyonu", "Plan Görünümleri Basılabilirlik (CanBePrinted) Durumu", notPrintable.Count > 0 ? GetIdValue(notPrintable[0].Id) : firstViewEid,
            $"{planViews.Count - notPrintable.Count}/{planViews.Count} Basılabilir", notPrintable.Count == 0 ? "PASS" : "WARN",
            notPrintable.Count == 0 ? "Tüm plan görünümleri basılabilir durumda." : $"{notPrintable.Count} plan görünümü basılamaz durumda.");

        // dflt3d only chooses which view the row points at; the status depends solely on the total
        // number of 3D views, with up to 25 passing.
        var dflt3d = threeDViews.Where(v => v.Name.Contains("{3D}")).ToList();
        AddRow(47, "Dalga 10 • Görünüm Organizasyonu", "3B Görünüm Sayısı ve '{3D}' Varsayılan İsim Kontrolü", dflt3d.Count > 0 ? GetIdValue(dflt3d[0].Id) : firstViewEid,
            $"{threeDViews.Count} 3B Görünüm", threeDViews.Count <= 25 ? "PASS" : "WARN",
            threeDViews.Count <= 25 ? "3B görünüm sayısı kontrollü." : "Aşırı sayıda kullanıcı 3B görünümü mevcut; gereksiz 3B görünümleri silin.");

        // Passes as soon as one schedule exists.
        AddRow(48, "Dalga 10 • Görünüm Organizasyonu", "Metraj ve Mahal Listesi (Schedule) Varlığı", scheduleViews.Count > 0 ? GetIdValue(scheduleViews[0].Id) : firstViewEid,
            $"{scheduleViews.Count} Cetvel", scheduleViews.Count > 0 ? "PASS" : "WARN",
            scheduleViews.Count > 0 ? "Modelde metraj/mahal cetvelleri (Schedule) oluşturulmuş." : "Modelde hiç Schedule görünümü bulunmuyor.");

        // Up to 80 drafting and detail views pass.
        AddRow(49, "Dalga 10 • Görünüm Organizasyonu", "Detay ve Çizim Görünümleri (Drafting/Detail) Yoğunluğu", detailViews.Count > 0 ? GetIdValue(detailViews[0].Id) : firstViewEid,
            $"{detailViews.Count} Detay Görünümü", detailViews.Count <= 80 ? "PASS" : "WARN",
            detailViews.Count <= 80 ? "Detay görünümü yoğunluğu normal." : "Yüksek sayıda 2B Drafting/Detail görünümü var; kullanılmayanları temizleyin.");

        // Apply pre-computed viewport hash placed set to avoid O(N^2) NxM calls!
        var placedIds = new HashSet<long>();
        // Only real sheets are visited; a sheet whose GetAllPlacedViews throws is skipped, so its
        // views count as unplaced.
        foreach (var sh in sheets)
        {
            try
            {
                var ids = sh.GetAllPlacedViews();
                // A null result is skipped rather than ending the loop.
                if (ids is null) continue;
                foreach (var eid in ids) placedIds.Add(GetIdValue(eid));
            }
            catch { }
        }

        // Each plan is one lookup in the shared set.
        var unplacedPlans = planViews.Where(v => !placedIds.Contains(GetIdValue(v.Id))).ToList();
        // The tolerance is the larger of 3 and half the plan count with integer division: 10 plans
        // allow 5 unplaced, so 6 gives WARN; with 4 plans up to 3 may be unplaced.
        AddRow(50, "Dalga 10 • Görünüm Organizasyonu", "Paftaya Yerleşmemiş Kat Planı Oranı", unplacedPlans.Count > 0 ? GetIdValue(unplacedPlans[0].Id) : firstViewEid,
            $"{unplacedPlans.Count}/{planViews.Count} Yerleşmemiş", unplacedPlans.Count <= Math.Max(3, planViews.Count / 2) ? "PASS" : "WARN",
            unplacedPlans.Count <= Math.Max(3, planViews.Count / 2) ? "Kat planlarının çoğunluğu paftalara yerleştirilmiş." : $"{unplacedPlans.Count} kat planı hiçbir paftaya yerleştirilmemiş.");

        // ─── 11 PAFTA & ANTET BÜTÜNLÜĞÜ ───
        var firstSheetEid = sheets.Count > 0 ? GetIdValue(sheets[0].Id) : 0L;
        // Sheet rules use only non-placeholder sheets; firstSheetEid is 0 when there are none.
        AddRow(51, "Dalga 11 • Pafta & Antet Bütünlüğü", "Pafta (ViewSheet) Seti Varlığı", firstSheetEid,
            $"{sheets.Count} Pafta", sheets.Count > 0 ? "PASS" : "WARN",
            sheets.Count > 0 ? "Teslim paftaları oluşturulmuş." : "Modelde basılabilir pafta (ViewSheet) bulunmuyor.");

        // Any placeholder at all gives WARN.
        AddRow(52, "Dalga 11 • Pafta & Antet Bütünlüğü", "Placeholder (Taslak) Pafta Kontrolü", placeholderSheets.Count > 0 ? GetIdValue(placeholderSheets[0].Id) : firstSheetEid,
            $"{placeholderSheets.Count} Placeholder", placeholderSheets.Count == 0 ? "PASS" : "WARN",
            placeholderSheets.Count == 0 ? "Taslak (Placeholder) pafta kalmamış." : $"{placeholderSheets.Count} Placeholder pafta gerçek paftaya dönüştürülmeli veya silinmeli.");

        // A sheet is empty when GetAllPlacedViews returns nothing; if the call throws the sheet is
        // not counted as empty. Each sheet is asked again here because the placed-view set merges
        // all sheets together.
        var emptySheets = sheets.Where(s => { try { return (s.GetAllPlacedViews()?.Count ?? 0) == 0; } catch { return false; } }).ToList();
        AddRow(53, "Dalga 11 • Pafta & Antet Bütünlüğü", "Üzerinde Görünüm Olmayan Boş Paftalar", emptySheets.Count > 0 ? GetIdValue(emptySheets[0].Id) : firstSheetEid,
            $"{emptySheets.Count} Boş Pafta", emptySheets.Count == 0 ? "PASS" : "WARN",
            emptySheets.Count == 0 ? "Tüm paftalarda en az bir görünüm yerleşmiş." : $"{emptySheets.Count} pafta üzerinde hiçbir görünüm (Viewport) bulunmuyor.");

        // A sheet number is flagged when blank, equal to "Unnamed" in any case, or containing a
        // space, so "A 101" warns and "A-101" passes.
        var badNumSheets = sheets.Where(s => string.IsNullOrWhiteSpace(s.SheetNumber) || s.SheetNumber.Equals("Unnamed", StringComparison.OrdinalIgnoreCase) || s.SheetNumber.Contains(" ")).ToList();
        AddRow(54, "Dalga 11 • Pafta & Antet Bütünlüğü", "Pafta Numarası (SheetNumber) Kodlama Standardı", badNumSheets.Count > 0 ? GetIdValue(badNumSheets[0].Id) : firstSheetEid,
            $"{sheets.Count - badNumSheets.Count}/{sheets.Count} Standart", badNumSheets.Count == 0 ? "PASS" : "WARN",
            badNumSheets.Count == 0 ? "Pafta numaraları boşluksuz ve kurumsal formata uygun." : $"{badNumSheets.Count} pafta numarasında boşluk veya standart dışı kodlama var.");

        // A sheet name is flagged when blank, equal to "Unnamed" in any case, or matched by
        // CopySuffixRegex.
        var badNamedSheets = sheets.Where(s => string.IsNullOrWhiteSpace(s.Name) || s.Name.Equals("Unnamed", StringComparison.OrdinalIgnoreCase) || CopySuffixRegex.IsMatch(s.Name!)).ToList();
        AddRow(55, "Dalga 11 • Pafta & Antet Bütünlüğü", "İsimsiz ('Unnamed') veya Kopya Başlıklı Paftalar", badNamedSheets.Count > 0 ? GetIdValue(badNamedSheets[0].Id) : firstSheetEid,
            $"{badNamedSheets.Count} Sorunlu Başlık", badNamedSheets.Count == 0 ? "PASS" : "WARN",
            badNamedSheets.Count == 0 ? "Tüm pafta başlıkları anlamlı ve özgün." : $"{badNamedSheets.Count} paftanın adı 'Unnamed' veya kopya eki içeriyor.");

        // ─── 12 PAFTA BOYUT & REVİZYON ───
        var firstTbEid = titleBlocks.Count > 0 ? GetIdValue(titleBlocks[0].Id) : firstSheetEid;
        // Only totals are compared, with no pairing of title blocks to sheets; fewer title blocks
        // than sheets gives WARN unless there are no sheets.
        var missingTb = titleBlocks.Count < sheets.Count;
        AddRow(56, "Dalga 12 • Pafta Boyut & Revizyon", "Pafta Antet (TitleBlock) Tamlığı", firstTbEid,
            $"{titleBlocks.Count} Antet / {sheets.Count} Pafta", !missingTb || sheets.Count == 0 ? "PASS" : "WARN",
            !missingTb || sheets.Count == 0 ? "Her pafta için antet (TitleBlock) mevcut." : "Bazı paftalarda antet (TitleBlock) eksik.");

        // SHEET_WIDTH and SHEET_HEIGHT are read from each title block instance and scaled by
        // FeetToMm; either one under 100 flags it.
        var badSheetSize = titleBlocks.Where(tb => GetParamDouble(tb, BuiltInParameter.SHEET_WIDTH) * FeetToMm < 100 || GetParamDouble(tb, BuiltInParameter.SHEET_HEIGHT) * FeetToMm < 100).ToList();
        AddRow(57, "Dalga 12 • Pafta Boyut & Revizyon", "ISO Standart Pafta Boyutları (SHEET_WIDTH / SHEET_HEIGHT)", badSheetSize.Count > 0 ? GetIdValue(badSheetSize[0].Id) : firstTbEid,
            $"{titleBlocks.Count - badSheetSize.Count}/{titleBlocks.Count} Geçerli Ebat", badSheetSize.Count == 0 ? "PASS" : "WARN",
            badSheetSize.Count == 0 ? "Tüm antet ebatları ISO kağıt boyutlarıyla uyumlu." : $"{badSheetSize.Count} antette genişlik/yükseklik parametresi tanımsız.");

        // Bypassed when there are no sheets; otherwise any sheet with a blank current revision
        // warns.
        var revZero = sheets.Where(s => string.IsNullOrWhiteSpace(GetParamText(s, BuiltInParameter.SHEET_CURRENT_REVISION))).ToList();
        AddRow(58, "Dalga 12 • Pafta Boyut & Revizyon", "Pafta Güncel Revizyon (SHEET_CURRENT_REVISION) Takibi", revZero.Count > 0 ? GetIdValue(revZero[0].Id) : firstSheetEid,
            $"{sheets.Count - revZero.Count}/{sheets.Count} Revizyonlu", revZero.Count == 0 || sheets.Count == 0 ? "PASS" : "WARN",
            revZero.Count == 0 || sheets.Count == 0 ? "Tüm paftalarda güncel revizyon/yayın kodu kayıtlı." : $"{revZero.Count} paftada güncel revizyon bilgisi boş.");

        // More than 12 placed views on one sheet warns; a sheet whose call throws counts as not
        // overloaded.
        var overloadedSheets = sheets.Where(s => { try { return (s.GetAllPlacedViews()?.Count ?? 0) > 12; } catch { return false; } }).ToList();
        AddRow(59, "Dalga 12 • Pafta Boyut & Revizyon", "Pafta Başına Aşırı Görünüm Yoğunluğu (>12 Viewport)", overloadedSheets.Count > 0 ? GetIdValue(overloadedSheets[0].Id) : firstSheetEid,
            $"{overloadedSheets.Count} Yoğun Pafta", overloadedSheets.Count == 0 ? "PASS" : "WARN",
            overloadedSheets.Count == 0 ? "Pafta içi görünüm yerleşim yoğunluğu dengeli." : $"{overloadedSheets.Count} paftada 12'den fazla görünüm var; pafta açılış performansı düşebilir.");

        // Same ordinal TrCulture upper-case test as the room names, but sheet names are only
        // reported, never changed.
        var badCaseSh = sheets.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.Equals(s.Name, s.Name.ToUpper(TrCulture), StringComparison.Ordinal)).ToList();
        AddRow(60, "Dalga 12 • Pafta Boyut & Revizyon", "Pafta Başlıkları Türkçe Büyük Harf Uyumu", badCaseSh.Count > 0 ? GetIdValue(badCaseSh[0].Id) : firstSheetEid,
            $"{sheets.Count - badCaseSh.Count}/{sheets.Count} Büyük Harf", badCaseSh.Count == 0 ? "PASS" : "WARN",
            badCaseSh.Count == 0 ? "Tüm pafta adları Türkçe büyük harf standardında." : $"{badCaseSh.Count} pafta adında küçük harf tespit edildi.");

        // ─── 13 FAMILY & TİP STANDARTLARI ───
        var firstFamEid = families.Count > 0 ? GetIdValue(families[0].Id) : 0L;
        // In-place status comes from the instance's symbol's family; a null link or an exception
        // counts as not in-place.
        var inPlaceFams = families.Where(fi => { try { return fi.Symbol?.Family?.IsInPlace ?? false; } catch { return false; } }).ToList();
        // Three bands: up to 5 PASS, 6 to 20 WARN, more than 20 FAIL.
        AddRow(61, "Dalga 13 • Family & Tip Standartları", "In-Place (Yerinde) Family Yoğunluk Sınırı", inPlaceFams.Count > 0 ? GetIdValue(inPlaceFams[0].Id) : firstFamEid,
            $"{inPlaceFams.Count} In-Place", inPlaceFams.Count <= 5 ? "PASS" : (inPlaceFams.Count <= 20 ? "WARN" : "FAIL"),
            inPlaceFams.Count <= 5 ? "In-Place Family kullanımı düşük ve sağlıklı." : $"{inPlaceFams.Count} In-Place Family mevcut; tekrarlayanları Loadable Family yapın.");

        // A null symbol name is tested as an empty string.
        var copySymbols = symbols.Where(fs => CopySuffixRegex.IsMatch(fs.Name ?? "")).ToList();
        AddRow(62, "Dalga 13 • Family & Tip Standartları", "Kopya ('Copy 1 / Kopya') İsimli Family Tipleri", copySymbols.Count > 0 ? GetIdValue(copySymbols[0].Id) : firstFamEid,
            $"{copySymbols.Count} Kopya Tip", copySymbols.Count == 0 ? "PASS" : "WARN",
            copySymbols.Count == 0 ? "Tüm Family Symbol adları temiz." : $"{copySymbols.Count} Family tipinde 'Copy/Kopya' soneki bulunuyor.");

        // Instances with no category, or a category with a blank name, are reported.
        var noCatFam = families.Where(fi => fi.Category == null || string.IsNullOrWhiteSpace(fi.Category.Name)).ToList();
        AddRow(63, "Dalga 13 • Family & Tip Standartları", "Kategori Atanmamış Family Örnekleri", noCatFam.Count > 0 ? GetIdValue(noCatFam[0].Id) : firstFamEid,
            $"{noCatFam.Count} Kategorisiz", noCatFam.Count == 0 ? "PASS" : "WARN",
            noCatFam.Count == 0 ? "Tüm Family örnekleri geçerli bir Revit kategorisine sahip." : $"{noCatFam.Count} elemanın kategori tanımı eksik.");

        // A symbol counts as used when any instance refers to it through either GetTypeId or
        // Symbol.Id.
        var usedSymbolIds = new HashSet<long>();
        // Both ids are added; an exception from Symbol only skips the second id, and ids of 0 or
        // below are ignored.
        foreach (var fi in families) { var tid = GetIdValue(fi.GetTypeId()); if (tid > 0) usedSymbolIds.Add(tid); try { var sid = GetIdValue(fi.Symbol?.Id); if (sid > 0) usedSymbolIds.Add(sid); } catch { } }
        var unusedSymbols = symbols.Where(s => !usedSymbolIds.Contains(GetIdValue(s.Id))).ToList();
        // Ratio of unused to all symbols, 0 when there are none. 100 symbols with 50 unused give
        // 0.50 and WARN, since PASS needs 0.45 or less.
        var unusedRatio = symbols.Count == 0 ? 0.0 : (double)unusedSymbols.Count / symbols.Count;
        AddRow(64, "Dalga 13 • Family & Tip Standartları", "Kullanılmayan (Purgeable) Family Tipi Oranı",
            unusedSymbols.Count > 0 ? GetIdValue(unusedSymbols[0].Id) : firstFamEid, $"{unusedSymbols.Count}/{symbols.Count} Kullanılmayan",
            unusedRatio <= 0.45 ? "PASS" : "WARN",
            unusedRatio <= 0.45 ? "Yüklü Family tipleri aktif olarak kullanılıyor." : $"{unusedSymbols.Count} Family tipi modelde hiç yerleştirilmemiş; Purge Unused çalıştırın.");

        // Instances per symbol, 1.0 when there are no symbols. 300 instances over 200 symbols
        // gives 1.5 and PASS; 100 over 200 gives 0.5 and WARN unless there are no instances. The
        // detail text is the same whatever the status.
        var famEfficiency = symbols.Count == 0 ? 1.0 : (double)families.Count / symbols.Count;
        AddRow(65, "Dalga 13 • Family & Tip Standartları", "Family Örnek / Tip Verimlilik Oranı", firstFamEid,
            $"{famEfficiency:F1} Örnek/Tip", famEfficiency >= 1.0 || families.Count == 0 ? "PASS" : "WARN",
            "Modeldeki ortalama Family tekrarlanma verimliliği.");

        // ─── 14 CAD & LINK KOORDİNASYONU ───
        var cadNotLinked = cadImports.Where(i => !i.IsLinked).ToList();
        // Imported, unlinked CAD: none PASS, 1 to 3 WARN, 4 or more FAIL; with none the row points
        // at no element.
        AddRow(66, "Dalga 14 • CAD & Link Koordinasyonu", "Gömülü (Import) CAD Dosyası Yasağı", cadNotLinked.Count > 0 ? GetIdValue(cadNotLinked[0].Id) : 0L,
            $"{cadNotLinked.Count} Import CAD", cadNotLinked.Count == 0 ? "PASS" : (cadNotLinked.Count <= 3 ? "WARN" : "FAIL"),
            cadNotLinked.Count == 0 ? "Modelde gömülü (Import) DWG/DXF bulunmuyor." : $"{cadNotLinked.Count} gömülü Import CAD tespit edildi; Link CAD'e dönüştürün.");

        var cadLinked = cadImports.Where(i => i.IsLinked).ToList();
        // Linked CAD only warns above 15 instances.
        AddRow(67, "Dalga 14 • CAD & Link Koordinasyonu", "Link CAD Altlık Sayısı ve Yönetimi", cadLinked.Count > 0 ? GetIdValue(cadLinked[0].Id) : 0L,
            $"{cadLinked.Count} Link CAD", cadLinked.Count <= 15 ? "PASS" : "WARN",
            cadLinked.Count <= 15 ? "Bağlı CAD altlık sayısı kontrollü." : "Çok sayıda Link CAD altlığı mevcut; işi biten DWG bağlantılarını kaldırın.");

        // A link whose GetLinkDocument returns null or throws counts as unloaded.
        var unloadedLinks = revitLinks.Where(l => { try { return l.GetLinkDocument() is null; } catch { return true; } }).ToList();
        // Points at the first unloaded link, else at the first link, else at nothing.
        AddRow(68, "Dalga 14 • CAD & Link Koordinasyonu", "Revit Link Erişilebilirlik Durumu (GetLinkDocument)", unloadedLinks.Count > 0 ? GetIdValue(unloadedLinks[0].Id) : (revitLinks.Count > 0 ? GetIdValue(revitLinks[0].Id) : 0L),
            $"{revitLinks.Count - unloadedLinks.Count}/{revitLinks.Count} Aktif", unloadedLinks.Count == 0 ? "PASS" : "WARN",
            unloadedLinks.Count == 0 ? "Tüm bağlı Revit modelleri yüklü ve senkronize." : $"{unloadedLinks.Count} bağlı Revit modeli Unloaded / bulunamıyor.");

        // Up to 20 link instances pass.
        AddRow(69, "Dalga 14 • CAD & Link Koordinasyonu", "Bağlı Revit Modeli (RevitLinkInstance) Yoğunluğu", revitLinks.Count > 0 ? GetIdValue(revitLinks[0].Id) : 0L,
            $"{revitLinks.Count} Revit Link", revitLinks.Count <= 20 ? "PASS" : "WARN",
            revitLinks.Count <= 20 ? "Bağlı disiplin modeli sayısı optimum aralıkta." : "20'den fazla Revit Link örneği açık; Workset bazlı yükleme kullanın.");

        // Adds the counts already reported by rules 66 and 68; any non-zero total only warns, even
        // when rule 66 itself failed.
        var extIssues = cadNotLinked.Count + unloadedLinks.Count;
        AddRow(70, "Dalga 14 • CAD & Link Koordinasyonu", "Dış Referans (CAD + RVT Link) Bütünlük Skoru", 0L,
            extIssues == 0 ? "%100 Temiz" : $"{extIssues} Bulgu", extIssues == 0 ? "PASS" : "WARN",
            extIssues == 0 ? "Dış referans ve disiplin koordinasyonu tam uyumlu." : "Import CAD veya kopuk RVT Link bulgularını giderin.");

        // ─── 15 UYARILAR & PERFORMANS ───
        var warningsCount = modelWarnings.Count;
        // Under 100 PASS, 100 to 299 WARN, 300 or more FAIL.
        AddRow(71, "Dalga 15 • Uyarılar & Performans", "Toplam Model Uyarı Sayısı (Warnings Eşiği)", 0L,
            $"{warningsCount} Uyarı", warningsCount < 100 ? "PASS" : (warningsCount < 300 ? "WARN" : "FAIL"),
            warningsCount < 100 ? "Toplam uyarı sayısı kurumsal sınırın (<100) altında." : $"{warningsCount} uyarı model performansını olumsuz etkiliyor.");

        // The divisor is rooms plus walls plus family instances, floored at 1 so an empty model
        // cannot divide by zero.
        var warnDensity = Math.Max(1, rooms.Count + walls.Count + families.Count);
        // 50 warnings over 1000 elements give 5.0 per 100, still PASS; up to 15 WARN, above that
        // FAIL.
        var warningsPer100 = ((double)warningsCount / warnDensity) * 100.0;
        AddRow(72, "Dalga 15 • Uyarılar & Performans", "100 Model Elemanı Başına Uyarı Yoğunluğu", 0L,
            $"{warningsPer100:F1} Uyarı / 100 Eleman", warningsPer100 <= 5 ? "PASS" : (warningsPer100 <= 15 ? "WARN" : "FAIL"),
            warningsPer100 <= 5 ? "Eleman başına uyarı yoğunluğu düşük." : "Eleman başına düşen uyarı oranı yüksek.");

        // A warning counts as cascading when it lists at least three failing elements; a warning
        // that throws is skipped.
        var cascadeWarnings = modelWarnings.Where(w => { try { return (w.GetFailingElements()?.Count ?? 0) >= 3; } catch { return false; } }).ToList();
        // Stays 0, pointing at no element, when there is no such warning or the lookup below
        // throws.
        long cascadeEid = 0;
        if (cascadeWarnings.Count > 0)
        {
            // Takes the first failing element of the first cascading warning.
            try { var f = cascadeWarnings[0].GetFailingElements()?.FirstOrDefault(); if (f is not null) cascadeEid = GetIdValue(f); } catch { }
        }
        AddRow(73, "Dalga 15 • Uyarılar & Performans", "Çoklu Eleman Etkileyen (>=3 Eleman) Kritik Uyarılar", cascadeEid,
            $"{cascadeWarnings.Count} Zincirleme Uyarı", cascadeWarnings.Count == 0 ? "PASS" : "WARN",
            cascadeWarnings.Count == 0 ? "Zincirleme çoklu eleman uyarısı yok." : $"{cascadeWarnings.Count} uyarı aynı anda 3 veya daha fazla elemanı etkiliyor.");

        // Distinct description texts, compared case-insensitively, stand for warning types;
        // unreadable texts become an empty string and together count as one type.
        var distinctWarnTypes = modelWarnings.Select(w => { try { return w.GetDescriptionText() ?? ""; } catch { return ""; } }).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        AddRow(74, "Dalga 15 • Uyarılar & Performans", "Tekrarlayan Uyarı İmzası Çeşitliliği", 0L,
            $"{distinctWarnTypes} Farklı Tip", distinctWarnTypes <= 10 ? "PASS" : "WARN",
            distinctWarnTypes <= 10 ? "Uyarı tipleri sınırlı ve yönetilebilir." : $"{distinctWarnTypes} farklı kategoride uyarı türü mevcut.");

        // ─── 75 ENTERPRISE AGGREGATOR ───
        var finalRatio = (rows.Count == 0 ? 1.0 : pass / 74.0); // 74 calculated rows + aggregator
        // The pass ratio divides by 74, the rows present before this one; each FAIL then costs 2.5
        // points before clamping to 0..100 and rounding. With 60 PASS and 4 FAIL: 60/74 = 0.811,
        // 81.1 − 10 = 71.1, score 71.
        var finalScore = (int)Math.Round(Math.Max(0, Math.Min(100, finalRatio * 100 - fail * 2.5)));
        // 75 or more PASS, 55 to 74 WARN, lower FAIL; the example score 71 gives WARN.
        var finalStatus = finalScore >= 75 ? "PASS" : (finalScore >= 55 ? "WARN" : "FAIL");
        // The detail string is built before AddRow runs, so the counters do not yet include this
        // row; adding 1 to the bucket matching finalStatus makes the three numbers total 75. After
        // this call the counters do include it, and those are the values the report and summary
        // use.
        AddRow(75, "Dalga 15 • Uyarılar & Performans", "ISO 19650 & Kurumsal BIM Kalite Endeksi (75 Kural)", infoEid,
            $"{finalScore}/100 Puan", finalStatus,
            $"15 Mühendislik Dalgasında 75 kural denetlendi: {pass + (finalStatus == "PASS" ? 1 : 0)} PASS, {warn + (finalStatus == "WARN" ? 1 : 0)} WARN, {fail + (finalStatus == "FAIL" ? 1 : 0)} FAIL.");

        // ─── [Action Router: Smart Remediation & Wave Filters] ───
        var payload = ToolActionPayload.Parse(argument);
        // Missing keys default to all and ALL, which leave the rows unfiltered.
        var waveFilter = payload.GetString("wave_filter", "all");
        var statusFilter = payload.GetString("status_filter", "ALL");
        var itemsProcessed = 0;

        // Matched exactly and case-sensitively; any other value skips all model changes.
        if (payload.subAction == "remediate_bep")
        {
            // Both corrections share one transaction, so they are kept or undone together; using
            // disposes it when the block ends.
            using var tx = new Transaction(doc, "Veltavex - Enterprise 75 BEP Remediate");
            try
            {
                // If the transaction does not start, nothing is changed and itemsProcessed stays
                // 0.
                if (tx.Start() == TransactionStatus.Started)
                {
                    // Fix 1: Uppercase I/İ Standardization for Room Names
                    foreach (var r in badCase)
                    {
                        // Each room gets its own try, so one failing Set does not stop the rest;
                        // only rooms in badCase, the offenders from rule 19, are touched.
                        try
                        {
                            var p = r.get_Parameter(BuiltInParameter.ROOM_NAME);
                            var n = GetParamText(r, BuiltInParameter.ROOM_NAME);
                            // The new name uses the same TrCulture upper-casing as the check, and
                            // itemsProcessed counts only sets that return true.
                            if (p != null && !string.IsNullOrWhiteSpace(n) && p.Set(n.ToUpper(TrCulture))) itemsProcessed++;
                        }
                        catch { }
                    }
                    // Fix 2: Clear Underlay on Plan Views
                    foreach (var ar in planViews)
                    {
                        // Each plan gets its own try, so one failing view does not stop the loop.
                        try
                        {
                            var p = ar.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
                            // Resets the underlay to InvalidElementId only on plans that currently
                            // have one, the same test rule 43 uses.
                            if (p != null && GetIdValue(p.AsElementId()) > 0 && p.Set(ElementId.InvalidElementId)) itemsProcessed++;
                        }
                        catch { }
                    }
                    // Commits only when at least one change succeeded; otherwise the transaction
                    // is rolled back so no empty change is recorded.
                    if (itemsProcessed > 0) tx.Commit(); else tx.RollBack();
                }
            }
            catch { try { tx.RollBack(); } catch { } }
        }

        // Apply Wave Engineering Filter
        if (!string.Equals(waveFilter, "all", StringComparison.OrdinalIgnoreCase))
        {
            // The four stage names select waves by the number ParseWaveNumber reads from each
            // category and always keep ENT-75. Any other value is a case-insensitive substring
            // match on the category: "Dalga 07" keeps rules 31 to 35, and the score row stays only
            // if it matches too.
            var subset = string.Equals(waveFilter, "stage_1_4", StringComparison.OrdinalIgnoreCase) ? rows.Where(r => { var w = ParseWaveNumber(r.category); return w is >= 1 and <= 4 || r.code == "ENT-75"; }).ToList() :
                         string.Equals(waveFilter, "stage_5_8", StringComparison.OrdinalIgnoreCase) ? rows.Where(r => { var w = ParseWaveNumber(r.category); return w is >= 5 and <= 8 || r.code == "ENT-75"; }).ToList() :
                         string.Equals(waveFilter, "stage_9_12", StringComparison.OrdinalIgnoreCase) ? rows.Where(r => { var w = ParseWaveNumber(r.category); return w is >= 9 and <= 12 || r.code == "ENT-75"; }).ToList() :
                         string.Equals(waveFilter, "stage_13_15", StringComparison.OrdinalIgnoreCase) ? rows.Where(r => { var w = ParseWaveNumber(r.category); return w is >= 13 and <= 15 || r.code == "ENT-75"; }).ToList() :
                         rows.Where(r => (r.category ?? "").IndexOf(waveFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // A filter that matches nothing leaves the full list, so the returned rows are never
            // empty.
            if (subset.Count > 0) rows = subset;
        }

        // Apply Status & Issue Filter
        if (string.Equals(statusFilter, "ISSUES", StringComparison.OrdinalIgnoreCase))
        {
            // ISSUES keeps every row that is not PASS, both WARN and FAIL.
            var issues = rows.Where(r => r.status != "PASS").ToList();
            if (issues.Count > 0) rows = issues;
        }
        else if (string.Equals(statusFilter, "FAIL", StringComparison.OrdinalIgnoreCase) || string.Equals(statusFilter, "PASS", StringComparison.OrdinalIgnoreCase))
        {
            // Upper-casing the filter lets "fail" and "pass" match the stored statuses; a WARN
            // filter is not one of the handled values and leaves the rows as they are.
            var filtered = rows.Where(r => r.status == statusFilter.ToUpperInvariant()).ToList();
            // Same rule as above: an empty match keeps the previous list.
            if (filtered.Count > 0) rows = filtered;
        }

        // Counts and score cover all 75 rows even when rows has been filtered; executedAt is local
        // time in a fixed invariant format, and the summary mentions corrected items only when
        // there are more than zero.
        return new ToolExecutionReport
        {
            toolId = tool.id, toolTitle = tool.title, executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            passCount = pass, warnCount = warn, failCount = fail,
            summary = $"15 Dalga / 75 Kurumsal BIM Kuralı tamamlandı • Kurumsal Skor: {finalScore}/100 ({pass} PASS, {warn} WARN, {fail} FAIL){(itemsProcessed > 0 ? $" • {itemsProcessed} BEP Öğesi Otomatik Düzeltildi" : "")}.",
            rows = rows
        };
    }
}
