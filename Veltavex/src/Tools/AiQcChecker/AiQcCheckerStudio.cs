/*
 * Hosts a Revit quality-control studio inside a web-view window. It renders an HTML control deck
 * above a findings report and answers named actions posted back from that page. Each action reads
 * the page payload and updates per-instance caches: the offline QC result, AI and custom-rule
 * issues, the dry-run plan, history, pending confirmation banners and the status notice. Most
 * actions then return fresh HTML that BuildFullStudioHtml assembles from those caches; navigation,
 * export, cancel and refusal paths return a small JSON object instead. Model fetching and the
 * Gemini image review run on background threads and hand results back through the window
 * dispatcher and the Revit-thread dispatcher, guarded by a busy flag and a request generation
 * counter. Preferences and category filters are written to two user settings groups and read back
 * whenever the deck is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ModelHealthAuditor;
using System.Windows.Threading;

namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>
    /// One instance serves one studio window: FindStudioWindow picks the open window whose Handler
    /// is this object, and every cache below lives only as long as the instance. Actions must reach
    /// it one at a time through ExecuteStudioAction, except for the results that background threads
    /// post back later.
    /// </summary>
    public sealed class AiQcCheckerStudio : IStudioToolHandler, IDisposable
    {
        /// <summary>
        /// Returned as ToolId and passed to ThemeShell when the page is wrapped; the buttons inside
        /// the generated page post their actions under the separate id 'ai_qc_checker'.
        /// </summary>
        public const string CanonicalToolId = "solve.ai_qc";
        public string ToolId { get { return CanonicalToolId; } }

        // Cached extraction state across action calls
        private OfflineQcEvaluationResult _cachedOfflineQc;
        /// <summary>
        /// Latest validated Gemini findings. A finished AI review replaces the whole list rather
        /// than adding to it, and the list is left out of the report and exports while _includeAi
        /// is false.
        /// </summary>
        private List<QcIssueRecord> _cachedAiIssues = new List<QcIssueRecord>();
        /// <summary>
        /// Findings from the most recent custom JSON rule evaluation, each tagged with Source
        /// 'Custom QC'. Unlike the AI list, these are included in renders and exports whatever the
        /// AI toggle says.
        /// </summary>
        private List<QcIssueRecord> _cachedCustomIssues = new List<QcIssueRecord>();
        /// <summary>
        /// Model ids offered in the dropdown. It starts from the defaults, and a model fetch
        /// replaces it with whatever list the fetch returns, including the fallback list when the
        /// live query fails.
        /// </summary>
        private List<string> _availableModels = new List<string>(QcRulesCore.DefaultModels);
        /// <summary>
        /// Trend history for the current document, loaded from disk on open and replaced by the
        /// list that AiQcHistoryStore returns after each appended snapshot.
        /// </summary>
        private List<QcHistorySnapshot> _historySnapshots = new List<QcHistorySnapshot>();
        /// <summary>
        /// Baseline for the next history diff: the last persisted snapshot, or, when no document is
        /// open, the last snapshot kept only in memory.
        /// </summary>
        private QcHistorySnapshot _previousSnapshot;
        private QcHistoryDiff _lastHistoryDiff;
        /// <summary>
        /// Rendered as the dry-run panel. Together with the plan, the scope flag and the ids below,
        /// it is set as one unit by the dry-run branch and by unconfirmed fix requests, and cleared
        /// as one unit by ClearDryRunState.
        /// </summary>
        private QcDryRunPreview _lastDryRunPreview;
        /// <summary>
        /// apply_dryrun executes this exact plan, so the approved changes are the ones that were
        /// previewed rather than a freshly computed plan.
        /// </summary>
        private RemediationPlan _lastDryRunPlan;
        /// <summary>
        /// Row ids the stored plan was limited to; an empty list when the plan covers the whole
        /// active view.
        /// </summary>
        private List<long> _lastDryRunSelectedIds = new List<long>();
        private bool _lastDryRunFullScope;
        /// <summary>
        /// Report view state that survives re-renders. These keys are stored in _uiState under
        /// their bare names and travel to and from the page with a 'ui_' prefix, so 'page' here is
        /// 'ui_page' in payloads, hidden inputs and restore state.
        /// </summary>
        private static readonly string[] UiStateKeys = new[]
        {
            "active_tab",
            "search_query",
            "severity_filter",
            "page",
            "scroll_y"
        };
        /// <summary>
        /// Ordinal comparison, so key case must match exactly; UpdateUiState writes only the
        /// UiStateKeys names into it.
        /// </summary>
        private readonly Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Non-null while the Gemini send-consent banner should be shown; RunAiAudit clears it on
        /// confirmation, and dismiss_ai_confirm clears it on cancel.
        /// </summary>
        private string _pendingAiConfirmViewName;
        private string _pendingAiConfirmModel;
        /// <summary>
        /// Set when the MCP status check finds no active registration; while it is non-blank the
        /// deck shows the register banner.
        /// </summary>
        private string _pendingMcpConfigPath;
        private string _pendingMcpServerUrl;

        /// <summary>
        /// Banner text for the next render. Each action overwrites it rather than queuing messages,
        /// and _lastStatusIsError picks the red or blue style.
        /// </summary>
        private string _lastStatusNotice;
        private bool _lastStatusIsError;
        /// <summary>
        /// Navigator reused by the select, isolate, section-box and reset actions. It belongs to
        /// _navigatorDoc and is rebuilt by EnsureNavigator whenever the document differs.
        /// </summary>
        private WarningNavigator _navigator;
        private Document _navigatorDoc;
        /// <summary>
        /// True after any deterministic QC run. Together with _cachedOfflineQc it decides standby
        /// rendering and whether dry-run, repair and export actions may proceed.
        /// </summary>
        private bool _hasRunOfflineQc;
        /// <summary>
        /// Whether AI findings join the report, restore state and exports. It is loaded from the
        /// cat_gemini setting on open and updated from each payload.
        /// </summary>
        private bool _includeAi = true;
        private bool _includeSheetViewportAudit;
        /// <summary>
        /// These flags are volatile because the UI thread, the worker threads and the Revit thread
        /// write them, and the AI cancellation check reads them, without any lock.
        /// </summary>
        private volatile bool _cancelRequested;
        private volatile bool _aiBusy;
        private volatile bool _disposed;
        /// <summary>
        /// Bumped with Interlocked.Increment for each AI request. A callback whose captured value
        /// no longer matches is discarded, so a newer request makes any older pending result
        /// obsolete.
        /// </summary>
        private int _requestGeneration;

        /// <summary>
        /// Client script appended to the deck. Each __QC_…__ token is replaced with a localized
        /// JSON string literal in BuildStudioDeckHtmlCore, so a token added here must also be
        /// replaced there. Before calling the host save function, it checks a typed key: trimmed
        /// length 16 to 512 and only characters allowed by SAFE_KEY_RE. A custom model id must be 1
        /// to 101 characters and start with a letter or digit; it is matched case-insensitively
        /// against the existing options and appended if new. The script wraps any earlier
        /// credential callback and still calls it afterwards, and a click outside the export menu
        /// closes the menu.
        /// </summary>
        private const string DeckRuntimeScriptTemplate =
            "<script>\n" +
            "(function(){\n" +
            "  if (typeof window === 'undefined') return;\n" +
            "  var MSG_SAVED = __QC_DPAPI_SAVED__;\n" +
            "  var MSG_NONE = __QC_DPAPI_NONE__;\n" +
            "  var ERR_EMPTY = __QC_DPAPI_ERR_EMPTY__;\n" +
            "  var ERR_SHORT = __QC_DPAPI_ERR_SHORT__;\n" +
            "  var ERR_CHARS = __QC_DPAPI_ERR_CHARS__;\n" +
            "  var ERR_FAIL = __QC_DPAPI_ERR_FAIL__;\n" +
            "  var ERR_MODEL_INVALID = __QC_MODEL_ERR_INVALID__;\n" +
            "  var SAFE_KEY_RE = /^[A-Za-z0-9_\\-\\.~+/=]+$/;\n" +
            "  var VALID_MODEL_RE = /^[A-Za-z0-9][A-Za-z0-9._-]{0,100}$/;\n" +
            "\n" +
            "  window.__qcOnModelChanged = function(val) {\n" +
            "    var v = String(val || '').trim();\n" +
            "    if (!v) return;\n" +
            "    var badge = document.getElementById('qcActiveModelText');\n" +
            "    if (badge) badge.textContent = v;\n" +
            "    var confirmName = document.getElementById('qcConfirmModelName');\n" +
            "    if (confirmName) confirmName.textContent = v;\n" +
            "  };\n" +
            "\n" +
            "  window.__qcApplyCustomModel = function() {\n" +
            "    var inp = document.getElementById('qcGeminiCustomModelInput');\n" +
            "    var val = inp ? String(inp.value || '').trim() : '';\n" +
            "    if (!val || !VALID_MODEL_RE.test(val)) {\n" +
            "      if (window.__veltavexShowToast) window.__veltavexShowToast(ERR_MODEL_INVALID, 'error');\n" +
            "      return;\n" +
            "    }\n" +
            "    var sel = document.getElementById('qcGeminiModelSelect');\n" +
            "    if (sel) {\n" +
            "      var opts = sel.options || [];\n" +
            "      var foundIdx = -1;\n" +
            "      for (var i = 0; i < opts.length; i++) {\n" +
            "        if (String(opts[i].value || '').toLowerCase() === val.toLowerCase()) {\n" +
            "          foundIdx = i;\n" +
            "          break;\n" +
            "        }\n" +
            "      }\n" +
            "      if (foundIdx < 0) {\n" +
            "        var opt = document.createElement('option');\n" +
            "        opt.value = val;\n" +
            "        opt.text = val;\n" +
            "        if (typeof sel.appendChild === 'function') sel.appendChild(opt);\n" +
            "        else if (opts && typeof opts.push === 'function') opts.push(opt);\n" +
            "        foundIdx = (sel.options || []).length - 1;\n" +
            "      }\n" +
            "      if (foundIdx >= 0 && sel.options && sel.options[foundIdx]) {\n" +
            "        sel.selectedIndex = foundIdx;\n" +
            "        sel.value = sel.options[foundIdx].value;\n" +
            "      } else {\n" +
            "        sel.value = val;\n" +
            "      }\n" +
            "      window.__qcOnModelChanged(sel.value || val);\n" +
            "    } else {\n" +
            "      window.__qcOnModelChanged(val);\n" +
            "    }\n" +
            "    if (inp) inp.value = '';\n" +
            "  };\n" +
            "\n" +
            "  var prevCb = window.__veltavexOnCredentialResult;\n" +
            "  window.__veltavexOnCredentialResult = function(res) {\n" +
            "    try {\n" +
            "      if (res && res.ok === false) {\n" +
            "        if (window.__veltavexShowToast) {\n" +
            "          window.__veltavexShowToast(String(res.error || ERR_FAIL), 'error');\n" +
            "        }\n" +
            "      } else if (res) {\n" +
            "        var act = String(res.action || '').toLowerCase();\n" +
            "        var isDelete = act === 'delete' || act === 'delete_credential';\n" +
            "        var isSave = act === 'save' || act === 'save_credential';\n" +
            "        var hasSecret = typeof res.has_secret === 'boolean'\n" +
            "          ? res.has_secret\n" +
            "          : (typeof res.configured === 'boolean' ? res.configured : isSave);\n" +
            "        var badge = document.getElementById('qcKeyStatusBadge');\n" +
            "        if (badge) {\n" +
            "          if (isDelete || hasSecret === false) {\n" +
            "            badge.textContent = MSG_NONE;\n" +
            "            badge.className = 'qc-key-badge qc-key-none';\n" +
            "            badge.title = '';\n" +
            "            if (badge.style) { badge.style.background = ''; badge.style.color = ''; badge.style.borderColor = ''; }\n" +
            "          } else if (hasSecret === true || isSave) {\n" +
            "            badge.textContent = MSG_SAVED;\n" +
            "            badge.className = 'qc-key-badge qc-key-ok';\n" +
            "            if (res.masked_preview) badge.title = String(res.masked_preview);\n" +
            "            if (badge.style) { badge.style.background = ''; badge.style.color = ''; badge.style.borderColor = ''; }\n" +
            "          }\n" +
            "        }\n" +
            "        var inp = document.getElementById('qcGeminiKeyInput');\n" +
            "        if (inp && (isSave || isDelete)) inp.value = '';\n" +
            "      }\n" +
            "    } catch (_) {}\n" +
            "    if (typeof prevCb === 'function') prevCb(res);\n" +
            "  };\n" +
            "\n" +
            "  window.__qcSaveDpapiKey = function() {\n" +
            "    var inp = document.getElementById('qcGeminiKeyInput');\n" +
            "    var secret = inp ? String(inp.value || '').trim() : '';\n" +
            "    if (!secret) {\n" +
            "      if (window.__veltavexShowToast) window.__veltavexShowToast(ERR_EMPTY);\n" +
            "      return;\n" +
            "    }\n" +
            "    if (secret.length < 16 || secret.length > 512) {\n" +
            "      if (window.__veltavexShowToast) window.__veltavexShowToast(ERR_SHORT);\n" +
            "      return;\n" +
            "    }\n" +
            "    if (!SAFE_KEY_RE.test(secret)) {\n" +
            "      if (window.__veltavexShowToast) window.__veltavexShowToast(ERR_CHARS);\n" +
            "      return;\n" +
            "    }\n" +
            "    if (typeof window.__veltavexSaveSecret === 'function') {\n" +
            "      window.__veltavexSaveSecret('gemini', secret);\n" +
            "    }\n" +
            "  };\n" +
            "\n" +
            "  window.__qcCheckDpapiKey = function() {\n" +
            "    if (typeof window.__veltavexCheckSecret === 'function') {\n" +
            "      window.__veltavexCheckSecret('gemini');\n" +
            "    }\n" +
            "  };\n" +
            "\n" +
            "  window.__qcClearDpapiKey = function() {\n" +
            "    if (typeof window.__veltavexDeleteSecret === 'function') {\n" +
            "      window.__veltavexDeleteSecret('gemini');\n" +
            "    }\n" +
            "  };\n" +
            "\n" +
            "  window.__qcToggleExportMenu = function() {\n" +
            "    var m = document.getElementById('qcExportMenu');\n" +
            "    if (m && m.classList) m.classList.toggle('is-open');\n" +
            "  };\n" +
            "\n" +
            "  window.__qcCloseExportMenu = function() {\n" +
            "    var m = document.getElementById('qcExportMenu');\n" +
            "    if (m && m.classList) m.classList.remove('is-open');\n" +
            "  };\n" +
            "\n" +
            "  window.__qcApproveDryRun = function() {\n" +
            "    if (typeof window.triggerVeltavexToolAction === 'function') {\n" +
            "      window.triggerVeltavexToolAction('ai_qc_checker', 'apply_dryrun', { confirmed: true });\n" +
            "    } else if (typeof window.__veltavexStudioAction === 'function') {\n" +
            "      window.__veltavexStudioAction('apply_dryrun', { confirmed: true });\n" +
            "    }\n" +
            "  };\n" +
            "\n" +
            "  if (typeof document !== 'undefined' && typeof document.addEventListener === 'function') {\n" +
            "    document.addEventListener('click', function(ev) {\n" +
            "      var menu = document.getElementById('qcExportMenu');\n" +
            "      var btn = document.getElementById('qcExportMenuBtn');\n" +
            "      if (menu && menu.classList && menu.classList.contains('is-open')) {\n" +
            "        var t = ev && ev.target;\n" +
            "        if (t && t !== btn && typeof menu.contains === 'function' && !menu.contains(t) && (!btn || !btn.contains(t))) {\n" +
            "          menu.classList.remove('is-open');\n" +
            "        }\n" +
            "      }\n" +
            "    });\n" +
            "  }\n" +
            "})();\n" +
            "</script>";

        /// <summary>
        /// Case-insensitive aliases for custom rule target_category values. Singular, plural and
        /// localized spellings map to the same built-in category, for example 'door' and 'doors'.
        /// Names not listed here are next tried as BuiltInCategory enum names and then as document
        /// category names in BuildCustomRuleCategoryFilter.
        /// </summary>
        private static readonly Dictionary<string, BuiltInCategory> KnownCustomRuleCategories =
            new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
            {
                { "doors", BuiltInCategory.OST_Doors }, { "door", BuiltInCategory.OST_Doors }, { "kapılar", BuiltInCategory.OST_Doors }, { "kapilar", BuiltInCategory.OST_Doors },
                { "windows", BuiltInCategory.OST_Windows }, { "window", BuiltInCategory.OST_Windows }, { "pencereler", BuiltInCategory.OST_Windows },
                { "walls", BuiltInCategory.OST_Walls }, { "wall", BuiltInCategory.OST_Walls }, { "duvarlar", BuiltInCategory.OST_Walls },
                { "rooms", BuiltInCategory.OST_Rooms }, { "room", BuiltInCategory.OST_Rooms }, { "mahaller", BuiltInCategory.OST_Rooms },
                { "floors", BuiltInCategory.OST_Floors },
                { "ceilings", BuiltInCategory.OST_Ceilings },
                { "roofs", BuiltInCategory.OST_Roofs },
                { "columns", BuiltInCategory.OST_Columns },
                { "structural columns", BuiltInCategory.OST_StructuralColumns },
                { "structural framing", BuiltInCategory.OST_StructuralFraming },
                { "furniture", BuiltInCategory.OST_Furniture },
                { "casework", BuiltInCategory.OST_Casework },
                { "mechanical equipment", BuiltInCategory.OST_MechanicalEquipment },
                { "electrical equipment", BuiltInCategory.OST_ElectricalEquipment },
                { "plumbing fixtures", BuiltInCategory.OST_PlumbingFixtures },
                { "ducts", BuiltInCategory.OST_DuctCurves },
                { "pipes", BuiltInCategory.OST_PipeCurves },
                { "conduits", BuiltInCategory.OST_Conduit },
                { "cable trays", BuiltInCategory.OST_CableTray },
                { "air terminals", BuiltInCategory.OST_DuctTerminal },
                { "lighting fixtures", BuiltInCategory.OST_LightingFixtures },
                { "specialty equipment", BuiltInCategory.OST_SpecialityEquipment },
                { "generic models", BuiltInCategory.OST_GenericModel },
                { "stairs", BuiltInCategory.OST_Stairs },
                { "railings", BuiltInCategory.OST_StairsRailing },
                { "curtain panels", BuiltInCategory.OST_CurtainWallPanels },
                { "curtain wall mullions", BuiltInCategory.OST_CurtainWallMullions },
                { "views", BuiltInCategory.OST_Views },
                { "sheets", BuiltInCategory.OST_Sheets },
                { "dimensions", BuiltInCategory.OST_Dimensions },
                { "text notes", BuiltInCategory.OST_TextNotes }
            };

        /// <summary>
        /// Only raises flags, with no unhooking here. Pending callbacks see _disposed, skip their
        /// UI updates and call finish, which removes the event handlers and clears the busy flag.
        /// The AI client's cancellation callback also reports true from then on.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _cancelRequested = true;
        }
        /// <summary>
        /// Stateless entry point. It renders the deck from saved settings and defaults only, with
        /// no history, dry-run panel, banners or UI state, in the language ThemeShell reports.
        /// </summary>
        public static string BuildStudioDeckHtml(string selectedModel = null, string rulesText = null, IEnumerable<string> activeCategories = null, bool includeAi = true, bool includeSheetViewportAudit = false)
        {
            return BuildStudioDeckHtmlCore(selectedModel, rulesText, activeCategories, includeAi, null, null, null, null, null, false, null, null, null, null, null, null, ThemeShell.GetUiLanguage("tr"), includeSheetViewportAudit);
        }

        /// <summary>
        /// Builds the deck markup. Explicit arguments take priority over saved settings, which take
        /// priority over built-in defaults. The model comes from selectedModel, then ai_qc.model,
        /// then AiQcChecker.gemini_model run through ResolveActiveGeminiModel. Rules and custom
        /// JSON follow the same explicit, then saved, then default order. Banners are stacked in a
        /// fixed order above the action strip: status, AI consent, MCP registration, dry-run,
        /// history trend.
        /// </summary>
        internal static string BuildStudioDeckHtmlCore(string selectedModel, string rulesText, IEnumerable<string> activeCategories, bool includeAi, IEnumerable<string> availableModels, IEnumerable<QcHistorySnapshot> historySnapshots, QcHistoryDiff historyDiff, QcDryRunPreview dryRunPreview, string statusNotice, bool statusIsError = false, string customRulesJson = null, string pendingAiConfirmViewName = null, string pendingAiConfirmModel = null, string pendingMcpConfigPath = null, string pendingMcpServerUrl = null, IDictionary<string, object> uiState = null, string lang = null, bool includeSheetViewportAudit = false)
        {
            // A blank lang falls back to ThemeShell. Any value other than 'en' (compared
            // case-insensitively) renders the Turkish strings, so both branches of every Localize
            // call must be kept in step.
            string resolvedLang = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang.Trim();
            bool isEn = string.Equals(resolvedLang, "en", StringComparison.OrdinalIgnoreCase);
            string Localize(string tr, string en) => isEn ? en : tr;

            var qcCfg = UserConfig.LoadSettings("ai_qc");
            var specCfg = UserConfig.LoadSettings("AiQcChecker");
            // ai_qc.model is read first. The older AiQcChecker.gemini_model key is consulted only
            // when that value is missing or blank, and SaveStudioPreferences writes both keys so
            // either one can be read back.
            string savedModel = qcCfg.ContainsKey("model") && qcCfg["model"] != null
                ? Convert.ToString(qcCfg["model"], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
                : string.Empty;
            if (string.IsNullOrEmpty(savedModel) && specCfg.TryGetValue("gemini_model", out object legacyM) && legacyM != null)
            {
                savedModel = Convert.ToString(legacyM, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            }
            bool wasModelMigrated = false;
            // wasModelMigrated can become true only when no model was passed in, because the
            // resolver runs only in that case; an explicit model never produces the upgrade
            // notice.
            string model = !string.IsNullOrWhiteSpace(selectedModel) ? selectedModel.Trim() : QcRulesCore.ResolveActiveGeminiModel(savedModel, out wasModelMigrated);
            // Last resort, so the dropdown, the badge and the consent banner never show an empty
            // model id.
            if (string.IsNullOrEmpty(model)) model = "gemini-4-hydrogen";
            // The migration note fills only an empty status slot, so a notice set by the current
            // action is never replaced by it.
            if (string.IsNullOrWhiteSpace(statusNotice) && wasModelMigrated)
            {
                statusNotice = isEn
                    ? $"Legacy saved model \"{savedModel}\" was automatically upgraded to {model}. You can change the scanning model below."
                    : $"Kayıtlı eski model \"{savedModel}\" otomatik olarak {model} sürümüne yükseltildi. Tarama modelini aşağıdan değiştirebilirsiniz.";
                statusIsError = false;
            }
            // Priority order is rulesText, then saved ai_qc.rules, then the built-in prompt. For
            // example, '  x ' becomes 'x'; a null rulesText with saved rules of only spaces trims
            // to empty, and the next line then substitutes the built-in prompt.
            string rules = string.IsNullOrWhiteSpace(rulesText)
                ? (qcCfg.ContainsKey("rules") && qcCfg["rules"] != null
                    ? Convert.ToString(qcCfg["rules"], CultureInfo.InvariantCulture)?.Trim() ?? "Check overlapping notes, tags and dimension values; verify exterior facade 3-tier dimension hierarchy (openings, structural bays, overall building length) and interior room dimensions (ISO 128-30 / DIN 1356); report missing critical annotations, illegible text, titleblock issues and sheet composition problems."
                    : "Check overlapping notes, tags and dimension values; verify exterior facade 3-tier dimension hierarchy (openings, structural bays, overall building length) and interior room dimensions (ISO 128-30 / DIN 1356); report missing critical annotations, illegible text, titleblock issues and sheet composition problems.")
                : rulesText.Trim();
            if (string.IsNullOrEmpty(rules)) rules = "Check overlapping notes, tags and dimension values; verify exterior facade 3-tier dimension hierarchy (openings, structural bays, overall building length) and interior room dimensions (ISO 128-30 / DIN 1356); report missing critical annotations, illegible text, titleblock issues and sheet composition problems.";

            // Unlike the rules text, custom JSON has no built-in default; with nothing passed or
            // saved, the textarea renders empty.
            string customRules = string.IsNullOrWhiteSpace(customRulesJson)
                ? (qcCfg.ContainsKey("custom_rules_json") && qcCfg["custom_rules_json"] != null
                    ? Convert.ToString(qcCfg["custom_rules_json"], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
                    : string.Empty)
                : customRulesJson.Trim();

            // A null list means every category is active, while an empty list leaves all four
            // boxes unchecked. Matching is case-insensitive, so 'ARCH' still checks the
            // architecture box.
            var activeCategorySet = new HashSet<string>(activeCategories ?? QcRulesCore.AllQcCategoryKeys, StringComparer.OrdinalIgnoreCase);
            string bArch = activeCategorySet.Contains("arch") ? "checked" : string.Empty;
            string bStruct = activeCategorySet.Contains("struct") ? "checked" : string.Empty;
            string bMep = activeCategorySet.Contains("mep") ? "checked" : string.Empty;
            string bNaming = activeCategorySet.Contains("naming") ? "checked" : string.Empty;

            // The active model is appended to the options and duplicates are dropped
            // case-insensitively, keeping the first spelling. This way a model missing from the
            // list still appears and is selected: options [a, b] with model 'c' give a, b, c with
            // c selected, and with model 'A' the option keeps the value 'a' but is still marked
            // selected.
            var opts = (availableModels ?? QcRulesCore.DefaultModels).Where(m => !string.IsNullOrWhiteSpace(m));
            var combined = opts.Concat(new[] { model }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var optionsHtml = string.Join(string.Empty, combined.Select(m =>
            {
                string sel = string.Equals(m, model, StringComparison.OrdinalIgnoreCase) ? " selected" : string.Empty;
                string label = QcRulesCore.GetGeminiModelDisplayLabel(m, isEn);
                return $"<option value='{EscapeHtml(m)}'{sel}>{EscapeHtml(label)}</option>";
            }));

            // Badge text follows the credential source reported by AiCredentialStore. The class is
            // red only for the source 'none', and the client script updates both after save, check
            // or delete.
            string keySource = AiCredentialStore.GetCredentialSource("gemini");
            string keyText = keySource == "dpapi"
                ? Localize("DPAPI Anahtarı Kayıtlı", "DPAPI Key Stored")
                : keySource == "environment"
                    ? Localize("Ortam Değişkeni Aktif", "Environment Key Active")
                    : keySource == "session"
                        ? Localize("Oturum Belleğinde Aktif", "Session Key Active")
                        : Localize("API Anahtarı Tanımlı Değil", "API Key Not Configured");

            string keyClass = keySource == "none" ? "qc-key-badge qc-key-none" : "qc-key-badge qc-key-ok";

            // Each template dictionary may lack any of the five keys. A missing value renders as
            // an empty cell, and every value is HTML-encoded before it goes into the table.
            var templates = OfflineQcSourceRules.GetTemplates();
            string templatesTable = string.Join(string.Empty, templates.Select(t =>
            {
                string ruleId = Convert.ToString(t.TryGetValue("id", out object _id) ? _id : "", CultureInfo.InvariantCulture) ?? "";
                string severity = Convert.ToString(t.TryGetValue("severity", out object _sev) ? _sev : "", CultureInfo.InvariantCulture) ?? "";
                string cat = Convert.ToString(t.TryGetValue("category", out object _cat) ? _cat : "", CultureInfo.InvariantCulture) ?? "";
                string desc = Convert.ToString(t.TryGetValue("description", out object _des) ? _des : "", CultureInfo.InvariantCulture) ?? "";
                string rec = Convert.ToString(t.TryGetValue("recommendation", out object _rec) ? _rec : "", CultureInfo.InvariantCulture) ?? "";
                return "<tr>"
                    + $"<td><code>{EscapeHtml(ruleId)}</code></td>"
                    + $"<td><strong>{EscapeHtml(severity)}</strong></td>"
                    + $"<td>{EscapeHtml(cat)}</td>"
                    + $"<td>{EscapeHtml(desc)}<div class='qc-template-rec'>{EscapeHtml(rec)}</div></td>"
                    + "</tr>";
            }));

            // Banners accumulate in a fixed order; an empty statusNotice adds no status banner at
            // all.
            string noticeHtml = string.Empty;
            if (!string.IsNullOrWhiteSpace(statusNotice))
            {
                string noticeCls = statusIsError ? "qc-banner qc-banner-error" : "qc-banner qc-banner-info";
                noticeHtml += $"<div id='qcStudioStatusBanner' class='{noticeCls}' role='status' aria-live='polite'>{EscapeHtml(statusNotice)}</div>";
            }
            // Shown while an AI request awaits consent. The confirm button re-posts run_ai_audit
            // with confirmed:true, which RunAiAudit treats as the go-ahead. The model sits in the
            // element with id qcConfirmModelName so the script's model-change handler can update
            // it live. The message itself is not re-encoded because it carries that markup, so the
            // view name and the model are encoded individually.
            if (!string.IsNullOrWhiteSpace(pendingAiConfirmViewName))
            {
                string modelPlain = pendingAiConfirmModel ?? "gemini-4-hydrogen";
                string modelName = "<code id='qcConfirmModelName'>" + EscapeHtml(modelPlain) + "</code>";
                string confirmMsg = isEn
                    ? $"Send active view/sheet \"{EscapeHtml(pendingAiConfirmViewName)}\" and visible 2D annotation bounds to Google Gemini ({modelName})?"
                    : $"Aktif görünüm/pafta (\"{EscapeHtml(pendingAiConfirmViewName)}\") ve görünür 2B anotasyon koordinatları Google Gemini ({modelName}) servisine gönderilsin mi?";
                noticeHtml += "<div id='qcAiConsentBanner' class='qc-banner qc-banner-confirm'>"
                    + $"<div style='margin-bottom:8px;'><strong>{EscapeHtml(Localize("Gemini AI Gönderim Onayı", "Gemini AI Send Confirmation"))}:</strong> {confirmMsg}</div>"
                    + "<div style='display:flex;gap:8px;flex-wrap:wrap;'>"
                    + $"<button type='button' id='qcConfirmAiSendBtn' class='studio-btn primary qc-ai-run-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','run_ai_audit',{{confirmed:true}})\">{StudioSvgIcons.Icon("cpu", "currentColor", 14)} {EscapeHtml(Localize("Onayla ve Gemini'ye Gönder", "Confirm & Send to Gemini"))}</button>"
                    + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','dismiss_ai_confirm')\">{EscapeHtml(Localize("Vazgeç", "Cancel"))}</button>"
                    + "</div></div>";
            }

            // The dismiss button posts dismiss_ai_confirm, which clears the MCP path and URL
            // together with the AI consent fields, so one action closes either banner.
            if (!string.IsNullOrWhiteSpace(pendingMcpConfigPath))
            {
                string mcpMsg = isEn
                    ? $"pyRevit 7 MCP server ({pendingMcpServerUrl}) is not yet registered in Antigravity config ({pendingMcpConfigPath})."
                    : $"pyRevit 7 MCP sunucusu ({pendingMcpServerUrl}) henüz Antigravity yapılandırmasında kayıtlı değil ({pendingMcpConfigPath}).";
                noticeHtml += "<div id='qcMcpBanner' class='qc-banner qc-banner-confirm'>"
                    + "<div style='margin-bottom:8px;'><strong>Antigravity MCP:</strong> " + EscapeHtml(mcpMsg) + "</div>"
                    + "<div style='display:flex;gap:8px;flex-wrap:wrap;'>"
                    + "<button type='button' id='qcRegisterMcpBtn' class='studio-btn primary' onclick=\"triggerVeltavexToolAction('ai_qc_checker','register_mcp')\">" + EscapeHtml(Localize("Antigravity MCP Kaydet", "Register Antigravity MCP")) + "</button>"
                    + "<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','dismiss_ai_confirm')\">" + EscapeHtml(Localize("Kapat", "Dismiss")) + "</button>"
                    + "</div></div>";
            }

            // The dry-run panel markup comes from AiQcHistoryStore, which is given the same
            // resolved language.
            if (dryRunPreview != null)
            {
                noticeHtml += AiQcHistoryStore.BuildDryRunPanelHtml(dryRunPreview, resolvedLang);
            }

            // The trend panel appears when there is at least one snapshot or a diff, so a diff
            // alone still shows.
            if ((historySnapshots != null && historySnapshots.Any()) || historyDiff != null)
            {
                noticeHtml += AiQcHistoryStore.BuildHistoryTrendPanelHtml(historySnapshots, historyDiff, resolvedLang);
            }

            // Initial UI state values
            string initActiveTab = GetDictString(uiState, "active_tab", "all");
            // Seeds the hidden ui_* inputs from _uiState so the report can restore tab, search,
            // severity, page and scroll. Missing or blank entries fall back to these defaults, for
            // example page '1' and scroll '0'.
            string initSearchQuery = GetDictString(uiState, "search_query", string.Empty);
            string initSeverity = GetDictString(uiState, "severity_filter", "all");
            string initPage = GetDictString(uiState, "page", "1");
            string initScrollY = GetDictString(uiState, "scroll_y", "0");

            string sDeckJs = DeckRuntimeScriptTemplate
                .Replace("__QC_DPAPI_SAVED__", SafeJsLiteral(Localize("DPAPI Anahtarı Kayıtlı", "DPAPI Key Stored")))
                .Replace("__QC_DPAPI_NONE__", SafeJsLiteral(Localize("API Anahtarı Tanımlı Değil", "API Key Not Configured")))
                .Replace("__QC_DPAPI_ERR_EMPTY__", SafeJsLiteral(Localize("Lütfen geçerli bir Gemini API anahtarı girin.", "Please enter a valid Gemini API key.")))
                .Replace("__QC_DPAPI_ERR_SHORT__", SafeJsLiteral(Localize("API anahtarı çok kısa (en az 16 karakter olmalıdır).", "API key looks too short (minimum 16 characters).")))
                .Replace("__QC_DPAPI_ERR_CHARS__", SafeJsLiteral(Localize("API anahtarı boşluk veya geçersiz karakter içeremez.", "API key contains whitespace or unsupported characters.")))
                .Replace("__QC_DPAPI_ERR_FAIL__", SafeJsLiteral(Localize("DPAPI anahtar işlemi başarısız oldu.", "DPAPI credential operation failed.")))
                .Replace("__QC_MODEL_ERR_INVALID__", SafeJsLiteral(Localize("Geçerli bir Gemini model ID girin (ör. gemini-4-hydrogen).", "Enter a valid Gemini model ID (e.g. gemini-4-hydrogen).")));

            // Layout, top to bottom: scoped light and dark styles, hidden UI-state inputs, title,
            // banners, the action strip with its export menu, Revit navigation buttons, category
            // checkboxes, model and rules settings, the credential bar, collapsible rule templates
            // with custom JSON, and the script. Every data-prm-key name here (ai_model, ai_rules,
            // custom_rules_json, qc_arch, qc_struct, qc_mep, qc_naming, qc_sheets, cat_gemini,
            // ui_*) is a name the action payload is read with and that BuildControlRestoreState
            // writes back, so renaming one means renaming it in all three places.
            return "<div class='studio-deck qc-studio-deck qc-no-print'>"
                + "<style id='prm-aiqc-deck-css'>"
                + ".qc-studio-deck{background:var(--prm-surface,#ffffff);border:1px solid var(--prm-border,#cbd5e1);border-radius:12px;padding:16px 18px;margin-bottom:16px;box-shadow:0 4px 12px rgba(15,23,42,0.05);color:var(--prm-text,#0f172a);}"
                + ".qc-deck-title{display:flex;align-items:center;gap:8px;font-size:15px;font-weight:700;color:var(--prm-text,#0f172a);margin-bottom:4px;}"
                + ".qc-deck-sub{font-size:12px;color:var(--prm-text-muted,#475569);margin-bottom:12px;line-height:1.45;}"
                + ".qc-panel-bar,.qc-dpapi-bar,.qc-action-strip{display:flex;flex-wrap:wrap;align-items:center;padding:8px 12px;background:var(--prm-surface-alt,#f8fafc);border:1px solid var(--prm-border,#cbd5e1);border-radius:8px;margin-bottom:10px;color:var(--prm-text,#0f172a);}"
                + ".qc-panel-bar{gap:12px;}"
                + ".qc-dpapi-bar{gap:8px;}"
                + ".qc-action-strip{gap:8px;justify-content:space-between;}"
                + ".qc-action-group{display:flex;flex-wrap:wrap;align-items:center;gap:6px;}"
                + ".qc-panel-title{font-size:12px;font-weight:700;color:var(--prm-text,#1e293b);}"
                + ".qc-cat-label{display:inline-flex;align-items:center;gap:5px;font-size:12px;font-weight:600;color:var(--prm-text,#0f172a);cursor:pointer;}"
                + ".qc-cat-optional{padding:2px 8px;border-radius:999px;border:1px dashed var(--prm-border,#94a3b8);}"
                + ".qc-field-label{display:block;font-size:12px;font-weight:600;color:var(--prm-text-muted,#334155);margin-bottom:4px;}"
                + ".qc-input,.qc-textarea,.qc-textarea-mono,.qc-input-inline{border:1px solid var(--prm-border,#cbd5e1);border-radius:6px;background:var(--prm-surface,#ffffff);color:var(--prm-text,#0f172a);box-sizing:border-box;}"
                + ".qc-input{width:100%;padding:7px 10px;font-size:12.5px;}"
                + ".qc-input-inline{min-width:210px;flex:1;padding:6px 10px;font-size:12px;}"
                + ".qc-textarea{width:100%;padding:7px 10px;font-size:12px;font-family:inherit;}"
                + ".qc-textarea-mono{width:100%;padding:6px 9px;font-size:11.5px;font-family:Consolas,monospace;}"
                + ".qc-key-badge{padding:3px 9px;border-radius:999px;font-size:11px;font-weight:700;display:inline-block;}"
                + ".qc-key-none{background:#fef2f2;color:#991b1b;border:1px solid #fecaca;}"
                + ".qc-key-ok{background:#ecfdf5;color:#065f46;border:1px solid #a7f3d0;}"
                + ".qc-banner{margin-bottom:10px;padding:9px 12px;border-radius:8px;font-size:12px;}"
                + ".qc-banner-info{background:#eff6ff;border:1px solid #bfdbfe;color:#1e3a8a;font-weight:600;}"
                + ".qc-banner-error{background:#fef2f2;border:1px solid #fecaca;color:#991b1b;font-weight:600;}"
                + ".qc-banner-confirm{background:#fffbeb;border:1px solid #fde68a;border-left:4px solid #d97706;color:#78350f;}"
                + ".qc-ai-run-btn{background:#6d28d9 !important;border-color:#5b21b6 !important;color:#ffffff !important;}"
                + ".qc-model-select{font-weight:600;cursor:pointer;}"
                + ".qc-model-badge{display:inline-flex;align-items:center;gap:4px;padding:4px 9px;border-radius:999px;font-size:11.5px;font-weight:600;background:#ede9fe;color:#5b21b6;border:1px solid #ddd6fe;}"
                + ".qc-export-wrap{position:relative;display:inline-block;}"
                + ".qc-export-menu{display:none;position:absolute;right:0;top:calc(100% + 4px);min-width:235px;background:var(--prm-surface,#ffffff);border:1px solid var(--prm-border,#cbd5e1);border-radius:9px;box-shadow:0 10px 26px rgba(15,23,42,0.16);padding:6px;z-index:40;}"
                + ".qc-export-menu.is-open{display:flex;flex-direction:column;gap:4px;}"
                + ".qc-export-item{width:100%;text-align:left;display:flex;align-items:center;gap:7px;padding:7px 10px !important;margin:0 !important;border:1px solid transparent !important;background:transparent !important;color:var(--prm-text,#0f172a) !important;border-radius:6px;font-size:12px;font-weight:600;cursor:pointer;}"
                + ".qc-export-item:hover{background:var(--prm-surface-alt,#f1f5f9) !important;border-color:var(--prm-border,#cbd5e1) !important;}"
                + ".qc-rules-details{margin-top:8px;border:1px solid var(--prm-border,#cbd5e1);border-radius:8px;padding:8px 12px;background:var(--prm-surface-alt,#f8fafc);color:var(--prm-text,#0f172a);}"
                + ".qc-rules-summary{cursor:pointer;font-size:12px;font-weight:700;color:var(--prm-text,#1e293b);}"
                + ".qc-templates-table{width:100%;border-collapse:collapse;font-size:11.5px;margin-bottom:10px;color:var(--prm-text,#0f172a);}"
                + ".qc-templates-table th,.qc-templates-table td{border-bottom:1px solid var(--prm-border,#cbd5e1);padding:6px 8px;text-align:left;}"
                + ".qc-templates-table th{background:#f1f5f9;color:#1e293b;font-weight:700;}"
                + ".qc-template-rec{font-size:11px;color:var(--prm-text-muted,#475569);margin-top:2px;}"
                + ".qc-studio-deck code{background:#f1f5f9;color:#0f172a;padding:1px 5px;border-radius:4px;font-family:Consolas,monospace;font-size:11px;}"
                + "html[data-theme='dark'] .qc-studio-deck,html.prm-dark .qc-studio-deck{background:#0f172a !important;border-color:#334155 !important;color:#f1f5f9 !important;}"
                + "html[data-theme='dark'] .qc-deck-title,html.prm-dark .qc-deck-title,html[data-theme='dark'] .qc-panel-title,html.prm-dark .qc-panel-title,html[data-theme='dark'] .qc-cat-label,html.prm-dark .qc-cat-label,html[data-theme='dark'] .qc-rules-summary,html.prm-dark .qc-rules-summary{color:#f8fafc !important;}"
                + "html[data-theme='dark'] .qc-deck-sub,html.prm-dark .qc-deck-sub,html[data-theme='dark'] .qc-template-rec,html.prm-dark .qc-template-rec{color:#cbd5e1 !important;}"
                + "html[data-theme='dark'] .qc-field-label,html.prm-dark .qc-field-label{color:#e2e8f0 !important;}"
                + "html[data-theme='dark'] .qc-panel-bar,html.prm-dark .qc-panel-bar,html[data-theme='dark'] .qc-dpapi-bar,html.prm-dark .qc-dpapi-bar,html[data-theme='dark'] .qc-action-strip,html.prm-dark .qc-action-strip,html[data-theme='dark'] .qc-rules-details,html.prm-dark .qc-rules-details{background:#182436 !important;border-color:#334155 !important;color:#f1f5f9 !important;}"
                + "html[data-theme='dark'] .qc-export-menu,html.prm-dark .qc-export-menu{background:#111a2b !important;border-color:#334155 !important;}"
                + "html[data-theme='dark'] .qc-export-item,html.prm-dark .qc-export-item{color:#f1f5f9 !important;}"
                + "html[data-theme='dark'] .qc-export-item:hover,html.prm-dark .qc-export-item:hover{background:#1e293b !important;border-color:#475569 !important;}"
                + "html[data-theme='dark'] .qc-rules-details label,html.prm-dark .qc-rules-details label,html[data-theme='dark'] .qc-rules-details summary,html.prm-dark .qc-rules-details summary,html[data-theme='dark'] .qc-templates-table td,html.prm-dark .qc-templates-table td{color:#f1f5f9 !important;border-color:#334155 !important;}"
                + "html[data-theme='dark'] .qc-templates-table th,html.prm-dark .qc-templates-table th{background:#0f172a !important;color:#e2e8f0 !important;border-color:#334155 !important;}"
                + "html[data-theme='dark'] .qc-input,html.prm-dark .qc-input,html[data-theme='dark'] .qc-input-inline,html.prm-dark .qc-input-inline,html[data-theme='dark'] .qc-textarea,html.prm-dark .qc-textarea,html[data-theme='dark'] .qc-textarea-mono,html.prm-dark .qc-textarea-mono{background:#0b1220 !important;color:#f8fafc !important;border-color:#475569 !important;}"
                + "html[data-theme='dark'] .qc-input::placeholder,html.prm-dark .qc-input::placeholder,html[data-theme='dark'] .qc-input-inline::placeholder,html.prm-dark .qc-input-inline::placeholder,html[data-theme='dark'] .qc-textarea::placeholder,html.prm-dark .qc-textarea::placeholder,html[data-theme='dark'] .qc-textarea-mono::placeholder,html.prm-dark .qc-textarea-mono::placeholder{color:#94a3b8 !important;}"
                + "html[data-theme='dark'] .qc-key-none,html.prm-dark .qc-key-none{background:#450a0a !important;color:#fecaca !important;border-color:#dc2626 !important;}"
                + "html[data-theme='dark'] .qc-key-ok,html.prm-dark .qc-key-ok{background:#064e3b !important;color:#a7f3d0 !important;border-color:#10b981 !important;}"
                + "html[data-theme='dark'] .qc-banner-info,html.prm-dark .qc-banner-info{background:#172554 !important;border-color:#2563eb !important;color:#dbeafe !important;}"
                + "html[data-theme='dark'] .qc-banner-error,html.prm-dark .qc-banner-error{background:#450a0a !important;border-color:#dc2626 !important;color:#fecaca !important;}"
                + "html[data-theme='dark'] .qc-banner-confirm,html.prm-dark .qc-banner-confirm{background:#451a03 !important;border-color:#d97706 !important;color:#fde68a !important;}"
                + "html[data-theme='dark'] .qc-model-badge,html.prm-dark .qc-model-badge{background:#2e1065 !important;color:#ddd6fe !important;border-color:#7c3aed !important;}"
                + "html[data-theme='dark'] .qc-studio-deck code,html.prm-dark .qc-studio-deck code{background:#1e293b !important;color:#f8fafc !important;}"
                + "</style>"
                // Hidden UI state inputs
                + $"<input id='qcHidden_ui_active_tab' type='hidden' data-prm-key='ui_active_tab' value='{EscapeHtml(initActiveTab)}'/>"
                + $"<input id='qcHidden_ui_search_query' type='hidden' data-prm-key='ui_search_query' value='{EscapeHtml(initSearchQuery)}'/>"
                + $"<input id='qcHidden_ui_severity_filter' type='hidden' data-prm-key='ui_severity_filter' value='{EscapeHtml(initSeverity)}'/>"
                + $"<input id='qcHidden_ui_page' type='hidden' data-prm-key='ui_page' value='{EscapeHtml(initPage)}'/>"
                + $"<input id='qcHidden_ui_scroll_y' type='hidden' data-prm-key='ui_scroll_y' value='{EscapeHtml(initScrollY)}'/>"
                + $"<div class='qc-deck-title'>{StudioSvgIcons.Icon("shield", "#1763ab", 16)} {EscapeHtml(Localize("Kurumsal BIM Kalite Kontrol (AI + Deterministik QC) & Otomatik Onarım Stüdyosu (AI QC Checker)", "Enterprise BIM Quality Control (AI + Deterministic QC) & Auto-Remediation Studio (AI QC Checker)"))}</div>"
                + $"<div class='qc-deck-sub'>{EscapeHtml(Localize("Mimari, Yapısal, MEP, Yangın/Akustik, ISO 19650 ve Gemini AI görsel çizim/pafta denetimlerini tek merkezden yönetir; yapılandırılmış Dry-Run önizleme ve güvenli kapsam izolasyonu ile onarır.", "Runs Architectural, Structural, MEP, Fire/Acoustic, ISO 19650, and Gemini AI visual drawing audits from one studio with structured Dry-Run previews and strict selection isolation."))}</div>"
                + noticeHtml
                // Action row with export menu
                + "<div class='qc-action-strip'>"
                + "<div class='qc-action-group'>"
                + $"<button type='button' class='studio-btn primary' onclick=\"triggerVeltavexToolAction('ai_qc_checker','run_offline_qc')\">{StudioSvgIcons.Icon("bolt", "currentColor", 14)} {EscapeHtml(Localize("Çevrimdışı QC Çalıştır", "Run Offline QC"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','remediate_dryrun')\">{StudioSvgIcons.Icon("flask", "currentColor", 14)} {EscapeHtml(Localize("Dry-Run Önizle", "Dry-Run Preview"))}</button>"
                + $"<button type='button' class='studio-btn success' onclick=\"triggerVeltavexToolAction('ai_qc_checker','auto_fix')\">{StudioSvgIcons.Icon("spark", "currentColor", 14)} {EscapeHtml(Localize("Seçilileri Onar", "Fix Selected"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','auto_fix_all')\">{StudioSvgIcons.Icon("wrench", "currentColor", 14)} {EscapeHtml(Localize("Tüm Görünümü Onar", "Fix Full View"))}</button>"
                + $"<button type='button' class='studio-btn primary qc-ai-run-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','run_ai_audit')\">{StudioSvgIcons.Icon("cpu", "currentColor", 14)} {EscapeHtml(Localize("Gemini AI Denetim", "Gemini AI Audit"))}</button>"
                + $"<span id='qcActiveModelBadge' class='qc-model-badge' title='{EscapeHtml(Localize("Aktif Gemini tarama modeli", "Active Gemini scanning model"))}'>Model: <strong id='qcActiveModelText'>{EscapeHtml(model)}</strong></span>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','cancel_request')\">{EscapeHtml(Localize("İptal", "Cancel"))}</button>"
                + "</div>"
                + "<div class='qc-action-group'>"
                + "<div class='qc-export-wrap'>"
                + $"<button type='button' id='qcExportMenuBtn' class='studio-btn' onclick=\"(window.__qcToggleExportMenu&&window.__qcToggleExportMenu())\">{StudioSvgIcons.Icon("download", "currentColor", 14)} {EscapeHtml(Localize("Raporlar & Dışa Aktar", "Reports & Export"))}</button>"
                + "<div id='qcExportMenu' class='qc-export-menu'>"
                + $"<button type='button' class='qc-export-item' onclick=\"(window.__qcCloseExportMenu&&window.__qcCloseExportMenu());triggerVeltavexToolAction('ai_qc_checker','export_html')\">{StudioSvgIcons.Icon("book", "currentColor", 14)} {EscapeHtml(Localize("Yazdırılabilir HTML Rapor (.html)", "Printable HTML Report (.html)"))}</button>"
                + $"<button type='button' class='qc-export-item' onclick=\"(window.__qcCloseExportMenu&&window.__qcCloseExportMenu());triggerVeltavexToolAction('ai_qc_checker','export_csv')\">{StudioSvgIcons.Icon("download", "currentColor", 14)} {EscapeHtml(Localize("CSV Tablosu (.csv)", "CSV Table (.csv)"))}</button>"
                + $"<button type='button' class='qc-export-item' onclick=\"(window.__qcCloseExportMenu&&window.__qcCloseExportMenu());triggerVeltavexToolAction('ai_qc_checker','export_xlsx')\">{StudioSvgIcons.Icon("chart", "currentColor", 14)} {EscapeHtml(Localize("Excel Çalışma Kitabı (.xlsx)", "Excel Workbook (.xlsx)"))}</button>"
                + $"<button type='button' class='qc-export-item' onclick=\"(window.__qcCloseExportMenu&&window.__qcCloseExportMenu());triggerVeltavexToolAction('ai_qc_checker','export_bcf')\">{StudioSvgIcons.Icon("layers", "currentColor", 14)} {EscapeHtml(Localize("BCF 2.1 Koordinasyon (.bcfzip)", "BCF 2.1 Topics (.bcfzip)"))}</button>"
                + $"<button type='button' class='qc-export-item' onclick=\"(window.__qcCloseExportMenu&&window.__qcCloseExportMenu());if(window.print)window.print()\">{StudioSvgIcons.Icon("printer", "currentColor", 14)} {EscapeHtml(Localize("Raporu Yazdır (PDF / A4)", "Print Report (PDF / A4)"))}</button>"
                + $"<button type='button' class='qc-export-item' onclick=\"(window.__qcCloseExportMenu&&window.__qcCloseExportMenu());triggerVeltavexToolAction('ai_qc_checker','snapshot_qc')\">{StudioSvgIcons.Icon("chart", "currentColor", 14)} {EscapeHtml(Localize("Anlık Görüntü & Trend Kaydet", "Save Snapshot & Trend"))}</button>"
                + "</div>"
                + "</div>"
                + "</div>"
                + "</div>"
                // Revit Scene Selection Panel
                + "<div class='qc-panel-bar'>"
                + $"<span class='qc-panel-title'>{EscapeHtml(Localize("Revit Görünüm & Seçim:", "Revit View & Selection:"))}</span>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','select_issues')\">{StudioSvgIcons.Icon("target", "currentColor", 14)} {EscapeHtml(Localize("Hatalıları Seç", "Select Issues"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','isolate_issues')\">{StudioSvgIcons.Icon("eye", "currentColor", 14)} {EscapeHtml(Localize("İzole Et", "Isolate"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','sectionbox_issues')\">{StudioSvgIcons.Icon("box", "currentColor", 14)} {EscapeHtml(Localize("3B Kesit Kutusu", "3D Section Box"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','open_view')\">{StudioSvgIcons.Icon("window", "currentColor", 14)} {EscapeHtml(Localize("Görünüşü Aç", "Open View"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','reset_view')\">{StudioSvgIcons.Icon("refresh", "currentColor", 14)} {EscapeHtml(Localize("Görünümü Sıfırla", "Reset View"))}</button>"
                + "</div>"
                // Category filter panel
                + "<div class='qc-panel-bar'>"
                + $"<span class='qc-panel-title'>{EscapeHtml(Localize("Denetim Kategorileri:", "Audit Categories:"))}</span>"
                + $"<label class='qc-cat-label'><input type='checkbox' data-prm-key='qc_arch' name='cat_arch' {bArch}/> {EscapeHtml(Localize("Mimari (Mahal / Kapı / Yangın)", "Arch (Rooms / Doors / Fire)"))}</label>"
                + $"<label class='qc-cat-label'><input type='checkbox' data-prm-key='qc_struct' name='cat_struct' {bStruct}/> {EscapeHtml(Localize("Statik (Duvar / Koordinasyon)", "Struct (Walls / Envelope)"))}</label>"
                + $"<label class='qc-cat-label'><input type='checkbox' data-prm-key='qc_mep' name='cat_mep' {bMep}/> {EscapeHtml(Localize("MEP (Bağlantı / Kanal / Boru)", "MEP (Connectivity / Systems)"))}</label>"
                + $"<label class='qc-cat-label'><input type='checkbox' data-prm-key='qc_naming' name='cat_iso' {bNaming}/> {EscapeHtml(Localize("ISO 19650 & Adlandırma", "ISO 19650 & Naming"))}</label>"
                + $"<label class='qc-cat-label qc-cat-optional'><input type='checkbox' data-prm-key='qc_sheets' name='cat_sheets' {(includeSheetViewportAudit ? "checked" : "")}/> {EscapeHtml(Localize("Pafta & Viewport (Opsiyonel / Ağır)", "Sheets & Viewports (Optional / Heavy)"))}</label>"
                + $"<label class='qc-cat-label'><input type='checkbox' data-prm-key='cat_gemini' name='cat_gemini' {(includeAi ? "checked" : "")}/> {EscapeHtml(Localize("Gemini AI & Özel Kurallar", "Gemini AI & Custom Rules"))}</label>"
                + $"<button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','filter_results')\">{EscapeHtml(Localize("Kategorileri Uygula", "Apply Filters"))}</button>"
                + "</div>"
                // Settings panel: model, rules, presets
                + "<div style='display:grid;grid-template-columns:1fr 2fr;gap:12px;margin-bottom:10px;'>"
                + "<div>"
                + $"<label class='qc-field-label' for='qcGeminiModelSelect'>{EscapeHtml(Localize("Gemini Tarama Modeli Seçimi:", "Gemini Scanning Model:"))}</label>"
                + $"<select id='qcGeminiModelSelect' data-prm-key='ai_model' class='qc-input qc-model-select' onchange=\"window.__qcOnModelChanged&&window.__qcOnModelChanged(this.value)\">{optionsHtml}</select>"
                + $"<div style='display:flex;gap:6px;align-items:center;margin-top:6px;'><input id='qcGeminiCustomModelInput' type='text' placeholder='{EscapeHtml(Localize("Özel Model ID girin (örn: gemini-4-carbon)...", "Enter Custom Model ID (e.g. gemini-4-carbon)..."))}' class='qc-input' style='flex:1;min-width:140px;padding:5px 8px;font-size:11.5px;'/><button type='button' id='qcApplyCustomModelBtn' class='studio-btn' onclick=\"window.__qcApplyCustomModel()\" style='padding:4px 10px;font-size:11.5px;white-space:nowrap;'>{EscapeHtml(Localize("Uygula", "Apply"))}</button></div>"
                + $"<div style='display:flex;gap:6px;flex-wrap:wrap;margin-top:7px;'><button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','fetch_models')\" style='padding:4px 8px;font-size:11.5px;'>{EscapeHtml(Localize("Canlı Modelleri Çek", "Fetch Live Models"))}</button><button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','mcp_status')\" style='padding:4px 8px;font-size:11.5px;'>Antigravity MCP</button><button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','preset_iso')\" style='padding:4px 8px;font-size:11.5px;'>{EscapeHtml(Localize("Şablon: ISO 128", "Preset: ISO 128"))}</button><button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','preset_sheet')\" style='padding:4px 8px;font-size:11.5px;'>{EscapeHtml(Localize("Şablon: Pafta", "Preset: Sheet"))}</button><button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','preset_mep')\" style='padding:4px 8px;font-size:11.5px;'>{EscapeHtml(Localize("Şablon: MEP", "Preset: MEP"))}</button></div>"
                + "</div>"
                + "<div>"
                + $"<label class='qc-field-label'>{EscapeHtml(Localize("Kalite Kontrol Kuralları (AI Prompt):", "Quality Control Rules (AI Prompt):"))}</label>"
                + $"<textarea data-prm-key='ai_rules' rows='3' class='qc-textarea'>{EscapeHtml(rules)}</textarea>"
                + "</div>"
                + "</div>"
                // DPAPI credential bar
                + "<div class='qc-dpapi-bar'>"
                + "<input type='hidden' data-prm-key='ai_service' value='gemini'/>"
                + $"<span class='qc-panel-title' style='display:inline-flex;align-items:center;gap:5px;'>{StudioSvgIcons.Icon("key", "#1763ab", 14)} {EscapeHtml(Localize("Gemini DPAPI Anahtarı:", "Gemini DPAPI Key:"))}</span>"
                + $"<input id='qcGeminiKeyInput' type='password' autocomplete='off' placeholder='{EscapeHtml(Localize("AIza... yeni API anahtarını girin", "Enter AIza... Gemini API key"))}' class='qc-input-inline'/>"
                + $"<span id='qcKeyStatusBadge' class='{keyClass}'>{EscapeHtml(keyText)}</span>"
                + $"<button type='button' class='studio-btn' onclick=\"window.__qcSaveDpapiKey()\">{EscapeHtml(Localize("DPAPI Kaydet", "Save DPAPI"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"window.__qcCheckDpapiKey()\">{EscapeHtml(Localize("DPAPI Kontrol", "Check DPAPI"))}</button>"
                + $"<button type='button' class='studio-btn' onclick=\"window.__qcClearDpapiKey()\">{EscapeHtml(Localize("DPAPI Sil", "Clear DPAPI"))}</button>"
                + "</div>"
                // Collapsible details: Rule Templates & Custom JSON Rules
                + "<details class='qc-rules-details'>"
                + $"<summary class='qc-rules-summary'>{EscapeHtml(Localize($"Çevrimdışı Kural Şablonları ({templates.Count}) & Özel Parametre Kuralı (JSON)", $"Offline Rule Templates ({templates.Count}) & Custom Parameter Rules (JSON)"))}</summary>"
                + "<div style='margin-top:8px;'>"
                + $"<table class='qc-templates-table'><thead><tr><th>{EscapeHtml(Localize("Kural Kodu", "Rule Code"))}</th><th>{EscapeHtml(Localize("Önem", "Severity"))}</th><th>{EscapeHtml(Localize("Disiplin / Kategori", "Discipline / Category"))}</th><th>{EscapeHtml(Localize("Açıklama & Öneri", "Description & Recommendation"))}</th></tr></thead><tbody>{templatesTable}</tbody></table>"
                + $"<label class='qc-field-label' style='font-size:11.5px;'>{EscapeHtml(Localize("Özel Kural JSON Dizisi (opsiyonel — örn: [{\"rule_id\":\"QC-CUST-1\",\"title\":\"Kapı Yangın Sınıfı\",\"target_category\":\"Doors\",\"parameter_name\":\"Fire Rating\",\"operator\":\"not_empty\",\"severity\":\"High\"}]):", $"Custom Rule JSON Array (optional — e.g. [{{\"rule_id\":\"QC-CUST-1\",\"title\":\"Door Fire Rating\",\"target_category\":\"Doors\",\"parameter_name\":\"Fire Rating\",\"operator\":\"not_empty\",\"severity\":\"High\"}}]):"))}</label>"
                + $"<textarea data-prm-key='custom_rules_json' rows='2' class='qc-textarea-mono'>{EscapeHtml(customRules)}</textarea>"
                + $"<div style='margin-top:6px;display:flex;gap:8px;'><button type='button' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','evaluate_custom_rules')\">{StudioSvgIcons.Icon("play", "currentColor", 14)} {EscapeHtml(Localize("Özel Kuralları Değerlendir", "Evaluate Custom Rules"))}</button></div>"
                + "</div>"
                + "</details>"
                + sDeckJs
                + "</div>";
        }

        /// <summary>
        /// The opening render runs no QC scan. It restores the AI and sheet toggles and the
        /// category filters from the AiQcChecker settings, loads this document's on-disk history,
        /// clears the cached result and diff, and renders the page in standby.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            ctx.ValidateActiveDocument();
            ctx.ThrowIfCancelled();
            var doc = ctx.Doc;
            bool isEn = IsEn(ThemeShell.GetUiLanguage("tr"));
            ctx.ReportProgress(15, 100, isEn ? "Loading AI QC Checker Studio (Fast Standby)..." : "AI QC Checker Studio hızlı açılış hazırlanıyor...");

            var specCfg = UserConfig.LoadSettings("AiQcChecker");
            // A missing or null cat_gemini leaves AI on, and an unrecognized stored word also
            // keeps it on through GetBoolSetting's fallback; cat_sheets is on only when a stored
            // value reads as true.
            _includeAi = !specCfg.TryGetValue("cat_gemini", out object catGemini) || catGemini == null || GetBoolSetting(catGemini, true);
            _includeSheetViewportAudit = specCfg.TryGetValue("cat_sheets", out object catSheets) && GetBoolSetting(catSheets, false);
            var savedFilters = LoadSavedCategoryKeys(specCfg);

            // History is stored per document under a key built from the title and path, so each
            // model shows its own trend.
            LoadPersistedHistory(doc);
            _lastHistoryDiff = null;
            _hasRunOfflineQc = false;
            _cachedOfflineQc = null;

            ctx.ReportProgress(95, 100, isEn ? "Rendering AI QC Checker Studio (Standby)..." : "AI QC Checker Studio bekleme ekranı oluşturuluyor...");

            return BuildFullStudioHtml(ctx, null, CombinedSupplementIssues(), null, null, savedFilters);
        }

        /// <summary>
        /// Only OperationCanceledException is turned into a JSON reply, with ok false and cancelled
        /// true, and its message is kept as the next banner; a blank message gets a localized
        /// default. Any other exception goes to the caller.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            string lang = ThemeShell.GetUiLanguage("tr");
            bool isEn = IsEn(lang);
            try
            {
                return ExecuteStudioActionCore(ctx, subAction, payload, lang, isEn);
            }
            catch (OperationCanceledException ex)
            {
                string cancelMessage = string.IsNullOrWhiteSpace(ex.Message) ? (isEn ? "Operation cancelled by user." : "İşlem kullanıcı tarafından iptal edildi.") : ex.Message;
                _lastStatusNotice = cancelMessage;
                _lastStatusIsError = false;
                return Json.Serialize(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = cancelMessage
                });
            }
        }

        /// <summary>
        /// Dispatches on the trimmed, lower-cased action name. The first matching branch returns,
        /// and an unmatched name ends in ArgumentException. Most branches re-render with the
        /// payload's model, rules, categories and custom JSON so that edited controls keep their
        /// values.
        /// </summary>
        private string ExecuteStudioActionCore(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload, string lang, bool isEn)
        {
            ctx.ValidateActiveDocument();
            ctx.ThrowIfCancelled();
            // UI state is captured before any branch, including cancel and refusals, so the next
            // render restores the latest tab, page and scroll position.
            UpdateUiState(payload);
            string action = (subAction ?? string.Empty).Trim().ToLowerInvariant();
            var doc = ctx.Doc;
            var uiDoc = ctx.UiDoc;
            // activeView is null when there is no document; branches that need a view check for
            // that themselves.
            var activeView = doc?.ActiveView;

            // Handled ahead of the busy check so that Cancel is accepted while an AI request is in
            // flight. It only sets the flag that the request's cancellation check and callbacks
            // read; the reply says whether anything was actually running.
            if (action == "cancel_request")
            {
                _cancelRequested = true;
                return Json.Serialize(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["ok"] = true,
                    ["message"] = _aiBusy
                        ? (isEn ? "Cancelling AI request; results will not be applied." : "AI isteği iptal ediliyor; sonuçlar uygulanmayacak.")
                        : (isEn ? "No pending AI request." : "Bekleyen AI isteği yok.")
                });
            }

            // Every other action is refused while an AI review runs, so the caches its callback
            // will overwrite are not changed underneath it.
            if (_aiBusy)
            {
                throw new InvalidOperationException(isEn
                    ? "An AI request is currently running. Wait for completion or cancel it first."
                    : "AI isteği sürüyor. Önce tamamlanmasını bekleyin veya isteği iptal edin.");
            }

            // Payload overrides. GetPayloadString returns null for missing or blank values, which
            // the renderers treat as 'use the saved value or the default'.
            var activeCategories = QcRulesCore.NormalizeQcCategoryFilters(payload);
            string modelOverride = GetPayloadString(payload, "ai_model");
            string rulesOverride = GetPayloadString(payload, "ai_rules");
            string customRulesJson = GetPayloadString(payload, "custom_rules_json");
            string repairScope = (GetPayloadString(payload, "repair_scope") ?? string.Empty).ToLowerInvariant();

            // cat_gemini accepts a bool or one of 1, true, yes, on; any other value turns AI off,
            // unlike GetBoolSetting, which would keep its fallback. It is applied before branching
            // so every render and export in this call sees the new toggle.
            if (payload.TryGetValue("cat_gemini", out object catGemini)) _includeAi = (catGemini is bool b2) ? b2 : new[] { "1", "true", "yes", "on" }.Contains(Convert.ToString(catGemini, CultureInfo.InvariantCulture)?.ToLowerInvariant());
            // qc_sheets takes priority; cat_sheets is looked up only when qc_sheets is absent,
            // because the || short-circuits.
            if (payload.TryGetValue("qc_sheets", out object qcSheets) || payload.TryGetValue("cat_sheets", out qcSheets))
                _includeSheetViewportAudit = GetBoolSetting(qcSheets, false);

            // Drops the preview and its stored plan, so a later apply_dryrun has nothing to replay
            // and plans again from the payload.
            if (action == "dismiss_dryrun")
            {
                ClearDryRunState();
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            if (action == "dismiss_ai_confirm")
            {
                _pendingAiConfirmViewName = null;
                _pendingAiConfirmModel = null;
                _pendingMcpConfigPath = null;
                _pendingMcpServerUrl = null;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Saves the new filters and re-renders the cached results through the category filter;
            // no scan is run.
            if (action == "filter_results")
            {
                SaveStudioPreferences(modelOverride, rulesOverride, null, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // The preset text replaces the rules both in settings and in this render. The label is
            // saved as last_rules_preset and upper-cased for the banner, so preset_mep shows
            // 'MEP'.
            if (action == "preset_iso" || action == "preset_sheet" || action == "preset_mep")
            {
                string presetRules = action == "preset_iso"
                    ? "Check overlapping notes, tags and dimension values (ISO 128-30 / DIN 1356 / TS 88); verify 3-tier exterior facade dimension hierarchy (openings, bays, overall), check missing interior room clear/wall-thickness chains, and report crowded or duplicate annotations."
                    : action == "preset_sheet"
                    ? "Audit sheet composition, titleblock margins, viewport alignment, missing room tags, untagged doors/windows, illegible overlapping text notes, and inconsistent typography."
                    : "Audit MEP and fire-stopping coordination annotations: check missing sleeve/penetration tags, missing fire damper ratings (NFPA 80/90A), overlapping duct/pipe size tags, and missing invert elevations.";
                string labelPreset = action == "preset_iso" ? "iso" : action == "preset_sheet" ? "sheet" : "mep";
                SaveStudioPreferences(modelOverride, presetRules, labelPreset, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);
                _lastStatusNotice = (isEn ? "Rule preset applied: " : "Kural şablonu uygulandı: ") + labelPreset.ToUpperInvariant();
                _lastStatusIsError = false;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, presetRules, activeCategories, customRulesJson);
            }

            // Changes nothing; it shows a hint and the credential source text so the user sees
            // where the active key comes from.
            if (action == "api_key")
            {
                _lastStatusNotice = (isEn ? "Manage your Gemini API key directly in the DPAPI key bar above. " : "Gemini API anahtarınızı doğrudan yukarıdaki DPAPI anahtar çubuğundan yönetin. ") + AiCredentialStore.CredentialSourceText("gemini");
                _lastStatusIsError = false;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Asks for the MCP registration of a fixed local server address. When it is both
            // installed and enabled, the pending banner is cleared; otherwise the config path and
            // URL are stored, which makes the deck show the register banner.
            if (action == "mcp_status")
            {
                var mcpStatus = AiQcCheckerService.AntigravityMcpStatus("http://localhost:48884/mcp/");
                if (mcpStatus.Installed && mcpStatus.Enabled)
                {
                    _pendingMcpConfigPath = null;
                    _pendingMcpServerUrl = null;
                    _lastStatusNotice = isEn
                        ? $"Antigravity MCP active: {mcpStatus.ServerUrl} ({mcpStatus.ConfigPath})"
                        : $"Antigravity MCP aktif: {mcpStatus.ServerUrl} ({mcpStatus.ConfigPath})";
                    _lastStatusIsError = false;
                }
                else
                {
                    _pendingMcpConfigPath = mcpStatus.ConfigPath;
                    _pendingMcpServerUrl = mcpStatus.ServerUrl;
                    _lastStatusNotice = isEn
                        ? "Antigravity MCP is not registered yet (" + mcpStatus.ConfigPath + "). Use the banner below to register it."
                        : "Antigravity MCP henüz kayıtlı değil (" + mcpStatus.ConfigPath + "). Kaydetmek için aşağıdaki onay bandını kullanın.";
                    _lastStatusIsError = false;
                }
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Registration clears the pending banner fields even before the result is shown, so
            // the register banner does not come back on the next render.
            if (action == "register_mcp")
            {
                var reg = AiQcCheckerService.RegisterAntigravityMcp("http://localhost:48884/mcp/", "pyrevit");
                _pendingMcpConfigPath = null;
                _pendingMcpServerUrl = null;
                _lastStatusNotice = isEn ? ("Antigravity MCP registered: " + reg.ConfigPath) : ("Antigravity MCP kaydedildi: " + reg.ConfigPath);
                _lastStatusIsError = false;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // The two branches that reach the studio window run as local functions, so this method
            // itself loads no WPF type and runs wherever the window does not.
            if (action == "fetch_models") return FetchModels();
            // The asynchronous path needs both an open studio window and the Revit dispatcher;
            // otherwise the fetch runs inline and blocks this call. Control values are captured up
            // front so the page re-rendered later restores them.
            string FetchModels()
            {
                string apiKey = AiCredentialStore.GetApiKey("gemini");
                var win = FindStudioWindow();
                var capturedUiState = BuildControlRestoreState(modelOverride, rulesOverride, activeCategories, customRulesJson);
                if (win != null && ctx.RunOnRevitThread != null)
                {
                    var bgThread = new Thread(() =>
                    {
                        var fetchResult = GeminiClient.FetchAvailableModelsDetailed(apiKey, 10);
                        var models = fetchResult.Models;
                        // Keeps the requested model only if it is not deprecated and appears in
                        // the fetched list, compared case-insensitively. Otherwise it takes the
                        // first fetched model, and the built-in id when the list is empty. For
                        // example, override 'x' with fetched [a, b] gives 'a'.
                        string chosen = !string.IsNullOrWhiteSpace(modelOverride) && !QcRulesCore.IsDeprecatedGeminiModel(modelOverride)
                            && models.Contains(modelOverride, StringComparer.OrdinalIgnoreCase)
                            ? modelOverride.Trim()
                            : (models.FirstOrDefault() ?? "gemini-4-hydrogen");

                        // Cached fields and the page are touched only on the window's dispatcher
                        // thread; if the handler was disposed or the window closed meanwhile, the
                        // fetched list is dropped.
                        win.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_disposed || !win.IsLoaded) return;
                            try
                            {
                            _availableModels = models;
                            SaveStudioPreferences(chosen, rulesOverride, null, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);
                            // A fallback list that comes with an error message counts as a
                            // failure: the default models stay selectable, but the banner and
                            // status bar show the error.
                            if (fetchResult.UsedFallback && !string.IsNullOrWhiteSpace(fetchResult.ErrorMessage))
                            {
                                _lastStatusNotice = isEn
                                    ? "Live Gemini model fetch failed (default models kept): " + fetchResult.ErrorMessage
                                    : "Canlı Gemini modelleri çekilemedi (varsayılan liste korundu): " + fetchResult.ErrorMessage;
                                _lastStatusIsError = true;
                                win.StatusBar?.SetError(_lastStatusNotice);
                                PublishOperationOutcomeToJs(win, "error", _lastStatusNotice, 100);
                            }
                            else
                            {
                                _lastStatusNotice = isEn ? $"{models.Count} live Gemini models updated (selected: {chosen})." : $"{models.Count} canlı Gemini modeli güncellendi (seçili: {chosen}).";
                                _lastStatusIsError = false;
                                win.StatusBar?.SetCompleted(_lastStatusNotice);
                                PublishOperationOutcomeToJs(win, "completed", _lastStatusNotice, 100);
                            }

                            // The chosen model goes into the restore state so the page selects it
                            // instead of the value captured before the fetch.
                            capturedUiState["ai_model"] = chosen;
                            string freshHtml = BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), chosen, rulesOverride, activeCategories, customRulesJson);
                            win.UpdateStudioHtml(freshHtml, capturedUiState);
                            }
                            catch (Exception uiEx)
                            {
                                win.StatusBar?.SetError(uiEx.Message);
                                PublishOperationOutcomeToJs(win, "error", uiEx.Message, 100);
                            }
                        }));
                    })
                    {
                        // A background thread, so an unfinished fetch does not keep the process
                        // alive once the host exits.
                        IsBackground = true,
                        Name = "Veltavex.AiQc.FetchModels"
                    };
                    bgThread.Start();

                    // Returned at once; the real outcome arrives later through the status bar, the
                    // script alert and a full page update.
                    return Json.Serialize(new Dictionary<string, object>
                    {
                        ["handled"] = true,
                        ["ok"] = true,
                        ["message"] = isEn ? "Querying live Gemini models in background..." : "Canlı Gemini modelleri arka planda sorgulanıyor..."
                    });
                }
                else
                {
                    // The synchronous fallback applies the same model choice and preferences, but
                    // returns the rendered page directly and reports through the banner only.
                    var fetchResult = GeminiClient.FetchAvailableModelsDetailed(apiKey, 10);
                    _availableModels = fetchResult.Models;
                    string chosen = !string.IsNullOrWhiteSpace(modelOverride) && !QcRulesCore.IsDeprecatedGeminiModel(modelOverride) && fetchResult.Models.Contains(modelOverride, StringComparer.OrdinalIgnoreCase)
                        ? modelOverride.Trim()
                        : (fetchResult.Models.FirstOrDefault() ?? "gemini-4-hydrogen");
                    SaveStudioPreferences(chosen, rulesOverride, null, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);
                    if (fetchResult.UsedFallback && !string.IsNullOrWhiteSpace(fetchResult.ErrorMessage))
                    {
                        _lastStatusNotice = isEn
                            ? "Live Gemini model fetch failed: " + fetchResult.ErrorMessage
                            : "Canlı Gemini modelleri çekilemedi: " + fetchResult.ErrorMessage;
                        _lastStatusIsError = true;
                    }
                    else
                    {
                        _lastStatusNotice = isEn ? $"{fetchResult.Models.Count} Gemini models updated." : $"{fetchResult.Models.Count} Gemini modeli güncellendi.";
                        _lastStatusIsError = false;
                    }
                    return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), chosen, rulesOverride, activeCategories, customRulesJson);
                }
            }

            // Saves preferences and discards any dry-run plan, since that plan was built against
            // the previous findings. It then runs the deterministic scan with progress capped at
            // 92, leaving 92 to 100 for the steps after it, and appends a persisted snapshot that
            // refreshes the trend diff.
            if (action == "offline_qc" || action == "run_offline_qc" || action == "refresh")
            {
                SaveStudioPreferences(modelOverride, rulesOverride, null, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);
                ClearDryRunState();

                Action<int, int, string> offlineProgress = (cur, tot, msg) => ctx.ReportProgress(Math.Min(92, cur), 100, msg);
                Func<bool> offlineCancel = () => ctx.IsCancelled;
                var categoryFilter = BuildCategoryFilterDict(activeCategories, _includeSheetViewportAudit);
                // The filter dictionary uses the qc_arch, qc_struct, qc_mep, qc_naming and
                // qc_sheets keys built by BuildCategoryFilterDict.
                _cachedOfflineQc = AiQcCheckerService.RunDeterministicDocumentQc(doc, activeView, null, offlineProgress, offlineCancel, categoryFilter);
                _hasRunOfflineQc = true;
                // If cancellation is noticed only at this check, the scan result stays cached, but
                // no snapshot or completion banner is recorded, because the exception skips them.
                ctx.ThrowIfCancelled();

                if (doc != null)
                {
                    RecordPersistentSnapshot(doc, _cachedOfflineQc);
                }

                _lastStatusNotice = isEn ? $"Offline QC completed: {_cachedOfflineQc.Summary.TotalIssues} finding(s) (Score {_cachedOfflineQc.Summary.QcScore:0.0})." : $"Çevrimdışı QC tamamlandı: {_cachedOfflineQc.Summary.TotalIssues} bulgu (Skor {_cachedOfflineQc.Summary.QcScore:0.0}).";
                _lastStatusIsError = false;

                ctx.ReportProgress(96, 100, isEn ?  "Updating QC report..." : "QC raporu güncelleniyor...");
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Reuses the cached result when there is one and scans only if none exists, mapping
            // scan progress into 25 to 90: step 1 of 4 gives 25 + round(16.25) = 41. With a
            // document, the snapshot is appended on disk. Without one, it is diffed against
            // _previousSnapshot and kept only in memory.
            if (action == "snapshot_qc")
            {
                ctx.ReportProgress(25, 100, isEn ? "Preparing QC snapshot..." : "QC anlık görüntüsü hazırlanıyor...");
                if (_cachedOfflineQc == null)
                {
                    Action<int, int, string> progress = (cur, tot, msg) => ctx.ReportProgress(25 + (int)Math.Round(65d * cur / Math.Max(1, tot)), 100, msg);
                    Func<bool> cancel = () => ctx.IsCancelled;
                    _cachedOfflineQc = AiQcCheckerService.RunDeterministicDocumentQc(doc, activeView, null, progress, cancel, BuildCategoryFilterDict(activeCategories, _includeSheetViewportAudit));
                    _hasRunOfflineQc = true;
                }
                ctx.ThrowIfCancelled();
                if (doc != null)
                {
                    RecordPersistentSnapshot(doc, _cachedOfflineQc);
                }
                else
                {
                    var snapshot = QcRulesCore.CreateHistorySnapshot(_cachedOfflineQc, string.Empty);
                    _lastHistoryDiff = QcRulesCore.ComputeHistoryDiff(_previousSnapshot, snapshot);
                    _previousSnapshot = snapshot;
                    _historySnapshots.Add(snapshot);
                }
                _lastStatusNotice = isEn ? $"QC snapshot persisted ({_historySnapshots.Count} total record(s)) and trend diff updated." : $"QC anlık görüntüsü diske kaydedildi (toplam {_historySnapshots.Count} kayıt) ve trend farkı güncellendi.";
                _lastStatusIsError = false;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Evaluates user JSON rules against parameter values read from elements. Preferences
            // are saved first so the JSON text survives even when it turns out to be invalid.
            if (action == "evaluate_custom_rules")
            {
                SaveStudioPreferences(modelOverride, rulesOverride, null, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);
                var customRules = ParseCustomRules(customRulesJson);
                // An empty parse covers invalid JSON, a non-array value and arrays whose entries
                // all lack a parameter name.
                if (customRules.Count == 0)
                {
                    return JsonFailure(isEn ? "Enter a valid custom rule JSON array." : "Geçerli bir özel kural JSON dizisi girin.");
                }

                // Rows come from the active view, or the whole document when there is no view, and
                // are capped at 4000.
                var elements = CollectCustomRuleElements(ctx, doc, activeView, customRules);
                ctx.ThrowIfCancelled();
                // Replaces the earlier custom findings. A blank title falls back to the rule id so
                // every row has a readable label.
                _cachedCustomIssues = QcRulesCore.EvaluateCustomRules(customRules, elements);
                foreach (var issue in _cachedCustomIssues)
                {
                    if (string.IsNullOrWhiteSpace(issue.Title)) issue.Title = issue.RuleId;
                    issue.Source = "Custom QC";
                }

                _lastStatusNotice = isEn ? $"Evaluated {customRules.Count} custom rule(s) across {elements.Count} filtered element(s); found {_cachedCustomIssues.Count} issue(s)." : $"{customRules.Count} özel kural {elements.Count} filtrelenmiş eleman üzerinde çalıştırıldı; {_cachedCustomIssues.Count} bulgu bulundu.";
                _lastStatusIsError = false;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Builds a remediation plan without changing the model. It needs a prior offline scan
            // because the dry-run replaces the findings-based workflow only in preview, not the
            // scan itself.
            if (action == "remediate_dryrun")
            {
                if (doc == null) return JsonFailure(isEn ? "An active Revit document is required." : "Aktif Revit dökümanı gerekli.");
                if (!_hasRunOfflineQc && _cachedOfflineQc == null)
                {
                    _lastStatusNotice = isEn
                        ? "Run 'Run Offline QC' scan first before building a Dry-Run remediation plan."
                        : "Dry-Run onarım planı hazırlamadan önce lütfen 'Çevrimdışı QC Çalıştır' taramasını başlatın.";
                    _lastStatusIsError = false;
                    return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
                }

                // With no selected_row_ids key, the whole view is planned. A key with ids, such as
                // '12,34', limits the plan to those rows. A key that is blank, '__NONE__' or
                // yields no valid id is refused unless repair_scope is 'all'.
                var (selPayload, selAll, selIds) = ParseSelectionState(payload);
                bool fullScope = repairScope == "all" || (!selPayload && selIds.Count == 0);
                if (!fullScope && (selAll || (selPayload && selIds.Count == 0)))
                {
                    return JsonFailure(isEn ? "Select at least one finding row for preview." : "Önizleme için tablodan en az bir bulgu satırı seçin.");
                }

                ctx.ReportProgress(20, 100, isEn ? "Building structured Dry-Run remediation plan..." : "Yapılandırılmış Dry-Run onarım planı hazırlanıyor...");
                // A selection uses the selection planner with those ids; the full scope uses the
                // whole-view planner.
                var plan = !fullScope && selIds.Count > 0
                    ? AiQcCheckerService.PlanDocumentRemediationForSelection(doc, activeView, selIds, null)
                    : AiQcCheckerService.PlanDocumentRemediation(doc, activeView, null);
                ctx.ThrowIfCancelled();

                _lastDryRunPlan = plan;
                _lastDryRunFullScope = fullScope;
                _lastDryRunSelectedIds = fullScope ? new List<long>() : selIds.ToList();
                // Stored alongside the plan so that apply_dryrun can replay exactly this scope,
                // and so the preview panel renders on each later re-render until it is cleared.
                _lastDryRunPreview = AiQcHistoryStore.BuildDryRunPreview(plan, fullScope, _lastDryRunSelectedIds, lang);

                _lastStatusNotice = _lastDryRunPreview.HasRemediableItems
                    ? (isEn ? $"Dry-Run ready: {_lastDryRunPreview.TotalCandidateElements} target(s). Review and click Approve & Apply." : $"Dry-Run hazır: {_lastDryRunPreview.TotalCandidateElements} hedef. İnceleyip Onayla ve Uygula düğmesine tıklayın.")
                    : _lastDryRunPreview.Note;
                _lastStatusIsError = false;

                // Guarantees a non-null result for rendering, which also keeps the report out of
                // standby mode.
                if (_cachedOfflineQc == null) _cachedOfflineQc = new OfflineQcEvaluationResult();
                ctx.ReportProgress(95, 100, isEn ? "Updating preview report..." : "Önizleme raporu güncelleniyor...");
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // auto_fix and auto_fix_selected work from the row selection, auto_fix_all from the
            // whole view, and apply_dryrun replays the stored plan. Nothing is written unless
            // confirmed is true or the action is apply_dryrun; an unconfirmed request becomes a
            // dry-run preview instead.
            if (action == "auto_fix" || action == "auto_fix_selected" || action == "auto_fix_all" || action == "apply_dryrun")
            {
                if (doc == null) return JsonFailure(isEn ? "An active Revit document is required." : "Aktif Revit dökümanı gerekli.");
                
                bool applyExistingDryrun = action == "apply_dryrun";
                // A stored plan lets apply_dryrun proceed even without a cached scan; every other
                // path needs a prior offline QC run.
                if (!_hasRunOfflineQc && _cachedOfflineQc == null && !(applyExistingDryrun && _lastDryRunPlan != null))
                {
                    _lastStatusNotice = isEn
                        ? "Run 'Run Offline QC' scan first before repairing issues."
                        : "Bulguları onarmadan önce lütfen 'Çevrimdışı QC Çalıştır' taramasını başlatın.";
                    _lastStatusIsError = false;
                    return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
                }

                bool confirmed = applyExistingDryrun || GetPayloadBool(payload, "confirmed");
                RemediationPlan plan;
                bool fullPlanRequested;
                List<long> scopedSelection;

                // Replays the previewed plan together with its scope, so the rows ticked now do
                // not matter.
                if (applyExistingDryrun && _lastDryRunPlan != null)
                {
                    fullPlanRequested = _lastDryRunFullScope;
                    scopedSelection = _lastDryRunSelectedIds.ToList();
                    plan = _lastDryRunPlan;
                }
                else
                {
                    var (selPayload, selAll, selIds) = ParseSelectionState(payload);
                    fullPlanRequested = action == "auto_fix_all" || repairScope == "all";
                    // && binds tighter than ||, so rows are refused when the selection is
                    // explicitly empty, and auto_fix_selected also needs at least one id even when
                    // no selection key was sent.
                    if (!fullPlanRequested && (selAll || (selPayload && selIds.Count == 0 || action == "auto_fix_selected" && selIds.Count == 0)))
                    {
                        return JsonFailure(isEn ? "No finding rows selected. Check at least one row or use 'Fix Full View'." : "Hiçbir bulgu satırı seçilmedi. Önce tablodan satır işaretleyin veya 'Tüm Görünümü Onar' düğmesini kullanın.");
                    }

                    scopedSelection = fullPlanRequested ? new List<long>() : selIds.ToList();
                    // When no ids were sent and the full view was not requested, the whole-view
                    // planner is used, but stamping below still receives the empty selection list
                    // rather than null.
                    plan = !fullPlanRequested && scopedSelection.Count > 0
                        ? AiQcCheckerService.PlanDocumentRemediationForSelection(doc, activeView, scopedSelection, null)
                        : AiQcCheckerService.PlanDocumentRemediation(doc, activeView, null);
                }

                // An empty plan also clears any stored dry-run so that a stale preview is not left
                // behind for apply_dryrun.
                if (!plan.HasRemediableItems)
                {
                    ClearDryRunState();
                    return JsonFailure(isEn ? "No auto-remediable issues were detected in the requested scope." : "Seçilen kapsamda otomatik düzeltilebilecek bir bulgu tespit edilmedi.");
                }

                // Without confirmation, the plan is stored exactly as apply_dryrun expects it and
                // the page returns with the preview panel and the Approve button.
                if (!confirmed)
                {
                    _lastDryRunPlan = plan;
                    _lastDryRunFullScope = fullPlanRequested;
                    _lastDryRunSelectedIds = scopedSelection;
                    _lastDryRunPreview = AiQcHistoryStore.BuildDryRunPreview(plan, fullPlanRequested, scopedSelection, lang);
                    _lastStatusNotice = isEn
                        ? $"Review the {plan.TotalCandidateElements} planned change(s) below and click 'Approve & Apply' to execute."
                        : $"Aşağıdaki {plan.TotalCandidateElements} planlı değişikliği inceleyin ve uygulamak için 'Onayla ve Uygula' düğmesine tıklayın.";
                    _lastStatusIsError = false;
                    return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
                }

                // Remediation and stamping run inside one named transaction group, fixes first and
                // then stamps. Progress runs from 0 to 45 for fixes and from 45 to 70 for stamps.
                // Stamping is limited to the selected ids unless the full view was requested.
                var txResult = Transactions.ExecuteInTransactionGroup(doc, "Veltavex: Atomic QC Repair and Stamps", () =>
                {
                    var remediationManifest = AiQcCheckerService.ExecuteDocumentRemediation(doc, activeView, null, plan, (cur, tot, msg) => ctx.ReportProgress((int)Math.Round(45d * cur / Math.Max(1, tot)), 100, msg));
                    var stampManifest = AiQcCheckerService.RemediateDeterministicDocumentQc(doc, activeView, false, true, (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(25d * cur / Math.Max(1, tot)), 100, msg), fullPlanRequested ? null : scopedSelection);
                    return (remediationManifest, stampManifest);
                });
                var (manifest, stampResult) = txResult;

                // The rescan, with progress 70 to 95, starts after the group has returned, so the
                // model changes are already made if it fails. CompletedOperationError then carries
                // the updated count (fixed plus stamped) together with the original error.
                try
                {
                    _cachedOfflineQc = AiQcCheckerService.RunDeterministicDocumentQc(doc, activeView, null, (cur, tot, msg) => ctx.ReportProgress(70 + (int)Math.Round(25d * cur / Math.Max(1, tot)), 100, msg), () => ctx.IsCancelled, BuildCategoryFilterDict(activeCategories, _includeSheetViewportAudit));
                    _hasRunOfflineQc = true;
                }
                catch (Exception refreshEx)
                {
                    throw new CompletedOperationError(refreshEx, new Dictionary<string, object>
                    {
                        ["updated"] = manifest.Summary.TotalFixed + stampResult.StampedElements
                    });
                }

                // Records the post-repair state in history, so the trend diff shows the effect of
                // the repair, and drops the now-applied plan.
                RecordPersistentSnapshot(doc, _cachedOfflineQc);
                ClearDryRunState();
                _lastStatusNotice = isEn ? $"Auto-Remediation Complete — Applied: {manifest.Summary.TotalFixed} | Skipped: {manifest.Summary.TotalSkipped} | Errors: {manifest.Summary.TotalErrors} | Stamped: {stampResult.StampedElements} | Saved: {manifest.Summary.Savings.SavedMinutes:0.0} min." : $"Otomatik Düzeltme Tamamlandı — Uygulanan: {manifest.Summary.TotalFixed} | Atlanan: {manifest.Summary.TotalSkipped} | Hata: {manifest.Summary.TotalErrors} | Damgalanan: {stampResult.StampedElements} | Kazanç: {manifest.Summary.Savings.SavedMinutes:0.0} dk.";
                _lastStatusIsError = false;
                return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), modelOverride, rulesOverride, activeCategories, customRulesJson);
            }

            // Opens a view or sheet identified by the payload's element_id, or else by the first
            // selected row id.
            if (action == "open_view")
            {
                if (doc == null || uiDoc == null)
                    return JsonFailure(isEn ? "An active Revit document is required." : "Aktif Revit görünümü gerekli.");

                long targetId = ExtractSingleElementId(payload);
                if (targetId <= 0)
                {
                    var (_, _, selIdsView) = ParseSelectionState(payload);
                    targetId = selIdsView.FirstOrDefault();
                }
                if (targetId <= 0)
                    return JsonFailure(isEn ? "Select a view or sheet row to open." : "Açılacak bir görünüş veya pafta satırı seçin.");

                // For a viewport, the containing sheet is opened, falling back to the placed view
                // only when the sheet does not resolve to a View.
                var element = doc.GetElement(Ids.Create(targetId));
                View viewToOpen = null;
                if (element is View v)
                {
                    viewToOpen = v;
                }
                else if (element is Viewport vp && vp.IsValidObject)
                {
                    viewToOpen = doc.GetElement(vp.SheetId) as View ?? doc.GetElement(vp.ViewId) as View;
                }

                // Anything else, such as a model element, a deleted view or a view template, is
                // refused because it cannot become the active view.
                if (viewToOpen == null || !viewToOpen.IsValidObject || viewToOpen.IsTemplate)
                {
                    return JsonFailure(isEn ? "Target element is not an openable View / Sheet (or is a View Template)." : "Hedef eleman açılabilir bir Görünüş / Pafta değil (veya bir View Template şablonu).");
                }

                // Switching the active view goes through the UI document; the reply is JSON, so
                // the page is not re-rendered.
                uiDoc.ActiveView = viewToOpen;
                string opMsg = isEn ? "Opened view: " + viewToOpen.Name : "Görünüş açıldı: " + viewToOpen.Name;
                return Json.Serialize(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["ok"] = true,
                    ["message"] = opMsg
                });
            }

            // An explicit row selection is used as sent. With no selection key, the ids come from
            // the category-filtered cached findings. Ids are kept only if they are positive and
            // still resolve to an element, and are then de-duplicated.
            if (action == "select_issues" || action == "isolate_issues" || action == "sectionbox_issues")
            {
                if (doc == null || uiDoc == null) return JsonFailure(isEn ? "An active Revit view is required." : "Aktif Revit görünümü gerekli.");
                var (selCtrl, selAllCtrl, selIdsCtrl) = ParseSelectionState(payload);
                if (selAllCtrl || (selCtrl && selIdsCtrl.Count == 0))
                {
                    return JsonFailure(isEn ? "No finding rows selected. Check at least one row first." : "Hiçbir bulgu satırı seçilmedi. Önce tablodan en az bir satır işaretleyin.");
                }
                var candidateIds = (selCtrl ? selIdsCtrl : CollectVisibleFilteredIds(doc, activeView, activeCategories)).Where(id => id > 0 && doc.GetElement(Veltavex.Shared.Revit.Ids.Create(id)) != null).Distinct().ToList();
                if (candidateIds.Count == 0)
                    return JsonFailure(isEn ? "No valid selectable Revit elements were found." : "Seçilebilir geçerli bir Revit elemanı bulunamadı.");

                EnsureNavigator(doc);
                bool useSectionBox = action == "sectionbox_issues";
                bool isolateCategory = action == "isolate_issues";
                // The third and sixth arguments are fixed for all three actions; only the
                // section-box and isolate flags vary. The result is turned into the reply message
                // through the shared model-health text helper.
                var result = _navigator.Navigate(uiDoc, candidateIds, true, useSectionBox, isolateCategory, false);
                string statusMsg = Veltavex.Tools.ModelHealthAuditor.ModelHealthSession.Text(result, "status_text");
                return Json.Serialize(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["ok"] = true,
                    ["message"] = statusMsg
                });
            }

            if (action == "reset_view")
            {
                if (doc == null || uiDoc == null) return JsonFailure(isEn ? "An active Revit view is required." : "Aktif Revit görünümü gerekli.");
                EnsureNavigator(doc);
                // Reset goes through the same navigator instance that applied the isolation or
                // section box, which is why EnsureNavigator keeps it between calls.
                _navigator.Reset(uiDoc);
                return Json.Serialize(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["ok"] = true,
                    ["message"] = isEn ? "Temporary view isolation, highlights, and 3D section box were reset." : "Oturumun geçici görünüm izolasyonu, vurgusu ve 3B kesit kutusu geri alındı."
                });
            }

            if (action == "ai_analyze" || action == "run_ai_audit") return RunAiAudit();
            // Runs in two phases. The first call without confirmed only stores the consent banner.
            // The confirmed call gathers the context, the capture and a fresh deterministic scan
            // on this thread, then sends the image on a worker thread and returns at once. The
            // result is applied later through publish.
            string RunAiAudit()
            {
                if (doc == null || activeView == null)
                    return JsonFailure(isEn ? "No active Revit view or sheet found." : "Aktif bir Revit görünümü veya paftası bulunamadı.");

                string apiKey = AiCredentialStore.GetApiKey("gemini");
                if (string.IsNullOrEmpty(apiKey))
                    return JsonFailure(isEn ? "Gemini API key is not configured. Save your key in the DPAPI key bar above." : "Gemini API anahtarı tanımlı değil. Lütfen yukarıdaki DPAPI Anahtar alanından anahtarınızı kaydedin.");

                // The model and rules fall back to built-in defaults here rather than to saved
                // settings, because the payload normally carries the deck's current values.
                string model = !string.IsNullOrWhiteSpace(modelOverride) ? modelOverride : "gemini-4-hydrogen";
                string rules = !string.IsNullOrWhiteSpace(rulesOverride) ? rulesOverride : "Check overlapping notes, tags and dimension values; verify exterior facade 3-tier dimension hierarchy (openings, structural bays, overall building length) and interior room dimensions (ISO 128-30 / DIN 1356); report missing critical annotations, illegible text, titleblock issues and sheet composition problems.";
                // Saved before the consent step so the typed model and rules survive the round
                // trip through the banner.
                SaveStudioPreferences(model, rules, null, activeCategories, _includeAi, customRulesJson, _includeSheetViewportAudit);

                bool confirmed = GetPayloadBool(payload, "confirmed");
                if (!confirmed)
                {
                    _pendingAiConfirmViewName = activeView.Name;
                    _pendingAiConfirmModel = model;
                    _lastStatusNotice = isEn ? $"Confirm sending \"{activeView.Name}\" to Google Gemini ({model}) in the banner below." : $"\"{activeView.Name}\" görünümünü Google Gemini ({model}) servisine göndermek için aşağıdaki onay bandını kullanın.";
                    _lastStatusIsError = false;
                    return BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), model, rules, activeCategories, customRulesJson);
                }

                _pendingAiConfirmViewName = null;
                _pendingAiConfirmModel = null;

                try
                {
                    ctx.ReportProgress(10, 100, isEn ? "Collecting drawing context and visible annotations..." : "Çizim bağlamı ve görünür anotasyonlar toplanıyor...");
                    // The context supplies the prompt and the element ids that the AI findings are
                    // later validated against.
                    var exportContext = AiQcCheckerService.BuildQcContext(doc, activeView, rules, activeCategories, () => ctx.IsCancelled);
                    ctx.ThrowIfCancelled();

                    ctx.ReportProgress(35, 100, isEn ? "Capturing active view / sheet..." : "Aktif görünüm / pafta yakalanıyor...");
                    // The two capture parts are passed to AnalyzeImage later as its first and
                    // third arguments.
                    var capture = AiQcCheckerService.CaptureDrawing(doc, activeView, true);

                    // A window and a Revit dispatcher are required because the result must come
                    // back through both; without them, the request fails before anything is sent.
                    var window = FindStudioWindow();
                    if (window == null)
                        throw new InvalidOperationException(isEn ? "Open Studio window not found for AI request." : "AI isteği için açık Studio penceresi bulunamadı.");

                    var dispatch = ctx.RunOnRevitThread;
                    if (dispatch == null)
                        throw new InvalidOperationException(isEn ? "Revit event dispatcher unavailable for modeless AI review." : "Modeless AI incelemesi için Revit olay kuyruğu bulunamadı.");

                    var capturedUiState = BuildControlRestoreState(model, rules, activeCategories, customRulesJson);

                    // The deterministic scan runs synchronously here, with progress from 45 to 75,
                    // so the offline findings are current when the AI findings join them.
                    _cachedOfflineQc = AiQcCheckerService.RunDeterministicDocumentQc(doc, activeView, null, 
                        (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30d * cur / Math.Max(1, tot)), 100, msg), 
                        () => ctx.IsCancelled, BuildCategoryFilterDict(activeCategories, _includeSheetViewportAudit));
                    _hasRunOfflineQc = true;

                    ctx.ThrowIfCancelled();

                    // From here the request is live: the flags are reset, the generation is bumped
                    // and the handlers are attached. finish undoes the handlers and the busy flag.
                    _cancelRequested = false;
                    _aiBusy = true;
                    window.ResetOperationCancellation();
                    int generation = Interlocked.Increment(ref _requestGeneration);
                    string viewUid = activeView.UniqueId;
                    bool documentChanged = false;
                    // Any change to this document during the review marks the result stale;
                    // changes to other open documents are ignored.
                    EventHandler<DocumentChangedEventArgs> changed = (a, args) => { if (args.GetDocument().Equals(doc)) documentChanged = true; };
                    // Closing the window counts as cancelling, so a late response is not applied
                    // to a closed page.
                    EventHandler closed = (a, e) => _cancelRequested = true;
                    var application = doc.Application;
                    application.DocumentChanged += changed;
                    window.Closed += closed;
                    // Handed to the Gemini client. It reports true after disposal, after Cancel,
                    // after the window's own cancel, or once a newer request has replaced this
                    // one.
                    Func<bool> isCancelled = () => _disposed || _cancelRequested || generation != _requestGeneration || window.IsOperationCancelled;
                    Action finish = () =>
                    {
                        application.DocumentChanged -= changed;
                        window.Closed -= closed;
                        _aiBusy = false;
                    };
                    // Every exit of the worker goes through publish, which moves to the window
                    // dispatcher and then, if nothing has gone stale, to the Revit thread to apply
                    // the update. Each path through it calls finish, so the busy state and event
                    // handlers are released whether the result is applied, cancelled, stale or
                    // failed.
                    Action<Action, string> publish = (update, failure) =>
                    {
                        window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // A superseded or orphaned request ends silently, with no status or
                            // alert, because a newer request or a closed window owns the UI now.
                            if (_disposed || generation != _requestGeneration || !window.IsLoaded)
                            {
                                finish();
                                return;
                            }

                            try
                            {
                                // Cancellation is checked before failure and staleness, so a
                                // cancelled request reports as cancelled even if the call also
                                // failed.
                                if (_cancelRequested || window.IsOperationCancelled)
                                    throw new OperationCanceledException(isEn ? "AI request cancelled; results were not applied." : "AI isteği iptal edildi; sonuçlar uygulanmadı.");
                                if (failure != null)
                                    throw new InvalidOperationException(failure);
                                if (documentChanged)
                                    throw new InvalidOperationException(isEn ? "Model changed during AI review. Please re-run the audit." : "Model, AI incelemesi sırasında değişti. Denetimi yeniden çalıştırın.");
                                // The checks are repeated on the Revit thread because time passes
                                // between the hops, and the active view must still have the
                                // UniqueId captured at launch.
                                dispatch(() =>
                                {
                                    try
                                    {
                                        ctx.ValidateActiveDocument();
                                        if (_disposed || _cancelRequested || window.IsOperationCancelled || generation != _requestGeneration)
                                            throw new OperationCanceledException(isEn ? "AI request cancelled." : "AI isteği iptal edildi.");
                                        if (documentChanged || doc.ActiveView.UniqueId != viewUid)
                                            throw new InvalidOperationException(isEn ? "Model or active view changed. Please re-run the AI audit." : "Model veya aktif görünüm değişti. AI denetimini yeniden çalıştırın.");
                                        update();
                                        // Uses the banner text that update() just set; the
                                        // fallback applies only when it is null.
                                        string done = _lastStatusNotice ?? (isEn ? "Gemini visual analysis completed." : "Gemini görsel analizi tamamlandı.");
                                        window.StatusBar?.SetCompleted(done);
                                        PublishOperationOutcomeToJs(window, "completed", done, 100);
                                    }
                                    catch (OperationCanceledException cancelled)
                                    {
                                        window.StatusBar?.SetCancelled(cancelled.Message);
                                        PublishOperationOutcomeToJs(window, "cancelled", cancelled.Message, window.StatusBar?.Percent ?? 0);
                                    }
                                    catch (Exception revitEx)
                                    {
                                        window.StatusBar?.SetError(revitEx.Message);
                                        PublishOperationOutcomeToJs(window, "error", revitEx.Message, window.StatusBar?.Percent ?? 0);
                                    }
                                    finally
                                    {
                                        finish();
                                    }
                                });
                            }
                            catch (OperationCanceledException ocx)
                            {
                                finish();
                                window.StatusBar?.SetCancelled(ocx.Message);
                                PublishOperationOutcomeToJs(window, "cancelled", ocx.Message, window.StatusBar?.Percent ?? 0);
                            }
                            catch (Exception ex)
                            {
                                finish();
                                window.StatusBar?.SetError(ex.Message);
                                PublishOperationOutcomeToJs(window, "error", ex.Message, window.StatusBar?.Percent ?? 0);
                            }
                        }));
                    };

                    // Queued at Background priority, so the waiting status appears after pending
                    // UI work, and only if this request is still current by then.
                    window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (_aiBusy && !_disposed && generation == _requestGeneration && window.IsLoaded)
                        {
                            string modelLabel = isEn ? "Waiting for Gemini (" + model + ") visual analysis response..." : "Gemini (" + model + ") görsel analizi yanıt bekliyor...";
                            window.StatusBar?.BeginOperation(modelLabel, 100, true);
                            window.UpdateProgress(45, 100, modelLabel);
                        }
                    }));

                    var worker = new Thread(() =>
                    {
                        try
                        {
                            // Runs off the UI and Revit threads. ValidateQc checks the raw
                            // response against the ids mapped in the context before anything is
                            // published.
                            var client = new GeminiClient(apiKey, model, 60);
                            var rawData = client.AnalyzeImage(capture.Item1, exportContext.Prompt, capture.Item2, isCancelled);
                            var validated = QcRulesCore.ValidateQc(rawData, exportContext.MappedIds);
                            publish(() =>
                            {
                                // Runs on the Revit thread inside publish. It replaces earlier AI
                                // findings rather than adding to them, then pushes a full page
                                // render with the captured control values.
                                _cachedAiIssues = validated.Issues.ToList();
                                _lastStatusNotice = isEn ? $"Gemini ({model}) visual review complete: {_cachedAiIssues.Count} AI finding(s) added." : $"Gemini ({model}) görsel incelemesi tamamlandı: {_cachedAiIssues.Count} AI bulgusu eklendi.";
                                _lastStatusIsError = false;
                                window.UpdateStudioHtml(BuildFullStudioHtml(ctx, _cachedOfflineQc, CombinedSupplementIssues(), model, rules, activeCategories, customRulesJson), capturedUiState);
                            }, null);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation inside the client raises the cancel flag so that
                            // publish reports the request as cancelled rather than as an error.
                            _cancelRequested = true;
                            publish(() => { }, null);
                        }
                        catch (Exception ex)
                        {
                            // The error text is passed through ProviderErrorClassifier before it
                            // reaches the status bar and alert.
                            publish(() => { }, ProviderErrorClassifier.SafeErrorMessage(ex, "Google Gemini"));
                        }
                    })
                    {
                        IsBackground = true,
                        Name = "Veltavex.AiQc.StudioAnalysis"
                    };
                    worker.Start();

                    // The immediate reply; the page learns the real outcome through the status
                    // bar, the script alert and the page update sent by publish.
                    return Json.Serialize(new Dictionary<string, object>
                    {
                        ["handled"] = true,
                        ["ok"] = true,
                        ["message"] = isEn ? "Gemini analysis running; use Cancel to abort." : "Gemini analizi sürüyor; İptal düğmesi kullanılabilir."
                    });
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so ExecuteStudioAction turns it into its cancelled JSON reply
                    // instead of a generic failure.
                    throw;
                }
                catch (Exception ex)
                {
                    return JsonFailure(ProviderErrorClassifier.SafeErrorMessage(ex, "Google Gemini"));
                }
            }

            // Exports need at least one kind of result. The cached summary and the supplement
            // findings are both filtered by the active categories before writing.
            if (action == "export_csv" || action == "export_xlsx" || action == "export_bcf" || action == "export_html")
            {
                if (!_hasRunOfflineQc && _cachedOfflineQc == null && _cachedAiIssues.Count == 0 && _cachedCustomIssues.Count == 0)
                {
                    return JsonFailure(isEn ? "Run 'Run Offline QC' scan first before exporting a report." : "Rapor dışa aktarmadan önce lütfen 'Çevrimdışı QC Çalıştır' taramasını başlatın.");
                }

                ctx.ReportProgress(65, 100, isEn ?  "Filtering QC findings and writing file..." : "QC bulguları filtreleniyor ve dosyaya yazılıyor...");
                var scopedSummary = QcRulesCore.FilterQcSummaryByCategories(_cachedOfflineQc ?? new OfflineQcEvaluationResult(), activeCategories);
                // With AI off, only custom-rule findings are exported; the cast gives both
                // branches of the conditional the same type.
                var allIssues = QcRulesCore.FilterQcIssuesByCategories(_includeAi ? CombinedSupplementIssues() : (IEnumerable<QcIssueRecord>)_cachedCustomIssues, activeCategories);
                // Local-time stamp in the form yyyyMMdd_HHmmss, so default file names differ from
                // one second to the next.
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

                if (action == "export_bcf")
                {
                    string targetPath = ResolveStudioExportPath(payload, "Veltavex_QC_Topics_" + ts + ".bcfzip", "bcfzip", isEn ? "BCF 2.1 Export" : "BCF 2.1 Dışa Aktarım", "BCF 2.1 Archive (*.bcfzip)|*.bcfzip", out bool canceled);
                    // A cancelled file picker returns ok with canceled true, so the page treats it
                    // as a choice rather than an error.
                    if (canceled || string.IsNullOrWhiteSpace(targetPath)) return Json.Serialize(new Dictionary<string, object> { ["handled"] = true, ["ok"] = true, ["canceled"] = true, ["message"] = isEn ? "BCF 2.1 export canceled." : "BCF 2.1 dışa aktarım iptal edildi." });
                    // BCF topics cover the offline findings and the supplement findings together,
                    // in that order.
                    var allFindings = new List<QcIssueRecord>(scopedSummary.Issues ?? new List<QcIssueRecord>());
                    allFindings.AddRange(allIssues);
                    var bytes = QcRulesCore.ExportQcBcfZipBytes(allFindings, scopedSummary.ScopeViewName, "Veltavex AI QC");
                    UserConfig.AtomicWriteBytes(targetPath, bytes);
                    _lastStatusNotice = (isEn ? "BCF 2.1 coordination archive saved: " : "BCF 2.1 koordinasyon paketi kaydedildi: ") + targetPath;
                    _lastStatusIsError = false;
                    return Json.Serialize(new Dictionary<string, object> { ["handled"] = true, ["ok"] = true, ["export_path"] = targetPath, ["message"] = _lastStatusNotice });
                }

                if (action == "export_html")
                {
                    string targetPath = ResolveStudioExportPath(payload, "Veltavex_QC_Report_" + ts + ".html", "html", isEn ? "HTML Quality Control Report" : "HTML Kalite Kontrol Raporu", "HTML Report (*.html)|*.html", out bool canceled);
                    if (canceled || string.IsNullOrWhiteSpace(targetPath)) return Json.Serialize(new Dictionary<string, object> { ["handled"] = true, ["ok"] = true, ["canceled"] = true, ["message"] = isEn ? "HTML export canceled." : "HTML dışa aktarım iptal edildi." });
                    // Rendered with the interactive flag false, whereas the studio render passes
                    // true, and with the full history and latest diff, then with emoji replaced by
                    // SVG icons.
                    string html = Veltavex.Tools.ModelHealthAuditor.StudioSvgIcons.ReplaceEmojisWithSvg(QcRulesCore.RenderOfflineQcHtmlReportString(scopedSummary, allIssues, false, null, lang, null, _historySnapshots, _lastHistoryDiff));
                    UserConfig.AtomicWrite(targetPath, html);
                    _lastStatusNotice = (isEn ? "Printable HTML QC report saved: " : "Yazdırılabilir HTML kalite kontrol raporu kaydedildi: ") + targetPath;
                    _lastStatusIsError = false;
                    return Json.Serialize(new Dictionary<string, object> { ["handled"] = true, ["ok"] = true, ["export_path"] = targetPath, ["message"] = _lastStatusNotice });
                }

                // The first row holds the headers and the remaining rows hold data; an empty
                // export still writes a file with no columns.
                var rows = QcRulesCore.ExportOfflineQcCsvRows(scopedSummary, allIssues);
                var headers = rows.FirstOrDefault() ?? new List<string>();
                var body = rows.Skip(1).Select(r => r.Cast<object>().ToList()).ToList();

                string ext = action == "export_xlsx" ? "xlsx" : "csv";
                string outPath = ResolveStudioExportPath(payload, "Veltavex_QC_Findings_" + ts + "." + ext, ext, ext == "xlsx" ? (isEn ? "Excel QC Report" : "Excel Kalite Kontrol Raporu") : (isEn ? "CSV QC Report" : "CSV Kalite Kontrol Raporu"), ext == "xlsx" ? "Excel Workbook (*.xlsx)|*.xlsx" : "CSV UTF-8 (*.csv)|*.csv", out bool cc);
                if (cc || string.IsNullOrWhiteSpace(outPath)) return Json.Serialize(new Dictionary<string, object> { ["handled"] = true, ["ok"] = true, ["canceled"] = true, ["message"] = ext.ToUpperInvariant() + (isEn ? " export canceled." : " dışa aktarım iptal edildi.") });

                // Each data row becomes a dictionary keyed by header. Short rows get null for
                // missing cells, so headers [A, B, C] with row [1, 2] give {A:1, B:2, C:null}.
                // Headers must be distinct, because ToDictionary throws on a repeated key.
                var structured = body.Select(row => headers.Select((header, index) => new { header, value = index < row.Count ? (object)row[index] : null }).ToDictionary(cell => cell.header, cell => cell.value, StringComparer.Ordinal)).Cast<IDictionary<string, object>>().ToList();
                ReportExport.ExportReport(headers, structured, outPath, ext == "xlsx" ? "Excel" : "CSV", null, "QC Findings");
                _lastStatusNotice = ext.ToUpperInvariant() + (isEn ? " QC report saved: " : " kalite kontrol raporu kaydedildi: ") + outPath;
                _lastStatusIsError = false;
                return Json.Serialize(new Dictionary<string, object> { ["handled"] = true, ["ok"] = true, ["export_path"] = outPath, ["message"] = _lastStatusNotice });
            }

            // Reaching here means no branch claimed the action; ExecuteStudioAction lets this
            // exception go to the caller.
            throw new ArgumentException((isEn ? "Unknown QC action: " : "Tanınmayan QC işlemi: ") + action);
        }

        /// <summary>
        /// Resets all four dry-run fields together, so the preview, the plan and its scope never
        /// disagree.
        /// </summary>
        private void ClearDryRunState()
        {
            _lastDryRunPreview = null;
            _lastDryRunPlan = null;
            _lastDryRunSelectedIds = new List<long>();
            _lastDryRunFullScope = false;
        }

        /// <summary>
        /// With no document, history is left untouched. An empty history file leaves
        /// _previousSnapshot unchanged, so the next diff may still compare with an earlier
        /// snapshot.
        /// </summary>
        private void LoadPersistedHistory(Document doc)
        {
            if (doc == null) return;
            var historyPath = GetHistoryPath(doc);
            _historySnapshots = AiQcHistoryStore.LoadHistory(historyPath);
            if (_historySnapshots.Count > 0)
            {
                _previousSnapshot = _historySnapshots.Last();
            }
        }

        /// <summary>
        /// Appends to the document's history file and adopts the returned list and diff, so the
        /// in-memory trend matches what is on disk.
        /// </summary>
        private void RecordPersistentSnapshot(Document doc, OfflineQcEvaluationResult qcResult)
        {
            var historyPath = GetHistoryPath(doc);
            var snapshot = QcRulesCore.CreateHistorySnapshot(qcResult, doc.Title ?? string.Empty);
            var (historyList, diff) = AiQcHistoryStore.AppendSnapshot(snapshot, historyPath);
            _historySnapshots = historyList;
            _lastHistoryDiff = diff;
            _previousSnapshot = snapshot;
        }

        /// <summary>
        /// The key is built from the title and the path, so the same title under two paths is kept
        /// apart.
        /// </summary>
        private static string GetHistoryPath(Document doc)
        {
            string modelKey = AiQcHistoryStore.BuildModelKey(doc.Title, doc.PathName);
            return AiQcHistoryStore.DefaultHistoryPath(modelKey);
        }

        /// <summary>
        /// Nested ui_state values are applied first, and flat values then override them, with
        /// 'ui_'-prefixed names checked before bare ones. For example, {ui_state:{page:2},
        /// ui_page:3} stores page 3. Null values never erase a stored entry.
        /// </summary>
        private void UpdateUiState(IDictionary<string, object> payload)
        {
            if (payload == null) return;
            if (payload.TryGetValue("ui_state", out object s))
            {
                if (s is IDictionary<string, object> nested)
                {
                    foreach (var key in UiStateKeys)
                    {
                        if (nested.TryGetValue(key, out object value) && value != null)
                            _uiState[key] = value;
                    }
                }
            }
            foreach (var key in UiStateKeys)
            {
                if (payload.TryGetValue("ui_" + key, out object flat) && flat != null)
                    _uiState[key] = flat;
                else if (payload.TryGetValue(key, out flat) && flat != null)
                    _uiState[key] = flat;
            }
        }

        /// <summary>
        /// Builds the control values the page restores after an asynchronous re-render, keyed by
        /// the deck's data-prm-key names. Model and rules are included only when non-blank. Custom
        /// JSON is included whenever it is non-null, even if empty. UI state values are converted
        /// to strings.
        /// </summary>
        private Dictionary<string, object> BuildControlRestoreState(string selectedModel, string rulesText, IEnumerable<string> activeCategories, string customRulesJson)
        {
            var activeCategorySet = new HashSet<string>(activeCategories ?? QcRulesCore.AllQcCategoryKeys, StringComparer.OrdinalIgnoreCase);
            var restore = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["qc_arch"] = activeCategorySet.Contains("arch"),
                ["qc_struct"] = activeCategorySet.Contains("struct"),
                ["qc_mep"] = activeCategorySet.Contains("mep"),
                ["qc_naming"] = activeCategorySet.Contains("naming"),
                ["qc_sheets"] = _includeSheetViewportAudit,
                ["cat_gemini"] = _includeAi
            };
            if (!string.IsNullOrWhiteSpace(selectedModel)) restore["ai_model"] = selectedModel.Trim();
            if (!string.IsNullOrWhiteSpace(rulesText)) restore["ai_rules"] = rulesText.Trim();
            if (customRulesJson != null) restore["custom_rules_json"] = customRulesJson.Trim();
            foreach (string key in UiStateKeys)
            {
                if (_uiState.TryGetValue(key, out object value) && value != null)
                    restore["ui_" + key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            return restore;
        }

        /// <summary>
        /// Shows the outcome in the page, preferring the operation alert and falling back to the
        /// progress updater. Percent is clamped to 0 to 100, so -5 becomes 0. All arguments are
        /// JSON-encoded, and any scripting failure is ignored.
        /// </summary>
        private static void PublishOperationOutcomeToJs(StudioWebViewWindow window, string state, string message, int percent)
        {
            try
            {
                string stateArg = Json.Dumps(state ?? "completed");
                string messageArg = Json.Dumps(message ?? string.Empty);
                string elapsedArg = Json.Dumps(window.StatusBar?.ElapsedText ?? string.Empty);
                string detailsArg = Json.Dumps(new[] { message ?? string.Empty });
                int p = Math.Max(0, Math.Min(100, percent));
                string script = $"if(window.__veltavexShowOperationAlert){{window.__veltavexShowOperationAlert({stateArg},{messageArg},{p},{elapsedArg},{detailsArg});}}" +
                                $"else if(window.__veltavexUpdateProgress){{window.__veltavexUpdateProgress({p},100,{messageArg},{stateArg},{elapsedArg},{detailsArg});}}";
                window.ExecuteScript(script);
            }
            catch { }
        }

        /// <summary>
        /// AI findings come first when AI is on, then custom findings. The lists are read when the
        /// result is enumerated, not copied here.
        /// </summary>
        private IEnumerable<QcIssueRecord> CombinedSupplementIssues()
        {
            var issues = _includeAi ? _cachedAiIssues : Enumerable.Empty<QcIssueRecord>();
            return Enumerable.Concat(issues, _cachedCustomIssues);
        }

        /// <summary>
        /// Collects ids from the category-filtered cached summary, then adds each issue's own id
        /// and its affected ids when positive and not already present. The summary's ids are added
        /// without de-duplication, so callers remove duplicates themselves.
        /// </summary>
        private List<long> CollectVisibleFilteredIds(Document doc, View activeView, IEnumerable<string> activeCategories)
        {
            var ids = new List<long>();
            if (_cachedOfflineQc != null)
            {
                var scoped = QcRulesCore.FilterQcSummaryByCategories(_cachedOfflineQc, activeCategories);
                ids.AddRange(scoped.MappedElementIds ?? new List<long>());
            }
            var scopedIssues = QcRulesCore.FilterQcIssuesByCategories(CombinedSupplementIssues(), activeCategories);
            foreach (var issue in scopedIssues)
            {
                if (issue.ElementId.HasValue && issue.ElementId.Value > 0 && !ids.Contains(issue.ElementId.Value))
                    ids.Add(issue.ElementId.Value);
                if (issue.AffectedIds != null)
                {
                    foreach (long id in issue.AffectedIds.Where(a => a > 0 && !ids.Contains(a)))
                        ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// A navigator is tied to one document; comparing by reference rebuilds it whenever the
        /// action arrives for a different document.
        /// </summary>
        private void EnsureNavigator(Document doc)
        {
            if (_navigator == null || !ReferenceEquals(_navigatorDoc, doc))
            {
                _navigator = new WarningNavigator(doc);
                _navigatorDoc = doc;
            }
        }

        /// <summary>
        /// Returns null outside a WPF application or when no open window is bound to this handler.
        /// </summary>
        private StudioWebViewWindow FindStudioWindow()
        {
            var app = Application.Current;
            if (app == null) return null;
            return app.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(w => ReferenceEquals(w.Handler, this));
        }

        /// <summary>
        /// Renders the report and the deck from the cached state. Standby means nothing has been
        /// scanned yet. Annotation evidence for the active view, up to 250 items, is collected only
        /// after a scan or AI review. A failure while collecting it is ignored, except
        /// cancellation, which still propagates.
        /// </summary>
        private string BuildFullStudioHtml(ToolLaunchContext ctx, OfflineQcEvaluationResult qcResult, IEnumerable<QcIssueRecord> supplementIssues, string selectedModel, string rulesText, IEnumerable<string> activeCategories, string customRulesJson = null)
        {
            string lang = ThemeShell.GetUiLanguage("tr");
            bool standby = !_hasRunOfflineQc && qcResult == null;
            IList<AnnotationEvidenceItem> viewAnns = null;
            if (ctx?.Doc != null)
            {
                if (_hasRunOfflineQc || _cachedAiIssues.Count > 0)
                {
                    try
                    {
                        var doc = ctx.Doc;
                        var activeView = doc.ActiveView;
                        if (activeView != null)
                        {
                            viewAnns = AiQcCheckerService.CollectViewAnnotationItems(doc, activeView, 250, () => ctx.IsCancelled);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }
            }

            // A copy of the UI state with the standby flag added, so the report renderer can
            // restore view state without changing _uiState.
            var reportState = new Dictionary<string, object>(_uiState, StringComparer.Ordinal)
            {
                ["standby"] = standby
            };

            // Both the summary and the supplements are filtered by the same categories, so the
            // report and the navigation actions see the same set of findings.
            string reportHtml = StudioSvgIcons.ReplaceEmojisWithSvg(QcRulesCore.RenderOfflineQcHtmlReportString(
                QcRulesCore.FilterQcSummaryByCategories(qcResult ?? new OfflineQcEvaluationResult(), activeCategories),
                QcRulesCore.FilterQcIssuesByCategories(supplementIssues, activeCategories),
                true,
                viewAnns,
                lang,
                null,
                null,
                null,
                reportState));

            string deckHtml = BuildStudioDeckHtmlCore(selectedModel, rulesText, activeCategories, _includeAi, _availableModels, _historySnapshots, _lastHistoryDiff, _lastDryRunPreview, _lastStatusNotice, _lastStatusIsError, customRulesJson, _pendingAiConfirmViewName, _pendingAiConfirmModel, _pendingMcpConfigPath, _pendingMcpServerUrl, _uiState, lang, _includeSheetViewportAudit);
            // ThemeShell combines the report with the deck under this tool id to make the page
            // sent to the web view.
            return ThemeShell.EnhanceStudioHtmlForWebView(reportHtml, CanonicalToolId, deckHtml);
        }

        /// <summary>
        /// Accepts a JSON array of objects with snake_case keys, or the PascalCase equivalents as
        /// fallbacks. Entries without a parameter name are skipped; other fields default to
        /// QC-CUSTOM, not_empty, Medium and 'Custom Rules', and the title defaults to the parameter
        /// name. Invalid JSON, or a value that is not an array, gives an empty list.
        /// </summary>
        public static List<QcCustomRuleDefinition> ParseCustomRules(string rawJson)
        {
            var rules = new List<QcCustomRuleDefinition>();
            if (string.IsNullOrWhiteSpace(rawJson)) return rules;
            try
            {
                if (Json.Parse(rawJson) is System.Collections.IEnumerable list)
                {
                    foreach (var item in list.OfType<IDictionary<string, object>>())
                    {
                        string GetItemVal(string k, string fb = "") { if (!item.TryGetValue(k, out object v) || v == null) return fb; return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? fb; }
                        // For example, {"parameter_name":"Fire Rating"} alone gives rule QC-CUSTOM
                        // titled 'Fire Rating' with operator not_empty and severity Medium.
                        string param = GetItemVal("parameter_name", GetItemVal("ParameterName", ""));
                        if (string.IsNullOrWhiteSpace(param)) continue;
                        rules.Add(new QcCustomRuleDefinition
                        {
                            RuleId = GetItemVal("rule_id", GetItemVal("RuleId", "QC-CUSTOM")),
                            Title = GetItemVal("title", GetItemVal("Title", param)),
                            TargetCategory = GetItemVal("target_category", GetItemVal("TargetCategory", "")),
                            ParameterName = param,
                            Operator = GetItemVal("operator", GetItemVal("Operator", "not_empty")),
                            ExpectedValue = GetItemVal("expected_value", GetItemVal("ExpectedValue", "")),
                            Severity = GetItemVal("severity", GetItemVal("Severity", "Medium")),
                            Category = GetItemVal("category", GetItemVal("Category", "Custom Rules")),
                            Recommendation = GetItemVal("recommendation", GetItemVal("Recommendation", ""))
                        });
                    }
                }
            }
            catch { }
            return rules;
        }

        /// <summary>
        /// Returns null, meaning no category filter and every element scanned, when any rule lacks
        /// a target or any target cannot be resolved; one unknown name therefore widens the scan
        /// for all rules. Otherwise targets are resolved through aliases, then enum names, then
        /// document category names. For example, 'Doors' plus 'window' give a two-category filter.
        /// </summary>
        private static ElementFilter BuildCustomRuleCategoryFilter(Document doc, IReadOnlyList<QcCustomRuleDefinition> rules)
        {
            if (rules.Count == 0 || rules.Any(r => string.IsNullOrWhiteSpace(r.TargetCategory))) return null;
            var builtInCategories = new List<BuiltInCategory>();
            var categoryIds = new List<ElementId>();
            foreach (string rawCategory in rules.Select(r => r.TargetCategory.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (KnownCustomRuleCategories.TryGetValue(rawCategory, out BuiltInCategory builtIn))
                {
                    // Duplicates are skipped, so 'door' and 'doors' add one category.
                    if (!builtInCategories.Contains(builtIn)) builtInCategories.Add(builtIn);
                }
                else if (Enum.TryParse<BuiltInCategory>(rawCategory, true, out BuiltInCategory parsedBuiltIn) && parsedBuiltIn != BuiltInCategory.INVALID)
                {
                    if (!builtInCategories.Contains(parsedBuiltIn)) builtInCategories.Add(parsedBuiltIn);
                }
                else
                {
                    bool matched = false;
                    try
                    {
                        foreach (Category revitCategory in doc.Settings.Categories)
                        {
                            if (revitCategory != null && string.Equals(revitCategory.Name, rawCategory, StringComparison.OrdinalIgnoreCase))
                            {
                                categoryIds.Add(revitCategory.Id);
                                matched = true;
                                break;
                            }
                        }
                    }
                    catch { }
                    // An unresolved name drops the whole filter; a document category that matches
                    // is kept by its id.
                    if (!matched) return null;
                }
            }
            // With built-in categories only, one category gives a single filter and several give a
            // multi-category filter.
            if (builtInCategories.Count > 0 && categoryIds.Count == 0)
                return builtInCategories.Count == 1 ? (ElementFilter)new ElementCategoryFilter(builtInCategories[0]) : new ElementMulticategoryFilter(builtInCategories);
            // When document category ids are involved, everything is combined as ElementIds into
            // one filter.
            var categoryFilters = new List<ElementId>(categoryIds);
            foreach (BuiltInCategory bic in builtInCategories) categoryFilters.Add(new ElementId(bic));
            if (categoryFilters.Count == 1) return new ElementCategoryFilter(categoryFilters[0]);
            if (categoryFilters.Count > 1) return new ElementMulticategoryFilter(categoryFilters);
            return null;
        }

        /// <summary>
        /// Builds one row per element instance, holding ElementId, the category name and each
        /// distinct parameter named by the rules, with an empty string when the parameter is
        /// missing or has no value. The scan checks cancellation and reports progress between 20
        /// and 85.
        /// </summary>
        private static List<IDictionary<string, object>> CollectCustomRuleElements(ToolLaunchContext ctx, Document doc, View activeView, IReadOnlyList<QcCustomRuleDefinition> rules)
        {
            var rows = new List<IDictionary<string, object>>();
            if (doc == null || rules.Count == 0) return rows;
            ctx.ThrowIfCancelled();
            ctx.ReportProgress(15, 100, "Özel kural hedef kategorileri filtreleniyor...");
            var parameterNames = rules.Select(r => r.ParameterName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var catFilter = BuildCustomRuleCategoryFilter(doc, rules);
            using (var collector = activeView != null ? new FilteredElementCollector(doc, activeView.Id) : new FilteredElementCollector(doc))
            {
                if (catFilter != null) collector.WherePasses(catFilter);
                int scanned = 0;
                foreach (Element element in collector.WhereElementIsNotElementType())
                {
                    // Runs on scanned 0, 128, 256 and so on. Progress is 20 + scanned*65/4000 in
                    // integer arithmetic, capped at 85, so 1280 elements gives 40.
                    if ((scanned & 127) == 0)
                    {
                        ctx.ThrowIfCancelled();
                        int pct = Math.Min(85, 20 + scanned * 65 / 4000);
                        ctx.ReportProgress(pct, 100, $"Özel kural elemanları taranıyor ({scanned})...");
                    }
                    // Stops once 4000 rows are collected; elements with non-positive ids are
                    // counted as scanned but not kept.
                    if (rows.Count >= 4000) break;
                    scanned++;
                    long id = Ids.Val(element.Id, -1);
                    if (id <= 0) continue;
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["ElementId"] = id,
                        ["Category"] = element.Category?.Name ?? string.Empty
                    };
                    foreach (string parameterName in parameterNames)
                    {
                        var p = element.LookupParameter(parameterName);
                        string value = string.Empty;
                        if (p != null && p.HasValue)
                        {
                            // Text parameters give their string. Otherwise the displayed value
                            // string is used, and the raw integer only when that is also null.
                            value = p.AsString() ?? p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                        }
                        row[parameterName] = value;
                    }
                    rows.Add(row);
                }
                ctx.ReportProgress(90, 100, "Özel kurallar değerlendiriliyor...");
                return rows;
            }
        }

        /// <summary>
        /// Writes the same choices to two settings groups: ai_qc (model, rules, preset, custom
        /// JSON) and AiQcChecker (legacy-named keys plus the category and toggle booleans). The
        /// naming category is stored as cat_iso, and blank model, rules or preset leave the saved
        /// values as they were. Any failure is swallowed, so a settings write error never fails an
        /// action.
        /// </summary>
        private static void SaveStudioPreferences(string model, string rules, string preset, IEnumerable<string> activeCategories, bool includeAi, string customRulesJson = null, bool includeSheets = false)
        {
            try
            {
                var activeCategorySet = new HashSet<string>(activeCategories ?? QcRulesCore.AllQcCategoryKeys, StringComparer.OrdinalIgnoreCase);
                var qc = UserConfig.LoadSettings("ai_qc");
                if (!string.IsNullOrWhiteSpace(model)) qc["model"] = model.Trim();
                if (!string.IsNullOrWhiteSpace(rules)) qc["rules"] = rules.Trim();
                if (!string.IsNullOrWhiteSpace(preset)) qc["last_rules_preset"] = preset.Trim();
                if (customRulesJson != null) qc["custom_rules_json"] = customRulesJson.Trim();
                UserConfig.SaveSettings("ai_qc", qc);

                var spec = UserConfig.LoadSettings("AiQcChecker");
                if (!string.IsNullOrWhiteSpace(model)) spec["gemini_model"] = model.Trim();
                if (!string.IsNullOrWhiteSpace(rules)) spec["custom_rules_text"] = rules.Trim();
                if (!string.IsNullOrWhiteSpace(preset)) spec["last_rules_preset"] = preset.Trim();
                spec["cat_arch"] = activeCategorySet.Contains("arch");
                spec["cat_struct"] = activeCategorySet.Contains("struct");
                spec["cat_mep"] = activeCategorySet.Contains("mep");
                spec["cat_iso"] = activeCategorySet.Contains("naming");
                spec["cat_sheets"] = includeSheets;
                spec["cat_gemini"] = includeAi;
                UserConfig.SaveSettings("AiQcChecker", spec);
            }
            catch { }
        }

        /// <summary>
        /// Recognizes booleans and the words 1/true/yes/on and 0/false/no/off, in any case and with
        /// surrounding spaces; any other value returns the fallback, so 'maybe' with fallback true
        /// gives true.
        /// </summary>
        private static bool GetBoolSetting(object raw, bool fallback)
        {
            if (raw == null) return fallback;
            if (raw is bool b) return b;
            string text = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty).Trim().ToLowerInvariant();
            if (text == "1" || text == "true" || text == "yes" || text == "on") return true;
            if (text == "0" || text == "false" || text == "no" || text == "off") return false;
            return fallback;
        }

        /// <summary>
        /// Each of the four category keys defaults to on when absent, so a fresh install starts
        /// with every category. The sheet toggle is loaded separately.
        /// </summary>
        private static List<string> LoadSavedCategoryKeys(IDictionary<string, object> specCfg)
        {
            bool GetKey(string name, bool def)
            {
                if (specCfg == null || !specCfg.TryGetValue(name, out object raw)) return def;
                return GetBoolSetting(raw, def);
            }
            var keys = new List<string>();
            if (GetKey("cat_arch", true)) keys.Add("arch");
            if (GetKey("cat_struct", true)) keys.Add("struct");
            if (GetKey("cat_mep", true)) keys.Add("mep");
            if (GetKey("cat_iso", true)) keys.Add("naming");
            return keys;
        }

        /// <summary>
        /// Turns the category keys into the qc_* flags the deterministic scan takes; a null list
        /// turns on all four categories, and the sheet flag is passed through.
        /// </summary>
        private static Dictionary<string, bool> BuildCategoryFilterDict(IEnumerable<string> activeCategories, bool includeSheets)
        {
            var activeCategorySet = new HashSet<string>(activeCategories ?? QcRulesCore.AllQcCategoryKeys, StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            {
                ["qc_arch"] = activeCategorySet.Contains("arch"),
                ["qc_struct"] = activeCategorySet.Contains("struct"),
                ["qc_mep"] = activeCategorySet.Contains("mep"),
                ["qc_naming"] = activeCategorySet.Contains("naming"),
                ["qc_sheets"] = includeSheets
            };
        }

        /// <summary>
        /// Only 'en', compared after trimming and ignoring case, selects English; null and any
        /// other language select Turkish.
        /// </summary>
        private static bool IsEn(string lang)
        {
            return string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeJsLiteral(string text)
        {
            return Json.Serialize(text ?? string.Empty, true).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026");
        }

        /// <summary>
        /// A null dictionary, a missing key or a blank value gives the fallback; other values are
        /// converted to text and trimmed.
        /// </summary>
        private static string GetDictString(IDictionary<string, object> dict, string key, string fallback)
        {
            if (dict != null && dict.TryGetValue(key, out object val) && val != null)
            {
                string s = Convert.ToString(val, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (s.Length > 0) return s;
            }
            return fallback;
        }

        /// <summary>
        /// Returns 0 for a missing, non-numeric, zero or negative element_id, and callers treat 0
        /// as 'not given'.
        /// </summary>
        private static long ExtractSingleElementId(IDictionary<string, object> payload)
        {
            string idText = GetPayloadString(payload, "element_id");
            if (!string.IsNullOrWhiteSpace(idText) && long.TryParse(idText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) && parsed > 0)
                return parsed;
            return 0;
        }

        /// <summary>
        /// Returns null rather than empty for a missing or blank value, which lets callers tell
        /// 'not sent' apart from a real value.
        /// </summary>
        private static string GetPayloadString(IDictionary<string, object> payload, string key)
        {
            if (payload != null && payload.TryGetValue(key, out object v) && v != null)
            {
                string s = Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                return s.Length > 0 ? s : null;
            }
            return null;
        }

        /// <summary>
        /// Returns (key present, explicitly empty, ids). A missing key gives (false, false, []). A
        /// blank value or '__NONE__' gives (true, true, []). '12, 34;34 x' gives (true, false, [12,
        /// 34]), because separators are commas, semicolons and spaces, and duplicates, non-numbers
        /// and non-positive values are dropped.
        /// </summary>
        public static (bool, bool, List<long>) ParseSelectionState(IDictionary<string, object> payload)
        {
            if (payload == null || !payload.TryGetValue("selected_row_ids", out object raw) || raw == null)
                return (false, false, new List<long>());
            string joined = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(joined) || string.Equals(joined, "__NONE__", StringComparison.OrdinalIgnoreCase))
                return (true, true, new List<long>());
            var ids = new List<long>();
            foreach (string part in joined.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long val) && val > 0 && !ids.Contains(val))
                    ids.Add(val);
            }
            return (true, ids.Count == 0, ids);
        }

        /// <summary>
        /// Uses the same reply shape as the other JSON replies, so the page can tell a handled
        /// refusal (ok false) from a crash.
        /// </summary>
        private static string JsonFailure(string message)
        {
            return Json.Serialize(new Dictionary<string, object>
            {
                ["handled"] = true,
                ["ok"] = false,
                ["message"] = message
            });
        }

        /// <summary>
        /// Recognizes only true-like words; anything else, including unrecognized text, means
        /// false, so confirmation has to be explicit.
        /// </summary>
        private static bool GetPayloadBool(IDictionary<string, object> payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out object v) || v == null) return false;
            if (v is bool b) return b;
            string s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Trim().ToLowerInvariant();
            return s == "true" || s == "1" || s == "yes" || s == "on";
        }

        /// <summary>
        /// An explicit export_path is made absolute and its folder is created. choose_file opens a
        /// picker, where an empty choice sets canceled. Otherwise the file goes into the user
        /// exports folder, and Path.GetFileName removes any folders from the default name.
        /// </summary>
        public static string ResolveStudioExportPath(IDictionary<string, object> payload, string defaultFileName, string fileExt, string title, string filesFilter, out bool canceled)
        {
            canceled = false;
            string explicitPath = GetPayloadString(payload, "export_path");
            if (!string.IsNullOrWhiteSpace(explicitPath))
            {
                string full = Path.GetFullPath(explicitPath.Trim());
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                return full;
            }
            bool chooseFile = GetPayloadBool(payload, "choose_file");
            if (chooseFile)
            {
                string selected = ReportExport.PickExportFile(fileExt, defaultFileName, title, filesFilter, "ai_qc_checker");
                if (string.IsNullOrWhiteSpace(selected)) { canceled = true; return string.Empty; }
                return selected;
            }
            string dir2 = UserConfig.UserDirectory("exports");
            Directory.CreateDirectory(dir2);
            string safeName = Path.GetFileName(defaultFileName);
            return Path.Combine(dir2, safeName);
        }

        /// <summary>
        /// WebUtility.HtmlEncode also encodes apostrophes, which matters because this file's
        /// attributes are single-quoted; null becomes an empty string.
        /// </summary>
        internal static string EscapeHtml(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text ?? string.Empty);
        }
    }
}
