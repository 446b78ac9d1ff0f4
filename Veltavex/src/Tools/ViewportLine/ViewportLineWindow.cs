/*
 * A modal WPF dialog that sets the line pattern, weight and color for viewport boundaries, and
 * runs the sheet and viewport audit and alignment. The constructor finds the named controls and
 * fills the pattern and weight lists. It then restores the last-used values from the
 * "viewport_line" config, with DefaultConfig filling any missing key. The current color is held in
 * _selectedRgb and is shared by the preview, the pickers, the save step and the apply step. The
 * audit report is cached in _sheetAuditReport: Audit and Align force a new scan, while the HTML
 * button reuses the cached report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static Veltavex.Shared.Core.UserConfig;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;
using DialogResult = System.Windows.Forms.DialogResult;
using Panel = System.Windows.Controls.Panel;
using ColorDialog = System.Windows.Forms.ColorDialog;
using System.Drawing;

namespace Veltavex.Tools.ViewportLine
{
    public sealed class ViewportLineWindow : PyXamlWindow
    {
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly Document _doc;
        private readonly ConfigManager _config;
        private readonly List<LinePatternChoice> _patternItems;
        /// <summary>
        /// Null until the first audit runs; each forced refresh replaces it with a new report
        /// dictionary.
        /// </summary>
        private Dictionary<string, object> _sheetAuditReport;

        /// <summary>
        /// Each use of these controls checks for null first, so a control missing from the layout
        /// is skipped and does not raise an error.
        /// </summary>
        private readonly RadioButton _rbAllViewports;
        private readonly RadioButton _rbSelectedViewports;
        private readonly ComboBox _linePatternComboBox;
        private readonly ComboBox _lineWeightComboBox;
        private readonly Button _colorButton;
        private readonly Border _colorPreview;
        private readonly Button _presetBlackButton;
        private readonly Button _presetGrayButton;
        private readonly Button _presetRedButton;
        private readonly Button _presetBlueButton;
        private readonly Button _auditSheetsButton;
        private readonly Button _openSheetHtmlButton;
        private readonly Button _alignViewportsButton;
        private readonly Button _applyButton;

        /// <summary>
        /// These values are used for any key that has not been saved yet. A line_weight of 1
        /// matches the first weight item, and rgb is a list of three ints, which starts as black.
        /// </summary>
        private static readonly Dictionary<string, object> DefaultConfig = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["scope"] = "all",
            ["pattern_id"] = null,
            ["pattern_name"] = null,
            ["line_weight"] = 1,
            ["rgb"] = new List<int> { 0, 0, 0 },
        };

        /// <summary>
        /// Holds the red, green and blue bytes in that order. Code assigns a new array each time
        /// instead of changing this one in place.
        /// </summary>
        private byte[] _selectedRgb = new byte[3];

        public ViewportLineWindow(Autodesk.Revit.UI.UIDocument uidoc, Document doc, List<LinePatternChoice> patternItems, nint? ownerHandle = null)
            : base(@"Tools/ViewportLine/ui.xaml", ownerHandle, applyStyle: true)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _patternItems = patternItems ?? new List<LinePatternChoice>();
            _config = new ConfigManager("viewport_line", DefaultConfig);

            _rbAllViewports = Find<RadioButton>("rbAllViewports");
            _rbSelectedViewports = Find<RadioButton>("rbSelectedViewports");
            _linePatternComboBox = Find<ComboBox>("linePatternComboBox");
            _lineWeightComboBox = Find<ComboBox>("lineWeightComboBox");
            _colorButton = Find<Button>("colorButton");
            _colorPreview = Find<Border>("colorPreview");
            _presetBlackButton = Find<Button>("presetBlackButton");
            _presetGrayButton = Find<Button>("presetGrayButton");
            _presetRedButton = Find<Button>("presetRedButton");
            _presetBlueButton = Find<Button>("presetBlueButton");
            _auditSheetsButton = Find<Button>("auditSheetsButton");
            _openSheetHtmlButton = Find<Button>("openSheetHtmlButton");
            _alignViewportsButton = Find<Button>("alignViewportsButton");
            _applyButton = Find<Button>("applyButton");

            // The order matters: LoadSavedSettings selects items in the lists that
            // InitializeControls has just filled, and events are bound only after the restored
            // values are set.
            InitializeControls();
            LoadSavedSettings();
            BindEvents();
            InitializingWindow();
        }

        private void InitializeControls()
        {
            if (_linePatternComboBox != null)
            {
                _linePatternComboBox.ItemsSource = _patternItems;
                if (_patternItems.Count > 0)
                {
                    // The first pattern is the default; LoadSavedSettings may move the selection
                    // to a saved pattern.
                    _linePatternComboBox.SelectedIndex = 0;
                }
            }

            if (_lineWeightComboBox != null)
            {
                // Weights 1 to 16 are boxed as objects. Setting SelectedItem to a boxed int then
                // matches by value, so 1 selects the first entry.
                _lineWeightComboBox.ItemsSource = Enumerable.Range(1, 16).Cast<object>().ToList();
                _lineWeightComboBox.SelectedItem = 1;
            }

            UpdateColorPreview();
        }

        private void BindEvents()
        {
            if (_colorButton != null)
            {
                _colorButton.Click += OnColorClick;
            }

            if (_applyButton != null)
            {
                _applyButton.Click += OnApplyClick;
            }

            if (_presetBlackButton != null)
            {
                // Each preset sets the color directly, without opening a dialog, and refreshes the
                // preview.
                _presetBlackButton.Click += (_, __) => SetPresetColor(0, 0, 0);
            }
            if (_presetGrayButton != null)
            {
                _presetGrayButton.Click += (_, __) => SetPresetColor(100, 100, 100);
            }
            if (_presetRedButton != null)
            {
                _presetRedButton.Click += (_, __) => SetPresetColor(200, 30, 30);
            }
            if (_presetBlueButton != null)
            {
                _presetBlueButton.Click += (_, __) => SetPresetColor(30, 90, 200);
            }

            if (_auditSheetsButton != null)  _auditSheetsButton.Click += OnAuditSheetsClick;
            if (_openSheetHtmlButton != null) _openSheetHtmlButton.Click += OnOpenSheetHtmlClick;
            if (_alignViewportsButton != null) _alignViewportsButton.Click += OnAlignViewportsClick;
        }

        private void SetPresetColor(byte r, byte g, byte b)
        {
            _selectedRgb = new byte[] { r, g, b };
            UpdateColorPreview();
        }

        private void UpdateColorPreview()
        {
            if (_colorPreview == null)
            {
                return;
            }

            _colorPreview.Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(_selectedRgb[0], _selectedRgb[1], _selectedRgb[2]));
        }

        private void LoadSavedSettings()
        {
            // Only the text "selected", in any letter case, turns on selected mode. For example,
            // "Selected" checks Selected, while "all" or an unknown value checks All.
            string scope = Convert.ToString(_config.Get("scope", "all")) ?? "all";
            if (_rbSelectedViewports != null)
            {
                _rbSelectedViewports.IsChecked = string.Equals(scope, "selected", StringComparison.OrdinalIgnoreCase);
            }
            if (_rbAllViewports != null)
            {
                _rbAllViewports.IsChecked = !string.Equals(scope, "selected", StringComparison.OrdinalIgnoreCase);
            }

            object rawPatternId = _config.Get("pattern_id");
            string savedPatternName = Convert.ToString(_config.Get("pattern_name"));
            int desiredIndex = 0;
            long? desiredPatternId = null;
            // The id is parsed from its string form, so a saved number or a numeric string both
            // work. A value that cannot be parsed is ignored and matching falls back to the name.
            if (rawPatternId != null && long.TryParse(Convert.ToString(rawPatternId), out long parsedId))
            {
                desiredPatternId = parsedId;
            }

            // The loop stops at the first row that matches either the id or the name. If the name
            // matches row 1 and the id matches row 3, row 1 is chosen. With no match, the index
            // stays 0.
            for (int i = 0; i < _patternItems.Count; i++)
            {
                var row = _patternItems[i];
                long currentId = Ids.Val(row.ElementId, -1);
                if (desiredPatternId.HasValue && currentId == desiredPatternId.Value)
                {
                    desiredIndex = i;
                    break;
                }
                if (!string.IsNullOrEmpty(savedPatternName) && string.Equals(row.Name, savedPatternName, StringComparison.Ordinal))
                {
                    desiredIndex = i;
                    break;
                }
            }
            if (_linePatternComboBox != null && _patternItems.Count > 0)
            {
                _linePatternComboBox.SelectedIndex = desiredIndex;
            }

            int desiredWeight = 1;
            // A value that cannot be converted, such as non-numeric text, falls back to 1. An
            // out-of-range value is also reset, so 0 or 20 becomes 1.
            try
            {
                desiredWeight = Convert.ToInt32(_config.Get("line_weight", 1));
            }
            catch
            {
                desiredWeight = 1;
            }
            if (desiredWeight < 1 || desiredWeight > 16)
            {
                desiredWeight = 1;
            }
            if (_lineWeightComboBox != null)
            {
                _lineWeightComboBox.SelectedItem = desiredWeight;
            }

            // Whatever TryValidateRgb rejects resets the color to black, so a malformed saved
            // value never reaches the preview.
            if (ViewportLineAudit.TryValidateRgb(_config.Get("rgb", new List<int> { 0, 0, 0 }), out var validatedRgb))
            {
                _selectedRgb = new byte[] { validatedRgb.Item1, validatedRgb.Item2, validatedRgb.Item3 };
            }
            else
            {
                _selectedRgb = new byte[] { 0, 0, 0 };
            }

            UpdateColorPreview();
        }

        private void SaveCurrentSettings(LinePatternChoice selectedPattern, int selectedWeight)
        {
            // A null IsChecked counts as unchecked, so scope is saved as "all".
            bool selectedMode = _rbSelectedViewports?.IsChecked == true;
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["scope"] = selectedMode ? "selected" : "all",
                ["pattern_id"] = selectedPattern != null ? Ids.Val(selectedPattern.ElementId, -1) : (object)null,
                ["pattern_name"] = selectedPattern?.Name,
                ["line_weight"] = selectedWeight,
                ["rgb"] = new List<int> { _selectedRgb[0], _selectedRgb[1], _selectedRgb[2] }
            };
            // Update merges the new values, and Save then writes them; values updated but not
            // saved are not kept.
            _config.Update(payload);
            _config.Save();
        }

        private void OnColorClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The WinForms color dialog opens on the current color, with FullOpen showing the
                // custom color area at once.
                using (var dialog = new ColorDialog
                {
                    FullOpen = true,
                    Color = System.Drawing.Color.FromArgb(_selectedRgb[0], _selectedRgb[1], _selectedRgb[2])
                })
                {
                    // Cancelling the dialog leaves the color unchanged.
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        _selectedRgb = new byte[] { dialog.Color.R, dialog.Color.G, dialog.Color.B };
                        UpdateColorPreview();
                    }
                }
            }
            catch
            {
                // If the color dialog throws, a list picker offers the same four presets. The text
                // before the first space, for example "200,30,30", is parsed by TryParseRgbText.
                var pick = Alerts.SelectFromList(new[] { "0,0,0 (Black)", "100,100,100 (Dark Gray)", "200,30,30 (Red)", "30,90,200 (Blue)" }, title: "Choose Line Color", buttonName: "Select")?.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(pick) && ViewportLineAudit.TryParseRgbText(pick.Split(' ')[0], out var validated))
                {
                    _selectedRgb = new byte[] { validated.Item1, validated.Item2, validated.Item3 };
                    UpdateColorPreview();
                }
            }
        }

        private Dictionary<string, object> EnsureSheetAuditReport(bool forceRefresh = false)
        {
            // A new project scan runs only when nothing is cached or a refresh is requested.
            if (_sheetAuditReport == null || forceRefresh)
            {
                _sheetAuditReport = ViewportLineService.AuditProjectSheetsAndViewports(_doc);
            }
            return _sheetAuditReport;
        }

        private void OnAuditSheetsClick(object sender, RoutedEventArgs e)
        {
            var report = EnsureSheetAuditReport(forceRefresh: true);
            // The HTML report is rendered without opening a browser, and its returned path is not
            // used here.
            ViewportLineService.RenderSheetViewportHtmlReport(report);

            var lines = new List<string>
            {
                $"Sheets scanned: {ViewportLineService.GetInt(report, "sheet_count", 0)}",
                $"Viewports inspected: {ViewportLineService.GetInt(report, "viewport_count", 0)}",
                $"Sheets missing titleblock: {ViewportLineService.GetInt(report, "missing_titleblock_count", 0)}",
                $"Sheets with zero viewports: {ViewportLineService.GetInt(report, "empty_sheet_count", 0)}",
                $"Drifted plan viewports across sheets: {ViewportLineService.GetInt(report, "drifted_viewport_count", 0)}",
            };

            // At most six findings are read. Entries that are not string-keyed dictionaries count
            // toward those six but are not listed, so fewer than six lines can appear.
            if (report.TryGetValue("findings", out var findingsAny)
                && findingsAny is System.Collections.IEnumerable findingsEnum)
            {
                var sample = new List<object>();
                foreach (var item in findingsEnum)
                {
                    if (sample.Count >= 6) break;
                    sample.Add(item);
                }
                if (sample.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Sample Findings:");
                    foreach (var f in sample)
                    {
                        if (f is System.Collections.Generic.IDictionary<string, object> fd)
                        {
                            lines.Add($"- {ViewportLineService.GetString(fd, "sheet_number")} ({ViewportLineService.GetString(fd, "sheet_name")}): {ViewportLineService.GetString(fd, "detail")}");
                        }
                    }
                }
            }

            Alerts.Show(string.Join("\n", lines), "Sheet & Viewport Alignment Audit", true);
        }

        private void OnOpenSheetHtmlClick(object sender, RoutedEventArgs e)
        {
            // Uses the cached report when one exists, so the page can show an earlier scan; a scan
            // runs only if none has run yet.
            var report = EnsureSheetAuditReport();
            var htmlPath = ViewportLineService.RenderSheetViewportHtmlReport(report, openInBrowser: true);
            if (string.IsNullOrEmpty(htmlPath))
            {
                Alerts.Show("Could not generate the interactive HTML sheet & viewport audit report.", "Viewport Line", true);
            }
        }

        private void OnAlignViewportsClick(object sender, RoutedEventArgs e)
        {
            // A fresh scan makes the drift count, and the report passed to AlignDriftedViewports,
            // reflect the model as it is now.
            var report = EnsureSheetAuditReport(forceRefresh: true);
            int driftedCount = ViewportLineService.GetInt(report, "drifted_viewport_count", 0);
            // Zero drifted viewports ends here with a message, and no confirmation is asked.
            if (driftedCount <= 0)
            {
                Alerts.Show("All multi-sheet plan viewports are already aligned to a consistent sheet position.", "Align Plan Viewports", true);
                return;
            }

            bool confirm = Alerts.Confirm(
                $"Align {driftedCount} drifted plan viewport(s) across sheets to match their reference sheet position?",
                "Align Plan Viewports Across Sheets",
                true);
            if (!confirm) return;

            var summary = ViewportLineService.AlignDriftedViewports(_doc, report);
            // Rescans after aligning, so "Remaining" counts from the model as changed, not from
            // the report used to align.
            var refreshed = EnsureSheetAuditReport(forceRefresh: true);
            ViewportLineService.RenderSheetViewportHtmlReport(refreshed);

            var lines = new List<string>
            {
                $"Aligned viewports: {ViewportLineService.GetInt(summary, "aligned_count", 0)}",
                $"Remaining drifted viewports: {ViewportLineService.GetInt(refreshed, "drifted_viewport_count", 0)}",
            };
            if (summary.TryGetValue("errors", out var errorsAny)
                && errorsAny is System.Collections.IEnumerable errEnum)
            {
                // Up to five non-empty error strings are shown. Empty entries are skipped and do
                // not count toward the five.
                var sample = new List<string>();
                foreach (var err in errEnum)
                {
                    if (sample.Count >= 5) break;
                    var s = Convert.ToString(err) ?? string.Empty;
                    if (!string.IsNullOrEmpty(s)) sample.Add(s);
                }
                if (sample.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Errors:");
                    foreach (var s in sample) lines.Add("- " + s);
                }
            }
            Alerts.Show(string.Join("\n", lines), "Align Plan Viewports", true);
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            var linePattern = _linePatternComboBox?.SelectedItem as LinePatternChoice;
            if (linePattern == null)
            {
                Alerts.Show("Please select a line pattern.", "Viewport Line", true);
                return;
            }

            if (_lineWeightComboBox?.SelectedItem == null)
            {
                Alerts.Show("Please select a line weight.", "Viewport Line", true);
                return;
            }
            // SelectedItem holds a boxed int from the 1–16 list, so this conversion gives the
            // chosen weight.
            int selectedWeight = Convert.ToInt32(_lineWeightComboBox.SelectedItem);

            bool selectedMode = _rbSelectedViewports?.IsChecked == true;
            // When no viewports are found, the message depends on the mode: selected mode asks for
            // a selection, and all mode reports that the current view has none.
            var targets = ViewportLineService.CollectTargetViewports(_doc, _uidoc, selectedMode);
            if (targets.Count == 0)
            {
                if (selectedMode)
                {
                    Alerts.Show("Please select at least one viewport before running in selected mode.", "Viewport Line", true);
                }
                else
                {
                    Alerts.Show("No viewports were found in the current view.", "Viewport Line", true);
                }
                return;
            }

            // Settings are saved only after input checks pass and targets exist, but before the
            // style is applied, so they are kept even if every viewport then fails.
            SaveCurrentSettings(linePattern, selectedWeight);

            // The progress display starts at 10 and shows the number of target viewports.
            VeltavexTheme.BeginWindowOperation(
                this, $"Viewport sınır stilleri uygulanıyor ({targets.Count} viewport)...", progress: 10);

            var color = new Autodesk.Revit.DB.Color(_selectedRgb[0], _selectedRgb[1], _selectedRgb[2]);
            ViewportLineService.ViewportLineRunSummary summary = ViewportLineService.ApplyViewportBoundaryStyle(
                _doc,
                targets,
                linePattern.ElementId,
                selectedWeight,
                color,
                (cur, tot, ph) => VeltavexTheme.UpdateWindowProgress(this, cur, Math.Max(1, tot), ph));

            VeltavexTheme.CompleteWindowProgress(
                this, $"{summary.Updated}/{summary.Total} viewport güncellendi.", summary.Updated, summary.Total);

            ShowSummary(summary);
            // The window stays open when nothing was updated, so the user can change the settings
            // and try again.
            if (summary.Updated > 0)
            {
                Close();
            }
        }

        /// <summary>
        /// Shows the count for each outcome and at most the first five error details.
        /// </summary>
        private static void ShowSummary(ViewportLineService.ViewportLineRunSummary summary)
        {
            var lines = new List<string>
            {
                $"Viewports processed: {summary.Total}",
                $"Successfully updated: {summary.Updated}",
                $"Skipped (locked/unmodifiable view): {summary.SkippedLocked}",
                $"Skipped (crop box boundary could not be resolved): {summary.SkippedNoCropElement}",
                $"Failed during override/verification: {summary.Failed}",
            };

            if (summary.Errors.Count > 0)
            {
                lines.Add("");
                lines.Add("Sample details:");
                foreach (var err in summary.Errors.Take(5))
                {
                    lines.Add("- " + err);
                }
            }

            Alerts.Show(string.Join("\n", lines), "Viewport Line", true);
        }
    }
}
