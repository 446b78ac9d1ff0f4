/*
 * Hosts the room parameter synchronization dialog by loading a XAML layout, binding its named
 * controls and forwarding each button or list event to a RoomSyncViewModel. The view model owns
 * the available, source and target room collections and the parameter choices. Handlers change
 * those collections and then call SyncParameterSelectionControl and RefreshCounts, so the list
 * selection and header counts follow the view model. FromWebViewStudio,
 * ConfirmAllTargetsFromStudio and WebViewSelectedTargetIds let an embedded studio drive
 * synchronization without message boxes. Window size is kept as UI state through the view model's
 * ConfigManager, with 800 by 600 as the smallest size stored or restored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using WindowsTextBox = System.Windows.Controls.TextBox;
using WindowsListBox = System.Windows.Controls.ListBox;
using WindowsComboBox = System.Windows.Controls.ComboBox;
using WindowsSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WindowsSizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using WindowsRoutedEventArgs = System.Windows.RoutedEventArgs;
using WindowsMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WindowsCancelEventArgs = System.ComponentModel.CancelEventArgs;
using WindowsMessageBoxButton = System.Windows.MessageBoxButton;
using WindowsMessageBoxImage = System.Windows.MessageBoxImage;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    public sealed class RoomParameterSynchronizerWindow : PyXamlWindow
    {
        /// <summary>
        /// Launch context kept so studio actions started from the HTML report receive the same
        /// context this window was opened with.
        /// </summary>
        private readonly ToolLaunchContext _ctx;

        public Document Doc { get; }
        public UIDocument UiDoc { get; }
        public UIApplication UiApp { get; }
        /// <summary>
        /// Single view model shared by every handler and set as DataContext, so XAML bindings and
        /// code-behind read the same collections.
        /// </summary>
        public RoomSyncViewModel ViewModel { get; }

        // Native WPF Element fields mapped from XAML
        public System.Windows.Controls.Grid SyncWorkspace { get; private set; }
        /// <summary>
        /// Control references filled by BindNamedControls after the XAML loads; handlers check them
        /// for null before use.
        /// </summary>
        public System.Windows.Controls.TextBlock AvailableRoomsLabel { get; private set; }
        public System.Windows.Controls.ListBox AvailableRoomsListBox { get; private set; }
        public System.Windows.Controls.TextBlock SelectedSourcesLabel { get; private set; }
        public System.Windows.Controls.ListBox SourceRoomsListBox { get; private set; }
        public System.Windows.Controls.Button AddSourceButton { get; private set; }
        public System.Windows.Controls.Button PickSourceButton { get; private set; }
        public System.Windows.Controls.Button RemoveSourceButton { get; private set; }
        
        public System.Windows.Controls.CheckBox UseLevelFilter { get; private set; }
        public System.Windows.Controls.CheckBox UseTypeFilter { get; private set; }
        public System.Windows.Controls.CheckBox UseContextFilter { get; private set; }
        public System.Windows.Controls.CheckBox UseAreaFilter { get; private set; }
        public System.Windows.Controls.CheckBox UseNamePattern { get; private set; }

        public System.Windows.Controls.GroupBox ParametersGroup { get; private set; }
        public System.Windows.Controls.ListBox ParametersListBox { get; private set; }

        public System.Windows.Controls.GroupBox TargetRoomsGroup { get; private set; }
        public System.Windows.Controls.ListBox TargetRoomsListBox { get; private set; }
        public System.Windows.Controls.Button AddSelectedTargetButton { get; private set; }
        public System.Windows.Controls.Button AddTargetButton { get; private set; }
        public System.Windows.Controls.Button RemoveTargetButton { get; private set; }
        public System.Windows.Controls.Button SelectTargetsInModelButton { get; private set; }

        public System.Windows.Controls.TextBlock StatusLabel { get; private set; }
        public System.Windows.Controls.ProgressBar BusyIndicator { get; private set; }
        public System.Windows.Controls.Button ReviewMatchesButton { get; private set; }
        public System.Windows.Controls.Button ExportCsvButton { get; private set; }
        public System.Windows.Controls.Button OpenHtmlReportButton { get; private set; }
        public System.Windows.Controls.Button RefreshButton { get; private set; }
        public System.Windows.Controls.Button SyncButton { get; private set; }
        public System.Windows.Controls.Button CloseButton { get; private set; }

        /// <summary>
        /// When true, synchronize_parameters shows no message boxes, and syncing every target needs
        /// ConfirmAllTargetsFromStudio instead of a Yes/No prompt.
        /// </summary>
        public bool FromWebViewStudio { get; set; }
        public bool ConfirmAllTargetsFromStudio { get; set; }
        /// <summary>
        /// Target ids from the studio, matched against Ids.Text of each reviewed target's room Id
        /// only when the list box has no selection.
        /// </summary>
        public List<string> WebViewSelectedTargetIds { get; set; }

        public RoomParameterSynchronizerWindow(ToolLaunchContext ctx)
            : base("Tools/RoomParameterSynchronizer/ui.xaml", TryGetOwnerHandle(ctx.UiApp), true)
        {
            // The null check on ctx comes after ctx.UiApp was already read in the base call, so
            // only the field assignment is guarded here.
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            Doc = ctx.Doc ?? throw new InvalidOperationException("No active Revit document found.");
            UiDoc = ctx.UiDoc;
            UiApp = ctx.UiApp;
            ViewModel = new RoomSyncViewModel(Doc, UiDoc, UiApp);

            // Setup runs inside the disposable scope from InitializingWindow, which closes when
            // the block exits, even if a step throws.
            using (InitializingWindow())
            {
                DataContext = ViewModel;
                // Controls are bound before SetupEventHandlers, because the handler wiring skips
                // any control that is still null.
                BindNamedControls();
                LoadWindowDimensions();
                SetupEventHandlers();
                // Called after SetupEventHandlers: it detaches and reattaches the parameters
                // handler, so the handler ends up attached exactly once.
                SyncParameterSelectionControl();
                RefreshCounts();
                UpdateSelectionButtons();
            }
        }

        /// <summary>
        /// Gives the Revit main window handle as owner, or null when uiApp is null, the handle is
        /// zero or reading it throws; with null the window opens without an owner.
        /// </summary>
        private static IntPtr? TryGetOwnerHandle(UIApplication uiApp)
        {
            try { if (uiApp != null && uiApp.MainWindowHandle != IntPtr.Zero) return uiApp.MainWindowHandle; }
            catch { return null; }
            return null;
        }

        private void BindNamedControls()
        {
            SyncWorkspace = Find<System.Windows.Controls.Grid>("SyncWorkspace");
            AvailableRoomsLabel = Find<System.Windows.Controls.TextBlock>("AvailableRoomsLabel");
            AvailableRoomsListBox = Find<System.Windows.Controls.ListBox>("AvailableRoomsListBox");
            SelectedSourcesLabel = Find<System.Windows.Controls.TextBlock>("SelectedSourcesLabel");
            SourceRoomsListBox = Find<System.Windows.Controls.ListBox>("SourceRoomsListBox");
            AddSourceButton = Find<System.Windows.Controls.Button>("AddSourceButton");
            PickSourceButton = Find<System.Windows.Controls.Button>("PickSourceButton");
            RemoveSourceButton = Find<System.Windows.Controls.Button>("RemoveSourceButton");

            UseLevelFilter = Find<System.Windows.Controls.CheckBox>("UseLevelFilter");
            UseTypeFilter = Find<System.Windows.Controls.CheckBox>("UseTypeFilter");
            UseContextFilter = Find<System.Windows.Controls.CheckBox>("UseContextFilter");
            UseAreaFilter = Find<System.Windows.Controls.CheckBox>("UseAreaFilter");
            UseNamePattern = Find<System.Windows.Controls.CheckBox>("UseNamePattern");

            ParametersGroup = Find<System.Windows.Controls.GroupBox>("ParametersGroup");
            ParametersListBox = Find<System.Windows.Controls.ListBox>("ParametersListBox");

            TargetRoomsGroup = Find<System.Windows.Controls.GroupBox>("TargetRoomsGroup");
            TargetRoomsListBox = Find<System.Windows.Controls.ListBox>("TargetRoomsListBox");
            AddSelectedTargetButton = Find<System.Windows.Controls.Button>("AddSelectedTargetButton");
            AddTargetButton = Find<System.Windows.Controls.Button>("AddTargetButton");
            RemoveTargetButton = Find<System.Windows.Controls.Button>("RemoveTargetButton");
            SelectTargetsInModelButton = Find<System.Windows.Controls.Button>("SelectTargetsInModelButton");

            StatusLabel = Find<System.Windows.Controls.TextBlock>("StatusLabel");
            BusyIndicator = Find<System.Windows.Controls.ProgressBar>("BusyIndicator");
            ReviewMatchesButton = Find<System.Windows.Controls.Button>("ReviewMatchesButton");
            ExportCsvButton = Find<System.Windows.Controls.Button>("ExportCsvButton");
            OpenHtmlReportButton = Find<System.Windows.Controls.Button>("OpenHtmlReportButton");
            RefreshButton = Find<System.Windows.Controls.Button>("RefreshButton");
            SyncButton = Find<System.Windows.Controls.Button>("SyncButton");
            CloseButton = Find<System.Windows.Controls.Button>("CloseButton");
        }

        /// <summary>
        /// Restores the saved size only when both stored values reach the minimum. For example, a
        /// stored width of 750 keeps the XAML default size. Invariant culture lets a stored string
        /// such as "1200.5" parse the same way on every locale. Any read or conversion failure is
        /// swallowed and the default size stays.
        /// </summary>
        private void LoadWindowDimensions()
        {
            try
            {
                var cachedWidthObj = ViewModel.ConfigManager.GetUiState("window_width", 1000);
                var cachedHeightObj = ViewModel.ConfigManager.GetUiState("window_height", 700);

                double savedWidth = Convert.ToDouble(cachedWidthObj ?? 1000, CultureInfo.InvariantCulture);
                double savedHeight = Convert.ToDouble(cachedHeightObj ?? 700, CultureInfo.InvariantCulture);

                if (savedWidth >= 800 && savedHeight >= 600)
                {
                    Width = savedWidth;
                    Height = savedHeight;
                }
            }
            catch { }
        }

        /// <summary>
        /// Values are cast to int before storing, so a width of 1024.7 is saved as 1024. Sizes
        /// below 800 by 600 are never written, which matches the restore check. Storage errors are
        /// ignored.
        /// </summary>
        private void SaveWindowDimensions()
        {
            try
            {
                if (Width >= 800 && Height >= 600)
                {
                    ViewModel.ConfigManager.SetUiState("window_width", (int)Width);
                    ViewModel.ConfigManager.SetUiState("window_height", (int)Height);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each control is wired only if it was bound, so a missing named element leaves that
        /// feature inert instead of throwing.
        /// </summary>
        private void SetupEventHandlers()
        {
            if (AvailableRoomsListBox != null)
                AvailableRoomsListBox.MouseDoubleClick += on_available_room_double_click;

            if (SourceRoomsListBox != null)
                SourceRoomsListBox.SelectionChanged += on_room_selection_changed;

            if (TargetRoomsListBox != null)
                TargetRoomsListBox.SelectionChanged += on_room_selection_changed;

            ViewModel.PropertyChanged += on_viewmodel_property_changed;
            // Removes the view model subscription when the window closes, so the view model's
            // event no longer holds a reference to the closed window.
            Closed += (_, _) => { ViewModel.PropertyChanged -= on_viewmodel_property_changed; };

            if (AddSourceButton != null) AddSourceButton.Click += add_source_room;
            if (PickSourceButton != null) PickSourceButton.Click += pick_source_room;
            if (RemoveSourceButton != null) RemoveSourceButton.Click += remove_source_room;
            if (ReviewMatchesButton != null) ReviewMatchesButton.Click += find_similar_rooms;
            if (AddTargetButton != null) AddTargetButton.Click += add_target_room_from_model;
            if (AddSelectedTargetButton != null) AddSelectedTargetButton.Click += add_target_from_selected_elements;
            if (RemoveTargetButton != null) RemoveTargetButton.Click += remove_target_room;
            if (SelectTargetsInModelButton != null) SelectTargetsInModelButton.Click += select_targets_in_model_click;
            if (ParametersListBox != null) ParametersListBox.SelectionChanged += parameters_selection_changed;
            if (ExportCsvButton != null) ExportCsvButton.Click += export_csv_click;
            if (OpenHtmlReportButton != null) OpenHtmlReportButton.Click += open_html_report_click;
            if (RefreshButton != null) RefreshButton.Click += refresh_data;
            if (SyncButton != null) SyncButton.Click += synchronize_parameters;
            if (CloseButton != null) CloseButton.Click += close_window;

            SizeChanged += on_window_size_changed;
            Closing += on_window_closing;
        }

        /// <summary>
        /// A Remove button is enabled only while its list has at least one selected item; a null
        /// list counts as zero and disables it.
        /// </summary>
        private void UpdateSelectionButtons()
        {
            if (RemoveSourceButton != null)
                RemoveSourceButton.IsEnabled = (SourceRoomsListBox?.SelectedItems.Count ?? 0) > 0;

            if (RemoveTargetButton != null)
                RemoveTargetButton.IsEnabled = (TargetRoomsListBox?.SelectedItems.Count ?? 0) > 0;
        }

        private void on_room_selection_changed(object sender, WindowsSelectionChangedEventArgs e)
        {
            UpdateSelectionButtons();
        }

        /// <summary>
        /// Reacts only to IsProcessing. While it is true, the workspace grid and the Review, Sync
        /// and Refresh buttons are disabled; Export, HTML report and Close are not touched here.
        /// </summary>
        private void on_viewmodel_property_changed(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RoomSyncViewModel.IsProcessing)) return;
            var isAvailable = !ViewModel.IsProcessing;
            if (SyncWorkspace != null) SyncWorkspace.IsEnabled = isAvailable;
            if (ReviewMatchesButton != null) ReviewMatchesButton.IsEnabled = isAvailable;
            if (SyncButton != null) SyncButton.IsEnabled = isAvailable;
            if (RefreshButton != null) RefreshButton.IsEnabled = isAvailable;
        }

        /// <summary>
        /// Double-click moves one room into the sources. A non-room item or a room that is already
        /// a source is ignored. The room leaves the targets first, so it is never in both lists.
        /// Its score is reset to 0 and matching runs again at once, unlike add_source_room, which
        /// leaves matching to the Review matches button.
        /// </summary>
        private void on_available_room_double_click(object sender, WindowsMouseButtonEventArgs e)
        {
            if (AvailableRoomsListBox?.SelectedItem is not RoomSyncData data || ViewModel.SourceRooms.Contains(data)) return;
            ViewModel.TargetRooms.Remove(data);
            ViewModel.SourceRooms.Add(data);
            data.SimilarityScore = 0;
            ViewModel.RefreshAvailableParameters();
            SyncParameterSelectionControl();
            ViewModel.FindSimilarRooms();
            RefreshCounts();
        }

        /// <summary>
        /// Rewrites the labels and group headers from the view model counts, for example "3.
        /// Parameters to Synchronize (2 selected)". Call it after any collection change, because
        /// these texts are not bound.
        /// </summary>
        public void RefreshCounts()
        {
            if (AvailableRoomsLabel != null) AvailableRoomsLabel.Text = $"Available placed rooms ({ViewModel.Rooms.Count}):";
            if (SelectedSourcesLabel != null) SelectedSourcesLabel.Text = $"Selected source rooms ({ViewModel.SourceRooms.Count}):";
            if (ParametersGroup != null) ParametersGroup.Header = $"3. Parameters to Synchronize ({ViewModel.SelectedParameters.Count} selected)";
            if (TargetRoomsGroup != null) TargetRoomsGroup.Header = $"4. Reviewed Target Rooms ({ViewModel.TargetRooms.Count})";
        }

        /// <summary>
        /// Copies the view model's parameter selection into the list box. The SelectionChanged
        /// handler is detached first, because parameters_selection_changed would otherwise run for
        /// each programmatic change, rebuild SelectedParameters from a half-filled list and save
        /// settings. Items match by their (Name, Guid) key rather than by reference. So a choice
        /// rebuilt by RefreshAvailableParameters with key ("Finish", g) is still selected when
        /// SelectedParameters holds an older object with the same key. The finally block reattaches
        /// the handler even if the update throws.
        /// </summary>
        public void SyncParameterSelectionControl()
        {
            if (ParametersListBox == null) return;
            ParametersListBox.SelectionChanged -= parameters_selection_changed;
            try
            {
                ParametersListBox.SelectedItems.Clear();
                var selected = new HashSet<(string Name, string Guid)>(ViewModel.SelectedParameters.Select(p => p.Key));
                foreach (var item in ViewModel.AvailableParameters)
                {
                    if (selected.Contains(item.Key)) ParametersListBox.SelectedItems.Add(item);
                }
            }
            finally
            {
                ParametersListBox.SelectionChanged += parameters_selection_changed;
            }
        }

        // COMMAND PROXY METHODS
        public void add_source_room(object sender, WindowsRoutedEventArgs e)
        {
            if (AvailableRoomsListBox == null) return;
            // The selection is copied to a list so the loop does not iterate the live
            // SelectedItems collection while the source and target collections change.
            var selected = AvailableRoomsListBox.SelectedItems.OfType<RoomSyncData>().ToList();
            if (selected.Count == 0) { ViewModel.StatusMessage = "Select one or more available rooms to add as sources."; return; }
            int added = 0;
            foreach (var room in selected)
            {
                // A room that was a target is removed from the targets so it cannot be both source
                // and target.
                if (ViewModel.TargetRooms.Contains(room)) ViewModel.TargetRooms.Remove(room);
                // Only newly added sources are counted. Selecting three rooms when one is already
                // a source reports "Added 2".
                if (!ViewModel.SourceRooms.Contains(room)) { ViewModel.SourceRooms.Add(room); added++; }
            }
            ViewModel.RefreshAvailableParameters();
            SyncParameterSelectionControl();
            ViewModel.StatusMessage = $"Added {added} source room(s). Click Review matches before synchronizing.";
            RefreshCounts();
        }

        /// <summary>
        /// Hides the window while the user picks a source in the Revit model. The finally block
        /// shows and activates it again even if the pick fails or is cancelled.
        /// </summary>
        public void pick_source_room(object sender, WindowsRoutedEventArgs e)
        {
            Hide();
            try { ViewModel.AddSourceRoomFromModel(); SyncParameterSelectionControl(); RefreshCounts(); }
            finally { Show(); Activate(); }
        }

        public void remove_source_room(object sender, WindowsRoutedEventArgs e)
        {
            if (SourceRoomsListBox == null) return;
            // Snapshot of the selection, because RemoveSourceRoom changes collections the list box
            // is bound to.
            var selected = SourceRoomsListBox.SelectedItems.OfType<RoomSyncData>().ToList();
            if (selected.Count == 0) { ViewModel.StatusMessage = "Select one or more source rooms to remove."; return; }
            foreach (var room in selected) ViewModel.RemoveSourceRoom(room);
            // Resynced because removing sources can change which parameters are available and
            // selected.
            SyncParameterSelectionControl();
            RefreshCounts();
        }

        /// <summary>
        /// Re-runs matching against the current sources; the view model fills TargetRooms, and this
        /// method only updates the counts.
        /// </summary>
        public void find_similar_rooms(object sender, WindowsRoutedEventArgs e)
        {
            ViewModel.FindSimilarRooms();
            RefreshCounts();
        }

        /// <summary>
        /// Same hide, pick and restore pattern as pick_source_room, for adding a target room from
        /// the model.
        /// </summary>
        public void add_target_room_from_model(object sender, WindowsRoutedEventArgs e)
        {
            Hide();
            try { ViewModel.AddTargetRoomFromModel(); RefreshCounts(); }
            finally { Show(); Activate(); }
        }

        /// <summary>
        /// Uses elements already selected in Revit, so the window stays visible.
        /// </summary>
        public void add_target_from_selected_elements(object sender, WindowsRoutedEventArgs e)
        {
            ViewModel.AddTargetFromSelectedElements();
            RefreshCounts();
        }

        public void remove_target_room(object sender, WindowsRoutedEventArgs e)
        {
            if (TargetRoomsListBox == null) return;
            var selected = TargetRoomsListBox.SelectedItems.OfType<RoomSyncData>().ToList();
            if (selected.Count == 0) { ViewModel.StatusMessage = "Select one or more target rooms to remove."; return; }
            foreach (var r in selected) ViewModel.RemoveTargetRoom(r);
            RefreshCounts();
        }

        /// <summary>
        /// Rebuilds SelectedParameters entirely from the list box on every change and saves
        /// settings each time, so the saved choice always equals what is shown.
        /// </summary>
        public void parameters_selection_changed(object sender, WindowsSelectionChangedEventArgs e)
        {
            if (ParametersListBox == null) return;
            ViewModel.SelectedParameters.Clear();
            foreach (var item in ParametersListBox.SelectedItems.OfType<ParameterChoice>()) ViewModel.SelectedParameters.Add(item);
            ViewModel.SaveCurrentSettings();
            RefreshCounts();
        }

        /// <summary>
        /// Reloads the view model data and then resyncs the parameter list, because reloading can
        /// replace the available parameter objects.
        /// </summary>
        public void refresh_data(object sender, WindowsRoutedEventArgs e)
        {
            ViewModel.InitializeData();
            SyncParameterSelectionControl();
            RefreshCounts();
        }

        public void select_targets_in_model_click(object sender, WindowsRoutedEventArgs e)
        {
            try
            {
                // Uses the rows selected in the list; with none selected, every reviewed target is
                // used.
                var selectedRooms = TargetRoomsListBox?.SelectedItems.OfType<RoomSyncData>().ToList() ?? new List<RoomSyncData>();
                if (selectedRooms.Count == 0) selectedRooms = ViewModel.TargetRooms.ToList();
                if (selectedRooms.Count == 0) { ViewModel.StatusMessage = "No reviewed target rooms to select in the model."; return; }

                // Rooms without a room or Id are skipped. SetElementIds then replaces the current
                // Revit selection with the remaining ids.
                var ids = selectedRooms.Where(r => r.Room?.Id != null).Select(r => r.Room.Id).ToList();
                if (ids.Count == 0 || UiDoc?.Selection == null) { ViewModel.StatusMessage = "Target room element IDs are unavailable."; return; }

                UiDoc.Selection.SetElementIds(ids);
                ViewModel.StatusMessage = $"Selected {ids.Count} target room(s) in the Revit viewport.";
            }
            catch (Exception ex)
            {
                ViewModel.StatusMessage = "Could not select target rooms in model: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes one row per reviewed target, with seven fixed columns and then one column per
        /// selected parameter in selection order. A blank path means the file dialog was cancelled,
        /// and the method returns without a status change.
        /// </summary>
        public void export_csv_click(object sender, WindowsRoutedEventArgs e)
        {
            try
            {
                var targetRooms = ViewModel.TargetRooms.ToList();
                if (targetRooms.Count == 0) { ViewModel.StatusMessage = "No reviewed target rooms to export. Click 'Review matches' first."; return; }
                var path = ReportExport.PickExportFile("csv", "RoomParameterSync_Report.csv", "Save Room Parameter Synchronization Report", "CSV Files (*.csv)|*.csv", "room_sync");
                if (string.IsNullOrWhiteSpace(path)) return;

                var selectedParameters = ViewModel.SelectedParameters.ToList();
                var exportColumns = new List<string> { "Target Room ID", "Target Number", "Target Name", "Level", "Context", "Reviewed Source", "Similarity %" };
                foreach (var p in selectedParameters) exportColumns.Add(p.Name);

                var rows = new List<List<object>>();
                foreach (var data in targetRooms)
                {
                    // Similarity is stored as a fraction and shown as a whole percent. For
                    // example, 0.834 gives 83.4, formatted as "83%".
                    var row = new List<object> { Ids.Text(data.Room.Id), data.RoomNumber, data.RoomName, data.LevelName, data.ContextLabel, data.ReviewedSourceLabel, $"{data.SimilarityScore * 100:F0}%" };
                    // A parameter missing from the room's map, or with a null value, is written as
                    // an empty string, so every row keeps the header's column count.
                    foreach (var p in selectedParameters) { data.ParametersMap.TryGetValue(p.Key, out var val); row.Add(val ?? string.Empty); }
                    rows.Add(row);
                }
                ReportExport.WriteCsvUtf8Bom(path, exportColumns, rows);
                ViewModel.StatusMessage = $"Exported {rows.Count} target room row(s) to {Path.GetFileName(path)}";
            }
            catch (Exception ex) { ViewModel.StatusMessage = "CSV export failed: " + ex.Message; }
        }

        /// <summary>
        /// Builds an Excel report in which each selected parameter gets a Source column and a
        /// Target column. The Source value comes from the room returned by GetReviewedSourceRoom
        /// for that target. Rows are dictionaries keyed by the exact column text with ordinal
        /// comparison, so the keys written here must equal the names added to exportColumns.
        /// </summary>
        public void export_xlsx_click(object sender, WindowsRoutedEventArgs e)
        {
            try
            {
                var targetRooms = ViewModel.TargetRooms.ToList();
                if (targetRooms.Count == 0) { ViewModel.StatusMessage = "Dışa aktarılacak incelenmiş hedef oda yok. Önce 'Eşleşmeleri İncele' çalıştırın."; return; }
                var path = ReportExport.PickExportFile("xlsx", "RoomParameterSync_Report.xlsx", "Oda Parametre Senkronizasyon Excel Raporu Kaydet", "Excel Files (*.xlsx)|*.xlsx", "room_sync");
                if (string.IsNullOrWhiteSpace(path)) return;

                var selectedParameters = ViewModel.SelectedParameters.ToList();
                var exportColumns = new List<string> { "Target Room ID", "Target Number", "Target Name", "Level", "Context", "Reviewed Source", "Similarity %" };
                foreach (var p in selectedParameters) { exportColumns.Add(p.Name + " (Source)"); exportColumns.Add(p.Name + " (Target)"); }

                var rows = new List<IDictionary<string, object>>();
                foreach (var data in targetRooms)
                {
                    var source = ViewModel.GetReviewedSourceRoom(data);
                    var row = new Dictionary<string, object>(StringComparer.Ordinal){ ["Target Room ID"] = Ids.Text(data.Room.Id), ["Target Number"] = data.RoomNumber, ["Target Name"] = data.RoomName, ["Level"] = data.LevelName, ["Context"] = data.ContextLabel, ["Reviewed Source"] = data.ReviewedSourceLabel, ["Similarity %"] = $"{data.SimilarityScore * 100:F0}%" };
                    foreach (var p in selectedParameters)
                    {
                        var sourceValue = string.Empty;
                        // The source value stays empty when there is no reviewed source, the key
                        // is missing or the value is null; otherwise it is converted with
                        // TurkishText.ToUnicode.
                        if (source != null && source.ParametersMap.TryGetValue(p.Key, out var sObj) && sObj != null) sourceValue = Veltavex.Shared.Core.TurkishText.ToUnicode(sObj, true);
                        data.ParametersMap.TryGetValue(p.Key, out var tObj);
                        row[p.Name + " (Source)"] = sourceValue; row[p.Name + " (Target)"] = tObj != null ? Veltavex.Shared.Core.TurkishText.ToUnicode(tObj, true) : string.Empty;
                    }
                    rows.Add(row);
                }
                ReportExport.ExportReport(exportColumns, rows, path, "Excel", null, "Room Parameter Sync", null, null);
                ViewModel.StatusMessage = $"{rows.Count} hedef oda satırı Excel (.xlsx) olarak dışa aktarıldı: {Path.GetFileName(path)}";
            }
            catch (Exception ex) { ViewModel.StatusMessage = "Excel dışa aktarım hatası: " + ex.Message; }
        }

        /// <summary>
        /// Runs the full room sync pass through RoomParameterSynchronizerService with fixed
        /// arguments. Actions coming back from the report are sent to a
        /// RoomParameterSynchronizerStudio bound to this window, together with the launch context.
        /// </summary>
        public void open_html_report_click(object sender, WindowsRoutedEventArgs e)
        {
            try
            {
                var handler = new RoomParameterSynchronizerStudio(this);
                RoomParameterSynchronizerService.RunFullRoomSyncIntelligencePass(Doc, null, null, null, 0.65, true, null, this, UiDoc, (Func<string, IDictionary<string, object>, string>)((action, payload) => handler.ExecuteStudioAction(_ctx, action, payload)), null, null);
                ViewModel.StatusMessage = "İnteraktif HTML Raporu açıldı.";
            }
            catch (Exception ex) { ViewModel.StatusMessage = "HTML rapor oluşturulamadı: " + ex.Message; }
        }

        /// <summary>
        /// Reset to false at the start of every run, so a cancelled run reads as not succeeded.
        /// </summary>
        public bool LastSynchronizationSucceeded { get; private set; }

        /// <summary>
        /// Chooses targets in this order: rows selected in the list, then WebViewSelectedTargetIds,
        /// then all reviewed targets after confirmation. The studio confirms through
        /// ConfirmAllTargetsFromStudio; otherwise the user answers a Yes/No prompt. When there are
        /// no reviewed targets at all, no prompt is shown and the empty list goes straight to
        /// SynchronizeParameters.
        /// </summary>
        public void synchronize_parameters(object sender, WindowsRoutedEventArgs e)
        {
            LastSynchronizationSucceeded = false;
            var selectedTargets = TargetRoomsListBox?.SelectedItems.OfType<RoomSyncData>().ToList() ?? new List<RoomSyncData>();
            if (selectedTargets.Count == 0 && WebViewSelectedTargetIds != null && WebViewSelectedTargetIds.Count > 0)
            {
                // Null and empty ids are dropped before matching, and comparison is ordinal
                // against the text form of each room Id.
                var wvIds = new HashSet<string>(WebViewSelectedTargetIds.Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
                selectedTargets = ViewModel.TargetRooms.Where(r => r.Room?.Id != null && wvIds.Contains(Ids.Text(r.Room.Id))).ToList();
            }
            if (selectedTargets.Count == 0)
            {
                selectedTargets = ViewModel.TargetRooms.ToList();
                if (selectedTargets.Count > 0)
                {
                    if (FromWebViewStudio)
                    {
                        if (!ConfirmAllTargetsFromStudio)
                        {
                            ViewModel.StatusMessage = $"Synchronization cancelled: Select target room rows in the table or check the confirmation box to synchronize all {selectedTargets.Count} reviewed target room(s).";
                            return;
                        }
                    }
                    else if (System.Windows.MessageBox.Show($"No target rooms are selected in the list.\n\nSynchronize all {selectedTargets.Count} reviewed target room(s)?", "Confirm Target Rooms", WindowsMessageBoxButton.YesNo, WindowsMessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    {
                        ViewModel.StatusMessage = "Synchronization cancelled.";
                        return;
                    }
                }
            }

            var success = ViewModel.SynchronizeParameters(selectedTargets);
            LastSynchronizationSucceeded = success;
            RefreshCounts();
            // The studio reads the result from LastSynchronizationSucceeded and the status text,
            // so the result dialogs appear only for desktop use.
            if (!FromWebViewStudio)
            {
                if (success) System.Windows.MessageBox.Show(ViewModel.StatusMessage, "Synchronization Complete", WindowsMessageBoxButton.OK, WindowsMessageBoxImage.Information);
                else System.Windows.MessageBox.Show(ViewModel.StatusMessage, "Synchronization Failed", WindowsMessageBoxButton.OK, WindowsMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Saves size and settings before Close. on_window_closing then runs and saves the same
        /// values again.
        /// </summary>
        public void close_window(object sender, WindowsRoutedEventArgs e)
        {
            SaveWindowDimensions();
            ViewModel.SaveCurrentSettings();
            Close();
        }

        /// <summary>
        /// Saves on every resize that keeps the minimum size, so the last valid size is stored even
        /// if the close handlers do not run.
        /// </summary>
        private void on_window_size_changed(object sender, WindowsSizeChangedEventArgs e) { if (e.NewSize.Width >= 800 && e.NewSize.Height >= 600) SaveWindowDimensions(); }

        private void on_window_closing(object sender, WindowsCancelEventArgs e)
        {
            // While processing, the close is cancelled and CancelRequested is set, so the user
            // must close again after the view model stops. Otherwise size and settings are saved
            // as the window closes.
            if (ViewModel.IsProcessing) { e.Cancel = true; ViewModel.CancelRequested = true; ViewModel.StatusMessage = "Cancelling synchronization; waiting for rollback."; return; }
            SaveWindowDimensions(); ViewModel.SaveCurrentSettings();
        }
    }
}
