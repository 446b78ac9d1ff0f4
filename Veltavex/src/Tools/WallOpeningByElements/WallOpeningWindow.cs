/*
 * Hosts the WPF dialog that collects options for cutting wall openings where MEP elements from
 * linked models cross host walls, and hands those options to WallOpeningService for counting,
 * scanning, auditing, reporting and placement. On construction the controls are wired, then
 * settings, links and wall types load inside an initialization scope. Nearly every action begins
 * with CollectUiOptions, which reads every control into a string-keyed dictionary and saves it as
 * settings, so the last used values come back next time. Filter changes re-run the matched-wall
 * count. Button handlers are wrapped so any exception becomes a status line and an error alert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using static Veltavex.Shared.Core.PyText;

namespace Veltavex.Tools.WallOpeningByElements;

public sealed class WallOpeningWindow : PyXamlWindow
{
    /// <summary>
    /// Launch context; the document properties below go through it instead of caching a document.
    /// </summary>
    private readonly ToolLaunchContext _context;
    /// <summary>
    /// Runs the context's active-document validation on every read before returning the UI
    /// document, so each use of Doc repeats that check.
    /// </summary>
    private UIDocument UiDoc
    {
        get
        {
            _context.ValidateActiveDocument();
            return _context.UiDoc;
        }
    }
    private Document? Doc => UiDoc?.Document;

    /// <summary>
    /// Every link found at load time; ScanSelectedLinks matches the list box selection back to
    /// these entries by link instance id.
    /// </summary>
    private List<WallOpeningService.LinkSourceInfo> _allLinks = new();
    /// <summary>
    /// Distinct, non-blank wall type names (compared without case), kept whole so the search box
    /// can filter from the full set each time.
    /// </summary>
    private List<string> _allWallTypeNames = new();

    /// <summary>
    /// The XAML path is resolved by the base window, and a missing uiApp throws before any control
    /// is touched.
    /// </summary>
    public WallOpeningWindow(UIApplication uiApp, nint? ownerHandle = null)
        : base("Tools/WallOpeningByElements/ui.xaml", ownerHandle, applyStyle: true)
    {
        _context = new ToolLaunchContext(uiApp ?? throw new ArgumentNullException(nameof(uiApp)));
        Title = "Veltavex | Wall Penetrations (Linked Models)";

        // Wiring comes before loading, so values set during load already raise the attached
        // handlers; only some handlers check IsInitializing.
        using (InitializingWindow())
        {
            WireControls();
            LoadInitialState();
        }
    }

    /// <summary>
    /// Wraps a link source so the links list box shows its name with a load-state suffix through
    /// ToString.
    /// </summary>
    public sealed class LinkListItem
    {
        public WallOpeningService.LinkSourceInfo Source { get; init; } = null!;

        public override string ToString()
        {
            return Source.Name + (Source.IsLoaded ? " (Loaded)" : " (Unloaded)");
        }
    }

    /// <summary>
    /// Attaches every control handler by element name; a name not found in the XAML is skipped
    /// without error.
    /// </summary>
    private void WireControls()
    {
        // 1. Link control buttons
        WireButton("BtnSelectAllLinks", (_, _) => SetAllLinksSelection(true));
        WireButton("BtnClearLinks", (_, _) => SetAllLinksSelection(false));
        WireButton("BtnScanLinks", (_, _) => ScanSelectedLinks());

        // 2. Clearance preset controls
        WireButton("BtnPreset10", (_, _) => ApplyClearancePreset(10));
        WireButton("BtnPreset20", (_, _) => ApplyClearancePreset(20));
        WireButton("BtnPreset25", (_, _) => ApplyClearancePreset(25));
        WireButton("BtnPreset50", (_, _) => ApplyClearancePreset(50));

        // 3. Filters & CheckBoxes
        WireCheckBox("SkipCurtainWalls", (_, _) => UpdateMatchedWallCount());
        WireCheckBox("OnlyStructuralWalls", (_, _) => UpdateMatchedWallCount());
        WireCheckBox("OnlyExteriorWalls", (_, _) => UpdateMatchedWallCount());
        WireCheckBox("OnlyInteriorWalls", (_, _) => UpdateMatchedWallCount());
        WireCheckBox("LimitToActiveView", (_, _) => UpdateMatchedWallCount());

        // Ignored during initialization so the loading code decides the starting wall type
        // selection itself.
        WireCheckBox("ChkSelectAllWallTypes", (_, _) =>
        {
            if (IsInitializing) return;
            bool selectAll = Find<CheckBox>("ChkSelectAllWallTypes")?.IsChecked == true;
            SetAllWallTypesSelection(selectAll);
            UpdateMatchedWallCount();
        });

        WireTextBox("WallTypeSearchBox", (_, _) => RefreshWallTypesList());

        var lbWallTypes = Find<ListBox>("WallTypeListBox");
        if (lbWallTypes != null)
        {
            // Raw selection handler, not wrapped in WireButton's catch, so only the
            // ArgumentException caught in UpdateMatchedWallCount is turned into a status message
            // here.
            lbWallTypes.SelectionChanged += (_, _) =>
            {
                if (!IsInitializing) UpdateMatchedWallCount();
            };
        }

        // 4. Management / Export / Reports
        WireButton("BtnSelectWalls", (_, _) => SelectMatchedWallsInModel());
        WireButton("BtnAuditPenetrations", (_, _) => RunClearanceAudit());
        WireButton("BtnStampPenetrationTags", (_, _) => StampPenetrationTags());
        WireButton("BtnOpenPenetrationHtml", (_, _) => OpenPenetrationHtmlReport());
        WireButton("BtnExportPenetrationCsv", (_, _) => ExportPenetrationCsv());

        // 5. Main workflow
        WireButton("BtnCancel", (_, _) =>
        {
            DialogResult = false;
            Close();
        });
        WireButton("BtnExecute", (_, _) => ExecuteWallOpenings());
    }

    /// <summary>
    /// Wraps the click handler so an exception from any button action sets the status text and
    /// shows an error alert, and does not propagate out of the event.
    /// </summary>
    private void WireButton(string name, RoutedEventHandler handler)
    {
        var btn = Find<Button>(name);
        if (btn != null)
        {
            btn.Click += (sender, args) =>
            {
                try
                {
                    handler(sender, args);
                }
                catch (Exception ex)
                {
                    string reason = Transactions.OperationFailureMessage(ex);
                    SetStatus(reason);
                    Alerts.Error(reason, "Wall Penetrations", this);
                }
            };
        }
    }

    /// <summary>
    /// The same handler runs for both Checked and Unchecked, so it must read the box's current
    /// state and not assume which way it changed.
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

    private void WireTextBox(string name, TextChangedEventHandler handler)
    {
        var tb = Find<TextBox>(name);
        if (tb != null)
        {
            tb.TextChanged += handler;
        }
    }

    /// <summary>
    /// Fills the controls from saved settings, then loads the links and wall types from the active
    /// document and computes the first matched-wall count.
    /// </summary>
    private void LoadInitialState()
    {
        var cfg = WallOpeningService.LoadSettings();

        // Clearances
        SetText("TxtTopClearance", Convert.ToString(cfg["clearance_top_mm"], CultureInfo.InvariantCulture) ?? "25");
        SetText("TxtBottomClearance", Convert.ToString(cfg["clearance_bottom_mm"], CultureInfo.InvariantCulture) ?? "25");
        SetText("TxtLeftClearance", Convert.ToString(cfg["clearance_left_mm"], CultureInfo.InvariantCulture) ?? "25");
        SetText("TxtRightClearance", Convert.ToString(cfg["clearance_right_mm"], CultureInfo.InvariantCulture) ?? "25");
        SetText("TxtMinSizeMm", Convert.ToString(cfg["min_size_mm"], CultureInfo.InvariantCulture) ?? "50");
        SetText("TxtRoundUpMm", Convert.ToString(cfg["round_up_mm"], CultureInfo.InvariantCulture) ?? "10");
        SetText("TxtBatchSize", Convert.ToString(cfg["batch_size"], CultureInfo.InvariantCulture) ?? "50");

        // Opening method
        string method = TurkishText.ToUnicode(cfg["opening_method"], true);
        bool isNative = string.Equals(method, "Native", StringComparison.OrdinalIgnoreCase);
        var rdoNative = Find<RadioButton>("RdoNativeOpening");
        var rdoFamily = Find<RadioButton>("RdoSleeveFamily");
        if (rdoNative != null) rdoNative.IsChecked = isNative;
        if (rdoFamily != null) rdoFamily.IsChecked = !isNative;

        // Checkboxes
        SetCheck("SkipCurtainWalls", cfg["skip_curtain"] is bool b1 ? b1 : true);
        SetCheck("OnlyStructuralWalls", cfg["only_structural"] is bool b2 ? b2 : false);
        SetCheck("OnlyExteriorWalls", cfg["only_exterior"] is bool b3 ? b3 : false);
        SetCheck("OnlyInteriorWalls", cfg["only_interior"] is bool b4 ? b4 : false);
        SetCheck("SkipExisting", cfg["skip_existing"] is bool b5 ? b5 : true);
        SetCheck("GroupOpenings", cfg["group_openings"] is bool b6 ? b6 : true);
        SetCheck("LimitToActiveView", cfg["limit_to_active_view"] is bool b7 ? b7 : false);
        SetCheck("PreviewOnly", cfg["preview_only"] is bool b8 ? b8 : false);

        // Load Links
        _allLinks = WallOpeningService.GetAllLinks(Doc);
        var lbLinks = Find<ListBox>("LinksList");
        if (lbLinks != null)
        {
            var listItems = _allLinks.Select(l => new LinkListItem { Source = l }).ToList();
            lbLinks.ItemsSource = listItems;
            // All links start selected, so a first run includes every link unless the user narrows
            // it.
            lbLinks.SelectAll();
        }

        // Load Wall Types
        var allDocTypes = WallOpeningService.GetDocumentWallTypes(Doc);
        _allWallTypeNames = allDocTypes
            .Select(wt => wt.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        RefreshWallTypesList();
        // Every wall type starts selected, which makes the first count cover all types.
        SetAllWallTypesSelection(true);

        UpdateMatchedWallCount();
    }

    private void SetAllLinksSelection(bool selectAll)
    {
        var lb = Find<ListBox>("LinksList");
        if (lb == null) return;
        if (selectAll) lb.SelectAll();
        else lb.SelectedItems.Clear();
    }

    private void SetAllWallTypesSelection(bool selectAll)
    {
        var lb = Find<ListBox>("WallTypeListBox");
        if (lb == null) return;
        if (selectAll) lb.SelectAll();
        else lb.SelectedItems.Clear();
    }

    /// <summary>
    /// Rebuilds the wall type list from the full name set by a case-insensitive substring match;
    /// for example "ext" keeps both "Exterior 200" and "Text Wall".
    /// </summary>
    private void RefreshWallTypesList()
    {
        var lb = Find<ListBox>("WallTypeListBox");
        if (lb == null) return;

        string filter = Find<TextBox>("WallTypeSearchBox")?.Text?.Trim() ?? string.Empty;
        // An empty filter reuses the master list itself rather than a copy.
        List<string> filtered = string.IsNullOrEmpty(filter)
            ? _allWallTypeNames
            : _allWallTypeNames.Where(n => n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        lb.ItemsSource = filtered;

        // A new ItemsSource replaces the shown items, so the selection is reapplied only when
        // select-all is checked; otherwise names hidden by the search are no longer selected.
        if (Find<CheckBox>("ChkSelectAllWallTypes")?.IsChecked == true)
        {
            lb.SelectAll();
        }
    }

    /// <summary>
    /// Writes one value into all four clearance boxes; for example 20 sets top, bottom, left and
    /// right to "20".
    /// </summary>
    private void ApplyClearancePreset(int mm)
    {
        string txt = mm.ToString(CultureInfo.InvariantCulture);
        SetText("TxtTopClearance", txt);
        SetText("TxtBottomClearance", txt);
        SetText("TxtLeftClearance", txt);
        SetText("TxtRightClearance", txt);
        SetStatus($"Clearance preset applied: {mm} mm on all sides.");
    }

    /// <summary>
    /// Reads the whole form into the option dictionary used by every service call and saves it as
    /// settings on each call, including each filter recount.
    /// </summary>
    public Dictionary<string, object> CollectUiOptions()
    {
        var mepCats = new List<string>();
        if (Find<CheckBox>("ChkPipes")?.IsChecked == true) mepCats.Add("Pipes");
        if (Find<CheckBox>("ChkDucts")?.IsChecked == true) mepCats.Add("Ducts");
        if (Find<CheckBox>("ChkTrays")?.IsChecked == true) mepCats.Add("CableTrays");
        if (Find<CheckBox>("ChkConduits")?.IsChecked == true) mepCats.Add("Conduits");
        if (Find<CheckBox>("ChkDuctAccessories")?.IsChecked == true) mepCats.Add("DuctAccessories");

        // Selected Link IDs
        var linkIds = new List<long>();
        var lbLinks = Find<ListBox>("LinksList");
        if (lbLinks != null)
        {
            // Only LinkListItem entries count; the list holds the instance ids, which other
            // methods map back to _allLinks.
            foreach (var item in lbLinks.SelectedItems.OfType<LinkListItem>())
            {
                linkIds.Add(item.Source.LinkInstanceId);
            }
        }

        // Selected Wall Type Names
        var wallTypeNames = new List<string>();
        var lbWallTypes = Find<ListBox>("WallTypeListBox");
        if (lbWallTypes != null)
        {
            // Reads the selected items only, so after a search has narrowed the list only visible
            // names that remain selected are sent as the wall type filter.
            foreach (var obj in lbWallTypes.SelectedItems)
            {
                string name = TurkishText.ToUnicode(obj, true).Trim();
                if (!string.IsNullOrEmpty(name)) wallTypeNames.Add(name);
            }
        }

        // The method is read from the native radio button alone: unchecked or missing means
        // "Family".
        bool isNative = Find<RadioButton>("RdoNativeOpening")?.IsChecked == true;

        // Any bad number box throws ArgumentException from ParseDoubleBox before the dictionary is
        // built, so settings are saved only when every box parses.
        var options = new Dictionary<string, object>
        {
            ["links"] = linkIds,
            ["mep_categories"] = mepCats,
            ["opening_method"] = isNative ? "Native" : "Family",
            ["clearance_top_mm"] = ParseDoubleBox("TxtTopClearance", 25.0),
            ["clearance_bottom_mm"] = ParseDoubleBox("TxtBottomClearance", 25.0),
            ["clearance_left_mm"] = ParseDoubleBox("TxtLeftClearance", 25.0),
            ["clearance_right_mm"] = ParseDoubleBox("TxtRightClearance", 25.0),
            ["min_size_mm"] = ParseDoubleBox("TxtMinSizeMm", 50.0),
            ["round_up_mm"] = ParseDoubleBox("TxtRoundUpMm", 10.0),
            ["batch_size"] = (int)ParseDoubleBox("TxtBatchSize", 50.0),

            ["skip_curtain"] = Find<CheckBox>("SkipCurtainWalls")?.IsChecked == true,
            ["only_structural"] = Find<CheckBox>("OnlyStructuralWalls")?.IsChecked == true,
            ["only_exterior"] = Find<CheckBox>("OnlyExteriorWalls")?.IsChecked == true,
            ["only_interior"] = Find<CheckBox>("OnlyInteriorWalls")?.IsChecked == true,
            ["skip_existing"] = Find<CheckBox>("SkipExisting")?.IsChecked == true,
            ["group_openings"] = Find<CheckBox>("GroupOpenings")?.IsChecked != false,
            ["limit_to_active_view"] = Find<CheckBox>("LimitToActiveView")?.IsChecked == true,
            ["preview_only"] = Find<CheckBox>("PreviewOnly")?.IsChecked == true,
            ["selected_wall_types"] = wallTypeNames
        };

        // Save settings
        WallOpeningService.SaveSettings(options);

        return options;
    }

    /// <summary>
    /// Recounts host walls after every filter change; a bad number box shows its message in the
    /// status line and leaves the previous count on screen.
    /// </summary>
    private void UpdateMatchedWallCount()
    {
        if (Doc == null) return;
        Dictionary<string, object> opts;
        try { opts = CollectUiOptions(); }
        catch (ArgumentException ex) { SetStatus(ex.Message); return; }
        var walls = WallOpeningService.CollectFilteredHostWalls(Doc, opts);
        SetTextBlock("CountDisplay", walls.Count.ToString(CultureInfo.InvariantCulture));
        SetTextBlock("StatusText", $"{walls.Count} host wall(s) match current filter criteria");
    }

    /// <summary>
    /// Counts elements of the chosen MEP categories in each selected link, with progress per link;
    /// it only reports totals and changes nothing in the model.
    /// </summary>
    private void ScanSelectedLinks()
    {
        if (Doc == null) return;
        VeltavexTheme.BeginWindowOperation(this, "Seçili MEP linkleri taranıyor...");
        var opts = CollectUiOptions();
        var categories = opts["mep_categories"] as List<string> ?? new List<string>();
        var linkIds = new HashSet<long>(opts["links"] as List<long> ?? new List<long>());

        var selectedLinks = _allLinks.Where(l => linkIds.Contains(l.LinkInstanceId)).ToList();
        int total = 0;

        for (int index = 0; index < selectedLinks.Count; index++)
        {
            var info = selectedLinks[index];
            // Max(1, …) keeps the progress total above zero when no link is selected.
            VeltavexTheme.UpdateWindowProgress(
                this,
                index + 1,
                Math.Max(1, selectedLinks.Count),
                $"Link taranıyor ({index + 1}/{selectedLinks.Count}): {info.LinkDocument?.Title ?? "Link"}");
            // A selected link without a loaded document adds nothing to the total but still counts
            // in the number of links scanned.
            if (info.LinkDocument != null)
            {
                var elements = WallOpeningService.CollectLinkElementsByCategories(info.LinkDocument, categories);
                total += elements.Count;
            }
        }

        SetTextBlock("DetailsText", $"Scanned {selectedLinks.Count} link(s): found {total} MEP elements across {categories.Count} categories.");
        string message = $"Link scan complete: {total} MEP elements ready.";
        SetStatus(message);
        VeltavexTheme.CompleteWindowProgress(this, message, selectedLinks.Count, selectedLinks.Count);
    }

    /// <summary>
    /// Replaces the current Revit selection with every wall that passes the current filters.
    /// </summary>
    private void SelectMatchedWallsInModel()
    {
        if (Doc == null || UiDoc == null) return;
        var opts = CollectUiOptions();
        var walls = WallOpeningService.CollectFilteredHostWalls(Doc, opts);

        // An exception while setting the selection is ignored, so the status still reports the
        // matched count.
        try
        {
            var ids = walls.Select(w => w.Id).ToList();
            UiDoc.Selection.SetElementIds(ids);
        }
        catch { }
        string message = $"{walls.Count} adet kesişen duvar seçildi.";
        SetStatus(message);
        VeltavexTheme.CompleteWindowProgress(this, message, walls.Count, walls.Count);
    }

    /// <summary>
    /// Runs the service audit of existing penetrations, passing its progress callbacks to the
    /// window, then reports the totals from three keys of the returned dictionary.
    /// </summary>
    private void RunClearanceAudit()
    {
        if (Doc == null) return;
        VeltavexTheme.BeginWindowOperation(
            this,
            "Mevcut duvar geçişleri denetleniyor...",
            progress: 15);
        var audit = WallOpeningService.AuditExistingPenetrations(
            Doc,
            (current, total, phase) => VeltavexTheme.UpdateWindowProgress(
                this,
                current,
                Math.Max(1, total),
                phase));
        // The audit result is untyped, so each count is converted with the invariant culture; a
        // missing key or non-numeric value throws into the button's error handler.
        int count = Convert.ToInt32(audit["total_penetrations"], CultureInfo.InvariantCulture);
        int firestops = Convert.ToInt32(audit["firestop_required_count"], CultureInfo.InvariantCulture);
        int lintels = Convert.ToInt32(audit["lintel_required_count"], CultureInfo.InvariantCulture);
        string message = $"Denetim tamamlandı: {count} geçiş ({firestops} yangın durdurucu, {lintels} lento gereken).";
        SetStatus(message);
        VeltavexTheme.CompleteWindowProgress(this, message, count, count);
    }

    /// <summary>
    /// Writes marks on existing penetrations through the service and reports how many were stamped.
    /// </summary>
    private void StampPenetrationTags()
    {
        if (Doc == null) return;
        VeltavexTheme.BeginWindowOperation(
            this,
            "BWK rezervasyon etiketleri yazılıyor...",
            progress: 25);
        int count = WallOpeningService.StampPenetrationBuildersWorkMarks(Doc);
        string message = $"{count} adet geçişe BWK rezervasyon etiketi yazıldı.";
        SetStatus(message);
        VeltavexTheme.CompleteWindowProgress(this, message, count, count);
    }

    /// <summary>
    /// Audits again without progress, renders the report with the "tr" code, and writes it to a
    /// fixed file name in the user reports folder, so each run replaces the previous file.
    /// </summary>
    private void OpenPenetrationHtmlReport()
    {
        if (Doc == null) return;
        var audit = WallOpeningService.AuditExistingPenetrations(Doc);
        string html = WallOpeningService.RenderPenetrationHtmlReport(Doc, audit, "tr");
        string path = Path.Combine(UserConfig.UserDirectory("reports"), "veltavex_wall_openings_execution_report.html");
        UserConfig.AtomicWrite(path, html);

        ReportLauncher.OpenSavedHtmlReport(
            html,
            "Wall Opening By Elements",
            path,
            Doc,
            UiDoc);
    }

    /// <summary>
    /// Audits again and lets the service choose the CSV path, which is then shown in the status
    /// line.
    /// </summary>
    private void ExportPenetrationCsv()
    {
        if (Doc == null) return;
        var audit = WallOpeningService.AuditExistingPenetrations(Doc);
        string path = WallOpeningService.ExportPenetrationCsv(audit);
        string message = $"Exported CSV schedule: {path}";
        SetStatus(message);
        VeltavexTheme.CompleteWindowProgress(this, message);
    }

    /// <summary>
    /// Collects options, runs the opening placement with live progress, then reports either a
    /// preview result or the created, skipped and failed counts.
    /// </summary>
    private void ExecuteWallOpenings()
    {
        if (Doc == null) return;
        VeltavexTheme.BeginWindowOperation(
            this,
            "Kesişimler hesaplanıyor ve duvar açıklıkları yerleştiriliyor...");
        var opts = CollectUiOptions();
        SetStatus("Calculating intersections and placing wall openings...");

        // Initial progress bar value
        var pb = Find<ProgressBar>("ProgressMain");
        // Starting at 15 shows activity before the service sends its first callback.
        if (pb != null) pb.Value = 15;

        try
        {
            var report = WallOpeningService.ExecuteWallOpenings(
                Doc,
                opts,
                (current, total, phase) =>
                {
                    if (pb != null)
                    {
                        // The maximum is kept at least 1 and the value clamped to the total, so a
                        // callback reporting current above total cannot exceed the bar.
                        pb.Maximum = Math.Max(1, total);
                        pb.Value = Math.Min(total, current);
                    }
                    VeltavexTheme.UpdateWindowProgress(
                        this,
                        current,
                        Math.Max(1, total),
                        phase);
                });

            if (pb != null) pb.Value = pb.Maximum;

            // The three counts are read before the preview check, so the report needs these keys
            // in both modes.
            int created = Convert.ToInt32(report["created_count"], CultureInfo.InvariantCulture);
            int skipped = Convert.ToInt32(report["skipped_existing_count"], CultureInfo.InvariantCulture);
            int failed = Convert.ToInt32(report["failed_count"], CultureInfo.InvariantCulture);

            // In preview mode the model changes are rolled back by the service and no summary
            // alert is shown.
            if (Truthy(report["is_preview"]))
            {
                string previewMessage = $"Önizleme doğrulandı: {report["previewed_count"]} açıklık denendi ve tüm model değişiklikleri geri alındı.";
                SetStatus(previewMessage);
                VeltavexTheme.CompleteWindowProgress(this, previewMessage);
            }
            else
            {
                string doneMessage = $"Duvar Açıklıkları Oluşturuldu: Açılan={created}, Atlanan={skipped}, Hata={failed}";
                SetStatus(doneMessage);
                // The bar completes at created out of all processed; for example 8 created, 3
                // skipped and 1 failed shows 8 of 12.
                VeltavexTheme.CompleteWindowProgress(this, doneMessage, created, created + skipped + failed);

                Alerts.Info(
                    $"Duvar Açıklıkları Oluşturuldu:\n" +
                    $"- Açılan Delik Sayısı: {created}\n" +
                    $"- Atlanan Mevcut: {skipped}\n" +
                    $"- Hata Sayısı: {failed}",
                    "Wall Penetrations");
            }
        }
        catch (Exception ex)
        {
            // Marks the progress as failed, then rethrows so WireButton's handler also sets the
            // status and shows the alert.
            VeltavexTheme.SetWindowProgressError(
                this,
                Transactions.OperationFailureMessage(ex));
            throw;
        }
    }

    // Helper methods
    private double ParseDoubleBox(string name, double fallback)
    {
        var tb = Find<TextBox>(name);
        string text = tb?.Text?.Trim().Replace(',', '.') ?? string.Empty;
        // Empty text, negatives, infinity and NaN are all rejected; for example "-3" throws
        // instead of falling back.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
            && !double.IsInfinity(result)
            && !double.IsNaN(result)
            && result >= 0)
        {
            return result;
        }
        // From a button this reaches the WireButton handler and is shown as an error; from the
        // filter handlers UpdateMatchedWallCount shows it in the status line.
        throw new ArgumentException("A finite non-negative value is required: " + name);
    }

    /// <summary>
    /// The Set helpers do nothing when the named control is absent, matching the null checks used
    /// throughout the window.
    /// </summary>
    private void SetText(string name, string text)
    {
        var tb = Find<TextBox>(name);
        if (tb != null) tb.Text = text;
    }

    private void SetTextBlock(string name, string text)
    {
        var tb = Find<TextBlock>(name);
        if (tb != null) tb.Text = text;
    }

    private void SetCheck(string name, bool isChecked)
    {
        var cb = Find<CheckBox>(name);
        if (cb != null) cb.IsChecked = isChecked;
    }

    /// <summary>
    /// All status messages go to the TxtStatus text block; UpdateMatchedWallCount writes its
    /// summary to StatusText instead.
    /// </summary>
    private void SetStatus(string msg)
    {
        SetTextBlock("TxtStatus", msg);
    }
}
