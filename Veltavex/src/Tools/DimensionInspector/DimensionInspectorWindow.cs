/*
 * Audits the dimensions and walls of the active Revit view and lets the user review the findings,
 * select or isolate them, stagger crowded dimension text, export the audit and open an HTML
 * report. The constructor looks up the named XAML controls, wires their handlers and then runs a
 * first audit. RefreshAudit stores the service's summary dictionary in _auditSummary and wraps
 * each finding in a FindingChoice inside _allChoices. ApplyFilter projects _allChoices into the
 * list box, and the button handlers read the list selection together with _auditSummary. Every
 * value coming from DimensionInspectorService is read by key name through its GetInt, GetString,
 * GetLong and GetBool helpers.
 */
namespace Veltavex.Tools.DimensionInspector;

using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Ui;
using static Veltavex.Shared.Revit.Transactions;

/// <summary>
/// Code-behind for the Dimension &amp; Wall Reference Inspector WPF window.
/// </summary>
public sealed class DimensionInspectorWindow : PyXamlWindow
{
    private readonly UIDocument _uidoc;
    private readonly Document _doc;
    
    private readonly TextBlock _summaryStatusText;
    private readonly Button _refreshDimensionButton;
    private readonly ComboBox _filterScopeComboBox;
    private readonly Button _selectAllDimButton;
    private readonly Button _resetDimIsolationButton;
    private readonly ListBox _findingsListBox;
    private readonly TextBlock _selectedDimFindingDetailText;
    private readonly CheckBox _enableLeaderCheckBox;
    private readonly CheckBox _isolateSelectionCheckBox;
    private readonly CheckBox _openInteractiveReportCheckBox;
    private readonly Button _exportInspectorButton;
    private readonly Button _openDimHtmlReportButton;
    private readonly Button _selectFindingsButton;
    private readonly Button _staggerDimensionsButton;

    /// <summary>
    /// Replaced on every successful audit; export, the reports and the stagger fallback all read
    /// whatever audit ran last.
    /// </summary>
    private Dictionary<string, object?> _auditSummary = new Dictionary<string, object?>(StringComparer.Ordinal);
    /// <summary>
    /// Unfiltered findings from the last audit; ApplyFilter derives the visible list from this and
    /// never changes it.
    /// </summary>
    private List<FindingChoice> _allChoices = new List<FindingChoice>();

    public DimensionInspectorWindow(UIDocument uidoc, Document doc, nint? ownerHandle = null)
        : base("Tools/DimensionInspector/ui.xaml", ownerHandle, true)
    {
        _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        
        _summaryStatusText = Find<TextBlock>("summaryStatusText");
        _refreshDimensionButton = Find<Button>("refreshDimensionButton");
        _filterScopeComboBox = Find<ComboBox>("filterScopeComboBox");
        _selectAllDimButton = Find<Button>("selectAllDimButton");
        _resetDimIsolationButton = Find<Button>("resetDimIsolationButton");
        _findingsListBox = Find<ListBox>("findingsListBox");
        _selectedDimFindingDetailText = Find<TextBlock>("selectedDimFindingDetailText");
        _enableLeaderCheckBox = Find<CheckBox>("enableLeaderCheckBox");
        _isolateSelectionCheckBox = Find<CheckBox>("isolateSelectionCheckBox");
        _openInteractiveReportCheckBox = Find<CheckBox>("openInteractiveReportCheckBox");
        _exportInspectorButton = Find<Button>("exportInspectorButton");
        _openDimHtmlReportButton = Find<Button>("openDimHtmlReportButton");
        _selectFindingsButton = Find<Button>("selectFindingsButton");
        _staggerDimensionsButton = Find<Button>("staggerDimensionsButton");

        // Handlers are bound before the first audit, so the preselection made by ApplyFilter
        // already raises OnDimSelectionChanged and fills the detail text; if the audit throws,
        // construction fails.
        BindEvents();
        RefreshAudit(null, null);
        InitializingWindow();
    }

    /// <summary>
    /// Prefers the UI document's view and falls back to the document's own active view; it can
    /// still be null.
    /// </summary>
    private View? ActiveView => _uidoc.ActiveView ?? _doc.ActiveView;

    private void BindEvents()
    {
        // A null control field skips attaching its handler instead of throwing.
        if (_refreshDimensionButton is not null) _refreshDimensionButton.Click += RefreshAudit;
        if (_filterScopeComboBox is not null) _filterScopeComboBox.SelectionChanged += OnFilterChanged;
        if (_selectAllDimButton is not null) _selectAllDimButton.Click += OnSelectAllClick;
        if (_resetDimIsolationButton is not null) _resetDimIsolationButton.Click += OnResetIsolationClick;
        if (_findingsListBox is not null) _findingsListBox.SelectionChanged += OnDimSelectionChanged;
        if (_selectFindingsButton is not null) _selectFindingsButton.Click += OnSelectClick;
        if (_staggerDimensionsButton is not null) _staggerDimensionsButton.Click += OnStaggerClick;
        if (_exportInspectorButton is not null) _exportInspectorButton.Click += OnExportClick;
        if (_openDimHtmlReportButton is not null) _openDimHtmlReportButton.Click += OnOpenHtmlReportClick;
    }

    private void RefreshAudit(object? sender, RoutedEventArgs? e)
    {
        View? view = ActiveView;
        // With no view the previous findings and summary are left untouched; only the status and a
        // warning change.
        if (view is null)
        {
            if (_summaryStatusText is not null) _summaryStatusText.Text = "No active view found.";
            VeltavexTheme.SetWindowProgressWarning(this, "Aktif görünüm bulunamadı.");
            return;
        }

        VeltavexTheme.BeginWindowOperation(this, "Ölçü ve duvar denetimi başlatıldı...");
        try
        {
            // The progress callback caps cur at 90 and raises tot to at least 1, so a zero total
            // is never passed on; CompleteWindowProgress reports the end.
            _auditSummary = DimensionInspectorService.AuditViewDimensionsAndWalls(
                _doc,
                view,
                null,
                null,
                100.0,
                (cur, tot, ph) => VeltavexTheme.UpdateWindowProgress(this, Math.Min(90, cur), Math.Max(1, tot), ph));

            string viewName = view.Name ?? "Active View";
            // An HTML report is rendered on each refresh without opening a browser, so it matches
            // the latest audit.
            DimensionInspectorService.RenderDimensionInspectorHtmlReport(_auditSummary, null, viewName, null, openInBrowser: false);

            var findingsRaw = DimensionInspectorService.ExtractDictList(_auditSummary, "findings");
            _allChoices = findingsRaw.Select(f => new FindingChoice(f)).ToList();

            string summaryMsg = $"Ölçüler (Dimensions): {DimensionInspectorService.GetInt(_auditSummary, "total_dimensions")} " +
                                  $"({DimensionInspectorService.GetInt(_auditSummary, "flagged_dimension_count")} sıkışık / {DimensionInspectorService.GetInt(_auditSummary, "staggerable_dimension_count")} şaşırtılabilir) | " +
                                  $"Duvarlar (Walls): {DimensionInspectorService.GetInt(_auditSummary, "total_walls")} " +
                                  $"({DimensionInspectorService.GetInt(_auditSummary, "flagged_wall_count")} uç referans uyarısı).";
            
            if (_summaryStatusText is not null) _summaryStatusText.Text = summaryMsg;
            ApplyFilter();
            VeltavexTheme.CompleteWindowProgress(this, summaryMsg);
        }
        catch (Exception ex)
        {
            VeltavexTheme.SetWindowProgressError(this, OperationFailureMessage(ex));
            // The error is shown on the window and then rethrown, so the constructor or the click
            // that started the refresh sees the exception.
            throw;
        }
    }

    private void ApplyFilter()
    {
        if (_findingsListBox is null) return;
        // A null combo box counts as index 0, the actionable-only view; SelectedIndex -1 or 1
        // falls through to showing everything.
        int filterIdx = _filterScopeComboBox?.SelectedIndex ?? 0;
        List<FindingChoice> filtered;

        if (filterIdx == 0) // Only Actionable Issues
        {
            filtered = _allChoices.Where(c => c.NeedsAction).ToList();
        }
        else if (filterIdx == 2) // Dimension Readability
        {
            // Category matching ignores case, so "wall end reference" and "Wall End Reference"
            // both match the wall filter.
            filtered = _allChoices.Where(c => string.Equals(c.Category, "Dimension Readability", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        else if (filterIdx == 3) // Wall End Reference
        {
            filtered = _allChoices.Where(c => string.Equals(c.Category, "Wall End Reference", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        else // Show All
        {
            filtered = _allChoices.ToList();
        }

        _findingsListBox.ItemsSource = filtered;
        // Clearing first drops any selection from the previous list before the actionable rows are
        // selected again.
        _findingsListBox.SelectedItems.Clear();
        
        // Every NeedsAction row in the filtered list is preselected, so Select and Stagger act on
        // actionable findings unless the user changes the selection.
        foreach (var c in filtered)
        {
            if (c.NeedsAction)
            {
                _findingsListBox.SelectedItems.Add(c);
            }
        }
    }

    private void OnFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void OnSelectAllClick(object? sender, RoutedEventArgs e)
    {
        _findingsListBox?.SelectAll();
    }

    /// <summary>
    /// Only the first selected finding is described, even when several are selected.
    /// </summary>
    private void OnDimSelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (_selectedDimFindingDetailText is null) return;

        var choices = GetSelectedChoices();
        if (choices.Count == 0)
        {
            _selectedDimFindingDetailText.Text = "Bulgu Rehberi: Listeden bir ölçü zinciri veya duvar seçtiğinizde ne anlama geldiği ve nasıl çözüleceği burada açıklanır.";
            return;
        }

        var choice = choices[0];
        var f = choice.Finding;
        string category = choice.Category;
        string actionGuide;
        
        // Any category other than "Dimension Readability" gets the wall-reference guidance, and
        // NeedsAction picks between the fix text and the all-clear text.
        if (string.Equals(category, "Dimension Readability", StringComparison.OrdinalIgnoreCase))
        {
            actionGuide = choice.NeedsAction 
                ? "ÇÖZÜM: Bu ölçü zincirinde kağıt üzerinde çok dar segmentler var. 'Dar Ölçü Yazılarını Şaşırt (Stagger)' butonuna basarak metinlerin birbirine girmesini otomatik önleyebilirsiniz."
                : "DURUM: Tüm segmentler kağıt ölçeğinde rahat okunabilir genişlikte.";
        }
        else
        {
            actionGuide = choice.NeedsAction 
                ? "ÇÖZÜM: Bu duvarın uç birleşimi pahlı (Miter) veya referans yüzeyi eksik olduğu için otomatik ölçülendirmede atlanabilir. 'Görünümde Seç / Göster' ile duvar birleşimini (Wall Join) kontrol edin."
                : "DURUM: Duvarın her iki ucu da temiz dik referans yüzeyine sahip.";
        }

        _selectedDimFindingDetailText.Text = $"[{category}] {DimensionInspectorService.GetString(f, "label")} " +
                                             $"(ID: {DimensionInspectorService.GetLong(f, "element_id")}) — {DimensionInspectorService.GetString(f, "detail")}\n{actionGuide}";
    }

    private void OnResetIsolationClick(object? sender, RoutedEventArgs e)
    {
        View? view = ActiveView;
        if (view is null) return;

        // The service's boolean result alone decides which message is shown; nothing else in the
        // window changes.
        if (DimensionInspectorService.ResetTemporaryIsolation(_doc, view))
        {
            Alerts.Show("Aktif görünümdeki geçici izolasyon (Temporary Isolate) sıfırlandı.", "Dimension Inspector");
        }
        else
        {
            Alerts.Show("Geçici izolasyon sıfırlanamadı.", "Dimension Inspector");
        }
    }

    private List<FindingChoice> GetSelectedChoices()
    {
        if (_findingsListBox?.SelectedItems is null) return new List<FindingChoice>();
        // The cast holds because ItemsSource is only ever set to lists of FindingChoice.
        return _findingsListBox.SelectedItems.Cast<FindingChoice>().ToList();
    }

    private void OnSelectClick(object? sender, RoutedEventArgs e)
    {
        var choices = GetSelectedChoices();
        if (choices.Count == 0)
        {
            Alerts.Show("Select at least one finding in the list.", "Dimension Inspector");
            return;
        }

        // Distinct sends each element once even when several findings point to the same element;
        // ActiveView is passed on even if it is null.
        List<long> ids = choices.Select(c => c.ElementId).Distinct().ToList();
        var res = DimensionInspectorService.SelectOrIsolateAuditItems(
            _uidoc,
            ActiveView,
            ids,
            isolateMode: _isolateSelectionCheckBox?.IsChecked == true);

        // The interactive report is built from the stored audit, not from the selection just made.
        if (_openInteractiveReportCheckBox?.IsChecked == true)
        {
            DimensionInspectorService.FormatDimensionInspectorOutputReport(_auditSummary);
        }

        Alerts.Show($"Selected {DimensionInspectorService.GetInt(res, "selected_count")} element(s) in the active view.", "Dimension Inspector");
    }

    private void OnStaggerClick(object? sender, RoutedEventArgs e)
    {
        // Only selected readability findings marked CanAutoStagger qualify; selected wall findings
        // are ignored here.
        var choices = GetSelectedChoices()
            .Where(c => string.Equals(c.Category, "Dimension Readability", StringComparison.OrdinalIgnoreCase) && c.CanAutoStagger)
            .ToList();

        List<long> idsToStagger = choices.Select(c => c.ElementId).Distinct().ToList();

        // For example, when only wall findings are selected the list is empty and every
        // staggerable id from the last audit is used instead.
        if (idsToStagger.Count == 0)
        {
            // Fall back to all staggerable IDs found in the audit summary
            idsToStagger = DimensionInspectorService.ExtractLongList(_auditSummary, "staggerable_dimension_ids");
        }

        if (idsToStagger.Count == 0)
        {
            Alerts.Show("Select at least one staggerable dimension chain in the list.", "Dimension Inspector");
            return;
        }

        View? view = ActiveView;
        // Without a view the stagger stops silently, after the id checks have already passed.
        if (view is null) return;

        var res = DimensionInspectorService.ApplyStaggerToDimensions(
            _doc,
            view,
            idsToStagger,
            enableLeader: _enableLeaderCheckBox?.IsChecked == true);

        var adjusted = DimensionInspectorService.ExtractLongList(res, "adjusted_dimension_ids");
        if (adjusted.Count > 0)
        {
            // Adjusted dimensions are selected, never isolated, whatever the isolate checkbox
            // says.
            DimensionInspectorService.SelectOrIsolateAuditItems(_uidoc, view, adjusted, isolateMode: false);
        }

        // Re-auditing before the second render makes _auditSummary and the report reflect the new
        // text positions; it also resets the list selection to the actionable rows.
        RefreshAudit(null, null);

        string viewName = view.Name ?? "Active View";
        // Rendered again with the adjusted ids, replacing the plain report RefreshAudit just
        // wrote.
        DimensionInspectorService.RenderDimensionInspectorHtmlReport(_auditSummary, adjusted, viewName, null, openInBrowser: false);

        if (_openInteractiveReportCheckBox?.IsChecked == true)
        {
            DimensionInspectorService.FormatDimensionInspectorOutputReport(_auditSummary, adjusted);
        }

        // The count comes from the service's adjusted_count, which may differ from the number of
        // ids requested.
        Alerts.Show($"Staggered short segment text positions on {DimensionInspectorService.GetInt(res, "adjusted_count")} dimension chain(s).", "Dimension Inspector");
    }

    private void OnExportClick(object? sender, RoutedEventArgs e)
    {
        string? formatChoice = Alerts.SelectFromList(
            new[] { "Excel (.xlsx)", "CSV (.csv)" },
            "Select export format for Dimension & Wall Reference audit:",
            "Select").FirstOrDefault();

        // A cancelled or empty choice ends the export before any file dialog appears.
        if (string.IsNullOrEmpty(formatChoice)) return;

        // Any choice starting with "Excel" maps to "xlsx" and everything else to "csv"; choosing
        // Excel suggests the name dimension_wall_audit.xlsx.
        string fmt = formatChoice.StartsWith("Excel", StringComparison.OrdinalIgnoreCase) ? "xlsx" : "csv";
        string? path = Shared.Reports.ReportExport.PickExportFile(fmt, $"dimension_wall_audit.{fmt}", "Export Dimension & Wall Reference Audit");
        if (string.IsNullOrEmpty(path)) return;

        var reportData = DimensionInspectorService.BuildDimensionInspectorExportReport(_auditSummary);
        var res = Shared.Reports.ReportExport.ExportReport(reportData, path, fmt);

        // Success is judged only by whether the result contains a "path" key.
        bool ok = res.ContainsKey("path");
        // The row count is 0 unless "rows" exists and is an ICollection, so a different rows type
        // still reports zero.
        int rowCount = reportData.TryGetValue("rows", out var r) && r is System.Collections.ICollection coll ? coll.Count : 0;

        if (ok)
        {
            Alerts.Show($"Exported {rowCount} audit row(s) to:\n{path}", "Dimension Inspector");
        }
        else
        {
            Alerts.Show("Failed to export report.", "Dimension Inspector");
        }
    }

    private void OnOpenHtmlReportClick(object? sender, RoutedEventArgs e)
    {
        View? view = ActiveView;
        string viewName = view?.Name ?? "Active View";

        // Uses the last stored audit even when no view is active now; an empty returned path is
        // treated as failure.
        string path = DimensionInspectorService.RenderDimensionInspectorHtmlReport(_auditSummary, null, viewName, null, openInBrowser: true);
        if (string.IsNullOrEmpty(path))
        {
            Alerts.Show("Could not generate the interactive HTML dimension inspector report.", "Dimension Inspector");
        }
    }

    /// <summary>
    /// Wraps one finding dictionary as a list item and reads its fields once at construction.
    /// </summary>
    public sealed class FindingChoice
    {
        public Dictionary<string, object?> Finding { get; }
        public long ElementId { get; }
        public string Category { get; }
        public bool NeedsAction { get; }
        public bool CanAutoStagger { get; }
        public string Label { get; }

        public FindingChoice(Dictionary<string, object?> finding)
        {
            // A null finding is replaced by an empty ordinal dictionary, so every getter below
            // reads from an empty dictionary instead of null.
            Finding = finding ?? new Dictionary<string, object?>(StringComparer.Ordinal);
            ElementId = DimensionInspectorService.GetLong(Finding, "element_id");
            Category = DimensionInspectorService.GetString(Finding, "category");
            NeedsAction = DimensionInspectorService.GetBool(Finding, "needs_action");
            CanAutoStagger = DimensionInspectorService.GetBool(Finding, "can_auto_stagger");
            
            string marker = NeedsAction ? "[ACTION]" : "[OK]";
            string label = DimensionInspectorService.GetString(Finding, "label");
            string status = DimensionInspectorService.GetString(Finding, "status");
            string detail = DimensionInspectorService.GetString(Finding, "detail");
            
            // Fixed when the object is built, for example "[ACTION] [Wall End Reference] label ->
            // status | detail"; later changes to Finding do not update it.
            Label = $"{marker} [{Category}] {label} -> {status} | {detail}";
        }
    }
}
