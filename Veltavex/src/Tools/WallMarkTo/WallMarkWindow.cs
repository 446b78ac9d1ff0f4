/*
 * WPF dialog that copies a parameter value from host walls to the elements they host. Selecting
 * hosted family types rebuilds two parameter lists: parameters common to the host walls, and
 * writable parameters common to the hosted elements. Preview builds a WallMarkTransferPlan, keeps
 * it in _reviewedPlan and shows it in a grid and a status text. Any change to the inputs calls
 * InvalidatePreview, which drops that plan, so Update only ever applies a plan that matches the
 * current inputs. Applying asks for confirmation, reports progress, allows cancelling and clears
 * the plan afterwards. The HTML and CSV reports reuse the reviewed plan, running a preview first
 * when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;
using Wpf = System.Windows.Controls;

namespace Veltavex.Tools.WallMarkTo;

public sealed class WallMarkWindow : PyXamlWindow
{
    private readonly UIDocument _uidoc;
    private readonly Document _doc;
    private readonly Wpf.ListBox? _familyListbox;
    private readonly Wpf.Button? _selectAllButton;
    private readonly Wpf.Button? _selectNoneButton;
    private readonly Wpf.ComboBox? _sourceParamCombobox;
    private readonly Wpf.ComboBox? _targetParamCombobox;
    private readonly Wpf.CheckBox? _enableSuffixCheckbox;
    private readonly Wpf.TextBox? _suffixPatternTextbox;
    private readonly Wpf.Button? _applyButton;
    /// <summary>
    /// Assigned only by preview_transfer and set to null by InvalidatePreview; update_marks refuses
    /// to run while it is null.
    /// </summary>
    private WallMarkTransferPlan? _reviewedPlan;

    public WallMarkWindow(UIDocument uidoc, IntPtr? ownerHandle = null)
        : base("Tools/WallMarkTo/ui.xaml", ownerHandle, true)
    {
        _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
        _doc = uidoc.Document ?? throw new ArgumentNullException(nameof(uidoc));
        // Find may return null when a named control is absent, which is why every control field is
        // nullable and each use is guarded.
        _familyListbox = Find<Wpf.ListBox>("FamilyTypes");
        _selectAllButton = Find<Wpf.Button>("SelectAllTypesButton");
        _selectNoneButton = Find<Wpf.Button>("ClearTypesButton");
        _sourceParamCombobox = Find<Wpf.ComboBox>("HostParameterComboBox");
        _targetParamCombobox = Find<Wpf.ComboBox>("ElementParameterComboBox");
        _enableSuffixCheckbox = Find<Wpf.CheckBox>("EnableSuffix");
        _suffixPatternTextbox = Find<Wpf.TextBox>("SuffixPattern");
        _applyButton = Find<Wpf.Button>("PreviewButton");

        // This handler returns at once while IsInitializing is set, so the list setup inside the
        // initialization block below does not rebuild the parameter lists.
        if (_familyListbox is not null) _familyListbox.SelectionChanged += family_selection_changed;
        if (_sourceParamCombobox is not null) _sourceParamCombobox.SelectionChanged += (_, _) => InvalidatePreview();
        if (_targetParamCombobox is not null) _targetParamCombobox.SelectionChanged += (_, _) => InvalidatePreview();
        if (_enableSuffixCheckbox is not null) { _enableSuffixCheckbox.Checked += suffix_checkbox_changed; _enableSuffixCheckbox.Unchecked += suffix_checkbox_changed; }
        if (_suffixPatternTextbox is not null) _suffixPatternTextbox.TextChanged += (_, _) => InvalidatePreview();

        using (InitializingWindow())
        {
            var types = WallMarkService.HostedTypeChoices(_doc);
            // Set whether or not the list box exists, because the tool reads it to decide whether
            // to show the window.
            HasHostedTypes = types.Count > 0;
            if (_familyListbox is not null)
            {
                _familyListbox.ItemsSource = types;
                _familyListbox.DisplayMemberPath = nameof(HostedTypeChoice.Label);
            }
            if (_sourceParamCombobox is not null) _sourceParamCombobox.DisplayMemberPath = nameof(ParameterChoice.Label);
            if (_targetParamCombobox is not null) _targetParamCombobox.DisplayMemberPath = nameof(ParameterChoice.Label);
            // The control named PreviewButton stays disabled until a family selection yields
            // elements plus parameters on both sides.
            if (_applyButton is not null) _applyButton.IsEnabled = false;
        }
    }

    public bool HasHostedTypes { get; }

    private List<HostedTypeChoice> GetSelectedTypeItems()
    {
        // With no list box an empty list is returned; selected items that are not HostedTypeChoice
        // are skipped.
        if (_familyListbox?.SelectedItems is null) return new List<HostedTypeChoice>();
        var result = new List<HostedTypeChoice>();
        foreach (var item in _familyListbox.SelectedItems)
            if (item is HostedTypeChoice choice) result.Add(choice);
        return result;
    }

    /// <summary>
    /// Swaps in new choices while keeping the earlier pick where possible. An empty list clears the
    /// selection (-1). Otherwise the first choice whose Kind and Value both equal the previous key
    /// is selected, and index 0 is the fallback. For example, a previous key found at index 3
    /// selects 3; a key that has disappeared selects 0.
    /// </summary>
    private static void RestoreParameterSelection(Wpf.ComboBox? comboBox, List<ParameterChoice> choices, (string Kind, string Value)? previousKey)
    {
        if (comboBox is null) return;
        comboBox.ItemsSource = choices;
        if (choices.Count == 0) { comboBox.SelectedIndex = -1; return; }
        if (previousKey is not null)
        {
            for (var i = 0; i < choices.Count; i++)
            {
                (string Kind, string Value) key = choices[i].Key;
                if (key.Kind == previousKey.Value.Kind && key.Value == previousKey.Value.Value)
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
        }
        comboBox.SelectedIndex = 0;
    }

    public void family_selection_changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (IsInitializing) return;
        InvalidatePreview();
        // Keys are captured before the lists are replaced. previousTarget comes from the source
        // (host) box and previousElement from the target box.
        var previousTarget = (_sourceParamCombobox?.SelectedItem as ParameterChoice)?.Key;
        var previousElement = (_targetParamCombobox?.SelectedItem as ParameterChoice)?.Key;
        var selectedElements = WallMarkService.SelectedElements(GetSelectedTypeItems());
        var hostWalls = WallMarkService.HostWalls(selectedElements);
        // Host walls only supply values, so they are queried with writable: false. Hosted elements
        // receive values, so they are queried with writable: true. Empty inputs get empty lists
        // without any query.
        var hostChoices = hostWalls.Count > 0 ? Parameters.CommonParameterChoices(hostWalls, writable: false) : new List<ParameterChoice>();
        var elementChoices = selectedElements.Count > 0 ? Parameters.CommonParameterChoices(selectedElements, writable: true) : new List<ParameterChoice>();
        RestoreParameterSelection(_sourceParamCombobox, hostChoices, previousTarget);
        RestoreParameterSelection(_targetParamCombobox, elementChoices, previousElement);
        // Preview is enabled only when there are selected elements and both combo boxes hold at
        // least one item.
        if (_applyButton is not null) _applyButton.IsEnabled = selectedElements.Count > 0 && (_sourceParamCombobox?.Items.Count ?? 0) > 0 && (_targetParamCombobox?.Items.Count ?? 0) > 0;
    }

    public void select_all_click(object sender, System.Windows.RoutedEventArgs e) => _familyListbox?.SelectAll();
    public void select_none_click(object sender, System.Windows.RoutedEventArgs e) => _familyListbox?.UnselectAll();

    public void suffix_checkbox_changed(object sender, System.Windows.RoutedEventArgs e)
    {
        InvalidatePreview();
        // An indeterminate IsChecked (null) counts as unchecked and disables the pattern box.
        if (_suffixPatternTextbox is not null) _suffixPatternTextbox.IsEnabled = _enableSuffixCheckbox?.IsChecked == true;
    }

    private static string ConfirmMessage(WallMarkTransferPlan plan)
    {
        var lines = new List<string>
        {
            $"Ready to update {plan.Changes.Count} hosted elements across {plan.HostCount} host walls.",
            $"Unchanged: {plan.Unchanged}",
            $"Skipped unset host values: {plan.UnsetSources.Count}",
            $"Existing target values to overwrite: {plan.Conflicts.Count}",
        };
        // At most 8 overwrite lines are listed, followed by a count of the rest. For example, 11
        // conflicts give 8 lines plus "... and 3 more.".
        if (plan.Conflicts.Count > 0)
        {
            var conflictSample = plan.Conflicts.Take(8).Select(item => $"Element {item["target_id"]} (Wall {item["source_id"]}): {item["before"]} -> {item["after"]}").ToList();
            if (plan.Conflicts.Count > 8) conflictSample.Add($"... and {plan.Conflicts.Count - 8} more.");
            lines.Add(string.Empty);
            lines.Add("Overwrites:");
            lines.AddRange(conflictSample);
        }
        return string.Join("\n", lines);
    }

    private void InvalidatePreview()
    {
        _reviewedPlan = null;
        // Controls are looked up by name on each call, and any that are missing are skipped.
        if (Find<Wpf.Button>("UpdateButton") is { } button) button.IsEnabled = false;
        if (Find<Wpf.DataGrid>("PreviewGrid") is { } grid) grid.ItemsSource = null;
    }

    /// <summary>
    /// Aliases under other handler names that forward to the select-all and select-none handlers.
    /// </summary>
    public void select_all_types(object sender, System.Windows.RoutedEventArgs e) => select_all_click(sender, e);
    public void clear_selected_types(object sender, System.Windows.RoutedEventArgs e) => select_none_click(sender, e);

    public void select_hosted_in_model(object sender, System.Windows.RoutedEventArgs e)
    {
        // Selects in the model every element of the checked hosted types.
        _uidoc.Selection.SetElementIds(WallMarkService.SelectedElements(GetSelectedTypeItems()).Select(x => x.Id).ToList());
    }

    public void preview_transfer(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clearing first means that a missing choice or a failed build leaves no stale plan or
        // grid behind.
        InvalidatePreview();
        // Returns silently unless both combo boxes hold a ParameterChoice.
        if (_sourceParamCombobox?.SelectedItem is not ParameterChoice hostChoice || _targetParamCombobox?.SelectedItem is not ParameterChoice elementChoice) return;
        try
        {
            _reviewedPlan = WallMarkService.BuildTransferPlan(
                _doc,
                WallMarkService.SelectedElements(GetSelectedTypeItems()),
                hostChoice,
                elementChoice,
                _enableSuffixCheckbox?.IsChecked == true,
                WallMarkMath.NormalizeSuffixPattern(_suffixPatternTextbox?.Text),
                "wall",
                "all");
            // Grid rows show current and proposed values formatted by storage type, the same
            // formatting the CSV export uses.
            if (Find<Wpf.DataGrid>("PreviewGrid") is { } grid)
                grid.ItemsSource = _reviewedPlan.Snapshots.Select(x => new
                {
                    ElementId = x.TargetId,
                    Current = WallMarkMath.FormatPreviewValue(x.Before, x.Storage),
                    Proposed = WallMarkMath.FormatPreviewValue(x.Value, x.Storage),
                }).ToList();
            if (Find<Wpf.TextBlock>("PreviewStatus") is { } status) status.Text = ConfirmMessage(_reviewedPlan);
            // A plan whose entries are all unchanged or skipped keeps Update disabled.
            if (Find<Wpf.Button>("UpdateButton") is { } button) button.IsEnabled = _reviewedPlan.Changes.Count > 0;
        }
        catch (Exception exception) { Alerts.Show(exception.Message, "Parameter preview", warnIcon: true); }
    }

    public void update_marks(object sender, System.Windows.RoutedEventArgs e)
    {
        // The plan is read once into a local, so the same object is confirmed and then applied.
        var plan = _reviewedPlan;
        if (plan is null) { Alerts.Show("Preview changes before applying reviewed values.", "Veltavex", warnIcon: true); return; }
        if (!Alerts.Confirm(ConfirmMessage(plan), "Confirm Parameter Transfer", true)) return;
        try
        {
            // The progress dialog is disposed when the try block ends, and its Cancelled flag is
            // passed down as the cancellation check.
            using var progress = new ProgressDialog("Applying Parameter Transfer");
            var updated = WallMarkService.ApplyTransferPlan(
                _doc,
                plan,
                "Transfer wall-hosted parameter values",
                progressCallback: (cur, total) => progress.UpdateProgress(cur, total),
                isCancelled: () => progress.Cancelled);
            // Clearing after a successful apply stops the same plan from being applied twice.
            InvalidatePreview();
            if (Find<Wpf.TextBlock>("PreviewStatus") is { } status) status.Text = $"Updated {updated} element(s). Preview again before another transfer.";
        }
        catch (Exception exception)
        {
            // On failure the plan is also dropped, so the user must preview again against the
            // model as it now stands.
            InvalidatePreview();
            Alerts.Show(Transactions.FailureRetentionMessage(exception), "Parameter transfer", warnIcon: true);
        }
    }

    public void open_html_report(object sender, System.Windows.RoutedEventArgs e)
    {
        // A missing plan triggers a preview first; if that preview yields nothing, no report is
        // rendered.
        if (_reviewedPlan is null) preview_transfer(sender, e);
        if (_reviewedPlan is not null)
            InteractiveReport.RenderParameterTransferReport(_reviewedPlan.ToDictionary(), title: "Wall Mark To — Parameter Transfer Summary");
    }

    public void export_csv_report(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_reviewedPlan is null) preview_transfer(sender, e);
        if (_reviewedPlan is null) return;
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", DefaultExt = "csv", FileName = "wall_mark_transfer.csv" };
        if (dialog.ShowDialog(this) != true) return;
        var rows = _reviewedPlan.Snapshots.Select(x => new object[] { x.TargetId, WallMarkMath.FormatPreviewValue(x.Before, x.Storage), WallMarkMath.FormatPreviewValue(x.Value, x.Storage) }).ToList();
        // The file is written as UTF-8 bytes with a BOM. Only I/O and access errors are caught and
        // shown; any other exception propagates.
        try { System.IO.File.WriteAllBytes(dialog.FileName, TurkishText.FormatCsvUtf8BomBytes(new[] { "Element ID", "Current value", "Proposed value" }, rows)); }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException) { Alerts.Error(exception.Message, "CSV export", this); }
    }
}
