/*
 * Builds the Offline QC report as one self-contained HTML string, plus three standalone SVG
 * graphics that it embeds: a score donut, a severity and source bar gauge, and a 2D annotation
 * bounding-box map. RenderOfflineQcHtmlReportString merges deterministic issues with AI or custom
 * findings and renders one table row per issue. While doing so it counts rows per discipline and
 * source for the tab bar, and it stitches in panels produced by AiQcHistoryStore. A JavaScript
 * runtime kept as a template string is filled with the language, a caller-supplied UI state
 * dictionary and the page size. It is appended last so that it can find the rendered table,
 * toolbar and pager when it runs. The script handles filtering, paging, checkbox selection and the
 * calls back to the host through window-level functions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>
    /// The class has no fields; the only values its methods share are the two public constants and
    /// the script template.
    /// </summary>
    public static class QcReportRenderer
    {
        /// <summary>
        /// Caps how many element-id chips a row shows in the generated markup. Ids past this count
        /// go into the row's "+N more" button as a comma-separated data-extra-ids list.
        /// window.__qcExpandIds turns that list into the same chip markup in the browser and then
        /// removes the button. Example: a finding with 20 distinct ids shows 12 chips and a "+8"
        /// button.
        /// </summary>
        public const int MaxVisibleIdPillsPerRow = 12;
        /// <summary>
        /// Injected into the script as pageSize. Once matches exceed one page, the script shows
        /// currentPage × pageSize matched rows. With 400 matching rows, page 2 shows 300, and "Show
        /// Next" raises the page by one. "Show All" sets the page to 9999, giving a limit of
        /// 1,499,850 rows. At or below 150 matches every match shows and the pager is hidden.
        /// </summary>
        public const int DefaultPageSize = 150;

        /// <summary>
        /// Client runtime for the report, whose shared state is activeTab and currentPage, both
        /// seeded from the injected UI state. __qcFilterTable is the one place that applies tab,
        /// severity and search (a case-folded substring of the row's text) and then paging. Tab
        /// switches, typing, "show more" and "show all" all end in it. The placeholders
        /// __QC_LANG__, __QC_UI_STATE__ and __QC_PAGE_SIZE__ are replaced textually before
        /// embedding, so they must keep their exact spelling. On load it restores search, severity,
        /// tab, page and scroll. It then registers a command bar, or parks the config in
        /// window.__prmPendingCmdBarConfig.
        /// </summary>
        private const string ReportRuntimeScriptTemplate = @"
(function(){
  if (typeof window === 'undefined' || typeof document === 'undefined') return;
  var lang = __QC_LANG__ || 'tr';
  var isEn = lang === 'en';
  var uiState = __QC_UI_STATE__ || {};
  var pageSize = Number(__QC_PAGE_SIZE__) || 150;
  var activeTab = String(uiState.active_tab || 'all').toLowerCase();
  var currentPage = Math.max(1, Number(uiState.page || 1) || 1);

  function T(tr, en){ return isEn ? en : tr; }
  function byId(id){ return typeof document.getElementById === 'function' ? document.getElementById(id) : null; }
  function all(sel){ return typeof document.querySelectorAll === 'function' ? Array.prototype.slice.call(document.querySelectorAll(sel)) : []; }
  function fold(s){ return String(s || '').toLowerCase(); }

  function syncHiddenUiFields(){
    var qEl = byId('qcSearchInput');
    var sevEl = byId('qcSeverityFilter');
    var map = {
      ui_active_tab: activeTab,
      ui_search_query: qEl ? String(qEl.value || '') : String(uiState.search_query || ''),
      ui_severity_filter: sevEl ? String(sevEl.value || 'all') : String(uiState.severity_filter || 'all'),
      ui_page: String(currentPage),
      ui_scroll_y: String(typeof window.scrollY === 'number' ? Math.round(window.scrollY) : 0)
    };
    Object.keys(map).forEach(function(k){
      var el = byId('qcHidden_' + k);
      if (el) el.value = map[k];
    });
  }

  function updateCheckedBadge(){
    var checks = all('input.prm-row-check');
    var checked = checks.filter(function(c){ return !!c.checked; }).length;
    var badge = byId('prmCheckedCount');
    if (badge) badge.textContent = String(checked);
    if (typeof window.__veltavexUpdateCommandBar === 'function') {
      var lbl = checked > 0
        ? (T('Seçilileri Onar (', 'Fix Selected (') + checked + ')')
        : T('Çevrimdışı QC Çalıştır', 'Run Offline QC');
      window.__veltavexUpdateCommandBar({ primaryLabel: lbl, primaryDisabled: false });
    }
  }

  function matchesTab(row, tab){
    if (!tab || tab === 'all') return true;
    var disc = String(row.getAttribute ? (row.getAttribute('data-discipline') || '') : '').toLowerCase();
    var src = String(row.getAttribute ? (row.getAttribute('data-source-kind') || '') : '').toLowerCase();
    if (tab === 'iso') return disc === 'naming' || disc === 'iso';
    if (tab === 'custom') return src === 'custom';
    if (tab === 'gemini') return src === 'gemini';
    return disc === tab;
  }

  function renderPager(matchedCount, shownCount){
    var pager = byId('qcPager');
    if (!pager) return;
    if (matchedCount <= pageSize) {
      if (pager.style) pager.style.display = 'none';
      return;
    }
    if (pager.style) pager.style.display = 'flex';
    if (typeof document.createElement === 'function') {
      pager.innerHTML = '';
      var info = document.createElement('span');
      info.textContent = T('Gösterilen bulgu: ', 'Showing findings: ') + shownCount + ' / ' + matchedCount;
      pager.appendChild(info);
      var controls = document.createElement('div');
      if (shownCount < matchedCount) {
        var moreBtn = document.createElement('button');
        moreBtn.type = 'button';
        moreBtn.className = 'qc-toolbar-btn';
        moreBtn.textContent = T('Sonraki ' + pageSize + ' Satırı Göster', 'Show Next ' + pageSize + ' Rows');
        moreBtn.onclick = function(){ window.__qcShowMoreRows(); };
        controls.appendChild(moreBtn);
        var allBtn = document.createElement('button');
        allBtn.type = 'button';
        allBtn.className = 'qc-toolbar-btn';
        allBtn.textContent = T('Tümünü Göster', 'Show All');
        allBtn.onclick = function(){ window.__qcShowAllRows(); };
        controls.appendChild(allBtn);
      }
      pager.appendChild(controls);
    }
  }

  window.__qcFilterTable = function(overrideQuery){
    var qEl = byId('qcSearchInput');
    var sevEl = byId('qcSeverityFilter');
    var q = fold(typeof overrideQuery === 'string' ? overrideQuery : (qEl ? qEl.value : '')).trim();
    var sev = sevEl ? String(sevEl.value || 'all').toLowerCase() : 'all';
    var rows = all('#qcFindingsTable tbody tr.qc-finding-row');
    var matched = [];
    rows.forEach(function(row){
      var okTab = matchesTab(row, activeTab);
      var rowSev = String(row.getAttribute ? (row.getAttribute('data-severity') || '') : '').toLowerCase();
      var okSev = !sev || sev === 'all' || rowSev === sev;
      var text = fold(row.innerText || row.textContent || '');
      var okQ = !q || text.indexOf(q) >= 0;
      if (okTab && okSev && okQ) {
        matched.push(row);
      } else {
        if (row.style) row.style.display = 'none';
        if (row.classList) row.classList.remove('qc-paged-hidden');
      }
    });
    var limit = matched.length > pageSize ? (currentPage * pageSize) : matched.length;
    matched.forEach(function(row, idx){
      var visible = idx < limit;
      if (row.style) row.style.display = visible ? '' : 'none';
      if (row.classList) {
        if (visible) row.classList.remove('qc-paged-hidden');
        else row.classList.add('qc-paged-hidden');
      }
    });
    renderPager(matched.length, Math.min(matched.length, limit));
    syncHiddenUiFields();
  };

  window.filterStudioTableByInput = function(input){
    var val = input ? String(input.value || '') : '';
    var qEl = byId('qcSearchInput');
    if (qEl && qEl !== input) qEl.value = val;
    currentPage = 1;
    window.__qcFilterTable(val);
  };

  window.__qcSetTab = function(tab){
    activeTab = String(tab || 'all').toLowerCase();
    currentPage = 1;
    all('.qc-tab-btn').forEach(function(btn){
      if (!btn.classList) return;
      var t = String(btn.getAttribute ? (btn.getAttribute('data-qc-tab') || '') : '').toLowerCase();
      if (t === activeTab) btn.classList.add('is-active');
      else btn.classList.remove('is-active');
    });
    window.__qcFilterTable();
  };

  window.__qcShowMoreRows = function(){
    currentPage = currentPage + 1;
    window.__qcFilterTable();
  };

  window.__qcShowAllRows = function(){
    currentPage = 9999;
    window.__qcFilterTable();
  };

  window.__qcSelectVisible = function(flag){
    all('#qcFindingsTable tbody tr.qc-finding-row').forEach(function(row){
      if (row.style && row.style.display === 'none') return;
      var checks = row.querySelectorAll ? Array.prototype.slice.call(row.querySelectorAll('input.prm-row-check')) : [];
      checks.forEach(function(c){ c.checked = !!flag; });
    });
    updateCheckedBadge();
  };

  window.__qcExpandIds = function(btn){
    if (!btn || typeof btn.getAttribute !== 'function') return;
    var raw = String(btn.getAttribute('data-extra-ids') || '').trim();
    if (!raw || !btn.parentNode || typeof document.createElement !== 'function') return;
    var ids = raw.split(',').filter(function(s){ return s.trim().length > 0; });
    ids.forEach(function(idStr){
      var clean = idStr.trim();
      var lbl = document.createElement('label');
      lbl.className = 'qc-id-chip';
      var chk = document.createElement('input');
      chk.type = 'checkbox';
      chk.className = 'prm-row-check';
      chk.value = clean;
      chk.addEventListener('change', updateCheckedBadge);
      var a = document.createElement('a');
      a.className = 'id-pill';
      a.href = 'revit://veltavex?cmd=focus&ids=' + encodeURIComponent(clean);
      var code = document.createElement('code');
      code.textContent = clean;
      a.appendChild(code);
      lbl.appendChild(chk);
      lbl.appendChild(a);
      btn.parentNode.insertBefore(lbl, btn);
    });
    btn.parentNode.removeChild(btn);
    updateCheckedBadge();
  };

  window.__qcOpenView = function(elementId){
    syncHiddenUiFields();
    if (typeof window.triggerVeltavexToolAction === 'function') {
      window.triggerVeltavexToolAction('ai_qc_checker', 'open_view', { element_id: String(elementId || '') });
    } else if (typeof window.__veltavexStudioAction === 'function') {
      window.__veltavexStudioAction('open_view', { element_id: String(elementId || '') });
    }
  };

  if (typeof document.addEventListener === 'function') {
    document.addEventListener('change', function(ev){
      var target = ev && ev.target;
      if (target && target.classList && target.classList.contains('prm-row-check')) {
        updateCheckedBadge();
      }
    });
  }
  if (typeof window.addEventListener === 'function') {
    window.addEventListener('scroll', syncHiddenUiFields, { passive: true });
  }

  if (uiState.search_query) {
    var sInput = byId('qcSearchInput');
    if (sInput) sInput.value = String(uiState.search_query);
  }
  if (uiState.severity_filter) {
    var sevSel = byId('qcSeverityFilter');
    if (sevSel) sevSel.value = String(uiState.severity_filter);
  }
  window.__qcSetTab(activeTab);
  if (Number(uiState.page || 1) > 1) {
    currentPage = Number(uiState.page);
    window.__qcFilterTable();
  }
  updateCheckedBadge();
  if (typeof window.scrollTo === 'function' && Number(uiState.scroll_y || 0) > 0) {
    try { window.scrollTo(0, Number(uiState.scroll_y)); } catch (_) {}
  }

  var qcCmdBarCfg = {
    primary: {
      label: T('Çevrimdışı QC Çalıştır', 'Run Offline QC'),
      disabled: false,
      onClick: function(){
        syncHiddenUiFields();
        var checked = all('input.prm-row-check').filter(function(c){ return !!c.checked; }).length;
        var act = checked > 0 ? 'auto_fix' : 'run_offline_qc';
        if (typeof window.triggerVeltavexToolAction === 'function') {
          window.triggerVeltavexToolAction('ai_qc_checker', act);
        }
      }
    },
    secondary: [
      { id: 'qcBarDryRun', label: T('Dry-Run Önizle', 'Dry-Run Preview'), onClick: function(){ syncHiddenUiFields(); if (typeof window.triggerVeltavexToolAction === 'function') window.triggerVeltavexToolAction('ai_qc_checker', 'remediate_dryrun'); } },
      { id: 'qcBarAiAudit', label: T('Gemini AI Denetim', 'Gemini AI Audit'), onClick: function(){ syncHiddenUiFields(); if (typeof window.triggerVeltavexToolAction === 'function') window.triggerVeltavexToolAction('ai_qc_checker', 'run_ai_audit'); } },
      { id: 'qcBarSelect', label: T('Hatalıları Seç', 'Select Issues'), onClick: function(){ syncHiddenUiFields(); if (typeof window.triggerVeltavexToolAction === 'function') window.triggerVeltavexToolAction('ai_qc_checker', 'select_issues'); } }
    ]
  };
  if (typeof window.__veltavexRegisterCommandBar === 'function') {
    window.__veltavexRegisterCommandBar(qcCmdBarCfg);
  } else {
    window.__prmPendingCmdBarConfig = qcCmdBarCfg;
  }
})();
";

        /// <summary>
        /// Returns the 116-unit square donut for the hero header. In standby the ring shows only
        /// its track and "--". Otherwise the visible arc is proportional to the clamped score, and
        /// its colour switches at 85 and 70. The aria-label reports the summary's TotalIssues plus
        /// aiCount as the finding count.
        /// </summary>
        public static string RenderQcHealthDonutSvg(
            OfflineQcSummary summary,
            int aiCount = 0,
            string lang = "tr",
            bool isStandby = false)
        {
            // Only a trimmed "en", in any letter case, selects English; any other value, including
            // null, gives Turkish text.
            bool isEn = IsEn(lang);
            if (isStandby)
            {
                // Circumference of the r=42 circle, about 263.89 units, used below as both the
                // dash length and the offset.
                double circ = 2d * Math.PI * 42d;
                string standbyTxt = isEn ? "STANDBY" : "BEKLEMEDE";
                string standbyAria = isEn
                    ? "QC Health Score Standby, awaiting Offline QC scan"
                    : "QC Sağlık Puanı Beklemede, Çevrimdışı QC taraması bekleniyor";
                // Passing the circumference as both stroke-dasharray and stroke-dashoffset shifts
                // the single dash fully out of view, so only the track circle shows. Invariant
                // culture keeps a dot as the decimal separator whatever the host locale, which SVG
                // number attributes require.
                return string.Format(CultureInfo.InvariantCulture,
                    "<svg class='qc-donut-svg' viewBox='0 0 116 116' width='108' height='108' role='img' aria-label='{0}' xmlns='http://www.w3.org/2000/svg'>"
                    + "<circle cx='58' cy='58' r='42' fill='none' stroke='var(--qc-donut-track, rgba(255,255,255,0.22))' stroke-width='10'/>"
                    + "<circle cx='58' cy='58' r='42' fill='none' stroke='#64748b' stroke-width='10' stroke-linecap='round' stroke-dasharray='{1:0.00}' stroke-dashoffset='{1:0.00}' transform='rotate(-90 58 58)'/>"
                    + "<text x='58' y='55' text-anchor='middle' fill='var(--qc-donut-fg, #ffffff)' font-size='21' font-weight='800' font-family='Segoe UI,sans-serif'>--</text>"
                    + "<text x='58' y='74' text-anchor='middle' fill='var(--qc-donut-sub, #cbd5e1)' font-size='10' font-weight='700' font-family='Segoe UI,sans-serif'>{2}</text>"
                    + "</svg>",
                    WebUtility.HtmlEncode(standbyAria),
                    circ,
                    WebUtility.HtmlEncode(standbyTxt));
            }

            // A null summary renders from a default-constructed OfflineQcSummary instead of
            // failing.
            var s = summary ?? new OfflineQcSummary();
            // Clamped to 0–100 so the dash offset below stays between zero and the full
            // circumference.
            double score = Math.Max(0d, Math.Min(100d, s.QcScore));
            // A blank grade displays as "A".
            string letter = string.IsNullOrWhiteSpace(s.QcGrade) ? "A" : s.QcGrade.Trim();
            double circumference = 2d * Math.PI * 42d;
            // The offset is the hidden share of the ring. Example: a score of 80 gives 263.89 ×
            // 0.2 ≈ 52.78, so 80% of the ring is drawn. The arc starts at the top because of the
            // −90° rotation on the circle.
            double dash = circumference * (1d - score / 100d);
            // A score of 85 or more is green, 70 up to 85 is amber, and below 70 is red; for
            // example, 80 is amber.
            string stroke = score >= 85 ? "#10b981" : score >= 70 ? "#f59e0b" : "#ef4444";
            string gradeLabel = isEn ? ("GRADE " + letter) : ("NOT " + letter);
            // The interpolated score follows the thread's current culture, unlike the invariant
            // format call below. The whole label is HTML-encoded before it goes into the
            // single-quoted attribute.
            string aria = isEn
                ? $"QC Health Score {score:0.0} out of 100, Grade {letter}, {s.TotalIssues + aiCount} findings"
                : $"QC Sağlık Puanı {score:0.0} / 100, Not {letter}, {s.TotalIssues + aiCount} bulgu";
            // {2} is the full circumference used as the dash length, {3} is the offset from above,
            // and {4} prints the clamped score with one decimal. WebUtility.HtmlEncode also
            // escapes apostrophes, which matters because every attribute here is single-quoted.
            return string.Format(CultureInfo.InvariantCulture,
                @"<svg class='qc-donut-svg' viewBox='0 0 116 116' width='108' height='108' role='img' aria-label='{0}' xmlns='http://www.w3.org/2000/svg'>
                  <circle cx='58' cy='58' r='42' fill='none' stroke='var(--qc-donut-track, rgba(255,255,255,0.22))' stroke-width='10'/>
                  <circle cx='58' cy='58' r='42' fill='none' stroke='{1}' stroke-width='10' stroke-linecap='round' stroke-dasharray='{2:0.00}' stroke-dashoffset='{3:0.00}' transform='rotate(-90 58 58)'/>
                  <text x='58' y='55' text-anchor='middle' fill='var(--qc-donut-fg, #ffffff)' font-size='21' font-weight='800' font-family='Segoe UI,sans-serif'>{4:0.0}</text>
                  <text x='58' y='74' text-anchor='middle' fill='var(--qc-donut-sub, #cbd5e1)' font-size='10.5' font-weight='700' font-family='Segoe UI,sans-serif'>{5}</text>
                </svg>",
                WebUtility.HtmlEncode(aria),
                stroke,
                circumference,
                dash,
                score,
                WebUtility.HtmlEncode(gradeLabel));
        }

        /// <summary>
        /// Draws each annotation's view-space box as a scaled rectangle inside a fixed plot area,
        /// marks overlaps in red and adds a four-colour legend. When no usable boxes remain, it
        /// returns a short notice 92 units high instead. Width and height set the viewBox, and the
        /// plot keeps a 24-unit left margin and a 44-unit top offset for the title.
        /// </summary>
        public static string RenderQcAnnotationEvidenceSvg(
            IEnumerable<AnnotationEvidenceItem> annotations,
            string viewName = "Active View",
            int width = 760,
            int height = 270,
            string lang = "tr")
        {
            bool isEn = IsEn(lang);
            // Each tuple holds the normalized box as minX, minY, maxX and maxY, plus the source
            // item.
            var boxes = new List<Tuple<double, double, double, double, AnnotationEvidenceItem>>();
            foreach (AnnotationEvidenceItem ann in annotations ?? Enumerable.Empty<AnnotationEvidenceItem>())
            {
                // Skipped: null items, items without a ViewBox, and ViewBox arrays with fewer than
                // four values. Values past index 3 are ignored.
                if (ann == null || ann.ViewBox == null || ann.ViewBox.Length < 4)
                {
                    continue;
                }
                double x0 = ann.ViewBox[0], y0 = ann.ViewBox[1], x1 = ann.ViewBox[2], y1 = ann.ViewBox[3];
                // Only boxes that are effectively a point on both axes are dropped. A zero-width
                // but tall box is kept and later drawn at the 4-unit minimum width.
                if (Math.Abs(x1 - x0) < 0.000001 && Math.Abs(y1 - y0) < 0.000001)
                {
                    continue;
                }
                // Min and Max normalize corners given in either order; for example, (10, 5, 2, 8)
                // becomes (2, 5, 10, 8). The overlap test and the scaling below rely on this
                // ordering.
                boxes.Add(Tuple.Create(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1), ann));
            }

            // Encoded once here; the titles below embed safeView directly, so encoding it again
            // would double-escape it.
            string safeView = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(viewName) ? "Active View" : viewName);
            if (boxes.Count == 0)
            {
                string title = isEn
                    ? $"2D Annotation Bounding-Box Evidence Map — {safeView}"
                    : $"2B Anotasyon Sınır Kutusu Kanıt Haritası — {safeView}";
                string note = isEn
                    ? "Active view contains no bounded 2D text/tag/dimension boxes or is a 3D/schedule view."
                    : "Aktif görünümde sınırlandırılmış 2B metin/etiket/ölçü kutusu yok veya 3B/metraj görünümü.";
                // Uses the caller's width but a fixed height of 92 for the notice.
                return string.Format(CultureInfo.InvariantCulture,
                    "<svg class='qc-evidence-svg' viewBox='0 0 {0} 92' width='100%' height='92' style='background:var(--qc-svg-bg,#f8fafc);border:1px solid var(--qc-svg-border,#cbd5e1);border-radius:10px;display:block;margin-bottom:14px'>"
                    + "<text x='18' y='36' font-family='Segoe UI,sans-serif' font-size='13' font-weight='700' fill='var(--qc-svg-text,#0f172a)'>{1}</text>"
                    + "<text x='18' y='60' font-family='Segoe UI,sans-serif' font-size='12' fill='var(--qc-svg-muted,#475569)'>{2}</text>"
                    + "</svg>",
                    width,
                    title,
                    WebUtility.HtmlEncode(note));
            }

            // The extent is taken over all boxes, including any beyond the 250 that are tested and
            // drawn.
            double minX = boxes.Min(b => b.Item1);
            double minY = boxes.Min(b => b.Item2);
            double maxX = boxes.Max(b => b.Item3);
            double maxY = boxes.Max(b => b.Item4);
            // A floor of one model unit keeps the divisions below finite when all boxes line up on
            // a single coordinate.
            double spanX = Math.Max(maxX - minX, 1d);
            double spanY = Math.Max(maxY - minY, 1d);
            // With the default 760×270 the plot area is 712×202; the floors of 200 and 110 apply
            // to small requested sizes.
            double plotW = Math.Max(width - 48d, 200d);
            double plotH = Math.Max(height - 68d, 110d);

            // Stores indices into boxes, so a box that appears in several overlapping pairs is
            // counted once in the collision total.
            var colliding = new HashSet<int>();
            // Limits the pairwise test to 250 boxes, which is at most 31,125 comparisons. Boxes
            // past this cap are neither tested nor drawn.
            int cap = Math.Min(boxes.Count, 250);
            for (int i = 0; i < cap; i++)
            {
                for (int j = i + 1; j < cap; j++)
                {
                    Tuple<double, double, double, double, AnnotationEvidenceItem> a = boxes[i];
                    Tuple<double, double, double, double, AnnotationEvidenceItem> b = boxes[j];
                    // Axis-aligned separation test: the pair is disjoint only if one box lies
                    // fully left of, right of, below or above the other. Because the comparisons
                    // are strict, boxes that merely share an edge count as overlapping.
                    if (a.Item3 < b.Item1 || b.Item3 < a.Item1 || a.Item4 < b.Item2 || b.Item4 < a.Item2)
                    {
                        continue;
                    }
                    colliding.Add(i);
                    colliding.Add(j);
                }
            }

            var rects = new StringBuilder();
            for (int i = 0; i < cap; i++)
            {
                Tuple<double, double, double, double, AnnotationEvidenceItem> b = boxes[i];
                // Maps model x into the plot from its left edge at 24. Example: with an extent of
                // x 0–100 and y 0–50 on the default plot, box (0,0)–(10,5) gets x = 24 and width
                // 10/100 × 712 = 71.2.
                double x = 24d + ((b.Item1 - minX) / spanX) * plotW;
                // Model y grows upward while SVG y grows downward, so the box's top (Item4) is
                // measured down from maxY. The same example box gets y = 44 + (45/50) × 202 =
                // 225.8 and height 20.2.
                double y = 44d + ((maxY - b.Item4) / spanY) * plotH;
                // The 4-unit minimum keeps tiny annotations visible and hoverable.
                double w = Math.Max(4d, ((b.Item3 - b.Item1) / spanX) * plotW);
                double h = Math.Max(4d, ((b.Item4 - b.Item2) / spanY) * plotH);
                // Category picks the colour; a missing category falls back to "Annotation", which
                // matches neither keyword and so draws amber.
                string cat = b.Item5.Category ?? "Annotation";
                string fill;
                string stroke;
                // Red takes precedence over the category colour, whether the overlap was found
                // here or the item arrived already flagged through its Collision property.
                if (colliding.Contains(i) || b.Item5.Collision)
                {
                    fill = "rgba(220,38,38,0.32)"; stroke = "#dc2626";
                }
                else if (cat.IndexOf("Tag", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fill = "rgba(37,99,235,0.20)"; stroke = "#2563eb";
                }
                else if (cat.IndexOf("Dimension", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fill = "rgba(16,185,129,0.20)"; stroke = "#059669";
                }
                else
                {
                    // This amber default is the colour the legend labels as text notes.
                    fill = "rgba(217,119,6,0.20)"; stroke = "#d97706";
                }
                // The hover tooltip joins category, id and text, encoded so annotation text cannot
                // break the markup.
                string tip = WebUtility.HtmlEncode($"{cat} #{b.Item5.Id}: {b.Item5.Text}");
                // Coordinates are written with one decimal in invariant culture.
                rects.AppendFormat(CultureInfo.InvariantCulture,
                    "<rect x='{0:0.0}' y='{1:0.0}' width='{2:0.0}' height='{3:0.0}' rx='2' fill='{4}' stroke='{5}' stroke-width='1.2'><title>{6}</title></rect>",
                    x, y, w, h, fill, stroke, tip);
            }

            // The title counts all mapped boxes, but the collision count covers only overlaps
            // among the first 250.
            string svgTitle = isEn
                ? $"2D Annotation Evidence Map — {safeView} ({boxes.Count} mapped boxes, {colliding.Count} collisions)"
                : $"2B Anotasyon Kanıt Haritası — {safeView} ({boxes.Count} haritalanan kutu, {colliding.Count} çakışma)";
            string legTag = isEn ? "Tags" : "Etiketler";
            string legDim = isEn ? "Dimensions" : "Ölçüler";
            string legTxt = isEn ? "Text Notes" : "Metin Notları";
            string legCol = isEn ? $"Collision / Overlap ({colliding.Count})" : $"Çakışma / Üst Üste ({colliding.Count})";

            // {7} is the StringBuilder of rectangles, which the format call renders through its
            // ToString. The legend group sits 10 units above the bottom edge at the plot's left
            // margin, with fixed spacing between its four entries.
            return string.Format(CultureInfo.InvariantCulture,
                "<svg class='qc-evidence-svg' viewBox='0 0 {0} {1}' width='100%' height='{1}' style='background:var(--qc-svg-bg,#f8fafc);border:1px solid var(--qc-svg-border,#cbd5e1);border-radius:10px;display:block;margin-bottom:16px'>"
                + "<text x='20' y='26' font-family='Segoe UI,sans-serif' font-size='13' font-weight='700' fill='var(--qc-svg-text,#0f172a)'>{2}</text>"
                + "<rect x='{3:0}' y='{4:0}' width='{5:0}' height='{6:0}' rx='6' fill='var(--qc-svg-plot,#eef2f7)' stroke='var(--qc-svg-border,#cbd5e1)' stroke-width='1'/>"
                + "{7}"
                + "<g transform='translate(24,{8})' font-family='Segoe UI,sans-serif' font-size='11' fill='var(--qc-svg-muted,#475569)'>"
                + "<rect x='0' y='-9' width='10' height='10' fill='#2563eb' rx='2'/><text x='15' y='0'>{9}</text>"
                + "<rect x='78' y='-9' width='10' height='10' fill='#059669' rx='2'/><text x='93' y='0'>{10}</text>"
                + "<rect x='178' y='-9' width='10' height='10' fill='#d97706' rx='2'/><text x='193' y='0'>{11}</text>"
                + "<rect x='286' y='-9' width='10' height='10' fill='#dc2626' rx='2'/><text x='301' y='0'>{12}</text>"
                + "</g></svg>",
                width, height,
                svgTitle,
                24d, 44d, plotW, plotH,
                rects,
                height - 10,
                WebUtility.HtmlEncode(legTag),
                WebUtility.HtmlEncode(legDim),
                WebUtility.HtmlEncode(legTxt),
                WebUtility.HtmlEncode(legCol));
        }

        /// <summary>
        /// Draws a score card and a 420-unit stacked bar split by High, Medium, Low and Gemini AI
        /// counts, with a legend showing the raw counts. Unlike the donut, it uses QcScore as
        /// stored, without clamping. Its 85 and 70 colour thresholds pick a darker palette than the
        /// donut's.
        /// </summary>
        public static string RenderHybridQcSeverityGaugeSvg(
            OfflineQcSummary summary,
            int aiCount = 0,
            string lang = "tr")
        {
            bool isEn = IsEn(lang);
            // A null summary falls back to a default-constructed one.
            var s = summary ?? new OfflineQcSummary();
            double score = s.QcScore;
            // A blank grade shows as "A"; a non-blank grade is not trimmed here.
            string grade = string.IsNullOrWhiteSpace(s.QcGrade) ? "A" : s.QcGrade;
            int high = s.HighCount;
            int med = s.MediumCount;
            int low = s.LowCount;
            // The floor of one keeps an all-zero summary from dividing by zero; every width then
            // rounds to 0 and the bar is empty.
            int total = Math.Max(high + med + low + aiCount, 1);
            // Each width is the segment's share of 420 units, rounded to 0.1. Example: high 2,
            // medium 3, low 5 and no AI give a total of 10 and widths 84, 126 and 210.
            double wH = Math.Round((high / (double)total) * 420d, 1);
            double wM = Math.Round((med / (double)total) * 420d, 1);
            double wL = Math.Round((low / (double)total) * 420d, 1);
            // When there are AI findings, the AI segment takes whatever remains of the 420 units,
            // so rounding leftovers from the other three segments end up in it. The Max stops it
            // from going negative.
            double wA = aiCount > 0 ? Math.Max(0d, Math.Round(420d - wH - wM - wL, 1)) : 0d;
            // The same colour is used for the score text and for the chip drawn behind the grade.
            string scoreColor = score >= 85 ? "#16a34a" : score >= 70 ? "#d97706" : "#dc2626";
            string safeGrade = WebUtility.HtmlEncode(grade);
            string gaugeHeader = isEn ? "HYBRID QC HEALTH SCORE" : "HİBRİT QC SAĞLIK SKORU";
            string gaugeBar = isEn ? "Severity & Source Distribution" : "Önem ve Kaynak Dağılımı";
            string kHigh = isEn ? "High" : "Yüksek";
            string kMed = isEn ? "Medium" : "Orta";
            string kLow = isEn ? "Low" : "Düşük";

            // Segments are laid end to end. {3} is both the High width and the Medium segment's x,
            // and {5} and {7} are running sums that start the Low and AI segments. In the example
            // above, Low starts at 210 and AI at 420. {13}–{17} are the encoded header and legend
            // labels; the "Gemini AI" legend label is not localized.
            return string.Format(CultureInfo.InvariantCulture,
                "<svg class='qc-gauge-svg' viewBox='0 0 760 112' width='100%' height='112' style='background:var(--qc-svg-bg,#f8fafc);border:1px solid var(--qc-svg-border,#cbd5e1);border-radius:10px;display:block;margin-bottom:16px'>"
                + "<rect x='16' y='14' width='194' height='84' rx='8' fill='var(--qc-svg-card,#ffffff)' stroke='var(--qc-svg-border,#cbd5e1)'/>"
                + "<text x='30' y='38' font-family='Segoe UI,sans-serif' font-size='10.5' font-weight='700' fill='var(--qc-svg-muted,#64748b)'>{13}</text>"
                + "<text x='30' y='76' font-family='Segoe UI,sans-serif' font-size='30' font-weight='800' fill='{0}'>{1:0.0}</text>"
                + "<rect x='132' y='48' width='58' height='34' rx='6' fill='{0}'/>"
                + "<text x='161' y='71' text-anchor='middle' font-family='Segoe UI,sans-serif' font-size='18' font-weight='800' fill='#ffffff'>{2}</text>"
                + "<text x='232' y='34' font-family='Segoe UI,sans-serif' font-size='13' font-weight='700' fill='var(--qc-svg-text,#0f172a)'>{14}</text>"
                + "<g transform='translate(232,46)'>"
                + "<rect x='0' y='0' width='{3:0.0}' height='20' fill='#dc2626' rx='3'/>"
                + "<rect x='{3:0.0}' y='0' width='{4:0.0}' height='20' fill='#d97706'/>"
                + "<rect x='{5:0.0}' y='0' width='{6:0.0}' height='20' fill='#2563eb'/>"
                + "<rect x='{7:0.0}' y='0' width='{8:0.0}' height='20' fill='#7c3aed' rx='3'/>"
                + "</g>"
                + "<g transform='translate(232,86)' font-family='Segoe UI,sans-serif' font-size='11.5' fill='var(--qc-svg-muted,#334155)'>"
                + "<circle cx='6' cy='-4' r='5' fill='#dc2626'/><text x='16' y='0'>{15}: {9}</text>"
                + "<circle cx='112' cy='-4' r='5' fill='#d97706'/><text x='122' y='0'>{16}: {10}</text>"
                + "<circle cx='226' cy='-4' r='5' fill='#2563eb'/><text x='236' y='0'>{17}: {11}</text>"
                + "<circle cx='332' cy='-4' r='5' fill='#7c3aed'/><text x='342' y='0'>Gemini AI: {12}</text>"
                + "</g></svg>",
                scoreColor,
                score,
                safeGrade,
                wH, wM, wH + wM, wL, wH + wM + wL, wA,
                high, med, low, aiCount,
                WebUtility.HtmlEncode(gaugeHeader),
                WebUtility.HtmlEncode(gaugeBar),
                WebUtility.HtmlEncode(kHigh),
                WebUtility.HtmlEncode(kMed),
                WebUtility.HtmlEncode(kLow));
        }

        /// <summary>
        /// Assembles the complete report document, and every object and collection argument is
        /// optional. A null qcResult, summary or issue list renders as empty, and the evidence map
        /// appears only when annotations is non-null. The dry-run and history panels appear only
        /// when their inputs are given. uiState decides standby mode and is also serialized into
        /// the script, so the page can restore tab, search, severity, page and scroll.
        /// </summary>
        public static string RenderOfflineQcHtmlReportString(
            OfflineQcEvaluationResult qcResult,
            IEnumerable<QcIssueRecord> aiFindings = null,
            bool hasClassicWin = false,
            IEnumerable<AnnotationEvidenceItem> annotations = null,
            string lang = "tr",
            QcDryRunPreview dryRunPreview = null,
            IEnumerable<QcHistorySnapshot> historySnapshots = null,
            QcHistoryDiff historyDiff = null,
            IDictionary<string, object> uiState = null)
        {
            // Encodes null as an empty string, so optional record fields can be passed straight
            // in.
            string Enc(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
            bool isEn = IsEn(lang);
            // Chooses the Turkish or the English variant of each label.
            string T(string tr, string kw) => isEn ? kw : tr;

            OfflineQcEvaluationResult eval = qcResult ?? new OfflineQcEvaluationResult();
            OfflineQcSummary summary = eval.Summary ?? new OfflineQcSummary();
            // This list is only read; the merged issues go into combinedIssues.
            List<QcIssueRecord> all = eval.Issues ?? new List<QcIssueRecord>();
            // Materialized once, so the caller's sequence is enumerated a single time.
            List<QcIssueRecord> fromAi = (aiFindings ?? Enumerable.Empty<QcIssueRecord>()).ToList();
            // Name used in the heading and passed to the evidence map; it falls back to "Active
            // Document".
            string vName = string.IsNullOrWhiteSpace(eval.ScopeViewName)
                ? "Active Document"
                : eval.ScopeViewName;
            string vNameEnc = Enc(vName);

            // Deterministic issues come first and AI or custom findings after them, which is also
            // the order of the table rows.
            var combinedIssues = new List<QcIssueRecord>();
            foreach (var x in all)
            {
                // Deterministic issues are reused as they are; only nulls are dropped.
                if (x != null) combinedIssues.Add(x);
            }

            // AI and custom findings are copied into new records with defaults filled in, so the
            // inputs stay untouched. Every later step then sees a source, rule id, severity and
            // category. Only the properties listed below are copied.
            foreach (var ai in fromAi)
            {
                if (ai == null) continue;
                // A blank source counts as Gemini AI. Any source containing "custom", in any
                // letter case, takes the custom defaults.
                string src = string.IsNullOrWhiteSpace(ai.Source) ? "Gemini AI" : ai.Source.Trim();
                bool isCustom = src.IndexOf("custom", StringComparison.OrdinalIgnoreCase) >= 0;
                // RuleCode falls back to the finding's own RuleId before that id's default is
                // applied, so it can still be blank when the RuleId was blank.
                combinedIssues.Add(new QcIssueRecord
                {
                    Source = src,
                    RuleId = string.IsNullOrWhiteSpace(ai.RuleId) ? (isCustom ? "QC-CUSTOM" : "AI-VISION") : ai.RuleId,
                    RuleCode = string.IsNullOrWhiteSpace(ai.RuleCode) ? ai.RuleId : ai.RuleCode,
                    Severity = string.IsNullOrWhiteSpace(ai.Severity) ? "Medium" : ai.Severity,
                    Category = string.IsNullOrWhiteSpace(ai.Category)
                        ? (isCustom ? "Custom Rules" : "AI Visual Review")
                        : ai.Category,
                    ElementId = ai.ElementId,
                    AffectedIds = (ai.AffectedIds ?? new List<long>()).ToList(),
                    Discipline = ai.Discipline,
                    Description = ai.Description ?? string.Empty,
                    Recommendation = ai.Recommendation ?? string.Empty
                });
            }

            // Counts only sources equal to "Gemini AI", ignoring case; deterministic issues with
            // that source are included. This total feeds the donut, the gauge and the Gemini tab.
            // Sources with other names count as neither AI nor custom.
            int aiCount = combinedIssues.Count(i =>
                string.Equals(i.Source, "Gemini AI", StringComparison.OrdinalIgnoreCase));
            // Substring match, so "Custom Rules" and "custom-ruleset" both count.
            int customCount = combinedIssues.Count(i =>
                (i.Source ?? string.Empty).IndexOf("custom", StringComparison.OrdinalIgnoreCase) >= 0);

            // Standby applies only when there are no issues at all and uiState["standby"] is
            // boolean true, or a value whose invariant string is "true" or "1". For example, "1"
            // with an empty result enters standby, while any single finding keeps the report out
            // of it.
            bool isStandbyEarly = combinedIssues.Count == 0
                && uiState != null
                && uiState.TryGetValue("standby", out object _stv)
                && _stv != null
                && ((_stv is bool _sb && _sb) || string.Equals(Convert.ToString(_stv, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(_stv, CultureInfo.InvariantCulture), "1", StringComparison.OrdinalIgnoreCase));

            // Tab counts are filled in while rows are rendered; disciplines other than these four
            // appear only under "All".
            int cArch = 0, cStruct = 0, cMep = 0, cIso = 0;
            bool _standby = isStandbyEarly;

            // The donut receives the standby flag; the gauge is always drawn from the summary.
            string qcKpiHero = RenderQcHealthDonutSvg(summary, aiCount, lang, _standby);
            string qcGaugeSvg = RenderHybridQcSeverityGaugeSvg(summary, aiCount, lang);
            string annotationEvidenceSvg = annotations != null
                ? RenderQcAnnotationEvidenceSvg(annotations, vName, 760, 270, lang)
                : string.Empty;
            // AiQcHistoryStore supplies the dry-run and history panel markup. The history panel
            // shows when either snapshots or a diff is given.
            string dryRunSection = dryRunPreview != null
                ? AiQcHistoryStore.BuildDryRunPanelHtml(dryRunPreview, lang)
                : string.Empty;
            string historySection = (historySnapshots != null || historyDiff != null)
                ? AiQcHistoryStore.BuildHistoryTrendPanelHtml(historySnapshots, historyDiff, lang)
                : string.Empty;

            // Labels are resolved once outside the loop and reused for every row.
            var rows = new StringBuilder();
            string openViewText = T("Görünüşü Aç", "Open View");
            string moreText = T("daha", "more");
            string recommendationText = T("Öneri:", "Recommendation:");
            string elemText = T("Eleman", "Element");
            string selectText = T("seç", "select");
            foreach (QcIssueRecord item in combinedIssues)
            {
                // A missing severity renders as Medium.
                string rawSeverity = string.IsNullOrWhiteSpace(item.Severity) ? "Medium" : item.Severity.Trim();
                string safeSeverity = Enc(rawSeverity);
                string sevLower = rawSeverity.ToLowerInvariant();
                // Only an exact "high" or "medium" gets its own badge; any other value, such as
                // "critical", takes the low style.
                string badgeClass = sevLower == "high"
                    ? "qc-sev-high"
                    : (sevLower == "medium" ? "qc-sev-medium" : "qc-sev-low");

                // Sources fall into three kinds for the data-source-kind attribute that the custom
                // and gemini tabs filter on. An exact "Gemini AI" is gemini, anything containing
                // "custom" is custom, and everything else is offline. Blank sources are labelled
                // "Deterministic QC".
                string rawSource = string.IsNullOrWhiteSpace(item.Source) ? "Deterministic QC" : item.Source.Trim();
                bool _isCustomSrc = rawSource.IndexOf("custom", StringComparison.OrdinalIgnoreCase) >= 0;
                string safeSource = Enc(rawSource);
                string sourceKind = string.Equals(rawSource, "Gemini AI", StringComparison.OrdinalIgnoreCase)
                    ? "gemini"
                    : (_isCustomSrc ? "custom" : "offline");

                // The discipline string goes into data-discipline. The script's arch, struct and
                // mep tabs compare it directly, and its iso tab accepts "naming" or "iso".
                string disc = QcRulesCore.ClassifyQcIssueDiscipline(item);
                if (disc == "arch") cArch++;
                else if (disc == "struct") cStruct++;
                else if (disc == "mep") cMep++;
                else if (disc == "naming") cIso++;

                // Affected ids come first and the element id last. Non-positive ids are dropped
                // and duplicates removed, keeping the order in which ids first appear. Example:
                // AffectedIds [5, 0, 7] with ElementId 5 gives [5, 7].
                List<long> allIds = (item.AffectedIds ?? new List<long>())
                    .Concat(item.ElementId.HasValue ? new[] { item.ElementId.Value } : Array.Empty<long>())
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                var idBuilder = new StringBuilder();
                if (allIds.Count > 0)
                {
                    int visible = Math.Min(allIds.Count, MaxVisibleIdPillsPerRow);
                    idBuilder.Append("<div class='qc-id-list'>");
                    for (int i = 0; i < visible; i++)
                    {
                        long id = allIds[i];
                        string idStr = id.ToString(CultureInfo.InvariantCulture);
                        // idStr is an invariant-culture long, so only digits and a minus sign can
                        // appear and it needs no HTML encoding. The "&amp;" keeps the query
                        // separator valid inside the attribute.
                        idBuilder.Append($"<label class='qc-id-chip'><input type='checkbox' class='prm-row-check' value='{idStr}' aria-label='{Enc(elemText)} {idStr} {Enc(selectText)}'/><a class='id-pill' href='revit://veltavex?cmd=focus&amp;ids={idStr}'><code>{idStr}</code></a></label>");
                    }
                    // Ids beyond the cap are handed to the browser as CSV. They are
                    // invariant-culture numbers, so the data attribute needs no escaping.
                    if (allIds.Count > MaxVisibleIdPillsPerRow)
                    {
                        int hiddenCount = allIds.Count - MaxVisibleIdPillsPerRow;
                        string allIdsCsv = string.Join(",",
                            allIds.Skip(MaxVisibleIdPillsPerRow).Select(id => id.ToString(CultureInfo.InvariantCulture)));
                        idBuilder.Append($"<button type='button' class='qc-id-more-btn qc-no-print' data-extra-ids='{allIdsCsv}' onclick='window.__qcExpandIds(this)'>+{hiddenCount} {Enc(moreText)}</button>");
                        // The "+N more" button is hidden in print, so this span carries the hidden
                        // count onto paper.
                        idBuilder.Append($"<span class='qc-print-only'> (+{hiddenCount})</span>");
                    }
                    // The open-view button targets the first id in the list, which is an affected
                    // id whenever any exist.
                    if (IsOpenableViewIssue(item))
                    {
                        string firstId = allIds[0].ToString(CultureInfo.InvariantCulture);
                        idBuilder.Append($"<button type='button' class='qc-open-view-btn qc-no-print' onclick=\"window.__qcOpenView('{firstId}')\">{Enc(openViewText)}</button>");
                    }
                    idBuilder.Append("</div>");
                }
                else
                {
                    // Rows without ids show a dash and never get an open-view button.
                    idBuilder.Append("-");
                }

                // Fills the row's data-id with the first id, or leaves it empty.
                string firstIdElm = allIds.Count > 0
                    ? allIds[0].ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                // The qc-finding-row class and the three data attributes are what the script's
                // filter selects and compares. data-severity holds the whole severity in lower
                // case, so the high, medium and low filter options match only those exact values.
                rows.Append("<tr class='qc-finding-row' data-id='").Append(firstIdElm)
                    .Append("' data-discipline='").Append(Enc(disc))
                    .Append("' data-source-kind='").Append(Enc(sourceKind))
                    .Append("' data-severity='").Append(Enc(sevLower)).Append("'>")
                    .Append("<td><span class='qc-source qc-src-").Append(Enc(sourceKind)).Append("'>").Append(Enc(rawSource)).Append("</span></td>")
                    .Append("<td><code>").Append(Enc(item.RuleId)).Append("</code></td>")
                    .Append("<td><span class='qc-sev-badge ").Append(badgeClass).Append("'>").Append(safeSeverity).Append("</span></td>")
                    .Append("<td>").Append(Enc(item.Category)).Append("</td>")
                    .Append("<td>").Append(idBuilder.ToString()).Append("</td>")
                    .Append("<td>").Append(Enc(item.Description));
                // The recommendation is shown under the description only when it has
                // non-whitespace text.
                if (!string.IsNullOrWhiteSpace(item.Recommendation))
                {
                    rows.Append("<div class='qc-recommendation'><strong>")
                        .Append(Enc(recommendationText))
                        .Append("</strong> ").Append(Enc(item.Recommendation))
                        .Append("</div>");
                }

                rows.Append("</td></tr>");
            }

            // Placeholder row spanning all six columns. It lacks the qc-finding-row class, so the
            // script's filter never hides it.
            if (rows.Length == 0)
            {
                // In standby the wording tells the user to run the scan; otherwise it points to
                // the filters and the audit scope.
                string emptyMsg = (_standby)
                    ? T("Henüz tarama çalıştırılmadı. Denetim kategorilerini seçip 'Çevrimdışı QC Çalıştır' düğmesine tıklayın.", "No scan has been run yet. Select audit categories and click 'Run Offline QC'.")
                    : T("Gösterilecek bulgu yok. Kategori filtrelerini ve denetim kapsamını kontrol edin.", "No findings to display. Check category filters and audit scope.");
                rows.Append("<tr><td colspan='6' class='qc-empty-ok'>").Append(Enc(emptyMsg)).Append("</td></tr>");
            }

            // When window.chrome.webview is present, the click posts an "open_classic" JSON
            // message and returns false to cancel the link. Otherwise the browser follows the
            // href.
            string classicLink = hasClassicWin
                ? "<a href='http://127.0.0.1:0/classic' class='qc-classic-btn' onclick=\"if(window.chrome&&window.chrome.webview){window.chrome.webview.postMessage(JSON.stringify({action:'open_classic'}));return false;}\">"
                  + StudioSvgIcons.Icon("window", "currentColor", 14)
                  + " " + Enc(T("Klasik Pencereyi Aç", "Open Classic Window"))
                  + "</a>"
                : string.Empty;

            // Read from the local clock in a fixed, culture-independent yyyy-MM-dd HH:mm form.
            string generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Counts all merged issues, AI and custom findings included; it is both the "All" tab
            // count and the Total Findings KPI.
            int totalFindings = combinedIssues.Count;

            // Sets both the html lang attribute and the language passed into the script.
            string langAttr = isEn ? "en" : "tr";

            // Defines a light palette on :root and a dark one under html[data-theme='dark'] or
            // html.prm-dark, both as custom properties that the SVGs read through their var()
            // fallbacks. The print block hides the interactive controls. It also forces rows
            // hidden only by paging (qc-paged-hidden) back to table rows. A printout therefore
            // includes every row matching the current filters, while filtered-out rows stay
            // hidden.
            string reportCss = @"<style id='prm-aiqc-report-css'>:root{--qc-bg:#f1f5f9;--qc-card:#ffffff;--qc-text:#0f172a;--qc-muted:#475569;--qc-surface:#f8fafc;--qc-border:#cbd5e1;--qc-code-bg:#f1f5f9;--qc-btn-bg:#0f172a;--qc-btn-fg:#ffffff;--qc-btn-border:#0f172a;--qc-btn-hover:#1e293b;--qc-danger:#dc2626;--qc-accent:#1d4ed8;--qc-ok:#15803d;--qc-sev-high-bg:#fee2e2;--qc-sev-high-fg:#991b1b;--qc-sev-high-bd:#fecaca;--qc-sev-med-bg:#fef3c7;--qc-sev-med-fg:#92400e;--qc-sev-med-bd:#fde68a;--qc-sev-low-bg:#dbeafe;--qc-sev-low-fg:#1e40af;--qc-sev-low-bd:#bfdbfe;--qc-svg-bg:#f8fafc;--qc-svg-card:#ffffff;--qc-svg-border:#cbd5e1;--qc-svg-plot:#eef2f7;--qc-svg-text:#0f172a;--qc-svg-muted:#475569;--qc-hero-bg:linear-gradient(135deg,#0f172a 0%,#1e3a5f 65%,#1d4ed8 100%);--qc-hero-fg:#ffffff;--qc-hero-muted:#cbd5e1;--qc-donut-track:rgba(255,255,255,0.22);--qc-donut-fg:#ffffff;--qc-donut-sub:#e2e8f0;}
html[data-theme='dark'],html.prm-dark{--qc-bg:#0b1220;--qc-card:#111a2b;--qc-text:#f1f5f9;--qc-muted:#cbd5e1;--qc-surface:#172236;--qc-border:#334155;--qc-code-bg:#1e293b;--qc-btn-bg:#2563eb;--qc-btn-fg:#ffffff;--qc-btn-border:#3b82f6;--qc-btn-hover:#1d4ed8;--qc-danger:#f87171;--qc-accent:#93c5fd;--qc-ok:#86efac;--qc-sev-high-bg:#450a0a;--qc-sev-high-fg:#fecaca;--qc-sev-high-bd:#dc2626;--qc-sev-med-bg:#451a03;--qc-sev-med-fg:#fde68a;--qc-sev-med-bd:#d97706;--qc-sev-low-bg:#172554;--qc-sev-low-fg:#bfdbfe;--qc-sev-low-bd:#3b82f6;--qc-svg-bg:#0f172a;--qc-svg-card:#162032;--qc-svg-border:#334155;--qc-svg-plot:#182436;--qc-svg-text:#f8fafc;--qc-svg-muted:#cbd5e1;--qc-hero-bg:linear-gradient(135deg,#090f1d 0%,#152847 65%,#1e3a8a 100%);--qc-hero-fg:#f8fafc;--qc-hero-muted:#cbd5e1;--qc-donut-track:rgba(148,163,184,0.28);--qc-donut-fg:#f8fafc;--qc-donut-sub:#cbd5e1;}
body{font-family:'Segoe UI',system-ui,sans-serif;background:var(--qc-bg);color:var(--qc-text);margin:0;padding:20px;}
.card{max-width:1220px;margin:0 auto;background:var(--qc-card);border:1px solid var(--qc-border);border-radius:14px;box-shadow:0 4px 20px rgba(15,23,42,0.08);padding:22px;}
.qc-hero{display:flex;justify-content:space-between;align-items:center;gap:18px;flex-wrap:wrap;background:var(--qc-hero-bg);color:var(--qc-hero-fg);border-radius:12px;padding:18px 22px;margin-bottom:16px;}
.qc-hero-badge{display:inline-flex;align-items:center;gap:6px;font-size:11px;font-weight:700;letter-spacing:.05em;text-transform:uppercase;color:#93c5fd;margin-bottom:6px;}
.qc-hero h1{margin:0 0 6px 0;font-size:20px;font-weight:800;color:var(--qc-hero-fg);}.qc-hero .sub{color:var(--qc-hero-muted);font-size:12.5px;margin:0;}
.qc-hero-right{display:flex;align-items:center;gap:14px;flex-wrap:wrap;}
.qc-classic-btn{display:inline-flex;align-items:center;gap:6px;background:var(--qc-btn-bg);color:var(--qc-btn-fg);border:1px solid var(--qc-btn-border);padding:7px 14px;border-radius:8px;font-size:12.5px;font-weight:600;text-decoration:none;cursor:pointer;}.qc-classic-btn:hover{background:var(--qc-btn-hover);}
.kpis{display:grid;grid-template-columns:repeat(5,minmax(130px,1fr));gap:10px;margin-bottom:16px;}
.kpi{background:var(--qc-surface);border:1px solid var(--qc-border);border-radius:10px;padding:11px 13px;}
.kpi .lbl{font-size:10.5px;color:var(--qc-muted);text-transform:uppercase;font-weight:700;letter-spacing:.03em;}
.kpi .val{font-size:21px;font-weight:800;margin-top:4px;color:var(--qc-text);}
.qc-tabs-bar{display:flex;flex-wrap:wrap;gap:6px;align-items:center;margin:12px 0 10px 0;padding-bottom:8px;border-bottom:1px solid var(--qc-border);}
.qc-tab-btn{display:inline-flex;align-items:center;gap:6px;padding:6px 12px;border-radius:999px;border:1px solid var(--qc-border);background:var(--qc-surface);color:var(--qc-text);font-size:12px;font-weight:600;cursor:pointer;}
.qc-tab-btn.is-active{background:var(--qc-btn-bg);color:var(--qc-btn-fg);border-color:var(--qc-btn-border);}
.qc-tab-count{font-size:11px;padding:1px 6px;border-radius:999px;background:var(--qc-code-bg);color:var(--qc-text);}
.qc-tab-btn.is-active .qc-tab-count{background:rgba(15,23,42,0.32);color:#ffffff;}
.qc-table-toolbar{display:flex;flex-wrap:wrap;gap:8px;align-items:center;justify-content:space-between;background:var(--qc-surface);border:1px solid var(--qc-border);border-radius:9px;padding:8px 12px;margin-bottom:10px;}
.qc-toolbar-group{display:flex;flex-wrap:wrap;gap:8px;align-items:center;}
.qc-toolbar-input,.qc-toolbar-select{border:1px solid var(--qc-border);border-radius:6px;padding:5px 9px;font-size:12px;background:var(--qc-card);color:var(--qc-text);}
.qc-toolbar-btn{border:1px solid var(--qc-border);border-radius:6px;padding:5px 10px;font-size:12px;font-weight:600;background:var(--qc-card);color:var(--qc-text);cursor:pointer;}.qc-toolbar-btn:hover{border-color:var(--qc-accent);}
.qc-checked-meta{font-size:12px;font-weight:600;color:var(--qc-muted);}
table{width:100%;border-collapse:collapse;font-size:12.5px;}
th,td{border-bottom:1px solid var(--qc-border);padding:8px 10px;text-align:left;vertical-align:top;color:var(--qc-text);}
th{background:var(--qc-surface);color:var(--qc-muted);font-weight:700;position:sticky;top:0;z-index:2;}
tr:hover{background:var(--qc-surface);}
code{background:var(--qc-code-bg);color:var(--qc-text);padding:2px 6px;border-radius:4px;font-family:Consolas,monospace;font-size:11.5px;}
.qc-source{font-size:11px;font-weight:700;color:var(--qc-muted);white-space:nowrap;}
.qc-recommendation{color:var(--qc-muted);font-size:11.5px;margin-top:4px;}
.qc-id-list{display:flex;flex-wrap:wrap;gap:4px;align-items:center;max-width:290px;}
.qc-id-chip{display:inline-flex;align-items:center;gap:3px;}
a.id-pill{text-decoration:none;color:var(--qc-accent);}
.qc-id-more-btn,.qc-open-view-btn{border:1px solid var(--qc-border);background:var(--qc-surface);color:var(--qc-accent);border-radius:5px;padding:2px 7px;font-size:11px;font-weight:600;cursor:pointer;}
.qc-sev-badge{display:inline-block;padding:2px 8px;border-radius:999px;font-weight:700;font-size:11px;border:1px solid transparent;}
.qc-sev-high{background:var(--qc-sev-high-bg) !important;color:var(--qc-sev-high-fg) !important;border-color:var(--qc-sev-high-bd) !important;}
.qc-sev-medium{background:var(--qc-sev-med-bg) !important;color:var(--qc-sev-med-fg) !important;border-color:var(--qc-sev-med-bd) !important;}
.qc-sev-low{background:var(--qc-sev-low-bg) !important;color:var(--qc-sev-low-fg) !important;border-color:var(--qc-sev-low-bd) !important;}
.qc-empty-ok{text-align:center;color:var(--qc-ok) !important;font-weight:700;padding:18px;}
.qc-pager{display:none;align-items:center;justify-content:space-between;gap:10px;margin-top:10px;padding:8px 12px;background:var(--qc-surface);border:1px solid var(--qc-border);border-radius:8px;font-size:12px;color:var(--qc-muted);}
.qc-trend-card{display:flex;justify-content:space-between;align-items:center;gap:14px;flex-wrap:wrap;background:var(--qc-surface);border:1px solid var(--qc-border);border-radius:10px;padding:12px 14px;margin-bottom:14px;}
.qc-trend-info{flex:1 1 320px;min-width:0;}
.qc-trend-title{font-size:13px;font-weight:700;color:var(--qc-text);margin-bottom:6px;display:flex;align-items:center;gap:8px;}
.qc-trend-pill{font-size:11px;padding:2px 8px;border-radius:999px;background:var(--qc-code-bg);color:var(--qc-accent);border:1px solid var(--qc-border);}
.qc-trend-stats{display:flex;flex-wrap:wrap;gap:12px;font-size:12px;color:var(--qc-muted);margin-bottom:6px;}
.qc-trend-diffs{display:flex;flex-wrap:wrap;gap:6px;font-size:11px;}
.qc-diff-chip{padding:2px 8px;border-radius:6px;border:1px solid var(--qc-border);background:var(--qc-card);color:var(--qc-text);}
.qc-diff-new{border-color:var(--qc-sev-high-bd);color:var(--qc-sev-high-fg);background:var(--qc-sev-high-bg);}
.qc-diff-resolved{border-color:#a7f3d0;color:var(--qc-ok);}
.qc-diff-persist{border-color:var(--qc-sev-med-bd);color:var(--qc-sev-med-fg);background:var(--qc-sev-med-bg);}
.qc-trend-chart{flex:0 1 340px;min-width:220px;color:var(--qc-text);}
.qc-empty-note{font-size:12px;color:var(--qc-muted);padding:6px 0;}
.qc-dryrun-card{background:var(--qc-surface);border:1px solid var(--qc-border);border-left:4px solid var(--qc-accent);border-radius:10px;padding:12px 14px;margin-bottom:12px;}
.qc-dryrun-head{display:flex;justify-content:space-between;align-items:flex-start;gap:10px;flex-wrap:wrap;margin-bottom:8px;}
.qc-dryrun-title{font-size:13px;font-weight:700;color:var(--qc-text);}
.qc-dryrun-sub{font-size:12px;color:var(--qc-muted);margin-top:2px;}
.qc-dryrun-metrics{display:flex;gap:8px;flex-wrap:wrap;}
.qc-metric-chip{font-size:11.5px;padding:3px 9px;border-radius:999px;background:var(--qc-card);border:1px solid var(--qc-border);color:var(--qc-text);}
.qc-dryrun-table{width:100%;border-collapse:collapse;font-size:12px;margin-bottom:10px;}
.qc-dryrun-table th,.qc-dryrun-table td{padding:6px 8px;border-bottom:1px solid var(--qc-border);}
.qc-dryrun-actions{display:flex;gap:8px;flex-wrap:wrap;}
.qc-standby-card{display:flex;align-items:center;justify-content:space-between;gap:14px;flex-wrap:wrap;background:var(--qc-surface);border:1px solid var(--qc-border);border-left:4px solid var(--qc-accent);border-radius:10px;padding:14px 16px;margin-bottom:14px;color:var(--qc-text);}
.qc-standby-title{display:flex;align-items:center;gap:7px;font-size:14px;font-weight:700;color:var(--qc-text);margin-bottom:4px;}
.qc-standby-sub{font-size:12px;color:var(--qc-muted);line-height:1.45;}
.qc-standby-btn{display:inline-flex;align-items:center;gap:6px;background:var(--qc-btn-bg);color:var(--qc-btn-fg);border:1px solid var(--qc-btn-border);border-radius:8px;padding:8px 14px;font-size:12.5px;font-weight:700;cursor:pointer;white-space:nowrap;}
.qc-standby-btn:hover{background:var(--qc-btn-hover);}
.qc-print-only{display:none;}
@media print{
@page{size:A4 landscape;margin:12mm;}
body{background:#ffffff !important;color:#0f172a !important;padding:0 !important;}
.card{max-width:none !important;box-shadow:none !important;border:none !important;padding:0 !important;background:#ffffff !important;color:#0f172a !important;}
.qc-hero{background:#0f172a !important;color:#ffffff !important;-webkit-print-color-adjust:exact;print-color-adjust:exact;break-inside:avoid;page-break-inside:avoid;}
.kpis,.qc-gauge-svg,.qc-evidence-svg,.qc-trend-card{break-inside:avoid;page-break-inside:avoid;}
.qc-no-print,#prmToolSpecificStudioDeck,.qc-studio-deck,.qc-classic-btn,.qc-tabs-bar,.qc-table-toolbar,#qcPager,.prm-row-check,.qc-dryrun-actions,.qc-export-wrap{display:none !important;}
.qc-print-only{display:inline !important;}
#qcFindingsTable tbody tr.qc-paged-hidden{display:table-row !important;}
thead{display:table-header-group;}
tr{break-inside:avoid;page-break-inside:avoid;}
}
</style>";

            // Each placeholder is replaced textually with a JSON literal: the language becomes a
            // quoted string such as "en", a null uiState becomes {}, and the page size a plain
            // integer. The uiState keys the script reads are active_tab, search_query,
            // severity_filter, page and scroll_y. It writes their current values back into any
            // elements with ids qcHidden_ui_*. Its primary command-bar button sends "auto_fix"
            // when any row checkbox is checked and "run_offline_qc" otherwise.
            string runtimeScript = ReportRuntimeScriptTemplate
                .Replace("__QC_LANG__", SafeScriptJson(langAttr))
                .Replace("__QC_UI_STATE__", SafeScriptJson(uiState ?? new Dictionary<string, object>()))
                .Replace("__QC_PAGE_SIZE__", DefaultPageSize.ToString(CultureInfo.InvariantCulture));

            // The KPI shows the stored QcScore with one decimal, for example "80.0 / 100".
            string scoreText = _standby
                ? Enc(T("Beklemede", "Standby"))
                : summary.QcScore.ToString("0.0", CultureInfo.InvariantCulture) + " / 100";
            // The grade KPI encodes the grade as stored, without the "A" fallback that the SVGs
            // use.
            string gradeText = _standby ? "-" : Enc(summary.QcGrade);

            // The inline handler calls triggerVeltavexToolAction directly, so it only works
            // where the host defines that global.
            string standbyCard = _standby
                ? "<div id='qcStandbyCard' class='qc-standby-card qc-no-print'>"
                  + "<div><div class='qc-standby-title'>" + StudioSvgIcons.Icon("bolt", "currentColor", 15) + " " + Enc(T("Hızlı Açılış Modu — Tam Model Taraması Beklemede", "Fast Standby Mode — Full Model Scan Paused")) + "</div>"
                  + "<div class='qc-standby-sub'>" + Enc(T("Açılış gecikmesini önlemek için deterministik model ve pafta/viewport motorları başlangıçta çalıştırılmadı. Yukarıdan denetim kategorilerini (isteğe bağlı Pafta & Viewport dahil) seçip taramayı başlatabilirsiniz.", "Deterministic model and sheet/viewport engines are skipped on open for instant launch. Choose audit categories above (including optional Sheets & Viewports) and run the scan.")) + "</div></div>"
                  + "<button type='button' class='qc-standby-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','run_offline_qc')\">"
                  + StudioSvgIcons.Icon("bolt", "currentColor", 14) + " " + Enc(T("Çevrimdışı QC Taramasını Başlat", "Start Offline QC Scan")) + "</button></div>"
                : string.Empty;

            // 8192 is only the initial capacity; the builder grows to fit the rows.
            var html = new StringBuilder(8192);
            // The script block is appended last, after the table, toolbar and pager. It runs
            // immediately and looks those elements up by id to restore state and apply the first
            // filter. The "all" tab starts marked active in the markup, and the script's
            // __qcSetTab call then moves the mark to the restored tab.
            html.Append("<!DOCTYPE html><html lang='").Append(langAttr).Append("'><head><meta charset='utf-8'/>")
                .Append("<title>Veltavex — ").Append(Enc(T("Hibrit Kalite Kontrol Raporu", "Hybrid Quality Control Report"))).Append("</title>")
                .Append(reportCss)
                .Append("</head><body><div class='card'>")
                .Append("<div class='qc-hero'><div>")
                .Append("<div class='qc-hero-badge'>").Append(StudioSvgIcons.Icon("shield", "#93c5fd", 14)).Append(" VELTAVEX ENTERPRISE QC</div>")
                .Append("<h1>").Append(Enc(T("Kurumsal BIM Kalite Kontrol & Çizim Denetim Raporu", "Enterprise BIM Quality Control & Drawing Audit Report")))
                .Append(" — ").Append(vNameEnc).Append("</h1>")
                .Append("<div class='sub'>").Append(Enc(T("Deterministik Çok Disiplinli Kural Motoru + Gemini AI Görsel Denetim Özeti", "Deterministic Multi-Discipline Rule Engine + Gemini AI Visual Audit Summary"))).Append(" &middot; ").Append(Enc(generatedAt)).Append("</div>")
                .Append("</div><div class='qc-hero-right'>").Append(qcKpiHero).Append(classicLink).Append("</div></div>")
                .Append("<div class='kpis'>")
                .Append("<div class='kpi'><div class='lbl'>").Append(Enc(T("QC Kalite Puanı", "QC Health Score"))).Append("</div><div class='val'>").Append(scoreText).Append("</div></div>")
                .Append("<div class='kpi'><div class='lbl'>").Append(Enc(T("Başarı Derecesi", "Quality Grade"))).Append("</div><div class='val'>").Append(gradeText).Append("</div></div>")
                .Append("<div class='kpi'><div class='lbl'>").Append(Enc(T("Toplam Bulgu", "Total Findings"))).Append("</div><div class='val'>").Append(totalFindings).Append("</div></div>")
                .Append("<div class='kpi'><div class='lbl'>").Append(Enc(T("Yüksek / Orta", "High / Medium"))).Append("</div><div class='val' style='color:var(--qc-danger)'>")
                .Append(summary.HighCount).Append(" / ").Append(summary.MediumCount).Append("</div></div>")
                .Append("<div class='kpi'><div class='lbl'>").Append(Enc(T("Seçilebilir Elemanlar", "Selectable Elements"))).Append("</div><div class='val' style='color:var(--qc-accent)'>")
                .Append(summary.MappedElementCount).Append("</div></div>")
                .Append("</div>")
                .Append(standbyCard)
                .Append(dryRunSection)
                .Append(historySection)
                .Append(qcGaugeSvg)
                .Append(annotationEvidenceSvg)
                .Append("<div id='qcDisciplineTabs' class='qc-tabs-bar qc-no-print' role='tablist'>")
                .Append($"<button type='button' class='qc-tab-btn is-active' data-qc-tab='all' onclick=\"window.__qcSetTab('all')\">{Enc(T("Tümü", "All"))} <span class='qc-tab-count'>{totalFindings}</span></button>")
                .Append($"<button type='button' class='qc-tab-btn' data-qc-tab='arch' onclick=\"window.__qcSetTab('arch')\">{Enc(T("Mimari", "Arch"))} <span class='qc-tab-count'>{cArch}</span></button>")
                .Append($"<button type='button' class='qc-tab-btn' data-qc-tab='struct' onclick=\"window.__qcSetTab('struct')\">{Enc(T("Statik", "Struct"))} <span class='qc-tab-count'>{cStruct}</span></button>")
                .Append($"<button type='button' class='qc-tab-btn' data-qc-tab='mep' onclick=\"window.__qcSetTab('mep')\">MEP <span class='qc-tab-count'>{cMep}</span></button>")
                .Append($"<button type='button' class='qc-tab-btn' data-qc-tab='iso' onclick=\"window.__qcSetTab('iso')\">ISO 19650 <span class='qc-tab-count'>{cIso}</span></button>")
                .Append($"<button type='button' class='qc-tab-btn' data-qc-tab='custom' onclick=\"window.__qcSetTab('custom')\">{Enc(T("Özel Kurallar", "Custom"))} <span class='qc-tab-count'>{customCount}</span></button>")
                .Append($"<button type='button' class='qc-tab-btn' data-qc-tab='gemini' onclick=\"window.__qcSetTab('gemini')\">Gemini AI <span class='qc-tab-count'>{aiCount}</span></button>")
                .Append("</div>")
                .Append("<div class='qc-table-toolbar qc-no-print'><div class='qc-toolbar-group'>")
                .Append($"<input id='qcSearchInput' class='qc-toolbar-input' type='search' placeholder='{Enc(T("Kural, eleman ID, açıklama ara...", "Search rule, element ID, description..."))}' oninput='window.__qcFilterTable()'/>")
                .Append("<select id='qcSeverityFilter' class='qc-toolbar-select' onchange='window.__qcFilterTable()'>")
                .Append($"<option value='all'>{Enc(T("Önem: Tümü", "Severity: All"))}</option>")
                .Append($"<option value='high'>{Enc(T("Yüksek", "High"))}</option>")
                .Append($"<option value='medium'>{Enc(T("Orta", "Medium"))}</option>")
                .Append($"<option value='low'>{Enc(T("Düşük", "Low"))}</option>")
                .Append("</select></div><div class='qc-toolbar-group'>")
                .Append($"<span class='qc-checked-meta'>{Enc(T("Seçili", "Selected"))}: <strong id='prmCheckedCount'>0</strong></span>")
                .Append($"<button type='button' class='qc-toolbar-btn' onclick='window.__qcSelectVisible(true)'>{Enc(T("Görünenleri Seç", "Select Visible"))}</button>")
                .Append($"<button type='button' class='qc-toolbar-btn' onclick='window.__qcSelectVisible(false)'>{Enc(T("Seçimi Temizle", "Clear Selection"))}</button>")
                .Append("</div></div>")
                .Append("<table id='qcFindingsTable'><thead><tr>")
                .Append($"<th>{Enc(T("Kaynak", "Source"))}</th>")
                .Append($"<th>{Enc(T("Kural ID", "Rule ID"))}</th>")
                .Append($"<th>{Enc(T("Önem Derecesi", "Severity"))}</th>")
                .Append($"<th>{Enc(T("Disiplin / Kategori", "Discipline / Category"))}</th>")
                .Append($"<th>{Enc(T("Element ID", "Element ID"))}</th>")
                .Append($"<th>{Enc(T("Kural / Hata Tanımı", "Rule / Finding Description"))}</th>")
                .Append("</tr></thead><tbody>")
                .Append(rows.ToString())
                .Append("</tbody></table>")
                .Append("<div id='qcPager' class='qc-pager qc-no-print'></div>")
                .Append("</div><script>")
                .Append(runtimeScript)
                .Append("</script></body></html>");

            return html.ToString();
        }

        private static bool IsEn(string lang)
        {
            return string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for findings whose rule code names a view underlay, sheet viewport drift or
        /// naming-compliance check, or whose category mentions a view or sheet. Rows that pass get
        /// an "Open View" button.
        /// </summary>
        private static bool IsOpenableViewIssue(QcIssueRecord item)
        {
            // A non-null RuleCode is used even when it is empty; RuleId is consulted only when
            // RuleCode is null. Upper-casing makes the substring checks below case-insensitive.
            string code = (item.RuleCode ?? item.RuleId ?? string.Empty).Trim().ToUpperInvariant();
            if (code.IndexOf("QC-VIEW-UNDERLAY", StringComparison.Ordinal) >= 0 ||
                code.IndexOf("QC-SHEET-VP-DRIFT", StringComparison.Ordinal) >= 0 ||
                code.IndexOf("QC-NAMING-COMPLIANCE", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            // Lower-cased substring match, so a category such as "Sheets & Viewports" qualifies.
            string cat = (item.Category ?? string.Empty).Trim().ToLowerInvariant();
            return cat.IndexOf("view", StringComparison.Ordinal) >= 0 ||
                   cat.IndexOf("sheet", StringComparison.Ordinal) >= 0;
        }

        private static string SafeScriptJson(object value)
        {
            return Json.Serialize(value, true)
                .Replace("<", "\\u003c")
                .Replace(">", "\\u003e")
                .Replace("&", "\\u0026")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }
    }
}
