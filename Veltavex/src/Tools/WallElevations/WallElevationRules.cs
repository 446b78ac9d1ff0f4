/*
 * Holds, in a static partial class, the identifiers of the ownership extensible storage for wall
 * elevation views, plus the stylesheet and browser script of an HTML studio page. The script reads
 * its start state from window.__WE_SHEET_INIT and lets the user filter and check wall rows, edit
 * proposed view names, and preview a crop box or a level plan mini-map. It also lays the checked
 * views out on sheets with drag and drop. Host actions such as creating, previewing or deleting
 * views go through runWeStudioAction, which gathers the whole form into one payload and passes it
 * to window.__veltavexStudioAction when that hook exists.
 */
using System;

using Autodesk.Revit.UI;

namespace Veltavex.Tools.WallElevations
{
    public static partial class WallElevationRules
    {
        /// <summary>Schema GUID of the ownership extensible storage.</summary>
        public const string OwnershipSchemaGuid = "36c8dc46-2fd5-4d1e-90da-38b379a68270";

        /// <summary>Legacy schema GUID of the older elevation spec.</summary>
        public const string LegacySpecSchemaGuid = "9B6B6D62-3B48-47A6-9E26-C0123456789A";

        /// <summary>
        /// Name paired with OwnershipSchemaGuid for the ownership schema. The two field-name
        /// constants below name the fields inside that schema, so these three strings and the GUID
        /// together define the stored layout.
        /// </summary>
        public const string OwnershipSchemaName = "VeltavexWallElevationV1";
        /// <summary>
        /// Field that holds the host wall's UniqueId string. In Revit a UniqueId is a stable text
        /// identifier of an element that persists across sessions, unlike the integer ElementId.
        /// </summary>
        public const string OwnershipFieldHostWallUniqueId = "HostWallUniqueId";
        /// <summary>
        /// Field that holds the tool kind. OwnershipToolKindValue is the value this tool stamps
        /// into it, per that constant's own doc comment.
        /// </summary>
        public const string OwnershipFieldToolKind = "ToolKind";

        /// <summary>Tool kind stamped on views owned by this tool.</summary>
        public const string OwnershipToolKindValue = "wall_elevation";

        /// <summary>
        /// Stylesheet for the studio page. Colours in :root are custom properties, and most card
        /// grids use auto-fit with minmax so column counts follow the width. Dark mode repeats
        /// selectors under html.prm-dark and html[data-theme="dark"], with !important so those
        /// rules beat the light ones. .insp-card sticks at var(--we-sticky-top), which the script
        /// sets from the banner height and which falls back to 118px. The state classes, such as
        /// is-dragging, is-drop-target, is-collision and is-drop-page, must match the names the
        /// script toggles. The sort-arrow content uses a CSS escape written with a doubled
        /// backslash so the CSS receives a single one.
        /// </summary>
        private const string WallElevationsStudioCss =
            "\r\n" +
            "  :root {\r\n" +
            "    --bg: #F4F7FB; --surface: #FFFFFF; --ink: #0F172A; --muted: #475569;\r\n" +
            "    --line: #E2E8F0; --cobalt: #1763AB; --emerald: #047857; --amber: #B45309; --danger: #B91C1C;\r\n" +
            "  }\r\n" +
            "  * { box-sizing: border-box; }\r\n" +
            "  body { margin:0; font-family:'Segoe UI',system-ui,sans-serif; background:var(--bg); color:var(--ink); }\r\n" +
            "  .wrap { max-width: 1580px; margin: 0 auto; padding: 14px 20px 42px; }\r\n" +
            "  .hero {\r\n" +
            "    background: linear-gradient(135deg, #0F172A 0%, #1763AB 100%);\r\n" +
            "    color:#fff; border-radius:12px; padding:13px 18px;\r\n" +
            "    display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:12px;\r\n" +
            "  }\r\n" +
            "  .hero h1 { margin:0 0 3px 0; font-size:18px; display:flex; align-items:center; gap:8px; }\r\n" +
            "  .hero p { margin:0; font-size:12px; color:#DBEAFE; }\r\n" +
            "  .hero-pill {\r\n" +
            "    display:inline-flex; align-items:center; gap:8px; padding:6px 12px; border-radius:999px;\r\n" +
            "    background:rgba(255,255,255,0.14); border:1px solid rgba(255,255,255,0.28);\r\n" +
            "    color:#F8FAFC; font-size:11.5px; font-weight:700; white-space:nowrap;\r\n" +
            "  }\r\n" +
            "  .kpis { display:grid; grid-template-columns:repeat(auto-fit, minmax(150px,1fr)); gap:9px; margin:10px 0; }\r\n" +
            "  .kpi { background:var(--surface); border:1px solid var(--line); border-radius:10px; padding:9px 12px; }\r\n" +
            "  .kpi .lbl { font-size:10px; text-transform:uppercase; color:var(--muted); font-weight:700; letter-spacing:0.03em; }\r\n" +
            "  .kpi .val { font-size:20px; font-weight:800; margin-top:2px; color:var(--cobalt); }\r\n" +
            "  .status-banner {\r\n" +
            "    background:#EFF6FF; border:1px solid #BFDBFE; color:#1E3A8A;\r\n" +
            "    border-radius:9px; padding:8px 12px; font-size:12px; font-weight:600;\r\n" +
            "    margin-bottom:10px; display:flex; align-items:center; justify-content:space-between; gap:10px;\r\n" +
            "  }\r\n" +
            "  .status-banner.err { background:#FEF2F2; border-color:#FECACA; color:#991B1B; }\r\n" +
            "  .status-banner.ok { background:#ECFDF5; border-color:#A7F3D0; color:#065F46; }\r\n" +
            "  .studio-cfg { background:#fff; border:1px solid var(--line); border-radius:12px; padding:12px 14px; margin-bottom:12px; }\r\n" +
            "  .we-mode-bar {\r\n" +
            "    display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;\r\n" +
            "    padding-bottom:10px; border-bottom:1px solid var(--line); margin-bottom:9px;\r\n" +
            "  }\r\n" +
            "  .we-segmented {\r\n" +
            "    display:inline-flex; flex-wrap:wrap; align-items:center; gap:2px;\r\n" +
            "    background:#F1F5F9; border:1px solid #CBD5E1; border-radius:9px; padding:3px;\r\n" +
            "  }\r\n" +
            "  .scope-tab {\r\n" +
            "    display:inline-flex; align-items:center; gap:5px; padding:5px 11px; border-radius:6px;\r\n" +
            "    border:1px solid transparent; background:transparent; font-size:11.5px; font-weight:700; cursor:pointer; color:#334155;\r\n" +
            "    transition:all 0.12s ease;\r\n" +
            "  }\r\n" +
            "  .scope-tab:hover { color:#0F172A; background:rgba(255,255,255,0.7); }\r\n" +
            "  .scope-tab.active { background:#1763AB; color:#fff; border-color:#1763AB; box-shadow:0 1px 2px rgba(15,23,42,0.16); }\r\n" +
            "  .we-mode-right { display:inline-flex; align-items:center; flex-wrap:wrap; gap:6px; margin-left:auto; }\r\n" +
            "  .scope-tab.sheet-mode-pill { border:1px solid #93C5FD; background:#EFF6FF; color:#1E40AF; border-radius:7px; padding:5px 10px; }\r\n" +
            "  .scope-tab.sheet-mode-pill.active { background:#047857; border-color:#047857; color:#FFFFFF; }\r\n" +
            "  .we-live-pill {\r\n" +
            "    display:inline-flex; align-items:center; gap:5px; padding:4px 9px; border-radius:7px;\r\n" +
            "    background:#F8FAFC; border:1px solid #CBD5E1; font-size:11px; font-weight:700; color:#334155; cursor:pointer;\r\n" +
            "  }\r\n" +
            "  .we-sync-badge {\r\n" +
            "    display:inline-flex; align-items:center; padding:4px 9px; border-radius:999px;\r\n" +
            "    font-size:11px; font-weight:700; background:#ECFDF5; color:#065F46; border:1px solid #A7F3D0;\r\n" +
            "  }\r\n" +
            "  .we-sync-badge.is-pending { background:#FEF3C7; color:#92400E; border-color:#FCD34D; }\r\n" +
            "  .we-sync-badge.is-syncing { background:#DBEAFE; color:#1D4ED8; border-color:#93C5FD; }\r\n" +
            "  .we-sync-badge.is-off { background:#F1F5F9; color:#64748B; border-color:#CBD5E1; }\r\n" +
            "  .we-sel-chip {\r\n" +
            "    display:inline-flex; align-items:center; gap:4px; padding:4px 8px; border-radius:7px;\r\n" +
            "    background:#EFF6FF; border:1px solid #BFDBFE; color:#1E3A8A; font-size:11px; font-weight:700;\r\n" +
            "  }\r\n" +
            "  .we-tabs {\r\n" +
            "    display:flex; flex-wrap:wrap; gap:6px; align-items:center; margin-bottom:10px;\r\n" +
            "  }\r\n" +
            "  .we-tab-btn {\r\n" +
            "    display:inline-flex; align-items:center; gap:6px; padding:6px 12px; border-radius:8px;\r\n" +
            "    border:1px solid #CBD5E1; background:#F8FAFC; color:#334155; font-size:11.5px; font-weight:700; cursor:pointer;\r\n" +
            "  }\r\n" +
            "  .we-tab-btn:hover { background:#EFF6FF; border-color:#93C5FD; color:#1D4ED8; }\r\n" +
            "  .we-tab-btn.active { background:#0F172A; border-color:#0F172A; color:#FFFFFF; }\r\n" +
            "  .we-tab-panel { display:none; }\r\n" +
            "  .we-tab-panel.active { display:block; }\r\n" +
            "  .we-tab-grid { display:grid; grid-template-columns:repeat(auto-fit, minmax(280px, 1fr)); gap:10px; }\r\n" +
            "  .we-hidden-sync { display:none !important; }\r\n" +
            "  .cfg-grid { display:grid; grid-template-columns:repeat(auto-fit, minmax(290px, 1fr)); gap:10px; }\r\n" +
            "  .cfg-box { background:#F8FAFC; border:1px solid #E2E8F0; border-radius:9px; padding:10px 12px; }\r\n" +
            "  .cfg-box h4 { margin:0 0 8px 0; font-size:11px; text-transform:uppercase; color:#1763AB; letter-spacing:0.03em; display:flex; align-items:center; gap:6px; }\r\n" +
            "  .cfg-2col { display:grid; grid-template-columns:1fr 1fr; gap:7px; }\r\n" +
            "  .cfg-2col label { display:block; font-size:10.5px; font-weight:600; color:#475569; margin-bottom:2px; }\r\n" +
            "  .cfg-2col input, .cfg-2col select { width:100%; padding:5px 7px; border:1px solid #CBD5E1; border-radius:6px; font-size:11.5px; font-weight:600; background:#fff; color:#0F172A; }\r\n" +
            "  .pill-row { display:flex; flex-wrap:wrap; gap:6px; align-items:center; margin-top:8px; }\r\n" +
            "  .pill { display:inline-flex; align-items:center; gap:5px; background:#fff; border:1px solid #CBD5E1; border-radius:6px; padding:4px 8px; font-size:11px; font-weight:600; cursor:pointer; color:#0F172A; }\r\n" +
            "  .tpl-chip { display:inline-flex; align-items:center; padding:2px 7px; border-radius:999px; border:1px solid #CBD5E1; background:#fff; font-size:10.5px; font-weight:600; color:#1763AB; cursor:pointer; }\r\n" +
            "  .tpl-chip:hover { background:#EFF6FF; border-color:#1763AB; }\r\n" +
            "  .multi-panel { display:grid; grid-template-columns:1fr 1fr; gap:10px; }\r\n" +
            "  .multi-box { background:#F8FAFC; border:1px solid #E2E8F0; border-radius:9px; padding:9px 11px; }\r\n" +
            "  .multi-head { display:flex; justify-content:space-between; align-items:center; gap:6px; margin-bottom:6px; font-size:11px; font-weight:700; color:#1763AB; }\r\n" +
            "  .multi-scroll { display:flex; flex-wrap:wrap; gap:5px; max-height:110px; overflow:auto; padding-right:2px; }\r\n" +
            "  .split-layout { display:grid; grid-template-columns: 1fr 315px; gap:14px; align-items:start; }\r\n" +
            "  .toolbar {\r\n" +
            "    background:var(--surface); border:1px solid var(--line); border-radius:10px;\r\n" +
            "    padding:8px 11px; margin-bottom:9px; display:flex; gap:6px; align-items:center; flex-wrap:wrap;\r\n" +
            "  }\r\n" +
            "  input.search, select.flt, .we-name-input { background:#fff!important; color:#0F172A!important; border:1px solid #CBD5E1; }\r\n" +
            "  input.search, select.flt { padding:6px 9px; border-radius:7px; font-size:12px; }\r\n" +
            "  input.search { min-width:170px; flex:1; }\r\n" +
            "  .btn { display:inline-flex; align-items:center; gap:5px; padding:5px 10px; border-radius:7px; border:1px solid #CBD5E1; background:#F8FAFC; font-size:11.5px; font-weight:600; cursor:pointer; color:var(--ink); text-decoration:none; }\r\n" +
            "  .btn:hover { background:#EFF6FF; border-color:#93C5FD; }\r\n" +
            "  .btn.primary { background:var(--cobalt); color:#fff; border-color:var(--cobalt); }\r\n" +
            "  .btn.primary:hover { background:#124E8A; }\r\n" +
            "  .btn.mini { padding:3px 7px; font-size:10.5px; }\r\n" +
            "  .we-flip-btn { padding:2px 7px; font-size:10.5px; font-weight:700; border-radius:5px; border:1px solid #CBD5E1; background:#F8FAFC; color:#334155; cursor:pointer; }\r\n" +
            "  .we-flip-btn.is-flipped { background:#FEF3C7; border-color:#F59E0B; color:#92400E; }\r\n" +
            "  .table-card { background:var(--surface); border:1px solid var(--line); border-radius:12px; overflow:auto; max-height:580px; }\r\n" +
            "  table { width:100%; border-collapse:collapse; font-size:12px; }\r\n" +
            "  th { background:#F8FAFC; color:var(--muted); text-align:left; padding:8px 9px; border-bottom:1px solid var(--line); font-size:10.5px; text-transform:uppercase; position:sticky; top:0; z-index:2; user-select:none; }\r\n" +
            "  th.we-sortable { cursor:pointer; }\r\n" +
            "  th.we-sortable:hover { color:#1763AB; background:#EFF6FF; }\r\n" +
            "  td { padding:6px 9px; border-bottom:1px solid #F1F5F9; vertical-align:middle; }\r\n" +
            "  tr.we-row { cursor:pointer; }\r\n" +
            "  tr.we-row:hover td { background:#F8FAFC; }\r\n" +
            "  tr.we-row.active-row td { background:#EFF6FF; }\r\n" +
            "  .id-link { color:var(--cobalt); font-weight:700; text-decoration:none; }\r\n" +
            "  .badge { display:inline-block; padding:3px 8px; border-radius:999px; font-size:10.5px; font-weight:700; }\r\n" +
            "  .b-ready { background:#ECFDF5; color:var(--emerald); }\r\n" +
            "  .b-exist { background:#EFF6FF; color:var(--cobalt); }\r\n" +
            "  .b-skip { background:#FFFBEB; color:var(--amber); }\r\n" +
            "  .b-warn { background:#FEF3C7; color:#92400E; border:1px solid #F59E0B; }\r\n" +
            "  .we-sheet-pill {\r\n" +
            "    display:inline-flex; align-items:center; gap:3px; padding:2px 7px; border-radius:6px;\r\n" +
            "    background:#EFF6FF; border:1px solid #93C5FD; color:#1D4ED8; font-size:10.5px; font-weight:700; cursor:pointer;\r\n" +
            "  }\r\n" +
            "  .we-sheet-pill:hover { background:#DBEAFE; border-color:#2563EB; }\r\n" +
            "  th.we-sortable.is-sort-asc::after { content:' \\25B2'; font-size:9px; color:#1763AB; }\r\n" +
            "  th.we-sortable.is-sort-desc::after { content:' \\25BC'; font-size:9px; color:#1763AB; }\r\n" +
            "  .insp-card { background:#fff; border:1px solid var(--line); border-radius:12px; padding:13px; position:sticky; top:var(--we-sticky-top, 118px); }\r\n" +
            "  .insp-head-row { display:flex; align-items:center; justify-content:space-between; gap:6px; margin-bottom:8px; flex-wrap:wrap; }\r\n" +
            "  .insp-head-row h4 { margin:0; font-size:13px; color:#1763AB; display:flex; align-items:center; gap:6px; }\r\n" +
            "  .insp-mode-tabs { display:inline-flex; background:#F1F5F9; border:1px solid #CBD5E1; border-radius:7px; padding:2px; gap:2px; }\r\n" +
            "  .insp-mode-btn {\r\n" +
            "    border:1px solid transparent; background:transparent; color:#475569; padding:3px 8px;\r\n" +
            "    border-radius:5px; font-size:10.5px; font-weight:700; cursor:pointer;\r\n" +
            "  }\r\n" +
            "  .insp-mode-btn.active { background:#1763AB; color:#FFFFFF; }\r\n" +
            "  .mini-map-stage { display:flex; justify-content:center; margin-bottom:10px; }\r\n" +
            "  #wePlanMiniMapSvg { width:100%; height:232px; border-radius:8px; }\r\n" +
            "  .we-mm-wall { stroke:#475569; stroke-width:2.2; stroke-linecap:round; cursor:pointer; transition:stroke-width 0.1s ease; }\r\n" +
            "  .we-mm-wall:hover { stroke:#2563EB; stroke-width:3.2; }\r\n" +
            "  .we-mm-wall.is-active { stroke:#1D4ED8; stroke-width:3.6; }\r\n" +
            "  .we-mm-wall.is-collision { stroke:#D97706; }\r\n" +
            "  .we-mm-wall.is-active.is-collision { stroke:#B45309; stroke-width:3.8; }\r\n" +
            "  .we-mm-arrow { stroke:#047857; stroke-width:1.6; stroke-linecap:round; pointer-events:none; }\r\n" +
            "  .we-mm-arrow.is-active { stroke:#1D4ED8; stroke-width:2.0; }\r\n" +
            "  .we-mm-cam { fill:#047857; pointer-events:none; }\r\n" +
            "  .we-mm-cam.is-active { fill:#1D4ED8; }\r\n" +
            "  .we-mm-cam.is-collision { fill:#D97706; }\r\n" +
            "  .we-mm-collision-ring { fill:none; stroke:#D97706; stroke-width:1.4; stroke-dasharray:3 2; pointer-events:none; }\r\n" +
            "  .insp-collision-box {\r\n" +
            "    display:none; flex-direction:column; gap:6px; background:#FFFBEB; border:1px solid #F59E0B;\r\n" +
            "    border-radius:8px; padding:8px 10px; margin-bottom:9px; font-size:11px; color:#92400E; font-weight:600;\r\n" +
            "  }\r\n" +
            "  .sheet-lvl-summary { display:flex; flex-wrap:wrap; gap:6px; margin-top:8px; }\r\n" +
            "  .sheet-lvl-chip {\r\n" +
            "    display:inline-flex; align-items:center; gap:5px; padding:3px 9px; border-radius:999px;\r\n" +
            "    background:#F1F5F9; border:1px solid #CBD5E1; color:#334155; font-size:11px; font-weight:700; cursor:pointer;\r\n" +
            "  }\r\n" +
            "  .sheet-lvl-chip:hover { background:#EFF6FF; border-color:#93C5FD; color:#1D4ED8; }\r\n" +
            "  .insp-card h4 { margin:0 0 8px 0; font-size:13px; color:#1763AB; display:flex; align-items:center; gap:6px; }\r\n" +
            "  .insp-meta { background:#F8FAFC; border:1px solid #E2E8F0; border-radius:8px; padding:8px 10px; font-size:11.5px; margin-bottom:10px; }\r\n" +
            "  .insp-meta-row { display:flex; justify-content:space-between; gap:8px; padding:3px 0; border-bottom:1px dashed #E2E8F0; }\r\n" +
            "  .insp-meta-row:last-child { border-bottom:none; }\r\n" +
            "  .insp-actions { display:flex; gap:6px; flex-wrap:wrap; }\r\n" +
            "  .insp-actions .btn { flex:1; justify-content:center; padding:6px 8px; }\r\n" +
            "  .btn.success { background:#047857; border-color:#047857; color:#FFFFFF; }\r\n" +
            "  .btn.success:hover { background:#065F46; }\r\n" +
            "  .sheet-preview-card {\r\n" +
            "    background:var(--surface); border:1px solid var(--line); border-radius:12px;\r\n" +
            "    padding:10px 14px; margin-bottom:12px;\r\n" +
            "  }\r\n" +
            "  .sheet-preview-head {\r\n" +
            "    display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;\r\n" +
            "  }\r\n" +
            "  .sheet-preview-title { display:flex; align-items:center; gap:8px; flex-wrap:wrap; font-size:13px; font-weight:700; color:var(--cobalt); }\r\n" +
            "  .sheet-dir-pill {\r\n" +
            "    display:inline-flex; align-items:center; gap:4px; padding:3px 8px; border-radius:999px;\r\n" +
            "    background:#EFF6FF; border:1px solid #BFDBFE; color:#1E3A8A; font-size:11px; font-weight:700;\r\n" +
            "  }\r\n" +
            "  .sheet-page-tabs {\r\n" +
            "    display:flex; flex-wrap:wrap; gap:6px; align-items:center; margin:9px 0;\r\n" +
            "    max-height:92px; overflow:auto; padding-bottom:2px;\r\n" +
            "  }\r\n" +
            "  .we-sheet-tab {\r\n" +
            "    display:inline-flex; align-items:center; gap:5px; padding:5px 10px; border-radius:8px;\r\n" +
            "    border:1px solid #CBD5E1; background:#F8FAFC; color:#334155; font-size:11.5px; font-weight:700; cursor:pointer;\r\n" +
            "  }\r\n" +
            "  .we-sheet-tab:hover { border-color:#60A5FA; background:#EFF6FF; color:#1D4ED8; }\r\n" +
            "  .we-sheet-tab.active { background:#1763AB; border-color:#1763AB; color:#FFFFFF; }\r\n" +
            "  .we-sheet-tab.is-plan-sheet:not(.active) { border-color:#67E8F9; background:#ECFEFF; color:#0E7490; }\r\n" +
            "  .we-sheet-tab.is-plan-sheet.active { background:#0E7490; border-color:#0E7490; color:#FFFFFF; }\r\n" +
            "  .we-sheet-tab.has-overlap { border-color:#D97706; }\r\n" +
            "  .we-sheet-tab.is-drop-page { background:#ECFDF5; border-color:#059669; color:#065F46; box-shadow:0 0 0 2px rgba(5,150,105,0.22); }\r\n" +
            "  .sheet-svg-stage {\r\n" +
            "    background:#F8FAFC; border:1px solid #CBD5E1; border-radius:10px; padding:8px;\r\n" +
            "    display:flex; justify-content:center; align-items:center; min-height:240px;\r\n" +
            "  }\r\n" +
            "  #weSheetBlueprintSvg { width:100%; max-width:960px; max-height:430px; height:auto; user-select:none; touch-action:none; display:block; }\r\n" +
            "  .we-svg-sheet { fill:#FFFFFF; stroke:#334155; stroke-width:1.4; }\r\n" +
            "  .we-svg-usable { fill:none; stroke:#94A3B8; stroke-width:0.9; stroke-dasharray:5,3; }\r\n" +
            "  .we-svg-titleblock { fill:#F1F5F9; stroke:#64748B; stroke-width:1.0; }\r\n" +
            "  .we-svg-tb-text { fill:#475569; font-size:11px; font-weight:700; letter-spacing:0.06em; writing-mode:vertical-rl; }\r\n" +
            "  .we-svg-slot-group { cursor:grab; transition:opacity 0.1s ease; }\r\n" +
            "  .we-svg-slot-group:hover .we-svg-slot { stroke:#1D4ED8; stroke-width:2.0; fill:#DBEAFE; }\r\n" +
            "  .we-svg-slot-group.is-selected-wall .we-svg-slot { stroke:#1D4ED8; stroke-width:2.2; fill:#DBEAFE; }\r\n" +
            "  .we-svg-slot-group.is-custom .we-svg-slot { fill:#ECFDF5; stroke:#059669; stroke-width:1.8; stroke-dasharray:4,2; }\r\n" +
            "  .we-svg-slot-group.is-plan-slot .we-svg-slot { fill:#ECFEFF; stroke:#0891B2; stroke-width:1.8; stroke-dasharray:6,2; }\r\n" +
            "  .we-svg-slot-group.is-plan-slot .we-svg-order-badge { fill:#0E7490; }\r\n" +
            "  .we-svg-slot-group.is-dragging { cursor:grabbing; opacity:0.68; }\r\n" +
            "  .we-svg-slot-group.is-dragging .we-svg-slot { stroke:#0284C7; stroke-width:2.6; }\r\n" +
            "  .we-svg-slot-group.is-drop-target .we-svg-slot { fill:#FEF3C7; stroke:#D97706; stroke-width:2.8; }\r\n" +
            "  .we-svg-slot-group.is-overlap .we-svg-slot { fill:#FEF2F2; stroke:#DC2626; stroke-width:2.2; }\r\n" +
            "  .we-svg-slot { fill:#EFF6FF; stroke:#2563EB; stroke-width:1.4; }\r\n" +
            "  .we-svg-slot-label { fill:#0F172A; font-size:9.5px; font-weight:800; pointer-events:none; }\r\n" +
            "  .we-svg-slot-sub { fill:#475569; font-size:7.6px; font-weight:600; pointer-events:none; }\r\n" +
            "  .we-svg-order-badge { fill:#1763AB; }\r\n" +
            "  .we-svg-order-text { fill:#FFFFFF; font-size:7.2px; font-weight:800; pointer-events:none; }\r\n" +
            "  .sheet-preview-hint {\r\n" +
            "    margin-top:8px; font-size:11.5px; color:var(--muted); display:flex; justify-content:space-between; flex-wrap:wrap; gap:8px;\r\n" +
            "  }\r\n" +
            "  .sheet-overlap-warn { color:#B45309; font-weight:700; }\r\n" +
            "  html.prm-dark .studio-cfg, html[data-theme=\"dark\"] .studio-cfg,\r\n" +
            "  html.prm-dark .sheet-preview-card, html[data-theme=\"dark\"] .sheet-preview-card,\r\n" +
            "  html.prm-dark .insp-card, html[data-theme=\"dark\"] .insp-card {\r\n" +
            "    background:#111927 !important; border-color:#263449 !important; color:#F8FAFC !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .cfg-box, html[data-theme=\"dark\"] .cfg-box,\r\n" +
            "  html.prm-dark .multi-box, html[data-theme=\"dark\"] .multi-box,\r\n" +
            "  html.prm-dark .insp-meta, html[data-theme=\"dark\"] .insp-meta,\r\n" +
            "  html.prm-dark .sheet-svg-stage, html[data-theme=\"dark\"] .sheet-svg-stage,\r\n" +
            "  html.prm-dark .we-segmented, html[data-theme=\"dark\"] .we-segmented {\r\n" +
            "    background:#172235 !important; border-color:#263449 !important; color:#F8FAFC !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-mode-bar, html[data-theme=\"dark\"] .we-mode-bar { border-bottom-color:#263449 !important; }\r\n" +
            "  html.prm-dark .cfg-2col label, html[data-theme=\"dark\"] .cfg-2col label,\r\n" +
            "  html.prm-dark .insp-meta-row span, html[data-theme=\"dark\"] .insp-meta-row span { color:#CBD5E1 !important; }\r\n" +
            "  html.prm-dark .cfg-2col input, html[data-theme=\"dark\"] .cfg-2col input,\r\n" +
            "  html.prm-dark .cfg-2col select, html[data-theme=\"dark\"] .cfg-2col select,\r\n" +
            "  html.prm-dark input.search, html[data-theme=\"dark\"] input.search,\r\n" +
            "  html.prm-dark select.flt, html[data-theme=\"dark\"] select.flt,\r\n" +
            "  html.prm-dark .we-name-input, html[data-theme=\"dark\"] .we-name-input {\r\n" +
            "    background:#0F172A !important; color:#F8FAFC !important; border-color:#334155 !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .pill, html[data-theme=\"dark\"] .pill,\r\n" +
            "  html.prm-dark .we-live-pill, html[data-theme=\"dark\"] .we-live-pill,\r\n" +
            "  html.prm-dark .we-flip-btn:not(.is-flipped), html[data-theme=\"dark\"] .we-flip-btn:not(.is-flipped),\r\n" +
            "  html.prm-dark .we-tab-btn:not(.active), html[data-theme=\"dark\"] .we-tab-btn:not(.active),\r\n" +
            "  html.prm-dark .scope-tab:not(.active), html[data-theme=\"dark\"] .scope-tab:not(.active),\r\n" +
            "  html.prm-dark .we-sheet-tab:not(.active), html[data-theme=\"dark\"] .we-sheet-tab:not(.active),\r\n" +
            "  html.prm-dark .btn:not(.primary):not(.success), html[data-theme=\"dark\"] .btn:not(.primary):not(.success) {\r\n" +
            "    background:#1E293B !important; color:#E2E8F0 !important; border-color:#334155 !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-tab-btn.active, html[data-theme=\"dark\"] .we-tab-btn.active {\r\n" +
            "    background:#2563EB !important; border-color:#3B82F6 !important; color:#FFFFFF !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-sheet-tab.is-plan-sheet:not(.active), html[data-theme=\"dark\"] .we-sheet-tab.is-plan-sheet:not(.active) {\r\n" +
            "    background:#083344 !important; border-color:#0891B2 !important; color:#67E8F9 !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-sel-chip, html[data-theme=\"dark\"] .we-sel-chip {\r\n" +
            "    background:#172554 !important; border-color:#2563EB !important; color:#93C5FD !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-sync-badge, html[data-theme=\"dark\"] .we-sync-badge {\r\n" +
            "    background:rgba(16,185,129,0.2) !important; border-color:rgba(16,185,129,0.45) !important; color:#6EE7B7 !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-sync-badge.is-pending, html[data-theme=\"dark\"] .we-sync-badge.is-pending {\r\n" +
            "    background:rgba(245,158,11,0.2) !important; border-color:rgba(245,158,11,0.45) !important; color:#FDE68A !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-sync-badge.is-syncing, html[data-theme=\"dark\"] .we-sync-badge.is-syncing {\r\n" +
            "    background:rgba(37,99,235,0.28) !important; border-color:#3B82F6 !important; color:#BAE6FD !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-sync-badge.is-off, html[data-theme=\"dark\"] .we-sync-badge.is-off {\r\n" +
            "    background:#1E293B !important; border-color:#334155 !important; color:#94A3B8 !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .tpl-chip, html[data-theme=\"dark\"] .tpl-chip {\r\n" +
            "    background:#1E293B !important; border-color:#334155 !important; color:#93C5FD !important;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .status-banner, html[data-theme=\"dark\"] .status-banner {\r\n" +
            "    background:#172554; border-color:#1D4ED8; color:#DBEAFE;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .status-banner.err, html[data-theme=\"dark\"] .status-banner.err {\r\n" +
            "    background:#450A0A; border-color:#B91C1C; color:#FECACA;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .status-banner.ok, html[data-theme=\"dark\"] .status-banner.ok {\r\n" +
            "    background:#064E3B; border-color:#059669; color:#D1FAE5;\r\n" +
            "  }\r\n" +
            "  html.prm-dark .we-svg-sheet, html[data-theme=\"dark\"] .we-svg-sheet { fill:#0F172A; stroke:#475569; }\r\n" +
            "  html.prm-dark .we-svg-usable, html[data-theme=\"dark\"] .we-svg-usable { stroke:#64748B; }\r\n" +
            "  html.prm-dark .we-svg-titleblock, html[data-theme=\"dark\"] .we-svg-titleblock { fill:#1E293B; stroke:#475569; }\r\n" +
            "  html.prm-dark .we-svg-tb-text, html[data-theme=\"dark\"] .we-svg-tb-text { fill:#94A3B8; }\r\n" +
            "  html.prm-dark .we-svg-slot, html[data-theme=\"dark\"] .we-svg-slot { fill:#1E3A5F; stroke:#60A5FA; }\r\n" +
            "  html.prm-dark .we-svg-slot-group.is-custom .we-svg-slot, html[data-theme=\"dark\"] .we-svg-slot-group.is-custom .we-svg-slot { fill:#064E3B; stroke:#34D399; }\r\n" +
            "  html.prm-dark .we-svg-slot-group.is-plan-slot .we-svg-slot, html[data-theme=\"dark\"] .we-svg-slot-group.is-plan-slot .we-svg-slot { fill:#083344; stroke:#22D3EE; }\r\n" +
            "  html.prm-dark .we-svg-slot-group.is-drop-target .we-svg-slot, html[data-theme=\"dark\"] .we-svg-slot-group.is-drop-target .we-svg-slot { fill:#78350F; stroke:#FBBF24; }\r\n" +
            "  html.prm-dark .we-svg-slot-label, html[data-theme=\"dark\"] .we-svg-slot-label { fill:#F8FAFC; }\r\n" +
            "  html.prm-dark .we-svg-slot-sub, html[data-theme=\"dark\"] .we-svg-slot-sub { fill:#CBD5E1; }\r\n" +
            "  html.prm-dark .insp-mode-tabs, html[data-theme=\"dark\"] .insp-mode-tabs { background:#172235 !important; border-color:#263449 !important; }\r\n" +
            "  html.prm-dark .insp-mode-btn:not(.active), html[data-theme=\"dark\"] .insp-mode-btn:not(.active) { color:#CBD5E1 !important; }\r\n" +
            "  html.prm-dark .insp-collision-box, html[data-theme=\"dark\"] .insp-collision-box { background:#291C08 !important; border-color:#D97706 !important; color:#FDE68A !important; }\r\n" +
            "  html.prm-dark .we-sheet-pill, html[data-theme=\"dark\"] .we-sheet-pill { background:#172554 !important; border-color:#2563EB !important; color:#93C5FD !important; }\r\n" +
            "  html.prm-dark .sheet-lvl-chip, html[data-theme=\"dark\"] .sheet-lvl-chip { background:#1E293B !important; border-color:#334155 !important; color:#E2E8F0 !important; }\r\n" +
            "  html.prm-dark #wePlanMiniMapSvg rect, html[data-theme=\"dark\"] #wePlanMiniMapSvg rect { fill:#0F172A; stroke:#334155; }\r\n" +
            "  html.prm-dark .we-mm-wall, html[data-theme=\"dark\"] .we-mm-wall { stroke:#94A3B8; }\r\n" +
            "  html.prm-dark .we-mm-wall.is-active, html[data-theme=\"dark\"] .we-mm-wall.is-active { stroke:#60A5FA; }\r\n" +
            "  html.prm-dark .we-mm-arrow.is-active, html[data-theme=\"dark\"] .we-mm-arrow.is-active { stroke:#60A5FA; }\r\n" +
            "  html.prm-dark .we-mm-cam.is-active, html[data-theme=\"dark\"] .we-mm-cam.is-active { fill:#60A5FA; }\r\n" +
            "  @media (max-width: 1120px) { .split-layout, .multi-panel, .we-tab-grid { grid-template-columns: 1fr; } }\r\n";

        /// <summary>
        /// Edits feed scheduleWeLiveRefresh, which replaces any pending timer so only the last
        /// change sends refresh_report: 650 ms after a click or 850 ms after typing. It sends
        /// nothing while the live box is unchecked unless forced. buildWeSheetPlanFromDom packs
        /// checked rows into the usable sheet area left to right, then row by row downward, and
        /// opens a new sheet when a box would pass the bottom edge. For example, a 5 m wall with
        /// 200 mm side margins at 1:50 gives a box 5400 / 50 + 8 = 116 mm wide. Saved slot
        /// overrides then move boxes, and sheet numbers skip existing ones case-insensitively.
        /// </summary>
        private const string WallElevationsStudioJs =
            "\r\n" +
            "var weSheetState = (typeof window !== 'undefined' && window.__WE_SHEET_INIT) ? window.__WE_SHEET_INIT : {};\r\n" +
            "var weIsEn = String((weSheetState && weSheetState.active_lang) || 'tr').toLowerCase() === 'en';\r\n" +
            "function weT(trText, enText) { return weIsEn ? enText : trText; }\r\n" +
            "var WE_LIVE_DEBOUNCE_CLICK_MS = 650;\r\n" +
            "var WE_LIVE_DEBOUNCE_TEXT_MS = 850;\r\n" +
            "var weLiveRefreshTimer = null;\r\n" +
            "var weActiveCfgTab = 'view';\r\n" +
            "var weCfgCollapsed = false;\r\n" +
            "var weFlippedIds = {};\r\n" +
            "var weSortState = { col: -1, asc: true };\r\n" +
            "\r\n" +
            "function syncWeStickyTop() {\r\n" +
            "  try {\r\n" +
            "    var banner = document.getElementById('prm-live-op-banner');\r\n" +
            "    if (!banner || typeof banner.getBoundingClientRect !== 'function') return;\r\n" +
            "    var rect = banner.getBoundingClientRect();\r\n" +
            "    if (!rect || !Number.isFinite(rect.height) || rect.height <= 0) return;\r\n" +
            "    var topPx = Math.max(96, Math.min(220, Math.round(rect.height + 14)));\r\n" +
            "    if (document.documentElement && document.documentElement.style && typeof document.documentElement.style.setProperty === 'function') {\r\n" +
            "      document.documentElement.style.setProperty('--we-sticky-top', topPx + 'px');\r\n" +
            "    }\r\n" +
            "  } catch (e) {}\r\n" +
            "}\r\n" +
            "function weShowStatus(msg, isErr) {\r\n" +
            "  var b = document.getElementById('weStatusBanner');\r\n" +
            "  var t = document.getElementById('weStatusText');\r\n" +
            "  if (t) t.textContent = String(msg || '');\r\n" +
            "  if (b) {\r\n" +
            "    b.className = 'status-banner ' + (isErr ? 'err' : 'ok');\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function weTrFold(text) {\r\n" +
            "  return String(text || '').replace(/\\u0130/g, 'i').replace(/I/g, 'i').replace(/\\u0131/g, 'i').toLowerCase();\r\n" +
            "}\r\n" +
            "function weSanitizeName(raw) {\r\n" +
            "  return String(raw || '').replace(/[\\\\\\/:{}\\[\\]|;<>?`~\\x00-\\x1f]+/g, '_').replace(/\\s+/g, ' ').trim().slice(0, 200);\r\n" +
            "}\r\n" +
            "function setWeLiveSyncUi(text, tone) {\r\n" +
            "  var badge = document.getElementById('weLiveSyncBadge');\r\n" +
            "  if (badge) {\r\n" +
            "    badge.textContent = String(text || weT('Canlı Senkron: HAZIR', 'Live Sync: READY'));\r\n" +
            "    badge.className = 'we-sync-badge' + (tone && tone !== 'idle' ? (' is-' + tone) : '');\r\n" +
            "  }\r\n" +
            "  if (typeof window !== 'undefined') {\r\n" +
            "    window.__wePendingSyncText = String(text || '');\r\n" +
            "    window.__wePendingSyncTone = tone || 'idle';\r\n" +
            "    if (typeof window.__veltavexSetCommandSync === 'function') {\r\n" +
            "      window.__veltavexSetCommandSync(text, tone);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function cancelWeLiveRefresh() {\r\n" +
            "  if (weLiveRefreshTimer !== null && typeof clearTimeout === 'function') {\r\n" +
            "    clearTimeout(weLiveRefreshTimer);\r\n" +
            "  }\r\n" +
            "  weLiveRefreshTimer = null;\r\n" +
            "  var autoChk = document.getElementById('weLiveAutoChk');\r\n" +
            "  if (autoChk && !autoChk.checked) {\r\n" +
            "    setWeLiveSyncUi(weT('Canlı Yenile: KAPALI', 'Live Refresh: OFF'), 'off');\r\n" +
            "  } else {\r\n" +
            "    setWeLiveSyncUi(weT('Canlı Senkron: HAZIR', 'Live Sync: READY'), 'idle');\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function scheduleWeLiveRefresh(delayMs, reason, force) {\r\n" +
            "  var autoChk = document.getElementById('weLiveAutoChk');\r\n" +
            "  var autoOn = !autoChk || !!autoChk.checked;\r\n" +
            "  if (!force && !autoOn) {\r\n" +
            "    setWeLiveSyncUi(weT('Canlı Yenile: KAPALI (Yenile tuşuna basın)', 'Live Refresh: OFF (Press Refresh)'), 'off');\r\n" +
            "    return false;\r\n" +
            "  }\r\n" +
            "  var ms = Number(delayMs);\r\n" +
            "  if (!Number.isFinite(ms) || ms < 50) ms = WE_LIVE_DEBOUNCE_CLICK_MS;\r\n" +
            "  if (weLiveRefreshTimer !== null && typeof clearTimeout === 'function') {\r\n" +
            "    clearTimeout(weLiveRefreshTimer);\r\n" +
            "  }\r\n" +
            "  var secStr = (ms / 1000).toFixed(2);\r\n" +
            "  if (!weIsEn) secStr = secStr.replace('.', ',');\r\n" +
            "  var msg = (reason ? (reason + ' — ') : '') + secStr + weT(' sn sonra yenileniyor...', 's refresh pending...');\r\n" +
            "  setWeLiveSyncUi(msg, 'pending');\r\n" +
            "  weLiveRefreshTimer = setTimeout(function () {\r\n" +
            "    weLiveRefreshTimer = null;\r\n" +
            "    setWeLiveSyncUi(weT('Revit ile senkronize ediliyor...', 'Syncing with Revit...'), 'syncing');\r\n" +
            "    runWeStudioAction('refresh_report');\r\n" +
            "  }, ms);\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "function setWeCfgTab(tabKey) {\r\n" +
            "  var valid = tabKey === 'view' || tabKey === 'naming' || tabKey === 'filters' || tabKey === 'sheets';\r\n" +
            "  weActiveCfgTab = valid ? tabKey : 'view';\r\n" +
            "  var inp = document.getElementById('weUiTabInput');\r\n" +
            "  if (inp) inp.value = weActiveCfgTab;\r\n" +
            "  var btns = document.querySelectorAll('.we-tab-btn');\r\n" +
            "  for (var i = 0; i < btns.length; i++) {\r\n" +
            "    if (btns[i].classList) btns[i].classList.toggle('active', btns[i].getAttribute('data-we-tab') === weActiveCfgTab);\r\n" +
            "  }\r\n" +
            "  var panels = document.querySelectorAll('.we-tab-panel');\r\n" +
            "  for (var j = 0; j < panels.length; j++) {\r\n" +
            "    if (panels[j].classList) panels[j].classList.toggle('active', panels[j].getAttribute('data-we-panel') === weActiveCfgTab);\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function toggleWeCfgBody(forceCollapsed) {\r\n" +
            "  if (typeof forceCollapsed === 'boolean') weCfgCollapsed = forceCollapsed;\r\n" +
            "  else weCfgCollapsed = !weCfgCollapsed;\r\n" +
            "  var body = document.getElementById('weCfgBody');\r\n" +
            "  if (body && body.style) body.style.display = weCfgCollapsed ? 'none' : '';\r\n" +
            "  var btn = document.getElementById('weToggleCfgBtn');\r\n" +
            "  if (btn) btn.textContent = weCfgCollapsed ? weT('Ayarları Göster', 'Show Settings') : weT('Ayarları Daralt', 'Collapse Settings');\r\n" +
            "  var inp = document.getElementById('weUiCfgCollapsedInput');\r\n" +
            "  if (inp) inp.value = weCfgCollapsed ? '1' : '0';\r\n" +
            "}\r\n" +
            "function setWeScope(scopeVal) {\r\n" +
            "  var sc = document.getElementById('weScope');\r\n" +
            "  if (sc) sc.value = scopeVal;\r\n" +
            "  var tabs = document.querySelectorAll('.scope-tab[data-scope]');\r\n" +
            "  for (var i = 0; i < tabs.length; i++) {\r\n" +
            "    var active = tabs[i].getAttribute('data-scope') === scopeVal;\r\n" +
            "    if (tabs[i].classList) tabs[i].classList.toggle('active', active);\r\n" +
            "  }\r\n" +
            "  if (scopeVal === 'rooms') {\r\n" +
            "    var nt = document.getElementById('weNamingTemplate');\r\n" +
            "    if (nt && (!nt.value || nt.value === '{Param}')) {\r\n" +
            "      nt.value = 'IE_{RoomNo}_{RoomName}_{Dir}';\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  scheduleWeLiveRefresh(WE_LIVE_DEBOUNCE_CLICK_MS, weT('Kapsam değiştirildi', 'Scope changed'), true);\r\n" +
            "}\r\n" +
            "function applyWeTemplateChip(tpl) {\r\n" +
            "  var nt = document.getElementById('weNamingTemplate');\r\n" +
            "  if (nt) {\r\n" +
            "    nt.value = tpl;\r\n" +
            "    recomputeProposedNames();\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function recomputeProposedNames() {\r\n" +
            "  var tplEl = document.getElementById('weNamingTemplate');\r\n" +
            "  var tpl = (tplEl && tplEl.value) ? tplEl.value.trim() : '{Param}';\r\n" +
            "  var paramEl = document.getElementById('weNameParam');\r\n" +
            "  var paramName = (paramEl && paramEl.value) ? paramEl.value : '';\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    var r = rows[i];\r\n" +
            "    var inp = r.querySelector('.we-name-input');\r\n" +
            "    if (!inp || inp.getAttribute('data-user-edited') === '1') continue;\r\n" +
            "    var wid = r.getAttribute('data-wall-id') || '';\r\n" +
            "    var pref = r.getAttribute('data-pref-name') || '';\r\n" +
            "    var pMapRaw = r.getAttribute('data-params') || '';\r\n" +
            "    if (pMapRaw && paramName) {\r\n" +
            "      try {\r\n" +
            "        var pm = JSON.parse(pMapRaw);\r\n" +
            "        if (pm && Object.prototype.hasOwnProperty.call(pm, paramName) && String(pm[paramName] || '').trim()) {\r\n" +
            "          pref = String(pm[paramName]).trim();\r\n" +
            "        }\r\n" +
            "      } catch (e) {}\r\n" +
            "    }\r\n" +
            "    var mark = r.getAttribute('data-mark') || pref;\r\n" +
            "    var lvl = r.getAttribute('data-level') || '';\r\n" +
            "    var wt = r.getAttribute('data-wtype') || '';\r\n" +
            "    var roomNo = r.getAttribute('data-room-no') || '';\r\n" +
            "    var roomName = r.getAttribute('data-room-name') || '';\r\n" +
            "    var dir = r.getAttribute('data-dir') || '';\r\n" +
            "    var nameOut = tpl.replace(/\\{([A-Za-z0-9_]+)\\}/g, function (_, k) {\r\n" +
            "      var kl = String(k).toLowerCase();\r\n" +
            "      if (kl === 'param') return pref;\r\n" +
            "      if (kl === 'mark') return mark;\r\n" +
            "      if (kl === 'level') return (lvl && lvl !== '-') ? lvl : '';\r\n" +
            "      if (kl === 'walltype' || kl === 'wall_type' || kl === 'type') return wt;\r\n" +
            "      if (kl === 'id' || kl === 'wallid' || kl === 'wall_id') return wid;\r\n" +
            "      if (kl === 'dir' || kl === 'direction' || kl === 'compass') return dir;\r\n" +
            "      if (kl === 'roomno' || kl === 'room_no' || kl === 'room_number') return roomNo;\r\n" +
            "      if (kl === 'roomname' || kl === 'room_name') return roomName;\r\n" +
            "      return '';\r\n" +
            "    });\r\n" +
            "    nameOut = weSanitizeName(nameOut.replace(/\\(\\s*\\)/g, '').replace(/\\[\\s*\\]/g, '').replace(/(\\s+[-_]+)\\s+[-_]+(?=\\s)/g, '$1').replace(/_{2,}/g, '_').replace(/^[\\s\\-_]+|[\\s\\-_]+$/g, ''));\r\n" +
            "    if (!nameOut) nameOut = weSanitizeName(pref) || ('Wall ' + wid);\r\n" +
            "    inp.value = nameOut;\r\n" +
            "  }\r\n" +
            "  if (typeof renderWeSheetPreview === 'function') {\r\n" +
            "    renderWeSheetPreview();\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function collectWeMultiValues(selector) {\r\n" +
            "  var boxes = document.querySelectorAll(selector);\r\n" +
            "  if (!boxes || boxes.length === 0) return null;\r\n" +
            "  var picked = [];\r\n" +
            "  for (var i = 0; i < boxes.length; i++) {\r\n" +
            "    if (boxes[i].checked) picked.push(boxes[i].value);\r\n" +
            "  }\r\n" +
            "  if (picked.length === 0) return ['__NONE__'];\r\n" +
            "  return picked;\r\n" +
            "}\r\n" +
            "function collectWePayload() {\r\n" +
            "  var allRowChks = document.querySelectorAll('.we-row-chk');\r\n" +
            "  var wallIds = [];\r\n" +
            "  for (var i = 0; i < allRowChks.length; i++) {\r\n" +
            "    if (allRowChks[i].checked) wallIds.push(allRowChks[i].value);\r\n" +
            "  }\r\n" +
            "  var customNames = {};\r\n" +
            "  var nameInputs = document.querySelectorAll('.we-name-input');\r\n" +
            "  for (var j = 0; j < nameInputs.length; j++) {\r\n" +
            "    var wid = nameInputs[j].getAttribute('data-wall-id');\r\n" +
            "    if (wid) customNames[wid] = nameInputs[j].value;\r\n" +
            "  }\r\n" +
            "  var flippedList = [];\r\n" +
            "  for (var fw in weFlippedIds) {\r\n" +
            "    if (Object.prototype.hasOwnProperty.call(weFlippedIds, fw) && weFlippedIds[fw]) {\r\n" +
            "      flippedList.push(String(fw));\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  var lvlFilter = collectWeMultiValues('.we-lvl-chk');\r\n" +
            "  var wtFilter = collectWeMultiValues('.we-wtype-chk');\r\n" +
            "  var wallIdPayload = (allRowChks.length > 0 && wallIds.length === 0) ? '__NONE__' : wallIds;\r\n" +
            "  var sheetScaleEl = document.getElementById('weSheetScale');\r\n" +
            "  var planScaleEl = document.getElementById('wePlanSheetScale');\r\n" +
            "  var sheetStartEl = document.getElementById('weSheetStartNumber');\r\n" +
            "  var sheetGapEl = document.getElementById('weSheetGapMm');\r\n" +
            "  var farOffEl = document.getElementById('weFarClipOffset');\r\n" +
            "  var farActEl = document.getElementById('weFarClipActive');\r\n" +
            "  var grpLevelEl = document.getElementById('weGroupByLevel');\r\n" +
            "  var liveAutoEl = document.getElementById('weLiveAutoChk');\r\n" +
            "  var curScrollY = typeof window !== 'undefined' && Number.isFinite(Number(window.scrollY)) ? Math.round(Number(window.scrollY)) : 0;\r\n" +
            "  return {\r\n" +
            "    elevation_type: (document.getElementById('weElevationType') || {}).value || '',\r\n" +
            "    view_template: (document.getElementById('weViewTemplate') || {}).value || '',\r\n" +
            "    view_name_param: (document.getElementById('weNameParam') || {}).value || '',\r\n" +
            "    naming_template: (document.getElementById('weNamingTemplate') || {}).value || '{Param}',\r\n" +
            "    exception_param: (document.getElementById('weExcParam') || {}).value || '',\r\n" +
            "    exception_mode: (document.getElementById('weExcMode') || {}).value || 'contains',\r\n" +
            "    wall_ids: wallIdPayload,\r\n" +
            "    selected_row_ids: wallIdPayload,\r\n" +
            "    levels: lvlFilter,\r\n" +
            "    wall_types: wtFilter,\r\n" +
            "    custom_names: customNames,\r\n" +
            "    flipped_ids: flippedList,\r\n" +
            "    wall_side_mode: (document.getElementById('weWallSideMode') || {}).value || 'front',\r\n" +
            "    wall_offset_mm: (document.getElementById('weWallOffset') || {}).value || '-400',\r\n" +
            "    left_offset_mm: (document.getElementById('weLeftOffset') || {}).value || '200',\r\n" +
            "    right_offset_mm: (document.getElementById('weRightOffset') || {}).value || '200',\r\n" +
            "    top_offset_mm: (document.getElementById('weTopOffset') || {}).value || '200',\r\n" +
            "    bottom_offset_mm: (document.getElementById('weBottomOffset') || {}).value || '200',\r\n" +
            "    far_clip_active: farActEl ? !!farActEl.checked : true,\r\n" +
            "    far_clip_offset_mm: Math.max(100, Math.min(50000, Number(farOffEl ? farOffEl.value : 1500) || 1500)),\r\n" +
            "    batch_size: Number((document.getElementById('weBatchSize') || {}).value || '10') || 10,\r\n" +
            "    sheet_prefix: (document.getElementById('weSheetPrefix') || {}).value || 'WE-',\r\n" +
            "    sheet_titleblock: (document.getElementById('weSheetTitleBlock') || {}).value || '',\r\n" +
            "    viewport_type: (document.getElementById('weViewportType') || {}).value || '',\r\n" +
            "    sheet_scale: weParseScale(sheetScaleEl ? sheetScaleEl.value : 50, weSheetState.sheet_scale || 50),\r\n" +
            "    sheet_start_number: Math.max(1, Math.round(Number(sheetStartEl ? sheetStartEl.value : 1) || 1)),\r\n" +
            "    sheet_gap_mm: weClamp(Number(sheetGapEl ? sheetGapEl.value : 18) || 18, 6, 80),\r\n" +
            "    sheet_number_template: (document.getElementById('weSheetNumTpl') || {}).value || '',\r\n" +
            "    group_sheets_by_level: grpLevelEl ? !!grpLevelEl.checked : true,\r\n" +
            "    plan_sheet_mode: (document.getElementById('wePlanSheetMode') || {}).value || 'none',\r\n" +
            "    plan_sheet_scale: weParseScale(planScaleEl ? planScaleEl.value : 100, weSheetState.plan_sheet_scale || 100),\r\n" +
            "    plan_view_template: (document.getElementById('wePlanViewTemplate') || {}).value || '',\r\n" +
            "    auto_fit_plan_scale: (document.getElementById('weAutoFitPlanScale') ? !!document.getElementById('weAutoFitPlanScale').checked : true),\r\n" +
            "    place_existing_on_sheets: !!(document.getElementById('wePlaceExisting') && document.getElementById('wePlaceExisting').checked),\r\n" +
            "    orientation_reference: (document.getElementById('weOrientRef') || {}).value || 'line_normal',\r\n" +
            "    detail_level: (document.getElementById('weDetailLevel') || {}).value || '',\r\n" +
            "    display_style: (document.getElementById('weDisplayStyle') || {}).value || '',\r\n" +
            "    crop_box_visible: !!(document.getElementById('weCropBoxVisible') && document.getElementById('weCropBoxVisible').checked),\r\n" +
            "    slot_order: weSlotOrder.slice(),\r\n" +
            "    slot_overrides: weCloneOverrides(weSlotOverrides),\r\n" +
            "    skip_existing: !!(document.getElementById('weSkipExisting') && document.getElementById('weSkipExisting').checked),\r\n" +
            "    update_owned: !!(document.getElementById('weUpdateOwned') && document.getElementById('weUpdateOwned').checked),\r\n" +
            "    exclude_curtain: !!(document.getElementById('weExcludeCurtain') && document.getElementById('weExcludeCurtain').checked),\r\n" +
            "    auto_position: !!(document.getElementById('weAutoPos') && document.getElementById('weAutoPos').checked),\r\n" +
            "    place_on_sheet: !!(document.getElementById('wePlaceSheet') && document.getElementById('wePlaceSheet').checked),\r\n" +
            "    exception_enabled: !!(document.getElementById('weExcEnabled') && document.getElementById('weExcEnabled').checked),\r\n" +
            "    exception_text: (document.getElementById('weExcText') || {}).value || '',\r\n" +
            "    scope: (document.getElementById('weScope') || {}).value || 'all',\r\n" +
            "    ui_tab: weActiveCfgTab,\r\n" +
            "    cfg_collapsed: weCfgCollapsed,\r\n" +
            "    insp_mode: weInspMode,\r\n" +
            "    table_search: (document.getElementById('weSearch') || {}).value || '',\r\n" +
            "    table_level_filter: (document.getElementById('weLevelFilter') || {}).value || '',\r\n" +
            "    table_type_filter: (document.getElementById('weTypeFilter') || {}).value || '',\r\n" +
            "    table_status_filter: (document.getElementById('weStatusFilter') || {}).value || '',\r\n" +
            "    sort_col: weSortState.col,\r\n" +
            "    sort_asc: !!weSortState.asc,\r\n" +
            "    edited_name_ids: weCollectEditedNameIds(),\r\n" +
            "    preserved_checked_ids: weCollectPreservedCheckedIds(),\r\n" +
            "    live_auto: liveAutoEl ? !!liveAutoEl.checked : true,\r\n" +
            "    scroll_y: curScrollY\r\n" +
            "  };\r\n" +
            "}\r\n" +
            "function weCollectEditedNameIds() {\r\n" +
            "  var out = [];\r\n" +
            "  var inps = document.querySelectorAll('.we-name-input');\r\n" +
            "  for (var i = 0; i < inps.length; i++) {\r\n" +
            "    if (inps[i].getAttribute('data-user-edited') === '1') {\r\n" +
            "      var id = String(inps[i].getAttribute('data-wall-id') || '').trim();\r\n" +
            "      if (id) out.push(id);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return out;\r\n" +
            "}\r\n" +
            "function weCollectPreservedCheckedIds() {\r\n" +
            "  var all = document.querySelectorAll('.we-row-chk');\r\n" +
            "  if (!all || !all.length) return null;\r\n" +
            "  var out = [];\r\n" +
            "  for (var i = 0; i < all.length; i++) {\r\n" +
            "    if (all[i].checked) {\r\n" +
            "      var v = String(all[i].value || '').trim();\r\n" +
            "      if (v) out.push(v);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return out.length > 0 ? out : ['__NONE__'];\r\n" +
            "}\r\n" +
            "function handleWeImportJsonFile(inputEl) {\r\n" +
            "  if (!inputEl || !inputEl.files || !inputEl.files.length) return false;\r\n" +
            "  var file = inputEl.files[0];\r\n" +
            "  var reader = new FileReader();\r\n" +
            "  reader.onload = function () {\r\n" +
            "    runWeStudioAction('import_settings', { settings_json: String(reader.result || '') });\r\n" +
            "    inputEl.value = '';\r\n" +
            "  };\r\n" +
            "  reader.readAsText(file);\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "function runWeStudioAction(subAction, extraPayload) {\r\n" +
            "  cancelWeLiveRefresh();\r\n" +
            "  var payload = collectWePayload();\r\n" +
            "  if (extraPayload && typeof extraPayload === 'object') {\r\n" +
            "    for (var k in extraPayload) {\r\n" +
            "      if (Object.prototype.hasOwnProperty.call(extraPayload, k)) {\r\n" +
            "        payload[k] = extraPayload[k];\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (subAction === 'create_views' || subAction === 'preview_bounds' || subAction === 'select_ready' || subAction === 'delete_owned_views') {\r\n" +
            "    if (!Array.isArray(payload.wall_ids) || !payload.wall_ids.length) {\r\n" +
            "      weShowStatus(weT('Bu işlemi çalıştırmak için en az bir satır işaretleyin.', 'Select at least one checked row before running this action.'), true);\r\n" +
            "      return false;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (subAction === 'create_views' || subAction === 'preview_bounds') {\r\n" +
            "    var fields = ['weWallOffset', 'weLeftOffset', 'weRightOffset', 'weTopOffset', 'weBottomOffset'];\r\n" +
            "    for (var i = 0; i < fields.length; i++) {\r\n" +
            "      var el = document.getElementById(fields[i]);\r\n" +
            "      var val = el ? String(el.value || '') : '';\r\n" +
            "      if (!val.trim() || !Number.isFinite(Number(val)) || (i === 0 && Math.abs(Number(val)) < 1e-9) || (i > 0 && Number(val) < 0)) {\r\n" +
            "        weShowStatus(weT('Geçerli kırpma payları (>= 0 mm) ve sıfır olmayan işaretçi uzaklığı (mm) girin.', 'Enter finite crop margins (>= 0 mm) and a nonzero marker offset (mm).'), true);\r\n" +
            "        return false;\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (window.__veltavexStudioAction) {\r\n" +
            "    window.__veltavexStudioAction(subAction, payload, function (res) {\r\n" +
            "      if (res && (res.ok === false || res.cancelled) && (res.message || res.error)) {\r\n" +
            "        weShowStatus(String(res.message || res.error), !res.cancelled);\r\n" +
            "      }\r\n" +
            "    });\r\n" +
            "  }\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "function updateWeSelectionCount() {\r\n" +
            "  var c = document.querySelectorAll('.we-row-chk:checked').length;\r\n" +
            "  var el = document.getElementById('weBtnSelCount');\r\n" +
            "  if (el) el.textContent = String(c);\r\n" +
            "  var playLabel = weT('Görünüş Oluştur / Güncelle (' + c + ')', 'Create / Update Elevations (' + c + ')');\r\n" +
            "  if (typeof window !== 'undefined') {\r\n" +
            "    if (window.__prmPendingCmdBarConfig && window.__prmPendingCmdBarConfig.primary) {\r\n" +
            "      window.__prmPendingCmdBarConfig.primary.label = playLabel;\r\n" +
            "    }\r\n" +
            "    if (typeof window.__veltavexUpdateCommandBar === 'function') {\r\n" +
            "      window.__veltavexUpdateCommandBar({ primaryLabel: playLabel });\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (typeof renderWeSheetPreview === 'function') {\r\n" +
            "    renderWeSheetPreview();\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function toggleAllVisibleWe(state) {\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    var chk = rows[i].querySelector('.we-row-chk');\r\n" +
            "    if (!chk) continue;\r\n" +
            "    if (rows[i].style.display === 'none') {\r\n" +
            "      chk.checked = false;\r\n" +
            "      continue;\r\n" +
            "    }\r\n" +
            "    chk.checked = !!state;\r\n" +
            "  }\r\n" +
            "  updateWeSelectionCount();\r\n" +
            "}\r\n" +
            "function selectWeByStatus(prefix) {\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  var want = String(prefix || '').toLowerCase();\r\n" +
            "  var matched = 0;\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    var chk = rows[i].querySelector('.we-row-chk');\r\n" +
            "    if (!chk) continue;\r\n" +
            "    if (rows[i].style.display === 'none') {\r\n" +
            "      chk.checked = false;\r\n" +
            "      continue;\r\n" +
            "    }\r\n" +
            "    var st = String(rows[i].getAttribute('data-status') || '').toLowerCase();\r\n" +
            "    var ok = st.indexOf(want) === 0;\r\n" +
            "    chk.checked = ok;\r\n" +
            "    if (ok) matched++;\r\n" +
            "  }\r\n" +
            "  updateWeSelectionCount();\r\n" +
            "  weShowStatus(weT(matched + ' aday seçildi (' + prefix + ').', matched + ' candidate(s) selected (' + prefix + ').'), false);\r\n" +
            "}\r\n" +
            "function toggleWeWallFlip(wid, btn) {\r\n" +
            "  var k = String(wid || '').trim();\r\n" +
            "  if (!k) return;\r\n" +
            "  weFlippedIds[k] = !weFlippedIds[k];\r\n" +
            "  var isFlipped = !!weFlippedIds[k];\r\n" +
            "  if (btn) {\r\n" +
            "    btn.textContent = isFlipped ? weT('Ters', 'Flipped') : 'Normal';\r\n" +
            "    if (btn.classList) btn.classList.toggle('is-flipped', isFlipped);\r\n" +
            "  }\r\n" +
            "  if (weActiveRow && String(weActiveRow.getAttribute('data-wall-id') || '') === k) {\r\n" +
            "    selectWeRow(weActiveRow);\r\n" +
            "  } else if (weInspMode === 'plan' && typeof renderWeLevelPlanMiniMap === 'function') {\r\n" +
            "    renderWeLevelPlanMiniMap(weActiveRow);\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function sortWeTable(colIdx, isNum, forcedAsc) {\r\n" +
            "  var tbody = document.querySelector('#weTable tbody');\r\n" +
            "  if (!tbody || typeof Array.prototype.slice !== 'function') return;\r\n" +
            "  var rows = Array.prototype.slice.call(tbody.querySelectorAll('tr.we-row'));\r\n" +
            "  if (typeof forcedAsc === 'boolean') {\r\n" +
            "    weSortState.col = colIdx;\r\n" +
            "    weSortState.asc = forcedAsc;\r\n" +
            "  } else {\r\n" +
            "    if (weSortState.col === colIdx) weSortState.asc = !weSortState.asc;\r\n" +
            "    else { weSortState.col = colIdx; weSortState.asc = true; }\r\n" +
            "  }\r\n" +
            "  var headers = document.querySelectorAll('#weTable thead th.we-sortable');\r\n" +
            "  for (var hi = 0; hi < headers.length; hi++) {\r\n" +
            "    if (headers[hi].classList) {\r\n" +
            "      headers[hi].classList.remove('is-sort-asc');\r\n" +
            "      headers[hi].classList.remove('is-sort-desc');\r\n" +
            "    }\r\n" +
            "    var clickAttr = String(headers[hi].getAttribute('onclick') || '');\r\n" +
            "    if (clickAttr.indexOf('sortWeTable(' + colIdx + ',') !== -1 && headers[hi].classList) {\r\n" +
            "      headers[hi].classList.add(weSortState.asc ? 'is-sort-asc' : 'is-sort-desc');\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (rows.length < 2) return;\r\n" +
            "  var dir = weSortState.asc ? 1 : -1;\r\n" +
            "  rows.sort(function (a, b) {\r\n" +
            "    var ca = a.children && a.children[colIdx] ? (a.children[colIdx].textContent || '') : '';\r\n" +
            "    var cb = b.children && b.children[colIdx] ? (b.children[colIdx].textContent || '') : '';\r\n" +
            "    if (isNum) {\r\n" +
            "      var na = Number(String(ca).replace(/[^0-9.-]+/g, ''));\r\n" +
            "      var nb = Number(String(cb).replace(/[^0-9.-]+/g, ''));\r\n" +
            "      if (Number.isFinite(na) && Number.isFinite(nb)) return (na - nb) * dir;\r\n" +
            "    }\r\n" +
            "    return weTrFold(ca).localeCompare(weTrFold(cb)) * dir;\r\n" +
            "  });\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    tbody.appendChild(rows[i]);\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function openSelectedOwnedView() {\r\n" +
            "  if (!weActiveRow) return;\r\n" +
            "  var ovId = String(weActiveRow.getAttribute('data-owned-view-id') || '').trim();\r\n" +
            "  if (!ovId) {\r\n" +
            "    weShowStatus(weT('Seçili satırda açılacak mevcut bir sahipli görünüş yok.', 'No existing owned view on the selected row.'), true);\r\n" +
            "    return;\r\n" +
            "  }\r\n" +
            "  runWeStudioAction('open_view', { view_id: ovId });\r\n" +
            "}\r\n" +
            "function openSelectedBackView() {\r\n" +
            "  if (!weActiveRow) return;\r\n" +
            "  var bvId = String(weActiveRow.getAttribute('data-owned-back-id') || '').trim();\r\n" +
            "  if (!bvId) {\r\n" +
            "    weShowStatus(weT('Seçili satırda açılacak arka yüz (B) görünüşü yok.', 'No owned back-side view on the selected row.'), true);\r\n" +
            "    return;\r\n" +
            "  }\r\n" +
            "  runWeStudioAction('open_view', { view_id: bvId });\r\n" +
            "}\r\n" +
            "function openWeSheet(sheetId) {\r\n" +
            "  var sid = String(sheetId || (weActiveRow ? weActiveRow.getAttribute('data-sheet-id') : '') || '').trim();\r\n" +
            "  if (!sid) {\r\n" +
            "    weShowStatus(weT('Seçili görünüş henüz bir paftaya yerleştirilmemiş.', 'Selected view is not placed on a sheet yet.'), true);\r\n" +
            "    return;\r\n" +
            "  }\r\n" +
            "  runWeStudioAction('open_sheet', { sheet_id: sid });\r\n" +
            "}\r\n" +
            "function deleteOwnedWeViews() {\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  var ownedCount = 0;\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    var chk = rows[i].querySelector('.we-row-chk');\r\n" +
            "    if (!chk || !chk.checked) continue;\r\n" +
            "    var fv = String(rows[i].getAttribute('data-owned-view-id') || '').trim();\r\n" +
            "    var bv = String(rows[i].getAttribute('data-owned-back-id') || '').trim();\r\n" +
            "    if (fv || bv) ownedCount++;\r\n" +
            "  }\r\n" +
            "  if (ownedCount === 0) {\r\n" +
            "    weShowStatus(weT('Silinecek sahipli görünüşü olan en az bir işaretli satır seçin.', 'Check at least one row that has an owned view to delete.'), true);\r\n" +
            "    return false;\r\n" +
            "  }\r\n" +
            "  return runWeStudioAction('delete_owned_views');\r\n" +
            "}\r\n" +
            "function applyWeRecommendedOffset() {\r\n" +
            "  if (!weActiveRow) return false;\r\n" +
            "  var rec = Number(weActiveRow.getAttribute('data-rec-offset'));\r\n" +
            "  if (!Number.isFinite(rec) || Math.abs(rec) < 50) rec = 500;\r\n" +
            "  var offEl = document.getElementById('weWallOffset');\r\n" +
            "  if (offEl) {\r\n" +
            "    offEl.value = String(Math.round(Math.abs(rec)));\r\n" +
            "  }\r\n" +
            "  selectWeRow(weActiveRow);\r\n" +
            "  scheduleWeLiveRefresh(WE_LIVE_DEBOUNCE_CLICK_MS, weT('Önerilen işaretçi offseti uygulandı', 'Recommended marker offset applied'));\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "function selectWeWallById(wid) {\r\n" +
            "  var k = String(wid || '').trim();\r\n" +
            "  if (!k) return false;\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    if (String(rows[i].getAttribute('data-wall-id') || '').trim() === k) {\r\n" +
            "      selectWeRow(rows[i]);\r\n" +
            "      if (typeof rows[i].scrollIntoView === 'function') {\r\n" +
            "        try { rows[i].scrollIntoView({ block: 'nearest' }); } catch (e) {}\r\n" +
            "      }\r\n" +
            "      return true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return false;\r\n" +
            "}\r\n" +
            "function setWeInspMode(mode) {\r\n" +
            "  weInspMode = (String(mode || '').toLowerCase() === 'plan') ? 'plan' : 'crop';\r\n" +
            "  var vBtn = document.getElementById('weInspModeViewBtn');\r\n" +
            "  var pBtn = document.getElementById('weInspModePlanBtn');\r\n" +
            "  var vHost = document.getElementById('weCropSvgHost');\r\n" +
            "  var pHost = document.getElementById('wePlanMiniMapHost');\r\n" +
            "  if (vBtn && vBtn.classList) vBtn.classList.toggle('active', weInspMode === 'crop');\r\n" +
            "  if (pBtn && pBtn.classList) pBtn.classList.toggle('active', weInspMode === 'plan');\r\n" +
            "  if (vHost && vHost.style) vHost.style.display = weInspMode === 'crop' ? 'flex' : 'none';\r\n" +
            "  if (pHost && pHost.style) pHost.style.display = weInspMode === 'plan' ? 'flex' : 'none';\r\n" +
            "  if (weInspMode === 'plan') {\r\n" +
            "    renderWeLevelPlanMiniMap(weActiveRow);\r\n" +
            "  }\r\n" +
            "  return weInspMode;\r\n" +
            "}\r\n" +
            "function toggleWeMulti(selector, state) {\r\n" +
            "  var items = document.querySelectorAll(selector);\r\n" +
            "  for (var i = 0; i < items.length; i++) {\r\n" +
            "    if (items[i].parentElement && items[i].parentElement.style.display === 'none') continue;\r\n" +
            "    items[i].checked = !!state;\r\n" +
            "  }\r\n" +
            "  filterWe();\r\n" +
            "  scheduleWeLiveRefresh(WE_LIVE_DEBOUNCE_CLICK_MS, weT('Toplu filtre güncellendi', 'Bulk filter updated'));\r\n" +
            "}\r\n" +
            "function onWeMultiItemChange() {\r\n" +
            "  filterWe();\r\n" +
            "  scheduleWeLiveRefresh(WE_LIVE_DEBOUNCE_CLICK_MS, weT('Filtre seçimi güncellendi', 'Filter selection updated'));\r\n" +
            "}\r\n" +
            "function filterWeWallTypeList() {\r\n" +
            "  var q = weTrFold((document.getElementById('weWTypeSearch') || {}).value || '').trim();\r\n" +
            "  var pills = document.querySelectorAll('.we-wtype-item');\r\n" +
            "  for (var i = 0; i < pills.length; i++) {\r\n" +
            "    var wt = weTrFold(pills[i].getAttribute('data-wtype') || '');\r\n" +
            "    pills[i].style.display = (!q || wt.indexOf(q) !== -1) ? '' : 'none';\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function filterWe() {\r\n" +
            "  var q = weTrFold((document.getElementById('weSearch') || {}).value || '').trim();\r\n" +
            "  var lv = (document.getElementById('weLevelFilter') || {}).value || '';\r\n" +
            "  var wt = (document.getElementById('weTypeFilter') || {}).value || '';\r\n" +
            "  var stF = (document.getElementById('weStatusFilter') || {}).value || '';\r\n" +
            "\r\n" +
            "  var lvlBoxes = document.querySelectorAll('.we-lvl-chk');\r\n" +
            "  var lvlChecked = {};\r\n" +
            "  if (lvlBoxes.length > 0) {\r\n" +
            "    for (var i = 0; i < lvlBoxes.length; i++) {\r\n" +
            "      if (lvlBoxes[i].checked) lvlChecked[lvlBoxes[i].value] = true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  var wtBoxes = document.querySelectorAll('.we-wtype-chk');\r\n" +
            "  var wtChecked = {};\r\n" +
            "  if (wtBoxes.length > 0) {\r\n" +
            "    for (var j = 0; j < wtBoxes.length; j++) {\r\n" +
            "      if (wtBoxes[j].checked) wtChecked[wtBoxes[j].value] = true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  var vis = 0;\r\n" +
            "  for (var k = 0; k < rows.length; k++) {\r\n" +
            "    var r = rows[k];\r\n" +
            "    var rLv = r.getAttribute('data-level') || '';\r\n" +
            "    var rWt = r.getAttribute('data-wtype') || '';\r\n" +
            "    var rSt = r.getAttribute('data-status') || '';\r\n" +
            "    var txt = weTrFold(r.innerText || r.textContent || '');\r\n" +
            "    var okDropLv = (!lv || rLv === lv);\r\n" +
            "    var okDropWt = (!wt || rWt === wt);\r\n" +
            "    var okBoxLv = (lvlBoxes.length === 0) || !!lvlChecked[rLv] || (rLv === '-' && Object.keys(lvlChecked).length === lvlBoxes.length);\r\n" +
            "    var okBoxWt = (wtBoxes.length === 0) || !!wtChecked[rWt] || !rWt;\r\n" +
            "    var okSt = !stF || rSt.toLowerCase().indexOf(stF.toLowerCase()) !== -1;\r\n" +
            "    var okQ = !q || txt.indexOf(q) !== -1;\r\n" +
            "    var show = okDropLv && okDropWt && okBoxLv && okBoxWt && okSt && okQ;\r\n" +
            "    r.style.display = show ? '' : 'none';\r\n" +
            "    if (show) vis++;\r\n" +
            "  }\r\n" +
            "  var cnt = document.getElementById('weCount');\r\n" +
            "  if (cnt) cnt.textContent = vis + ' / ' + rows.length + weT(' gösteriliyor', ' shown');\r\n" +
            "}\r\n" +
            "var weActiveRow = null;\r\n" +
            "function renderWeLevelPlanMiniMap(activeRow) {\r\n" +
            "  var host = document.getElementById('wePlanMiniMapHost');\r\n" +
            "  if (!host) return;\r\n" +
            "  var tr = activeRow || weActiveRow || document.querySelector('#weTable tbody tr.we-row');\r\n" +
            "  if (!tr) {\r\n" +
            "    host.innerHTML = '<div style=\"padding:24px;color:var(--muted);font-size:11.5px;text-align:center;\">' + weXmlEsc(weT('2B plan önizlemesi için aday bulunamadı.', 'No candidate rows for 2D plan preview.')) + '</div>';\r\n" +
            "    return;\r\n" +
            "  }\r\n" +
            "  var activeWid = String(tr.getAttribute('data-wall-id') || '').trim();\r\n" +
            "  var activeLvl = String(tr.getAttribute('data-level') || '').trim();\r\n" +
            "  var baseOff = Math.abs(Number((document.getElementById('weWallOffset') || {}).value) || 500);\r\n" +
            "  var sideMode = ((document.getElementById('weWallSideMode') || {}).value || 'front').toLowerCase();\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  var items = [];\r\n" +
            "  var minX = Infinity, maxX = -Infinity, minY = Infinity, maxY = -Infinity;\r\n" +
            "  var addBound = function (px, py) {\r\n" +
            "    if (px < minX) minX = px;\r\n" +
            "    if (px > maxX) maxX = px;\r\n" +
            "    if (py < minY) minY = py;\r\n" +
            "    if (py > maxY) maxY = py;\r\n" +
            "  };\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    var r = rows[i];\r\n" +
            "    if (activeLvl && String(r.getAttribute('data-level') || '').trim() !== activeLvl) continue;\r\n" +
            "    var x0 = Number(r.getAttribute('data-x0'));\r\n" +
            "    var y0 = Number(r.getAttribute('data-y0'));\r\n" +
            "    var x1 = Number(r.getAttribute('data-x1'));\r\n" +
            "    var y1 = Number(r.getAttribute('data-y1'));\r\n" +
            "    var mx = Number(r.getAttribute('data-mid-x'));\r\n" +
            "    var my = Number(r.getAttribute('data-mid-y'));\r\n" +
            "    var nx = Number(r.getAttribute('data-nx'));\r\n" +
            "    var ny = Number(r.getAttribute('data-ny'));\r\n" +
            "    if (!Number.isFinite(nx) || !Number.isFinite(ny) || (Math.abs(nx) < 1e-6 && Math.abs(ny) < 1e-6)) { nx = 0; ny = 1; }\r\n" +
            "    else {\r\n" +
            "      var nLen = (typeof Math.hypot === 'function') ? Math.hypot(nx, ny) : Math.sqrt(nx * nx + ny * ny);\r\n" +
            "      if (nLen > 1e-6) { nx /= nLen; ny /= nLen; } else { nx = 0; ny = 1; }\r\n" +
            "    }\r\n" +
            "    var hasSeg = Number.isFinite(x0) && Number.isFinite(y0) && Number.isFinite(x1) && Number.isFinite(y1);\r\n" +
            "    var hasPt = Number.isFinite(mx) && Number.isFinite(my);\r\n" +
            "    if (!hasSeg && !hasPt) continue;\r\n" +
            "    if (!hasSeg) { x0 = mx - 600; y0 = my; x1 = mx + 600; y1 = my; }\r\n" +
            "    if (!hasPt) { mx = (x0 + x1) * 0.5; my = (y0 + y1) * 0.5; }\r\n" +
            "    var rWid = String(r.getAttribute('data-wall-id') || '').trim();\r\n" +
            "    var rColl = r.getAttribute('data-collision') === '1';\r\n" +
            "    var sign = (sideMode === 'back' ? -1 : 1) * (weFlippedIds[rWid] ? -1 : 1);\r\n" +
            "    addBound(x0, y0);\r\n" +
            "    addBound(x1, y1);\r\n" +
            "    if (sideMode === 'both') {\r\n" +
            "      addBound(mx + nx * baseOff, my + ny * baseOff);\r\n" +
            "      addBound(mx - nx * baseOff, my - ny * baseOff);\r\n" +
            "    } else {\r\n" +
            "      addBound(mx + nx * baseOff * sign, my + ny * baseOff * sign);\r\n" +
            "    }\r\n" +
            "    items.push({ wid: rWid, x0: x0, y0: y0, x1: x1, y1: y1, mx: mx, my: my, nx: nx, ny: ny, sign: sign, coll: rColl, isActive: rWid === activeWid });\r\n" +
            "  }\r\n" +
            "  if (!items.length || !Number.isFinite(minX)) {\r\n" +
            "    host.innerHTML = '<div style=\"padding:24px;color:var(--muted);font-size:11.5px;text-align:center;\">' + weXmlEsc(weT('Bu katta 2B koordinat verisi bulunamadı.', 'No 2D plan coordinates available for this level.')) + '</div>';\r\n" +
            "    return;\r\n" +
            "  }\r\n" +
            "  var spanX = Math.max(1200, maxX - minX);\r\n" +
            "  var spanY = Math.max(1200, maxY - minY);\r\n" +
            "  var pad = Math.max(spanX, spanY) * 0.14;\r\n" +
            "  minX -= pad; maxX += pad; minY -= pad; maxY += pad;\r\n" +
            "  spanX = maxX - minX; spanY = maxY - minY;\r\n" +
            "  var scale = Math.min(248 / spanX, 178 / spanY);\r\n" +
            "  var drawW = spanX * scale;\r\n" +
            "  var drawH = spanY * scale;\r\n" +
            "  var ox = (280 - drawW) * 0.5;\r\n" +
            "  var oy = 24 + (184 - drawH) * 0.5;\r\n" +
            "  var toX = function (wx) { return (ox + (wx - minX) * scale).toFixed(1); };\r\n" +
            "  var toY = function (wy) { return (oy + drawH - (wy - minY) * scale).toFixed(1); };\r\n" +
            "\r\n" +
            "  var svg = [];\r\n" +
            "  svg.push('<svg id=\"wePlanMiniMapSvg\" viewBox=\"0 0 280 232\" width=\"100%\" height=\"232\" role=\"img\" aria-label=\"2B Kat Plani Mini-Harita\">');\r\n" +
            "  svg.push('<rect x=\"0\" y=\"0\" width=\"280\" height=\"232\" rx=\"8\" fill=\"#F8FAFC\" stroke=\"#E2E8F0\"/>');\r\n" +
            "  svg.push('<text x=\"12\" y=\"15\" font-size=\"9.5\" font-weight=\"700\" fill=\"#1763AB\">' + weXmlEsc((activeLvl || weT('Kat Planı', 'Level Plan')) + ' (' + items.length + ')') + '</text>');\r\n" +
            "  svg.push('<circle cx=\"262\" cy=\"14\" r=\"7\" fill=\"#EFF6FF\" stroke=\"#93C5FD\"/><text x=\"262\" y=\"17\" text-anchor=\"middle\" font-size=\"8.5\" font-weight=\"800\" fill=\"#1D4ED8\">N</text>');\r\n" +
            "  var arrowLenMm = Math.max(baseOff * 0.55, spanX * 0.045);\r\n" +
            "  for (var ii = 0; ii < items.length; ii++) {\r\n" +
            "    var it = items[ii];\r\n" +
            "    var cls = 'we-mm-wall' + (it.isActive ? ' is-active' : '') + (it.coll ? ' is-collision' : '');\r\n" +
            "    svg.push('<line class=\"' + cls + '\" data-wall-id=\"' + weXmlEsc(it.wid) + '\" x1=\"' + toX(it.x0) + '\" y1=\"' + toY(it.y0) + '\" x2=\"' + toX(it.x1) + '\" y2=\"' + toY(it.y1) + '\" onclick=\"selectWeWallById(\\'' + weXmlEsc(it.wid) + '\\')\"/>');\r\n" +
            "    var camSigns = (sideMode === 'both') ? [1, -1] : [it.sign];\r\n" +
            "    for (var cs = 0; cs < camSigns.length; cs++) {\r\n" +
            "      var sgn = camSigns[cs];\r\n" +
            "      var cxW = it.mx + it.nx * baseOff * sgn;\r\n" +
            "      var cyW = it.my + it.ny * baseOff * sgn;\r\n" +
            "      var txW = cxW - it.nx * arrowLenMm * sgn;\r\n" +
            "      var tyW = cyW - it.ny * arrowLenMm * sgn;\r\n" +
            "      if (it.coll && cs === 0) {\r\n" +
            "        svg.push('<circle class=\"we-mm-collision-ring\" cx=\"' + toX(cxW) + '\" cy=\"' + toY(cyW) + '\" r=\"6.2\"/>');\r\n" +
            "      }\r\n" +
            "      if (it.isActive || it.coll) {\r\n" +
            "        svg.push('<line class=\"we-mm-arrow' + (it.isActive ? ' is-active' : '') + '\" x1=\"' + toX(cxW) + '\" y1=\"' + toY(cyW) + '\" x2=\"' + toX(txW) + '\" y2=\"' + toY(tyW) + '\"/>');\r\n" +
            "        svg.push('<circle class=\"we-mm-cam' + (it.isActive ? ' is-active' : '') + (it.coll ? ' is-collision' : '') + '\" cx=\"' + toX(cxW) + '\" cy=\"' + toY(cyW) + '\" r=\"' + (it.isActive ? '3.6' : '2.6') + '\"/>');\r\n" +
            "      } else {\r\n" +
            "        svg.push('<circle class=\"we-mm-cam\" cx=\"' + toX(cxW) + '\" cy=\"' + toY(cyW) + '\" r=\"1.9\"/>');\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  svg.push('<text x=\"140\" y=\"224\" text-anchor=\"middle\" font-size=\"8.5\" fill=\"#64748B\">' + weXmlEsc(weT('Duvara tıklayıp seçin | Offset ' + Math.round(baseOff) + ' mm | Turuncu = Çakışma', 'Click wall to select | Offset ' + Math.round(baseOff) + ' mm | Amber = Collision')) + '</text>');\r\n" +
            "  svg.push('</svg>');\r\n" +
            "  host.innerHTML = svg.join('');\r\n" +
            "}\r\n" +
            "function selectWeRow(tr) {\r\n" +
            "  weActiveRow = tr;\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    if (rows[i].classList) rows[i].classList.toggle('active-row', rows[i] === tr);\r\n" +
            "  }\r\n" +
            "  var wid = tr.getAttribute('data-wall-id') || '';\r\n" +
            "  var wtype = tr.getAttribute('data-wtype') || '-';\r\n" +
            "  var lvl = tr.getAttribute('data-level') || '-';\r\n" +
            "  var reason = tr.getAttribute('data-reason') || '-';\r\n" +
            "  var ownedView = tr.getAttribute('data-owned-view') || weT('Yok', 'None');\r\n" +
            "  var ownedViewId = tr.getAttribute('data-owned-view-id') || '';\r\n" +
            "  var ownedBackView = tr.getAttribute('data-owned-back-name') || '';\r\n" +
            "  var ownedBackId = tr.getAttribute('data-owned-back-id') || '';\r\n" +
            "  var sheetId = tr.getAttribute('data-sheet-id') || '';\r\n" +
            "  var sheetNo = tr.getAttribute('data-sheet-no') || '';\r\n" +
            "  var hasColl = tr.getAttribute('data-collision') === '1';\r\n" +
            "  var collDist = tr.getAttribute('data-collision-dist') || '';\r\n" +
            "  var collPartner = tr.getAttribute('data-collision-partner') || '';\r\n" +
            "  var recOff = tr.getAttribute('data-rec-offset') || '500';\r\n" +
            "  var inp = tr.querySelector('.we-name-input');\r\n" +
            "  var pName = inp ? inp.value : (tr.getAttribute('data-name') || '-');\r\n" +
            "\r\n" +
            "  var setEl = function(id, v) { var e = document.getElementById(id); if (e) e.textContent = v; };\r\n" +
            "  setEl('weInspWall', '#' + wid + ' (' + wtype + ')');\r\n" +
            "  setEl('weInspLevel', lvl);\r\n" +
            "  setEl('weInspView', pName);\r\n" +
            "  setEl('weInspOwned', ownedView + (ownedBackView ? (' | B: ' + ownedBackView) : ''));\r\n" +
            "  setEl('weInspSheet', sheetNo || weT('Yerleştirilmedi', 'Not Placed'));\r\n" +
            "  setEl('weInspReason', reason);\r\n" +
            "\r\n" +
            "  var collBox = document.getElementById('weInspCollisionBox');\r\n" +
            "  if (collBox && collBox.style) {\r\n" +
            "    collBox.style.display = hasColl ? 'flex' : 'none';\r\n" +
            "    var collTxt = document.getElementById('weInspCollisionText');\r\n" +
            "    if (collTxt) {\r\n" +
            "      collTxt.textContent = weT(\r\n" +
            "        'İşaretçi çakışması (#' + collPartner + ' ile ~' + collDist + ' mm). Önerilen offset: ' + recOff + ' mm',\r\n" +
            "        'Marker collision (~' + collDist + ' mm with #' + collPartner + '). Suggested offset: ' + recOff + ' mm'\r\n" +
            "      );\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var focusBtn = document.getElementById('weInspFocusBtn');\r\n" +
            "  var boxBtn = document.getElementById('weInspBoxBtn');\r\n" +
            "  var isoBtn = document.getElementById('weInspIsoBtn');\r\n" +
            "  var openViewBtn = document.getElementById('weInspOpenViewBtn');\r\n" +
            "  var openBackBtn = document.getElementById('weInspOpenBackBtn');\r\n" +
            "  var openSheetBtn = document.getElementById('weInspOpenSheetBtn');\r\n" +
            "  if (focusBtn) focusBtn.setAttribute('href', 'revit://veltavex?cmd=focus&ids=' + encodeURIComponent(wid));\r\n" +
            "  if (boxBtn) boxBtn.setAttribute('href', 'revit://veltavex?cmd=sectionbox&ids=' + encodeURIComponent(wid));\r\n" +
            "  if (isoBtn) isoBtn.setAttribute('href', 'revit://veltavex?cmd=isolate&ids=' + encodeURIComponent(wid));\r\n" +
            "  if (openViewBtn) openViewBtn.disabled = !ownedViewId;\r\n" +
            "  if (openBackBtn) {\r\n" +
            "    openBackBtn.disabled = !ownedBackId;\r\n" +
            "    if (openBackBtn.style) openBackBtn.style.display = ownedBackId ? 'inline-flex' : 'none';\r\n" +
            "  }\r\n" +
            "  if (openSheetBtn) openSheetBtn.disabled = !sheetId;\r\n" +
            "\r\n" +
            "  var host = document.getElementById('weCropSvgHost');\r\n" +
            "  if (host) {\r\n" +
            "    var length = Number(tr.getAttribute('data-len')) * 1000;\r\n" +
            "    var height = Number(tr.getAttribute('data-h')) * 1000;\r\n" +
            "    var baseOff = Number((document.getElementById('weWallOffset') || {}).value);\r\n" +
            "    var sideMode = (document.getElementById('weWallSideMode') || {}).value || 'front';\r\n" +
            "    var sign = (sideMode === 'back' ? -1 : 1) * (weFlippedIds[wid] ? -1 : 1);\r\n" +
            "    var wallOff = baseOff * sign;\r\n" +
            "    var left = Number((document.getElementById('weLeftOffset') || {}).value);\r\n" +
            "    var right = Number((document.getElementById('weRightOffset') || {}).value);\r\n" +
            "    var top = Number((document.getElementById('weTopOffset') || {}).value);\r\n" +
            "    var bottom = Number((document.getElementById('weBottomOffset') || {}).value);\r\n" +
            "    if (![length, height, left, right, top, bottom, wallOff].every(Number.isFinite) || length <= 0 || height <= 0 || left < 0 || right < 0 || top < 0 || bottom < 0) {\r\n" +
            "      host.textContent = weT('Önizleme için geçerli kırpma payları (>= 0 mm) ve duvar uzunluğu > 0 girin.', 'Enter valid crop margins (>= 0 mm) and wall length > 0 to preview.');\r\n" +
            "    } else {\r\n" +
            "      var w = length + left + right;\r\n" +
            "      var h = height + top + bottom;\r\n" +
            "      var scale = Math.min(220 / Math.max(w, 1), 150 / Math.max(h, 1));\r\n" +
            "      var cw = w * scale;\r\n" +
            "      var ch = h * scale;\r\n" +
            "      var cx = (280 - cw) / 2;\r\n" +
            "      var cy = 22;\r\n" +
            "      var wx = cx + left * scale;\r\n" +
            "      var wy = cy + top * scale;\r\n" +
            "      var ww = length * scale;\r\n" +
            "      var wh = height * scale;\r\n" +
            "      var camSide = sideMode === 'both' ? weT('Ön + Arka', 'Front + Back') : (wallOff >= 0 ? weT('Ön (+)', 'Front (+)') : weT('Arka (-)', 'Back (-)'));\r\n" +
            "      host.innerHTML = '<svg viewBox=\"0 0 280 232\" width=\"100%\" height=\"232\" role=\"img\" aria-label=\"Selected wall crop preview\">' +\r\n" +
            "        '<rect x=\"0\" y=\"0\" width=\"280\" height=\"232\" rx=\"8\" fill=\"#F8FAFC\" stroke=\"#E2E8F0\"/>' +\r\n" +
            "        '<text x=\"140\" y=\"14\" text-anchor=\"middle\" font-size=\"9.5\" font-weight=\"700\" fill=\"#1763AB\">' + weXmlEsc(weT('KIRPMA', 'CROP')) + ' ' + Math.round(w) + ' x ' + Math.round(h) + ' mm | ' + weXmlEsc(weT('İşaretçi', 'Marker')) + ' ' + Math.round(wallOff) + ' mm (' + weXmlEsc(camSide) + ')</text>' +\r\n" +
            "        '<rect x=\"' + cx.toFixed(1) + '\" y=\"' + cy.toFixed(1) + '\" width=\"' + cw.toFixed(1) + '\" height=\"' + ch.toFixed(1) + '\" fill=\"#EFF6FF\" stroke=\"#1763AB\" stroke-width=\"1.5\" stroke-dasharray=\"5 3\"/>' +\r\n" +
            "        '<rect x=\"' + wx.toFixed(1) + '\" y=\"' + wy.toFixed(1) + '\" width=\"' + ww.toFixed(1) + '\" height=\"' + wh.toFixed(1) + '\" fill=\"#CBD5E1\" stroke=\"#0F172A\" stroke-width=\"1.8\"/>' +\r\n" +
            "        '<circle cx=\"140\" cy=\"' + (cy + ch + 18).toFixed(1) + '\" r=\"4\" fill=\"#047857\"/>' +\r\n" +
            "        '<line x1=\"140\" y1=\"' + (cy + ch + 14).toFixed(1) + '\" x2=\"140\" y2=\"' + (cy + ch + 3).toFixed(1) + '\" stroke=\"#047857\" stroke-width=\"1.8\"/>' +\r\n" +
            "        '<text x=\"140\" y=\"224\" text-anchor=\"middle\" font-size=\"9.5\" fill=\"#475569\">' + weXmlEsc(weT('Duvar', 'Wall')) + ' ' + (length / 1000).toFixed(2) + 'x' + (height / 1000).toFixed(2) + ' m | L' + Math.round(left) + '/R' + Math.round(right) + '/T' + Math.round(top) + '/B' + Math.round(bottom) + ' mm</text>' +\r\n" +
            "        '</svg>';\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (weInspMode === 'plan') {\r\n" +
            "    renderWeLevelPlanMiniMap(tr);\r\n" +
            "  }\r\n" +
            "  if (typeof renderWeSheetPreview === 'function') {\r\n" +
            "    renderWeSheetPreview();\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "\r\n" +
            "var weSlotOrder = Array.isArray(weSheetState.slot_order) ? weSheetState.slot_order.slice() : [];\r\n" +
            "var weSlotOverrides = weCloneOverrides(weSheetState.slot_overrides || {});\r\n" +
            "var weActiveSheetPage = 1;\r\n" +
            "var weSheetPreviewCollapsed = !weSheetState.place_on_sheet;\r\n" +
            "var weLastSheetPlan = null;\r\n" +
            "var weSheetDragCtx = null;\r\n" +
            "var weInspMode = (String(weSheetState.insp_mode || '').toLowerCase() === 'plan') ? 'plan' : 'crop';\r\n" +
            "\r\n" +
            "function weCloneOverrides(src) {\r\n" +
            "  var out = {};\r\n" +
            "  if (!src || typeof src !== 'object') return out;\r\n" +
            "  for (var k in src) {\r\n" +
            "    if (!Object.prototype.hasOwnProperty.call(src, k) || !src[k]) continue;\r\n" +
            "    var item = src[k];\r\n" +
            "    out[k] = {\r\n" +
            "      slot_key: String(item.slot_key || k),\r\n" +
            "      sheet_index: item.sheet_index != null ? Number(item.sheet_index) : undefined,\r\n" +
            "      normalized_x: item.normalized_x != null ? Number(item.normalized_x) : undefined,\r\n" +
            "      normalized_y: item.normalized_y != null ? Number(item.normalized_y) : undefined,\r\n" +
            "      center_x_mm: item.center_x_mm != null ? Number(item.center_x_mm) : undefined,\r\n" +
            "      center_y_mm: item.center_y_mm != null ? Number(item.center_y_mm) : undefined\r\n" +
            "    };\r\n" +
            "  }\r\n" +
            "  return out;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weClamp(v, minV, maxV) {\r\n" +
            "  if (minV > maxV) return (minV + maxV) * 0.5;\r\n" +
            "  return Math.max(minV, Math.min(maxV, v));\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weParseScale(raw, fallback) {\r\n" +
            "  var fb = (Number.isFinite(Number(fallback)) && Number(fallback) >= 1) ? Math.round(Number(fallback)) : 50;\r\n" +
            "  if (raw == null) return fb;\r\n" +
            "  var txt = String(raw).trim();\r\n" +
            "  if (!txt) return fb;\r\n" +
            "  var m = txt.match(/1\\s*[:/]\\s*(\\d+(?:[.,]\\d+)?)/);\r\n" +
            "  if (m) txt = m[1];\r\n" +
            "  var num = Number(txt.replace(',', '.'));\r\n" +
            "  if (!Number.isFinite(num) || num < 1) return fb;\r\n" +
            "  return weClamp(Math.round(num), 1, 2000);\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weSanitizePrefix(raw) {\r\n" +
            "  var s = String(raw == null ? 'WE-' : raw).trim().replace(/[\\r\\n\\t\\\\/:*?\"<>|{}[\\];`~]/g, '-').slice(0, 24);\r\n" +
            "  return s || 'WE-';\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weXmlEsc(text) {\r\n" +
            "  return String(text == null ? '' : text)\r\n" +
            "    .replace(/&/g, '&amp;')\r\n" +
            "    .replace(/</g, '&lt;')\r\n" +
            "    .replace(/>/g, '&gt;')\r\n" +
            "    .replace(/\"/g, '&quot;')\r\n" +
            "    .replace(/'/g, '&#39;');\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weResolveTitleBlockDims() {\r\n" +
            "  var tbEl = document.getElementById('weSheetTitleBlock');\r\n" +
            "  var selectedName = tbEl && tbEl.value ? String(tbEl.value) : '';\r\n" +
            "  var dimsMap = (weSheetState && weSheetState.titleblock_dimensions) ? weSheetState.titleblock_dimensions : {};\r\n" +
            "  var d = (selectedName && dimsMap[selectedName]) ? dimsMap[selectedName] : null;\r\n" +
            "  var w = (d && Number.isFinite(Number(d.width_mm)) && Number(d.width_mm) > 100) ? Number(d.width_mm) : 841;\r\n" +
            "  var h = (d && Number.isFinite(Number(d.height_mm)) && Number(d.height_mm) > 100) ? Number(d.height_mm) : 594;\r\n" +
            "  var fallbackStrip = w < 500 ? 110 : 180;\r\n" +
            "  var strip = (d && Number.isFinite(Number(d.strip_mm)) && Number(d.strip_mm) >= 0) ? Math.min(Number(d.strip_mm), w * 0.45) : fallbackStrip;\r\n" +
            "  return { width_mm: w, height_mm: h, strip_mm: strip };\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weFormatUniqueSheetNumber(prefix, seqNum, usedLookup) {\r\n" +
            "  var seq = Math.max(1, Math.round(seqNum || 1));\r\n" +
            "  while (true) {\r\n" +
            "    var suffix = seq < 10 ? ('00' + seq) : (seq < 100 ? ('0' + seq) : String(seq));\r\n" +
            "    var candidate = prefix + suffix;\r\n" +
            "    var fold = candidate.toLowerCase();\r\n" +
            "    if (!usedLookup[fold]) {\r\n" +
            "      usedLookup[fold] = true;\r\n" +
            "      return candidate;\r\n" +
            "    }\r\n" +
            "    seq++;\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weSanitizeLevelCodeForSheet(levelName) {\r\n" +
            "  var raw = String(levelName || '').trim()\r\n" +
            "    .replace(/[çÇ]/g, 'C').replace(/[ğĞ]/g, 'G').replace(/[ıİ]/g, 'I')\r\n" +
            "    .replace(/[öÖ]/g, 'O').replace(/[şŞ]/g, 'S').replace(/[üÜ]/g, 'U');\r\n" +
            "  if (!raw || raw === '-') return 'GEN';\r\n" +
            "  var cleaned = raw.replace(/[\\r\\n\\t\\\\/:*?\"<>|{}\\[\\];`~]+/g, '').replace(/\\s+/g, '').replace(/^[-_]+|[-_]+$/g, '');\r\n" +
            "  if (cleaned.length > 12) cleaned = cleaned.slice(0, 12);\r\n" +
            "  return cleaned || 'GEN';\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weFormatTemplateSheetNumber(tpl, rawPrefix, levelName, desiredNum, usedLookup, isPlanSheet) {\r\n" +
            "  var cleanPrefix = weSanitizePrefix(rawPrefix || 'WE-');\r\n" +
            "  var cleanTpl = String(tpl || '').trim();\r\n" +
            "  if (!cleanTpl) {\r\n" +
            "    return weFormatUniqueSheetNumber(isPlanSheet ? (cleanPrefix + 'P') : cleanPrefix, desiredNum, usedLookup);\r\n" +
            "  }\r\n" +
            "  var lvlCode = weSanitizeLevelCodeForSheet(levelName);\r\n" +
            "  var hasPlanMarker = /(^|[-_])P\\{Seq\\}|\\{PlanSeq\\}/i.test(cleanTpl);\r\n" +
            "  var seq = Math.max(1, Math.round(desiredNum || 1));\r\n" +
            "  while (true) {\r\n" +
            "    var seqStr = seq < 100 ? (seq < 10 ? ('0' + seq) : String(seq)) : String(seq);\r\n" +
            "    var effectiveSeq = (isPlanSheet && !hasPlanMarker) ? ('P' + seqStr) : seqStr;\r\n" +
            "    var cand = cleanTpl.replace(/\\{([A-Za-z0-9_]+)\\}/g, function (_, k) {\r\n" +
            "      var kl = String(k || '').trim().toLowerCase();\r\n" +
            "      if (kl === 'prefix') return cleanPrefix;\r\n" +
            "      if (kl === 'level') return lvlCode;\r\n" +
            "      if (kl === 'seq' || kl === 'planseq' || kl === 'n') return effectiveSeq;\r\n" +
            "      return '';\r\n" +
            "    });\r\n" +
            "    cand = cand.replace(/[\\r\\n\\t\\\\/:*?\"<>|{}\\[\\];`~]+/g, '-').trim();\r\n" +
            "    if (cand.length > 32) cand = cand.slice(0, 32).trim();\r\n" +
            "    if (!cand) {\r\n" +
            "      return weFormatUniqueSheetNumber(isPlanSheet ? (cleanPrefix + 'P') : cleanPrefix, seq, usedLookup);\r\n" +
            "    }\r\n" +
            "    var fold = cand.toLowerCase();\r\n" +
            "    if (!usedLookup[fold]) {\r\n" +
            "      usedLookup[fold] = true;\r\n" +
            "      return cand;\r\n" +
            "    }\r\n" +
            "    seq++;\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weHasAnyOverlap(slots, minGapMm) {\r\n" +
            "  for (var i = 0; i < slots.length; i++) {\r\n" +
            "    var a = slots[i];\r\n" +
            "    for (var j = i + 1; j < slots.length; j++) {\r\n" +
            "      var b = slots[j];\r\n" +
            "      var sepX = Math.abs(a.center_x_mm - b.center_x_mm) >= (a.box_width_mm * 0.5 + b.box_width_mm * 0.5 + minGapMm);\r\n" +
            "      var sepY = Math.abs(a.center_y_mm - b.center_y_mm) >= (a.box_height_mm * 0.5 + b.box_height_mm * 0.5 + minGapMm);\r\n" +
            "      if (!sepX && !sepY) return true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return false;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weOrderItems(items) {\r\n" +
            "  if (!weSlotOrder || weSlotOrder.length === 0) return items.slice();\r\n" +
            "  var byKey = {};\r\n" +
            "  for (var i = 0; i < items.length; i++) {\r\n" +
            "    var kl = String(items[i].slot_key || '').toLowerCase();\r\n" +
            "    if (kl && !Object.prototype.hasOwnProperty.call(byKey, kl)) {\r\n" +
            "      byKey[kl] = items[i];\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  var out = [];\r\n" +
            "  var added = {};\r\n" +
            "  for (var j = 0; j < weSlotOrder.length; j++) {\r\n" +
            "    var ok = String(weSlotOrder[j] || '').trim().toLowerCase();\r\n" +
            "    if (ok && Object.prototype.hasOwnProperty.call(byKey, ok) && !added[ok]) {\r\n" +
            "      out.push(byKey[ok]);\r\n" +
            "      added[ok] = true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  for (var k = 0; k < items.length; k++) {\r\n" +
            "    var kl2 = String(items[k].slot_key || '').toLowerCase();\r\n" +
            "    if (!added[kl2]) {\r\n" +
            "      out.push(items[k]);\r\n" +
            "      added[kl2] = true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return out;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function buildWeSheetPlanFromDom() {\r\n" +
            "  var scaleEl = document.getElementById('weSheetScale');\r\n" +
            "  var scale = weParseScale(scaleEl ? scaleEl.value : weSheetState.sheet_scale, weSheetState.sheet_scale || 50);\r\n" +
            "  var planScaleEl = document.getElementById('wePlanSheetScale');\r\n" +
            "  var planScale = weParseScale(planScaleEl ? planScaleEl.value : weSheetState.plan_sheet_scale, weSheetState.plan_sheet_scale || 100);\r\n" +
            "  planScale = weClamp(planScale, 10, 1000);\r\n" +
            "  var gapEl = document.getElementById('weSheetGapMm');\r\n" +
            "  var gapNum = gapEl ? Number(gapEl.value) : Number(weSheetState.sheet_gap_mm || 18);\r\n" +
            "  var gap = Number.isFinite(gapNum) ? weClamp(gapNum, 4, 80) : 18;\r\n" +
            "  var prefixEl = document.getElementById('weSheetPrefix');\r\n" +
            "  var prefix = weSanitizePrefix(prefixEl ? prefixEl.value : 'WE-');\r\n" +
            "  var sheetNumTplEl = document.getElementById('weSheetNumTpl');\r\n" +
            "  var sheetNumTpl = String((sheetNumTplEl ? sheetNumTplEl.value : weSheetState.sheet_number_template) || '').trim();\r\n" +
            "  var startEl = document.getElementById('weSheetStartNumber');\r\n" +
            "  var startNumRaw = startEl ? Math.round(Number(startEl.value)) : Math.round(Number(weSheetState.sheet_start_number || 1));\r\n" +
            "  var startNum = (Number.isFinite(startNumRaw) && startNumRaw >= 1) ? startNumRaw : 1;\r\n" +
            "\r\n" +
            "  var grpEl = document.getElementById('weGroupByLevel');\r\n" +
            "  var groupByLevel = grpEl ? !!grpEl.checked : (weSheetState.group_sheets_by_level !== false);\r\n" +
            "  var planModeEl = document.getElementById('wePlanSheetMode');\r\n" +
            "  var planMode = String((planModeEl ? planModeEl.value : weSheetState.plan_sheet_mode) || 'none').toLowerCase();\r\n" +
            "  if (planMode !== 'dedicated_per_level' && planMode !== 'same_sheet_keyplan') planMode = 'none';\r\n" +
            "  var sideEl = document.getElementById('weWallSideMode');\r\n" +
            "  var wallSideMode = String((sideEl ? sideEl.value : weSheetState.wall_side_mode) || 'front').toLowerCase();\r\n" +
            "\r\n" +
            "  var dims = weResolveTitleBlockDims();\r\n" +
            "  var sw = dims.width_mm;\r\n" +
            "  var sh = dims.height_mm;\r\n" +
            "  var stripW = dims.strip_mm;\r\n" +
            "  var margin = 15;\r\n" +
            "  var usableL = margin;\r\n" +
            "  var usableB = margin;\r\n" +
            "  var usableW = Math.max(60, sw - stripW - 2 * margin);\r\n" +
            "  var usableH = Math.max(60, sh - 2 * margin);\r\n" +
            "  var usableTop = usableB + usableH;\r\n" +
            "\r\n" +
            "  var leftOff = Number((document.getElementById('weLeftOffset') || {}).value);\r\n" +
            "  var rightOff = Number((document.getElementById('weRightOffset') || {}).value);\r\n" +
            "  var topOff = Number((document.getElementById('weTopOffset') || {}).value);\r\n" +
            "  var bottomOff = Number((document.getElementById('weBottomOffset') || {}).value);\r\n" +
            "  leftOff = (Number.isFinite(leftOff) && leftOff >= 0) ? leftOff : 200;\r\n" +
            "  rightOff = (Number.isFinite(rightOff) && rightOff >= 0) ? rightOff : 200;\r\n" +
            "  topOff = (Number.isFinite(topOff) && topOff >= 0) ? topOff : 200;\r\n" +
            "  bottomOff = (Number.isFinite(bottomOff) && bottomOff >= 0) ? bottomOff : 200;\r\n" +
            "\r\n" +
            "  var scopeVal = ((document.getElementById('weScope') || {}).value || weSheetState.scope || 'all').toLowerCase();\r\n" +
            "  var isRoomMode = scopeVal === 'rooms';\r\n" +
            "  var skipOwned = !!(document.getElementById('weSkipExisting') && document.getElementById('weSkipExisting').checked);\r\n" +
            "  var updateOwned = !!(document.getElementById('weUpdateOwned') && document.getElementById('weUpdateOwned').checked);\r\n" +
            "\r\n" +
            "  var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "  var rawItems = [];\r\n" +
            "  var compass = ['N', 'E', 'S', 'W'];\r\n" +
            "  for (var i = 0; i < rows.length; i++) {\r\n" +
            "    var tr = rows[i];\r\n" +
            "    if (!tr) continue;\r\n" +
            "    var chk = (typeof tr.querySelector === 'function') ? tr.querySelector('.we-row-chk') : null;\r\n" +
            "    if (!chk || !chk.checked) continue;\r\n" +
            "    var wid = String(tr.getAttribute('data-wall-id') || chk.value || '').trim();\r\n" +
            "    if (!wid) continue;\r\n" +
            "    var lvlName = String(tr.getAttribute('data-level') || '').trim();\r\n" +
            "    if (lvlName === '-') lvlName = '';\r\n" +
            "    var lvlElevFt = Number(tr.getAttribute('data-level-elev'));\r\n" +
            "    if (!Number.isFinite(lvlElevFt)) lvlElevFt = 0;\r\n" +
            "    var lenM = Number(tr.getAttribute('data-len'));\r\n" +
            "    var hM = Number(tr.getAttribute('data-h'));\r\n" +
            "    lenM = (Number.isFinite(lenM) && lenM > 0.1) ? lenM : 3.5;\r\n" +
            "    hM = (Number.isFinite(hM) && hM > 0.1) ? hM : 3.0;\r\n" +
            "    var cropW = Math.max(400, lenM * 1000 + leftOff + rightOff);\r\n" +
            "    var cropH = Math.max(400, hM * 1000 + topOff + bottomOff);\r\n" +
            "    var nameInp = (typeof tr.querySelector === 'function') ? tr.querySelector('.we-name-input') : null;\r\n" +
            "    var baseTitle = (nameInp && nameInp.value) ? String(nameInp.value).trim() : String(tr.getAttribute('data-name') || ('Wall ' + wid));\r\n" +
            "\r\n" +
            "    if (!isRoomMode) {\r\n" +
            "      if (wallSideMode === 'both') {\r\n" +
            "        rawItems.push({\r\n" +
            "          slot_key: wid + '_F',\r\n" +
            "          wall_id: wid,\r\n" +
            "          view_title: (baseTitle || ('Wall ' + wid)) + ' (A)',\r\n" +
            "          level_name: lvlName,\r\n" +
            "          level_elev_ft: lvlElevFt,\r\n" +
            "          crop_width_mm: cropW,\r\n" +
            "          crop_height_mm: cropH\r\n" +
            "        });\r\n" +
            "        rawItems.push({\r\n" +
            "          slot_key: wid + '_B',\r\n" +
            "          wall_id: wid,\r\n" +
            "          view_title: (baseTitle || ('Wall ' + wid)) + ' (B)',\r\n" +
            "          level_name: lvlName,\r\n" +
            "          level_elev_ft: lvlElevFt,\r\n" +
            "          crop_width_mm: cropW,\r\n" +
            "          crop_height_mm: cropH\r\n" +
            "        });\r\n" +
            "      } else {\r\n" +
            "        rawItems.push({\r\n" +
            "          slot_key: wid,\r\n" +
            "          wall_id: wid,\r\n" +
            "          view_title: baseTitle || ('Wall ' + wid),\r\n" +
            "          level_name: lvlName,\r\n" +
            "          level_elev_ft: lvlElevFt,\r\n" +
            "          crop_width_mm: cropW,\r\n" +
            "          crop_height_mm: cropH\r\n" +
            "        });\r\n" +
            "      }\r\n" +
            "    } else {\r\n" +
            "      var missingRaw = String(tr.getAttribute('data-missing-dirs') || '');\r\n" +
            "      var dirSet = null;\r\n" +
            "      if (skipOwned && !updateOwned && missingRaw.trim()) {\r\n" +
            "        dirSet = {};\r\n" +
            "        var parts = missingRaw.split(',');\r\n" +
            "        for (var p = 0; p < parts.length; p++) {\r\n" +
            "          var dp = parts[p].trim().toUpperCase();\r\n" +
            "          if (dp) dirSet[dp] = true;\r\n" +
            "        }\r\n" +
            "      }\r\n" +
            "      var cleanBase = baseTitle.replace(/_?N\\/S\\/E\\/W$/i, '');\r\n" +
            "      for (var d = 0; d < compass.length; d++) {\r\n" +
            "        var dir = compass[d];\r\n" +
            "        if (dirSet && !dirSet[dir]) continue;\r\n" +
            "        rawItems.push({\r\n" +
            "          slot_key: wid + '_' + dir,\r\n" +
            "          wall_id: wid,\r\n" +
            "          view_title: cleanBase ? (cleanBase + '_' + dir) : ('IE_' + wid + '_' + dir),\r\n" +
            "          level_name: lvlName,\r\n" +
            "          level_elev_ft: lvlElevFt,\r\n" +
            "          crop_width_mm: cropW,\r\n" +
            "          crop_height_mm: cropH\r\n" +
            "        });\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var ordered = weOrderItems(rawItems);\r\n" +
            "  if (ordered.length > 0 && weSlotOrder.length === 0) {\r\n" +
            "    weSlotOrder = ordered.map(function (it) { return it.slot_key; });\r\n" +
            "  } else if (ordered.length > 0) {\r\n" +
            "    var presentMap = {};\r\n" +
            "    for (var m = 0; m < ordered.length; m++) presentMap[ordered[m].slot_key] = true;\r\n" +
            "    var synced = [];\r\n" +
            "    for (var o = 0; o < weSlotOrder.length; o++) {\r\n" +
            "      if (presentMap[weSlotOrder[o]]) synced.push(weSlotOrder[o]);\r\n" +
            "    }\r\n" +
            "    var inSynced = {};\r\n" +
            "    for (var s = 0; s < synced.length; s++) inSynced[synced[s]] = true;\r\n" +
            "    for (var m2 = 0; m2 < ordered.length; m2++) {\r\n" +
            "      if (!inSynced[ordered[m2].slot_key]) synced.push(ordered[m2].slot_key);\r\n" +
            "    }\r\n" +
            "    weSlotOrder = synced;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var levelGroups = [];\r\n" +
            "  if (groupByLevel && ordered.length > 0) {\r\n" +
            "    var grpMeta = {};\r\n" +
            "    for (var g = 0; g < ordered.length; g++) {\r\n" +
            "      var gk = (ordered[g].level_name || '').toLowerCase();\r\n" +
            "      if (!Object.prototype.hasOwnProperty.call(grpMeta, gk)) {\r\n" +
            "        grpMeta[gk] = { key: gk, level: ordered[g].level_name || '', minElev: ordered[g].level_elev_ft || 0, firstIdx: g, items: [] };\r\n" +
            "      } else if ((ordered[g].level_elev_ft || 0) < grpMeta[gk].minElev) {\r\n" +
            "        grpMeta[gk].minElev = ordered[g].level_elev_ft || 0;\r\n" +
            "      }\r\n" +
            "      grpMeta[gk].items.push(ordered[g]);\r\n" +
            "    }\r\n" +
            "    for (var gKey in grpMeta) {\r\n" +
            "      if (Object.prototype.hasOwnProperty.call(grpMeta, gKey)) levelGroups.push(grpMeta[gKey]);\r\n" +
            "    }\r\n" +
            "    levelGroups.sort(function (a, b) {\r\n" +
            "      if (Math.abs(a.minElev - b.minElev) > 1e-6) return a.minElev - b.minElev;\r\n" +
            "      return a.firstIdx - b.firstIdx;\r\n" +
            "    });\r\n" +
            "  } else if (ordered.length > 0) {\r\n" +
            "    levelGroups.push({ level: '', items: ordered });\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var buckets = {};\r\n" +
            "  var pageLevelByRawSheet = {};\r\n" +
            "  var pageIsPlanByRawSheet = {};\r\n" +
            "  var groupRecords = [];\r\n" +
            "  var nextRawSheet = 1;\r\n" +
            "  var globalOrderIdx = 0;\r\n" +
            "\r\n" +
            "  for (var li = 0; li < levelGroups.length; li++) {\r\n" +
            "    var grp = levelGroups[li];\r\n" +
            "    if (planMode === 'dedicated_per_level') {\r\n" +
            "      var planRawIdx = nextRawSheet++;\r\n" +
            "      pageIsPlanByRawSheet[planRawIdx] = true;\r\n" +
            "      pageLevelByRawSheet[planRawIdx] = grp.level;\r\n" +
            "    }\r\n" +
            "    var curSheet = nextRawSheet;\r\n" +
            "    var grpRawSheets = [curSheet];\r\n" +
            "    pageLevelByRawSheet[curSheet] = grp.level;\r\n" +
            "    if (!buckets[curSheet]) buckets[curSheet] = [];\r\n" +
            "\r\n" +
            "    var curRow = 1;\r\n" +
            "    var curCol = 0;\r\n" +
            "    var curX = usableL;\r\n" +
            "    var curTopY = usableTop;\r\n" +
            "    var rowMaxH = 0;\r\n" +
            "\r\n" +
            "    if (planMode === 'same_sheet_keyplan') {\r\n" +
            "      var kpW = Math.round(Math.max(70, Math.min(usableW * 0.42, usableW * 0.34)) * 100) / 100;\r\n" +
            "      var kpH = Math.round(Math.max(55, Math.min(usableH * 0.45, usableH * 0.36)) * 100) / 100;\r\n" +
            "      var kpCx = Math.round((usableL + kpW * 0.5) * 100) / 100;\r\n" +
            "      var kpCy = Math.round((usableTop - kpH * 0.5) * 100) / 100;\r\n" +
            "      var kpTitle = grp.level ? (grp.level + ' - Floor Plan (1:' + planScale + ')') : ('Floor Plan (1:' + planScale + ')');\r\n" +
            "      buckets[curSheet].push({\r\n" +
            "        slot_key: '__PLAN__' + (grp.level || 'ALL'),\r\n" +
            "        wall_id: 'PLAN',\r\n" +
            "        view_title: kpTitle,\r\n" +
            "        level_name: grp.level,\r\n" +
            "        is_plan_view: true,\r\n" +
            "        order_index: 0,\r\n" +
            "        sheet_index: curSheet,\r\n" +
            "        row_index: 1,\r\n" +
            "        column_index: 1,\r\n" +
            "        box_width_mm: kpW,\r\n" +
            "        box_height_mm: kpH,\r\n" +
            "        center_x_mm: kpCx,\r\n" +
            "        center_y_mm: kpCy,\r\n" +
            "        is_custom: false\r\n" +
            "      });\r\n" +
            "      curCol = 1;\r\n" +
            "      curX = usableL + kpW + gap;\r\n" +
            "      rowMaxH = kpH;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    for (var idx = 0; idx < grp.items.length; idx++) {\r\n" +
            "      var it = grp.items[idx];\r\n" +
            "      globalOrderIdx++;\r\n" +
            "      var boxW = Math.max(24, Math.min(usableW, Math.round((it.crop_width_mm / scale + 8) * 100) / 100));\r\n" +
            "      var boxH = Math.max(24, Math.min(usableH, Math.round((it.crop_height_mm / scale + 14) * 100) / 100));\r\n" +
            "      if (curCol > 0 && (curX + boxW > usableL + usableW + 0.0001)) {\r\n" +
            "        curX = usableL;\r\n" +
            "        curTopY -= (rowMaxH + gap);\r\n" +
            "        curRow++;\r\n" +
            "        curCol = 0;\r\n" +
            "        rowMaxH = 0;\r\n" +
            "      }\r\n" +
            "      if ((curRow > 1 || curCol > 0) && (curTopY - boxH < usableB - 0.0001)) {\r\n" +
            "        curSheet = ++nextRawSheet;\r\n" +
            "        pageLevelByRawSheet[curSheet] = grp.level;\r\n" +
            "        grpRawSheets.push(curSheet);\r\n" +
            "        if (!buckets[curSheet]) buckets[curSheet] = [];\r\n" +
            "        curX = usableL;\r\n" +
            "        curTopY = usableTop;\r\n" +
            "        curRow = 1;\r\n" +
            "        curCol = 0;\r\n" +
            "        rowMaxH = 0;\r\n" +
            "      }\r\n" +
            "      curCol++;\r\n" +
            "      var halfW = Math.min(boxW * 0.5, usableW * 0.5);\r\n" +
            "      var halfH = Math.min(boxH * 0.5, usableH * 0.5);\r\n" +
            "      var cx = weClamp(curX + boxW * 0.5, usableL + halfW, usableL + usableW - halfW);\r\n" +
            "      var cy = weClamp(curTopY - boxH * 0.5, usableB + halfH, usableTop - halfH);\r\n" +
            "\r\n" +
            "      buckets[curSheet].push({\r\n" +
            "        slot_key: it.slot_key,\r\n" +
            "        wall_id: it.wall_id,\r\n" +
            "        view_title: it.view_title,\r\n" +
            "        level_name: grp.level,\r\n" +
            "        is_plan_view: false,\r\n" +
            "        order_index: globalOrderIdx,\r\n" +
            "        sheet_index: curSheet,\r\n" +
            "        row_index: curRow,\r\n" +
            "        column_index: curCol,\r\n" +
            "        box_width_mm: boxW,\r\n" +
            "        box_height_mm: boxH,\r\n" +
            "        center_x_mm: Math.round(cx * 100) / 100,\r\n" +
            "        center_y_mm: Math.round(cy * 100) / 100,\r\n" +
            "        is_custom: false\r\n" +
            "      });\r\n" +
            "      curX += boxW + gap;\r\n" +
            "      if (boxH > rowMaxH) rowMaxH = boxH;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    groupRecords.push({ level: grp.level, rawSheets: grpRawSheets });\r\n" +
            "    nextRawSheet = curSheet + 1;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  // Apply slot overrides (preserving level isolation when groupByLevel is enabled)\r\n" +
            "  var allPlaced = [];\r\n" +
            "  for (var bKey in buckets) {\r\n" +
            "    if (Object.prototype.hasOwnProperty.call(buckets, bKey)) {\r\n" +
            "      for (var bi = 0; bi < buckets[bKey].length; bi++) allPlaced.push(buckets[bKey][bi]);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  for (var ai = 0; ai < allPlaced.length; ai++) {\r\n" +
            "    var slot = allPlaced[ai];\r\n" +
            "    var ov = weSlotOverrides[slot.slot_key];\r\n" +
            "    if (!ov) continue;\r\n" +
            "    if (ov.sheet_index && ov.sheet_index >= 1 && ov.sheet_index !== slot.sheet_index) {\r\n" +
            "      var targetPg = Math.max(1, Math.round(ov.sheet_index));\r\n" +
            "      var targetKnownLevel = Object.prototype.hasOwnProperty.call(pageLevelByRawSheet, targetPg) ? pageLevelByRawSheet[targetPg] : null;\r\n" +
            "      var levelOk = !pageIsPlanByRawSheet[targetPg] && (!groupByLevel || targetKnownLevel === null || targetKnownLevel.toLowerCase() === String(slot.level_name || '').toLowerCase());\r\n" +
            "      if (levelOk) {\r\n" +
            "        var oldBucket = buckets[slot.sheet_index] || [];\r\n" +
            "        var filteredOld = [];\r\n" +
            "        for (var oi = 0; oi < oldBucket.length; oi++) {\r\n" +
            "          if (oldBucket[oi] !== slot) filteredOld.push(oldBucket[oi]);\r\n" +
            "        }\r\n" +
            "        buckets[slot.sheet_index] = filteredOld;\r\n" +
            "        slot.sheet_index = targetPg;\r\n" +
            "        if (!buckets[targetPg]) {\r\n" +
            "          buckets[targetPg] = [];\r\n" +
            "          pageLevelByRawSheet[targetPg] = slot.level_name || '';\r\n" +
            "          for (var gi = 0; gi < groupRecords.length; gi++) {\r\n" +
            "            if (groupRecords[gi].level.toLowerCase() === String(slot.level_name || '').toLowerCase()) {\r\n" +
            "              groupRecords[gi].rawSheets.push(targetPg);\r\n" +
            "              break;\r\n" +
            "            }\r\n" +
            "          }\r\n" +
            "        }\r\n" +
            "        buckets[targetPg].push(slot);\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "    var hw = Math.min(slot.box_width_mm * 0.5, usableW * 0.5);\r\n" +
            "    var hh = Math.min(slot.box_height_mm * 0.5, usableH * 0.5);\r\n" +
            "    var tx = (ov.normalized_x != null && Number.isFinite(Number(ov.normalized_x)))\r\n" +
            "      ? usableL + weClamp(Number(ov.normalized_x), 0, 1) * usableW\r\n" +
            "      : (ov.center_x_mm != null && Number.isFinite(Number(ov.center_x_mm)) ? Number(ov.center_x_mm) : slot.center_x_mm);\r\n" +
            "    var ty = (ov.normalized_y != null && Number.isFinite(Number(ov.normalized_y)))\r\n" +
            "      ? usableB + weClamp(Number(ov.normalized_y), 0, 1) * usableH\r\n" +
            "      : (ov.center_y_mm != null && Number.isFinite(Number(ov.center_y_mm)) ? Number(ov.center_y_mm) : slot.center_y_mm);\r\n" +
            "    slot.center_x_mm = Math.round(weClamp(tx, usableL + hw, usableL + usableW - hw) * 100) / 100;\r\n" +
            "    slot.center_y_mm = Math.round(weClamp(ty, usableB + hh, usableTop - hh) * 100) / 100;\r\n" +
            "    slot.is_custom = true;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var existingNums = Array.isArray(weSheetState.existing_sheet_numbers) ? weSheetState.existing_sheet_numbers : [];\r\n" +
            "  var usedLookup = {};\r\n" +
            "  for (var ei = 0; ei < existingNums.length; ei++) {\r\n" +
            "    usedLookup[String(existingNums[ei] || '').toLowerCase()] = true;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var pages = [];\r\n" +
            "  var hasAnyOverlap = false;\r\n" +
            "  var elevSeq = 0;\r\n" +
            "  var planSeq = 0;\r\n" +
            "  var planSheetCount = 0;\r\n" +
            "\r\n" +
            "  for (var gi2 = 0; gi2 < groupRecords.length; gi2++) {\r\n" +
            "    var rec = groupRecords[gi2];\r\n" +
            "    var nonEmptyRaw = [];\r\n" +
            "    var seenRaw = {};\r\n" +
            "    rec.rawSheets.sort(function (a, b) { return a - b; });\r\n" +
            "    for (var ri = 0; ri < rec.rawSheets.length; ri++) {\r\n" +
            "      var rk = rec.rawSheets[ri];\r\n" +
            "      if (!seenRaw[rk] && buckets[rk] && buckets[rk].length > 0) {\r\n" +
            "        seenRaw[rk] = true;\r\n" +
            "        nonEmptyRaw.push(rk);\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "    if (nonEmptyRaw.length === 0) continue;\r\n" +
            "\r\n" +
            "    if (planMode === 'dedicated_per_level') {\r\n" +
            "      planSeq++;\r\n" +
            "      planSheetCount++;\r\n" +
            "      var pgNumP = pages.length + 1;\r\n" +
            "      var kpW2 = Math.round(usableW * 0.76 * 100) / 100;\r\n" +
            "      var kpH2 = Math.round(usableH * 0.78 * 100) / 100;\r\n" +
            "      var kpCx2 = Math.round((usableL + usableW * 0.5) * 100) / 100;\r\n" +
            "      var kpCy2 = Math.round((usableB + usableH * 0.5) * 100) / 100;\r\n" +
            "      pages.push({\r\n" +
            "        sheet_index: pgNumP,\r\n" +
            "        sheet_number: weFormatTemplateSheetNumber(sheetNumTpl, prefix, rec.level, 1, usedLookup, true),\r\n" +
            "        sheet_name: rec.level ? (rec.level + ' - Key Plan') : 'Key Plan',\r\n" +
            "        level_name: rec.level,\r\n" +
            "        is_plan_sheet: true,\r\n" +
            "        sheet_width_mm: sw,\r\n" +
            "        sheet_height_mm: sh,\r\n" +
            "        usable_left_mm: usableL,\r\n" +
            "        usable_bottom_mm: usableB,\r\n" +
            "        usable_width_mm: usableW,\r\n" +
            "        usable_height_mm: usableH,\r\n" +
            "        titleblock_strip_mm: stripW,\r\n" +
            "        has_overlap: false,\r\n" +
            "        slots: [{\r\n" +
            "          slot_key: '__PLAN__' + (rec.level || 'ALL'),\r\n" +
            "          wall_id: 'PLAN',\r\n" +
            "          view_title: rec.level ? (rec.level + ' - Floor Plan (1:' + planScale + ')') : ('Floor Plan (1:' + planScale + ')'),\r\n" +
            "          level_name: rec.level,\r\n" +
            "          is_plan_view: true,\r\n" +
            "          order_index: 'P',\r\n" +
            "          sheet_index: pgNumP,\r\n" +
            "          row_index: 1,\r\n" +
            "          column_index: 1,\r\n" +
            "          box_width_mm: kpW2,\r\n" +
            "          box_height_mm: kpH2,\r\n" +
            "          center_x_mm: kpCx2,\r\n" +
            "          center_y_mm: kpCy2,\r\n" +
            "          is_custom: false\r\n" +
            "        }]\r\n" +
            "      });\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    var levelPageNo = 0;\r\n" +
            "    for (var pi = 0; pi < nonEmptyRaw.length; pi++) {\r\n" +
            "      var list = buckets[nonEmptyRaw[pi]];\r\n" +
            "      var pgNum = pages.length + 1;\r\n" +
            "      elevSeq++;\r\n" +
            "      levelPageNo++;\r\n" +
            "      for (var si = 0; si < list.length; si++) list[si].sheet_index = pgNum;\r\n" +
            "      var overlap = weHasAnyOverlap(list, 1.5);\r\n" +
            "      if (overlap) hasAnyOverlap = true;\r\n" +
            "      var baseName = isRoomMode ? 'Room Elevations' : 'Wall Elevations';\r\n" +
            "      var pgTitle = (groupByLevel && rec.level)\r\n" +
            "        ? (baseName + ' - ' + rec.level + ' (' + levelPageNo + ')')\r\n" +
            "        : (baseName + ' (' + pgNum + ')');\r\n" +
            "      pages.push({\r\n" +
            "        sheet_index: pgNum,\r\n" +
            "        sheet_number: weFormatTemplateSheetNumber(sheetNumTpl, prefix, rec.level, (groupByLevel && sheetNumTpl) ? levelPageNo : (startNum + elevSeq - 1), usedLookup, false),\r\n" +
            "        sheet_name: pgTitle,\r\n" +
            "        level_name: rec.level,\r\n" +
            "        is_plan_sheet: false,\r\n" +
            "        sheet_width_mm: sw,\r\n" +
            "        sheet_height_mm: sh,\r\n" +
            "        usable_left_mm: usableL,\r\n" +
            "        usable_bottom_mm: usableB,\r\n" +
            "        usable_width_mm: usableW,\r\n" +
            "        usable_height_mm: usableH,\r\n" +
            "        titleblock_strip_mm: stripW,\r\n" +
            "        has_overlap: overlap,\r\n" +
            "        slots: list\r\n" +
            "      });\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  return {\r\n" +
            "    view_scale: scale,\r\n" +
            "    gap_mm: gap,\r\n" +
            "    total_views: ordered.length,\r\n" +
            "    total_sheets: pages.length,\r\n" +
            "    plan_sheet_count: planSheetCount,\r\n" +
            "    group_by_level: groupByLevel,\r\n" +
            "    plan_sheet_mode: planMode,\r\n" +
            "    sheet_number_template: sheetNumTpl,\r\n" +
            "    has_any_overlap: hasAnyOverlap,\r\n" +
            "    sheets: pages\r\n" +
            "  };\r\n" +
            "}\r\n" +
            "\r\n" +
            "function toggleWeSheetMode() {\r\n" +
            "  var chk = document.getElementById('wePlaceSheet');\r\n" +
            "  if (chk) {\r\n" +
            "    chk.checked = !chk.checked;\r\n" +
            "  }\r\n" +
            "  weSheetPreviewCollapsed = chk ? !chk.checked : false;\r\n" +
            "  syncWeSheetModeUi();\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "}\r\n" +
            "\r\n" +
            "function toggleWeSheetPreviewVisibility() {\r\n" +
            "  weSheetPreviewCollapsed = !weSheetPreviewCollapsed;\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "}\r\n" +
            "\r\n" +
            "function createWeViewsAndPlaceOnSheets() {\r\n" +
            "  var chk = document.getElementById('wePlaceSheet');\r\n" +
            "  if (chk) chk.checked = true;\r\n" +
            "  weSheetPreviewCollapsed = false;\r\n" +
            "  syncWeSheetModeUi();\r\n" +
            "  return runWeStudioAction('create_views');\r\n" +
            "}\r\n" +
            "\r\n" +
            "function syncWeSheetModeUi() {\r\n" +
            "  var chk = document.getElementById('wePlaceSheet');\r\n" +
            "  var isOn = !!(chk && chk.checked);\r\n" +
            "  var btn = document.getElementById('weSheetModeBtn');\r\n" +
            "  if (btn && btn.classList) {\r\n" +
            "    btn.classList.toggle('active', isOn);\r\n" +
            "  }\r\n" +
            "  var lbl = document.getElementById('weSheetModeBtnLabel');\r\n" +
            "  if (lbl) {\r\n" +
            "    lbl.textContent = isOn ? weT('Paftaya Ekleme Modu: AÇIK', 'Sheet Placement Mode: ON') : weT('Paftaya Ekleme Modu: KAPALI', 'Sheet Placement Mode: OFF');\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "\r\n" +
            "function selectWeSheetPage(pageIdx) {\r\n" +
            "  var next = Math.round(Number(pageIdx) || 1);\r\n" +
            "  if (weLastSheetPlan && weLastSheetPlan.total_sheets > 0) {\r\n" +
            "    next = weClamp(next, 1, weLastSheetPlan.total_sheets);\r\n" +
            "  } else {\r\n" +
            "    next = 1;\r\n" +
            "  }\r\n" +
            "  weActiveSheetPage = next;\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "  return weActiveSheetPage;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weRecordOverride(slotKey, sheetIndex, cxMm, cyMm, usableL, usableB, usableW, usableH) {\r\n" +
            "  var k = String(slotKey || '').trim();\r\n" +
            "  if (!k) return;\r\n" +
            "  weSlotOverrides[k] = {\r\n" +
            "    slot_key: k,\r\n" +
            "    sheet_index: Math.max(1, Math.round(Number(sheetIndex) || 1)),\r\n" +
            "    normalized_x: Math.round(weClamp((cxMm - usableL) / Math.max(1, usableW), 0, 1) * 1000000) / 1000000,\r\n" +
            "    normalized_y: Math.round(weClamp((cyMm - usableB) / Math.max(1, usableH), 0, 1) * 1000000) / 1000000,\r\n" +
            "    center_x_mm: Math.round(cxMm * 100) / 100,\r\n" +
            "    center_y_mm: Math.round(cyMm * 100) / 100\r\n" +
            "  };\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weFindSlotInPlan(plan, slotKey) {\r\n" +
            "  if (!plan || !Array.isArray(plan.sheets)) return null;\r\n" +
            "  var target = String(slotKey || '').toLowerCase();\r\n" +
            "  for (var i = 0; i < plan.sheets.length; i++) {\r\n" +
            "    var pg = plan.sheets[i];\r\n" +
            "    for (var j = 0; j < pg.slots.length; j++) {\r\n" +
            "      if (String(pg.slots[j].slot_key || '').toLowerCase() === target) {\r\n" +
            "        return { page: pg, slot: pg.slots[j] };\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return null;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function swapWeSheetSlots(keyA, keyB) {\r\n" +
            "  var kA = String(keyA || '').trim();\r\n" +
            "  var kB = String(keyB || '').trim();\r\n" +
            "  if (!kA || !kB || kA.toLowerCase() === kB.toLowerCase()) return false;\r\n" +
            "  var plan = weLastSheetPlan || buildWeSheetPlanFromDom();\r\n" +
            "  var foundA = weFindSlotInPlan(plan, kA);\r\n" +
            "  var foundB = weFindSlotInPlan(plan, kB);\r\n" +
            "  if (!foundA || !foundB) return false;\r\n" +
            "  if (foundA.slot.is_plan_view || foundB.slot.is_plan_view) return false;\r\n" +
            "\r\n" +
            "  if (plan.group_by_level && String(foundA.page.level_name || '').toLowerCase() !== String(foundB.page.level_name || '').toLowerCase()) {\r\n" +
            "    weShowStatus('Kat bazli paftalama acikken farkli katlardaki gorunusler ayni paftada yer degistirilemez.', true);\r\n" +
            "    return false;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var customA = !!weSlotOverrides[foundA.slot.slot_key];\r\n" +
            "  var customB = !!weSlotOverrides[foundB.slot.slot_key];\r\n" +
            "  if (!customA && !customB) {\r\n" +
            "    var idxA = -1, idxB = -1;\r\n" +
            "    for (var i = 0; i < weSlotOrder.length; i++) {\r\n" +
            "      if (weSlotOrder[i].toLowerCase() === foundA.slot.slot_key.toLowerCase()) idxA = i;\r\n" +
            "      if (weSlotOrder[i].toLowerCase() === foundB.slot.slot_key.toLowerCase()) idxB = i;\r\n" +
            "    }\r\n" +
            "    if (idxA >= 0 && idxB >= 0 && idxA !== idxB) {\r\n" +
            "      var tmp = weSlotOrder[idxA];\r\n" +
            "      weSlotOrder[idxA] = weSlotOrder[idxB];\r\n" +
            "      weSlotOrder[idxB] = tmp;\r\n" +
            "      weShowStatus('Gorunus sirasi degistirildi: ' + foundA.slot.view_title + ' <-> ' + foundB.slot.view_title + ' (Sol Ust -> Yatay -> Alt Satir yeniden yerlestirildi).', false);\r\n" +
            "      renderWeSheetPreview();\r\n" +
            "      return true;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var pgA = foundA.page, slA = foundA.slot;\r\n" +
            "  var pgB = foundB.page, slB = foundB.slot;\r\n" +
            "  var hwA = Math.min(slA.box_width_mm * 0.5, pgB.usable_width_mm * 0.5);\r\n" +
            "  var hhA = Math.min(slA.box_height_mm * 0.5, pgB.usable_height_mm * 0.5);\r\n" +
            "  var hwB = Math.min(slB.box_width_mm * 0.5, pgA.usable_width_mm * 0.5);\r\n" +
            "  var hhB = Math.min(slB.box_height_mm * 0.5, pgA.usable_height_mm * 0.5);\r\n" +
            "\r\n" +
            "  var newAX = weClamp(slB.center_x_mm, pgB.usable_left_mm + hwA, pgB.usable_left_mm + pgB.usable_width_mm - hwA);\r\n" +
            "  var newAY = weClamp(slB.center_y_mm, pgB.usable_bottom_mm + hhA, pgB.usable_bottom_mm + pgB.usable_height_mm - hhA);\r\n" +
            "  var newBX = weClamp(slA.center_x_mm, pgA.usable_left_mm + hwB, pgA.usable_left_mm + pgA.usable_width_mm - hwB);\r\n" +
            "  var newBY = weClamp(slA.center_y_mm, pgA.usable_bottom_mm + hhB, pgA.usable_bottom_mm + pgA.usable_height_mm - hhB);\r\n" +
            "\r\n" +
            "  weRecordOverride(slA.slot_key, pgB.sheet_index, newAX, newAY, pgB.usable_left_mm, pgB.usable_bottom_mm, pgB.usable_width_mm, pgB.usable_height_mm);\r\n" +
            "  weRecordOverride(slB.slot_key, pgA.sheet_index, newBX, newBY, pgA.usable_left_mm, pgA.usable_bottom_mm, pgA.usable_width_mm, pgA.usable_height_mm);\r\n" +
            "  weShowStatus('Gorunus konumlari takas edildi: ' + slA.view_title + ' <-> ' + slB.view_title + '.', false);\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function moveWeSheetSlot(slotKey, targetXMm, targetYMm, snapMm) {\r\n" +
            "  var plan = weLastSheetPlan || buildWeSheetPlanFromDom();\r\n" +
            "  var found = weFindSlotInPlan(plan, slotKey);\r\n" +
            "  if (!found) return false;\r\n" +
            "  var pg = found.page;\r\n" +
            "  var sl = found.slot;\r\n" +
            "  var grid = Number(snapMm || 0);\r\n" +
            "  var cx = Number(targetXMm);\r\n" +
            "  var cy = Number(targetYMm);\r\n" +
            "  if (!Number.isFinite(cx) || !Number.isFinite(cy)) return false;\r\n" +
            "  if (grid > 0) {\r\n" +
            "    cx = Math.round(cx / grid) * grid;\r\n" +
            "    cy = Math.round(cy / grid) * grid;\r\n" +
            "  }\r\n" +
            "  var hw = Math.min(sl.box_width_mm * 0.5, pg.usable_width_mm * 0.5);\r\n" +
            "  var hh = Math.min(sl.box_height_mm * 0.5, pg.usable_height_mm * 0.5);\r\n" +
            "  cx = weClamp(cx, pg.usable_left_mm + hw, pg.usable_left_mm + pg.usable_width_mm - hw);\r\n" +
            "  cy = weClamp(cy, pg.usable_bottom_mm + hh, pg.usable_bottom_mm + pg.usable_height_mm - hh);\r\n" +
            "  weRecordOverride(sl.slot_key, pg.sheet_index, cx, cy, pg.usable_left_mm, pg.usable_bottom_mm, pg.usable_width_mm, pg.usable_height_mm);\r\n" +
            "  weShowStatus(sl.view_title + ' tasindi (' + Math.round(cx) + ', ' + Math.round(cy) + ' mm).', false);\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function moveWeSlotToSheet(slotKey, targetSheetIdx) {\r\n" +
            "  var plan = weLastSheetPlan || buildWeSheetPlanFromDom();\r\n" +
            "  var found = weFindSlotInPlan(plan, slotKey);\r\n" +
            "  if (!found || found.slot.is_plan_view) return false;\r\n" +
            "  var targetIdx = weClamp(Math.round(Number(targetSheetIdx) || 1), 1, Math.max(1, plan.total_sheets));\r\n" +
            "  var targetPage = plan.sheets[targetIdx - 1];\r\n" +
            "  if (!targetPage || targetPage.is_plan_sheet) return false;\r\n" +
            "  if (plan.group_by_level && String(targetPage.level_name || '').toLowerCase() !== String(found.page.level_name || '').toLowerCase()) {\r\n" +
            "    weShowStatus('Kat bazli paftalama acik: gorunus yalniz kendi katindaki paftalara tasinabilir.', true);\r\n" +
            "    return false;\r\n" +
            "  }\r\n" +
            "  var sl = found.slot;\r\n" +
            "  var hw = Math.min(sl.box_width_mm * 0.5, targetPage.usable_width_mm * 0.5);\r\n" +
            "  var hh = Math.min(sl.box_height_mm * 0.5, targetPage.usable_height_mm * 0.5);\r\n" +
            "  var cx = targetPage.usable_left_mm + targetPage.usable_width_mm * 0.5;\r\n" +
            "  var cy = targetPage.usable_bottom_mm + targetPage.usable_height_mm - hh - 4;\r\n" +
            "  cx = weClamp(cx, targetPage.usable_left_mm + hw, targetPage.usable_left_mm + targetPage.usable_width_mm - hw);\r\n" +
            "  cy = weClamp(cy, targetPage.usable_bottom_mm + hh, targetPage.usable_bottom_mm + targetPage.usable_height_mm - hh);\r\n" +
            "  weRecordOverride(sl.slot_key, targetIdx, cx, cy, targetPage.usable_left_mm, targetPage.usable_bottom_mm, targetPage.usable_width_mm, targetPage.usable_height_mm);\r\n" +
            "  weActiveSheetPage = targetIdx;\r\n" +
            "  weShowStatus(sl.view_title + ' -> ' + targetPage.sheet_number + ' paftasina tasindi.', false);\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function resetWeSheetLayout() {\r\n" +
            "  weSlotOrder = [];\r\n" +
            "  weSlotOverrides = {};\r\n" +
            "  weActiveSheetPage = 1;\r\n" +
            "  weShowStatus('Pafta yerlesimi Sol Ust -> Yatay -> Alt Satir otomatik duzenine sifirlandi.', false);\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "  return true;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function renderWeSheetPreview() {\r\n" +
            "  var plan = buildWeSheetPlanFromDom();\r\n" +
            "  weLastSheetPlan = plan;\r\n" +
            "\r\n" +
            "  var kpiSheetsEl = document.getElementById('weKpiSheets');\r\n" +
            "  if (kpiSheetsEl) kpiSheetsEl.textContent = String(plan.total_sheets);\r\n" +
            "  var kpiScaleLbl = document.getElementById('weKpiScaleLbl');\r\n" +
            "  if (kpiScaleLbl) kpiScaleLbl.textContent = weT('Tahmini Pafta (1:' + plan.view_scale + ')', 'Est. Sheets (1:' + plan.view_scale + ')');\r\n" +
            "\r\n" +
            "  var sumEl = document.getElementById('weSheetSummaryBadge');\r\n" +
            "  if (sumEl) {\r\n" +
            "    var planInfo = plan.plan_sheet_count > 0 ? (' + ' + plan.plan_sheet_count + ' Plan') : '';\r\n" +
            "    sumEl.textContent = plan.total_views + ' ' + weT('Görünüş', 'Views') + ' / ' + plan.total_sheets + ' ' + weT('Pafta', 'Sheets') + planInfo + ' (1:' + plan.view_scale + ')' + (plan.has_any_overlap ? weT(' [Çakışma Uyarısı]', ' [Overlap Warning]') : '');\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var lvlSumEl = document.getElementById('weSheetLevelSummary');\r\n" +
            "  if (lvlSumEl) {\r\n" +
            "    if (!plan.sheets || plan.sheets.length === 0) {\r\n" +
            "      lvlSumEl.innerHTML = '';\r\n" +
            "    } else {\r\n" +
            "      var lvlOrder = [];\r\n" +
            "      var lvlMap = {};\r\n" +
            "      for (var ls = 0; ls < plan.sheets.length; ls++) {\r\n" +
            "        var pg = plan.sheets[ls];\r\n" +
            "        var lName = String(pg.level_name || weT('Genel', 'General'));\r\n" +
            "        var lk = lName.toLowerCase();\r\n" +
            "        if (!Object.prototype.hasOwnProperty.call(lvlMap, lk)) {\r\n" +
            "          lvlMap[lk] = { name: lName, firstIdx: pg.sheet_index, plans: 0, elevs: 0, views: 0 };\r\n" +
            "          lvlOrder.push(lk);\r\n" +
            "        }\r\n" +
            "        if (pg.is_plan_sheet) {\r\n" +
            "          lvlMap[lk].plans++;\r\n" +
            "        } else {\r\n" +
            "          lvlMap[lk].elevs++;\r\n" +
            "          for (var sl = 0; sl < pg.slots.length; sl++) {\r\n" +
            "            if (!pg.slots[sl].is_plan_view) lvlMap[lk].views++;\r\n" +
            "          }\r\n" +
            "        }\r\n" +
            "      }\r\n" +
            "      var chips = [];\r\n" +
            "      for (var lo = 0; lo < lvlOrder.length; lo++) {\r\n" +
            "        var st = lvlMap[lvlOrder[lo]];\r\n" +
            "        var desc = [];\r\n" +
            "        if (st.plans > 0) desc.push(st.plans + ' Plan');\r\n" +
            "        if (st.elevs > 0) desc.push(st.elevs + ' ' + weT('Pafta', 'Sheet'));\r\n" +
            "        chips.push('<button type=\"button\" class=\"sheet-lvl-chip\" onclick=\"selectWeSheetPage(' + st.firstIdx + ')\">' +\r\n" +
            "          weXmlEsc(st.name) + ': ' + weXmlEsc(desc.join(' + ')) + ' (' + st.views + ' ' + weXmlEsc(weT('Görünüş', 'Views')) + ')</button>');\r\n" +
            "      }\r\n" +
            "      lvlSumEl.innerHTML = chips.join('');\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var panelBody = document.getElementById('weSheetPreviewBody');\r\n" +
            "  if (panelBody && panelBody.style) {\r\n" +
            "    panelBody.style.display = weSheetPreviewCollapsed ? 'none' : '';\r\n" +
            "  }\r\n" +
            "  var togBtn = document.getElementById('weToggleSheetPreviewBtn');\r\n" +
            "  if (togBtn) {\r\n" +
            "    togBtn.textContent = weSheetPreviewCollapsed ? weT('Önizlemeyi Aç', 'Show Preview') : weT('Gizle', 'Hide');\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  if (plan.total_sheets === 0) weActiveSheetPage = 1;\r\n" +
            "  else if (weActiveSheetPage > plan.total_sheets) weActiveSheetPage = plan.total_sheets;\r\n" +
            "  else if (weActiveSheetPage < 1) weActiveSheetPage = 1;\r\n" +
            "\r\n" +
            "  var tabsEl = document.getElementById('weSheetPageTabs');\r\n" +
            "  if (tabsEl) {\r\n" +
            "    if (plan.sheets.length === 0) {\r\n" +
            "      tabsEl.innerHTML = '';\r\n" +
            "    } else {\r\n" +
            "      var tabParts = [];\r\n" +
            "      for (var ti = 0; ti < plan.sheets.length; ti++) {\r\n" +
            "        var sp = plan.sheets[ti];\r\n" +
            "        var cls = 'we-sheet-tab' + (sp.sheet_index === weActiveSheetPage ? ' active' : '') + (sp.is_plan_sheet ? ' is-plan-sheet' : '') + (sp.has_overlap ? ' has-overlap' : '');\r\n" +
            "        var lvlTag = sp.level_name ? (' - ' + sp.level_name) : '';\r\n" +
            "        var roleTag = sp.is_plan_sheet ? ' [PLAN]' : (' (' + sp.slots.length + ')');\r\n" +
            "        tabParts.push('<button type=\"button\" class=\"' + cls + '\" data-sheet-page=\"' + sp.sheet_index + '\" onclick=\"selectWeSheetPage(' + sp.sheet_index + ')\">' +\r\n" +
            "          weXmlEsc(sp.sheet_number + lvlTag) + roleTag + '</button>');\r\n" +
            "      }\r\n" +
            "      tabsEl.innerHTML = tabParts.join('');\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var host = document.getElementById('weSheetSvgHost');\r\n" +
            "  if (!host) return;\r\n" +
            "  if (plan.sheets.length === 0) {\r\n" +
            "    host.innerHTML = '<div style=\"padding:28px;color:var(--muted);font-size:12.5px;text-align:center;\">' + weXmlEsc(weT('Pafta yerleşimi önizlemesi için tablodan en az 1 aday seçin.', 'Check at least one row to preview sheet layout.')) + '</div>';\r\n" +
            "    return;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var page = plan.sheets[weActiveSheetPage - 1] || plan.sheets[0];\r\n" +
            "  var sw = page.sheet_width_mm;\r\n" +
            "  var sh = page.sheet_height_mm;\r\n" +
            "  var stripX = sw - page.usable_bottom_mm - page.titleblock_strip_mm;\r\n" +
            "  var activeWid = weActiveRow ? String(weActiveRow.getAttribute('data-wall-id') || '') : '';\r\n" +
            "\r\n" +
            "  var svg = [];\r\n" +
            "  svg.push('<svg id=\"weSheetBlueprintSvg\" viewBox=\"0 0 ' + sw + ' ' + sh + '\" xmlns=\"http://www.w3.org/2000/svg\">');\r\n" +
            "  svg.push('<rect class=\"we-svg-sheet\" x=\"0\" y=\"0\" width=\"' + sw + '\" height=\"' + sh + '\" rx=\"2\"/>');\r\n" +
            "  svg.push('<rect class=\"we-svg-usable\" x=\"' + page.usable_left_mm + '\" y=\"' + page.usable_bottom_mm + '\" width=\"' + page.usable_width_mm + '\" height=\"' + page.usable_height_mm + '\"/>');\r\n" +
            "  svg.push('<rect class=\"we-svg-titleblock\" x=\"' + stripX.toFixed(1) + '\" y=\"' + page.usable_bottom_mm + '\" width=\"' + page.titleblock_strip_mm + '\" height=\"' + page.usable_height_mm + '\"/>');\r\n" +
            "  svg.push('<text class=\"we-svg-tb-text\" x=\"' + (stripX + page.titleblock_strip_mm * 0.5).toFixed(1) + '\" y=\"' + (sh * 0.5).toFixed(1) + '\" text-anchor=\"middle\">' + weXmlEsc(weT('ANTET', 'TITLEBLOCK')) + ' / ' + weXmlEsc(page.sheet_number + (page.level_name ? (' - ' + page.level_name) : '')) + '</text>');\r\n" +
            "\r\n" +
            "  for (var si = 0; si < page.slots.length; si++) {\r\n" +
            "    var slot = page.slots[si];\r\n" +
            "    var w = slot.box_width_mm;\r\n" +
            "    var h = slot.box_height_mm;\r\n" +
            "    var cx = slot.center_x_mm;\r\n" +
            "    var cySvg = sh - slot.center_y_mm;\r\n" +
            "    var x = cx - w * 0.5;\r\n" +
            "    var y = cySvg - h * 0.5;\r\n" +
            "    var gCls = 'we-svg-slot-group';\r\n" +
            "    if (slot.is_plan_view) gCls += ' is-plan-slot';\r\n" +
            "    if (slot.is_custom) gCls += ' is-custom';\r\n" +
            "    if (activeWid && slot.wall_id === activeWid) gCls += ' is-selected-wall';\r\n" +
            "    if (weSheetDragCtx && weSheetDragCtx.slotKey === slot.slot_key) gCls += ' is-dragging';\r\n" +
            "    if (weSheetDragCtx && weSheetDragCtx.dropTargetKey === slot.slot_key) gCls += ' is-drop-target';\r\n" +
            "\r\n" +
            "    var shortTitle = slot.view_title.length > 24 ? (slot.view_title.slice(0, 22) + '..') : slot.view_title;\r\n" +
            "    var badgeLabel = slot.is_plan_view ? 'P' : String(slot.order_index);\r\n" +
            "    svg.push('<g class=\"' + gCls + '\" data-slot-key=\"' + weXmlEsc(slot.slot_key) + '\" data-wall-id=\"' + weXmlEsc(slot.wall_id) + '\">');\r\n" +
            "    svg.push('<rect class=\"we-svg-slot\" x=\"' + x.toFixed(1) + '\" y=\"' + y.toFixed(1) + '\" width=\"' + w.toFixed(1) + '\" height=\"' + h.toFixed(1) + '\" rx=\"2.5\"/>');\r\n" +
            "    svg.push('<circle class=\"we-svg-order-badge\" cx=\"' + (x + 8).toFixed(1) + '\" cy=\"' + (y + 8).toFixed(1) + '\" r=\"6.2\"/>');\r\n" +
            "    svg.push('<text class=\"we-svg-order-text\" x=\"' + (x + 8).toFixed(1) + '\" y=\"' + (y + 8.3).toFixed(1) + '\" text-anchor=\"middle\" dominant-baseline=\"central\">' + badgeLabel + '</text>');\r\n" +
            "    svg.push('<text class=\"we-svg-slot-label\" x=\"' + cx.toFixed(1) + '\" y=\"' + (cySvg - 3).toFixed(1) + '\" text-anchor=\"middle\" dominant-baseline=\"central\">' + weXmlEsc(shortTitle) + '</text>');\r\n" +
            "    svg.push('<text class=\"we-svg-slot-sub\" x=\"' + cx.toFixed(1) + '\" y=\"' + (cySvg + 8).toFixed(1) + '\" text-anchor=\"middle\" dominant-baseline=\"central\">' + Math.round(w) + 'x' + Math.round(h) + 'mm</text>');\r\n" +
            "    svg.push('</g>');\r\n" +
            "  }\r\n" +
            "  svg.push('</svg>');\r\n" +
            "  host.innerHTML = svg.join('');\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weFindAttrUp(node, attrName) {\r\n" +
            "  var cur = node;\r\n" +
            "  while (cur && cur !== document) {\r\n" +
            "    if (typeof cur.getAttribute === 'function') {\r\n" +
            "      var v = cur.getAttribute(attrName);\r\n" +
            "      if (v) return String(v);\r\n" +
            "    }\r\n" +
            "    cur = cur.parentNode;\r\n" +
            "  }\r\n" +
            "  return '';\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weClientToSvgMm(svgEl, clientX, clientY, sw, sh) {\r\n" +
            "  if (!svgEl || typeof svgEl.getBoundingClientRect !== 'function') {\r\n" +
            "    return { xMm: clientX, yMm: sh - clientY };\r\n" +
            "  }\r\n" +
            "  var rect = svgEl.getBoundingClientRect();\r\n" +
            "  if (!rect || !rect.width || !rect.height) {\r\n" +
            "    return { xMm: clientX, yMm: sh - clientY };\r\n" +
            "  }\r\n" +
            "  var fit = Math.min(rect.width / sw, rect.height / sh);\r\n" +
            "  var padX = (rect.width - sw * fit) * 0.5;\r\n" +
            "  var padY = (rect.height - sh * fit) * 0.5;\r\n" +
            "  var sx = (clientX - rect.left - padX) / fit;\r\n" +
            "  var sy = (clientY - rect.top - padY) / fit;\r\n" +
            "  return { xMm: sx, yMm: sh - sy };\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weHitTestSlot(page, skipKey, xMm, yMm) {\r\n" +
            "  if (!page || !Array.isArray(page.slots)) return '';\r\n" +
            "  for (var i = page.slots.length - 1; i >= 0; i--) {\r\n" +
            "    var s = page.slots[i];\r\n" +
            "    if (!s || s.slot_key === skipKey) continue;\r\n" +
            "    if (Math.abs(xMm - s.center_x_mm) <= s.box_width_mm * 0.5 && Math.abs(yMm - s.center_y_mm) <= s.box_height_mm * 0.5) {\r\n" +
            "      return s.slot_key;\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return '';\r\n" +
            "}\r\n" +
            "\r\n" +
            "function weFindDropSheetTab(clientX, clientY) {\r\n" +
            "  if (typeof document.elementFromPoint !== 'function') return 0;\r\n" +
            "  var el = document.elementFromPoint(clientX, clientY);\r\n" +
            "  var raw = weFindAttrUp(el, 'data-sheet-page');\r\n" +
            "  var num = Math.round(Number(raw) || 0);\r\n" +
            "  return num >= 1 ? num : 0;\r\n" +
            "}\r\n" +
            "\r\n" +
            "function wireWeSheetDragAndDrop() {\r\n" +
            "  var host = document.getElementById('weSheetSvgHost');\r\n" +
            "  if (!host || typeof host.addEventListener !== 'function') return;\r\n" +
            "\r\n" +
            "  host.addEventListener('mousedown', function (ev) {\r\n" +
            "    if (ev.button && ev.button !== 0) return;\r\n" +
            "    var slotKey = weFindAttrUp(ev.target, 'data-slot-key');\r\n" +
            "    if (!slotKey) return;\r\n" +
            "    var plan = weLastSheetPlan || buildWeSheetPlanFromDom();\r\n" +
            "    var found = weFindSlotInPlan(plan, slotKey);\r\n" +
            "    if (!found) return;\r\n" +
            "    var svgEl = document.getElementById('weSheetBlueprintSvg');\r\n" +
            "    var pt = weClientToSvgMm(svgEl, ev.clientX, ev.clientY, found.page.sheet_width_mm, found.page.sheet_height_mm);\r\n" +
            "    weSheetDragCtx = {\r\n" +
            "      slotKey: found.slot.slot_key,\r\n" +
            "      wallId: found.slot.wall_id,\r\n" +
            "      page: found.page,\r\n" +
            "      startClientX: ev.clientX,\r\n" +
            "      startClientY: ev.clientY,\r\n" +
            "      startXMm: found.slot.center_x_mm,\r\n" +
            "      startYMm: found.slot.center_y_mm,\r\n" +
            "      offsetXMm: found.slot.center_x_mm - pt.xMm,\r\n" +
            "      offsetYMm: found.slot.center_y_mm - pt.yMm,\r\n" +
            "      dropTargetKey: '',\r\n" +
            "      dropSheetPage: 0,\r\n" +
            "      moved: false\r\n" +
            "    };\r\n" +
            "    if (typeof ev.preventDefault === 'function') ev.preventDefault();\r\n" +
            "  });\r\n" +
            "\r\n" +
            "  if (typeof document.addEventListener !== 'function') return;\r\n" +
            "  document.addEventListener('mousemove', function (ev) {\r\n" +
            "    if (!weSheetDragCtx) return;\r\n" +
            "    var dxPx = ev.clientX - weSheetDragCtx.startClientX;\r\n" +
            "    var dyPx = ev.clientY - weSheetDragCtx.startClientY;\r\n" +
            "    if (!weSheetDragCtx.moved && (dxPx * dxPx + dyPx * dyPx) < 25) return;\r\n" +
            "    weSheetDragCtx.moved = true;\r\n" +
            "\r\n" +
            "    var tabPage = weFindDropSheetTab(ev.clientX, ev.clientY);\r\n" +
            "    weSheetDragCtx.dropSheetPage = (tabPage && tabPage !== weActiveSheetPage) ? tabPage : 0;\r\n" +
            "    var tabs = document.querySelectorAll('.we-sheet-tab');\r\n" +
            "    for (var t = 0; t < tabs.length; t++) {\r\n" +
            "      var pgAttr = Math.round(Number(tabs[t].getAttribute('data-sheet-page')) || 0);\r\n" +
            "      if (tabs[t].classList) tabs[t].classList.toggle('is-drop-page', !!weSheetDragCtx.dropSheetPage && pgAttr === weSheetDragCtx.dropSheetPage);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    var svgEl = document.getElementById('weSheetBlueprintSvg');\r\n" +
            "    var pt = weClientToSvgMm(svgEl, ev.clientX, ev.clientY, weSheetDragCtx.page.sheet_width_mm, weSheetDragCtx.page.sheet_height_mm);\r\n" +
            "    var candX = pt.xMm + weSheetDragCtx.offsetXMm;\r\n" +
            "    var candY = pt.yMm + weSheetDragCtx.offsetYMm;\r\n" +
            "    var hitKey = weSheetDragCtx.dropSheetPage ? '' : weHitTestSlot(weSheetDragCtx.page, weSheetDragCtx.slotKey, pt.xMm, pt.yMm);\r\n" +
            "    weSheetDragCtx.dropTargetKey = hitKey;\r\n" +
            "\r\n" +
            "    var groups = document.querySelectorAll('.we-svg-slot-group');\r\n" +
            "    for (var i = 0; i < groups.length; i++) {\r\n" +
            "      var k = String(groups[i].getAttribute('data-slot-key') || '');\r\n" +
            "      if (groups[i].classList) {\r\n" +
            "        groups[i].classList.toggle('is-dragging', k === weSheetDragCtx.slotKey);\r\n" +
            "        groups[i].classList.toggle('is-drop-target', !!hitKey && k === hitKey);\r\n" +
            "      }\r\n" +
            "      if (k === weSheetDragCtx.slotKey && typeof groups[i].setAttribute === 'function') {\r\n" +
            "        var shiftX = candX - weSheetDragCtx.startXMm;\r\n" +
            "        var shiftY = -(candY - weSheetDragCtx.startYMm);\r\n" +
            "        groups[i].setAttribute('transform', 'translate(' + shiftX.toFixed(1) + ',' + shiftY.toFixed(1) + ')');\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  });\r\n" +
            "\r\n" +
            "  document.addEventListener('mouseup', function (ev) {\r\n" +
            "    if (!weSheetDragCtx) return;\r\n" +
            "    var ctx = weSheetDragCtx;\r\n" +
            "    weSheetDragCtx = null;\r\n" +
            "\r\n" +
            "    var tabs = document.querySelectorAll('.we-sheet-tab');\r\n" +
            "    for (var t = 0; t < tabs.length; t++) {\r\n" +
            "      if (tabs[t].classList) tabs[t].classList.remove('is-drop-page');\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    if (!ctx.moved) {\r\n" +
            "      var rows = document.querySelectorAll('#weTable tbody tr.we-row');\r\n" +
            "      for (var r = 0; r < rows.length; r++) {\r\n" +
            "        if (String(rows[r].getAttribute('data-wall-id') || '') === ctx.wallId) {\r\n" +
            "          selectWeRow(rows[r]);\r\n" +
            "          break;\r\n" +
            "        }\r\n" +
            "      }\r\n" +
            "      return;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    var dropTab = weFindDropSheetTab(ev.clientX, ev.clientY);\r\n" +
            "    if (dropTab && dropTab !== weActiveSheetPage) {\r\n" +
            "      moveWeSlotToSheet(ctx.slotKey, dropTab);\r\n" +
            "      return;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    var svgEl = document.getElementById('weSheetBlueprintSvg');\r\n" +
            "    var pt = weClientToSvgMm(svgEl, ev.clientX, ev.clientY, ctx.page.sheet_width_mm, ctx.page.sheet_height_mm);\r\n" +
            "    var hitKey = weHitTestSlot(ctx.page, ctx.slotKey, pt.xMm, pt.yMm);\r\n" +
            "    if (hitKey) {\r\n" +
            "      swapWeSheetSlots(ctx.slotKey, hitKey);\r\n" +
            "      return;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    moveWeSheetSlot(ctx.slotKey, pt.xMm + ctx.offsetXMm, pt.yMm + ctx.offsetYMm, 5);\r\n" +
            "  });\r\n" +
            "}\r\n" +
            "\r\n" +
            "if (typeof window !== 'undefined') {\r\n" +
            "  window.__weSwapSlots = swapWeSheetSlots;\r\n" +
            "  window.__weMoveSlot = moveWeSheetSlot;\r\n" +
            "  window.__weMoveSlotToSheet = moveWeSlotToSheet;\r\n" +
            "  window.__weSelectSheetPage = selectWeSheetPage;\r\n" +
            "  window.__weResetSheetLayout = resetWeSheetLayout;\r\n" +
            "  window.__weBuildSheetPlan = buildWeSheetPlanFromDom;\r\n" +
            "  window.__weScheduleLiveRefresh = scheduleWeLiveRefresh;\r\n" +
            "  window.__weCancelLiveRefresh = cancelWeLiveRefresh;\r\n" +
            "  window.__weSetInspMode = setWeInspMode;\r\n" +
            "  window.__weRenderMiniMap = renderWeLevelPlanMiniMap;\r\n" +
            "  window.__weApplyRecOffset = applyWeRecommendedOffset;\r\n" +
            "  window.__weOpenSheet = openWeSheet;\r\n" +
            "  window.__weDeleteOwned = deleteOwnedWeViews;\r\n" +
            "}\r\n" +
            "\r\n" +
            "(function initWallElevationsStudio() {\r\n" +
            "  var flippedArr = Array.isArray(weSheetState.flipped_ids) ? weSheetState.flipped_ids : [];\r\n" +
            "  for (var fi = 0; fi < flippedArr.length; fi++) {\r\n" +
            "    var fw = String(flippedArr[fi] || '').trim();\r\n" +
            "    if (fw) weFlippedIds[fw] = true;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var marginIds = ['weWallOffset', 'weLeftOffset', 'weRightOffset', 'weTopOffset', 'weBottomOffset', 'weWallSideMode'];\r\n" +
            "  for (var i = 0; i < marginIds.length; i++) {\r\n" +
            "    var el = document.getElementById(marginIds[i]);\r\n" +
            "    if (!el) continue;\r\n" +
            "    var evtName = el.tagName === 'SELECT' ? 'change' : 'input';\r\n" +
            "    el.addEventListener(evtName, function () {\r\n" +
            "      if (weActiveRow) selectWeRow(weActiveRow);\r\n" +
            "      else renderWeSheetPreview();\r\n" +
            "    });\r\n" +
            "  }\r\n" +
            "  var sheetLiveIds = ['weSheetScale', 'wePlanSheetScale', 'wePlanSheetMode', 'weGroupByLevel', 'weSheetPrefix', 'weSheetNumTpl', 'weSheetStartNumber', 'weSheetGapMm', 'weSheetTitleBlock', 'wePlaceSheet', 'wePlanViewTemplate', 'weAutoFitPlanScale'];\r\n" +
            "  for (var j = 0; j < sheetLiveIds.length; j++) {\r\n" +
            "    var selEl = document.getElementById(sheetLiveIds[j]);\r\n" +
            "    if (!selEl) continue;\r\n" +
            "    selEl.addEventListener('change', function () {\r\n" +
            "      syncWeSheetModeUi();\r\n" +
            "      renderWeSheetPreview();\r\n" +
            "    });\r\n" +
            "    if (selEl.tagName === 'INPUT' && selEl.type !== 'checkbox') {\r\n" +
            "      selEl.addEventListener('input', renderWeSheetPreview);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  var liveClickRefreshIds = ['weExcludeCurtain', 'weSkipExisting', 'weUpdateOwned', 'weExcEnabled', 'weExcParam', 'weExcMode', 'weOrientRef', 'weDetailLevel', 'weDisplayStyle', 'weCropBoxVisible'];\r\n" +
            "  for (var lr = 0; lr < liveClickRefreshIds.length; lr++) {\r\n" +
            "    var lrEl = document.getElementById(liveClickRefreshIds[lr]);\r\n" +
            "    if (!lrEl) continue;\r\n" +
            "    lrEl.addEventListener('change', function () {\r\n" +
            "      if (this.id === 'weSkipExisting' || this.id === 'weUpdateOwned') renderWeSheetPreview();\r\n" +
            "      if (this.id === 'weOrientRef' || this.id === 'weCropBoxVisible') {\r\n" +
            "        if (weActiveRow) selectWeRow(weActiveRow);\r\n" +
            "      }\r\n" +
            "      var isGfx = this.id === 'weOrientRef' || this.id === 'weDetailLevel' || this.id === 'weDisplayStyle' || this.id === 'weCropBoxVisible';\r\n" +
            "      scheduleWeLiveRefresh(WE_LIVE_DEBOUNCE_CLICK_MS, isGfx ? weT('Görünüş ayarları güncellendi', 'View settings updated') : weT('Ayar değiştirildi', 'Setting updated'));\r\n" +
            "    });\r\n" +
            "  }\r\n" +
            "  var excTextEl = document.getElementById('weExcText');\r\n" +
            "  if (excTextEl) {\r\n" +
            "    excTextEl.addEventListener('input', function () {\r\n" +
            "      var excChk = document.getElementById('weExcEnabled');\r\n" +
            "      if (excChk && excChk.checked) {\r\n" +
            "        scheduleWeLiveRefresh(WE_LIVE_DEBOUNCE_TEXT_MS, weT('İstisna filtresi', 'Exception filter'));\r\n" +
            "      }\r\n" +
            "    });\r\n" +
            "  }\r\n" +
            "  var liveAutoChk = document.getElementById('weLiveAutoChk');\r\n" +
            "  if (liveAutoChk) {\r\n" +
            "    liveAutoChk.addEventListener('change', function () {\r\n" +
            "      if (!liveAutoChk.checked) cancelWeLiveRefresh();\r\n" +
            "      else setWeLiveSyncUi(weT('Canlı Senkron: HAZIR', 'Live Sync: READY'), 'idle');\r\n" +
            "    });\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var batchRange = document.getElementById('weBatchRange');\r\n" +
            "  var batchNum = document.getElementById('weBatchSize');\r\n" +
            "  if (batchRange && batchNum) {\r\n" +
            "    batchRange.addEventListener('input', function () { batchNum.value = batchRange.value; });\r\n" +
            "    batchNum.addEventListener('input', function () { batchRange.value = batchNum.value; });\r\n" +
            "  }\r\n" +
            "  var ntEl = document.getElementById('weNamingTemplate');\r\n" +
            "  if (ntEl) ntEl.addEventListener('input', function () { recomputeProposedNames(); renderWeSheetPreview(); });\r\n" +
            "  var npEl = document.getElementById('weNameParam');\r\n" +
            "  if (npEl) npEl.addEventListener('change', function () { recomputeProposedNames(); renderWeSheetPreview(); });\r\n" +
            "  var scEl = document.getElementById('weScope');\r\n" +
            "  if (scEl) scEl.addEventListener('change', function () { setWeScope(scEl.value); });\r\n" +
            "\r\n" +
            "  var searchEl = document.getElementById('weSearch');\r\n" +
            "  if (searchEl && typeof weSheetState.table_search === 'string' && weSheetState.table_search) searchEl.value = weSheetState.table_search;\r\n" +
            "  var lvlFltEl = document.getElementById('weLevelFilter');\r\n" +
            "  if (lvlFltEl && typeof weSheetState.table_level_filter === 'string' && weSheetState.table_level_filter) lvlFltEl.value = weSheetState.table_level_filter;\r\n" +
            "  var typFltEl = document.getElementById('weTypeFilter');\r\n" +
            "  if (typFltEl && typeof weSheetState.table_type_filter === 'string' && weSheetState.table_type_filter) typFltEl.value = weSheetState.table_type_filter;\r\n" +
            "  var stFltEl = document.getElementById('weStatusFilter');\r\n" +
            "  if (stFltEl && typeof weSheetState.table_status_filter === 'string' && weSheetState.table_status_filter) stFltEl.value = weSheetState.table_status_filter;\r\n" +
            "\r\n" +
            "  if (weSheetState.ui_tab) setWeCfgTab(weSheetState.ui_tab);\r\n" +
            "  if (weSheetState.cfg_collapsed === true) toggleWeCfgBody(true);\r\n" +
            "  var savedSortCol = Number(weSheetState.sort_col);\r\n" +
            "  if (Number.isFinite(savedSortCol) && savedSortCol >= 0) {\r\n" +
            "    sortWeTable(savedSortCol, [4, 5, 6].indexOf(savedSortCol) >= 0, weSheetState.sort_asc !== false);\r\n" +
            "  }\r\n" +
            "  wireWeSheetDragAndDrop();\r\n" +
            "  var firstRow = document.querySelector('#weTable tbody tr.we-row');\r\n" +
            "  if (firstRow) selectWeRow(firstRow);\r\n" +
            "  setWeInspMode(weInspMode);\r\n" +
            "  syncWeSheetModeUi();\r\n" +
            "  updateWeSelectionCount();\r\n" +
            "  filterWe();\r\n" +
            "  renderWeSheetPreview();\r\n" +
            "\r\n" +
            "  syncWeStickyTop();\r\n" +
            "  if (typeof window !== 'undefined' && typeof window.addEventListener === 'function') {\r\n" +
            "    window.addEventListener('resize', syncWeStickyTop);\r\n" +
            "  }\r\n" +
            "  if (typeof ResizeObserver === 'function') {\r\n" +
            "    var bannerEl = document.getElementById('prm-live-op-banner');\r\n" +
            "    if (bannerEl) {\r\n" +
            "      try {\r\n" +
            "        var ro = new ResizeObserver(function () { syncWeStickyTop(); });\r\n" +
            "        ro.observe(bannerEl);\r\n" +
            "      } catch (e) {}\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  var curSelCnt = (document.getElementById('weBtnSelCount') || {}).textContent || '0';\r\n" +
            "  var weCmdCfg = {\r\n" +
            "    primary: {\r\n" +
            "      label: weT('Görünüş Oluştur / Güncelle (' + curSelCnt + ')', 'Create / Update Elevations (' + curSelCnt + ')'),\r\n" +
            "      disabled: false,\r\n" +
            "      onClick: function () { runWeStudioAction('create_views'); }\r\n" +
            "    },\r\n" +
            "    secondary: [\r\n" +
            "      { id: 'weBarCreatePlace', label: weT('Oluştur + Paftala', 'Create + Place Sheets'), tone: 'success', onClick: function () { createWeViewsAndPlaceOnSheets(); } },\r\n" +
            "      { id: 'weBarPreview', label: weT('Önizle (Dry-Run)', 'Preview (Dry-Run)'), onClick: function () { runWeStudioAction('preview_bounds'); } },\r\n" +
            "      { id: 'weBarMarks', label: weT('Mark Doldur', 'Fill Marks'), onClick: function () { runWeStudioAction('backfill_marks'); } },\r\n" +
            "      { id: 'weBarDeleteOwned', label: weT('Sahiplileri Sil', 'Delete Owned'), onClick: function () { deleteOwnedWeViews(); } },\r\n" +
            "      { id: 'weBarRefresh', label: weT('Yenile', 'Refresh'), onClick: function () { runWeStudioAction('refresh_report'); } }\r\n" +
            "    ],\r\n" +
            "    syncText: (liveAutoChk && !liveAutoChk.checked) ? weT('Canlı Yenile: KAPALI', 'Live Refresh: OFF') : weT('Canlı Senkron: HAZIR', 'Live Sync: READY'),\r\n" +
            "    syncTone: (liveAutoChk && !liveAutoChk.checked) ? 'off' : 'idle'\r\n" +
            "  };\r\n" +
            "  if (typeof window.__veltavexRegisterCommandBar === 'function') {\r\n" +
            "    window.__veltavexRegisterCommandBar(weCmdCfg);\r\n" +
            "  } else if (typeof window !== 'undefined') {\r\n" +
            "    window.__prmPendingCmdBarConfig = weCmdCfg;\r\n" +
            "  }\r\n" +
            "\r\n" +
            "  setTimeout(function () {\r\n" +
            "    syncWeStickyTop();\r\n" +
            "    var prevResult = window.__veltavexOnStudioActionResult;\r\n" +
            "    window.__veltavexOnStudioActionResult = function (res) {\r\n" +
            "      if (typeof prevResult === 'function') {\r\n" +
            "        try { prevResult(res); } catch (e) {}\r\n" +
            "      }\r\n" +
            "      if (res && res.message) {\r\n" +
            "        weShowStatus(res.message, res.ok === false);\r\n" +
            "      }\r\n" +
            "    };\r\n" +
            "    if (Number(weSheetState.scroll_y) > 0 && typeof window.scrollTo === 'function') {\r\n" +
            "      try { window.scrollTo(0, Number(weSheetState.scroll_y)); } catch (e) {}\r\n" +
            "    }\r\n" +
            "  }, 0);\r\n" +
            "})();\r\n";
    }
}
