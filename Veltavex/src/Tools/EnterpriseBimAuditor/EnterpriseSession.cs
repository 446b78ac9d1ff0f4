/*
 * Holds the audit state for one Revit document and drives its audit engines. Callers run engines
 * one at a time, as a stage, as a suite or as the full batch. Each path stores per-engine results
 * in Results and then calls RebuildPartialSynthesis, which regenerates Synthesis, the single
 * summary that the HTML renderers, the exports and EngineIds read. Every public action that
 * touches the model calls Validate first. Batch runs also append a history snapshot keyed by the
 * model. Remediation is two-step: Preview or Review prepare plans without editing, and Review
 * applies only the elements chosen in its dialog, then re-runs those engines to refresh their
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ModelHealthAuditor;
using Result = Autodesk.Revit.UI.Result;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>Shared portfolio state and engine actions.</summary>
    public sealed class EnterpriseSession
    {
        /// <summary>
        /// The document under audit, fixed at construction; Validate rejects any launch context
        /// whose active document is a different one.
        /// </summary>
        public Document Document { get; }
        public WarningNavigator Navigator { get; }
        /// <summary>
        /// Replaced wholesale by RebuildPartialSynthesis rather than edited in place, so anything
        /// holding an older reference keeps a stale snapshot.
        /// </summary>
        public Dictionary<string, object> Synthesis { get; private set; } = new Dictionary<string, object>();
        /// <summary>
        /// Filled only by Refresh and cleared by InitializeLazy; stage, suite and single-engine
        /// runs leave it as it was.
        /// </summary>
        public Dictionary<string, object> Health { get; private set; } = new Dictionary<string, object>();
        /// <summary>
        /// Engine id to that engine's raw result, compared ordinally, so ids differing only in case
        /// are separate entries.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Results { get; } = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        public string LastStatus { get; set; } = "";
        /// <summary>
        /// Holds one of the keys NormalizeStageKey can return.
        /// </summary>
        public string ActiveStage { get; set; } = "1-4";
        public string ActiveSuite { get; set; } = "hub";
        /// <summary>
        /// Holds only the whitelisted keys copied by UpdateUiState, plus the suite and section
        /// entries that the session writes itself.
        /// </summary>
        public Dictionary<string, object> UiState { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
        public bool IncludeSheetViewportInBatch { get; set; }
        /// <summary>
        /// Builds a new set on every read, so callers get a copy that later runs do not change.
        /// </summary>
        public HashSet<string> ExecutedEngineIds => new HashSet<string>(Results.Keys, StringComparer.Ordinal);
        public List<Dictionary<string, object>> AuditHistoryEntries { get; private set; } = new List<Dictionary<string, object>>();
        /// <summary>
        /// Passed to the dashboard and studio renderers; nothing in this class changes it.
        /// </summary>
        public int SelectedIndex { get; set; }

        public EnterpriseSession(Document doc)
        {
            Document = doc;
            // The navigator is created once for the document and reused for the life of the
            // session.
            Navigator = new WarningNavigator(doc);
        }

        /// <summary>
        /// Builds the key that picks the persistent history file, so each model keeps its own audit
        /// history.
        /// </summary>
        private string ModelKey()
        {
            // An untitled document falls back to a fixed name, so the key is never empty.
            string title = string.IsNullOrWhiteSpace(Document.Title) ? "Revit_BIM_Model" : Document.Title;
            string path = Document.PathName ?? "";
            // An unsaved model has an empty path and is keyed by title alone, so unsaved models
            // with the same title share one history.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // A 32-bit FNV-1a hash of the path is appended, so two saved models with the same
                // title in different folders get different keys; unchecked lets the multiply wrap
                // instead of throwing.
                uint hash = 2166136261;
                foreach (char ch in path) hash = unchecked((hash ^ ch) * 16777619);
                return title + "_" + hash.ToString(CultureInfo.InvariantCulture);
            }
            return title;
        }

        /// <summary>
        /// Merges UI settings sent from the page into UiState and mirrors two of them into typed
        /// properties.
        /// </summary>
        public void UpdateUiState(IDictionary<string, object> payload)
        {
            if (payload == null) return;
            // Only these keys are copied; any other key in the payload is ignored.
            string[] keys = { "active_suite", "active_section", "search_query", "domain_filter", "severity_filter", "fixable_filter", "bep_profile", "include_stamps", "include_sheet_viewport", "selected_index", "scroll_y" };
            foreach (string k in keys)
            {
                // A null value is skipped, so the previously stored value for that key stays.
                if (payload.TryGetValue(k, out object v) && v != null)
                {
                    UiState[k] = v;
                }
            }
            // Reads from UiState, not from the payload, so a suite stored earlier is normalized
            // again even when this payload lacks one.
            if (UiState.TryGetValue("active_suite", out object suiteObj) && suiteObj != null)
            {
                ActiveSuite = EnterpriseSuiteCatalog.NormalizeSuiteKey(EnterpriseEvidence.S(suiteObj));
            }
            if (UiState.TryGetValue("include_sheet_viewport", out object spvObj) && spvObj != null)
            {
                if (spvObj is bool b)
                {
                    IncludeSheetViewportInBatch = b;
                }
                else
                {
                    // A non-bool value is read as text; "Yes" becomes "yes" and sets the flag,
                    // while an unrecognized word such as "maybe" leaves the flag unchanged.
                    string s = (Convert.ToString(spvObj, CultureInfo.InvariantCulture) ?? string.Empty).Trim().ToLowerInvariant();
                    if (s == "1" || s == "true" || s == "yes" || s == "on") IncludeSheetViewportInBatch = true;
                    else if (s == "0" || s == "false" || s == "no" || s == "off") IncludeSheetViewportInBatch = false;
                }
            }
        }

        /// <summary>
        /// Appends the current Synthesis to the model's history file and reloads the returned
        /// entries into AuditHistoryEntries.
        /// </summary>
        private void SaveHistorySnapshot(string scopeKey)
        {
            // Any failure is swallowed, leaving the old history list in place, so a history write
            // can never fail an audit that has already finished.
            try
            {
                string histPath = EnterpriseSuiteCatalog.DefaultPersistentHistoryPath(ModelKey());
                AuditHistoryEntries = EnterpriseSuiteCatalog.AppendAuditHistoryEntry(Synthesis, histPath, Document.Title, scopeKey);
            }
            catch
            {
                // Ignore persistence exceptions
            }
        }

        /// <summary>
        /// Returns the UI document only when the launch context still points at this session's
        /// document and that document is still valid.
        /// </summary>
        public UIDocument Validate(ToolLaunchContext context)
        {
            // The context runs its own active-document check first; the session then checks that
            // it is the same document it was built for.
            context.ValidateActiveDocument();
            if (!Document.IsValidObject || context.UiDoc == null || !object.Equals(context.Doc, Document))
            {
                throw new InvalidOperationException("Denetlenen proje aktif değil. Aktif proje için Enterprise Auditor'ı yeniden açın.");
            }
            return context.UiDoc;
        }

        /// <summary>
        /// Maps the accepted aliases of a stage to one canonical key, ignoring case and surrounding
        /// spaces; for example "Stage_5_8" becomes "5-8".
        /// </summary>
        public static string NormalizeStageKey(string stageKey)
        {
            string s = (stageKey ?? string.Empty).Trim().ToLowerInvariant();
            switch (s)
            {
                case "1-4":
                case "1_4":
                case "stage1":
                case "stage_1_4":
                    return "1-4";
                case "5-8":
                case "5_8":
                case "stage2":
                case "stage_5_8":
                    return "5-8";
                case "9-12":
                case "9_12":
                case "stage3":
                case "stage_9_12":
                    return "9-12";
                case "13-15":
                case "13_15":
                case "stage4":
                case "stage_13_15":
                    return "13-15";
                case "bep":
                case "lod":
                    return "bep";
                case "all":
                case "tumu":
                    return "all";
                // Null, empty and unknown input all fall back to the first stage instead of
                // throwing.
                default:
                    return "1-4";
            }
        }

        /// <summary>
        /// Gives the Turkish heading for a stage; "all" has no case of its own and uses the default
        /// text.
        /// </summary>
        public static string StageDisplayTitle(string stageKey)
        {
            string key = NormalizeStageKey(stageKey);
            switch (key)
            {
                case "1-4": return "Aşama 1: Çekirdek Kalite, Şablon & Pafta (Dalga 1–4)";
                case "5-8": return "Aşama 2: Link, Aks, Kabuk & DWG (Dalga 5–8)";
                case "9-12": return "Aşama 3: MEP, IFC/COBie & Karbon (Dalga 9–12)";
                case "13-15": return "Aşama 4: Statik, Yangın, Sismik & FM/Cx (Dalga 13–15)";
                case "bep": return "BEP / RIBA LOD Kapıları";
                default: return "Tüm 75 Motor (Dalga 1–15)";
            }
        }

        /// <summary>
        /// Lists the ids of the engines in a stage, selected by the catalog's wave number and kept
        /// in catalog order.
        /// </summary>
        public static IReadOnlyList<string> GetStageEngineIds(string stageKey)
        {
            string key = NormalizeStageKey(stageKey);
            var engines = Enterprise75Catalog.Engines();
            // "bep" returns every engine, the same list as "all".
            if (key == "all" || key == "bep")
            {
                return engines.Select(e => EnterpriseEvidence.S(EnterpriseEvidence.Get(e, "engine_id", null))).Where(id => id.Length > 0).ToList();
            }

            (int MinWave, int MaxWave) w = key switch
            {
                "1-4" => (1, 4),
                "5-8" => (5, 8),
                "9-12" => (9, 12),
                "13-15" => (13, 15),
                _ => (1, 4)
            };

            return engines
                .Where(e =>
                {
                    // An engine with no wave entry counts as wave 1, so it is placed in the first
                    // stage.
                    int wv = Convert.ToInt32(EnterpriseEvidence.Get(e, "wave", 1), CultureInfo.InvariantCulture);
                    // Both wave bounds are inclusive; for example a wave-8 engine falls in "5-8".
                    return wv >= w.MinWave && wv <= w.MaxWave;
                })
                .Select(e => EnterpriseEvidence.S(EnterpriseEvidence.Get(e, "engine_id", null)))
                .Where(id => id.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Resets the session to an empty, not-yet-scanned state without running any engine, then
        /// opens on the requested suite.
        /// </summary>
        public void InitializeLazy(ToolLaunchContext context, string initialSuite = "hub")
        {
            Validate(context);
            Results.Clear();
            Health.Clear();
            ActiveSuite = EnterpriseSuiteCatalog.NormalizeSuiteKey(initialSuite);
            // ActiveStage follows the suite only when the suite key is also a stage key; otherwise
            // it falls back to "1-4".
            ActiveStage = ActiveSuite is "1-4" or "5-8" or "9-12" or "13-15" or "bep" or "all" ? ActiveSuite : "1-4";
            UiState["active_suite"] = ActiveSuite;
            UiState["active_section"] = ActiveSuite == "hub" ? "hub" : "engines";

            // A missing or unreadable history file is ignored, and the existing entries are kept.
            try
            {
                string histPath = EnterpriseSuiteCatalog.DefaultPersistentHistoryPath(ModelKey());
                AuditHistoryEntries = EnterpriseSuiteCatalog.LoadAuditHistory(histPath);
            }
            catch
            {
                // Ignore
            }

            // Runs after Results is cleared, so the first synthesis shows every engine as NOT_RUN
            // and the data status as READY_ON_DEMAND.
            RebuildPartialSynthesis();
            var suite = EnterpriseSuiteCatalog.GetSuite(ActiveSuite);
            LastStatus = suite != null
                ? $"Hazır ({suite.ShortTitleTr} — {suite.EngineIds.Count} motor) — Taramayı başlatmak için üst çubuktan 'Paketi Tara'ya basın."
                : "Hazır (0/75 motor tarandı) — Bir disiplin alt stüdyosu seçip taramayı başlatın.";
        }

        /// <summary>
        /// Recomputes Synthesis from whatever Results holds, so it works after any number of
        /// engines, from zero to the full catalog.
        /// </summary>
        private void RebuildPartialSynthesis()
        {
            var verification = EnterprisePortfolioRules.Dict(EnterpriseAuditService.AuditCatalogIntegrity()["import_verification"]);
            var summary = Enterprise75Catalog.GetEnterprise75CatalogSummary();
            var scores = new Dictionary<string, object>();
            var statuses = new Dictionary<string, object>();
            var ids = new Dictionary<string, object>();
            var failed = new List<string>();
            var executedScores = new List<double>();
            foreach (var e in Enterprise75Catalog.Engines())
            {
                string engineId = EnterpriseEvidence.S(e["engine_id"]);
                if (Results.TryGetValue(engineId, out var res))
                {
                    // A result without a score counts as 0, and one without a status counts as
                    // PASS.
                    double engineScore = EnterpriseEvidence.N(EnterpriseEvidence.Get(res, "score", null) ?? 0);
                    string engineStatus = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(res, "status", null), () => "PASS"));
                    scores[engineId] = engineScore;
                    statuses[engineId] = engineStatus;
                    if (EnterpriseEvidence.B(EnterpriseEvidence.Get(res, "element_ids", null)))
                    {
                        ids[engineId] = EnterpriseEvidence.Items(res["element_ids"]);
                    }
                    // An engine counts as failed when its status is ERROR or its ok flag does not
                    // read as true; an ok flag that is absent counts as true.
                    if (engineStatus == "ERROR" || !EnterpriseEvidence.B(EnterpriseEvidence.Get(res, "ok", true))) failed.Add(engineId);
                    executedScores.Add(engineScore);
                }
                else
                {
                    // Engines not yet run are listed with 100 and NOT_RUN for display, but only
                    // executed engines feed the average below.
                    scores[engineId] = 100.0;
                    statuses[engineId] = "NOT_RUN";
                }
            }
            // For example, executed scores of 80 and 91 average to 85.5; with nothing executed the
            // score is 0.0, not 100.
            double score = executedScores.Count > 0 ? PyText.Round(executedScores.Average(), 1) : 0.0;
            // The overall status takes the most severe case in this order: nothing run, any
            // failure, any CRITICAL, any WARNING, else PASS.
            string status = Results.Count == 0 ? "NOT_RUN" :
                failed.Count > 0 ? "ERROR" :
                statuses.Values.Any((v) => EnterpriseEvidence.S(v) == "CRITICAL") ? "CRITICAL" :
                statuses.Values.Any((v) => EnterpriseEvidence.S(v) == "WARNING") ? "WARNING" :
                "PASS";
            // For example, 30 executed engines give "PARTIAL (30/75)"; the full catalog is counted
            // as 75.
            string dataStatus = Results.Count == 0 ? "READY_ON_DEMAND" :
                Results.Count < 75 ? $"PARTIAL ({Results.Count}/75)" :
                "VERIFIED";
            Synthesis = new Dictionary<string, object>
            {
                ["status"] = status,
                ["data_status"] = dataStatus,
                ["readiness_score"] = score,
                ["executed_engine_count"] = Results.Count,
                ["catalog_summary"] = summary,
                ["import_verification"] = verification,
                ["engine_scores_by_id"] = scores,
                ["engine_statuses_by_id"] = statuses,
                ["failed_engine_ids"] = failed,
                ["engine_element_ids_by_id"] = ids,
                ["markdown"] = EnterprisePortfolioRules.FormatCatalogMarkdown(summary, verification),
            };
        }

        /// <summary>
        /// Runs the full catalog from scratch and collects model health, then records the result in
        /// history under the "all" scope.
        /// </summary>
        public void Refresh(ToolLaunchContext context)
        {
            Validate(context);
            Results.Clear();
            ActiveStage = "all";
            ActiveSuite = "all";
            UiState["active_suite"] = "all";
            List<string> allIds = Enterprise75Catalog.Engines()
                .Select(e => EnterpriseEvidence.S(EnterpriseEvidence.Get(e, "engine_id", null)))
                .Where(id => id.Length > 0)
                .ToList();

            // Sheet and viewport engines are left out unless the user has opted in; the number
            // left out is shown in the status text.
            List<string> orderedIds = IncludeSheetViewportInBatch
                ? allIds
                : allIds.Where(id => !EnterpriseSuiteCatalog.IsHeavySheetViewportEngine(id)).ToList();
            int filteredOutCount = allIds.Count - orderedIds.Count;

            // The scope gets a cancellation check and the opt-in flag for the whole batch.
            using (EnterpriseAuditService.BeginBatchScope(Document, () => context.IsCancelled, IncludeSheetViewportInBatch))
            {
                for (int i = 0; i < orderedIds.Count; i++)
                {
                    // A cancel throws out of the loop, so Results keeps only the engines finished
                    // so far, and neither Synthesis nor history is updated.
                    if (context.IsCancelled) throw new OperationCanceledException("Enterprise BIM denetimi iptal edildi.");
                    string engineId = orderedIds[i];
                    var meta = Enterprise75Catalog.GetEngineHumanMetadata(engineId);
                    string waveS = EnterpriseEvidence.S(EnterpriseEvidence.Get(meta, "wave", "1"));
                    string title = EnterpriseEvidence.S(EnterpriseEvidence.Get(meta, "title_tr", engineId));
                    context.ReportProgress(i + 1, orderedIds.Count, $"Dalga {waveS} ({i + 1}/{orderedIds.Count}): {title}");
                    Results[engineId] = EnterpriseAuditService.RunSingle(Document, engineId);
                }

                // The total is kept at least 1, so the final progress report is never out of zero
                // when every engine was filtered out.
                context.ReportProgress(orderedIds.Count, Math.Max(1, orderedIds.Count), "Özet ve sağlık raporu derleniyor...");
                // Health is gathered inside the batch scope, after all engines, and copied into a
                // new dictionary.
                Health = ExecutiveAuditService.GetCachedOrCollectHealth(Document)
                    .ToDictionary(p => p.Key, p => p.Value);
            }

            // The synthesis has to be rebuilt before the history snapshot, because the snapshot
            // saves Synthesis.
            RebuildPartialSynthesis();
            SaveHistorySnapshot("all");
            LastStatus = filteredOutCount > 0
                ? $"{Results.Count}/75 motor tarandı ({filteredOutCount} opsiyonel Pafta/Viewport motoru atlandı). Durum: {EnterpriseEvidence.S(EnterpriseEvidence.Get(Synthesis, "status", null))}"
                : $"75 motor tarandı. Durum: {EnterpriseEvidence.S(EnterpriseEvidence.Get(Synthesis, "status", null))}; veri: {EnterpriseEvidence.S(EnterpriseEvidence.Get(Synthesis, "data_status", null))}";
        }

        /// <summary>
        /// Runs one engine, stores its result and rebuilds the synthesis; unlike the batch paths,
        /// it opens no batch scope and writes no history.
        /// </summary>
        public Dictionary<string, object> Run(ToolLaunchContext context, string engineId)
        {
            Validate(context);
            var meta = Enterprise75Catalog.GetEngineHumanMetadata(engineId);
            string title = EnterpriseEvidence.S(EnterpriseEvidence.Get(meta, "title_tr", engineId));
            context.ReportProgress(1, 2, "Motor çalıştırılıyor: " + title);
            var result = EnterpriseAuditService.RunSingle(Document, engineId);
            Results[engineId] = result;
            RebuildPartialSynthesis();
            context.ReportProgress(2, 2, "Motor tamamlandı: " + title);
            LastStatus = $"{EnterpriseEvidence.S(EnterpriseEvidence.Get(result, "title_tr", null))}: {EnterpriseEvidence.S(EnterpriseEvidence.Get(result, "status", null))} — {EnterpriseEvidence.S(EnterpriseEvidence.Get(result, "score", null))}/100";
            // When the result's ok flag does not read as true, the engine's error text is added to
            // the status line.
            if (!EnterpriseEvidence.B(EnterpriseEvidence.Get(result, "ok", null))) LastStatus += " — " + EnterpriseEvidence.S(EnterpriseEvidence.Get(result, "error", null));
            return result;
        }

        /// <summary>
        /// Runs a deduplicated list of engines in one batch scope and returns how many actually
        /// ran.
        /// </summary>
        public int RunEnginesBatch(ToolLaunchContext context, IEnumerable<string> engineIds, string batchTitle, bool respectOptionalHeavyFilter = true)
        {
            Validate(context);
            // A null list counts as empty; blank ids are dropped and repeats removed, keeping the
            // first occurrence.
            var ids = (engineIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            List<string> filteredIds = respectOptionalHeavyFilter && !IncludeSheetViewportInBatch
                ? ids.Where(id => !EnterpriseSuiteCatalog.IsHeavySheetViewportEngine(id)).ToList()
                : ids;
            int skipped = ids.Count - filteredIds.Count;
            // Tells the batch scope that sheet and viewport work is included, either by the user
            // flag or because the caller bypassed the filter for a list that holds such engines.
            bool includeClaimsElsewhere = IncludeSheetViewportInBatch || (!respectOptionalHeavyFilter && ids.Any(EnterpriseSuiteCatalog.IsHeavySheetViewportEngine));

            // For example, with the opt-in off, ids [H] where H is a sheet/viewport engine give
            // skipped 1 and run 0; an empty list returns 0 and leaves LastStatus unchanged.
            if (filteredIds.Count == 0)
            {
                if (skipped > 0) LastStatus = batchTitle + ": Tüm motorlar isteğe bağlı Pafta/Viewport kapsamında olduğu için atlandı (Açmak için 'Pafta/Viewport Motorlarını Dahil Et' kutucuğunu işaretleyin).";
                return 0;
            }

            using (EnterpriseAuditService.BeginBatchScope(Document, () => context.IsCancelled, includeClaimsElsewhere))
            {
                for (int i = 0; i < filteredIds.Count; i++)
                {
                    if (context.IsCancelled) throw new OperationCanceledException(batchTitle + " iptal edildi.");
                    string engineId = filteredIds[i];
                    Dictionary<string, object> meta = Enterprise75Catalog.GetEngineHumanMetadata(engineId);
                    string title = EnterpriseEvidence.S(EnterpriseEvidence.Get(meta, "title_tr", engineId));
                    // Progress is reported before each engine, at i, and again after it, at i+1,
                    // so the bar moves while a slow engine is still running.
                    context.ReportProgress(i, filteredIds.Count, batchTitle + ": " + title);
                    Results[engineId] = EnterpriseAuditService.RunSingle(Document, engineId);
                    context.ReportProgress(i + 1, filteredIds.Count, batchTitle + ": " + title);
                }
            }

            RebuildPartialSynthesis();
            // History is saved under the current ActiveSuite; for RunStage that is the stage key
            // it has just set.
            SaveHistorySnapshot(ActiveSuite);
            LastStatus = skipped > 0
                ? $"{batchTitle}: {filteredIds.Count} motor tamamlandı, {skipped} Pafta/Viewport motoru isteğe bağlı olarak atlandı (Taranan: {Results.Count}/75)."
                : $"{batchTitle}: {filteredIds.Count} motor tamamlandı (Taranan toplam: {Results.Count}/75).";
            return filteredIds.Count;
        }

        /// <summary>
        /// Sets both the stage and the suite to the normalized key, then runs that stage's engines,
        /// or the full Refresh for "all".
        /// </summary>
        public int RunStage(ToolLaunchContext context, string stageKey)
        {
            string key = NormalizeStageKey(stageKey);
            ActiveStage = key;
            ActiveSuite = key;
            if (key == "all")
            {
                Refresh(context);
                return Results.Count;
            }
            IReadOnlyList<string> ids = GetStageEngineIds(key);
            // RunEnginesBatch returns the number of engines that ran, after filtering, not the
            // stage size.
            return RunEnginesBatch(context, ids, StageDisplayTitle(key));
        }

        /// <summary>
        /// Resolves a suite key and runs it; the full Refresh is used both for "all" and for any
        /// key that is neither a known suite nor a stage.
        /// </summary>
        public int RunSuite(ToolLaunchContext context, string suiteKey)
        {
            string key = EnterpriseSuiteCatalog.NormalizeSuiteKey(suiteKey);
            ActiveSuite = key;
            UiState["active_suite"] = key;
            if (key == "all")
            {
                Refresh(context);
                return Results.Count;
            }

            var suite = EnterpriseSuiteCatalog.GetSuite(key);
            if (suite != null)
            {
                // A catalog suite takes priority, so a suite that shares a stage key runs the
                // suite's engine list.
                return RunEnginesBatch(context, suite.EngineIds, suite.TitleTr);
            }

            if (key == "1-4" || key == "5-8" || key == "9-12" || key == "13-15")
            {
                return RunStage(context, key);
            }

            // The fallback for a key that is neither a catalog suite nor a stage is a full scan.
            Refresh(context);
            return Results.Count;
        }

        /// <summary>
        /// Reads element ids from the last rebuilt Synthesis, not from Results; an engine with no
        /// ids there is passed through as a null entry.
        /// </summary>
        public List<long> EngineIds(string engineId)
        {
            var rules = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(Synthesis, "engine_element_ids_by_id", null));
            return ModelHealthSession.IdsFrom(EnterpriseEvidence.Get(rules, engineId, null));
        }

        public string Html() => EnterpriseDashboardHtml.Render(Synthesis, Health, Document.Title, LastStatus, SelectedIndex);
        /// <summary>
        /// The studio view also gets the executed engine set, the active suite, the UI state and
        /// the history, with the UI language defaulting to Turkish.
        /// </summary>
        public string StudioHtml() => EnterpriseStudioHtml.Render(Synthesis, Health, Document.Title, LastStatus, SelectedIndex, ExecutedEngineIds, ActiveSuite, UiState, AuditHistoryEntries, ThemeShell.GetUiLanguage("tr"));
        public string ReportHtml() => EnterpriseReportHtml.Render(Synthesis, Health, Document.Title, ExecutedEngineIds, ActiveSuite, ThemeShell.GetUiLanguage("tr"));

        /// <summary>
        /// Saves a CSV, or with bundle set, a CSV plus JSON, Markdown and HTML files that share the
        /// chosen base name.
        /// </summary>
        public string Export(bool bundle)
        {
            var save = new SaveFileDialog
            {
                Title = bundle ? "Enterprise denetim paketi" : "Enterprise CSV",
                Filter = bundle ? "JSON denetim paketi|*.json" : "CSV|*.csv",
                FileName = "Enterprise-BIM-Audit",
                AddExtension = true,
                DefaultExt = bundle ? ".json" : ".csv"
            };
            if (save.ShowDialog() != true) return "Dışa aktarma iptal edildi.";
            var rows = EnterprisePortfolioRules.CsvRows(Synthesis, Health);
            // For example, choosing "Audit.json" in a folder writes "Audit.csv", "Audit.md" and
            // "Audit.html" beside it.
            string baseName = Path.Combine(Path.GetDirectoryName(save.FileName), Path.GetFileNameWithoutExtension(save.FileName));
            string csvPath = bundle ? baseName + ".csv" : save.FileName;
            var csv = ReportExport.ExportReport(AuditExportColumns, rows, csvPath, "CSV", null as List<string>, "Enterprise Audit");
            // Only an explicit ok value of false counts as failure; a missing or non-bool ok is
            // taken as success.
            if (csv.TryGetValue("ok", out var ok) && ok is bool csvOk && !csvOk)
                throw new IOException(EnterpriseEvidence.S(EnterpriseEvidence.Get(csv, "error", "CSV export failed.")));
            var created = new List<string> { csvPath };
            if (bundle)
            {
                // The CSV is already written when this block starts, so a later failure reports
                // every file saved so far and their count instead of losing them.
                try
                {
                    UserConfig.AtomicWrite(save.FileName,
                        Json.Serialize(Synthesis, false, 2, false, false) + "\n");
                    created.Add(save.FileName);
                    UserConfig.AtomicWrite(baseName + ".md",
                        EnterpriseEvidence.S(EnterpriseEvidence.Get(Synthesis, "markdown", null)) + "\n");
                    created.Add(baseName + ".md");
                    UserConfig.AtomicWrite(baseName + ".html",
                        StudioSvgIcons.ReplaceEmojisWithSvg(Html()));
                    created.Add(baseName + ".html");
                }
                catch (Exception ex)
                {
                    throw new CompletedOperationError(
                        new IOException("Kaydedilen dosyalar: " + string.Join(", ", created) +
                                        ". Paketin kalan dosyaları kaydedilemedi: " + ex.Message, ex),
                        new Dictionary<string, object> { ["created"] = created.Count });
                }
            }
            // The return value and LastStatus get the same text.
            return LastStatus = "Rapor kaydedildi: " + save.FileName;
        }

        /// <summary>
        /// Writes the same rows and columns as the CSV export to a single Excel workbook.
        /// </summary>
        public string ExportXlsx()
        {
            var save = new SaveFileDialog
            {
                Title = "Enterprise Excel (.xlsx)",
                Filter = "Excel Çalışma Kitabı|*.xlsx",
                FileName = "Enterprise-BIM-Audit",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };
            if (save.ShowDialog() != true) return "Excel dışa aktarma iptal edildi.";
            var rows = EnterprisePortfolioRules.CsvRows(Synthesis, Health);
            var res = ReportExport.ExportReport(AuditExportColumns, rows, save.FileName, "Excel", null as List<string>, "Enterprise Audit");
            if (res.TryGetValue("ok", out var ok) && ok is bool known && !known)
                throw new IOException(EnterpriseEvidence.S(EnterpriseEvidence.Get(res, "error", "Excel export failed.")));
            return LastStatus = "Excel raporu kaydedildi: " + save.FileName;
        }

        /// <summary>
        /// Builds remediation plans for the chosen engines and summarizes their targets without
        /// changing the model.
        /// </summary>
        public Dictionary<string, object> Preview(ToolLaunchContext context, IEnumerable<string> engineIds)
        {
            Validate(context);
            // The "__NONE__" placeholder is dropped in any letter case, along with blanks and
            // repeated ids.
            var ids = engineIds.Where(id => !string.IsNullOrWhiteSpace(id) && !string.Equals(id, "__NONE__", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Önizleme için en az bir düzeltme motoru seçin.");

            var plans = new List<EnterpriseReviewedOperation>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                if (context.IsCancelled) throw new OperationCanceledException("Dry-Run önizlemesi iptal edildi.");
                context.ReportProgress(i + 1, ids.Count, $"Önizleme hazırlanıyor ({i + 1}/{ids.Count}): {ids[i]}");
                plans.Add(EnterpriseRemediationRouter.Prepare(Document, ids[i]));
            }

            var steps = new List<Dictionary<string, object>>();
            // Element id to the engines that target it; any element with more than one engine is
            // reported as a conflict.
            var targetConflictMap = new Dictionary<long, List<string>>();
            int totalTargets = 0;

            foreach (var plan in plans)
            {
                var meta = Enterprise75Catalog.GetEngineHumanMetadata(plan.EngineId);
                var engineElementIds = new List<string>();
                foreach (var row in plan.Rows)
                {
                    long tid = ExtractTargetId(row);
                    // Rows without a positive target id still count in the totals, but they never
                    // appear in the samples or the conflict map.
                    if (tid > 0)
                    {
                        string tidStr = tid.ToString(CultureInfo.InvariantCulture);
                        engineElementIds.Add(tidStr);
                        if (!targetConflictMap.TryGetValue(tid, out var engList))
                        {
                            engList = new List<string>();
                            targetConflictMap[tid] = engList;
                        }
                        // An engine is listed once per element even when several of its rows
                        // target that element.
                        if (!engList.Contains(plan.EngineId, StringComparer.Ordinal)) engList.Add(plan.EngineId);
                    }
                }
                totalTargets += plan.Rows.Count;
                steps.Add(new Dictionary<string, object>
                {
                    ["engine_id"] = plan.EngineId,
                    ["title"] = EnterpriseEvidence.S(EnterpriseEvidence.Get(meta, "title_tr", plan.EngineId)),
                    ["count"] = plan.Rows.Count,
                    ["sample_ids"] = string.Join(", ", engineElementIds.Take(12))
                });
            }

            // For example, if engines A and B both target element 42, the result holds one
            // conflict entry with element "42" and engines [A, B].
            var conflicts = targetConflictMap.Where(kv => kv.Value.Count > 1)
                .Select(kv => new Dictionary<string, object>
                {
                    ["element_id"] = kv.Key.ToString(CultureInfo.InvariantCulture),
                    ["engines"] = kv.Value
                }).ToList();

            string summary = ids.Count.ToString() + " motor için Dry-Run önizleme hazır: " + totalTargets.ToString() + " hedef öğe incelendi (model değiştirilmedi)." + (conflicts.Count > 0 ? " Uyarı: " + conflicts.Count.ToString() + " elemanda çoklu-motor çakışması tespit edildi." : string.Empty);
            LastStatus = summary;
            
            return new Dictionary<string, object>
            {
                ["steps"] = steps,
                ["total_targets"] = totalTargets,
                ["conflicts"] = conflicts,
                ["target_engine_ids"] = ids,
                ["summary"] = summary
            };
        }

        /// <summary>
        /// Returns the first positive id found, checking keys in this fixed order, so a row's
        /// element_id wins over its view or sheet ids; 0 means none found.
        /// </summary>
        private static long ExtractTargetId(IDictionary<string, object> row)
        {
            string[] targetKeys = { "element_id", "target_room_id", "viewport_id", "view_id", "sheet_id", "id" };
            foreach (var tk in targetKeys)
            {
                if (row.TryGetValue(tk, out object? val) && val != null)
                {
                    long res = Ids.SafeValue(val, 0L);
                    if (res > 0) return res;
                }
            }
            return 0;
        }

        /// <summary>
        /// Prepares remediation plans, lets the user pick targets in a dialog, applies them in one
        /// transaction group, then re-runs the same engines to refresh their results.
        /// </summary>
        public string Review(ToolLaunchContext context, IEnumerable<string> engineIds, bool dryRun = false)
        {
            Validate(context);
            var ids = engineIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Düzeltilecek motorları seçin.");

            var plans = new List<EnterpriseReviewedOperation>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                if (context.IsCancelled) throw new OperationCanceledException("Onarım planı hazırlanması iptal edildi.");
                context.ReportProgress(i + 1, ids.Count, $"Onarım planı hazırlanıyor ({i + 1}/{ids.Count}): {ids[i]}");
                plans.Add(EnterpriseRemediationRouter.Prepare(Document, ids[i]));
            }

            var window = new EnterpriseReviewWindow(plans, context.MainWindowHandle, dryRun);
            // In dry-run mode the dialog is only for viewing, so the method returns here even when
            // the dialog is confirmed.
            if (window.ShowDialog() != true || dryRun) return LastStatus = dryRun ? "Önizleme tamamlandı; model değiştirilmedi." : "Düzeltme iptal edildi.";
            
            // Validation runs again after the modal dialog, so a document that stopped being
            // active while the dialog was open is caught before anything is edited.
            Validate(context);
            window.ValidateSelection();
            int updated = Transactions.ExecuteInTransactionGroup(Document, "Veltavex: Enterprise Multi-Engine Remediation", () =>
            {
                int total = 0;
                for (int i = 0; i < plans.Count; i++)
                {
                    var plan = plans[i];
                    context.ReportProgress(i + 1, plans.Count, $"Onarım uygulanıyor ({i + 1}/{plans.Count}): {plan.EngineId}");
                    var selected = window.SelectedIds(plan.EngineId);
                    // Engines with nothing selected are skipped, so their plans never run.
                    if (selected.Count == 0) continue;
                    var r = plan.Execute(selected);
                    // The count comes from the first of updated_count, stamped_count or
                    // applied_count the result holds, or 0 when none is present.
                    total += Convert.ToInt32(EnterpriseEvidence.Get(r, "updated_count", EnterpriseEvidence.Get(r, "stamped_count", EnterpriseEvidence.Get(r, "applied_count", 0))));
                }
                return total;
            });
            // If the check run fails after the edits, the update count is still reported through
            // CompletedOperationError.
            try
            {
                RunEnginesBatch(context, ids, "Onarım sonrası doğrulama");
            }
            catch (Exception ex)
            {
                throw new CompletedOperationError(ex, new Dictionary<string, object> { ["updated"] = updated, ["updated_count"] = updated, ["message"] = updated + " düzeltme kaydedildi; sonraki denetim yenilenemedi." });
            }
            return LastStatus = updated + " düzeltme uygulandı; seçili motorlar yeniden doğrulandı.";
        }

        /// <summary>
        /// The column order shared by the CSV and Excel exports.
        /// </summary>
        private static readonly string[] AuditExportColumns = { "RowKind", "Wave", "EngineOrFindingId", "TitleTr", "Domain", "Standard", "SupportsRemediation", "Score", "Status", "ElementIds", "PurposeTr", "RemediationTr" };
    }
}
