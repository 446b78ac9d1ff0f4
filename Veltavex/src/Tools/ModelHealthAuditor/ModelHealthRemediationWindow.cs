/*
 * Builds a review dialog for proposed model changes, merging warning remediation actions and
 * enabled document plan steps into one flat list of rows. Each row starts ticked, and every change
 * to a tick updates a selection counter and enables or disables the apply button. Pressing apply
 * copies the ticked warning actions and document target ids into the two public properties and
 * closes with DialogResult true, so callers should read them only after that result. In dry-run
 * mode there is no checkbox column and no apply button, so the dialog can only close without a
 * selection.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Veltavex.Shared.Core;
using Veltavex.Shared.Ui;
using System.Globalization;

namespace Veltavex.Tools.ModelHealthAuditor;

public sealed class ModelHealthRemediationWindow : Window
{
    private readonly List<ReviewRow> _rows;
    public List<WarningRemediationAction> SelectedWarningActions { get; private set; } = new();
    public HashSet<long> SelectedDocumentTargetIds { get; private set; } = new();
    public ModelHealthRemediationWindow(
        ReviewedWarningRemediation? warning,
        ReviewedDocumentRemediation? document,
        IntPtr owner,
        bool dryRun = false)
    {
        // isEn is true only when the returned language equals "en", ignoring case; any other value
        // gives the Turkish captions.
        var isEn = string.Equals(Veltavex.Shared.Studio.ThemeShell.GetUiLanguage("tr"),
            "en", StringComparison.OrdinalIgnoreCase);
        Title = isEn ? "Model Health — Remediation Preview" : "Model Health — Onarım Önizlemesi";
        Width = 1020; Height = 650; MinWidth = 720; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Setting the native owner handle lets CenterOwner position this window over a non-WPF
        // host; a zero handle leaves the window unowned.
        if (owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;

        _rows = new List<ReviewRow>();
        if (warning != null)
            foreach (var action in warning.Actions)
            {
                // The change text is chosen in order: mark actions show the new mark; actions with
                // both Start and End show geometry, scaled by 304.8 from feet to millimetres
                // (Start.X 1.0 becomes "304.8"); delete-prefixed kinds show a deletion note;
                // anything else shows the raw kind.
                var change = action.Kind == "mark" ? $"Mark -> {action.Mark}" :
                    action.Start != null && action.End != null ? string.Format(CultureInfo.InvariantCulture,
                        "{0} ({1:0.0}, {2:0.0}, {3:0.0}) mm -> ({4:0.0}, {5:0.0}, {6:0.0}) mm",
                        isEn ? "Geometry" : "Geometri",
                        action.Start.X * 304.8, action.Start.Y * 304.8, action.Start.Z * 304.8,
                        action.End.X * 304.8, action.End.Y * 304.8, action.End.Z * 304.8) :
                    action.Kind.StartsWith("delete", StringComparison.Ordinal) ? (isEn ? "Element will be deleted" : "Eleman silinecek") : action.Kind;
                // A secondary id is appended only when it is positive, so ElementId 12 with
                // SecondaryId 0 gives "#12" and with SecondaryId 34 gives "#12, #34".
                _rows.Add(new ReviewRow
                {
                    IsSelected = true, Source = "Warning", Action = action.Kind,
                    Targets = "#" + action.ElementId + (action.SecondaryId > 0 ? ", #" + action.SecondaryId : ""),
                    Change = change, WarningAction = action
                });
            }
        // Only steps whose "enabled" value is truthy contribute, and each target id becomes its
        // own row, so a step with three ids yields three rows.
        if (document != null)
            foreach (var step in ModelHealthSession.Rows(document.Plan["steps"])
                .Where(s => PyText.Truthy(ModelHealthSession.Get(s, "enabled"))))
            {
                var assessments = ModelHealthSession.Rows(ModelHealthSession.Get(step, "mark_assignments"));
                foreach (var id in ModelHealthSession.IdsFrom(ModelHealthSession.Get(step, "target_ids")))
                {
                    // The first mark assignment whose element_id parses to this id is used; an
                    // unparsable element_id becomes 0. Without a match, the change column falls
                    // back to the step's action_type.
                    var assessment = assessments.FirstOrDefault(a => ModelHealthRules.ParseIdValue(a["element_id"], 0) == id);
                    _rows.Add(new ReviewRow
                    {
                        IsSelected = true, Source = "Document",
                        Action = ModelHealthSession.Text(step, "title"),
                        Targets = "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Change = assessment == null ? ModelHealthSession.Text(step, "action_type") :
                            $"Mark -> {ModelHealthSession.Text(assessment, "proposed_mark")}",
                        DocumentTargetId = id
                    });
                }
            }

        var root = new DockPanel { Margin = new Thickness(18) };
        // The count is the total number of rows, not the number ticked, since every row starts
        // selected.
        var summary = _rows.Count + (dryRun
            ? (isEn ? " planned change(s). Read-only preview; model is not modified."
                    : " planlanan değişiklik. Bu önizleme salt okunurdur; model değiştirilmez.")
            : (isEn ? " change(s) ready for review. State is revalidated before commit."
                    : " değişiklik incelenmek üzere hazır. Uygulama öncesinde belge ve eleman durumu tekrar doğrulanacak."));
        if (warning != null) summary += (isEn ? "\nManual review warnings: " : "\nManuel inceleme gerektiren uyarı: ")
            + warning.ManualReviewCount;
        var text = new TextBlock
        {
            Text = summary, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10), FontSize = 13.5, FontWeight = FontWeights.SemiBold
        };
        DockPanel.SetDock(text, Dock.Top);
        root.Children.Add(text);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var selectAll = new Button { Content = isEn ? "Select All" : "Tümünü Seç", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 0) };
        var clearAll = new Button { Content = isEn ? "Clear" : "Hiçbiri", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 10, 0) };
        var selCountLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold, FontSize = 12.5 };
        toolbar.Children.Add(selectAll); toolbar.Children.Add(clearAll); toolbar.Children.Add(selCountLabel);
        DockPanel.SetDock(toolbar, Dock.Left);
        footer.Children.Add(toolbar);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = isEn ? "Close" : "Kapat", IsCancel = true, Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 0, 8, 0) };
        var apply = new Button { Content = isEn ? "Apply Checked Changes" : "Seçili Değişiklikleri Uygula", Padding = new Thickness(18, 8, 18, 8), FontWeight = FontWeights.Bold };

        // Recounts ticked rows on every call and disables apply at zero, so a confirmed result
        // always carries at least one selected row.
        Action updateLabel = () =>
        {
            var count = _rows.Count(r => r.IsSelected);
            selCountLabel.Text = isEn ? $"Selected: {count} / {_rows.Count}" : $"Seçili: {count} / {_rows.Count}";
            apply.IsEnabled = count > 0;
        };
        // ReviewRow raises PropertyChanged only when IsSelected actually changes, so the label
        // refreshes once per real toggle.
        foreach (var row in _rows)
            row.PropertyChanged += (_, _) => updateLabel();
        // Setting each row already triggers updateLabel through PropertyChanged; the explicit call
        // still refreshes the label when nothing changed, for example on an empty list.
        selectAll.Click += (_, _) => { foreach (var row in _rows) row.IsSelected = true; updateLabel(); };
        clearAll.Click += (_, _) => { foreach (var row in _rows) row.IsSelected = false; updateLabel(); };
        cancel.Click += (_, _) => DialogResult = false;
        // Warning actions keep their row order, while document ids go into a HashSet, so an id
        // listed by two steps is returned once.
        apply.Click += (_, _) =>
        {
            SelectedWarningActions = _rows.Where(r => r.IsSelected && r.WarningAction != null)
                .Select(r => r.WarningAction!).ToList();
            SelectedDocumentTargetIds = new HashSet<long>(_rows.Where(r => r.IsSelected && r.DocumentTargetId != null)
                .Select(r => r.DocumentTargetId!.Value));
            DialogResult = true;
        };
        // The first call sets the counter text and apply state before the window is shown.
        updateLabel();
        // In dry-run mode the apply button is never added, leaving only Close.
        actions.Children.Add(cancel); if (!dryRun) actions.Children.Add(apply);
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var list = new ListView { ItemsSource = _rows };
        var view = new GridView();
        // The checkbox column exists only outside dry-run mode. Its two-way binding with the
        // PropertyChanged trigger writes each click straight to the row, which then fires the
        // counter update.
        if (!dryRun)
        {
            var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkFactory.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            view.Columns.Add(new GridViewColumn { Header = isEn ? "Apply" : "Uygula", Width = 58, CellTemplate = new DataTemplate { VisualTree = checkFactory } });
        }
        view.Columns.Add(new GridViewColumn { Header = isEn ? "Action" : "İşlem", DisplayMemberBinding = new Binding("Action"), Width = 235 });
        view.Columns.Add(new GridViewColumn { Header = isEn ? "Element ID" : "Eleman ID", DisplayMemberBinding = new Binding("Targets"), Width = 170 });
        view.Columns.Add(new GridViewColumn { Header = isEn ? "Proposed Change (mm)" : "Önerilen Değişiklik (mm)", DisplayMemberBinding = new Binding("Change"), Width = 475 });
        list.View = view;
        root.Children.Add(list);
        Content = root;
        // A theming failure is swallowed, so the dialog still opens with default styling.
        try { VeltavexTheme.ApplyWindowStyle(this); } catch { }
    }
    private void Cancel_Click(object _, RoutedEventArgs __) => DialogResult = false;
    private void Apply_Click(object _, RoutedEventArgs __)
    {
        SelectedWarningActions = _rows.Where(r => r.IsSelected && r.WarningAction != null)
            .Select(r => r.WarningAction!).ToList();
        SelectedDocumentTargetIds = new HashSet<long>(_rows.Where(r => r.IsSelected && r.DocumentTargetId != null)
            .Select(r => r.DocumentTargetId!.Value));
        DialogResult = true;
    }

    /// <summary>
    /// Holds one row's display text plus its payload; rows built from warnings set WarningAction,
    /// and rows built from document steps set DocumentTargetId.
    /// </summary>
    private sealed class ReviewRow : INotifyPropertyChanged
    {
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            // The equality check keeps bulk select and clear from raising events for rows already
            // in the requested state.
            set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }
        public string Source { get; set; } = "";
        public string Action { get; set; } = "";
        public string Targets { get; set; } = "";
        public string Change { get; set; } = "";
        public WarningRemediationAction? WarningAction { get; set; }
        public long? DocumentTargetId { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
