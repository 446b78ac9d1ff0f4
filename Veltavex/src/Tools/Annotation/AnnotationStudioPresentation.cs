/*
 * Builds the Auto Dimension studio deck as one HTML string for a WebView, with a hero header, a
 * KPI strip, three tab panes of inputs and action buttons, a status line and an inline script.
 * BuildCommandDeckHtml picks Turkish or English labels, fills the KPIs from an optional dictionary
 * through GetInt and GetStr, and takes icons from Svg. It then embeds the language and UI state as
 * JSON through SafeJson, followed by the BaseDeckScript functions and the text of an embedded
 * assembly resource. In the page, every action button calls spAdSend, which reads all inputs by
 * element id into one JSON message and posts it to the host. The element ids in the markup and in
 * the script must therefore stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Auto Dimension WebView studio surface.
    /// Renders the command deck with KPI strip, mode tabs, AI key fields and drawing management actions.
    /// </summary>
    public static class AnnotationStudioPresentation
    {
        /// <summary>
        /// Client script placed in the deck's script block. spSwitchAdTab shows one pane and
        /// restyles the tab buttons. spAdEnableAllTiers and spApplyAdPreset set form fields.
        /// spCollectAdPayload turns every field into one message object, and spAdSend posts that
        /// object. A falsy tab argument means 'algo'. An unknown tab such as 'x' hides all three
        /// panes and leaves no button active, yet is still stored in window.__spAdActiveTab. A
        /// preset sets only the fields in its branch and leaves the rest as they were: picking 4
        /// and then 0 leaves Bays, Grids and Columns checked. Value 3 matches no branch and changes
        /// nothing, but the overview sync hook still runs.
        /// </summary>
        private const string BaseDeckScript = @"function spSwitchAdTab(tab){
  var t = String(tab || 'algo');
  var tabAlgo = document.getElementById('spAdTabAlgo');
  var tabAi = document.getElementById('spAdTabAi');
  var tabManage = document.getElementById('spAdTabManage');
  if(tabAlgo) tabAlgo.style.display = (t === 'algo') ? '' : 'none';
  if(tabAi) tabAi.style.display = (t === 'ai') ? '' : 'none';
  if(tabManage) tabManage.style.display = (t === 'manage') ? '' : 'none';
  var bAlgo = document.getElementById('spAdTabBtnAlgo');
  var bAi = document.getElementById('spAdTabBtnAi');
  var bManage = document.getElementById('spAdTabBtnManage');
  if(bAlgo) bAlgo.className = (t === 'algo') ? 'sp-deck-btn sp-deck-btn-primary ad-tab-btn is-active' : 'sp-deck-btn ad-tab-btn';
  if(bAi) bAi.className = (t === 'ai') ? 'sp-deck-btn sp-deck-btn-primary ad-tab-btn is-active' : 'sp-deck-btn ad-tab-btn';
  if(bManage) bManage.className = (t === 'manage') ? 'sp-deck-btn sp-deck-btn-primary ad-tab-btn is-active' : 'sp-deck-btn ad-tab-btn';
  window.__spAdActiveTab = t;
}
function spAdEnableAllTiers(){
  var m = document.getElementById('spAdMethod');
  if(m) m.value = 'architectural';
  ['spAdDetail','spAdOverall','spAdBays','spAdFacadeOverall','spAdRoomClear','spAdInteriorChain','spAdGrids','spAdColumns'].forEach(function(id){
    var el = document.getElementById(id); if(el) el.checked = true;
  });
}
function spApplyAdPreset(){
  var presetEl = document.getElementById('spAdPreset');
  var p = Number((presetEl && presetEl.value) || 0);
  if(p === 0){
    document.getElementById('spAdMethod').value = 'architectural';
    document.getElementById('spAdDetail').checked = true;
    document.getElementById('spAdOverall').checked = true;
  } else if(p === 1){
    document.getElementById('spAdMethod').value = 'local';
    document.getElementById('spAdDetail').checked = true;
    document.getElementById('spAdOverall').checked = false;
  } else if(p === 2){
    document.getElementById('spAdMethod').value = 'architectural';
    document.getElementById('spAdDetail').checked = false;
    document.getElementById('spAdOverall').checked = true;
    document.getElementById('spAdFacadeOverall').checked = true;
  } else if(p === 4){
    document.getElementById('spAdMethod').value = 'architectural';
    document.getElementById('spAdDetail').checked = true;
    document.getElementById('spAdOverall').checked = true;
    document.getElementById('spAdBays').checked = true;
    document.getElementById('spAdFacadeOverall').checked = true;
    document.getElementById('spAdGrids').checked = true;
    document.getElementById('spAdColumns').checked = true;
    document.getElementById('spAdNativeRoom').checked = true;
    document.getElementById('spAdSurfaceLane').checked = true;
  } else if(p === 5){
    document.getElementById('spAdLayoutFamily').value = '1';
    document.getElementById('spAdMethod').value = 'architectural';
    document.getElementById('spAdDetail').checked = true;
    document.getElementById('spAdOverall').checked = true;
    document.getElementById('spAdFacadeOverall').checked = true;
    document.getElementById('spAdInteriorChain').checked = true;
    document.getElementById('spAdGrids').checked = true;
  }
  if(typeof window.spAdSyncOverview === 'function') window.spAdSyncOverview();
}
function spCollectAdPayload(subAction){
  return {
    action: 'studio_action',
    tool_id: 'solve.auto_dimension',
    sub_action: subAction,
    preset_index: Number((document.getElementById('spAdPreset') && document.getElementById('spAdPreset').value) || 0),
    layout_family_index: Number((document.getElementById('spAdLayoutFamily') && document.getElementById('spAdLayoutFamily').value) || 0),
    layout_method: (document.getElementById('spAdMethod') && document.getElementById('spAdMethod').value) || 'architectural',
    direction_mode: (document.getElementById('spAdDirection') && document.getElementById('spAdDirection').value) || 'all',
    selected_walls_only: !!(document.getElementById('spAdScope') && document.getElementById('spAdScope').value === 'selected_walls'),
    dimension_style_name: (document.getElementById('spAdStyle') && document.getElementById('spAdStyle').value) || '',
    offset_mm: (document.getElementById('spAdOffsetMm') && document.getElementById('spAdOffsetMm').value) || '200',
    wall_side: (document.getElementById('spAdWallSide') && document.getElementById('spAdWallSide').value) || 'external',
    row_spacing_mode_index: Number((document.getElementById('spAdSpacingMode') && document.getElementById('spAdSpacingMode').value) || 0),
    row_spacing_mm: (document.getElementById('spAdSpacingVal') && document.getElementById('spAdSpacingVal').value) || '300',
    paper_spacing_mm: (document.getElementById('spAdSpacingVal') && document.getElementById('spAdSpacingVal').value) || '6',
    nearby_distance_mm: (document.getElementById('spAdNearbyMm') && document.getElementById('spAdNearbyMm').value) || '100',
    opening_reference_mode: (document.getElementById('spAdOpeningRefMode') && document.getElementById('spAdOpeningRefMode').value) || 'jambs',
    surface_clearance_paper: (document.getElementById('spAdSurfaceClearMm') && document.getElementById('spAdSurfaceClearMm').value) || '8',
    room_lane_paper: (document.getElementById('spAdRoomInsetMm') && document.getElementById('spAdRoomInsetMm').value) || '6',
    overview_scan_step: (document.getElementById('spAdScanStepMm') && document.getElementById('spAdScanStepMm').value) || '1000',
    include_detail: !!(document.getElementById('spAdDetail') && document.getElementById('spAdDetail').checked),
    include_overall: !!(document.getElementById('spAdOverall') && document.getElementById('spAdOverall').checked),
    include_bays: !!(document.getElementById('spAdBays') && document.getElementById('spAdBays').checked),
    include_facade_overall: !!(document.getElementById('spAdFacadeOverall') && document.getElementById('spAdFacadeOverall').checked),
    include_room_clear: !!(document.getElementById('spAdRoomClear') && document.getElementById('spAdRoomClear').checked),
    include_interior_chain: !!(document.getElementById('spAdInteriorChain') && document.getElementById('spAdInteriorChain').checked),
    include_grids: !!(document.getElementById('spAdGrids') && document.getElementById('spAdGrids').checked),
    include_columns: !!(document.getElementById('spAdColumns') && document.getElementById('spAdColumns').checked),
    smart_curation: !!(document.getElementById('spAdSmartCuration') && document.getElementById('spAdSmartCuration').checked),
    continuous_chains: !!(document.getElementById('spAdContinuousChains') && document.getElementById('spAdContinuousChains').checked),
    native_room_dimensions: !!(document.getElementById('spAdNativeRoom') && document.getElementById('spAdNativeRoom').checked),
    include_interior_wall_details: !!(document.getElementById('spAdInteriorWallDetails') && document.getElementById('spAdInteriorWallDetails').checked),
    surface_lane_layout: !!(document.getElementById('spAdSurfaceLane') && document.getElementById('spAdSurfaceLane').checked),
    include_doors: !!(document.getElementById('spAdDoors') && document.getElementById('spAdDoors').checked),
    include_windows: !!(document.getElementById('spAdWindows') && document.getElementById('spAdWindows').checked),
    ai_mode: (document.getElementById('spAdAiMode') && document.getElementById('spAdAiMode').value) || 'dimension',
    ai_offset_mm: (document.getElementById('spAdAiOffsetMm') && document.getElementById('spAdAiOffsetMm').value) || '1500',
    ai_model: (document.getElementById('spAdAiModel') && document.getElementById('spAdAiModel').value) || 'gemini-2.5-flash',
    api_key: (document.getElementById('spAdAiApiKey') && document.getElementById('spAdAiApiKey').value) || '',
    owned_ids: Array.prototype.map.call(document.querySelectorAll('.spAdOwnedChk:checked'), function(c){ return c.value; })
  };
}
function spAdSend(subAction){
  var payload = spCollectAdPayload(subAction);
  // Removing tracked dimensions asks first; the handler refuses without confirm_remove.
  if(subAction === 'remove_owned' || subAction === 'delete_latest_run'){
    if(!window.confirm((window.__spAdConfig || {}).lang === 'en' ? 'Remove the tracked dimensions from the model?' : 'İzlenen ölçüler modelden silinsin mi?')) return;
    payload.confirm_remove = true;
  }
  if(window.chrome && window.chrome.webview && window.chrome.webview.postMessage){
    window.chrome.webview.postMessage(JSON.stringify(payload));
  }
}";

        /// <summary>
        /// Returns inline SVG icon markup for a case-sensitive name. The builder concatenates it
        /// unescaped in front of button and summary labels. Every icon strokes with currentColor,
        /// so it takes the text colour of its button, and is marked aria-hidden so screen readers
        /// read only the label beside it.
        /// </summary>
        public static string Svg(string name)
        {
            // An unmatched name falls to the default case and returns an empty string, so the
            // label then renders with no icon.
            switch (name)
            {
                // Used for the algorithmic tab button and the Create Dimensions button. It is
                // drawn at 15px with a 6px right margin, while every other icon here is 13px with
                // 4px.
                case "dim": return "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:6px'><path d='M2 12V4M14 12V4M2 8h12M5 5.5 2 8l3 2.5M11 5.5 14 8l-3 2.5'/></svg>";
                // Used for the tiers summary and the Enable All Tiers button.
                case "layers": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M8 2 14 5.5 8 9 2 5.5z'/><path d='M2 8.5 8 12l6-3.5M2 11.5 8 15l6-3.5'/></svg>";
                // Used for the Check Scope button.
                case "search": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><circle cx='7' cy='7' r='4.5'/><path d='m10.5 10.5 3 3'/></svg>";
                // Used for the Test Layout (Dry-Run) button.
                case "flask": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M6 2h4M7 2v3.5L3.2 12.6A1.2 1.2 0 0 0 4.2 14h7.6a1.2 1.2 0 0 0 1-1.4L9 5.5V2'/></svg>";
                // Shared by the Full Architectural Plan and Deterministic Exterior buttons.
                case "bolt": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M9 1.5 3.5 9H8l-1 5.5L12.5 7H8z'/></svg>";
                // Used for the Save Key button on the AI tab.
                case "key": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><circle cx='5.5' cy='8' r='3'/><path d='M8.5 8H14M12 8v2.5'/></svg>";
                // Shared by Clear Key, Remove Checked Tracked and Delete Latest Run.
                case "trash": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M2.5 4h11M6 4V2.5h4V4M4.5 4l.7 9.5h5.6L11.5 4'/></svg>";
                // Used for the AI tab button and the Generate Gemini AI Proposal button.
                case "ai": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M8 1.5v2M8 12.5v2M1.5 8h2M12.5 8h2M3.5 3.5l1.4 1.4M11.1 11.1l1.4 1.4M12.5 3.5l-1.4 1.4M4.9 11.1 3.5 12.5'/><circle cx='8' cy='8' r='2.5'/></svg>";
                // Used for Apply Proposed Dimensions. Its stroke width of 1.6 is slightly heavier
                // than the 1.5 of the other icons.
                case "check": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><circle cx='8' cy='8' r='6'/><path d='m5.2 8.2 2 2 3.6-4'/></svg>";
                // Used for the drawing audit tab button and the Audit Drawing Coverage button.
                case "clip": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><rect x='3.5' y='2.5' width='9' height='11.5' rx='1.5'/><path d='M6 2.5h4M5.5 6.5h5M5.5 9.5h5'/></svg>";
                // Used for the Repair Overlapping Text button.
                case "wrench": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M10.5 2.5a3.5 3.5 0 0 0-4.2 4.9L2.5 11.2a1.4 1.4 0 0 0 2 2l3.8-3.8a3.5 3.5 0 0 0 4.9-4.2L11 7.4 8.6 5z'/></svg>";
                // Shared by Review Details and Inspect Tracked Rows.
                case "list": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M5.5 4h8M5.5 8h8M5.5 12h8'/><circle cx='2.5' cy='4' r='.7'/><circle cx='2.5' cy='8' r='.7'/><circle cx='2.5' cy='12' r='.7'/></svg>";
                // Used for the CSV Report item in the export menu.
                case "csv": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M9 2H4a1 1 0 0 0-1 1v10a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V6z'/><path d='M9 2v4h4'/></svg>";
                // Used for the Excel Workbook item in the export menu.
                case "xlsx": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><rect x='2' y='2' width='12' height='12' rx='1.5'/><path d='M2 6h12M6 6v8M10 6v8'/></svg>";
                // Used for the export menu toggle button and the Printable Executive HTML item.
                case "export": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M8 2v8M5 5l3-3 3 3M3 10.5V13a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1v-2.5'/></svg>";
                // Used for the Print / Save PDF item in the export menu.
                case "print": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M4 6V2h8v4M4 11H2.5a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1h11a1 1 0 0 1 1 1v3a1 1 0 0 1-1 1H12'/><rect x='4' y='9' width='8' height='5'/></svg>";
                case "eye": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M1.5 8S4 3.5 8 3.5 14.5 8 14.5 8 12 12.5 8 12.5 1.5 8 1.5 8z'/><circle cx='8' cy='8' r='1.8'/></svg>";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Appends the deck to one StringBuilder in fixed order: root div, hero, KPI strip, tab
        /// nav, algorithmic pane with tiers and action bar, AI pane, management pane, status line,
        /// closing root div. The script block and the adapter resource follow. All three parameters
        /// may be null. A null lang defers to ThemeShell, and null dictionaries make every KPI take
        /// its fallback. uiState never appears in the markup itself; it reaches the page only as
        /// window.__spAdConfig.ui_state.
        /// </summary>
        public static string BuildCommandDeckHtml(string lang = null, IDictionary<string, object> uiState = null, IDictionary<string, object> initialKpis = null)
        {
            // Every translated label and the view name go through this HTML escaper before
            // insertion. Icon markup, hero icon markup and numeric KPI strings are appended
            // without it.
            string E(string text) => PyText.EscapeHtml(text);
            // An explicit lang is trimmed and lower-cased, so " EN " becomes "en". A null or blank
            // lang asks ThemeShell for the UI language, passing "tr" as the argument.
            string stateLang = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang.Trim().ToLowerInvariant();
            // The comparison ignores case because the ThemeShell value is not lower-cased here.
            // Any value other than "en", such as "de", renders the Turkish labels.
            bool isEn = string.Equals(stateLang, "en", StringComparison.OrdinalIgnoreCase);

            // Takes the Turkish text first and the English second; the choice is made once per
            // call through isEn.
            string T(string tr, string en) => isEn ? en : tr;

            // The badge is sized 30 for this tool id and is inserted raw at the start of the hero
            // title row.
            string heroIcon = ThemeShell.RenderToolIconBadgeHtml("solve.auto_dimension", 30);

            // The wall, created and issue counts fall back to 0, but the view count falls back to
            // 1. With no KPI dictionary the strip therefore reads 0, 1, 0, 0. The Tracked Rows
            // tile is written as a literal 0 whatever is passed in.
            int wallCount = GetInt(initialKpis, "measured_wall_count", 0);
            int viewCount = GetInt(initialKpis, "view_count", 1);
            int created = GetInt(initialKpis, "created_count", 0);
            int issues = GetInt(initialKpis, "issue_count", 0);
            // An absent, null or blank active_view shows the localized "Active View" placeholder
            // in the hero pill instead.
            string viewName = GetStr(initialKpis, "active_view", T("Aktif Görünüm", "Active View"));

            // The serialized language is always exactly "en" or "tr", whatever lang held. The
            // confirmation prompt in spAdSend compares it with 'en' to choose its wording. A null
            // uiState becomes an empty dictionary, so the script always receives an object.
            var jsPayload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["lang"] = isEn ? "en" : "tr",
                ["ui_state"] = uiState ?? new Dictionary<string, object>(StringComparer.Ordinal)
            };

            // A single builder collects the whole deck; nothing is written out until the final
            // ToString.
            var html = new StringBuilder();
            // Root container for the deck, closed by the final div appended just after the status
            // line. Its data-ad-lang attribute repeats the normalized language for the page.
            html.Append($"<div class=\"sp-studio-deck ad-studio-root\" id=\"spAutoDimensionDeck\" data-ad-lang=\"{(isEn ? "en" : "tr")}\">");

            // Hero header
            html.Append("<header class=\"ad-hero\">")
                .Append("<div class=\"ad-hero-main\">")
                .Append("<div class=\"ad-hero-title-row\">")
                .Append(heroIcon)
                .Append("<div>")
                .Append("<div class=\"sp-deck-title\">").Append(E(T("Auto Dimension — Kurumsal Mimari Ölçülendirme & AI Stüdyosu", "Auto Dimension — Corporate Architectural Dimensioning & AI Studio"))).Append("</div>")
                .Append("<div class=\"sp-deck-sub\">").Append(E(T("7 katmanlı mimari plan ölçülendirme, Rollback Dry-Run testi, ISO 128-30 metin onarımı, Gemini AI ve ExtensibleStorage sahiplik takibi.", "7-tier architectural plan dimensioning, Rollback Dry-Run preview, ISO 128-30 text collision repair, Gemini AI, and ExtensibleStorage ownership tracking."))).Append("</div>")
                .Append("</div></div>")
                .Append("<div class=\"ad-hero-pills\">")
                .Append("<span class=\"ad-pill\" id=\"spAdHeroView\">").Append(E(T("Görünüm", "View"))).Append(": <strong>").Append(E(viewName)).Append("</strong></span>")
                .Append("<span class=\"ad-pill\">Algorithm + Gemini AI</span>")
                .Append("<span class=\"ad-pill\">ExtensibleStorage Tracked</span>")
                .Append("</div></div>")
                .Append("<div class=\"ad-hero-right\">")
                .Append("<div class=\"ad-export-wrap\">")
                .Append($"<button type=\"button\" id=\"spAdExportMenuBtn\" class=\"ad-hero-btn\" onclick=\"spAdToggleExportMenu()\">{Svg("export")}{E(T("Raporlar & Dışa Aktar", "Reports & Export"))}</button>")
                .Append("<div id=\"spAdExportMenu\" class=\"ad-export-menu\" role=\"menu\">")
                .Append($"<button type=\"button\" role=\"menuitem\" onclick=\"spAdSend('export_csv')\">{Svg("csv")}{E(T("CSV Raporu (.csv)", "CSV Report (.csv)"))}</button>")
                .Append($"<button type=\"button\" role=\"menuitem\" onclick=\"spAdSend('export_xlsx')\">{Svg("xlsx")}{E(T("Excel Çalışma Kitabı (.xlsx)", "Excel Workbook (.xlsx)"))}</button>")
                .Append($"<button type=\"button\" role=\"menuitem\" onclick=\"spAdSend('export_html_report')\">{Svg("export")}{E(T("Yazdırılabilir Yönetici HTML", "Printable Executive HTML"))}</button>")
                .Append($"<button type=\"button\" role=\"menuitem\" onclick=\"spAdPrintReport()\">{Svg("print")}{E(T("Yazdır / PDF Kaydet", "Print / Save PDF"))}</button>")
                .Append("</div></div>")
                .Append("</div></header>");

            // KPI Strip
            html.Append("<section class=\"ad-kpi-strip\" aria-label=\"").Append(E(T("Ölçülendirme Özeti", "Dimensioning Summary"))).Append("\">")
                .Append($"<div class=\"ad-kpi\"><div class=\"ad-kpi-lbl\">{E(T("Kapsamdaki Duvar", "Walls in Scope"))}</div><div class=\"ad-kpi-val\" id=\"spAdKpiWalls\">{wallCount.ToString(CultureInfo.InvariantCulture)}</div></div>")
                .Append($"<div class=\"ad-kpi\"><div class=\"ad-kpi-lbl\">{E(T("Hedef Görünüm", "Target Views"))}</div><div class=\"ad-kpi-val\" id=\"spAdKpiViews\">{viewCount.ToString(CultureInfo.InvariantCulture)}</div></div>")
                .Append($"<div class=\"ad-kpi tone-good\"><div class=\"ad-kpi-lbl\">{E(T("Oluşturulan Zincir", "Created Chains"))}</div><div class=\"ad-kpi-val\" id=\"spAdKpiCreated\">{created.ToString(CultureInfo.InvariantCulture)}</div></div>")
                .Append($"<div class=\"ad-kpi tone-warn\"><div class=\"ad-kpi-lbl\">{E(T("Tanısal Kayıt", "Diagnostics"))}</div><div class=\"ad-kpi-val\" id=\"spAdKpiIssues\">{issues.ToString(CultureInfo.InvariantCulture)}</div></div>")
                .Append($"<div class=\"ad-kpi\"><div class=\"ad-kpi-lbl\">{E(T("İzlenen Satır", "Tracked Rows"))}</div><div class=\"ad-kpi-val\" id=\"spAdKpiTracked\">0</div></div>")
                .Append("</section>");

            // Tabs Navigation
            html.Append("<nav class=\"ad-tabs\" role=\"tablist\">")
                .Append($"<button type=\"button\" role=\"tab\" class=\"sp-deck-btn sp-deck-btn-primary ad-tab-btn is-active\" id=\"spAdTabBtnAlgo\" data-ad-tab=\"algo\" onclick=\"spSwitchAdTab('algo')\">{Svg("dim")}{E(T("1 · Algoritmik Ölçülendirme", "1 · Algorithmic Dimensioning"))}</button>")
                .Append($"<button type=\"button\" role=\"tab\" class=\"sp-deck-btn ad-tab-btn\" id=\"spAdTabBtnAi\" data-ad-tab=\"ai\" onclick=\"spSwitchAdTab('ai')\">{Svg("ai")}{E(T("2 · Gemini AI Ölçü Önerileri", "2 · Gemini AI Proposals"))}</button>")
                .Append($"<button type=\"button\" role=\"tab\" class=\"sp-deck-btn ad-tab-btn\" id=\"spAdTabBtnManage\" data-ad-tab=\"manage\" onclick=\"spSwitchAdTab('manage')\">{Svg("clip")}{E(T("3 · Çizim Denetimi & İzlenen Ölçüler", "3 · Drawing Audit & Tracked Rows"))}</button>")
                .Append("</nav>");

            // Tab 1: Algorithmic Configuration
            html.Append("<div id=\"spAdTabAlgo\" class=\"ad-tab-pane\">")
                .Append("<div class=\"sp-deck-grid ad-grid-main\">")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Hazır Şablon (Preset)", "Preset Profile"))}</label>")
                .Append("<select id=\"spAdPreset\" data-prm-key=\"preset_index\" onchange=\"spApplyAdPreset()\">")
                .Append($"<option value=\"0\" selected>{E(T("Mimari Detaylar (Architectural details)", "Architectural details"))}</option>")
                .Append($"<option value=\"1\">{E(T("Yerel Duvar Detayları (Local wall details)", "Local wall details"))}</option>")
                .Append($"<option value=\"2\">{E(T("Yalnız Dış Cephe Toplam (Exterior overall only)", "Exterior overall only"))}</option>")
                .Append($"<option value=\"3\">{E(T("Özel (Custom)", "Custom"))}</option>")
                .Append($"<option value=\"4\">{E(T("Uygulama Çizimi · Oda net ölçü + cephe hiyerarşisi", "Construction Drawing · native Room clears + facade hierarchy"))}</option>")
                .Append($"<option value=\"5\">{E(T("Genel 1:50 Özet · uzun yatay / dikey zincirler", "Overview 1:50 · long horizontal / vertical chains"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Çizim Yerleşimi (Drawing Layout)", "Drawing Layout"))}</label>")
                .Append("<select id=\"spAdLayoutFamily\" data-prm-key=\"layout_family_index\" onchange=\"if(window.spAdSyncOverview)window.spAdSyncOverview()\">")
                .Append($"<option value=\"0\" selected>{E(T("Detaylı yerel planlar", "Detailed local plans"))}</option>")
                .Append($"<option value=\"1\">{E(T("Genel Özet · ayrı 1:50 görünüm", "Overview · separate 1:50 view"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Yerleşim Yöntemi (Method)", "Layout Method"))}</label>")
                .Append("<select id=\"spAdMethod\" data-prm-key=\"layout_method\">")
                .Append($"<option value=\"local\">{E(T("Yerel duvar detayları", "Local wall details"))}</option>")
                .Append($"<option value=\"architectural\" selected>{E(T("Mimari plan yerleşimi", "Architectural layout"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Ölçüm Yönü (Direction)", "Direction"))}</label>")
                .Append("<select id=\"spAdDirection\" data-prm-key=\"direction_mode\">")
                .Append($"<option value=\"all\" selected>{E(T("Tüm yönler", "All directions"))}</option>")
                .Append($"<option value=\"horizontal\">{E(T("Görünümde yatay", "Horizontal in view"))}</option>")
                .Append($"<option value=\"vertical\">{E(T("Görünümde dikey", "Vertical in view"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Duvar Kapsamı (Scope)", "Wall Scope"))}</label>")
                .Append("<select id=\"spAdScope\" data-prm-key=\"scope\">")
                .Append($"<option value=\"active_view\" selected>{E(T("Aktif Görünüm (Current view)", "Current view"))}</option>")
                .Append($"<option value=\"selected_walls\">{E(T("Revit'te Seçili Duvarlar (Selected walls)", "Selected walls in Revit"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Ölçü Stili (Linear Dimension Style)", "Linear Dimension Style"))}</label>")
                .Append("<select id=\"spAdStyle\" data-prm-key=\"dimension_style_name\">")
                .Append($"<option value=\"\">{E(T("Varsayılan (Default Linear)", "Default Linear"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Duvar Ofseti (mm) & Yön", "Wall Offset (mm) & Side"))}</label>")
                .Append("<div class=\"sp-ad-row\">")
                .Append("<input type=\"number\" id=\"spAdOffsetMm\" data-prm-key=\"offset_mm\" value=\"200\" min=\"10\" step=\"50\" style=\"flex:0 1 78px;min-width:64px;width:78px;\" />")
                .Append("<select id=\"spAdWallSide\" data-prm-key=\"wall_side\" style=\"flex:1 1 110px;min-width:0;\">")
                .Append($"<option value=\"external\" selected>{E(T("Dış (External)", "External"))}</option>")
                .Append($"<option value=\"internal\">{E(T("İç (Internal)", "Internal"))}</option>")
                .Append("</select></div></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Sıra Aralığı (Row Spacing)", "Row Spacing"))}</label>")
                .Append("<div class=\"sp-ad-row\">")
                .Append("<select id=\"spAdSpacingMode\" data-prm-key=\"row_spacing_mode_index\" style=\"flex:1 1 105px;min-width:0;\">")
                .Append($"<option value=\"0\" selected>{E(T("Model (mm)", "Model (mm)"))}</option>")
                .Append($"<option value=\"1\">{E(T("Kağıt (Printed mm)", "Printed (mm)"))}</option>")
                .Append("</select>")
                .Append("<input type=\"number\" id=\"spAdSpacingVal\" data-prm-key=\"row_spacing_mm\" value=\"300\" min=\"1\" step=\"10\" style=\"flex:0 1 72px;min-width:58px;width:72px;\" />")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('style_spacing')\" style=\"flex:0 0 auto;white-space:nowrap;\" title=\"{E(T("Stil yazı boyutu ve snap önerisini kullan", "Use style font & snap distance recommendation"))}\">{E(T("Stil", "Style"))}</button>")
                .Append("</div><span id=\"spAdSpacingHint\" class=\"sp-deck-sub\" style=\"font-size:11px;margin:2px 0 0 0;\"></span></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Yakın Duvar Boşluğu (mm) & Açıklık", "Nearby Wall Gap (mm) & Opening"))}</label>")
                .Append("<div class=\"sp-ad-row\">")
                .Append("<input type=\"number\" id=\"spAdNearbyMm\" data-prm-key=\"nearby_distance_mm\" value=\"100\" min=\"0\" step=\"25\" style=\"flex:0 1 72px;min-width:58px;width:72px;\" />")
                .Append("<select id=\"spAdOpeningRefMode\" data-prm-key=\"opening_reference_mode\" style=\"flex:1 1 125px;min-width:0;\">")
                .Append($"<option value=\"jambs\" selected>{E(T("Söveler (Sol & Sağ)", "Jambs (Left & Right)"))}</option>")
                .Append($"<option value=\"centerline\">{E(T("Yalnız Merkez Aksı", "Centerline only"))}</option>")
                .Append($"<option value=\"both\">{E(T("Her İkisi (Söve + Merkez)", "Both (Jambs + Center)"))}</option>")
                .Append("</select></div></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Yüzey Boşluğu / Oda Girintisi (Kağıt mm)", "Surface Clearance / Room Inset (Paper mm)"))}</label>")
                .Append("<div class=\"sp-ad-row\">")
                .Append($"<input type=\"number\" id=\"spAdSurfaceClearMm\" data-prm-key=\"surface_clearance_paper\" value=\"8\" min=\"1\" step=\"1\" title=\"{E(T("Dış yüzey boşluğu (kağıt mm)", "Exterior surface clearance (paper mm)"))}\" style=\"flex:1 1 64px;min-width:56px;width:68px;\" />")
                .Append($"<input type=\"number\" id=\"spAdRoomInsetMm\" data-prm-key=\"room_lane_paper\" value=\"6\" min=\"1\" step=\"1\" title=\"{E(T("Oda çizgi girintisi (kağıt mm)", "Preferred Room line inset (paper mm)"))}\" style=\"flex:1 1 64px;min-width:56px;width:68px;\" />")
                .Append($"<input type=\"number\" id=\"spAdScanStepMm\" data-prm-key=\"overview_scan_step\" data-sp-overview-only=\"1\" value=\"1000\" min=\"100\" step=\"100\" title=\"{E(T("1:50 genel tarama adımı (mm)", "Overview 1:50 scan step (mm)"))}\" style=\"flex:1 1 72px;min-width:60px;width:78px;\" />")
                .Append("</div></div></div>");

            // Tiers List
            html.Append("<details class=\"ad-tiers-box\" open>")
                .Append($"<summary>{Svg("layers")}{E(T("Mimari Ölçü Katmanları & Kurallar (15 Katman)", "Architectural Dimension Tiers & Rules (15 Tiers)"))}</summary>")
                .Append("<div class=\"sp-deck-checks ad-checks-grid\">")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdDetail\" data-prm-key=\"include_detail\" checked /> {E(T("Detay sırası (Detail)", "Detail row"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdOverall\" data-prm-key=\"include_overall\" checked /> {E(T("Dış cephe toplam (Overall)", "Exterior overall row"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdBays\" data-prm-key=\"include_bays\" /> {E(T("Taşıyıcı / duvar açıklıkları (Bays)", "Structural / wall bays row"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdFacadeOverall\" data-prm-key=\"include_facade_overall\" /> {E(T("Çoklu cephe toplamı (Facade)", "Multi-wall facade overall row"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdRoomClear\" data-prm-key=\"include_room_clear\" /> {E(T("İç mahal net açıklıklar", "Interior room clear spans"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdInteriorChain\" data-prm-key=\"include_interior_chain\" /> {E(T("İç geçiş zinciri", "Interior pass-through chain"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdGrids\" data-prm-key=\"include_grids\" /> {E(T("Taşıyıcı aks ölçüleri (Grids)", "Structural grid dimensions"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdColumns\" data-prm-key=\"include_columns\" /> {E(T("Kolon yüzey referansları", "Column face references"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdSmartCuration\" data-prm-key=\"smart_curation\" checked /> {E(T("Özdeş satırları ele", "Omit identical rows"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdContinuousChains\" data-prm-key=\"continuous_chains\" checked /> {E(T("Sürekli zincirler", "Continuous chains"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdNativeRoom\" data-prm-key=\"native_room_dimensions\" /> {E(T("Native Room net X/Y ölçü", "Native Room finish clear X/Y"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdInteriorWallDetails\" data-prm-key=\"include_interior_wall_details\" checked /> {E(T("İç bölme duvar detayları", "Interior partition details"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdSurfaceLane\" data-prm-key=\"surface_lane_layout\" /> {E(T("Fiziksel duvar yüzey hizalama", "Physical wall surface alignment"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdDoors\" data-prm-key=\"include_doors\" /> {E(T("Kapılar (Doors)", "Doors"))}</label>")
                .Append($"<label class=\"sp-deck-check\"><input type=\"checkbox\" id=\"spAdWindows\" data-prm-key=\"include_windows\" /> {E(T("Pencereler (Windows)", "Windows"))}</label>")
                .Append("</div></details>");

            // Algorithmic Action Bar
            html.Append("<div class=\"ad-action-bar\">")
                .Append("<div class=\"ad-action-group\">")
                .Append($"<button type=\"button\" class=\"sp-deck-btn sp-deck-btn-primary\" onclick=\"spAdSend('create_dimensions')\">{Svg("dim")}{E(T("Ölçüleri Oluştur", "Create Dimensions"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('preview_layout')\">{Svg("flask")}{E(T("Test Yerleşimi (Dry-Run)", "Test Layout (Dry-Run)"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('full_plan')\">{Svg("bolt")}{E(T("Tam Mimari Plan", "Full Architectural Plan"))}</button>")
                .Append("</div><div class=\"ad-action-group\">")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('check_scope')\">{Svg("search")}{E(T("Kapsamı Doğrula", "Check Scope"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdEnableAllTiers()\">{Svg("layers")}{E(T("Tüm Katmanları Aç", "Enable All Tiers"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('review_details')\">{Svg("list")}{E(T("Tanısal Detayları Seç", "Review Details"))}</button>")
                .Append("</div></div></div>");

            // Tab 2: Gemini AI Assistant
            html.Append("<div id=\"spAdTabAi\" class=\"ad-tab-pane\" style=\"display:none;\">")
                .Append("<div class=\"sp-deck-grid ad-grid-ai\">")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("AI Modu", "AI Mode"))}</label>")
                .Append("<select id=\"spAdAiMode\" data-prm-key=\"ai_mode\">")
                .Append($"<option value=\"dimension\" selected>{E(T("Ölçü Zinciri Öner (Propose Dimensions)", "Propose Dimension Chains"))}</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("AI Ofset (mm)", "AI Offset (mm)"))}</label>")
                .Append("<input type=\"number\" id=\"spAdAiOffsetMm\" data-prm-key=\"ai_offset_mm\" value=\"1500\" min=\"50\" step=\"50\" />")
                .Append("</div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Gemini Modeli", "Gemini Model"))}</label>")
                .Append("<select id=\"spAdAiModel\" data-prm-key=\"ai_model\">")
                .Append("<option value=\"gemini-2.5-flash\" selected>gemini-2.5-flash</option>")
                .Append("<option value=\"gemini-2.5-pro\">gemini-2.5-pro</option>")
                .Append("<option value=\"gemini-2.0-flash\">gemini-2.0-flash</option>")
                .Append("</select></div>")
                .Append("<div class=\"sp-deck-field\">").Append($"<label>{E(T("Gemini API Anahtarı (DPAPI)", "Gemini API Key (DPAPI)"))}</label>")
                .Append("<input type=\"password\" id=\"spAdAiApiKey\" placeholder=\"AIza...\" />")
                .Append("</div></div>")
                .Append("<div class=\"ad-action-bar\" style=\"margin-top:10px;\">")
                .Append("<div class=\"ad-action-group\">")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('ai_deterministic')\">{Svg("bolt")}{E(T("Deterministik Dış Cephe", "Deterministic Exterior"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('ai_propose')\">{Svg("ai")}{E(T("Gemini AI Önerisi Üret", "Generate Gemini AI Proposal"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn sp-deck-btn-primary\" onclick=\"spAdSend('ai_apply')\">{Svg("check")}{E(T("Önerilen Ölçüleri Uygula", "Apply Proposed Dimensions"))}</button>")
                .Append("</div><div class=\"ad-action-group\">")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('ai_save_key')\">{Svg("key")}{E(T("Anahtarı Kaydet", "Save Key"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('ai_clear_key')\">{Svg("trash")}{E(T("Anahtarı Sil", "Clear Key"))}</button>")
                .Append("</div></div></div>");

            // Tab 3: Drawing Management
            html.Append("<div id=\"spAdTabManage\" class=\"ad-tab-pane\" style=\"display:none;\">")
                .Append("<div class=\"ad-action-bar\">")
                .Append("<div class=\"ad-action-group\">")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('audit_drawing')\">{Svg("clip")}{E(T("Çizim Kapsamını Denetle", "Audit Drawing Coverage"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('fix_text')\">{Svg("wrench")}{E(T("Çakışan Metinleri Onar", "Repair Overlapping Text"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('inspect_owned')\">{Svg("list")}{E(T("İzlenen Ölçüleri Listele", "Inspect Tracked Rows"))}</button>")
                .Append("</div><div class=\"ad-action-group\">")
                .Append($"<button type=\"button\" class=\"sp-deck-btn sp-deck-btn-primary\" onclick=\"spAdSend('remove_owned')\">{Svg("trash")}{E(T("Seçili İzlenenleri Kaldır", "Remove Checked Tracked"))}</button>")
                .Append($"<button type=\"button\" class=\"sp-deck-btn\" onclick=\"spAdSend('delete_latest_run')\">{Svg("trash")}{E(T("Son Çalıştırmayı Sil", "Delete Latest Run"))}</button>")
                .Append("</div></div><div id=\"spAdOwnedRows\" class=\"ad-owned-rows\"></div></div>");

            // Status line that starts with a localized ready message. With role status and
            // aria-live polite, screen readers announce later changes to its text without
            // interrupting.
            html.Append($"<div id=\"spAdStudioStatus\" class=\"ad-status\" role=\"status\" aria-live=\"polite\">{E(T("Hazır · Kapsamı doğrulayın, Rollback Dry-Run ile önizleyin veya doğrudan ölçü oluşturun.", "Ready · Verify scope, run Rollback Dry-Run preview, or create dimensions directly."))}</div>");
            // Closes the root container opened with id spAutoDimensionDeck, so the script and
            // adapter text that follow sit outside the deck element.
            html.Append("</div>");

            // The config assignment comes before the function definitions in the same block.
            // spAdSend reads window.__spAdConfig only when a destructive action is clicked, and
            // falls back to an empty object if it is missing. SafeJson is needed here because the
            // JSON sits inside a script element.
            html.Append("<script>")
                .Append("window.__spAdConfig=").Append(SafeJson(jsPayload)).Append(";")
                .Append(BaseDeckScript)
                .Append("</script>");

            // Loads the adapter text embedded in this assembly under its full manifest name. If
            // the resource is absent, the call throws instead of returning a deck without it. The
            // using declarations release the stream and reader when the method returns.
            using var stream = typeof(AnnotationStudioPresentation).Assembly
                .GetManifestResourceStream("Veltavex.Tools.Annotation.AnnotationStudioAdapter.txt")
                ?? throw new InvalidOperationException("Missing Auto Dimension interface adapter.");
            // StreamReader picks the encoding from a byte order mark if the resource has one, and
            // reads it as UTF-8 otherwise.
            using var reader = new StreamReader(stream);
            // The resource text is appended verbatim with no escaping, after the closing script
            // tag. Whatever it contains therefore follows the deck markup and the BaseDeckScript
            // functions in document order.
            html.Append(reader.ReadToEnd());

            // The result is one self-contained fragment: markup, config script, the BaseDeckScript
            // functions and the adapter text.
            return html.ToString();
        }

        /// <summary>
        /// Reads an integer KPI and never throws. A null dictionary, a missing key or a null value
        /// returns the fallback. Otherwise Convert.ToInt32 with invariant culture does the
        /// conversion.
        /// </summary>
        private static int GetInt(IDictionary<string, object> dict, string key, int fallback)
        {
            // All three checks short-circuit in order, so TryGetValue never runs on a null
            // dictionary.
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            // Any conversion failure returns the fallback. Examples: "12" gives 12, a double 3.6
            // rounds to 4, a double 2.5 rounds to even and gives 2. The string "3.6" throws a
            // format error and returns the fallback, and 3e10 overflows and returns the fallback.
            try { return Convert.ToInt32(val, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Reads a display string for the hero pill. The same null and missing-key rules as GetInt
        /// apply, and the converted text is trimmed.
        /// </summary>
        private static string GetStr(IDictionary<string, object> dict, string key, string fallback)
        {
            // A null dictionary, a missing key or a null value returns the fallback before any
            // conversion is attempted.
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            // The raw object goes through TurkishText.ToUnicode with the flag true, and the result
            // is trimmed before use.
            var text = TurkishText.ToUnicode(val, true).Trim();
            // Text that is empty or only whitespace after trimming also yields the fallback, so a
            // value of "   " shows the localized placeholder.
            return text.Length > 0 ? text : fallback;
        }

        private static string SafeJson(object value)
            => Json.Serialize(value, true, null, false, false).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
    }
}
