/*
 * Builds one self-contained HTML report for a logo-to-vector conversion and returns it as a single
 * string. Render first gives each input a null-safe default. It then appends, in a fixed order,
 * the embedded stylesheet, a header, KPI cards and a raster-versus-SVG preview pair, an optional
 * dry-run table, the palette table, an optional warnings list and an optional candidate table.
 * Finally it closes the document and passes it through the branding injector. The local T helper
 * picks Turkish or English for every label. KpiCard, InfoRow, GetStr and SafeHtml are small
 * helpers, and most text values pass through SafeHtml or the escaping helpers before they are
 * appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Tools.LogoToVector;

namespace Veltavex.Tools.LogoToVector
{
    /// <summary>
    /// Holds no fields; each Render call builds its own StringBuilder and returns a new string.
    /// </summary>
    public static class LogoToVectorReportHtml
    {
        /// <summary>
        /// vectorDoc may be null: the page then shows zeroed statistics, an empty palette and "-"
        /// for source pixel sizes, with placeholder text in both preview boxes and target sizes
        /// taken from the options.
        /// </summary>
        public static string Render(
            LogoVectorDocument vectorDoc,
            LogoToVectorOptions? options = null,
            IReadOnlyList<LogoRasterCandidate>? candidates = null,
            IDictionary<string, object>? dryRunPlan = null,
            string modelTitle = "Revit BIM Model",
            string lang = "tr")
        {
            // Only "en", after trimming and compared case-insensitively, selects English: " EN "
            // gives English, while null, "", "tr" or "de" all give Turkish; the same flag sets the
            // html lang attribute.
            bool isEn = (lang ?? string.Empty).Trim().Equals("en", StringComparison.OrdinalIgnoreCase);
            // T returns its second argument in English mode and its first otherwise, so every call
            // lists the Turkish text first.
            string T(string r, string en) => isEn ? en : r;

            var opts = options ?? new LogoToVectorOptions();
            // Null entries are dropped here, so cands.Count in the KPI card and in the candidate
            // heading counts only real candidates.
            var cands = (candidates ?? Array.Empty<LogoRasterCandidate>()).Where(c => c != null).ToList();
            // These fall back to fresh empty objects so the sections below can read counts and
            // fields without further null checks.
            var stats = vectorDoc?.Stats ?? new LogoVectorStats();
            var swatches = vectorDoc?.Palette ?? new List<VectorPaletteSwatch>();
            var warnings = vectorDoc?.Warnings ?? new List<string>();

            // A null, empty or whitespace title becomes the fixed default; otherwise it is
            // trimmed, and it is escaped where it is written into both the title tag and the
            // header.
            string safeTitle = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
            // A case-insensitive "generic_annotation" output mode wins over GroupRegions;
            // otherwise GroupRegions picks the grouped label. With default options (OutputMode
            // "filled_regions", GroupRegions true) the label is the FilledRegion group one.
            string outModeLabel = string.Equals(opts.OutputMode, "generic_annotation", StringComparison.OrdinalIgnoreCase) 
                ? T("Generic Annotation Family (.rfa)", "Generic Annotation Family (.rfa)") 
                : opts.GroupRegions ? T("FilledRegion Grubu", "FilledRegion Group") : "FilledRegion";

            // Document sizes are used only when positive; otherwise the option value is shown.
            // With default options and a document height of 0, targetH falls to the options' 0 and
            // the header reads "60 x 0 mm". The "0.#" format keeps at most one decimal, so 42.56
            // shows as 42.6.
            double targetW = vectorDoc != null && vectorDoc.TargetWidthMm > 0 ? vectorDoc.TargetWidthMm : opts.TargetWidthMm;
            double targetH = vectorDoc != null && vectorDoc.TargetHeightMm > 0 ? vectorDoc.TargetHeightMm : opts.TargetHeightMm;

            var sb = new StringBuilder(16384);

            // 1. HTML & CSS Header
            sb.Append("<!DOCTYPE html><html lang='").Append(isEn ? "en" : "tr").Append("'><head><meta charset='utf-8' />")
              .Append("<meta name='viewport' content='width=device-width, initial-scale=1.0' />")
              .Append("<title>").Append(SafeHtml(safeTitle)).Append(" — ").Append(SafeHtml(T("Logo To Vector — Vektör Dönüşüm Raporu", "Logo To Vector — Vectorization Executive Report"))).Append("</title>")
              .Append("<style>")
              .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--ok:#059669;--warn:#B45309;--err:#B91C1C;--chk-a:#E8EEF5;--chk-b:#FFFFFF;}")
              .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--ok:#34D399;--warn:#FCD34D;--err:#FCA5A5;--chk-a:#162236;--chk-b:#1D2B42;}")
              .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
              .Append(".rpt-wrap{max-width:1180px;margin:0 auto;}")
              .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
              .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
              .Append(".rpt-meta-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
              .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.22);}")
              .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px;margin-bottom:16px;}")
              .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
              .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
              .Append(".rpt-kpi-val{font-size:20px;font-weight:800;margin-top:4px;color:var(--ink);}")
              .Append(".rpt-kpi-sub{font-size:11px;color:var(--muted);margin-top:2px;}")
              .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:16px 18px;margin-bottom:16px;break-inside:avoid;}")
              .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
              .Append(".rpt-preview-grid{display:grid;grid-template-columns:1fr 1fr;gap:14px;}")
              .Append("@media(max-width:860px){.rpt-preview-grid{grid-template-columns:1fr;}}")
              .Append(".rpt-canvas-box{border:1px solid var(--line);border-radius:10px;overflow:hidden;background:var(--alt);}")
              .Append(".rpt-canvas-head{padding:7px 11px;border-bottom:1px solid var(--line);font-size:11px;font-weight:700;color:var(--muted);display:flex;justify-content:space-between;}")
              .Append(".rpt-canvas-body{min-height:200px;max-height:320px;display:flex;align-items:center;justify-content:center;padding:14px;background-color:var(--chk-b);background-image:linear-gradient(45deg,var(--chk-a) 25%,transparent 25%),linear-gradient(-45deg,var(--chk-a) 25%,transparent 25%),linear-gradient(45deg,transparent 75%,var(--chk-a) 75%),linear-gradient(-45deg,transparent 75%,var(--chk-a) 75%);background-size:14px 14px;background-position:0 0,0 7px,7px -7px,-7px 0;}")
              .Append(".rpt-canvas-body img,.rpt-canvas-body svg{max-width:100%;max-height:280px;object-fit:contain;}")
              .Append("table{border-collapse:collapse;width:100%;font-size:12px;}")
              .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
              .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:middle;word-break:break-word;}")
              .Append(".swatch-chip{display:inline-flex;align-items:center;gap:7px;font-family:Consolas,monospace;font-weight:700;}")
              .Append(".swatch-box{width:16px;height:16px;border-radius:4px;border:1px solid rgba(15,23,42,0.28);display:inline-block;flex-shrink:0;}")
              .Append(".badge-ok{background:#DCFCE7;color:#166534;padding:2px 8px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".badge-warn{background:#FEF3C7;color:#92400E;padding:2px 8px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".badge-muted{background:var(--alt);color:var(--muted);padding:2px 8px;border-radius:999px;font-size:10.5px;font-weight:700;border:1px solid var(--line);}")
              .Append(".rpt-warn-list{margin:0;padding-left:18px;color:var(--warn);font-size:12px;}")
              .Append(".rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}")
              .Append(".rpt-empty{font-size:12px;color:var(--muted);margin:0;}")
              .Append("@page{size:A4 portrait;margin:12mm;}")
              .Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi,.rpt-canvas-box{break-inside:avoid;box-shadow:none}.rpt-hero,.swatch-box{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
              .Append("</style></head><body><div class='rpt-wrap'>");

            // 2. Executive Hero Header
            sb.Append("<header class='rpt-hero'><div>")
              .Append("<h1>").Append(SafeHtml(safeTitle)).Append(" — ").Append(SafeHtml(T("Logo To Vector Yönetici Raporu", "Logo To Vector Executive Summary"))).Append("</h1>")
              .Append("<p>").Append(SafeHtml(T("Oluşturulma", "Generated"))).Append(": ").Append(SafeHtml(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append(" &bull; ").Append(SafeHtml(T("Çıktı Modu", "Output Mode"))).Append(": <strong>").Append(SafeHtml(outModeLabel)).Append("</strong>")
              .Append(" &bull; ").Append(SafeHtml(T("Hedef Boyut", "Target Size"))).Append(": <strong>").Append(targetW.ToString("0.#", CultureInfo.InvariantCulture)).Append(" x ").Append(targetH.ToString("0.#", CultureInfo.InvariantCulture)).Append(" mm</strong></p>")
              .Append("<div class='rpt-meta-pills'>")
              .Append("<span class='rpt-pill'>VTracer 1.0 MIT</span>")
              .Append("<span class='rpt-pill'>").Append(SafeHtml(T("Ön-Ayar", "Preset"))).Append(": ").Append(SafeHtml(opts.Preset)).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(SafeHtml(T("Kümeleme", "Clustering"))).Append(": ").Append(SafeHtml(opts.Clustering)).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(SafeHtml(T("Eğri Modu", "Curve Mode"))).Append(": ").Append(SafeHtml(opts.CurveMode)).Append("</span>")
              .Append("<span class='rpt-pill'>ShortCurveTolerance: 0.79 mm</span>")
              .Append("</div></div>")
              .Append("</header>");

            // 3. Key Performance Indicators (KPIs)
            sb.Append("<div class='rpt-kpis'>")
              .Append(KpiCard(T("Aktif Renk Katmanı", "Active Color Layers"), stats.LayerCount.ToString(CultureInfo.InvariantCulture), T("Maks. Renk: ", "Max Colors: ") + opts.MaxColors.ToString(CultureInfo.InvariantCulture)))
              .Append(KpiCard(T("FilledRegion Sayısı", "FilledRegions"), stats.RegionCount.ToString(CultureInfo.InvariantCulture), T("Delik Döngüsü: ", "Hole Loops: ") + stats.HoleCount.ToString(CultureInfo.InvariantCulture)))
              .Append(KpiCard(T("Eğri Geometrisi", "Curve Geometry"), stats.CurveCount.ToString(CultureInfo.InvariantCulture), $"Spline: {stats.SplineCount} / Line: {stats.LineCount}"))
              .Append(KpiCard(T("Hedef Ölçü", "Target Dimensions"), $"{targetW:0.#} x {targetH:0.#} mm", vectorDoc != null ? $"{vectorDoc.SourceWidthPx} x {vectorDoc.SourceHeightPx} px" : "-"))
              .Append(KpiCard(T("VTracer Süresi", "VTracer Elapsed"), $"{stats.VTracerElapsedMs} ms", T("Kırpılan / Atlanan: ", "Collapsed / Skipped: ") + $"{stats.CollapsedSegments} / {stats.SkippedTinyLoops}"))
              .Append(KpiCard(T("Belge Adayları", "Document Candidates"), cands.Count.ToString(CultureInfo.InvariantCulture), T("Pafta & Antet", "Sheets & TitleBlocks")))
              .Append("</div>");

            // 4. High-Fidelity Preview Blocks (Original Raster vs Revit Vector)
            sb.Append("<section class='rpt-section'><h2>").Append(SafeHtml(T("Raster & Vektör (SVG) Karşılaştırma Önizlemesi", "Raster & Vector (SVG) Preview Comparison"))).Append("</h2>")
              .Append("<div class='rpt-preview-grid'>")
              // Original Raster Column
              .Append("<div class='rpt-canvas-box'>")
              .Append("<div class='rpt-canvas-head'><span>").Append(SafeHtml(T("ORİJİNAL RASTER", "ORIGINAL RASTER"))).Append("</span><span>").Append(vectorDoc != null ? $"{vectorDoc.SourceWidthPx} x {vectorDoc.SourceHeightPx} px" : "-").Append("</span></div>")
              .Append("<div class='rpt-canvas-body'>");
            // A whitespace-only URI counts as absent; a present data URI is attribute-escaped and
            // placed in an img tag inside the checkerboard box.
            if (vectorDoc != null && !string.IsNullOrWhiteSpace(vectorDoc.RasterDataUri))
            {
                sb.Append("<img src='").Append(SafeHtml(vectorDoc.RasterDataUri)).Append("' alt='Original Raster' />");
            }
            else
            {
                sb.Append("<span class='rpt-empty'>").Append(SafeHtml(T("Kaynak raster önizlemesi yok.", "No source raster preview available."))).Append("</span>");
            }
            sb.Append("</div></div>");
            
            // SVG Vector Column
            sb.Append("<div class='rpt-canvas-box'>")
              .Append("<div class='rpt-canvas-head'><span>").Append(SafeHtml(T("REVIT VEKTÖR ÖNİZLEME (SVG)", "REVIT VECTOR PREVIEW (SVG)"))).Append("</span><span>").Append($"{targetW:0.#} x {targetH:0.#} mm").Append("</span></div>")
              .Append("<div class='rpt-canvas-body'>");
            // Uses the same rule as the raster column: a blank PreviewSvg shows placeholder text,
            // so both boxes keep the same layout.
            if (vectorDoc != null && !string.IsNullOrWhiteSpace(vectorDoc.PreviewSvg))
            {
                // The SVG is appended as markup so the browser draws it inline; the stylesheet
                // caps it at 280px high within the box.
                sb.Append(vectorDoc.PreviewSvg);
            }
            else
            {
                sb.Append("<span class='rpt-empty'>").Append(SafeHtml(T("Vektör SVG çıktısı henüz oluşturulmadı.", "No vector SVG preview generated yet."))).Append("</span>");
            }
            // Closes the SVG box, the two-column preview grid and the preview section in one step.
            sb.Append("</div></div></div></section>");

            // 5. Dry-Run Plan Table
            if (dryRunPlan != null && dryRunPlan.Count > 0)
            {
                // This section appears only for a non-empty plan, and each row reads its key
                // through GetStr with a fallback. The view row falls back to titleblock_name and
                // then "-", and output mode and image action fall back to the options. The .rfa
                // row shows save_rfa_path unless it is blank; otherwise it shows family_name or,
                // failing that, opts.FamilyName.
                sb.Append("<section class='rpt-section'><h2>").Append(SafeHtml(T("Revit Dry-Run Etki Analizi", "Revit Dry-Run Impact Summary"))).Append("</h2>")
                  .Append("<table><thead><tr><th>").Append(SafeHtml(T("Parametre", "Parameter"))).Append("</th><th>").Append(SafeHtml(T("Planlanan Değer", "Planned Value"))).Append("</th></tr></thead><tbody>")
                  .Append(InfoRow(T("Hedef Görünüm / Antet", "Target View / TitleBlock"), GetStr(dryRunPlan, "target_view_name", GetStr(dryRunPlan, "titleblock_name", "-"))))
                  .Append(InfoRow(T("Çıktı Modu", "Output Mode"), GetStr(dryRunPlan, "output_mode", opts.OutputMode)))
                  .Append(InfoRow(T("Planlanan FilledRegion", "Planned FilledRegions"), GetStr(dryRunPlan, "planned_region_count", "0")))
                  .Append(InfoRow(T("Yeni / Mevcut Renk Tipi", "New / Reused Types"), GetStr(dryRunPlan, "estimated_new_type_count", "0") + " / " + GetStr(dryRunPlan, "reused_type_count", "0")))
                  .Append(InfoRow(T("Orijinal İmaj İşlemi", "Original Image Action"), GetStr(dryRunPlan, "original_image_action", opts.OriginalImageAction)))
                  .Append(InfoRow(T("Family / .rfa Yolu", "Family / .rfa Path"), string.IsNullOrWhiteSpace(GetStr(dryRunPlan, "save_rfa_path", string.Empty)) ? GetStr(dryRunPlan, "family_name", opts.FamilyName) : GetStr(dryRunPlan, "save_rfa_path", string.Empty)))
                  .Append("</tbody></table></section>");
            }

            // 6. Color Palette Swatches
            sb.Append("<section class='rpt-section'><h2>").Append(SafeHtml(T("Renk Katmanı & FilledRegionType Paleti", "Color Layer & FilledRegionType Palette"))).Append("</h2>");
            // The palette section is always written; with no swatches it holds a single
            // placeholder line instead of an empty table.
            if (swatches.Count == 0)
            {
                sb.Append("<p class='rpt-empty'>").Append(SafeHtml(T("Palet katmanı bulunamadı.", "No color palette layers available."))).Append("</p>");
            }
            else
            {
                sb.Append("<table><thead><tr><th>#</th><th>").Append(SafeHtml(T("Renk (HEX)", "Color (HEX)"))).Append("</th><th>RGB</th><th>").Append(SafeHtml(T("Revit FilledRegionType", "Revit FilledRegionType"))).Append("</th><th>").Append(SafeHtml(T("Bölge Sayısı", "Regions"))).Append("</th><th>").Append(SafeHtml(T("Piksel %", "Coverage %"))).Append("</th><th>").Append(SafeHtml(T("Durum", "Status"))).Append("</th></tr></thead><tbody>");
                // Row numbers start at 1 and follow palette order, whether or not a swatch is
                // excluded.
                int idx = 0;
                foreach (var sw in swatches)
                {
                    idx++;
                    string revitType = LogoToVectorRules.FormatFilledRegionTypeName(sw.Hex, opts.IsMasking);
                    // Excluded swatches get the muted badge and all others the green active badge;
                    // the badge HTML is built here with its label already escaped.
                    string badge = sw.Excluded 
                        ? "<span class='badge-muted'>" + SafeHtml(T("Hariç", "Excluded")) + "</span>" 
                        : "<span class='badge-ok'>" + SafeHtml(T("Aktif", "Active")) + "</span>";
                    // The hex value is escaped and used both as the chip's inline background
                    // colour and as its text. R, G and B are bytes printed as numbers.
                    // PixelPercent keeps one decimal, so 12.34 becomes "12.3%".
                    sb.Append("<tr><td>").Append(idx.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                      .Append("<td><span class='swatch-chip'><span class='swatch-box' style='background:").Append(SafeHtml(sw.Hex)).Append("'></span>").Append(SafeHtml(sw.Hex)).Append("</span></td>")
                      .Append("<td><code>").Append($"{sw.R},{sw.G},{sw.B}").Append("</code></td>")
                      .Append("<td><code>").Append(SafeHtml(revitType)).Append("</code></td>")
                      .Append("<td>").Append(sw.RegionCount.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                      .Append("<td>").Append(sw.PixelPercent.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</td>")
                      .Append("<td>").Append(badge).Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            // Closes the palette section in both the empty and the table branch.
            sb.Append("</section>");

            // 7. Warnings
            var combinedWarnings = new List<string>(warnings);
            // Plan warnings are merged only when the value under "warnings" is a non-string
            // enumerable. The string check matters because a string is itself enumerable and would
            // otherwise be split into single characters.
            if (dryRunPlan != null && dryRunPlan.TryGetValue("warnings", out object? underlyingWarn) && underlyingWarn is System.Collections.IEnumerable listObj && !(underlyingWarn is string))
            {
                foreach (var item in listObj)
                {
                    string s = TurkishText.ToUnicode(item, true);
                    // Blank entries are dropped, and an entry already in the list by exact ordinal
                    // match is skipped. Document warnings are copied in first as they are, so
                    // repeats among them stay, while a plan warning equal to one of them is not
                    // added again.
                    if (!string.IsNullOrWhiteSpace(s) && !combinedWarnings.Contains(s, StringComparer.Ordinal)) combinedWarnings.Add(s);
                }
            }
            // The warnings section is left out entirely when nothing remains after merging.
            if (combinedWarnings.Count > 0)
            {
                sb.Append("<section class='rpt-section'><h2>").Append(SafeHtml(T("Tolerans & Güvenlik Uyarıları", "Tolerance & Safety Warnings"))).Append("</h2><ul class='rpt-warn-list'>");
                foreach (var w in combinedWarnings)
                {
                    sb.Append("<li>").Append(SafeHtml(w)).Append("</li>");
                }
                sb.Append("</ul></section>");
            }

            // 8. Scanned Document Candidates
            if (cands.Count > 0)
            {
                // The heading count is the full candidate count, but the table stops at 250 rows:
                // with 300 candidates the heading says 300 and the last 50 get no row.
                sb.Append("<section class='rpt-section'><h2>").Append(SafeHtml(T($"Belgede Taranan Raster Adaylar ({cands.Count})", $"Scanned Document Raster Candidates ({cands.Count})"))).Append("</h2>")
                  .Append("<table><thead><tr><th>ID</th><th>").Append(SafeHtml(T("İmaj Adı", "Image Name"))).Append("</th><th>").Append(SafeHtml(T("Konum Türü", "Host Kind"))).Append("</th><th>").Append(SafeHtml(T("Pafta / Antet", "Sheet / TitleBlock"))).Append("</th><th>").Append(SafeHtml(T("Çözünürlük", "Resolution"))).Append("</th><th>").Append(SafeHtml(T("Ölçü (mm)", "Size (mm)"))).Append("</th></tr></thead><tbody>");
                // Take keeps the first 250 candidates in the order they were given, after nulls
                // were removed.
                foreach (var c in cands.Take(250))
                {
                    // Only positive element IDs get a focus link. The ampersand is written
                    // pre-escaped as &amp; because this string is not passed through SafeHtml.
                    string revitUrl = c.ElementId > 0 ? $"<a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids={c.ElementId.ToString(CultureInfo.InvariantCulture)}'><code>{c.ElementId.ToString(CultureInfo.InvariantCulture)}</code></a>" : "<code>-</code>";
                    // Pixel sizes print as plain integers and millimetre sizes with at most one
                    // decimal, so a 25.04 x 10 mm image appears as "25 x 10 mm".
                    sb.Append("<tr><td>").Append(revitUrl).Append("</td>")
                      .Append("<td><strong>").Append(SafeHtml(c.Name)).Append("</strong></td>")
                      .Append("<td>").Append(SafeHtml(c.HostKind)).Append("</td>")
                      .Append("<td>").Append(SafeHtml(c.HostName)).Append("</td>")
                      .Append("<td>").Append($"{c.PixelWidth} x {c.PixelHeight} px").Append("</td>")
                      .Append("<td>").Append($"{c.WidthMm:0.#} x {c.HeightMm:0.#} mm").Append("</td></tr>");
                }
                sb.Append("</tbody></table></section>");
            }

            // Closes the wrapper div opened right after the stylesheet, then the body and html
            // elements.
            sb.Append("</div></body></html>");
            // The finished page is handed to BrandAssetsHtml.InjectVeltavexBrandingIntoHtml, and
            // callers receive its return value, not the raw builder text.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
        }

        /// <summary>
        /// Escapes its three strings with EscapeHtml directly, so callers pass plain text; built-up
        /// sub-labels such as "Spline: 3 / Line: 5" are escaped along with the rest.
        /// </summary>
        private static string KpiCard(string label, string value, string sub)
            => $"<div class='rpt-kpi'><div class='rpt-kpi-lbl'>{LogoToVectorRules.EscapeHtml(label)}</div><div class='rpt-kpi-val'>{LogoToVectorRules.EscapeHtml(value)}</div><div class='rpt-kpi-sub'>{LogoToVectorRules.EscapeHtml(sub)}</div></div>";

        /// <summary>
        /// Uses the same escaping as KpiCard; the dry-run table passes values that GetStr has
        /// already converted.
        /// </summary>
        private static string InfoRow(string label, string value)
            => $"<tr><td><strong>{LogoToVectorRules.EscapeHtml(label)}</strong></td><td>{LogoToVectorRules.EscapeHtml(value)}</td></tr>";

        /// <summary>
        /// A missing key and a key holding null both yield the fallback. Any other value, even an
        /// empty string, is converted with TurkishText.ToUnicode and returned, so an empty
        /// save_rfa_path reaches the whitespace check in Render rather than the fallback.
        /// </summary>
        private static string GetStr(IDictionary<string, object> dict, string key, string fallback)
        {
            return dict.TryGetValue(key, out object? v) && v != null ? TurkishText.ToUnicode(v, true) : fallback;
        }

        /// <summary>
        /// Takes any object and converts it with TurkishText.ToUnicode before escaping, so callers
        /// may pass non-string option values; being internal, other code in the assembly can share
        /// the same conversion.
        /// </summary>
        internal static string SafeHtml(object? val) => LogoToVectorRules.EscapeHtml(TurkishText.ToUnicode(val, true));
    }
}
