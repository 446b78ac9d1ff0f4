/*
 * Lets a user audit Revit plan views for an active underlay and then either duplicate them into
 * working views or clear the underlay in place. The tool class first tries the studio window and
 * reaches the dialog window through a fallback. The window loads saved settings from a per-tool
 * config and runs an audit through UnderlayViewPrepService. It lists each result as a
 * PlanViewAuditChoice and fills wall counts lazily for the first selected view. Applying saves the
 * settings, runs the create or clear operation on the selected view IDs, re-audits so the list
 * matches the model, and can render a report; handlers stay quiet inside InitializingWindow
 * scopes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using static Veltavex.Shared.Core.UserConfig;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Veltavex.Tools.UnderlayViewPrep;

/// <summary>
/// Revit Underlay & Working View Preparation Tool.
/// A comprehensive utility to safely audit, inspect, clean, and prepare Revit
/// floor plan views by clearing historical underlays or creating duplicate "Working Views"
/// for clean AEC production modeling.
/// </summary>
[VeltavexTool("solve.underlay_prep")]
public sealed class UnderlayViewPrepTool : IVeltavexTool
{
    /// <summary>
    /// Returns the same identifier given to the VeltavexTool attribute on the class.
    /// </summary>
    public string ToolId => "solve.underlay_prep";

    /// <summary>
    /// The classic dialog is reached two ways: through the fallback callback handed to Launch, or
    /// directly when Launch returns null.
    /// </summary>
    public void LaunchStudio(ToolLaunchContext ctx)
    {
        var launched = StudioWebViewWindow.Launch(
            ctx,
            new UnderlayViewPrepStudio(),
            title: "Underlay & Working View Preparation — Interactive Studio",
            fallback: () => LaunchClassic(ctx));
        if (launched == null)
        {
            LaunchClassic(ctx);
        }
    }

    public void LaunchClassic(ToolLaunchContext ctx)
    {
        // Without an active document there is nothing to audit, so the user gets an alert and no
        // window is built.
        if (ctx.Doc == null)
        {
            Alerts.Show("No active project document found.", "Underlay View Prep", true);
            return;
        }

        var win = new UnderlayViewPrepWindow(ctx.Doc, ctx.UiDoc, ctx.MainWindowHandle);
        // ShowDialog blocks until the user closes the window, so all work happens inside its event
        // handlers.
        win.ShowDialog();
    }
}

/// <summary>
/// Wraps one PlanUnderlayStatus as a list item. Most properties read straight through to Summary,
/// so wall counts written into that summary later appear once RefreshLabel runs.
/// </summary>
public sealed class PlanViewAuditChoice
{
    public PlanUnderlayStatus Summary { get; }
    public long ViewId => Summary.ViewId;
    public string ViewName => Summary.ViewName;
    public bool HasActiveUnderlay => Summary.HasActiveUnderlay;
    public bool TemplateLocksUnderlay => Summary.TemplateLocksUnderlay;
    public string Explanation => Summary.Explanation;
    /// <summary>
    /// False until PopulateViewWallCounts has filled this summary; while false, the label leaves
    /// out the wall section.
    /// </summary>
    public bool WallCountsLoaded { get; set; }

    /// <summary>Display label (mutable so labels can refresh after wall scan).</summary>
    public string Label { get; private set; } = string.Empty;

    public PlanViewAuditChoice(PlanUnderlayStatus summary, bool wallCountsLoaded = false)
    {
        // A null summary throws here, because every other property reads through it.
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
        WallCountsLoaded = wallCountsLoaded;
        RefreshLabel();
    }

    /// <summary>
    /// Example: an underlay view "L1" over "L0" whose template "Plan" locks it, with counts loaded
    /// at 12 and 30, gives "[! UNDERLAY + LOCKED] L1  |  Underlay: L0  |  Template: Plan (Locked)
    /// |  Walls: 12 active / 30 underlay".
    /// </summary>
    public void RefreshLabel()
    {
        // The LOCKED tag is only reachable when an underlay is active; a clean view shows "OK
        // CLEAN" whatever its template does.
        string statusTag = HasActiveUnderlay
            ? (TemplateLocksUnderlay ? "! UNDERLAY + LOCKED" : "! UNDERLAY ACTIVE")
            : "OK CLEAN";

        string ulName = Summary.UnderlayBaseName ?? "None";
        string tplName = Summary.TemplateName ?? "None";
        string tplDisplay = TemplateLocksUnderlay ? tplName + " (Locked)" : tplName;
        string wallInfo = WallCountsLoaded
            ? $"  |  Walls: {Summary.ActiveStoryWallCount} active / {Summary.UnderlayOnlyWallCount} underlay"
            : string.Empty;

        Label = $"[{statusTag}] {ViewName}  |  Underlay: {ulName}  |  Template: {tplDisplay}{wallInfo}";
    }

    /// <summary>
    /// The ListBox displays items through ToString, so this is what each row shows.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Dialog window for the audit and prepare workflow, bound to one Revit document for its lifetime.
/// </summary>
public sealed class UnderlayViewPrepWindow : PyXamlWindow
{
    private readonly Document _doc;
    private readonly UIDocument _uidoc;
    private readonly ConfigManager _cfg;
    /// <summary>
    /// Used as the config file name and also passed to the export file picker.
    /// </summary>
    private const string ToolConfigName = "underlay_view_prep";

    // ---------------- XAML controls ----------------
    public TextBlock summaryStatusText => Find<TextBlock>("summaryStatusText");
    public Button openHtmlReportButton => Find<Button>("openHtmlReportButton");
    public Button refreshViewsButton => Find<Button>("refreshViewsButton");
    public Button selectFlaggedViewsButton => Find<Button>("selectFlaggedViewsButton");
    public Button selectAllViewsButton => Find<Button>("selectAllViewsButton");
    public ListBox planViewsListBox => Find<ListBox>("planViewsListBox");
    public TextBlock selectedViewDetailText => Find<TextBlock>("selectedViewDetailText");

    public ComboBox actionModeComboBox => Find<ComboBox>("actionModeComboBox");
    public TextBox workingSuffixTextBox => Find<TextBox>("workingSuffixTextBox");
    public CheckBox detachLockedTemplatesCheckBox => Find<CheckBox>("detachLockedTemplatesCheckBox");
    public CheckBox openInteractiveReportCheckBox => Find<CheckBox>("openInteractiveReportCheckBox");
    public Button exportAuditButton => Find<Button>("exportAuditButton");
    public Button openSelectedViewButton => Find<Button>("openSelectedViewButton");
    public Button applyPrepButton => Find<Button>("applyPrepButton");

    /// <summary>
    /// Replaced on each RefreshAudit and shared by the HTML report, the export and the post-apply
    /// interactive report.
    /// </summary>
    public Dictionary<string, object?> AuditSummary { get; private set; } = new(StringComparer.Ordinal);
    public List<PlanViewAuditChoice> ViewChoices { get; private set; } = new();
    public string LastStatusMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Order matters here: the config must exist before LoadSavedSettings reads it, and the audit
    /// runs last so the list fills after the controls are set.
    /// </summary>
    public UnderlayViewPrepWindow(Document doc, UIDocument? uidoc = null, nint? ownerHandle = null)
        : base("Tools/UnderlayViewPrep/ui.xaml", ownerHandle, true)
    {
        _doc = doc;
        _uidoc = uidoc;

        // Initialize configuration manager
        var fallback = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["settings"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["action_mode_index"] = 0,
                ["working_suffix"] = " - Working (No Underlay)",
                ["detach_locked_templates"] = false,
                ["open_interactive_report"] = true
            },
            ["ui_state"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        };
        _cfg = new ConfigManager(ToolConfigName, fallback);

        WireControls();
        LoadSavedSettings();
        RefreshAudit();
    }

    private void WireControls()
    {
        if (refreshViewsButton != null)
            refreshViewsButton.Click += refresh_views_click;
        if (openHtmlReportButton != null)
            openHtmlReportButton.Click += open_html_report_click;
        if (selectFlaggedViewsButton != null)
            selectFlaggedViewsButton.Click += select_flagged_click;
        if (selectAllViewsButton != null)
            selectAllViewsButton.Click += select_all_click;
        if (exportAuditButton != null)
            exportAuditButton.Click += export_click;
        if (openSelectedViewButton != null)
            openSelectedViewButton.Click += open_selected_view_click;
        if (applyPrepButton != null)
            applyPrepButton.Click += apply_click;
        if (planViewsListBox != null)
            planViewsListBox.SelectionChanged += on_view_selection_changed;
        if (actionModeComboBox != null)
            actionModeComboBox.SelectionChanged += on_action_mode_changed;
    }

    private void LoadSavedSettings()
    {
        // While this scope is open, IsInitializing is true, so setting SelectedIndex below does
        // not run on_action_mode_changed. That is why UpdateUiForActionMode is called explicitly
        // at the end.
        using var _ = InitializingWindow();

        try
        {
            // A saved value that cannot convert throws and is swallowed, and an out-of-range index
            // is ignored; in both cases the combo box keeps its XAML selection.
            int modeIdx = Convert.ToInt32(_cfg.GetSetting("action_mode_index", 0) ?? 0, CultureInfo.InvariantCulture);
            if (actionModeComboBox != null && modeIdx >= 0 && modeIdx < actionModeComboBox.Items.Count)
                actionModeComboBox.SelectedIndex = modeIdx;
        }
        catch { }

        // A saved value that is not a string falls back to the default suffix.
        string suffix = _cfg.GetSetting("working_suffix", " - Working (No Underlay)") as string ?? " - Working (No Underlay)";
        if (workingSuffixTextBox != null)
            workingSuffixTextBox.Text = suffix;

        if (detachLockedTemplatesCheckBox != null)
            detachLockedTemplatesCheckBox.IsChecked = PyText.Truthy(_cfg.GetSetting("detach_locked_templates", false));

        if (openInteractiveReportCheckBox != null)
            openInteractiveReportCheckBox.IsChecked = PyText.Truthy(_cfg.GetSetting("open_interactive_report", true));

        UpdateUiForActionMode();
    }

    /// <summary>
    /// Persists the current control values. A SelectedIndex of -1 (no selection) is stored as 0.
    /// Any failure is swallowed so that apply_click still goes ahead.
    /// </summary>
    private void SaveCurrentSettings()
    {
        try
        {
            if (actionModeComboBox != null)
                _cfg.SetSetting("action_mode_index", Math.Max(0, actionModeComboBox.SelectedIndex));
            if (workingSuffixTextBox != null)
                _cfg.SetSetting("working_suffix", workingSuffixTextBox.Text ?? " - Working (No Underlay)");
            if (detachLockedTemplatesCheckBox != null)
                _cfg.SetSetting("detach_locked_templates", detachLockedTemplatesCheckBox.IsChecked ?? false);
            if (openInteractiveReportCheckBox != null)
                _cfg.SetSetting("open_interactive_report", openInteractiveReportCheckBox.IsChecked ?? false);
            _cfg.Save();
        }
        catch { }
    }

    /// <summary>
    /// Replaces AuditSummary and ViewChoices with a fresh audit. New choices start with wall counts
    /// not loaded, so counts fetched earlier are dropped and refetched on demand.
    /// </summary>
    public void RefreshAudit()
    {
        AuditSummary = UnderlayViewPrepService.AuditPlanViews(
            _doc,
            viewIds: null,
            planOnly: false,
            out List<PlanUnderlayStatus> detailsList);

        // A new choice list is built for each new audit result.
        ViewChoices = detailsList.Select(v => new PlanViewAuditChoice(v, false)).ToList();

        // Filling the list and pre-selecting items inside the initializing scope keeps
        // SelectionChanged from running per item; the detail text is updated once at the end
        // instead.
        using (InitializingWindow())
        {
            if (planViewsListBox != null)
            {
                planViewsListBox.ItemsSource = ViewChoices;
                planViewsListBox.SelectedItems.Clear();

                // Pre-select views that already have active underlay to speed up common workflow.
                foreach (var choice in ViewChoices)
                    if (choice.HasActiveUnderlay)
                        planViewsListBox.SelectedItems.Add(choice);
            }
        }

        int totalCount = ViewChoices.Count;
        // Clean and flagged counts split the total between them, for example 10 views with 3
        // flagged give "7 clean, 3 with active Underlay". The locked count is taken over all
        // choices.
        int cleanCount = ViewChoices.Count(c => !c.HasActiveUnderlay);
        int flaggedCount = ViewChoices.Count(c => c.HasActiveUnderlay);
        int lockedCount = ViewChoices.Count(c => c.TemplateLocksUnderlay);

        string status = $"Audited {totalCount} plan views: {cleanCount} clean, {flaggedCount} with active Underlay ({lockedCount} locked by View Template).";
        LastStatusMessage = status;
        if (summaryStatusText != null)
            summaryStatusText.Text = status;

        UpdateSelectedViewDetail();
    }

    /// <summary>
    /// Only the first entry in SelectedItems gets its wall counts filled. The flag makes this
    /// happen once per choice per audit, and Items.Refresh redraws the changed label; refresh
    /// errors are ignored.
    /// </summary>
    private void UpdateSelectedViewDetail()
    {
        if (selectedViewDetailText == null)
            return;

        var selected = GetSelectedChoices();
        if (selected.Count == 0)
        {
            selectedViewDetailText.Text = "Görünüm Detayı: Listeden bir kat planı seçtiğinizde aktif kat duvar sayısı, altlık duvar sayısı ve View Template kilidi burada açıklanır.";
            return;
        }

        var first = selected[0];
        if (!first.WallCountsLoaded && _doc != null)
        {
            UnderlayViewPrepService.PopulateViewWallCounts(_doc, first.Summary);
            first.WallCountsLoaded = true;
            first.RefreshLabel();
            try { planViewsListBox?.Items.Refresh(); } catch { }
        }

        selectedViewDetailText.Text = $"Seçili Plan ({selected.Count} adet): '{first.ViewName}' — {first.Explanation}";
    }

    /// <summary>
    /// Returns an empty list when the list box is missing; OfType drops any item that is not a
    /// PlanViewAuditChoice.
    /// </summary>
    public List<PlanViewAuditChoice> GetSelectedChoices()
    {
        if (planViewsListBox?.SelectedItems == null)
            return new List<PlanViewAuditChoice>();
        return planViewsListBox.SelectedItems.OfType<PlanViewAuditChoice>().ToList();
    }

    /// <summary>
    /// Index 0 (create working views) enables the suffix box and disables the detach checkbox. Any
    /// other index, the clear-in-place mode, does the reverse. No selection is treated as 0.
    /// </summary>
    private void UpdateUiForActionMode()
    {
        int modeIdx = actionModeComboBox?.SelectedIndex ?? 0;
        bool isCreateMode = modeIdx == 0;

        if (workingSuffixTextBox != null)
            workingSuffixTextBox.IsEnabled = isCreateMode;
        if (detachLockedTemplatesCheckBox != null)
            detachLockedTemplatesCheckBox.IsEnabled = !isCreateMode;
    }

    public void on_action_mode_changed(object? sender, EventArgs e)
    {
        // Skipped while settings are being loaded, since LoadSavedSettings applies the mode
        // itself.
        if (IsInitializing) return;
        UpdateUiForActionMode();
    }

    public void on_view_selection_changed(object? sender, EventArgs e)
    {
        // Skipped during programmatic selection changes; those callers update the detail once
        // themselves.
        if (IsInitializing) return;
        UpdateSelectedViewDetail();
    }

    public void refresh_views_click(object? sender, EventArgs e)
    {
        RefreshAudit();
    }

    /// <summary>
    /// Renders the current audit alone, with no working-view or cleared-view results. A failure
    /// becomes an alert instead of escaping the click handler.
    /// </summary>
    public void open_html_report_click(object? sender, EventArgs e)
    {
        try
        {
            UnderlayViewPrepService.RenderUnderlayPrepHtmlReport(
                AuditSummary,
                cleanWorkingViews: null,
                cleanedViewIds: null,
                title: null,
                openInBrowser: true,
                doc: _doc,
                uidoc: _uidoc,
                owner: this,
                "tr");
        }
        catch (Exception ex)
        {
            Alerts.Show("HTML rapor oluşturulamadı:\n" + ex.Message, "Underlay View Prep", true);
        }
    }

    /// <summary>
    /// Re-applies the same pre-selection RefreshAudit makes, without running a new audit.
    /// </summary>
    public void select_flagged_click(object? sender, EventArgs e)
    {
        if (planViewsListBox == null)
            return;

        using (InitializingWindow())
        {
            planViewsListBox.SelectedItems.Clear();
            foreach (var choice in ViewChoices)
            {
                if (choice.HasActiveUnderlay)
                    planViewsListBox.SelectedItems.Add(choice);
            }
        }
        UpdateSelectedViewDetail();
    }

    /// <summary>
    /// SelectAll runs in the initializing scope so the detail text is rebuilt once and not per
    /// selection change.
    /// </summary>
    public void select_all_click(object? sender, EventArgs e)
    {
        if (planViewsListBox == null)
            return;

        using (InitializingWindow())
        {
            planViewsListBox.SelectAll();
        }
        UpdateSelectedViewDetail();
    }

    /// <summary>
    /// Only the first selected view is activated. A missing document or UI document returns
    /// silently, and an ID that does not resolve to a View does nothing.
    /// </summary>
    public void open_selected_view_click(object? sender, EventArgs e)
    {
        var selected = GetSelectedChoices();
        if (selected.Count == 0)
        {
            Alerts.Show("Lütfen açmak istediğiniz bir kat planını listeden seçin.", "Underlay View Prep", true);
            return;
        }

        long viewId = selected[0].ViewId;
        if (_doc == null || _uidoc == null)
            return;

        try
        {
            var elem = _doc.GetElement(Ids.Create(viewId)) as View;
            if (elem != null)
            {
                _uidoc.ActiveView = elem;
                LastStatusMessage = $"Görünüm açıldı: {selected[0].ViewName} (ID: {viewId})";
                if (summaryStatusText != null)
                    summaryStatusText.Text = LastStatusMessage;
            }
        }
        catch (Exception ex)
        {
            Alerts.Show("Seçili görünüm açılamadı:\n" + ex.Message, "Underlay View Prep", true);
        }
    }

    public void export_click(object? sender, EventArgs e)
    {
        // The timestamp in yyyyMMdd_HHmmss form gives the suggested file name.
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string? path = ReportExport.PickExportFile(
            "xlsx",
            $"Plan_Underlay_Audit_{timestamp}.xlsx",
            "Save Plan Underlay Audit Report",
            "Excel Workbook (*.xlsx)|*.xlsx|CSV File (*.csv)|*.csv",
            ToolConfigName);

        if (string.IsNullOrEmpty(path))
            return;

        // Only a .xlsx extension, compared case-insensitively, selects Excel; every other
        // extension, including .csv, is written as CSV.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string fmt = ext == ".xlsx" ? "Excel" : "CSV";

        var exportReport = UnderlayViewPrepService.BuildUnderlayAuditExportReport(AuditSummary);

        try
        {
            var result = ReportExport.ExportReport(exportReport, path, fmt);
            // The count shown comes from the "rooms" entry of the export result and is 0 when that
            // key is missing.
            var rooms = result.TryGetValue("rooms", out var r) ? Convert.ToInt32(r, CultureInfo.InvariantCulture) : 0;
            Alerts.Show(
                $"Underlay denetim raporu kaydedildi ({rooms} kat planı):\n{result["path"]}",
                "Underlay View Prep");
        }
        catch (Exception ex)
        {
            Alerts.Show("Dışa aktarma başarısız:\n" + ex.Message, "Underlay View Prep", true);
        }
    }

    /// <summary>
    /// Runs the chosen preparation on every selected view, then re-audits and reports what
    /// happened.
    /// </summary>
    public void apply_click(object? sender, EventArgs e)
    {
        var selected = GetSelectedChoices();
        if (selected.Count == 0)
        {
            Alerts.Show("Lütfen hazırlanacak veya temizlenecek en az bir kat planı seçin.", "Underlay View Prep", true);
            return;
        }

        // Settings are saved before the operation, so the chosen options persist even if it fails.
        SaveCurrentSettings();

        // IDs are copied out first because RefreshAudit later replaces ItemsSource and clears the
        // selection.
        var selectedIds = new List<long>(selected.Select(c => c.ViewId));
        bool isCreateMode = (actionModeComboBox?.SelectedIndex ?? 0) == 0;
        bool renderReport = openInteractiveReportCheckBox?.IsChecked ?? false;

        try
        {
            // The progress display opens at 10. Each callback passes Math.Max(1, tot) so a zero
            // total is never handed on.
            VeltavexTheme.BeginWindowOperation(
                this,
                isCreateMode ? "Temiz çalışma görünümleri oluşturuluyor..." : "Underlay temizliği uygulanıyor...",
                progress: 10);

            if (isCreateMode)
            {
                string suffix = workingSuffixTextBox?.Text ?? " - Working (No Underlay)";
                var result = UnderlayViewPrepService.CreateCleanWorkingViews(
                    _doc,
                    selectedIds,
                    suffix,
                    copyDetailing: true,
                    progressCb: (cur, tot, ph) => VeltavexTheme.UpdateWindowProgress(this, cur, Math.Max(1, tot), ph, canCancel: true));

                // When "created_views" is missing or not a sequence of dictionaries, this is null
                // and becomes an empty list below.
                var cleanWorkingViews = result.TryGetValue("created_views", out var cvObj)
                    ? cvObj as IEnumerable<IDictionary<string, object>>
                    : null;

                List<IDictionary<string, object>> workingList = cleanWorkingViews?.ToList() ?? new List<IDictionary<string, object>>();

                // Re-run audit immediately to reflect changes
                RefreshAudit();

                if (renderReport)
                {
                    InteractiveReport.RenderUnderlayPrepReport(AuditSummary, workingList, null, title: "Underlay & View Preparation Summary");
                }

                // A new view is opened automatically only when exactly one was created; SafeValue
                // yields -1 for a missing ID, which the positive check skips, and activation
                // errors are ignored.
                if (workingList.Count == 1 && _uidoc != null && _doc != null)
                {
                    long newViewId = Ids.SafeValue(workingList[0].TryGetValue("working_view_id", out var wid) ? wid : null, -1);
                    if (newViewId > 0)
                    {
                        if (_doc.GetElement(Ids.Create(newViewId)) is View newView)
                        {
                            try { _uidoc.ActiveView = newView; } catch { }
                        }
                    }
                }

                // The alert lists at most the first 10 created views, read from their name and ID
                // entries.
                string rptMsg = string.Join("\n", workingList.Take(10).Select(c => $"• {c["working_view_name"]} (ID: {c["working_view_id"]})"));
                LastStatusMessage = $"{workingList.Count} adet temiz çalışma görünümü (Working View) oluşturuldu.";
                if (summaryStatusText != null)
                    summaryStatusText.Text = LastStatusMessage;

                // Created count is passed as both done and total, so the progress display ends
                // full.
                VeltavexTheme.CompleteWindowProgress(this, LastStatusMessage, workingList.Count, workingList.Count);
                Alerts.Show($"{workingList.Count} adet temiz çalışma görünümü (Working View) oluşturuldu:\n\n{rptMsg}", "Underlay View Prep");
            }
            else
            {
                // Clear mode: views whose template locks the underlay come back as skipped unless
                // templates are detached.
                bool detachTemplates = detachLockedTemplatesCheckBox?.IsChecked ?? false;
                var result = UnderlayViewPrepService.ClearUnderlayOnViews(
                    _doc,
                    selectedIds,
                    detachViewTemplates: detachTemplates,
                    validateAfter: false,
                    progressCb: (cur, tot, ph) => VeltavexTheme.UpdateWindowProgress(this, cur, Math.Max(1, tot), ph, canCancel: true));

                // When a result key is missing or not a sequence of long, the matching list is
                // empty.
                var clearedIds = result.TryGetValue("cleared_view_ids", out var cObj) && cObj is IEnumerable<long> cEnum
                    ? cEnum.Select(x => x).ToList()
                    : new List<long>();
                var skippedIds = result.TryGetValue("skipped_view_ids", out var sObj) && sObj is IEnumerable<long> sEnum
                    ? sEnum.ToList()
                    : new List<long>();

                // Re-run audit immediately
                RefreshAudit();

                if (renderReport)
                {
                    InteractiveReport.RenderUnderlayPrepReport(AuditSummary, null, clearedIds, title: "Underlay & View Preparation Summary");
                }

                string rptMsg = $"{clearedIds.Count} kat planında Underlay 'None' olarak temizlendi.";
                // The skipped note points the user to the create mode or the detach option for
                // views a template kept locked.
                if (skippedIds.Count > 0)
                {
                    rptMsg += $"\n\n{skippedIds.Count} görünüm View Template kilidi nedeniyle atlandı. " +
                              "Bunlar için 'Duplicate Clean Working Views' modunu veya 'Detach View Template' seçeneğini kullanabilirsiniz.";
                }

                LastStatusMessage = rptMsg;
                if (summaryStatusText != null)
                    summaryStatusText.Text = LastStatusMessage;

                // Progress ends as cleared over selected, for example 3 of 5 when two views were
                // skipped.
                VeltavexTheme.CompleteWindowProgress(this, $"{clearedIds.Count} kat planında Underlay temizlendi.", clearedIds.Count, selectedIds.Count);
                // The third argument is true only when views were skipped, the same flag this file
                // passes with its error alerts.
                Alerts.Show(rptMsg, "Underlay View Prep", skippedIds.Count > 0);
            }
        }
        catch (Exception ex)
        {
            // On failure the audit is not refreshed; the progress display shows the error and the
            // user gets an alert.
            VeltavexTheme.SetWindowProgressError(this, ex.Message);
            Alerts.Show("İşlem sırasında hata oluştu:\n" + ex.Message, "Underlay View Prep", true);
        }
    }
}
