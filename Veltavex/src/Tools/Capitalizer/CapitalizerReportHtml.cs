/*
 * Renders a capitalizer plan as one printable HTML report in Turkish or English. Render first
 * counts the rows and runs them through a terminology audit and a diff gauge. It then writes a
 * header, KPI tiles, a per-category table and a capped list of rows that will change or are
 * blocked. Row and option text goes through EscapeText, while KpiCard escapes its own inputs.
 * Terminology fixes are matched back to rows by position, so the audit records are built in the
 * same order as the rows.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Collections;
using System;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Capitalizer;

/// <summary>
/// Builds one self-contained HTML page with inline CSS; every row-supplied string passes through
/// EscapeText before it reaches the markup.
/// </summary>
public static class CapitalizerReportHtml
{
    /// <summary>
    /// Every parameter may be null: rows become an empty list, options fall back to defaults and a
    /// blank title becomes the default model title. Any lang other than "en", after trimming and
    /// ignoring case, selects Turkish.
    /// </summary>
    public static string Render(System.Collections.Generic.IEnumerable<CapitalizerProjectRow> rows, CapitalizerProjectOptions options = null, string modelTitle = "Revit BIM Model", string lang = "tr")
    {
        // The list is built once because it is counted and grouped several times below, and later
        // read by position.
        var items = (rows ?? System.Array.Empty<CapitalizerProjectRow>()).ToList();
        var opts = options ?? new CapitalizerProjectOptions();
        var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);

        // Both language forms are built at each call site and only one is used, so interpolated
        // labels are formatted twice.
        string LocText(string tr, string en) => isEn ? en : tr;

        var titleText = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
        int total = items.Count;
        int changed = items.Count(r => r.Ready);
        // A row counts as blocked whenever its Reason is non-empty, regardless of Ready.
        int blocked = items.Count(r => r.Reason.Length > 0);
        // Unchanged is the remainder. For example, 10 rows with 6 ready and 1 blocked give 3. A
        // row that is both ready and has a reason is subtracted twice.
        int unchanged = total - changed - blocked;
        // This is the ready share of all rows, to one decimal. For example, 7 of 9 gives 77.777…
        // and rounds to 77.8. An empty list yields 0 instead of dividing by zero.
        double changePct = total > 0 ? Math.Round(100.0 * changed / total, 1) : 0;

        // Terminoloji denetimi
        var auditRecords = items.Select(r => new CapitalizerPreviewRecord
        {
            NoteId = r.Id ?? string.Empty,
            Category = CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn),
            Before = r.Before,
            After = r.After,
            HasExplicitAfter = true
        }).ToList();

        // The audit returns a loose dictionary, and only its "flagged_count" and "items" keys are
        // read below.
        var terminologyAudit = TextCase.AuditTurkishArchitecturalAbbreviationsAndTerminology(auditRecords);
        // A missing or null count reads as 0. Convert uses the invariant culture, so a string
        // count parses the same way under a Turkish UI culture.
        int termHints = terminologyAudit.TryGetValue("flagged_count", out var tcObj) && tcObj != null ? Convert.ToInt32(tcObj, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // The items list is used only when it is exactly a List of dictionaries. Otherwise an
        // empty list stands in, and every preview row keeps the default terminology label.
        var termItems = terminologyAudit.TryGetValue("items", out var tiObj) && tiObj is List<Dictionary<string, object>> ti 
            ? ti 
            : new List<Dictionary<string, object>>();

        // Fark göstergesi SVG
        var diffGaugeSvg = TextCase.RenderCapitalizerDiffGaugeSvg(auditRecords, opts.Mode, opts.Culture);

        // Kategori breakdown
        var byKind = items.GroupBy(r => r.Kind, StringComparer.Ordinal)
            .Select(g => (kind: g.Key, label: CapitalizerProjectOptions.GetCategoryLabel(g.Key, isEn), total: g.Count(), ready: g.Count(x => x.Ready), blocked: g.Count(x => x.Reason.Length > 0)))
            .OrderByDescending(x => x.ready)
            .ThenByDescending(x => x.total)
            .ThenBy(x => x.label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Preview items that are ready to be modified or blocked
        var previewItems = items
            .Select((row, idx) => new { row, idx })
            .Where(x => x.row.Ready || x.row.Reason.Length > 0)
            .ToList();

        // The initial capacity only cuts down regrowth; the buffer still expands for large
        // reports.
        var sb = new StringBuilder(8192);

        // The lang attribute follows the same en/tr choice as the text. The browser can then apply
        // matching language rules, such as Turkish dotted and dotless i in the CSS uppercase
        // labels.
        sb.Append("<!DOCTYPE html><html lang='").Append(isEn ? "en" : "tr").Append("'><head><meta charset='utf-8' />");
        sb.Append("<title>").Append(EscapeText(titleText)).Append(" — ").Append(EscapeText(LocText("Capitalizer Metin & Proje Adı Fark Raporu", "Capitalizer Text & Project Naming Diff Report"))).Append("</title>");
        sb.Append("<style>");
        // Colours are defined as CSS variables so the dark palette on the next line only has to
        // redefine them. The diff and badge tints below carry their own dark overrides instead.
        sb.Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good:#047857;--warn:#B45309;--bad:#B91C1C;}");
        // Dark mode applies when the html element carries the prm-dark class or data-theme='dark'.
        sb.Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good:#34D399;--warn:#FBBF24;--bad:#F87171;}");
        sb.Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}");
        sb.Append(".rpt-wrap{max-width:1280px;margin:0 auto;}");
        sb.Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}");
        sb.Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}");
        sb.Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}");
        sb.Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}");
        sb.Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(185px,1fr));gap:12px;margin-bottom:16px;}");
        sb.Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}");
        sb.Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}");
        sb.Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}");
        sb.Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}");
        sb.Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}");
        sb.Append("table{border-collapse:collapse;width:100%;font-size:12px;}");
        sb.Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}");
        sb.Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}");
        sb.Append(".diff-old{background:#FEE2E2;color:#991B1B;padding:2px 6px;border-radius:4px;display:inline-block;}");
        sb.Append(".diff-new{background:#DCFCE7;color:#166534;padding:2px 6px;border-radius:4px;font-weight:700;display:inline-block;}");
        sb.Append("html.prm-dark .diff-old,html[data-theme='dark'] .diff-old{background:rgba(239,68,68,0.2);color:#FCA5A5;}");
        sb.Append("html.prm-dark .diff-new,html[data-theme='dark'] .diff-new{background:rgba(16,185,129,0.2);color:#6EE7B7;}");
        sb.Append(".badge-ready{background:#DBEAFE;color:#1E40AF;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
        sb.Append(".badge-blocked{background:#FEE2E2;color:#991B1B;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}");
        sb.Append("html.prm-dark .badge-ready,html[data-theme='dark'] .badge-ready{background:rgba(59,130,246,0.22);color:#93C5FD;}");
        sb.Append("html.prm-dark .badge-blocked,html[data-theme='dark'] .badge-blocked{background:rgba(239,68,68,0.22);color:#FCA5A5;}");
        sb.Append(".bar-track{height:7px;background:var(--alt);border-radius:999px;overflow:hidden;border:1px solid var(--line);}");
        sb.Append(".bar-fill{height:100%;background:var(--brand);border-radius:999px;}");
        sb.Append(".rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}");
        sb.Append(".rpt-note{font-size:12px;color:var(--muted);margin-top:8px;}");
        // Print layout is A4 landscape with 12 mm margins.
        sb.Append("@page{size:A4 landscape;margin:12mm;}");
        // When printing, the background turns white, sections and tiles are kept whole across
        // pages, and the hero gradient is forced to print.
        sb.Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}");
        sb.Append("</style></head><body><div class='rpt-wrap'>");

        // Hero
        sb.Append("<header class='rpt-hero'><div>");
        sb.Append("<h1>").Append(EscapeText(titleText)).Append(" — ").Append(EscapeText(LocText("Capitalizer Metin & Proje Adı Fark Raporu", "Capitalizer Text & Project Naming Diff Report"))).Append("</h1>");
        // The timestamp is local machine time in a fixed yyyy-MM-dd HH:mm pattern, independent of
        // the current culture.
        sb.Append("<p>").Append(EscapeText(LocText("Tarih", "Generated"))).Append(": ").Append(EscapeText(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))).Append(" &bull; ").Append(EscapeText(LocText("Mod", "Mode"))).Append(": <code>").Append(EscapeText(opts.Mode)).Append("</code> &bull; ").Append(EscapeText(LocText("Alfabe", "Culture"))).Append(": <code>").Append(EscapeText(opts.Culture)).Append("</code></p>");
        sb.Append("<div class='rpt-pills'>");
        sb.Append("<span class='rpt-pill'>").Append(EscapeText(LocText("Kapsam", "Scope"))).Append(": ").Append(EscapeText(opts.Scope)).Append("</span>");
        sb.Append("<span class='rpt-pill'>").Append(opts.Trim ? EscapeText(LocText("Boşluk Temizleme: Açık", "Trim Spaces: On")) : EscapeText(LocText("Boşluk Temizleme: Kapalı", "Trim Spaces: Off"))).Append("</span>");
        // The find/replace pill appears only when a find string is set. The replacement is shown
        // after the arrow even when it is empty.
        if (!string.IsNullOrEmpty(opts.Find))
        {
            sb.Append("<span class='rpt-pill'>").Append(EscapeText(LocText("Bul/Değiştir", "Find/Replace"))).Append(": ").Append(EscapeText(opts.Find)).Append(" &rarr; ").Append(EscapeText(opts.Replace)).Append("</span>");
        }
        // The gauge SVG is appended unescaped because it is markup produced by TextCase, not row
        // text.
        sb.Append("</div></div><div style='flex-shrink:0;'>").Append(diffGaugeSvg).Append("</div></header>");

        // KPIs
        sb.Append("<div class='rpt-kpis'>");
        sb.Append(KpiCard(LocText("Toplam İncelenen", "Total Scanned"), total.ToString(CultureInfo.InvariantCulture)));
        // Count and share appear together, for example "7 (77.8%)". The invariant format keeps a
        // dot decimal separator under a Turkish culture.
        sb.Append(KpiCard(LocText("Değişecek (Uygun)", "Ready to Rename"), changed.ToString(CultureInfo.InvariantCulture) + " (" + changePct.ToString("0.0", CultureInfo.InvariantCulture) + "%)"));
        sb.Append(KpiCard(LocText("Değişmeyecek", "Unchanged"), unchanged.ToString(CultureInfo.InvariantCulture)));
        sb.Append(KpiCard(LocText("Engellenen / Çakışma", "Blocked / Collisions"), blocked.ToString(CultureInfo.InvariantCulture)));
        sb.Append(KpiCard(LocText("Birim / Terminoloji Önerisi", "Terminology Hints"), termHints.ToString(CultureInfo.InvariantCulture)));
        sb.Append("</div>");

        // Category breakdown
        if (byKind.Count > 0)
        {
            // The whole category section is skipped when there are no rows, since byKind is then
            // empty.
            sb.Append("<section class='rpt-section'><h2>").Append(EscapeText(LocText("Kategori Bazlı Dönüşüm Dağılımı", "Category Transformation Breakdown"))).Append("</h2>");
            sb.Append("<table><thead><tr><th>").Append(EscapeText(LocText("Ad Grubu", "Name Group"))).Append("</th><th>").Append(EscapeText(LocText("Toplam", "Total"))).Append("</th><th>").Append(EscapeText(LocText("Değişecek", "Ready"))).Append("</th><th>").Append(EscapeText(LocText("Engellenen", "Blocked"))).Append("</th><th>").Append(EscapeText(LocText("Değişim Oranı", "Change Ratio"))).Append("</th></tr></thead><tbody>");
            foreach (var cate in byKind)
            {
                // This is the ready share within one category, for example 3 of 4 gives 75.0. It
                // serves both as the bar width and as its label.
                double kindPct = cate.total > 0 ? Math.Round(100.0 * cate.ready / cate.total, 1) : 0;
                sb.Append("<tr><td><strong>").Append(EscapeText(cate.label)).Append("</strong></td><td>").Append(cate.total.ToString(CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(cate.ready.ToString(CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(cate.blocked.ToString(CultureInfo.InvariantCulture)).Append("</td>");
                // The width is formatted with the invariant culture because CSS needs a dot
                // decimal; a Turkish-formatted "75,0%" would not be a valid width.
                sb.Append("<td><div style='display:flex;align-items:center;gap:8px;'><div class='bar-track' style='flex:1;'><div class='bar-fill' style='width:").Append(kindPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%'></div></div><span>").Append(kindPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</span></div></td></tr>");
            }
            sb.Append("</tbody></table></section>");
        }

        // Diff rows
        sb.Append("<section class='rpt-section'><h2>").Append(EscapeText(LocText($"Değişecek & Engellenen Kayıtlar ({previewItems.Count})", $"Planned Changes & Blocked Items ({previewItems.Count})"))).Append("</h2>");
        // A notice replaces the table when no row is ready or blocked.
        if (previewItems.Count == 0)
        {
            sb.Append("<p class='rpt-note'>").Append(EscapeText(LocText("Mevcut ayarlara göre değişecek veya engellenen kayıt bulunmadı.", "No pending changes or blocked items for current settings."))).Append("</p>");
        }
        else
        {
            sb.Append("<table><thead><tr><th>ID</th><th>").Append(EscapeText(LocText("Grup", "Group"))).Append("</th><th>").Append(EscapeText(LocText("Mevcut Ad / Metin", "Current Name / Text"))).Append("</th><th>").Append(EscapeText(LocText("Yeni Ad / Metin", "Proposed Name / Text"))).Append("</th><th>").Append(EscapeText(LocText("Terminoloji", "Terminology"))).Append("</th><th>").Append(EscapeText(LocText("Durum", "Status"))).Append("</th></tr></thead><tbody>");
            // At most 1200 rows are written so the printable page stays bounded. The heading above
            // still shows the full count, and a note below explains the cut.
            foreach (var item in previewItems.Take(1200))
            {
                var r = item.row;
                var suggestions = LocText("Standart", "Standard");
                // item.idx is the row's position in the full list, kept by indexing before
                // filtering, and it matches the position of that row's audit record. A missing
                // entry, or an applied_fixes value that is not a string sequence, keeps the
                // default label.
                if (item.idx < termItems.Count && termItems[item.idx].TryGetValue("applied_fixes", out var fix) && fix is IEnumerable<string> fixArr)
                {
                    // Fixes are joined with commas. An empty sequence joins to an empty string and
                    // also keeps the default.
                    var s = string.Join(", ", fixArr);
                    if (!string.IsNullOrEmpty(s))
                        suggestions = s;
                }

                // Preview rows are either ready or carry a reason, so any row that is not ready is
                // shown as blocked.
                string badgeClass = r.Ready ? "badge-ready" : "badge-blocked";
                // A reason takes precedence over the ready label, so a ready row with a reason
                // shows that reason inside a ready badge.
                string statusStr = r.Reason.Length > 0 ? r.Reason : LocText("Hazır", "Ready");
                // The link uses &amp; because it sits inside an HTML attribute; the id itself is
                // escaped by EscapeText.
                sb.Append("<tr><td><a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids=").Append(EscapeText(r.Id)).Append("'><code>").Append(EscapeText(r.Id)).Append("</code></a></td><td>").Append(EscapeText(CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn))).Append("</td>");
                sb.Append("<td><span class='diff-old'>").Append(EscapeText(r.Before)).Append("</span></td><td><span class='diff-new'>").Append(EscapeText(r.After)).Append("</span></td>");
                sb.Append("<td><code>").Append(EscapeText(suggestions)).Append("</code></td>");
                sb.Append("<td><span class='").Append(badgeClass).Append("'>").Append(EscapeText(statusStr)).Append("</span></td></tr>");
            }
            sb.Append("</tbody></table>");
            // For example, with 1500 preview rows, 1200 are printed and this note points to
            // CSV/XLSX export for the rest.
            if (previewItems.Count > 1200)
            {
                sb.Append("<p class='rpt-note'>").Append(EscapeText(LocText($"İlk {1200} kayıt yazdırılabilir rapora dahil edildi (toplam {previewItems.Count}). Tam liste için CSV / XLSX dışa aktarımını kullanın.", $"First {1200} records included in printable report (total {previewItems.Count}). Export CSV/XLSX for the complete list."))).Append("</p>");
            }
        }
        sb.Append("</section>");

        sb.Append("</div></body></html>");
        // Branding is injected into the finished document, so all markup must be closed before
        // this call.
        return Veltavex.Shared.Reports.BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
    }

    /// <summary>
    /// Builds one KPI tile from a plain label and value already localized and formatted by Render.
    /// </summary>
    private static string KpiCard(string label, string value)
    {
        // Labels and values are escaped without the Turkish Unicode conversion that EscapeText applies.
        return "<div class='rpt-kpi'><div class='rpt-kpi-lbl'>" + PyText.HtmlEscape(label, quote: true) + "</div><div class='rpt-kpi-val'>" + PyText.HtmlEscape(value, quote: true) + "</div></div>";
    }

    /// <summary>
    /// Used for all row and option text, including values inside single-quoted attributes such as
    /// the focus link, so quote escaping is requested. Any object is accepted and passes through
    /// TurkishText.ToUnicode before escaping.
    /// </summary>
    internal static string EscapeText(object val)
    {
        return PyText.HtmlEscape(TurkishText.ToUnicode(val, true), quote: true);
    }
}
