/*
 * Drives a Revit window that lists rooms' wall, floor and ceiling finish groups, matches them
 * against a chosen room schedule and then applies the resulting finish changes. On construction it
 * loads the saved column names, the room schedules, the project's finish type names and the finish
 * rows into the view model. Check Materials runs the schedule match and records a snapshot of the
 * schedule and column inputs. Update and the HTML report compare that snapshot with the current
 * inputs, so any later edit forces a new check first. Every action resolves the document through
 * CurrentDocument, which stops work once Revit's active document is no longer the one the window
 * opened on.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using static Autodesk.Revit.DB.BuiltInCategory;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace Veltavex.Tools.ChangeFinishes;

/// <summary>
/// Change Finishes window: matches a room finish schedule to the project's
/// wall, floor and ceiling finish types and applies the configured updates.
/// Business logic delegates to RoomFinishOperationService.
/// </summary>
public sealed class ChangeFinishesWindow : PyXamlWindow
{
    private readonly ToolLaunchContext _context;
    private readonly Document _document;
    /// <summary>
    /// JSON snapshot from ScheduleInputs, taken after a successful Check Materials. Update, its
    /// progress callback and the report compare it with a fresh snapshot to detect later changes.
    /// </summary>
    private string _reviewedInputs = "";
    /// <summary>
    /// True only between a successful Check Materials and the next edit of a mapping input. It is
    /// reset at the start of each check, so a failed check leaves it false.
    /// </summary>
    private bool _mappingValid;
    /// <summary>
    /// Set for the duration of Update_Click. Window_Closing reads it to refuse closing mid-update.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set by Window_Closing while an update runs. The cancel callback passed to
    /// ApplyConfiguredFinishUpdates returns this value.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Maps each trimmed, non-empty schedule name shown in the combo box to its schedule view, so a
    /// selected name can be turned back into the schedule element.
    /// </summary>
    private readonly Dictionary<string, ViewSchedule> _schedulesByName = new();

    public ChangeFinishesViewModel ViewModel { get; }
    public ChangeFinishesViewModel vm => ViewModel;

    public ChangeFinishesWindow(ToolLaunchContext context)
        : base("Tools/ChangeFinishes/ui.xaml", context?.MainWindowHandle)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _document = context.Doc ?? throw new InvalidOperationException("No active Revit document.");
        ViewModel = new ChangeFinishesViewModel();
        DataContext = ViewModel;
        // Loading runs inside the InitializingWindow scope. The change handlers below return early
        // while IsInitializing is set, so filling the text boxes does not clear _mappingValid.
        using (InitializingWindow()) InitializeColumnInputsAndData();
    }

    /// <summary>
    /// Controls are looked up by name on every access and may be null, which is why every use below
    /// is null-checked.
    /// </summary>
    public ComboBox? ScheduleComboBox => Find<ComboBox>("ScheduleComboBox");
    public TextBox? RoomNameParamTextBox => Find<TextBox>("RoomNameParamTextBox");
    public TextBox? WallCodeParamTextBox => Find<TextBox>("WallCodeParamTextBox");
    public TextBox? FloorCodeParamTextBox => Find<TextBox>("FloorCodeParamTextBox");
    public TextBox? CeilingCodeParamTextBox => Find<TextBox>("CeilingCodeParamTextBox");
    public TextBlock? StatusTextBlock => Find<TextBlock>("StatusTextBlock");
    public ProgressBar? ProgressBarControl => Find<ProgressBar>("ProgressBar");

    public DataGrid? WallsDataGrid => Find<DataGrid>("WallsDataGrid");
    public DataGrid? FloorsDataGrid => Find<DataGrid>("FloorsDataGrid");
    public DataGrid? CeilingsDataGrid => Find<DataGrid>("CeilingsDataGrid");
    public DataGrid? AllElementsDataGrid => Find<DataGrid>("AllElementsDataGrid");

    /// <summary>
    /// Returns the document captured at launch only if it is still valid and equal to the active UI
    /// document. Otherwise it throws, which aborts whichever action called it.
    /// </summary>
    private Document CurrentDocument()
    {
        var activeDocument = _context.UiApp?.ActiveUIDocument?.Document;
        if (!_document.IsValidObject || activeDocument is null || !_document.Equals(activeDocument))
            throw new InvalidOperationException("The active document changed. Reopen Change Finishes in the reviewed document.");
        return _document;
    }

    /// <summary>
    /// Builds the comparison key for the current inputs: the selected schedule's UniqueId, or null
    /// when the name is unknown or its view is no longer valid, plus the four column names trimmed,
    /// with null text as "". The order is room, wall, floor, ceiling. Two calls give equal strings
    /// only when the same schedule and identical column names are in place.
    /// </summary>
    private string ScheduleInputs()
    {
        var name = ScheduleComboBox?.SelectedItem as string ?? ViewModel.SelectedSchedule ?? "";
        string? uniqueId = _schedulesByName.TryGetValue(name, out var s) && s.IsValidObject
            ? s.UniqueId
            : null;
        var mapping = new[] { RoomNameParamTextBox?.Text, WallCodeParamTextBox?.Text, FloorCodeParamTextBox?.Text, CeilingCodeParamTextBox?.Text }
            .Select(v => (v ?? "").Trim())
            .ToList();
        return Json.Dumps(new object?[] { uniqueId, mapping });
    }

    private void InitializeColumnInputsAndData()
    {
        // Called without values, this reads the stored column settings. The keys used below must
        // exist in the returned dictionary.
        var mapping = FinishSelectionRules.LoadOrSaveFinishColumnSettings();
        if (RoomNameParamTextBox != null) RoomNameParamTextBox.Text = mapping["room_name_param"];
        if (WallCodeParamTextBox != null) WallCodeParamTextBox.Text = mapping["wall_code_param"];
        if (FloorCodeParamTextBox != null) FloorCodeParamTextBox.Text = mapping["floor_code_param"];
        if (CeilingCodeParamTextBox != null) CeilingCodeParamTextBox.Text = mapping["ceiling_code_param"];

        var doc = CurrentDocument();
        if (doc is null)
        {
            SetStatus("No active Revit document.");
            return;
        }

        _schedulesByName.Clear();
        ViewModel.Schedules.Clear();
        // Only non-empty trimmed names are kept. The combo box and the lookup dictionary therefore
        // share the same names.
        var schedules = RoomFinishOperationService.CollectRoomSchedules(doc);
        foreach (var s in schedules)
        {
            var name = (s.Name ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name)) continue;
            _schedulesByName[name] = s;
            ViewModel.Schedules.Add(name);
        }

        if (ScheduleComboBox != null)
        {
            ScheduleComboBox.ItemsSource = ViewModel.Schedules;
            // The first schedule is preselected so that Check Materials can run without the user
            // choosing one.
            if (ViewModel.Schedules.Count > 0)
            {
                ViewModel.SelectedSchedule = ViewModel.Schedules[0];
                ScheduleComboBox.SelectedIndex = 0;
            }
        }

        // Finish type names are grouped under the keys "Wall", "Floor" and "Ceiling". A missing
        // key leaves that category's list empty instead of failing.
        var projectTypes = RoomFinishOperationService.CollectProjectFinishTypeNames(doc);

        PopulateCollection(ViewModel.WallFinishes, projectTypes.TryGetValue("Wall", out var w) ? w : Array.Empty<string>());
        PopulateCollection(ViewModel.FloorFinishes, projectTypes.TryGetValue("Floor", out var f) ? f : Array.Empty<string>());
        PopulateCollection(ViewModel.CeilingFinishes, projectTypes.TryGetValue("Ceiling", out var c) ? c : Array.Empty<string>());

        var rows = RoomFinishOperationService.LoadRoomFinishRows(doc);
        ViewModel.SetMasterRows(rows);

        SetStatus($"Loaded {rows.Count} room/category/type groups.");
    }

    /// <summary>
    /// Refills the existing collection in place rather than replacing it, so bindings to that
    /// instance keep working.
    /// </summary>
    private static void PopulateCollection(ObservableCollection<string> target, IEnumerable<string> items)
    {
        target.Clear();
        foreach (var x in items) target.Add(x);
    }

    /// <summary>
    /// Reads the four column names, trims them and persists them. The fallback literals apply only
    /// when a text box or its text is null; an empty box stays empty. The returned tuple comes from
    /// the saved settings dictionary, not from the raw inputs.
    /// </summary>
    private (string roomParam, string wallParam, string floorParam, string ceilParam) ReadAndSaveColumnSettings()
    {
        var roomParam = RoomNameParamTextBox?.Text?.Trim() ?? "Name";
        var wallParam = WallCodeParamTextBox?.Text?.Trim() ?? "Duvar Tipi Kodu";
        var floorParam = FloorCodeParamTextBox?.Text?.Trim() ?? "Döşeme Tipi Kodu";
        var ceilParam = CeilingCodeParamTextBox?.Text?.Trim() ?? "Tavan Tipi Kodu";

        var result = FinishSelectionRules.LoadOrSaveFinishColumnSettings(roomParam, wallParam, floorParam, ceilParam, save: true);
        return (result["room_name_param"], result["wall_code_param"], result["floor_code_param"], result["ceiling_code_param"]);
    }

    /// <summary>
    /// Writes to both the view model and the text block, so the status shows even if the binding is
    /// not set up.
    /// </summary>
    private void SetStatus(string message)
    {
        ViewModel.StatusMessage = message;
        if (StatusTextBlock != null) StatusTextBlock.Text = message;
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsInitializing) return;
        if (sender is not DataGrid dg) return;

        var selectedRows = dg.SelectedItems.OfType<ChangeFinishesRow>().ToList();
        // Counts distinct element ids across all selected rows. For example, rows holding ids
        // {1,2} and {2,3} give 3.
        ViewModel.SelectedElementCount = selectedRows.SelectMany(ChangeFinishesStudio.ElementIds).Distinct().Count();
        if (selectedRows.Count == 0)
        {
            ViewModel.SelectedElementInfo = "No elements selected.";
            return;
        }

        var row = selectedRows[0];
        // A single row shows its room, category, element count, current type, schedule code and
        // target finish. Several rows show only the group count and the number of distinct rooms.
        ViewModel.SelectedElementInfo = selectedRows.Count == 1
            ? $"Room: {row.RoomNumber} {row.RoomName}\nCategory: {row.ElementType} ({ChangeFinishesStudio.ElementIds(row).Count()} elements)\nCurrent: {row.CurrentType}\nCode: {row.ScheduleCode}\nTarget: {row.SelectedFinish}"
            : $"{selectedRows.Count} finish groups selected across {selectedRows.Select(r => r.RoomId).Distinct().Count()} rooms.";
    }

    private void SelectInModel_Click(object sender, RoutedEventArgs e)
    {
        var selectedIds = CollectHighlightedOrAllElementIds();
        if (selectedIds.Count == 0)
        {
            Alerts.Info("Select one or more rows in the table first.", "Change Room Finishes", this);
            return;
        }

        // The document check is repeated on the Revit side, because the active document can change
        // between the click and the callback.
        _context.InvokeOnRevit(uiApp =>
        {
            var activeDocument = CurrentDocument();
            if (uiApp.ActiveUIDocument is null || !uiApp.ActiveUIDocument.Document.Equals(_document))
                throw new InvalidOperationException("The active document changed.");
            var count = RoomFinishOperationService.SelectElementsInModel(uiApp.ActiveUIDocument, selectedIds, zoomToSelection: true);
            SetStatus($"Selected {count} finish elements in Revit.");
        });
    }

    /// <summary>
    /// Gathers element ids from the selected rows of visible grids only. Each id is added once,
    /// keeping first-seen order.
    /// </summary>
    private List<long> CollectHighlightedOrAllElementIds()
    {
        var ids = new List<long>();
        foreach (var dgName in new[] { "WallsDataGrid", "FloorsDataGrid", "CeilingsDataGrid", "AllElementsDataGrid" })
        {
            if (Find<DataGrid>(dgName) is not { IsVisible: true } dg) continue;
            foreach (var row in dg.SelectedItems.OfType<ChangeFinishesRow>())
                foreach (var id in ChangeFinishesStudio.ElementIds(row))
                    if (!ids.Contains(id)) ids.Add(id);
        }
        return ids;
    }

    private void OpenHtmlReport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var doc = CurrentDocument();
            if (doc is null) return;

            var (roomParam, wallParam, floorParam, ceilParam) = ReadAndSaveColumnSettings();
            // The last argument tells the report whether the current rows reflect a check whose
            // inputs are still unchanged.
            var studio = new ChangeFinishesStudio(
                doc,
                ViewModel.MasterRows,
                ViewModel.SelectedSchedule,
                new Dictionary<string, string>
                {
                    ["room_name_param"] = roomParam,
                    ["wall_code_param"] = wallParam,
                    ["floor_code_param"] = floorParam,
                    ["ceiling_code_param"] = ceilParam,
                },
                _mappingValid && ScheduleInputs() == _reviewedInputs);
            var html = studio.RenderInitialHtml(_context);
            var window = StudioWebViewWindow.LaunchHtml(
                _context,
                html: html,
                title: "Solve Veltavex — Change Room Finishes",
                studioId: "solve.change_finishes",
                backend: studio
            );

            // When no WebView window is returned, the HTML goes to a fixed file in the temp
            // folder, overwritten on each use, and is opened through the shell.
            if (window == null)
            {
                // Fallback if WebView fails: open in the default browser
                var tempPath = Path.Combine(Path.GetTempPath(), "Veltavex_ChangeFinishes_Report.html");
                File.WriteAllText(tempPath, html, Encoding.UTF8);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Alerts.Error("Could not open HTML report: " + ex.Message, "Change Room Finishes", this);
        }
    }

    private void CheckMaterials_Click(object sender, RoutedEventArgs e)
    {
        // A document change is reported here on its own, before any schedule work starts.
        Document doc;
        try
        {
            doc = CurrentDocument();
        }
        catch (InvalidOperationException ex)
        {
            SetStatus("Check Materials failed: " + ex.Message);
            Alerts.Error(ex.Message, "Change Room Finishes", this);
            return;
        }
        if (doc is null) return;

        var selectedName = ScheduleComboBox?.SelectedItem as string ?? ViewModel.SelectedSchedule;
        // The selected name must still be in the lookup built at load time. Otherwise there is no
        // schedule to match against.
        if (string.IsNullOrWhiteSpace(selectedName) || !_schedulesByName.TryGetValue(selectedName, out var schedule))
        {
            Alerts.Warn("Please select a valid Room Finish Schedule first.", "Change Room Finishes", this);
            return;
        }

        try
        {
            VeltavexTheme.BeginWindowOperation(this, "Malzeme eşleşmeleri kontrol ediliyor...", 15);
            // Cleared before any work, so an exception part-way through leaves the mapping marked
            // invalid.
            _mappingValid = false;
            var (roomParam, wallParam, floorParam, ceilParam) = ReadAndSaveColumnSettings();
            // Rows are loaded here only if none were loaded at startup.
            if (ViewModel.MasterRows.Count == 0)
            {
                VeltavexTheme.UpdateWindowProgress(this, 40, 100, "Mahal ve kaplama grupları yükleniyor...", true);
                ViewModel.SetMasterRows(RoomFinishOperationService.LoadRoomFinishRows(doc));
            }
            VeltavexTheme.UpdateWindowProgress(this, 70, 100, "Schedule sütunları eşleştiriliyor...", true);
            RoomFinishOperationService.ApplyScheduleToFinishRows(doc, ViewModel.MasterRows, schedule, roomParam, wallParam, floorParam, ceilParam);
            // Validity and the snapshot are recorded only after the match succeeds. The snapshot
            // uses the inputs as they are now, after the column settings were saved.
            _mappingValid = true;
            _reviewedInputs = ScheduleInputs();
            ViewModel.RebuildFilteredCollections();
            // Items.Refresh makes the grids re-read the rows' current values.
            foreach (var name in new[] { "WallsDataGrid", "FloorsDataGrid", "CeilingsDataGrid", "AllElementsDataGrid" })
                Find<DataGrid>(name)?.Items.Refresh();

            // The status reports the plan's count of rows to change and its count of unresolved
            // rows.
            var plan = FinishSelectionRules.SummarizeChangeFinishesPlan(ViewModel.MasterRows);
            var status = $"Matched '{selectedName}': {plan["changed_count"]} to update, {plan["unresolved_count"]} unresolved.";
            SetStatus(status);
            VeltavexTheme.CompleteWindowProgress(this, status);
        }
        catch (Exception ex)
        {
            SetStatus("Check Materials failed: " + ex.Message);
            VeltavexTheme.SetWindowProgressError(this, ex.Message);
            Alerts.Error(ex.Message, "Change Room Finishes — Schedule Error", this);
        }
    }
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.MasterRows.Count == 0)
        {
            Alerts.Info("No room finish elements are loaded.", "Change Room Finishes", this);
            return;
        }

        // Pending cell edits and then row edits are committed first, so a value still being typed
        // into a grid is part of MasterRows before the checks and the update.
        foreach (var dgName in new[] { "WallsDataGrid", "FloorsDataGrid", "CeilingsDataGrid", "AllElementsDataGrid" })
        {
            Find<DataGrid>(dgName)?.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            Find<DataGrid>(dgName)?.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }

        // Updates are refused unless Check Materials succeeded and neither the schedule nor any
        // column name has changed since.
        if (!_mappingValid || ScheduleInputs() != _reviewedInputs)
        {
            Alerts.Warn("Schedule or columns changed. Run Check Materials before updating configured rows.", "Change Room Finishes", this);
            return;
        }
        ReadAndSaveColumnSettings();
        _running = true;
        _cancelRequested = false;
        if (ProgressBarControl != null)
        {
            ProgressBarControl.Visibility = Visibility.Visible;
            ProgressBarControl.Minimum = 0;
            // The maximum is kept at least 1 so the bar never gets an empty range. The progress
            // callback later resets it from the reported total.
            ProgressBarControl.Maximum = Math.Max(1, ViewModel.MasterRows.Count);
            ProgressBarControl.Value = 0;
        }

        try
        {
            VeltavexTheme.BeginWindowOperation(this, "Kaplama güncellemeleri uygulanıyor...", 10);
            _context.InvokeOnRevit(uiApp =>
            {
                var sessionDocument = CurrentDocument();
                if (uiApp.ActiveUIDocument is null || !sessionDocument.Equals(uiApp.ActiveUIDocument.Document))
                    throw new InvalidOperationException("The active document changed.");

                var result = RoomFinishOperationService.ApplyConfiguredFinishUpdates(
                    sessionDocument,
                    ViewModel.MasterRows,
                    () => _cancelRequested,
                    (done, total) =>
                    {
                        if (ProgressBarControl != null)
                        {
                            ProgressBarControl.Maximum = Math.Max(1, total);
                            ProgressBarControl.Value = done;
                        }
                        VeltavexTheme.UpdateWindowProgress(this, done, Math.Max(1, total), $"Kaplama grupları güncelleniyor ({done}/{total})...");
                        // An empty invoke at Background priority lets queued higher-priority UI
                        // work, such as rendering and input, run. This lets the bar repaint and a
                        // close request set _cancelRequested mid-update.
                        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                        // The inputs are rechecked after each progress step. An edit made while
                        // the UI was pumped stops the update with an exception.
                        if (!_mappingValid || ScheduleInputs() != _reviewedInputs)
                            throw new InvalidOperationException("Schedule inputs changed during update; review and retry.");
                    });

                // A missing or null updated_count is shown as 0. Otherwise the value is parsed
                // with the invariant culture.
                var updated = result.TryGetValue("updated_count", out var countText) && countText != null
                    ? Convert.ToInt32(countText, System.Globalization.CultureInfo.InvariantCulture) : 0;

                ViewModel.RebuildFilteredCollections();
                foreach (var name in new[] { "WallsDataGrid", "FloorsDataGrid", "CeilingsDataGrid", "AllElementsDataGrid" })
                    Find<DataGrid>(name)?.Items.Refresh();

                var status = $"Updated {updated} finish element(s) across loaded rooms.";
                SetStatus(status);
                VeltavexTheme.CompleteWindowProgress(this, status, updated, updated);
                Alerts.Info($"Successfully updated {updated} finish element(s).", "Change Room Finishes", this);
            });
        }
        catch (Exception ex)
        {
            // Exceptions reaching this handler are turned into one message shown in the status,
            // the progress area and an error box.
            var message = Transactions.OperationFailureMessage(ex);
            SetStatus(message);
            VeltavexTheme.SetWindowProgressError(this, message);
            Alerts.Error(message, "Change Room Finishes — Update Failed", this);
        }
        finally
        {
            // Always cleared, so closing the window is allowed again whether the update finished,
            // failed or was cancelled.
            _running = false;
            if (ProgressBarControl != null)
            {
                ProgressBarControl.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Any edit to a column name after loading invalidates the last check, so Update requires Check
    /// Materials again.
    /// </summary>
    private void MappingInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitializing) _mappingValid = false;
    }

    /// <summary>
    /// Changing the selected schedule invalidates the last check in the same way as editing a
    /// column name.
    /// </summary>
    private void MappingInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitializing) _mappingValid = false;
    }

    /// <summary>
    /// While an update runs, the close is refused and cancellation is requested instead. The user
    /// must close again after the update ends.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs args)
    {
        if (_running)
        {
            _cancelRequested = true;
            args.Cancel = true;
            SetStatus("Cancelling the active update...");
        }
    }
}
