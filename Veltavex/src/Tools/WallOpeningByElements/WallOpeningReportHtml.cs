/*
 * Builds one self-contained HTML report, in Turkish or English, from a list of wall-penetration
 * record dictionaries. Render cleans the inputs, takes the supplied audit summary or computes one,
 * and derives a schedule and a classification through the rule classes. It then reads the headline
 * numbers with fallback defaults and appends styles, header, KPI cards, an optional merge-cluster
 * table and the schedule table to a single StringBuilder. The finished markup goes through a
 * branding step before it is returned. The class keeps no fields, so each call is independent, and
 * H converts and escapes the dynamic text.
 */
namespace Veltavex.Tools.WallOpeningByElements;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

public static class WallOpeningReportHtml
{
    /// <summary>
    /// Returns the whole document as one string; the language, preview flag and title change only
    /// labels and headings, while records and audit supply every number and row.
    /// </summary>
    public static string Render(
        IEnumerable<IDictionary<string, object>> records,
        IDictionary<string, object>? audit = null,
        string modelTitle = "Revit BIM Model",
        bool isPreview = false,
        string lang = "tr")
    {
        // Only "en" selects English, with case and surrounding spaces ignored, so " EN " gives
        // English; null, empty or any other code such as "de" falls back to Turkish.
        var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        var htmlLang = isEn ? "en" : "tr";

        // Every visible label is written as a Turkish/English pair, and this helper returns the
        // half that matches isEn.
        string T(string tr, string en) => isEn ? en : tr;

        // A null sequence becomes empty and null entries are dropped; the list is built once
        // because the audit fallback, Schedule and the classification each read the same records.
        var recordList = (records ?? Enumerable.Empty<IDictionary<string, object>>()).Where(r => r != null).ToList();
        // An audit that is null or has no entries is replaced by one computed from the records
        // with fixed arguments; a non-empty audit is used as given and never merged with a
        // computed one.
        var safeAudit = audit == null || audit.Count <= 0
            ? PenetrationClearanceRules.Summarize(recordList, 100.0, 150.0, 0.75)
            : audit;

        var schedule = PenetrationReportRules.Schedule(recordList, safeAudit);
        // The classification supplies the lintel, mastic, board and collar totals for the
        // fire-stop KPI card.
        var classification = WallOpeningRules.ClassifyPenetrationFirestopAndLintelRequirements(recordList, "BWK");

        // Any enumerable stored under "merge_clusters" is accepted, but only dictionary elements
        // survive; a plain string, for example, yields no clusters because its characters are not
        // dictionaries.
        var mergeRaw = safeAudit.TryGetValue("merge_clusters", out var mgv) ? mgv : null;
        List<IDictionary<string, object>> mergeClusters = mergeRaw is IEnumerable enumerable
            ? enumerable.OfType<IDictionary<string, object>>().ToList()
            : new List<IDictionary<string, object>>();

        // An empty or whitespace title falls back to the same default as the parameter, so the
        // page heading is never blank.
        var title = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
        // The penetration count comes from the schedule and not from the raw records, so it
        // matches the number of rows in the table below.
        var totalRows = schedule.Count;
        // Missing or null audit values fall back to a perfect score of 100, and the edge-violation
        // and lintel counts fall back to 0; a present but non-numeric value makes the Convert call
        // throw instead of defaulting.
        var safetyScore = safeAudit.TryGetValue("safety_score", out var ssv) && ssv != null
            ? Convert.ToDouble(ssv, CultureInfo.InvariantCulture) : 100.0;
        var edgeViolations = safeAudit.TryGetValue("edge_violation_count", out var evv) && evv != null
            ? Convert.ToInt32(evv, CultureInfo.InvariantCulture) : 0;
        var lintelCount = classification.TryGetValue("lintel_or_rebar_count", out var lcv) && lcv != null
            ? Convert.ToInt32(lcv, CultureInfo.InvariantCulture) : 0;

        // Schedule rows without an "AreaM2" value add 0 to the total area.
        var totalArea = schedule.Sum(r => r.TryGetValue("AreaM2", out var av) && av != null
            ? Convert.ToDouble(av, CultureInfo.InvariantCulture) : 0.0);

        // With no "mastic_cartridges" figure, the cartridge count equals the schedule row count,
        // i.e. one per penetration; because a list count is never negative, the Max call leaves
        // that count unchanged.
        var fireCartridges = classification.TryGetValue("mastic_cartridges", out var ccv) && ccv != null
            ? Convert.ToInt32(ccv, CultureInfo.InvariantCulture) : Math.Max(0, totalRows);

        var wbArea = classification.TryGetValue("mineral_wool_board_m2", out var wbv) && wbv != null
            ? Convert.ToDouble(wbv, CultureInfo.InvariantCulture) : 0.0;

        var totalCollars = classification.TryGetValue("total_fire_collars", out var clv) && clv != null
            ? Convert.ToInt32(clv, CultureInfo.InvariantCulture) : 0;

        // The preview flag changes this eyebrow label and the first KPI caption; the data shown
        // stays the same.
        var docLabel = isPreview
            ? T("DRY-RUN ÖNİZLEME RAPORU", "DRY-RUN PREVIEW REPORT")
            : T("DUVAR GEÇİŞ & REZERVASYON RAPORU", "WALL PENETRATION & COORDINATION REPORT");

        // All styling is inline so the file renders on its own. Colours are CSS variables that
        // switch when the root element has the prm-dark class or a dark data-theme, and the print
        // rules set A4 landscape and repeat table headers on each page.
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"").Append(htmlLang).Append("\"><head><meta charset=\"utf-8\" />")
          .Append("<title>").Append(H(title)).Append(" — ")
          .Append(H(T("Duvar Geçiş & Fire-Stop Raporu", "Wall Penetration & Fire-Stop Report"))).Append("</title>")
          .Append("<style>")
          .Append(":root{--wo-bg:#F4F7FB;--wo-card:#FFFFFF;--wo-alt:#F8FAFC;--wo-ink:#0F172A;--wo-muted:#475569;--wo-line:#DCE3EC;--wo-brand:#1763AB;--wo-good:#047857;--wo-warn:#B45309;--wo-err:#B91C1C;--wo-warn-bg:#FFFBEB;--wo-warn-bd:#FDE68A;}")
          .Append("html.prm-dark,html[data-theme='dark']{--wo-bg:#0B1220;--wo-card:#111927;--wo-alt:#172235;--wo-ink:#F8FAFC;--wo-muted:#CBD5E1;--wo-line:#263449;--wo-brand:#60A5FA;--wo-good:#34D399;--wo-warn:#FBBF24;--wo-err:#F87171;--wo-warn-bg:#2A1E0A;--wo-warn-bd:#92400E;}")
          .Append("*{box-sizing:border-box;}")
          .Append("body{margin:0;padding:24px;font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--wo-bg);color:var(--wo-ink);font-size:12.5px;}")
          .Append(".wrap{max-width:1320px;margin:0 auto;}")
          .Append(".hero{background:linear-gradient(135deg,#0B1F3A 0%,#1763AB 60%,#1D4ED8 100%);color:#FFFFFF;border-radius:14px;padding:20px 24px;margin-bottom:16px;}")
          .Append(".hero-eyebrow{font-size:10.5px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;opacity:.88;}")
          .Append(".hero h1{margin:6px 0 4px 0;font-size:21px;font-weight:800;}")
          .Append(".hero-meta{font-size:12px;opacity:.92;display:flex;flex-wrap:wrap;gap:14px;margin-top:8px;}")
          .Append(".kpi-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(175px,1fr));gap:10px;margin-bottom:16px;}")
          .Append(".kpi{background:var(--wo-card);border:1px solid var(--wo-line);border-radius:10px;padding:12px 14px;}")
          .Append(".kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;color:var(--wo-muted);}")
          .Append(".kpi-val{font-size:20px;font-weight:800;color:var(--wo-brand);margin-top:4px;}")
          .Append(".kpi-val.good{color:var(--wo-good);}.kpi-val.warn{color:var(--wo-warn);}.kpi-val.err{color:var(--wo-err);}")
          .Append(".kpi-sub{font-size:11px;color:var(--wo-muted);margin-top:2px;}")
          .Append(".card{background:var(--wo-card);border:1px solid var(--wo-line);border-radius:12px;padding:14px 16px;margin-bottom:16px;}")
          .Append(".card h2{margin:0 0 10px 0;font-size:13.5px;font-weight:800;color:var(--wo-brand);}")
          .Append("table{width:100%;border-collapse:collapse;font-size:11.5px;}")
          .Append("th,td{padding:6px 8px;border-bottom:1px solid var(--wo-line);text-align:left;vertical-align:top;}")
          .Append("th{background:var(--wo-alt);color:var(--wo-muted);font-size:10.5px;text-transform:uppercase;font-weight:800;}")
          .Append(".num{text-align:right;font-variant-numeric:tabular-nums;}")
          .Append(".badge{display:inline-block;padding:2px 7px;border-radius:999px;font-size:10px;font-weight:700;background:var(--wo-alt);border:1px solid var(--wo-line);}")
          .Append(".badge.err{background:#FEF2F2;color:#B91C1C;border-color:#FECACA;}")
          .Append(".badge.warn{background:var(--wo-warn-bg);color:var(--wo-warn);border-color:var(--wo-warn-bd);}")
          .Append(".badge.ok{background:#ECFDF5;color:#047857;border-color:#A7F3D0;}")
          .Append(".foot{font-size:11px;color:var(--wo-muted);text-align:right;margin-top:10px;}")
          .Append("@page{size:A4 landscape;margin:10mm;}")
          .Append("@media print{body{background:#FFFFFF!important;color:#0F172A!important;padding:0!important;}.hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}.card,.kpi{break-inside:avoid;box-shadow:none!important;}thead{display:table-header-group;}tr{break-inside:avoid;}}")
          .Append("</style></head><body><div class=\"wrap\">");

        // The generation time uses the local clock, so two renders of the same data differ in this
        // line.
        sb.Append("<div class=\"hero\">")
          .Append("<div class=\"hero-eyebrow\">VELTAVEX STUDIO — ").Append(H(docLabel)).Append("</div>")
          .Append("<h1>").Append(H(title)).Append("</h1>")
          .Append("<div class=\"hero-meta\">")
          .Append("<span><strong>").Append(H(T("Standartlar", "Standards"))).Append(":</strong> ACI 318 / TBDY 2018 / EN 1366-3 Fire-Stop</span>")
          .Append("<span><strong>").Append(H(T("Tarih", "Generated"))).Append(":</strong> ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</span>")
          .Append("</div></div>");

        // Score bands: 85 or more is good, 60 up to 85 is warn, below 60 is err; 72.4 shows
        // "72.4/100" in warn colour and 59.9 shows in error colour.
        var scoreClass = safetyScore >= 85 ? "good" : safetyScore >= 60 ? "warn" : "err";
        // Six cards in a fixed order. Edge violations turn red on any non-zero count, lintel/rebar
        // turns amber on any non-zero count, and the other figures keep the brand colour.
        sb.Append("<div class=\"kpi-grid\">")
          .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(H(T("Yapısal Güvenlik Skoru", "Structural Safety Score"))).Append("</div><div class=\"kpi-val ").Append(scoreClass).Append("\">").Append(safetyScore.ToString("F1", CultureInfo.InvariantCulture)).Append("/100</div><div class=\"kpi-sub\">ACI 318 / TBDY 2018</div></div>")
          .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(H(isPreview ? T("Önizlenen Geçiş", "Previewed Openings") : T("Toplam Geçiş", "Total Penetrations"))).Append("</div><div class=\"kpi-val\">").Append(totalRows).Append("</div><div class=\"kpi-sub\">").Append(H(T("Toplam Alan", "Total Area"))).Append(": ").Append(totalArea.ToString("F2", CultureInfo.InvariantCulture)).Append(" m²</div></div>")
          .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(H(T("Çoklu Küme (Cluster)", "Merge Clusters"))).Append("</div><div class=\"kpi-val\">").Append(mergeClusters.Count).Append("</div><div class=\"kpi-sub\">").Append(H(T("Box-Out Birleştirme", "Box-Out Bundling"))).Append("</div></div>")
          .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(H(T("Kenar Mesafesi İhlali", "Edge Violations"))).Append("</div><div class=\"kpi-val ").Append(edgeViolations == 0 ? "good" : "err").Append("\">").Append(edgeViolations).Append("</div><div class=\"kpi-sub\">").Append(H(T("Kritik Mesafe", "Critical Clearance"))).Append("</div></div>")
          .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(H(T("Lento / Donatı Gereken", "Lintel / Rebar Required"))).Append("</div><div class=\"kpi-val ").Append(lintelCount == 0 ? "good" : "warn").Append("\">").Append(lintelCount).Append("</div><div class=\"kpi-sub\">").Append(H(T("Yapısal Takviye", "Structural Reinforcement"))).Append("</div></div>")
          .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(H(T("Fire-Stop BOQ", "Fire-Stop BOQ"))).Append("</div><div class=\"kpi-val\">").Append(fireCartridges).Append(" ").Append(H(T("Kartuş", "Cartridges"))).Append("</div><div class=\"kpi-sub\">").Append(wbArea.ToString("F2", CultureInfo.InvariantCulture)).Append(" m² ").Append(H(T("Taşyünü", "Board"))).Append(" • ").Append(totalCollars).Append(" ").Append(H(T("Kelepçe", "Collars"))).Append("</div></div>")
          .Append("</div>");

        // The cluster section is left out entirely when no clusters exist, so the page does not
        // show an empty table.
        if (mergeClusters.Count > 0)
        {
            // The heading shows the full cluster count even when the table below is cut to 200
            // rows.
            sb.Append("<div class=\"card\"><h2>").Append(H(T("Çoklu Servis Box-Out Kümeleri", "Multi-Service Box-Out Clusters"))).Append(" (").Append(mergeClusters.Count).Append(")</h2>")
              .Append("<table><thead><tr>")
              .Append("<th>").Append(H(T("Duvar ID", "Wall ID"))).Append("</th>")
              .Append("<th>").Append(H(T("Birleşen Boşluklar", "Merged Openings"))).Append("</th>")
              .Append("<th class=\"num\">").Append(H(T("Önerilen Kutu (mm)", "Proposed Box (mm)"))).Append("</th>")
              .Append("<th>").Append(H(T("Not", "Note"))).Append("</th>")
              .Append("</tr></thead><tbody>");
            // At most 200 clusters are listed and no note is added when more exist.
            foreach (var cluster in mergeClusters.Take(200))
            {
                // "host_wall_id" takes priority over "wall_id"; a key that is present with a null
                // value shows as empty text, not "-".
                var wallIdS = H(cluster.TryGetValue("host_wall_id", out var hwi) ? hwi : cluster.TryGetValue("wall_id", out var wiv) ? wiv : "-");
                // A list of IDs is joined as "#a, #b"; strings are excluded from that branch so an
                // ID string is not split into single characters. List items are only converted
                // here and are escaped when the row is appended.
                var openingIds = cluster.TryGetValue("opening_ids", out var oi) && oi is IEnumerable openingEnum && oi is not string
                    ? string.Join(", ", openingEnum.Cast<object>().Select(x => "#" + TurkishText.ToUnicode(x, true)))
                    : H(cluster.TryGetValue("opening_ids", out var opv) ? opv : "-");
                // Each box side falls back to "-" on its own, so a cluster with only a width shows
                // as "600 x -".
                var boxSize = H(cluster.TryGetValue("merged_width_mm", out var mwm) ? mwm : "-")
                    + " x " + H(cluster.TryGetValue("merged_height_mm", out var mhm) ? mhm : "-");
                // When a cluster has no recommendation, the default advice in the current language
                // is shown.
                var rec = H(cluster.TryGetValue("recommendation", out var recv) ? recv : T("Tekil kombine box-out önerilir", "Single combined box-out recommended"));
                sb.Append("<tr><td><code>#").Append(wallIdS).Append("</code></td><td>").Append(H(openingIds)).Append("</td><td class=\"num\">").Append(boxSize).Append("</td><td>").Append(rec).Append("</td></tr>");
            }
            sb.Append("</tbody></table></div>");
        }

        // The schedule card is always written, and its heading shows the full schedule count.
        sb.Append("<div class=\"card\"><h2>").Append(H(T("Duvar Geçiş Rezervasyon Çizelgesi", "Wall Penetration Schedule"))).Append(" (").Append(totalRows).Append(")</h2>");
        if (totalRows == 0)
        {
            // With no rows, a single muted sentence takes the place of the table.
            sb.Append("<p style=\"color:var(--wo-muted);margin:0;\">").Append(H(T("Listelenecek duvar geçişi bulunamadı.", "No wall penetrations found in scope."))).Append("</p>");
        }
        else
        {
            sb.Append("<table><thead><tr>")
              .Append("<th>BWK</th>")
              .Append("<th>").Append(H(T("Boşluk ID", "Opening ID"))).Append("</th>")
              .Append("<th>").Append(H(T("Duvar ID", "Host Wall"))).Append("</th>")
              .Append("<th>").Append(H(T("Eleman / Servis", "Element / Service"))).Append("</th>")
              .Append("<th class=\"num\">").Append(H(T("Boyut (mm)", "Size (mm)"))).Append("</th>")
              .Append("<th class=\"num\">").Append(H(T("Kenar (mm)", "Edge (mm)"))).Append("</th>")
              .Append("<th>").Append(H(T("Fire-Stop", "Fire-Stop"))).Append("</th>")
              .Append("<th>").Append(H(T("Lento / Donatı", "Lintel / Rebar"))).Append("</th>")
              .Append("<th>").Append(H(T("Durum", "Status"))).Append("</th>")
              .Append("</tr></thead><tbody>");
            // Only the first 1500 schedule rows are rendered, which keeps the printed document
            // bounded.
            foreach (var r in schedule.Take(1500))
            {
                var bwk = H(r.TryGetValue("BuildersWorkMark", out var bwkv) ? bwkv : "-");
                var oid = H(r.TryGetValue("OpeningId", out var oidv) ? oidv : "-");
                var wid = H(r.TryGetValue("HostWallId", out var widv) ? widv : "-");
                var name = H(r.TryGetValue("Name", out var nv) ? nv : "-");
                // A missing or null width, height or edge clearance shows as 0. The "0" format
                // rounds to whole millimetres, so 149.6 prints as 150.
                var w = r.TryGetValue("WidthMm", out var wv) && wv != null ? Convert.ToDouble(wv, CultureInfo.InvariantCulture) : 0.0;
                var h = r.TryGetValue("HeightMm", out var hv) && hv != null ? Convert.ToDouble(hv, CultureInfo.InvariantCulture) : 0.0;
                var edge = r.TryGetValue("EdgeClearanceMm", out var ev) && ev != null ? Convert.ToDouble(ev, CultureInfo.InvariantCulture) : 0.0;
                var fs = H(r.TryGetValue("FireStopSystem", out var fsv) ? fsv : "-");
                var ln = H(r.TryGetValue("LintelRequirement", out var lnv) ? lnv : "-");
                // A row without a status is treated as "OK" and gets the green badge.
                var stRaw = TurkishText.ToUnicode(r.TryGetValue("Status", out var stv) ? stv : "OK", true);
                // Case-insensitive substring tests in fixed order: CRITICAL or EDGE gives err
                // before MERGE or WARN is checked, so "EDGE_WARN" is err, "merge-suggested" is
                // warn and anything else is ok.
                var stClass = stRaw.IndexOf("CRITICAL", StringComparison.OrdinalIgnoreCase) >= 0 || stRaw.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0 ? "err"
                    : stRaw.IndexOf("MERGE", StringComparison.OrdinalIgnoreCase) >= 0 || stRaw.IndexOf("WARN", StringComparison.OrdinalIgnoreCase) >= 0 ? "warn" : "ok";
                sb.Append("<tr>")
                  .Append("<td><code>").Append(bwk).Append("</code></td>")
                  .Append("<td><code>#").Append(oid).Append("</code></td>")
                  .Append("<td><code>#").Append(wid).Append("</code></td>")
                  .Append("<td>").Append(name).Append("</td>")
                  .Append("<td class=\"num\">").Append(w.ToString("0", CultureInfo.InvariantCulture)).Append(" x ").Append(h.ToString("0", CultureInfo.InvariantCulture)).Append("</td>")
                  .Append("<td class=\"num\">").Append(edge.ToString("0", CultureInfo.InvariantCulture)).Append("</td>")
                  .Append("<td>").Append(fs).Append("</td>")
                  .Append("<td>").Append(ln).Append("</td>")
                  .Append("<td><span class=\"badge ").Append(stClass).Append("\">").Append(H(stRaw)).Append("</span></td>")
                  .Append("</tr>");
            }
            sb.Append("</tbody></table>");
            // The footnote appears only when rows were actually left out, e.g. 1720 rows prints
            // 1500 and names both numbers.
            if (totalRows > 1500)
            {
                sb.Append("<div class=\"foot\">").Append(H(isEn ? $"Print schedule capped at {1500} rows ({totalRows} total). Export CSV/Excel for the complete list." : $"Yazdırma tablosu ilk {1500} satırla sınırlandı (toplam {totalRows}). Tam liste için CSV/Excel dışa aktarın.")).Append("</div>");
            }
        }
        // Closes the schedule card in both the empty and the table branch.
        sb.Append("</div>");

        sb.Append("<div class=\"foot\">Veltavex Studio • Wall Opening By Elements (solve.wall_openings)</div>")
          .Append("</div></body></html>");

        // Branding is added to the finished string, after the body and its closing tags are
        // complete.
        return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
    }

    /// <summary>
    /// Every dynamic value goes through this helper: null becomes an empty string, text is
    /// converted to Unicode and then HTML-escaped, so record data cannot add markup to the report.
    /// </summary>
    internal static string H(object? v) => PyText.HtmlEscape(TurkishText.ToUnicode(v ?? string.Empty, true), true);
}
