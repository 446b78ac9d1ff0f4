/*
 * Loads the placed rooms of a Revit document into a review list and maps three room parameters to
 * floor, wall and ceiling finish types. From that list it selects rooms in the model, opens an
 * HTML report, exports a CSV file and creates finish elements. Rooms come from
 * RoomFinishOperationService into _allItems, which is the master list in display order.
 * RebuildVisibleItems filters _allItems by level and search text into VisibleItems, and the list
 * view is bound to VisibleItems. Changing the mapping rebuilds every item, keeps which rooms were
 * checked and saves the settings. Work that touches the model runs through the context's
 * InvokeOnRevit, and CurrentDocument checks first that the document is still the one the window
 * opened with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using Binding = System.Windows.Data.Binding;
using WinForms = System.Windows.Forms;

namespace Veltavex.Tools.FinishByRoomData
{
    public sealed class FinishByRoomDataWindow : PyXamlWindow
    {
        /// <summary>
        /// First entry of the level filter and the value that turns level filtering off.
        /// RebuildVisibleItems compares it case-insensitively.
        /// </summary>
        public const string AllLevelsLabel = "All Levels";

        private readonly ToolLaunchContext _context;
        private readonly Document _document;
        /// <summary>
        /// Every loaded room in its current display order. The header sorts reorder this list in
        /// place, and VisibleItems is always derived from it.
        /// </summary>
        private readonly List<ScheduleDataItem> _allItems;
        /// <summary>
        /// Both sort flags start false, so the first click on a header sorts descending. Each click
        /// then flips its flag: descending, ascending, descending, and so on.
        /// </summary>
        private bool _roomNameSortAscending;
        private bool _levelSortAscending;
        /// <summary>
        /// Holds the summary returned by the most recent creation run in StartButton_Click.
        /// </summary>
        private Dictionary<string, object?> _lastExecutionSummary;

        /// <summary>
        /// The filtered rows the list view shows. It is cleared and refilled rather than replaced,
        /// so the ItemsSource set once in the constructor stays valid.
        /// </summary>
        public ObservableCollection<ScheduleDataItem> VisibleItems { get; }

        public FinishByRoomDataWindow(ToolLaunchContext context)
            : base("Tools/FinishByRoomData/ui.xaml", context?.MainWindowHandle)
        {
            // The base constructor receives context?.MainWindowHandle, so a null context reaches
            // the base with a null handle before this throws.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _document = context.Doc;
            _allItems = new List<ScheduleDataItem>();
            VisibleItems = new ObservableCollection<ScheduleDataItem>();
            if (DataListView != null) DataListView.ItemsSource = VisibleItems;
            // The cell templates are rewritten before any rooms load, so the first rows already
            // use the id-based type combos.
            ConfigureTypeBindings();
            // Controls are filled and rooms loaded inside the InitializingWindow scope. The event
            // handlers below return at once while IsInitializing is set, so filling the combos and
            // text boxes does not start reloads.
            using (InitializingWindow()) InitializeControlsAndLoadRooms();
        }

        /// <summary>
        /// Each accessor looks its control up by name on every access. Callers treat the result as
        /// possibly null.
        /// </summary>
        public ComboBox FloorParamCombo => Find<ComboBox>("FloorParamCombo");
        public ComboBox WallParamCombo => Find<ComboBox>("WallParamCombo");
        public ComboBox CeilingParamCombo => Find<ComboBox>("CeilingParamCombo");
        public TextBox WallExceptionTextBox => Find<TextBox>("WallExceptionTextBox");
        public TextBox FloorExceptionTextBox => Find<TextBox>("FloorExceptionTextBox");
        public TextBox CeilingExceptionTextBox => Find<TextBox>("CeilingExceptionTextBox");
        public TextBox SearchTextBox => Find<TextBox>("SearchTextBox");
        public ComboBox LevelFilterComboBox => Find<ComboBox>("LevelFilterComboBox");
        public ListView DataListView => Find<ListView>("DataListView");
        public CheckBox MasterCheckBox => Find<CheckBox>("MasterCheckBox");
        public CheckBox WallsCheckBox => Find<CheckBox>("WallsCheckBox");
        public CheckBox FloorsCheckBox => Find<CheckBox>("FloorsCheckBox");
        public CheckBox CeilingsCheckBox => Find<CheckBox>("CeilingsCheckBox");
        public TextBlock StatusTextBlock => Find<TextBlock>("StatusTextBlock");

        /// <summary>
        /// Rewrites the type-picker cells of the grid. A column qualifies only if its template root
        /// is a Border around a ComboBox whose SelectedItem is bound to SelectedFloorType,
        /// SelectedWallType or SelectedCeilingType. That cell is replaced by a bare ComboBox whose
        /// selection is bound by type id rather than by type object.
        /// </summary>
        private void ConfigureTypeBindings()
        {
            if (DataListView?.View is not GridView gv)
            {
                return;
            }

            foreach (GridViewColumn column in gv.Columns)
            {
                // LoadContent builds one throwaway instance of the existing template so its root
                // element and binding can be inspected.
                if (column.CellTemplate?.LoadContent() is not Border border || border.Child is not ComboBox combo)
                {
                    continue;
                }

                var selectedTypeBinding = BindingOperations.GetBinding(combo, Selector.SelectedItemProperty);
                var bindingPath = selectedTypeBinding?.Path?.Path;
                if (bindingPath != "SelectedFloorType" && bindingPath != "SelectedWallType" && bindingPath != "SelectedCeilingType")
                {
                    continue;
                }

                // Derives the list property from the binding path. For example, SelectedWallType
                // drops "Selected" to give WallType, and the result is AvailableWallTypes.
                string typesPath = $"Available{bindingPath.Substring("Selected".Length)}s";

                var factory = new FrameworkElementFactory(typeof(ComboBox));
                // Selection is matched on each type's Id.Value against the item's Selected…TypeId
                // property, for example SelectedWallTypeId. It is not matched by object reference.
                factory.SetValue(Selector.SelectedValuePathProperty, "Id.Value");
                factory.SetValue(ItemsControl.DisplayMemberPathProperty, "Name");
                factory.SetValue(FrameworkElement.MinWidthProperty, 120.0);
                factory.SetValue(AutomationProperties.NameProperty, bindingPath);
                factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(typesPath));
                // Two-way with PropertyChanged, so picking a type writes the id back to the row
                // item as soon as the selection changes.
                factory.SetBinding(Selector.SelectedValueProperty, new Binding($"{bindingPath}Id")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

                // The trigger's empty Binding binds to the list entry itself, so any null entry in
                // the Available list is shown disabled and cannot be picked.
                var style = new Style(typeof(ComboBoxItem));
                var trigger = new DataTrigger
                {
                    Binding = new Binding(),
                    Value = null
                };
                trigger.Setters.Add(new Setter(UIElement.IsEnabledProperty, false));
                style.Triggers.Add(trigger);
                factory.SetValue(ItemsControl.ItemContainerStyleProperty, style);

                // The new template has the ComboBox as its root, without the original Border.
                column.CellTemplate = new DataTemplate { VisualTree = factory };
            }
        }

        /// <summary>
        /// Returns null when the window was opened without a document. Throws when that document is
        /// no longer valid or the context now holds a different document. Only StartButton_Click
        /// wraps this call in a try/catch.
        /// </summary>
        private Document? CurrentDocument()
        {
            if (_document == null)
            {
                return null;
            }
            if (!_document.IsValidObject || !Equals(_context.Doc, _document))
            {
                throw new System.InvalidOperationException("The original room document changed; reload this tool in the active document.");
            }
            return _document;
        }

        /// <summary>
        /// Builds the current mapping with case-insensitive keys matching the saved settings. Each
        /// parameter falls back to its default name when its combo has no string selection.
        /// </summary>
        private Dictionary<string, string> MappingOptions() => new(StringComparer.OrdinalIgnoreCase)
        {
            ["floor_param"] = FloorParamCombo?.SelectedItem as string ?? "Floor Finish",
            ["wall_param"] = WallParamCombo?.SelectedItem as string ?? "Wall Finish",
            ["ceiling_param"] = CeilingParamCombo?.SelectedItem as string ?? "Ceiling Finish",
            ["floor_exceptions"] = FloorExceptionTextBox?.Text ?? string.Empty,
            ["wall_exceptions"] = WallExceptionTextBox?.Text ?? string.Empty,
            ["ceiling_exceptions"] = CeilingExceptionTextBox?.Text ?? string.Empty
        };

        private void InitializeControlsAndLoadRooms()
        {
            var doc = CurrentDocument();
            if (doc == null)
            {
                SetStatus("No active Revit document.");
                return;
            }

            // The parameter names found on the document's rooms become the choices in all three
            // mapping combos.
            var roomParams = RoomFinishOperationService.CollectRoomParameterNames(doc);
            // Defaults passed to UserConfig for keys that have no saved value.
            var defaults = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["floor_param"] = "Floor Finish",
                ["wall_param"] = "Wall Finish",
                ["ceiling_param"] = "Ceiling Finish",
                ["floor_exceptions"] = string.Empty,
                ["wall_exceptions"] = string.Empty,
                ["ceiling_exceptions"] = string.Empty
            };

            var config = UserConfig.GetUserConfig("finish_by_room_data", defaults);

            // The preferred names are tried in order: the saved value, then the default name, then
            // a second name. The first one TrMatchBest matches against the room parameters is
            // selected.
            BindParamCombo(FloorParamCombo, roomParams, TurkishText.ToUnicode(config["floor_param"], true), "Floor Finish", "Döşeme Tipi Kodu");
            BindParamCombo(WallParamCombo, roomParams, TurkishText.ToUnicode(config["wall_param"], true), "Wall Finish", "Duvar Tipi Kodu");
            BindParamCombo(CeilingParamCombo, roomParams, TurkishText.ToUnicode(config["ceiling_param"], true), "Ceiling Finish", "Tavan Tipi Kodu");

            if (FloorExceptionTextBox != null)
            {
                FloorExceptionTextBox.Text = TurkishText.ToUnicode(config["floor_exceptions"], true);
            }
            if (WallExceptionTextBox != null)
            {
                WallExceptionTextBox.Text = TurkishText.ToUnicode(config["wall_exceptions"], true);
            }
            if (CeilingExceptionTextBox != null)
            {
                CeilingExceptionTextBox.Text = TurkishText.ToUnicode(config["ceiling_exceptions"], true);
            }

            ReloadRoomsCore();
        }

        /// <summary>
        /// Binds the options and selects the first preferred name for which TrMatchBest returns a
        /// non-empty match. Null or blank names are skipped.
        /// </summary>
        private static void BindParamCombo(ComboBox? combo, IList<string> options, params string?[] preferred)
        {
            if (combo == null)
            {
                return;
            }

            combo.ItemsSource = options;
            foreach (var name in preferred)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var match = TurkishText.TrMatchBest(name, options);
                if (!string.IsNullOrEmpty(match))
                {
                    combo.SelectedItem = match;
                    return;
                }
            }

            // When nothing matches, the first option is chosen. With no options the combo stays
            // unselected, and readers of the combo fall back to the default parameter name.
            if (options.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Saves the same six keys that InitializeControlsAndLoadRooms reads, so the next launch
        /// restores the mapping and exception patterns.
        /// </summary>
        private void SaveCurrentSettings()
        {
            var config = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["floor_param"] = FloorParamCombo?.SelectedItem as string ?? "Floor Finish",
                ["wall_param"] = WallParamCombo?.SelectedItem as string ?? "Wall Finish",
                ["ceiling_param"] = CeilingParamCombo?.SelectedItem as string ?? "Ceiling Finish",
                ["floor_exceptions"] = FloorExceptionTextBox?.Text ?? string.Empty,
                ["wall_exceptions"] = WallExceptionTextBox?.Text ?? string.Empty,
                ["ceiling_exceptions"] = CeilingExceptionTextBox?.Text ?? string.Empty
            };
            UserConfig.SaveUserConfig("finish_by_room_data", config);
        }

        /// <summary>
        /// Full reload from the model. It replaces _allItems and discards every previous checked
        /// state, unlike ReapplyParameterMappingAndExceptions.
        /// </summary>
        private void ReloadRoomsCore()
        {
            var doc = CurrentDocument();
            if (doc == null) return;

            string floorParam = FloorParamCombo?.SelectedItem as string ?? "Floor Finish";
            string wallParam = WallParamCombo?.SelectedItem as string ?? "Wall Finish";
            string ceilingParam = CeilingParamCombo?.SelectedItem as string ?? "Ceiling Finish";
            string floorEx = FloorExceptionTextBox?.Text ?? string.Empty;
            string wallEx = WallExceptionTextBox?.Text ?? string.Empty;
            string ceilingEx = CeilingExceptionTextBox?.Text ?? string.Empty;

            _allItems.Clear();
            _allItems.AddRange(RoomFinishOperationService.CreateScheduleItemsFromRooms(doc, floorParam, wallParam, ceilingParam, floorEx, wallEx, ceilingEx));

            if (LevelFilterComboBox != null)
            {
                // Keeps the chosen level across reloads. If "Level 2" was selected and still
                // exists it stays selected; otherwise the filter returns to All Levels. Contains
                // here is case-sensitive.
                var current = LevelFilterComboBox.SelectedItem as string ?? AllLevelsLabel;
                var levels = new List<string> { AllLevelsLabel };
                // Level names are de-duplicated case-insensitively. They are sorted by TrFold with
                // ordinal comparison, and blank names are left out.
                levels.AddRange(_allItems.Select(x => x.LevelName)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(l => TurkishText.TrFold(l), StringComparer.Ordinal));

                LevelFilterComboBox.ItemsSource = levels;
                LevelFilterComboBox.SelectedItem = levels.Contains(current) ? current : AllLevelsLabel;
            }

            RebuildVisibleItems();
            // If the master box was not already checked, its Checked handler marks every visible
            // item selected. During initialization that handler returns early.
            if (MasterCheckBox != null) MasterCheckBox.IsChecked = true;
            SetStatus($"Loaded {_allItems.Count} placed rooms ({VisibleItems.Count} visible).");
        }

        /// <summary>
        /// Rebuilds all items with the current mapping and exception patterns. It carries over
        /// which rooms were checked by matching RoomUniqueId, so rooms that no longer appear simply
        /// drop out.
        /// </summary>
        private void ReapplyParameterMappingAndExceptions()
        {
            var doc = CurrentDocument();
            if (doc == null) return;

            string floorParam = FloorParamCombo?.SelectedItem as string ?? "Floor Finish";
            string wallParam = WallParamCombo?.SelectedItem as string ?? "Wall Finish";
            string ceilingParam = CeilingParamCombo?.SelectedItem as string ?? "Ceiling Finish";
            string floorEx = FloorExceptionTextBox?.Text ?? string.Empty;
            string wallEx = WallExceptionTextBox?.Text ?? string.Empty;
            string ceilingEx = CeilingExceptionTextBox?.Text ?? string.Empty;

            var selectedRoomIds = new HashSet<string>(
                _allItems.Where(i => i.IsSelected).Select(i => i.RoomUniqueId),
                StringComparer.Ordinal);

            var newItems = RoomFinishOperationService.CreateScheduleItemsFromRooms(doc, floorParam, wallParam, ceilingParam, floorEx, wallEx, ceilingEx);
            foreach (var item in newItems)
            {
                item.IsSelected = selectedRoomIds.Contains(item.RoomUniqueId);
            }

            _allItems.Clear();
            _allItems.AddRange(newItems);

            // Counts assigned types, up to three per room. For example, one room with floor and
            // wall types plus one with only a ceiling type gives 3.
            int found = _allItems.Sum(i => (i.SelectedFloorType != null ? 1 : 0) + (i.SelectedWallType != null ? 1 : 0) + (i.SelectedCeilingType != null ? 1 : 0));
            // Runs on every mapping change, so each keystroke in an exception box rebuilds the
            // items and saves the settings.
            SaveCurrentSettings();
            RebuildVisibleItems();
            SetStatus($"Matched {found} finish type assignments across {_allItems.Count} rooms.");
        }

        /// <summary>
        /// A row passes when its level equals the filter level, ignoring case, unless the filter is
        /// All Levels or empty. The trimmed search text must also appear via TrContains in any of
        /// six fields; an empty search accepts every row that passed the level test.
        /// </summary>
        private void RebuildVisibleItems()
        {
            string search = (SearchTextBox?.Text ?? string.Empty).Trim();
            string level = (LevelFilterComboBox?.SelectedItem as string ?? AllLevelsLabel).Trim();
            bool filterLevel = !string.IsNullOrEmpty(level) && !string.Equals(level, AllLevelsLabel, StringComparison.OrdinalIgnoreCase);

            VisibleItems.Clear();
            foreach (var item in _allItems)
            {
                if (filterLevel && !string.Equals(item.LevelName, level, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(search))
                {
                    bool match = TurkishText.TrContains(item.RoomName, search)
                          || TurkishText.TrContains(item.RoomNumber, search)
                          || TurkishText.TrContains(item.LevelName, search)
                          || TurkishText.TrContains(item.FloorFinish, search)
                          || TurkishText.TrContains(item.WallFinish, search)
                          || TurkishText.TrContains(item.CeilingFinish, search);

                    if (!match)
                    {
                        continue;
                    }
                }
                VisibleItems.Add(item);
            }
        }

        private void SetStatus(string message)
        {
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Text = message;
            }
        }

        // ==================== UI EVENT HANDLERS ====================

        private void WorkWithRoomsButton_Click(object sender, RoutedEventArgs e) { if (IsInitializing) return; ReloadRoomsCore(); }
        private void FloorParamCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsInitializing) return; ReapplyParameterMappingAndExceptions(); }
        private void WallParamCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsInitializing) return; ReapplyParameterMappingAndExceptions(); }
        private void CeilingParamCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsInitializing) return; ReapplyParameterMappingAndExceptions(); }
        private void ExceptionPatterns_TextChanged(object sender, TextChangedEventArgs e) { if (IsInitializing) return; ReapplyParameterMappingAndExceptions(); }
        /// <summary>
        /// Filter changes only rebuild the visible rows from _allItems. They do not re-read rooms.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsInitializing) return; RebuildVisibleItems(); SetStatus($"Showing {VisibleItems.Count} of {_allItems.Count} rooms."); }
        private void LevelFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsInitializing) return; RebuildVisibleItems(); SetStatus($"Showing {VisibleItems.Count} of {_allItems.Count} rooms."); }
        private void UpdateButton_Click(object sender, RoutedEventArgs e) { if (IsInitializing) return; ReapplyParameterMappingAndExceptions(); }

        /// <summary>
        /// The master box affects only the rows currently visible. Rooms hidden by the filter keep
        /// their checked state.
        /// </summary>
        private void MasterCheckBox_Checked(object sender, RoutedEventArgs e) { if (IsInitializing) return; foreach (var item in VisibleItems) item.IsSelected = true; }
        private void MasterCheckBox_Unchecked(object sender, RoutedEventArgs e) { if (IsInitializing) return; foreach (var item in VisibleItems) item.IsSelected = false; }

        /// <summary>
        /// Sorts _allItems by TrFold of the room name with ordinal comparison, then refilters. The
        /// flag is flipped after sorting, so the next click reverses the order.
        /// </summary>
        private void RoomNameHeader_Click(object sender, RoutedEventArgs e)
        {
            var sorted = _roomNameSortAscending
                ? _allItems.OrderBy(x => TurkishText.TrFold(x.RoomName), StringComparer.Ordinal).ToList()
                : _allItems.OrderByDescending(x => TurkishText.TrFold(x.RoomName), StringComparer.Ordinal).ToList();

            _roomNameSortAscending = !_roomNameSortAscending;
            _allItems.Clear();
            _allItems.AddRange(sorted);
            RebuildVisibleItems();
        }

        private void LevelHeader_Click(object sender, RoutedEventArgs e)
        {
            // Sorts by level in the toggled direction. Rooms on the same level are always ordered
            // by room name ascending.
            var sorted = _levelSortAscending
                ? _allItems.OrderBy(x => TurkishText.TrFold(x.LevelName), StringComparer.Ordinal)
                           .ThenBy(x => TurkishText.TrFold(x.RoomName), StringComparer.Ordinal).ToList()
                : _allItems.OrderByDescending(x => TurkishText.TrFold(x.LevelName), StringComparer.Ordinal)
                           .ThenBy(x => TurkishText.TrFold(x.RoomName), StringComparer.Ordinal).ToList();

            _levelSortAscending = !_levelSortAscending;
            _allItems.Clear();
            _allItems.AddRange(sorted);
            RebuildVisibleItems();
        }

        private void GoToRoomButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            // Rows without a positive RoomId are ignored.
            if (element.DataContext is not ScheduleDataItem item || item.RoomId <= 0) return;

            // Selection and zoom run through InvokeOnRevit, and the status line is updated from
            // inside that callback.
            _context.InvokeOnRevit(uiApp =>
            {
                RoomFinishOperationService.SelectElementsInModel(uiApp?.ActiveUIDocument, new[] { item.RoomId }, true);
                SetStatus($"Selected and zoomed to Room #{item.RoomId} ({item.RoomName}).");
            });
        }

        private void SelectCheckedRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            // Only rooms that are both visible and checked, and that have a positive id, are
            // selected in the model.
            var checkedIds = VisibleItems.Where(x => x.IsSelected && x.RoomId > 0).Select(x => x.RoomId).ToList();
            if (checkedIds.Count == 0)
            {
                Alerts.Info("No visible rooms are checked.", "Room Finisher", this);
                return;
            }

            _context.InvokeOnRevit(uiApp =>
            {
                int count = RoomFinishOperationService.SelectElementsInModel(uiApp?.ActiveUIDocument, checkedIds, true);
                SetStatus($"Selected {count} checked room(s) in Revit.");
            });
        }

        private void OpenFinishesHtmlButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The report session is built from the visible rows and the current mapping. It
                // uses _document directly rather than CurrentDocument.
                var session = new FinishByRoomDataStudio(_document!, VisibleItems, MappingOptions());
                string html = session.RenderInitialHtml(_context);

                var studio = StudioWebViewWindow.LaunchHtml(
                    _context,
                    html,
                    "Solve Veltavex — Finish By Room Data",
                    studioId: "solve.finish_by_room_data",
                    backend: session);

                // When no studio window is returned, the same HTML is written to a fixed temp file
                // and opened with the shell. The file is overwritten on each use.
                if (studio is null)
                {
                    string reportPath = Path.Combine(Path.GetTempPath(), "Veltavex_FinishByRoomData_Report.html");
                    File.WriteAllText(reportPath, html, Encoding.UTF8);
                    Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Alerts.Error($"Could not open HTML report: {ex.Message}", "Room Finisher", this);
            }
        }

        private void ExportFinishesCsvButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports the visible rows only. When the file picker returns no path, nothing is
            // written and the status is left as it was.
            var rows = FinishSelectionRules.ExportRoomFinishesCsvRows(VisibleItems);
            string? path = ReportExport.PickExportFile("csv", "FinishByRoomData_Mapping.csv", "Export Room Finishes CSV", "CSV Files (*.csv)|*.csv", "finish_by_room_data");
            if (!string.IsNullOrEmpty(path))
            {
                var columns = new[] { "RoomId", "RoomName", "Level", "FloorCode", "SelectedFloorType", "WallCode", "SelectedWallType", "CeilingCode", "SelectedCeilingType" };
                FinishSelectionRules.WriteCsvFile(path, columns, rows);
                SetStatus($"Exported {rows.Count} room finish rows to {Path.GetFileName(path)}.");
            }
        }

        private void FindElementsButton_Click(object sender, RoutedEventArgs e)
        {
            var doc = CurrentDocument();
            if (doc == null)
            {
                return;
            }
            // Matching only reads, so mapped parameters edited since review are simply picked up.
            var reviewed = FinishByRoomDataStudio.RefreshReviewedItems(doc, _allItems, MappingOptions(), requireSameMapping: false);
            _allItems.Clear(); _allItems.AddRange(reviewed);
            // Recomputes type matches across all rooms, not only the visible ones, using the
            // current exception patterns.
            int found = RoomFinishOperationService.RefreshScheduleItemsTypeMatches(doc, _allItems, FloorExceptionTextBox?.Text, WallExceptionTextBox?.Text, CeilingExceptionTextBox?.Text, null);
            RebuildVisibleItems();
            SetStatus($"Matched {found} finish type assignments from the reviewed codes.");
        }

        /// <summary>
        /// Creates finishes for rooms that are visible and checked, in the categories that are
        /// enabled.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            var targetRooms = VisibleItems.Where(x => x.IsSelected).ToList();
            if (targetRooms.Count == 0)
            {
                Alerts.Info("Please check at least one visible room to create finishes.", "Room Finisher", this);
                return;
            }

            // A missing checkbox or an indeterminate state counts as enabled.
            bool createWalls = WallsCheckBox?.IsChecked ?? true;
            bool createFloors = FloorsCheckBox?.IsChecked ?? true;
            bool createCeilings = CeilingsCheckBox?.IsChecked ?? true;

            if (!createWalls && !createFloors && !createCeilings)
            {
                Alerts.Warn("Please enable at least one finish category (Walls, Floors, or Ceilings).", "Room Finisher", this);
                return;
            }

            // Settings are saved before creation starts, so they persist even if creation fails or
            // is cancelled.
            SaveCurrentSettings();

            try
            {
                // The catch below handles exceptions that reach this call, including the
                // document-changed exception from CurrentDocument.
                _context.InvokeOnRevit(uiApp =>
                {
                    var doc = CurrentDocument();
                    if (doc == null)
                    {
                        return;
                    }
                    // Creation requires the mapped parameters to be unchanged since review.
                    targetRooms = FinishByRoomDataStudio.RefreshReviewedItems(doc, targetRooms, MappingOptions(), requireSameMapping: true);
                    // The progress dialog is owned by this window and can be cancelled.
                    // ApplyFinishesToRooms polls its Cancelled flag between reports, and the
                    // dialog is disposed when the callback ends.
                    using var progress = new ProgressDialog("Creating Room Finishes...", cancellable: true, ownerHandle: new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    var summary = RoomFinishOperationService.ApplyFinishesToRooms(
                        doc, targetRooms, createWalls, createFloors, createCeilings,
                        3000.0, 2700.0, 0.0,
                        cancelRequested: () => progress.Cancelled,
                        progress: (done, total) => progress.UpdateProgress(done, total, $"Processing room {done} of {total}..."));

                    // The summary is stored and also turned into text for both the status line and
                    // the message box.
                    _lastExecutionSummary = summary;
                    var msg = FinishByRoomDataStudio.SummaryText(summary);
                    SetStatus(msg);
                    Alerts.Info(msg, "Room Finisher", this);
                });
            }
            catch (Exception rex)
            {
                // OperationFailureMessage turns the exception into the text shown in both the
                // status line and the error alert.
                var msg = Veltavex.Shared.Revit.Transactions.OperationFailureMessage(rex);
                SetStatus(msg);
                Alerts.Error(msg, "Room Finisher — Creation Failed", this);
            }
        }
    }
}
