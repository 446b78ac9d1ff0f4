/*
 * A WPF dialog lists the dimensions that DimensionIdentity.InspectOwned reports for the given
 * views, and lets the user select checked rows in Revit or remove them. Refresh rebuilds the row
 * objects from the inspection dictionaries and binds them to rowsList. The click handlers read
 * IsChecked from those same objects. Removal hands ApplyRemove both the ids and the reviewed
 * dictionaries, then re-inspects and shows the returned message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.Annotation;

public sealed class OwnedDimensionDialog : PyXamlWindow
{
    private readonly Document _doc;
    private readonly UIDocument? _uidoc;
    private readonly IList<View> _views;
    /// <summary>
    /// Replaced as a whole on each Refresh, so the handlers always filter the list that is
    /// currently bound.
    /// </summary>
    private List<OwnedDimensionRowItem> _rows = new();

    public OwnedDimensionDialog(Document doc, UIDocument? uidoc, IList<View> views)
        : base("Tools/Annotation/dimension_management.xaml", null, true)
    {
        _doc = doc;
        _uidoc = uidoc;
        _views = views;
        // Fills the list before the window is shown.
        Refresh();
    }

    private void Status(string message)
    {
        if (Find<System.Windows.Controls.TextBlock>("statusText") is { } text)
            text.Text = message;
    }

    private void Refresh()
    {
        // Each dictionary must hold every key read below with a compatible type, or the cast or
        // Convert call throws and the dialog shows nothing.
        _rows = DimensionIdentity.InspectOwned(_doc, _views, null)
            .Select(row => new OwnedDimensionRowItem
            {
                ReviewedRow = row,
                DimensionId = Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture),
                DimensionIdText = (string)row["dimension_id_text"],
                ViewName = (string)row["view_name"],
                StyleName = (string)row["style_name"],
                RowKind = (string)row["row_kind"],
                SegmentCount = Convert.ToInt32(row["segment_count"], CultureInfo.InvariantCulture),
                Status = (string)row["status"],
                Removable = (bool)row["removable"],
                IsChecked = false,  // default unchecked — destructive selection must be explicit
            })
            .ToList();
        // A missing control is skipped silently rather than failing.
        if (Find<System.Windows.Controls.ListBox>("rowsList") is { } list)
            list.ItemsSource = _rows;
        if (Find<System.Windows.Controls.TextBlock>("scopeText") is { } scope)
            scope.Text = string.Join(", ", _views.Select(v => v.Name)) + " — " + _rows.Count + " tracked rows.";
    }

    public void close_click(object sender, System.Windows.RoutedEventArgs args) => Close();

    public void select_click(object sender, System.Windows.RoutedEventArgs args)
    {
        var selected = _rows.Where(row => row.IsChecked).ToList();
        if (selected.Count == 0)
        {
            Status("Check the rows to select.");
            return;
        }
        // The ids belong to _doc, so the selection is only applied through a UIDocument showing
        // that same document.
        if (_uidoc is null || !Equals(_uidoc.Document, _doc))
        {
            Status("The original document is no longer active.");
            return;
        }
        var ids = selected.Select(row => Ids.Create(row.DimensionId)).ToList();
        Close();
        _uidoc.Selection.SetElementIds(ids);
    }

    public void remove_click(object sender, System.Windows.RoutedEventArgs args)
    {
        var selected = _rows.Where(row => row.IsChecked).ToList();
        if (selected.Count == 0)
        {
            Status("Check the unchanged rows to remove. Nothing was selected.");
            return;
        }
        // One protected row blocks the whole batch; nothing is removed partially.
        if (selected.Any(row => !row.Removable))
        {
            Status("Edited, copied or uncertain rows are protected. Check only unchanged rows.");
            return;
        }
        // Cancelling leaves the rows and status unchanged.
        if (!Alerts.Confirm(
                $"Remove exactly {selected.Count} checked, unchanged dimension rows? One Undo restores the operation.",
                "Review dimension removal",
                true))
            return;
        try
        {
            var result = DimensionIdentity.ApplyRemove(
                _doc,
                selected.Select(row => row.DimensionId),
                _views,
                selected.Select(row => row.ReviewedRow));
            // Re-inspects before showing the message, so the list reflects the removal. On failure
            // the rows stay as they were, still checked.
            Refresh();
            Status(Convert.ToString(result["message"], CultureInfo.InvariantCulture) ?? "");
        }
        catch (Exception exception)
        {
            Status(Transactions.OperationFailureMessage(exception, null));
        }
    }
}
