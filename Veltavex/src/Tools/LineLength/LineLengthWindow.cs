/*
 * Shows a Revit window that measures the total length of line elements, grouped by line style,
 * within a chosen scope: the whole project, the active view or a picked view. Line style and level
 * filters can narrow the set. The constructor reads views, line styles and levels from the
 * document, fills the lists and restores saved settings from the "line_length" config store.
 * `ok_clicked` validates, saves the settings, then collects and measures lines under a cancellable
 * progress dialog and stores the outcome in the result fields. The change handlers call
 * `InvalidateResults`, so selecting, the HTML dashboard and exports only act on results that match
 * the current settings.
 */
using System.IO;
using System.Text;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListView = System.Windows.Controls.ListView;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace Veltavex.Tools.LineLength;

/// <summary>Line Length window.</summary>
public sealed class LineLengthWindow : Veltavex.Shared.Ui.PyXamlWindow
{
    /// <summary>
    /// Fallback values for the config store, keyed the same way `LoadState` reads them and
    /// `SaveState` writes them. "scope" is one of "project", "active_view" or "view", and any other
    /// stored value restores as project.
    /// </summary>
    private static readonly Dictionary<string, object?> Defaults = new(StringComparer.Ordinal)
    {
        ["scope"] = "project",
        ["selected_view_id"] = null,
        ["include_detail"] = true,
        ["include_model"] = true,
        ["all_line_types"] = true,
        ["selected_line_types"] = new List<object?>(),
        ["all_levels"] = true,
        ["selected_level_ids"] = new List<object?>(),
        ["last_export_dir"] = string.Empty,
    };

    private readonly Veltavex.Shared.Tools.ToolLaunchContext _context;
    private readonly Autodesk.Revit.UI.UIDocument   _uidoc;
    private readonly Autodesk.Revit.DB.Document    _doc;
    private readonly Veltavex.Shared.Core.UserConfig.ConfigManager _config;
    private readonly List<string>      _availableStyles;
    private readonly List<ScopeChoice> _availableLevels;

    /// <summary>
    /// Keyed by line style name with ordinal (case-sensitive) comparison. `ClearResults` and a
    /// successful calculation replace the whole dictionary rather than editing it.
    /// </summary>
    private Dictionary<string, LineStyleBucket>    _results    = new(StringComparer.Ordinal);
    private readonly     List<ScopeChoice>          _availableViews;
    /// <summary>
    /// Sum of all bucket lengths in feet, matching the "Length (ft)" column and the "ft" summary
    /// text.
    /// </summary>
    private double _totalLength;
    private int    _skippedCount;
    /// <summary>
    /// True only after both calculation phases succeed, and reset by `ClearResults`. Each result
    /// action checks it together with a non-empty `_results`.
    /// </summary>
    private bool   _hasCurrentResults;
    private bool   _loadingState;

    public LineLengthWindow(Veltavex.Shared.Tools.ToolLaunchContext context)
        : base("Tools/LineLength/ui.xaml", context?.MainWindowHandle, true)
    {
        // A null context is rejected outright. `UiDoc` is taken as given and later used through
        // `?.`, while a missing document stops the window from opening.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _uidoc = context.UiDoc!;
        _doc = context.Doc ?? throw new InvalidOperationException("No active Revit document found.");
        _config = new Veltavex.Shared.Core.UserConfig.ConfigManager("line_length", Defaults);
        // Views, styles and levels are read once here and are not refreshed while the window stays
        // open.
        _availableViews = LineLengthService.AvailableViews(_doc);
        _availableStyles = LineLengthService.AvailableLineStyles(_doc);
        _availableLevels = LineLengthService.AvailableLevels(_doc);

        // The lists must have their items before `LoadState`, which restores selections by
        // matching against these same objects.
        SetupViewList();
        SetupLineTypesList();
        SetupLevelsList();
        SetupResultsView();
        // Restoring controls fires their change handlers; the flag keeps them from clearing results.
        _loadingState = true;
        try { LoadState(); }
        finally { _loadingState = false; }
        // Runs after loading so the window always opens with an empty grid, the starting prompt
        // and disabled result buttons.
        ClearResults();
    }

    /// <summary>
    /// Each accessor looks the control up by its XAML name on every use and may return null, so
    /// every caller guards against null. Names can differ from the property, as with
    /// `ViewComboBox`, which is the list box "ViewsListBox".
    /// </summary>
    private WpfRadioButton?ProjectScopeRadio => Find<WpfRadioButton>("AllElementsRadioButton");
    private WpfRadioButton?ActiveViewScopeRadio => Find<WpfRadioButton>("CurrentViewRadioButton");
    private WpfRadioButton?SelectedViewScopeRadio => Find<WpfRadioButton>("SelectedViewRadioButton");
    private WpfListBox?ViewComboBox => Find<WpfListBox>("ViewsListBox");
    private WpfCheckBox?IncludeDetailCheck => Find<WpfCheckBox>("IncludeDetailCheckBox");
    private WpfCheckBox?IncludeModelCheck => Find<WpfCheckBox>("IncludeModelCheckBox");
    private WpfCheckBox?AllLineTypesCheck => Find<WpfCheckBox>("AllLineTypesCheckBox");
    private WpfListBox?LineTypesList => Find<WpfListBox>("LineTypesListBox");
    private WpfCheckBox?AllLevelsCheck => Find<WpfCheckBox>("AllLevelsCheckBox");
    private WpfListBox?LevelsList => Find<WpfListBox>("LevelsListBox");
    private WpfListView?ResultsListView => Find<WpfListView>("ResultsListView");
    private WpfTextBlock?TotalLengthText => Find<WpfTextBlock>("SummaryTextBlock");
    private WpfButton?SelectLinesButton => Find<WpfButton>("SelectLinesButton");
    private WpfButton?OpenHtmlButton => Find<WpfButton>("OpenHtmlButton");
    private WpfButton?ExportButton => Find<WpfButton>("ExportButton");
    private WpfButton?ExportExcelButton => Find<WpfButton>("ExportExcelButton");

    private void SetupViewList()
    {
        if (ViewComboBox == null)
            return;

        ViewComboBox.ItemsSource = _availableViews;
        // Preselecting the first view gives the "view" scope a choice even when no saved view ID
        // matches.
        if (_availableViews.Count > 0)
            ViewComboBox.SelectedIndex = 0;
    }

    private void SetupLineTypesList()
    {
        if (LineTypesList == null)
            return;

        // The items are plain strings, so no member path is needed and each row shows the string
        // itself.
        LineTypesList.DisplayMemberPath = string.Empty;
        LineTypesList.ItemsSource = _availableStyles;
    }

    private void SetupLevelsList()
    {
        if (LevelsList == null)
            return;

        LevelsList.ItemsSource = _availableLevels;
    }

    private void SetupResultsView()
    {
        if (ResultsListView == null)
            return;

        // Columns bind to `LineResultItem` properties by name, and `nameof` keeps these bindings
        // in step with that type.
        var view = new System.Windows.Controls.GridView();
        (string header, string property, double width)[] columns =
        {
            ("Line Style", nameof(LineResultItem.Style), 190),
            ("Count", nameof(LineResultItem.Count), 60),
            ("Length (ft)", nameof(LineResultItem.LengthFt), 85),
            ("Project Units", nameof(LineResultItem.LengthDisplay), 105),
            ("%", nameof(LineResultItem.Percent), 55),
            ("Distribution", nameof(LineResultItem.ShareBar), 105),
        };

        foreach (var (header, property, width) in columns)
        {
            view.Columns.Add(new System.Windows.Controls.GridViewColumn
            {
                Header = header,
                DisplayMemberBinding = new System.Windows.Data.Binding(property),
                Width = width,
            });
        }

        ResultsListView.View = view;
    }

    private void LoadState()
    {
        // The "view" scope is restored only when views exist. For example, a saved "view" with an
        // empty view list falls through to the project radio.
        var scope = _config.GetString("scope", "project");
        if (string.Equals(scope, "active_view", StringComparison.OrdinalIgnoreCase) && ActiveViewScopeRadio != null)
            ActiveViewScopeRadio.IsChecked = true;
        else if (string.Equals(scope, "view", StringComparison.OrdinalIgnoreCase) && _availableViews.Count > 0 &&
                 SelectedViewScopeRadio != null)
            SelectedViewScopeRadio.IsChecked = true;
        else if (ProjectScopeRadio != null)
            ProjectScopeRadio.IsChecked = true;

        var viewId = _config.Get("selected_view_id");
        if (viewId != null && ViewComboBox != null)
        {
            // The stored ID is converted with -1 as the fallback and compared to each choice's
            // `IdValue`. With no match, the first view chosen by `SetupViewList` stays selected.
            var wantedId = Veltavex.Shared.Revit.Ids.SignedOr(viewId, -1);
            foreach (var item in _availableViews)
            {
                if (item.IdValue == wantedId)
                {
                    ViewComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        if (IncludeDetailCheck != null)
            IncludeDetailCheck.IsChecked = _config.GetBool("include_detail", true);
        if (IncludeModelCheck != null)
            IncludeModelCheck.IsChecked = _config.GetBool("include_model", true);
        if (AllLineTypesCheck != null)
            AllLineTypesCheck.IsChecked = _config.GetBool("all_line_types", true);

        // Saved style names are matched exactly, so names no longer present in the document are
        // silently dropped.
        var selectedStyles = new HashSet<string>(_config.GetStringList("selected_line_types"), StringComparer.Ordinal);
        if (LineTypesList != null)
        {
            LineTypesList.SelectedItems.Clear();
            foreach (var style in _availableStyles)
            {
                if (selectedStyles.Contains(style))
                    LineTypesList.SelectedItems.Add(style);
            }
        }

        if (AllLevelsCheck != null)
            AllLevelsCheck.IsChecked = _config.GetBool("all_levels", true);

        // Saved level IDs are matched against each level's `IdValue`, and unknown IDs are ignored.
        var selectedLevels = new HashSet<long>(_config.GetIntList("selected_level_ids"));
        if (LevelsList != null)
        {
            LevelsList.SelectedItems.Clear();
            foreach (var level in _availableLevels)
            {
                if (selectedLevels.Contains(level.IdValue))
                    LevelsList.SelectedItems.Add(level);
            }
        }

        // Called directly because restoring a value that is already set may not fire a change
        // handler, yet enable and visibility states must still follow the restored checks.
        UpdateScopeControls();
        UpdateFilterControls();
    }

    /// <summary>
    /// Precedence is active view, then selected view. Anything else, including no radio checked,
    /// counts as project.
    /// </summary>
    private string SelectedScopeValue()
    {
        if (ActiveViewScopeRadio?.IsChecked == true)
            return "active_view";
        if (SelectedViewScopeRadio?.IsChecked == true)
            return "view";
        return "project";
    }

    private ScopeChoice? SelectedViewChoice() =>
        ViewComboBox?.SelectedItem as ScopeChoice;

    private List<string> SelectedLineStyles()
    {
        var styles = new List<string>();
        if (LineTypesList?.SelectedItems == null)
            return styles;

        // Each selected item is turned into its display string and null entries are skipped, so
        // the result matches the names held in `_availableStyles`.
        foreach (var item in LineTypesList.SelectedItems)
        {
            if (item != null)
                styles.Add(item.ToString() ?? string.Empty);
        }

        return styles;
    }

    private List<ScopeChoice> SelectedLevels()
    {
        var levels = new List<ScopeChoice>();
        if (LevelsList?.SelectedItems == null)
            return levels;

        foreach (var item in LevelsList.SelectedItems)
        {
            if (item is ScopeChoice choice)
                levels.Add(choice);
        }

        return levels;
    }

    /// <summary>
    /// Unchecked or missing check boxes are stored as false. The selected view ID is stored even
    /// when the scope is not "view", and as null when no view is selected.
    /// </summary>
    private void SaveState()
    {
        var viewChoice = SelectedViewChoice();
        _config.Set("scope", SelectedScopeValue());
        _config.Set("selected_view_id", viewChoice?.IdValue);
        _config.Set("include_detail", IncludeDetailCheck?.IsChecked == true);
        _config.Set("include_model", IncludeModelCheck?.IsChecked == true);
        _config.Set("all_line_types", AllLineTypesCheck?.IsChecked == true);
        _config.Set("selected_line_types", SelectedLineStyles().Cast<object?>().ToList());
        _config.Set("all_levels", AllLevelsCheck?.IsChecked == true);
        _config.Set("selected_level_ids", SelectedLevels().Select(x => (object?)x.IdValue).ToList());
        _config.Save();
    }

    /// <summary>
    /// The view radio is disabled when the document has no views, and the list is shown only while
    /// that radio is checked.
    /// </summary>
    private void UpdateScopeControls()
    {
        if (SelectedViewScopeRadio != null)
            SelectedViewScopeRadio.IsEnabled = _availableViews.Count > 0;

        if (ViewComboBox != null)
        {
            ViewComboBox.IsEnabled = SelectedViewScopeRadio?.IsChecked == true && _availableViews.Count > 0;
            ViewComboBox.Visibility = SelectedViewScopeRadio?.IsChecked == true
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
    }

    private void UpdateFilterControls()
    {
        // A list is usable only when its "All" box is not checked and there is something to pick.
        // A missing "All" box counts as unchecked.
        if (LineTypesList != null)
            LineTypesList.IsEnabled = AllLineTypesCheck?.IsChecked != true && _availableStyles.Count > 0;

        if (LevelsList != null)
            LevelsList.IsEnabled = AllLevelsCheck?.IsChecked != true && _availableLevels.Count > 0;
    }

    private void SetExportEnabled(bool enabled)
    {
        // Passing true still leaves the buttons disabled when `_results` is empty, so results with
        // no lines never enable exporting or selecting.
        var ready = enabled && _results.Count > 0;
        if (ExportButton != null)
            ExportButton.IsEnabled = ready;
        if (ExportExcelButton != null)
            ExportExcelButton.IsEnabled = ready;
        if (SelectLinesButton != null)
            SelectLinesButton.IsEnabled = ready;
        if (OpenHtmlButton != null)
            OpenHtmlButton.IsEnabled = ready;
    }

    /// <summary>
    /// Resets every result field together and shows the given message in the summary text.
    /// </summary>
    private void ClearResults(string message = "Click Calculate to measure the current scope.")
    {
        _results = new Dictionary<string, LineStyleBucket>(StringComparer.Ordinal);
        _totalLength = 0;
        _skippedCount = 0;
        _hasCurrentResults = false;

        if (ResultsListView != null)
            ResultsListView.ItemsSource = new List<LineResultItem>();
        if (TotalLengthText != null)
            TotalLengthText.Text = message;

        SetExportEnabled(false);
    }

    private void InvalidateResults()
    {
        // Restoring settings fires the change handlers, and this early return keeps that from
        // wiping the window during construction.
        if (_loadingState)
            return;

        // Clears only when something is shown, so the starting prompt is not replaced by the
        // "Settings changed" text before any calculation.
        if (_hasCurrentResults || _results.Count > 0)
            ClearResults("Settings changed. Click Calculate to refresh the results.");
    }

    /// <summary>
    /// Checks run in order and stop at the first failure with an alert. Style and level checks
    /// apply only when their "All" box is unchecked.
    /// </summary>
    private bool ValidateSelections()
    {
        if (IncludeDetailCheck?.IsChecked != true && IncludeModelCheck?.IsChecked != true)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                "Select at least one line category to include.",
                "Veltavex");
            return false;
        }

        if (SelectedScopeValue() == "view" && SelectedViewChoice() == null)
        {
            Veltavex.Shared.Ui.Alerts.Show("Select a view to calculate.", "Veltavex");
            return false;
        }

        if (AllLineTypesCheck?.IsChecked != true)
        {
            if (_availableStyles.Count == 0)
            {
                Veltavex.Shared.Ui.Alerts.Show(
                    "No line styles are available in the current document.",
                    "Veltavex");
                return false;
            }

            if (SelectedLineStyles().Count == 0)
            {
                Veltavex.Shared.Ui.Alerts.Show(
                    "Select at least one line style or enable All Line Styles.",
                    "Veltavex");
                return false;
            }
        }

        if (AllLevelsCheck?.IsChecked != true)
        {
            if (_availableLevels.Count == 0)
            {
                Veltavex.Shared.Ui.Alerts.Show("No levels are available in the current document.", "Veltavex");
                return false;
            }

            if (SelectedLevels().Count == 0)
            {
                Veltavex.Shared.Ui.Alerts.Show(
                    "Select at least one level or enable All Levels.",
                    "Veltavex");
                return false;
            }
        }

        return true;
    }

    private void PopulateResults()
    {
        var items = new List<LineResultItem>();
        // Rows are sorted by style name with ordinal ordering. Each row receives the grand total
        // for its percentage and its line IDs for later selection in Revit.
        foreach (var key in _results.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var bucket = _results[key];
            items.Add(new LineResultItem(
                key,
                bucket.Count,
                bucket.TotalLength,
                LineLengthService.FormatLength(_doc, bucket.TotalLength),
                _totalLength,
                bucket.Lines.Select(x => x.Id).ToList()));
        }

        if (ResultsListView != null)
            ResultsListView.ItemsSource = items;

        if (_results.Count > 0)
        {
            // Invariant culture with F2 keeps the decimal point fixed. For example, a total of
            // 123.456 shows as "Total length: 123.46 ft (...)" with the project-unit text in
            // brackets.
            var summary = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Total length: {0:F2} ft ({1})",
                _totalLength,
                LineLengthService.FormatLength(_doc, _totalLength));
            if (_skippedCount > 0)
                summary += string.Format(System.Globalization.CultureInfo.InvariantCulture, " | Skipped: {0}", _skippedCount);

            if (TotalLengthText != null)
                TotalLengthText.Text = summary;
            SetExportEnabled(true);
            return;
        }

        // A calculation that finds nothing still counts as current, but the buttons stay disabled
        // and the skipped count is still reported.
        var message = "No matching lines were found for the current filters.";
        if (_skippedCount > 0)
            message += string.Format(System.Globalization.CultureInfo.InvariantCulture, " Skipped: {0}.", _skippedCount);

        if (TotalLengthText != null)
            TotalLengthText.Text = message;
        SetExportEnabled(false);
    }

    /// <summary>
    /// Scope radios affect the view list, so controls are updated before the results are dropped.
    /// </summary>
    public void view_scope_changed(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateScopeControls();
        InvalidateResults();
    }

    public void all_line_types_changed(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateFilterControls();
        InvalidateResults();
    }

    public void all_levels_changed(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateFilterControls();
        InvalidateResults();
    }

    /// <summary>
    /// Only drops the results, since no enable or visibility state depends on the controls that
    /// raise it.
    /// </summary>
    public void scope_changed(object sender, System.Windows.RoutedEventArgs e)
    {
        InvalidateResults();
    }

    public void ok_clicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!ValidateSelections())
            return;

        // Settings are saved before the work starts, so they persist even if the calculation is
        // cancelled or fails.
        SaveState();
        var viewChoice = SelectedViewChoice();
        // Null stands for the "All" box being checked, while a list carries the picked style names
        // or level IDs.
        var selectedLineStyles = AllLineTypesCheck?.IsChecked == true
            ? null
            : SelectedLineStyles();
        var levelIds = AllLevelsCheck?.IsChecked == true
            ? null
            : SelectedLevels().Select(x => (object?)x.ElementId).ToList();

        List<Autodesk.Revit.DB.Element> elements;
        LineCalculationResult calculation;
        try
        {
            // Both phases share one dialog, which is disposed when the try block ends, before
            // results are shown or alerts appear.
            using var progress = new Veltavex.Shared.Ui.ProgressDialog(
                "Calculating Line Lengths",
                true,
                1,
                _context.MainWindowHandle);

            elements = LineLengthService.CollectLines(
                _doc,
                SelectedScopeValue(),
                viewChoice?.ElementId,
                includeDetail: IncludeDetailCheck?.IsChecked == true,
                includeModel: IncludeModelCheck?.IsChecked == true,
                cancelled: () => progress.Cancelled,
                progress: (cur, tot) => progress.UpdateProgress(cur, Math.Max(1, tot), "Collecting lines..."));

            calculation = LineLengthService.CalculateLengths(
                _doc,
                elements,
                selectedLineStyles,
                levelIds,
                includeUnassigned: AllLevelsCheck?.IsChecked == true,
                cancelled: () => progress.Cancelled,
                progress: (cur, tot) => progress.UpdateProgress(cur, Math.Max(1, tot), "Calculating lengths..."));
        }
        catch (LineLengthCancelledException)
        {
            // Cancellation leaves no partial results and shows its own prompt before the alert.
            ClearResults("Calculation cancelled. Click Calculate to run again.");
            Veltavex.Shared.Ui.Alerts.Show("Line length calculation was cancelled.", "Veltavex");
            return;
        }
        catch (Exception ex)
        {
            ClearResults();
            Veltavex.Shared.Ui.Alerts.Show(ex.Message, "Veltavex");
            return;
        }

        // Fields are replaced only here, after both phases have finished without error.
        _results = calculation.Results;
        _totalLength = calculation.TotalLength;
        _skippedCount = calculation.SkippedCount;
        _hasCurrentResults = true;

        // Each panel is switched only if it exists in the XAML and is a `StackPanel`.
        if (Find<System.Windows.Controls.StackPanel>("ResultsPanel") is { } resultsPanel)
            resultsPanel.Visibility = System.Windows.Visibility.Visible;
        if (Find<System.Windows.Controls.StackPanel>("InstructionsPanel") is { } instructionsPanel)
            instructionsPanel.Visibility = System.Windows.Visibility.Collapsed;

        PopulateResults();
    }

    /// <summary>
    /// Selects the lines from the highlighted grid rows, or every measured line when no row is
    /// highlighted.
    /// </summary>
    public void select_lines_clicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_hasCurrentResults || _results.Count == 0)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                "Calculate the current line lengths before selecting in Revit.",
                "Veltavex");
            return;
        }

        var ids = new List<long>();
        if (ResultsListView?.SelectedItems != null && ResultsListView.SelectedItems.Count > 0)
        {
            foreach (var item in ResultsListView.SelectedItems)
            {
                if (item is LineResultItem result)
                    ids.AddRange(result.ElementIds);
            }
        }
        else
        {
            foreach (var bucket in _results.Values)
                ids.AddRange(bucket.Lines.Select(x => x.Id));
        }

        if (ids.Count == 0)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                "No Revit line element IDs were found for the current selection.",
                "Veltavex");
            return;
        }

        try
        {
            // IDs are rebuilt from stored numbers, and invalid IDs are dropped before selecting.
            // The count shown is the number left after that filter.
            var selection = ids
                .Select(x => Veltavex.Shared.Revit.Ids.Create(x))
                .Where(id => id != Autodesk.Revit.DB.ElementId.InvalidElementId)
                .ToList();
            _uidoc?.Selection.SetElementIds(selection);
            Veltavex.Shared.Ui.Alerts.Show(
                $"Selected {selection.Count} line(s) in the active Revit session.",
                "Veltavex");
        }
        catch (Exception ex)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                "Could not select lines in Revit: " + ex.Message,
                "Veltavex");
        }
    }

    public void open_html_clicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_hasCurrentResults || _results.Count == 0)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                "Calculate the current line lengths before opening the dashboard.",
                "Veltavex");
            return;
        }

        // The label comes from the current radios. Because scope changes drop results, it matches
        // the scope the results were calculated for.
        var scope = SelectedScopeValue();
        string scopeLabel;
        if (scope == "active_view")
            scopeLabel = "Active View";
        else if (scope == "view")
        {
            var choice = SelectedViewChoice();
            scopeLabel = choice != null ? "View: " + choice.Label : "Selected View";
        }
        else
            scopeLabel = "Entire Project";

        try
        {
            // Grouping mode, tolerance, scope mode, unit mode and the category flags are fixed
            // values here, not read from the window's controls.
            var html = LineLengthService.RenderLineLengthHtmlReport(
                _doc,
                _results,
                _totalLength,
                scopeLabel,
                _skippedCount,
                groupMode: "style_level_chain",
                toleranceMm: 5,
                includeDetail: true,
                includeModel: true,
                scopeMode: "project",
                unitMode: "project",
                includeTJunctions: true);
            // The same temp file name is reused and overwritten on each open. It is written as
            // UTF-8 without a byte order mark.
            var tempPath = Path.Combine(Path.GetTempPath(), "veltavex_line_length_report.html");
            File.WriteAllText(tempPath, html, new UTF8Encoding(false));

            Veltavex.Shared.Reports.ReportLauncher.OpenSavedHtmlReport(
                html,
                title: "Solve Veltavex — Line Length Interactive Studio",
                outputPath: tempPath,
                doc: _doc,
                uidoc: _uidoc,
                classicWin: this);
        }
        catch (Exception ex)
        {
            Veltavex.Shared.Ui.Alerts.Show("Could not open HTML report: " + ex.Message, "Veltavex");
        }
    }

    /// <summary>
    /// "Excel" in any letter case gives an .xlsx file, and any other format gives .csv.
    /// </summary>
    private void ExportResults(string fileFormat)
    {
        if (!_hasCurrentResults || _results.Count == 0)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                "Calculate the current line lengths before exporting.",
                "Veltavex");
            return;
        }

        var extension = string.Equals(fileFormat, "Excel", StringComparison.OrdinalIgnoreCase) ? "xlsx" : "csv";
        var filter = string.Equals(fileFormat, "Excel", StringComparison.OrdinalIgnoreCase)
            ? "Excel Workbook (*.xlsx)|*.xlsx"
            : "CSV Files (*.csv)|*.csv";

        var filePath = Veltavex.Shared.Reports.ReportExport.PickExportFile(
            extension,
            $"Line_Lengths.{extension}",
            "Save Line Lengths as " + fileFormat,
            filter,
            "line_lengths");
        // An empty path means the save dialog was dismissed, so nothing is exported and no alert
        // is shown.
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Declared outside the try so the failure message can use a dictionary result when one was
        // assigned.
        object?result = null;
        try
        {
            using var progress = new Veltavex.Shared.Ui.ProgressDialog(
                "Exporting Line Lengths (" + fileFormat + ")",
                true,
                1,
                _context.MainWindowHandle);
            // `LineReport` is evaluated before `ExportReport` runs. Cancelling while the report is
            // built raises `LineLengthCancelledException`, while cancelling during the file write
            // raises `ReportCancelled`, and both give the same alert.
            result = Veltavex.Shared.Reports.ReportExport.ExportReport(
                LineLengthService.LineReport(_doc, _results, _totalLength, () => progress.Cancelled, (cur, tot) => progress.UpdateProgress(cur, Math.Max(1, tot))),
                filePath,
                fileFormat,
                cancellationRequested: () => progress.Cancelled,
                progress: (cur, tot) => progress.UpdateProgress(cur, Math.Max(1, tot)));
        }
        catch (LineLengthCancelledException)
        {
            Veltavex.Shared.Ui.Alerts.Show("Export cancelled.", "Veltavex");
            return;
        }
        catch (Veltavex.Shared.Reports.ReportCancelled)
        {
            Veltavex.Shared.Ui.Alerts.Show("Export cancelled.", "Veltavex");
            return;
        }
        catch (Exception ex)
        {
            Veltavex.Shared.Ui.Alerts.Show(
                Veltavex.Shared.Reports.ReportExport.ExportFailureMessage(ex, result is IDictionary<string, object?> exportResultDict ? exportResultDict : null),
                "Veltavex");
            return;
        }

        // The success alert shows the export call's return value as text.
        Veltavex.Shared.Ui.Alerts.Show($"Line lengths exported to:\n{result}", "Veltavex");
    }

    public void export_clicked(object sender, System.Windows.RoutedEventArgs e) => ExportResults("CSV");
    public void export_excel_clicked(object sender, System.Windows.RoutedEventArgs e) => ExportResults("Excel");
    /// <summary>
    /// Closes without calling `SaveState`, so settings changed since the last Calculate are not
    /// stored.
    /// </summary>
    public void cancel_clicked(object sender, System.Windows.RoutedEventArgs e) => Close();
}
