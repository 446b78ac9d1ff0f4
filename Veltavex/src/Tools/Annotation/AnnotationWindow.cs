/*
 * Drives a Revit auto-dimension tool from a WPF window. The constructor snapshots the active
 * document, view and current selection into an AutoDimensionService. It then fills the view,
 * wall-type and dimension-style lists, restores saved settings and only after that attaches change
 * handlers. Control changes go through UpdateDynamicControlStates, which enables or hides
 * dependent controls, while the _syncingPreset flag stops preset changes and manual edits from
 * re-triggering each other. Each action button turns the controls into an option dictionary with
 * BuildCurrentOptions, hands it to the service, and shows the result in the status text. The last
 * run's report is kept for the review dialog and the HTML report, and settings are saved to the
 * config store on run and on cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using VeltavexTheme = Veltavex.Shared.Ui.VeltavexTheme;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Window that gathers auto-dimension options and runs the service; the XAML layout is loaded
    /// by the base class from the given path.
    /// </summary>
    public sealed class AnnotationWindow : PyXamlWindow
    {
        /// <summary>
        /// Launch context kept for the window's lifetime; the document, UI document and owner
        /// window handle are read from it in the constructor.
        /// </summary>
        private readonly ToolLaunchContext _context;
        /// <summary>
        /// May be null; every use goes through a null check or the null-conditional operator, and
        /// without it applied runs skip revealing the overview.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Built once per window with the view and selection as they were at launch, so later
        /// selection changes in Revit are not seen by it, except in RunFixDrawingText, which passes
        /// a fresh selection.
        /// </summary>
        private readonly AutoDimensionService _service;
        /// <summary>
        /// Persistent settings store read by LoadSavedSettings and written by SaveCurrentSettings
        /// under the same keys.
        /// </summary>
        private readonly ConfigManager _config;

        /// <summary>
        /// Backing list for the views list box; its order comes from the service's "views" entry,
        /// and items are only added during PopulateInitialData.
        /// </summary>
        private readonly List<ViewItem> _viewItems = new List<ViewItem>();
        /// <summary>
        /// Wall types offered for filtering; every entry starts selected, so turning on the filter
        /// without changes keeps all types.
        /// </summary>
        private readonly List<WallTypeItem> _wallTypeItems = new List<WallTypeItem>();
        /// <summary>
        /// Dimension types in the same order as the names shown in the style combo box, so an index
        /// in the combo box matches an index here.
        /// </summary>
        private readonly List<DimensionType> _dimensionTypes = new List<DimensionType>();
        /// <summary>
        /// Result dictionary of the most recent Run, dry or applied; null until the first run,
        /// which the review dialog and HTML report both check.
        /// </summary>
        private Dictionary<string, object> _lastReport;
        /// <summary>
        /// Records whether _lastReport came from a preview, so the HTML report is rendered in the
        /// matching mode.
        /// </summary>
        private bool _lastReportDryRun;
        /// <summary>
        /// Set while code changes controls on purpose, so the preset handler and
        /// MarkCustomPresetIfNeeded ignore the change events this raises.
        /// </summary>
        private bool _syncingPreset;
        /// <summary>
        /// Checked together with _syncingPreset by the preset handlers to suppress preset syncing.
        /// </summary>
        private bool _loadingState;

        /// <summary>
        /// A null document throws before any service or UI work, so the window is never shown
        /// without a project.
        /// </summary>
        public AnnotationWindow(ToolLaunchContext context) : base("Tools/Annotation/ui.xaml", context.MainWindowHandle, true)
        {
            _context = context;
            _uidoc = context.UiDoc;
            _doc = context.Doc ?? throw new InvalidOperationException("Open a project before using Auto Dimension.");
            // A null UI document passes a null selection to the service instead of throwing.
            _service = new AutoDimensionService(_doc, _doc.ActiveView, _uidoc?.Selection.GetElementIds());
            _config = AutoDimensionConfig.CreateConfigManager();
            // Order matters: the lists must be filled before saved settings can pick a stored
            // dimension style by name.
            PopulateInitialData();
            LoadSavedSettings();
            // Handlers are attached after settings are restored, so restoring the preset index
            // does not apply preset values over the saved checkboxes and does not mark the preset
            // as custom.
            WireControlEvents();
            // Brings enablement and visibility in line with the restored values, because no change
            // handler ran while they were being set.
            UpdateDynamicControlStates();
            UpdateSpacingHint();
        }

        /// <summary>
        /// Each accessor looks its control up by name on every access. Every use is null-checked,
        /// so the window keeps working on a layout that lacks a control.
        /// </summary>
        private TextBlock CurrentViewInfo => Find<TextBlock>("currentViewInfo");
        private RadioButton CurrentViewRadio => Find<RadioButton>("currentViewRadio");
        private RadioButton SelectedViewRadio => Find<RadioButton>("selectedViewRadio");
        private CheckBox SelectedWallsOnly => Find<CheckBox>("selectedWallsOnly");
        private TextBlock ScopeSummary => Find<TextBlock>("scopeSummary");
        private StackPanel ViewListPanel => Find<StackPanel>("viewListPanel");
        private TextBox ViewSearchTextBox => Find<TextBox>("viewSearchTextBox");
        private ListBox ViewsListBox => Find<ListBox>("viewsListBox");
        private CheckBox WallTypeFilterEnabled => Find<CheckBox>("wallTypeFilterEnabled");
        private Expander WallTypeFilterExpander => Find<Expander>("wallTypeFilterExpander");
        private TextBox SearchTextBox => Find<TextBox>("searchTextBox");
        private ListBox WallTypesListBox => Find<ListBox>("wallTypesListBox");
        private ComboBox PresetComboBox => Find<ComboBox>("presetComboBox");
        private ComboBox LayoutFamilyComboBox => Find<ComboBox>("layoutFamilyComboBox");
        private StackPanel OverviewOptionsPanel => Find<StackPanel>("overviewOptionsPanel");
        private TextBox OverviewScanStepTextBox => Find<TextBox>("overviewScanStepTextBox");
        private ComboBox OverviewHierarchyComboBox => Find<ComboBox>("overviewHierarchyComboBox");
        private TextBox OverviewViewNameTextBox => Find<TextBox>("overviewViewNameTextBox");
        private ComboBox MethodComboBox => Find<ComboBox>("methodComboBox");
        private TextBlock MethodHelp => Find<TextBlock>("methodHelp");
        private CheckBox IncludeDetailCheckBox => Find<CheckBox>("includeDetailCheckBox");
        private CheckBox IncludeOverallCheckBox => Find<CheckBox>("includeOverallCheckBox");
        private CheckBox IncludeBaysCheckBox => Find<CheckBox>("includeBaysCheckBox");
        private CheckBox IncludeFacadeOverallCheckBox => Find<CheckBox>("includeFacadeOverallCheckBox");
        private CheckBox IncludeRoomClearCheckBox => Find<CheckBox>("includeRoomClearCheckBox");
        private CheckBox IncludeInteriorChainCheckBox => Find<CheckBox>("includeInteriorChainCheckBox");
        private CheckBox IncludeGridsCheckBox => Find<CheckBox>("includeGridsCheckBox");
        private CheckBox IncludeColumnReferencesCheckBox => Find<CheckBox>("includeColumnReferencesCheckBox");
        private CheckBox SmartCurationCheckBox => Find<CheckBox>("smartCurationCheckBox");
        private CheckBox ContinuousChainsCheckBox => Find<CheckBox>("continuousChainsCheckBox");
        private CheckBox NativeRoomDimensionsCheckBox => Find<CheckBox>("nativeRoomDimensionsCheckBox");
        private CheckBox IncludeInteriorWallDetailsCheckBox => Find<CheckBox>("includeInteriorWallDetailsCheckBox");
        private CheckBox SurfaceLaneLayoutCheckBox => Find<CheckBox>("surfaceLaneLayoutCheckBox");
        private TextBox SurfaceClearancePaperTextBox => Find<TextBox>("surfaceClearancePaperTextBox");
        private TextBox RoomLanePaperTextBox => Find<TextBox>("roomLanePaperTextBox");
        private Button FullArchitecturalPlanButton => Find<Button>("fullArchitecturalPlanButton");
        private ComboBox DirectionComboBox => Find<ComboBox>("directionComboBox");
        private CheckBox DoorsCheckBox => Find<CheckBox>("doorsCheckBox");
        private CheckBox WindowsCheckBox => Find<CheckBox>("windowsCheckBox");
        private ComboBox OpeningReferenceModeComboBox => Find<ComboBox>("openingReferenceModeComboBox");
        private ComboBox DimensionTypesComboBox => Find<ComboBox>("dimensionTypesComboBox");
        private TextBox OffsetTextBox => Find<TextBox>("offsetTextBox");
        private ComboBox FaceComboBox => Find<ComboBox>("faceComboBox");
        private TextBox NearbyDistanceTextBox => Find<TextBox>("nearbyDistanceTextBox");
        private ComboBox RowSpacingModeComboBox => Find<ComboBox>("rowSpacingModeComboBox");
        private TextBox RowSpacingTextBox => Find<TextBox>("rowSpacingTextBox");
        private TextBox PaperSpacingTextBox => Find<TextBox>("paperSpacingTextBox");
        private Button StyleSpacingButton => Find<Button>("styleSpacingButton");
        private TextBlock SpacingHint => Find<TextBlock>("spacingHint");
        private Button ReviewDetailsButton => Find<Button>("reviewDetailsButton");
        private Button ManageRowsButton => Find<Button>("manageRowsButton");
        private Button CheckDrawingButton => Find<Button>("checkDrawingButton");
        private Button FixDrawingTextButton => Find<Button>("fixDrawingTextButton");
        private Button OpenHtmlReportButton => Find<Button>("openHtmlReportButton");
        private TextBlock StatusText => Find<TextBlock>("statusText");
        private Button CancelButton => Find<Button>("cancelButton");
        private Button CheckScopeButton => Find<Button>("checkScopeButton");
        private Button TestLayoutButton => Find<Button>("testLayoutButton");
        private Button RunButton => Find<Button>("runButton");

        /// <summary>
        /// Fills the active view label, selected walls, all view / wall
        /// candidates, dimension styles, and an overview-name proposal.
        /// </summary>
        private void PopulateInitialData()
        {
            // Single dictionary snapshot from the service; each key read below has a fallback used
            // when the key is absent or holds an unexpected type.
            var collected = _service.CollectElements();
            // Falls back to "View" both when the key is missing and when the value converts to
            // null.
            var activeViewName = collected.TryGetValue("active_view_name", out var av)
                ? (Convert.ToString(av, CultureInfo.InvariantCulture) ?? "View")
                : "View";
            // The pattern match only accepts a boxed int, so a scale stored as another numeric
            // type also falls back to 100.
            int activeScale = collected.TryGetValue("active_view_scale", out var scaleValue) && scaleValue is int scale
                ? scale
                : 100;
            // Anything other than a boxed true counts as unsupported, which switches the label to
            // the "choose views below" message.
            bool activeSupported = collected.TryGetValue("active_view_supported", out var supportedValue)
                                   && supportedValue is bool supported
                                   && supported;
            // With zero captured walls the selected-walls checkbox is disabled, so it cannot ask
            // for an empty selection.
            int selectedWallCount = collected.TryGetValue("selected_wall_count", out var selectedCountValue)
                && selectedCountValue is int selectedCount
                    ? selectedCount
                    : 0;

            if (CurrentViewInfo != null)
            {
                // Example: a view named "Level 1" at scale 100 shows "Active view: Level 1
                // (1:100)".
                CurrentViewInfo.Text = activeSupported
                    ? string.Format(CultureInfo.InvariantCulture, "Active view: {0} (1:{1})", activeViewName, activeScale)
                    : string.Format(CultureInfo.InvariantCulture, "Active view '{0}' is not a supported plan/section/elevation view — choose views below.", activeViewName);
            }
            if (SelectedWallsOnly != null)
            {
                SelectedWallsOnly.Content = selectedWallCount > 0
                    ? string.Format(CultureInfo.InvariantCulture, "Use walls selected in Revit ({0} wall(s) captured)", selectedWallCount)
                    : "Use walls selected in Revit";
                SelectedWallsOnly.IsEnabled = selectedWallCount > 0;
            }

            if (collected.TryGetValue("views", out var viewsObj)
                && viewsObj is List<View> views)
            {
                // Ids are compared as values rather than by reference; -1 stands in when there is
                // no active view, so no item is flagged active.
                var activeId = _doc.ActiveView != null ? Ids.Value(_doc.ActiveView.Id) : -1L;
                foreach (var v in views)
                {
                    // The second argument marks the item that is the active view.
                    _viewItems.Add(new ViewItem(v, Ids.Value(v.Id) == activeId));
                }
            }
            if (ViewsListBox != null)
            {
                ViewsListBox.ItemsSource = _viewItems;
            }

            if (collected.TryGetValue("wall_type_names", out var typesObj)
                && typesObj is List<string> typeNames)
            {
                foreach (var n in typeNames)
                {
                    // Every wall type starts selected, so the filter is a no-op until the user
                    // unticks something.
                    _wallTypeItems.Add(new WallTypeItem(n, true));
                }
            }
            if (WallTypesListBox != null)
            {
                WallTypesListBox.ItemsSource = _wallTypeItems;
            }

            if (collected.TryGetValue("dimension_types", out var dtObj)
                && dtObj is List<DimensionType> dimTypes)
            {
                _dimensionTypes.AddRange(dimTypes);
            }
            if (DimensionTypesComboBox != null)
            {
                // Names are derived from the types in order, so SelectedIndex on the combo box
                // lines up with _dimensionTypes.
                var names = _dimensionTypes.Select(AutoDimensionService.SafeElementName).ToList();
                DimensionTypesComboBox.ItemsSource = names;
                if (names.Count > 0)
                {
                    // With at least one style the first is preselected; LoadSavedSettings may
                    // replace it with a saved style that matches by name.
                    DimensionTypesComboBox.SelectedIndex = 0;
                }
            }

            // Proposed overview name on open, only when the field is still empty.
            if (OverviewViewNameTextBox != null && string.IsNullOrWhiteSpace(OverviewViewNameTextBox.Text))
            {
                // Example: an active view "Level 1" proposes "Level 1 · Overview 1:50"; a name
                // restored from the XAML or typed earlier is left alone.
                OverviewViewNameTextBox.Text = activeViewName + " · Overview 1:50";
            }
        }

        /// <summary>
        /// Hook every state-driven control up to <see cref="UpdateDynamicControlStates"/>.
        /// </summary>
        private void WireControlEvents()
        {
            // Only Checked is hooked on the two radio buttons: checking one unchecks the other, so
            // one Checked event per switch covers both directions.
            if (CurrentViewRadio != null)
            {
                CurrentViewRadio.Checked += (_, __) => UpdateDynamicControlStates();
            }
            if (SelectedViewRadio != null)
            {
                SelectedViewRadio.Checked += (_, __) => UpdateDynamicControlStates();
            }
            if (ViewSearchTextBox != null)
            {
                // The two search boxes filter their own list; neither search changes which items
                // are selected.
                ViewSearchTextBox.TextChanged += (_, __) => ApplyViewSearchFilter();
            }
            if (SearchTextBox != null)
            {
                SearchTextBox.TextChanged += (_, __) => ApplyWallTypeSearchFilter();
            }
            if (PresetComboBox != null)
            {
                // A user pick applies that preset's values; changes made by code with a guard flag
                // set are ignored here.
                PresetComboBox.SelectionChanged += (_, __) =>
                {
                    if (_loadingState || _syncingPreset)
                    {
                        return;
                    }
                    ApplyPresetIndex(PresetComboBox.SelectedIndex);
                };
            }
            if (LayoutFamilyComboBox != null)
            {
                LayoutFamilyComboBox.SelectionChanged += (_, __) => UpdateDynamicControlStates();
            }
            if (MethodComboBox != null)
            {
                MethodComboBox.SelectionChanged += (_, __) =>
                {
                    // Changing the method by hand turns the preset into "custom" before the
                    // dependent controls are re-evaluated.
                    MarkCustomPresetIfNeeded();
                    UpdateDynamicControlStates();
                };
            }
            // The same pair of handlers goes on each layout-scope checkbox, for both ticking and
            // unticking, so any manual change marks the preset custom.
            foreach (var cb in new[] { IncludeDetailCheckBox, IncludeOverallCheckBox, IncludeBaysCheckBox, IncludeFacadeOverallCheckBox,
                                        IncludeRoomClearCheckBox, IncludeInteriorChainCheckBox, IncludeGridsCheckBox, IncludeColumnReferencesCheckBox,
                                        SmartCurationCheckBox, ContinuousChainsCheckBox, NativeRoomDimensionsCheckBox, IncludeInteriorWallDetailsCheckBox,
                                        SurfaceLaneLayoutCheckBox })
            {
                if (cb != null)
                {
                    cb.Checked += (_, __) => { MarkCustomPresetIfNeeded(); UpdateDynamicControlStates(); };
                    cb.Unchecked += (_, __) => { MarkCustomPresetIfNeeded(); UpdateDynamicControlStates(); };
                }
            }
            if (FullArchitecturalPlanButton != null)
            {
                FullArchitecturalPlanButton.Click += (_, __) => EnableAllArchitecturalPlanTiers();
            }
            if (RowSpacingModeComboBox != null)
            {
                RowSpacingModeComboBox.SelectionChanged += (_, __) => UpdateDynamicControlStates();
            }
            if (DimensionTypesComboBox != null)
            {
                // Only the hint depends on the style, so a style change refreshes it without
                // re-evaluating the other controls.
                DimensionTypesComboBox.SelectionChanged += (_, __) => UpdateSpacingHint();
            }
            if (StyleSpacingButton != null)
            {
                StyleSpacingButton.Click += (_, __) => ApplyStyleSpacingRecommendation();
            }
            if (CheckScopeButton != null)
            {
                CheckScopeButton.Click += (_, __) => RunScopeCheck(quiet: false);
            }
            if (TestLayoutButton != null)
            {
                // The preview and the applied run share one path; the flag passed here tells the
                // service whether to change the model.
                TestLayoutButton.Click += (_, __) => ExecuteDimensionRun(true);
            }
            if (RunButton != null)
            {
                RunButton.Click += (_, __) => ExecuteDimensionRun(false);
            }
            if (CancelButton != null)
            {
                CancelButton.Click += (_, __) =>
                {
                    // Cancel still saves settings, so choices made before closing carry over to
                    // the next launch.
                    SaveCurrentSettings();
                    Close();
                };
            }
            if (ReviewDetailsButton != null)
            {
                ReviewDetailsButton.Click += (_, __) => OpenReviewDetailsDialog();
            }
            if (ManageRowsButton != null)
            {
                ManageRowsButton.Click += (_, __) => OpenManageRowsDialog();
            }
            if (CheckDrawingButton != null)
            {
                CheckDrawingButton.Click += (_, __) => RunCheckDrawingCoverage();
            }
            if (FixDrawingTextButton != null)
            {
                FixDrawingTextButton.Click += (_, __) => RunFixDrawingText();
            }
            if (OpenHtmlReportButton != null)
            {
                OpenHtmlReportButton.Click += (_, __) => OpenInteractiveHtmlReport();
            }
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which removes the view filter through
        /// ApplyViewSearchFilter.
        /// </summary>
        public void clear_view_search_click(object sender, RoutedEventArgs e)
        {
            if (ViewSearchTextBox != null)
            {
                ViewSearchTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Walks the whole backing list, so views hidden by the current search are selected as
        /// well.
        /// </summary>
        public void select_all_views_click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _viewItems)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Like select-all, this clears items hidden by the search filter as well.
        /// </summary>
        public void select_none_views_click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _viewItems)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Flips every item, including those hidden by the search filter.
        /// </summary>
        public void invert_views_click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _viewItems)
            {
                item.IsSelected = !item.IsSelected;
            }
        }

        public void clear_search_click(object sender, RoutedEventArgs e)
        {
            if (SearchTextBox != null)
            {
                SearchTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Acts on every wall type, including those filtered out by the search box.
        /// </summary>
        public void select_all_click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _wallTypeItems)
            {
                item.IsSelected = true;
            }
        }

        public void select_none_click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _wallTypeItems)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Inverts every wall type, filtered out or not.
        /// </summary>
        public void invert_selection_click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _wallTypeItems)
            {
                item.IsSelected = !item.IsSelected;
            }
        }

        /// <summary>
        /// Filters the shared default collection view of the list box, so the backing list and
        /// selections stay intact while items are hidden.
        /// </summary>
        private void ApplyViewSearchFilter()
        {
            if (ViewsListBox == null)
            {
                return;
            }
            // Surrounding spaces are trimmed, so a query of only spaces clears the filter.
            var q = (ViewSearchTextBox?.Text ?? "").Trim();
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ViewsListBox.ItemsSource);
            if (view == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(q))
            {
                view.Filter = null;
            }
            else
            {
                // Case-insensitive substring match on the item name; for example "lev" keeps
                // "Level 1" and "LEVEL 2".
                view.Filter = obj => obj is ViewItem i && i.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Refresh re-applies the filter, which is also needed when only the query text
            // changed.
            view.Refresh();
        }

        /// <summary>
        /// Same scheme as ApplyViewSearchFilter, applied to the wall type list.
        /// </summary>
        private void ApplyWallTypeSearchFilter()
        {
            if (WallTypesListBox == null)
            {
                return;
            }
            var q = (SearchTextBox?.Text ?? "").Trim();
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(WallTypesListBox.ItemsSource);
            if (view == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(q))
            {
                view.Filter = null;
            }
            else
            {
                view.Filter = obj => obj is WallTypeItem i && i.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            view.Refresh();
        }

        /// <summary>
        /// Copies one preset's stored values onto the controls; an empty value set leaves every
        /// control unchanged.
        /// </summary>
        private void ApplyPresetIndex(int presetIndex)
        {
            var values = AutoDimensionConfig.PresetValues(presetIndex);
            if (values.Count == 0)
            {
                return;
            }
            // While set, the checkbox and combo changes below do not flip the preset to custom,
            // which would undo the user's preset choice.
            _syncingPreset = true;
            try
            {
                if (LayoutFamilyComboBox != null && values.TryGetValue("layout_family_index", out var lfi))
                {
                    // Values are converted with the invariant culture, so any boxed numeric type
                    // or numeric string works as an index.
                    LayoutFamilyComboBox.SelectedIndex = Convert.ToInt32(lfi, CultureInfo.InvariantCulture);
                }
                if (MethodComboBox != null && values.TryGetValue("method_index", out var methodIdx))
                {
                    MethodComboBox.SelectedIndex = Convert.ToInt32(methodIdx, CultureInfo.InvariantCulture);
                }
                // A key that is missing or not a bool leaves that checkbox as it is.
                SetCheck(IncludeDetailCheckBox, values, "include_detail");
                SetCheck(IncludeOverallCheckBox, values, "include_overall");
                SetCheck(IncludeBaysCheckBox, values, "include_bays");
                SetCheck(IncludeFacadeOverallCheckBox, values, "include_facade_overall");
                SetCheck(IncludeRoomClearCheckBox, values, "include_room_clear");
                SetCheck(IncludeInteriorChainCheckBox, values, "include_interior_chain");
                SetCheck(IncludeGridsCheckBox, values, "include_grids");
                SetCheck(IncludeColumnReferencesCheckBox, values, "include_columns");
                SetCheck(SmartCurationCheckBox, values, "smart_curation");
                SetCheck(ContinuousChainsCheckBox, values, "continuous_chains");
                SetCheck(NativeRoomDimensionsCheckBox, values, "native_room_dimensions");
                SetCheck(IncludeInteriorWallDetailsCheckBox, values, "include_interior_wall_details");
                SetCheck(SurfaceLaneLayoutCheckBox, values, "surface_lane_layout");
            }
            finally
            {
                // Reset in finally so a failed conversion cannot leave preset syncing switched off
                // for the rest of the session.
                _syncingPreset = false;
            }
            // Run once at the end so enablement reflects the whole preset, not just the control
            // changed last.
            UpdateDynamicControlStates();
        }

        /// <summary>
        /// Only a boxed bool is applied; any other value leaves the checkbox untouched.
        /// </summary>
        private static void SetCheck(CheckBox cb, Dictionary<string, object> values, string key)
        {
            if (cb != null && values.TryGetValue(key, out var raw) && raw is bool b)
            {
                cb.IsChecked = b;
            }
        }

        /// <summary>
        /// Any manual flip of a layout scope checkbox or the preferred dimension method switches
        /// the preset to "custom".
        /// </summary>
        private void MarkCustomPresetIfNeeded()
        {
            // Programmatic changes and a missing combo box are ignored, so only real user edits
            // switch the preset.
            if (_loadingState || _syncingPreset || PresetComboBox == null)
            {
                return;
            }
            // Index 3 is the custom preset; setting it only when it differs avoids raising a
            // needless SelectionChanged.
            if (PresetComboBox.SelectedIndex != 3)
            {
                // The guard keeps the preset combo's own handler from applying the custom preset's
                // values over the user's edit.
                _syncingPreset = true;
                PresetComboBox.SelectedIndex = 3;
                _syncingPreset = false;
            }
        }

        /// <summary>
        /// One-click recipe — architectural method with every plan tier (detail, overall, bays, facade,
        /// interior room chains, grids, and column references) switched on.
        /// </summary>
        private void EnableAllArchitecturalPlanTiers()
        {
            // The guard stops each checkbox change below from calling MarkCustomPresetIfNeeded and
            // keeps the preset handler from applying values when the preset is set at the end.
            _syncingPreset = true;
            try
            {
                if (MethodComboBox != null)
                {
                    // Index 1 is the architectural method, the same index BuildCurrentOptions maps
                    // to "architectural".
                    MethodComboBox.SelectedIndex = 1;
                }
                if (IncludeDetailCheckBox != null)
                {
                    IncludeDetailCheckBox.IsChecked = true;
                }
                if (IncludeOverallCheckBox != null)
                {
                    IncludeOverallCheckBox.IsChecked = true;
                }
                if (IncludeBaysCheckBox != null)
                {
                    IncludeBaysCheckBox.IsChecked = true;
                }
                if (IncludeFacadeOverallCheckBox != null)
                {
                    IncludeFacadeOverallCheckBox.IsChecked = true;
                }
                if (IncludeRoomClearCheckBox != null)
                {
                    IncludeRoomClearCheckBox.IsChecked = true;
                }
                if (IncludeInteriorChainCheckBox != null)
                {
                    IncludeInteriorChainCheckBox.IsChecked = true;
                }
                if (IncludeGridsCheckBox != null)
                {
                    IncludeGridsCheckBox.IsChecked = true;
                }
                if (IncludeColumnReferencesCheckBox != null)
                {
                    IncludeColumnReferencesCheckBox.IsChecked = true;
                }
                if (PresetComboBox != null)
                {
                    // The preset is set to custom by hand here because the guard stops the
                    // checkbox handlers from doing it.
                    PresetComboBox.SelectedIndex = 3;
                }
            }
            finally
            {
                _syncingPreset = false;
            }
            // Run after the guard is cleared, so the tier checkboxes are enabled for the
            // architectural method.
            UpdateDynamicControlStates();
        }

        /// <summary>
        /// View-list visibility, overview options gate, architectural tier / face enablement,
        /// row-spacing field visibility, spacing hint.
        /// </summary>
        private void UpdateDynamicControlStates()
        {
            // The view list is shown only when the specific-view radio is checked; an unchecked or
            // missing radio hides it.
            var pickSecificView = SelectedViewRadio?.IsChecked == true;
            if (ViewListPanel != null)
            {
                ViewListPanel.Visibility = pickSecificView ? Visibility.Visible : Visibility.Collapsed;
            }

            // Index 1 of the layout family enables the overview options; the panel is disabled,
            // not hidden, so its values stay visible.
            bool overviewQualified = LayoutFamilyComboBox != null && LayoutFamilyComboBox.SelectedIndex == 1;
            if (OverviewOptionsPanel != null)
            {
                OverviewOptionsPanel.IsEnabled = overviewQualified;
            }

            // Index 1 is architectural; a missing combo box counts as local here.
            bool architectural = MethodComboBox != null && MethodComboBox.SelectedIndex == 1;
            if (MethodHelp != null)
            {
                MethodHelp.Text = architectural
                    ? "Architectural layout: automatic exterior side selection, stacked detail/bays/overall/grid tiers, and interior room chains."
                    : "Local wall and opening details, with local placement side. Nearby geometry stays local to each wall.";
            }
            // The tier checkboxes are disabled but keep their ticks in local mode, so switching
            // back restores them; detail and column-reference boxes are not gated.
            if (IncludeOverallCheckBox != null) IncludeOverallCheckBox.IsEnabled = architectural;
            if (IncludeBaysCheckBox != null) IncludeBaysCheckBox.IsEnabled = architectural;
            if (IncludeFacadeOverallCheckBox != null) IncludeFacadeOverallCheckBox.IsEnabled = architectural;
            if (IncludeRoomClearCheckBox != null) IncludeRoomClearCheckBox.IsEnabled = architectural;
            if (IncludeInteriorChainCheckBox != null) IncludeInteriorChainCheckBox.IsEnabled = architectural;
            if (IncludeGridsCheckBox != null) IncludeGridsCheckBox.IsEnabled = architectural;
            // The face picker is used only in local mode; in architectural mode the exterior side
            // is chosen automatically, per the help text above.
            if (FaceComboBox != null) FaceComboBox.IsEnabled = !architectural;

            // Index 1 means paper-space spacing: the model-space box is collapsed and the paper
            // box shown, and vice versa.
            bool paperMode = RowSpacingModeComboBox != null && RowSpacingModeComboBox.SelectedIndex == 1;
            if (RowSpacingTextBox != null) RowSpacingTextBox.Visibility = paperMode ? Visibility.Collapsed : Visibility.Visible;
            if (PaperSpacingTextBox != null) PaperSpacingTextBox.Visibility = paperMode ? Visibility.Visible : Visibility.Collapsed;

            UpdateSpacingHint();
        }

        /// <summary>Surface the per-style paper-space spacing recommendation in <c>SpacingHint</c>.</summary>
        private void UpdateSpacingHint()
        {
            // The hint is skipped entirely when the layout has no hint block, avoiding the style
            // lookup.
            if (SpacingHint == null)
            {
                return;
            }
            // An empty name is passed on when no style is selected, and the service decides which
            // style that resolves to.
            var name = DimensionTypesComboBox?.SelectedItem as string ?? "";
            var style = _service.ResolveStyle(name);
            var metrics = DimensionReferences.ExtractStyleTextMetrics(_doc, style);
            // The recommendation is derived from the style's text size, text offset and snap
            // distance, all in millimetres.
            var rec = AutoDimensionGeometry.PaperSpacingRecommendation(
                metrics["text_size_mm"], metrics["text_offset_mm"], metrics["snap_mm"]);
            SpacingHint.Text = string.Format(CultureInfo.InvariantCulture, "Style recommendation: {0}", rec["summary"]);
        }

        /// <summary>
        /// Uses the same calculation as UpdateSpacingHint but writes the result into the controls
        /// instead of the hint.
        /// </summary>
        private void ApplyStyleSpacingRecommendation()
        {
            var name = DimensionTypesComboBox?.SelectedItem as string ?? "";
            var style = _service.ResolveStyle(name);
            var metrics = DimensionReferences.ExtractStyleTextMetrics(_doc, style);
            var rec = AutoDimensionGeometry.PaperSpacingRecommendation(
                metrics["text_size_mm"], metrics["text_offset_mm"], metrics["snap_mm"]);
            if (RowSpacingModeComboBox != null)
            {
                // Paper mode is forced first so the recommended value lands in the field that will
                // be visible and used.
                RowSpacingModeComboBox.SelectedIndex = 1;
            }
            if (PaperSpacingTextBox != null && rec.TryGetValue("paper_mm", out var p))
            {
                // Falls back to "6", the same paper-spacing default used elsewhere in this window,
                // when the value converts to null.
                PaperSpacingTextBox.Text = Convert.ToString(p, CultureInfo.InvariantCulture) ?? "6";
            }
            // Called so the paper field becomes visible and the hint refreshes after the mode
            // change.
            UpdateDynamicControlStates();
        }

        /// <summary>
        /// Resolves which views an action targets; every action button uses this, so they all agree
        /// on scope.
        /// </summary>
        private IList<View> GetSelectedTargetViews()
        {
            bool pickSecificView = SelectedViewRadio?.IsChecked == true;
            if (pickSecificView)
            {
                // In specific-view mode the ticked items are used in list order, even those hidden
                // by the search filter; none ticked gives an empty list.
                return _viewItems.Where(v => v.IsSelected).Select(v => v.View).ToList();
            }
            // Default: only the active view (the one shown at the moment the user launched the tool).
            if (_doc.ActiveView != null && AutoDimensionService.IsDimensionEligibleView(_doc.ActiveView))
            {
                return new List<View> { _doc.ActiveView };
            }
            // Fall back to any views ticked in the list.
            return _viewItems.Where(v => v.IsSelected).Select(v => v.View).ToList();
        }

        /// <summary>
        /// Reads every checkbox / combobox / text-box state on the window into the option
        /// dictionary that <see cref="AutoDimensionService.Run"/> and
        /// <see cref="AutoDimensionService.InspectViewWallScope"/> consume.
        /// </summary>
        private Dictionary<string, object> BuildCurrentOptions()
        {
            // Combo indices map to fixed strings: 0 gives "all", 1 "horizontal", 2 "vertical"; no
            // selection (-1) also gives "all".
            var directionIndex = DirectionComboBox?.SelectedIndex ?? 0;
            string direction = directionIndex == 2 ? "vertical"
                : directionIndex == 1 ? "horizontal"
                : "all";
            // Likewise 0 gives "jambs", 1 "centerline", 2 "both", and no selection falls back to
            // "jambs".
            var modeIndex = OpeningReferenceModeComboBox?.SelectedIndex ?? 0;
            string openingReferenceMode = modeIndex == 2 ? "both"
                : modeIndex == 1 ? "centerline"
                : "jambs";

            // Names are collected whether or not the filter is enabled; consumers check
            // "wall_type_filter_enabled" first.
            var selectedWallTypes = _wallTypeItems.Where(w => w.IsSelected).Select(w => w.Name).ToList();

            // Keys are compared ordinally and case-sensitively. Text fields are passed as raw
            // strings, so parsing and validating numbers such as offsets is left to the service.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["selected_walls_only"] = SelectedWallsOnly?.IsChecked == true,
                ["wall_type_filter_enabled"] = WallTypeFilterEnabled?.IsChecked == true,
                ["selected_wall_types"] = selectedWallTypes,
                ["preset_index"] = PresetComboBox?.SelectedIndex ?? 0,
                ["layout_family_index"] = LayoutFamilyComboBox?.SelectedIndex ?? 0,
                ["overview_scan_step"] = OverviewScanStepTextBox?.Text ?? "1000",
                ["overview_hierarchy_index"] = OverviewHierarchyComboBox?.SelectedIndex ?? 1,
                ["overview_view_name"] = OverviewViewNameTextBox?.Text ?? "",
                ["layout_method"] = (MethodComboBox?.SelectedIndex ?? 1) == 1 ? "architectural" : "local",
                ["include_detail"] = IncludeDetailCheckBox?.IsChecked == true,
                ["include_overall"] = IncludeOverallCheckBox?.IsChecked == true,
                ["include_bays"] = IncludeBaysCheckBox?.IsChecked == true,
                ["include_facade_overall"] = IncludeFacadeOverallCheckBox?.IsChecked == true,
                ["include_room_clear"] = IncludeRoomClearCheckBox?.IsChecked == true,
                ["include_interior_chain"] = IncludeInteriorChainCheckBox?.IsChecked == true,
                ["include_grids"] = IncludeGridsCheckBox?.IsChecked == true,
                ["include_columns"] = IncludeColumnReferencesCheckBox?.IsChecked == true,
                ["smart_curation"] = SmartCurationCheckBox?.IsChecked == true,
                ["continuous_chains"] = ContinuousChainsCheckBox?.IsChecked == true,
                ["native_room_dimensions"] = NativeRoomDimensionsCheckBox?.IsChecked == true,
                ["include_interior_wall_details"] = IncludeInteriorWallDetailsCheckBox?.IsChecked == true,
                ["surface_lane_layout"] = SurfaceLaneLayoutCheckBox?.IsChecked == true,
                ["surface_clearance_paper"] = SurfaceClearancePaperTextBox?.Text ?? "8",
                ["room_lane_paper"] = RoomLanePaperTextBox?.Text ?? "6",
                ["direction_mode"] = direction,
                ["include_doors"] = DoorsCheckBox?.IsChecked == true,
                ["include_windows"] = WindowsCheckBox?.IsChecked == true,
                ["opening_reference_mode"] = openingReferenceMode,
                ["dimension_style_name"] = DimensionTypesComboBox?.SelectedItem as string ?? "",
                ["offset_mm"] = OffsetTextBox?.Text ?? "200",
                ["wall_side"] = (FaceComboBox?.SelectedIndex ?? 0) == 1 ? "internal" : "external",
                ["nearby_distance_mm"] = NearbyDistanceTextBox?.Text ?? "100",
                ["row_spacing_mode_index"] = RowSpacingModeComboBox?.SelectedIndex ?? 0,
                ["row_spacing_mm"] = RowSpacingTextBox?.Text ?? "300",
                ["paper_spacing_mm"] = PaperSpacingTextBox?.Text ?? "6",
            };
        }

        /// <summary>
        /// Shows the wall scope for the current views and filters; quiet writes only the scope
        /// summary, otherwise the status line as well.
        /// </summary>
        private void RunScopeCheck(bool quiet)
        {
            var selected = GetSelectedTargetViews();
            var options = BuildCurrentOptions();
            bool selectedWallsOnly = options.TryGetValue("selected_walls_only", out var swo) && swo is bool swoT && swoT;
            bool wallTypeFilter = options.TryGetValue("wall_type_filter_enabled", out var wtf) && wtf is bool wtfT && wtfT;
            // Stays null when the filter is off, meaning no type filtering; with the filter on and
            // nothing ticked an empty set is passed instead.
            ISet<string> wallTypeNames = null;
            if (wallTypeFilter
                && options.TryGetValue("selected_wall_types", out var names)
                && names is List<string> selectedNameList)
            {
                // Matching of wall type names is case-insensitive from here on.
                wallTypeNames = new HashSet<string>(selectedNameList, StringComparer.OrdinalIgnoreCase);
            }
            string direction = options.TryGetValue("direction_mode", out var dir)
                ? Convert.ToString(dir, CultureInfo.InvariantCulture) ?? "all"
                : "all";

            // Only "summary_text" is read from the inspection result; an absent key shows an empty
            // summary.
            var summary = _service.InspectViewWallScope(selected, selectedWallsOnly, wallTypeNames, direction)
                .TryGetValue("summary_text", out var st)
                ? Convert.ToString(st, CultureInfo.InvariantCulture) ?? ""
                : "";
            if (ScopeSummary != null)
            {
                ScopeSummary.Text = summary;
            }
            if (!quiet && StatusText != null)
            {
                StatusText.Text = summary;
            }
        }

        /// <summary>
        /// Saves settings before checking anything, so choices are kept even when the run is
        /// refused or fails.
        /// </summary>
        private void ExecuteDimensionRun(bool dryRun)
        {
            SaveCurrentSettings();
            var selected = GetSelectedTargetViews();
            // An empty target list stops here without contacting the service and shows a warning
            // on the status line and the progress area.
            if (selected.Count == 0)
            {
                if (StatusText != null)
                {
                    StatusText.Text = "Select at least one eligible view before running.";
                }
                VeltavexTheme.SetWindowProgressWarning(this, "En az bir uygun görünüm seçin.");
                return;
            }

            // Progress starts before the service call, and every exit below either completes it,
            // reports an error, or closes the window.
            VeltavexTheme.BeginWindowOperation(
                this,
                dryRun ? "Ölçülendirme önizlemesi hazırlanıyor..." : "Otomatik ölçülendirme uygulanıyor...",
                10);
            try
            {
                var options = BuildCurrentOptions();
                var result = _service.Run(
                    selected,
                    options,
                    dryRun,
                    (cur, tot, ph) => VeltavexTheme.UpdateWindowProgress(this, cur, Math.Max(1, tot), ph),
                    null);
                // The report is kept before any navigation, so it survives even if revealing the
                // overview fails.
                _lastReport = result;
                _lastReportDryRun = dryRun;
                var statusText = AutoDimensionService.FormatDimensionOutputReport(result, dryRun);
                if (StatusText != null)
                {
                    StatusText.Text = statusText;
                }
                VeltavexTheme.CompleteWindowProgress(
                    this,
                    dryRun ? "Ölçülendirme önizlemesi tamamlandı." : "Ölçülendirme tamamlandı.");

                // Applied runs reveal the overview in Revit and close the tool window.
                if (!dryRun && _uidoc != null)
                {
                    try
                    {
                        // When the overview is revealed the window closes and returns at once,
                        // skipping the review-button update below.
                        if (AutoDimensionService.RevealOverview(_uidoc, result))
                        {
                            Close();
                            return;
                        }
                    }
                    catch (Exception navEx)
                    {
                        if (StatusText != null)
                        {
                            // A navigation failure is appended to the run report instead of
                            // replacing it, and the window stays open.
                            StatusText.Text += "\nOverview retained; navigation failed: " + navEx.Message;
                        }
                    }
                }

                // The review button is enabled only when "issue_count" converts to a positive
                // integer; a missing or non-convertible value disables it.
                bool hasDetails = result.TryGetValue("issue_count", out var ic)
                                  && ic is IConvertible
                                  && Convert.ToInt32(ic, CultureInfo.InvariantCulture) > 0;
                if (ReviewDetailsButton != null)
                {
                    ReviewDetailsButton.IsEnabled = hasDetails;
                }
            }
            catch (Exception ex)
            {
                // The error is shown in the window's progress area and then rethrown, so the
                // caller still sees the exception.
                VeltavexTheme.SetWindowProgressError(this, Transactions.OperationFailureMessage(ex));
                throw;
            }
        }

        /// <summary>
        /// Shows the issue list from the latest run in a modal dialog owned by this window.
        /// </summary>
        private void OpenReviewDetailsDialog()
        {
            // Falls back to an info message when there is no run yet, no "issues" entry, an entry
            // of another type, or an empty list.
            if (_lastReport == null
                || !_lastReport.TryGetValue("issues", out var issuesRaw)
                || !(issuesRaw is List<Dictionary<string, object>> issues)
                || issues.Count == 0)
            {
                Alerts.Info(
                    "Review details",
                    "No skipped or unsupported diagnostic items from the latest run.");
                return;
            }
            var dialog = new DimensionIssuesDialog(_uidoc, issues)
            {
                Owner = this,
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the modal row manager for the currently targeted views; unlike a run, an empty
        /// view list is not refused here.
        /// </summary>
        private void OpenManageRowsDialog()
        {
            var selected = GetSelectedTargetViews();
            var dialog = new OwnedDimensionDialog(_doc, _uidoc, selected)
            {
                Owner = this,
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Audits the targeted views with the current options and shows only the service's status
        /// text; a missing key leaves the status unchanged.
        /// </summary>
        private void RunCheckDrawingCoverage()
        {
            var selected = GetSelectedTargetViews();
            var options = BuildCurrentOptions();
            var result = _service.AuditCurrentDrawing(selected, options);
            if (StatusText != null && result.TryGetValue("status_text", out var st))
            {
                StatusText.Text = Convert.ToString(st, CultureInfo.InvariantCulture) ?? "";
            }
        }

        /// <summary>
        /// Unlike the constructor's snapshot, this reads the Revit selection at click time; a null
        /// UI document passes null ids.
        /// </summary>
        private void RunFixDrawingText()
        {
            var selected = GetSelectedTargetViews();
            var selIds = _uidoc?.Selection?.GetElementIds();
            var result = _service.RepairTrackedText(selected, selIds);
            if (StatusText != null && result.TryGetValue("status_text", out var st))
            {
                StatusText.Text = Convert.ToString(st, CultureInfo.InvariantCulture) ?? "";
            }
        }

        private void OpenInteractiveHtmlReport()
        {
            // Without a report a preview runs first, which saves settings and may show the
            // no-views warning.
            if (_lastReport == null)
            {
                // Run a dry preview so the user has something to inspect before any change.
                ExecuteDimensionRun(true);
            }

            // Null-valued entries are dropped while copying, so the renderer only sees keys that
            // carry a value; with no report at all an empty dictionary is rendered.
            var report = new Dictionary<string, object>();
            if (_lastReport != null)
            {
                foreach (var kv in _lastReport)
                {
                    if (kv.Value != null)
                    {
                        report[kv.Key] = kv.Value;
                    }
                }
            }

            // Rendered in preview or applied mode to match how the stored report was produced.
            var html = AutoDimensionGeometry.RenderAutoDimensionHtmlReport(report, _lastReportDryRun, "tr");
            ReportLauncher.OpenHtmlContent("auto_dimension_report.html", html);
        }

        // -----------------------------------------------------------------
        // Settings persistence — restores the user's last layout / dimension choices
        // for the next launch via the shared ConfigManager store.
        // -----------------------------------------------------------------
        private void LoadSavedSettings()
        {
            // An exception partway through stops the remaining restores, so later controls keep
            // their XAML values.
            try
            {
                // Restored before handlers are attached, so this preset change does not overwrite
                // the checkbox values restored below.
                if (PresetComboBox != null) PresetComboBox.SelectedIndex = _config.GetInt("preset_index", 0);
                if (LayoutFamilyComboBox != null) LayoutFamilyComboBox.SelectedIndex = _config.GetInt("layout_family_index", 0);
                if (OverviewScanStepTextBox != null) OverviewScanStepTextBox.Text = _config.GetString("overview_scan_step", "1000");
                if (OverviewHierarchyComboBox != null) OverviewHierarchyComboBox.SelectedIndex = _config.GetInt("overview_hierarchy_index", 1);
                if (MethodComboBox != null) MethodComboBox.SelectedIndex = _config.GetInt("method_index", 1);
                if (IncludeDetailCheckBox != null) IncludeDetailCheckBox.IsChecked = _config.GetBool("include_detail", true);
                if (IncludeOverallCheckBox != null) IncludeOverallCheckBox.IsChecked = _config.GetBool("include_overall", true);
                if (IncludeBaysCheckBox != null) IncludeBaysCheckBox.IsChecked = _config.GetBool("include_bays", false);
                if (IncludeFacadeOverallCheckBox != null) IncludeFacadeOverallCheckBox.IsChecked = _config.GetBool("include_facade_overall", false);
                if (IncludeRoomClearCheckBox != null) IncludeRoomClearCheckBox.IsChecked = _config.GetBool("include_room_clear", false);
                if (IncludeInteriorChainCheckBox != null) IncludeInteriorChainCheckBox.IsChecked = _config.GetBool("include_interior_chain", false);
                if (IncludeGridsCheckBox != null) IncludeGridsCheckBox.IsChecked = _config.GetBool("include_grids", false);
                if (IncludeColumnReferencesCheckBox != null) IncludeColumnReferencesCheckBox.IsChecked = _config.GetBool("include_columns", false);
                if (SmartCurationCheckBox != null) SmartCurationCheckBox.IsChecked = _config.GetBool("smart_curation", true);
                if (ContinuousChainsCheckBox != null) ContinuousChainsCheckBox.IsChecked = _config.GetBool("continuous_chains", true);
                if (NativeRoomDimensionsCheckBox != null) NativeRoomDimensionsCheckBox.IsChecked = _config.GetBool("native_room_dimensions", false);
                if (IncludeInteriorWallDetailsCheckBox != null) IncludeInteriorWallDetailsCheckBox.IsChecked = _config.GetBool("include_interior_wall_details", true);
                if (SurfaceLaneLayoutCheckBox != null) SurfaceLaneLayoutCheckBox.IsChecked = _config.GetBool("surface_lane_layout", false);
                if (SurfaceClearancePaperTextBox != null) SurfaceClearancePaperTextBox.Text = _config.GetString("surface_clearance_paper", "8");
                if (RoomLanePaperTextBox != null) RoomLanePaperTextBox.Text = _config.GetString("room_lane_paper", "6");
                if (DirectionComboBox != null) DirectionComboBox.SelectedIndex = _config.GetInt("direction_index", 0);
                if (DoorsCheckBox != null) DoorsCheckBox.IsChecked = _config.GetBool("include_doors", false);
                if (WindowsCheckBox != null) WindowsCheckBox.IsChecked = _config.GetBool("include_windows", false);
                if (OpeningReferenceModeComboBox != null) OpeningReferenceModeComboBox.SelectedIndex = _config.GetInt("opening_reference_mode_index", 0);
                // The saved style is matched case-insensitively against the listed names; an
                // unmatched or blank name keeps the first style picked in PopulateInitialData.
                var styleName = _config.GetString("dimension_style_name", "");
                if (!string.IsNullOrWhiteSpace(styleName) && DimensionTypesComboBox != null)
                {
                    for (int i = 0; i < DimensionTypesComboBox.Items.Count; i++)
                    {
                        if (string.Equals(
                                DimensionTypesComboBox.Items[i] as string,
                                styleName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            DimensionTypesComboBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
                if (OffsetTextBox != null) OffsetTextBox.Text = _config.GetString("offset_mm", "200");
                // Face and direction are stored as combo indices, while BuildCurrentOptions passes
                // their string forms to the service.
                if (FaceComboBox != null) FaceComboBox.SelectedIndex = _config.GetInt("face_index", 0);
                if (NearbyDistanceTextBox != null) NearbyDistanceTextBox.Text = _config.GetString("nearby_distance_mm", "100");
                if (RowSpacingModeComboBox != null) RowSpacingModeComboBox.SelectedIndex = _config.GetInt("row_spacing_mode_index", 0);
                if (RowSpacingTextBox != null) RowSpacingTextBox.Text = _config.GetString("row_spacing_mm", "300");
                if (PaperSpacingTextBox != null) PaperSpacingTextBox.Text = _config.GetString("paper_spacing_mm", "6");
            }
            catch
            {
                // settings file corrupt or unreadable — silently keep defaults
            }
        }

        /// <summary>
        /// Writes each control under the key LoadSavedSettings reads, then persists once with Save
        /// at the end.
        /// </summary>
        private void SaveCurrentSettings()
        {
            try
            {
                // Missing controls store the same defaults LoadSavedSettings falls back to, so a
                // later load is unchanged.
                _config.SetSetting("preset_index", PresetComboBox?.SelectedIndex ?? 0);
                _config.SetSetting("layout_family_index", LayoutFamilyComboBox?.SelectedIndex ?? 0);
                _config.SetSetting("overview_scan_step", OverviewScanStepTextBox?.Text ?? "1000");
                _config.SetSetting("overview_hierarchy_index", OverviewHierarchyComboBox?.SelectedIndex ?? 1);
                _config.SetSetting("method_index", MethodComboBox?.SelectedIndex ?? 1);
                _config.SetSetting("include_detail", IncludeDetailCheckBox?.IsChecked == true);
                _config.SetSetting("include_overall", IncludeOverallCheckBox?.IsChecked == true);
                _config.SetSetting("include_bays", IncludeBaysCheckBox?.IsChecked == true);
                _config.SetSetting("include_facade_overall", IncludeFacadeOverallCheckBox?.IsChecked == true);
                _config.SetSetting("include_room_clear", IncludeRoomClearCheckBox?.IsChecked == true);
                _config.SetSetting("include_interior_chain", IncludeInteriorChainCheckBox?.IsChecked == true);
                _config.SetSetting("include_grids", IncludeGridsCheckBox?.IsChecked == true);
                _config.SetSetting("include_columns", IncludeColumnReferencesCheckBox?.IsChecked == true);
                _config.SetSetting("smart_curation", SmartCurationCheckBox?.IsChecked == true);
                _config.SetSetting("continuous_chains", ContinuousChainsCheckBox?.IsChecked == true);
                _config.SetSetting("native_room_dimensions", NativeRoomDimensionsCheckBox?.IsChecked == true);
                _config.SetSetting("include_interior_wall_details", IncludeInteriorWallDetailsCheckBox?.IsChecked == true);
                _config.SetSetting("surface_lane_layout", SurfaceLaneLayoutCheckBox?.IsChecked == true);
                _config.SetSetting("surface_clearance_paper", SurfaceClearancePaperTextBox?.Text ?? "8");
                _config.SetSetting("room_lane_paper", RoomLanePaperTextBox?.Text ?? "6");
                _config.SetSetting("direction_index", DirectionComboBox?.SelectedIndex ?? 0);
                _config.SetSetting("include_doors", DoorsCheckBox?.IsChecked == true);
                _config.SetSetting("include_windows", WindowsCheckBox?.IsChecked == true);
                _config.SetSetting("opening_reference_mode_index", OpeningReferenceModeComboBox?.SelectedIndex ?? 0);
                // The style is stored by name rather than index, so it is still found if the list
                // of dimension types changes order.
                _config.SetSetting("dimension_style_name", DimensionTypesComboBox?.SelectedItem as string ?? "");
                _config.SetSetting("offset_mm", OffsetTextBox?.Text ?? "200");
                _config.SetSetting("face_index", FaceComboBox?.SelectedIndex ?? 0);
                _config.SetSetting("nearby_distance_mm", NearbyDistanceTextBox?.Text ?? "100");
                _config.SetSetting("row_spacing_mode_index", RowSpacingModeComboBox?.SelectedIndex ?? 0);
                _config.SetSetting("row_spacing_mm", RowSpacingTextBox?.Text ?? "300");
                _config.SetSetting("paper_spacing_mm", PaperSpacingTextBox?.Text ?? "6");
                // If any earlier write throws, Save is skipped and nothing from this call is
                // persisted.
                _config.Save();
            }
            catch
            {
                // save failure is non-fatal — UI continues with current state
            }
        }
    }
}
