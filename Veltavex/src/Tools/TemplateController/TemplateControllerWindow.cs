/*
 * Hosts a naming-compliance tool for the active Revit document. It scans families and types,
 * materials, file-health items and a CSV rule list through TemplateControllerService, and keeps
 * each result as a cached list of string-keyed row dictionaries. Those rows are shown in four
 * sections. Rows carry keys such as is_valid, current_name and correct_name, and the count of rows
 * whose is_valid is not boolean true drives summaries and button enabling. Rename actions send
 * rows to the service and then re-run the matching validation, so the caches reflect the model
 * again. The family and material sections each keep a compliance mode that is mirrored between an
 * invalid-only checkbox and an injected combo, with _syncingComplianceUi suppressing the echo
 * events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Ui;
using Veltavex.Shared.Reports;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

namespace Veltavex.Tools.TemplateController
{
    /// <summary>
    /// Window code for the template controller. Every control is looked up by name through Find, so
    /// controls missing from the XAML are skipped rather than failing.
    /// </summary>
    public sealed class TemplateControllerWindow : PyXamlWindow
    {
        /// <summary>
        /// UiDoc and Doc are re-read from the application on every access, so they follow the
        /// currently active document. Doc is null when no document is open, and most actions return
        /// early in that case.
        /// </summary>
        private readonly UIApplication _uiApp;
        private UIDocument UiDoc => _uiApp.ActiveUIDocument;
        private Document Doc => UiDoc?.Document;

        /// <summary>
        /// Each cache is replaced wholesale by the scan that fills it, never merged. The family and
        /// material grids show filtered lists that hold the same dictionary objects as these
        /// caches.
        /// </summary>
        private List<Dictionary<string, object>> _familyCache = new();
        private List<Dictionary<string, object>> _materialCache = new();
        private List<Dictionary<string, object>> _fileHealthCache = new();
        private List<Dictionary<string, object>> _csvCache = new();

        /// <summary>
        /// An empty path is passed as-is to LoadCsvConventions. The path is cleared again when the
        /// service reports that it fell back to its default rules.
        /// </summary>
        private string _activeCsvPath = string.Empty;
        private bool _allowSpaces = true;
        /// <summary>
        /// Modes recognised by FilterComplianceRows are "all", "invalid", "compliant" and
        /// "space_warn". Any other value matches no filter branch, so every row is shown.
        /// </summary>
        private string _familyComplianceMode = "invalid";
        private string _materialComplianceMode = "invalid";

        private ComboBox? _familyComplianceCombo;
        private ComboBox? _materialComplianceCombo;
        /// <summary>
        /// This flag is true only while SetComplianceMode writes the checkbox and combo itself.
        /// Their change handlers check it and return, so a programmatic update does not loop back
        /// into SetComplianceMode.
        /// </summary>
        private bool _syncingComplianceUi;

        /// <summary>
        /// The base class receives the XAML path, the optional owner handle and true.
        /// </summary>
        public TemplateControllerWindow(UIApplication uiApp, IntPtr? ownerHandle = null)
            : base("Tools/TemplateController/ui.xaml", ownerHandle, true)
        {
            // A null application fails here, before any control is wired.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            Title = "Veltavex | Template Controller";

            // WireControls must run before LoadInitialState. LoadInitialState calls
            // SetComplianceMode, which relies on the combos created by InjectComplianceControls
            // during wiring.
            using (InitializingWindow())
            {
                WireControls();
                LoadInitialState();
            }
        }

        /// <summary>
        /// Connects every named control to its handler. Missing controls are skipped by the
        /// helpers, which leaves that feature inert.
        /// </summary>
        private void WireControls()
        {
            // The navigation buttons only switch the visible section. The four back buttons all
            // return to the welcome panel.
            WireButton("btnFamilyTemplates", (_, _) => ShowSection("family"));
            WireButton("btnMaterialTemplates", (_, _) => ShowSection("material"));
            WireButton("btnNamingConventions", (_, _) => ShowSection("csv"));
            WireButton("btnFileHealth", (_, _) => ShowSection("health"));
            WireButton("btnBackToWelcome", (_, _) => ShowSection("welcome"));
            WireButton("btnBackToWelcome2", (_, _) => ShowSection("welcome"));
            WireButton("btnBackToWelcome3", (_, _) => ShowSection("welcome"));
            WireButton("btnBackToWelcome4", (_, _) => ShowSection("welcome"));

            // These global actions span all sections at once.
            WireButton("btnValidateAllPatterns", (_, _) => ValidateAllPatterns());
            WireButton("btnFixAllInvalidNaming", (_, _) => FixAllInvalidNaming());
            WireButton("btnOpenNamingHtmlReport", (_, _) => OpenNamingHtmlReport());
            WireButton("btnExportAllNamingCsv", (_, _) => ExportAllNamingCsv());
            WireButton("btnRefreshAll", (_, _) => RefreshAllData());

            // The family invalid-only checkbox does not filter directly. It is translated into a
            // compliance mode by OnInvalidCheckToggled.
            WireCheckBox("chkFamilyInvalidOnly", (_, _) => OnInvalidCheckToggled(false));
            WireTextBox("txtFamilySearch", (_, _) => RefreshFamilyGrid());
            WireButton("btnRenameSelectedFamilies", (_, _) => RenameSelectedFamilies());
            WireButton("btnCustomBatchFamilies", (_, _) => CustomBatchRename(false));
            WireButton("btnSelectFamilyInstances", (_, _) => SelectSelectedFamilyInstances());
            WireButton("btnRenameInvalidFamilies", (_, _) => RenameAllInvalidFamilies());
            // The export receives the whole family cache, not the filtered rows currently visible
            // in the grid.
            WireButton("btnExportFamilyResults", (_, _) => ExportSectionCsv(_familyCache, "Family_Naming_Report"));
            WireButton("btnValidateFamilyPattern", (_, _) => ValidateFamilyPattern());
            // Refresh re-reads the model through ValidateFamilyPattern rather than only
            // re-filtering the cached rows.
            WireButton("btnRefreshFamily", (_, _) => ValidateFamilyPattern());

            // Either XAML name for the grid is accepted: the second name is tried only when the
            // first finds nothing.
            var famGrid = Find<DataGrid>("FamilyResultsGrid") ?? Find<DataGrid>("dgFamilyResults");
            if (famGrid != null)
            {
                famGrid.SelectionChanged += (_, _) => UpdateFamilySelectionButtons();
                // This only affects columns already declared in the XAML at wiring time.
                ConfigureEditableTargetColumn(famGrid);
            }

            WireCheckBox("chkMaterialInvalidOnly", (_, _) => OnInvalidCheckToggled(true));
            WireTextBox("txtMaterialSearch", (_, _) => RefreshMaterialGrid());
            WireButton("btnRenameSelectedMaterials", (_, _) => RenameSelectedMaterials());
            WireButton("btnCustomBatchMaterials", (_, _) => CustomBatchRename(true));
            WireButton("btnRenameInvalidMaterials", (_, _) => RenameAllInvalidMaterials());
            WireButton("btnExportMaterialResults", (_, _) => ExportSectionCsv(_materialCache, "Material_Naming_Report"));
            WireButton("btnValidateMaterialPattern", (_, _) => ValidateMaterialPattern());
            WireButton("btnRefreshMaterial", (_, _) => ValidateMaterialPattern());

            var matGrid = Find<DataGrid>("MaterialResultsGrid") ?? Find<DataGrid>("dgMaterialResults");
            if (matGrid != null)
            {
                matGrid.SelectionChanged += (_, _) => UpdateMaterialSelectionButtons();
                ConfigureEditableTargetColumn(matGrid);
            }

            // Runs after the checkboxes are wired. The named button only lends its Style to the
            // injected button.
            InjectComplianceControls(isMaterial: false, checkBoxName: "chkFamilyInvalidOnly", "btnSelectFamilyInstances");
            InjectComplianceControls(isMaterial: true, checkBoxName: "chkMaterialInvalidOnly", "btnRenameSelectedMaterials");

            // Both the CSV filter checkbox and the CSV search box re-filter the cached rules
            // without reloading the file.
            WireCheckBox("chkCsvMissingOnly", (_, _) => RefreshCsvGrid());
            WireTextBox("txtCsvSearch", (_, _) => RefreshCsvGrid());
            WireButton("btnOpenReferenceTable", (_, _) => OpenReferenceTableDialog());
            WireButton("btnValidateCSVData", (_, _) => ValidateCsvData());
            // The CSV refresh button reloads the rule file, not just the grid.
            WireButton("btnRefreshCSV", (_, _) => ValidateCsvData());

            // The file-health export likewise sends the full cache.
            WireButton("btnFixFileHealthNames", (_, _) => FixFileHealthNames());
            WireButton("btnExportFileHealthCsv", (_, _) => ExportSectionCsv(_fileHealthCache, "File_Health_Naming_Report"));
            WireButton("btnRunFileHealth", (_, _) => RunFileHealthCheck());
        }

        /// <summary>
        /// Attaches a Click handler when the button exists, and does nothing otherwise.
        /// </summary>
        private void WireButton(string name, RoutedEventHandler handler)
        {
            var btn = Find<Button>(name);
            if (btn != null) btn.Click += handler;
        }

        /// <summary>
        /// The same handler is attached to both Checked and Unchecked, so the handler must read the
        /// checkbox's current state itself.
        /// </summary>
        private void WireCheckBox(string name, RoutedEventHandler handler)
        {
            var cb = Find<CheckBox>(name);
            if (cb != null)
            {
                cb.Checked += handler;
                cb.Unchecked += handler;
            }
        }

        /// <summary>
        /// TextChanged fires on every edit, so search filters are re-applied on each keystroke.
        /// </summary>
        private void WireTextBox(string name, TextChangedEventHandler handler)
        {
            var tb = Find<TextBox>(name);
            if (tb != null) tb.TextChanged += handler;
        }

        /// <summary>
        /// Restores the CSV path, the filter default and the space setting from saved settings. It
        /// then shows the welcome panel and runs a full scan.
        /// </summary>
        private void LoadInitialState()
        {
            var settings = TemplateControllerService.LoadSettings();
            // A missing csv_path key yields an empty path.
            _activeCsvPath = TurkishText.ToUnicode(settings.TryGetValue("csv_path", out var p) ? p : "", true);
            // A missing or non-bool filter_invalid_only value defaults to true. For example, a
            // stored false gives mode "all" for both sections, and a missing key gives "invalid".
            var invOnly = settings.TryGetValue("filter_invalid_only", out var iof) && iof is bool b ? b : true;
            _allowSpaces = settings.TryGetValue("allow_spaces", out var specs) && specs is bool sbs ? sbs : true;

            SetComplianceMode(false, invOnly ? "invalid" : "all");
            SetComplianceMode(true, invOnly ? "invalid" : "all");

            // The welcome branch triggers no lazy validation. The full scan that follows fills the
            // caches, so later section visits normally skip their own validation.
            ShowSection("welcome");
            RefreshAllData();
        }

        /// <summary>
        /// Hides all five panels and then shows one. A section whose cache is empty is validated on
        /// entry, so a section whose scan returned zero rows re-validates on every visit.
        /// Unrecognised names fall through to the welcome panel.
        /// </summary>
        public void ShowSection(string section)
        {
            HideElement(Find<UIElement>("WelcomeGrid"));
            HideElement(Find<UIElement>("FamilyTemplatesGrid"));
            HideElement(Find<UIElement>("MaterialTemplatesGrid"));
            HideElement(Find<UIElement>("NamingConventionsGrid"));
            HideElement(Find<UIElement>("FileHealthGrid"));

            // Lowercasing means "Family" and "family" select the same panel.
            switch (section.ToLowerInvariant())
            {
                case "family":
                    ShowElement(Find<UIElement>("FamilyTemplatesGrid"));
                    if (_familyCache.Count == 0) ValidateFamilyPattern();
                    break;
                case "material":
                    ShowElement(Find<UIElement>("MaterialTemplatesGrid"));
                    if (_materialCache.Count == 0) ValidateMaterialPattern();
                    break;
                case "csv":
                    ShowElement(Find<UIElement>("NamingConventionsGrid"));
                    if (_csvCache.Count == 0) ValidateCsvData();
                    break;
                case "health":
                    ShowElement(Find<UIElement>("FileHealthGrid"));
                    if (_fileHealthCache.Count == 0) RunFileHealthCheck();
                    break;
                default:
                    ShowElement(Find<UIElement>("WelcomeGrid"));
                    break;
            }
        }

        /// <summary>
        /// busy shows an indeterminate progress bar. Because the default is false, any later plain
        /// status call collapses the bar again.
        /// </summary>
        private void SetStatus(string message, bool busy = false)
        {
            var statusText = Find<TextBlock>("txtStatus");
            if (statusText != null) statusText.Text = message;

            var pb = Find<ProgressBar>("pbProgress");
            if (pb != null)
            {
                pb.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                pb.IsIndeterminate = busy;
            }
        }

        /// <summary>
        /// Fills the family, material and file-health caches, and when present the CSV rules, from
        /// one PrecollectProjectData call. It then redraws every grid and reports the number of
        /// invalid rows.
        /// </summary>
        private void RefreshAllData()
        {
            if (Doc == null) return;
            SetStatus("Scanning project naming conventions...", true);
            VeltavexTheme.BeginWindowOperation(this, "ISO 19650 isimlendirme kuralları taranıyor...", 10, false);

            try
            {
                // The progress callback forwards each phase to the window progress display.
                // Math.Max(1, tot) turns a reported total of 0 into 1.
                var pre = TemplateControllerService.PrecollectProjectData(Doc, null, (cur, tot, ph) =>
                {
                    VeltavexTheme.UpdateWindowProgress(this, cur, Math.Max(1, tot), ph, true);
                }, null, "tr");

                // If a value has another type, the as-cast yields null and the cache becomes an
                // empty list instead.
                _familyCache = pre["families"] as List<Dictionary<string, object>> ?? new();
                _materialCache = pre["materials"] as List<Dictionary<string, object>> ?? new();
                _fileHealthCache = pre["file_health"] as List<Dictionary<string, object>> ?? new();
                
                // The CSV cache is replaced only when the report has a rules list of the expected
                // type. Otherwise the previous rules are kept.
                if (pre["csv"] is IDictionary<string, object> csvReport && csvReport.TryGetValue("rules", out var rulesObj) && rulesObj is List<Dictionary<string, object>> rules)
                {
                    _csvCache = rules;
                }

                RefreshFamilyGrid();
                RefreshMaterialGrid();
                RefreshCsvGrid();
                RenderFileHealthCards();

                // A row counts as invalid unless is_valid is boolean true. For example, 1 family
                // with false plus 2 materials with null plus 0 file-health rows gives 3.
                int bad = _familyCache.Count(r => !(r["is_valid"] is bool v && v)) +
                          _materialCache.Count(r => !(r["is_valid"] is bool v && v)) +
                          _fileHealthCache.Count(r => !(r["is_valid"] is bool v && v));

                UpdateGlobalActionButtons();
                string summary = $"ISO 19650 İsimlendirme Denetimi tamamlandı ({bad} bulgu).";
                SetStatus(summary);
                VeltavexTheme.CompleteWindowProgress(this, summary, 0, 0);
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message);
                VeltavexTheme.SetWindowProgressError(this, ex.Message);
            }
        }

        /// <summary>
        /// After the full refresh the family cache is normally filled, so ShowSection does not
        /// validate the families a second time.
        /// </summary>
        private void ValidateAllPatterns()
        {
            RefreshAllData();
            ShowSection("family");
        }

        /// <summary>
        /// Reloads settings on every call, so a changed prefix, separator or ASCII rule applies
        /// without reopening the window. It also refreshes _allowSpaces.
        /// </summary>
        private void ValidateFamilyPattern()
        {
            if (Doc == null) return;
            var settings = TemplateControllerService.LoadSettings();
            string pfx = TurkishText.ToUnicode(settings["naming_prefix"], true);
            string sep = TurkishText.ToUnicode(settings["separator"], true);
            // A non-bool ascii_only value is treated as true.
            bool asc = settings["ascii_only"] is bool b ? b : true;
            _allowSpaces = settings.TryGetValue("allow_spaces", out var specs) && specs is bool sbs ? sbs : true;

            // The resulting rows replace the family cache. The grid, summary and buttons are
            // redrawn from it.
            _familyCache = TemplateControllerService.ValidateFamiliesInProject(
                Doc, pfx, sep, asc, null, null, false, false, _allowSpaces, null, true, true, null);

            RefreshFamilyGrid();
            UpdateGlobalActionButtons();
            SetStatus($"Validated {_familyCache.Count} families and system types.");
        }

        /// <summary>
        /// Material validation uses only the prefix and the ASCII rule; no separator or space
        /// setting is passed.
        /// </summary>
        private void ValidateMaterialPattern()
        {
            if (Doc == null) return;
            var settings = TemplateControllerService.LoadSettings();
            string pfx = TurkishText.ToUnicode(settings["naming_prefix"], true);
            bool asc = settings["ascii_only"] is bool b ? b : true;

            _materialCache = TemplateControllerService.ValidateMaterialsInProject(
                Doc, pfx, asc, null, null, false, false, null, null);

            RefreshMaterialGrid();
            UpdateGlobalActionButtons();
            SetStatus($"Validated {_materialCache.Count} materials.");
        }

        /// <summary>
        /// Loads the CSV rules from _activeCsvPath. This runs without an open document.
        /// </summary>
        private void ValidateCsvData()
        {
            var report = TemplateControllerService.LoadCsvConventions(_activeCsvPath, "auto", 0, 1, -1, true, "custom", true);
            // When the service fell back to its default rules, the stored path is cleared for the
            // rest of this window's use. The saved setting is not changed here.
            if (report.TryGetValue("fallback_used", out var fb) && fb is bool b && b)
            {
                _activeCsvPath = string.Empty;
            }

            // A missing or mistyped rules value leaves the CSV grid empty.
            _csvCache = report["rules"] as List<Dictionary<string, object>> ?? new();

            var mapText = Find<TextBlock>("CsvMappingText");
            // Shows the path the report says it loaded, which after a fallback differs from the
            // requested one.
            if (mapText != null) mapText.Text = "Loaded rules from: " + TurkishText.ToUnicode(report["csv_path"], true);

            RefreshCsvGrid();
            // fallback_used is read again to choose between the two status texts.
            string status = (report.TryGetValue("fallback_used", out var fbu) && fbu is bool u && u) 
                ? $"Önceki dosya bulunamadı; varsayılan ISO 19650 sözlüğü yüklendi ({_csvCache.Count} kural)." 
                : $"Loaded {_csvCache.Count} CSV naming rules.";
            SetStatus(status);
        }

        /// <summary>
        /// Scans the file-health items with the current prefix, separator and ASCII settings, and
        /// replaces that cache.
        /// </summary>
        private void RunFileHealthCheck()
        {
            if (Doc == null) return;
            var settings = TemplateControllerService.LoadSettings();
            string pfx = TurkishText.ToUnicode(settings["naming_prefix"], true);
            string sep = TurkishText.ToUnicode(settings["separator"], true);
            bool asc = settings["ascii_only"] is bool b ? b : true;

            _fileHealthCache = TemplateControllerService.CollectFileHealthData(Doc, pfx, sep, asc, true, true, null, null, true, false, false, null);

            RenderFileHealthCards();
            UpdateGlobalActionButtons();
            SetStatus($"Scanned {_fileHealthCache.Count} views, sheets, schedules, and levels.");
        }

        /// <summary>
        /// The grid shows the filtered rows, while the summary and enable states are counted over
        /// the whole cache. For example, 10 rows with 3 invalid in "invalid" mode show 3 rows and
        /// "10 total | 7 valid | 3 invalid".
        /// </summary>
        private void RefreshFamilyGrid()
        {
            string search = (Find<TextBox>("txtFamilySearch")?.Text ?? string.Empty).Trim();
            var displayRows = FilterComplianceRows(_familyCache, _familyComplianceMode, search);

            var grid = Find<DataGrid>("FamilyResultsGrid") ?? Find<DataGrid>("dgFamilyResults");
            // Assigning a new list clears the grid selection. That is why the selection buttons
            // are re-evaluated at the end.
            if (grid != null) grid.ItemsSource = displayRows;

            int bad = _familyCache.Count(r => !(r["is_valid"] is bool v && v));
            var summary = Find<TextBlock>("FamilySummaryText");
            if (summary != null) summary.Text = $"Families & Types: {_familyCache.Count} total | {_familyCache.Count - bad} valid | {bad} invalid";

            var renameBtn = Find<Button>("btnRenameInvalidFamilies");
            // Bulk rename is possible only when at least one row is invalid, while export and
            // batch need just any row.
            if (renameBtn != null) renameBtn.IsEnabled = bad > 0;

            var expBtn = Find<Button>("btnExportFamilyResults");
            if (expBtn != null) expBtn.IsEnabled = _familyCache.Count > 0;

            var batchBtn = Find<Button>("btnCustomBatchFamilies");
            if (batchBtn != null) batchBtn.IsEnabled = _familyCache.Count > 0;

            UpdateFamilySelectionButtons();
        }

        /// <summary>
        /// Mirrors RefreshFamilyGrid for materials, using the material compliance mode and search
        /// box.
        /// </summary>
        private void RefreshMaterialGrid()
        {
            string search = (Find<TextBox>("txtMaterialSearch")?.Text ?? string.Empty).Trim();
            var displayRows = FilterComplianceRows(_materialCache, _materialComplianceMode, search);

            var grid = Find<DataGrid>("MaterialResultsGrid") ?? Find<DataGrid>("dgMaterialResults");
            if (grid != null) grid.ItemsSource = displayRows;

            int bad = _materialCache.Count(r => !(r["is_valid"] is bool v && v));
            var summary = Find<TextBlock>("MaterialSummaryText");
            if (summary != null) summary.Text = $"Materials: {_materialCache.Count} total | {_materialCache.Count - bad} valid | {bad} invalid";

            var renameBtn = Find<Button>("btnRenameInvalidMaterials");
            if (renameBtn != null) renameBtn.IsEnabled = bad > 0;

            var expBtn = Find<Button>("btnExportMaterialResults");
            if (expBtn != null) expBtn.IsEnabled = _materialCache.Count > 0;

            var batchBtn = Find<Button>("btnCustomBatchMaterials");
            if (batchBtn != null) batchBtn.IsEnabled = _materialCache.Count > 0;

            UpdateMaterialSelectionButtons();
        }

        /// <summary>
        /// Filters the CSV rules by the missing-only checkbox and by a case-insensitive search over
        /// code, description and section.
        /// </summary>
        private void RefreshCsvGrid()
        {
            bool missingOnly = Find<CheckBox>("chkCsvMissingOnly")?.IsChecked == true;
            string search = (Find<TextBox>("txtCsvSearch")?.Text ?? string.Empty).Trim();

            var displayRows = _csvCache.Where(r =>
            {
                // With missing-only set, rules whose is_valid is true are dropped before the
                // search text is checked.
                if (missingOnly && r["is_valid"] is bool valid && valid) return false;
                if (search.Length > 0)
                {
                    string text = $"{r["code"]} {r["description"]} {r["section"]}";
                    if (text.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) return false;
                }
                return true;
            }).ToList();

            var grid = Find<DataGrid>("CsvResultsGrid") ?? Find<DataGrid>("dgNamingConventions");
            if (grid != null) grid.ItemsSource = displayRows;

            var summary = Find<TextBlock>("CsvSummaryText");
            // The summary shows both the total number of loaded rules and the number left after
            // filtering.
            if (summary != null) summary.Text = $"Naming conventions: {_csvCache.Count} rules loaded ({displayRows.Count} shown)";
        }

        /// <summary>
        /// Builds a new read-only DataGrid on each call and replaces the scroll viewer's content
        /// with it. The fix button is updated even when the container is absent.
        /// </summary>
        private void RenderFileHealthCards()
        {
            var container = Find<ScrollViewer>("FileHealthScrollViewer");
            if (container != null)
            {
                var typeGrid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    CanUserAddRows = false,
                    CanUserDeleteRows = false,
                    SelectionMode = DataGridSelectionMode.Extended
                };
                // The file-health cache itself is bound, unfiltered, so this grid always lists
                // every row.
                typeGrid.ItemsSource = _fileHealthCache;

                var headers = new[] { ("ID", "element_id"), ("Category", "category"), ("Current name", "current_name"), ("Suggested name", "correct_name"), ("Message", "validation_message") };
                foreach (var (header, path) in headers)
                {
                    // A path such as "[element_id]" binds through the dictionary indexer, so each
                    // column reads one key of the row.
                    typeGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding("[" + path + "]") });
                }

                container.Content = typeGrid;
            }

            int bad = _fileHealthCache.Count(r => !(r["is_valid"] is bool v && v));
            var fixBtn = Find<Button>("btnFixFileHealthNames");
            if (fixBtn != null) fixBtn.IsEnabled = bad > 0;
        }

        /// <summary>
        /// Both family actions need at least one selected row; no grid counts as no selection.
        /// </summary>
        private void UpdateFamilySelectionButtons()
        {
            var famGrid = Find<DataGrid>("FamilyResultsGrid") ?? Find<DataGrid>("dgFamilyResults");
            bool hasSel = famGrid != null && famGrid.SelectedItems.Count > 0;

            var renameBtn = Find<Button>("btnRenameSelectedFamilies");
            if (renameBtn != null) renameBtn.IsEnabled = hasSel;

            var instBtn = Find<Button>("btnSelectFamilyInstances");
            if (instBtn != null) instBtn.IsEnabled = hasSel;
        }

        /// <summary>
        /// Only the material rename button depends on the material selection.
        /// </summary>
        private void UpdateMaterialSelectionButtons()
        {
            var matGrid = Find<DataGrid>("MaterialResultsGrid") ?? Find<DataGrid>("dgMaterialResults");
            bool hasSel = matGrid != null && matGrid.SelectedItems.Count > 0;

            var renameBtn = Find<Button>("btnRenameSelectedMaterials");
            if (renameBtn != null) renameBtn.IsEnabled = hasSel;
        }

        /// <summary>
        /// Enables the global fix whenever any of the three caches holds a row whose is_valid is
        /// not true.
        /// </summary>
        private void UpdateGlobalActionButtons()
        {
            int bad = _familyCache.Count(r => !(r["is_valid"] is bool v && v))
                    + _materialCache.Count(r => !(r["is_valid"] is bool v && v))
                    + _fileHealthCache.Count(r => !(r["is_valid"] is bool v && v));

            var fixAllBtn = Find<Button>("btnFixAllInvalidNaming");
            if (fixAllBtn != null) fixAllBtn.IsEnabled = bad > 0;
        }

        /// <summary>
        /// Renames only the selected family rows, using the names typed into the editable target
        /// column after each one is checked.
        /// </summary>
        private void RenameSelectedFamilies()
        {
            if (Doc == null) return;
            var grid = Find<DataGrid>("FamilyResultsGrid") ?? Find<DataGrid>("dgFamilyResults");
            if (grid == null || grid.SelectedItems.Count == 0) return;

            // Commits a pending cell edit so the typed correct_name reaches the row dictionary
            // before the rows are read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            // OfType drops grid items that are not row dictionaries.
            var selectedRows = grid.SelectedItems.OfType<IDictionary<string, object>>().ToList();
            // One disallowed target aborts the whole batch, with its error shown in the status.
            // When nothing is prepared and no error is set, the status text is set to an empty
            // string.
            if (!PrepareSelectedRowsForRename(selectedRows, out var prepared, out var spaceWarningCount, out var error))
            {
                SetStatus(error);
                return;
            }

            var result = TemplateControllerService.BatchRenameElements(Doc, prepared, "Veltavex - Custom Selected Rename", null, null);
            // Re-validating after the rename rebuilds the cache from the model, which discards the
            // edited row values.
            ValidateFamilyPattern();
            SetStatus(spaceWarningCount > 0
                ? $"{result["renamed"]} seçili family / tip güncellendi ({spaceWarningCount} isimde boşluk karakteri var — ISO 19650 uyarısı ile uygulandı)."
                : $"Renamed {result["renamed"]} selected family/type items.");
        }

        /// <summary>
        /// Same flow as RenameSelectedFamilies, applied to the material grid.
        /// </summary>
        private void RenameSelectedMaterials()
        {
            if (Doc == null) return;
            var grid = Find<DataGrid>("MaterialResultsGrid") ?? Find<DataGrid>("dgMaterialResults");
            if (grid == null || grid.SelectedItems.Count == 0) return;

            grid.CommitEdit(DataGridEditingUnit.Row, true);

            var selectedRows = grid.SelectedItems.OfType<IDictionary<string, object>>().ToList();
            if (!PrepareSelectedRowsForRename(selectedRows, out var prepared, out var spaceWarningCount, out var error))
            {
                SetStatus(error);
                return;
            }

            var result = TemplateControllerService.BatchRenameElements(Doc, prepared, "Veltavex - Custom Selected Rename", null, null);
            ValidateMaterialPattern();
            SetStatus(spaceWarningCount > 0
                ? $"{result["renamed"]} seçili malzeme güncellendi ({spaceWarningCount} isimde boşluk karakteri var — ISO 19650 uyarısı ile uygulandı)."
                : $"Renamed {result["renamed"]} selected materials.");
        }

        /// <summary>
        /// Sends every invalid cached row to the rename, skipping the target check used by the
        /// selected-row path. Because grid rows share dictionary objects with the cache, an edited
        /// correct_name in any row is included.
        /// </summary>
        private void RenameAllInvalidFamilies()
        {
            if (Doc == null) return;
            var rows = _familyCache.Where(r => !(r["is_valid"] is bool v && v)).Cast<IDictionary<string, object>>().ToList();
            if (rows.Count == 0) return;
            // The rename result is not read here, so the status does not include a count.
            TemplateControllerService.BatchRenameElements(Doc, rows, "Veltavex - Standardize Family Naming", null, null);
            ValidateFamilyPattern();
            SetStatus("Family ve Sistem Tipi isimleri UniFormat standardına göre yeniden adlandırıldı.");
        }

        /// <summary>
        /// Material counterpart of RenameAllInvalidFamilies.
        /// </summary>
        private void RenameAllInvalidMaterials()
        {
            if (Doc == null) return;
            var rows = _materialCache.Where(r => !(r["is_valid"] is bool v && v)).Cast<IDictionary<string, object>>().ToList();
            if (rows.Count == 0) return;
            TemplateControllerService.BatchRenameElements(Doc, rows, "Veltavex - Standardize Material Naming", null, null);
            ValidateMaterialPattern();
            SetStatus("Malzeme isimleri MasterFormat standardına göre yeniden adlandırıldı.");
        }

        /// <summary>
        /// Renames the invalid file-health rows, then rescans so the cards show the new state.
        /// </summary>
        private void FixFileHealthNames()
        {
            if (Doc == null) return;
            var rows = _fileHealthCache.Where(r => !(r["is_valid"] is bool v && v)).Cast<IDictionary<string, object>>().ToList();
            if (rows.Count == 0) return;
            var result = TemplateControllerService.BatchRenameElements(Doc, rows, "Veltavex - Fix File Health Naming", null, null);
            RunFileHealthCheck();
            SetStatus($"Görünüm, Pafta ve Metraj isimleri dosya sağlığı kurallarına göre düzeltildi ({result["renamed"]} öğe).");
        }

        /// <summary>
        /// A single service call standardises every category at once. A full RefreshAllData follows
        /// so all caches and grids match the model.
        /// </summary>
        private void FixAllInvalidNaming()
        {
            if (Doc == null) return;
            var result = TemplateControllerService.BatchStandardizeInvalidNamingDirect(
                Doc, true, true, true, null, "_", true, null, _allowSpaces, null);
            RefreshAllData();
            SetStatus($"ISO 19650 İsimlendirme Otomatik Onarımı tamamlandı ({result["renamed"]} öğe güncellendi).");
        }

        /// <summary>
        /// Returns the cached rows that pass the mode and search. The list contains the same
        /// dictionary objects, not copies. For example, "space_warn" keeps only rows whose
        /// has_space_warning is true, whatever their validity.
        /// </summary>
        private static List<Dictionary<string, object>> FilterComplianceRows(List<Dictionary<string, object>> cache, string mode, string search)
        {
            return cache.Where(r =>
            {
                // TryGetValue means a row without is_valid counts as invalid, and a row without
                // has_space_warning counts as having no warning.
                bool isValid = r.TryGetValue("is_valid", out var v) && v is bool b && b;
                bool hasSpaceWarning = r.TryGetValue("has_space_warning", out var sw) && sw is bool sbb && sbb;
                if (mode == "invalid" && isValid) return false;
                if (mode == "compliant" && !isValid) return false;
                if (mode == "space_warn" && !hasSpaceWarning) return false;
                if (search.Length > 0)
                {
                    // The search is a case-insensitive substring match over the current name, the
                    // correct name, the category and the message joined together.
                    string text = $"{r["current_name"]} {r["correct_name"]} {r["category"]} {r["validation_message"]}";
                    if (text.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) return false;
                }
                return true;
            }).ToList();
        }

        /// <summary>
        /// Builds rename payloads from the selected rows. Each row is copied, its target name is
        /// checked and normalised, and spaces are counted. It returns true only when at least one
        /// payload was prepared and no target was refused.
        /// </summary>
        private static bool PrepareSelectedRowsForRename(
            IEnumerable<IDictionary<string, object>> selectedRows,
            out List<IDictionary<string, object>> prepared,
            out int spaceWarningCount,
            out string error)
        {
            prepared = new List<IDictionary<string, object>>();
            spaceWarningCount = 0;
            error = string.Empty;

            foreach (var row in selectedRows)
            {
                // Copying keeps the normalisation out of the cached row, so a refused batch leaves
                // the cache untouched.
                var payload = new Dictionary<string, object>(row);
                // correct_name is preferred. suggested_name is used when that key is absent or its
                // value is blank.
                string target = TurkishText.ToUnicode(payload.TryGetValue("correct_name", out var t) ? t : payload["suggested_name"], true);
                if (string.IsNullOrWhiteSpace(target))
                {
                    target = TurkishText.ToUnicode(payload["suggested_name"], true);
                }

                // Each target goes through the shared rename rule. The first refused name stops
                // the whole preparation and is reported together with the offending name.
                var evaluation = TemplateControllerRules.EvaluateTargetNameForRename(target, false);
                if (!(evaluation["is_allowed"] is bool allowed && allowed))
                {
                    error = TurkishText.ToUnicode(evaluation["error_message"], true) + ": " + target;
                    return false;
                }

                string normalized = TurkishText.ToUnicode(evaluation["normalized_name"], true);
                // Both name keys receive the normalised name, so the payload agrees whichever key
                // the rename reads.
                payload["suggested_name"] = normalized;
                payload["correct_name"] = normalized;

                // Names with spaces are still allowed but counted, so the caller can mention them
                // in its status.
                if (evaluation["has_space_warning"] is bool hasWarn && hasWarn)
                {
                    spaceWarningCount++;
                }

                prepared.Add(payload);
            }

            return prepared.Count > 0;
        }

        /// <summary>
        /// Leaves only the column bound to "[correct_name]" editable and makes every other column
        /// read-only. The target binding is replaced with a two-way, per-keystroke binding, so
        /// typing writes straight into the row dictionary.
        /// </summary>
        private static void ConfigureEditableTargetColumn(DataGrid? grid)
        {
            if (grid == null) return;
            grid.IsReadOnly = false;
            foreach (var column in grid.Columns)
            {
                // The target column is recognised by its binding path, not by its header.
                bool isTargetColumn = column is DataGridTextColumn txtCol
                    && txtCol.Binding is System.Windows.Data.Binding binding
                    && string.Equals(binding.Path?.Path, "[correct_name]", StringComparison.Ordinal);
                if (isTargetColumn && column is DataGridTextColumn col)
                {
                    col.IsReadOnly = false;
                    col.Binding = new System.Windows.Data.Binding("[correct_name]")
                    {
                        Mode = System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                    };
                }
                else
                {
                    column.IsReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Adds a compliance-mode combo right after the invalid-only checkbox and a "select
        /// compliant" button at the end of the same WrapPanel. If the checkbox's parent is not a
        /// WrapPanel, nothing is added and the combo field stays null.
        /// </summary>
        private void InjectComplianceControls(bool isMaterial, string checkBoxName, string styleSourceButtonName)
        {
            var invCb = Find<CheckBox>(checkBoxName);
            var parent = invCb?.Parent as WrapPanel;
            if (parent == null) return;

            var combo = new ComboBox
            {
                Width = 175,
                Margin = new Thickness(0, 0, 12, 0),
                ToolTip = "Şablon uyum durumu filtresi",
                SelectedValuePath = "Tag"
            };

            // Each item's Tag holds a mode string understood by FilterComplianceRows.
            var items = new[]
            {
                ("Tümü", "all"),
                ("Yalnız Hatalı", "invalid"),
                ("Şablona Uygun Olanlar", "compliant"),
                ("Boşluk Uyarılı", "space_warn")
            };

            foreach (var item in items)
            {
                combo.Items.Add(new ComboBoxItem { Content = item.Item1, Tag = item.Item2 });
            }

            // Index 1 selects the "invalid" item. It is set before the handler is attached, so no
            // mode change fires here.
            combo.SelectedIndex = 1;
            combo.SelectionChanged += (_, _) =>
            {
                // Ignores selection changes caused by SetComplianceMode itself.
                if (_syncingComplianceUi) return;
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string selectedMode)
                {
                    SetComplianceMode(isMaterial, selectedMode);
                }
            };

            if (isMaterial) _materialComplianceCombo = combo;
            else _familyComplianceCombo = combo;

            // invCb is non-null here because parent was taken from it. If it were not found among
            // the children, the combo would be inserted first.
            int invIndex = parent.Children.IndexOf(invCb!);
            parent.Children.Insert(invIndex >= 0 ? invIndex + 1 : 0, combo);

            var btn = new Button
            {
                Content = "Şablona Uygunları Seç",
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Şablona uygun (geçerli) satırları toplu seçer",
                Style = Find<Button>(styleSourceButtonName)?.Style
            };
            btn.Click += (_, _) => SelectCompliantRows(isMaterial);
            parent.Children.Add(btn);
        }

        /// <summary>
        /// Checking the box forces "invalid" and unchecking forces "all", replacing any other mode
        /// picked in the combo.
        /// </summary>
        private void OnInvalidCheckToggled(bool isMaterial)
        {
            if (_syncingComplianceUi) return;
            var chk = Find<CheckBox>(isMaterial ? "chkMaterialInvalidOnly" : "chkFamilyInvalidOnly");
            bool isChecked = chk?.IsChecked == true;
            SetComplianceMode(isMaterial, isChecked ? "invalid" : "all");
        }

        /// <summary>
        /// Stores the mode and mirrors it to the checkbox, which is ticked only for "invalid", and
        /// to the combo item with the same Tag. It then refreshes the grid.
        /// </summary>
        private void SetComplianceMode(bool isMaterial, string mode)
        {
            _syncingComplianceUi = true;
            // The finally block clears the sync flag even if a control update throws, so later
            // user changes are not ignored.
            try
            {
                if (isMaterial) _materialComplianceMode = mode;
                else _familyComplianceMode = mode;

                var cb = Find<CheckBox>(isMaterial ? "chkMaterialInvalidOnly" : "chkFamilyInvalidOnly");
                if (cb != null) cb.IsChecked = string.Equals(mode, "invalid", StringComparison.Ordinal);

                var combo = isMaterial ? _materialComplianceCombo : _familyComplianceCombo;
                if (combo != null)
                {
                    foreach (var item in combo.Items.OfType<ComboBoxItem>())
                    {
                        if (string.Equals(Convert.ToString(item.Tag, CultureInfo.InvariantCulture), mode, StringComparison.Ordinal))
                        {
                            combo.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            finally
            {
                _syncingComplianceUi = false;
            }

            // The grid refresh runs after the flag is cleared, with the new mode already stored.
            if (isMaterial) RefreshMaterialGrid();
            else RefreshFamilyGrid();
        }

        /// <summary>
        /// Selects every valid row in the visible grid. Modes that hide valid rows are first
        /// switched to "compliant". For example, in "invalid" mode the grid is re-filtered to valid
        /// rows and then all of them are selected.
        /// </summary>
        private void SelectCompliantRows(bool isMaterial)
        {
            var grid = Find<DataGrid>(isMaterial ? "MaterialResultsGrid" : "FamilyResultsGrid")
                       ?? Find<DataGrid>(isMaterial ? "dgMaterialResults" : "dgFamilyResults");
            if (grid == null) return;

            string mode = isMaterial ? _materialComplianceMode : _familyComplianceMode;
            // "compliant" and "all" already show the valid rows, so those modes only re-filter.
            if (mode != "compliant" && mode != "all") SetComplianceMode(isMaterial, "compliant");
            else if (isMaterial) RefreshMaterialGrid();
            else RefreshFamilyGrid();

            // The refresh assigns a new ItemsSource, so the selection is rebuilt from the rows now
            // shown.
            grid.SelectedItems.Clear();
            int count = 0;
            var items = grid.ItemsSource?.OfType<IDictionary<string, object>>() ?? Enumerable.Empty<IDictionary<string, object>>();
            foreach (var row in items)
            {
                if (row.TryGetValue("is_valid", out var vObj) && vObj is bool v && v)
                {
                    grid.SelectedItems.Add(row);
                    count++;
                }
            }

            if (isMaterial) UpdateMaterialSelectionButtons();
            else UpdateFamilySelectionButtons();
            SetStatus($"{count} şablona uygun {(isMaterial ? "malzeme" : "family / tip")} seçildi.");
        }

        /// <summary>
        /// Both batch buttons run the bulk rename of the invalid rows for their section.
        /// </summary>
        private void CustomBatchRename(bool isMaterial)
        {
            if (isMaterial) RenameAllInvalidMaterials();
            else RenameAllInvalidFamilies();
        }

        /// <summary>
        /// Selects the model instances of one family row: the grid's current SelectedItem, even
        /// when several rows are selected.
        /// </summary>
        private void SelectSelectedFamilyInstances()
        {
            var grid = Find<DataGrid>("FamilyResultsGrid") ?? Find<DataGrid>("dgFamilyResults");
            if (grid?.SelectedItem is IDictionary<string, object> row && row.TryGetValue("element_id", out var idObj))
            {
                string idText = TurkishText.ToUnicode(idObj, true);
                // element_id is parsed as an invariant-culture integer. An unparseable id does
                // nothing and leaves the status unchanged.
                if (long.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                {
                    int count = TemplateControllerService.SelectNamingInstancesDirect(UiDoc, id);
                    SetStatus($"Selected {count} element(s) in model.");
                }
            }
        }

        /// <summary>
        /// Opens the reference table dialog and adopts its path only when the dialog returns true
        /// with a non-blank path. That path is saved under csv_path and the rules are reloaded from
        /// it.
        /// </summary>
        private void OpenReferenceTableDialog()
        {
            var dialog = new ReferenceTableWindow(_activeCsvPath, this);
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCsvPath))
            {
                _activeCsvPath = dialog.SelectedCsvPath;
                TemplateControllerService.SaveSettings(new Dictionary<string, object> { ["csv_path"] = _activeCsvPath });
                ValidateCsvData();
            }
        }

        /// <summary>
        /// Collects fresh project data rather than using the caches, renders it as HTML, writes it
        /// to a fixed file name in the user reports folder, and opens the saved report.
        /// </summary>
        private void OpenNamingHtmlReport()
        {
            if (Doc == null) return;

            var pre = TemplateControllerService.PrecollectProjectData(Doc, null, null, null, "tr");
            var html = TemplateControllerService.RenderNamingControllerHtmlReport(pre, "tr");
            string tempPath = Path.Combine(UserConfig.UserDirectory("reports"), "veltavex_naming_controller_report.html");
            // The fixed file name means each report overwrites the previous one.
            UserConfig.AtomicWrite(tempPath, html);

            ReportLauncher.OpenSavedHtmlReport(html, "Naming & Template Controller", tempPath, Doc, UiDoc, null, null, null, true);
        }

        /// <summary>
        /// Exports the three caches as they stand, without rescanning. The service picks the output
        /// path and returns it for the status.
        /// </summary>
        private void ExportAllNamingCsv()
        {
            string path = TemplateControllerService.ExportNamingAuditDirect(
                new Dictionary<string, object>
                {
                    ["families"] = _familyCache.Cast<IDictionary<string, object>>().ToList(),
                    ["materials"] = _materialCache.Cast<IDictionary<string, object>>().ToList(),
                    ["file_health"] = _fileHealthCache.Cast<IDictionary<string, object>>().ToList()
                },
                null,
                "csv"
            );
            SetStatus("Exported CSV report: " + path);
        }

        /// <summary>
        /// Writes one section's full cache to a timestamped CSV in the user reports folder.
        /// </summary>
        private void ExportSectionCsv(List<Dictionary<string, object>> rows, string prefixName)
        {
            // The stamp has one-second resolution, so two exports of a section within the same
            // second produce the same file name.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(UserConfig.UserDirectory("reports"), $"{prefixName}_{stamp}.csv");

            // The rows go under the "families" key whatever section they came from.
            TemplateControllerService.ExportNamingAuditDirect(
                new Dictionary<string, object> { ["families"] = rows.Cast<IDictionary<string, object>>().ToList() },
                path,
                "csv");
            SetStatus($"Exported {rows.Count} rows to {path}");
        }
    }
}
