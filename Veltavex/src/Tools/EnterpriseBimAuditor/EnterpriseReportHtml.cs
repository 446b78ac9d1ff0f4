/*
 * Builds a self-contained bilingual HTML audit report from a synthesis dictionary. It first walks
 * each suite in the suite catalog and decides for each engine whether it ran, using the explicit
 * executed set when one is given and otherwise the engine's status, collecting scores as it goes.
 * It then writes a header, KPI cards, a per-suite summary table and a per-engine results table
 * with score badges and links carrying affected element ids. Visible text goes through Encode, and
 * the finished page is passed to the shared branding injector before it is returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Kapsamlı HTML rapor üretici. Disiplin alt stüdyosu görselliği ve mavi marka teması barındırır.
/// </summary>
public static class EnterpriseReportHtml
{
    /// <summary>
    /// activeLang selects English only when it trims to "en" in any letter case, and null or any
    /// other value gives Turkish. activeSuite is only printed as the scope text.
    /// </summary>
    public static string Render(IDictionary<string, object?> synthesis, IDictionary<string, object?>? health = null, string modelTitle = "Revit BIM Model",
        ISet<string>? executedEngineIds = null, string activeSuite = "hub", string activeLang = "tr")
    {
        bool isEn = string.Equals((activeLang ?? "").Trim(), "en", StringComparison.OrdinalIgnoreCase);
        var scoresById = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id", null));
        var statusesById = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_statuses_by_id", null));
        var elementIdsById = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_element_ids_by_id", null));
        // Engine rows come from the synthesis catalog_summary when Get returns a non-null value
        // for it, and otherwise from the built-in catalog summary; this one list drives both
        // tables.
        var engines = EnterpriseEvidence.Rows(EnterpriseEvidence.Get(EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "catalog_summary", null) ?? Enterprise75Catalog.GetEnterprise75CatalogSummary()), "engines", null));
        int scanned = 0;
        var allScores = new List<double>();
        // Per-suite tuple of the suite definition, its executed count, its engine count and the
        // average of executed scores, which is 0 when none ran.
        var subSuitesStats = new List<(EnterpriseSuiteDefinition Meta, int Scanned, int Total, double Avg)>();
        foreach (var suiteMeta in EnterpriseSuiteCatalog.Suites)
        {
            var sIds = new HashSet<string>(suiteMeta.EngineIds, StringComparer.Ordinal);
            // Engines are matched to suites by ordinal id. An engine listed by no suite is never
            // added to scanned or allScores, and one listed by several suites is added once per
            // suite.
            var suiteEnginesList = engines.Where(e => sIds.Contains(EnterpriseEvidence.S(EnterpriseEvidence.Get(e, "engine_id", null)))).ToList();
            int sScanned = 0;
            var sScores = new List<double>();
            foreach (var e in suiteEnginesList)
            {
                string id = EnterpriseEvidence.S(EnterpriseEvidence.Get(e, "engine_id", null));
                // With an explicit executed set, membership alone decides; without it, any status
                // other than NOT_RUN, compared case-insensitively, counts as executed.
                bool isExecuted = executedEngineIds != null ? executedEngineIds.Contains(id) : !string.Equals(EnterpriseEvidence.S(EnterpriseEvidence.Get(statusesById, id, null)), "NOT_RUN", StringComparison.OrdinalIgnoreCase);
                if (isExecuted)
                {
                    sScanned++;
                    // An engine that ran but has no score entry is treated as scoring 100.
                    double sc = EnterpriseEvidence.N(EnterpriseEvidence.Get(scoresById, id, 100));
                    sScores.Add(sc);
                    scanned++;
                    allScores.Add(sc);
                }
            }
            subSuitesStats.Add((suiteMeta, sScanned, suiteEnginesList.Count, sScores.Count > 0 ? sScores.Average() : 0));
        }

        // Readiness is the plain mean of all counted scores: for example, 90, 70 and 95 give 85.0.
        // Only when nothing was counted does it fall back to the synthesis readiness_score,
        // defaulting to 0, and the KPI then shows Pending anyway because scanned is 0.
        double readiness = allScores.Count > 0 ? allScores.Average() : EnterpriseEvidence.N(EnterpriseEvidence.Get(synthesis, "readiness_score", 0));
        // Only the first 20 hotspot rows are kept, so the hotspot card never shows more than 20.
        var hotspots = EnterpriseEvidence.Rows(EnterprisePortfolioRules.Hotspots(synthesis)["hotspots"]).Take(20).ToList();

        var sb = new StringBuilder();
        // Colours are CSS variables so the dark block can swap the whole palette when the html
        // element has the prm-dark class or data-theme='dark'. The print rules force a white
        // background and keep cards from splitting across pages.
        sb.Append("<!DOCTYPE html><html lang='").Append(isEn ? "en" : "tr").Append("'><head><meta charset='utf-8'><title>")
          .Append(Encode(modelTitle)).Append(" — ").Append(Encode(L("Enterprise BIM Denetim Raporu", "Enterprise BIM Audit Report", ref isEn))).Append("</title><style>")
          // Mavi marka (Veltavex) premium tema — sistem temasına uyar
          .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1763AB;}")
          .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;}")
          .Append("*{box-sizing:border-box}body{font:13.5px/1.45 'Segoe UI',sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
          .Append(".rpt-wrap{max-width:1180px;margin:0 auto;}.rpt-hero{background:linear-gradient(135deg,#0F172A,#1763AB);color:#fff;padding:18px 22px;border-radius:12px;margin-bottom:16px;}")
          .Append(".rpt-hero h1{margin:0 0 4px 0;font-size:20px;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
          .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:10px;margin-bottom:16px;}")
          .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:10px 14px;break-inside:avoid;}")
          .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;color:var(--muted);}.rpt-kpi-val{font-size:20px;font-weight:800;margin-top:2px;color:var(--ink);}")
          .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:14px 16px;margin-bottom:16px;break-inside:avoid;}")
          .Append("h2{margin:0 0 10px 0;font-size:15px;color:var(--brand);}table{border-collapse:collapse;width:100%;font-size:12.5px;}")
          .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
          .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;}.rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}")
          .Append(".rpt-link:hover{text-decoration:underline;}.b-pill{display:inline-block;padding:2px 7px;border-radius:4px;font-size:10.5px;font-weight:700;}")
          .Append(".b-pass{background:#ECFDF5;color:#065F46;border:1px solid #A7F3D0;}.b-warn{background:#FFFBEB;color:#92400E;border:1px solid #FDE68A;}")
          .Append(".b-fail{background:#FEF2F2;color:#991B1B;border:1px solid #FECACA;}.b-pend{background:#F1F5F9;color:#475569;border:1px solid #CBD5E1;}")
          .Append("@media print{body{background:#fff;color:#000;padding:10px}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
          .Append("</style></head><body><div class='rpt-wrap'>");

        // The timestamp is local time formatted with the invariant culture, so it reads the same
        // in both languages.
        sb.Append("<header class='rpt-hero'><h1>").Append(Encode(modelTitle)).Append(" — ").Append(Encode(L("Enterprise BIM Denetim Raporu", "Enterprise BIM Audit Report", ref isEn))).Append("</h1><p>")
          .Append(Encode(L("Tarih", "Generated", ref isEn))).Append(": ").Append(Encode(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
          .Append(" &bull; ").Append(Encode(L("Kapsam", "Scope", ref isEn))).Append(": ").Append(Encode(activeSuite)).Append("</p></header>");

        // The scanned card always shows the count over a fixed 75, and the sub-studio card always
        // shows a fixed 5, whatever the catalog holds.
        sb.Append("<div class='rpt-kpis'>")
          .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(Encode(L("Ortalama Skor", "Average Score", ref isEn))).Append("</div><div class='rpt-kpi-val'>").Append(scanned > 0 ? readiness.ToString("0.0", CultureInfo.InvariantCulture) + "/100" : L("Beklemede", "Pending", ref isEn)).Append("</div></div>")
          .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(Encode(L("Taranan Motorlar", "Scanned Engines", ref isEn))).Append("</div><div class='rpt-kpi-val'>").Append(scanned.ToString(CultureInfo.InvariantCulture)).Append(" / 75</div></div>")
          .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(Encode(L("Çoklu Risk Odakları", "Hotspots", ref isEn))).Append("</div><div class='rpt-kpi-val'>").Append(hotspots.Count.ToString(CultureInfo.InvariantCulture)).Append("</div></div>")
          .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(Encode(L("Alt Stüdyolar", "Sub-Studios", ref isEn))).Append("</div><div class='rpt-kpi-val'>5</div></div></div>");

        sb.Append("<section class='rpt-section'><h2>").Append(Encode(L("Disiplin Alt Stüdyoları Özeti", "Discipline Sub-Suite Summary", ref isEn))).Append("</h2>")
          .Append("<table><tr><th>").Append(Encode(L("Alt Stüdyo", "Sub-Suite", ref isEn))).Append("</th><th>").Append(Encode(L("Taranan", "Scanned", ref isEn))).Append("</th><th>").Append(Encode(L("Ortalama Skor", "Average Score", ref isEn))).Append("</th></tr>");
        foreach (var row in subSuitesStats)
        {
            // A suite average is shown only when at least one of its engines ran; otherwise the
            // cell reads Pending instead of the stored 0.
            sb.Append("<tr><td><strong>").Append(Encode(isEn ? row.Meta.TitleEn : row.Meta.TitleTr)).Append("</strong></td>")
              .Append("<td>").Append(row.Scanned.ToString(CultureInfo.InvariantCulture)).Append(" / ").Append(row.Total.ToString(CultureInfo.InvariantCulture)).Append("</td>")
              .Append("<td>").Append(row.Scanned > 0 ? row.Avg.ToString("0.0", CultureInfo.InvariantCulture) + "/100" : Encode(L("Beklemede", "Pending", ref isEn))).Append("</td></tr>");
        }
        sb.Append("</table></section>");

        sb.Append("<section class='rpt-section'><h2>").Append(Encode(L("Motor Sonuçları ve Güvenlik Sınıflandırması", "Engine Results & Fix Safety", ref isEn))).Append("</h2>")
          .Append("<table><tr><th>").Append(Encode(L("Motor", "Engine", ref isEn))).Append("</th><th>").Append(Encode(L("Alt Stüdyo", "Suite", ref isEn))).Append("</th><th>").Append(Encode(L("Tip", "Fix Mode", ref isEn))).Append("</th><th>").Append(Encode(L("Skor", "Score", ref isEn))).Append("</th><th>").Append(Encode(L("Etkilenen Öğeler", "Affected Elements", ref isEn))).Append("</th></tr>");
        foreach (var e in engines)
        {
            string id = EnterpriseEvidence.S(EnterpriseEvidence.Get(e, "engine_id", null));
            // This uses the same executed rule as the suite loop, repeated because this table
            // walks every catalog engine, including those in no suite.
            bool isExecuted = executedEngineIds != null ? executedEngineIds.Contains(id) : !string.Equals(EnterpriseEvidence.S(EnterpriseEvidence.Get(statusesById, id, null)), "NOT_RUN", StringComparison.OrdinalIgnoreCase);
            double s = EnterpriseEvidence.N(EnterpriseEvidence.Get(scoresById, id, 100));
            string kind = EnterpriseSuiteCatalog.GetRemediationKind(id);
            // An engine that did not run gets the pending badge. Otherwise 85 and above passes, 65
            // up to 85 warns, and below 65 fails, so 84.9 is a warning and 65.0 is not a failure.
            string cls = !isExecuted ? "b-pend" : s >= 85 ? "b-pass" : s >= 65 ? "b-warn" : "b-fail";
            string label = !isExecuted ? L("Beklemede", "Pending", ref isEn) : string.Format(CultureInfo.InvariantCulture, "{0:0.0}/100", s);
            // Element ids are kept only if B accepts them and S renders them non-empty, and at
            // most 15 are linked, so the item count in the label is capped at 15; with no ids the
            // cell reads Clean.
            var ids = EnterpriseEvidence.Items(EnterpriseEvidence.Get(elementIdsById, id, null)).Where(EnterpriseEvidence.B).Select(EnterpriseEvidence.S).Where(x => x.Length > 0).Take(15).ToList();
            string linkHtml = ids.Count > 0 ? LinkIds(string.Join(",", ids), ids.Count.ToString(CultureInfo.InvariantCulture) + " " + L("öğe", "item(s)", ref isEn)) : Encode(L("Temiz", "Clean", ref isEn));
            var matchedSuite = EnterpriseSuiteCatalog.GetSuiteForEngine(id);
            // The engine name is the catalog's title_tr value in both languages, falling back to
            // the id when Get yields null.
            sb.Append("<tr><td><strong>").Append(Encode(EnterpriseEvidence.Get(e, "title_tr", null) ?? id)).Append("</strong><br/><code>").Append(Encode(id)).Append("</code></td>")
              .Append("<td>").Append(Encode(isEn ? matchedSuite?.ShortTitleEn : matchedSuite?.ShortTitleTr)).Append("</td><td>").Append(Encode(kind)).Append("</td>")
              .Append("<td><span class='b-pill ").Append(cls).Append("'>").Append(Encode(label)).Append("</span></td><td>").Append(linkHtml).Append("</td></tr>");
        }
        sb.Append("</table></section></div></body></html>");
        // Callers receive the markup returned by the shared branding injector, not the raw builder
        // output.
        return Veltavex.Shared.Reports.BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
    }

    /// <summary>
    /// Picks the Turkish or English string; isEn is passed by reference but only read.
    /// </summary>
    private static string L(string tr, string en, ref bool isEn) => isEn ? en : tr;

    /// <summary>
    /// Text is converted by TurkishText.ToUnicode and then HTML-encoded, so markup characters in
    /// titles, ids or labels show as literal text.
    /// </summary>
    internal static string Encode(object? value) => WebUtility.HtmlEncode(Veltavex.Shared.Core.TurkishText.ToUnicode(value, true));

    internal static string LinkIds(string idsCsv, string label) => "<a class='rpt-link' href='veltavex://focus?ids=" + Encode(idsCsv) + "'>" + Encode(label) + "</a>";
}
