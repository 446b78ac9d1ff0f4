/*
 * Hosts a Revit wall-elevation tool in a WPF window: it collects candidate walls from the active
 * view, the current selection or chosen wall types, narrows them by level and by an optional
 * parameter-based exclusion, and hands them to WallElevationService to create elevation views and,
 * optionally, place them on sheets. The constructor fills the lists from the document, wires
 * handlers, adds the sheet controls and restores saved settings, all inside an initializing scope
 * so handlers stay quiet until one final stats refresh. Every filter change re-runs
 * GetWallsBasedOnSelection to refresh the counter. Create validates and persists the options
 * first, then runs the batch synchronously, with OnBatchProgress pumping the dispatcher so Cancel
 * can interrupt it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Veltavex.Tools.WallElevations
{
    /// <summary>
    /// The Wall Elevations window over the WallElevations.xaml view.
    ///  - wall selection by mode (active view / selection / wall-type dropdown)
    ///  - level filter, wall-type filter with live search
    ///  - exception parameter (parameter + text)
    ///  - batch size, per-side offsets in mm
    ///  - auto-position, preview mode, skip-existing, progress overlay with cancel
    ///  - Paftaya Ekle (Sol Üst → Yatay): places the created views on sheets
    ///  - settings persisted through UserConfig
    ///  - Import/Export Settings round-trip through the validated options
    ///  - action buttons: Preview walls, readiness report, Create wall elevations, Cancel, Reset to defaults
    /// </summary>
    public sealed class WallElevationsWindow : PyXamlWindow
    {
        /// <summary>
        /// Key of the main UserConfig section; the sheet controls are persisted separately under
        /// "WallElevationsSheet", so import and export never carry them.
        /// </summary>
        public const string ConfigSection = "WallElevations";
        /// <summary>
        /// Launch context kept for the owner handle and for resolving the active UI document at
        /// batch time.
        /// </summary>
        private readonly ToolLaunchContext _ctx;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly View _activeView;
        /// <summary>
        /// Elevation view type name to id; the combo shows only the names, so Create maps the
        /// chosen name back through this dictionary.
        /// </summary>
        private Dictionary<string, ElementId> _elevationTypes;
        /// <summary>
        /// Ordered list whose labels feed both parameter combos in the same order, which lets
        /// GetSelectedParamChoice map a combo index straight to an entry.
        /// </summary>
        private List<ParameterChoice> _wallParams;
        private Dictionary<string, ElementId> _wallTypes;
        /// <summary>
        /// Title block name to id; the sheet combo lists these names after a placeholder first
        /// entry that is not taken from this dictionary.
        /// </summary>
        private Dictionary<string, ElementId> _titleBlockTypes;

        // Injected "Paftaya Ekle" sheet controls
        private CheckBox _placeOnSheetCheckBox;
        /// <summary>
        /// The four sheet fields stay null when the injection in InjectClassicSheetControls is
        /// skipped, so every later use null-checks them.
        /// </summary>
        private ComboBox _sheetScaleComboBox;
        private TextBox _sheetPrefixTextBox;
        private ComboBox _sheetTitleBlockComboBox;
        /// <summary>
        /// True only while OnCreateClicked is running a batch; it switches the Cancel button from
        /// closing the window to requesting cancellation.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set by the Cancel button during a batch and checked in OnBatchProgress, which turns it
        /// into an OperationCanceledException.
        /// </summary>
        private bool _cancelled;

        /// <summary>
        /// Each accessor looks the control up by its XAML name on every access and may return null;
        /// several property names differ from the XAML names, e.g. WallTypesComboBox is a ListBox
        /// named "WallTypes".
        /// </summary>
        private ComboBox WallSelectionModeComboBox => Find<ComboBox>("WallSelectionMode");
        private StackPanel WallTypesPanel => Find<StackPanel>("WallTypesPanel");
        private ListBox WallTypesComboBox => Find<ListBox>("WallTypes");
        private ListBox LevelSelector => Find<ListBox>("LevelSelector");
        private Slider BatchSizeSlider => Find<Slider>("BatchSizeSlider");
        private TextBlock WallStatsText => Find<TextBlock>("WallCounterText");
        private ComboBox ElevationTypeComboBox => Find<ComboBox>("ElevationType");
        private ComboBox ViewNameParameterComboBox => Find<ComboBox>("ViewNameParameter");
        private CheckBox ExceptionCheckBox => Find<CheckBox>("ExceptionCheckBox");
        private StackPanel ExceptionPanel => Find<StackPanel>("ExceptionPanel");
        private ComboBox ExceptionParameterComboBox => Find<ComboBox>("ExceptionParameter");
        private TextBox ExceptionTextBox => Find<TextBox>("ExceptionText");
        private TextBox WallOffsetTextBox => Find<TextBox>("WallOffset");
        private TextBox LeftOffsetTextBox => Find<TextBox>("LeftOffset");
        private TextBox RightOffsetTextBox => Find<TextBox>("RightOffset");
        private TextBox TopOffsetTextBox => Find<TextBox>("TopOffset");
        private TextBox BottomOffsetTextBox => Find<TextBox>("BottomOffset");
        private TextBox BatchSizeTextBox => Find<TextBox>("BatchSizeTextBox");
        private CheckBox AutoPositionCheckBox => Find<CheckBox>("AutoPositionCheckBox");
        private CheckBox PreviewModeCheckBox => Find<CheckBox>("PreviewModeCheckBox");
        private CheckBox SkipExistingCheckBox => Find<CheckBox>("SkipExistingCheckBox");
        private CheckBox EnhancedProgressCheckBox => Find<CheckBox>("EnhancedProgressCheckBox");
        private Border ProgressPanel => Find<Border>("ProgressPanel");
        private TextBlock ProgressText => Find<TextBlock>("ProgressText");
        private ProgressBar ProgressBar => Find<ProgressBar>("ProgressBar");
        private TextBlock DetailProgressText => Find<TextBlock>("DetailProgressText");
        private Button PreviewButton => Find<Button>("SelectMatchedWallsButton");
        private Button StudioReportButton => Find<Button>("OpenElevationHtmlButton");
        private Button ResetButton => Find<Button>("ResetSettingsButton");
        private Button CancelButton => Find<Button>("StopButton");
        private Button CreateButton => Find<Button>("CreateButton");

        /// <summary>
        /// Throws for a null context; the owner handle is read null-safely so the base constructor
        /// runs before that check.
        /// </summary>
        public WallElevationsWindow(ToolLaunchContext ctx)
            : base("Tools/WallElevations/ui.xaml", ctx?.MainWindowHandle, true)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _doc = ctx.Doc;
            _uidoc = ctx.UiDoc;
            _activeView = _doc?.ActiveView;
            // Inside this scope IsInitializing is true, so the selection and text handlers fired
            // while lists are filled and settings loaded return early instead of recomputing stats
            // each time.
            using (InitializingWindow())
            {
                InitializeData();
                WireButtons();
                LoadSettings();
            }
            // A single stats refresh once every control holds its restored value.
            UpdateWallStats();
        }

        // ----------------------------------------------------------- init
        private void InitializeData()
        {
            // Each list is filled only when its control exists, and the first entry is preselected
            // so Create and the report have a value even before settings are loaded.
            _elevationTypes = WallElevationService.GetElevationViewTypes(_doc);
            if (ElevationTypeComboBox != null)
            {
                ElevationTypeComboBox.ItemsSource = _elevationTypes.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
                if (ElevationTypeComboBox.Items.Count > 0)
                {
                    ElevationTypeComboBox.SelectedIndex = 0;
                }
            }

            // Both parameter combos share the same label list, and their indexes line up with
            // _wallParams.
            _wallParams = WallElevationService.GetWallStringParameters(_doc);
            var paramLabels = _wallParams.Select(p => p.Label).ToList();
            if (ViewNameParameterComboBox != null)
            {
                ViewNameParameterComboBox.ItemsSource = paramLabels;
                if (paramLabels.Count > 0) ViewNameParameterComboBox.SelectedIndex = 0;
            }
            if (ExceptionParameterComboBox != null)
            {
                ExceptionParameterComboBox.ItemsSource = paramLabels;
                if (paramLabels.Count > 0) ExceptionParameterComboBox.SelectedIndex = 0;
            }

            // Levels are listed by elevation, lowest first, and identified later only by name.
            if (_doc != null && LevelSelector != null)
            {
                using var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level));
                LevelSelector.ItemsSource = levels.OfType<Level>().OrderBy(l => l.Elevation).Select(l => l.Name).ToList();
            }

            // Wall type names are sorted case-insensitively here; the search box later rebuilds
            // this list from the same dictionary.
            _wallTypes = WallElevationService.GetWallTypes(_doc, true);
            if (WallTypesComboBox != null)
            {
                WallTypesComboBox.ItemsSource = _wallTypes.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
                if (WallTypesComboBox.Items.Count > 0) WallTypesComboBox.SelectedIndex = 0;
            }

            // Title blocks must be loaded before the injection, which builds its combo from them.
            _titleBlockTypes = WallElevationService.GetTitleBlockTypes(_doc);
            InjectClassicSheetControls();
        }

        /// <summary>Injects the classic "Paftaya Ekle" UI controls into the modern WPF panel hierarchy.</summary>
        private void InjectClassicSheetControls()
        {
            // Injection needs the batch slider to sit in a StackPanel and runs at most once;
            // otherwise the sheet fields stay null and the sheet feature is simply absent.
            if (BatchSizeSlider?.Parent is StackPanel parentPanel && _placeOnSheetCheckBox == null)
            {
                _placeOnSheetCheckBox = new CheckBox
                {
                    Content = "Paftaya Ekle (Sol Üst -> Yatay)",
                    Margin = new Thickness(0, 8, 0, 2)
                };
                // The new controls are appended at the end of the slider's panel, after any
                // existing children.
                parentPanel.Children.Add(_placeOnSheetCheckBox);

                var optionsPanel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

                // Index 2 selects "1:50", the same default used by SaveSettings and
                // OnResetClicked.
                _sheetScaleComboBox = new ComboBox
                {
                    Width = 74,
                    Margin = new Thickness(0, 0, 6, 0),
                    ItemsSource = new[] { "1:20", "1:25", "1:50", "1:75", "1:100" },
                    SelectedIndex = 2 // 1:50
                };

                _sheetPrefixTextBox = new TextBox
                {
                    Text = "WE-",
                    Width = 64,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Pafta Numarası Öneki"
                };

                // The placeholder sits at index 0; Create turns it into a null title block id
                // because it is not normally a key of _titleBlockTypes.
                var titleBlockNames = new List<string> { "(İlk Antet)" };
                titleBlockNames.AddRange(_titleBlockTypes.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
                _sheetTitleBlockComboBox = new ComboBox
                {
                    ItemsSource = titleBlockNames,
                    SelectedIndex = 0,
                    ToolTip = "Pafta Anteti (TitleBlock)"
                };

                optionsPanel.Children.Add(_sheetScaleComboBox);
                optionsPanel.Children.Add(_sheetPrefixTextBox);
                optionsPanel.Children.Add(_sheetTitleBlockComboBox);
                parentPanel.Children.Add(optionsPanel);
            }
        }

        /// <summary>
        /// Attaches every handler; controls missing from the XAML are skipped rather than treated
        /// as errors.
        /// </summary>
        private void WireButtons()
        {
            if (PreviewButton != null) PreviewButton.Click += OnPreviewClicked;
            if (StudioReportButton != null) StudioReportButton.Click += OnStudioReportClicked;
            if (ResetButton != null) ResetButton.Click += OnResetClicked;
            // During a batch Cancel only raises the flag; OnBatchProgress sees it at the next
            // progress callback. Outside a batch it closes the window.
            if (CancelButton != null) CancelButton.Click += (_, _) => { if (_running) { _cancelled = true; } else { Close(); } };
            if (CreateButton != null) CreateButton.Click += OnCreateClicked;

            if (WallSelectionModeComboBox != null)
            {
                WallSelectionModeComboBox.SelectionChanged += wall_selection_mode_changed;
            }
            if (WallTypesComboBox != null)
            {
                // Multiple selection is switched on in code, and GetWallsBasedOnSelection reads
                // SelectedItems, so several wall types can be combined.
                WallTypesComboBox.SelectionMode = SelectionMode.Multiple;
                WallTypesComboBox.SelectionChanged += wall_type_changed;
            }
            // Level and exception-parameter changes reuse the wall type handler, since each only
            // needs a stats refresh.
            if (LevelSelector != null) LevelSelector.SelectionChanged += wall_type_changed;
            if (ExceptionCheckBox != null)
            {
                ExceptionCheckBox.Checked += exception_checkbox_changed;
                ExceptionCheckBox.Unchecked += exception_checkbox_changed;
            }
            if (ExceptionTextBox != null) ExceptionTextBox.TextChanged += exception_text_changed;
            if (ExceptionParameterComboBox != null) ExceptionParameterComboBox.SelectionChanged += wall_type_changed;
            if (BatchSizeSlider != null)
            {
                BatchSizeSlider.ValueChanged += (_, e) =>
                {
                    var label = Find<TextBlock>("BatchSizeText");
                    // The label shows the slider value truncated to an integer, e.g. 12.7 displays
                    // as "12".
                    if (label != null) label.Text = ((int)e.NewValue).ToString(CultureInfo.InvariantCulture);
                };
            }
            var search = Find<TextBox>("SearchBox");
            if (search != null)
            {
                // Each keystroke rebuilds the ListBox from the full _wallTypes keys, matched with
                // TurkishText.TrContains, so clearing the text brings every name back.
                search.TextChanged += (_, _) =>
                {
                    if (WallTypesComboBox != null)
                    {
                        WallTypesComboBox.ItemsSource = _wallTypes.Keys
                            .Where(k => TurkishText.TrContains(k, search.Text, true))
                            .OrderBy(k => k).ToList();
                    }
                };
            }
            var export = Find<Button>("ExportSettingsButton");
            if (export != null)
                export.Click += (_, _) =>
                {
                    var dialog = new SaveFileDialog { Filter = "JSON settings|*.json", FileName = "WallElevations.json" };
                    if (dialog.ShowDialog() == true)
                    {
                        // The export writes validated options, so invalid UI values are reported here
                        // instead of producing a file that import would reject.
                        try
                        {
                            // Any exception from validation, serialization or the file write ends
                            // up in the same warning.
                            File.WriteAllText(dialog.FileName, Json.Dumps(WallElevationRules.ValidatedOptions(CollectRawOptions()), 2));
                        }
                        catch (Exception ex)
                        {
                            Alerts.Warn(ex.Message, "Invalid Settings");
                        }
                    }
                };
            var import = Find<Button>("ImportSettingsButton");
            if (import != null)
                import.Click += (_, _) =>
                {
                    var dialog = new OpenFileDialog { Filter = "JSON settings|*.json" };
                    if (dialog.ShowDialog() != true)
                    {
                        return;
                    }
                    try
                    {
                        // The parsed JSON must be a string-keyed dictionary; a different top-level
                        // shape fails the cast and is reported like a validation error.
                        var imported = WallElevationRules.ValidatedOptions(
                            (Dictionary<string, object>)Json.Parse(File.ReadAllText(dialog.FileName)));
                        // Import goes through persistence: the validated options are saved, then
                        // LoadSettings reads them back into the controls. SaveSettings also stores
                        // the current sheet controls.
                        SaveSettings(imported);
                        LoadSettings();
                        UpdateWallStats();
                    }
                    catch (Exception ex)
                    {
                        Alerts.Warn(ex.Message, "Invalid Settings");
                    }
                };
        }

        // ---------------------------------------------------- UI handlers

        public void wall_selection_mode_changed(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while initializing; the constructor refreshes stats once at the end.
            if (IsInitializing) return;

            if (WallTypesPanel != null && WallSelectionModeComboBox != null)
            {
                // The wall type list is shown only for mode index 2, the wall-type scope used in
                // GetWallsBasedOnSelection.
                WallTypesPanel.Visibility = WallSelectionModeComboBox.SelectedIndex == 2 
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateWallStats();
        }

        public void wall_type_changed(object sender, SelectionChangedEventArgs e)
        {
            if (IsInitializing) return;
            UpdateWallStats();
        }

        public void exception_checkbox_changed(object sender, RoutedEventArgs e)
        {
            // Visibility is updated even during initialization so a restored checked state shows
            // its panel; only the stats refresh is suppressed.
            if (ExceptionPanel != null && ExceptionCheckBox != null)
            {
                ExceptionPanel.Visibility = ExceptionCheckBox.IsChecked == true 
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            if (!IsInitializing) UpdateWallStats();
        }

        public void exception_text_changed(object sender, TextChangedEventArgs e)
        {
            if (IsInitializing) return;
            UpdateWallStats();
        }

        /// <summary>
        /// Builds the wall list for the counter, preview, report and Create. Mode 1 takes the Revit
        /// selection as is; other modes collect walls, narrow them to the chosen types in mode 2
        /// and keep only those passing ValidateWallForElevation. Level and exception filters then
        /// apply in every mode, and the result is sorted by position.
        /// </summary>
        public List<Wall> GetWallsBasedOnSelection()
        {
            var candidates = new List<Wall>();
            // Without a document or active view the list is empty, and every caller treats that as
            // "no walls".
            if (_doc == null || _activeView == null) return candidates;

            // A missing combo counts as mode 0, the active-view scope.
            int mode = WallSelectionModeComboBox?.SelectedIndex ?? 0;
            var levels = new HashSet<string>(LevelSelector?.SelectedItems?.Cast<string>() ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            // Selected walls skip the validation step, which is why UpdateWallStats can report
            // fewer valid walls than selected in this mode.
            if (mode == 1 && _uidoc != null) // Find in Selection
            {
                candidates = _uidoc.Selection.GetElementIds()
                    .Select(id => _doc.GetElement(id))
                    .OfType<Wall>().ToList();
            }
            else
            {
                // With no level chosen, the search covers only walls visible in the active view;
                // once any level is chosen it covers the whole document, and the level filter
                // below narrows it.
                using var col = levels.Count == 0 ? new FilteredElementCollector(_doc, _activeView.Id) : new FilteredElementCollector(_doc);
                candidates = col.OfClass(typeof(Wall)).WhereElementIsNotElementType().OfType<Wall>().ToList();
                if (mode == 2) // Wall Type Dropdown
                {
                    var names = new HashSet<string>(WallTypesComboBox?.SelectedItems?.Cast<string>()
                        ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
                    // Chosen type names map to type ids compared as long values, so a wall matches
                    // when its type id is in that set.
                    var types = new HashSet<long>(_wallTypes
                        .Where(p => names.Contains(p.Key))
                        .Select(p => Ids.SignedOr(p.Value, -1L)));
                    candidates = candidates.Where(w => types.Contains(Ids.SignedOr(w.GetTypeId(), -1L))).ToList();
                }
                candidates = candidates.Where(w => WallElevationService.ValidateWallForElevation(w, _activeView, false).Item1).ToList();
            }

            // Levels match by name, and a wall whose LevelId does not resolve to a Level is
            // dropped.
            if (levels.Count > 0)
                candidates = candidates
                    .Where(w => _doc.GetElement(w.LevelId) is Level l && levels.Contains(l.Name)).ToList();

            if (ExceptionCheckBox?.IsChecked == true)
            {
                var excText = ExceptionTextBox?.Text ?? string.Empty;
                var excParam = GetSelectedParamChoice(ExceptionParameterComboBox);
                // The exclusion applies only when the box is checked, a parameter is chosen and
                // the text is not blank; otherwise every wall passes.
                if (excParam != null && !string.IsNullOrWhiteSpace(excText))
                {
                    candidates = candidates
                        .Where(w => !WallElevationRules.ExcludedByParameter(
                            WallElevationService.ReadParameterText(w, excParam), excText)).ToList();
                }
            }

            return WallElevationService.SortWallsByPosition(_doc, candidates);
        }

        /// <summary>
        /// Relies on the combo items being _wallParams labels in the same order; a missing combo,
        /// no selection or an out-of-range index gives null.
        /// </summary>
        private ParameterChoice GetSelectedParamChoice(ComboBox combo)
        {
            if (combo == null || combo.SelectedIndex < 0 || combo.SelectedIndex >= _wallParams.Count) return null;
            return _wallParams[combo.SelectedIndex];
        }

        /// <summary>
        /// Shows how many collected walls pass validation against the active view; in modes 0 and 2
        /// both numbers match because the collection has already validated them.
        /// </summary>
        private void UpdateWallStats()
        {
            if (WallStatsText == null) return;
            try
            {
                var candidates = GetWallsBasedOnSelection();
                int valid = 0;
                foreach (var w in candidates)
                {
                    if (WallElevationService.ValidateWallForElevation(w, _activeView, false).Item1) valid++;
                }
                WallStatsText.Text = $"Walls to process: {valid} valid of {candidates.Count} selected";
            }
            catch
            {
                WallStatsText.Text = "Walls to process: 0";
            }
        }

        /// <summary>
        /// Offsets stay raw text and are checked by WallElevationRules.ValidatedOptions; the
        /// fallbacks apply only when a control is missing, and names of unselected combos are null.
        /// </summary>
        private Dictionary<string, object> CollectRawOptions()
        {
            var options = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["wall_offset"] = WallOffsetTextBox?.Text ?? "-400",
                ["left_offset"] = LeftOffsetTextBox?.Text ?? "200",
                ["right_offset"] = RightOffsetTextBox?.Text ?? "200",
                ["top_offset"] = TopOffsetTextBox?.Text ?? "200",
                ["bottom_offset"] = BottomOffsetTextBox?.Text ?? "200",
                ["batch_size"] = (int)(BatchSizeSlider?.Value ?? 10),
                ["auto_position"] = AutoPositionCheckBox?.IsChecked == true,
                ["preview_mode"] = PreviewModeCheckBox?.IsChecked == true,
                ["skip_existing"] = SkipExistingCheckBox?.IsChecked == true,
                ["enhanced_progress"] = true,
                ["wall_selection_mode"] = WallSelectionModeComboBox?.SelectedIndex ?? 0,
                ["elevation_type"] = ElevationTypeComboBox?.SelectedItem as string,
                ["view_name_parameter"] = ViewNameParameterComboBox?.SelectedItem as string,
                ["exception_enabled"] = ExceptionCheckBox?.IsChecked == true,
                ["exception_parameter"] = ExceptionParameterComboBox?.SelectedItem as string,
                ["exception_text"] = ExceptionTextBox?.Text ?? string.Empty,
            };
            return options;
        }

        /// <summary>
        /// Reads the saved section over the rule defaults and pushes each value into its control.
        /// The whole body shares one empty catch, so a missing key or bad conversion stops the load
        /// there and leaves the remaining controls as they were.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var defaults = WallElevationRules.GetDefaultOptions();
                var cfg = UserConfig.GetUserConfig(ConfigSection, defaults);
                if (WallOffsetTextBox != null) WallOffsetTextBox.Text = Convert.ToString(cfg["wall_offset"], CultureInfo.InvariantCulture) ?? "-400";
                if (LeftOffsetTextBox != null) LeftOffsetTextBox.Text = Convert.ToString(cfg["left_offset"], CultureInfo.InvariantCulture) ?? "200";
                if (RightOffsetTextBox != null) RightOffsetTextBox.Text = Convert.ToString(cfg["right_offset"], CultureInfo.InvariantCulture) ?? "200";
                if (TopOffsetTextBox != null) TopOffsetTextBox.Text = Convert.ToString(cfg["top_offset"], CultureInfo.InvariantCulture) ?? "200";
                if (BottomOffsetTextBox != null) BottomOffsetTextBox.Text = Convert.ToString(cfg["bottom_offset"], CultureInfo.InvariantCulture) ?? "200";
                if (BatchSizeSlider != null) BatchSizeSlider.Value = Convert.ToDouble(cfg["batch_size"], CultureInfo.InvariantCulture);

                if (AutoPositionCheckBox != null) AutoPositionCheckBox.IsChecked = PyText.Truthy(cfg["auto_position"]);
                if (PreviewModeCheckBox != null) PreviewModeCheckBox.IsChecked = PyText.Truthy(cfg["preview_mode"]);
                if (SkipExistingCheckBox != null) SkipExistingCheckBox.IsChecked = PyText.Truthy(cfg["skip_existing"]);
                if (EnhancedProgressCheckBox != null) EnhancedProgressCheckBox.IsChecked = PyText.Truthy(cfg["enhanced_progress"]);

                // Setting the mode index only updates the panel visibility after initialization,
                // because the handler returns early while IsInitializing is true.
                if (WallSelectionModeComboBox != null) WallSelectionModeComboBox.SelectedIndex = Convert.ToInt32(cfg["wall_selection_mode"], CultureInfo.InvariantCulture);
                if (ExceptionCheckBox != null) ExceptionCheckBox.IsChecked = PyText.Truthy(cfg["exception_enabled"]);
                if (ExceptionTextBox != null) ExceptionTextBox.Text = PyText.Str(cfg["exception_text"]);

                SelectItem(ElevationTypeComboBox, "elevation_type");
                SelectItem(ViewNameParameterComboBox, "view_name_parameter");
                SelectItem(ExceptionParameterComboBox, "exception_parameter");

                // Defaults for the separate sheet section, matching the values set up in
                // InjectClassicSheetControls.
                var sheetDefaults = new Dictionary<string, object>
                {
                    ["place_on_sheet"] = false,
                    ["sheet_scale"] = "1:50",
                    ["sheet_prefix"] = "WE-",
                    ["sheet_titleblock"] = "(İlk Antet)",
                };
                var sheetCfg = UserConfig.GetUserConfig("WallElevationsSheet", sheetDefaults);
                if (_placeOnSheetCheckBox != null) _placeOnSheetCheckBox.IsChecked = PyText.Truthy(sheetCfg["place_on_sheet"]);
                // The stored prefix is sanitized on the way in, with "WE-" as the fallback.
                if (_sheetPrefixTextBox != null) _sheetPrefixTextBox.Text = WallElevationRules.SanitizeSheetPrefix(sheetCfg["sheet_prefix"], "WE-");
                if (_sheetScaleComboBox != null)
                {
                    var val = sheetCfg["sheet_scale"] as string;
                    // A stored scale or title block not present in the combo is ignored, keeping
                    // the current selection.
                    if (val != null && _sheetScaleComboBox.Items.Contains(val)) _sheetScaleComboBox.SelectedItem = val;
                }
                if (_sheetTitleBlockComboBox != null)
                {
                    var val = sheetCfg["sheet_titleblock"] as string;
                    if (val != null && _sheetTitleBlockComboBox.Items.Contains(val)) _sheetTitleBlockComboBox.SelectedItem = val;
                }

                // Selects the stored name only if it is still listed, so a type or parameter
                // removed from the document falls back to the preselected first item.
                void SelectItem(ComboBox combo, string key)
                {
                    if (combo == null) return;
                    var val = cfg[key] as string;
                    if (val != null && combo.Items.Contains(val))
                    {
                        combo.SelectedItem = val;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores the given options as the main section and the live sheet controls as the sheet
        /// section; the sheet values come from the controls, not from the options argument.
        /// Failures are swallowed.
        /// </summary>
        private void SaveSettings(IDictionary<string, object> options)
        {
            try
            {
                UserConfig.SaveUserConfig(ConfigSection, options);
                var sheetOpts = new Dictionary<string, object>
                {
                    ["place_on_sheet"] = _placeOnSheetCheckBox?.IsChecked == true,
                    ["sheet_scale"] = _sheetScaleComboBox?.SelectedItem as string ?? "1:50",
                    ["sheet_prefix"] = WallElevationRules.SanitizeSheetPrefix(_sheetPrefixTextBox?.Text, "WE-"),
                    ["sheet_titleblock"] = _sheetTitleBlockComboBox?.SelectedItem as string ?? "(İlk Antet)",
                };
                UserConfig.SaveUserConfig("WallElevationsSheet", sheetOpts);
            }
            catch { }
        }

        // --------------------------------------------------- action handlers

        private void OnResetClicked(object sender, RoutedEventArgs e)
        {
            // Resetting inside the initializing scope keeps each control change from triggering
            // its own stats refresh; one refresh follows at the end.
            using (InitializingWindow())
            {
                var defaults = WallElevationRules.GetDefaultOptions();
                if (WallOffsetTextBox != null) WallOffsetTextBox.Text = "-400";
                if (LeftOffsetTextBox != null) LeftOffsetTextBox.Text = "200";
                if (RightOffsetTextBox != null) RightOffsetTextBox.Text = "200";
                if (TopOffsetTextBox != null) TopOffsetTextBox.Text = "200";
                if (BottomOffsetTextBox != null) BottomOffsetTextBox.Text = "200";
                if (BatchSizeSlider != null) BatchSizeSlider.Value = 10;
                if (AutoPositionCheckBox != null) AutoPositionCheckBox.IsChecked = true;
                if (PreviewModeCheckBox != null) PreviewModeCheckBox.IsChecked = false;
                if (SkipExistingCheckBox != null) SkipExistingCheckBox.IsChecked = true;
                if (EnhancedProgressCheckBox != null) EnhancedProgressCheckBox.IsChecked = true;
                if (WallSelectionModeComboBox != null) WallSelectionModeComboBox.SelectedIndex = 0;
                if (ExceptionCheckBox != null) ExceptionCheckBox.IsChecked = false;
                if (ExceptionTextBox != null) ExceptionTextBox.Text = string.Empty;
                if (_placeOnSheetCheckBox != null) _placeOnSheetCheckBox.IsChecked = false;
                // Index 2 is "1:50" in the injected scale list.
                if (_sheetScaleComboBox != null) _sheetScaleComboBox.SelectedIndex = 2;
                if (_sheetPrefixTextBox != null) _sheetPrefixTextBox.Text = "WE-";
                if (_sheetTitleBlockComboBox != null && _sheetTitleBlockComboBox.Items.Count > 0)
                    _sheetTitleBlockComboBox.SelectedIndex = 0;
                // The rule defaults are persisted, while the sheet section is saved from the
                // controls just reset.
                SaveSettings(defaults);
            }
            UpdateWallStats();
        }

        private void OnPreviewClicked(object sender, RoutedEventArgs e)
        {
            // Selects the matched walls in Revit; a failed selection is ignored, and the count
            // message is shown even when it is zero.
            var candidates = GetWallsBasedOnSelection();
            if (_uidoc != null && candidates.Count > 0)
            {
                try
                {
                    _uidoc.Selection.SetElementIds(candidates.Select(w => w.Id).ToList());
                }
                catch { }
            }
            Alerts.Info($"Previewing {candidates.Count} candidate wall(s) in the active view.", "Wall Elevations Preview");
        }

        private void OnStudioReportClicked(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            // The exception parameter is passed only when the checkbox is checked, so an unchecked
            // box means no exclusion even if text is present.
            var candidates = WallElevationService.CollectWallElevationCandidates(
                _doc, _activeView, GetWallsBasedOnSelection(),
                GetSelectedParamChoice(ViewNameParameterComboBox),
                ExceptionCheckBox?.IsChecked == true ? GetSelectedParamChoice(ExceptionParameterComboBox) : null,
                ExceptionTextBox?.Text, "contains", null, true, "line_normal");
            // The report always uses a 1:50 scale, independent of the sheet scale combo.
            var html = WallElevationService.RenderWallElevationsHtmlReport(candidates, scaleDenominator: 50);
            HtmlReportBuilder.SaveAndOpenHtmlReport(html, "WallElevations_Readiness_Studio");
        }

        /// <summary>
        /// Order matters: options are validated and saved, then the elevation type and wall scope
        /// are checked, then the UI is locked and the batch runs synchronously, with the finally
        /// block restoring the UI whatever happens.
        /// </summary>
        private void OnCreateClicked(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _activeView == null) return;
            Dictionary<string, object> options;
            try
            {
                options = WallElevationRules.ValidatedOptions(CollectRawOptions());
            }
            catch (Exception ex)
            {
                Alerts.Warn(ex.Message, "Invalid Options");
                return;
            }
            // Settings are persisted before the type and wall checks, so they are kept even when
            // those checks stop the run.
            SaveSettings(options);

            var selectedType = ElevationTypeComboBox?.SelectedItem as string;
            // The chosen name must map to an id in _elevationTypes; an empty, unknown or
            // null-valued entry stops before any model change.
            if (string.IsNullOrEmpty(selectedType) || !_elevationTypes.TryGetValue(selectedType, out var elevTypeId) || elevTypeId == null)
            {
                Alerts.Warn("Please select a valid Elevation View Type.", "Wall Elevations");
                return;
            }

            var walls = GetWallsBasedOnSelection();
            if (walls.Count == 0)
            {
                Alerts.Warn("No matching walls found for the selected scope.", "Wall Elevations");
                return;
            }

            // Validate (fail fast) outside the edit transaction.
            _ = Veltavex.Shared.Revit.Units.ToInternalLength(Convert.ToDouble(options["wall_offset"], CultureInfo.InvariantCulture), "mm");
            _ = Veltavex.Shared.Revit.Units.ToInternalLength(Convert.ToDouble(options["left_offset"], CultureInfo.InvariantCulture), "mm");
            _ = Veltavex.Shared.Revit.Units.ToInternalLength(Convert.ToDouble(options["right_offset"], CultureInfo.InvariantCulture), "mm");
            _ = Veltavex.Shared.Revit.Units.ToInternalLength(Convert.ToDouble(options["top_offset"], CultureInfo.InvariantCulture), "mm");
            _ = Veltavex.Shared.Revit.Units.ToInternalLength(Convert.ToDouble(options["bottom_offset"], CultureInfo.InvariantCulture), "mm");
            _ = (bool)options["skip_existing"];
            _ = (bool)options["auto_position"];

            bool previewMode = (bool)options["preview_mode"];
            var viewNameParam = GetSelectedParamChoice(ViewNameParameterComboBox);

            bool placeOnSheet = _placeOnSheetCheckBox?.IsChecked == true;
            string prefix = WallElevationRules.SanitizeSheetPrefix(_sheetPrefixTextBox?.Text, "WE-");
            // The sheet scale string is parsed with the active view's scale as fallback, or 50
            // when that scale is not positive.
            int denominator = WallElevationRules.ParseScaleDenominator(
                _sheetScaleComboBox?.SelectedItem as string, _activeView.Scale > 0 ? _activeView.Scale : 50);
            var tbName = _sheetTitleBlockComboBox?.SelectedItem as string;
            // The placeholder or an unknown name yields a null id, which CreateBatch receives as
            // no explicit title block.
            ElementId titleBlockId = !string.IsNullOrEmpty(tbName) && _titleBlockTypes.TryGetValue(tbName, out var tbId) ? tbId : null;

            // Reset before the batch so a Cancel click left over from an earlier run cannot stop
            // this one.
            _running = true;
            _cancelled = false;
            if (CreateButton != null) CreateButton.IsEnabled = false;
            if (CancelButton != null) CancelButton.Visibility = Visibility.Visible;
            // The maximum equals the wall count, and OnBatchProgress sets the value to the number
            // done.
            if (ProgressBar != null) { ProgressBar.Visibility = Visibility.Visible; ProgressBar.Maximum = walls.Count; }
            VeltavexTheme.BeginWindowOperation(this,
                previewMode ? "Duvar görünüş sınırları test ediliyor..." : $"Duvar görünüşleri oluşturuluyor ({walls.Count} duvar)...",
                10, false);

            try
            {
                // Positional arguments follow CreateBatch's signature; OnBatchProgress is the
                // callback that reports progress and can throw to cancel. A sheet scale of 0 is
                // passed when sheet placement is off.
                var result = WallElevationService.CreateBatch(
                    _doc, _activeView, walls, elevTypeId, options, viewNameParam,
                    GetActiveUiDocument, null, placeOnSheet, prefix, OnBatchProgress, false,
                    null, null, titleBlockId, placeOnSheet ? denominator : 0, 1, 18.0,
                    null, null, null, true, "front", null, null, 1500.0, true, "none", 100,
                    null, false, null, "line_normal", null, null, null, null, true, null);
                // The sheet line is added only when sheets were requested and at least one was
                // created.
                string sheetMsg = placeOnSheet && result.SheetsCreated > 0
                    ? $"\nPlaced onto {result.SheetsCreated} sheet(s) (1:{denominator})."
                    : string.Empty;

                var completion = previewMode
                    ? $"Validated {result.PreviewCount} temporary view(s)."
                    : $"Created {result.CreatedCount} elevation view(s) (Skipped: {result.Skipped}).";
                VeltavexTheme.CompleteWindowProgress(this, completion, walls.Count, walls.Count);
                Alerts.Info(previewMode
                    ? $"Validated {result.PreviewCount} temporary view(s). All temporary views and markers were rolled back."
                    : $"Created: {result.CreatedCount} elevation view(s)\nSkipped existing: {result.Skipped}{sheetMsg}",
                    "Wall Elevations Complete");
            }
            catch (OperationCanceledException ex)
            {
                VeltavexTheme.CancelWindowProgress(this, ex.Message);
                Alerts.Warn(ex.Message, "Wall Elevations");
            }
            catch (Exception ex)
            {
                VeltavexTheme.SetWindowProgressError(this, ex.Message);
                // ModelChangesMayBeRetained decides whether the message warns that changes may
                // remain or says the batch was rolled back.
                Alerts.Warn(ex.Message
                    + (Veltavex.Shared.Revit.Transactions.ModelChangesMayBeRetained(ex)
                        ? "\nModel changes may be retained; inspect the document."
                        : "\nThe elevation batch was rolled back."),
                    "Wall Elevations");
            }
            finally
            {
                // Clearing _running returns Cancel to closing the window.
                _running = false;
                if (CreateButton != null) CreateButton.IsEnabled = true;
                if (CancelButton != null) CancelButton.Visibility = Visibility.Collapsed;
                if (ProgressBar != null) ProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resolved at call time through the UI application, so the batch gets whichever document
        /// is active then.
        /// </summary>
        private UIDocument GetActiveUiDocument() => _ctx.UiApp?.ActiveUIDocument;

        /// <summary>
        /// Called by CreateBatch on the UI thread between walls. It pushes a nested dispatcher
        /// frame that ends once Background-priority work runs, letting pending input such as the
        /// Cancel click and the progress redraw be handled before work resumes.
        /// </summary>
        private void OnBatchProgress(int done, int total)
        {
            var frame = new DispatcherFrame();
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            // Throwing here unwinds out of CreateBatch into the OperationCanceledException handler
            // in OnCreateClicked.
            if (_cancelled)
            {
                throw new OperationCanceledException("Elevation batch cancelled.");
            }
            if (ProgressBar != null) ProgressBar.Value = done;
            // The step shown is one ahead of done and clamped by total, e.g. done 0 of total 5
            // shows "1/5"; Math.Max keeps the total at least 1 when there are no walls.
            VeltavexTheme.UpdateWindowProgress(
                this,
                done + 1,
                Math.Max(1, total),
                $"Duvar görünüşleri işleniyor ({Math.Min(total, done + 1)}/{total})...",
                true);
        }
    }
}
