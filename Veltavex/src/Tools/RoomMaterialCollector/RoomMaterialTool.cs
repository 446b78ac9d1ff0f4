/*
 * Collects room materials from a Revit project and reports them through one of two front ends. The
 * tool entry point registers a studio handler and tries the WebView studio first, falling back to
 * the classic dialog. The dialog keeps the scope, levels, measure options and output format in a
 * per-user config section, resolves rooms through RoomMaterialService, and builds a report
 * dictionary. That report is written as Excel XML or CSV and then rendered as an HTML report.
 * Selection mode and format travel between config and controls as ComboBox indexes mapped to fixed
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Core;
namespace Veltavex.Tools.RoomMaterialCollector;

[Veltavex.Shared.Tools.VeltavexTool("solve.room_materials")]
public sealed class RoomMaterialTool : IVeltavexTool
{
    public string ToolId => "solve.room_materials";

    /// <summary>
    /// Shift-click passes true to force the studio; otherwise null leaves the choice to
    /// ToolRegistry. The studio is registered with the router before launch so it can route
    /// messages under both keys.
    /// </summary>
    public Result Execute(ToolLaunchContext context)
    {
        if (context?.Doc == null) { Alerts.Show("Open a project document before running this command.", "Room Material Collector", true); return Result.Failed; }
        RoomMaterialStudio studio = new RoomMaterialStudio();
        StudioRouter.RegisterHandler(studio, "room_materials", "solve.room_materials");
        // A null return from Launch counts as a failed studio launch and drops through to the
        // classic dialog.
        if (ToolRegistry.ShouldLaunchWebViewStudio(context.IsShiftClick ? (bool?)true : null)
            && Veltavex.Shared.Studio.StudioWebViewWindow.Launch(
                context, studio, "Oda Malzeme & CSI MasterFormat Raporu — Studio",
                fallback: () => LaunchClassic(context)) != null) return Result.Succeeded;
        return LaunchClassic(context);
    }

    public Result LaunchClassic(ToolLaunchContext context)
    {
        if (context?.Doc == null) { Alerts.Show("Open a project document before running this command.", "Room Material Collector", true); return Result.Failed; }
        // The current Revit selection is handed over as a snapshot; the window filters it again.
        var window = new RoomMaterialWindow(context.Doc, context.UiDoc, context.UiDoc?.Selection?.GetElementIds(),
            context.MainWindowHandle);
        window.ShowDialog();
        return Result.Succeeded;
    }

    /// <summary>
    /// Explicit interface members discard the Result so the registry can call either front end
    /// directly.
    /// </summary>
    void IVeltavexTool.LaunchClassic(ToolLaunchContext context) => LaunchClassic(context);
    void IVeltavexTool.LaunchStudio(ToolLaunchContext context) => Execute(context);
}

/// <summary>Level row for the ComboBox/ListBox binding.</summary>
public sealed class RoomMaterialLevelChoice
{
    public Level Level { get; }
    public ElementId Id { get; }
    public string Name { get; }
    public bool IsSelected { get; set; }

    /// <summary>
    /// Name goes through ToUnicode once here, so bound lists show the converted text rather than
    /// the raw level name.
    /// </summary>
    public RoomMaterialLevelChoice(Level level, bool isSelected = false)
    {
        Level = level ?? throw new ArgumentNullException(nameof(level));
        Id = level.Id;
        Name = level.Name.ToUnicode();
        IsSelected = isSelected;
    }
}

/// <summary>Window for the Room Material Collector.</summary>
public sealed class RoomMaterialWindow : PyXamlWindow
{
    private const string ConfigSectionName = "room_material_collector";
    private const string WindowTitleText = "Room Material Collector";

    private readonly Document _doc;
    private readonly UIDocument _uidoc;
    private readonly List<ElementId> _selectedIds;
    private readonly List<RoomMaterialLevelChoice> _levelItems = new();

    /// <summary>
    /// Controls are looked up by XAML name on each access instead of being cached in fields.
    /// </summary>
    private System.Windows.Controls.ComboBox ModeBox => Find<System.Windows.Controls.ComboBox>("selectionMethodComboBox");
    private System.Windows.Controls.ComboBox FormatBox => Find<System.Windows.Controls.ComboBox>("exportFormatComboBox");
    private System.Windows.Controls.ListBox LevelsBox => Find<System.Windows.Controls.ListBox>("levelListBox");
    private System.Windows.Controls.CheckBox _cbArea => Find<System.Windows.Controls.CheckBox>("includeAreaCheckBox");
    private System.Windows.Controls.CheckBox _cbVolume => Find<System.Windows.Controls.CheckBox>("includeVolumeCheckBox");
    private System.Windows.Controls.CheckBox _cbMaterials => Find<System.Windows.Controls.CheckBox>("includeMaterialsCheckBox");
    /// <summary>
    /// Nullable alias for the materials box, so element detail is always requested together with
    /// material detail.
    /// </summary>
    private System.Windows.Controls.CheckBox? _cbElements => _cbMaterials; // Element detail now bundled with Materials.
    private System.Windows.Controls.Button _btnExport => Find<System.Windows.Controls.Button>("exportButton");
    public Dictionary<string, object>? LastReport { get; private set; }

    public RoomMaterialWindow(Document doc, UIDocument? uidoc = null, IEnumerable<ElementId>? selectedIds = null, nint? ownerHandle = null)
        : base("Tools/RoomMaterialCollector/ui.xaml", ownerHandle)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _uidoc = uidoc!;
        // Null and invalid ids are dropped. An explicitly passed list that filters down to empty
        // stays empty and does not fall back to the live selection; only a null argument does.
        _selectedIds = selectedIds?.Where(id => id != null && id != ElementId.InvalidElementId).ToList()
            ?? _uidoc?.Selection?.GetElementIds()?.ToList()
            ?? new List<ElementId>();

        // Inside this scope IsInitializing is set, so selection changes raised while levels and
        // saved settings load do not run RefreshSummary early.
        using (InitializingWindow())
        {
            PopulateLevels();
            LoadConfig();
        }
        ModeBox.SelectionChanged += (_, _) => RefreshSummary();
        LevelsBox.SelectionChanged += (_, _) => RefreshSummary();
        _btnExport.Click += export_click;
        Find<System.Windows.Controls.Button>("previewRoomsButton").Click += preview_rooms_click;
        Find<System.Windows.Controls.Button>("openHtmlReportButton").Click += open_html_report_click;
        // Runs once after setup so the level list's enabled state matches the restored mode.
        RefreshSummary();
    }

    private void PopulateLevels()
    {
        LevelsBox.ItemsSource = RoomMaterialService.GetLevels(_doc);
        LevelsBox.DisplayMemberPath = nameof(RoomMaterialLevelChoice.Name);
    }

    private void LoadConfig()
    {
        UserConfig.ConfigManager cfg = UserConfig.GetSection(ConfigSectionName);
        string mode = cfg.GetString("mode", "Selected Rooms");
        // Index mapping shared with GetMode: 0 Selected Rooms, 1 All Rooms, 2 By Level. Any
        // unrecognised stored string falls to index 0.
        ModeBox.SelectedIndex = mode == "By Level" ? 2 : mode == "All Rooms" ? 1 : 0;
        _cbArea.IsChecked = cfg.GetBool("include_area", false);
        _cbVolume.IsChecked = cfg.GetBool("include_volume", false);
        _cbMaterials.IsChecked = cfg.GetBool("include_materials", true);
        // Index 0 is CSV and 1 is Excel; any stored value other than "csv" selects Excel, which
        // matches the default.
        FormatBox.SelectedIndex = cfg.GetString("format", "excel") == "csv" ? 0 : 1;
        // Saved ids are a comma-joined list of id text. An empty setting yields a set holding one
        // empty string, which matches no level.
        var saved = new HashSet<string>(cfg.GetString("level_ids", "").Split(','));
        foreach (Level level in LevelsBox.Items.OfType<Level>())
            if (saved.Contains(level.Id.Text())) LevelsBox.SelectedItems.Add(level);
    }

    private void SaveConfig()
    {
        UserConfig.ConfigManager cfg = UserConfig.GetSection(ConfigSectionName);
        cfg.Set("mode", GetMode());
        // Written only from export_click, and only after the scope has been checked to yield
        // rooms. A cancelled or failed scope therefore never overwrites the saved settings.
        cfg.Set("level_ids", string.Join(",", GetSelectedLevelIds().Select(l => l.Text())));
        cfg.Set("include_area", _cbArea.IsChecked == true);
        cfg.Set("include_volume", _cbVolume.IsChecked == true);
        cfg.Set("include_materials", _cbMaterials.IsChecked == true);
        cfg.Set("format", FormatBox.SelectedIndex == 1 ? "excel" : "csv");
        cfg.Save();
    }

    /// <summary>
    /// Must stay the inverse of the index mapping in LoadConfig; the returned strings are also what
    /// RoomMaterialService.SelectRooms receives as the mode.
    /// </summary>
    private string GetMode() => ModeBox.SelectedIndex == 2 ? "By Level" : ModeBox.SelectedIndex == 1 ? "All Rooms" : "Selected Rooms";
    private List<ElementId> GetSelectedLevelIds() => LevelsBox.SelectedItems.OfType<Level>().Select(l => l.Id).ToList();

    private void RefreshSummary()
    {
        if (IsInitializing) return;
        // Level picks are only meaningful in By Level mode, so the list is greyed out for the
        // other two modes.
        LevelsBox.IsEnabled = GetMode() == "By Level";
    }

    /// <summary>
    /// Prefers the live Revit selection when a UIDocument is available, so selection changes made
    /// while the window is open are picked up. Without one it uses the snapshot taken at
    /// construction.
    /// </summary>
    private List<ElementId> CurrentSelectedIds => _uidoc?.Selection.GetElementIds().ToList() ?? _selectedIds;

    public void preview_rooms_click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var (rooms, nonRooms) = RoomMaterialService.SelectRooms(_doc, GetMode(), CurrentSelectedIds, GetSelectedLevelIds());
            // Highlights the resolved rooms in Revit; with zero rooms the current selection is
            // left as it is.
            if (rooms.Count > 0) _uidoc?.Selection.SetElementIds(rooms.Select(r => r.Id).ToList());
            Alerts.Info($"{rooms.Count} room(s) selected; {nonRooms} non-room element(s) ignored.", WindowTitleText);
        }
        catch (Exception ex) { Alerts.Show(ex.Message, WindowTitleText, true); }
    }

    public void open_html_report_click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Builds the same report as export but without progress or cancellation, so report is
            // expected to be non-null. Materials and elements both follow the materials checkbox.
            var (rooms, _) = RoomMaterialService.SelectRooms(_doc, GetMode(), CurrentSelectedIds, GetSelectedLevelIds());
            Dictionary<string, object>? report = RoomMaterialService.CollectReport(
                _doc, rooms,
                includeArea: _cbArea.IsChecked == true,
                includeVolume: _cbVolume.IsChecked == true,
                includeElements: _cbMaterials.IsChecked == true,
                includeMaterials: _cbMaterials.IsChecked == true);
            if (report != null)
                RoomMaterialService.RenderRoomMaterialHtmlReport(
                    report, "Oda Malzeme & CSI MasterFormat Raporu",
                    openBrowser: true, doc: _doc, uidoc: _uidoc, classicWin: this);
        }
        catch (Exception ex) { Alerts.Show(ex.Message, WindowTitleText, true); }
    }

    public void scope_changed(object sender, System.Windows.RoutedEventArgs e) => RefreshSummary();
    public void level_checked(object sender, System.Windows.RoutedEventArgs e) => RefreshSummary();
    public void option_changed(object sender, System.Windows.RoutedEventArgs e) => RefreshSummary();

    public void cancel_click(object sender, System.Windows.RoutedEventArgs e) => Close();

    public void export_click(object sender, System.Windows.RoutedEventArgs e)
    {
        string mode = GetMode();
        List<ElementId> levelIds = GetSelectedLevelIds();
        // Checked before any room lookup, because By Level with no levels would otherwise surface
        // only as the generic no-rooms message.
        if (mode == "By Level" && levelIds.Count == 0)
        {
            Alerts.Show("Select one or more levels before exporting.", WindowTitleText, true);
            return;
        }

        var (rooms, _) = RoomMaterialService.SelectRooms(_doc, mode, CurrentSelectedIds, levelIds);
        if (rooms.Count == 0)
        {
            Alerts.Show("No rooms match the current selection.", WindowTitleText, true);
            return;
        }

        SaveConfig();
        bool useExcel = FormatBox.SelectedIndex == 1;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = useExcel ? "Save Room Material Report (Excel XML)" : "Save Room Material Report (CSV)",
            Filter = useExcel ? "Excel XML (*.xml)|*.xml" : "CSV (*.csv)|*.csv",
            DefaultExt = useExcel ? "xml" : "csv",
            FileName = useExcel ? "room_materials.xml" : "room_materials.csv",
            OverwritePrompt = true
        };
        // Returns silently when the dialog is dismissed or the name is blank; settings have
        // already been saved at this point.
        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FileName)) return;

        string? path = dialog.FileName;
        Dictionary<string, object>? report;
        try
        {
            // The progress dialog is disposed as soon as collection ends, before the file write
            // starts.
            using (var progress = new ProgressDialog("Collecting Room Materials", cancellable: true))
            {
                report = RoomMaterialService.CollectReport(
                    _doc, rooms,
                    includeArea: _cbArea?.IsChecked == true,
                    includeVolume: _cbVolume?.IsChecked == true,
                    includeElements: _cbElements?.IsChecked == true,
                    includeMaterials: _cbMaterials?.IsChecked == true,
                    progressCallback: (cur, tot, phase) => progress.UpdateProgress(cur, tot, phase),
                    isCancelledCallback: () => progress.Cancelled);
            }
            // CollectReport returns null when cancelled through isCancelledCallback; no file is written in
            // that case.
            if (report == null) { Alerts.Show("Export cancelled.", WindowTitleText, true); return; }
            if (useExcel) RoomMaterialService.WriteExcelXml(path, report);
            else RoomMaterialService.WriteCsv(path, report);
        }
        catch (Exception ex) { Alerts.Show($"Room material export failed:\n{ex.Message}", WindowTitleText, true); return; }

        // The dialog closes before the HTML render, so the browser report is not tied to this
        // window (classicWin is null here, unlike the preview path).
        LastReport = report;
        Close();
        // Counts entries in the report's "rows" collection; a missing key or a value that is not
        // an ICollection gives 0.
        int rows = report.TryGetValue("rows", out object? rowsObj) && rowsObj is System.Collections.ICollection rc ? rc.Count : 0;
        try
        {
            RoomMaterialService.RenderRoomMaterialHtmlReport(
                report, "Oda Malzeme & CSI MasterFormat Raporu",
                openBrowser: true, doc: _doc, uidoc: _uidoc, classicWin: null);
        }
        catch
        {
        }

        Alerts.Info($"Exported {rows} room(s) to:\n{path}", WindowTitleText);
    }
}
