/*
 * Builds one self-contained printable HTML report for the wall mark tool. Its inputs are preview
 * rows, a hosted type inventory, an optional fire/acoustic audit dictionary and the run counters.
 * Render first sets the language and mode, drops null entries, copies the audit findings and picks
 * one of two gauges. It then appends, in page order, the head and styles, the hero, the KPI cards,
 * the gauge card, an optional findings table, and either the preview schedule or the inventory.
 * Every label comes from Localize with one language for the whole page, and the finished markup
 * goes through the branding injector before it is returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.UI;

namespace Veltavex.Tools.WallMarkTo
{
    /// <summary>
    /// Static renderer for the printable transfer report. Every caller string passes through EscapeText
    /// before it goes into the markup, so it is HTML-escaped.
    /// </summary>
    public static class WallMarkReportHtml
    {
        /// <summary>
        /// Every parameter is optional. With all defaults the result is a Turkish, transfer-mode
        /// page that shows the scope gauge, all KPIs at zero and no tables.
        /// </summary>
        public static string Render(string mode,
            IEnumerable<IDictionary<string, object>> previewRows = null,
            IEnumerable<WallMarkMath.HostedTypeStudioRecord> hostedTypes = null,
            IDictionary<string, object> fireAcousticAudit = null,
            string modelTitle = "Revit BIM Model",
            int changedCount = 0,
            int unchangedCount = 0,
            int skippedCount = 0,
            int unsetCount = 0,
            int distinctHostWallCount = 0,
            string lang = "tr")
        {
            // Only "en", trimmed and in any case, switches to English. Null, "", "de" or "en-US"
            // all fall back to Turkish. htmlLang follows the same choice and is used for the lang
            // attribute and for both gauge renderers.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string htmlLang = isEn ? "en" : "tr";
            // Mode is reduced to two keys. "Sequential" or " sequential " selects numbering, and
            // any other value, null included, selects transfer.
            string modeRaw = (mode ?? string.Empty).Trim();
            string modeKey = string.Equals(modeRaw, "sequential", StringComparison.OrdinalIgnoreCase)
                ? "sequential" : "transfer";
            // A null or whitespace-only title falls back to the default label, and any other title
            // is trimmed, so the page title and the h1 always have text.
            string title = string.IsNullOrWhiteSpace(modelTitle)
                ? "Revit BIM Model" : modelTitle.Trim();

            // Null rows and null records are dropped once here, so later Count, Sum and loops
            // never see null. ToList fixes each sequence so that Count and Take do not enumerate
            // the caller's source again.
            var rows = (previewRows ?? Enumerable.Empty<IDictionary<string, object>>())
                .Where(r => r != null).ToList();
            var hostedTypeList = (hostedTypes ?? Enumerable.Empty<WallMarkMath.HostedTypeStudioRecord>())
                .Where(t => t != null).ToList();

            // The count and the list are read on their own. The KPI shows the reported count even
            // when no list is given, and the findings card appears only when the list has entries.
            int mismatchCount = 0;
            var mismatches = new List<Dictionary<string, object>>();
            if (fireAcousticAudit != null)
            {
                object mc;
                // Convert.ToInt32 with the invariant culture accepts numeric values and numeric
                // strings such as "3". A non-numeric string throws FormatException, which is not
                // caught here.
                if (fireAcousticAudit.TryGetValue("mismatch_count", out mc) && mc != null)
                    mismatchCount = System.Convert.ToInt32(mc, CultureInfo.InvariantCulture);
                object mm;
                if (fireAcousticAudit.TryGetValue("mismatches", out mm))
                {
                    // Any IEnumerable is accepted, and items that are not string-keyed object
                    // dictionaries are skipped without notice. A plain string value enumerates as
                    // characters, so it yields no findings.
                    var list = mm as System.Collections.IEnumerable;
                    if (list != null)
                    {
                        foreach (object item in list)
                        {
                            var d = item as IDictionary<string, object>;
                            // Each finding goes into a new dictionary with ordinal key comparison,
                            // so the key lookups in the table below do not depend on the comparer
                            // of the caller's dictionary.
                            if (d != null) mismatches.Add(new Dictionary<string, object>(
                                d, StringComparer.Ordinal));
                        }
                    }
                }
            }

            // Adds up the instance counts of all hosted types. For example, types with 8 and 4
            // instances give 12, which feeds the scope gauge and the "12 / walls" KPI.
            int totalInstances = hostedTypeList.Sum(t => t.InstanceCount);
            // Any preview row or any nonzero counter counts as a real run. For example, zero rows
            // with unchangedCount 3 still selects the progress gauge.
            bool hadActualTransfer = rows.Count > 0
                || changedCount + unchangedCount + skippedCount + unsetCount > 0;

            // The progress gauge gets the four outcome counts. Otherwise the scope gauge gets the
            // instance total, the number of hosted types and the distinct host wall count.
            string gaugeHtml = hadActualTransfer
                ? WallMarkMath.RenderWallMarkTransferProgressGaugeSvg(
                    changedCount, unchangedCount, skippedCount, unsetCount, htmlLang)
                : WallMarkMath.RenderWallMarkTransferGaugeSvg(
                    totalInstances, hostedTypeList.Count, distinctHostWallCount, htmlLang);

            // Localize takes isEn by ref only to read it. It never writes to it, so the language stays
            // the same for the whole page.
            string modeLabel = modeKey == "sequential"
                ? Localize("Sıralı Wall Mark / Type Mark Numaralandırma",
                    "Sequential Wall Mark / Type Mark Numbering", ref isEn)
                : Localize("Host Duvar -> Hosted Eleman Parametre Aktarımı",
                    "Host Wall -> Hosted Element Parameter Transfer", ref isEn);

            // A single builder holds the whole page, so the order of the appends below is the
            // order of the document.
            var sb = new StringBuilder();
            // The :root custom properties hold the light palette. html.prm-dark or
            // data-theme='dark' override the same variables, so every rule changes colour through
            // them. The print rules force a white body, set A4 landscape, repeat thead on each
            // page and keep cards and rows from splitting.
            sb.Append("<!DOCTYPE html><html lang=\"").Append(htmlLang)
              .Append("\"><head><meta charset=\"utf-8\" />")
              .Append("<title>").Append(EscapeText(title)).Append(" — ")
              .Append(EscapeText(Localize("Duvar Pozlandırma & Parametre Aktarım Raporu",
                  "Wall Mark & Parameter Transfer Report", ref isEn)))
              .Append("</title>")
              .Append("<style>")
              .Append(":root{--wm-bg:#F4F7FB;--wm-card:#FFFFFF;--wm-alt:#F8FAFC;--wm-ink:#0F172A;--wm-muted:#475569;--wm-line:#DCE3EC;--wm-brand:#1763AB;--wm-good:#047857;--wm-warn:#B45309;--wm-warn-bg:#FFFBEB;--wm-warn-bd:#FDE68A;}")
              .Append("html.prm-dark,html[data-theme='dark']{--wm-bg:#0B1220;--wm-card:#111927;--wm-alt:#172235;--wm-ink:#F8FAFC;--wm-muted:#CBD5E1;--wm-line:#263449;--wm-brand:#60A5FA;--wm-good:#34D399;--wm-warn:#FBBF24;--wm-warn-bg:#2A1E0A;--wm-warn-bd:#92400E;}")
              .Append("*{box-sizing:border-box;}")
              .Append("body{margin:0;padding:24px;font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--wm-bg);color:var(--wm-ink);font-size:12.5px;}")
              .Append(".wrap{max-width:1280px;margin:0 auto;}")
              .Append(".hero{background:linear-gradient(135deg,#0B1F3A 0%,#1763AB 60%,#1D4ED8 100%);color:#FFFFFF;border-radius:14px;padding:20px 24px;margin-bottom:16px;}")
              .Append(".hero-eyebrow{font-size:10.5px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;opacity:.88;}")
              .Append(".hero h1{margin:6px 0 4px 0;font-size:21px;font-weight:800;}")
              .Append(".hero-meta{font-size:12px;opacity:.92;display:flex;flex-wrap:wrap;gap:14px;margin-top:8px;}")
              .Append(".kpi-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:10px;margin-bottom:16px;}")
              .Append(".kpi{background:var(--wm-card);border:1px solid var(--wm-line);border-radius:10px;padding:12px 14px;}")
              .Append(".kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;color:var(--wm-muted);}")
              .Append(".kpi-val{font-size:20px;font-weight:800;color:var(--wm-brand);margin-top:4px;}")
              .Append(".kpi-val.good{color:var(--wm-good);}.kpi-val.warn{color:var(--wm-warn);}")
              .Append(".card{background:var(--wm-card);border:1px solid var(--wm-line);border-radius:12px;padding:14px 16px;margin-bottom:16px;}")
              .Append(".card h2{margin:0 0 10px 0;font-size:13.5px;font-weight:800;color:var(--wm-brand);}")
              .Append(".fa-card{background:var(--wm-warn-bg);border-color:var(--wm-warn-bd);}")
              .Append("table{width:100%;border-collapse:collapse;font-size:11.5px;}")
              .Append("th,td{padding:6px 8px;border-bottom:1px solid var(--wm-line);text-align:left;vertical-align:top;}")
              .Append("th{background:var(--wm-alt);color:var(--wm-muted);font-size:10.5px;text-transform:uppercase;font-weight:800;}")
              .Append(".badge{display:inline-block;padding:2px 7px;border-radius:999px;font-size:10px;font-weight:700;background:var(--wm-alt);border:1px solid var(--wm-line);}")
              .Append(".foot{font-size:11px;color:var(--wm-muted);text-align:right;margin-top:10px;}")
              .Append("@page{size:A4 landscape;margin:10mm;}")
              .Append("@media print{body{background:#FFFFFF!important;color:#0F172A!important;padding:0!important;}.hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}.card,.kpi{break-inside:avoid;box-shadow:none!important;}thead{display:table-header-group;}tr{break-inside:avoid;}}")
              .Append("</style></head><body><div class=\"wrap\">");

            // --- Hero ---
            sb.Append("<div class=\"hero\">")
              .Append("<div class=\"hero-eyebrow\">VELTAVEX STUDIO — ")
              .Append(EscapeText(Localize("DUVAR POZLANDIRMA & PARAMETRE AKTARIM RAPORU",
                  "WALL MARK & PARAMETER TRANSFER REPORT", ref isEn)))
              .Append("</div>")
              .Append("<h1>").Append(EscapeText(title)).Append("</h1>")
              .Append("<div class=\"hero-meta\">")
              .Append("<span><strong>").Append(EscapeText(Localize("Mod", "Mode", ref isEn)))
              .Append(":</strong> ").Append(EscapeText(modeLabel)).Append("</span>")
              .Append("<span><strong>").Append(EscapeText(Localize("Tarih", "Generated", ref isEn)))
              .Append(":</strong> ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</span>")
              .Append("</div></div>");

            // --- KPI kartları ---
            sb.Append("<div class=\"kpi-grid\">")
              .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(EscapeText(Localize("Güncellenecek", "Will Change", ref isEn))).Append("</div><div class=\"kpi-val\">")
              .Append(changedCount).Append("</div></div>")
              .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(EscapeText(Localize("Aynı / Değişmeyen", "Unchanged", ref isEn))).Append("</div><div class=\"kpi-val good\">")
              .Append(unchangedCount).Append("</div></div>")
              .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(EscapeText(Localize("Korunan / Boş Kaynak", "Protected / Unset", ref isEn))).Append("</div><div class=\"kpi-val warn\">")
              .Append(skippedCount + unsetCount).Append("</div></div>")
              .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(EscapeText(Localize("Konuk Eleman / Duvar", "Hosted / Host Walls", ref isEn))).Append("</div><div class=\"kpi-val\">")
              .Append(totalInstances).Append(" / ").Append(distinctHostWallCount).Append("</div></div>")
              .Append("<div class=\"kpi\"><div class=\"kpi-lbl\">").Append(EscapeText(Localize("Yangın / Akustik Bulgu", "Fire / Acoustic Findings", ref isEn))).Append("</div><div class=\"kpi-val ")
              .Append(mismatchCount == 0 ? "good" : "warn").Append("\">")
              .Append(mismatchCount).Append("</div></div>")
              .Append("</div>");

            // --- Gauge ---
            sb.Append("<div class=\"card\"><h2>").Append(EscapeText(Localize("Aktarım / Kapsam Özeti", "Transfer / Scope Summary", ref isEn))).Append("</h2>")
              .Append(gaugeHtml)
              .Append("</div>");

            // --- FA/AC mismatches ---
            if (mismatches.Count > 0)
            {
                // The heading shows mismatchCount from "mismatch_count", not the number of listed
                // findings. When the two differ, the heading follows the reported count.
                sb.Append("<div class=\"card fa-card\"><h2>").Append(EscapeText(Localize("Yangın & Akustik Tutarlılık Bulguları", "Fire & Acoustic Consistency Findings", ref isEn))).Append(" (").Append(mismatchCount).Append(")</h2>")
                  .Append("<table><thead><tr>")
                  .Append("<th>").Append(EscapeText(Localize("Host Duvar", "Host Wall", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Hosted ID", "Hosted ID", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Bulgu", "Finding", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Duvar Değeri", "Wall Value", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Eleman Değeri", "Element Value", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Açıklama", "Details", ref isEn))).Append("</th>")
                  .Append("</tr></thead><tbody>");
                // At most 200 findings are printed, and unlike the preview schedule there is no
                // note for the ones left out.
                foreach (var m in mismatches.Take(200))
                {
                    // IDs are printed with a "#" prefix inside code tags, so a finding with no ID
                    // shows "#-". The other cells fall back to empty text.
                    sb.Append("<tr>")
                      .Append("<td><code>#").Append(EscapeText(m.TryGetValue("host_wall_id", out var hw) ? hw : "-")).Append("</code></td>")
                      .Append("<td><code>#").Append(EscapeText(m.TryGetValue("hosted_id", out var hd) ? hd : "-")).Append("</code></td>")
                      .Append("<td><span class=\"badge\">").Append(EscapeText(m.TryGetValue("check_type", out var ct) ? ct : "")).Append("</span></td>")
                      .Append("<td>").Append(EscapeText(m.TryGetValue("wall_value", out var wv) ? wv : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(m.TryGetValue("hosted_value", out var hv) ? hv : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(m.TryGetValue("message_tr", out var mt) ? mt : "")).Append("</td>")
                      .Append("</tr>");
                }
                // Closes the table and the card opened above. Both exist only when at least one
                // finding was parsed.
                sb.Append("</tbody></table></div>");
            }

            // --- Preview rows ---
            if (rows.Count > 0)
            {
                // The preview schedule takes precedence: when any row exists, the inventory below
                // is not rendered even if hosted types were supplied. The heading shows the full
                // row count, not the number printed.
                sb.Append("<div class=\"card\"><h2>").Append(EscapeText(Localize("İncelenen Parametre Aktarım / Pozlandırma Listesi",
                    "Reviewed Parameter Transfer / Numbering Schedule", ref isEn)))
                  .Append(" (").Append(rows.Count).Append(")</h2>")
                  .Append("<table><thead><tr>")
                  .Append("<th>").Append(EscapeText(Localize("Kaynak Duvar", "Source Wall", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Hedef Eleman", "Target Element", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Kaynak Değer", "Source Value", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Mevcut Değer", "Current Value", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Önerilen Değer", "Proposed Value", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Durum", "Status", ref isEn))).Append("</th>")
                  .Append("</tr></thead><tbody>");
                // At most 1500 rows are printed. Any excess is announced by the note added after
                // the table.
                foreach (var r in rows.Take(1500))
                {
                    // A missing key prints "-" for IDs and an empty cell for labels. Stored values
                    // of any type are converted to text through EscapeText.
                    string wallId = EscapeText(r.TryGetValue("wall_id", out var wi) ? wi : "-");
                    string wallType = EscapeText(r.TryGetValue("wall_type", out var wt) ? wt : "");
                    string tid = EscapeText(r.TryGetValue("target_id", out var ti) ? ti : "-");
                    string tlab = EscapeText(r.TryGetValue("type_label", out var tl) ? tl : "");
                    // A source cell joins the ID and the type, so wall_id 12345 with wall_type
                    // "Basic 200" prints "#12345 Basic 200". The status badge prefers "status_tr",
                    // then "status", then empty text, and the proposed value is shown in bold.
                    sb.Append("<tr>")
                      .Append("<td><code>#").Append(wallId).Append("</code> ").Append(wallType).Append("</td>")
                      .Append("<td><code>#").Append(tid).Append("</code> ").Append(tlab).Append("</td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("source_txt", out var st) ? st : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("before_txt", out var bt) ? bt : "")).Append("</td>")
                      .Append("<td><strong>").Append(EscapeText(r.TryGetValue("after_txt", out var at) ? at : "")).Append("</strong></td>")
                      .Append("<td><span class=\"badge\">").Append(EscapeText(r.TryGetValue("status_tr", out var sv) ? sv
                          : (r.TryGetValue("status", out var sr) ? sr : ""))).Append("</span></td>")
                      .Append("</tr>");
                }
                // The table is closed before the overflow note, so the note sits below the table
                // but still inside the card.
                sb.Append("</tbody></table>");
                // With 1600 rows, 1500 are printed and the note reports 1600 in total. The note's
                // language is picked from isEn directly, not through Localize.
                if (rows.Count > 1500)
                    sb.Append("<div class=\"foot\">")
                      .Append(EscapeText(isEn
                          ? $"Print schedule capped at {1500} rows ({rows.Count} total). Export CSV/Excel for the complete list."
                          : $"Yazdırma tablosu ilk {1500} satırla sınırlandı (toplam {rows.Count}). Tam liste için CSV/Excel dışa aktarın."))
                      .Append("</div>");
                // Closes the schedule card whether or not the overflow note was added.
                sb.Append("</div>");
            }
            else if (hostedTypeList.Count > 0)
            {
                // Without preview rows: render hosted type inventory
                sb.Append("<div class=\"card\"><h2>").Append(EscapeText(Localize("Duvara Bağlı Family Envanteri",
                    "Wall-Hosted Family Inventory", ref isEn)))
                  .Append(" (").Append(hostedTypeList.Count).Append(")</h2>")
                  .Append("<table><thead><tr>")
                  .Append("<th>").Append(EscapeText(Localize("Tip ID", "Type ID", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Family & Tip", "Family & Type", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Kategori", "Category", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Adet", "Count", ref isEn))).Append("</th>")
                  .Append("<th>").Append(EscapeText(Localize("Örnek Host Duvarlar", "Sample Host Walls", ref isEn))).Append("</th>")
                  .Append("</tr></thead><tbody>");
                // At most 500 types are listed, with no overflow note, while the heading still
                // shows the full type count.
                foreach (var ht in hostedTypeList.Take(500))
                {
                    // The text fields go through EscapeText. InstanceCount is appended as a plain
                    // integer.
                    sb.Append("<tr>")
                      .Append("<td><code>").Append(EscapeText(ht.TypeId)).Append("</code></td>")
                      .Append("<td>").Append(EscapeText(ht.Label)).Append("</td>")
                      .Append("<td><span class=\"badge\">").Append(EscapeText(ht.Category)).Append("</span></td>")
                      .Append("<td>").Append(ht.InstanceCount).Append("</td>")
                      .Append("<td><code>").Append(EscapeText(ht.SampleHostIds)).Append("</code></td>")
                      .Append("</tr>");
                }
                // Closes the inventory table and card. If there are no rows and no hosted types,
                // neither card is emitted.
                sb.Append("</tbody></table></div>");
            }

            // The fixed footer comes after all cards. The closing tags end the wrap div, the body
            // and the html element.
            sb.Append("<div class=\"foot\">Veltavex Studio • Wall Mark To (solve.wall_mark)</div>")
              .Append("</div></body></html>");

            string html = sb.ToString();
            // BrandAssetsHtml.InjectVeltavexBrandingIntoHtml runs on the finished document string
            // with the argument 24, and its result is what Render returns.
            html = BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(html, 24);
            return html;
        }

        /// <summary>
        /// Returns en when isEn is set and tr otherwise. Every call site supplies both literals, so
        /// each label always has a Turkish and an English form.
        /// </summary>
        private static string Localize(string tr, string en, ref bool isEn)
            => isEn ? en : tr;

        /// <summary>
        /// Null becomes an empty string. A value of any type then goes through
        /// TurkishText.ToUnicode and PyText.HtmlEscape, both called with true. Being internal, it
        /// can also be used by other types in the same assembly.
        /// </summary>
        internal static string EscapeText(object val)
            => PyText.HtmlEscape(TurkishText.ToUnicode(val ?? string.Empty, true), true);
    }
}
