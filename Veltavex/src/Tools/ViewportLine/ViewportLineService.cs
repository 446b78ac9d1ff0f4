/*
 * Reads sheets and their viewports from a Revit document into SheetAuditInput rows, hands them to
 * ViewportLineAudit and extends the resulting report dictionary with ids, counts and the sheet
 * catalog. That report later feeds AlignDriftedViewports, which moves unpinned drifted viewports,
 * and the HTML and export builders. Boundary styling runs in two steps over the viewports from
 * CollectTargetViewports: InspectBoundaryStyleTargets previews each target without changing the
 * model, and ApplyViewportBoundaryStyle writes the overrides. Each method that changes the model
 * works inside a single Transaction that a cancel callback rolls back as a whole, while GetInt,
 * GetLong and GetString read loosely typed report values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using View = Autodesk.Revit.DB.View;

namespace Veltavex.Tools.ViewportLine
{
    /// <summary>
    /// Revit side of Viewport Line: reads sheets and viewports into audit inputs, moves drifted
    /// viewports, and overrides the line style of viewport crop boundaries.
    /// </summary>
    public static class ViewportLineService
    {
        /// <summary>
        /// Counts of one styling run. Errors holds a message for every skipped row as well as every
        /// failed one, so its length can exceed Failed.
        /// </summary>
        public sealed class ViewportLineRunSummary
        {
            public int Total { get; set; }
            public int Updated { get; set; }
            public int SkippedLocked { get; set; }
            public int SkippedNoCropElement { get; set; }
            public int Failed { get; set; }
            public List<string> Errors { get; } = new List<string>();
        }

        /// <summary>"Solid" first (it is not a pattern element), then the document's line patterns by name.</summary>
        public static List<LinePatternChoice> GetLinePatternChoices(Document doc)
        {
            // The solid entry is added before the null check, so a null document still yields a
            // one-item list.
            var list = new List<LinePatternChoice> { new LinePatternChoice { Name = "Solid", ElementId = LinePatternElement.GetSolidPatternId() } };
            if (doc == null) return list;
            // A document pattern also named Solid, in any case, is dropped so the list holds one
            // Solid entry; the rest sort by name ignoring case.
            list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                .Where(p => !string.Equals(p.Name, "Solid", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new LinePatternChoice { Name = p.Name, ElementId = p.Id }));
            return list;
        }

        public static List<LinePatternChoice> CollectLinePatternOptions(Document doc) => GetLinePatternChoices(doc);

        /// <summary>
        /// Templates and placeholder sheets are excluded; sheets sharing a number keep a fixed
        /// order through the id tiebreak.
        /// </summary>
        private static List<ViewSheet> RealSheets(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsTemplate && !s.IsPlaceholder)
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ThenBy(s => Ids.Value(s.Id)).ToList();

        /// <summary>The light sheet list: ids, numbers and names only; viewports are read when a sheet is audited.</summary>
        public static List<SheetAuditInput> CollectSheetCatalog(Document doc, Func<bool> cancel = null)
        {
            var list = new List<SheetAuditInput>();
            foreach (var s in RealSheets(doc))
            {
                // The cancel callback is polled before each sheet, so a cancel ends the loop with
                // an exception instead of returning a partial list.
                if (cancel != null && cancel()) throw new OperationCanceledException();
                list.Add(new SheetAuditInput { SheetId = Ids.Value(s.Id), SheetNumber = s.SheetNumber ?? string.Empty, SheetName = s.Name ?? string.Empty });
            }
            return list;
        }

        /// <summary>
        /// Builds one audit input for a sheet: each viewport becomes a row with its view data, box
        /// centre and outline in feet, pin state, template control and crop state.
        /// </summary>
        public static SheetAuditInput ReadSheet(Document doc, ViewSheet sheet)
        {
            var input = new SheetAuditInput { SheetId = Ids.Value(sheet.Id), SheetNumber = sheet.SheetNumber ?? string.Empty, SheetName = sheet.Name ?? string.Empty };
            foreach (var vpId in sheet.GetAllViewports())
            {
                // A viewport whose element or view cannot be resolved is skipped without a row, so
                // Viewports can hold fewer items than GetAllViewports returned.
                if (!(doc.GetElement(vpId) is Viewport vp) || !(doc.GetElement(vp.ViewId) is View view)) continue;
                var center = vp.GetBoxCenter();
                var box = vp.GetBoxOutline();
                // A view scale of zero or less is recorded as 100. When GetBoxOutline gives null
                // the four bounds stay null. A view counts as template-controlled when its
                // template id value is above zero, an unreadable id counting as 0.
                var row = new ViewportAuditInput
                {
                    ViewportId = Ids.Value(vp.Id),
                    ViewId = Ids.Value(view.Id),
                    ViewName = view.Name ?? string.Empty,
                    ViewType = view.ViewType.ToString(),
                    Scale = view.Scale > 0 ? view.Scale : 100,
                    CenterXFt = center.X,
                    CenterYFt = center.Y,
                    MinXFt = box?.MinimumPoint.X,
                    MinYFt = box?.MinimumPoint.Y,
                    MaxXFt = box?.MaximumPoint.X,
                    MaxYFt = box?.MaximumPoint.Y,
                    IsLocked = vp.Pinned,
                    IsTemplateControlled = Ids.SafeValue(view.ViewTemplateId, 0) > 0,
                    IsCropActive = view.CropBoxActive,
                };
                // Width and height exist only when the outline was read; they convert feet with
                // ViewportLineAudit.MmPerFt and round to 0.1 mm.
                if (box != null)
                {
                    row.WidthMm = Math.Round((box.MaximumPoint.X - box.MinimumPoint.X) * ViewportLineAudit.MmPerFt, 1);
                    row.HeightMm = Math.Round((box.MaximumPoint.Y - box.MinimumPoint.Y) * ViewportLineAudit.MmPerFt, 1);
                }
                input.Viewports.Add(row);
            }
            return input;
        }

        /// <summary>
        /// Null unless the active view is a non-template sheet; a null document also gives null.
        /// </summary>
        private static long? ActiveSheetId(Document doc) => doc?.ActiveView is ViewSheet s && !s.IsTemplate ? Ids.Value(s.Id) : (long?)null;

        public static Dictionary<string, object> AuditProjectSheetsAndViewports(
            Document doc, double toleranceMm = 2.5, Action<int, int, string> progress = null, Func<bool> cancel = null)
        {
            var sheets = RealSheets(doc);
            // The catalog comes from a second pass over the same sheets, with its own cancel
            // checks, so the report lists every sheet beside the audit.
            return AuditSheets(doc, sheets, CollectSheetCatalog(doc, cancel), toleranceMm, ActiveSheetId(doc), progress, cancel);
        }

        public static Dictionary<string, object> AuditSelectedSheetsAndViewports(
            Document doc, IEnumerable<long> sheetIds, List<SheetAuditInput> catalog, double toleranceMm, long? activeSheetId,
            Action<int, int, string> progress = null, Func<bool> cancel = null)
        {
            // Repeated ids are merged and ids that do not resolve to a sheet are dropped without
            // error; a null id list audits nothing.
            var sheets = (sheetIds ?? Enumerable.Empty<long>()).Distinct()
                .Select(id => doc.GetElement(Ids.Create(id)) as ViewSheet).Where(s => s != null).ToList();
            return AuditSheets(doc, sheets, catalog, toleranceMm, activeSheetId, progress, cancel);
        }

        private static Dictionary<string, object> AuditSheets(
            Document doc, List<ViewSheet> sheets, List<SheetAuditInput> catalog, double toleranceMm, long? activeSheetId,
            Action<int, int, string> progress, Func<bool> cancel)
        {
            var inputs = new List<SheetAuditInput>();
            for (int i = 0; i < sheets.Count; i++)
            {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                // Reading fills the progress band from 10 toward 90: with 4 sheets the reports are
                // 10, 30, 50 and 70; Math.Max keeps an empty list from dividing by zero.
                progress?.Invoke(10 + (int)(80.0 * i / Math.Max(1, sheets.Count)), 100, "Sheet " + sheets[i].SheetNumber);
                inputs.Add(ReadSheet(doc, sheets[i]));
            }
            // Findings, KPIs and drift are computed by ViewportLineAudit from the inputs read
            // above; the lines below only add Revit-side facts to its dictionary.
            var result = ViewportLineAudit.AuditSheets(inputs, toleranceMm, activeSheetId);
            // Collects each placed title block's owner view id; a scanned sheet whose id is not in
            // this set counts toward missing_titleblock_count.
            var titleBlockSheets = new HashSet<long>(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().ToElements().Select(tb => Ids.SafeValue(tb.OwnerViewId, 0)));
            var report = result.ToDictionary();
            // Each finding gets a detail key holding the same value as its explanation.
            foreach (var f in (List<Dictionary<string, object>>)report["findings"]) f["detail"] = f["explanation"];
            // A scanned report is never a lazy catalog, so RenderBody shows the findings table for
            // it.
            report["is_lazy_catalog"] = false;
            report["active_sheet_id"] = activeSheetId;
            report["scanned_sheet_ids"] = inputs.Select(s => s.SheetId).ToList();
            report["drifted_viewport_ids"] = result.DriftedViewports.Where(f => f.ViewportId.HasValue).Select(f => f.ViewportId.Value).ToList();
            // A sheet is flagged when any of its findings has severity warning or error; each
            // sheet id appears once.
            report["flagged_sheet_ids"] = result.Findings.Where(f => f.Severity == "warning" || f.Severity == "error").Select(f => f.SheetId).Distinct().ToList();
            // Without a catalog the scanned inputs are listed instead, so the sheet list then
            // covers only the audited sheets.
            report["sheet_catalog"] = ViewportLineAudit.SheetCatalogRows(catalog ?? inputs);
            report["sheet_count"] = result.TotalSheets;
            report["viewport_count"] = result.TotalViewports;
            report["missing_titleblock_count"] = inputs.Count(s => !titleBlockSheets.Contains(s.SheetId));
            return report;
        }

        /// <summary>Moves each unpinned drifted viewport of the report to its target centre, in one transaction.</summary>
        public static Dictionary<string, object> AlignDriftedViewports(
            Document doc, IDictionary<string, object> report, string alignMode = "center", double snapMm = 5.0, double toleranceMm = 2.5,
            Action<int, int, string> progress = null, Func<bool> cancel = null)
        {
            // Reads the report's drifted_viewports rows; a null report or a non-list value gives
            // no rows and an empty commit.
            var rows = report != null && report.TryGetValue("drifted_viewports", out var raw) && raw is IEnumerable e
                ? e.OfType<IDictionary<string, object>>().ToList() : new List<IDictionary<string, object>>();
            int aligned = 0, skippedLocked = 0;
            var alignedIds = new List<long>();
            var errors = new List<string>();
            using (var t = new Transaction(doc, "Viewport Line: Align Viewports"))
            {
                t.Start();
                for (int i = 0; i < rows.Count; i++)
                {
                    // A cancel rolls the whole transaction back, so viewports moved earlier in the
                    // loop return to their places before the exception.
                    if (cancel != null && cancel()) { t.RollBack(); throw new OperationCanceledException(); }
                    progress?.Invoke(i, rows.Count, "Aligning viewports...");
                    var id = GetLong(rows[i], "viewport_id", 0L);
                    // A missing viewport is recorded in errors, so it counts toward failed_count;
                    // a pinned one only raises skipped_locked_count.
                    if (!(doc.GetElement(Ids.Create(id)) is Viewport vp)) { errors.Add("Viewport " + id + " not found."); continue; }
                    if (vp.Pinned) { skippedLocked++; continue; }
                    // The target point comes from ViewportLineAudit.ComputeAlignTarget using the
                    // row, the align mode and the snap step in mm.
                    var (x, y) = ViewportLineAudit.ComputeAlignTarget(rows[i], alignMode, snapMm);
                    try
                    {
                        // Only X and Y change; the current Z of the box centre is kept.
                        vp.SetBoxCenter(new XYZ(x, y, vp.GetBoxCenter().Z));
                        aligned++;
                        alignedIds.Add(id);
                    }
                    catch (Exception ex) { errors.Add("Viewport " + id + ": " + ex.Message); }
                }
                // The transaction commits even when some rows failed, so successful moves are
                // kept.
                t.Commit();
            }
            // failed_count equals the number of error messages, covering both missing viewports
            // and exceptions from SetBoxCenter.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["aligned_count"] = aligned,
                ["skipped_locked_count"] = skippedLocked,
                ["failed_count"] = errors.Count,
                ["aligned_viewport_ids"] = alignedIds,
                ["errors"] = errors,
            };
        }

        /// <summary>The crop boundary element drawn in a view, or invalid when the view has none.</summary>
        public static ElementId FindCropBoundaryId(Document doc, View view)
        {
            // The collector is limited to elements visible in the view; when several crop
            // boundaries match, the first returned is used.
            return new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_CropBoundary)
                .WhereElementIsNotElementType().ToElementIds().FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Overrides the crop boundary lines of each viewport's view (pattern, weight, colour) and
        /// reads the override back; pinned viewports and views without a crop boundary are skipped.
        /// </summary>
        public static ViewportLineRunSummary ApplyViewportBoundaryStyle(
            Document doc, IEnumerable<Viewport> viewports, ElementId patternId, int lineWeight, Color color,
            Action<int, int, string> progress = null, Func<bool> cancel = null)
        {
            var summary = new ViewportLineRunSummary();
            // Null entries are dropped before counting, so Total reflects only real viewports.
            var list = (viewports ?? Enumerable.Empty<Viewport>()).Where(v => v != null).ToList();
            summary.Total = list.Count;
            using (var t = new Transaction(doc, "Viewport Line: Style Boundaries"))
            {
                t.Start();
                for (int i = 0; i < list.Count; i++)
                {
                    if (cancel != null && cancel()) { t.RollBack(); throw new OperationCanceledException(); }
                    progress?.Invoke(i, list.Count, "Styling viewport boundaries...");
                    var vp = list[i];
                    var view = doc.GetElement(vp.ViewId) as View;
                    // Each viewport bumps exactly one counter: Failed for a missing view, an
                    // exception or an override that did not hold, SkippedLocked when pinned,
                    // SkippedNoCropElement when no crop boundary is found, Updated otherwise; the
                    // four therefore sum to Total unless cancelled.
                    if (view == null) { summary.Failed++; summary.Errors.Add("Viewport " + Ids.Value(vp.Id) + ": view not found."); continue; }
                    if (vp.Pinned) { summary.SkippedLocked++; summary.Errors.Add(ViewLabel(view) + ": viewport is pinned."); continue; }
                    var cropId = FindCropBoundaryId(doc, view);
                    if (Ids.SafeValue(cropId, 0) <= 0) { summary.SkippedNoCropElement++; summary.Errors.Add(ViewLabel(view) + ": no crop boundary."); continue; }
                    try
                    {
                        // Starting from the element's current overrides keeps any other override
                        // already set on the boundary in this view; only pattern, weight and
                        // colour are replaced.
                        var ogs = view.GetElementOverrides(cropId);
                        ogs.SetProjectionLinePatternId(patternId);
                        ogs.SetProjectionLineWeight(lineWeight);
                        ogs.SetProjectionLineColor(color);
                        view.SetElementOverrides(cropId, ogs);
                        // The override is read back after it is set; the row counts as updated
                        // when the stored line weight and pattern id match the requested ones.
                        var back = view.GetElementOverrides(cropId);
                        if (back.ProjectionLineWeight == lineWeight && Ids.SignedValue(back.ProjectionLinePatternId) == Ids.SignedValue(patternId)) summary.Updated++;
                        else { summary.Failed++; summary.Errors.Add(ViewLabel(view) + ": override did not hold."); }
                    }
                    catch (Exception ex) { summary.Failed++; summary.Errors.Add(ViewLabel(view) + ": " + ex.Message); }
                }
                // The commit keeps every override that was set, even when other rows failed.
                t.Commit();
            }
            return summary;
        }

        /// <summary>A read-only preview of a boundary style run: what each target viewport would get.</summary>
        public static Dictionary<string, object> InspectBoundaryStyleTargets(
            Document doc, IEnumerable<Viewport> viewports, string scope, string patternName, int lineWeight, string colorRgb, string lang, Func<bool> cancel = null)
        {
            // Opens no transaction and changes nothing; it runs the checks of
            // ApplyViewportBoundaryStyle in the same order.
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            var ops = new List<Dictionary<string, object>>();
            int affected = 0;
            foreach (var vp in viewports ?? Enumerable.Empty<Viewport>())
            {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                var view = doc.GetElement(vp.ViewId) as View;
                var sheet = doc.GetElement(vp.SheetId) as ViewSheet;
                // Status precedence matches the apply run: FAILED for a missing view, then
                // SKIP_LOCKED for a pinned viewport, then SKIP_NO_CROP, else WILL_STYLE, the only
                // status counted as affected.
                var status = view == null ? "FAILED" : vp.Pinned ? "SKIP_LOCKED" : Ids.SafeValue(FindCropBoundaryId(doc, view), 0) <= 0 ? "SKIP_NO_CROP" : "WILL_STYLE";
                if (status == "WILL_STYLE") affected++;
                // The note shows the requested style as one text, e.g. pattern Dash, weight 3 and
                // colorRgb "255,0,0" give "Dash / 3 / 255,0,0".
                ops.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["viewport_id"] = Ids.Value(vp.Id),
                    ["sheet_number"] = sheet?.SheetNumber ?? string.Empty,
                    ["view_name"] = view?.Name ?? string.Empty,
                    ["status"] = status,
                    ["note"] = patternName + " / " + lineWeight.ToString(CultureInfo.InvariantCulture) + " / " + colorRgb,
                });
            }
            // target_count counts every inspected viewport and affected_count only the WILL_STYLE
            // ones; the message is worded from those two numbers.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["kind"] = "style",
                ["scope"] = scope,
                ["pattern_name"] = patternName,
                ["line_weight"] = lineWeight,
                ["color_rgb"] = colorRgb,
                ["target_count"] = ops.Count,
                ["affected_count"] = affected,
                ["operations"] = ops,
                ["summary_message"] = isEn
                    ? $"Dry-Run: {affected} of {ops.Count} viewport boundary(ies) will be styled."
                    : $"Dry-Run: {ops.Count} viewport sınırından {affected} tanesine stil uygulanacak.",
            };
        }

        /// <summary>Selected mode: the selected viewports (a selected sheet gives all its viewports); otherwise the viewports on the active sheet.</summary>
        public static List<Viewport> CollectTargetViewports(Document doc, UIDocument uidoc, bool selectedOnly)
        {
            // Keyed by viewport id, so a viewport picked directly and also reached through its
            // selected sheet is listed once.
            var found = new Dictionary<long, Viewport>();
            void AddSheet(ViewSheet s)
            {
                foreach (var id in s.GetAllViewports()) if (doc.GetElement(id) is Viewport vp) found[Ids.Value(vp.Id)] = vp;
            }
            if (selectedOnly)
            {
                // A null UIDocument is treated as an empty selection; selected elements that are
                // neither viewports nor sheets are ignored.
                foreach (var id in uidoc?.Selection.GetElementIds() ?? new List<ElementId>())
                {
                    var el = doc.GetElement(id);
                    if (el is Viewport vp) found[Ids.Value(vp.Id)] = vp;
                    else if (el is ViewSheet s) AddSheet(s);
                }
            }
            else if (doc.ActiveView is ViewSheet active)
            {
                // Outside selected mode, an active view that is not a sheet adds nothing and the
                // returned list is empty.
                AddSheet(active);
            }
            return found.Values.ToList();
        }

        /// <summary>A sheet opens itself; a viewport opens its sheet (open_sheet) or its view; a view opens itself.</summary>
        public static string OpenSheetOrViewDirect(UIDocument uidoc, long elementId, bool preferSheet, string lang)
        {
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            var doc = uidoc.Document;
            // An id of zero or less resolves to nothing and ends in the ArgumentException below.
            var el = elementId > 0 ? doc.GetElement(Ids.Create(elementId)) : null;
            // preferSheet chooses between the viewport's sheet and its placed view; the result
            // still has to pass the view check.
            if (el is Viewport vp) el = preferSheet ? doc.GetElement(vp.SheetId) : doc.GetElement(vp.ViewId);
            // Templates are rejected along with any element that is not a view.
            if (!(el is View view) || view.IsTemplate)
            {
                throw new ArgumentException(isEn ? "No sheet or view to open for id " + elementId + "." : elementId + " kimliği için açılacak pafta veya görünüm yok.");
            }
            // Setting ActiveView opens or switches to the view in the Revit UI.
            uidoc.ActiveView = view;
            return isEn ? "Opened: " + ViewLabel(view) : "Açıldı: " + ViewLabel(view);
        }

        public static string ViewLabel(View view)
        {
            if (view == null) return string.Empty;
            // Sheets read as "number - name", other views as "view type: name", e.g. "FloorPlan:
            // Level 1".
            return view is ViewSheet s ? s.SheetNumber + " - " + s.Name : view.ViewType + ": " + view.Name;
        }

        public static string RenderSheetViewportHtmlString(IDictionary<string, object> report, string lang = "tr")
            => ViewportLineReportHtml.RenderBody(report, lang);

        /// <summary>Writes the audit page into the reports folder and returns its path (opened when asked).</summary>
        public static string RenderSheetViewportHtmlReport(IDictionary<string, object> report, bool openInBrowser = false)
        {
            // The saved page is always English and carries neither a settings nor a dry-run
            // section.
            var html = ViewportLineReportHtml.Render(report, "Sheet & Viewport Audit", null, null, "en");
            var name = "Sheet_Viewport_Audit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html";
            // When opening in a browser the path comes from ReportLauncher and nothing is written
            // to the reports folder here.
            if (openInBrowser) return ReportLauncher.OpenHtmlContent(name, html);
            var path = Path.Combine(UserConfig.UserDirectory("reports"), name);
            // The file is written through AtomicWrite; its name carries the local time to the
            // second, so two saves within one second share a path.
            UserConfig.AtomicWrite(path, html);
            return path;
        }

        /// <summary>One row per finding for CSV/XLSX export.</summary>
        public static Dictionary<string, object> BuildSheetViewportExportReport(IDictionary<string, object> report)
        {
            // headers and keys are parallel: the value under keys[i] fills column headers[i], so
            // both arrays must change together.
            var headers = new[] { "Sheet Number", "Sheet Name", "Viewport Id", "View Name", "View Type", "Scale", "Category", "Severity", "Drift (mm)", "Explanation", "Recommended Action" };
            var keys = new[] { "sheet_number", "sheet_name", "viewport_id", "view_name", "view_type", "scale", "category", "severity", "drift_mm", "explanation", "recommended_action" };
            var rows = new List<Dictionary<string, object>>();
            if (report != null && report.TryGetValue("findings", out var raw) && raw is IEnumerable findings)
            {
                foreach (var f in findings.OfType<IDictionary<string, object>>())
                {
                    var row = new Dictionary<string, object>(StringComparer.Ordinal);
                    // A missing or null value becomes an empty string, so every row has all eleven
                    // columns.
                    for (int i = 0; i < headers.Length; i++) row[headers[i]] = f.TryGetValue(keys[i], out var v) && v != null ? v : string.Empty;
                    rows.Add(row);
                }
            }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["title"] = "Sheet & Viewport Audit",
                ["tool"] = "Viewport Line",
                ["sheet_name"] = "Viewport Audit",
                ["headers"] = headers,
                ["rows"] = rows,
                ["numeric_columns"] = new[] { "Drift (mm)" },
            };
        }

        /// <summary>
        /// Returns fallback for a null dictionary, a missing or null value, or one Convert cannot
        /// turn into an int; a double is rounded by Convert, e.g. 2.6 gives 3.
        /// </summary>
        public static int GetInt(IDictionary<string, object> d, string key, int fallback)
        {
            if (d != null && d.TryGetValue(key, out var v) && v != null)
            {
                try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Same rules as GetInt with a 64-bit result; viewport ids in report rows are read with it.
        /// </summary>
        public static long GetLong(IDictionary<string, object> d, string key, long fallback)
        {
            if (d != null && d.TryGetValue(key, out var v) && v != null)
            {
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// A present non-null value is formatted with the invariant culture; otherwise fallback is
        /// returned.
        /// </summary>
        public static string GetString(IDictionary<string, object> d, string key, string fallback = "")
        {
            return d != null && d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? fallback : fallback;
        }
    }
}
