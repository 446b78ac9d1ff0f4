/*
 * Builds the Logo To Vector studio page and the dictionaries that carry its data as JSON.
 * SerializeCandidate and SerializeVectorDoc turn candidates and a traced result into snake_case
 * key maps. RenderStudioHtml writes a candidate table, an optional preview with palette and
 * warnings, and an optional dry-run summary. It then adds an options deck whose controls and
 * buttons address the logo_to_vector tool. Every text is chosen per language and escaped through E
 * before it reaches the markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.LogoToVector
{
    /// <summary>The Logo To Vector studio page (candidates, preview, palette, dry run, options deck) and the JSON shapes of its rows.</summary>
    public static class LogoToVectorStudioHtml
    {
        /// <summary>
        /// Values are converted with the invariant culture, so numbers keep a '.' decimal point. A
        /// null becomes an empty string before escaping.
        /// </summary>
        private static string E(object? o) => LogoToVectorRules.EscapeHtml(Convert.ToString(o, CultureInfo.InvariantCulture));

        /// <summary>
        /// Keys are compared ordinally and values are passed through unchanged, so the page script
        /// sees the candidate fields under these exact names.
        /// </summary>
        public static Dictionary<string, object?> SerializeCandidate(LogoRasterCandidate c) => new(StringComparer.Ordinal)
        {
            ["key"] = c.Key, ["element_id"] = c.ElementId, ["image_type_id"] = c.ImageTypeId, ["name"] = c.Name,
            ["host_kind"] = c.HostKind, ["owner_view_id"] = c.OwnerViewId, ["host_name"] = c.HostName,
            ["title_block_family_id"] = c.TitleBlockFamilyId, ["title_block_family_name"] = c.TitleBlockFamilyName,
            ["pixel_width"] = c.PixelWidth, ["pixel_height"] = c.PixelHeight, ["width_mm"] = c.WidthMm, ["height_mm"] = c.HeightMm,
            ["format_hint"] = c.FormatHint, ["thumbnail_data_uri"] = c.ThumbnailDataUri, ["is_selected"] = c.IsSelected,
        };

        /// <summary>
        /// Target sizes are rounded to two decimals, e.g. 49.996 becomes 50. Palette entries are
        /// flattened into plain key maps in a list.
        /// </summary>
        public static Dictionary<string, object?> SerializeVectorDoc(LogoVectorDocument d) => new(StringComparer.Ordinal)
        {
            ["source_width_px"] = d.SourceWidthPx, ["source_height_px"] = d.SourceHeightPx,
            ["target_width_mm"] = Math.Round(d.TargetWidthMm, 2), ["target_height_mm"] = Math.Round(d.TargetHeightMm, 2),
            ["layer_count"] = d.Stats.LayerCount, ["region_count"] = d.Stats.RegionCount, ["hole_count"] = d.Stats.HoleCount,
            ["curve_count"] = d.Stats.CurveCount, ["spline_count"] = d.Stats.SplineCount, ["line_count"] = d.Stats.LineCount,
            ["vtracer_elapsed_ms"] = d.Stats.VTracerElapsedMs, ["upscaled"] = d.Stats.Upscaled,
            ["palette"] = d.Palette.Select(s => new Dictionary<string, object?> { ["hex"] = s.Hex, ["pixel_percent"] = s.PixelPercent, ["region_count"] = s.RegionCount, ["excluded"] = s.Excluded }).ToList(),
            ["preview_svg"] = d.PreviewSvg, ["warnings"] = d.Warnings,
        };

        public static string RenderStudioHtml(
            IReadOnlyList<LogoRasterCandidate> candidates, LogoToVectorOptions options, LogoVectorDocument? vectorDoc,
            IDictionary<string, object?> uiContext, IDictionary<string, object?> uiState, IDictionary<string, object?>? dryRun)
        {
            // With no context, or no "lang" entry, the page is Turkish. Only "en", in any case,
            // switches T to the English text.
            var lang = uiContext != null && uiContext.TryGetValue("lang", out var l) ? Convert.ToString(l, CultureInfo.InvariantCulture) : "tr";
            bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            // Null options are replaced by defaults, so the reads below need no null checks.
            var opts = options ?? new LogoToVectorOptions();

            var body = new StringBuilder("<div class='ltv-studio'><h2>Logo To Vector</h2>");
            body.Append("<table class='exec-table'><thead><tr><th></th><th>" + E(T("Raster", "Raster")) + "</th><th>" + E(T("Konum", "Host")) + "</th><th>px</th><th>mm</th></tr></thead><tbody>");
            // A null list renders an empty table body. A row is highlighted when its key equals
            // SelectedCandidateKey exactly. Clicking the row sends select_candidate with the
            // escaped key.
            foreach (var c in candidates ?? Array.Empty<LogoRasterCandidate>())
            {
                var selected = string.Equals(c.Key, opts.SelectedCandidateKey, StringComparison.Ordinal);
                body.Append("<tr class='exec-row" + (selected ? " is-selected" : "") + "' onclick=\"triggerVeltavexToolAction('logo_to_vector','select_candidate',{candidate_key:'" + E(c.Key) + "'})\"><td>"
                    + (c.ThumbnailDataUri.Length > 0 ? "<img src='" + c.ThumbnailDataUri + "' width='48'/>" : "") + "</td><td>" + E(c.Name) + "</td><td>" + E(c.HostKind + ": " + c.HostName)
                    + "</td><td>" + c.PixelWidth + "×" + c.PixelHeight + "</td><td>" + E(c.WidthMm) + "×" + E(c.HeightMm) + "</td></tr>");
            }
            body.Append("</tbody></table>");
            // The preview SVG is inserted as markup so it renders as a drawing. Each palette
            // swatch uses its hex value as the background colour, and excluded colours are
            // labelled.
            if (vectorDoc != null)
            {
                body.Append("<div class='ltv-preview'>" + vectorDoc.PreviewSvg + "</div><p>" + E(vectorDoc.Stats.LayerCount) + " " + E(T("renk", "colours")) + ", "
                    + E(vectorDoc.Stats.RegionCount) + " " + E(T("bölge", "regions")) + ", " + E(vectorDoc.Stats.VTracerElapsedMs) + " ms</p><ul class='ltv-palette'>");
                foreach (var s in vectorDoc.Palette)
                {
                    body.Append("<li><span style='display:inline-block;width:14px;height:14px;background:" + E(s.Hex) + "'></span> " + E(s.Hex) + " " + E(s.PixelPercent) + "%" + (s.Excluded ? " (" + E(T("hariç", "excluded")) + ")" : "") + "</li>");
                }
                body.Append("</ul>");
                foreach (var w in vectorDoc.Warnings) body.Append("<p class='prm-warn'>" + E(w) + "</p>");
            }
            if (dryRun != null)
            {
                // When summary_message is missing, E receives null and the paragraph is empty.
                body.Append("<h3>Dry-Run</h3><p>" + E(dryRun.TryGetValue("summary_message", out var sm) ? sm : null) + "</p>");
            }
            body.Append("</div>");

            // Each control carries data-prm-key naming the option it edits. In Select, an option
            // is marked only when its value equals current exactly, so a differently cased value
            // selects nothing.
            string Input(string key, object? value, string type = "text") => "<input type='" + type + "' data-prm-key='" + key + "' value='" + E(value) + "'/>";
            string Check(string key, bool value, string label) => "<label><input type='checkbox' data-prm-key='" + key + "'" + (value ? " checked" : "") + "/> " + E(label) + "</label>";
            string Select(string key, string current, params (string v, string label)[] items) => "<select data-prm-key='" + key + "'>"
                + string.Concat(items.Select(i => "<option value='" + E(i.v) + "'" + (i.v == current ? " selected" : "") + ">" + E(i.label) + "</option>")) + "</select>";
            string Box(string label, string control) => "<label class='prm-deck-box'><span>" + E(label) + "</span>" + control + "</label>";
            string Button(string action, string label) => "<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('logo_to_vector','" + action + "')\">" + E(label) + "</button>";

            // The width is formatted invariantly so the number field gets a '.' decimal. Excluded
            // colours are joined into one comma-separated text field.
            var boxes = string.Concat(
                Box(T("Çıktı", "Output"), Select("output_mode", opts.OutputMode, ("filled_regions", T("Görünüme FilledRegion", "Filled regions in view")), ("generic_annotation", T("Yeni Generic Annotation", "New Generic Annotation family")))),
                Box(T("Renk sayısı", "Max colours"), Input("max_colors", opts.MaxColors, "number")),
                Box(T("Benek filtresi", "Filter speckle"), Input("filter_speckle", opts.FilterSpeckle, "number")),
                Box(T("Genişlik (mm)", "Width (mm)"), Input("target_width_mm", opts.TargetWidthMm.ToString(CultureInfo.InvariantCulture), "number")),
                Box(T("Hariç renkler", "Excluded colours"), Input("excluded_colors", string.Join(",", opts.ExcludedColors))),
                Box(T("Orijinal imaj", "Original image"), Select("original_image_action", opts.OriginalImageAction, ("keep", T("Koru", "Keep")), ("hide", T("Gizle", "Hide")), ("delete", T("Sil", "Delete")))),
                Box(T("Aile adı", "Family name"), Input("family_name", opts.FamilyName)),
                Check("remove_background", opts.RemoveBackground, T("Arka planı kaldır", "Remove background")),
                Check("is_masking", opts.IsMasking, T("Maskeleme", "Masking")),
                Check("group_regions", opts.GroupRegions, T("Grupla", "Group regions")));
            // Each button sends only its action name to the logo_to_vector tool, with no extra
            // arguments.
            var actions = string.Concat(
                Button("scan", T("Tara", "Scan")), Button("pick_file", T("Dosya Seç", "Pick File")), Button("preview", T("Önizle", "Preview")),
                Button("dryrun", "Dry-Run"), Button("apply", T("Uygula", "Apply")), Button("export_svg", "SVG"),
                Button("export_html_report", T("HTML Rapor", "HTML Report")), Button("pick_save_rfa", ".rfa"));
            var deck = ThemeShell.BuildDeckCardWrapper("logo_to_vector", "Logo To Vector", T("Raster logoyu düzenlenebilir Revit vektörüne çevirir.", "Turns a raster logo into editable Revit vectors."), boxes, actions);
            // A null uiState becomes an empty map. The copied state is turned into a script
            // appended after the deck markup.
            var state = (uiState ?? new Dictionary<string, object?>()).ToDictionary(p => p.Key, p => p.Value!);
            deck += "<script>" + ThemeShell.BuildControlStateScript(state) + "</script>";
            // The body, the deck and the language go separately to ThemeShell, which assembles the
            // final page.
            return ThemeShell.EnhanceStudioHtmlForWebView(body.ToString(), "logo_to_vector", deck, lang);
        }
    }
}
