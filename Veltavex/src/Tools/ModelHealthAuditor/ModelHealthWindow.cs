/*
 * Shows a model-health window over a ModelHealthSession, with KPI texts, filterable warning
 * groups, a findings list and a canvas preview of one finding, all driven by the session's Summary
 * and Intelligence dictionaries. Data flows one way, Populate to FilterGroups to FilterFindings to
 * Preview, and each step calls the next itself. Every button and user-driven filter change runs
 * through Guard, which validates the session, shows progress and turns exceptions into status
 * text. The _updating flag stops the list rebuilds from re-entering that chain through their own
 * SelectionChanged events. Opening any report closes this window and hands the session to the
 * report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// Takes its controls from the embedded XAML resource and looks each one up by name when it is
    /// needed, not once at start.
    /// </summary>
    public sealed class ModelHealthWindow : PyXamlWindow
    {
        private readonly ToolLaunchContext _context;
        private readonly ModelHealthSession _session;
        /// <summary>
        /// Set only while list sources and selections are replaced in code, so the SelectionChanged
        /// events raised by those changes return early in Guard.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Preview item for the first selected finding, or null when nothing is selected, in which
        /// case PreviewIds falls back to SelectedIds.
        /// </summary>
        private Dictionary<string, object> _preview;
        /// <summary>
        /// Throws instead of returning null, so a name missing from the XAML fails loudly at the
        /// first lookup.
        /// </summary>
        private T Control<T>(string name) where T : class
        {
            return Find<T>(name) ?? throw new InvalidOperationException("Missing Model Health control: " + name);
        }

        private bool Checked(string name) { return Control<CheckBox>(name).IsChecked == true; }
        private ListBox Findings { get { return Control<ListBox>("healthFindingsListBox"); } }
        private ListBox Groups { get { return Control<ListBox>("warningGroupsListBox"); } }

        public ModelHealthWindow(ToolLaunchContext context, ModelHealthSession session = null)
            : base("Veltavex.Tools.ModelHealthAuditor.ui.xaml", context.MainWindowHandle, true)
        {
            _context = context;
            // A session passed in is reused as is; otherwise a new one is built, which needs an
            // open document and throws without one.
            _session = session ?? new ModelHealthSession(context.Doc ?? throw new InvalidOperationException("An active Revit project is required."));

            // Hides the web-view host and shows the plain WPF grid, so only the classic layout is
            // used.
            Control<Border>("webViewHostBorder").Visibility = Visibility.Collapsed;
            Control<Grid>("classicWpfRootGrid").Visibility = Visibility.Visible;

            Click("refreshHealthButton", delegate { _session.Refresh(_context); Populate(); });
            Click("openWarningHtmlDashboardButton", delegate { Report(_session.DashboardHtml(), "Model Health & Warning Intelligence"); });
            Click("openMasterGuideHealthButton", delegate { Report(ModelHealthSession.MasterGuideHtml(), "Master Tool Catalog Guide"); });
            Click("openExecutiveHtmlButton", delegate { Report(ModelHealthRules.RenderExecutiveHtmlDashboard(ExecutiveAuditService.CollectExecutiveAuditBundle(_session.Document, _context.UiDoc.ActiveView, "standard_qa")), "Executive BIM Audit"); });
            Click("selectAllHealthButton", delegate { Findings.SelectAll(); });
            Click("resetIsolationHealthButton", delegate { _session.Navigator.Reset(_context.UiDoc); Text("healthScoreStatusText", "Oturumun geçici görünüm değişiklikleri geri alındı."); });
            Click("selectHealthFindingsButton", delegate { Navigate(SelectedIds()); });
            // Primary and secondary are the first and second ids of the previewed finding; with
            // fewer ids the sequence passed on is empty.
            Click("focusPrimaryElementButton", delegate { Navigate(PreviewIds().Take(1)); });
            Click("focusSecondaryElementButton", delegate { Navigate(PreviewIds().Skip(1).Take(1)); });
            // Always asks for a section box, whatever the checkbox says.
            Click("focusSectionBoxButton", delegate { Navigate(PreviewIds(), true); });
            Click("snapshotCompareButton", delegate { Text("healthScoreStatusText", _session.Snapshot()); });
            // The projection is set before Preview runs, so both the canvas and the header badge
            // use the new mode.
            Click("previewModePlanButton", delegate { _projection = "plan"; Preview(); });
            Click("previewModeIsoButton", delegate { _projection = "iso"; Preview(); });
            Click("previewModeHeatmapButton", delegate { _projection = "heatmap"; Preview(); });
            Click("exportHealthReportButton", delegate { Text("healthScoreStatusText", _session.ExportDialog(_context)); });
            Click("remediateUnderlaysButton", delegate { _session.ReviewRemediation(_context, "remediate_underlays", null); Populate(); });
            Click("autoRemediateWarningGroupButton", delegate { _session.ReviewRemediation(_context, "autoremediate_dryrun", SelectedIds()); Populate(); });
            // A SelectedIndex of -1 (no selection) is clamped to 0, which picks the first grouping
            // mode.
            Control<ComboBox>("groupingModeComboBox").SelectionChanged += delegate { Guard(delegate { _session.GroupingMode = ModelHealthRules.GroupingModes[Math.Max(0, Control<ComboBox>("groupingModeComboBox").SelectedIndex)]; FilterGroups(); }); };
            Control<ComboBox>("severityFilterComboBox").SelectionChanged += delegate { Guard(FilterGroups); };
            Control<TextBox>("warningSearchTextBox").TextChanged += delegate { Guard(FilterGroups); };
            Control<ComboBox>("domainFilterComboBox").SelectionChanged += delegate { Guard(FilterFindings); };
            Groups.SelectionChanged += delegate { Guard(FilterFindings); };
            Findings.SelectionChanged += delegate { Guard(Preview); };
            Findings.MouseDoubleClick += delegate { Guard(delegate { Navigate(SelectedIds()); }); };
            Control<Canvas>("warningPreviewCanvas").SizeChanged += delegate { Guard(Preview); };
            // Collects data only when the session has no summary yet, so a session handed in with
            // results is shown without a new scan.
            if (_session.Summary.Count == 0) _session.Refresh(context);
            Populate();
        }

        /// <summary>
        /// Every button goes through Guard, so clicks are ignored while a list is being rebuilt or
        /// the window is still initializing.
        /// </summary>
        private void Click(string name, Action action) { Control<Button>(name).Click += delegate { Guard(action); }; }
        private void Text(string name, string text) { Control<TextBlock>(name).Text = text; }

        private void Guard(Action action)
        {
            // Returns silently, with no progress shown, when the call comes from a programmatic
            // list update or from window setup.
            if (_updating || IsInitializing) return;
            VeltavexTheme.BeginWindowOperation(this, "Model Health işlemi yürütülüyor...", 10, false);
            try
            {
                // The progress scope is disposed before the completion message is shown; Validate
                // runs before every guarded action.
                using (_context.PushProgressScope((cur, tot, ph) => VeltavexTheme.UpdateWindowProgress(this, cur, tot, ph, true)))
                { _session.Validate(_context); action(); }
                VeltavexTheme.CompleteWindowProgress(this, string.IsNullOrWhiteSpace(_session.LastStatus) ? "İşlem tamamlandı." : _session.LastStatus);
            }
            catch (OperationCanceledException cancel)
            {
                // A cancellation without a message gets a default text, which goes to both the
                // status line and the progress bar.
                string message = string.IsNullOrWhiteSpace(cancel.Message) ? "İşlem iptal edildi." : cancel.Message;
                Text("healthScoreStatusText", message);
                VeltavexTheme.CancelWindowProgress(this, message);
            }
            catch (Exception ex) { string message = Transactions.OperationFailureMessage(ex); Text("healthScoreStatusText", message); VeltavexTheme.SetWindowProgressError(this, message); Alerts.Error(message, "Model Health Auditor"); }
        }

        private void Populate()
        {
            var summary = _session.Summary;
            var intelligence = _session.Intelligence;
            // Expects Intelligence to hold a kpis dictionary; any other value makes the cast
            // throw.
            var kpis = (Dictionary<string, object>)intelligence["kpis"];
            var health = ModelHealthRules.CalculateFindingHealthScorecard(summary);
            Text("healthScoreStatusText", _session.LastStatus);
            Text("kpiHealthScoreText", ModelHealthSession.Text(health, "weighted_health_score") + "/100 (" + ModelHealthSession.Text(health, "letter_grade") + ")");
            Text("kpiTotalWarningsText", ModelHealthSession.Text(kpis, "total_warnings") + " (" + ModelHealthSession.Text(kpis, "critical_count") + " Kritik)");
            Text("kpiWarningGroupsText", ModelHealthSession.Rows(ModelHealthSession.Get(intelligence, "groups")).Count + " Grup");
            Text("kpiKeystoneElementsText", ModelHealthSession.IdsFrom(ModelHealthSession.Get(intelligence, "keystone_element_ids")).Count + " Keystone");
            // A missing penalty counts as 0, and the invariant culture keeps the decimal point, so
            // 1.5 shows as "+1.50 sn".
            Text("kpiRegenPenaltyText", "+" + Convert.ToDouble(ModelHealthSession.Get(kpis, "estimated_regen_penalty_sec") ?? 0, System.Globalization.CultureInfo.InvariantCulture).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " sn");
            FilterGroups();
        }

        private void FilterGroups()
        {
            var byMode = (Dictionary<string, object>)_session.Intelligence["groups_by_mode"];
            var groups = ModelHealthSession.Rows(byMode[_session.GroupingMode]);
            // Maps combo indexes 0 to 4 onto the severity names; no selection (-1) becomes ALL.
            string severity = new[] { "ALL", "CRITICAL", "HIGH", "MEDIUM", "LOW" }[Math.Max(0, Control<ComboBox>("severityFilterComboBox").SelectedIndex)];
            var filtered = ModelHealthRules.FilterWarningGroups(groups, Control<TextBox>("warningSearchTextBox").Text, severity, false);
            // Choosing the first group here would normally raise Groups.SelectionChanged; the flag
            // suppresses that, so FilterFindings is called once, just below.
            _updating = true;
            try { Groups.ItemsSource = filtered.Select(g => new ModelHealthWarningGroupChoice(g)).ToList(); if (filtered.Count > 0) Groups.SelectedIndex = 0; }
            finally { _updating = false; }
            FilterFindings();
        }

        private void FilterFindings()
        {
            // Index 0 shows the selected group's warnings, 1 shows findings that need action, and
            // 2 to 5 filter by one category; any other index keeps every finding.
            int domain = Control<ComboBox>("domainFilterComboBox").SelectedIndex;
            var findings = ModelHealthSession.Rows(_session.Summary["findings"]);
            if (domain == 0)
            {
                var selectedGroup = Groups.SelectedItem as ModelHealthWarningGroupChoice;
                // With no group selected, for example when the filters match nothing, the list is
                // empty.
                findings = selectedGroup == null ? new List<Dictionary<string, object>>() : ModelHealthSession.Rows(ModelHealthSession.Get(selectedGroup.Group, "warnings"));
            }
            else if (domain == 1)
            {
                findings = findings.Where(f => PyText.Truthy(ModelHealthSession.Get(f, "needs_action"))).ToList();
            }
            else if (domain >= 2 && domain <= 5)
            {
                string cat = new[] { "Model Warnings", "Rooms & Spaces", "Views & Underlays", "Walls & Geometry" }[domain - 2];
                findings = findings.Where(f => ModelHealthSession.Text(f, "category") == cat).ToList();
            }
            _updating = true;
            try
            {
                var choices = findings.Select(f => new ModelHealthFindingChoice(f)).ToList();
                Findings.ItemsSource = choices;
                // Preselects at most 25 items: the first 25 in group mode, otherwise the first 25
                // that need action; if none qualify, the first item is selected instead.
                foreach (var choice in choices.Where(c => domain == 0 || PyText.Truthy(ModelHealthSession.Get(c.Finding, "needs_action"))).Take(25)) Findings.SelectedItems.Add(choice);
                if (Findings.SelectedItems.Count == 0 && choices.Count > 0) Findings.SelectedIndex = 0;
            }
            finally { _updating = false; }
            // Called directly because the selection changes made above did not raise the guarded
            // Preview handler.
            Preview();
        }

        private List<long> SelectedIds()
        {
            // Joins the ids of all selected findings and removes duplicates; with none, it falls
            // back to the ids of the selected group.
            var ids = Findings.SelectedItems.Cast<ModelHealthFindingChoice>().SelectMany(c => ModelHealthSession.FindingIds(c.Finding)).Distinct().ToList();
            if (ids.Count == 0 && Groups.SelectedItem is ModelHealthWarningGroupChoice group) ids = ModelHealthSession.FindingIds(group.Group);
            return ids;
        }
        private List<long> PreviewIds() { return _preview == null ? SelectedIds() : ModelHealthSession.FindingIds(_preview); }

        private void Preview()
        {
            // Only the first selected finding is previewed, even when several are selected.
            var finding = Findings.SelectedItems.Cast<ModelHealthFindingChoice>().FirstOrDefault();
            if (finding == null) { _preview = null; Control<Canvas>("warningPreviewCanvas").Children.Clear(); Text("selectedFindingDetailText", "Önizleme için bir bulgu seçin."); return; }
            _preview = ModelHealthService.BuildHealthFindingPreviewItem(_session.Document, finding.Finding);
            // Clicking an element on the canvas navigates to that single id, still through Guard.
            WarningCanvasRenderer.Render(Control<Canvas>("warningPreviewCanvas"), _preview, _projection, id => Guard(() => Navigate(new[] { id })), ModelHealthSession.Rows(_session.Intelligence["warnings"]));
            string detail = ModelHealthSession.Text(finding.Finding, "detail");
            // Uses the description when the detail text is empty.
            if (detail.Length == 0) detail = ModelHealthSession.Text(finding.Finding, "description");
            Text("selectedFindingDetailText", detail + "\n" + ModelHealthSession.Text(_preview, "root_cause_tr") + "\n" + ModelHealthSession.Text(_preview, "resolution_steps_tr"));
            // The badge shows the domain title and the current projection in upper case, for
            // example "PLAN".
            Text("previewHeaderBadgeText", "  " + ModelHealthSession.Text(_preview, "domain_title_tr") + " | " + _projection.ToUpperInvariant());
        }

        /// <summary>
        /// One of plan, iso or heatmap, set by the preview mode buttons.
        /// </summary>
        private string _projection = "plan";

        private void Navigate(IEnumerable<long> ids, bool sectionBox = false)
        {
            // The section box is used when either the caller asks for it or the 3D checkbox is
            // ticked; the other options come straight from their checkboxes.
            var result = _session.Navigator.Navigate(_context.UiDoc, ids, Checked("zoomToFitCheckBox"), sectionBox || Checked("sectionBox3DCheckBox"), Checked("isolateFindingsCheckBox"), Checked("highlightOverrideCheckBox"));
            Text("healthScoreStatusText", ModelHealthSession.Text(result, "status_text"));
            // With the report checkbox ticked, navigating also opens the report, and that closes
            // this window.
            if (Checked("openHealthOutputReportCheckBox")) Report(ModelHealthReportHtml.RenderAuditAndPreflight(_session.Summary, _session.Preflight, "tr"), "Model Health & Pre-Flight Report");
        }

        private void Report(string html, string title)
        {
            // The window closes first, and the same session goes to the report.
            Close();
            ModelHealthStudio.OpenReport(_context, _session, html, title);
        }
    }
}
