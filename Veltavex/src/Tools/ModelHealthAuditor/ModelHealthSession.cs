/*
 * Holds one document's model-health scan and the actions built on it. Refresh runs the health
 * service, takes the warning intelligence from its summary, scores it, runs an optional pre-flight
 * report and appends a history entry kept per model. The snapshot, export, dashboard and
 * remediation methods then read those stored dictionaries, so most of them only make sense after a
 * scan; Snapshot and ExportBcf refuse to run before one. The scan, pre-flight, executive-bundle
 * and remediation methods call Validate first. Remediation is planned by Plan and then either
 * previewed as a dry run that leaves the model unchanged, or applied from the reviewed rows in one
 * transaction group followed by a fresh scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// Scan state shared by the studio page, the classic window and the report windows: the last
    /// health summary, warning intelligence and pre-flight report, the page's UI state, and the
    /// reviewed remediation and export actions.
    /// </summary>
    public sealed class ModelHealthSession
    {
        /// <summary>
        /// The audited document; Validate throws once the context's active document is a different
        /// one.
        /// </summary>
        public Document Document { get; }
        public WarningNavigator Navigator { get; }
        /// <summary>
        /// Summary, Intelligence and Preflight start as empty dictionaries, so the dashboard and
        /// exports get a dictionary, not null, before the first scan; Refresh replaces them whole.
        /// </summary>
        public Dictionary<string, object> Summary { get; private set; } = new Dictionary<string, object>();
        public Dictionary<string, object> Intelligence { get; private set; } = new Dictionary<string, object>();
        public Dictionary<string, object> Preflight { get; private set; } = new Dictionary<string, object>();
        /// <summary>
        /// Scorecard, SnapshotDiff and DryRunReport stay null until Refresh, Snapshot or
        /// PreviewRemediation sets them; Refresh also clears DryRunReport.
        /// </summary>
        public Dictionary<string, object> Scorecard { get; private set; }
        public Dictionary<string, object> SnapshotDiff { get; private set; }
        public Dictionary<string, object> DryRunReport { get; private set; }
        /// <summary>
        /// Loaded by InitializeLazy and replaced by the list that Refresh's history append returns.
        /// </summary>
        public List<Dictionary<string, object>> History { get; private set; } = new List<Dictionary<string, object>>();
        /// <summary>
        /// Option keys sent by the page, compared ordinally; UpdateUiState fills it, Flag reads it,
        /// and it is handed to the dashboard as is.
        /// </summary>
        public Dictionary<string, object> UiState { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
        public string LastStatus { get; set; } = "";
        /// <summary>
        /// Passed both to the health collection in Refresh and to the BCF export, so topics group
        /// the same way as the scan.
        /// </summary>
        public string GroupingMode { get; set; } = "by_signature";
        /// <summary>
        /// Changed only through SetPreflightProfile, which turns a blank profile back into
        /// "standard_qa".
        /// </summary>
        public string PreflightProfile { get; private set; } = "standard_qa";
        /// <summary>Warnings whose geometry is read per scan; 0 reads all.</summary>
        public int MaxGeometryWarnings { get; set; } = 300;
        /// <summary>
        /// Set by Refresh and never reset; it gates Snapshot, ExportBcf, the pre-flight rerun in
        /// SetPreflightProfile and the dashboard's standby mode.
        /// </summary>
        public bool HasScanned { get; private set; }
        /// <summary>
        /// Off unless the page sends opt_scan_sheets; the value is read again on every scan and
        /// pre-flight run.
        /// </summary>
        public bool ScanSheetPlacement => Flag("opt_scan_sheets", false);

        public ModelHealthSession(Document doc)
        {
            Document = doc;
            Navigator = new WarningNavigator(doc);
        }

        /// <summary>
        /// These row helpers forward to ModelHealthReportHtml; the session uses them to read the
        /// loosely typed dictionaries the services return.
        /// </summary>
        public static object Get(IDictionary<string, object> row, string key) => ModelHealthReportHtml.Get(row, key);
        public static string Text(IDictionary<string, object> row, string key) => ModelHealthReportHtml.Text(row, key);
        public static List<Dictionary<string, object>> Rows(object raw) => ModelHealthReportHtml.Rows(raw);
        public static List<long> IdsFrom(object raw) => ModelHealthReportHtml.IdsFrom(raw);
        public static List<long> FindingIds(Dictionary<string, object> finding) => ModelHealthReportHtml.FindingIds(finding);
        public static string MasterGuideHtml() => Veltavex.UI.MasterToolGuide.BuildStandaloneHtml();

        /// <summary>A scan option from the page; one never sent keeps its default.</summary>
        private bool Flag(string key, bool fallback) => UiState.TryGetValue(key, out var v) && v != null ? PyText.Truthy(v) : fallback;

        /// <summary>History key: the title, plus a 32-bit FNV-1a hash of the path for saved models.</summary>
        private string ModelKey()
        {
            // An unsaved model has an empty PathName, so its key is the title alone, or
            // "Revit_BIM_Model" when the title is blank. A saved model appends the decimal hash of
            // its path, so two files with the same title keep separate histories; unchecked keeps
            // each multiply wrapping within 32 bits.
            string title = string.IsNullOrWhiteSpace(Document.Title) ? "Revit_BIM_Model" : Document.Title;
            uint hash = 2166136261;
            foreach (char ch in Document.PathName ?? "") hash = unchecked((hash ^ ch) * 16777619);
            return string.IsNullOrWhiteSpace(Document.PathName) ? title : title + "_" + hash.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the context's active document, then that this document is still valid, has a UI
        /// document and is the document the context holds. The returned UIDocument gives callers
        /// the active view.
        /// </summary>
        public UIDocument Validate(ToolLaunchContext context)
        {
            context.ValidateActiveDocument();
            if (!Document.IsValidObject || context.UiDoc == null || !object.Equals(context.Doc, Document))
                throw new InvalidOperationException("Denetlenen proje aktif değil. Aktif proje için Model Health Auditor'ı yeniden açın.");
            return context.UiDoc;
        }

        /// <summary>Copies the page's UI state; ids and extra belong to the action, not the page.</summary>
        public void UpdateUiState(IDictionary<string, object> payload)
        {
            // A null payload is ignored, and null values are skipped, so a key sent without a
            // value keeps its stored option; selected_row_ids is left out along with ids and
            // extra.
            if (payload == null) return;
            foreach (var kv in payload)
                if (kv.Value != null && kv.Key != "ids" && kv.Key != "extra" && kv.Key != "selected_row_ids") UiState[kv.Key] = kv.Value;
        }

        /// <summary>Opens in standby: history is loaded, the model is not scanned until refresh.</summary>
        public void InitializeLazy(ToolLaunchContext context)
        {
            // Validate runs here too, so a session opened on a document that is not active fails
            // at once.
            Validate(context);
            History = ModelHealthRules.LoadWarningHistory(ModelHealthRules.DefaultPersistentHistoryPath(ModelKey()));
            LastStatus = "Hazır — modeli taramak için 'Model Taramasını Başlat'a basın.";
        }

        public void Refresh(ToolLaunchContext context)
        {
            // Warnings and hygiene default to on, so a page that never sent these options still
            // gets a full scan.
            var uiDoc = Validate(context);
            bool warnings = Flag("opt_scan_warnings", true), hygiene = Flag("opt_scan_hygiene", true);
            // Progress and cancellation go to the context; if cancellation throws, the assignment
            // never happens and every stored result keeps its previous value.
            Summary = ModelHealthService.CollectAndAuditModelHealth(Document, GroupingMode, (cur, tot, msg) => context.ReportProgress(cur, tot, msg),
                () => context.ThrowIfCancelled("Model sağlık taraması iptal edildi."), MaxGeometryWarnings, ScanSheetPlacement, warnings, hygiene);
            // Intelligence is the same dictionary object held under "warning_intelligence", so
            // setting model_title also changes Summary's entry; the cast throws if the summary
            // lacks a dictionary there.
            Intelligence = (Dictionary<string, object>)Summary["warning_intelligence"];
            Intelligence["model_title"] = Document.Title;
            Scorecard = ModelHealthRules.CalculateFindingHealthScorecard(Summary);
            // When pre-flight is turned off, an empty dictionary replaces the previous report, so
            // later readers never see a stale one.
            Preflight = Flag("opt_scan_preflight", true)
                ? ExecutiveAuditService.RunDocumentPreflight(Document, uiDoc.ActiveView, PreflightProfile, Summary, null, ScanSheetPlacement)
                : new Dictionary<string, object>();
            HasScanned = true;
            // Any dry run described the model before this scan, so it is dropped.
            DryRunReport = null;
            // A scorecard without weighted_health_score counts as 0; the invariant culture keeps
            // the conversion the same whatever the UI culture.
            double score = Convert.ToDouble(Get(Scorecard, "weighted_health_score") ?? 0, CultureInfo.InvariantCulture);
            // The entry carries the last SnapshotDiff, which may come from an earlier scan. If the
            // append throws, History keeps the list it had.
            try { History = ModelHealthRules.AppendWarningHistoryEntry(Intelligence, ModelHealthRules.DefaultPersistentHistoryPath(ModelKey()), Document.Title, score, SnapshotDiff); }
            catch { /* History is best-effort and never fails the scan. */ }
            // Both casts assume the service's shapes: kpis inside the intelligence and a findings
            // list in the summary.
            var kpis = (Dictionary<string, object>)Intelligence["kpis"];
            LastStatus = $"Tarama tamamlandı: sağlık {score.ToString("0.0", CultureInfo.InvariantCulture)}/100 ({Text(Scorecard, "letter_grade")}), {Text(kpis, "total_warnings")} uyarı, {Rows(Summary["findings"]).Count} bulgu.";
        }

        /// <summary>Saves the warning snapshot and compares it with the one saved before.</summary>
        public string Snapshot()
        {
            // The snapshot path is built from the title only, not from ModelKey.
            if (!HasScanned) throw new InvalidOperationException("Anlık görüntüden önce modeli tarayın.");
            string path = ModelHealthRules.DefaultWarningSnapshotPath(Document.Title);
            // The baseline is read before the save overwrites the file, so the diff compares
            // against the previous snapshot; on the first save the baseline is null and
            // SnapshotDiff becomes null.
            var baseline = ModelHealthRules.LoadWarningSnapshot(path);
            var saved = ModelHealthRules.SaveWarningSnapshot(Intelligence, path, Document.Title);
            SnapshotDiff = baseline == null ? null : ModelHealthRules.CompareWarningSnapshots(baseline, (Dictionary<string, object>)saved["snapshot"]);
            return LastStatus = SnapshotDiff == null ? "İlk uyarı anlık görüntüsü kaydedildi: " + path : Text(SnapshotDiff, "summary_tr");
        }

        /// <summary>
        /// Without a scan the profile is only stored and applied on the next Refresh; after a scan
        /// the pre-flight runs again at once against the stored summary.
        /// </summary>
        public void SetPreflightProfile(ToolLaunchContext context, string profile)
        {
            var uiDoc = Validate(context);
            PreflightProfile = string.IsNullOrWhiteSpace(profile) ? "standard_qa" : profile.Trim();
            if (HasScanned) Preflight = ExecutiveAuditService.RunDocumentPreflight(Document, uiDoc.ActiveView, PreflightProfile, Summary, null, ScanSheetPlacement);
            LastStatus = "Pre-Flight profili: " + PreflightProfile + (HasScanned ? " — " + Text(Preflight, "readiness_grade") : "");
        }

        /// <summary>
        /// Before the first scan the dashboard gets null intelligence and the standby flag, so it
        /// renders the waiting state rather than empty results.
        /// </summary>
        public string DashboardHtml() => ModelHealthRules.RenderInteractiveWarningDashboardHtml(HasScanned ? Intelligence : null, null, Document.Title, Scorecard, Summary, LastStatus,
            Preflight, PreflightProfile, SnapshotDiff, DryRunReport, UiState, History, ThemeShell.GetUiLanguage("tr"), !HasScanned);

        /// <summary>
        /// Throws only when the result holds "ok" as a bool false. A missing or non-bool "ok"
        /// counts as success, and the text returned becomes the status.
        /// </summary>
        private static string Saved(Dictionary<string, object> result, string path, string label)
        {
            if (result.TryGetValue("ok", out var ok) && ok is bool done && !done) throw new IOException(label + ": " + TurkishText.ToUnicode(Get(result, "error")));
            return label + " kaydedildi: " + path;
        }

        public string ExportTableDirect(ToolLaunchContext context, string label)
        {
            // Only the exact label "Excel" selects xlsx; every other label writes CSV. This export
            // holds the findings only, without the pre-flight gates.
            bool excel = label == "Excel";
            var path = ReportExport.PickExportFile(excel ? ".xlsx" : ".csv", "Model-Health-Audit", "Model Health " + label, excel ? "Excel|*.xlsx" : "CSV|*.csv", "model_health_auditor");
            if (string.IsNullOrEmpty(path)) return LastStatus = "Dışa aktarma iptal edildi.";
            return LastStatus = Saved(ReportExport.ExportReport(ModelHealthRules.BuildModelHealthExportReport(Summary), path, label), path, label + " raporu");
        }

        /// <summary>One workbook (or CSV) with the health findings and the pre-flight gates.</summary>
        public string ExportDialog(ToolLaunchContext context)
        {
            var path = ReportExport.PickExportFile(".xlsx", "Model-Health-Audit", "Model Health Report", "Excel|*.xlsx|CSV|*.csv", "model_health_auditor");
            if (string.IsNullOrEmpty(path)) return LastStatus = "Dışa aktarma iptal edildi.";
            // The format follows the extension of the file the user picked, not the default the
            // dialog offered.
            string label = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : "Excel";
            var report = new Dictionary<string, object> { ["sheets"] = new List<object> { ModelHealthRules.BuildModelHealthExportReport(Summary), ModelHealthRules.BuildPreflightExportReport(Preflight) } };
            return LastStatus = Saved(ReportExport.ExportReport(report, path, label), path, label + " raporu");
        }

        public string ExportBcf()
        {
            // The BCF topic count is read from the export result, not counted here.
            if (!HasScanned) throw new InvalidOperationException("BCF paketinden önce modeli tarayın.");
            var path = ReportExport.PickExportFile(".bcfzip", "Model-Health-Warnings", "BCF 2.1", "BCF|*.bcfzip", "model_health_auditor");
            if (string.IsNullOrEmpty(path)) return LastStatus = "Dışa aktarma iptal edildi.";
            var result = ModelHealthRules.ExportWarningBcfZip(Intelligence, path, 100, GroupingMode);
            return LastStatus = Text(result, "topic_count") + " BCF konusu kaydedildi: " + path;
        }

        /// <summary>Executive bundle: the JSON bundle plus its Markdown, HTML, findings CSV and pre-flight CSV beside it.</summary>
        public string ExportExecutiveBundle(ToolLaunchContext context)
        {
            // The JSON bundle is collected fresh from the document and active view, while the two
            // CSVs come from the stored Summary and Preflight. All five files share the picked
            // path's stem. Writes happen in order, so a failure partway leaves the earlier files
            // on disk.
            var uiDoc = Validate(context);
            var path = ReportExport.PickExportFile(".json", "Executive-BIM-Audit", "Executive BIM Audit", "JSON|*.json", "model_health_auditor");
            if (string.IsNullOrEmpty(path)) return LastStatus = "Dışa aktarma iptal edildi.";
            var bundle = ExecutiveAuditService.CollectExecutiveAuditBundle(Document, uiDoc.ActiveView, PreflightProfile);
            string stem = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            UserConfig.AtomicWrite(path, Json.Serialize(bundle, false, 2, false, false));
            UserConfig.AtomicWrite(stem + ".md", ModelHealthRules.RenderExecutiveMarkdownReport(bundle));
            UserConfig.AtomicWrite(stem + ".html", StudioSvgIcons.ReplaceEmojisWithSvg(ModelHealthRules.RenderExecutiveHtmlDashboard(bundle)));
            var rows = ModelHealthRules.ExportModelHealthCsvRows(Summary);
            // The CSV header is taken from the first row's keys; with no rows the header list is
            // empty.
            Saved(ReportExport.ExportReport(rows.FirstOrDefault()?.Keys.ToList() ?? new List<string>(), rows, stem + "-findings.csv", "CSV", null, "Model Health"), stem, "CSV");
            Saved(ReportExport.ExportReport(ModelHealthRules.BuildPreflightExportReport(Preflight), stem + "-preflight.csv", "CSV"), stem, "CSV");
            return LastStatus = "Yönetici denetim paketi kaydedildi: " + path;
        }

        /// <summary>
        /// Plans the reviewed fixes for an action. Warning fixes (autoremediate only) cover the
        /// enriched warnings touching the ids, or all when none are given; document steps are the
        /// ones the action names, narrowed to the ids when given.
        /// </summary>
        private (ReviewedWarningRemediation Warning, ReviewedDocumentRemediation Document) Plan(UIDocument uiDoc, string action, List<long> ids, bool allowDup)
        {
            // Any action beginning with "autoremediate", including one ending in "_dryrun", counts
            // as automatic. A null id list is replaced locally, so the caller's argument is not
            // changed.
            bool auto = action.StartsWith("autoremediate", StringComparison.Ordinal);
            ids ??= new List<long>();
            ReviewedWarningRemediation warning = null;
            if (auto)
            {
                // A warning is chosen when any of its finding ids is among the given ids, or every
                // warning when no ids are given; if none match, no warning plan is made.
                var selected = Rows(Get(Intelligence, "warnings")).Where(w => ids.Count == 0 || FindingIds(w).Any(ids.Contains)).ToList();
                if (selected.Count > 0) warning = WarningRemediationService.Prepare(Document, selected, "PRM", allowDup);
            }
            // For example, "delete_unplaced_rooms" enables only that step, while an autoremediate
            // action enables rooms, underlays and dimension staggering but never marks.
            var options = new Dictionary<string, object>
            {
                ["enable_delete_unplaced_rooms"] = auto || action == "delete_unplaced_rooms",
                ["enable_clear_underlays"] = auto || action == "remediate_underlays",
                ["enable_stagger_dimensions"] = auto,
                ["enable_populate_marks"] = action == "populate_marks",
            };
            var document = DocumentRemediationService.Prepare(Document, uiDoc.ActiveView, options, Summary);
            // When a warning plan exists, ExcludeCoveredWarningActions narrows the document plan
            // against it.
            if (warning != null) document = DocumentRemediationService.ExcludeCoveredWarningActions(document, warning);
            // Only ids that have a state in the document plan are kept as targets; any other id is
            // dropped.
            if (ids.Count > 0) document = DocumentRemediationService.SelectTargets(document, ids.Where(document.States.ContainsKey));
            return (warning, document);
        }

        /// <summary>
        /// With none set, no plan is built and the report has zero steps and a total of 0.
        /// </summary>
        public Dictionary<string, object> PreviewRemediation(ToolLaunchContext context, string action, List<long> ids, bool allowDup = false, bool none = false)
        {
            var uiDoc = Validate(context);
            var steps = new List<Dictionary<string, object>>();
            // Each step lists all its target ids but shows at most the first 12 as a sample.
            Dictionary<string, object> Step(string source, string title, List<long> targets) => new Dictionary<string, object>
            {
                ["source"] = source, ["title"] = title, ["count"] = targets.Count, ["element_ids"] = targets,
                ["sample_ids"] = string.Join(", ", targets.Take(12)),
            };
            string warningText = "";
            if (!none)
            {
                var (warning, document) = Plan(uiDoc, action, ids, allowDup);
                if (warning != null)
                {
                    // Warning actions are grouped by kind into one step each, with element ids
                    // made distinct within a kind.
                    foreach (var kind in warning.Actions.GroupBy(a => a.Kind)) steps.Add(Step("Warning", kind.Key, kind.Select(a => a.ElementId).Distinct().ToList()));
                    // This ids is the caller's argument, which Plan does not replace, so it can
                    // still be null here; the null check covers that.
                    warningText = " " + Text(ModelHealthRules.PreviewWarningGroupRemediation(Rows(Get(Intelligence, "warnings")).Where(w => ids == null || ids.Count == 0 || FindingIds(w).Any(ids.Contains)), allowDup), "status_tr");
                }
                // Only enabled document steps with at least one target become rows.
                foreach (var step in Rows(document.Plan["steps"]).Where(s => PyText.Truthy(Get(s, "enabled"))))
                {
                    var targets = IdsFrom(Get(step, "target_ids"));
                    if (targets.Count > 0) steps.Add(Step("Document", Text(step, "title"), targets));
                }
            }
            // The total adds step counts, so an element targeted by two steps is counted twice.
            int total = steps.Sum(s => (int)s["count"]);
            string summary = $"Dry-Run: {steps.Count} adımda {total} hedef (model değiştirilmedi).{warningText}";
            // Stored so the dashboard can show it until the next Refresh clears it.
            DryRunReport = new Dictionary<string, object> { ["steps"] = steps, ["total"] = total, ["summary"] = summary };
            LastStatus = summary;
            return DryRunReport;
        }

        /// <summary>
        /// Shows the planned fixes for review; only the rows left checked are applied, warning
        /// fixes first, in one transaction group, and the model is scanned again.
        /// </summary>
        public string ReviewRemediation(ToolLaunchContext context, string action, List<long> ids, bool allowDup = false, bool none = false)
        {
            var uiDoc = Validate(context);
            // When none is set, the method returns before any plan is made.
            if (none) return LastStatus = "Onarım için seçili öğe yok.";
            // For a "_dryrun" action the window only shows the plan; after it closes the method
            // returns without touching the model, whatever the dialog result.
            bool dryRun = action.EndsWith("_dryrun", StringComparison.Ordinal);
            var (warning, document) = Plan(uiDoc, action, ids, allowDup);
            var window = new ModelHealthRemediationWindow(warning, document, context.MainWindowHandle, dryRun);
            if (window.ShowDialog() != true || dryRun) return LastStatus = dryRun ? "Önizleme tamamlandı; model değiştirilmedi." : "Onarım iptal edildi.";
            // Validation runs again after the dialog, so the transaction only starts if the
            // audited document is still the active one.
            Validate(context);
            // Inside one transaction group, the checked warning actions run first and the checked
            // document targets second; the count adds the two results' totals.
            int applied = Transactions.ExecuteInTransactionGroup(Document, "Veltavex: Model Health Remediation", () =>
            {
                int count = 0;
                if (warning != null && window.SelectedWarningActions.Count > 0)
                    count += Convert.ToInt32(WarningRemediationService.Execute(Document, WarningRemediationService.FilterActions(warning, window.SelectedWarningActions))["total_remediated"]);
                if (window.SelectedDocumentTargetIds.Count > 0)
                    count += Convert.ToInt32(DocumentRemediationService.Execute(Document, DocumentRemediationService.SelectTargets(document, window.SelectedDocumentTargetIds), false)["total_applied"]);
                return count;
            });
            // Refresh sets its own status, and this prefixes the applied count to it.
            Refresh(context);
            return LastStatus = applied + " onarım uygulandı; model yeniden tarandı. " + LastStatus;
        }
    }
}
