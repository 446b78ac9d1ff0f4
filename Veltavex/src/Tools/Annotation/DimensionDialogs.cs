/*
 * Two WPF windows for a dimension annotation tool. The issues window turns each issue dictionary
 * into a row of a four-column list, and its button selects the highlighted row's element in the
 * Revit document. The mode window loads its layout from a XAML path through its base class. It
 * records which mode button was pressed and then sets DialogResult, which ends a window shown with
 * ShowDialog.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;

namespace Veltavex.Tools.Annotation;

public sealed class DimensionIssuesDialog : Window
{
    /// <summary>
    /// May be null, in which case the select button does nothing.
    /// </summary>
    private readonly Autodesk.Revit.UI.UIDocument? _uidoc;
    private readonly ListView _listView;

    public DimensionIssuesDialog(Autodesk.Revit.UI.UIDocument? uidoc, IReadOnlyList<Dictionary<string, object?>> issues)
    {
        _uidoc = uidoc;
        Title = "Dimension Diagnostic Details";
        Width = 680;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _listView = new ListView();
        var gridView = new GridView();
        gridView.Columns.Add(new GridViewColumn { Header = "View", DisplayMemberBinding = new System.Windows.Data.Binding("ViewName"), Width = 130 });
        gridView.Columns.Add(new GridViewColumn { Header = "Category", DisplayMemberBinding = new System.Windows.Data.Binding("Category"), Width = 140 });
        gridView.Columns.Add(new GridViewColumn { Header = "Element ID", DisplayMemberBinding = new System.Windows.Data.Binding("ElementIdText"), Width = 95 });
        gridView.Columns.Add(new GridViewColumn { Header = "Reason", DisplayMemberBinding = new System.Windows.Data.Binding("Reason"), Width = 270 });
        _listView.View = gridView;
        // A missing key or a null value becomes an empty string, and values are converted with the
        // invariant culture so numeric ids render the same on every locale; for example, an entry
        // lacking "reason" shows an empty Reason cell.
        var rows = issues.Select(d => new DimensionIssueRow
        {
            ViewName = d.TryGetValue("view_name", out var viewName) ? Convert.ToString(viewName, CultureInfo.InvariantCulture) ?? "" : "",
            Category = d.TryGetValue("category", out var category) ? Convert.ToString(category, CultureInfo.InvariantCulture) ?? "" : "",
            ElementIdText = d.TryGetValue("element_id_text", out var elementIdText) ? Convert.ToString(elementIdText, CultureInfo.InvariantCulture) ?? "" : "",
            Reason = d.TryGetValue("reason", out var reason) ? Convert.ToString(reason, CultureInfo.InvariantCulture) ?? "" : "",
        }).ToList();
        // The column Binding paths above must match the property names set on each row, or the
        // cells stay blank.
        _listView.ItemsSource = rows;
        Grid.SetRow(_listView, 0);
        root.Children.Add(_listView);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var select = new Button { Content = "Select element in Revit", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 6, 12, 6) };
        select.Click += (_, __) => SelectCurrentElement();
        var close = new Button { Content = "Close", Padding = new Thickness(12, 6, 12, 6) };
        close.Click += (_, __) => Close();
        buttons.Children.Add(select);
        buttons.Children.Add(close);
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);

        Content = root;
    }

    private void SelectCurrentElement()
    {
        // Returns silently when there is no document or no row is highlighted.
        if (_uidoc is null || _listView.SelectedItem is not DimensionIssueRow row) return;
        var id = Ids.Create(row.ElementIdText);
        // Ids that fail to convert or are invalid are skipped rather than passed to Revit.
        if (id != null && id != ElementId.InvalidElementId)
        {
            // Any exception from setting the selection is swallowed so the dialog stays open and
            // usable.
            try { _uidoc.Selection.SetElementIds(new List<ElementId> { id }); }
            catch
            {
                // ignored
            }
        }
    }
}

public sealed class DimensionModeDialog : PyXamlWindow
{
    /// <summary>
    /// Stays null until a mode button is clicked, and remains null after cancel.
    /// </summary>
    public string? SelectedMode { get; private set; }

    public DimensionModeDialog(nint? ownerHandle = null) : base("Tools/Annotation/mode.xaml", ownerHandle, true)
    {
    }

    public void algorithm_click(object sender, RoutedEventArgs args)
    {
        // The mode is stored before DialogResult so the caller can read it once ShowDialog returns
        // true.
        SelectedMode = "algorithm";
        DialogResult = true;
    }

    public void ai_click(object sender, RoutedEventArgs args)
    {
        SelectedMode = "ai";
        DialogResult = true;
    }

    public void cancel_click(object sender, RoutedEventArgs args)
    {
        // SelectedMode is left unset, so callers see false and null.
        DialogResult = false;
    }
}
