/*
 * Builds a printable HTML audit report, in Turkish or English, from loosely typed dictionaries: an
 * audit summary whose views rows carry the snake_case keys that PlanUnderlayStatus.ToDictionary
 * emits, an optional dry-run plan, and studio options. Render takes counts from the summary when
 * they are present and otherwise derives them from the rows. It then writes a hero header with a
 * gauge, KPI cards, an optional dry-run table and the per-view audit table into one StringBuilder.
 * The private helpers turn missing keys, nulls and unconvertible values into fallbacks or empty
 * lists. H escapes model text before it is appended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.UnderlayViewPrep;

public static class UnderlayViewPrepReportHtml
{
    /// <summary>
    /// A null auditSummary still renders a full page: total is 0, readiness shows 100.0% and the
    /// table section shows the no-views message.
    /// </summary>
    public static string Render(
        IDictionary<string, object?>? auditSummary,
        IDictionary<string, object?>? dryRunPlan = null,
        IDictionary<string, object?>? options = null,
        string modelTitle = "Revit BIM Model",
        string lang = "tr")
    {
        // A null lang becomes empty. Only a value equal to "en" after trimming, ignoring case (for
        // example " EN "), selects English; every other value gives Turkish.
        var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        // T takes the Turkish text first and returns its second argument only in English mode.
        string T(string tr, string fi) => isEn ? fi : tr;
        var langCode = isEn ? "en" : "tr";

        // The fallback empty dictionary lets every lookup below take its fallback path instead of
        // needing null checks.
        var data = auditSummary ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        var views = ExtractRows(data, "views");
        // Summary values win over values derived from the rows; total falls back to the number of
        // rows extracted.
        var total = ToInt(data, "total_views", views.Count);
        // The fallback counts a row as clean when has_active_underlay is missing or falsy, which
        // is the exact complement of the withUl fallback. When both keys are absent, clean plus
        // withUl therefore equals views.Count.
        var clean = ToInt(data, "clean_count", views.Count(r => !r.TryGetValue("has_active_underlay", out var h) || !PyText.Truthy(h)));
        var withUl = ToInt(data, "underlay_active_count", views.Count(r => r.TryGetValue("has_active_underlay", out var h) && PyText.Truthy(h)));
        var tplLocked = ToInt(data, "template_locked_count", views.Count(r => r.TryGetValue("template_locks_underlay", out var h) && PyText.Truthy(h)));
        var sheeted = ToInt(data, "sheeted_count", views.Count(r => r.TryGetValue("is_on_sheet", out var h) && PyText.Truthy(h)));
        // These two counts have no row-based fallback and show 0 when the summary lacks them.
        var coordCount = ToInt(data, "rcp_mep_coordination_underlay_count", 0);
        var highRiskCount = ToInt(data, "high_risk_print_underlay_count", 0);
        // Percentage rounded to one decimal: 6 clean of 8 gives 75.0. A total of 0 is treated as
        // fully ready (100.0) instead of dividing by zero.
        var pct = total > 0 ? Math.Round(clean * 100.0 / total, 1) : 100.0;

        // Options go through the shared normalizer first. GetStr then falls back to duplicate, an
        // empty prefix and the default working suffix when a key is missing or converts to an
        // empty string.
        var opt = UnderlayViewPrepRules.NormalizeStudioOptions(options);
        var actionMode = GetStr(opt, "action_mode", "duplicate");
        var prefix = GetStr(opt, "working_prefix", string.Empty);
        var suffix = GetStr(opt, "working_suffix", " - Working (No Underlay)");
        // A crop flag is on only when its key exists and its value is truthy, so a missing key
        // reads as OFF.
        var cropOn = opt.TryGetValue("crop_enabled", out var cv1) && PyText.Truthy(cv1);
        var visOn = opt.TryGetValue("crop_visible", out var cv2) && PyText.Truthy(cv2);
        var annOn = opt.TryGetValue("annotation_crop", out var cv3) && PyText.Truthy(cv3);

        // A blank or whitespace title falls back to the generic name, and the resulting text is
        // used in both the title element and the heading.
        var modelSafe = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();

        // The gauge is built from the same counts as the KPI cards and is appended unescaped,
        // because it is markup.
        var gaugeSvg = UnderlayViewPrepRules.RenderComplianceGaugeSvg(total, clean, withUl, tplLocked, langCode);

        var sb = new StringBuilder();
        // langCode goes into the html lang attribute, so the document language matches the chosen
        // text.
        sb.Append("<!DOCTYPE html><html lang='").Append(langCode).Append("'><head><meta charset='utf-8' />");
        sb.Append("<title>").Append(H(modelSafe)).Append(" — ").Append(H(T("Altlık & Çalışma Görünümü Denetim Raporu", "Underlay & Working View Audit Report"))).Append("</title>");
        sb.Append("<style>");
        sb.Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good-bg:#DCFCE7;--good-ink:#166534;--warn-bg:#FEF3C7;--warn-ink:#92400E;--bad-bg:#FEE2E2;--bad-ink:#991B1B;}");
        // The dark palette applies only when the html element has the prm-dark class or
        // data-theme='dark'. Render sets neither, so the :root light palette is used unless the
        // page is marked later.
        sb.Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good-bg:rgba(16,185,129,0.22);--good-ink:#6EE7B7;--warn-bg:rgba(245,158,11,0.22);--warn-ink:#FCD34D;--bad-bg:rgba(239,68,68,0.22);--bad-ink:#FCA5A5;}");
        sb.Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}");
        sb.Append(".rpt-wrap{max-width:1240px;margin:0 auto;}");
        sb.Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}");
        sb.Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}");
        sb.Append(".rpt-meta-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}");
        sb.Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}");
        sb.Append(".rpt-gauge-wrap{min-width:300px;max-width:420px;background:rgba(255,255,255,0.12);border:1px solid rgba(255,255,255,0.22);border-radius:10px;padding:10px 12px;color:#F8FAFC;}");
        sb.Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(175px,1fr));gap:12px;margin-bottom:16px;}");
        sb.Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}");
        sb.Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}");
        sb.Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}");
        sb.Append(".rpt-kpi-sub{font-size:11px;color:var(--muted);margin-top:2px;}");
        sb.Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}");
        sb.Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}");
        sb.Append("table{border-collapse:collapse;width:100%;font-size:12px;}");
        sb.Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}");
        sb.Append("td{padding:7px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}");
        sb.Append(".badge-ok{background:var(--good-bg);color:var(--good-ink);padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
        sb.Append(".badge-warn{background:var(--warn-bg);color:var(--warn-ink);padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
        sb.Append(".badge-bad{background:var(--bad-bg);color:var(--bad-ink);padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
        sb.Append(".up-note{font-size:12px;color:var(--muted);margin-top:8px;}");
        sb.Append("@page{size:A4 landscape;margin:12mm;}");
        // Printing drops the page background and padding, while the hero keeps its gradient
        // through print-color-adjust.
        sb.Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}");
        sb.Append("</style></head><body><div class='rpt-wrap'>");

        // Hero
        sb.Append("<header class='rpt-hero'><div>");
        sb.Append("<h1>").Append(H(modelSafe)).Append(" — ").Append(H(T("Altlık & Çalışma Görünümü Denetim Raporu", "Underlay & Working View Audit Report")))
            .Append("</h1>");
        // Uses the local clock formatted with the invariant culture, so the timestamp layout does
        // not depend on the machine's culture settings.
        sb.Append("<p>").Append(H(T("Tarih", "Generated"))).Append(": ")
            .Append(H(DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)))
            .Append(" &bull; ").Append(H(T("Mod", "Mode"))).Append(": <code>").Append(H(actionMode)).Append("</code>")
            .Append("</p>");
        sb.Append("<div class='rpt-meta-pills'>");
        // An empty prefix is shown as (None) rather than as a blank pill.
        sb.Append("<span class='rpt-pill'>").Append(H(T("Önek", "Prefix"))).Append(": ").Append(H(string.IsNullOrEmpty(prefix) ? T("(Yok)", "(None)") : prefix)).Append("</span>");
        sb.Append("<span class='rpt-pill'>").Append(H(T("Sonek", "Suffix"))).Append(": ").Append(H(suffix)).Append("</span>");
        // This pill shows the requested crop options. The per-view crop state appears separately
        // in the audit table's crop column.
        sb.Append("<span class='rpt-pill'>Crop: ").Append(cropOn ? "ON" : "OFF").Append(" | Visible: ").Append(visOn ? "ON" : "OFF").Append(" | Ann: ").Append(annOn ? "ON" : "OFF").Append("</span>");
        sb.Append("</div></div>");
        sb.Append("<div class='rpt-gauge-wrap'>").Append(gaugeSvg).Append("</div>");
        sb.Append("</header>");

        // KPI cards
        sb.Append("<div class='rpt-kpis'>");
        // Each numeric value is formatted with the invariant culture, and KpiCard escapes all
        // three texts itself.
        sb.Append(KpiCard(T("Toplam Kat Planı", "Total Plan Views"), total.ToString(System.Globalization.CultureInfo.InvariantCulture), T("Kat & Tavan Planları", "Floor & Ceiling Plans")));
        sb.Append(KpiCard(T("Temizlik Hazırlığı", "Clean Readiness"), pct.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%", $"{clean} / {total} {T("temiz", "clean")}"));
        sb.Append(KpiCard(T("Altlığı Açık Planlar", "Active Underlay Plans"), withUl.ToString(System.Globalization.CultureInfo.InvariantCulture), $"{T("Baskı Riski", "Print Risk")}: {highRiskCount} | RCP/MEP: {coordCount}"));
        sb.Append(KpiCard(T("Şablon Kilitli", "Template-Locked"), tplLocked.ToString(System.Globalization.CultureInfo.InvariantCulture), T("View Template Kilidi", "Underlay Controlled")));
        sb.Append(KpiCard(T("Paftadaki Planlar", "Sheeted Plans"), sheeted.ToString(System.Globalization.CultureInfo.InvariantCulture), T("Pafta Yerleşimi", "Placed on Sheet")));
        sb.Append("</div>");

        // Dry-run section
        if (dryRunPlan != null)
        {
            // The dry-run counts are read from summary keys and are not recomputed from the
            // operations list. A missing or unconvertible value shows 0.
            var dupCt = ToInt(dryRunPlan, "planned_duplicate_count", 0);
            var clrCt = ToInt(dryRunPlan, "planned_clear_count", 0);
            var lockedCt = ToInt(dryRunPlan, "skipped_locked_count", 0);
            var sheetedCt = ToInt(dryRunPlan, "skipped_sheeted_count", 0);

            sb.Append("<section class='rpt-section'><h2>").Append(H(T("Dry-Run Planlama Özeti", "Dry-Run Simulation Summary"))).Append("</h2>");
            sb.Append("<p style='margin:0 0 8px 0;'>");
            sb.Append(H(T("Kopyalanacak", "Will Duplicate"))).Append(": <strong>").Append(dupCt.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("</strong> &bull; ");
            sb.Append(H(T("Altlık Temizlenecek", "Will Clear"))).Append(": <strong>").Append(clrCt.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("</strong> &bull; ");
            sb.Append(H(T("Şablon Kilitli Atlanan", "Skipped Locked"))).Append(": <strong>").Append(lockedCt.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("</strong> &bull; ");
            sb.Append(H(T("Paftada Atlanan", "Skipped Sheeted"))).Append(": <strong>").Append(sheetedCt.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("</strong>");
            sb.Append("</p>");

            // Operations are extracted with the same tolerant helper, so a missing or non-list
            // value skips the table and leaves only the counts paragraph.
            var ops = ExtractRows(dryRunPlan, "operations");
            if (ops.Count > 0)
            {
                sb.Append("<table><thead><tr><th>ID</th><th>")
                    .Append(H(T("Kaynak Plan", "Source Plan"))).Append("</th><th>")
                    .Append(H(T("Planlanan İşlem", "Planned Action"))).Append("</th><th>")
                    .Append(H(T("Yeni Kopya Adı", "Computed Working Name"))).Append("</th><th>")
                    .Append(H(T("Not", "Note"))).Append("</th></tr></thead><tbody>");
                // Only the first 100 operations are listed. The counts above still reflect
                // whatever the plan's summary keys report.
                foreach (var op in ops.Take(100))
                {
                    var propName = GetStr(op, "proposed_name", "-");
                    if (string.IsNullOrEmpty(propName)) propName = "-";
                    sb.Append("<tr><td><code>").Append(H(GetStr(op, "view_id", ""))).Append("</code></td>")
                        .Append("<td>").Append(H(GetStr(op, "view_name", ""))).Append("</td>")
                        .Append("<td><strong>").Append(H(GetStr(op, "planned_action", ""))).Append("</strong></td>")
                        .Append("<td><code>").Append(H(propName)).Append("</code></td>")
                        .Append("<td>").Append(H(GetStr(op, "note", ""))).Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</section>");
        }

        // Audit table
        sb.Append("<section class='rpt-section'><h2>").Append(H(T($"Kat Planı Altlık, Şablon & Kırpma Denetim Tablosu ({views.Count})", $"Plan Underlay, Template & Crop Audit Table ({views.Count})"))).Append("</h2>");
        // With no rows, a message replaces the table, and the heading above shows a count of 0.
        if (views.Count == 0)
        {
            sb.Append("<p class='up-note'>").Append(H(T("Denetlenen kat planı bulunamadı.", "No audited plan views found."))).Append("</p>");
        }
        else
        {
            sb.Append("<table><thead><tr><th>View ID</th><th>")
                .Append(H(T("Görünüm Adı", "View Name"))).Append("</th><th>")
                .Append(H(T("Kat (Level)", "Level"))).Append("</th><th>")
                .Append(H(T("Durum", "Status"))).Append("</th><th>")
                .Append(H(T("Underlay Base / Top", "Underlay Base / Top"))).Append("</th><th>")
                .Append(H(T("View Template", "View Template"))).Append("</th><th>")
                .Append(H(T("Pafta", "Sheet"))).Append("</th><th>")
                .Append(H(T("Kesim Kutusu (Crop)", "Crop Box"))).Append("</th><th>")
                .Append(H(T("Önerilen Aksiyon", "Recommended Action"))).Append("</th></tr></thead><tbody>");

            // The printable table is capped at 1200 rows, and the note below tells the reader when
            // the cap cut rows off.
            foreach (var r in views.Take(1200))
            {
                // Every flag uses the same pattern: the key must exist and its value must be
                // truthy, so an absent key counts as false.
                var hasUnder = r.TryGetValue("has_active_underlay", out var hv) && PyText.Truthy(hv);
                var locked = r.TryGetValue("template_locks_underlay", out var lk) && PyText.Truthy(lk);
                var onSheet = r.TryGetValue("is_on_sheet", out var sh) && PyText.Truthy(sh);
                var shNum = GetStr(r, "sheet_number", string.Empty);
                var cEnabled = r.TryGetValue("crop_box_enabled", out var cE) && PyText.Truthy(cE);
                var cVis = r.TryGetValue("crop_box_visible", out var cVi) && PyText.Truthy(cVi);
                var annAct = r.TryGetValue("annotation_crop_active", out var aA) && PyText.Truthy(aA);

                // Status badges: no active underlay gives CLEAN with the ok style; an active
                // underlay locked by a template gives LOCKED with the bad style; an active,
                // unlocked underlay gives WARNING with the warn style. The lock flag matters only
                // when an underlay is active.
                var sevCls = !hasUnder ? "badge-ok" : (locked ? "badge-bad" : "badge-warn");
                var sevStr = !hasUnder ? "CLEAN" : (locked ? "LOCKED" : "WARNING");
                // Examples: on a sheet with number S-01 shows "Sheet S-01", on a sheet with no
                // number shows "Sheeted", and not on a sheet shows "Unplaced".
                var shStr = onSheet ? (string.IsNullOrEmpty(shNum) ? T("Paftada", "Sheeted") : T("Pafta", "Sheet") + " " + shNum) : T("Paftasız", "Unplaced");
                // The crop text is fixed English in both languages, for example "Crop:ON | Vis:OFF
                // | Ann:OFF".
                var cropStr = $"Crop:{(cEnabled ? "ON" : "OFF")} | Vis:{(cVis ? "ON" : "OFF")} | Ann:{(annAct ? "ON" : "OFF")}";

                sb.Append("<tr>");
                sb.Append("<td><code>").Append(H(GetStr(r, "view_id", ""))).Append("</code></td>");
                sb.Append("<td>").Append(H(GetStr(r, "view_name", ""))).Append("</td>");
                sb.Append("<td>").Append(H(GetStr(r, "level_name", "-"))).Append("</td>");
                sb.Append("<td><span class='").Append(sevCls).Append("'>").Append(H(sevStr)).Append("</span></td>");
                // The None and Unbounded fallbacks match PlanUnderlayStatus defaults, so missing
                // and default values read the same.
                sb.Append("<td>").Append(H(GetStr(r, "underlay_base_name", "None"))).Append(" / ").Append(H(GetStr(r, "underlay_top_name", "Unbounded"))).Append("</td>");
                sb.Append("<td>").Append(H(GetStr(r, "template_name", "None"))).Append("</td>");
                sb.Append("<td>").Append(H(shStr)).Append("</td>");
                sb.Append("<td><code>").Append(H(cropStr)).Append("</code></td>");
                sb.Append("<td>").Append(H(GetStr(r, "recommended_action", "-"))).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
            // Shown only when rows were cut off; the note points to CSV or XLSX export for the
            // full list.
            if (views.Count > 1200)
            {
                sb.Append("<p class='up-note'>").Append(H(T($"İlk {1200} plan yazdırılabilir raporda gösterildi (toplam {views.Count}). Tam liste için CSV/XLSX aktarın.", $"First {1200} plans shown in printable report (total {views.Count}). Export CSV/XLSX for full list."))).Append("</p>");
            }
        }
        sb.Append("</section></div></body></html>");

        // The finished document is passed to BrandAssetsHtml.InjectVeltavexBrandingIntoHtml, and
        // its result, not the raw builder text, is returned.
        return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
    }

    /// <summary>
    /// Escapes directly with PyText.HtmlEscape, without the TurkishText conversion used by H, so
    /// callers pass already-built strings.
    /// </summary>
    private static string KpiCard(string label, string val, string sub)
    {
        return $"<div class='rpt-kpi'><div class='rpt-kpi-lbl'>{PyText.HtmlEscape(label, true)}</div><div class='rpt-kpi-val'>{PyText.HtmlEscape(val, true)}</div><div class='rpt-kpi-sub'>{PyText.HtmlEscape(sub, true)}</div></div>";
    }

    /// <summary>
    /// Accepts either a typed sequence of dictionaries or any non-string enumerable. A missing key
    /// leaves val null, and the method returns an empty list.
    /// </summary>
    private static List<Dictionary<string, object?>> ExtractRows(IDictionary<string, object?> data, string key)
    {
        // Fast path: the sequence is copied into a new list, but the dictionary instances inside
        // it are not copied.
        if (data.TryGetValue(key, out var val) && val is IEnumerable<Dictionary<string, object?>> typed)
        {
            return typed.ToList();
        }

        // Strings are excluded because they are enumerable character sequences that hold no rows.
        if (val is IEnumerable list && val is not string)
        {
            var outList = new List<Dictionary<string, object?>>();
            foreach (var item in list)
            {
                // Dictionary items are kept as they are, other IDictionary implementations are
                // copied into ordinal dictionaries, and any other items are dropped.
                if (item is Dictionary<string, object?> d)
                {
                    outList.Add(d);
                }
                else if (item is IDictionary<string, object?> dict)
                {
                    outList.Add(new Dictionary<string, object?>(dict, StringComparer.Ordinal));
                }
            }
            return outList;
        }
        return new List<Dictionary<string, object?>>();
    }

    /// <summary>
    /// A value that is missing, null, or that converts to an empty string yields the fallback, so
    /// callers never see an empty string unless the fallback is empty.
    /// </summary>
    private static string GetStr(IDictionary<string, object?> dict, string key, string fallback = "")
    {
        if (dict.TryGetValue(key, out var val) && val != null)
        {
            var s = TurkishText.ToUnicode(val, true);
            if (!string.IsNullOrEmpty(s)) return s;
        }
        return fallback;
    }

    /// <summary>
    /// Conversion uses the invariant culture. The string "12" gives 12; "abc" or a value outside
    /// the int range throws, and the catch returns the fallback. A double such as 2.5 is rounded to
    /// even, giving 2.
    /// </summary>
    private static int ToInt(IDictionary<string, object?> dict, string key, int fallback = 0)
    {
        if (!dict.TryGetValue(key, out var val) || val == null) return fallback;
        try { return Convert.ToInt32(val, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    /// <summary>
    /// Every model-derived value goes through TurkishText.ToUnicode and then PyText.HtmlEscape, in
    /// that order, before it is appended.
    /// </summary>
    internal static string H(object? val)
    {
        return PyText.HtmlEscape(TurkishText.ToUnicode(val, true), true);
    }
}
