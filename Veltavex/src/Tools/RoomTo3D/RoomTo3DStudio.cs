using System;
using System.Globalization;
using System.Text;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.RoomTo3D
{
    [VeltavexTool("solve.room_to_3d")]
    public sealed class RoomTo3DStudio : IStudioToolHandler
    {
        public string ToolId => "room_to_3d";

        private Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);

        private RoomTo3DWindow _window;
        private RoomTo3DDryRunSummary _lastDryRun;

        // The parameterless form lets StudioRouter discover the handler.
        public RoomTo3DStudio() : this(null) { }

        public RoomTo3DStudio(RoomTo3DWindow existingWindow = null)
        {
            _window = existingWindow;
        }

        /// <summary>
        /// The window is created lazily once and then reused across actions, so the widget state
        /// set by SyncPayloadToWindow carries over between calls.
        /// </summary>
        private RoomTo3DWindow EnsureWindow(ToolLaunchContext ctx)
        {
            if (_window == null)
            {
                _window = new RoomTo3DWindow(ctx);
            }
            return _window;
        }

        private static string CurrentLang()
        {
            // Anything other than "en" is rendered as Turkish, which is also the default when no
            // language is stored.
            return string.Equals(ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";
        }

        private static bool IsEn(string lang)
        {
            return string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        }

        private static string EscAttr(string s)
        {
            return TurkishText.HtmlAttrEscape(s ?? string.Empty);
        }

        private static string EscHtml(string s)
        {
            return PyText.HtmlEscape(s ?? string.Empty, quote: true);
        }

        /// <summary>
        /// Only a bool true, "1" or "true" (any case) count as true. Other non-empty text is false,
        /// and only null or blank input falls back to the default.
        /// </summary>
        private static bool PayloadBool(object value, bool defaultValue = false)
        {
            if (value == null)
            {
                return defaultValue;
            }
            if (value is bool b)
            {
                return b;
            }
            string s = TurkishText.ToUnicode(value).Trim();
            if (s.Length == 0)
            {
                return defaultValue;
            }
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string SvgIcon(string kind)
        {
            string inner = kind switch
            {
                "ruler" => "<path d='M21 6H3v12h18V6Z'/><path d='M7 6v4'/><path d='M11 6v3'/><path d='M15 6v4'/>",
                "cube" => "<path d='m12 2 8 4.5v11L12 22l-8-4.5v-11L12 2Z'/><path d='M12 22V11'/><path d='m20 6.5-8 4.5-8-4.5'/>",
                "folder" => "<path d='M3 6h6l2 2h10v11H3V6Z'/>",
                "refresh" => "<path d='M20 11a8 8 0 0 0-14-4'/><path d='M4 5v4h4'/><path d='M4 13a8 8 0 0 0 14 4'/><path d='M20 19v-4h-4'/>",
                "alert" => "<path d='M12 3 2 20h20L12 3Z'/><path d='M12 9v5'/><circle cx='12' cy='17' r='.8'/>",
                "search" => "<circle cx='11' cy='11' r='7'/><path d='m20 20-3.5-3.5'/>",
                "target" => "<circle cx='12' cy='12' r='8'/><circle cx='12' cy='12' r='3'/><path d='M12 2v3'/><path d='M12 19v3'/><path d='M2 12h3'/><path d='M19 12h3'/>",
                "csv" => "<path d='M14 2H6v20h12V6l-4-4Z'/><path d='M14 2v4h4'/><path d='M8 15h8'/><path d='M8 11h5'/>",
                "excel" => "<path d='M14 2H6v20h12V6l-4-4Z'/><path d='M14 2v4h4'/><path d='m9.5 11.5 5 6'/><path d='m14.5 11.5-5 6'/>",
                "file" => "<path d='M14 2H6v20h12V6l-4-4Z'/><path d='M14 2v4h4'/><path d='M8 13h8'/><path d='M8 17h6'/>",
                "print" => "<path d='M6 9V2h12v7'/><path d='M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2'/><rect x='6' y='14' width='12' height='8'/>",
                "eye" => "<path d='M2 12s3.5-7 10-7 10 7 10 7-3.5 7-10 7-10-7-10-7Z'/><circle cx='12' cy='12' r='3'/>",
                "play" => "<polygon points='6 4 20 12 6 20 6 4'/>",
                "box" => "<path d='M21 8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16Z'/><path d='m3.3 7 8.7 5 8.7-5'/><path d='M12 22V12'/>",
                "check" => "<path d='M20 6 9 17l-5-5'/>",
                "clear" => "<path d='M18 6 6 18'/><path d='m6 6 12 12'/>",
                "palette" => "<circle cx='12' cy='12' r='9'/><circle cx='9' cy='10' r='1.2'/><circle cx='14' cy='9' r='1.2'/><circle cx='15.5' cy='13.5' r='1.2'/>",
                "layers" => "<path d='m12 2 9 4.5-9 4.5L3 6.5 12 2Z'/><path d='m3 12 9 4.5 9-4.5'/><path d='m3 17.5 9 4.5 9-4.5'/>",
                "shield" => "<path d='M12 2 4 5v6c0 5.5 3.4 10 8 11 4.6-1 8-5.5 8-11V5l-8-3Z'/><path d='m9 12 2 2 4-4'/>",
                "chevron" => "<path d='m6 9 6 6 6-6'/>",
                _ => "<circle cx='12' cy='12' r='8'/>",
            };
            // The icon uses currentColor, so it takes its colour from the surrounding text in both
            // light and dark themes.
            return "<svg width='14' height='14' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' style='vertical-align:-2px;flex-shrink:0;' aria-hidden='true'>" + inner + "</svg>";
        }

        public static List<string> ExtractStringList(IDictionary<string, object> payload, string key)
        {
            List<string> result = new List<string>();
            if (!payload.TryGetValue(key, out object raw) || raw == null)
            {
                return result;
            }
            if (raw is string s)
            {
                // The unit separator (0x1F) is accepted as well as commas, so level or room names
                // that contain commas can still be sent as one string.
                foreach (string part in s.Split(new char[] { ',', '\x1f' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = part.Trim();
                    // The hidden "__NONE__" checkbox is always checked in the deck so that the
                    // multi-select key is always posted. It is filtered out here, so an
                    // all-cleared group gives an empty list instead of a missing key.
                    if (t.Length > 0 && t != "__NONE__")
                    {
                        result.Add(t);
                    }
                }
                return result;
            }
            if (raw is System.Collections.IEnumerable seq)
            {
                foreach (object item in seq)
                {
                    string t = TurkishText.ToUnicode(item ?? string.Empty).Trim();
                    if (t.Length > 0 && t != "__NONE__")
                    {
                        result.Add(t);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Version and template path are read best-effort. If either read fails, null is passed on
        /// and ResolveTemplate decides the fallback. An unresolved template becomes an empty
        /// string.
        /// </summary>
        private static (string Generic, string Mass) ResolveDefaultRfts(Document doc)
        {
            string ver = null;
            string ftPath = null;
            try
            {
                ver = doc?.Application?.VersionNumber;
                ftPath = doc?.Application?.FamilyTemplatePath;
            }
            catch
            {
            }
            string g = RoomTo3DService.ResolveTemplate(null, "Metric Generic Model.rft", ver, ftPath) ?? string.Empty;
            string m = RoomTo3DService.ResolveTemplate(null, "Metric Mass.rft", ver, ftPath) ?? string.Empty;
            return (g, m);
        }

        private static string BuildDryRunBannerHtml(RoomTo3DDryRunSummary dryRun, string lang)
        {
            bool isEn = IsEn(lang);
            if (dryRun == null)
            {
                return "<span style='font-size:11.5px;color:var(--prm-muted,#475569);'>" + SvgIcon("eye") + (isEn
                    ? " Dry-Run volumetric preflight ready. Click 'Dry-Run Preview' to calculate new creations, overwrite count, and estimated 3D volume without modifying Revit."
                    : " Dry-Run hacim ön izlemesi hazır. Revit modelini değiştirmeden yeni oluşturulacak hacimleri, çakışmaları ve toplam m³ değerini görmek için 'Dry-Run Ön İzleme' çalıştırın.") + "</span>";
            }
            // Any creation mode other than direct_shape is labelled as a family, and any element
            // type other than mass as Generic Model.
            string modeLabel = string.Equals(dryRun.CreationMode, "direct_shape", StringComparison.OrdinalIgnoreCase) ? "DirectShape" : "FreeForm Family";
            string typeLabel = string.Equals(dryRun.ElementType, "mass", StringComparison.OrdinalIgnoreCase) ? "Mass" : "Generic Model";
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class='prm-row' style='gap:6px;flex-wrap:wrap;'>");
            sb.Append($"<span class='prm-r3d-badge'>{SvgIcon("cube")} {EscHtml(modeLabel)} ({EscHtml(typeLabel)})</span>");
            sb.Append($"<span class='prm-r3d-badge prm-r3d-badge-good'>{SvgIcon("check")} {(isEn ? "New Shapes" : "Yeni Hacim")}: {dryRun.NewToCreateCount}</span>");
            sb.Append($"<span class='prm-r3d-badge{(dryRun.OverwriteCount > 0 ? " prm-r3d-badge-warn" : string.Empty)}'>{SvgIcon("refresh")} {(isEn ? "Will Overwrite" : "Üzerine Yazılacak")}: {dryRun.OverwriteCount}</span>");
            sb.Append($"<span class='prm-r3d-badge{(dryRun.SkippedConflictCount > 0 ? " prm-r3d-badge-warn" : string.Empty)}'>{SvgIcon("shield")} {(isEn ? "Protected / Skipped" : "Çakışma Korumalı")}: {dryRun.SkippedConflictCount}</span>");
            // Area and volume use the invariant culture, so the decimal separator stays a dot
            // under a Turkish UI culture.
            sb.Append($"<span class='prm-r3d-badge'>{SvgIcon("box")} {dryRun.TotalAreaM2.ToString("F1", CultureInfo.InvariantCulture)} m² / {dryRun.EstimatedVolumeM3.ToString("F1", CultureInfo.InvariantCulture)} m³</span>");
            sb.Append("</div>");
            return sb.ToString();
        }

        private static string BuildDepartmentPaletteHtml(IEnumerable<IDictionary<string, object>> records, bool en)
        {
            Dictionary<string, object> paletteMap = RoomTo3DRules.ClassifyRoom3DDepartmentColorPalette(records);
            // A missing key, or a value of another type, gives an empty list, and an empty list
            // shows the "no rooms" message instead of an empty table.
            List<Dictionary<string, object>> departments = paletteMap.TryGetValue("departments", out object depsObj) && depsObj is List<Dictionary<string, object>> depsList
                ? depsList
                : new List<Dictionary<string, object>>();
            if (departments.Count == 0)
            {
                return "<div style='font-size:11.5px;color:var(--prm-muted,#475569);'>" + EscHtml(en ? "No rooms loaded yet for department color breakdown." : "Departman renk dağılımı için henüz oda yüklenmedi.") + "</div>";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("<div style='overflow:auto;max-height:260px;'><table id='prmR3dPaletteTable'><thead><tr>");
            sb.Append($"<th>{EscHtml(en ? "Department" : "Departman")}</th>");
            sb.Append($"<th>{EscHtml(en ? "Rooms" : "Oda Adedi")}</th>");
            sb.Append($"<th>{EscHtml(en ? "Total Area (m²)" : "Toplam Alan (m²)")}</th>");
            sb.Append($"<th>{EscHtml(en ? "Est. Volume (m³)" : "Tahmini Hacim (m³)")}</th>");
            sb.Append($"<th>{EscHtml(en ? "Override Color" : "Görünüm Rengi")}</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (Dictionary<string, object> dep in departments)
            {
                string name = dep.TryGetValue("department", out object n) ? TurkishText.ToUnicode(n) : "Unassigned";
                string count = dep.TryGetValue("room_count", out object rc) && rc != null ? Convert.ToInt32(rc, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : "0";
                double area = dep.TryGetValue("total_area_m2", out object ta) && ta != null ? Convert.ToDouble(ta, CultureInfo.InvariantCulture) : 0;
                double vol = dep.TryGetValue("total_volume_m3", out object tv) && tv != null ? Convert.ToDouble(tv, CultureInfo.InvariantCulture) : 0;
                // The swatch colour is attribute-escaped because it comes from the rules output
                // and is placed inside a style attribute.
                string hex = dep.TryGetValue("hex_color", out object hx) ? TurkishText.ToUnicode(hx) : "#38BDF8";
                sb.Append("<tr>");
                sb.Append($"<td><span class='prm-r3d-swatch' style='background:{EscAttr(hex)};'></span>{EscHtml(name)}</td>");
                sb.Append($"<td><code>{EscHtml(count)}</code></td>");
                sb.Append($"<td><code>{area.ToString("F2", CultureInfo.InvariantCulture)} m²</code></td>");
                sb.Append($"<td><code>{vol.ToString("F2", CultureInfo.InvariantCulture)} m³</code></td>");
                sb.Append($"<td><code>{EscHtml(hex)}</code></td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table></div>");
            return sb.ToString();
        }

        private RoomTo3DDeckState BuildStateFromWindow(RoomTo3DWindow win, IList<Dictionary<string, object>> previewRecords = null, string lang = null)
        {
            string resolvedLang = string.IsNullOrEmpty(lang) ? CurrentLang() : lang;
            List<string> levels = win.GetProjectLevels().Select(k => k.Key).ToList();
            var (defGeneric, defMass) = ResolveDefaultRfts(win.Doc);
            List<Dictionary<string, string>> availableRfts;
            try
            {
                availableRfts = RoomTo3DService.DiscoverAvailableRftTemplates(win.Doc);
            }
            catch
            {
                availableRfts = new List<Dictionary<string, string>>();
            }
            // Templates are listed best-effort. If discovery fails, the dropdown shows only the
            // automatic or custom entry.
            string initialRft = win.tb_rft_path?.Text ?? string.Empty;
            string prefix = string.IsNullOrEmpty(win.tb_family_prefix?.Text) ? "RoomShape_" : win.tb_family_prefix.Text;
            bool isMass = win.rb_element_mass?.IsChecked == true;
            // The flag is tested before the radio button because boundary_solid mode also leaves
            // rb_height_unbounded checked.
            string heightMode = win.UseBoundarySolidHeight ? "boundary_solid" : (win.rb_height_unbounded?.IsChecked == true ? "unbounded" : "fixed");
            return new RoomTo3DDeckState
            {
                Lang = resolvedLang,
                Levels = levels,
                SelectedLevels = levels.ToList(),
                RftTemplates = availableRfts,
                InitialRftPath = initialRft,
                DefaultGenericRftPath = defGeneric,
                DefaultMassRftPath = defMass,
                Prefix = prefix,
                IsMass = isMass,
                CreationMode = string.IsNullOrEmpty(win.CreationMode) ? "family" : win.CreationMode,
                HeightMode = heightMode,
                PreviewRecords = previewRecords ?? win.BuildRoom3DRecords(fallbackAll: false),
                DryRunSummaryHtml = BuildDryRunBannerHtml(_lastDryRun, resolvedLang),
                UiState = _uiState.Count > 0 ? new Dictionary<string, object>(_uiState, StringComparer.Ordinal) : null,
            };
        }

        public string BuildCustomDeckHtml(RoomTo3DWindow win)
        {
            return BuildCustomDeckHtmlFromState(BuildStateFromWindow(win));
        }

        public static string BuildCustomDeckHtmlFromState(RoomTo3DDeckState state)
        {
            bool en = IsEn(state.Lang);
            string T(string trText, string enText) => en ? enText : trText;
            IList<string> levels = state.Levels ?? new List<string>();
            string levelOptions = string.Join(string.Empty, levels.Select(x => $"<option value='{EscAttr(x)}'>{EscHtml(x)}</option>"));
            HashSet<string> selectedSet = new HashSet<string>(state.SelectedLevels ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // This sentinel makes sure level_ids is always present in the payload, even when every
            // level is unchecked. ExtractStringList removes it again.
            List<string> levelChecklistParts = new List<string> { "<input type='checkbox' data-prm-multi='level_ids' value='__NONE__' checked hidden/>" };
            foreach (string l in levels)
            {
                // An empty selected set means everything is selected. This way a first render with
                // no saved choice shows every level checked.
                bool isSel = selectedSet.Count == 0 || selectedSet.Contains(l);
                levelChecklistParts.Add($"<label class='prm-pill prm-r3d-lvl-pill' style='font-size:11px;'><input type='checkbox' data-prm-multi='level_ids' value='{EscAttr(l)}'{(isSel ? " checked='checked'" : string.Empty)}/> {EscHtml(l)}</label>");
            }
            if (levels.Count == 0)
            {
                levelChecklistParts.Add("<span style='font-size:11px;color:var(--prm-muted,#475569);'>" + EscHtml(T("Kat listesi bekleniyor.", "Waiting for project levels.")) + "</span>");
            }
            string rftPath = state.InitialRftPath ?? string.Empty;
            string prefix = string.IsNullOrEmpty(state.Prefix) ? "RoomShape_" : state.Prefix;
            bool isMass = state.IsMass;
            bool isDirectShape = string.Equals(state.CreationMode, "direct_shape", StringComparison.OrdinalIgnoreCase);
            List<string> rftOptionsParts = new List<string> { "<option value=''>" + EscHtml(T("Otomatik Kategori Varsayılanı / Özel Yol...", "Automatic Category Default / Custom Path...")) + "</option>" };
            foreach (var t in state.RftTemplates ?? Enumerable.Empty<Dictionary<string, string>>())
            {
                string path = t.TryGetValue("path", out string p) ? p : string.Empty;
                // When a template has no label, its file name is shown. Entries with no path are
                // skipped, because the empty option already stands for the automatic default.
                string lbl = t.TryGetValue("label", out string l) ? l : Path.GetFileName(path);
                if (!string.IsNullOrEmpty(path))
                {
                    bool sel = !string.IsNullOrEmpty(rftPath) && string.Equals(path, rftPath, StringComparison.OrdinalIgnoreCase);
                    rftOptionsParts.Add($"<option value='{EscAttr(path)}'{(sel ? " selected='selected'" : string.Empty)}>{EscHtml(lbl)}</option>");
                }
            }
            // Header KPIs come from the same summary function that BuildRoomsTableScript uses, so
            // server render and client refresh show the same numbers.
            IList<Dictionary<string, object>> rows = state.PreviewRecords ?? Array.Empty<Dictionary<string, object>>();
            Dictionary<string, object> dim = RoomTo3DRules.SummarizeRoomTo3DVolumetricPlan(rows);
            int totalRooms = dim.TryGetValue("total_rooms", out object tr) && tr != null ? Convert.ToInt32(tr, CultureInfo.InvariantCulture) : 0;
            int readyCount = dim.TryGetValue("ready_count", out object rc) && rc != null ? Convert.ToInt32(rc, CultureInfo.InvariantCulture) : 0;
            int skippedCount = dim.TryGetValue("skipped_count", out object sc) && sc != null ? Convert.ToInt32(sc, CultureInfo.InvariantCulture) : 0;
            double totalArea = dim.TryGetValue("total_area_m2", out object ta) && ta != null ? Convert.ToDouble(ta, CultureInfo.InvariantCulture) : 0;
            double totalVolume = dim.TryGetValue("estimated_volume_m3", out object tv) && tv != null ? Convert.ToDouble(tv, CultureInfo.InvariantCulture) : 0;

            // Per-tab UI state restore (ui-state layer): active tab, filter, page, scroll position.
            string activeTab = "config";
            string uiSearch = string.Empty;
            string uiStatus = "all";
            string uiPage = "1";
            string uiScrollY = "0";
            if (state.UiState != null)
            {
                if (state.UiState.TryGetValue("active_tab", out object at) && at != null)
                {
                    string t = TurkishText.ToUnicode(at).Trim();
                    // Restored tab and status values are checked against the rendered options. An
                    // unknown value falls back to config or all, so the deck never shows no panel.
                    if (t == "config" || t == "rooms" || t == "palette") { activeTab = t; }
                }
                if (state.UiState.TryGetValue("search", out object sa) && sa != null)
                {
                    uiSearch = TurkishText.ToUnicode(sa);
                }
                if (state.UiState.TryGetValue("status_filter", out object sf) && sf != null)
                {
                    string t = TurkishText.ToUnicode(sf).Trim();
                    if (t == "all" || t == "ready" || t == "conflict") { uiStatus = t; }
                }
                if (state.UiState.TryGetValue("page", out object pg) && pg != null)
                {
                    // Page and scroll values are passed through unchecked. The client script
                    // clamps the page to the available range and only scrolls to positive numbers.
                    uiPage = TurkishText.ToUnicode(pg).Trim();
                }
                if (state.UiState.TryGetValue("scroll_y", out object sy) && sy != null)
                {
                    uiScrollY = TurkishText.ToUnicode(sy).Trim();
                }
            }

            string roomRows = BuildRoomTableRowsHtml(rows, en);
            string dryRunBanner = string.IsNullOrEmpty(state.DryRunSummaryHtml) ? BuildDryRunBannerHtml(null, state.Lang) : state.DryRunSummaryHtml;
            string paletteHtml = BuildDepartmentPaletteHtml(rows, en);

            // The template path follows a category change only while it is empty or still equals
            // one of the two defaults. A custom path the user chose is never replaced.
            string onCategoryChange = "(function(cat){var inp=document.getElementById('prmR3dRftPath');var pre=document.getElementById('prmR3dRftPreset');if(!inp)return;var defG=inp.getAttribute('data-default-generic')||'';var defM=inp.getAttribute('data-default-mass')||'';var nextDef=cat==='mass'?defM:defG;var cur=(inp.value||'').trim();if(!cur||cur===defG||cur===defM){if(nextDef){inp.value=nextDef;if(pre)pre.value=nextDef;}}})(this.value)";
            // In DirectShape mode the template row is only dimmed. Its value is still posted and
            // validated in SyncPayloadToWindow.
            string onCreationModeChange = "(function(mode){var w=document.getElementById('prmR3dRftRowWrap');if(w)w.style.opacity=(mode==='direct_shape'?'0.55':'1');})(this.value)";

            string header = $"<div class='prm-r3d-hero' style='grid-column:1 / -1;flex-basis:100%;'>" +
                $"<div class='prm-r3d-hero-top'>" +
                $"<div><div class='prm-r3d-hero-kicker'>VELTAVEX STUDIO // ROOM TO 3D ENGINE</div><div class='prm-r3d-hero-title'>{EscHtml(T("3B Oda Hacim & Kütle Üretim Stüdyosu", "3D Room Massing & Volumetric Engine"))}</div><div class='prm-r3d-hero-sub'>{EscHtml(T("FreeForm Family (.rft) ve DirectShape motorları, 3B sınır katısı, departman renk paleti ve çakışma korumalı Dry-Run ön izleme.", "FreeForm Family (.rft) and DirectShape engines, 3D boundary solids, department color overrides, and conflict-safe Dry-Run preflight."))}</div></div>" +
                $"<div class='prm-r3d-kpi-strip'>" +
                $"<div class='prm-r3d-kpi'><span class='k'>{EscHtml(T("Oda", "Rooms"))}</span><span class='v' id='prmR3dKpiTotal'>{totalRooms}</span></div>" +
                $"<div class='prm-r3d-kpi good'><span class='k'>{EscHtml(T("Hazır", "Ready"))}</span><span class='v' id='prmR3dKpiReady'>{readyCount}</span></div>" +
                $"<div class='prm-r3d-kpi{(skippedCount > 0 ? " warn" : string.Empty)}'><span class='k'>{EscHtml(T("Çakışma", "Conflicts"))}</span><span class='v' id='prmR3dKpiConflicts'>{skippedCount}</span></div>" +
                $"<div class='prm-r3d-kpi'><span class='k'>{EscHtml(T("Alan", "Area"))}</span><span class='v' id='prmR3dKpiArea'>{totalArea.ToString("F0", CultureInfo.InvariantCulture)} m²</span></div>" +
                $"<div class='prm-r3d-kpi good'><span class='k'>{EscHtml(T("Hacim", "Volume"))}</span><span class='v' id='prmR3dKpiVol'>{totalVolume.ToString("F0", CultureInfo.InvariantCulture)} m³</span></div>" +
                $"</div></div>" +
                $"<div class='prm-r3d-tabs' role='tablist'>" +
                $"<button type='button' id='prmR3dTabBtnConfig' class='prm-r3d-tab{(activeTab == "config" ? " active" : string.Empty)}' data-r3d-tab='config' onclick=\"window.__prmR3dSwitchTab&&window.__prmR3dSwitchTab('config')\">{SvgIcon("cube")} {EscHtml(T("1. Kapsam, Motor & Ofsetler", "1. Scope, Engine & Offsets"))}</button>" +
                $"<button type='button' id='prmR3dTabBtnRooms' class='prm-r3d-tab{(activeTab == "rooms" ? " active" : string.Empty)}' data-r3d-tab='rooms' onclick=\"window.__prmR3dSwitchTab&&window.__prmR3dSwitchTab('rooms')\">{SvgIcon("search")} {EscHtml(T("2. Odalar & Dry-Run Çakışma", "2. Rooms & Dry-Run Conflicts"))}</button>" +
                $"<button type='button' id='prmR3dTabBtnPalette' class='prm-r3d-tab{(activeTab == "palette" ? " active" : string.Empty)}' data-r3d-tab='palette' onclick=\"window.__prmR3dSwitchTab&&window.__prmR3dSwitchTab('palette')\">{SvgIcon("palette")} {EscHtml(T("3. Departman Renk Paleti", "3. Department Color Palette"))}</button>" +
                $"</div>" +
                $"<input type='hidden' id='prmR3dUiTab' data-prm-key='ui_active_tab' value='{EscAttr(activeTab)}'/>" +
                $"<input type='hidden' id='prmR3dUiSearch' data-prm-key='ui_search' value='{EscAttr(uiSearch)}'/>" +
                $"<input type='hidden' id='prmR3dUiStatus' data-prm-key='ui_status_filter' value='{EscAttr(uiStatus)}'/>" +
                $"<input type='hidden' id='prmR3dUiPage' data-prm-key='ui_page' value='{EscAttr(uiPage)}'/>" +
                $"<input type='hidden' id='prmR3dUiScroll' data-prm-key='ui_scroll_y' value='{EscAttr(uiScrollY)}'/>" +
                $"</div>";

            // Inactive panels are rendered with display:none so that the restored tab shows
            // without a flash. The print CSS forces every panel visible.
            string panel1 = $"<div id='prmR3dPanelConfig' class='prm-r3d-panel' style='grid-column:1 / -1;flex-basis:100%;{(activeTab == "config" ? string.Empty : "display:none;")}'>" +
                $"<div class='prm-r3d-grid2'>" +
                $"<div class='prm-sbox'><h4>1. {SvgIcon("ruler")} {EscHtml(T("Oda Kapsamı, Kat Seçimi, Alt/Üst Kot Ofseti (mm / ft-in) & İsimlendirme", "Room Scope, Levels, Base/Top Offsets (mm / ft-in) & Naming"))}</h4>" +
                $"<div class='prm-row' style='margin-bottom:6px;'><label class='prm-pill'><input type='radio' name='r3dScope' data-prm-key='scope' value='all' checked='checked' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='0';\"/> {EscHtml(T("Tüm Proje Odaları", "All Project Rooms"))}</label><label class='prm-pill'><input type='radio' name='r3dScope' data-prm-key='scope' value='active_view' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='0';\"/> {EscHtml(T("Aktif Görünümdeki Odalar", "Active View Rooms"))}</label><label class='prm-pill'><input type='radio' name='r3dScope' data-prm-key='scope' value='level' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='0';\"/> {EscHtml(T("Tek Kat Seçimi", "Single Level"))}</label><label class='prm-pill'><input type='radio' name='r3dScope' data-prm-key='scope' value='by_level' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='0';\"/> {EscHtml(T("Çoklu Kat (By Level)", "Multi-Level (By Level)"))}</label><label class='prm-pill'><input type='radio' name='r3dScope' data-prm-key='scope' value='selected' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='0';\"/> {EscHtml(T("Revit'te Seçili Odalar", "Revit Selected Rooms"))}</label><label class='prm-pill'><input type='radio' name='r3dScope' data-prm-key='scope' value='manual' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='0';\"/> {EscHtml(T("Modelde Tıklayarak Seç (Pick)", "Pick in Model"))}</label></div>" +
                $"<div class='prm-grid2'><div><label>{EscHtml(T("Tek Kat Seçimi (Level)", "Single Level"))}</label><select data-prm-key='level_name'>{levelOptions}</select></div>" +
                $"<div><label>{EscHtml(T("3B Hacim / Family Adı Öneki (Prefix)", "3D Shape / Family Name Prefix"))}</label><input type='text' data-prm-key='view_prefix' value='{EscAttr(prefix)}'/></div>" +
                $"<div><label>{EscHtml(T("Üst Kot Tampon Payı (Top Offset — mm veya ft-in)", "Top Offset (mm or ft-in)"))}</label><input type='text' inputmode='decimal' data-prm-key='offset_mm' value='0' placeholder='{EscAttr(T("Örn: 0, 250 veya 6\"", "e.g. 0, 250 or 6\""))}'/></div>" +
                $"<div><label>{EscHtml(T("Alt Kot Ofseti (Base Offset — mm veya ft-in)", "Base Offset (mm or ft-in)"))}</label><input type='text' inputmode='decimal' data-prm-key='base_offset_mm' value='0' placeholder='{EscAttr(T("Örn: 0, -100 veya -4\"", "e.g. 0, -100 or -4\""))}'/></div></div>" +
                $"<div style='margin-top:8px;padding:6px 8px;background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#E2E8F0);border-radius:6px;'><div style='display:flex;gap:6px;align-items:center;margin-bottom:5px;flex-wrap:wrap;'><span style='font-size:11px;font-weight:700;color:var(--prm-text,#334155);'>{SvgIcon("layers")} {EscHtml(T("Çoklu Kat Listesi (By Level):", "Multi-Level Checklist (By Level):"))}</span><input type='text' placeholder='{EscAttr(T("Kat ara...", "Search levels..."))}' oninput=\"window.__prmR3dFilterLevels&&window.__prmR3dFilterLevels(this)\" style='flex:1;min-width:120px;'/><button type='button' class='prm-btn' style='padding:2px 8px;font-size:11px;' onclick=\"window.__prmSetMultiGroupSelection&&window.__prmSetMultiGroupSelection('level_ids',true)\">{SvgIcon("check")} {EscHtml(T("Tüm Katlar", "All Levels"))}</button><button type='button' class='prm-btn' style='padding:2px 8px;font-size:11px;' onclick=\"window.__prmSetMultiGroupSelection&&window.__prmSetMultiGroupSelection('level_ids',false)\">{SvgIcon("clear")} {EscHtml(T("Temizle", "Clear"))}</button></div>" +
                $"<div id='prmR3dLevelChecklist' class='prm-row' style='max-height:76px;overflow-y:auto;'>{string.Join(string.Empty, levelChecklistParts)}</div></div></div>" +
                $"<div class='prm-sbox'><h4>2. {SvgIcon("cube")} {EscHtml(T("Geometri Motoru, Kategori, Yükseklik, .RFT Şablonu & Parametre Aktarımı", "Geometry Engine, Category, Height, .RFT Template & Parameter Copy"))}</h4>" +
                $"<div class='prm-grid2'>" +
                $"<div><label>{EscHtml(T("Üretim Motoru (Creation Engine)", "Creation Engine"))}</label><select data-prm-key='creation_mode' onchange=\"{EscAttr(onCreationModeChange)}\"><option value='family'{(!isDirectShape ? " selected='selected'" : string.Empty)}>{EscHtml(T("FreeForm Family (.rft Generic/Mass)", "FreeForm Family (.rft Generic/Mass)"))}</option><option value='direct_shape'{(isDirectShape ? " selected='selected'" : string.Empty)}>{EscHtml(T("Revit DirectShape (Hızlı Anlık Hacim)", "Revit DirectShape (Instant 3D Solid)"))}</option></select></div>" +
                $"<div><label>{EscHtml(T("Eleman Kategorisi (Element Category)", "Element Category"))}</label><select id='prmR3dElemType' data-prm-key='element_type' onchange=\"{EscAttr(onCategoryChange)}\"><option value='generic'{(!isMass ? " selected='selected'" : string.Empty)}>{EscHtml(T("Generic Model (Genel Model)", "Generic Model"))}</option><option value='mass'{(isMass ? " selected='selected'" : string.Empty)}>{EscHtml(T("Mass (Kütle Model)", "Mass"))}</option></select></div>" +
                $"<div><label>{EscHtml(T("Yükseklik Yöntemi (Height Mode)", "Height Mode"))}</label><select data-prm-key='height_mode'><option value='fixed'{(state.HeightMode == "fixed" ? " selected='selected'" : string.Empty)}>{EscHtml(T("Sabit Yükseklik (Fixed Height)", "Fixed Height"))}</option><option value='unbounded'{(state.HeightMode == "unbounded" ? " selected='selected'" : string.Empty)}>{EscHtml(T("Oda Yüksekliği (Room Unbounded Height)", "Room Unbounded Height"))}</option><option value='boundary_solid'{(state.HeightMode == "boundary_solid" ? " selected='selected'" : string.Empty)}>{EscHtml(T("3B Sınır Katısı (SpatialElementGeometryCalculator)", "3D Boundary Solid (SpatialElementGeometryCalculator)"))}</option></select></div>" +
                $"<div><label>{EscHtml(T("Sabit Yükseklik (mm veya ft-in)", "Fixed Height (mm or ft-in)"))}</label><input type='text' inputmode='decimal' data-prm-key='fixed_height_mm' value='2700' placeholder='2700 / 9&#39;-0&quot;'/></div>" +
                $"<div style='grid-column:1 / -1;' id='prmR3dRftRowWrap'><label>{EscHtml(T("Revit Family Şablon Seçici (.rft Template Selector)", "Revit Family Template Selector (.rft)"))}</label><div style='display:flex;gap:6px;flex-wrap:wrap;'><select id='prmR3dRftPreset' data-prm-key='rft_preset' style='max-width:240px;' onchange=\"if(this.value){{var inp=document.getElementById('prmR3dRftPath');if(inp)inp.value=this.value;}}\">{string.Join(string.Empty, rftOptionsParts)}</select>" +
                $"<input type='text' id='prmR3dRftPath' data-prm-key='rft_path' data-default-generic='{EscAttr(state.DefaultGenericRftPath)}' data-default-mass='{EscAttr(state.DefaultMassRftPath)}' value='{EscAttr(rftPath)}' placeholder='Metric Generic Model.rft / Metric Mass.rft' style='flex:1;min-width:190px;'/>" +
                $"<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('room_to_3d','browse_rft')\">{SvgIcon("folder")} {EscHtml(T(".RFT Seç...", "Browse .RFT..."))}</button>" +
                $"<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('room_to_3d','reset_rft_default')\">{SvgIcon("refresh")} {EscHtml(T("Varsayılan .RFT", "Default .RFT"))}</button></div></div></div>" +
                $"<div style='margin-top:6px;padding:6px 8px;background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#E2E8F0);border-radius:6px;'><div style='font-size:11px;font-weight:700;color:var(--prm-text,#334155);margin-bottom:4px;'>{EscHtml(T("3B Hacme Kopyalanacak Oda Parametreleri (PAA_Roombook_*):", "Room Parameters Copied to 3D Shapes (PAA_Roombook_*):"))}</div>" +
                $"<div class='prm-row' style='gap:6px;'><label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-key='copy_name' checked='checked'/> {EscHtml(T("Oda Adı (Name)", "Room Name"))}</label><label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-key='copy_number' checked='checked'/> {EscHtml(T("Oda No (Number)", "Room Number"))}</label><label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-key='copy_department' checked='checked'/> {EscHtml(T("Departman", "Department"))}</label><label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-key='copy_level'/> {EscHtml(T("Kat (Level)", "Level"))}</label><label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-key='copy_area'/> {EscHtml(T("Alan (Area)", "Area"))}</label><label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-key='copy_volume'/> {EscHtml(T("Hacim (Volume)", "Volume"))}</label></div></div>" +
                $"<div class='prm-row' style='margin-top:6px;'><label class='prm-pill'><input type='checkbox' data-prm-key='auto_create_3d_view' checked='checked'/> {EscHtml(T("'3d_RoomShapes' Görünümünü Otomatik Oluştur/Güncelle", "Auto Create/Update '3d_RoomShapes' View"))}</label><label class='prm-pill'><input type='checkbox' data-prm-key='open_last_view' checked='checked'/> {EscHtml(T("Oluşturulan 3B Görünümü Aç", "Open Created 3D View"))}</label>" +
                $"<label class='prm-pill'><input type='checkbox' data-prm-key='apply_view_colors' checked='checked'/> {SvgIcon("palette")} {EscHtml(T("Görünümde Departman Rengi Uygula", "Apply Department View Colors"))}</label><label id='prmR3dOverwritePill' class='prm-pill prm-r3d-warn-pill'><input type='checkbox' data-prm-key='confirm_overwrite'/> {SvgIcon("alert")} {EscHtml(T("Mevcut çakışan 3B oda geometrisinin üzerine yazmayı açıkça onaylıyorum", "I explicitly confirm overwriting existing conflicting 3D room shapes"))}</label></div><div id='prmR3dConflictBox' class='prm-r3d-conflict-box'></div></div></div></div>";

            string panel2 = $"<div id='prmR3dPanelRooms' class='prm-r3d-panel' style='grid-column:1 / -1;flex-basis:100%;{(activeTab == "rooms" ? string.Empty : "display:none;")}'>" +
                $"<div class='prm-sbox' style='margin-bottom:10px;'><h4>{SvgIcon("eye")} {EscHtml(T("Dry-Run Hacim & Çakışma Ön İzlemesi (Salt Okunur)", "Dry-Run Volumetric & Conflict Preflight (Read-Only)"))}</h4><div id='prmR3dDryRunBox'>{dryRunBanner}</div></div>" +
                $"<div class='prm-sbox'><h4>3. {SvgIcon("search")} {EscHtml(T("Kapsamdaki Odalar, Hacim Önizleme & Çakışma Tablosu", "Rooms in Scope, Volume Preview & Conflict Matrix"))}</h4><div class='prm-row' style='margin-bottom:6px;align-items:center;gap:6px;flex-wrap:wrap;'><input type='text' id='prmR3dRoomFilter' data-prm-key='room_filter' value='{EscAttr(uiSearch)}' placeholder='{EscAttr(T("Oda no, ad, departman veya kat ara...", "Search room number, name, department or level..."))}' oninput=\"window.__prmR3dApplyFilterAndPage&&window.__prmR3dApplyFilterAndPage(1)\" style='flex:1;min-width:180px;'/><select id='prmR3dStatusFilter' onchange=\"window.__prmR3dApplyFilterAndPage&&window.__prmR3dApplyFilterAndPage(1)\" style='max-width:170px;'><option value='all'{(uiStatus == "all" ? " selected='selected'" : string.Empty)}>{EscHtml(T("Tüm Durumlar", "All Statuses"))}</option><option value='ready'{(uiStatus == "ready" ? " selected='selected'" : string.Empty)}>{EscHtml(T("Yalnızca Hazır (Ready)", "Ready Only"))}</option><option value='conflict'{(uiStatus == "conflict" ? " selected='selected'" : string.Empty)}>{EscHtml(T("Yalnızca Çakışanlar", "Conflicts Only"))}</option></select><button type='button' class='prm-btn' onclick=\"window.__prmR3dToggleVisibleChecks&&window.__prmR3dToggleVisibleChecks(true)\">{SvgIcon("check")} {EscHtml(T("Görünenleri Seç", "Select Visible"))}</button><button type='button' class='prm-btn' onclick=\"window.__prmR3dToggleVisibleChecks&&window.__prmR3dToggleVisibleChecks(false)\">{SvgIcon("clear")} {EscHtml(T("Seçimi Temizle", "Clear Selection"))}</button><span id='prmCheckedCount' class='prm-pill' style='font-size:11px;font-weight:700;'>0 {EscHtml(T("seçili", "selected"))}</span><input type='hidden' id='prmR3dRowTouched' data-prm-key='row_selection_touched' value='0'/><input type='checkbox' data-prm-multi='selected_row_ids' value='__NONE__' checked hidden/></div><div style='overflow:auto;max-height:300px;'><table id='prmR3dRoomsTable'><thead><tr><th>{EscHtml(T("Seç", "Sel"))}</th><th>ID</th><th>{EscHtml(T("Oda", "Room"))}</th><th>{EscHtml(T("Departman", "Department"))}</th><th>{EscHtml(T("Kat", "Level"))}</th><th>{EscHtml(T("Alan", "Area"))}</th><th>{EscHtml(T("Yükseklik", "Height"))}</th><th>{EscHtml(T("Family / Hedef Adı", "Family / Target Name"))}</th><th>{EscHtml(T("Durum", "Status"))}</th><th>{EscHtml(T("Model", "Model"))}</th></tr></thead><tbody>{roomRows}</tbody></table></div><div id='prmR3dPager' class='prm-r3d-pager' style='display:none;'><button type='button' id='prmR3dPrevPage' class='prm-btn' onclick=\"window.__prmR3dStepPage&&window.__prmR3dStepPage(-1)\">{EscHtml(T("Önceki", "Prev"))}</button><span id='prmR3dPageInfo' class='prm-r3d-page-info'>1 / 1</span><button type='button' id='prmR3dNextPage' class='prm-btn' onclick=\"window.__prmR3dStepPage&&window.__prmR3dStepPage(1)\">{EscHtml(T("Sonraki", "Next"))}</button></div></div></div>";

            string panel3 = $"<div id='prmR3dPanelPalette' class='prm-r3d-panel' style='grid-column:1 / -1;flex-basis:100%;{(activeTab == "palette" ? string.Empty : "display:none;")}'>" +
                $"<div class='prm-sbox'><h4>4. {SvgIcon("palette")} {EscHtml(T("Departman Hacim Özeti & 3B Görünüm Renk Paleti", "Department Volumetric Summary & 3D View Color Palette"))}</h4><div id='prmR3dPaletteBox'>{paletteHtml}</div></div></div>";

            string deckHtml = header + panel1 + panel2 + panel3;
            string actionsHtml =
                $"<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('room_to_3d','preview_rooms')\">{SvgIcon("search")} {EscHtml(T("Odaları Önizle", "Preview Rooms"))}</button>" +
                $"<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('room_to_3d','dryrun')\">{SvgIcon("eye")} {EscHtml(T("Dry-Run Ön İzleme", "Dry-Run Preview"))}</button>" +
                $"<button type='button' class='prm-btn primary' onclick=\"triggerVeltavexToolAction('room_to_3d','create_views')\">{SvgIcon("play")} {EscHtml(T("3B Hacimleri Oluştur", "Create 3D Shapes"))}</button>" +
                "<details class='prm-r3d-dd'>" +
                $"<summary class='prm-btn'>{SvgIcon("cube")} {EscHtml(T("Revit & 3D", "Revit & 3D"))} {SvgIcon("chevron")}</summary>" +
                "<div class='prm-r3d-dd-menu'>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','check_conflicts')\">{SvgIcon("shield")} {EscHtml(T("Çakışmaları Tara", "Scan Conflicts"))}</button>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','select_shapes')\">{SvgIcon("target")} {EscHtml(T("Mevcut 3B Hacimleri Seç", "Select Existing 3D Shapes"))}</button>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','open_3d_view')\">{SvgIcon("cube")} {EscHtml(T("'3d_RoomShapes' Görünümünü Aç", "Open '3d_RoomShapes' View"))}</button>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','open_view')\">{SvgIcon("cube")} {EscHtml(T("3B İnceleme Görünümüne Git", "Focus 3D Review View"))}</button>" +
                "</div></details>" +
                "<details class='prm-r3d-dd'>" +
                $"<summary class='prm-btn'>{SvgIcon("file")} {EscHtml(T("Raporlar", "Reports"))} {SvgIcon("chevron")}</summary>" +
                "<div class='prm-r3d-dd-menu'>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','export_csv')\">{SvgIcon("csv")} {EscHtml(T("CSV İndir", "Export CSV"))}</button>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','export_xlsx')\">{SvgIcon("excel")} {EscHtml(T("Excel (.xlsx) İndir", "Export Excel (.xlsx)"))}</button>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','open_html_report')\">{SvgIcon("file")} {EscHtml(T("HTML Rapor Aç", "Open HTML Report"))}</button>" +
                $"<button type='button' class='prm-r3d-dd-item' onclick=\"window.__prmR3dCloseDropdowns&&window.__prmR3dCloseDropdowns();triggerVeltavexToolAction('room_to_3d','export_html_report')\">{SvgIcon("print")} {EscHtml(T("Yazdırılabilir HTML Rapor Kaydet", "Save Printable HTML Report"))}</button>" +
                "</div></details>";
            string inlineJs = BuildDeckClientScript(en);
            string cardCss = "<style id='prm-roomto3d-deck-css'>:root{--r3d-hero-bg:linear-gradient(135deg,#0F172A 0%,#1E3A5F 58%,#0369A1 100%);--r3d-dd-bg:#FFFFFF;--r3d-dd-border:#CBD5E1;--r3d-dd-hover:#F1F5F9;}html.prm-dark,html[data-theme='dark']{--r3d-hero-bg:linear-gradient(135deg,#0B1120 0%,#162A45 60%,#075985 100%);--r3d-dd-bg:#111B2E;--r3d-dd-border:#334155;--r3d-dd-hover:#1E293B;}" +
                ".prm-r3d-hero{background:var(--r3d-hero-bg);color:#F8FAFC;border-radius:10px;padding:14px 16px;margin-bottom:4px;}.prm-r3d-hero-top{display:flex;justify-content:space-between;align-items:flex-start;gap:14px;flex-wrap:wrap;}.prm-r3d-hero-kicker{font-size:10px;font-weight:700;letter-spacing:0.08em;color:#7DD3FC;text-transform:uppercase;margin-bottom:3px;}.prm-r3d-hero-title{font-size:16px;font-weight:800;color:#FFFFFF;line-height:1.25;}.prm-r3d-hero-sub{font-size:11.5px;color:#CBD5E1;margin-top:3px;max-width:620px;}.prm-r3d-kpi-strip{display:flex;gap:8px;flex-wrap:wrap;}.prm-r3d-kpi{background:rgba(15,23,42,0.45);border:1px solid rgba(148,163,184,0.28);border-radius:8px;padding:6px 10px;min-width:68px;text-align:center;}.prm-r3d-kpi .k{display:block;font-size:9.5px;text-transform:uppercase;letter-spacing:0.05em;color:#CBD5E1;font-weight:700;}.prm-r3d-kpi .v{display:block;font-size:15px;font-weight:800;color:#FFFFFF;margin-top:1px;}.prm-r3d-kpi.good .v{color:#34D399;}.prm-r3d-kpi.warn .v{color:#FBBF24;}" +
                ".prm-r3d-tabs{display:flex;gap:6px;margin-top:12px;flex-wrap:wrap;}.prm-r3d-tab{display:inline-flex;align-items:center;gap:6px;padding:6px 12px;border-radius:7px;border:1px solid rgba(148,163,184,0.35);background:rgba(15,23,42,0.35);color:#E2E8F0;font-size:11.5px;font-weight:700;cursor:pointer;}.prm-r3d-tab.active{background:#FFFFFF;color:#0F172A;border-color:#FFFFFF;}" +
                ".prm-r3d-grid2{display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:10px;}" +
                ".prm-r3d-dd{position:relative;display:inline-block;}.prm-r3d-dd>summary{list-style:none;cursor:pointer;display:inline-flex;align-items:center;gap:5px;}.prm-r3d-dd>summary::-webkit-details-marker{display:none;}.prm-r3d-dd-menu{position:absolute;right:0;bottom:calc(100% + 6px);min-width:230px;background:var(--r3d-dd-bg);border:1px solid var(--r3d-dd-border);border-radius:8px;box-shadow:0 10px 28px rgba(15,23,42,0.22);padding:4px;z-index:60;display:flex;flex-direction:column;gap:2px;}.prm-r3d-dd-item{display:flex;align-items:center;gap:7px;width:100%;text-align:left;padding:7px 10px;border:none;border-radius:6px;background:transparent;color:var(--prm-text,#0F172A);font-size:11.5px;font-weight:600;cursor:pointer;}.prm-r3d-dd-item:hover{background:var(--r3d-dd-hover);}" +
                ".prm-r3d-pager{display:flex;align-items:center;justify-content:flex-end;gap:8px;margin-top:8px;}.prm-r3d-page-info{font-size:11.5px;font-weight:700;color:var(--prm-muted,#475569);}" +
                ".prm-r3d-badge{display:inline-flex;align-items:center;gap:5px;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:700;background:var(--prm-surface-alt,#F1F5F9);border:1px solid var(--prm-border,#CBD5E1);color:var(--prm-text,#1E293B);}.prm-r3d-badge-good{background:#ECFDF5;border-color:#6EE7B7;color:#065F46;}.prm-r3d-badge-warn{background:#FEF3C7;border-color:#F59E0B;color:#92400E;}.prm-r3d-swatch{display:inline-block;width:11px;height:11px;border-radius:3px;vertical-align:-1px;margin-right:6px;border:1px solid rgba(15,23,42,0.25);}.prm-r3d-warn-pill{background:#FEF3C7;border-color:#F59E0B;color:#92400E;font-weight:700;}.prm-r3d-conflict-box{display:none;margin-top:6px;padding:7px 9px;background:#FEF2F2;border:1px solid #FCA5A5;border-radius:6px;font-size:11.5px;color:#991B1B;}.prm-r3d-st-ready{color:#0F766E;font-weight:700;}.prm-r3d-st-warn{color:#B45309;font-weight:700;}" +
                "html.prm-dark .prm-r3d-badge,html[data-theme='dark'] .prm-r3d-badge{background:#172235 !important;border-color:#334155 !important;color:#F8FAFC !important;}html.prm-dark .prm-r3d-badge-good,html[data-theme='dark'] .prm-r3d-badge-good{background:rgba(16,185,129,0.18) !important;border-color:rgba(52,211,153,0.45) !important;color:#6EE7B7 !important;}html.prm-dark .prm-r3d-badge-warn,html[data-theme='dark'] .prm-r3d-badge-warn{background:rgba(245,158,11,0.22) !important;border-color:#F59E0B !important;color:#FDE68A !important;}" +
                "html.prm-dark .prm-r3d-dd-item,html[data-theme='dark'] .prm-r3d-dd-item{color:#F1F5F9 !important;}html.prm-dark .prm-r3d-warn-pill,html[data-theme='dark'] .prm-r3d-warn-pill{background:rgba(245,158,11,0.22) !important;border-color:#F59E0B !important;color:#FDE68A !important;}html.prm-dark .prm-r3d-conflict-box,html[data-theme='dark'] .prm-r3d-conflict-box{background:rgba(239,68,68,0.16) !important;border-color:rgba(248,113,113,0.45) !important;color:#FCA5A5 !important;}html.prm-dark .prm-r3d-st-ready,html[data-theme='dark'] .prm-r3d-st-ready{color:#2DD4BF !important;}html.prm-dark .prm-r3d-st-warn,html[data-theme='dark'] .prm-r3d-st-warn{color:#FBBF24 !important;}" +
                "html.prm-dark svg[viewBox='0 0 320 52'],html[data-theme='dark'] svg[viewBox='0 0 320 52']{background:#172235 !important;border-color:#334155 !important;}html.prm-dark svg[viewBox='0 0 320 52'] text[fill='#1763AB'],html[data-theme='dark'] svg[viewBox='0 0 320 52'] text[fill='#1763AB']{fill:#60A5FA !important;}" +
                "@media print{.prm-r3d-dd,.prm-r3d-tabs,.prm-r3d-pager,.prm-btn,.act-btn{display:none !important;}.prm-r3d-panel{display:block !important;}.prm-r3d-hero{background:#0F172A !important;-webkit-print-color-adjust:exact;print-color-adjust:exact;}}</style>";
            // The card CSS is placed before the wrapper and the script after it. The script looks
            // elements up by id immediately, so it has to come after the markup.
            return cardCss + ThemeShell.BuildDeckCardWrapper("room_to_3d", T("Oda Bazlı 3B Hacim (FreeForm Family / DirectShape) Üretim Stüdyosu (RoomTo3D)", "RoomTo3D Volumetric Studio (FreeForm Family / DirectShape)"), T("Generic Model / Mass kategorilerinde FreeForm Family (.rft) veya DirectShape ile sabit, unbounded ya da 3B sınır katısı (boundary solid) oda hacimleri, departman renkli '3d_RoomShapes' görünüşü ve Excel/CSV/HTML raporları üretir.", "Generates Generic Model or Mass 3D room solids via FreeForm Family (.rft) or DirectShape with Fixed, Unbounded, or Boundary Solid heights, color-coded '3d_RoomShapes' view, and Excel/CSV/HTML reports."), deckHtml, actionsHtml) + inlineJs;
        }

        private static string BuildDeckClientScript(bool en)
        {
            string cmdBar = en ? "Create 3D Shapes" : "3B Hacim Oluştur";
            string cmdBtn1 = en ? "Preview" : "Önizle";
            string cmdBtn2 = en ? "Dry-Run" : "Dry-Run";
            string cmdBtn3 = en ? "Conflicts" : "Çakışmalar";
            string cmdBtn4 = en ? "Open 3D View" : "3D Görünüm Aç";
            string enSelCount = en ? "selected" : "seçili";
            string enPage = en ? "Page" : "Sayfa";
            // PAGE_SIZE is 150 rows. For example, 320 matching rows make 3 pages and the pager
            // shows "Page 2 / 3 (320)". The pager is hidden while 150 rows or fewer match.
            return "<script id='prm-roomto3d-deck-js'>(function(){var PAGE_SIZE=150;var curPage=1;function trFold(s){return String(s==null?'':s).replace(/\\u0130/g,'i').replace(/I/g,'i').replace(/\\u0131/g,'i').replace(/\\u015e|\\u015f/g,'s').replace(/\\u011e|\\u011f/g,'g').replace(/\\u00dc|\\u00fc/g,'u').replace(/\\u00d6|\\u00f6/g,'o').replace(/\\u00c7|\\u00e7/g,'c').toLowerCase();}window.__prmR3dTrFold=trFold;window.__prmR3dCloseDropdowns=function(){document.querySelectorAll('details.prm-r3d-dd[open]').forEach(function(d){d.removeAttribute('open');});};window.__prmR3dFilterLevels=function(inp){var q=trFold(inp&&inp.value?inp.value:'');document.querySelectorAll('#prmR3dLevelChecklist .prm-r3d-lvl-pill').forEach(function(lb){lb.style.display=!q||trFold(lb.textContent).indexOf(q)>=0?'':'none';});};window.__prmR3dSwitchTab=function(tab){var tabs=['config','rooms','palette'];if(tabs.indexOf(tab)<0)tab='config';var map={config:'prmR3dPanelConfig',rooms:'prmR3dPanelRooms',palette:'prmR3dPanelPalette'};var bmap={config:'prmR3dTabBtnConfig',rooms:'prmR3dTabBtnRooms',palette:'prmR3dTabBtnPalette'};tabs.forEach(function(t){var p=document.getElementById(map[t]);if(p)p.style.display=(t===tab?'':'none');var b=document.getElementById(bmap[t]);if(b){if(t===tab)b.classList.add('active');else b.classList.remove('active');}});var h=document.getElementById('prmR3dUiTab');if(h)h.value=tab;if(tab==='rooms'&&window.__prmR3dApplyFilterAndPage)window.__prmR3dApplyFilterAndPage(curPage);};window.__prmR3dApplyFilterAndPage=function(page){var inp=document.getElementById('prmR3dRoomFilter');var q=trFold(inp&&inp.value?inp.value:'');var stSel=document.getElementById('prmR3dStatusFilter');var stVal=stSel&&stSel.value?stSel.value:'all';var hs=document.getElementById('prmR3dUiSearch');if(hs)hs.value=inp&&inp.value?inp.value:'';var hst=document.getElementById('prmR3dUiStatus');if(hst)hst.value=stVal;var rows=Array.from(document.querySelectorAll('#prmR3dRoomsTable tbody tr.exec-row'));var matched=[];for(var i=0;i<rows.length;i++){var r=rows[i];var rowStatus=(r.getAttribute&&r.getAttribute('data-status'))||'ready';var stOk=(stVal==='all')||(stVal==='ready'&&rowStatus==='ready')||(stVal==='conflict'&&rowStatus==='conflict');var txtOk=!q||trFold(r.textContent).indexOf(q)>=0;if(stOk&&txtOk)matched.push(r);else r.style.display='none';}var totalPages=Math.max(1,Math.ceil(matched.length/PAGE_SIZE));var p=Number(page||curPage||1);if(!isFinite(p)||p<1)p=1;if(p>totalPages)p=totalPages;curPage=p;var hp=document.getElementById('prmR3dUiPage');if(hp)hp.value=String(curPage);var start=(curPage-1)*PAGE_SIZE;var end=start+PAGE_SIZE;for(var j=0;j<matched.length;j++){matched[j].style.display=(j>=start&&j<end)?'':'none';}var pager=document.getElementById('prmR3dPager');var info=document.getElementById('prmR3dPageInfo');var prev=document.getElementById('prmR3dPrevPage');var next=document.getElementById('prmR3dNextPage');if(pager)pager.style.display=matched.length>PAGE_SIZE?'flex':'none';if(info)info.textContent=" + Json.Dumps(enPage + " ") + "+curPage+' / '+totalPages+' ('+matched.length+')';if(prev)prev.disabled=(curPage<=1);if(next)next.disabled=(curPage>=totalPages);};window.__prmR3dStepPage=function(delta){window.__prmR3dApplyFilterAndPage(curPage+Number(delta||0));};window.__prmR3dToggleVisibleChecks=function(state){document.querySelectorAll('#prmR3dRoomsTable .prm-row-chk').forEach(function(c){var tr=c.closest('tr');if(!state||(tr&&tr.style.display!=='none'))c.checked=!!state;});var t=document.getElementById('prmR3dRowTouched');if(t)t.value='1';if(window.updateStudioCheckedCount)window.updateStudioCheckedCount();window.__prmR3dSyncCmdBar&&window.__prmR3dSyncCmdBar();};window.__prmR3dSyncCmdBar=function(){var selCount=document.querySelectorAll('#prmR3dRoomsTable .prm-row-chk:checked').length;var totalCount=document.querySelectorAll('#prmR3dRoomsTable tbody tr.exec-row').length;var cc=document.getElementById('prmCheckedCount');if(cc)cc.textContent=selCount+' '+" + Json.Dumps(enSelCount) + ";if(window.__veltavexUpdateCommandBar){window.__veltavexUpdateCommandBar({selectionCount:selCount,enabled:{create_views:(totalCount>0),dryrun:(totalCount>0)}});}};var cmdCfg={toolId:'room_to_3d',primary:{id:'create_views',label:" + Json.Dumps(cmdBar) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_to_3d','create_views');}},secondary:[{id:'preview_rooms',label:" + Json.Dumps(cmdBtn1) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_to_3d','preview_rooms');}},{id:'dryrun',label:" + Json.Dumps(cmdBtn2) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_to_3d','dryrun');}},{id:'check_conflicts',label:" + Json.Dumps(cmdBtn3) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_to_3d','check_conflicts');}},{id:'open_view',label:" + Json.Dumps(cmdBtn4) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_to_3d','open_view');}}]};if(window.__veltavexRegisterCommandBar){window.__veltavexRegisterCommandBar(cmdCfg);}else{window.__prmPendingCmdBarConfig=cmdCfg;}var origCount=window.updateStudioCheckedCount;window.updateStudioCheckedCount=function(){if(typeof origCount==='function'){try{origCount();}catch(e){}}window.__prmR3dSyncCmdBar();};try{var hpInit=document.getElementById('prmR3dUiPage');if(hpInit&&hpInit.value){var n=Number(hpInit.value);if(isFinite(n)&&n>=1)curPage=n;}}catch(e){}try{var hsInit=document.getElementById('prmR3dUiScroll');if(hsInit&&Number(hsInit.value)>0&&typeof window.scrollTo==='function'){window.scrollTo(0,Number(hsInit.value));}}catch(e){}try{window.addEventListener('scroll',function(){var sc=document.getElementById('prmR3dUiScroll');if(sc)sc.value=String(Math.round(window.scrollY||0));});}catch(e){}window.__prmR3dApplyFilterAndPage(curPage);window.__prmR3dSyncCmdBar();})();</script>";
        }

        private static string BuildRoomTableRowsHtml(IList<Dictionary<string, object>> records, bool en = false)
        {
            if (records == null || records.Count == 0)
            {
                // colspan 10 matches the ten header columns in the rooms table.
                return "<tr><td colspan='10'>" + EscHtml(en ? "No rooms in scope or not scanned yet." : "Kapsamda oda bulunamadı veya henüz taranmadı.") + "</td></tr>";
            }
            StringBuilder sb = new StringBuilder();
            foreach (Dictionary<string, object> r in records)
            {
                string rid = r.TryGetValue("room_id", out object id) ? TurkishText.ToUnicode(id) : string.Empty;
                string num = r.TryGetValue("room_number", out object rn) ? TurkishText.ToUnicode(rn) : string.Empty;
                string name = r.TryGetValue("room_name", out object rnm) ? TurkishText.ToUnicode(rnm) : string.Empty;
                string dept = r.TryGetValue("department", out object d) ? TurkishText.ToUnicode(d) : "-";
                string level = r.TryGetValue("level_name", out object l) ? TurkishText.ToUnicode(l) : "-";
                double area = r.TryGetValue("area_m2", out object ar) && ar != null ? Convert.ToDouble(ar, CultureInfo.InvariantCulture) : 0.0;
                // A missing height is shown as 2.7 m, the same default the client-side row builder
                // uses.
                double h = r.TryGetValue("height_m", out object hm) && hm != null ? Convert.ToDouble(hm, CultureInfo.InvariantCulture) : 2.7;
                string family = r.TryGetValue("family_name", out object fm) ? TurkishText.ToUnicode(fm) : string.Empty;
                string status = r.TryGetValue("status", out object st) ? TurkishText.ToUnicode(st) : "Ready";
                string summary = $"{num} {name} ({level})";
                // Only the exact status "Already Exists", compared case-insensitively, counts as a
                // conflict. Every other status, including unknown ones, is filtered as ready.
                bool isConf = string.Equals(status, "Already Exists", StringComparison.OrdinalIgnoreCase);
                string statusCls = isConf ? "prm-r3d-st-warn" : "prm-r3d-st-ready";
                string stCode = isConf ? "conflict" : "ready";
                sb.Append($"<tr class='exec-row' data-status='{stCode}' style='cursor:pointer;' onclick='selectExecRow(this)' data-id='{EscAttr(rid)}' data-summary='{EscAttr(summary)}'>");
                // Clicking a checkbox stops the event so that the row's selectExecRow handler does
                // not run, and it marks the selection as touched.
                sb.Append($"<td style='width:32px;text-align:center;' onclick='event.stopPropagation();'><input type='checkbox' class='prm-row-chk' data-prm-multi='selected_row_ids' value='{EscAttr(rid)}' onchange=\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='1';if(window.updateStudioCheckedCount)updateStudioCheckedCount();\"/></td>");
                sb.Append($"<td><code>{EscHtml(rid)}</code></td>");
                sb.Append($"<td>{EscHtml(num)} — {EscHtml(name)}</td>");
                sb.Append($"<td>{EscHtml(dept)}</td>");
                sb.Append($"<td>{EscHtml(level)}</td>");
                sb.Append($"<td><code>{area.ToString("F2", CultureInfo.InvariantCulture)} m²</code></td>");
                sb.Append($"<td><code>{h.ToString("F2", CultureInfo.InvariantCulture)} m</code></td>");
                sb.Append($"<td><code>{EscHtml(family)}</code></td>");
                sb.Append($"<td class='{statusCls}'>{EscHtml(status)}</td>");
                // The id is URI-escaped for the query string and then attribute-escaped, and the
                // ampersand is written as &amp; because the link sits inside HTML.
                sb.Append($"<td><a class='act-btn' href='revit://veltavex?cmd=focus&amp;ids={EscAttr(Uri.EscapeDataString(rid))}' onclick='event.stopPropagation();'>{EscHtml(en ? "Focus" : "Odakla")}</a></td>");
                sb.Append("</tr>");
            }
            return sb.ToString();
        }

        public static string BuildRoomsTableScript(IList<Dictionary<string, object>> records, string subAction, string statusLine, string conflictHtml = null, string updatedRftPath = null, string dryRunHtml = null, string paletteHtml = null, string switchToTab = null)
        {
            IList<Dictionary<string, object>> safeRecords = records ?? new List<Dictionary<string, object>>();
            Dictionary<string, object> dim = RoomTo3DRules.SummarizeRoomTo3DVolumetricPlan(safeRecords);
            int totalRooms = dim.TryGetValue("total_rooms", out object tr) && tr != null ? Convert.ToInt32(tr, CultureInfo.InvariantCulture) : 0;
            int readyCount = dim.TryGetValue("ready_count", out object rc) && rc != null ? Convert.ToInt32(rc, CultureInfo.InvariantCulture) : 0;
            int skippedCount = dim.TryGetValue("skipped_count", out object sc) && sc != null ? Convert.ToInt32(sc, CultureInfo.InvariantCulture) : 0;
            double totalArea = dim.TryGetValue("total_area_m2", out object ta) && ta != null ? Convert.ToDouble(ta, CultureInfo.InvariantCulture) : 0;
            double totalVolume = dim.TryGetValue("estimated_volume_m3", out object tv) && tv != null ? Convert.ToDouble(tv, CultureInfo.InvariantCulture) : 0;

            StringBuilder sb = new StringBuilder();
            sb.Append("(function(){try{");
            sb.Append($"var rows={Json.Dumps(safeRecords)};");
            sb.Append("var tb=document.querySelector('#prmR3dRoomsTable tbody');");
            // Checked ids are captured before tbody is replaced, so the rows that are rebuilt keep
            // their checkbox state when their room_id still exists.
            sb.Append("var checked=Array.from(document.querySelectorAll('#prmR3dRoomsTable .prm-row-chk:checked')).map(function(c){return c.value;});");
            // Escaping covers all five HTML-significant characters, because values are placed
            // inside single-quoted attributes as well as text.
            sb.Append("function esc(v){return String(v==null?'':v).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/\"/g,'&quot;').replace(/'/g,'&#39;');}");
            sb.Append("if(tb && rows){");
            sb.Append("var h='';");
            sb.Append("for(var i=0;i<rows.length;i++){var r=rows[i];var rid=String(r.room_id||'');");
            // Missing or falsy height_m shows as 2.7 m, which matches the server-side row builder.
            // The value 0 also falls back, because of ||.
            sb.Append("var area=Number(r.area_m2||0).toFixed(2);var ht=Number(r.height_m||2.7).toFixed(2);");
            // Only the exact status "Already Exists" is a conflict, here and in
            // BuildRoomTableRowsHtml. data-status drives the Ready/Conflicts filter.
            sb.Append("var st=String(r.status||'Ready');var isConf=(st==='Already Exists');var stCls=(isConf?'prm-r3d-st-warn':'prm-r3d-st-ready');var stTag=(isConf?'conflict':'ready');");
            sb.Append("var sum=(r.room_number||'')+' '+(r.room_name||'')+' ('+(r.level_name||'')+')';");
            sb.Append("h+=\"<tr class='exec-row' data-status='\"+stTag+\"' style='cursor:pointer;' onclick='selectExecRow(this)' data-id='\"+esc(rid)+\"' data-summary='\"+esc(sum)+\"'>\"");
            sb.Append("+\"<td style='width:32px;text-align:center;' onclick='event.stopPropagation();'><input type='checkbox' class='prm-row-chk' data-prm-multi='selected_row_ids' value='\"+esc(rid)+\"'\"+(checked.indexOf(rid)>=0?\" checked\":\"\")+\" onchange=\\\"var t=document.getElementById('prmR3dRowTouched');if(t)t.value='1';if(window.updateStudioCheckedCount)updateStudioCheckedCount();\\\"/></td>\"");
            sb.Append("+\"<td><code>\"+esc(rid)+\"</code></td>\"");
            sb.Append("+\"<td>\"+esc((r.room_number||'')+' — '+(r.room_name||''))+\"</td>\"");
            sb.Append("+\"<td>\"+esc(r.department||'-')+\"</td>\"");
            sb.Append("+\"<td>\"+esc(r.level_name||'-')+\"</td>\"");
            sb.Append("+\"<td><code>\"+area+\" m²</code></td>\"");
            sb.Append("+\"<td><code>\"+ht+\" m</code></td>\"");
            sb.Append("+\"<td><code>\"+esc(r.family_name||'')+\"</code></td>\"");
            sb.Append("+\"<td class='\"+stCls+\"'>\"+esc(st)+\"</td>\"");
            sb.Append("+\"<td><a class='act-btn' href='revit://veltavex?cmd=focus&ids=\"+esc(encodeURIComponent(rid))+\"' onclick='event.stopPropagation();'>Odakla</a></td></tr>\";");
            sb.Append("}");
            sb.Append("if(!rows.length){h=\"<tr><td colspan='10'>Kapsamda eşleşen oda bulunamadı.</td></tr>\";}");
            sb.Append("tb.innerHTML=h;");
            // Reset touched flag only on a fresh preview refresh.
            if (string.Equals(subAction, "preview_rooms", StringComparison.Ordinal))
            {
                sb.Append("var rt=document.getElementById('prmR3dRowTouched');if(rt)rt.value='0';");
            }
            sb.Append("if(window.updateStudioCheckedCount)window.updateStudioCheckedCount();");
            sb.Append("}");

            // KPI values are JSON-encoded strings, so they are inserted as text and never parsed
            // as markup.
            sb.Append($"var kt=document.getElementById('prmR3dKpiTotal');if(kt)kt.textContent={Json.Dumps(totalRooms.ToString(CultureInfo.InvariantCulture))};");
            sb.Append($"var kr=document.getElementById('prmR3dKpiReady');if(kr)kr.textContent={Json.Dumps(readyCount.ToString(CultureInfo.InvariantCulture))};");
            sb.Append($"var kc=document.getElementById('prmR3dKpiConflicts');if(kc)kc.textContent={Json.Dumps(skippedCount.ToString(CultureInfo.InvariantCulture))};");
            sb.Append($"var ka=document.getElementById('prmR3dKpiArea');if(ka)ka.textContent={Json.Dumps(totalArea.ToString("F0", CultureInfo.InvariantCulture) + " m²")};");
            sb.Append($"var kv=document.getElementById('prmR3dKpiVol');if(kv)kv.textContent={Json.Dumps(totalVolume.ToString("F0", CultureInfo.InvariantCulture) + " m³")};");
            // null means "leave the box as it is", while an empty string clears it. The same rule
            // applies to paletteHtml and updatedRftPath.
            if (dryRunHtml != null)
            {
                sb.Append($"var dr=document.getElementById('prmR3dDryRunBox');if(dr)dr.innerHTML={Json.Dumps(dryRunHtml)};");
            }
            if (paletteHtml != null)
            {
                sb.Append($"var pb=document.getElementById('prmR3dPaletteBox');if(pb)pb.innerHTML={Json.Dumps(paletteHtml)};");
            }
            sb.Append("var cBox=document.getElementById('prmR3dConflictBox');");
            if (!string.IsNullOrEmpty(conflictHtml))
            {
                sb.Append($"if(cBox){{cBox.textContent={Json.Dumps(conflictHtml)};cBox.style.display='block';}}");
            }
            else
            {
                sb.Append("if(cBox){cBox.style.display='none';}");
            }
            if (updatedRftPath != null)
            {
                sb.Append($"var inp=document.getElementById('prmR3dRftPath');if(inp)inp.value={Json.Dumps(updatedRftPath)};");
                sb.Append($"var pre=document.getElementById('prmR3dRftPreset');if(pre)pre.value={Json.Dumps(updatedRftPath)};");
            }
            if (!string.IsNullOrEmpty(switchToTab))
            {
                sb.Append($"if(window.__prmR3dSwitchTab)window.__prmR3dSwitchTab({Json.Dumps(switchToTab)});");
            }
            // Filtering is applied again from page 1 after every refresh, because the set of rows
            // may have changed size.
            sb.Append("if(window.__prmR3dApplyFilterAndPage)window.__prmR3dApplyFilterAndPage(1);");
            sb.Append("if(window.__prmR3dSyncCmdBar)window.__prmR3dSyncCmdBar();");
            // onRevitActionCompleted gets the action name followed by the last status line, for
            // example "RoomTo3D (dryrun): Dry-Run ready: ...".
            sb.Append($"if(window.onRevitActionCompleted)window.onRevitActionCompleted({Json.Dumps("RoomTo3D (" + subAction + "): " + statusLine)});");
            sb.Append("}catch(e){console.error(e);}})();");
            return sb.ToString();
        }

        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            string lang = CurrentLang();
            bool en = IsEn(lang);
            // Without a valid document the page is built from an empty report and a deck with no
            // levels, so the studio still opens.
            if (ctx.Doc == null || !ctx.Doc.IsValidObject)
            {
                string emptyHtml = RoomTo3DService.RenderRoomTo3DHtmlReport(Array.Empty<IDictionary<string, object>>()).TryGetValue("html", out object emptyObj) && emptyObj is string emptyStr ? emptyStr : string.Empty;
                string deckQueue = BuildCustomDeckHtmlFromState(new RoomTo3DDeckState
                {
                    Lang = lang,
                    DryRunSummaryHtml = BuildDryRunBannerHtml(_lastDryRun, lang),
                    UiState = _uiState.Count > 0 ? new Dictionary<string, object>(_uiState, StringComparer.Ordinal) : null,
                });
                return ThemeShell.EnhanceStudioHtmlForWebView(emptyHtml, ToolId, deckQueue);
            }

            ctx.ReportProgress(15, 100, en ? "Scanning rooms and 3D shape records..." : "Mahaller ve 3B hacim kayıtları taranıyor...");
            RoomTo3DWindow win = EnsureWindow(ctx);
            // Cancellation is wired before records are built, so a long initial scan can stop
            // early.
            win.StudioCancellation = () => ctx.IsCancelled;

            ctx.ReportProgress(55, 100, en ? "Compiling 3D room mass summaries..." : "3B oda kütle özetleri derleniyor...");
            List<Dictionary<string, object>> rows = win.BuildRoom3DRecords(fallbackAll: false);

            ctx.ReportProgress(85, 100, en ? "Preparing Room To 3D Studio report..." : "Room To 3D Studio raporu hazırlanıyor...");
            string baseRuntimeHtml = RoomTo3DService.RenderRoomTo3DHtmlReport(rows, null, false, win, ctx.Doc, ctx.UiDoc).TryGetValue("html", out object htmlObj) && htmlObj is string htmlStr ? htmlStr : string.Empty;
            // The rows already built are passed in, so the deck does not query rooms a second time
            // during the initial render.
            string extraDeckHtml = BuildCustomDeckHtmlFromState(BuildStateFromWindow(win, rows, lang));

            return ThemeShell.EnhanceStudioHtmlForWebView(baseRuntimeHtml, ToolId, extraDeckHtml);
        }

        /// <summary>
        /// Parses user length text (e.g. "250mm", "9'-0\"", "2700") to internal Revit units and formats it back
        /// in the project's display length units; returns the trimmed text unchanged when parsing fails.
        /// </summary>
        private static string SyncPayloadLengthText(Document doc, object rawVal, string fallback = "0")
        {
            string s = TurkishText.ToUnicode(rawVal ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(s))
            {
                return fallback;
            }
            try
            {
                double valInternal = Veltavex.Shared.Revit.Units.ParseLengthToInternal(s, doc);
                ForgeTypeId dispUnitId = Veltavex.Shared.Revit.Units.GetActiveProjectDisplayUnitsForgeTypeIdForLength(doc);
                double valMm = Veltavex.Shared.Revit.Units.ConvertFromInternalUnits(valInternal, dispUnitId);
                // The value is rounded to 4 decimals away from zero so that unit conversion noise
                // does not show up as long decimal strings. For example, 249.99999999 mm is shown
                // as 250.
                return Veltavex.Shared.Revit.Units.FormatFiniteNumber(Math.Round(valMm, 4, MidpointRounding.AwayFromZero));
            }
            catch
            {
                return s;
            }
        }

        /// Persist incoming DeckState fields into the window-level _uiState layer for cross-tool-switch restore.
        private void CaptureUiStateFromPayload(IDictionary<string, object> payload)
        {
            if (payload.TryGetValue("ui_active_tab", out object at) && at != null)
            {
                _uiState["active_tab"] = TurkishText.ToUnicode(at).Trim();
            }
            if (payload.TryGetValue("ui_search", out object sa) && sa != null)
            {
                _uiState["search"] = TurkishText.ToUnicode(sa);
            }
            if (payload.TryGetValue("ui_status_filter", out object sf) && sf != null)
            {
                _uiState["status_filter"] = TurkishText.ToUnicode(sf).Trim();
            }
            if (payload.TryGetValue("ui_page", out object pg) && pg != null)
            {
                _uiState["page"] = TurkishText.ToUnicode(pg).Trim();
            }
            if (payload.TryGetValue("ui_scroll_y", out object sy) && sy != null)
            {
                _uiState["scroll_y"] = TurkishText.ToUnicode(sy).Trim();
            }
            if (payload.TryGetValue("ui_state", out object us) && us is IDictionary<string, object> map)
            {
                foreach (KeyValuePair<string, object> kv in map)
                {
                    _uiState[kv.Key] = kv.Value;
                }
            }
        }

        private void SyncPayloadToWindow(RoomTo3DWindow win, IDictionary<string, object> payload, string subAction)
        {
            // UI state is captured before anything that can throw, so tab, filter, page and scroll
            // survive even if validation fails later on.
            CaptureUiStateFromPayload(payload);
            win.FromWebViewStudio = true;
            win.OverwriteExistingConfirmed = payload.TryGetValue("confirm_overwrite", out object confVal) && PayloadBool(confVal);
            // A checkbox missing from the payload counts as on for these default-on options. An
            // unchecked box is still sent as a falsy value, so the option only turns off when the
            // key is present and false.
            win.AutoCreate3DView = !payload.ContainsKey("auto_create_3d_view") || PayloadBool(payload["auto_create_3d_view"], defaultValue: true);
            win.OpenReviewView = !payload.ContainsKey("open_last_view") || PayloadBool(payload["open_last_view"], defaultValue: true);
            win.ApplyViewColors = !payload.ContainsKey("apply_view_colors") || PayloadBool(payload["apply_view_colors"], defaultValue: true);
            win.CopyParamName = !payload.ContainsKey("copy_name") || PayloadBool(payload["copy_name"], defaultValue: true);
            win.CopyParamNumber = !payload.ContainsKey("copy_number") || PayloadBool(payload["copy_number"], defaultValue: true);
            win.CopyParamDepartment = !payload.ContainsKey("copy_department") || PayloadBool(payload["copy_department"], defaultValue: true);
            // The opposite rule applies to default-off options: the key must be present and
            // truthy.
            win.CopyParamLevel = payload.ContainsKey("copy_level") && PayloadBool(payload["copy_level"], defaultValue: false);
            win.CopyParamArea = payload.ContainsKey("copy_area") && PayloadBool(payload["copy_area"], defaultValue: false);
            win.CopyParamVolume = payload.ContainsKey("copy_volume") && PayloadBool(payload["copy_volume"], defaultValue: false);

            string cModeRaw = payload.TryGetValue("creation_mode", out object cmVal) && cmVal != null
                ? TurkishText.ToUnicode(cmVal).Trim().ToLowerInvariant()
                : "family";
            win.CreationMode = cModeRaw == "direct_shape" ? "direct_shape" : "family";

            // The client sets this flag to 1 when the user ticks rows and resets it to 0 when the
            // scope radio changes, so the window can tell a deliberate empty selection from an
            // untouched table.
            win.WebViewExplicitRowSelectionTouched = payload.TryGetValue("row_selection_touched", out object touchedVal) && PayloadBool(touchedVal);

            // The first of these keys that is present wins, even if its list is empty. A null
            // list, meaning none of the keys was sent, is kept distinct from an empty selection.
            string[] rowKeys = new string[] { "selected_row_ids", "checked_ids", "selected_ids" };
            string rowKey = rowKeys.FirstOrDefault(payload.ContainsKey);
            if (rowKey != null)
            {
                List<string> selectedRows = ExtractStringList(payload, rowKey);
                win.WebViewSelectedRoomIds = selectedRows;
            }
            else
            {
                win.WebViewSelectedRoomIds = null;
            }

            string scope = payload.TryGetValue("scope", out object sScope) && sScope != null ? TurkishText.ToUnicode(sScope).Trim() : "all";
            // Scope is checked against the six radio values rendered in the deck. Anything else
            // throws before any window state that depends on scope is changed.
            if (!new[] { "all", "active_view", "level", "by_level", "selected", "manual" }.Contains(scope))
            {
                // The scope radios are set before level matching, so the single-level check below
                // can rely on scope alone.
                throw new ArgumentException("Geçersiz oda kapsamı.");
            }

            win.WebViewUseByLevelChecklist = scope == "by_level";
            win.WebViewSelectedLevelNames = scope == "by_level" ? ExtractStringList(payload, "level_ids") : null;

            if (win.rb_select_all != null) win.rb_select_all.IsChecked = scope == "all";
            if (win.rb_select_active_view != null) win.rb_select_active_view.IsChecked = scope == "active_view";
            if (win.rb_select_level != null) win.rb_select_level.IsChecked = scope == "level";
            if (win.rb_select_preselected != null) win.rb_select_preselected.IsChecked = scope == "selected";
            if (win.rb_select_manual != null) win.rb_select_manual.IsChecked = scope == "manual";

            if (payload.TryGetValue("level_name", out object sLvl) && sLvl != null && win.combo_levels != null)
            {
                string lname = TurkishText.ToUnicode(sLvl).Trim();
                if (win.combo_levels.ItemsSource is IEnumerable<KeyValuePair<string, ElementId>> levs)
                {
                    List<KeyValuePair<string, ElementId>> levList = levs.ToList();
                    // Level matching goes through TrMatchBest, so small differences in Turkish
                    // case or diacritics still find the combo entry. A level that no longer
                    // matches only throws when single-level scope actually needs it.
                    Tuple<string, ElementId> match = TurkishText.TrMatchBest(lname, levList.Select(kv => Tuple.Create(kv.Key, kv.Value)), kv => kv.Item1);
                    if (match != null)
                    {
                        // SelectedItem must be the original KeyValuePair instance from
                        // ItemsSource. The Tuple is used only for matching, so the pair is looked
                        // up again by key.
                        win.combo_levels.SelectedItem = levList.First(kv => kv.Key == match.Item1);
                    }
                    else if (scope == "level")
                    {
                        throw new InvalidOperationException("Seçilen kat artık mevcut değil.");
                    }
                }
            }

            if (payload.TryGetValue("view_prefix", out object sPref) && sPref != null && win.tb_family_prefix != null)
            {
                string pref = TurkishText.ToUnicode(sPref).Trim();
                win.tb_family_prefix.Text = string.IsNullOrEmpty(pref) ? "RoomShape_" : pref;
            }

            // An offset key that is present but null goes through SyncPayloadLengthText and ends
            // up as "0".
            if (payload.TryGetValue("offset_mm", out object sOff) && win.tb_top_offset != null)
            {
                win.tb_top_offset.Text = SyncPayloadLengthText(win.Doc, sOff, fallback: "0");
            }
            if (payload.TryGetValue("base_offset_mm", out object sBOff) && win.tb_bottom_offset != null)
            {
                win.tb_bottom_offset.Text = SyncPayloadLengthText(win.Doc, sBOff, fallback: "0");
            }

            string elType = payload.TryGetValue("element_type", out object sElType) && sElType != null ? TurkishText.ToUnicode(sElType).Trim().ToLowerInvariant() : "generic";
            bool isMass = elType == "mass";
            if (win.rb_element_generic != null) win.rb_element_generic.IsChecked = !isMass;
            if (win.rb_element_mass != null) win.rb_element_mass.IsChecked = isMass;
            // This must run before the payload path is applied. It sets the category default
            // first, and an explicit, valid template path then overwrites it.
            win.SetDefaultRftPath();

            // On reset_rft_default the payload path is skipped entirely, so the default written by
            // SetDefaultRftPath above stays in the text box.
            if (!string.Equals(subAction, "reset_rft_default", StringComparison.Ordinal))
            {
                (string defG, string defM) = ResolveDefaultRfts(win.Doc);
                string rftPathReq = payload.TryGetValue("rft_path", out object sRft) && sRft != null ? TurkishText.ToUnicode(sRft).Trim() : string.Empty;
                string rftPresetReq = payload.TryGetValue("rft_preset", out object sRftPre) && sRftPre != null ? TurkishText.ToUnicode(sRftPre).Trim() : string.Empty;
                string req = !string.IsNullOrEmpty(rftPathReq) ? rftPathReq : rftPresetReq;
                // A request equal to the other category's default template counts as empty, so
                // switching between Generic and Mass drops the stale default and keeps the one
                // that SetDefaultRftPath chose. For example, with Mass selected, a path equal to
                // the generic default is ignored.
                bool reqIsEmpty = (isMass && !string.IsNullOrEmpty(defG) && string.Equals(req, defG, StringComparison.OrdinalIgnoreCase))
                    || (!isMass && !string.IsNullOrEmpty(defM) && string.Equals(req, defM, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(req) && !reqIsEmpty)
                {
                    // Only a file that exists and ends in .rft is accepted. Any other non-empty
                    // request aborts the whole action before any model work starts.
                    if (!File.Exists(req) || !req.EndsWith(".rft", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("The selected family template is unavailable or is not an RFT file.");
                    }
                    if (win.tb_rft_path != null)
                    {
                        win.tb_rft_path.Text = req;
                    }
                }
            }

            string heightModeRaw = payload.TryGetValue("height_mode", out object sHmRaw) && sHmRaw != null ? TurkishText.ToUnicode(sHmRaw).Trim().ToLowerInvariant() : "fixed";
            win.UseBoundarySolidHeight = heightModeRaw == "boundary_solid";
            if (win.rb_height_fixed != null) win.rb_height_fixed.IsChecked = heightModeRaw == "fixed";
            // Both unbounded and boundary_solid check the unbounded radio. Boundary solid is told
            // apart only by UseBoundarySolidHeight, so BuildStateFromWindow must test that flag
            // before the radio.
            if (win.rb_height_unbounded != null) win.rb_height_unbounded.IsChecked = heightModeRaw != "fixed";

            if (payload.TryGetValue("fixed_height_mm", out object sFh) && win.tb_fixed_height != null)
            {
                win.tb_fixed_height.Text = SyncPayloadLengthText(win.Doc, sFh, fallback: "2700");
            }
        }

        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            string lang = CurrentLang();
            bool en = IsEn(lang);
            ctx.ValidateActiveDocument();
            Document doc = ctx.Doc ?? throw new InvalidOperationException(en ? "No active Revit document." : "Etkin Revit belgesi bulunamadı.");

            RoomTo3DWindow win = EnsureWindow(ctx);
            SyncPayloadToWindow(win, payload, subAction);
            // The studio window is matched by handler identity, so cancellation is taken only from
            // the window that belongs to this instance.
            StudioWebViewWindow studio = System.Windows.Application.Current?.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(w => w.Handler == this);
            win.StudioCancellation = () => ctx.IsCancelled || (studio?.IsOperationCancelled ?? false);
            win.StudioProgress = (current, total, text) =>
            {
                // The total is clamped to at least 1, so a total of zero never gives a zero
                // denominator in progress reporting.
                ctx.ReportProgress(current, Math.Max(1, total), text);
            };

            // The prefix is read back from the window after sync rather than from the payload.
            // This way it gets the same "RoomShape_" fallback that SyncPayloadToWindow applied.
            string prefix = (win.tb_family_prefix?.Text ?? "RoomShape_").Trim();
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = "RoomShape_";
            }
            bool isMass = win.rb_element_mass?.IsChecked == true;
            string elementType = isMass ? "mass" : "generic";

            string statusLine = null;
            string conflictHtml = null;
            string switchToTab = null;
            string updatedRft = null;
            List<Dictionary<string, object>> currentRows;

            try
            {
                switch (subAction)
                {
                    case "reset_rft_default":
                        win.SetDefaultRftPath();
                        updatedRft = win.tb_rft_path?.Text ?? string.Empty;
                        // Rows that only refresh the table use fallbackAll: true, so an empty scope
                        // falls back to every room in the project.
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        break;
                    case "browse_rft":
                        win.BrowseRFT_Click(null, null);
                        updatedRft = win.tb_rft_path?.Text ?? string.Empty;
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        break;
                    case "preview_rooms":
                    case "check_conflicts":
                    case "refresh":
                        ctx.ReportProgress(25, 100, en ? "Scanning selected rooms and 3D shape conflicts..." : "Seçili mahaller ve mevcut 3B hacim çakışmaları taranıyor...");
                        win.PreviewSelection_Click(null, null);
                        // Rooms are read after PreviewSelection_Click, so the conflict scan uses
                        // the selection that the preview just resolved.
                        List<Room> roomsToInspect = win.GetSelectedRooms();
                        ctx.ReportProgress(65, 100, en ? "Checking 3D family/DirectShape conflicts..." : "3B family çakışmaları kontrol ediliyor...");
                        List<Dictionary<string, object>> conflicts = RoomTo3DService.InspectExistingRoom3DConflicts(doc, roomsToInspect, prefix, win.StudioCancellation);
                        if (conflicts.Count > 0)
                        {
                            IEnumerable<string> names = conflicts.Take(5).Select(c => TurkishText.ToUnicode(c.TryGetValue("family_name", out object fn) ? fn : string.Empty));
                            statusLine = en
                                ? $"Conflict Detected: {conflicts.Count} room(s) already have 3D shapes ({string.Join(", ", names)}). Check overwrite confirmation or use a new Prefix."
                                : $"Çakışma Tespiti: {conflicts.Count} odada mevcut 3B hacim/family bulundu ({string.Join(", ", names)}). Üzerine yazmak için onay kutusunu işaretleyin veya farklı bir önek (Prefix) girin.";
                            conflictHtml = statusLine;
                        }
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        // switchToTab moves the client to the rooms tab after preview and dry-run
                        // results.
                        switchToTab = "rooms";
                        break;
                    case "dryrun_create":
                    case "dryrun":
                        ctx.ReportProgress(35, 100, en ? "Running Dry-Run volumetric & conflict preflight..." : "Dry-Run hacim ve çakışma ön izlemesi hesaplanıyor...");
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        // The dry run is computed from rows only and never opens a transaction.
                        // Its summary is cached in _lastDryRun so that later renders and the
                        // printable report can show it.
                        _lastDryRun = RoomTo3DRules.BuildDryRunSummary(currentRows, win.CreationMode, elementType, prefix, win.OverwriteExistingConfirmed);
                        win.UpdateStatus(en
                            ? $"Dry-Run ready: {_lastDryRun.NewToCreateCount} new, {_lastDryRun.OverwriteCount} overwrite, {_lastDryRun.SkippedConflictCount} skipped ({_lastDryRun.EstimatedVolumeM3:F1} m³)."
                            : $"Dry-Run hazır: {_lastDryRun.NewToCreateCount} yeni, {_lastDryRun.OverwriteCount} üzerine yazım, {_lastDryRun.SkippedConflictCount} korumalı atlama ({_lastDryRun.EstimatedVolumeM3:F1} m³).");
                        switchToTab = "rooms";
                        break;
                    case "select_shapes":
                        win.SelectShapes_Click(null, null);
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        break;
                    case "open_3d_view":
                    case "open_view":
                        win.Open3DView_Click(null, null);
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        break;
                    case "export_csv":
                        ctx.ReportProgress(25, 100, en ? "Preparing room records for CSV export..." : "Oda kayıtları CSV aktarımı için hazırlanıyor...");
                        // Exports use fallbackAll: false, so only the rooms in the current
                        // scope are written. An empty result throws instead of producing an
                        // empty file.
                        currentRows = win.BuildRoom3DRecords(fallbackAll: false);
                        if (currentRows.Count == 0)
                        {
                            throw new InvalidOperationException(en ? "No room records found to export." : "Dışa aktarılacak oda kaydı bulunamadı.");
                        }
                        string pathCsv = ReportExport.PickExportFile("csv", "RoomTo3D_Report.csv", en ? "Save RoomTo3D CSV Report" : "RoomTo3D CSV Raporu Kaydet", "CSV Files (*.csv)|*.csv");
                        // A blank path means the save dialog was cancelled. Nothing is written,
                        // but the table is still refreshed.
                        if (!string.IsNullOrWhiteSpace(pathCsv))
                        {
                            ctx.ReportProgress(75, 100, en ? "Writing CSV file to disk..." : "CSV dosyası diske yazılıyor...");
                            RoomTo3DService.ExportRoomTo3DReportFile(currentRows, pathCsv, "CSV");
                            win.UpdateStatus(en ? $"Exported {currentRows.Count} room(s) to CSV: {Path.GetFileName(pathCsv)}" : $"{currentRows.Count} oda CSV olarak dışa aktarıldı: {Path.GetFileName(pathCsv)}");
                        }
                        break;
                    case "export_xlsx":
                        ctx.ReportProgress(25, 100, en ? "Preparing room records for Excel export..." : "Oda kayıtları Excel aktarımı için hazırlanıyor...");
                        currentRows = win.BuildRoom3DRecords(fallbackAll: false);
                        if (currentRows.Count == 0)
                        {
                            throw new InvalidOperationException(en ? "No room records found to export." : "Dışa aktarılacak oda kaydı bulunamadı.");
                        }
                        string pathXlsx = ReportExport.PickExportFile("xlsx", "RoomTo3D_Report.xlsx", en ? "Save RoomTo3D Excel Report" : "RoomTo3D Excel Raporu Kaydet", "Excel Files (*.xlsx)|*.xlsx");
                        if (!string.IsNullOrWhiteSpace(pathXlsx))
                        {
                            ctx.ReportProgress(75, 100, en ? "Writing Excel workbook to disk..." : "Excel dosyası diske yazılıyor...");
                            RoomTo3DService.ExportRoomTo3DReportFile(currentRows, pathXlsx, "Excel");
                            win.UpdateStatus(en ? $"Exported {currentRows.Count} room(s) to Excel (.xlsx): {Path.GetFileName(pathXlsx)}" : $"{currentRows.Count} oda Excel (.xlsx) olarak dışa aktarıldı: {Path.GetFileName(pathXlsx)}");
                        }
                        break;
                    case "open_html_report":
                        win.OpenHtmlReport_Click(null, null);
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        break;
                    case "export_html_report":
                        ctx.ReportProgress(35, 100, en ? "Building printable RoomTo3D HTML report..." : "Yazdırılabilir RoomTo3D HTML raporu oluşturuluyor...");
                        currentRows = win.BuildRoom3DRecords(fallbackAll: false);
                        if (currentRows.Count == 0)
                        {
                            throw new InvalidOperationException(en ? "No room records found to export." : "Dışa aktarılacak oda kaydı bulunamadı.");
                        }
                        string pathHtml = ReportExport.PickExportFile("html", "RoomTo3D_PrintableReport.html", en ? "Save Printable RoomTo3D HTML Report" : "Yazdırılabilir RoomTo3D HTML Raporu Kaydet", "HTML Files (*.html)|*.html");
                        if (!string.IsNullOrWhiteSpace(pathHtml))
                        {
                            string htmlBody = RoomTo3DReportHtml.BuildPrintableHtmlReport(currentRows, _lastDryRun, lang, win.Title);
                            // The file is written with a UTF-8 BOM so that Turkish characters are
                            // shown correctly when the file is opened directly in a browser or
                            // editor.
                            File.WriteAllText(pathHtml, htmlBody, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                            win.UpdateStatus(en ? "Printable HTML report saved: " + Path.GetFileName(pathHtml) : "Yazdırılabilir HTML rapor kaydedildi: " + Path.GetFileName(pathHtml));
                        }
                        break;
                    case "create_views":
                    case "run":
                        List<Room> roomsCreate = win.GetSelectedRooms();
                        if (roomsCreate.Count == 0)
                        {
                            throw new InvalidOperationException(en ? "No rooms found in selected scope or table. Model unchanged." : "Seçili kapsamda veya tabloda işlenecek oda bulunamadı. Model değiştirilmedi.");
                        }
                        List<Dictionary<string, object>> existingConflicts = RoomTo3DService.InspectExistingRoom3DConflicts(doc, roomsCreate, prefix, win.StudioCancellation);
                        // Creation only goes ahead when there are no conflicts or the overwrite
                        // box was ticked. Otherwise the guard message becomes the status and the
                        // model is left unchanged.
                        if (existingConflicts.Count > 0 && !win.OverwriteExistingConfirmed)
                        {
                            IEnumerable<string> cNames = existingConflicts.Take(5).Select(c => TurkishText.ToUnicode(c.TryGetValue("family_name", out object fn) ? fn : string.Empty));
                            string errConf = en
                                ? $"Conflict Guard: {existingConflicts.Count} room(s) already have 3D shapes ({string.Join(", ", cNames)}). Check overwrite confirmation or choose a new Prefix."
                                : $"Çakışma Koruması: {existingConflicts.Count} odada mevcut 3B hacim/family bulundu ({string.Join(", ", cNames)}). Mevcut geometrinin üzerine yazmak için onay kutusunu işaretleyin veya yeni bir Family Öneki (Prefix) belirleyin.";
                            win.UpdateStatus(errConf, isError: true);
                            statusLine = errConf;
                        }
                        else
                        {
                            ctx.ReportProgress(15, 100, en ? "Creating 3D room shapes and family instances..." : "3B oda hacimleri ve family örnekleri oluşturuluyor...");
                            win.CreateShapes_Click(null, null);
                            // On cancel the method returns early with cancelled=true and skips the
                            // table refresh. Only the last line of the status text is kept as the
                            // message.
                            if (win.LastOperationCancelled)
                            {
                                return Json.Dumps(new Dictionary<string, object>
                                {
                                    ["ok"] = false,
                                    ["cancelled"] = true,
                                    ["message"] = (win.tb_status?.Text ?? (en ? "Room shape creation cancelled." : "3B oda hacmi oluşturma iptal edildi.")).Split('\n').LastOrDefault()?.Trim()
                                });
                            }
                            // The cached dry run is cleared after a create that was not cancelled,
                            // because its counts no longer describe the model.
                            _lastDryRun = null;
                        }
                        ctx.ReportProgress(92, 100, en ? "Refreshing room records..." : "Güncel oda kayıtları yenileniyor...");
                        // Rows are rebuilt after creation so that statuses such as "Already
                        // Exists" reflect the shapes that were just made.
                        currentRows = win.BuildRoom3DRecords(fallbackAll: true);
                        break;
                    default:
                        // An unknown action returns a JSON error instead of throwing. No rows are
                        // built and no script is sent back.
                        return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["error"] = "Unsupported RoomTo3D action: " + subAction });
                }
            }
            catch (OperationCanceledException cancelEx)
            {
                string cancelMsg = string.IsNullOrWhiteSpace(cancelEx.Message)
                    ? (en ? "Operation cancelled by user." : "İşlem kullanıcı tarafından iptal edildi.")
                    : cancelEx.Message;
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = cancelMsg,
                });
            }

            string updatedStatus = win.tb_status?.Text ?? (en ? "RoomTo3D operation completed." : "RoomTo3D işlemi tamamlandı.");
            // The window status can hold several lines. Only the last one is reported to the
            // client.
            statusLine = updatedStatus.Split('\n').LastOrDefault()?.Trim() ?? (en ? "RoomTo3D operation completed." : "RoomTo3D işlemi tamamlandı.");

            // The banner and palette are always rebuilt, so the boxes on the client are refreshed
            // on every action. A null _lastDryRun gives the "ready" placeholder.
            string btmScript = BuildRoomsTableScript(currentRows, subAction, statusLine, conflictHtml, updatedRft, BuildDryRunBannerHtml(_lastDryRun, lang), BuildDepartmentPaletteHtml(currentRows, en), switchToTab: switchToTab);

            // For create and run, ok needs LastOperationSucceeded. Every other action that got
            // here is ok.
            bool opOk = subAction != "run" && subAction != "create_views" || win.LastOperationSucceeded;
            return Json.Dumps(new Dictionary<string, object> { ["ok"] = opOk, ["message"] = statusLine, ["script"] = btmScript });
        }
    }
}
