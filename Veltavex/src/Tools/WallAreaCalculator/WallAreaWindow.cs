/*
 * Runs a Revit wall-area tool window. The user picks a wall scope (all walls, the current
 * selection, or one level) and an area metric. Each wall is measured through WallAreaService
 * behind a cancellable progress dialog, and the results appear as per-wall rows with a summary.
 * The stored measurements drive the select, HTML report, CSV export and write-to-parameter
 * actions, and each action refuses to run until a calculation has produced results. Settings
 * persist through a ConfigManager named "wall_area". They are restored in the constructor with
 * _loadingState raised and saved before calculating or writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using static Veltavex.Shared.Core.UserConfig;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace Veltavex.Tools.WallAreaCalculator;

public sealed class WallAreaWindow : PyXamlWindow
{
    /// <summary>
    /// Display label and key for each metric. The key is what gets saved under "area_metric" and
    /// passed to WriteAreas, and the array order makes net the default at index 0.
    /// </summary>
    static readonly (string Label, string Key)[] AreaMetricOptions =
    {
        ("Net area", "net"),
        ("Cut area", "cut"),
        ("Gross area (without inserts)", "without_inserts"),
    };

    /// <summary>
    /// Fallback values given to the ConfigManager, with keys compared ordinally. Level and
    /// parameter are each stored both by id or key and by name, so a later session can fall back to
    /// a unique name match when the saved id or key no longer matches.
    /// </summary>
    static readonly Dictionary<string, object?> Defaults = new(StringComparer.Ordinal)
    {
        ["scope"] = "all",
        ["selected_level_id"] = null,
        ["selected_level"] = string.Empty,
        ["selected_parameter_key"] = null,
        ["selected_parameter"] = string.Empty,
        ["area_metric"] = "net",
    };

    readonly ToolLaunchContext _context;
    readonly UIDocument? _uidoc;
    readonly Document? _doc;
    readonly ConfigManager _config;

    /// <summary>
    /// Each property looks its control up by name on every access and may yield null, which is why
    /// every use below is null-guarded.
    /// </summary>
    RadioButton? AllWallsRadio => Find<RadioButton>("AllWallsRadio");
    RadioButton? SelectedWallsRadio => Find<RadioButton>("SelectedWallsRadio");
    RadioButton? ByLevelRadio => Find<RadioButton>("ByLevelRadio");
    ComboBox? LevelComboBox => Find<ComboBox>("LevelComboBox");
    ComboBox? MetricComboBox => Find<ComboBox>("MetricComboBox");
    ComboBox? ParameterComboBox => Find<ComboBox>("ParameterComboBox");
    ItemsControl? ResultsListView => Find<ItemsControl>("ResultsList");
    TextBlock? TotalAreaText => Find<TextBlock>("TotalAreaText");
    Button? SelectWallsButton => Find<Button>("SelectWallsButton");
    Button? OpenHtmlButton => Find<Button>("OpenHtmlButton");
    Button? ExportCsvButton => Find<Button>("ExportCsvButton");
    Button? WriteToParameterButton => Find<Button>("WriteToParameterButton");

    List<LevelChoice> _levelChoices = new();
    List<AreaParameterChoiceInfo> _parameterChoices = new();
    /// <summary>
    /// Results of the last completed calculation. Together with _skippedWalls and
    /// _hasCurrentMeasurements, it is reset by ClearResults and replaced only after a run that
    /// finishes without cancellation or error.
    /// </summary>
    List<WallAreaMath.WallMeasurementResult> _measurements = new();
    int _skippedWalls;
    bool _hasCurrentMeasurements;
    /// <summary>
    /// Raised only while the constructor runs LoadState, so control changes made during restoring
    /// cannot clear results through InvalidateMeasurements.
    /// </summary>
    bool _loadingState;

    public WallAreaWindow(ToolLaunchContext context)
        : base("Tools/WallAreaCalculator/ui.xaml", context?.MainWindowHandle, true)
    {
        // The base call already tolerates a null context through ?., so the null check can only
        // happen here, after it.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _uidoc = context.UiDoc;
        _doc = context.Doc;
        _config = new ConfigManager("wall_area", Defaults);
        // Order matters: the level and metric lists must be filled before LoadState selects saved
        // items. The closing ClearResults sets the initial prompt and disables the result actions.
        SetupLevels();
        SetupMetrics();
        SetupResultsView();
        _loadingState = true;
        try
        {
            LoadState();
        }
        finally
        {
            _loadingState = false;
        }

        ClearResults();
    }

    void SetupLevels()
    {
        _levelChoices = new List<LevelChoice>();
        if (_doc == null)
            return;

        // Each level is paired with its elevation for sorting. An elevation read that throws
        // counts as 0. A collector failure keeps whatever levels were gathered before it.
        var temp = new List<(double elev, LevelChoice choice)>();
        try
        {
            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).WhereElementIsNotElementType();
            foreach (var el in levels)
            {
                if (el is not Level lvl)
                    continue;
                var choice = new LevelChoice(lvl);
                double elev = 0;
                try
                {
                    elev = lvl.Elevation;
                }
                catch
                {
                    elev = 0;
                }

                temp.Add((elev, choice));
            }
        }
        catch
        {
            /* ignored */
        }

        // Sorting by elevation, then case-insensitive name, then id gives a fixed order even for
        // levels at the same height with the same name.
        temp.Sort((a, b) =>
        {
            int c = a.elev.CompareTo(b.elev);
            if (c != 0)
                return c;
            c = string.Compare(a.choice.Name, b.choice.Name, StringComparison.OrdinalIgnoreCase);
            if (c != 0)
                return c;
            return a.choice.IdValue.CompareTo(b.choice.IdValue);
        });

        // Counts exact, case-sensitive names. Any name used more than once gets the id appended,
        // e.g. two "Level 1" levels with ids 311 and 420 become "Level 1 [ID 311]" and "Level 1
        // [ID 420]".
        var nameCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var tup in temp)
        {
            nameCounts.TryGetValue(tup.choice.Name, out var cnt);
            nameCounts[tup.choice.Name] = cnt + 1;
        }

        foreach (var tup in temp)
        {
            if (nameCounts.TryGetValue(tup.choice.Name, out var c) && c > 1)
                tup.choice.Label = $"{tup.choice.Name} [ID {tup.choice.IdValue}]";
            _levelChoices.Add(tup.choice);
        }

        // Preselects the lowest level; LoadState may replace this selection.
        if (LevelComboBox is not null)
        {
            LevelComboBox.ItemsSource = _levelChoices;
            if (_levelChoices.Count > 0)
                LevelComboBox.SelectedIndex = 0;
        }
    }

    void SetupMetrics()
    {
        if (MetricComboBox is null)
            return;
        var items = AreaMetricOptions.Select(o => new MetricOption(o.Label, o.Key)).ToList();
        MetricComboBox.ItemsSource = items;
        MetricComboBox.SelectedIndex = 0;
    }

    void SetupResultsView()
    {
    }

    /// <summary>
    /// Maps the radios to the scope strings stored in config and passed to CollectWalls. Anything
    /// other than the selected or level radio being checked, including missing controls, yields
    /// "all".
    /// </summary>
    string SelectedScopeValue()
    {
        if (SelectedWallsRadio is { IsChecked: true })
            return "selected";
        if (ByLevelRadio is { IsChecked: true })
            return "level";
        return "all";
    }

    LevelChoice? SelectedLevelChoice() => LevelComboBox?.SelectedItem as LevelChoice;

    /// <summary>
    /// Falls back to "net" when nothing is selected.
    /// </summary>
    string SelectedMetricKey() => MetricComboBox?.SelectedItem is MetricOption m ? m.Key : "net";

    AreaParameterChoiceInfo? SelectedParameterChoice() => ParameterComboBox?.SelectedItem as AreaParameterChoiceInfo;

    void LoadState()
    {
        // The saved "level" scope is restored only when the document has levels. Otherwise, and
        // for unknown values, All Walls is checked.
        var scope = _config.GetString("scope", "all");
        if (string.Equals(scope, "selected", StringComparison.OrdinalIgnoreCase) && SelectedWallsRadio is not null)
            SelectedWallsRadio.IsChecked = true;
        else if (string.Equals(scope, "level", StringComparison.OrdinalIgnoreCase) && _levelChoices.Count > 0 &&
                 ByLevelRadio is not null)
            ByLevelRadio.IsChecked = true;
        else if (AllWallsRadio is not null)
            AllWallsRadio.IsChecked = true;

        object? savedLevelIdRaw = _config.Get("selected_level_id");
        string savedLevelName = _config.GetString("selected_level", string.Empty);
        if (LevelComboBox is not null)
        {
            bool selectedLevelMatched = false;
            // The saved id is tried first against each level's IdValue.
            if (savedLevelIdRaw is not null)
            {
                long id = Ids.SignedOr(savedLevelIdRaw, -1);
                foreach (var ch in _levelChoices)
                {
                    if (ch.IdValue == id)
                    {
                        LevelComboBox.SelectedItem = ch;
                        selectedLevelMatched = true;
                        break;
                    }
                }
            }

            // The name fallback applies only when exactly one level has that exact name, so an
            // ambiguous duplicate keeps the default lowest level.
            if (!selectedLevelMatched && !string.IsNullOrEmpty(savedLevelName))
            {
                var exactNameMatches = _levelChoices.Where(c => string.Equals(c.Name, savedLevelName, StringComparison.Ordinal)).ToList();
                if (exactNameMatches.Count == 1)
                    LevelComboBox.SelectedItem = exactNameMatches[0];
            }
        }

        // An unknown saved key leaves the metric at index 0, net.
        string metricKey = _config.GetString("area_metric", "net");
        if (MetricComboBox?.ItemsSource is IEnumerable<MetricOption> mlist)
        {
            foreach (var m in mlist)
            {
                if (string.Equals(m.Key, metricKey, StringComparison.OrdinalIgnoreCase))
                {
                    MetricComboBox.SelectedItem = m;
                    break;
                }
            }
        }

        // With no measurements yet, RefreshParameters builds its list from the walls in the
        // restored scope.
        UpdateScopeControls();
        RefreshParameters();
        UpdateActionButtons();
    }

    /// <summary>
    /// Saves both id or key and name for level and parameter; the id and key are stored as null
    /// when nothing is selected.
    /// </summary>
    void SaveState()
    {
        var level = SelectedLevelChoice();
        var param = SelectedParameterChoice();
        _config.Set("scope", SelectedScopeValue());
        _config.Set("selected_level_id", level?.IdValue);
        _config.Set("selected_level", level?.Name ?? string.Empty);
        _config.Set("selected_parameter_key", param?.ConfigKey);
        _config.Set("selected_parameter", param?.Name ?? string.Empty);
        _config.Set("area_metric", SelectedMetricKey());
        _config.Save();
    }

    #region Event handlers

    /// <summary>
    /// Results are cleared before refreshing, so RefreshParameters reads the new scope's walls
    /// rather than the old measurements.
    /// </summary>
    public void scope_changed(object sender, RoutedEventArgs e)
    {
        UpdateScopeControls();
        InvalidateMeasurements();
        RefreshParameters();
    }

    /// <summary>
    /// Only button availability depends on the combo selections here.
    /// </summary>
    public void selection_changed(object sender, RoutedEventArgs e) => UpdateActionButtons();

    public void refresh_parameters_clicked(object sender, RoutedEventArgs e)
    {
        RefreshParameters();
        if (_parameterChoices.Count == 0)
            Alerts.Show("No common writable area or text parameters were found for the current wall scope.",
                "Veltavex");
    }

    public void get_walls_clicked(object sender, RoutedEventArgs e)
    {
        if (!ValidateScope())
            return;

        // Settings are saved before collecting walls, so they persist even if the calculation
        // fails or is cancelled.
        SaveState();
        var walls = WallsForScope();
        // An empty scope also empties the parameter list, since the refresh is given no walls.
        if (walls.Count == 0)
        {
            ClearResults("No walls were found for the selected scope.");
            RefreshParameters(Array.Empty<Element>());
            Alerts.Show("No walls were found for the selected scope.", "Veltavex");
            return;
        }

        var measurements = new List<WallAreaMath.WallMeasurementResult>();
        int skipped = 0;
        try
        {
            using var progress = new ProgressDialog("Calculating Wall Areas",
                ownerHandle: _context.MainWindowHandle);
            int total = walls.Count;
            progress.UpdateProgress(0, total);
            for (int ii = 0; ii < total; ii++)
            {
                // Cancellation is checked before each wall and also passed into MeasureWall as a
                // callback. An AreaCancelledException from either place aborts the whole run,
                // while any other per-wall failure only counts that wall as skipped.
                if (progress.Cancelled)
                    throw new AreaCancelledException("Cancelled. No area writes were retained.");
                var wall = walls[ii];
                try
                {
                    var measurement = WallAreaService.MeasureWall(_doc!, wall, () => progress.Cancelled);
                    measurements.Add(measurement);
                }
                catch (AreaCancelledException)
                {
                    throw;
                }
                catch
                {
                    skipped++;
                }

                progress.UpdateProgress(ii + 1, total);
            }
        }
        catch (AreaCancelledException)
        {
            ClearResults("Calculation cancelled. Click Calculate Areas to run again.");
            RefreshParameters(walls);
            Alerts.Show("Wall area calculation was cancelled.", "Veltavex");
            return;
        }
        catch (Exception ex)
        {
            ClearResults();
            RefreshParameters(walls);
            Alerts.Show(ex.Message, "Veltavex", warnIcon: true);
            return;
        }

        // Reached only after every wall was measured or skipped.
        _measurements = measurements;
        _skippedWalls = skipped;
        // If every wall was skipped, this stays false, so the actions stay disabled while
        // PopulateResults reports the skipped count.
        _hasCurrentMeasurements = _measurements.Count > 0;
        // Parameter choices come from measured walls only. Skipped walls and null WallElement
        // entries are left out through OfType.
        RefreshParameters(_measurements.Select(m => m.WallElement).OfType<Element>());
        PopulateResults();
    }

    public void select_walls_clicked(object sender, RoutedEventArgs e)
    {
        if (!_hasCurrentMeasurements || _measurements.Count == 0)
        {
            Alerts.Show("Calculate wall areas before selecting in Revit.", "Veltavex");
            return;
        }

        var ids = new List<long>();
        ids.AddRange(_measurements.Select(m => m.Id));
        if (ids.Count == 0)
        {
            Alerts.Show("No wall IDs were found to select.", "Veltavex");
            return;
        }

        try
        {
            // Ids converting to InvalidElementId are dropped, and the reported count is the count
            // left after this filter.
            var idList = ids.Select(x => Ids.Create(x)).Where(id => id != ElementId.InvalidElementId).ToList();
            _uidoc?.Selection.SetElementIds(idList);
            Alerts.Show($"Selected {idList.Count} wall(s) in the active Revit session.", "Veltavex");
        }
        catch (Exception ex)
        {
            Alerts.Show("Could not select walls in Revit: " + ex.Message, "Veltavex");
        }
    }

    public void open_html_clicked(object sender, RoutedEventArgs e)
    {
        if (!_hasCurrentMeasurements || _measurements.Count == 0)
        {
            Alerts.Show("Calculate wall areas before opening the HTML report.", "Veltavex");
            return;
        }

        // The report label is built from the current scope controls, with the level shown by its
        // possibly id-suffixed label.
        string scope = SelectedScopeValue();
        string scopeLabel;
        if (scope == "selected")
            scopeLabel = "Selected Walls";
        else if (scope == "level")
        {
            var lc = SelectedLevelChoice();
            scopeLabel = lc is not null ? "Level: " + lc.Label : "By Level";
        }
        else
            scopeLabel = "All Walls in Model";

        try
        {
            string html = WallAreaService.RenderWallAreaHtmlReport(_doc!, _measurements, scopeLabel, _skippedWalls);

            // A fixed file name in the temp folder is overwritten on every open and written as
            // UTF-8 without a byte order mark.
            string tempOut = Path.Combine(Path.GetTempPath(), "veltavex_wall_area_report.html");
            File.WriteAllText(tempOut, html, new UTF8Encoding(false));
            ReportLauncher.OpenSavedHtmlReport(html, "Solve Veltavex — Wall Area Interactive Studio", tempOut,
                doc: _doc, uidoc: _uidoc, classicWin: this);
        }
        catch (Exception ex)
        {
            Alerts.Show("Could not open HTML report: " + ex.Message, "Veltavex");
        }
    }

    public void export_csv_clicked(object sender, RoutedEventArgs e)
    {
        if (!_hasCurrentMeasurements || _measurements.Count == 0)
        {
            Alerts.Show("Calculate wall areas before exporting.", "Veltavex");
            return;
        }

        // A null or blank path is treated as a cancelled dialog, and nothing is written.
        string? path = ReportExport.PickExportFile("csv", "Wall_Areas.csv", "Save Wall Areas as CSV",
            "CSV Files (*.csv)|*.csv", "wall_area");
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // Areas are formatted through FormatArea with this document; the file is written as
            // UTF-8 with a byte order mark.
            string content = WallAreaMath.FormatClassicCsvContent(_measurements, ft2 => WallAreaService.FormatArea(_doc!, ft2));
            File.WriteAllText(path, content, new UTF8Encoding(true));
            Alerts.Show("Wall areas exported to:\n" + path, "Veltavex");
        }
        catch (Exception ex)
        {
            Alerts.Show("Could not export CSV: " + ex.Message, "Veltavex");
        }
    }

    public void write_to_parameter_clicked(object sender, RoutedEventArgs e)
    {
        if (!_hasCurrentMeasurements || _measurements.Count == 0)
        {
            Alerts.Show("Calculate the current wall areas before writing to a parameter.", "Veltavex");
            return;
        }

        var parameter = SelectedParameterChoice();
        if (parameter is null)
        {
            Alerts.Show("Select a writable parameter before writing wall areas.", "Veltavex");
            return;
        }

        // Rechecked here as well as in UpdateActionButtons: a cut or without-inserts write needs a
        // value for every measured wall.
        if (!SelectedMetricIsExact())
        {
            Alerts.Show("Exact insert measurement is unavailable for one or more walls in the current results.",
                "Veltavex");
            return;
        }

        // The chosen parameter and metric are saved before writing, so they are remembered even if
        // the write fails.
        SaveState();
        int writtenCount;
        int skippedCount;
        try
        {
            // The progress callback keeps its total at 1 or more, so an empty run still reports a
            // positive total.
            using var progress = new ProgressDialog("Writing Wall Areas",
                ownerHandle: _context.MainWindowHandle);
            (writtenCount, skippedCount) = WallAreaService.WriteAreas(_doc!, _measurements, parameter,
                SelectedMetricKey(), WallAreaService.FormatArea, () => progress.Cancelled,
                (cur, tot) => progress.UpdateProgress(cur, Math.Max(1, tot)));
        }
        catch (AreaCancelledException)
        {
            Alerts.Show("Writing wall areas was cancelled. No changes were committed.", "Veltavex");
            return;
        }
        catch (Exception ex)
        {
            Alerts.Show("Failed to write wall areas:\n" + ex.Message, "Veltavex");
            return;
        }

        // The skipped line is added only when WriteAreas reports skipped walls.
        string message = $"Updated {writtenCount} wall(s) using '{parameter.Label}'.";
        if (skippedCount > 0)
            message += $"\nSkipped {skippedCount} wall(s).";
        Alerts.Show(message, "Veltavex");
    }

    public void close_clicked(object sender, RoutedEventArgs e) => Close();

    #endregion

    #region Private helpers

    /// <summary>
    /// Each scope maps to one CollectWalls call. The level scope passes the selected level's Id and
    /// returns an empty list without calling when no level is selected.
    /// </summary>
    List<Element> WallsForScope()
    {
        string scope = SelectedScopeValue();
        if (scope == "selected")
            return WallAreaService.CollectWalls(_doc!, _uidoc, "selected", null, "");
        if (scope == "level")
        {
            var level = SelectedLevelChoice();
            if (level is null)
                return new List<Element>();
            return WallAreaService.CollectWalls(_doc!, _uidoc, "level", level.Id, "");
        }

        return WallAreaService.CollectWalls(_doc!, _uidoc, "all", null, "");
    }

    /// <summary>
    /// Resets all result state together, so the action buttons are disabled until the next
    /// successful calculation.
    /// </summary>
    void ClearResults(string message = "Click Calculate Areas to measure the current scope.")
    {
        _measurements = new List<WallAreaMath.WallMeasurementResult>();
        _skippedWalls = 0;
        _hasCurrentMeasurements = false;
        if (ResultsListView is not null)
            ResultsListView.ItemsSource = new List<WallAreaItem>();
        if (TotalAreaText is not null)
            TotalAreaText.Text = message;
        UpdateActionButtons();
    }

    /// <summary>
    /// Skipped during LoadState. Outside it, results are cleared only when some exist, so the
    /// current prompt text is not replaced needlessly.
    /// </summary>
    void InvalidateMeasurements()
    {
        if (_loadingState)
            return;
        if (_hasCurrentMeasurements || _measurements.Count > 0)
            ClearResults("Settings changed. Click Calculate Areas to refresh the results.");
    }

    /// <summary>
    /// The By Level radio is usable only when levels exist, and the level combo only when that
    /// radio is also checked.
    /// </summary>
    void UpdateScopeControls()
    {
        if (ByLevelRadio is not null)
            ByLevelRadio.IsEnabled = _levelChoices.Count > 0;
        if (LevelComboBox is not null)
            LevelComboBox.IsEnabled = (ByLevelRadio is { IsChecked: true }) && _levelChoices.Count > 0;
    }

    /// <summary>
    /// Net is always allowed. For cut, e.g. three walls with one Cut of null give false, which
    /// disables writing. With no measurements, All returns true.
    /// </summary>
    bool SelectedMetricIsExact()
    {
        string metric = SelectedMetricKey();
        if (metric == "net")
            return true;
        return _measurements.All(m => metric == "cut" ? m.Cut != null : m.WithoutInserts != null);
    }

    /// <summary>
    /// Writing needs measurements, a chosen parameter and an exact metric; the other three actions
    /// need only measurements.
    /// </summary>
    void UpdateActionButtons()
    {
        bool hasCurrent = _hasCurrentMeasurements && _measurements.Count > 0;
        bool writeReady = hasCurrent && SelectedParameterChoice() is not null && SelectedMetricIsExact();

        if (WriteToParameterButton is not null)
            WriteToParameterButton.IsEnabled = writeReady;
        if (SelectWallsButton is not null)
            SelectWallsButton.IsEnabled = hasCurrent;
        if (OpenHtmlButton is not null)
            OpenHtmlButton.IsEnabled = hasCurrent;
        if (ExportCsvButton is not null)
            ExportCsvButton.IsEnabled = hasCurrent;
    }

    /// <summary>
    /// Rebuilds the writable-parameter list and tries to keep the user's choice: first by config
    /// key, then by a unique exact name, otherwise the first item.
    /// </summary>
    void RefreshParameters(IEnumerable<Element>? walls = null)
    {
        // The previous choice is read before ItemsSource is replaced. When nothing is selected, as
        // on first load, the saved config values are used instead.
        string? previousKey = SelectedParameterChoice()?.ConfigKey;
        if (previousKey is null)
        {
            object? saved = _config.Get("selected_parameter_key");
            if (saved != null)
                previousKey = saved.ToString();
        }

        string previousName = SelectedParameterChoice()?.Name ?? _config.GetString("selected_parameter", string.Empty);

        // Wall source priority: the walls passed in, then the walls of the current measurements,
        // then a fresh collection for the current scope.
        IEnumerable<Element> wallsForParams;
        if (walls is not null)
            wallsForParams = walls;
        else if (_hasCurrentMeasurements && _measurements.Count > 0)
            wallsForParams = _measurements.Select(m => m.WallElement).OfType<Element>();
        else
            wallsForParams = WallsForScope();

        _parameterChoices = WallAreaService.AreaParameterChoices(wallsForParams);

        if (ParameterComboBox is not null)
        {
            ParameterComboBox.ItemsSource = _parameterChoices;
            // An empty list disables the combo and clears the selection, which in turn keeps
            // writing disabled.
            ParameterComboBox.IsEnabled = _parameterChoices.Count > 0;
            if (_parameterChoices.Count == 0)
                ParameterComboBox.SelectedItem = null;
            else
            {
                bool matched = false;
                if (!string.IsNullOrEmpty(previousKey))
                {
                    foreach (var ch in _parameterChoices)
                    {
                        if (string.Equals(ch.ConfigKey, previousKey, StringComparison.Ordinal))
                        {
                            ParameterComboBox.SelectedItem = ch;
                            matched = true;
                            break;
                        }
                    }
                }

                if (!matched && !string.IsNullOrEmpty(previousName))
                {
                    var exactMatches = _parameterChoices.Where(c => string.Equals(c.Name, previousName, StringComparison.Ordinal)).ToList();
                    if (exactMatches.Count == 1)
                    {
                        ParameterComboBox.SelectedItem = exactMatches[0];
                        matched = true;
                    }
                }

                // With neither key nor unique name matching, the first item is selected so a
                // parameter is always chosen when any exist.
                if (!matched)
                    ParameterComboBox.SelectedIndex = 0;
            }
        }

        UpdateActionButtons();
    }

    /// <summary>
    /// Only the level scope can be invalid: it needs a level selected before walls can be
    /// collected.
    /// </summary>
    bool ValidateScope()
    {
        if (SelectedScopeValue() == "level" && SelectedLevelChoice() is null)
        {
            Alerts.Show("Select a level before calculating wall areas.", "Veltavex");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the result rows and summary text from _measurements and refreshes button
    /// availability at the end.
    /// </summary>
    void PopulateResults()
    {
        var items = _measurements.Select(m => new WallAreaItem(_doc!, m.Id, m.Name, m.Net, m.Cut, m.WithoutInserts))
            .ToList();
        if (ResultsListView is not null)
            ResultsListView.ItemsSource = items;

        if (_measurements.Count > 0)
        {
            // Net is always summed. The cut and without-inserts totals appear only when every wall
            // has a value; e.g. cut values of 10 and null give "N/A".
            double totalNet = _measurements.Sum(m => m.Net);
            string totalCut = _measurements.All(m => m.Cut.HasValue)
                ? WallAreaService.FormatArea(_doc!, _measurements.Sum(m => m.Cut!.Value))
                : "N/A";
            string totalWithout = _measurements.All(m => m.WithoutInserts.HasValue)
                ? WallAreaService.FormatArea(_doc!, _measurements.Sum(m => m.WithoutInserts!.Value))
                : "N/A";
            string summary = $"Total net: {WallAreaService.FormatArea(_doc!, totalNet)} | Cut: {totalCut} | Without inserts: {totalWithout}";
            // Counts walls lacking the without-inserts value so the summary shows how many lack
            // exact insert measurement.
            var missingWithoutInserts = _measurements.Where(m => m.WithoutInserts is null).ToList();
            if (missingWithoutInserts.Count > 0)
                summary += $" | Exact inserts unavailable: {missingWithoutInserts.Count}";
            if (_skippedWalls > 0)
                summary += $" | Skipped: {_skippedWalls}";
            if (TotalAreaText is not null)
                TotalAreaText.Text = summary;
        }
        else
        {
            // Reached when every collected wall was skipped during measurement.
            string summary = "No measurable walls were found in the current scope.";
            if (_skippedWalls > 0)
                summary += $" Skipped: {_skippedWalls}.";
            if (TotalAreaText is not null)
                TotalAreaText.Text = summary;
        }

        UpdateActionButtons();
    }

    #endregion
}
