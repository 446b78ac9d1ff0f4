/*
 * Holds the stylesheet and the script for a browser-hosted audit studio page, as two constant
 * strings that are meant to be embedded in that page. The stylesheet defines the CSS variables and
 * class names that the script toggles. The script restores state from window.__ENT_INIT_STATE and
 * filters the engine rows. It renders the inspector panel and sends each command to the WebView2
 * host as a JSON tool_action message. Results come back through window callbacks such as
 * __enterpriseResult. The script's init block runs as soon as it loads, so the DOM elements and
 * the ENGINES, ENT_SUITES and ENT_PRESETS globals should exist before it is injected.
 */
namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// Has only two public const strings and no state. Each value is a compile-time constant, so
    /// callers embed the text exactly as written here. Because both are C# verbatim strings, each
    /// doubled quote inside them is emitted as a single quote character.
    /// </summary>
    internal static class EnterpriseStudioAssets
    {
        /// <summary>
        /// Light theme values live in :root. Dark mode applies when the html element has class
        /// prm-dark or data-theme="dark", and its rules use !important so they win over inline or
        /// earlier styles. --ent-sticky-top starts at 116px, and the script's syncEntStickyTop
        /// overwrites it at runtime, which moves the sticky inspector-dock. .ent-export-menu stays
        /// hidden until the script adds the open class. Below 1120px the split-workspace grid
        /// collapses to one column. The score.pass, warn, fail and pending classes and the kpi-card
        /// ok, warn and crit classes match severity classes produced elsewhere.
        /// </summary>
        public const string StudioCss = @"
  :root {
    --bg: #F4F7FB;
    --surface: #FFFFFF;
    --surface-alt: #F8FAFC;
    --ink: #0F172A;
    --muted: #475569;
    --line: #DCE3EC;
    --cobalt: #1763AB;
    --cobalt-hover: #124E8A;
    --blue-soft: #EFF6FF;
    --blue-line: #BFDBFE;
    --emerald: #047857;
    --emerald-bg: #ECFDF5;
    --emerald-line: #A7F3D0;
    --amber: #B45309;
    --amber-bg: #FFFBEB;
    --amber-line: #FDE68A;
    --rose: #DC2626;
    --rose-bg: #FEF2F2;
    --rose-line: #FECACA;
    --ent-sticky-top: 116px;
  }
  * { box-sizing: border-box; }
  body {
    margin: 0;
    font-family: 'Segoe UI', -apple-system, BlinkMacSystemFont, Roboto, sans-serif;
    background: var(--bg);
    color: var(--ink);
    -webkit-font-smoothing: antialiased;
  }
  .ent-wrap {
    max-width: 1480px;
    margin: 0 auto;
    padding: 14px 22px 48px 22px;
  }
  .ent-hero {
    background: linear-gradient(135deg, #0F172A 0%, #173E6E 60%, #1763AB 100%);
    color: #F8FAFC;
    border-radius: 13px;
    padding: 15px 20px;
    margin-bottom: 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 14px;
    box-shadow: 0 4px 14px rgba(15, 23, 42, 0.14);
  }
  .ent-hero-left { display: flex; align-items: center; gap: 14px; flex: 1; min-width: 280px; }
  .ent-brand-kicker {
    font-size: 10px;
    font-weight: 800;
    letter-spacing: 0.1em;
    text-transform: uppercase;
    color: #93C5FD;
    margin-bottom: 3px;
  }
  .ent-hero h1 { margin: 0 0 3px 0; font-size: 17.5px; font-weight: 700; color: #FFFFFF; }
  .ent-hero p { margin: 0; font-size: 12px; color: #CBD5E1; line-height: 1.35; }
  .ent-hero-right { display: flex; align-items: center; gap: 12px; flex-wrap: wrap; }
  .ent-score-ring {
    display: inline-flex;
    align-items: center;
    gap: 9px;
    padding: 5px 12px 5px 7px;
    border-radius: 999px;
    background: rgba(15, 23, 42, 0.55);
    border: 1px solid rgba(148, 163, 184, 0.35);
  }
  .ent-score-meta { display: flex; flex-direction: column; line-height: 1.15; }
  .ent-score-val { font-size: 13.5px; font-weight: 800; color: #FFFFFF; }
  .ent-score-sub { font-size: 10px; color: #CBD5E1; font-weight: 600; }

  .ent-export-wrap { position: relative; display: inline-block; }
  .ent-export-btn {
    display: inline-flex;
    align-items: center;
    gap: 6px;
    padding: 8px 13px;
    border-radius: 8px;
    border: 1px solid rgba(191, 219, 254, 0.5);
    background: rgba(255, 255, 255, 0.14);
    color: #FFFFFF;
    font-size: 12px;
    font-weight: 700;
    cursor: pointer;
  }
  .ent-export-btn:hover { background: rgba(255, 255, 255, 0.24); }
  .ent-export-menu {
    display: none;
    position: absolute;
    right: 0;
    top: calc(100% + 6px);
    min-width: 245px;
    background: var(--surface);
    border: 1px solid #CBD5E1;
    border-radius: 10px;
    padding: 6px;
    box-shadow: 0 12px 28px rgba(15, 23, 42, 0.22);
    z-index: 950;
  }
  .ent-export-menu.open { display: flex; flex-direction: column; gap: 2px; }
  .ent-export-item {
    display: flex;
    align-items: center;
    gap: 8px;
    width: 100%;
    text-align: left;
    border: none;
    background: transparent;
    color: var(--ink);
    padding: 7px 10px;
    border-radius: 7px;
    font-size: 12px;
    font-weight: 600;
    cursor: pointer;
  }
  .ent-export-item:hover { background: var(--blue-soft); color: var(--cobalt); }
  .ent-export-sep { height: 1px; background: var(--line); margin: 4px 6px; }

  .ent-control-strip {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 8px 14px;
    margin-bottom: 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 10px;
  }
  .ent-cam-opts { display: flex; align-items: center; gap: 12px; flex-wrap: wrap; font-size: 11.5px; color: var(--ink); }
  .ent-cam-opts label { cursor: pointer; display: inline-flex; align-items: center; gap: 4px; font-weight: 600; }
  .ent-stamp-toggle {
    font-size: 11px;
    font-weight: 700;
    color: #92400E;
    background: #FFFBEB;
    border: 1px solid #FDE68A;
    padding: 4px 9px;
    border-radius: 6px;
  }
  .ent-queue-bar { display: flex; align-items: center; gap: 6px; flex-wrap: wrap; }

  .ent-banner {
    border-radius: 10px;
    padding: 10px 15px;
    margin-bottom: 12px;
    font-size: 12.5px;
    font-weight: 700;
    background: var(--emerald-bg);
    border: 1px solid var(--emerald-line);
    border-left: 5px solid #059669;
    color: #065F46;
  }
  .ent-banner.ent-banner-err {
    background: var(--rose-bg);
    border-color: var(--rose-line);
    border-left-color: var(--rose);
    color: #991B1B;
  }

  .ent-suite-bar, .ent-tabs-bar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 8px 12px;
    margin-bottom: 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 8px;
  }
  .tab-group { display: flex; flex-wrap: wrap; gap: 6px; align-items: center; }
  .ent-suite-tab, .tab-btn {
    display: inline-flex;
    align-items: center;
    gap: 5px;
    border: 1px solid var(--line);
    background: var(--surface-alt);
    color: var(--ink);
    padding: 6px 11px;
    border-radius: 7px;
    font-size: 11.5px;
    font-weight: 700;
    cursor: pointer;
  }
  .ent-suite-tab:hover, .tab-btn:hover { background: var(--blue-soft); border-color: #93C5FD; color: var(--cobalt); }
  .ent-suite-tab.active, .tab-btn.active { background: var(--cobalt); color: #FFFFFF; border-color: var(--cobalt); }

  .kpi-strip {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(210px, 1fr));
    gap: 12px;
    margin-bottom: 14px;
  }
  .kpi-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-top: 3px solid var(--cobalt);
    border-radius: 10px;
    padding: 12px 14px;
    box-shadow: 0 1px 2px rgba(15, 23, 42, 0.04);
  }
  .kpi-card.ok { border-top-color: #059669; }
  .kpi-card.warn { border-top-color: #D97706; }
  .kpi-card.crit { border-top-color: var(--rose); }
  .kpi-label { font-size: 10.5px; font-weight: 700; text-transform: uppercase; letter-spacing: 0.05em; color: var(--muted); }
  .kpi-value { font-size: 22px; font-weight: 800; color: var(--ink); margin: 3px 0; }
  .kpi-sub { font-size: 11px; color: var(--muted); }

  .ent-hub-grid {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(310px, 1fr));
    gap: 14px;
    margin-bottom: 16px;
  }
  .ent-hub-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 12px;
    padding: 14px 16px;
    display: flex;
    flex-direction: column;
    gap: 9px;
    box-shadow: 0 2px 6px rgba(15, 23, 42, 0.04);
    transition: border-color 0.15s ease, transform 0.12s ease;
  }
  .ent-hub-card:hover { border-color: #93C5FD; transform: translateY(-1px); }
  .ent-hub-head { display: flex; justify-content: space-between; align-items: flex-start; gap: 10px; }
  .ent-hub-ico {
    width: 34px;
    height: 34px;
    border-radius: 9px;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    background: var(--blue-soft);
    flex-shrink: 0;
  }
  .ent-hub-title { margin: 0; font-size: 14px; font-weight: 800; color: var(--ink); }
  .ent-hub-desc { margin: 0; font-size: 11.5px; color: var(--muted); line-height: 1.4; }
  .ent-hub-meta { display: flex; gap: 6px; flex-wrap: wrap; }
  .ent-hub-track { height: 6px; background: #E2E8F0; border-radius: 999px; overflow: hidden; }
  .ent-hub-actions { display: flex; gap: 8px; margin-top: auto; flex-wrap: wrap; }

  .ent-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 13px 16px;
    margin-bottom: 14px;
  }
  .ent-card-head {
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 8px;
    margin-bottom: 10px;
  }
  .ent-card-title { font-size: 13px; font-weight: 700; color: var(--ink); }
  .ent-muted { color: var(--muted); }
  .ent-suite-card {
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 10px;
    background: var(--surface);
    border: 1px solid var(--line);
    border-left: 4px solid var(--cobalt);
    border-radius: 10px;
    padding: 12px 15px;
    margin-bottom: 12px;
  }
  .ent-dryrun-card {
    background: var(--surface-alt);
    border: 1px solid #CBD5E1;
    border-left: 4px solid #0284C7;
    border-radius: 10px;
    padding: 12px 15px;
    margin-bottom: 12px;
  }
  .ent-conflict-box {
    margin-top: 8px;
    padding: 8px 10px;
    background: #FFF7ED;
    border: 1px solid #FDBA74;
    border-radius: 7px;
    font-size: 12px;
    color: #9A3412;
  }
  .ent-trend-svg { display: block; border-radius: 6px; border: 1px solid var(--blue-line); }
  .ent-trend-bg { fill: #FFFFFF; }
  .ent-trend-title { fill: #0F172A; }
  .ent-trend-legend { fill: #475569; }

  .toolbar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 10px 14px;
    margin-bottom: 12px;
    display: flex;
    flex-wrap: wrap;
    gap: 8px;
    align-items: center;
    justify-content: space-between;
  }
  .filter-controls { display: flex; gap: 7px; align-items: center; flex-wrap: wrap; }
  .search-input, .sev-select {
    padding: 6px 10px;
    border: 1px solid #CBD5E1;
    border-radius: 7px;
    font-size: 12px;
    background: #FFFFFF;
    color: var(--ink);
  }
  .search-input { min-width: 215px; }

  .split-workspace {
    display: grid;
    grid-template-columns: minmax(0, 1.6fr) minmax(350px, 0.95fr);
    gap: 14px;
    align-items: start;
    margin-bottom: 20px;
  }
  @media (max-width: 1120px) { .split-workspace { grid-template-columns: 1fr; } }
  .inspector-dock {
    position: sticky;
    top: var(--ent-sticky-top, 116px);
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 13px 15px;
    box-shadow: 0 2px 6px rgba(15, 23, 42, 0.05);
  }
  .table-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    overflow: auto;
  }
  table { width: 100%; border-collapse: collapse; font-size: 12px; }
  th {
    background: var(--surface-alt);
    color: var(--ink);
    text-align: left;
    padding: 9px 10px;
    font-weight: 700;
    font-size: 10.5px;
    text-transform: uppercase;
    border-bottom: 1px solid var(--line);
  }
  td { padding: 9px 10px; border-bottom: 1px solid #F1F5F9; vertical-align: top; }
  tr:hover td { background: var(--surface-alt); }
  tr.ent-row-active td { background: var(--blue-soft); }

  .badge, .tag, .std-pill, .score {
    padding: 2px 7px;
    border-radius: 4px;
    font-size: 10.5px;
    font-weight: 700;
    display: inline-flex;
    align-items: center;
    gap: 3px;
  }
  .std-pill { background: var(--blue-soft); color: #1E40AF; border: 1px solid var(--blue-line); }
  .score.pass { background: #ECFDF5; color: #065F46; border: 1px solid #A7F3D0; }
  .score.warn { background: #FFFBEB; color: #92400E; border: 1px solid #FDE68A; }
  .score.fail { background: #FEF2F2; color: #991B1B; border: 1px solid #FECACA; }
  .score.pending { background: #E2E8F0; color: #475569; border: 1px solid #CBD5E1; }
  .tag-fix { background: #DCFCE7; color: #166534; border: 1px solid #86EFAC; }
  .tag-stamp { background: #FEF3C7; color: #92400E; border: 1px solid #FCD34D; }
  .tag-audit { background: #F1F5F9; color: #475569; border: 1px solid #CBD5E1; }
  .tag-heavy { background: #EFF6FF; color: #1D4ED8; border: 1px dashed #93C5FD; }
  .ent-sheet-toggle {
    font-size: 11px;
    font-weight: 700;
    color: #1D4ED8;
    background: #EFF6FF;
    border: 1px dashed #93C5FD;
    padding: 4px 8px;
    border-radius: 6px;
    display: inline-flex;
    align-items: center;
    gap: 5px;
    cursor: pointer;
  }
  .tag-tool { background: #EFF6FF; color: #1D4ED8; border: 1px solid #93C5FD; cursor: pointer; }
  .tag-tool:hover { background: #DBEAFE; }

  .act-btn, .action-btn {
    display: inline-flex;
    align-items: center;
    justify-content: center;
    gap: 4px;
    text-decoration: none;
    padding: 6px 10px;
    border-radius: 6px;
    font-size: 11px;
    font-weight: 700;
    cursor: pointer;
    border: 1px solid #CBD5E1;
    background: var(--surface-alt);
    color: var(--ink);
    white-space: nowrap;
  }
  .act-btn:hover, .action-btn:hover { background: var(--blue-soft); border-color: #93C5FD; color: var(--cobalt); }
  .act-btn.primary, .action-btn.primary { background: var(--cobalt); color: #FFFFFF; border-color: var(--cobalt); }
  .act-btn.primary:hover, .action-btn.primary:hover { background: var(--cobalt-hover); color: #FFFFFF; }
  .act-btn.rem-btn, .action-btn.success { background: #047857; color: #FFFFFF; border-color: #047857; }
  .act-btn.rem-btn:hover, .action-btn.success:hover { background: #065F46; color: #FFFFFF; }

  #toast {
    position: fixed;
    bottom: 20px;
    right: 24px;
    background: #0F172A;
    color: #FFFFFF;
    padding: 9px 15px;
    border-radius: 8px;
    font-size: 12px;
    font-weight: 600;
    display: none;
    z-index: 999;
    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.22);
  }

  html.prm-dark, html[data-theme=""dark""] {
    --bg: #0B111E;
    --surface: #111927;
    --surface-alt: #172235;
    --ink: #F8FAFC;
    --muted: #CBD5E1;
    --line: #263449;
    --blue-soft: #172554;
    --blue-line: #2563EB;
  }
  html.prm-dark body, html[data-theme=""dark""] body { background: #0B111E !important; color: #F8FAFC !important; }
  html.prm-dark .ent-control-strip, html[data-theme=""dark""] .ent-control-strip,
  html.prm-dark .ent-suite-bar, html[data-theme=""dark""] .ent-suite-bar,
  html.prm-dark .ent-tabs-bar, html[data-theme=""dark""] .ent-tabs-bar,
  html.prm-dark .kpi-card, html[data-theme=""dark""] .kpi-card,
  html.prm-dark .ent-hub-card, html[data-theme=""dark""] .ent-hub-card,
  html.prm-dark .ent-card, html[data-theme=""dark""] .ent-card,
  html.prm-dark .ent-suite-card, html[data-theme=""dark""] .ent-suite-card,
  html.prm-dark .ent-dryrun-card, html[data-theme=""dark""] .ent-dryrun-card,
  html.prm-dark .toolbar, html[data-theme=""dark""] .toolbar,
  html.prm-dark .inspector-dock, html[data-theme=""dark""] .inspector-dock,
  html.prm-dark .table-card, html[data-theme=""dark""] .table-card {
    background: #111927 !important; border-color: #263449 !important; color: #F8FAFC !important;
  }
  html.prm-dark th, html[data-theme=""dark""] th {
    background: #172235 !important; border-color: #263449 !important; color: #E2E8F0 !important;
  }
  html.prm-dark td, html[data-theme=""dark""] td { border-bottom-color: #1E293B !important; color: #E2E8F0 !important; }
  html.prm-dark tr.ent-row-active td, html[data-theme=""dark""] tr.ent-row-active td { background: #172554 !important; }
  html.prm-dark .search-input, html[data-theme=""dark""] .search-input,
  html.prm-dark .sev-select, html[data-theme=""dark""] .sev-select {
    background: #0F172A !important; color: #F8FAFC !important; border-color: #334155 !important;
  }
  html.prm-dark .ent-suite-tab:not(.active), html[data-theme=""dark""] .ent-suite-tab:not(.active),
  html.prm-dark .tab-btn:not(.active), html[data-theme=""dark""] .tab-btn:not(.active),
  html.prm-dark .act-btn:not(.primary):not(.rem-btn), html[data-theme=""dark""] .act-btn:not(.primary):not(.rem-btn),
  html.prm-dark .action-btn:not(.primary):not(.success), html[data-theme=""dark""] .action-btn:not(.primary):not(.success) {
    background: #1E293B !important; color: #E2E8F0 !important; border-color: #334155 !important;
  }
  html.prm-dark .ent-export-menu, html[data-theme=""dark""] .ent-export-menu {
    background: #111927 !important; border-color: #334155 !important;
  }
  html.prm-dark .ent-export-item, html[data-theme=""dark""] .ent-export-item { color: #E2E8F0 !important; }
  html.prm-dark .ent-export-item:hover, html[data-theme=""dark""] .ent-export-item:hover { background: #1E293B !important; color: #93C5FD !important; }
  html.prm-dark .ent-stamp-toggle, html[data-theme=""dark""] .ent-stamp-toggle {
    background: #291C08 !important; color: #FDE68A !important; border-color: #D97706 !important;
  }
  html.prm-dark .ent-banner, html[data-theme=""dark""] .ent-banner { background: #052E16 !important; border-color: #166534 !important; color: #A7F3D0 !important; }
  html.prm-dark .ent-banner.ent-banner-err, html[data-theme=""dark""] .ent-banner.ent-banner-err { background: #2D0E12 !important; border-color: #DC2626 !important; color: #FECACA !important; }
  html.prm-dark .ent-conflict-box, html[data-theme=""dark""] .ent-conflict-box { background: #291C08 !important; border-color: #D97706 !important; color: #FDE68A !important; }
  html.prm-dark .score.pending, html[data-theme=""dark""] .score.pending { background: #334155 !important; color: #CBD5E1 !important; }
  html.prm-dark .tag-fix, html[data-theme=""dark""] .tag-fix { background: #064E3B !important; color: #A7F3D0 !important; border-color: #10B981 !important; }
  html.prm-dark .tag-stamp, html[data-theme=""dark""] .tag-stamp { background: #291C08 !important; color: #FDE68A !important; border-color: #D97706 !important; }
  html.prm-dark .tag-audit, html[data-theme=""dark""] .tag-audit { background: #1E293B !important; color: #CBD5E1 !important; border-color: #475569 !important; }
  html.prm-dark .tag-heavy, html[data-theme=""dark""] .tag-heavy,
  html.prm-dark .ent-sheet-toggle, html[data-theme=""dark""] .ent-sheet-toggle {
    background: #172554 !important; color: #BFDBFE !important; border-color: #3B82F6 !important;
  }
  html.prm-dark .std-pill, html[data-theme=""dark""] .std-pill { background: #172554 !important; color: #93C5FD !important; border-color: #2563EB !important; }
  html.prm-dark .ent-trend-svg, html[data-theme=""dark""] .ent-trend-svg { border-color: #334155 !important; }
  html.prm-dark .ent-trend-bg, html[data-theme=""dark""] .ent-trend-bg { fill: #0F172A !important; }
  html.prm-dark .ent-trend-title, html[data-theme=""dark""] .ent-trend-title { fill: #F8FAFC !important; }
  html.prm-dark .ent-trend-legend, html[data-theme=""dark""] .ent-trend-legend { fill: #CBD5E1 !important; }
";

        public const string StudioJs = @"
  var entInit = (typeof window !== 'undefined' && window.__ENT_INIT_STATE) ? window.__ENT_INIT_STATE : {};
  var entIsEn = String(entInit.active_lang || 'tr').toLowerCase() === 'en';
  function entT(tr, en) { return entIsEn ? en : tr; }

  var currentSuite = String(entInit.active_suite || 'hub');
  var currentSection = String(entInit.active_section || (currentSuite === 'hub' ? 'hub' : 'engines'));
  var currentIdx = Number(entInit.selected_index || 0);
  if (!Number.isFinite(currentIdx) || currentIdx < 0) currentIdx = 0;

  var __icoPlay = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><polygon points=""6 3 20 12 6 21 6 3""/></svg>';
  var __icoFlask = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M9 3h6""/><path d=""M10 3v5l-5 9a2 2 0 0 0 1.7 3h10.6a2 2 0 0 0 1.7-3l-5-9V3""/></svg>';
  var __icoTarget = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><circle cx=""12"" cy=""12"" r=""9""/><circle cx=""12"" cy=""12"" r=""4""/></svg>';
  var __icoEye = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z""/><circle cx=""12"" cy=""12"" r=""3""/></svg>';
  var __icoBox = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z""/></svg>';
  var __icoBolt = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><polygon points=""13 2 3 14 12 14 11 22 21 10 12 10 13 2""/></svg>';

  function escHtml(v) {
    return String(v == null ? '' : v)
      .replace(/&/g, '&amp;')
      .replace(/</g, '&lt;')
      .replace(/>/g, '&gt;')
      .replace(/""/g, '&quot;')
      .replace(/'/g, '&#39;');
  }

  function syncEntStickyTop() {
    try {
      var banner = document.getElementById('prm-live-op-banner');
      if (!banner || typeof banner.getBoundingClientRect !== 'function') return;
      var rect = banner.getBoundingClientRect();
      if (!rect || !Number.isFinite(rect.height) || rect.height <= 0) return;
      var topPx = Math.max(96, Math.min(220, Math.round(rect.height + 14)));
      if (document.documentElement && document.documentElement.style && typeof document.documentElement.style.setProperty === 'function') {
        document.documentElement.style.setProperty('--ent-sticky-top', topPx + 'px');
      }
    } catch (e) {}
  }

  function toggleEntExportMenu(forceState) {
    var menu = document.getElementById('entExportMenu');
    if (!menu || !menu.classList) return;
    if (typeof forceState === 'boolean') menu.classList.toggle('open', forceState);
    else menu.classList.toggle('open');
  }

  function showToast(msg) {
    var toast = document.getElementById('toast');
    if (!toast) return;
    toast.textContent = String(msg || '');
    toast.style.display = 'block';
    if (typeof clearTimeout === 'function') clearTimeout(window.__entToastTimer);
    if (typeof setTimeout === 'function') {
      window.__entToastTimer = setTimeout(function () { toast.style.display = 'none'; }, 4200);
    }
  }

  function getViewportOptionsExtra(baseExtra) {
    var z = document.getElementById('optZoom');
    var sb = document.getElementById('optSectionBox');
    var iso = document.getElementById('optIsolate');
    var hl = document.getElementById('optHighlight');
    var flags = [
      'zoom=' + (!z || z.checked ? '1' : '0'),
      'sectionbox=' + (sb && sb.checked ? '1' : '0'),
      'isolate=' + (iso && iso.checked ? '1' : '0'),
      'highlight=' + (!hl || hl.checked ? '1' : '0')
    ].join(';');
    return baseExtra ? (baseExtra + ';' + flags) : flags;
  }

  function findSuiteObj(suiteId) {
    if (typeof ENT_SUITES !== 'object' || !Array.isArray(ENT_SUITES)) return null;
    for (var i = 0; i < ENT_SUITES.length; i++) {
      if (ENT_SUITES[i].id === suiteId) return ENT_SUITES[i];
    }
    return null;
  }

  window.__entCollectUiState = function () {
    var val = function (id, fb) { var e = document.getElementById(id); return e ? (e.value || fb) : fb; };
    var chk = function (id, fb) { var e = document.getElementById(id); return e ? !!e.checked : fb; };
    var sy = (typeof window !== 'undefined' && Number.isFinite(Number(window.scrollY))) ? Math.round(Number(window.scrollY)) : 0;
    return {
      active_suite: currentSuite,
      active_section: currentSection,
      search_query: val('searchInput', ''),
      domain_filter: val('domainSelect', 'all'),
      severity_filter: val('severitySelect', 'all'),
      fixable_filter: val('fixableSelect', 'all'),
      bep_profile: val('bepProfileSelect', 'all'),
      include_stamps: chk('optIncludeStamps', false),
      include_sheet_viewport: chk('optIncludeSheetViewport', false),
      selected_index: currentIdx,
      scroll_y: sy
    };
  };

  window.__entHumanizeAction = function (action) {
    var map = {
      refresh: entT('Tüm 75 BIM motoru çalıştırılıyor...', 'Running all 75 BIM engines...'),
      run_suite: entT('Seçili disiplin paketi taranıyor...', 'Scanning active discipline suite...'),
      run_stage: entT('Seçili aşama taranıyor...', 'Scanning active stage...'),
      run_engine: entT('BIM motoru çalıştırılıyor...', 'Running BIM engine...'),
      run_batch_engines: entT('Seçili motorlar çalıştırılıyor...', 'Running selected engines...'),
      run_bep_profile: entT('BEP / RIBA profili çalıştırılıyor...', 'Running BEP / RIBA profile...'),
      dryrun_engine: entT('Dry-Run simülasyonu hazırlanıyor...', 'Preparing Dry-Run preview...'),
      dryrun_batch_engines: entT('Toplu Dry-Run çakışma analizi hazırlanıyor...', 'Preparing batch Dry-Run preview...'),
      remediate_engine: entT('Motor düzeltmesi inceleniyor...', 'Preparing engine remediation...'),
      remediate_batch_engines: entT('Seçili motor düzeltmeleri inceleniyor...', 'Preparing batch remediation...'),
      remediate_model_fixes: entT('Güvenli model düzeltmeleri hazırlanıyor...', 'Preparing safe model fixes...'),
      remediate_all: entT('Toplu onarım inceleniyor...', 'Preparing full remediation review...')
    };
    return map[String(action || '').toLowerCase()] || entT('Enterprise BIM işlemi yürütülüyor...', 'Running Enterprise BIM command...');
  };

  window.__enterpriseRoute = function (uri) {
    var u = new URL(uri);
    var p = {
      ids: u.searchParams.get('ids') || '',
      extra: u.searchParams.get('extra') || '',
      index: u.searchParams.get('idx') || String(currentIdx)
    };
    var action = u.searchParams.get('cmd') || u.hostname || 'focus';
    if (action === 'toggle_classic_wpf' || action === 'toggle_classic' || action === 'open_classic') {
      if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'open_classic' }));
      }
      return false;
    }
    if (typeof window.__entCollectUiState === 'function') {
      try {
        var st = window.__entCollectUiState();
        if (st && typeof st === 'object') {
          for (var k in st) {
            if (Object.prototype.hasOwnProperty.call(st, k) && k !== 'ids' && k !== 'extra') p[k] = st[k];
          }
        }
      } catch (e) {}
    }
    if (typeof window.__veltavexUpdateProgress === 'function') {
      try { window.__veltavexUpdateProgress(5, 100, window.__entHumanizeAction(action), 'running'); } catch (e) {}
    }
    if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
      window.chrome.webview.postMessage(JSON.stringify({ cmd: 'tool_action', sub_action: action, payload: p, callback: '__enterpriseResult' }));
    }
    return false;
  };

  window.__enterpriseResult = function (r) {
    if (!r) return;
    var msg = r.status_message_tr || r.message || '';
    if (typeof window.onRevitActionCompleted === 'function') window.onRevitActionCompleted(msg, r.ok !== false);
    var banner = document.getElementById('actionResultBanner');
    if (banner) {
      banner.style.display = 'block';
      if (banner.classList) banner.classList.toggle('ent-banner-err', r.ok === false);
    }
    if (r.selection_ids && typeof window.onRevitSelectionInspected === 'function') {
      window.onRevitSelectionInspected(r.selection_ids.join(','), msg);
    }
    if (Array.isArray(r.dry_run_steps)) {
      var panel = document.getElementById('entDryRunPanel');
      var sum = document.getElementById('entDryRunSummary');
      var host = document.getElementById('entDryRunBody');
      if (panel) panel.style.display = 'block';
      if (sum) sum.textContent = r.dry_run_summary || msg;
      if (host) {
        var html = '<table><thead><tr><th>' + escHtml(entT('Motor', 'Engine')) + '</th><th>' + escHtml(entT('Başlık', 'Title')) + '</th><th>' + escHtml(entT('Hedef', 'Targets')) + '</th><th>' + escHtml(entT('Örnek ID', 'Sample IDs')) + '</th><th>' + escHtml(entT('İşlem', 'Action')) + '</th></tr></thead><tbody>';
        for (var i = 0; i < r.dry_run_steps.length; i++) {
          var st = r.dry_run_steps[i];
          var sIds = String(st.sample_ids || '').replace(/\s+/g, '');
          var actCell = sIds ? ('<button type=""button"" class=""act-btn primary"" style=""padding:3px 8px;"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(sIds) + '\', \'\')"">' + escHtml(entT('Odakla', 'Focus')) + '</button>') : '-';
          html += '<tr><td><code>' + escHtml(st.engine_id) + '</code></td><td><strong>' + escHtml(st.title) + '</strong></td><td>' + Number(st.count || 0) + '</td><td><code>' + escHtml(st.sample_ids || '-') + '</code></td><td>' + actCell + '</td></tr>';
        }
        html += '</tbody></table>';
        if (Array.isArray(r.conflicts) && r.conflicts.length > 0) {
          html += '<div class=""ent-conflict-box""><strong>' + escHtml(entT('Çoklu-Motor Çakışma Uyarısı', 'Multi-Engine Conflict Warning')) + ' (' + r.conflicts.length + '):</strong> ';
          for (var c = 0; c < Math.min(r.conflicts.length, 8); c++) {
            var cf = r.conflicts[c];
            html += '<code>#' + escHtml(cf.element_id) + '</code> (' + escHtml((cf.engines || []).join(', ')) + ') ';
          }
          html += '</div>';
        }
        if (Array.isArray(r.target_engine_ids) && r.target_engine_ids.length > 0 && Number(r.total_targets || 0) > 0) {
          html += '<div style=""margin-top:8px;display:flex;gap:8px;""><button type=""button"" class=""act-btn rem-btn"" onclick=""triggerRevitAction(\'remediate_batch_engines\', \'\', \'' + escHtml(r.target_engine_ids.join(',')) + '\')"">' + escHtml(entT('İncelenen Onarımı Uygula', 'Apply Reviewed Remediation')) + ' (' + r.target_engine_ids.length + ')</button></div>';
        }
        host.innerHTML = html;
      }
      setSection('engines');
    }
  };

  window.onRevitActionCompleted = function (msg) {
    var txt = String(msg || entT('İşlem tamamlandı.', 'Operation completed.'));
    showToast(txt);
    var sub = document.getElementById('liveStatusSubtitle');
    if (sub) sub.innerHTML = '<strong>' + escHtml(entT('Canlı Durum', 'Live Status')) + ':</strong> ' + escHtml(txt);
    var ban = document.getElementById('actionResultBanner');
    var banTxt = document.getElementById('actionResultBannerText');
    if (ban && banTxt) {
      banTxt.textContent = txt;
      ban.style.display = 'block';
    }
  };

  window.onRevitSelectionInspected = function (idsCsv, msg) {
    var firstId = String(idsCsv || '').split(',')[0].trim();
    var sIn = document.getElementById('searchInput');
    if (sIn && firstId) {
      sIn.value = firstId;
      setSection('engines');
      filterRows();
    }
    window.onRevitActionCompleted(msg || (entT('Revit seçimi sorgulandı: #', 'Inspected Revit selection: #') + firstId));
  };

  window.onRevitEngineUpdated = function (engineId, newScore, idsCsv, msg) {
    if (typeof ENGINES !== 'undefined') {
      var cleanIds = String(idsCsv || '').split(',').map(function (s) { return s.trim(); }).filter(function (s) { return /^[1-9][0-9]*$/.test(s); });
      for (var i = 0; i < ENGINES.length; i++) {
        if (ENGINES[i].engine_id === engineId) {
          ENGINES[i].score = Number(newScore || 0);
          ENGINES[i].executed = true;
          ENGINES[i].element_ids = cleanIds;
          if (i === currentIdx) selectEngineRow(i);
          break;
        }
      }
    }
    if (msg) window.onRevitActionCompleted(msg);
  };

  function triggerRevitAction(cmd, ids, extra) {
    toggleEntExportMenu(false);
    var finalExtra = extra || '';
    if (cmd === 'focus' || cmd === 'sectionbox' || cmd === 'isolate' || cmd === 'select') {
      finalExtra = getViewportOptionsExtra(finalExtra);
    } else if (cmd === 'remediate_model_fixes' || cmd === 'remediate_all') {
      var stampChk = document.getElementById('optIncludeStamps');
      if (stampChk && stampChk.checked) {
        finalExtra = finalExtra ? (finalExtra + ';include_stamps=1') : 'include_stamps=1';
      }
    } else if (cmd === 'run_suite' || cmd === 'run_stage' || cmd === 'run_bep_profile' || cmd === 'refresh') {
      var shChk = document.getElementById('optIncludeSheetViewport');
      if (shChk && shChk.checked) {
        finalExtra = finalExtra ? (finalExtra + ';include_sheet_viewport=1') : 'include_sheet_viewport=1';
      }
    }
    var url = 'revit://veltavex?cmd=' + encodeURIComponent(cmd || 'focus') +
              '&ids=' + encodeURIComponent(ids || '') +
              '&extra=' + encodeURIComponent(finalExtra) +
              '&idx=' + encodeURIComponent(String(currentIdx));
    return window.__enterpriseRoute(url);
  }

  function setSection(secKey, btn) {
    currentSection = String(secKey || 'hub');
    var btns = document.querySelectorAll('#entSectionTabs .tab-btn');
    for (var i = 0; i < btns.length; i++) {
      var k = btns[i].getAttribute('data-sec');
      var act = btn ? (btns[i] === btn) : (k === currentSection);
      if (btns[i].classList) btns[i].classList.toggle('active', !!act);
    }
    var map = {
      'hub': document.getElementById('sec-hub'),
      'engines': document.getElementById('sec-engines'),
      'hotspots': document.getElementById('sec-hotspots'),
      'queue': document.getElementById('sec-queue')
    };
    for (var s in map) {
      if (map[s] && map[s].style) {
        map[s].style.display = (currentSection === 'all' || currentSection === s) ? 'block' : 'none';
      }
    }
    syncEntStickyTop();
  }

  function registerEnterpriseCommandBar() {
    var suite = findSuiteObj(currentSuite);
    var primaryLbl = entT('Tüm 75 Motoru Tara', 'Scan All 75 Engines');
    if (suite) primaryLbl = entT((suite.short_title + ' Tara'), ('Scan ' + suite.short_title));
    else if (currentSuite === 'bep') primaryLbl = entT('BEP Profilini Tara', 'Scan BEP Profile');
    var totalExec = Number(entInit.executed_count || 0);
    var cfg = {
      primary: {
        id: 'entBarRunSuite',
        label: primaryLbl,
        disabled: false,
        onClick: function () { runActiveEnterpriseSuite(); }
      },
      secondary: [
        { id: 'entBarDryRun', label: entT('Dry-Run Önizle', 'Dry-Run Preview'), onClick: function () { dryrunActiveSuite(); } },
        { id: 'entBarAutoFix', label: entT('Güvenli Model Onar', 'Safe Model Fix'), tone: 'success', onClick: function () { remediateActiveSuiteSafe(); } },
        { id: 'entBarSelection', label: entT('Seçimi Sorgula', 'Inspect Selection'), onClick: function () { triggerRevitAction('inspect_revit_selection', '', ''); } },
        { id: 'entBarReset', label: entT('Görünümü Sıfırla', 'Reset View'), onClick: function () { triggerRevitAction('reset_view', '', ''); } }
      ],
      syncText: entT('Taranan: ' + totalExec + ' / 75 Motor', 'Scanned: ' + totalExec + ' / 75 Engines'),
      syncTone: totalExec === 0 ? 'pending' : 'idle'
    };
    if (typeof window !== 'undefined') {
      if (typeof window.__veltavexRegisterCommandBar === 'function') window.__veltavexRegisterCommandBar(cfg);
      else window.__prmPendingCmdBarConfig = cfg;
    }
  }

  function refreshSuiteHeaderCard(suiteKey) {
    var key = String(suiteKey || currentSuite || 'hub');
    var tabs = document.querySelectorAll('.ent-suite-tab');
    for (var i = 0; i < tabs.length; i++) {
      var ds = tabs[i].getAttribute ? tabs[i].getAttribute('data-suite') : '';
      if (tabs[i].classList) tabs[i].classList.toggle('active', ds === key);
    }
    var suite = findSuiteObj(key);
    var tEl = document.getElementById('entActiveSuiteTitle');
    var dEl = document.getElementById('entActiveSuiteDesc');
    var pEl = document.getElementById('entSuiteProgressPill');
    var sEl = document.getElementById('entSuiteScorePill');
    var runBtn = document.getElementById('entRunSuiteBtn');

    var totalInScope = 0, doneInScope = 0, sumScore = 0;
    if (typeof ENGINES !== 'undefined') {
      var profSel = document.getElementById('bepProfileSelect');
      var profIds = (key === 'bep' && profSel && profSel.value !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[profSel.value])
        ? (ENT_PRESETS[profSel.value].engine_ids || []) : null;
      for (var ei = 0; ei < ENGINES.length; ei++) {
        var eng = ENGINES[ei];
        var match = profIds ? (profIds.indexOf(eng.engine_id) !== -1) : (key === 'all' || key === 'hub' || key === 'bep' || eng.suite_id === key);
        if (!match) continue;
        totalInScope++;
        if (eng.executed) { doneInScope++; sumScore += Number(eng.score != null ? eng.score : 100); }
      }
    }
    if (tEl) tEl.textContent = suite ? suite.title : (key === 'bep' ? entT('BEP & RIBA LOD Aşama Kapıları', 'BEP & RIBA LOD Stage Gates') : entT('Tüm Kurumsal Katalog (75 Uzman Motor)', 'Full Enterprise Catalog (75 Engines)'));
    if (dEl) dEl.textContent = suite ? suite.desc : entT('Odaklanmak için üstten bir disiplin paketi veya BEP profili seçin.', 'Pick a discipline suite or BEP profile above to focus.');
    if (pEl) pEl.textContent = entT('Taranan: ', 'Scanned: ') + doneInScope + ' / ' + totalInScope;
    if (sEl) sEl.textContent = doneInScope > 0 ? (entT('Ortalama: ', 'Avg: ') + (sumScore / doneInScope).toFixed(1) + '/100') : entT('Beklemede', 'Pending');
    if (runBtn) runBtn.innerHTML = __icoPlay + ' ' + (suite ? entT('Paketi Tara (' + totalInScope + ' Motor)', 'Scan Suite (' + totalInScope + ' Engines)') : entT('Kapsamı Tara (' + totalInScope + ' Motor)', 'Scan Scope (' + totalInScope + ')'));
    registerEnterpriseCommandBar();
  }

  function selectEnterpriseSuite(suiteKey) {
    currentSuite = String(suiteKey || 'hub');
    if (currentSuite === 'hub') {
      setSection('hub');
      refreshSuiteHeaderCard('hub');
      return;
    }
    if (currentSuite === 'bep') {
      var bSel = document.getElementById('bepProfileSelect');
      if (bSel && (!bSel.value || bSel.value === 'all')) bSel.value = 'LOD350';
    }
    setSection('engines');
    refreshSuiteHeaderCard(currentSuite);
    filterRows();
  }
  window.selectEnterpriseSuite = selectEnterpriseSuite;
  window.selectEnterpriseStage = selectEnterpriseSuite;

  function scopeEngineIds(remOnly, modelFixOnly) {
    var ids = [];
    if (typeof ENGINES === 'undefined') return ids;
    var profSel = document.getElementById('bepProfileSelect');
    var profIds = (profSel && profSel.value !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[profSel.value])
      ? (ENT_PRESETS[profSel.value].engine_ids || []) : null;
    for (var i = 0; i < ENGINES.length; i++) {
      var eng = ENGINES[i];
      if (!eng) continue;
      if (remOnly && !eng.supports_remediation) continue;
      if (modelFixOnly && eng.remediation_kind !== 'MODEL_FIX') continue;
      var inSuite = currentSuite === 'hub' || currentSuite === 'all' || currentSuite === 'bep' || eng.suite_id === currentSuite;
      var inProf = !profIds || profIds.indexOf(eng.engine_id) !== -1;
      if (inSuite && inProf) ids.push(eng.engine_id);
    }
    return ids;
  }

  function runActiveEnterpriseSuite() {
    if (currentSuite === 'bep') { runSelectedBepProfile(); return; }
    if (currentSuite === 'hub' || currentSuite === 'all') { triggerRevitAction('run_suite', '', 'all'); return; }
    triggerRevitAction('run_suite', '', currentSuite);
  }
  window.runActiveEnterpriseSuite = runActiveEnterpriseSuite;
  window.runActiveEnterpriseStage = runActiveEnterpriseSuite;

  function dryrunActiveSuite() {
    var ids = scopeEngineIds(true, false);
    if (!ids.length) { showToast(entT('Bu kapsamda önizlenecek motor yok.', 'No remediable engines in active scope.')); return; }
    triggerRevitAction('dryrun_batch_engines', '', ids.join(','));
  }

  function remediateActiveSuiteSafe() {
    var stampChk = document.getElementById('optIncludeStamps');
    var includeStamps = !!(stampChk && stampChk.checked);
    var ids = scopeEngineIds(true, !includeStamps);
    if (!ids.length) { showToast(entT('Bu kapsamda güvenli model düzeltmesi destekleyen motor yok.', 'No model-fix engines in active scope.')); return; }
    triggerRevitAction('remediate_model_fixes', '', ids.join(','));
  }

  function getCheckedEngineIds(remOnly) {
    var checks = document.querySelectorAll('.eng-chk');
    var out = [];
    for (var i = 0; i < checks.length; i++) {
      var c = checks[i];
      if (!c.checked) continue;
      var idx = Number(c.getAttribute ? (c.getAttribute('data-index') || -1) : -1);
      var eng = (typeof ENGINES !== 'undefined' && idx >= 0 && ENGINES[idx]) ? ENGINES[idx] : null;
      if (!eng || (remOnly && !eng.supports_remediation)) continue;
      out.push(eng.engine_id);
    }
    return out;
  }

  function toggleSelectAllEngines(checked) {
    var checks = document.querySelectorAll('.eng-chk');
    for (var i = 0; i < checks.length; i++) {
      var tr = checks[i].closest ? checks[i].closest('tr') : null;
      if (tr && tr.style && tr.style.display === 'none') continue;
      checks[i].checked = !!checked;
    }
    updateCheckedBadge();
  }

  function updateCheckedBadge() {
    var cnt = getCheckedEngineIds(false).length;
    var el = document.getElementById('entSelectedCountBadge');
    if (el) el.textContent = String(cnt) + ' ' + entT('seçili', 'selected');
  }

  function runCheckedEngines() {
    var ids = getCheckedEngineIds(false);
    if (!ids.length && typeof ENGINES !== 'undefined' && ENGINES[currentIdx]) ids = [ENGINES[currentIdx].engine_id];
    if (!ids.length) { showToast(entT('Çalıştırmak için en az bir motor işaretleyin.', 'Check at least one engine.')); return; }
    triggerRevitAction('run_batch_engines', '', ids.join(','));
  }

  function dryrunCheckedEngines() {
    var ids = getCheckedEngineIds(true);
    if (!ids.length && typeof ENGINES !== 'undefined' && ENGINES[currentIdx] && ENGINES[currentIdx].supports_remediation) ids = [ENGINES[currentIdx].engine_id];
    if (!ids.length) { showToast(entT('Dry-Run için otomatik onarım destekli motor işaretleyin.', 'Select a remediable engine for Dry-Run.')); return; }
    triggerRevitAction('dryrun_batch_engines', '', ids.join(','));
  }

  function remediateCheckedEngines() {
    var ids = getCheckedEngineIds(true);
    if (!ids.length && typeof ENGINES !== 'undefined' && ENGINES[currentIdx] && ENGINES[currentIdx].supports_remediation) ids = [ENGINES[currentIdx].engine_id];
    if (!ids.length) { showToast(entT('Onarım için işaretli motor yok.', 'No checked remediable engine.')); return; }
    triggerRevitAction('remediate_batch_engines', '', ids.join(','));
  }

  function onBepProfileChange() {
    filterRows();
    refreshSuiteHeaderCard(currentSuite);
    var pEl = document.getElementById('bepProfileSelect');
    if (pEl && pEl.value !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[pEl.value]) {
      var info = ENT_PRESETS[pEl.value];
      showToast(String(info.title_tr || pEl.value) + ' (' + ((info.engine_ids || []).length) + ' ' + entT('motor', 'engines') + ')');
    }
  }

  function runSelectedBepProfile() {
    var pEl = document.getElementById('bepProfileSelect');
    var key = pEl ? pEl.value : 'all';
    if (!key || key === 'all') { showToast(entT('Önce BEP / RIBA LOD profilinden bir aşama seçin.', 'Select a BEP / RIBA LOD profile first.')); return; }
    triggerRevitAction('run_bep_profile', '', key);
  }

  function filterRows() {
    var rawQ = String((document.getElementById('searchInput') || {}).value || '').trim().replace(/^#/, '');
    var domFilter = (document.getElementById('domainSelect') || {}).value || 'all';
    var sevFilter = (document.getElementById('severitySelect') || {}).value || 'all';
    var fixFilter = (document.getElementById('fixableSelect') || {}).value || 'all';
    var profFilter = (document.getElementById('bepProfileSelect') || {}).value || 'all';
    var profIds = (profFilter !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[profFilter])
      ? (ENT_PRESETS[profFilter].engine_ids || []) : null;

    var rows = document.querySelectorAll('.engine-row');
    var firstVis = -1, visCount = 0;
    for (var i = 0; i < rows.length; i++) {
      var r = rows[i];
      var idx = Number(r.getAttribute('data-index') || 0);
      var eng = (typeof ENGINES !== 'undefined' && ENGINES[idx]) ? ENGINES[idx] : null;
      var sId = r.getAttribute('data-suite') || (eng ? eng.suite_id : '');
      var dom = r.getAttribute('data-domain') || '';
      var rem = r.getAttribute('data-rem') === '1';
      var remKind = r.getAttribute('data-rem-kind') || (eng ? eng.remediation_kind : 'AUDIT_ONLY');
      var isExec = eng ? !!eng.executed : (r.getAttribute('data-executed') === '1');
      var score = Number(eng && eng.score != null ? eng.score : (r.getAttribute('data-score') || 100));
      var txt = (r.textContent || r.innerText || '');

      var matchSuite = (currentSuite === 'hub' || currentSuite === 'all' || currentSuite === 'bep' || sId === currentSuite);
      var matchDom = (domFilter === 'all' || dom === domFilter);
      var matchSev = (sevFilter === 'all') ||
                     (sevFilter === 'critical' && isExec && score < 65) ||
                     (sevFilter === 'warning' && isExec && score >= 65 && score < 85) ||
                     (sevFilter === 'healthy' && isExec && score >= 85) ||
                     (sevFilter === 'pending' && !isExec);
      var matchFix = (fixFilter === 'all') ||
                     (fixFilter === 'model_fix' && remKind === 'MODEL_FIX') ||
                     (fixFilter === 'audit_stamp' && remKind === 'AUDIT_STAMP') ||
                     (fixFilter === 'fixable' && rem) ||
                     (fixFilter === 'audit_only' && !rem);
      var matchProf = !profIds || (eng && profIds.indexOf(eng.engine_id) !== -1);
      var matchQ = !rawQ || (window.__prmTrMatch ? window.__prmTrMatch(txt, rawQ) : txt.toLowerCase().indexOf(rawQ.toLowerCase()) !== -1);

      var vis = (matchSuite && matchDom && matchSev && matchFix && matchProf && matchQ);
      r.style.display = vis ? '' : 'none';
      if (vis) {
        visCount++;
        if (firstVis === -1) firstVis = idx;
      }
    }
    var badge = document.getElementById('entFilterCountBadge');
    if (badge) badge.textContent = visCount + ' / ' + rows.length + ' ' + entT('Motor', 'Engines');
    var sb = document.getElementById('stepperBadge');
    if (sb) sb.textContent = (visCount > 0 ? (firstVis + 1) : 0) + ' / ' + visCount;
    if (firstVis >= 0) {
      var curRow = document.getElementById('eng-row-' + currentIdx);
      if (!curRow || curRow.style.display === 'none') selectEngineRow(firstVis);
      else selectEngineRow(currentIdx);
    } else {
      renderInspectorEmpty();
    }
  }

  function resetEngineFilters() {
    var setVal = function (id, v) { var e = document.getElementById(id); if (e) e.value = v; };
    setVal('searchInput', '');
    setVal('domainSelect', 'all');
    setVal('severitySelect', 'all');
    setVal('fixableSelect', 'all');
    setVal('bepProfileSelect', 'all');
    filterRows();
    refreshSuiteHeaderCard(currentSuite);
  }

  function renderInspectorEmpty() {
    var body = document.getElementById('engineInspectorBody');
    if (body) body.innerHTML = '<p class=""ent-muted"" style=""font-size:12px;"">' + escHtml(entT('Filtreye uyan BIM motoru bulunamadı.', 'No BIM engine matches current filters.')) + '</p>';
  }

  function selectEngineRow(idx) {
    if (typeof ENGINES === 'undefined' || idx < 0 || idx >= ENGINES.length) return;
    currentIdx = idx;
    var rows = document.querySelectorAll('.engine-row');
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].classList) rows[i].classList.toggle('ent-row-active', Number(rows[i].getAttribute('data-index') || -1) === idx);
    }
    var eng = ENGINES[idx];
    var body = document.getElementById('engineInspectorBody');
    if (!body || !eng) return;

    var eids = eng.element_ids || [];
    var idsCsv = eids.join(',');
    var scoreLbl = eng.executed ? (Number(eng.score || 0).toFixed(1) + '/100') : entT('Beklemede', 'Pending');
    var kindPill = eng.remediation_kind === 'MODEL_FIX'
      ? '<span class=""tag tag-fix"">' + escHtml(entT('Model Düzeltmesi', 'Model Fix')) + '</span>'
      : (eng.remediation_kind === 'AUDIT_STAMP'
        ? '<span class=""tag tag-stamp"">' + escHtml(entT('Yorum Damgası', 'Audit Stamp')) + '</span>'
        : '<span class=""tag tag-audit"">' + escHtml(entT('Salt Denetim', 'Audit Only')) + '</span>');
    var dedicatedBtn = eng.dedicated_tool
      ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'open_dedicated_tool\', \'\', \'' + escHtml(eng.dedicated_tool.tool_id) + '\')"">' + escHtml(entT('Özel Stüdyo: ', 'Open Tool: ') + eng.dedicated_tool.label) + '</button>'
      : '';

    var idChips = '';
    if (eids.length > 0) {
      idChips = '<div style=""display:flex;gap:5px;flex-wrap:wrap;margin:8px 0;"">';
      for (var j = 0; j < Math.min(eids.length, 10); j++) {
        idChips += '<button type=""button"" class=""act-btn"" style=""padding:3px 7px;"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(eids[j]) + '\', \'' + escHtml(eng.engine_id) + '\')"">#' + escHtml(eids[j]) + '</button>';
      }
      idChips += '</div>';
    }

    body.innerHTML =
      '<div style=""display:flex;gap:6px;flex-wrap:wrap;margin-bottom:8px;"">' +
        '<span class=""std-pill"">' + escHtml(eng.suite_title || eng.domain || '') + '</span>' +
        '<span class=""std-pill"">' + escHtml(scoreLbl) + '</span>' + kindPill +
      '</div>' +
      '<h3 style=""margin:0 0 6px 0;font-size:13.5px;"">' + escHtml(eng.title_tr || eng.engine_id) + '</h3>' +
      '<div class=""ent-muted"" style=""font-size:11px;margin-bottom:8px;""><code>' + escHtml(eng.engine_id) + '</code> | ' + escHtml(eng.standard || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:6px;""><strong>' + escHtml(entT('Amaç:', 'Purpose:')) + '</strong> ' + escHtml(eng.purpose_tr || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:6px;""><strong>' + escHtml(entT('Nasıl Denetler:', 'How It Checks:')) + '</strong> ' + escHtml(eng.how_it_works_tr || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:6px;""><strong>' + escHtml(entT('Hedef Öğeler:', 'Target Elements:')) + '</strong> ' + escHtml(eng.target_elements_tr || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:8px;""><strong>' + escHtml(entT('Çözüm / Onarım:', 'Remediation:')) + '</strong> ' + escHtml(eng.remediation_tr || '') + '</div>' +
      idChips +
      '<div style=""display:flex;gap:6px;flex-wrap:wrap;margin-top:8px;"">' +
        '<button type=""button"" class=""act-btn primary"" onclick=""triggerRevitAction(\'run_engine\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoPlay + ' ' + escHtml(entT('Canlı Çalıştır', 'Run Engine')) + '</button>' +
        (eng.supports_remediation ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'dryrun_engine\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoFlask + ' ' + escHtml(entT('Dry-Run Önizle', 'Dry-Run')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoTarget + ' ' + escHtml(entT('Tümüne Odakla', 'Focus All')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'isolate\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoEye + ' ' + escHtml(entT('İzole Et', 'Isolate')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'select\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoTarget + ' ' + escHtml(entT('Seç', 'Select')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'sectionbox\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoBox + ' 3B</button>' : '') +
        (eng.supports_remediation ? '<button type=""button"" class=""act-btn rem-btn"" onclick=""triggerRevitAction(\'remediate_engine\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoBolt + ' ' + escHtml(entT('Onarımı İncele', 'Review Fix')) + '</button>' : '') +
        dedicatedBtn +
      '</div>';
  }

  function stepEngine(delta) {
    var rows = document.querySelectorAll('.engine-row');
    var visIndices = [];
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].style && rows[i].style.display === 'none') continue;
      visIndices.push(Number(rows[i].getAttribute('data-index') || i));
    }
    if (!visIndices.length) return;
    var pos = visIndices.indexOf(currentIdx);
    if (pos < 0) pos = 0;
    else pos = (pos + delta + visIndices.length) % visIndices.length;
    selectEngineRow(visIndices[pos]);
  }

  if (document && typeof document.addEventListener === 'function') {
    document.addEventListener('click', function (ev) {
      var wrap = document.getElementById('entExportWrap');
      if (wrap && ev && ev.target && wrap.contains && !wrap.contains(ev.target)) toggleEntExportMenu(false);
      var target = ev ? ev.target : null;
      var anchor = (target && target.closest) ? target.closest('a') : null;
      if (anchor) {
        var href = anchor.getAttribute('href') || '';
        if (href.indexOf('revit://veltavex') === 0 || href.indexOf('veltavex://') === 0) {
          ev.preventDefault();
          if (typeof ev.stopImmediatePropagation === 'function') ev.stopImmediatePropagation();
          window.__enterpriseRoute(href);
        }
      }
    }, true);
  }

  (function initEnterpriseStudio() {
    var setVal = function (id, v) { var e = document.getElementById(id); if (e && v) e.value = String(v); };
    var setChk = function (id, v, d) { var e = document.getElementById(id); if (e) e.checked = (v === undefined ? d : !!v); };
    setVal('searchInput', entInit.search_query);
    setVal('domainSelect', entInit.domain_filter);
    setVal('severitySelect', entInit.severity_filter);
    setVal('fixableSelect', entInit.fixable_filter);
    setVal('bepProfileSelect', entInit.bep_profile);
    setChk('optIncludeStamps', entInit.include_stamps, false);
    setChk('optIncludeSheetViewport', entInit.include_sheet_viewport, false);
    setChk('optZoom', entInit.opt_zoom, true);
    setChk('optSectionBox', entInit.opt_sectionbox, false);
    setChk('optIsolate', entInit.opt_isolate, false);
    setChk('optHighlight', entInit.opt_highlight, true);

    setSection(currentSection);
    refreshSuiteHeaderCard(currentSuite);
    filterRows();
    updateCheckedBadge();
    syncEntStickyTop();

    if (typeof window !== 'undefined' && typeof window.addEventListener === 'function') {
      window.addEventListener('resize', syncEntStickyTop);
    }
    if (typeof ResizeObserver === 'function') {
      var bannerEl = document.getElementById('prm-live-op-banner');
      if (bannerEl) {
        try { new ResizeObserver(function () { syncEntStickyTop(); }).observe(bannerEl); } catch (e) {}
      }
    }
    if (typeof INITIAL_ACTION_BANNER !== 'undefined' && INITIAL_ACTION_BANNER) {
      window.onRevitActionCompleted(INITIAL_ACTION_BANNER);
    }
    if (Number(entInit.scroll_y) > 0 && typeof window.scrollTo === 'function' && typeof setTimeout === 'function') {
      setTimeout(function () { try { window.scrollTo(0, Number(entInit.scroll_y)); } catch (e) {} }, 0);
    }
  })();
";
    }
}
