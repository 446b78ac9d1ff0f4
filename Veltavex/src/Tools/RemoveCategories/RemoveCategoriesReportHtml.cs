/*
 * Builds one self-contained HTML audit page for category visibility from category records, target
 * view records, optional lock information and an optional dry-run preview. Render first filters
 * the inputs and reads summary counts from the matrix helper, falling back to counts derived
 * locally. It then appends, in order, the head and CSS, the hero, the KPI cards, the group
 * breakdown, the lock box, the optional dry-run section and two capped tables, all into a single
 * StringBuilder. The finished text goes through a branding step before it is returned. GetStr and
 * ToInt read loosely typed dictionary values with fallbacks, and Esc converts and escapes every
 * dynamic value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>
    /// Generates an HTML audit report for Remove Categories (V/G visibility) actions.
    /// </summary>
    public static class RemoveCategoriesReportHtml
    {
        /// <summary>
        /// Render full visibility audit as HTML report string.
        /// </summary>
        public static string Render(
            IEnumerable<IDictionary<string, object>> categoryRecords,
            IEnumerable<IDictionary<string, object>> targetRecords,
            IDictionary<string, object>? lockInfo = null,
            IDictionary<string, object>? dryRunPreview = null,
            int undoCount = 0,
            int redoCount = 0,
            string modelTitle = "Revit BIM Model",
            string lang = "tr")
        {
            // Only "en" selects English, ignoring case and surrounding whitespace; null, empty or
            // any other code such as "de" falls back to Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Every visible label goes through this helper, so the whole page switches language
            // without any other branching.
            string T(string tr, string en) => isEn ? en : tr;

            // The language code is reduced to exactly "en" or "tr", so neither the html lang
            // attribute nor the gauge helper ever receives the raw input.
            string langCode = isEn ? "en" : "tr";

            // Null sequences become empty lists and null records are dropped, so later Count, Take
            // and GetStr calls never meet a null dictionary; ToList also enumerates each input
            // only once.
            var cats = (categoryRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Where(c => c != null).ToList();
            var targets = (targetRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Where(t => t != null).ToList();

            // Each count below prefers the summary dictionary and uses the locally derived value
            // only when the key is missing or cannot be converted.
            var matrix = CategorySelectionPlan.SummarizeCategoryVisibilityMatrix(cats, targets);
            int catCount = ToInt(matrix, "category_count", cats.Count);
            int targetCount = ToInt(matrix, "target_count", targets.Count);
            int templateTargets = ToInt(matrix, "template_target_count", 0);
            // The fallback is targets minus templates, clamped at zero: 5 targets with 2 templates
            // gives 3 views, and a template count above the target count gives 0.
            int viewTargets = ToInt(matrix, "view_target_count", Math.Max(0, targetCount - templateTargets));
            // The fallback is the full category-by-target product, for example 120 categories and
            // 5 targets give 600 cells.
            int totalCombos = ToInt(matrix, "total_combinations", catCount * targetCount);

            // The same IsHiddenRecord test drives the group table and the row badges, so this KPI
            // equals the sum of the group table's Hidden column.
            int hiddenCount = cats.Count(IsHiddenRecord);

            // The page shows as locked only when "is_locked" holds a boxed bool that is true; a
            // string "true" or a number leaves it unlocked.
            bool isLocked = lockInfo != null && lockInfo.TryGetValue("is_locked", out var il) && il is bool b ? b : false;
            // Without lock info, the view name shows as "-" and the template name and Turkish
            // warning stay empty.
            string lockedView = lockInfo != null ? GetStr(lockInfo, "active_view_name", "-") : "-";
            string lockedTemplate = lockInfo != null ? GetStr(lockInfo, "template_name", string.Empty) : string.Empty;
            string lockWarning = lockInfo != null ? GetStr(lockInfo, "warning_tr", string.Empty) : string.Empty;

            // A blank or whitespace title falls back to the default; otherwise the title is
            // trimmed before it is escaped into the title tag and the heading.
            string title = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();

            // The gauge uses the resolved counts, which may come from the summary or from the
            // fallbacks above.
            string gaugeSvg = CategorySelectionPlan.RenderCategoryVisibilityMatrixGaugeSvg(
                catCount, targetCount, langCode);

            var groupBreakdown = BuildGroupBreakdown(cats, isEn);

            var sb = new StringBuilder();
            // All styling is inline in the head, so the saved file renders without any external
            // stylesheet.
            sb.Append("<!DOCTYPE html><html lang='").Append(langCode).Append("'><head><meta charset='utf-8' />");
            sb.Append("<title>").Append(Esc(title)).Append(" — ").Append(Esc(T("V/G Kategori Görünürlük Denetim Raporu", "V/G Category Visibility Audit Report"))).Append("</title>");
            sb.Append("<style>");
            sb.Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good-bg:#DCFCE7;--good-ink:#166534;--warn-bg:#FEF3C7;--warn-ink:#92400E;--bad-bg:#FEE2E2;--bad-ink:#991B1B;}");
            // The dark palette applies only when the root html element carries the prm-dark class
            // or data-theme='dark'; nothing in this method sets either.
            sb.Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good-bg:rgba(16,185,129,0.22);--good-ink:#6EE7B7;--warn-bg:rgba(245,158,11,0.22);--warn-ink:#FCD34D;--bad-bg:rgba(239,68,68,0.22);--bad-ink:#FCA5A5;}");
            sb.Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}");
            sb.Append(".rpt-wrap{max-width:1240px;margin:0 auto;}");
            sb.Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}");
            sb.Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}");
            sb.Append(".rpt-meta-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}");
            sb.Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}");
            sb.Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(180px,1fr));gap:12px;margin-bottom:16px;}");
            sb.Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}");
            sb.Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}");
            sb.Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}");
            sb.Append(".rpt-kpi-sub{font-size:11px;color:var(--muted);margin-top:2px;}");
            sb.Append(".rpt-grid{display:grid;grid-template-columns:1.25fr 1fr;gap:14px;margin-bottom:16px;}");
            sb.Append("@media(max-width:900px){.rpt-grid{grid-template-columns:1fr;}}");
            sb.Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}");
            sb.Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}");
            sb.Append("table{border-collapse:collapse;width:100%;font-size:12px;}");
            sb.Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}");
            sb.Append("td{padding:7px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}");
            sb.Append(".badge-ok{background:var(--good-bg);color:var(--good-ink);padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
            sb.Append(".badge-warn{background:var(--warn-bg);color:var(--warn-ink);padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
            sb.Append(".badge-bad{background:var(--bad-bg);color:var(--bad-ink);padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
            sb.Append(".rc-bar-track{height:7px;background:var(--alt);border-radius:999px;overflow:hidden;border:1px solid var(--line);}");
            sb.Append(".rc-bar-fill{height:100%;background:var(--brand);border-radius:999px;}");
            sb.Append(".rc-lock-box{padding:11px 14px;border-radius:9px;border:1px solid var(--line);background:var(--alt);font-size:12.5px;}");
            sb.Append(".rc-lock-box.is-locked{background:var(--warn-bg);color:var(--warn-ink);border-color:#F59E0B;}");
            sb.Append(".rc-note{font-size:12px;color:var(--muted);margin-top:8px;}");
            sb.Append("@page{size:A4 landscape;margin:12mm;}");
            // In print, the page uses a white background and print-color-adjust keeps the hero
            // gradient, which browsers would otherwise drop.
            sb.Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}");
            sb.Append("</style></head><body><div class='rpt-wrap'>");

            // Hero
            sb.Append("<header class='rpt-hero'><div>");
            sb.Append("<h1>").Append(Esc(title)).Append(" — ").Append(Esc(T("V/G Kategori Görünürlük Denetim Raporu", "V/G Category Visibility Audit Report"))).Append("</h1>");
            // The timestamp uses local time with invariant formatting, so the date separators do
            // not change with the thread culture.
            sb.Append("<p>").Append(Esc(T("Tarih", "Generated"))).Append(": ").Append(Esc(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append(" &bull; ").Append(Esc(T("Aktif Görünüm", "Active View"))).Append(": <code>").Append(Esc(lockedView)).Append("</code>").Append("</p>");
            sb.Append("<div class='rpt-meta-pills'>");
            sb.Append("<span class='rpt-pill'>").Append(Esc(isLocked ? T("Şablon Kilidi: Kilitli", "Template Lock: Locked") : T("Şablon Kilidi: Serbest", "Template Lock: Unlocked"))).Append("</span>");
            sb.Append("<span class='rpt-pill'>Undo: ").Append(undoCount.ToString(CultureInfo.InvariantCulture)).Append(" / Redo: ").Append(redoCount.ToString(CultureInfo.InvariantCulture)).Append("</span>");
            // The gauge SVG is appended as raw markup rather than through Esc, because escaping it
            // would show the SVG source as text.
            sb.Append("</div></div><div style='min-width:300px;max-width:380px;flex-shrink:0;'>").Append(gaugeSvg).Append("</div></header>");

            // KPIs
            sb.Append("<div class='rpt-kpis'>");
            sb.Append(KpiCard(T("Toplam Kategori", "Total Categories"), catCount.ToString(CultureInfo.InvariantCulture), T("Model / Annotation / Analytical / Imports", "Model / Annotation / Analytical / Imports")));
            sb.Append(KpiCard(T("Aktif Görünümde Gizli", "Hidden in Active View"), hiddenCount.ToString(CultureInfo.InvariantCulture), T("Mevcut V/G Durumu", "Current V/G State")));
            // The sub-line is built by interpolation and then escaped inside KpiCard.
            sb.Append(KpiCard(T("Hedef Görünüm / Şablon", "Target Views / Templates"), targetCount.ToString(CultureInfo.InvariantCulture), $"{templateTargets} {T("şablon", "templates")} / {viewTargets} {T("görünüm", "views")}"));
            sb.Append(KpiCard(T("Matris Hücresi", "Matrix Cells"), totalCombos.ToString(CultureInfo.InvariantCulture), T("Kategori x Hedef", "Category x Target")));
            sb.Append("</div>");

            // Group Breakdown
            sb.Append("<div class='rpt-grid'>");
            sb.Append("<section class='rpt-section'><h2>").Append(Esc(T("Kategori Grubu Dağılımı", "Category Group Breakdown"))).Append("</h2>");
            sb.Append("<table><thead><tr><th>").Append(Esc(T("Grup", "Group"))).Append("</th><th>").Append(Esc(T("Toplam", "Total"))).Append("</th><th>").Append(Esc(T("Gizli", "Hidden"))).Append("</th><th>").Append(Esc(T("Görünür", "Visible"))).Append("</th><th>").Append(Esc(T("Gizli %", "Hidden %"))).Append("</th></tr></thead><tbody>");
            // The rows follow BuildGroupBreakdown's fixed order, and all four groups appear even
            // when a group is empty.
            foreach (var group in groupBreakdown)
            {
                // The percentage is rounded to one decimal, and a group with no records shows 0.0
                // instead of dividing by zero; for example 7 hidden of 40 gives 17.5.
                double pctHidden = group.Total > 0 ? Math.Round((group.Hidden * 100.0) / group.Total, 1) : 0.0;
                sb.Append("<tr><td><strong>").Append(Esc(group.Label)).Append("</strong></td>");
                sb.Append("<td>").Append(group.Total.ToString(CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(group.Hidden.ToString(CultureInfo.InvariantCulture)).Append("</td>");
                // A record counts as hidden only after it has counted toward the total, so this
                // difference is never negative before the clamp.
                sb.Append("<td>").Append(Math.Max(0, group.Total - group.Hidden).ToString(CultureInfo.InvariantCulture)).Append("</td>");
                // One formatted value sets both the bar width and its label; the invariant "0.0"
                // format keeps a dot as the decimal separator, so the CSS width stays valid under
                // cultures that use commas.
                sb.Append("<td><div style='display:flex;align-items:center;gap:8px;'><div class='rc-bar-track' style='flex:1;'><div class='rc-bar-fill' style='width:").Append(pctHidden.ToString("0.0", CultureInfo.InvariantCulture)).Append("%'></div></div><span>").Append(pctHidden.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</span></div></td></tr>");
            }
            sb.Append("</tbody></table></section>");

            // Lock Status
            sb.Append("<section class='rpt-section'><h2>").Append(Esc(T("Görünüm Şablon Kilidi Denetimi", "View Template Lock Audit"))).Append("</h2>");
            // The is-locked class switches the box to the warning colours.
            sb.Append("<div class='rc-lock-box").Append(isLocked ? " is-locked" : string.Empty).Append("'>");
            if (isLocked)
            {
                // English always builds the sentence from the view and template names. Turkish
                // uses the supplied warning_tr when it is non-empty and otherwise builds an
                // equivalent sentence.
                string warnText = isEn
                    ? $"Active view '{lockedView}' is governed by View Template '{lockedTemplate}'."
                    : (string.IsNullOrEmpty(lockWarning) ? $"Aktif görünüm '{lockedView}', '{lockedTemplate}' View Template'i tarafından kilitlidir." : lockWarning);
                // An empty template name is shown as the generic "View Template".
                sb.Append("<strong>").Append(Esc(T("Kilitli Şablon", "Locked Template"))).Append(": ").Append(Esc(string.IsNullOrEmpty(lockedTemplate) ? "View Template" : lockedTemplate)).Append("</strong>");
                sb.Append("<p style='margin:6px 0 0 0;'>").Append(Esc(warnText)).Append("</p>");

                // Any enumerable is accepted except a string, which would otherwise be iterated
                // character by character.
                if (lockInfo != null && lockInfo.TryGetValue("controlled_groups", out var ctrlObj) && ctrlObj is IEnumerable enumColl && ctrlObj is not string)
                {
                    var groups = new List<string>();
                    foreach (var g in enumColl)
                    {
                        // Each entry is converted and trimmed, and blank entries are skipped, so
                        // the whole line is left out when nothing remains.
                        string clean = TurkishText.ToUnicode(g, sanitizeColorText: true).Trim();
                        if (!string.IsNullOrEmpty(clean))
                        {
                            groups.Add(clean);
                        }
                    }
                    if (groups.Count > 0)
                    {
                        sb.Append("<p style='margin:6px 0 0 0;'><strong>").Append(Esc(T("Kontrol Edilen V/G Grupları", "Controlled V/G Groups"))).Append(":</strong> ").Append(Esc(string.Join(", ", groups))).Append("</p>");
                    }
                }
            }
            else
            {
                sb.Append("<strong>").Append(Esc(T("Kilit Yok — Doğrudan V/G Düzenlenebilir", "Unlocked — Direct V/G Editing Available"))).Append("</strong>");
                sb.Append("<p style='margin:6px 0 0 0;'>").Append(Esc(T("Aktif görünüm üzerinde V/G kategori görünürlüğü herhangi bir View Template tarafından kilitlenmiyor.", "Active view V/G category visibility is not locked by an assigned View Template."))).Append("</p>");
            }
            sb.Append("</div></section></div>");

            // The dry-run section appears only when a preview is passed; missing or unconvertible
            // counts show as 0.
            if (dryRunPreview != null)
            {
                int willHide = ToInt(dryRunPreview, "will_hide_count", 0);
                int willUnhide = ToInt(dryRunPreview, "will_unhide_count", 0);
                int alreadySet = ToInt(dryRunPreview, "already_set_count", 0);
                int lockedDryRun = ToInt(dryRunPreview, "template_locked_count", 0);

                sb.Append("<section class='rpt-section'><h2>").Append(Esc(T("Son Dry-Run Simülasyon Özeti", "Latest Dry-Run Simulation Summary"))).Append("</h2>");
                sb.Append("<p style='margin:0 0 8px 0;'>").Append(Esc(T("Gizlenecek", "Will Hide"))).Append(": <strong>").Append(willHide.ToString(CultureInfo.InvariantCulture)).Append("</strong> &bull; ")
                  .Append(Esc(T("Gösterilecek", "Will Unhide"))).Append(": <strong>").Append(willUnhide.ToString(CultureInfo.InvariantCulture)).Append("</strong> &bull; ")
                  .Append(Esc(T("Zaten Aynı", "Already Set"))).Append(": <strong>").Append(alreadySet.ToString(CultureInfo.InvariantCulture)).Append("</strong> &bull; ")
                  .Append(Esc(T("Şablon Kilitli", "Template-Locked"))).Append(": <strong>").Append(lockedDryRun.ToString(CultureInfo.InvariantCulture)).Append("</strong></p>");

                // The same non-string guard applies here as for controlled_groups.
                if (dryRunPreview.TryGetValue("preview_rows", out var rowsObj) && rowsObj is IEnumerable previewRowsCol && rowsObj is not string)
                {
                    // Only dictionary-shaped entries are kept, and only the first 100 of them,
                    // with no note about the rest; entries of any other type are skipped.
                    var rows = previewRowsCol.OfType<IDictionary<string, object>>().Take(100).ToList();
                    if (rows.Count > 0)
                    {
                        sb.Append("<table><thead><tr><th>").Append(Esc(T("Hedef", "Target"))).Append("</th><th>").Append(Esc(T("Kategori ID", "Category ID"))).Append("</th><th>").Append(Esc(T("Kategori", "Category"))).Append("</th><th>").Append(Esc(T("Değişim", "Transition"))).Append("</th></tr></thead><tbody>");
                        foreach (var row in rows)
                        {
                            sb.Append("<tr><td>").Append(Esc(GetStr(row, "target_name", ""))).Append("</td><td><code>").Append(Esc(GetStr(row, "category_id", ""))).Append("</code></td><td>").Append(Esc(GetStr(row, "category_name", ""))).Append("</td><td>").Append(Esc(GetStr(row, "before_state", ""))).Append(" &rarr; <strong>").Append(Esc(GetStr(row, "after_state", ""))).Append("</strong></td></tr>");
                        }
                        sb.Append("</tbody></table>");
                    }
                }
                sb.Append("</section>");
            }

            // Category spreadsheet
            sb.Append("<section class='rpt-section'><h2>").Append(Esc(T($"Kategori V/G Görünürlük Matrisi ({cats.Count})", $"Category V/G Visibility Matrix ({cats.Count})"))).Append("</h2>");
            // The heading uses the filtered record count, while the KPI card may show a count
            // taken from the summary, so the two numbers can differ.
            if (cats.Count == 0)
            {
                sb.Append("<p class='rc-note'>").Append(Esc(T("Kategori kaydı bulunamadı.", "No category records found."))).Append("</p>");
            }
            else
            {
                // The cap bounds the page size; rows past 1500 are left out, and a note below this
                // table reports the total.
                const int CategoryTableRowCap = 1500;
                sb.Append("<table><thead><tr><th>").Append(Esc(T("Kategori ID", "Category ID"))).Append("</th><th>").Append(Esc(T("Kategori / Alt Kategori", "Category / Subcategory"))).Append("</th><th>").Append(Esc(T("Sekme", "Tab"))).Append("</th><th>").Append(Esc(T("Üst Kategori", "Parent"))).Append("</th><th>").Append(Esc(T("Aktif Görünüm Durumu", "Active View State"))).Append("</th></tr></thead><tbody>");
                foreach (var rec in cats.Take(CategoryTableRowCap))
                {
                    // The prefixed key is tried first and the short key second; because GetStr
                    // treats an empty string as missing, an empty category_id also falls back to
                    // id.
                    string cid = GetStr(rec, "category_id", GetStr(rec, "id", ""));
                    string cname = GetStr(rec, "category_name", GetStr(rec, "name", ""));
                    string cgroup = GetStr(rec, "category_group", "model");
                    string cparent = GetStr(rec, "parent_name", "-");
                    // A record with no state is displayed as Visible and gets the ok badge.
                    string cstate = GetStr(rec, "active_state", "Visible");

                    // A hidden state takes precedence and gives the warning badge. Otherwise, a
                    // state containing "Unsupported" anywhere, in any case, gives the bad badge,
                    // and every other state is ok.
                    string badgeClass = IsHiddenRecord(rec) ? "badge-warn" : (cstate.IndexOf("Unsupported", StringComparison.OrdinalIgnoreCase) >= 0 ? "badge-bad" : "badge-ok");

                    sb.Append("<tr><td><code>").Append(Esc(cid)).Append("</code></td><td>").Append(Esc(cname)).Append("</td><td>").Append(Esc(cgroup)).Append("</td><td>").Append(Esc(cparent)).Append("</td><td><span class='").Append(badgeClass).Append("'>").Append(Esc(cstate)).Append("</span></td></tr>");
                }
                sb.Append("</tbody></table>");
                // The note appears only when rows were dropped: 1800 records show 1500 rows and a
                // note giving the total of 1800.
                if (cats.Count > CategoryTableRowCap)
                {
                    sb.Append("<p class='rc-note'>").Append(Esc(T($"İlk {CategoryTableRowCap} kategori gösterildi (toplam {cats.Count}). Tam matris için CSV/XLSX aktarın.", $"First {CategoryTableRowCap} categories shown (total {cats.Count}). Export CSV/XLSX for full matrix."))).Append("</p>");
                }
            }
            sb.Append("</section>");

            // Targets spreadsheet
            sb.Append("<section class='rpt-section'><h2>").Append(Esc(T($"Hedef Görünüm & Şablonlar ({targets.Count})", $"Target Views & View Templates ({targets.Count})"))).Append("</h2>");
            if (targets.Count == 0)
            {
                sb.Append("<p class='rc-note'>").Append(Esc(T("Hedef görünüm bulunamadı.", "No target views found."))).Append("</p>");
            }
            else
            {
                // Targets are capped at 500 rows, and unlike the category table, no note is
                // written when rows are dropped.
                const int TargetTableRowCap = 500;
                sb.Append("<table><thead><tr><th>ID</th><th>").Append(Esc(T("Görünüm / Şablon Adı", "View / Template Name"))).Append("</th><th>").Append(Esc(T("Tür", "Kind"))).Append("</th><th>").Append(Esc(T("Görünüm Tipi", "View Type"))).Append("</th><th>").Append(Esc(T("Atanmış Şablon", "Assigned Template"))).Append("</th></tr></thead><tbody>");
                foreach (var target in targets.Take(TargetTableRowCap))
                {
                    string tid = GetStr(target, "target_id", GetStr(target, "id", ""));
                    string tname = GetStr(target, "target_name", GetStr(target, "name", ""));
                    string tkind = GetStr(target, "kind", "View");
                    string tview = GetStr(target, "view_type", "-");
                    string ttemplate = GetStr(target, "template_name", "-");
                    // The lock flag is judged by PyText.Truthy, so it does not need to be a bool;
                    // a missing key counts as not locked.
                    bool tlocked = target.TryGetValue("template_locked", out var tl) && PyText.Truthy(tl);

                    sb.Append("<tr><td><code>").Append(Esc(tid)).Append("</code></td><td>").Append(Esc(tname)).Append("</td><td>").Append(Esc(tkind)).Append("</td><td>").Append(Esc(tview)).Append("</td><td>")
                      .Append(tlocked ? $"<span class='badge-warn'>{Esc(ttemplate)}</span>" : Esc(ttemplate))
                      .Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</section></div></body></html>");

            // The caller receives the output of the branding injection, not the raw builder text.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
        }

        /// <summary>
        /// Each value is first converted with TurkishText.ToUnicode with colour-text sanitizing and
        /// is then HTML-escaped with quote escaping enabled, so the result can also sit inside
        /// attribute values.
        /// </summary>
        private static string Esc(object? val)
        {
            return PyText.HtmlEscape(TurkishText.ToUnicode(val, sanitizeColorText: true), quote: true);
        }

        /// <summary>
        /// The breakdown always returns the four defined groups in their defined order, with each
        /// label chosen by language and a total and hidden count for each group.
        /// </summary>
        private static List<(string Key, string Label, int Total, int Hidden)> BuildGroupBreakdown(IEnumerable<IDictionary<string, object>> cats, bool isEn)
        {
            var definitions = new[]
            {
                ("model", "Model Kategorileri", "Model Categories"),
                ("annotation", "Açıklama (Annotation)", "Annotation Categories"),
                ("analytical", "Analitik Model", "Analytical Model"),
                ("imports", "İthalatlar (Imports / DWG)", "Imports (CAD / DWG)")
            };

            // Each group key maps to a two-slot array: slot 0 holds the total and slot 1 the
            // hidden count. Keys are matched ordinally after the lowercasing below.
            var counts = definitions.ToDictionary(s => s.Item1, _ => new int[2], StringComparer.Ordinal);

            foreach (var rec in cats)
            {
                // A missing group defaults to "model", and the value is trimmed and lower-cased,
                // so " Annotation " and "ANNOTATION" count together.
                string group = GetStr(rec, "category_group", "model").Trim().ToLowerInvariant();
                // An unknown group such as "links" is counted under model, so the four rows always
                // add up to the full record count.
                if (!counts.ContainsKey(group))
                {
                    group = "model";
                }

                counts[group][0]++;
                if (IsHiddenRecord(rec))
                {
                    counts[group][1]++;
                }
            }

            return definitions.Select(s =>
                (s.Item1, isEn ? s.Item3 : s.Item2, counts[s.Item1][0], counts[s.Item1][1])).ToList();
        }

        /// <summary>
        /// The trimmed state must exactly equal Hidden or Gizli, ignoring case; a state such as
        /// "Partially Hidden" does not count as hidden.
        /// </summary>
        private static bool IsHiddenRecord(IDictionary<string, object> rec)
        {
            string state = GetStr(rec, "active_state", string.Empty).Trim();
            return string.Equals(state, "Hidden", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(state, "Gizli", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The card escapes its own text with PyText.HtmlEscape and skips the TurkishText
        /// conversion that Esc performs, so callers pass plain strings.
        /// </summary>
        private static string KpiCard(string label, string val, string sub)
        {
            return $"<div class='rpt-kpi'>" +
                   $"<div class='rpt-kpi-lbl'>{PyText.HtmlEscape(label, quote: true)}</div>" +
                   $"<div class='rpt-kpi-val'>{PyText.HtmlEscape(val, quote: true)}</div>" +
                   $"<div class='rpt-kpi-sub'>{PyText.HtmlEscape(sub, quote: true)}</div>" +
                   $"</div>";
        }

        /// <summary>
        /// A missing key, a null value, and a value that converts to an empty string all return the
        /// fallback, which lets callers chain lookups such as category_id, then id, then "".
        /// </summary>
        private static string GetStr(IDictionary<string, object> dict, string key, string fallback = "")
        {
            if (dict.TryGetValue(key, out var v) && v != null)
            {
                string s = TurkishText.ToUnicode(v, sanitizeColorText: true);
                if (!string.IsNullOrEmpty(s))
                {
                    return s;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Any value Convert.ToInt32 accepts is used, including numeric strings and boxed numbers;
        /// any exception from the conversion, for example on "abc" or an out-of-range number,
        /// returns the fallback.
        /// </summary>
        private static int ToInt(IDictionary<string, object> dict, string key, int fallback = 0)
        {
            if (dict.TryGetValue(key, out var v) && v != null)
            {
                try
                {
                    // Doubles are rounded to the nearest even integer, so 2.5 becomes 2 and 3.5
                    // becomes 4; numeric strings are parsed with the invariant culture.
                    return System.Convert.ToInt32(v, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return fallback;
                }
            }
            return fallback;
        }
    }
}
