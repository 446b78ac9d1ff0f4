/*
 * Modal dialog that drives Room3DNameService from WPF buttons. The radio buttons pick the scope
 * string, and the user's live Revit selection supplies the ids for selected-room scope. Check
 * scope and select labels only change the Revit selection and the status text. The report button
 * builds label records straight from room data and renders HTML without syncing. Execute runs
 * SyncRoomLabels under a progress dialog. The _busy flag makes every other handler a no-op during
 * a sync and turns close or cancel into a cancellation request.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Veltavex.Tools.Room3DName;

public sealed class Room3DNameWindow : PyXamlWindow
{
    private readonly Document _doc;
    private readonly UIDocument _uidoc;
    private readonly string _familyPath;
    /// <summary>
    /// True only while execute_click is running a sync.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Read through isCancelledCallback, so a sync stops only when the service polls it.
    /// </summary>
    private bool _cancelRequested;

    public RoomLabelSyncSummary LastSyncSummary { get; private set; }

    public Room3DNameWindow(
        Document doc,
        UIDocument uidoc = null,
        IEnumerable<ElementId> selectedIds = null,
        string familyPath = null,
        IntPtr? ownerHandle = null)
        : base("Tools/Room3DName/ui.xaml", ownerHandle, true)
    {
        _doc = doc;
        _uidoc = uidoc;
        // A null path falls back to the same default asset the tool resolves.
        _familyPath = familyPath ?? Room3DNameService.ResolveDefaultFamilyAssetPath();
        Find<Button>("executeButton").Click += execute_click;
        Find<Button>("cancelButton").Click += cancel_click;
        Find<Button>("checkScopeButton").Click += check_scope_click;
        Find<Button>("openHtmlReportButton").Click += open_html_report_click;
        Find<Button>("selectLabelsButton").Click += select_labels_click;
        // Closing during a sync is vetoed and becomes a cancel request. The window stays open
        // until the user closes it again after the sync returns.
        Closing += (_, e) =>
        {
            if (_busy)
            {
                _cancelRequested = true;
                e.Cancel = true;
            }
        };
    }

    private RadioButton Selected => Find<RadioButton>("selectedRoomsRadio");
    private RadioButton All => Find<RadioButton>("allRoomsRadio");
    private TextBlock Status => Find<TextBlock>("statusText");
    /// <summary>
    /// Any state other than checked, including null, means all rooms.
    /// </summary>
    private string Scope => Selected.IsChecked == true ? "selected_rooms" : "all_rooms";
    /// <summary>
    /// Read fresh on each use, so a selection set by check_scope_click becomes the input for a
    /// later report or sync. Without a UIDocument this is an empty list.
    /// </summary>
    private List<ElementId> SelectedIds => _uidoc?.Selection.GetElementIds().ToList() ?? new List<ElementId>();

    public void cancel_click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            _cancelRequested = true;
        else
            Close();
    }

    public void check_scope_click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            var collection = Room3DNameService.CollectPlacedRooms(_doc, Scope, SelectedIds);
            // An empty result leaves the user's selection untouched.
            if (collection.Rooms.Count > 0)
                _uidoc?.Selection.SetElementIds(collection.Rooms.Select(r => r.Id).ToList());
            Status.Text = Room3DNameMath.FormatScopeCheckStatus(collection.Rooms.Count, collection.SkippedUnplacedRooms);
        }
        catch (Exception ex)
        {
            Status.Text = "Could not check room scope: " + ex.Message;
        }
    }

    public void select_labels_click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            using var collector = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance));
            // Any family instance with a non-empty owner unique id counts as a label, whatever its
            // family.
            var ids = collector
                .Where(x => !string.IsNullOrEmpty(Room3DNameService.ReadOwnerUniqueId(x)))
                .Select(x => x.Id)
                .ToList();
            if (ids.Count > 0)
                _uidoc?.Selection.SetElementIds(ids);
            Status.Text = Room3DNameMath.FormatSelectLabelsStatus(ids.Count);
        }
        catch (Exception ex)
        {
            Status.Text = "Could not select 3D room labels: " + ex.Message;
        }
    }

    public void open_html_report_click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            var collection = Room3DNameService.CollectPlacedRooms(_doc, Scope, SelectedIds);
            // With nothing in scope, the radio is switched to all rooms and the report is built
            // from every placed room. The report can still be empty if the document has none.
            if (collection.Rooms.Count == 0)
            {
                All.IsChecked = true;
                collection = Room3DNameService.CollectPlacedRooms(_doc, "all_rooms");
            }

            var summary = new RoomLabelSyncSummary();
            foreach (var room in collection.Rooms)
            {
                // Rooms without a point location are reported at the origin.
                var point = (room.Location as LocationPoint)?.Point ?? XYZ.Zero;
                summary.Records.Add(new RoomLabelRecord
                {
                    RoomId = Ids.Text(room.Id),
                    RoomNumber = room.Number,
                    RoomName = Parameters.GetParamString(room, BuiltInParameter.ROOM_NAME, ""),
                    LevelName = (_doc.GetElement(room.LevelId) as Autodesk.Revit.DB.Level)?.Name ?? "-",
                    AreaDisplay = Room3DNameMath.FormatFallbackRoomArea(room.Area, false),
                    XMm = point.X * 304.8,
                    YMm = point.Y * 304.8,
                    BaseZMm = point.Z * 304.8
                });
            }

            Room3DNameService.RenderRoomLabelsHtmlReport(
                summary,
                0,
                "3B Oda Etiketi (3D Room Name) Yerleşim Raporu",
                null,
                true,
                _doc,
                _uidoc,
                this);
            Status.Text = "HTML rapor açıldı.";
        }
        catch (Exception ex)
        {
            Status.Text = "HTML rapor oluşturulamadı: " + ex.Message;
        }
    }

    public void execute_click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        _cancelRequested = false;
        var execute = Find<Button>("executeButton");
        var cancel = Find<Button>("cancelButton");
        execute.IsEnabled = false;
        Selected.IsEnabled = false;
        All.IsEnabled = false;
        cancel.Content = "Cancel";

        try
        {
            // The using declaration disposes the dialog when the try block exits, before the
            // finally block re-enables the controls.
            using var progress = new ProgressDialog("3D room labels ({value}/{max_value})", cancellable: true);
            LastSyncSummary = Room3DNameService.SyncRoomLabels(
                _doc,
                _familyPath,
                scopeMode: Scope,
                selectedIds: SelectedIds,
                progressCallback: (cur, total, phase) => progress.UpdateProgress(cur, total, phase),
                isCancelledCallback: () => _cancelRequested || progress.Cancelled);
            Status.Text = Room3DNameMath.FormatSyncCompletedMessage(LastSyncSummary, Scope);
        }
        catch (Exception ex)
        {
            // The same message is kept in the status line after the alert is dismissed.
            Status.Text = Veltavex.Shared.Revit.Transactions.FailureRetentionMessage(ex);
            Alerts.Show(Status.Text, "3D Room Name", true);
        }
        finally
        {
            // This runs on success or failure. It restores the controls and sets the button back
            // to Close, so the next click closes the window instead of cancelling.
            _busy = false;
            execute.IsEnabled = true;
            Selected.IsEnabled = true;
            All.IsEnabled = true;
            cancel.Content = "Close";
        }
    }
}
