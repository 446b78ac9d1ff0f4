/*
 * Rewrites a base Change Finishes studio page, passed in as one HTML string, into a bilingual,
 * themed version. First, fixed ordinal `Replace` calls swap known template fragments, mostly
 * emoji-labelled buttons, for markup built from `Svg` icons and `Span` labels. Next, index-based
 * splices add the skirting column field, the presets card, the pager, filters and the dry-run
 * panel. Then a theme stylesheet goes in before the head close, or before the body close as a
 * fallback. Last, an embedded script resource is appended before the body close, with the language
 * and UI state substituted in as escaped JSON.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ChangeFinishes
{
    // ChangeFinishes Studio premium HTML binder: icons, bilingual labels, extra controls,
    // theme CSS and the embedded native adapter script.
    public static class ChangeFinishesStudioHtml
    {
        /// <summary>
        /// Wraps raw SVG child elements in a 13px icon drawn on a 24x24 grid with `currentColor`
        /// strokes, so each icon takes the text colour of the button it sits in. `aria-hidden`
        /// keeps it out of the accessibility tree. `paths` is concatenated unescaped, and every
        /// caller here passes a fixed fragment.
        /// </summary>
        static string Svg(string paths)
        {
            // The inline `flex:0 0 auto` keeps the icon from shrinking inside flex buttons, and
            // the -2px vertical offset lines it up with the label text.
            return "<svg class=\"cf-ico\" width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" style=\"flex:0 0 auto;vertical-align:-2px\" aria-hidden=\"true\">" + paths + "</svg>";
        }

        /// <summary>
        /// Builds a label span that carries both the Turkish and English texts as
        /// `data-tr`/`data-en` attributes, while rendering only the one picked by `isEn`. The
        /// `data-i18n` key moves onto this span, so each replaced element drops its own `data-i18n`
        /// attribute.
        /// </summary>
        static string Span(string key, string tr, string en, bool isEn)
        {
            // The attribute copies go through `TurkishText.HtmlAttrEscape` and the visible text
            // through `PyText.HtmlEscape`. The key is placed verbatim, and callers here only pass
            // fixed keys such as "cf.btn_reload". Example: `Span("cf.btn_print", "Mevcut Görünümü
            // Yazdır", "Print Current View", false)` renders the Turkish text between the tags.
            return "<span data-i18n=\"" + key + "\" data-tr=\"" + TurkishText.HtmlAttrEscape(tr) + "\" data-en=\"" + TurkishText.HtmlAttrEscape(en) + "\">" + PyText.HtmlEscape(isEn ? en : tr, true) + "</span>";
        }

        /// <summary>
        /// Convenience overload that binds in Turkish with no UI state, so the adapter receives an
        /// empty JSON object.
        /// </summary>
        public static string BindHtml(string html) => BindHtml(html, "tr", null);

        /// <summary>
        /// Applies eight groups of edits in order and returns the rewritten page. Each pattern must
        /// match the template exactly, character for character and case-sensitive. A pattern that
        /// is not found leaves that fragment unchanged rather than failing. The only hard failure
        /// is a missing adapter resource, which throws after all string edits and returns nothing.
        /// `uiState` may be null.
        /// </summary>
        public static string BindHtml(string html, string lang, IDictionary<string, object> uiState = null)
        {
            // Null is treated as empty, and surrounding whitespace is trimmed before an ordinal
            // case-insensitive compare. Example: " EN " gives English. Every other value, such as
            // "de", "", or null, falls back to Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Local picker used wherever only the current-language text is needed, such as titles,
            // placeholders, option texts and hero pills. No bilingual attributes are kept for
            // those.
            string T(string tr, string en) => isEn ? en : tr;
            // The adapter receives only "en" or "tr", whatever spelling `lang` had.
            string jsLang = isEn ? "en" : "tr";

            // ── 1. HEADER ACTIONS: Reload, Export dropdown, CSV button swap ──
            string exportMenuBtnHtml =
                "<button type=\"button\" class=\"btn btn-header\" onclick=\"sendStudioToolSub('reload_rooms',{})\">" + Svg("<path d=\"M3 12a9 9 0 0 1 15.5-6.3L21 8\"/><path d=\"M21 3v5h-5\"/><path d=\"M21 12a9 9 0 0 1-15.5 6.3L3 16\"/><path d=\"M3 21v-5h5\"/>") + Span("cf.btn_reload", "Yenile", "Reload Rooms", isEn) + "</button>" +
                "<div class=\"cf-menu-wrap\">" +
                  "<button type=\"button\" id=\"cfExportMenuBtn\" class=\"btn btn-header\" aria-haspopup=\"menu\" aria-expanded=\"false\" onclick=\"cfToggleExportMenu()\">" + Svg("<path d=\"M12 3v12\"/><path d=\"m7 10 5 5 5-5\"/><path d=\"M5 20h14\"/>") + Span("cf.btn_reports_menu", "Raporlar & Dışa Aktar", "Reports & Export", isEn) + Svg("<path d=\"m6 9 6 6 6-6\"/>") + "</button>" +
                  "<div id=\"cfExportMenu\" class=\"cf-export-menu\" role=\"menu\">" +
                    "<button type=\"button\" role=\"menuitem\" class=\"cf-menu-item\" onclick=\"cfCloseExportMenu();exportCfCsv()\">" + Svg("<path d=\"M12 3v12\"/><path d=\"m7 10 5 5 5-5\"/><path d=\"M5 20h14\"/>") + Span("cf.btn_export_csv", "CSV İndir", "Export CSV", isEn) + "</button>" +
                    "<button type=\"button\" role=\"menuitem\" class=\"cf-menu-item\" onclick=\"cfCloseExportMenu();sendStudioToolSub('export_xlsx',{})\">" + Svg("<path d=\"M12 3v12\"/><path d=\"m7 10 5 5 5-5\"/><path d=\"M5 20h14\"/>") + Span("cf.btn_export_xlsx", "Excel (XLSX) İndir", "Export Excel (XLSX)", isEn) + "</button>" +
                    "<button type=\"button\" role=\"menuitem\" class=\"cf-menu-item\" onclick=\"cfCloseExportMenu();sendStudioToolSub('export_html_report',{})\">" + Svg("<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8Z\"/><path d=\"M14 2v6h6\"/><path d=\"M8 13h8\"/><path d=\"M8 17h6\"/>") + Span("cf.btn_export_html", "Yönetici HTML Raporu (Yazdırılabilir)", "Executive HTML Report (Printable)", isEn) + "</button>" +
                    "<button type=\"button\" role=\"menuitem\" class=\"cf-menu-item\" onclick=\"cfCloseExportMenu();window.print()\">" + Svg("<path d=\"M6 9V2h12v7\"/><path d=\"M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2\"/><rect x=\"6\" y=\"14\" width=\"12\" height=\"8\"/>") + Span("cf.btn_print", "Mevcut Görünümü Yazdır", "Print Current View", isEn) + "</button>" +
                  "</div>" +
                "</div>";

            // Group 1 adds the `cf-hero` class that the theme CSS targets. It swaps the subtitle
            // for a bilingual one followed by two hero pills, whose ids and initial texts come
            // from here. It replaces the two header Revit-selection buttons with icon versions,
            // and replaces the header CSV button with `exportMenuBtnHtml`. That markup is a Reload
            // button plus a Reports & Export dropdown whose items first call `cfCloseExportMenu`.
            // Later groups pair each multi-line pattern in an LF and a CRLF form, so the template
            // matches whichever line ending it was saved with. Only one of each pair can hit.
            html = html.Replace("<header class=\"studio-header\">", "<header class=\"studio-header cf-hero\">")
                       .Replace("<div class=\"header-sub\" data-i18n=\"cf.subtitle\">Mahal sınırlarındaki duvar / döşeme / tavan tiplerini Schedule kodlarıyla eşleştirin, satır bazında veya toplu düzenleyin ve tek Transaction içinde Revit'e uygulayın</div>",
                                "<div class=\"header-sub\" data-i18n=\"cf.subtitle\" data-tr=\"Mahal sınırlarındaki duvar / süpürgelik / döşeme / tavan tiplerini Schedule kodlarıyla eşleştirin, Dry-Run önizleyin ve tek güvenli Transaction içinde uygulayın\" data-en=\"Map room boundary wall, skirting, floor &amp; ceiling types from schedule codes, preview Dry-Run impact, and apply in one atomic transaction\">" + PyText.HtmlEscape(T("Mahal sınırlarındaki duvar / süpürgelik / döşeme / tavan tiplerini Schedule kodlarıyla eşleştirin, Dry-Run önizleyin ve tek güvenli Transaction içinde uygulayın", "Map room boundary wall, skirting, floor & ceiling types from schedule codes, preview Dry-Run impact, and apply in one atomic transaction"), true) + "</div><div class=\"cf-hero-pills\"><span id=\"cfHeroReadinessPill\" class=\"cf-hero-pill\">" + PyText.HtmlEscape(T("Hazırlık: %100", "Readiness: 100%"), true) + "</span><span id=\"cfHeroSchedulePill\" class=\"cf-hero-pill\">" + PyText.HtmlEscape(T("Kaynak: Hazır", "Source: Ready"), true) + "</span></div>")
                       .Replace("<button type=\"button\" class=\"btn btn-header\" data-i18n=\"cf.btn_select_revit\" onclick=\"selectRowsInRevit(false)\" title=\"Seçili satırların Revit elemanlarını seç\">🔍 Select in Revit</button>",
                                "<button type=\"button\" class=\"btn btn-header\" onclick=\"selectRowsInRevit(false)\" title=\"" + TurkishText.HtmlAttrEscape(T("Seçili satırların Revit elemanlarını seç", "Select Revit elements of checked rows")) + "\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/>") + Span("cf.btn_select_revit", "Revit'te Seç", "Select in Revit", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-header\" data-i18n=\"cf.btn_zoom\" onclick=\"selectRowsInRevit(true)\" title=\"Seçili satırları Revit'te seç ve odakla\">🔎 Zoom Selection</button>",
                                "<button type=\"button\" class=\"btn btn-header\" onclick=\"selectRowsInRevit(true)\" title=\"" + TurkishText.HtmlAttrEscape(T("Seçili satırları Revit'te seç ve odakla", "Select and zoom to checked rows in Revit")) + "\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/><path d=\"M11 8v6M8 11h6\"/>") + Span("cf.btn_zoom", "Seçimi Odakla", "Zoom Selection", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-header\" data-i18n=\"cf.btn_export_csv\" onclick=\"exportCfCsv()\" title=\"Mevcut kaplama eşleştirme tablosunu CSV olarak indir\">📥 CSV İndir</button>",
                                exportMenuBtnHtml);

            // ── 2. Dirty warning & Check Materials ──
            html = html.Replace("<div id=\"cfDirtyWarning\" class=\"dirty-warning\" role=\"alert\" data-i18n=\"cf.dirty_warning\">\n          ⚠\uFE0F Schedule veya sütun değişti; güncellemeden önce Check Materials çalıştırın.\n        </div>",
                                "<div id=\"cfDirtyWarning\" class=\"dirty-warning\" role=\"alert\">" + Svg("<path d=\"M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"/><path d=\"M12 9v4\"/><path d=\"M12 17h.01\"/>") + " " + Span("cf.dirty_warning", "Schedule veya sütun değişti; güncellemeden önce Malzemeleri Kontrol Et çalıştırın.", "Schedule or columns changed; run Check Materials before updating.", isEn) + "</div>")
                       .Replace("<div id=\"cfDirtyWarning\" class=\"dirty-warning\" role=\"alert\" data-i18n=\"cf.dirty_warning\">\r\n          ⚠\uFE0F Schedule veya sütun değişti; güncellemeden önce Check Materials çalıştırın.\r\n        </div>",
                                "<div id=\"cfDirtyWarning\" class=\"dirty-warning\" role=\"alert\">" + Svg("<path d=\"M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"/><path d=\"M12 9v4\"/><path d=\"M12 17h.01\"/>") + " " + Span("cf.dirty_warning", "Schedule veya sütun değişti; güncellemeden önce Malzemeleri Kontrol Et çalıştırın.", "Schedule or columns changed; run Check Materials before updating.", isEn) + "</div>")
                       .Replace("<button id=\"cfCheckMaterialsBtn\" type=\"button\" class=\"btn btn-cobalt\" data-i18n=\"cf.btn_check_materials\" style=\"width:100%;justify-content:center;margin-top:10px;\" onclick=\"runCheckMaterials()\">\n          🔄 Check Materials\n        </button>",
                                "<button id=\"cfCheckMaterialsBtn\" type=\"button\" class=\"btn btn-cobalt\" style=\"width:100%;justify-content:center;margin-top:10px;\" onclick=\"runCheckMaterials()\">" + Svg("<path d=\"M3 12a9 9 0 0 1 15.5-6.3L21 8\"/><path d=\"M21 3v5h-5\"/><path d=\"M21 12a9 9 0 0 1-15.5 6.3L3 16\"/><path d=\"M3 21v-5h5\"/>") + Span("cf.btn_check_materials", "Malzemeleri Kontrol Et", "Check Materials", isEn) + "</button>")
                       .Replace("<button id=\"cfCheckMaterialsBtn\" type=\"button\" class=\"btn btn-cobalt\" data-i18n=\"cf.btn_check_materials\" style=\"width:100%;justify-content:center;margin-top:10px;\" onclick=\"runCheckMaterials()\">\r\n          🔄 Check Materials\r\n        </button>",
                                "<button id=\"cfCheckMaterialsBtn\" type=\"button\" class=\"btn btn-cobalt\" style=\"width:100%;justify-content:center;margin-top:10px;\" onclick=\"runCheckMaterials()\">" + Svg("<path d=\"M3 12a9 9 0 0 1 15.5-6.3L21 8\"/><path d=\"M21 3v5h-5\"/><path d=\"M21 12a9 9 0 0 1-15.5 6.3L3 16\"/><path d=\"M3 21v-5h5\"/>") + Span("cf.btn_check_materials", "Malzemeleri Kontrol Et", "Check Materials", isEn) + "</button>");

            // Rebuilds the operation Cancel button with a stop icon and a bilingual label, keeping
            // its id, inline sizing and `cancelCfOperation` handler unchanged.
            html = html.Replace("<button id=\"cfCancelOpBtn\" type=\"button\" class=\"btn btn-crimson\" style=\"padding:3px 9px;font-size:11px;\" data-i18n=\"topbar.cancel_op\" onclick=\"cancelCfOperation()\">⏹ İptal</button>",
                                "<button id=\"cfCancelOpBtn\" type=\"button\" class=\"btn btn-crimson\" style=\"padding:3px 9px;font-size:11px;\" onclick=\"cancelCfOperation()\">" + Svg("<rect x=\"6\" y=\"6\" width=\"12\" height=\"12\" rx=\"2\"/>") + Span("topbar.cancel_op", "İptal", "Cancel", isEn) + "</button>");

            // ── 3. Bulk actions ──
            html = html.Replace("<button id=\"cfUpdateAllBtn\" type=\"button\" class=\"btn btn-emerald\" data-i18n=\"cf.btn_update_all\" style=\"width:100%;justify-content:center;padding:10px 12px;font-size:12.5px;\" onclick=\"runUpdateAllConfiguredRows()\">\n        ✅ Update All Configured Rows\n      </button>",
                                "<div style=\"display:flex;gap:6px;margin-top:4px;\">" +
                                "<button id=\"cfDryRunBtn\" type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;padding:8px;font-size:12px;\" onclick=\"runCfDryRun()\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/>") + Span("cf.btn_preview", "Dry-Run Önizle", "Dry-Run Preview", isEn) + "</button>" +
                                "<button id=\"cfUpdateAllBtn\" type=\"button\" class=\"btn btn-emerald\" style=\"flex:2;justify-content:center;padding:10px 12px;font-size:12.5px;\" onclick=\"runUpdateAllConfiguredRows()\">" + Svg("<path d=\"M20 6 9 17l-5-5\"/>") + Span("cf.btn_update_all", "Yapılandırılmış Satırları Güncelle", "Update All Configured Rows", isEn) + "</button></div>")
                       .Replace("<button id=\"cfUpdateAllBtn\" type=\"button\" class=\"btn btn-emerald\" data-i18n=\"cf.btn_update_all\" style=\"width:100%;justify-content:center;padding:10px 12px;font-size:12.5px;\" onclick=\"runUpdateAllConfiguredRows()\">\r\n        ✅ Update All Configured Rows\r\n      </button>",
                                "<div style=\"display:flex;gap:6px;margin-top:4px;\">" +
                                "<button id=\"cfDryRunBtn\" type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;padding:8px;font-size:12px;\" onclick=\"runCfDryRun()\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/>") + Span("cf.btn_preview", "Dry-Run Önizle", "Dry-Run Preview", isEn) + "</button>" +
                                "<button id=\"cfUpdateAllBtn\" type=\"button\" class=\"btn btn-emerald\" style=\"flex:2;justify-content:center;padding:10px 12px;font-size:12.5px;\" onclick=\"runUpdateAllConfiguredRows()\">" + Svg("<path d=\"M20 6 9 17l-5-5\"/>") + Span("cf.btn_update_all", "Yapılandırılmış Satırları Güncelle", "Update All Configured Rows", isEn) + "</button></div>");

            // These bulk-bar patterns differ from the header and sidebar ones by class and missing
            // style attributes. Each `Replace` therefore hits only its own site, even where the
            // `data-i18n` key repeats, for example "cf.btn_select_revit" in both the header and
            // the bulk bar. Just before this, the sidebar Update All button is wrapped in a flex
            // row with a new `cfDryRunBtn` taking one third of the width. The inspector group that
            // follows adds section-box, isolate and reset-view buttons next to Focus, all routed
            // through `cfInspectorViewAction`.
            html = html.Replace("<button type=\"button\" class=\"btn btn-cobalt\" data-i18n=\"cf.bulk_apply_checked\" onclick=\"applyBulkFinishToSelected()\">✨ Seçili Satırlara Uygula</button>",
                                "<button type=\"button\" class=\"btn btn-cobalt\" onclick=\"applyBulkFinishToSelected()\">" + Svg("<path d=\"M15 4V2\"/><path d=\"M15 16v-2\"/><path d=\"M8 9h2\"/><path d=\"M20 9h2\"/><path d=\"m17.8 6.2 1.4-1.4\"/><path d=\"m10.8 13.2-7 7\"/>") + Span("cf.bulk_apply_checked", "Seçili Satırlara Uygula", "Apply to Selected Rows", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-ghost\" data-i18n=\"cf.bulk_clear_checked\" onclick=\"clearCheckedRows()\">🧹 Seçimi Temizle</button>",
                                "<button type=\"button\" class=\"btn btn-ghost\" onclick=\"clearCheckedRows()\">" + Svg("<path d=\"M18 6 6 18\"/><path d=\"m6 6 12 12\"/>") + Span("cf.bulk_clear_checked", "Seçimi Temizle", "Clear Selection", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-ghost\" data-i18n=\"cf.btn_select_revit\" onclick=\"selectRowsInRevit(false)\">🔍 Select in Revit</button>",
                                "<button type=\"button\" class=\"btn btn-ghost\" onclick=\"selectRowsInRevit(false)\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/>") + Span("cf.btn_select_revit", "Revit'te Seç", "Select in Revit", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-cobalt\" data-i18n=\"cf.btn_check_materials\" onclick=\"runCheckMaterials()\">🔄 Check Materials</button>",
                                "<button type=\"button\" class=\"btn btn-cobalt\" onclick=\"runCheckMaterials()\">" + Svg("<path d=\"M3 12a9 9 0 0 1 15.5-6.3L21 8\"/><path d=\"M21 3v5h-5\"/><path d=\"M21 12a9 9 0 0 1-15.5 6.3L3 16\"/><path d=\"M3 21v-5h5\"/>") + Span("cf.btn_check_materials", "Malzemeleri Kontrol Et", "Check Materials", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-emerald\" data-i18n=\"cf.btn_update_all\" onclick=\"runUpdateAllConfiguredRows()\">✅ Update All Configured Rows</button>",
                                "<button type=\"button\" class=\"btn btn-emerald\" onclick=\"runUpdateAllConfiguredRows()\">" + Svg("<path d=\"M20 6 9 17l-5-5\"/>") + Span("cf.btn_update_all", "Yapılandırılmış Satırları Güncelle", "Update All Configured Rows", isEn) + "</button>");

            // ── 4. Inspector panel & Quick Actions ──
            html = html.Replace("<h3 data-i18n=\"cf.inspector_title\" data-tr=\"🎨 Canlı Mahal Kaplama Denetçisi\" data-en=\"🎨 Live Room Finish Inspector\">🎨 Canlı Mahal Kaplama Denetçisi</h3>",
                                "<h3>" + Svg("<circle cx=\"12\" cy=\"12\" r=\"9\"/><circle cx=\"8.5\" cy=\"10.5\" r=\"1\"/><circle cx=\"12\" cy=\"8\" r=\"1\"/><circle cx=\"15.5\" cy=\"10.5\" r=\"1\"/>") + Span("cf.inspector_title", "Canlı Mahal Kaplama Denetçisi", "Live Room Finish Inspector", isEn) + "</h3>")
                       .Replace("<button type=\"button\" class=\"btn btn-cobalt\" style=\"flex:1;justify-content:center;\" data-i18n=\"topbar.revit_selection\" onclick=\"sendBridgeAction('inspect_revit_selection', {})\">🔍 Revit Seçimi</button>",
                                "<button type=\"button\" class=\"btn btn-cobalt\" style=\"flex:1;justify-content:center;\" onclick=\"sendBridgeAction('inspect_revit_selection', {})\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/>") + Span("topbar.revit_selection", "Revit Seçimi", "Revit Selection", isEn) + "</button>")
                       .Replace("<button type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;\" data-i18n=\"cf.focus_btn\" onclick=\"selectActiveRowInRevit()\">🎯 Odakla</button>",
                                "<button type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;\" onclick=\"selectActiveRowInRevit()\">" + Svg("<circle cx=\"12\" cy=\"12\" r=\"8\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/>") + Span("cf.focus_btn", "Odakla", "Focus", isEn) + "</button>" +
                                "<button type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;\" onclick=\"cfInspectorViewAction('sectionbox')\">" + Svg("<path d=\"M21 8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16Z\"/><path d=\"m3.3 7 8.7 5 8.7-5\"/><path d=\"M12 22V12\"/>") + Span("rf.btn_sectionbox", "3B Kesit", "3D Section", isEn) + "</button>" +
                                "<button type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;\" onclick=\"cfInspectorViewAction('isolate')\">" + Svg("<path d=\"M2 12s3.5-6 10-6 10 6 10 6-3.5 6-10 6-10-6-10-6Z\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/>") + Span("rf.btn_isolate", "İzole Et", "Isolate", isEn) + "</button>" +
                                "<button type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;\" onclick=\"cfInspectorViewAction('reset_view')\">" + Svg("<path d=\"M3 12a9 9 0 0 1 15.5-6.3L21 8\"/><path d=\"M21 3v5h-5\"/><path d=\"M21 12a9 9 0 0 1-15.5 6.3L3 16\"/><path d=\"M3 21v-5h5\"/>") + Span("cf.reset_view", "Sıfırla", "Reset View", isEn) + "</button>");

            // Text and inline-style clean-ups of the base template
            html = html.Replace("Schedule mapping verified ✓", "Schedule mapping verified")
                       .Replace("Schedule eşleştirmesi doğrulandı ✓", "Schedule eşleştirmesi doğrulandı")
                       .Replace("transition: background 0.15s ease, transform 0.08s ease;", "transition: transform 0.08s ease;")
                       .Replace("<div id=\"cfInspBody\" style=\"font-size:12px;line-height:1.55;background:#F8FAFC;border:1px solid #E2E8F0;border-radius:8px;padding:10px;margin-bottom:10px;\">",
                                "<div id=\"cfInspBody\" class=\"cf-insp-body\" style=\"font-size:12px;line-height:1.55;border-radius:8px;padding:10px;margin-bottom:10px;\">")
                       .Replace("<div id=\"cfInspQuickEditWrap\" style=\"display:none;margin-bottom:10px;padding:9px;background:#EFF6FF;border:1px solid #BFDBFE;border-radius:8px;\">",
                                "<div id=\"cfInspQuickEditWrap\" class=\"cf-quick-edit-wrap\" style=\"display:none;margin-bottom:10px;padding:9px;border-radius:8px;\">")
                       .Replace("<label for=\"cfInspFinishSelect\" style=\"display:block;font-size:11px;font-weight:800;color:#1E3A8A;margin-bottom:4px;\" data-i18n=\"cf.col_selected_finish\">",
                                "<label for=\"cfInspFinishSelect\" class=\"cf-quick-edit-lbl\" style=\"display:block;font-size:11px;font-weight:800;margin-bottom:4px;\" data-i18n=\"cf.col_selected_finish\">");

            // ── 5. Sidebar schedule kind badge & column controls ──
            html = html.Replace("</select>\n      </div>\n\n      <div class=\"step-card\">", "</select><div id=\"cfScheduleKindBadge\" class=\"cf-kind-badge cf-kind-room\" style=\"display:inline-block;margin-top:6px;padding:2px 8px;border-radius:99px;font-size:10.5px;font-weight:700;\">Room Schedule</div>\n      </div>\n\n      <div class=\"step-card\">")
                       .Replace("</select>\r\n      </div>\r\n\r\n      <div class=\"step-card\">", "</select><div id=\"cfScheduleKindBadge\" class=\"cf-kind-badge cf-kind-room\" style=\"display:inline-block;margin-top:6px;padding:2px 8px;border-radius:99px;font-size:10.5px;font-weight:700;\">Room Schedule</div>\n      </div>\r\n\r\n      <div class=\"step-card\">");

            // Append Skirting column & Inspect & Suggest buttons after Ceiling Code
            int ceilingColIdx = html.IndexOf("<input id=\"cfCeilingCodeCol\" type=\"text\" class=\"ctrl-input\"", StringComparison.Ordinal);
            // The skirting-column field, the Inspect & Suggest button and the header-chips
            // container are added only when the ceiling code input is present. Without it, the
            // sidebar keeps just its original column inputs.
            if (ceilingColIdx >= 0)
            {
                // Finds the first "/>" after the input's start, which ends that self-closing tag
                // as long as none of its attribute values contain "/>".
                int closeInput = html.IndexOf("/>", ceilingColIdx, StringComparison.Ordinal);
                // The search starts at `ceilingColIdx`, which is 0 or greater. Any hit is
                // therefore a positive index, and -1 means the tag is never closed, in which case
                // nothing is inserted.
                if (closeInput > 0)
                {
                    // The suffix opens with "/>" because the splice below cuts those two
                    // characters out of the original. It then closes the ceiling input and
                    // continues with the new label, input, button and an empty chips div. The new
                    // base-code input starts with the value "Base Finish". On each keystroke it
                    // flags itself as user-edited before calling `onScheduleOrColumnEdited`, like
                    // the other column inputs.
                    string suffix = "/>\n" +
                        "        <label class=\"field-lbl\" for=\"cfBaseCodeCol\">" + Span("cf.base_code_col", "Süpürgelik Kodu:", "Base / Skirting Code:", isEn) + "</label>\n" +
                        "        <input id=\"cfBaseCodeCol\" type=\"text\" class=\"ctrl-input\" value=\"Base Finish\" oninput=\"this.__cfUserEdited=true;onScheduleOrColumnEdited()\"/>\n" +
                        "        <button id=\"cfInspectColsBtn\" type=\"button\" class=\"btn btn-ghost\" style=\"width:100%;justify-content:center;margin-top:7px;font-size:11.5px;\" onclick=\"inspectCfScheduleColumns()\">" + Svg("<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/>") + Span("cf.inspect_cols", "Sütunları İncele / Öner", "Inspect & Suggest Columns", isEn) + "</button>\n" +
                        "        <div id=\"cfHeaderChips\" style=\"display:flex;flex-wrap:wrap;gap:3px;margin-top:5px;\"></div>";
                    // Example: for `…cfCeilingCodeCol" … value="X"/>rest`, the result is
                    // `…value="X"` followed by the suffix and then `rest`. Only the first ceiling
                    // input in the page is extended.
                    html = html.Substring(0, closeInput) + suffix + html.Substring(closeInput + 2);
                }
            }

            // Add Mahal Tipi Otomatik Kodlama (Presets) & Sync card right before </aside>
            string presetCard =
                "<details id=\"cfPresetPanel\" class=\"step-card\" style=\"margin-top:8px;\"><summary class=\"cf-preset-summary\">" + Span("cf.preset_heading", "Mahal Tipi Otomatik Kodlama (Presets)", "Room Function Presets & Sync", isEn) + "</summary>" +
                "<div style=\"margin-top:8px;display:flex;flex-direction:column;gap:5px;font-size:11.5px;\">" +
                "<label style=\"display:flex;gap:6px;align-items:center;\"><input type=\"checkbox\" id=\"cfPresetUseAuto\" checked/> " + Span("cf.preset_auto", "Otomatik Fonksiyon Sınıflandırması (Islak/Teknik/Ofis)", "Auto-classify by function (Wet/Service/Office)", isEn) + "</label>" +
                "<label style=\"display:flex;gap:6px;align-items:center;\"><input type=\"checkbox\" id=\"cfPresetOnlyEmpty\" checked/> " + Span("cf.preset_only_empty", "Yalnızca Boş Parametreleri Doldur", "Fill empty parameters only", isEn) + "</label>" +
                "<label style=\"display:flex;gap:6px;align-items:center;\"><input type=\"checkbox\" id=\"cfPresetSyncBounding\"/> " + Span("cf.preset_sync_bounds", "Sınır Duvarlarına Özet İşle (Comments)", "Sync finish summary to bounding walls", isEn) + "</label>" +
                "<div style=\"display:flex;gap:8px;flex-wrap:wrap;\">" +
                "<label><input type=\"checkbox\" id=\"cfPresetFloors\" checked/> " + Span("cf.preset_fl", "Döşeme", "Floor", isEn) + "</label>" +
                "<label><input type=\"checkbox\" id=\"cfPresetWalls\" checked/> " + Span("cf.preset_wl", "Duvar", "Wall", isEn) + "</label>" +
                "<label><input type=\"checkbox\" id=\"cfPresetBase\" checked/> " + Span("cf.preset_sk", "Süpürgelik", "Skirting", isEn) + "</label>" +
                "<label><input type=\"checkbox\" id=\"cfPresetCeilings\" checked/> " + Span("cf.preset_cl", "Tavan", "Ceiling", isEn) + "</label></div>" +
                "<div style=\"display:grid;grid-template-columns:1fr 1fr;gap:4px;\"><input id=\"cfPresetDefFloor\" class=\"ctrl-input\" placeholder=\"" + TurkishText.HtmlAttrEscape(T("Döşeme Kodu", "Floor Code")) + "\"/><input id=\"cfPresetDefWall\" class=\"ctrl-input\" placeholder=\"" + TurkishText.HtmlAttrEscape(T("Duvar Kodu", "Wall Code")) + "\"/><input id=\"cfPresetDefBase\" class=\"ctrl-input\" placeholder=\"" + TurkishText.HtmlAttrEscape(T("Süpürgelik Kodu", "Skirting Code")) + "\"/><input id=\"cfPresetDefCeiling\" class=\"ctrl-input\" placeholder=\"" + TurkishText.HtmlAttrEscape(T("Tavan Kodu", "Ceiling Code")) + "\"/></div>" +
                "<div style=\"display:flex;gap:6px;margin-top:4px;\"><button type=\"button\" class=\"btn btn-ghost\" style=\"flex:1;justify-content:center;font-size:11px;\" onclick=\"runCfPresetSync(true)\">" + Span("cf.preset_preview", "Ön İnceleme", "Preview", isEn) + "</button><button type=\"button\" class=\"btn btn-cobalt\" style=\"flex:1;justify-content:center;font-size:11px;\" onclick=\"runCfPresetSync(false)\">" + Span("cf.preset_apply", "Mahallere Yaz", "Apply to Rooms", isEn) + "</button></div>" +
                "</div></details>\n      </aside>";

            // Only the first "</aside>" is used, so the presets card lands at the end of the first
            // sidebar in the page.
            int asideEndIdx = html.IndexOf("</aside>", StringComparison.Ordinal);
            // Without an aside, the presets card is not added, and its `runCfPresetSync` buttons
            // never appear.
            if (asideEndIdx >= 0)
            {
                // `presetCard` already ends with its own "</aside>", so cutting the original
                // eight-character close tag keeps the element balanced. The result is the card
                // followed by the rest of the page after the old tag.
                html = html.Substring(0, asideEndIdx) + presetCard + html.Substring(asideEndIdx + "</aside>".Length);
            }

            // ── 6. Pager bar & Filters & Skirting tab & Dry-run preview panel ──
            string pagerBar =
                "<div id=\"cfPagerBar\" class=\"cf-pager-bar\">" +
                  "<div class=\"cf-pager-group\">" +
                    "<label for=\"cfPageSizeSelect\" class=\"cf-pager-lbl\">" + Span("cf.page_size", "Sayfa Boyutu:", "Page Size:", isEn) + "</label>" +
                    "<select id=\"cfPageSizeSelect\" class=\"cf-pager-select\" onchange=\"cfSetPageSize(this.value)\"><option value=\"0\">" + PyText.HtmlEscape(T("Tümü (Sanal Kaydırma)", "All (Virtual Scroll)"), true) + "</option><option value=\"50\">50</option><option value=\"100\">100</option><option value=\"250\">250</option></select>" +
                    "<button type=\"button\" id=\"cfJumpUnresolvedBtn\" class=\"btn btn-ghost cf-pager-btn\" onclick=\"cfJumpToUnresolved()\">" + Span("cf.jump_unresolved", "Eşleşmeyene Git", "Jump to Unresolved", isEn) + "</button>" +
                  "</div>" +
                  "<div class=\"cf-pager-group\">" +
                    "<button type=\"button\" id=\"cfPagePrevBtn\" class=\"btn btn-ghost cf-pager-btn\" onclick=\"cfChangePage(-1)\">" + Span("cf.page_prev", "Önceki", "Prev", isEn) + "</button>" +
                    "<span id=\"cfPageInfoLabel\" class=\"cf-page-info\">1 / 1</span>" +
                    "<button type=\"button\" id=\"cfPageNextBtn\" class=\"btn btn-ghost cf-pager-btn\" onclick=\"cfChangePage(1)\">" + Span("cf.page_next", "Sonraki", "Next", isEn) + "</button>" +
                  "</div>" +
                "</div>";

            // Adds a department filter, empty apart from its "All Departments" option, just before
            // the search box label. It inserts a Skirting tab with a count pill starting at 0
            // ahead of the All tab, and a Skirting option ahead of the Ceiling option in the
            // category select. None of these patterns have LF/CRLF variants, since each is matched
            // on a single-line prefix.
            html = html.Replace("<label class=\"sr-only\" for=\"q\"",
                                "<div class=\"filter-group\"><label for=\"cfDeptFilter\">" + Span("cf.dept_label", "Bölüm:", "Dept:", isEn) + "</label><select id=\"cfDeptFilter\" onchange=\"onFilterChanged()\"><option value=\"\">" + PyText.HtmlEscape(T("Tüm Bölümler", "All Departments"), true) + "</option></select></div><label class=\"sr-only\" for=\"q\"")
                       .Replace("<button type=\"button\" class=\"tab-btn\" role=\"tab\" data-cat=\"All\" onclick=\"setCategoryTab('All')\">",
                                "<button type=\"button\" class=\"tab-btn\" role=\"tab\" data-cat=\"Skirting\" onclick=\"setCategoryTab('Skirting')\"><span data-i18n=\"cf.tab_skirting\" data-tr=\"Süpürgelik\" data-en=\"Skirting\">" + PyText.HtmlEscape(T("Süpürgelik", "Skirting"), true) + "</span> <span class=\"tab-pill\" id=\"cfTabCountSkirting\">0</span></button><button type=\"button\" class=\"tab-btn\" role=\"tab\" data-cat=\"All\" onclick=\"setCategoryTab('All')\">")
                       .Replace("<option value=\"Ceiling\" data-i18n=\"cf.tab_ceilings\">Ceiling Finishes</option>",
                                "<option value=\"Skirting\">Skirting / Base Finishes</option><option value=\"Ceiling\" data-i18n=\"cf.tab_ceilings\">Ceiling Finishes</option>");

            // Insert dry-run preview summary panel & pager bar before table-card table footer
            string previewPanel =
                "<div id=\"cfPreviewSummaryPanel\" class=\"cf-preview-panel\" style=\"display:none;\">" +
                "<div style=\"display:flex;justify-content:space-between;align-items:center;gap:8px;flex-wrap:wrap;margin-bottom:6px;\">" +
                  "<strong class=\"cf-preview-title\">" + Span("cf.preview_title", "Dry-Run Etki Önizlemesi & Parametre Eşitleme", "Dry-Run Impact Summary & Preset Preview", isEn) + "</strong>" +
                  "<div style=\"display:flex;gap:6px;\">" +
                    "<button id=\"cfConfirmDryRunBtn\" type=\"button\" class=\"btn btn-emerald\" style=\"display:none;padding:3px 10px;font-size:11px;\" onclick=\"runUpdateAllConfiguredRows()\">" + Svg("<path d=\"M20 6 9 17l-5-5\"/>") + Span("cf.confirm_apply", "Onayla ve Uygula", "Confirm & Apply", isEn) + "</button>" +
                    "<button type=\"button\" class=\"btn btn-ghost\" style=\"padding:2px 8px;font-size:11px;\" onclick=\"document.getElementById('cfPreviewSummaryPanel').style.display='none'\">" + Span("cf.btn_close", "Kapat", "Close", isEn) + "</button>" +
                  "</div>" +
                "</div>" +
                "<div id=\"cfPreviewSummaryBody\"></div>" +
                "</div>" +
                "<div class=\"table-card\">";

            // `previewPanel` ends by reopening `<div class="table-card">`, so replacing that tag
            // puts the hidden dry-run panel directly before the card. The close button only hides
            // the panel. The pager bar, with page sizes 0 for all rows and 50, 100 or 250, goes
            // before each table footer. Both `Replace` calls affect every occurrence in the page.
            html = html.Replace("<div class=\"table-card\">", previewPanel)
                       .Replace("<div class=\"table-footer\">", pagerBar + "<div class=\"table-footer\">");

            // ── 7. Hard Constraints Theme CSS Inject (right before </head>) ──
            string themeCss = "<style id=\"prm-cf-theme-css\">" +
                ":root{--cf-bg:#F4F7FB;--cf-surface:#FFFFFF;--cf-surface-alt:#F8FAFC;--cf-ink:#0F172A;--cf-muted:#475569;--cf-border:#CBD5E1;--cf-accent:#1763AB;--cf-accent-soft:#EFF6FF;--cf-success:#047857;--cf-warn:#B45309;--cf-danger:#B91C1C;--cf-hero-grad:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1763AB 100%);}" +
                "html.prm-dark,html[data-theme='dark']{--cf-bg:#0B111E;--cf-surface:#111927;--cf-surface-alt:#172235;--cf-ink:#F8FAFC;--cf-muted:#CBD5E1;--cf-border:#263449;--cf-accent:#60A5FA;--cf-accent-soft:#172554;--cf-success:#34D399;--cf-warn:#FBBF24;--cf-danger:#F87171;--cf-hero-grad:linear-gradient(135deg,#090F1D 0%,#13264D 60%,#1D4ED8 100%);}" +
                "header.studio-header.cf-hero{background:var(--cf-hero-grad)!important;color:#FFFFFF!important;border:1px solid rgba(148,163,184,0.28)!important;box-shadow:0 8px 22px rgba(15,23,42,0.14)!important;}" +
                "header.studio-header.cf-hero h1{color:#FFFFFF!important;}header.studio-header.cf-hero .header-sub{color:#DBEAFE!important;}" +
                "header.studio-header.cf-hero .btn-header{background:rgba(255,255,255,0.12)!important;color:#FFFFFF!important;border:1px solid rgba(255,255,255,0.28)!important;}" +
                "header.studio-header.cf-hero .btn-header:hover{background:rgba(255,255,255,0.22)!important;color:#FFFFFF!important;border-color:rgba(255,255,255,0.5)!important;}" +
                ".cf-hero-pills{display:flex;gap:6px;flex-wrap:wrap;margin-top:6px;}" +
                ".cf-hero-pill{display:inline-flex;align-items:center;padding:2px 9px;border-radius:999px;font-size:10.5px;font-weight:700;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.24);}" +
                ".cf-menu-wrap{position:relative;display:inline-flex;}" +
                ".cf-export-menu{display:none;position:absolute;right:0;top:calc(100% + 6px);min-width:250px;background:var(--cf-surface);border:1px solid var(--cf-border);border-radius:10px;padding:6px;box-shadow:0 12px 28px rgba(15,23,42,0.22);z-index:1200;flex-direction:column;gap:4px;}" +
                ".cf-export-menu.is-open{display:flex;}" +
                ".cf-menu-item{display:flex;align-items:center;gap:8px;width:100%;text-align:left;padding:7px 10px;border-radius:7px;border:1px solid transparent;background:transparent;color:var(--cf-ink);font-size:12px;font-weight:600;cursor:pointer;}" +
                ".cf-menu-item:hover{background:var(--cf-accent-soft);color:var(--cf-accent);}" +
                ".cf-pager-bar{display:flex;justify-content:space-between;align-items:center;gap:8px;flex-wrap:wrap;padding:7px 12px;background:var(--cf-surface-alt);border-top:1px solid var(--cf-border);font-size:11.5px;color:var(--cf-muted);}" +
                ".cf-pager-group{display:inline-flex;align-items:center;gap:6px;flex-wrap:wrap;}" +
                ".cf-pager-lbl{font-weight:700;color:var(--cf-muted);}" +
                ".cf-pager-select{background:var(--cf-surface);color:var(--cf-ink);border:1px solid var(--cf-border);border-radius:6px;padding:4px 8px;font-size:11.5px;font-weight:600;}" +
                ".cf-pager-btn{padding:4px 9px;font-size:11px;}" +
                ".cf-page-info{font-family:Consolas,monospace;font-weight:700;color:var(--cf-ink);padding:0 4px;}" +
                ".cf-kind-badge,.cf-kind-room{background:#E0F2FE;color:#0369A1;}" +
                ".cf-kind-manual{background:#DBEAFE;color:#1E3A8A;}" +
                ".cf-kind-key{background:#EDE9FE;color:#5B21B6;}" +
                ".cf-quick-edit-wrap{background:var(--cf-accent-soft);border:1px solid #BFDBFE;}" +
                ".cf-quick-edit-lbl{color:#1E3A8A;}" +
                ".cf-insp-body{background:var(--cf-surface-alt);border:1px solid var(--cf-border);color:var(--cf-ink);}" +
                ".cf-preset-summary{cursor:pointer;font-size:12px;font-weight:800;color:var(--cf-accent);}" +
                ".cf-preview-panel{background:var(--cf-surface-alt);border:1px solid var(--cf-border);border-left:4px solid var(--cf-accent);border-radius:10px;padding:10px 12px;margin-bottom:10px;}" +
                ".cf-preview-title{font-size:12.5px;color:var(--cf-ink);}.cf-preview-table-wrap{max-height:160px;overflow:auto;border:1px solid var(--cf-border);border-radius:6px;}" +
                ".cf-preview-table{width:100%;border-collapse:collapse;font-size:11.5px;}.cf-preview-thead{background:var(--cf-surface-alt);text-align:left;}.cf-preview-row{border-top:1px solid var(--cf-border);}" +
                ".cf-preview-muted{color:var(--cf-muted);font-size:12px;}.cf-preview-conflict{color:var(--cf-danger);font-size:11.5px;margin-bottom:6px;font-weight:600;}" +
                ".cf-preview-new{color:var(--cf-success);font-weight:700;}.cf-preset-row{font-size:11px;padding:2px 0;border-bottom:1px solid var(--cf-border);}" +
                "html.prm-dark .btn,html[data-theme=\"dark\"] .btn,html.prm-dark #cfPresetPanel .btn-ghost,html[data-theme=\"dark\"] #cfPresetPanel .btn-ghost{transition:none!important;}" +
                "html.prm-dark .btn-ghost,html[data-theme=\"dark\"] .btn-ghost,html.prm-dark #cfPresetPanel .btn-ghost,html[data-theme=\"dark\"] #cfPresetPanel .btn-ghost{background:#1E293B!important;color:#F8FAFC!important;border-color:#475569!important;}" +
                "html.prm-dark .cf-export-menu,html[data-theme=\"dark\"] .cf-export-menu{background:#111927!important;border-color:#334155!important;}" +
                "html.prm-dark .cf-menu-item,html[data-theme=\"dark\"] .cf-menu-item{color:#F8FAFC!important;}" +
                "html.prm-dark .cf-menu-item:hover,html[data-theme=\"dark\"] .cf-menu-item:hover{background:#172554!important;color:#93C5FD!important;}" +
                "html.prm-dark .cf-kind-badge,html[data-theme=\"dark\"] .cf-kind-badge,html.prm-dark .cf-kind-room,html[data-theme=\"dark\"] .cf-kind-room{background:#0F2942!important;color:#BAE6FD!important;border:1px solid #0284C7;}" +
                "html.prm-dark .cf-kind-manual,html[data-theme=\"dark\"] .cf-kind-manual{background:#172554!important;color:#DBEAFE!important;border:1px solid #3B82F6;}" +
                "html.prm-dark .cf-kind-key,html[data-theme=\"dark\"] .cf-kind-key{background:#2E1065!important;color:#EDE9FE!important;border:1px solid #8B5CF6;}" +
                "html.prm-dark #cfInspQuickEditWrap,html[data-theme=\"dark\"] #cfInspQuickEditWrap{background:#172235!important;border-color:#334155!important;}" +
                "html.prm-dark #cfInspQuickEditWrap label,html[data-theme=\"dark\"] #cfInspQuickEditWrap label,html.prm-dark .cf-quick-edit-lbl,html[data-theme=\"dark\"] .cf-quick-edit-lbl{color:#93C5FD!important;}" +
                "html.prm-dark #cfInspBody,html[data-theme=\"dark\"] #cfInspBody{background:#172235!important;border-color:#334155!important;color:#F8FAFC!important;}" +
                "html.prm-dark #cfPresetPanel,html[data-theme=\"dark\"] #cfPresetPanel{background:#172235!important;border-color:#334155!important;color:#F8FAFC!important;}" +
                "html.prm-dark .cf-preset-summary,html[data-theme=\"dark\"] .cf-preset-summary{color:#93C5FD!important;}" +
                "html.prm-dark #cfPresetPanel label,html[data-theme=\"dark\"] #cfPresetPanel label,html.prm-dark #cfPresetPanel span,html[data-theme=\"dark\"] #cfPresetPanel span{color:#E2E8F0!important;}" +
                "html.prm-dark .cf-preview-panel,html[data-theme=\"dark\"] .cf-preview-panel{background:#172235!important;border-color:#334155!important;border-left-color:#3B82F6!important;color:#F8FAFC!important;}" +
                "html.prm-dark .cf-preview-title,html[data-theme=\"dark\"] .cf-preview-title{color:#F8FAFC!important;}" +
                "html.prm-dark .cf-preview-table-wrap,html[data-theme=\"dark\"] .cf-preview-table-wrap{border-color:#334155!important;}" +
                "html.prm-dark .cf-preview-thead,html[data-theme=\"dark\"] .cf-preview-thead{background:#1E293B!important;color:#E2E8F0!important;}" +
                "html.prm-dark .cf-preview-row,html[data-theme=\"dark\"] .cf-preview-row{border-top-color:#334155!important;}" +
                "html.prm-dark .cf-preview-muted,html[data-theme=\"dark\"] .cf-preview-muted{color:#CBD5E1!important;}" +
                "html.prm-dark .cf-preview-conflict,html[data-theme=\"dark\"] .cf-preview-conflict{color:#FCA5A5!important;}" +
                "html.prm-dark .cf-preview-new,html[data-theme=\"dark\"] .cf-preview-new{color:#34D399!important;}" +
                "html.prm-dark .cf-preset-row,html[data-theme=\"dark\"] .cf-preset-row{border-bottom-color:#334155!important;}" +
                "@page{size:A4 landscape;margin:12mm;}" +
                "@media print{body{background:#fff!important;color:#000!important;padding:0!important}.config-sidebar,.inspector-dock,.bulk-bar,.header-actions,.cf-pager-bar,#prm-live-op-banner{display:none!important}.studio-layout{grid-template-columns:1fr!important}.table-scroll{max-height:none!important;overflow:visible!important}header.studio-header.cf-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}" +
                "</style></head>";

            // The presence check ignores case, but `Replace` does not. The two calls below cover
            // the all-lowercase and all-uppercase forms of the tag.
            if (html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // `themeCss` ends with a lowercase "</head>", so the first call swaps the tag for
                // the stylesheet plus the tag. For an uppercase template, the second call strips
                // those seven characters and appends "</HEAD>" instead. Because the second call
                // only looks for uppercase, it never touches the lowercase tag the first call just
                // wrote.
                html = html.Replace("</head>", themeCss)
                           .Replace("</HEAD>", themeCss.Substring(0, themeCss.Length - "</head>".Length) + "</HEAD>");
            }
            else if (html.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // With no head section but a body, the stylesheet goes just before "</body>" with
                // the head close tag removed. Example: `<style …>…</style></head>` becomes `<style
                // …>…</style></body>`. The adapter in step 8 is then inserted after this
                // stylesheet.
                html = html.Replace("</body>", themeCss.Replace("</head>", "").Replace("</HEAD>", "") + "</body>");
            }

            // ── 8. Native Adapter Inject (right before </body>) ──
            var asm = typeof(ChangeFinishesStudioHtml).Assembly;
            // The resource name must match the embedded resource's logical name exactly. A missing
            // resource throws `InvalidOperationException`, so callers get an exception rather than
            // a page without its script.
            using (var stream = asm.GetManifestResourceStream("Veltavex.Tools.ChangeFinishes.ChangeFinishesNativeAdapter.txt")
                ?? throw new InvalidOperationException("Missing ChangeFinishesNativeAdapter.txt embedded resource."))
            using (var reader = new StreamReader(stream))
            {
                // The adapter text is read whole. Its two placeholders are substituted with plain
                // ordinal `Replace`, which changes every occurrence of each.
                string adapter = reader.ReadToEnd();
                // The language code goes through the same script-safe JSON encoding as the state,
                // so the script sees a JSON value rather than raw text.
                adapter = adapter.Replace("__CF_LANG_INIT__", SafeScriptJson(jsLang));
                // A null state becomes an empty dictionary with an ordinal key comparer, so the
                // state placeholder always receives a JSON object.
                adapter = adapter.Replace("__CF_UI_STATE_JSON__", SafeScriptJson(uiState ?? new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)));
                // The script is placed before every "</body>". If the template has no such tag,
                // the page is returned with all earlier edits but without the adapter.
                return html.Replace("</body>", adapter + "</body>");
            }
        }

        static string SafeScriptJson(object value)
        {
            return Json.Serialize(value, true, null, false, true)
                .Replace("<", "\\u003c")
                .Replace(">", "\\u003e")
                .Replace("&", "\\u0026")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }
    }
}
