/*
 * Renders the Dimension Inspector studio page as a single HTML string that contains a theme style
 * block, a hero header with an export menu and a health donut, a KPI strip, three tab panes, a
 * status box and an inline script. BuildCustomDeck reads its counts from the health summary that
 * DimensionAuditRules derives from the audit dictionary. It emits every visible string in Turkish
 * or English, and all of them pass through escaping helpers. Page state reaches the browser as a
 * JSON meta object that is substituted into ClientScript, and the script uses it to restore the
 * tab, search, category, page and scroll position. Every button goes through dimRunAction, which
 * sends a sub-action name, the collected form values and the current UI state back to the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.DimensionInspector
{
    /// <summary>
    /// Builds the dual-language (Turkish / English) Dimension Inspector studio deck as HTML with its client script.
    /// </summary>
    public static class DimensionInspectorPresentation
    {
        /// <summary>
        /// Returns inline SVG markup for a small named icon, sized to sit just before button or
        /// label text. An unrecognised name yields an empty string, so a misspelled icon name
        /// renders no icon and the surrounding concatenated markup stays intact. The strokes use
        /// currentColor, so each icon takes the text colour of its button, including hover and
        /// dark-theme colours.
        /// </summary>
        public static string Svg(string name)
        {
            switch (name)
            {
                // Each case returns a fixed literal. The aria-hidden attribute keeps the icon out
                // of screen-reader output, and the inline vertical-align and margin line it up
                // with the following text without any stylesheet rule.
                case "ruler": return "<svg width='14' height='14' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:5px'><rect x='1.5' y='4.5' width='13' height='7' rx='1'/><path d='M4.5 4.5v2.5M7.5 4.5v1.8M10.5 4.5v2.5M12.5 4.5v1.8'/></svg>";
                case "csv": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M9 2H4a1 1 0 0 0-1 1v10a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V6z'/><path d='M9 2v4h4'/></svg>";
                case "xlsx": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><rect x='2' y='2' width='12' height='12' rx='1.5'/><path d='M2 6h12M6 6v8M10 6v8'/></svg>";
                case "stagger": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M2 5h12M4 3v4M12 3v4M5 10h6M8 10v3'/></svg>";
                case "undo": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M4 6H2V2M2 6c1.8-2.3 4.8-3 7.5-1.9A5.5 5.5 0 0 1 8 14.5a5.4 5.4 0 0 1-4.6-2.5'/></svg>";
                case "target": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><circle cx='8' cy='8' r='5'/><circle cx='8' cy='8' r='1.5'/><path d='M8 1.5v2M8 12.5v2M1.5 8h2M12.5 8h2'/></svg>";
                case "eye": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M1.5 8S4 3.5 8 3.5 14.5 8 14.5 8 12 12.5 8 12.5 1.5 8 1.5 8z'/><circle cx='8' cy='8' r='1.8'/></svg>";
                case "refresh": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M13.5 8a5.5 5.5 0 1 1-1.4-3.7'/><path d='M13.5 2.5v3h-3'/></svg>";
                // BuildCustomDeck places the warn and check icons in the server-rendered status
                // box, warn for error messages and check for success messages.
                case "warn": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:5px'><path d='M8 2.2 14.2 13H1.8z'/><path d='M8 6.2v3.2M8 11.4h.01'/></svg>";
                case "check": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:5px'><circle cx='8' cy='8' r='6'/><path d='M5.3 8.2 7.2 10l3.6-3.8'/></svg>";
                case "flask": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M6 2h4M7 2v3.5L3.2 12.6A1.2 1.2 0 0 0 4.2 14h7.6a1.2 1.2 0 0 0 1-1.4L9 5.5V2'/></svg>";
                case "export": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M8 2v8M5 5l3-3 3 3M3 10.5V13a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1v-2.5'/></svg>";
                case "print": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M4 6V2h8v4M4 11H2.5a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1h11a1 1 0 0 1 1 1v3a1 1 0 0 1-1 1H12'/><rect x='4' y='9' width='8' height='5'/></svg>";
                case "sliders": return "<svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.5' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='vertical-align:-2px;margin-right:4px'><path d='M2 4h12M2 8h12M2 12h12'/><circle cx='5' cy='4' r='1.5' fill='currentColor'/><circle cx='11' cy='8' r='1.5' fill='currentColor'/><circle cx='7' cy='12' r='1.5' fill='currentColor'/></svg>";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Holds the CSS for the whole deck, scoped by dim- class prefixes and the element ids the
        /// script uses. The light palette is defined once as custom properties on :root. The dark
        /// block reassigns the same variables when the html element has the prm-dark class or
        /// data-theme='dark', so most rules adapt on their own. Only the status, badge and
        /// stagger-SVG rules, which use fixed colours, need explicit dark variants. The export menu
        /// stays hidden until the script adds is-open. The print query hides the tabs, toolbar,
        /// action bars, pager and export menu, and keeps the hero gradient in the printout.
        /// </summary>
        private const string StyleBlock = "<style id='dim-studio-theme'>"
            + ":root{--dim-bg:#F4F7FB;--dim-card:#FFFFFF;--dim-alt:#F8FAFC;--dim-ink:#0F172A;--dim-muted:#475569;--dim-line:#D6E0EB;--dim-brand:#1D4ED8;--dim-brand-soft:#EFF6FF;--dim-good:#059669;--dim-warn:#D97706;--dim-bad:#DC2626;}"
            + "html.prm-dark,html[data-theme='dark']{--dim-bg:#0B111E;--dim-card:#111927;--dim-alt:#172235;--dim-ink:#F8FAFC;--dim-muted:#CBD5E1;--dim-line:#263449;--dim-brand:#60A5FA;--dim-brand-soft:rgba(37,99,235,0.22);--dim-good:#34D399;--dim-warn:#FBBF24;--dim-bad:#F87171;}"
            + ".dim-studio-root{display:flex;flex-direction:column;gap:12px;color:var(--dim-ink);}"
            + ".dim-hero{display:flex;align-items:center;justify-content:space-between;gap:16px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#FFFFFF;padding:16px 20px;border-radius:12px;}"
            + ".dim-hero-main{flex:1 1 420px;min-width:0;}.dim-hero-title-row{display:flex;align-items:center;gap:12px;}"
            + ".dim-hero h1{margin:0 0 3px 0;font-size:18px;font-weight:750;color:#FFFFFF;}.dim-hero p{margin:0;font-size:12px;color:#CBD5E1;}"
            + ".dim-hero-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}"
            + ".dim-pill{display:inline-flex;align-items:center;gap:4px;padding:3px 9px;border-radius:999px;font-size:11px;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}"
            + ".dim-hero-right{display:flex;align-items:center;gap:12px;flex-shrink:0;}"
            + ".dim-export-wrap{position:relative;}"
            + ".dim-hero-btn{background:rgba(255,255,255,0.14);color:#FFFFFF;border:1px solid rgba(255,255,255,0.28);border-radius:8px;padding:7px 12px;font-size:12px;font-weight:600;cursor:pointer;display:inline-flex;align-items:center;}.dim-hero-btn:hover{background:rgba(255,255,255,0.24);}"
            + ".dim-export-menu{display:none;position:absolute;right:0;top:calc(100% + 6px);min-width:220px;background:var(--dim-card);color:var(--dim-ink);border:1px solid var(--dim-line);border-radius:10px;padding:6px;box-shadow:0 12px 28px rgba(15,23,42,0.25);z-index:1200;flex-direction:column;gap:3px;}"
            + ".dim-export-menu.is-open{display:flex;}.dim-export-menu button{text-align:left;background:transparent;color:var(--dim-ink);border:0;border-radius:6px;padding:7px 10px;font-size:12px;font-weight:600;cursor:pointer;display:flex;align-items:center;width:100%;margin:0;}"
            + ".dim-export-menu button:hover{background:var(--dim-brand-soft);color:var(--dim-brand);}"
            + ".dim-kpi-strip{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:10px;}"
            + ".dim-kpi{background:var(--dim-card);border:1px solid var(--dim-line);border-top:3px solid var(--dim-brand);border-radius:10px;padding:10px 13px;}"
            + ".dim-kpi.tone-good{border-top-color:var(--dim-good);}.dim-kpi.tone-warn{border-top-color:var(--dim-warn);}.dim-kpi.tone-bad{border-top-color:var(--dim-bad);}"
            + ".dim-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.35px;color:var(--dim-muted);}"
            + ".dim-kpi-val{font-size:21px;font-weight:800;margin-top:3px;color:var(--dim-ink);}"
            + ".dim-kpi-sub{font-size:11px;color:var(--dim-muted);margin-top:2px;}"
            + ".dim-tabs{display:flex;gap:6px;flex-wrap:wrap;border-bottom:1px solid var(--dim-line);padding-bottom:8px;}"
            + ".dim-tab-btn{background:var(--dim-alt);color:var(--dim-ink);border:1px solid var(--dim-line);border-radius:8px;padding:7px 13px;font-size:12px;font-weight:650;cursor:pointer;display:inline-flex;align-items:center;gap:4px;margin:0;}"
            + ".dim-tab-btn.is-active{background:var(--dim-brand);color:#FFFFFF;border-color:var(--dim-brand);}"
            + ".dim-tab-badge{background:rgba(255,255,255,0.22);color:inherit;border-radius:999px;padding:1px 6px;font-size:10.5px;font-weight:800;}"
            + ".dim-toolbar{display:flex;flex-wrap:wrap;align-items:center;justify-content:space-between;gap:10px;margin-bottom:10px;}"
            + ".dim-search-box{flex:1 1 240px;min-width:200px;}"
            + ".dim-search-box input{width:100%;background:var(--dim-card);color:var(--dim-ink);border:1px solid var(--dim-line);border-radius:8px;padding:7px 11px;font-size:12.5px;}"
            + ".dim-cat-pills{display:flex;flex-wrap:wrap;gap:6px;}"
            + ".dim-cat-pill{background:var(--dim-alt);color:var(--dim-ink);border:1px solid var(--dim-line);border-radius:999px;padding:5px 11px;font-size:11.5px;font-weight:600;cursor:pointer;margin:0;}"
            + ".dim-cat-pill.is-active{background:var(--dim-brand);color:#FFFFFF;border-color:var(--dim-brand);}"
            + ".dim-action-bar{display:flex;flex-wrap:wrap;align-items:center;justify-content:space-between;gap:8px;background:var(--dim-alt);border:1px solid var(--dim-line);border-radius:10px;padding:9px 12px;}"
            + ".dim-action-group{display:flex;flex-wrap:wrap;gap:6px;align-items:center;}"
            + ".dim-btn{background:var(--dim-card);color:var(--dim-ink);border:1px solid var(--dim-line);border-radius:7px;padding:6px 11px;font-size:12px;font-weight:600;cursor:pointer;display:inline-flex;align-items:center;margin:0;}"
            + ".dim-btn:hover:not(:disabled){border-color:var(--dim-brand);color:var(--dim-brand);background:var(--dim-brand-soft);}"
            + ".dim-btn-primary{background:var(--dim-brand);color:#FFFFFF;border-color:var(--dim-brand);}"
            + ".dim-btn-primary:hover:not(:disabled){background:#1E40AF;color:#FFFFFF;}"
            + ".dim-btn:disabled{opacity:0.5;cursor:not-allowed;}"
            + ".dim-mini-btn{background:var(--dim-alt);color:var(--dim-brand);border:1px solid var(--dim-line);border-radius:5px;padding:3px 7px;font-size:11px;font-weight:600;cursor:pointer;margin:0 2px 0 0;}"
            + ".dim-selection-meta{font-size:11.5px;font-weight:600;color:var(--dim-muted);}"
            + ".dim-pager{display:flex;align-items:center;justify-content:space-between;gap:10px;margin-top:8px;padding:7px 12px;background:var(--dim-alt);border:1px solid var(--dim-line);border-radius:8px;font-size:12px;color:var(--dim-muted);}"
            + ".dim-form-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:12px;margin-top:8px;}"
            + ".dim-check-row{display:flex;flex-direction:column;gap:5px;}"
            + ".dim-dryrun-panel,.dim-dryrun-empty{background:var(--dim-alt);border:1px solid var(--dim-line);border-radius:10px;padding:14px 16px;}"
            + ".dim-dryrun-head{display:flex;align-items:flex-start;justify-content:space-between;gap:12px;flex-wrap:wrap;margin-bottom:10px;}"
            + ".dim-dryrun-panel h3,.dim-dryrun-empty h3{margin:0 0 4px 0;font-size:14.5px;color:var(--dim-ink);}"
            + ".dim-dryrun-panel p,.dim-dryrun-empty p{margin:0 0 8px 0;font-size:12px;color:var(--dim-muted);}"
            + ".dim-dryrun-note{padding:8px 10px;border-radius:7px;font-size:12px;margin-bottom:10px;background:rgba(16,185,129,0.12);border:1px solid rgba(16,185,129,0.35);color:var(--dim-good);font-weight:600;}"
            + ".dim-dryrun-table-wrap{overflow:auto;max-height:360px;border:1px solid var(--dim-line);border-radius:8px;background:var(--dim-card);}"
            + ".dim-dryrun-table{width:100%;border-collapse:collapse;font-size:12px;}"
            + ".dim-dryrun-table th{background:var(--dim-alt);color:var(--dim-ink);text-align:left;padding:7px 9px;border-bottom:1px solid var(--dim-line);font-size:11px;text-transform:uppercase;}"
            + ".dim-dryrun-table td{padding:7px 9px;border-bottom:1px solid var(--dim-line);color:var(--dim-ink);}"
            + ".dim-badge{display:inline-block;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}"
            + ".dim-badge.is-ready{background:#DBEAFE;color:#1E40AF;}.dim-badge.is-muted{background:#E2E8F0;color:#475569;}"
            + ".dim-status{display:flex;align-items:center;gap:6px;padding:8px 12px;border-radius:8px;font-size:12px;font-weight:600;border:1px solid var(--dim-line);background:var(--dim-alt);color:var(--dim-ink);}"
            + ".dim-status.is-ok{border-color:#86EFAC;background:rgba(34,197,94,0.12);color:#166534;}"
            + ".dim-status.is-error{border-color:#FCA5A5;background:rgba(239,68,68,0.12);color:#991B1B;}"
            + "html.prm-dark .dim-status.is-ok,html[data-theme='dark'] .dim-status.is-ok{color:#86EFAC;border-color:#15803D;background:rgba(22,163,74,0.18);}"
            + "html.prm-dark .dim-status.is-error,html[data-theme='dark'] .dim-status.is-error{color:#FCA5A5;border-color:#B91C1C;background:rgba(220,38,38,0.2);}"
            + "html.prm-dark .dim-badge.is-ready,html[data-theme='dark'] .dim-badge.is-ready{background:rgba(59,130,246,0.24);color:#93C5FD;}"
            + "html.prm-dark .dim-badge.is-muted,html[data-theme='dark'] .dim-badge.is-muted{background:rgba(148,163,184,0.2);color:#CBD5E1;}"
            + "html.prm-dark #dimStaggerSvgHost svg,html[data-theme='dark'] #dimStaggerSvgHost svg{filter:brightness(0.95) contrast(1.04);}"
            + "@media print{.dim-tabs,.dim-toolbar,.dim-action-bar,.dim-export-wrap,.dim-pager,#prmReportSelectionControls,#prm-live-op-banner,.prm-studio-bar{display:none!important;}.dim-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}}"
            + "</style>";

        /// <summary>
        /// Wraps the client logic in an IIFE so its locals stay private; BuildCustomDeck replaces
        /// __DIM_META__ with JSON. Rows of class exec-row are filtered by a Turkish-folded search
        /// plus a keyword category. The fold calls toLocaleLowerCase('tr') and then maps
        /// ı,ş,ğ,ü,ö,ç to ASCII, so "ISO" becomes "ıso" and then "iso". Rows show 150 per page, so
        /// with 400 matches page 1 shows 150 and page 3 shows all 400. Only positive-integer
        /// checkbox values count as selected; if checkboxes exist but none is ticked,
        /// selected_row_ids becomes '__NONE__'. At startup the script restores the search, tab,
        /// pills, filter and scroll, then registers the command bar or stores it in
        /// __prmPendingCmdBarConfig.
        /// </summary>
        public const string ClientScript = "(function(){\n"
            + "var meta=__DIM_META__||{};\n"
            + "var lang=String(meta.lang||'tr');\n"
            + "var isEn=lang==='en';\n"
            + "var uiState=meta.ui_state||{};\n"
            + "var pageSize=150;\n"
            + "var currentPage=Math.max(1,Number(uiState.page||1)||1);\n"
            + "var activeCategory=String(uiState.category_filter||'');\n"
            + "var activeTab=String(uiState.active_tab||'findings');\n"
            + "function T(tr,en){return isEn?en:tr;}\n"
            + "function byId(id){return typeof document.getElementById==='function'?document.getElementById(id):null;}\n"
            + "function all(sel){return typeof document.querySelectorAll==='function'?Array.prototype.slice.call(document.querySelectorAll(sel)):[];}\n"
            + "function fold(text){return String(text||'').toLocaleLowerCase('tr').replace(/ı/g,'i').replace(/ş/g,'s').replace(/ğ/g,'g').replace(/ü/g,'u').replace(/ö/g,'o').replace(/ç/g,'c');}\n"
            + "function tableRows(){return all('table tbody tr.exec-row');}\n"
            + "function checkedIds(){\n"
            + "  var checks=all('input.prm-row-chk,input.prm-row-check');\n"
            + "  var ids=[];\n"
            + "  checks.forEach(function(el){\n"
            + "    var v=String(el.value||'').trim();\n"
            + "    if(el.checked&&/^[1-9][0-9]*$/.test(v)&&ids.indexOf(v)<0)ids.push(v);\n"
            + "  });\n"
            + "  return {hasChecks:checks.length>0,ids:ids};\n"
            + "}\n"
            + "if(typeof window.__prmCollectNativeDeckPayload!=='function'){\n"
            + "  window.__prmCollectNativeDeckPayload=function(extra){\n"
            + "    var data={};\n"
            + "    all('[data-prm-key]').forEach(function(el){\n"
            + "      var k=el.getAttribute('data-prm-key');\n"
            + "      if(!k)return;\n"
            + "      if(el.type==='checkbox')data[k]=!!el.checked;\n"
            + "      else data[k]=String(el.value==null?'':el.value);\n"
            + "    });\n"
            + "    var chk=checkedIds();\n"
            + "    if(chk.hasChecks&&!Object.prototype.hasOwnProperty.call(data,'selected_row_ids')){\n"
            + "      data.selected_row_ids=chk.ids.length?chk.ids.join(','):'__NONE__';\n"
            + "      data.checked_ids=chk.ids;\n"
            + "      data.element_ids=chk.ids;\n"
            + "    }\n"
            + "    if(extra&&typeof extra==='object'){Object.keys(extra).forEach(function(k){data[k]=extra[k];});}\n"
            + "    return data;\n"
            + "  };\n"
            + "}\n"
            + "function captureUiState(){\n"
            + "  var qEl=byId('dimSearchInput');\n"
            + "  return {\n"
            + "    active_tab:activeTab,\n"
            + "    search_query:qEl?String(qEl.value||''):'',\n"
            + "    category_filter:activeCategory,\n"
            + "    page:currentPage,\n"
            + "    scroll_y:typeof window.scrollY==='number'?Math.round(window.scrollY):0\n"
            + "  };\n"
            + "}\n"
            + "function setStatus(text,isErr){\n"
            + "  var box=byId('spDimStatus');\n"
            + "  if(!box)return;\n"
            + "  if(!text){box.style.display='none';return;}\n"
            + "  box.style.display='flex';\n"
            + "  box.className='dim-status '+(isErr?'is-error':'is-ok');\n"
            + "  box.textContent=String(text);\n"
            + "}\n"
            + "function rowMatchesCategory(row,cat){\n"
            + "  if(!cat)return true;\n"
            + "  var txt=fold(row.textContent||'');\n"
            + "  if(cat==='readability')return txt.indexOf('readability')>=0||txt.indexOf('stagger')>=0||txt.indexOf('short segment')>=0||txt.indexOf('crowded')>=0;\n"
            + "  if(cat==='overrides')return txt.indexOf('override')>=0||txt.indexOf('prefix/suffix')>=0;\n"
            + "  if(cat==='unsnapped')return txt.indexOf('non-modular')>=0||txt.indexOf('modular grid')>=0;\n"
            + "  if(cat==='wall_refs')return txt.indexOf('wall end')>=0;\n"
            + "  return true;\n"
            + "}\n"
            + "function syncSelectionSummary(visibleCount,totalMatched){\n"
            + "  var chk=checkedIds();\n"
            + "  var el=byId('dimSelectionSummary');\n"
            + "  if(el){\n"
            + "    el.textContent=chk.ids.length+T(' seçili / ',' selected / ')+visibleCount+T(' görünür',' visible')+(totalMatched>visibleCount?' ('+totalMatched+T(' eşleşen)',' matched)'):'');\n"
            + "  }\n"
            + "  var countBadge=chk.ids.length>0?chk.ids.length:Number(meta.staggerable_count||0);\n"
            + "  var primaryLbl=chk.ids.length>0\n"
            + "    ? T('Seçili Ölçüleri Şaşırt (','Auto-Stagger Selected (')+chk.ids.length+')'\n"
            + "    : T('Sıkışık Segmentleri Şaşırt (','Auto-Stagger Crowded (')+countBadge+')';\n"
            + "  if(typeof window.__veltavexUpdateCommandBar==='function'){\n"
            + "    window.__veltavexUpdateCommandBar({primaryLabel:primaryLbl,primaryDisabled:false});\n"
            + "  }\n"
            + "}\n"
            + "function updatePager(matchedCount){\n"
            + "  var pager=byId('dimPager');\n"
            + "  if(!pager)return;\n"
            + "  if(matchedCount<=pageSize){pager.style.display='none';return;}\n"
            + "  var shown=Math.min(matchedCount,currentPage*pageSize);\n"
            + "  pager.style.display='flex';\n"
            + "  if(typeof document.createElement==='function'){\n"
            + "    pager.innerHTML='';\n"
            + "    var span=document.createElement('span');\n"
            + "    span.textContent=T('Gösterilen bulgu: ','Showing findings: ')+shown+' / '+matchedCount;\n"
            + "    pager.appendChild(span);\n"
            + "    if(shown<matchedCount){\n"
            + "      var btn=document.createElement('button');\n"
            + "      btn.type='button';\n"
            + "      btn.className='dim-btn';\n"
            + "      btn.textContent=T('Sonraki '+pageSize+' Satırı Göster','Show Next '+pageSize+' Rows');\n"
            + "      btn.onclick=function(){window.dimShowMoreRows();};\n"
            + "      pager.appendChild(btn);\n"
            + "    }\n"
            + "  }\n"
            + "}\n"
            + "window.dimShowMoreRows=function(){currentPage++;window.dimFilterTable();};\n"
            + "window.dimFilterTable=function(){\n"
            + "  var qEl=byId('dimSearchInput');\n"
            + "  var q=fold(qEl&&qEl.value).trim();\n"
            + "  var rows=tableRows();\n"
            + "  var matched=[];\n"
            + "  rows.forEach(function(row){\n"
            + "    var ok=(!q||fold(row.textContent||'').indexOf(q)>=0)&&rowMatchesCategory(row,activeCategory);\n"
            + "    if(ok)matched.push(row);else if(row.style)row.style.display='none';\n"
            + "  });\n"
            + "  var limit=matched.length>pageSize?(currentPage*pageSize):matched.length;\n"
            + "  matched.forEach(function(row,idx){if(row.style)row.style.display=(idx<limit)?'':'none';});\n"
            + "  updatePager(matched.length);\n"
            + "  syncSelectionSummary(Math.min(matched.length,limit),matched.length);\n"
            + "};\n"
            + "function syncCatPills(cat){\n"
            + "  all('.dim-cat-pill').forEach(function(b){\n"
            + "    if(!b.classList)return;\n"
            + "    if(String(b.getAttribute('data-dim-cat')||'')===cat)b.classList.add('is-active');\n"
            + "    else b.classList.remove('is-active');\n"
            + "  });\n"
            + "}\n"
            + "window.dimPickCategory=function(cat){\n"
            + "  activeCategory=String(cat||'');\n"
            + "  currentPage=1;\n"
            + "  syncCatPills(activeCategory);\n"
            + "  window.dimFilterTable();\n"
            + "};\n"
            + "window.dimSwitchTab=function(tab){\n"
            + "  activeTab=String(tab||'findings');\n"
            + "  all('.dim-tab-btn').forEach(function(b){\n"
            + "    if(!b.classList)return;\n"
            + "    if(String(b.getAttribute('data-dim-tab')||'')===activeTab)b.classList.add('is-active');\n"
            + "    else b.classList.remove('is-active');\n"
            + "  });\n"
            + "  all('.dim-tab-pane').forEach(function(p){\n"
            + "    if(!p.style)return;\n"
            + "    p.style.display=(String(p.getAttribute('data-dim-pane')||'')===activeTab)?'':'none';\n"
            + "  });\n"
            + "};\n"
            + "window.dimToggleExportMenu=function(){\n"
            + "  var menu=byId('dimExportMenu');\n"
            + "  if(menu&&menu.classList)menu.classList.toggle('is-open');\n"
            + "};\n"
            + "window.dimPrintSummary=function(){\n"
            + "  var menu=byId('dimExportMenu');\n"
            + "  if(menu&&menu.classList)menu.classList.remove('is-open');\n"
            + "  if(typeof window.print==='function')window.print();\n"
            + "};\n"
            + "window.__dimActionResult=function(res){\n"
            + "  if(!res)return;\n"
            + "  var msg=res.message||res.status_message_tr||res.error||'';\n"
            + "  if(msg)setStatus(msg,res.ok===false);\n"
            + "};\n"
            + "window.dimRunAction=function(subAction,extra){\n"
            + "  var menu=byId('dimExportMenu');\n"
            + "  if(menu&&menu.classList)menu.classList.remove('is-open');\n"
            + "  var payload=window.__prmCollectNativeDeckPayload(extra||{});\n"
            + "  payload.ui_state=captureUiState();\n"
            + "  if(typeof window.__veltavexStudioAction==='function'){\n"
            + "    window.__veltavexStudioAction(subAction,payload,window.__dimActionResult);\n"
            + "    return;\n"
            + "  }\n"
            + "  if(window.chrome&&window.chrome.webview&&window.chrome.webview.postMessage){\n"
            + "    window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'solve.dimension_inspector',sub_action:subAction,payload:payload,callback:'__dimActionResult'}));\n"
            + "    return;\n"
            + "  }\n"
            + "  setStatus(T('Bu işlem Revit WebView2 penceresi gerektirir.','This action requires the Revit WebView2 Studio window.'),true);\n"
            + "};\n"
            + "window.dimFocusElement=function(elementId){\n"
            + "  window.dimRunAction('focus_element',{element_id:String(elementId||'')});\n"
            + "};\n"
            + "window.dimOpenView=function(elementId){\n"
            + "  window.dimRunAction('open_view',{element_id:String(elementId||'')});\n"
            + "};\n"
            + "if(typeof document.addEventListener==='function'){\n"
            + "  document.addEventListener('change',function(ev){\n"
            + "    var t=ev&&ev.target;\n"
            + "    if(t&&t.classList&&(t.classList.contains('prm-row-chk')||t.classList.contains('prm-row-check'))){\n"
            + "      window.dimFilterTable();\n"
            + "    }\n"
            + "  });\n"
            + "  document.addEventListener('click',function(ev){\n"
            + "    var menu=byId('dimExportMenu'),btn=byId('dimExportMenuBtn');\n"
            + "    if(menu&&menu.classList&&menu.classList.contains('is-open')){\n"
            + "      var t=ev&&ev.target;\n"
            + "      if(t&&t!==btn&&typeof menu.contains==='function'&&!menu.contains(t)&&(!btn||!btn.contains(t)))menu.classList.remove('is-open');\n"
            + "    }\n"
            + "  });\n"
            + "}\n"
            + "var cmdBarCfg={\n"
            + "  primary:{\n"
            + "    label:T('Sıkışık Segmentleri Şaşırt (','Auto-Stagger Crowded (')+Number(meta.staggerable_count||0)+')',\n"
            + "    disabled:false,\n"
            + "    onClick:function(){window.dimRunAction('apply');}\n"
            + "  },\n"
            + "  secondary:[\n"
            + "    {id:'dimCmdDryStagger',label:T('Dry-Run Şaşırtma','Dry-Run Stagger'),onClick:function(){window.dimRunAction('dryrun_stagger');}},\n"
            + "    {id:'dimCmdDryOv',label:T('Dry-Run Ezme Sıfırla','Dry-Run Reset Overrides'),onClick:function(){window.dimRunAction('dryrun_reset_overrides');}},\n"
            + "    {id:'dimCmdSelect',label:T('Görünümde Seç','Select Flagged'),onClick:function(){window.dimRunAction('select_flagged');}},\n"
            + "    {id:'dimCmdRescan',label:T('Yeniden Tara','Re-Scan'),onClick:function(){window.dimRunAction('refresh');}}\n"
            + "  ]\n"
            + "};\n"
            + "if(uiState.search_query){var sEl=byId('dimSearchInput');if(sEl)sEl.value=String(uiState.search_query);}\n"
            + "window.dimSwitchTab(activeTab);\n"
            + "syncCatPills(activeCategory);\n"
            + "window.dimFilterTable();\n"
            + "if(typeof window.scrollTo==='function'&&Number(uiState.scroll_y||0)>0){try{window.scrollTo(0,Number(uiState.scroll_y));}catch(_e){}}\n"
            + "if(typeof window.__veltavexRegisterCommandBar==='function'){window.__veltavexRegisterCommandBar(cmdBarCfg);}else{window.__prmPendingCmdBarConfig=cmdBarCfg;}\n"
            + "})();";

        /// <summary>Builds the full interactive Dimension Inspector deck HTML, including styles and client script.</summary>
        public static string BuildCustomDeck(IDictionary<string, object> auditSummary, string scope,
            double snapMm, bool enableLeader, bool isolate, bool flagOverrides = true, bool flagUnsnapped = true,
            double shortLimitMm = 0.0, string statusMessage = null, bool statusError = false, string lang = null,
            IDictionary<string, object> dryRunPlan = null, IDictionary<string, object> uiState = null, string viewName = null)
        {
            // An explicit lang is trimmed and lowercased. A blank or null lang asks
            // ThemeShell.GetUiLanguage for the UI language, passing "tr" as the argument.
            string resLang = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang.Trim().ToLowerInvariant();
            // Any language other than "en" renders Turkish, so "de" gives the Turkish deck.
            // Because of this, data-dim-lang and meta.lang only ever carry "en" or "tr".
            bool isEn = string.Equals(resLang, "en", StringComparison.OrdinalIgnoreCase);

            // A null summary becomes an empty ordinal dictionary, because GetStr, GetInt and the
            // health summary all look keys up on a non-null dictionary.
            var a = auditSummary ?? new Dictionary<string, object>(StringComparer.Ordinal);
            // The KPI counts, grade and score all come from this derived summary h. The raw
            // dictionary a is still read directly for view_name.
            var h = DimensionAuditRules.SummarizeDimensionAuditHealth(a);

            // Each count falls back to 0 when its key is missing, null or not convertible to an
            // int. A non-zero count switches its KPI card to a warning or bad tone and appears in
            // the tab, pill and button labels.
            int totalDims = GetInt(h, "total_dimensions", 0);
            int totalWalls = GetInt(h, "total_walls", 0);
            int staggerable = GetInt(h, "staggerable_dimension_count", 0);
            int fakeOv = GetInt(h, "fake_override_count", 0);
            int unsnapped = GetInt(h, "unsnapped_count", 0);
            int wallRefs = GetInt(h, "flagged_wall_count", 0);
            int actionCnt = GetInt(h, "action_count", 0);
            // A missing or unconvertible view_scale gives 50, and zero or negative values are
            // raised to 1. The hero pill therefore always shows a ratio such as "1:50" and never
            // "1:0".
            int viewScale = Math.Max(1, GetInt(h, "view_scale", 50));
            // The score defaults to 100 and drives the first KPI tone: 85 or more is good, 60 or
            // more is warn, and anything lower is bad. For example, 72.5 renders as "72.5%" with
            // the warn tone.
            double healthPct = GetDouble(h, "health_score_pct", 100.0);
            string grade = GetStr(h, "grade", "A");

            // Normalised once, the scope feeds both the selected option in the rules tab and the
            // scope value sent in the meta object.
            string normalizedScope = NormalizeScope(scope);
            // Every user-facing string pair goes through this local chooser, so a single isEn flag
            // switches the whole deck's language.
            string T(string tr, string en) { return isEn ? en : tr; }
            // Yields the literal attribute word "selected" for the option whose value matches the
            // normalised scope, and an empty string for the others, so exactly one scope option is
            // preselected.
            string SelScope(string val) { return string.Equals(normalizedScope, val, StringComparison.OrdinalIgnoreCase) ? "selected" : ""; }
            // Uses a 0.01 mm tolerance, so a snapMm of 10.004 still selects the 10 mm option. A
            // value such as 7.5 matches none of the options, so the browser shows the first
            // option, 5 mm, and a later action would send 5.
            string SelSnap(double val) { return Math.Abs(snapMm - val) < 0.01 ? "selected" : ""; }

            // An explicit viewName wins. Otherwise the audit summary's view_name is used, and if
            // that is also missing the localised "Active View" label is used.
            string vName = string.IsNullOrWhiteSpace(viewName) ? GetStr(a, "view_name", T("Aktif Görünüm", "Active View")) : viewName.Trim();
            // The donut is rendered from the same health summary as the KPIs, with the language
            // code reduced to "en" or "tr".
            string donutSvg = DimensionAuditRules.RenderHealthDonutSvg(h, isEn ? "en" : "tr");
            // Requests the shared tool icon badge for this tool's identifier at a size of 30.
            string toolIcon = ThemeShell.RenderToolIconBadgeHtml("solve.dimension_inspector", 30);
            // The "0" format rounds to whole millimetres, so 249.6 becomes "250". A zero or
            // negative limit renders "0", which the field label describes as ISO automatic.
            string shortLimitVal = shortLimitMm > 0.0 ? shortLimitMm.ToString("0", CultureInfo.InvariantCulture) : "0";

            // With no message, the box is emitted hidden so the script's setStatus can reveal it
            // later by its spDimStatus id. The __dimActionResult callback shows res.message,
            // falling back to status_message_tr and then error. It flags the message as an error
            // only when ok is exactly false.
            string statusBlock = string.IsNullOrWhiteSpace(statusMessage)
                ? "<div id='spDimStatus' class='dim-status' role='status' aria-live='polite' style='display:none'></div>"
                : $"<div id='spDimStatus' class='dim-status {(statusError ? "is-error" : "is-ok")}' role='status' aria-live='polite'>{Svg(statusError ? "warn" : "check")}<span>{EscapeDeckText(statusMessage)}</span></div>";

            // The dry-run markup is built first and later placed inside the third tab pane. A null
            // plan produces the empty invitation panel instead of a table.
            string dryRunHtml = BuildDryRunSectionHtml(dryRunPlan, isEn);
            // When a plan is present, the deck opens on the dry-run tab by default so the preview
            // is visible right after a dry-run action.
            string defaultTab = dryRunPlan != null ? "dryrun" : "findings";

            // Builds a new ordinal dictionary so that filling in defaults never changes the
            // caller's uiState. The copy is shallow.
            var mergedUiState = new Dictionary<string, object>(StringComparer.Ordinal);
            // Copies every caller key, including search_query, category_filter, page and scroll_y.
            // dimRunAction captures these keys as payload.ui_state, so passing that dictionary
            // back here restores the view after a re-render.
            if (uiState != null) foreach (var kv in uiState) mergedUiState[kv.Key] = kv.Value;
            // Sets the default tab only when the key is missing or null. For example,
            // {active_tab:"controls"} stays on controls even when a dry-run plan exists.
            if (!mergedUiState.ContainsKey("active_tab") || mergedUiState["active_tab"] == null) mergedUiState["active_tab"] = defaultTab;

            // The script reads lang, ui_state and staggerable_count from this object, using
            // staggerable_count for the command-bar count when no row is checked. has_dryrun is
            // true only when a plan exists and its can_apply value is truthy.
            var metaDict = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["lang"] = isEn ? "en" : "tr",
                ["staggerable_count"] = staggerable,
                ["fake_override_count"] = fakeOv,
                ["unsnapped_count"] = unsnapped,
                ["flagged_wall_count"] = wallRefs,
                ["action_count"] = actionCnt,
                ["scope"] = normalizedScope,
                ["has_dryrun"] = dryRunPlan != null && PyText.Truthy(dryRunPlan.TryGetValue("can_apply", out var ca) ? ca : null),
                ["ui_state"] = mergedUiState
            };

            // Assembles the sections in a fixed order: style, root, hero, KPI strip, tabs, three
            // panes, status box and then the script. The script comes last so the elements it
            // looks up by id already exist when it runs.
            var html = new StringBuilder();
            // The style block travels inside the returned fragment, so the deck carries its own
            // theme wherever the HTML is inserted.
            html.Append(StyleBlock);
            // The root carries the resolved language as data-dim-lang, limited to "en" or "tr".
            html.Append("<div id='dimStudioRoot' class='dim-studio-root' data-dim-lang='").Append(isEn ? "en" : "tr").Append("'>");

            // 1. Hero Header
            html.Append("<header class='dim-hero'>")
                .Append("<div class='dim-hero-main'>")
                .Append("<div class='dim-hero-title-row'>").Append(toolIcon).Append("<div><h1>").Append(EscapeDeckText(T("Dimension Inspector — ISO 128-30 Ölçü & Referans Denetçisi", "Dimension Inspector — ISO 128-30 Dimension & Reference Auditor"))).Append("</h1>")
                .Append("<p>").Append(EscapeDeckText(T("Kağıt okunabilirliği, sahte ValueOverride tespiti, modüler ızgara uyumu ve duvar uç referansları için kurumsal stüdyo.", "Corporate studio for paper-space readability, fake ValueOverride detection, modular grid compliance, and wall end references."))).Append("</p>")
                .Append("</div></div>")
                .Append("<div class='dim-hero-pills'>")
                .Append("<span class='dim-pill'>").Append(EscapeDeckText(T("Görünüm", "View"))).Append(": <strong>").Append(EscapeDeckText(vName)).Append("</strong></span>")
                .Append("<span class='dim-pill'>").Append(EscapeDeckText(T("Ölçek", "Scale"))).Append(": <strong>1:").Append(viewScale.ToString(CultureInfo.InvariantCulture)).Append("</strong></span>")
                .Append("<span class='dim-pill'>").Append(EscapeDeckText(T("Kalite Notu", "Grade"))).Append(": <strong>").Append(EscapeDeckText(grade)).Append("</strong></span>")
                .Append("<span class='dim-pill'>").Append(EscapeDeckText(T("Aksiyon", "Action Needed"))).Append(": <strong>").Append(actionCnt.ToString(CultureInfo.InvariantCulture)).Append("</strong></span>")
                .Append("</div></div>")
                .Append("<div class='dim-hero-right'>")
                .Append("<div class='dim-export-wrap'>")
                .Append("<button type='button' id='dimExportMenuBtn' class='dim-hero-btn' onclick='dimToggleExportMenu()'>").Append(Svg("export")).Append(EscapeDeckText(T("Raporlar & Dışa Aktar", "Reports & Export"))).Append("</button>")
                .Append("<div id='dimExportMenu' class='dim-export-menu' role='menu'>")
                .Append("<button type='button' role='menuitem' onclick=\"dimRunAction('export_csv')\">").Append(Svg("csv")).Append(EscapeDeckText(T("CSV Raporu (.csv)", "CSV Report (.csv)"))).Append("</button>")
                .Append("<button type='button' role='menuitem' onclick=\"dimRunAction('export_xlsx')\">").Append(Svg("xlsx")).Append(EscapeDeckText(T("Excel Çalışma Kitabı (.xlsx)", "Excel Workbook (.xlsx)"))).Append("</button>")
                .Append("<button type='button' role='menuitem' onclick=\"dimRunAction('export_html_report')\">").Append(Svg("export")).Append(EscapeDeckText(T("Yazdırılabilir Yönetici HTML", "Printable Executive HTML"))).Append("</button>")
                .Append("<button type='button' role='menuitem' onclick='dimPrintSummary()'>").Append(Svg("print")).Append(EscapeDeckText(T("Yazdır / PDF Kaydet", "Print / Save PDF"))).Append("</button>")
                .Append("</div></div>")
                .Append(donutSvg)
                .Append("</div></header>");

            // 2. KPI Strip
            html.Append("<section class='dim-kpi-strip' aria-label='").Append(EscapeDeckText(T("Ölçü Denetim Özeti", "Dimension Audit Summary"))).Append("'>")
                .Append(KpiHtml(T("ISO 128-30 Skor", "ISO 128-30 Score"), healthPct.ToString("0.0", CultureInfo.InvariantCulture) + "%", T($"Not {grade} · {totalDims} ölçü", $"Grade {grade} · {totalDims} dims"), healthPct >= 85 ? "good" : (healthPct >= 60 ? "warn" : "bad")))
                .Append(KpiHtml(T("Şaşırtılabilir", "Auto-Staggerable"), staggerable.ToString(CultureInfo.InvariantCulture), T("Dar segment zinciri", "Crowded dim chains"), staggerable > 0 ? "warn" : "good"))
                .Append(KpiHtml(T("Sahte Metin", "Fake Overrides"), fakeOv.ToString(CultureInfo.InvariantCulture), T("Manuel ValueOverride", "Manual ValueOverride"), fakeOv > 0 ? "bad" : "good"))
                .Append(KpiHtml(T("Modüler Dışı", "Unsnapped"), unsnapped.ToString(CultureInfo.InvariantCulture), snapMm > 0.0 ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} mm", snapMm) : T("Kapalı", "Off"), unsnapped > 0 ? "warn" : "good"))
                .Append(KpiHtml(T("Duvar Uç Riski", "Wall End Risks"), wallRefs.ToString(CultureInfo.InvariantCulture), T($"{totalWalls} duvar taranan", $"{totalWalls} walls scanned"), wallRefs > 0 ? "warn" : "good"))
                .Append("</section>");

            // 3. Studio Tabs
            html.Append("<nav class='dim-tabs' role='tablist' aria-label='").Append(EscapeDeckText(T("Dimension Inspector Sekmeleri", "Dimension Inspector Tabs"))).Append("'>")
                .Append("<button type='button' role='tab' class='dim-tab-btn is-active' data-dim-tab='findings' onclick=\"dimSwitchTab('findings')\">").Append(Svg("ruler")).Append(EscapeDeckText(T("1 · Denetim & Bulgular", "1 · Audit & Findings"))).Append("</button>")
                .Append("<button type='button' role='tab' class='dim-tab-btn' data-dim-tab='controls' onclick=\"dimSwitchTab('controls')\">").Append(Svg("sliders")).Append(EscapeDeckText(T("2 · Kurallar & Filtreler", "2 · Rules & Filters"))).Append("</button>")
                .Append("<button type='button' role='tab' class='dim-tab-btn' data-dim-tab='dryrun' onclick=\"dimSwitchTab('dryrun')\">").Append(Svg("flask")).Append(EscapeDeckText(T("3 · Dry-Run Önizleme", "3 · Dry-Run Preview"))).Append(dryRunPlan != null ? $" <span class='dim-tab-badge'>{GetInt(dryRunPlan, "target_count", 0)}</span>" : string.Empty).Append("</button>")
                .Append("</nav>");

            // Tab 1: Audit & Findings
            html.Append("<section class='dim-tab-pane' data-dim-pane='findings'>")
                .Append("<div class='dim-toolbar'>")
                .Append("<div class='dim-search-box'><input id='dimSearchInput' type='search' placeholder='").Append(EscapeDeckText(T("ID, etiket, kategori veya detay ara...", "Search ID, label, category or detail..."))).Append("' oninput='dimFilterTable()' /></div>")
                .Append("<div class='dim-cat-pills'>")
                .Append("<button type='button' class='dim-cat-pill is-active' data-dim-cat='' onclick=\"dimPickCategory('')\">").Append(EscapeDeckText(T("Tümü", "All"))).Append("</button>")
                .Append("<button type='button' class='dim-cat-pill' data-dim-cat='readability' onclick=\"dimPickCategory('readability')\">").Append(EscapeDeckText(T("Okunabilirlik", "Readability"))).Append("</button>")
                .Append("<button type='button' class='dim-cat-pill' data-dim-cat='overrides' onclick=\"dimPickCategory('overrides')\">").Append(EscapeDeckText(T($"Ezilenler ({fakeOv})", $"Overrides ({fakeOv})"))).Append("</button>")
                .Append("<button type='button' class='dim-cat-pill' data-dim-cat='unsnapped' onclick=\"dimPickCategory('unsnapped')\">").Append(EscapeDeckText(T($"Modüler ({unsnapped})", $"Unsnapped ({unsnapped})"))).Append("</button>")
                .Append("<button type='button' class='dim-cat-pill' data-dim-cat='wall_refs' onclick=\"dimPickCategory('wall_refs')\">").Append(EscapeDeckText(T($"Duvar Uçları ({wallRefs})", $"Wall Refs ({wallRefs})"))).Append("</button>")
                .Append("</div></div>");

            // Native Action Bar
            html.Append("<div class='dim-action-bar'>")
                .Append("<div class='dim-action-group'>")
                .Append("<button type='button' class='dim-btn dim-btn-primary' onclick=\"dimRunAction('dryrun_stagger')\">").Append(Svg("flask")).Append(EscapeDeckText(T($"Dry-Run Şaşırtma ({staggerable})", $"Dry-Run Stagger ({staggerable})"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('dryrun_reset_overrides')\">").Append(Svg("undo")).Append(EscapeDeckText(T($"Dry-Run Ezme Sıfırla ({fakeOv})", $"Dry-Run Reset Overrides ({fakeOv})"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('apply')\">").Append(Svg("stagger")).Append(EscapeDeckText(T("Hemen Şaşırt", "Auto-Stagger Now"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('reset_overrides')\">").Append(Svg("undo")).Append(EscapeDeckText(T("Ezmeleri Temizle", "Reset Overrides"))).Append("</button>")
                .Append("</div>")
                .Append("<div class='dim-action-group'>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('select_flagged')\">").Append(Svg("target")).Append(EscapeDeckText(T("Görünümde Seç", "Select in View"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('isolate')\">").Append(Svg("eye")).Append(EscapeDeckText(T("İzole Et", "Isolate"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('reset_isolation')\">").Append(Svg("undo")).Append(EscapeDeckText(T("İzolasyonu Sıfırla", "Reset Isolation"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('refresh')\">").Append(Svg("refresh")).Append(EscapeDeckText(T("Yeniden Tara", "Re-Scan"))).Append("</button>")
                .Append("</div>")
                .Append("<span id='dimSelectionSummary' class='dim-selection-meta'></span>")
                .Append("</div>")
                .Append("<div id='dimPager' class='dim-pager' style='display:none'></div>")
                .Append("</section>");

            // Tab 2: Rules & Filters
            html.Append("<section class='dim-tab-pane' data-dim-pane='controls' style='display:none'>")
                .Append("<div class='studio-SectionLabel'>").Append(Svg("ruler")).Append(EscapeDeckText(T("Ölçü Okunabilirliği, Sahte Ezme ve Duvar Uç Referans Kontrolleri", "Dimension Readability, Fake Overrides & Wall End Reference Controls"))).Append("</div>")
                .Append("<div class='studio-FormGrid dim-form-grid'>")
                .Append("<div class='studio-Field'><label>").Append(EscapeDeckText(T("Denetim Kapsamı (Filter Scope)", "Filter Scope"))).Append("</label><select data-studio-param='scope' data-prm-key='scope'>")
                .Append($"<option value='action' {SelScope("action")}>{EscapeDeckText(T("Yalnız Aksiyon Gerektirenler (Önerilen)", "Action Needed Only (Recommended)"))}</option>")
                .Append($"<option value='all' {SelScope("all")}>{EscapeDeckText(T("Tüm Ölçüler & Duvarlar", "All Dimensions & Walls"))}</option>")
                .Append($"<option value='readability' {SelScope("readability")}>{EscapeDeckText(T("Yalnız Ölçü Okunabilirliği", "Dimension Readability Only"))}</option>")
                .Append($"<option value='overrides' {SelScope("overrides")}>{EscapeDeckText(T($"Sahte Metin Ezmeleri ({fakeOv})", $"Fake Text Overrides ({fakeOv})"))}</option>")
                .Append($"<option value='unsnapped' {SelScope("unsnapped")}>{EscapeDeckText(T($"Modüler Olmayan Değerler ({unsnapped})", $"Non-Modular / Unsnapped Values ({unsnapped})"))}</option>")
                .Append($"<option value='wall_refs' {SelScope("wall_refs")}>{EscapeDeckText(T("Yalnız Duvar Uç Referansları", "Wall End References Only"))}</option>")
                .Append("</select></div>")
                .Append("<div class='studio-Field'><label>").Append(EscapeDeckText(T("Modüler Izgara Toleransı (mm)", "Modular Grid Tolerance (mm)"))).Append("</label><select data-studio-param='snap_mm' data-prm-key='snap_mm'>")
                .Append($"<option value='5' {SelSnap(5.0)}>{EscapeDeckText(T("5 mm Modüler Izgara", "5 mm Modular Grid"))}</option>")
                .Append($"<option value='10' {SelSnap(10.0)}>{EscapeDeckText(T("10 mm (1 cm) Izgara", "10 mm (1 cm) Grid"))}</option>")
                .Append($"<option value='1' {SelSnap(1.0)}>{EscapeDeckText(T("1 mm Hassasiyet", "1 mm Precision"))}</option>")
                .Append($"<option value='0' {SelSnap(0.0)}>{EscapeDeckText(T("Kapalı (Izgara Kontrolünü Atla)", "Off (Skip Grid Check)"))}</option>")
                .Append("</select></div>")
                .Append("<div class='studio-Field'><label>").Append(EscapeDeckText(T("Kısa Segment Eşiği (mm, 0 = ISO Oto)", "Short Segment Threshold (mm, 0 = ISO Auto)"))).Append("</label>")
                .Append($"<input type='number' min='0' step='50' data-studio-param='short_limit_mm' data-prm-key='short_limit_mm' value='{shortLimitVal}'/>").Append("</div>")
                .Append("<div class='studio-Field'><label>").Append(EscapeDeckText(T("Denetim & Şaşırtma Seçenekleri", "Audit & Stagger Options"))).Append("</label>")
                .Append("<div class='studio-CheckRow dim-check-row'>")
                .Append($"<label class='studio-Check'><input type='checkbox' data-studio-param='enable_leader' data-prm-key='enable_leader' {(enableLeader ? "checked" : "")}/> {EscapeDeckText(T("Şaşırtılan Metinde Ok Çizgisi (Leader) Aç", "Enable Leader on Staggered Text"))}</label>")
                .Append($"<label class='studio-Check'><input type='checkbox' data-studio-param='isolate' data-prm-key='isolate' {(isolate ? "checked" : "")}/> {EscapeDeckText(T("Seçimde Geçici İzole Et", "Temporary Isolate on Select"))}</label>")
                .Append($"<label class='studio-Check'><input type='checkbox' data-studio-param='flag_overrides' data-prm-key='flag_overrides' {(flagOverrides ? "checked" : "")}/> {EscapeDeckText(T("Sahte Metin Ezmelerini İşaretle", "Flag Text Overrides"))}</label>")
                .Append($"<label class='studio-Check'><input type='checkbox' data-studio-param='flag_unsnapped' data-prm-key='flag_unsnapped' {(flagUnsnapped ? "checked" : "")}/> {EscapeDeckText(T("Modüler Dışı Değerleri İşaretle", "Flag Unsnapped Values"))}</label>")
                .Append("</div></div></div>")
                .Append("<div class='dim-action-bar' style='margin-top:10px'>")
                .Append("<button type='button' class='dim-btn dim-btn-primary' onclick=\"dimRunAction('refresh')\">").Append(Svg("refresh")).Append(EscapeDeckText(T("Kurallarla Yeniden Tara", "Re-Scan with Rules"))).Append("</button>")
                .Append("<button type='button' class='dim-btn' onclick=\"dimRunAction('dryrun_stagger')\">").Append(Svg("flask")).Append(EscapeDeckText(T("Dry-Run Şaşırtma Önizle", "Preview Stagger Dry-Run"))).Append("</button>")
                .Append("</div></section>");

            // Tab 3: Dry-Run Approval Panel
            html.Append("<section class='dim-tab-pane' data-dim-pane='dryrun' style='display:none'>").Append(dryRunHtml).Append("</section>");

            // The status box is appended after all three panes but inside the root, so messages
            // appear below whichever tab is active.
            html.Append(statusBlock);
            // Closes the root, which places the script after and outside the studio markup.
            html.Append("</div>");

            // Bind meta and script
            var scriptBlock = ClientScript.Replace("__DIM_META__", SafeJson(metaDict));
            // The ThemeShell report-selection adapter runs first inside the same script element.
            // ClientScript installs __prmCollectNativeDeckPayload only when no such function
            // exists, so any version defined earlier is kept. dimRunAction uses
            // __veltavexStudioAction when present, otherwise posts a studio_action JSON message
            // through chrome.webview naming __dimActionResult as the callback, and otherwise shows
            // an error status.
            html.Append("<script>").Append(ThemeShell.BuildReportSelectionAdapter()).Append(scriptBlock).Append("</script>");
            // The result is a single string combining markup, CSS and script, ready to be inserted
            // as one fragment.
            return html.ToString();
        }

        /// <summary>
        /// Renders the third tab pane. A null plan gives an invitation panel with two dry-run
        /// buttons. Otherwise the pane has a header with the operation label, summary and an apply
        /// button, an optional preserved-count note, and a table of up to 200 planned rows.
        /// </summary>
        private static string BuildDryRunSectionHtml(IDictionary<string, object> dryRunPlan, bool isEn)
        {
            // Uses the same Turkish/English chooser as BuildCustomDeck, driven by the isEn flag
            // passed in.
            string T(string tr, string en) { return isEn ? en : tr; }
            // Only null means that no dry-run has run yet. A non-null empty dictionary takes the
            // full path instead, with the default label, no rows and a disabled apply button.
            if (dryRunPlan == null)
            {
                // Both buttons in the empty state start a dry-run rather than a model change, so
                // nothing is applied from this panel.
                return "<div class='dim-dryrun-empty'>"
                    + "<h3>" + EscapeDryRunText(T("Toplu Değişiklik Öncesi Dry-Run Simülasyonu", "Pre-Commit Dry-Run Simulation")) + "</h3>"
                    + "<p>" + EscapeDryRunText(T("Revit modelinde toplu ölçü şaşırtma (Auto-Stagger) veya ValueOverride sıfırlaması yapmadan önce etkilenecek tüm Int64 ölçü zincirlerini, kağıt ofset vektörlerini ve korunan kullanıcı düzenlemelerini inceleyin.", "Preview every affected Int64 dimension chain, paper-space stagger vector, and preserved user-modified override before modifying the Revit model.")) + "</p>"
                    + "<div class='dim-action-bar'>"
                    + "<button type='button' class='dim-btn dim-btn-primary' onclick=\"dimRunAction('dryrun_stagger')\">" + Svg("flask") + EscapeDryRunText(T("Auto-Stagger Dry-Run Başlat", "Run Auto-Stagger Dry-Run")) + "</button>"
                    + "<button type='button' class='dim-btn' onclick=\"dimRunAction('dryrun_reset_overrides')\">" + Svg("undo") + EscapeDryRunText(T("ValueOverride Sıfırlama Dry-Run Başlat", "Run Override Reset Dry-Run")) + "</button>"
                    + "</div></div>";
            }

            // A missing operation_label falls back to the localised "Dry-Run Preview" heading.
            string opLabel = GetStr(dryRunPlan, "operation_label", T("Dry-Run Önizleme", "Dry-Run Preview"));
            string summary = GetStr(dryRunPlan, "summary_text", "");
            // The target count appears in the Confirm & Apply label, and BuildCustomDeck shows the
            // same key in the dry-run tab badge.
            int targetCnt = GetInt(dryRunPlan, "target_count", 0);
            // The preserved count only controls whether the green note appears, and a value of 0
            // or less hides the note.
            int preservedCnt = GetInt(dryRunPlan, "preserved_count", 0);
            // A missing can_apply key passes null to PyText.Truthy. Its result decides whether the
            // apply button is rendered disabled.
            bool canApply = PyText.Truthy(dryRunPlan.TryGetValue("can_apply", out var ca) ? ca : null);

            var rows = new List<Dictionary<string, object>>();
            // A missing rows key leaves the list empty, so the table is skipped.
            if (dryRunPlan.TryGetValue("rows", out var r))
            {
                // Strings are excluded because a string is itself IEnumerable and would otherwise
                // be walked character by character.
                if (r is System.Collections.IEnumerable en && !(r is string))
                {
                    // Items that are not dictionaries are skipped, so a list of plain values
                    // yields no rows and no error.
                    foreach (var item in en)
                    {
                        // An existing Dictionary<string, object> is reused as it is. Any other
                        // IDictionary is copied into an ordinal dictionary so the GetStr lookups
                        // below behave the same for both.
                        if (item is Dictionary<string, object> d) rows.Add(d);
                        else if (item is IDictionary<string, object> d2) rows.Add(new Dictionary<string, object>(d2, StringComparer.Ordinal));
                    }
                }
            }

            // Builds the panel in order: header with buttons, optional note, then the table.
            var sb = new StringBuilder();
            // The apply button sends apply_dryrun, which is a separate sub-action from the plain
            // apply button elsewhere. Its disabled attribute blocks the click whenever can_apply
            // is falsy.
            sb.Append("<div class='dim-dryrun-panel'>")
              .Append("<div class='dim-dryrun-head'><div>")
              .Append("<h3>").Append(EscapeDryRunText(opLabel)).Append("</h3>")
              .Append("<p>").Append(EscapeDryRunText(summary)).Append("</p>")
              .Append("</div><div class='dim-action-group'>")
              .Append($"<button type='button' class='dim-btn dim-btn-primary' id='dimApplyDryRunBtn' {(canApply ? "" : "disabled")} onclick=\"dimRunAction('apply_dryrun')\">{Svg("check")}{EscapeDryRunText(T($"Onayla & Uygula ({targetCnt})", $"Confirm & Apply ({targetCnt})"))}</button>")
              .Append($"<button type='button' class='dim-btn' onclick=\"dimRunAction('dryrun_stagger')\">{Svg("stagger")}{EscapeDryRunText(T("Şaşırtma Önizle", "Preview Stagger"))}</button>")
              .Append($"<button type='button' class='dim-btn' onclick=\"dimRunAction('dryrun_reset_overrides')\">{Svg("undo")}{EscapeDryRunText(T("Ezme Sıfırlama Önizle", "Preview Overrides"))}</button>")
              .Append("</div></div>");

            // The note appears only when at least one dimension is marked as preserved. For
            // example, a preserved_count of 3 renders a sentence that begins with "3".
            if (preservedCnt > 0)
            {
                sb.Append("<div class='dim-dryrun-note'>").Append(Svg("check")).Append(EscapeDryRunText(T($"{preservedCnt} kullanıcı tarafından elle düzenlenmiş ölçü güvenli şekilde korunacak (değiştirilmeyecek).", $"{preservedCnt} user-modified dimension(s) will be safely preserved (untouched)."))).Append("</div>");
            }

            // With no usable rows, the table is omitted even if target_count is non-zero, so the
            // apply label can still show a count.
            if (rows.Count > 0)
            {
                // There are seven columns, and each body row below writes its cells in the same
                // order.
                sb.Append("<div class='dim-dryrun-table-wrap'><table class='dim-dryrun-table'><thead><tr>")
                  .Append("<th>ID</th><th>").Append(EscapeDryRunText(T("Ölçü", "Dimension"))).Append("</th><th>").Append(EscapeDryRunText(T("Planlanan İşlem", "Planned Action"))).Append("</th><th>").Append(EscapeDryRunText(T("Mevcut", "Before"))).Append("</th><th>").Append(EscapeDryRunText(T("Sonrası", "After"))).Append("</th><th>").Append(EscapeDryRunText(T("Durum", "Status"))).Append("</th><th>").Append(EscapeDryRunText(T("Gezin", "Navigate"))).Append("</th></tr></thead><tbody>");
                // Rendering is capped at 200 rows. With 350 planned rows, the first 200 are
                // listed, while the apply label still shows target_count.
                foreach (var item in rows.Take(200))
                {
                    // The element id is read as text and used in three places: the code cell and
                    // the arguments of both navigation buttons.
                    string eid = GetStr(item, "element_id_text", "");
                    // A preserved row gets the muted badge, and any other row gets the ready
                    // badge; the badge text itself comes from the row's status value.
                    bool preserved = PyText.Truthy(item.TryGetValue("preserved", out var pr) ? pr : null);
                    // Each cell value is escaped. The Focus and View buttons call dimFocusElement
                    // and dimOpenView, which send focus_element or open_view with the id as
                    // element_id.
                    sb.Append("<tr>")
                      .Append("<td><code>").Append(EscapeDryRunText(eid)).Append("</code></td>")
                      .Append("<td>").Append(EscapeDryRunText(GetStr(item, "label", ""))).Append("</td>")
                      .Append("<td>").Append(EscapeDryRunText(GetStr(item, "action", ""))).Append("</td>")
                      .Append("<td>").Append(EscapeDryRunText(GetStr(item, "before", ""))).Append("</td>")
                      .Append("<td>").Append(EscapeDryRunText(GetStr(item, "after", ""))).Append("</td>")
                      .Append("<td><span class='dim-badge ").Append(preserved ? "is-muted" : "is-ready").Append("'>").Append(EscapeDryRunText(GetStr(item, "status", ""))).Append("</span></td>")
                      .Append("<td><button type='button' class='dim-mini-btn' onclick=\"dimFocusElement('").Append(EscapeDryRunText(eid)).Append("')\">").Append(EscapeDryRunText(T("Odakla", "Focus"))).Append("</button> <button type='button' class='dim-mini-btn' onclick=\"dimOpenView('").Append(EscapeDryRunText(eid)).Append("')\">").Append(EscapeDryRunText(T("Görünüm", "View"))).Append("</button></td>")
                      .Append("</tr>");
                }
                // Closes the table only inside the rows branch, so the markup stays balanced when
                // no table was opened.
                sb.Append("</tbody></table></div>");
            }
            // Closes the panel div opened at the start of the non-null path.
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// The tone string becomes the class suffix tone-good, tone-warn or tone-bad, which the
        /// stylesheet maps to the coloured top border.
        /// </summary>
        private static string KpiHtml(string label, string value, string sub, string tone)
        {
            // Label, value and subtitle are already strings, so they are HTML-escaped directly
            // without the TurkishText conversion that EscapeDeckText adds.
            return $"<div class='dim-kpi tone-{tone}'><div class='dim-kpi-lbl'>{PyText.EscapeHtml(label)}</div><div class='dim-kpi-val'>{PyText.EscapeHtml(value)}</div><div class='dim-kpi-sub'>{PyText.EscapeHtml(sub)}</div></div>";
        }

        // -----------------------------------------------------------------------------------
        //  Internal helpers
        // -----------------------------------------------------------------------------------
        private static string NormalizeScope(string scope)
        {
            // A null scope becomes "action"; other values are trimmed and lowercased, so "
            // Overrides " becomes "overrides".
            string s = (scope ?? "action").Trim().ToLowerInvariant();
            // "short" is accepted as another name for readability.
            if (s == "short") s = "readability";
            // Only the six listed scopes pass through, and any other value, such as "foo", becomes
            // "action". The rules tab therefore always has exactly one matching option.
            return (s == "action" || s == "all" || s == "readability" || s == "overrides" || s == "unsnapped" || s == "wall_refs") ? s : "action";
        }

        /// <summary>
        /// The dictionary must be non-null; every caller passes either a dictionary checked for
        /// null or one created here.
        /// </summary>
        private static string GetStr(IDictionary<string, object> dict, string key, string fallback = "")
        {
            // A missing key and an explicit null both return the fallback.
            if (!dict.TryGetValue(key, out var o) || o == null) return fallback;
            // Any non-null value is converted to text through TurkishText.ToUnicode, so numbers
            // and non-string objects also come back as strings.
            return TurkishText.ToUnicode(o, true);
        }

        /// <summary>
        /// Uses the same missing-or-null rule as GetStr, then converts with the invariant culture.
        /// </summary>
        private static int GetInt(IDictionary<string, object> dict, string key, int fallback = 0)
        {
            if (!dict.TryGetValue(key, out var o) || o == null) return fallback;
            // Convert.ToInt32 rounds doubles to the nearest even number, so 3.6 becomes 4 and 2.5
            // becomes 2. The string "12" parses, while "12.0", "abc" or an out-of-range value
            // throws and returns the fallback.
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Works like GetInt but for doubles, and backs the health score.
        /// </summary>
        private static double GetDouble(IDictionary<string, object> dict, string key, double fallback = 0.0)
        {
            if (!dict.TryGetValue(key, out var o) || o == null) return fallback;
            // Conversion uses the invariant culture, so the string "85.5" reads as 85.5. Any value
            // that cannot be converted returns the fallback.
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Serialises the meta object for embedding inside a script element.
        /// </summary>
        private static string SafeJson(object value)
        {
            // The serialised text is then post-processed so it can sit inside the inline script
            // without ending it early.
            var raw = Json.Serialize(value, true, null, false, false);
            return raw.Replace("<", "\\u003c")
                      .Replace(">", "\\u003e")
                      .Replace("&", "\\u0026")
                      .Replace("\u2028", "\\u2028")
                      .Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Converts any value to text through TurkishText.ToUnicode and then HTML-escapes it; the
        /// main deck markup uses this helper.
        /// </summary>
        internal static string EscapeDeckText(object val) { return PyText.EscapeHtml(TurkishText.ToUnicode(val, true)); }
        /// <summary>
        /// Has the same body as EscapeDeckText and is used for all dry-run panel text.
        /// </summary>
        internal static string EscapeDryRunText(object val) { return PyText.EscapeHtml(TurkishText.ToUnicode(val, true)); }
    }
}
