/*
 * Audits a Revit document on eight health axes and returns a scored report. RunModelHealth reads
 * its options from ToolActionPayload and collects elements for each axis with
 * FilteredElementCollector. Every row, whether an axis summary or an offending item, goes through
 * the local AddRow, which applies the axis filter, counts PASS/WARN/FAIL and hides PASS rows when
 * only_issues is set. The final score depends only on the warning and import counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Core;

namespace Veltavex.Revit.Engines;

public static partial class ManageEngines
{
    /// <summary>
    /// Revit's internal length unit is the foot: 1 ft is 0.3048 m, which is 304.8 mm.
    /// </summary>
    private const double FeetToMeters = 0.3048;
    private const double FeetToMm = 304.8;
    /// <summary>
    /// 0.3048 squared, which converts Revit's internal square feet to square metres.
    /// </summary>
    private const double SqFtToSqM = 0.09290304;

    private static long GetIdValue(ElementId? id)
    {
        // -1 matches the value of an invalid element id.
        if (id == null) return -1;
        return id.Value;
    }

    /// <summary>
    /// Model Health Auditor: scores the model on the deck's 8 axes (HLT-01..08) from the live
    /// model, one row per axis. axis_filter keeps one axis; include_warnings / include_cad /
    /// include_inplace add the offending items; only_issues drops PASS rows. The score uses the
    /// hub telemetry's penalties.
    /// </summary>
    public static ToolExecutionReport RunModelHealth(Document doc, StudioToolCard tool, string? argument = null)
    {
        var payload = ToolActionPayload.Parse(argument);
        // The defaults are all axes, a limit of 100 warnings, and every row kept.
        var axisFilter = payload.GetString("axis_filter", "all");
        var warningLimit = payload.GetInt("warning_limit", 100);
        var onlyIssues = payload.GetBool("only_issues", false);
        var rows = new List<ToolResultRow>();
        int pass = 0, warn = 0, fail = 0;

        void AddRow(string axis, long elementId, string code, string name, string metric, string status, string detail)
        {
            // The filter is applied before counting, so the counts and the summary cover only the
            // kept axis.
            if (!string.Equals(axisFilter, "all", StringComparison.OrdinalIgnoreCase) && !string.Equals(axisFilter, axis, StringComparison.OrdinalIgnoreCase)) return;
            if (status == "PASS") pass++;
            else if (status == "FAIL") fail++;
            else warn++;
            // A PASS is still counted when its row is hidden.
            if (onlyIssues && status == "PASS") return;
            // Item rows are always WARN and add to the count too; for example, three imports with
            // include_cad give one summary WARN plus three item WARNs, four in all.
            rows.Add(new ToolResultRow { elementId = elementId, code = code, name = name, category = "Model Health", metric = metric, status = status, detail = detail });
        }

        // Zero gives PASS, up to the limit WARN, above it FAIL.
        static string Grade(int count, int limit) => count == 0 ? "PASS" : count <= limit ? "WARN" : "FAIL";

        IList<FailureMessage> warnings = Array.Empty<FailureMessage>();
        // If reading the warnings throws, the list stays empty and HLT-01 reports PASS.
        try { warnings = doc.GetWarnings() ?? Array.Empty<FailureMessage>(); } catch { }
        AddRow("warnings", 0, "HLT-01", "Revit Uyarıları (Warnings)", $"{warnings.Count} / {warningLimit}", Grade(warnings.Count, warningLimit),
            warnings.Count == 0 ? "Modelde uyarı yok." : "Uyarı kümelerini Review Warnings ile giderin.");
        if (payload.GetBool("include_warnings", true))
        {
            // The 15 largest clusters, keyed by description text.
            foreach (var g in warnings.GroupBy(w => w.GetDescriptionText() ?? "").OrderByDescending(g => g.Count()).Take(15))
            {
                // The row points at the first failing element of the cluster's first warning, or 0
                // when it has none.
                var first = g.First().GetFailingElements()?.FirstOrDefault();
                AddRow("warnings", first is null ? 0 : GetIdValue(first), "HLT-01", g.Key, $"{g.Count()} adet", "WARN", "Uyarı kümesi.");
            }
        }

        // IsLinked is false only for imported CAD, so linked CAD is not counted.
        var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType().Cast<ImportInstance>().Where(i => !i.IsLinked).ToList();
        AddRow("cad", imports.Count > 0 ? GetIdValue(imports[0].Id) : 0, "HLT-02", "Import CAD (Link yerine Import)", $"{imports.Count} Import", Grade(imports.Count, 3),
            imports.Count == 0 ? "Tüm CAD dosyaları link olarak bağlı." : "Import edilen CAD'leri Link CAD ile değiştirin.");
        if (payload.GetBool("include_cad", true))
        {
            foreach (var i in imports) AddRow("cad", GetIdValue(i.Id), "HLT-02", i.Name ?? "Import CAD", "Import", "WARN", "Import CAD örneği.");
        }

        // A family that throws when read is treated as not in-place.
        var inPlace = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>()
            .Where(fi => { try { return fi.Symbol?.Family?.IsInPlace ?? false; } catch { return false; } }).ToList();
        AddRow("inplace", inPlace.Count > 0 ? GetIdValue(inPlace[0].Id) : 0, "HLT-03", "In-Place Family Yoğunluğu", $"{inPlace.Count} In-Place", Grade(inPlace.Count, 10),
            inPlace.Count == 0 ? "In-Place family yok." : "In-Place elemanları yüklenebilir family'lere dönüştürün.");
        if (payload.GetBool("include_inplace", true))
        {
            foreach (var fi in inPlace) AddRow("inplace", GetIdValue(fi.Id), "HLT-03", fi.Name ?? "In-Place", SafeCategoryName(fi, "In-Place"), "WARN", "In-Place family örneği.");
        }

        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
        // A room with no location, or with an area of 0.01 m² or less (about 0.108 sq ft), counts
        // as unplaced or unclosed.
        var badRooms = rooms.Where(r => r.Location == null || GetParamDouble(r, BuiltInParameter.ROOM_AREA) * SqFtToSqM <= 0.01).ToList();
        AddRow("rooms", badRooms.Count > 0 ? GetIdValue(badRooms[0].Id) : 0, "HLT-04", "Yerleşmemiş / Sıfır Alanlı Odalar", $"{badRooms.Count}/{rooms.Count}", Grade(badRooms.Count, 5),
            badRooms.Count == 0 ? "Tüm odalar yerleşik ve kapalı." : "Yerleşmemiş veya kapanmamış odaları silin ya da sınırlayın.");

        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType().Cast<View>()
            .Where(v => !v.IsTemplate && v.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Section or ViewType.Elevation or ViewType.ThreeD).ToList();
        // A view with no template has an invalid id of -1, so "<= 0" catches it.
        var noTemplate = views.Where(v => GetIdValue(v.ViewTemplateId) <= 0L).ToList();
        AddRow("templates", noTemplate.Count > 0 ? GetIdValue(noTemplate[0].Id) : 0, "HLT-05", "Şablonsuz Görünümler", $"{noTemplate.Count}/{views.Count}", noTemplate.Count == 0 ? "PASS" : "WARN",
            noTemplate.Count == 0 ? "Tüm görünümlere şablon atanmış." : "Görünümlere View Template atayın.");

        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).WhereElementIsNotElementType().Cast<ViewSheet>().ToList();
        var placed = new HashSet<long>();
        // Collects every view id placed on any sheet; a sheet that throws is skipped.
        foreach (var s in sheets) { try { foreach (var id in s.GetAllPlacedViews()) placed.Add(GetIdValue(id)); } catch { } }
        // 3D views are never reported as unplaced, but they still count in the total after the
        // slash.
        var unplaced = views.Where(v => v.ViewType != ViewType.ThreeD && !placed.Contains(GetIdValue(v.Id))).ToList();
        AddRow("unplaced_views", unplaced.Count > 0 ? GetIdValue(unplaced[0].Id) : 0, "HLT-06", "Paftaya Yerleşmemiş Görünümler", $"{unplaced.Count}/{views.Count}", unplaced.Count == 0 ? "PASS" : "WARN",
            unplaced.Count == 0 ? "Tüm görünümler paftada." : "Kullanılmayan görünümleri paftaya yerleştirin veya silin.");

        var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType().ToElements();
        var unpinned = links.Where(l => !l.Pinned).ToList();
        AddRow("links", unpinned.Count > 0 ? GetIdValue(unpinned[0].Id) : 0, "HLT-07", "Revit Link Koordinasyonu (Pin)", $"{unpinned.Count}/{links.Count} Pinsiz", unpinned.Count == 0 ? "PASS" : "WARN",
            unpinned.Count == 0 ? "Tüm linkler sabitlenmiş." : "Koordinasyon kaymasını önlemek için linkleri pinleyin.");

        // A sheet whose views cannot be read counts as not empty.
        var emptySheets = sheets.Where(s => { try { return (s.GetAllPlacedViews()?.Count ?? 0) == 0; } catch { return false; } }).ToList();
        AddRow("sheets", emptySheets.Count > 0 ? GetIdValue(emptySheets[0].Id) : 0, "HLT-08", "Boş Paftalar", $"{emptySheets.Count}/{sheets.Count}", emptySheets.Count == 0 ? "PASS" : "WARN",
            emptySheets.Count == 0 ? "Tüm paftalarda görünüm var." : "Görünüm içermeyen paftaları doldurun veya silin.");

        // Same penalties as the hub telemetry: 8 warnings a point (max 35), 5 per import (max 25).
        int score = Math.Max(32, Math.Min(100, 100 - Math.Min(35, warnings.Count / 8) - Math.Min(25, imports.Count * 5)));
        // For example, 120 warnings cost 15 points and 2 imports cost 10, which gives a score of
        // 75.
        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"Sağlık Skoru: {score}/100 • 8 eksen denetlendi • {pass} PASS | {warn} WARN | {fail} FAIL.",
            rows = rows
        };
    }
}
