/*
 * Backs the naming-controller studio page inside Revit, and keeps its state between calls on one
 * handler instance. RenderInitialHtml opens in a standby state without scanning.
 * ExecuteStudioAction merges payload options into the saved settings, then dispatches on the
 * sub-action. Refresh runs the audit, records each reviewed element's UniqueId, and stores a
 * signature of the rule options. Rename, dry-run and rollback actions check those records before
 * changing names, record each rename batch for rollback, and refresh again afterwards. Each action
 * returns a JSON reply that may carry freshly rendered HTML.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.TemplateController;

/// <summary>
/// The same handler answers four tool ids. ToolId reports only the "solve." naming one.
/// </summary>
[VeltavexTool("naming_controller")]
[VeltavexTool("template_controller")]
[VeltavexTool("solve.naming_controller")]
[VeltavexTool("solve.template_controller")]
public sealed class TemplateControllerStudio : IStudioToolHandler
{
    public string ToolId => "solve.naming_controller";

    /// <summary>
    /// Pinned by the first Validate call. Later calls on a different or closed document are
    /// refused.
    /// </summary>
    private Document? _document;
    /// <summary>
    /// Loaded once per handler instance. Payload options change it in place, and it is saved back
    /// through SaveSettings.
    /// </summary>
    private Dictionary<string, object?> _options = LoadSanitizedSettings();
    /// <summary>
    /// Maps each audited element id to the UniqueId it had at the last Refresh. RequireReviewed
    /// uses it to reject targets whose identity changed.
    /// </summary>
    private readonly Dictionary<long, string> _identities = new();
    /// <summary>
    /// Page state such as the active tab, filters and scroll position, echoed back to the renderer
    /// so a reload keeps the user's view.
    /// </summary>
    private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);

    /// <summary>
    /// The latest audit result. It is null until a scan runs or after LoadStandbyState.
    /// </summary>
    private Dictionary<string, object?>? _audit;
    private bool _hasScanned;
    private List<Dictionary<string, object?>> _historySnapshots = new();
    private List<Dictionary<string, object?>> _rollbackBatches = new();
    /// <summary>
    /// The pending dry-run plan. It is cleared by every refresh and rename path so a stale plan
    /// cannot be applied.
    /// </summary>
    private Dictionary<string, object?>? _lastDryRun;
    /// <summary>
    /// Signature() as captured at the last Refresh. Rename actions compare against it to detect
    /// rule changes made after the review.
    /// </summary>
    private string _reviewedSignature = "";
    private string _status = "";

    /// <summary>
    /// Only these payload keys are copied into the saved options. Everything else in a payload is
    /// action data.
    /// </summary>
    private static readonly string[] OptionKeys = new[]
    {
        "naming_prefix", "prefix", "separator", "ascii_only", "allow_spaces", "strip_copy", "enforce_upper",
        "use_csv_mapping", "live_audit", "find_text", "replace_text", "csv_path", "json_path", "reference_preset",
        "csv_delimiter", "code_col", "desc_col", "category_col", "csv_has_header", "export_path",
        "cat_families", "cat_walltypes", "cat_materials", "cat_views", "cat_sheets", "cat_levels",
    };

    /// <summary>
    /// Keys the page may send either inside "ui_state" or at the top level of the payload.
    /// </summary>
    private static readonly string[] UiStateKeys = new[]
    {
        "active_tab", "search_query", "section_filter", "compliance_filter", "invalid_only",
        "csv_search", "page", "scroll_y",
    };

    /// <summary>
    /// Loads persisted settings and clears a csv path that only names a bundled virtual reference.
    /// </summary>
    private static Dictionary<string, object?> LoadSanitizedSettings()
    {
        var opts = TemplateControllerService.LoadSettings();
        NormalizeVirtualCsvPath(opts);
        return opts;
    }

    /// <summary>
    /// Clears csv_path when it holds a bundled reference's virtual name, so only real file paths
    /// stay persisted.
    /// </summary>
    private static void NormalizeVirtualCsvPath(IDictionary<string, object?> opts)
    {
        string path = opts.TryGetValue("csv_path", out var cp) && cp != null
            ? TurkishText.ToUnicode(cp).Trim()
            : string.Empty;
        if (!string.IsNullOrEmpty(path) && TemplateControllerService.IsBundledReferenceVirtualName(path))
            opts["csv_path"] = string.Empty;
    }

    /// <summary>
    /// Requires an active document that is the same valid document the handler was first opened on,
    /// and returns it.
    /// </summary>
    private Document Validate(ToolLaunchContext ctx)
    {
        ctx.ValidateActiveDocument();
        var doc = ctx.Doc ?? throw new InvalidOperationException("No active Revit document.");
        _document ??= doc;
        if (!_document.IsValidObject || !Equals(_document, doc))
            throw new InvalidOperationException("Reopen the reviewed naming document.");
        return doc;
    }

    private string HistoryPath(Document doc)
    {
        string name = string.IsNullOrWhiteSpace(doc.Title) ? "Revit_BIM_Model" : doc.Title;
        string pathName = doc.PathName ?? string.Empty;
        // An unsaved document has no path, so it is keyed by title alone. Otherwise a path hash is
        // appended, for example "Tower_12345", so two files with the same title keep separate
        // histories.
        string seed = string.IsNullOrWhiteSpace(pathName) ? name : name + "_" + StablePathHash(pathName).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return TemplateControllerHistory.DefaultHistoryPath(seed);
    }

    private static int StablePathHash(string text)
    {
        unchecked
        {
            // 32-bit FNV-1a over UTF-16 characters. The unchecked block lets the multiply wrap,
            // and masking with int.MaxValue clears the sign bit so the appended number is never
            // negative.
            int hash = (int)2166136261;
            foreach (char ch in text) hash = (hash ^ ch) * 16777619;
            return hash & int.MaxValue;
        }
    }

    /// <summary>
    /// Serialises the rule, mapping and category options with their defaults. Options outside this
    /// set, such as export_path or live_audit, can change without invalidating a review.
    /// </summary>
    private string Signature() => Json.Serialize(new Dictionary<string, object?>
    {
        ["naming_prefix"] = Text(_options, "naming_prefix", Text(_options, "prefix")),
        ["separator"] = Text(_options, "separator", "_"),
        ["ascii_only"] = Flag("ascii_only", true),
        ["allow_spaces"] = Flag("allow_spaces", true),
        ["strip_copy"] = Flag("strip_copy", false),
        ["enforce_upper"] = Flag("enforce_upper", false),
        ["use_csv_mapping"] = Flag("use_csv_mapping", false),
        ["find_text"] = Text(_options, "find_text"),
        ["replace_text"] = Text(_options, "replace_text"),
        ["csv_path"] = Text(_options, "csv_path"),
        ["reference_preset"] = Text(_options, "reference_preset", "custom"),
        ["code_col"] = Text(_options, "code_col", "0"),
        ["desc_col"] = Text(_options, "desc_col", "1"),
        ["category_col"] = Text(_options, "category_col", "-1"),
        ["csv_has_header"] = Flag("csv_has_header", true),
        ["cat_families"] = Flag("cat_families", true),
        ["cat_walltypes"] = Flag("cat_walltypes", true),
        ["cat_materials"] = Flag("cat_materials", true),
        ["cat_views"] = Flag("cat_views", true),
        ["cat_sheets"] = Flag("cat_sheets", true),
        ["cat_levels"] = Flag("cat_levels", true),
    }, true, null, true);

    /// <summary>
    /// Returns the rows of one audit section, or nothing when there is no audit or the value has
    /// another shape.
    /// </summary>
    private IEnumerable<Dictionary<string, object?>> Rows(string section)
        => _audit != null && _audit.TryGetValue(section, out var value) && value is IEnumerable<Dictionary<string, object?>> rows
            ? rows : Enumerable.Empty<Dictionary<string, object?>>();

    /// <summary>
    /// Nested ui_state values are applied first and top-level values second, so a top-level key
    /// wins. Null values never clear a stored entry.
    /// </summary>
    private void UpdateUiState(IDictionary<string, object?> payload)
    {
        if (payload.TryGetValue("ui_state", out var stv) && stv is IDictionary<string, object?> incoming)
            foreach (var k in UiStateKeys)
                if (incoming.TryGetValue(k, out var v) && v != null)
                    _uiState[k] = v;
        foreach (var k in UiStateKeys)
            if (payload.TryGetValue(k, out var v) && v != null)
                _uiState[k] = v;
    }

    /// <summary>
    /// Adapts the launch context into progress and cancellation callbacks. With no context, the
    /// audit runs without either.
    /// </summary>
    private void Refresh(Document doc, ToolLaunchContext? ctx = null, bool recordSnapshot = false, string? actionName = "audit")
        => Refresh(doc, ctx == null ? null : (int cur, int tot, string phase) => ctx.ReportProgress(cur, tot, phase), ctx == null ? null : () => ctx.IsCancelled, recordSnapshot, actionName);

    /// <summary>
    /// Re-runs the audit and rebuilds all state derived from it. It must run before any rename,
    /// because renames need the identities and signature it records.
    /// </summary>
    private void Refresh(Document doc, Action<int, int, string>? progress, Func<bool>? isCancelled = null, bool recordSnapshot = false, string? actionName = "audit")
    {
        string lang = ThemeShell.GetUiLanguage("tr");
        _audit = TemplateControllerService.PrecollectProjectData(doc, _options, progress, isCancelled, lang);
        _hasScanned = true;
        _identities.Clear();

        // Overlays the simulated final names onto the audit rows, so suggestions already show
        // collision-adjusted names. Operations must have distinct element ids, since ToDictionary
        // throws on duplicates.
        if (_audit.TryGetValue("simulation", out var simValue) && simValue is IDictionary<string, object?> sim
            && sim.TryGetValue("operations", out var opsValue) && opsValue is IEnumerable<Dictionary<string, object?>> operations)
        {
            var byElement = operations.ToDictionary(op => Ids.Value(op["element_id"]), op => op["final_name"]);
            foreach (var row in Rows("families").Concat(Rows("materials")).Concat(Rows("file_health")))
            {
                if (byElement.TryGetValue(Ids.Value(row["element_id"]), out var simulatedName))
                {
                    row["suggested_name"] = simulatedName;
                    row["correct_name"] = simulatedName;
                }
            }
        }

        // Records the UniqueId of every audited element that still resolves in the document.
        // Elements that do not resolve are left out, so RequireReviewed will refuse them.
        foreach (var row in Rows("families").Concat(Rows("materials")).Concat(Rows("file_health")))
        {
            long id = Ids.Value(row["element_id"]);
            var element = doc.GetElement(Ids.Create(id));
            if (element != null) _identities[id] = element.UniqueId;
        }

        // When the audit had to fall back because the saved reference file was missing, the stale
        // path is cleared from the saved settings. An existing status message is not overwritten.
        if (_audit.TryGetValue("csv", out var csvValue) && csvValue is IDictionary<string, object?> csv
            && csv.TryGetValue("fallback_used", out var fb) && fb is true)
        {
            string missing = csv.TryGetValue("missing_csv_path", out var mv)
                ? TurkishText.ToUnicode(mv)
                : Text(_options, "csv_path");
            _options["csv_path"] = string.Empty;
            TemplateControllerService.SaveSettings(_options);
            if (string.IsNullOrWhiteSpace(_status))
                _status = string.IsNullOrWhiteSpace(missing)
                    ? "Önceki referans dosyası bulunamadığı için varsayılan ISO 19650 sözlüğü yüklendi."
                    : "Önceki referans dosyası bulunamadığı için varsayılan ISO 19650 sözlüğü yüklendi: " + missing;
        }

        string historyPath = HistoryPath(doc);
        // Only the exec_health section feeds the compliance snapshot. A recording refresh also
        // replaces the cached snapshot list with the list the append returns.
        if (recordSnapshot && _audit.TryGetValue("exec_health", out var execValue) && execValue is IDictionary<string, object?> exec)
            _historySnapshots = TemplateControllerHistory.AppendComplianceSnapshot(exec, historyPath, doc.Title ?? "Revit BIM Model", actionName!);

        var hist = TemplateControllerHistory.LoadHistory(historyPath);
        // Without recording, snapshots are taken from disk. After recording, the list from the
        // append is already current. Rollback batches are always reloaded.
        if (!recordSnapshot && hist.TryGetValue("snapshots", out var sv) && sv is List<Dictionary<string, object?>> disk)
            _historySnapshots = disk;
        if (hist.TryGetValue("rollbacks", out var rv) && rv is List<Dictionary<string, object?>> rb)
            _rollbackBatches = rb;

        // Captured last, so the signature matches the options the audit just used.
        _reviewedSignature = Signature();
    }

    /// <summary>
    /// Resets all scan state without running an audit. The history lists still load, so the history
    /// tabs show data before the first scan.
    /// </summary>
    private void LoadStandbyState(Document doc)
    {
        _hasScanned = false;
        _audit = null;
        _identities.Clear();
        _lastDryRun = null;
        _reviewedSignature = string.Empty;

        var hist = TemplateControllerHistory.LoadHistory(HistoryPath(doc));
        if (hist.TryGetValue("snapshots", out var sv) && sv is List<Dictionary<string, object?>> ds) _historySnapshots = ds;
        if (hist.TryGetValue("rollbacks", out var rv) && rv is List<Dictionary<string, object?>> rb) _rollbackBatches = rb;

        string lang = ThemeShell.GetUiLanguage("tr");
        _status = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)
            ? "Fast Standby Mode — Configure rules or click 'Scan & Validate Project' to start."
            : "Hızlı Açılış (Beklemede) — Kuralları seçip 'Projeyi Tara & Doğrula' düğmesine basın.";
    }

    private string Render()
    {
        string lang = ThemeShell.GetUiLanguage("tr");
        // Works on a shallow copy, so the keys added for rendering never enter _audit.
        var data = _audit != null ? new Dictionary<string, object?>(_audit, StringComparer.Ordinal) : new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!_hasScanned && _audit == null)
        {
            data["standby"] = true;
            data["model_title"] = _document?.Title ?? "Revit BIM Model";
        }
        if (_lastDryRun != null) data["dryrun_preview"] = _lastDryRun;
        data["history_snapshots"] = _historySnapshots;
        data["rollback_batches"] = _rollbackBatches;

        // The raw report is built first, then Enhance layers the option controls, status line and
        // UI state over it.
        string raw = TemplateControllerService.RenderNamingControllerHtmlReport(data, lang);
        return TemplateControllerPresentation.Enhance(raw, _options, _status, lang, _uiState);
    }

    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        var doc = Validate(ctx);
        LoadStandbyState(doc);
        return Render();
    }

    /// <summary>
    /// Returns a JSON reply in every handled case. Cancellation becomes ok=false with
    /// cancelled=true, and any other exception propagates to the caller.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
    {
        string lang = ThemeShell.GetUiLanguage("tr");
        bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

        try
        {
            var doc = Validate(ctx);
            payload ??= new Dictionary<string, object?>(StringComparer.Ordinal);
            // A null sub-action runs a full validation. Action names are matched
            // case-insensitively.
            string action = (subAction ?? "validate_all").Trim().ToLowerInvariant();
            UpdateUiState(payload);

            foreach (var key in OptionKeys)
                if (payload.TryGetValue(key, out var value)) _options[key] = value;
            // prefix and naming_prefix mirror each other. A payload carrying only prefix="ABC"
            // sets both, while a payload carrying both keeps each as sent.
            if (payload.TryGetValue("prefix", out var p) && !payload.ContainsKey("naming_prefix")) _options["naming_prefix"] = p;
            if (payload.TryGetValue("naming_prefix", out var np) && !payload.ContainsKey("prefix")) _options["prefix"] = np;

            // A non-blank json_path becomes the reference file path, replacing csv_path.
            if (payload.TryGetValue("json_path", out var jpv) && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(jpv)))
                _options["csv_path"] = jpv;
            NormalizeVirtualCsvPath(_options);
            // Settings are saved before dispatch, so option changes persist even when the action
            // itself fails.
            TemplateControllerService.SaveSettings(_options);

            string? exportPath = null, previewHtml = null, csvPath = null;
            bool hasWarningFlag = false, reloadHtml = true;
            var appliedWarnings = new List<string>();

            switch (action)
            {
                // Resolves which reference source to use, then refreshes without a snapshot so the
                // preview and column mapping reflect it.
                case "browse_csv":
                {
                    string inlineContent = Text(payload, "csv_content", Text(payload, "file_content")).Trim();
                    if (!string.IsNullOrEmpty(inlineContent))
                    {
                        // Uploaded text is stored as a file under the user's naming_references
                        // folder, and that file becomes the custom reference.
                        string uploadedPath = SaveUploadedReferenceFile(
                            Text(payload, "file_name", "uploaded_reference.csv"), inlineContent);
                        _options["csv_path"] = uploadedPath;
                        _options["reference_preset"] = "custom";
                        TemplateControllerService.SaveSettings(_options);
                    }
                    else
                    {
                        string configuredPath = Text(_options, "csv_path").Trim();
                        string preset = Text(_options, "reference_preset", "custom").Trim();
                        // An existing file path wins. Failing that, a built-in preset is used with
                        // the path cleared. With neither, the page is asked for a file and nothing
                        // is audited.
                        if (!string.IsNullOrEmpty(configuredPath) && File.Exists(configuredPath))
                            _options["reference_preset"] = "custom";
                        else if (!string.Equals(preset, "custom", StringComparison.OrdinalIgnoreCase))
                            _options["csv_path"] = string.Empty;
                        else
                        {
                            string message = isEn
                                ? "Use 'Choose File' to select CSV/TSV/JSON, enter a valid file path, or pick a built-in dictionary preset."
                                : "Referans dosyası yüklemek için 'Dosya Seç' ile CSV/TSV/JSON seçin, yol kutusuna geçerli bir dosya yolu yazın veya hazır şablonlardan birini seçin.";
                            return Json.Serialize(new Dictionary<string, object?>
                            {
                                ["handled"] = true,
                                ["cmd"] = "tool_action",
                                ["ok"] = false,
                                ["needs_file_input"] = true,
                                ["message"] = message,
                                ["status_message_tr"] = message,
                            }, indented: true);
                        }
                    }

                    Refresh(doc, ctx);
                    csvPath = ExtractCsvPath() ?? Text(_options, "csv_path");
                    previewHtml = ExtractCsvPreviewHtml();
                    _status = isEn
                        ? "Reference dictionary loaded; review column mapping below."
                        : "Referans sözlük yüklendi; sütun eşleştirmesini aşağıda inceleyin.";
                    break;
                }

                // Only resolves and stores the target path. No file is written here.
                case "browse_export":
                {
                    string rawExport = Text(_options, "export_path").Trim();
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    // An existing folder, or text ending in a slash, gets a timestamped file name
                    // inside it. Any other text is taken as the file path itself.
                    if (string.IsNullOrWhiteSpace(rawExport))
                        exportPath = Path.Combine(Shared.Core.UserConfig.UserDirectory("reports"), "Naming_Validation_Report_" + stamp + ".csv");
                    else if (Directory.Exists(rawExport) || rawExport.EndsWith("\\", StringComparison.Ordinal) || rawExport.EndsWith("/", StringComparison.Ordinal))
                        exportPath = Path.Combine(rawExport.TrimEnd('\\', '/'), "Naming_Validation_Report_" + stamp + ".csv");
                    else
                        exportPath = Path.GetFullPath(rawExport);

                    _options["export_path"] = exportPath;
                    _status = (isEn ? "Export file path configured: " : "Dışa aktarma kayıt yolu ayarlandı: ") + exportPath;
                    break;
                }

                // Turns CSV mapping on, persists that, and records a snapshot, because applying
                // the mapping changes the audit result.
                case "apply_csv_mapping":
                    _options["use_csv_mapping"] = true;
                    TemplateControllerService.SaveSettings(_options);
                    Refresh(doc, ctx, recordSnapshot: true, actionName: "apply_csv_mapping");
                    _lastDryRun = null;
                    previewHtml = ExtractCsvPreviewHtml();
                    string? mappedPath = ExtractCsvPath();
                    // A bundled virtual reference name is sent back as an empty path, so the page
                    // never shows it as a file.
                    csvPath = TemplateControllerService.IsBundledReferenceVirtualName(mappedPath!) ? string.Empty : mappedPath;
                    int mappedCount = _audit != null && _audit.TryGetValue("csv_matched_count", out var mcv) && mcv != null
                        ? Convert.ToInt32(mcv, System.Globalization.CultureInfo.InvariantCulture)
                        : 0;
                    _status = isEn
                        ? $"Reference dictionary mapping applied: {mappedCount} items matched."
                        : $"Referans sözlük eşleştirmesi uygulandı: {mappedCount} öğe sözlük kurallarıyla eşleşti.";
                    break;

                // These actions all re-run the audit. They differ in whether a snapshot is
                // recorded and in which status message is shown.
                case "audit":
                case "validate_all":
                case "preview_csv":
                case "load_csv":
                case "open_reference_table":
                case "refresh":
                    string reqPath = Text(payload, "csv_path").Trim();
                    // A requested reference file that does not exist and is not a bundled name is
                    // cleared from the settings and reported as a failure without auditing.
                    if ((action == "preview_csv" || action == "load_csv")
                        && !string.IsNullOrEmpty(reqPath) && !File.Exists(reqPath)
                        && !TemplateControllerService.IsBundledReferenceVirtualName(reqPath))
                    {
                        _options["csv_path"] = string.Empty;
                        TemplateControllerService.SaveSettings(_options);
                        string missingMessage = (isEn
                            ? "Selected reference dictionary not found: "
                            : "Seçilen referans sözlüğü bulunamadı: ") + reqPath;
                        _status = missingMessage;
                        return Json.Serialize(new Dictionary<string, object?>
                        {
                            ["handled"] = true,
                            ["cmd"] = "tool_action",
                            ["ok"] = false,
                            ["has_warning"] = true,
                            ["message"] = missingMessage,
                            ["status_message_tr"] = missingMessage,
                        }, indented: true);
                    }

                    // Only full audits add a compliance snapshot. Reference-table previews do not.
                    bool recordSnap = action == "audit" || action == "validate_all" || action == "refresh";
                    Refresh(doc, ctx, recordSnapshot: recordSnap, actionName: action);
                    // The refresh may have changed suggestions, so any pending dry-run is
                    // discarded.
                    _lastDryRun = null;
                    previewHtml = ExtractCsvPreviewHtml();
                    string? loadedPath = ExtractCsvPath();
                    csvPath = TemplateControllerService.IsBundledReferenceVirtualName(loadedPath!) ? string.Empty : loadedPath;
                    _status = (action == "preview_csv" || action == "load_csv" || action == "open_reference_table")
                        ? (isEn ? "Reference table refreshed; preview updated." : "Referans tablo güncellendi; önizleme ve eşleştirme yenilendi.")
                        : (isEn
                            ? "Audit refreshed. Review target names or run a Dry-Run preview."
                            : "Denetim yenilendi. Hedef adları inceleyebilir veya Dry-Run önizlemesi çalıştırabilirsiniz.");
                    break;

                case "export_csv":
                case "export_xlsx":
                {
                    // Exports run an audit first only when none exists yet. Otherwise they use the
                    // audit already on screen.
                    if (_audit == null)
                    {
                        ctx.ReportProgress(1, 3, isEn ? "Preparing audit dataset..." : "Denetim verisi hazırlanıyor...");
                        Refresh(doc, ctx);
                    }
                    ctx.ReportProgress(2, 3, isEn ? "Exporting report..." : "Rapor dosyaya aktarılıyor...");
                    string fmt = action == "export_xlsx" ? "xlsx" : "csv";
                    exportPath = TemplateControllerService.ExportNamingAuditDirect(_audit!, Text(_options, "export_path"), fmt);
                    ctx.ReportProgress(3, 3, isEn ? "Export completed." : "Dışa aktarım tamamlandı.");
                    _status = (isEn ? "Report saved: " : "Rapor kaydedildi: ") + exportPath;
                    // The page content is unchanged, so no HTML is sent back.
                    reloadHtml = false;
                    break;
                }

                case "export_html_report":
                {
                    if (_audit == null)
                    {
                        ctx.ReportProgress(1, 3, isEn ? "Preparing audit dataset..." : "Denetim verisi hazırlanıyor...");
                        Refresh(doc, ctx);
                    }
                    ctx.ReportProgress(2, 3, isEn ? "Building printable executive report..." : "Yazdırılabilir yönetici raporu hazırlanıyor...");
                    var exportRaw = Text(_options, "export_path").Trim();
                    string htmlStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    string htmlPath;
                    // An existing folder receives the report. Otherwise the folder of the given
                    // path is used, falling back to the reports folder.
                    if (!string.IsNullOrWhiteSpace(exportRaw))
                        htmlPath = Path.Combine(
                            Directory.Exists(exportRaw) ? Path.GetFullPath(exportRaw) : Path.GetDirectoryName(Path.GetFullPath(exportRaw)) ?? Shared.Core.UserConfig.UserDirectory("reports"),
                            "Naming_Executive_Report_" + htmlStamp + ".html");
                    else
                        htmlPath = Path.Combine(Shared.Core.UserConfig.UserDirectory("reports"), "Naming_Executive_Report_" + htmlStamp + ".html");

                    string html = TemplateControllerReportHtml.Render(
                        _audit!, doc.Title ?? "Revit BIM Model", _historySnapshots, _rollbackBatches, lang);
                    Shared.Core.UserConfig.AtomicWrite(htmlPath, html);
                    exportPath = htmlPath;
                    ctx.ReportProgress(3, 3, isEn ? "Printable report ready." : "Yazdırılabilir rapor kaydedildi.");
                    _status = (isEn ? "Printable HTML report saved: " : "Yazdırılabilir HTML rapor kaydedildi: ") + exportPath;
                    reloadHtml = false;
                    break;
                }

                case "export_rollback_csv":
                {
                    string rbatch = Text(payload, "batch_id").Trim();
                    // An unknown or empty batch_id selects the newest batch.
                    var target = ResolveRollbackBatch(rbatch);
                    if (target == null || !target.TryGetValue("entries", out var ev) || ev is not IEnumerable<Dictionary<string, object?>> ents || !ents.Any())
                        throw new InvalidOperationException(isEn ? "No rollback batch found to export." : "Dışa aktarılacak geri alma (rollback) kaydı bulunamadı.");
                    exportPath = TemplateControllerHistory.ExportRollbackCsv(ents.Cast<IDictionary<string, object?>>());
                    _status = (isEn ? "Rollback CSV saved: " : "Rollback haritası kaydedildi: ") + exportPath;
                    reloadHtml = false;
                    break;
                }

                case "open_view":
                {
                    // Takes element_id first and falls back to the first selected row. A result of
                    // 0 or below means nothing usable was sent.
                    long vid = ExtractSingleElementId(payload);
                    if (vid <= 0) throw new ArgumentException(isEn ? "No valid view selected." : "Açılacak geçerli bir görünüş seçilmedi.");
                    RequireReviewed(doc, vid);
                    var uidoc = ctx.UiDoc ?? throw new InvalidOperationException("No active UIDocument.");
                    _status = TemplateControllerService.OpenViewDirect(uidoc, vid, lang);
                    reloadHtml = false;
                    break;
                }

                case "focus":
                case "select_instances":
                case "select":
                {
                    // Every selected row must pass RequireReviewed before anything is selected in
                    // Revit.
                    var selectedItems = ResolveSelectedItems(payload);
                    if (selectedItems.Count == 0)
                        throw new ArgumentException(isEn ? "Select at least one audit row." : "En az bir denetim satırı seçin.");
                    var ids = new List<long>(selectedItems.Count);
                    foreach (var item in selectedItems)
                    {
                        long id = Ids.Value(item["element_id"]);
                        RequireReviewed(doc, id);
                        ids.Add(id);
                    }
                    int found = TemplateControllerService.SelectNamingInstancesBatchDirect(ctx.UiDoc ?? throw new InvalidOperationException("No active UIDocument."), ids, (cur, tot, msg) => ctx.ReportProgress(cur, tot, msg), () => ctx.IsCancelled);
                    _status = isEn ? $"{found} model instance(s) / type(s) selected." : $"{found} yerleşmiş eleman / tip seçildi.";
                    reloadHtml = false;
                    break;
                }

                case "dryrun_rename":
                {
                    // A dry-run refreshes automatically when there is no audit or the rules
                    // changed. This also renews the identities the later apply will check.
                    if (_audit == null || Signature() != _reviewedSignature)
                        Refresh(doc, ctx);

                    // The scope uses the same names as the fix actions. "selected" maps to
                    // rename_selected inside PrepareRenameCandidates.
                    string scope = Text(payload, "dryrun_scope", "fix_all").Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(scope)) scope = "fix_all";

                    bool enforceAscii;
                    var candidates = PrepareRenameCandidates(doc, scope, payload, out string txName, out int unchangedSkipped, out enforceAscii, isEn);
                    // PrepareRenameCandidates throws when nothing is eligible, so an empty list
                    // here means every eligible row already had its target name.
                    if (candidates.Count == 0)
                    {
                        hasWarningFlag = true;
                        _lastDryRun = null;
                        _uiState["active_tab"] = "dryrun";
                        _status = isEn
                            ? $"No pending renames found for scope '{scope}' ({unchangedSkipped} unchanged)."
                            : $"'{scope}' kapsamı için değişecek yeni hedef isim bulunamadı ({unchangedSkipped} değişmeyen kayıt).";
                    }
                    else
                    {
                        var plan = TemplateControllerRules.SimulateBatchNamingCollisionFreePlan(candidates, null);
                        var ops = plan["operations"] as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();
                        int spaceCount = ops.Count(op => Text(op, "final_name").IndexOf(' ') >= 0);
                        // The candidates are stored as the same List instance that apply_dryrun
                        // checks for by type. The operations are stored for preview only.
                        _lastDryRun = new Dictionary<string, object?>
                        {
                            ["scope"] = scope,
                            ["scope_label"] = scope,
                            ["tx_name"] = txName,
                            ["enforce_ascii"] = enforceAscii,
                            ["candidates"] = candidates,
                            ["operations"] = ops,
                            ["total_operations"] = ops.Count,
                            ["collision_resolved_count"] = plan["collision_resolved_count"],
                            ["space_warning_count"] = spaceCount,
                        };
                        _uiState["active_tab"] = "dryrun";
                        hasWarningFlag = spaceCount > 0;
                        _status = isEn
                            ? $"Dry-Run ready: {ops.Count} planned rename(s), {plan["collision_resolved_count"]} collision safeguard(s). Review in Dry-Run tab."
                            : $"Dry-Run hazır: {ops.Count} adlandırma, {plan["collision_resolved_count"]} çakışma önlemi. 'Dry-Run & Rollback' sekmesinde inceleyin.";
                    }
                    break;
                }

                case "apply_dryrun":
                {
                    // Applying needs a stored dry-run with at least one candidate.
                    if (_lastDryRun == null || !_lastDryRun.TryGetValue("candidates", out var dv) || dv is not List<IDictionary<string, object?>> dcands || dcands.Count == 0)
                        throw new InvalidOperationException(isEn
                            ? "No active Dry-Run simulation to apply. Run Dry-Run Preview first."
                            : "Uygulanacak aktif Dry-Run simülasyonu yok. Önce 'Dry-Run Önizle' çalıştırın.");
                    // Rule edits after the dry-run invalidate it. The user must preview again.
                    if (_audit == null || Signature() != _reviewedSignature)
                        throw new InvalidOperationException(isEn
                            ? "Naming rules changed since Dry-Run. Re-run audit and preview."
                            : "İsim kuralları Dry-Run sonrası değişti. Önce denetimi ve önizlemeyi yenileyin.");

                    // Every target is checked before any rename, so one changed element stops the
                    // whole batch.
                    foreach (var item in dcands)
                        RequireReviewed(doc, Ids.Value(item["element_id"]));

                    string name = Text(_lastDryRun, "tx_name", "Veltavex - Standardize All Naming");
                    // The rename occupies progress 5 to 60 and the follow-up refresh 65 to 100.
                    // For example, refresh step 1 of 2 reports 65 + round(17.5) = 83.
                    var result = ExecuteBatchRenameWithProgress(doc, ctx, dcands, name);
                    PersistBatchRollback(doc, result, action: "apply_dryrun", txName: name);
                    _lastDryRun = null;
                    try { Refresh(doc, (cur, tot, ph) => ctx.ReportProgress(65 + (int)Math.Round(35.0 * cur / Math.Max(1, tot)), 100, ph), () => ctx.IsCancelled, recordSnapshot: true, actionName: action); }
                    catch (Exception refreshError) { throw new CompletedOperationError(refreshError, new Dictionary<string, object?> { ["updated"] = result["renamed"] }); }
                    FormatBatchResultStatus(result, 0, isEn, out _status, out hasWarningFlag, out appliedWarnings);
                    break;
                }

                // Restores the old names of one recorded batch, checking each element's current
                // name in place of the review identities.
                case "rollback_last":
                {
                    string rbatch = Text(payload, "batch_id").Trim();
                    var target = ResolveRollbackBatch(rbatch);
                    if (target == null || !target.TryGetValue("entries", out var ev) || ev is not IEnumerable<Dictionary<string, object?>> rentries)
                        throw new InvalidOperationException(isEn ? "No rollback batch found." : "Geri alınacak adlandırma kaydı bulunamadı.");

                    var safe = new List<IDictionary<string, object?>>();
                    int skippedMissing = 0;
                    foreach (var rawEntry in rentries)
                    {
                        // Entries without a positive numeric id are counted as skipped.
                        if (!long.TryParse(Text(rawEntry, "element_id"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long id) || id <= 0)
                        { skippedMissing++; continue; }

                        string oldName = Text(rawEntry, "old_name");
                        string newName = Text(rawEntry, "new_name");
                        var el = doc.GetElement(Ids.Create(id));
                        // Entries whose element is gone or invalid, or whose recorded old name is
                        // blank, are skipped.
                        if (el == null || !el.IsValidObject || string.IsNullOrWhiteSpace(oldName)) { skippedMissing++; continue; }
                        // When the current name no longer equals the recorded new name, the
                        // element was renamed since the batch and is left alone.
                        if (!string.IsNullOrEmpty(newName) && !string.Equals(el.Name, newName, StringComparison.Ordinal)) { skippedMissing++; continue; }
                        // An element already carrying its old name needs no change.
                        if (string.Equals(el.Name, oldName, StringComparison.Ordinal)) { skippedMissing++; continue; }

                        // Shaped like an audit row, so BatchRenameElements treats the old name as
                        // the suggested target.
                        safe.Add(new Dictionary<string, object?>
                        {
                            ["element_id"] = id,
                            ["id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["namespace"] = Text(rawEntry, "section", "Rollback"),
                            ["section"] = Text(rawEntry, "section"),
                            ["category"] = Text(rawEntry, "category"),
                            ["current_name"] = el.Name,
                            ["suggested_name"] = oldName,
                        });
                    }

                    if (safe.Count == 0)
                    {
                        hasWarningFlag = true;
                        _status = isEn
                            ? $"No elements could be rolled back ({skippedMissing} missing or modified since batch)."
                            : $"Geri alınabilecek öğe bulunamadı ({skippedMissing} öğe bulunamadı veya sonradan değiştirildi).";
                        break;
                    }

                    var result = ExecuteBatchRenameWithProgress(doc, ctx, safe, "Veltavex - Rollback Naming Batch");
                    // A rollback is itself recorded as a batch, so it can be rolled back in turn.
                    PersistBatchRollback(doc, result, action: "rollback", txName: "Veltavex - Rollback Naming Batch");
                    _lastDryRun = null;
                    try { Refresh(doc, (cur, tot, ph) => ctx.ReportProgress(65 + (int)Math.Round(35.0 * cur / Math.Max(1, tot)), 100, ph), () => ctx.IsCancelled, recordSnapshot: true, actionName: "rollback"); }
                    catch (Exception refreshError) { throw new CompletedOperationError(refreshError, new Dictionary<string, object?> { ["updated"] = result["renamed"] }); }
                    hasWarningFlag = skippedMissing > 0;
                    _status = isEn
                        ? $"Rolled back {result["renamed"]} name(s); {skippedMissing} skipped."
                        : $"{result["renamed"]} öğe eski adına döndürüldü; {skippedMissing} atlandı.";
                    break;
                }

                // Direct renames need a current audit whose rules match the reviewed signature.
                // Unlike dry-run, they never refresh on their own.
                case "fix_materials":
                case "fix_families":
                case "fix_all":
                case "fix_views":
                case "rename_selected":
                case "fix_file_health":
                case "run":
                {
                    if (_audit == null)
                        throw new InvalidOperationException(isEn
                            ? "No audit results yet. Click 'Scan & Validate Project' first before applying renames."
                            : "Henüz proje taraması yapılmadı. Önce 'Projeyi Tara & Doğrula' ile denetimi çalıştırın.");
                    if (Signature() != _reviewedSignature)
                        throw new InvalidOperationException(isEn
                            ? "Naming rules changed. Refresh the audit before applying renames."
                            : "İsim kuralları değişti. Önce denetimi yenileyip önerilen adları inceleyin.");

                    var candidates = PrepareRenameCandidates(doc, action, payload, out string txName, out int unchangedSkipped, out bool enforceAscii, isEn);
                    if (candidates.Count == 0)
                    {
                        hasWarningFlag = true;
                        _status = isEn
                            ? $"No new target names to apply ({unchangedSkipped} unchanged / no proposal)."
                            : $"Değiştirilecek yeni hedef isim bulunamadı ({unchangedSkipped} kayıt mevcut ismiyle aynı / öneri üretilmedi). Öneri üretilmeyen satırlar için hedef adı elle düzenleyin.";
                        break;
                    }

                    var plan = TemplateControllerRules.SimulateBatchNamingCollisionFreePlan(candidates, null);
                    // A manual selection must not receive automatic collision suffixes. Any final
                    // name that differs from the proposed one stops the rename.
                    if (action == "rename_selected")
                    {
                        bool adjusted = ((List<Dictionary<string, object?>>)plan["operations"]).Any(op => Text(op, "final_name") != Text(op, "proposed_name"));
                        if (adjusted)
                            throw new InvalidOperationException(isEn
                                ? "Selected target names collide. Edit each target uniquely or refresh the audit."
                                : "Seçilen hedef isimler çakışıyor. Her hedefi benzersiz olarak düzenleyin veya denetimi yenileyin; incelenmeyen bir son ek uygulanmadı.");
                    }

                    // Every target must still have its reviewed UniqueId before the batch runs.
                    foreach (var item in candidates)
                        RequireReviewed(doc, Ids.Value(item["element_id"]));

                    var result = ExecuteBatchRenameWithProgress(doc, ctx, candidates, txName);
                    PersistBatchRollback(doc, result, action: action, txName: txName);
                    _lastDryRun = null;
                    try { Refresh(doc, (cur, tot, ph) => ctx.ReportProgress(65 + (int)Math.Round(35.0 * cur / Math.Max(1, tot)), 100, ph), () => ctx.IsCancelled, recordSnapshot: true, actionName: action); }
                    catch (Exception refreshError) { throw new CompletedOperationError(refreshError, new Dictionary<string, object?> { ["updated"] = result["renamed"] }); }

                    FormatBatchResultStatus(result, unchangedSkipped, isEn, out _status, out hasWarningFlag, out appliedWarnings);
                    break;
                }

                default:
                    throw new ArgumentException("Unknown naming action: " + action);
            }

            // Saved again because several actions change options during dispatch, such as
            // export_path, csv_path or reference_preset.
            TemplateControllerService.SaveSettings(_options);
            var complete = new Dictionary<string, object?>
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = true,
                ["message"] = _status,
                ["status_message_tr"] = _status,
                ["has_warning"] = hasWarningFlag,
                ["space_warning_count"] = appliedWarnings.Count,
                ["warnings"] = appliedWarnings,
            };
            // Re-rendering reflects the new audit, history and status. Export and selection
            // actions skip it.
            if (reloadHtml)
                complete["reload_html"] = Render();
            if (exportPath != null) complete["export_path"] = exportPath;
            if (previewHtml != null) complete["preview_html"] = previewHtml;
            if (csvPath != null) complete["csv_path"] = csvPath;
            return Json.Serialize(complete, indented: true);
        }
        catch (OperationCanceledException ex)
        {
            string msg = string.IsNullOrWhiteSpace(ex.Message)
                ? (isEn ? "Operation cancelled by user." : "İşlem kullanıcı tarafından iptal edildi.")
                : ex.Message;
            _status = msg;
            return Json.Serialize(new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["cancelled"] = true, ["message"] = msg, ["status_message_tr"] = msg }, indented: false);
        }
    }

    /// <summary>
    /// Builds the rows to rename for a scope, and throws when no row is eligible. Each returned row
    /// carries a validated, normalized suggested_name. Audit rows are copied, so the audit itself
    /// is never modified.
    /// </summary>
    private List<IDictionary<string, object?>> PrepareRenameCandidates(Document doc, string scopeAction, IDictionary<string, object?> payload, out string txName, out int unchangedSkipped, out bool enforceAsciiOnTargets, bool isEn)
    {
        string mode = scopeAction == "selected" ? "rename_selected" : scopeAction;
        var candidates = new List<IDictionary<string, object?>>();
        // Indexes the three rename-capable sections by element id. Selected rows must be found
        // here, so unaudited ids are refused.
        var byId = Rows("families").Concat(Rows("materials")).Concat(Rows("file_health"))
            .ToDictionary(r => Ids.Value(r["element_id"]), r => r);

        if (mode == "rename_selected")
        {
            var selected = ResolveSelectedItems(payload);
            if (selected.Count == 0) throw new ArgumentException(isEn ? "Select at least one audit row." : "En az bir denetim satırı seçin.");
            foreach (var pair in selected)
            {
                long id = Ids.Value(pair["element_id"]);
                RequireReviewed(doc, id);
                if (!byId.TryGetValue(id, out var row)) throw new ArgumentException("Unreviewed naming target.");
                var merged = new Dictionary<string, object?>(row);
                string suggested = Text(row, "suggested_name");
                // The target name comes from the pair's new_name, then its suggested_name, then
                // the audit suggestion.
                string newName = Text(pair, "new_name", Text(pair, "suggested_name", suggested));
                if (string.IsNullOrWhiteSpace(newName)) throw new ArgumentException(isEn ? "Target name cannot be empty." : "Hedef isim boş olamaz.");
                merged["suggested_name"] = newName;
                candidates.Add(merged);
            }
        }
        else
        {
            if (mode == "fix_families" || mode == "fix_all" || mode == "run")
            {
                bool famOn = Flag("cat_families", true);
                bool wallOn = Flag("cat_walltypes", true);
                candidates.AddRange(Rows("families").Where(r =>
                {
                    string kind = Text(r, "element_kind");
                    // With both family toggles off, fix_families still takes every family row.
                    // Other scopes take only rows whose toggle is on.
                    if (mode == "fix_families" && !famOn && !wallOn)
                        return true;
                    // Rows whose kind is "Family" follow cat_families. Every other kind in this
                    // section follows cat_walltypes.
                    return kind == "Family" ? famOn : wallOn;
                }));
            }
            // fix_materials ignores the cat_materials toggle. fix_all and run honour it.
            if (mode == "fix_materials" || (mode == "fix_all" || mode == "run") && Flag("cat_materials", true))
                candidates.AddRange(Rows("materials"));
            // fix_views takes view, template and schedule rows regardless of the category toggles.
            if (mode == "fix_views")
                candidates.AddRange(Rows("file_health").Where(row =>
                {
                    string kind = Text(row, "element_kind");
                    return kind == "View" || kind == "ViewTemplate" || kind == "ViewSchedule";
                }));
            else if (mode == "fix_file_health" || mode == "fix_all" || mode == "run")
            {
                bool viewsOn = Flag("cat_views", true);
                bool sheetsOn = Flag("cat_sheets", true);
                bool levelsOn = Flag("cat_levels", true);
                bool anyExplicit = viewsOn || sheetsOn || levelsOn;
                candidates.AddRange(Rows("file_health").Where(row =>
                {
                    // Sheets and levels follow their own toggles, and any other kind follows
                    // cat_views. With all three off, fix_file_health takes every row.
                    if (mode == "fix_file_health" && !anyExplicit) return true;
                    string kind = Text(row, "element_kind");
                    if (kind == "ViewSheet") return sheetsOn;
                    if (kind == "Level") return levelsOn;
                    return viewsOn;
                }));
            }

            // Scope modes skip rows already valid or marked not renameable. Manual selections skip
            // this filter.
            candidates = candidates.Where(r => !PyText.Truthy(r["is_valid"]) && PyText.Truthy(r["can_rename"])).Select(r => new Dictionary<string, object?>(r)).ToList<IDictionary<string, object?>>();
        }

        if (candidates.Count == 0)
            throw new ArgumentException(isEn ? "No eligible / fixable items found." : "Uygulanacak seçili / onarılabilir isim bulunamadı.");

        bool enforceOnTargets = Flag("ascii_only", true);
        // ASCII enforcement is never applied to names the user typed for rename_selected.
        enforceAsciiOnTargets = mode != "rename_selected" ? enforceOnTargets : false;

        var finalCandidates = new List<IDictionary<string, object?>>();
        unchangedSkipped = 0;
        foreach (var item in candidates)
        {
            string oldName = Text(item, "current_name");
            string targetName = Text(item, "suggested_name");
            string normalized = TemplateControllerRules.NormalizeEditableTargetName(targetName, enforceAsciiOnTargets);

            // A target equal to the current name, either as typed or after normalization, is
            // counted as unchanged and dropped.
            if (string.Equals(targetName, oldName, StringComparison.Ordinal)
                || string.Equals(normalized, oldName, StringComparison.Ordinal))
            {
                unchangedSkipped += 1;
                continue;
            }

            // One disallowed target name fails the whole batch, with the rule's message and the
            // offending name.
            var evaluation = TemplateControllerRules.EvaluateTargetNameForRename(targetName, enforceAsciiOnTargets);
            if (!(evaluation["is_allowed"] is true))
                throw new ArgumentException(TurkishText.ToUnicode(evaluation["error_message"]) + ": " + targetName);

            item["suggested_name"] = TurkishText.ToUnicode(evaluation["normalized_name"]);
            finalCandidates.Add(item);
        }

        txName = mode switch
        {
            "fix_families" => "Veltavex - Standardize Family Naming",
            "fix_materials" => "Veltavex - Standardize Material Naming",
            "fix_views" or "fix_file_health" => "Veltavex - Fix File Health Naming",
            "fix_all" or "run" => "Veltavex - Standardize All Naming",
            _ => "Veltavex - Custom Selected Rename",
        };

        return finalCandidates;
    }

    /// <summary>
    /// Maps the service's progress into 5 to 58 percent. The final save step reports 60. For
    /// example, step 1 of 4 gives 5 + round(13.25) = 18.
    /// </summary>
    private Dictionary<string, object?> ExecuteBatchRenameWithProgress(Document doc, ToolLaunchContext ctx, IEnumerable<IDictionary<string, object?>> candidates, string txName)
    {
        return TemplateControllerService.BatchRenameElements(doc, candidates, txName, (cur, tot, msg) =>
        {
            int safeTot = Math.Max(1, tot);
            int pct = cur >= safeTot && msg?.IndexOf("kaydediliyor", StringComparison.OrdinalIgnoreCase) >= 0
                ? 60
                : Math.Min(58, 5 + (int)Math.Round(53.0 * cur / safeTot));
            ctx.ReportProgress(pct, 100, msg);
        }, () => ctx.IsCancelled);
    }

    /// <summary>
    /// Records a rollback batch only when the rename reported entries, and replaces the cached
    /// batch list with the trimmed list from disk.
    /// </summary>
    private void PersistBatchRollback(Document doc, IDictionary<string, object?> result, string action, string txName)
    {
        if (result.TryGetValue("rollback_entries", out var rv) && rv is IEnumerable<Dictionary<string, object?>> re && re.Any())
            _rollbackBatches = TemplateControllerHistory.AppendRollbackBatch(re.Cast<IDictionary<string, object?>>(), HistoryPath(doc), action, txName);
    }

    private Dictionary<string, object?>? ResolveRollbackBatch(string batchId)
    {
        if (_rollbackBatches.Count == 0) return null;
        if (!string.IsNullOrEmpty(batchId))
        {
            var selected = _rollbackBatches.FirstOrDefault(b => string.Equals(Text(b, "batch_id"), batchId, StringComparison.Ordinal));
            if (selected != null) return selected;
        }
        return _rollbackBatches[_rollbackBatches.Count - 1];
    }

    /// <summary>
    /// Adds the rename service's skipped count to the rows dropped as unchanged. A warning is
    /// flagged only for names applied with spaces.
    /// </summary>
    private static void FormatBatchResultStatus(IDictionary<string, object?> result, int unchangedSkipped, bool isEn, out string statusMsg, out bool hasWarning, out List<string> appliedWarnings)
    {
        appliedWarnings = result.TryGetValue("warnings", out var wv) && wv is IEnumerable<string> we ? we.ToList() : new List<string>();
        // Uses the reported space-warning count when present, otherwise the number of warning
        // strings.
        int spaceCount = result.TryGetValue("space_warning_count", out var scv) && scv != null
            ? Convert.ToInt32(scv, System.Globalization.CultureInfo.InvariantCulture)
            : appliedWarnings.Count;
        int skippedTotal = Convert.ToInt32(result["skipped"], System.Globalization.CultureInfo.InvariantCulture) + unchangedSkipped;
        hasWarning = spaceCount > 0;

        statusMsg = isEn
            ? (hasWarning ? $"{result["renamed"]} name(s) updated ({spaceCount} with ISO 19650 space warning); {skippedTotal} unchanged." : $"{result["renamed"]} name(s) updated; {skippedTotal} unchanged.")
            : (hasWarning ? $"{result["renamed"]} isim güncellendi ({spaceCount} isim boşluk içeriyor — ISO 19650 uyarısı ile uygulandı); {skippedTotal} değişmeyen kayıt." : $"{result["renamed"]} isim güncellendi; {skippedTotal} değişmeyen kayıt.");
    }

    private static long ExtractSingleElementId(IDictionary<string, object?> payload)
    {
        if (long.TryParse(Text(payload, "element_id").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long eid) && eid > 0)
            return eid;
        var items = ResolveSelectedItems(payload);
        return items.Count > 0 ? Ids.Value(items[0]["element_id"]) : 0;
    }

    /// <summary>
    /// Stores uploaded reference text and returns its path. Path.GetFileName drops any folder parts
    /// of the supplied name.
    /// </summary>
    private static string SaveUploadedReferenceFile(string rawFileName, string content)
    {
        string fileName = Path.GetFileName((rawFileName ?? string.Empty).Trim());
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Unknown extensions become .csv, so "list.xlsx" is stored as "list.csv".
        if (ext != ".csv" && ext != ".tsv" && ext != ".txt" && ext != ".json") ext = ".csv";
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        // Invalid file-name characters become underscores. A name that ends up empty is stored as
        // "naming_reference". An upload with the same name replaces the earlier file.
        foreach (var ch in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(ch, '_');
        baseName = baseName.Trim('_', '.', ' ');
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "naming_reference";
        string dest = Path.Combine(Shared.Core.UserConfig.UserDirectory("naming_references"), baseName + ext);
        // Written as UTF-8 bytes without a byte order mark.
        Shared.Core.UserConfig.AtomicWriteBytes(dest, System.Text.Encoding.UTF8.GetBytes(content));
        return dest;
    }

    private string? ExtractCsvPreviewHtml()
    {
        if (_audit != null && _audit.TryGetValue("csv", out var cv) && cv is IDictionary<string, object?> csv && csv.TryGetValue("preview_html", out var html))
            return TurkishText.ToUnicode(html);
        return null;
    }

    private string? ExtractCsvPath()
    {
        if (_audit != null && _audit.TryGetValue("csv", out var cv) && cv is IDictionary<string, object?> csv && csv.TryGetValue("csv_path", out var path))
            return TurkishText.ToUnicode(path);
        return null;
    }

    /// <summary>
    /// Refuses an id that was not audited, no longer resolves, or now resolves to an element with a
    /// different UniqueId.
    /// </summary>
    private void RequireReviewed(Document doc, long id)
    {
        var element = doc.GetElement(Ids.Create(id));
        if (!_identities.TryGetValue(id, out var uniqueId) || element == null || element.UniqueId != uniqueId)
            throw new InvalidOperationException("A reviewed target changed identity. Refresh the audit.");
    }

    /// <summary>
    /// Accepts real booleans or the texts "1", "true", "yes" and "on", in any case. Any other
    /// non-null value is false. Missing or null values use the fallback.
    /// </summary>
    private bool Flag(string key, bool fallback)
    {
        if (_options.TryGetValue(key, out var value) && value != null)
        {
            if (value is bool b) return b;
            return new[] { "1", "true", "yes", "on" }.Contains(TurkishText.ToUnicode(value).Trim().ToLowerInvariant());
        }
        return fallback;
    }

    private static string Text(IDictionary<string, object?> data, string key, string fallback = "")
        => data.TryGetValue(key, out var value) && value != null ? TurkishText.ToUnicode(value) : fallback;

    /// <summary>
    /// Reads the selection from "items", then "rename_pairs", then "selected_row_ids", whichever is
    /// present first. The text marker "__NONE__" means an empty selection.
    /// </summary>
    private static List<IDictionary<string, object?>> ResolveSelectedItems(IDictionary<string, object?> payload)
    {
        // Each item must be a dictionary. A single string is not treated as a list.
        if (payload.TryGetValue("items", out var itemsValue) && itemsValue is System.Collections.IEnumerable itemsEnum && itemsEnum is not string)
            return itemsEnum.Cast<object?>().Select(item => item as IDictionary<string, object?> ?? throw new ArgumentException("Invalid reviewed naming row.")).ToList();

        if (payload.TryGetValue("rename_pairs", out var pv) && pv != null)
        {
            string encoded = TurkishText.ToUnicode(pv).Trim();
            if (encoded.Length > 0 && !string.Equals(encoded, "__NONE__", StringComparison.OrdinalIgnoreCase))
            {
                var items = new List<IDictionary<string, object?>>();
                // Pairs are separated by U+001E, newlines or ';'. Id and name are split by U+001F
                // or by the first '=', so "101=A=B" gives id 101 with name "A=B".
                foreach (var part in encoded.Split(new[] { '\u001E', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] sides = part.Contains('\u001F') ? part.Split(new[] { '\u001F' }, 2) : part.Split(new[] { '=' }, 2);
                    if (long.TryParse(sides[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long id))
                        items.Add(new Dictionary<string, object?> { ["element_id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["new_name"] = sides.Length > 1 ? sides[1].Trim() : string.Empty });
                    else
                        throw new ArgumentException("Invalid reviewed naming pair token.");
                }
                return items;
            }
        }

        if (payload.TryGetValue("selected_row_ids", out var sv) && sv != null)
        {
            string encoded = TurkishText.ToUnicode(sv).Trim();
            if (encoded.Length == 0 || string.Equals(encoded, "__NONE__", StringComparison.OrdinalIgnoreCase))
                return new List<IDictionary<string, object?>>();
            // Any identifier that ParseBatchText cannot read fails the whole selection.
            var (ids, inv) = Veltavex.Shared.Revit.Ids.ParseBatchText(encoded);
            if (inv.Count > 0) throw new ArgumentException("Invalid reviewed row identifiers.");
            return ids.Select(id => new Dictionary<string, object?> { ["element_id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture) }).ToList<IDictionary<string, object?>>();
        }

        return new List<IDictionary<string, object?>>();
    }
}
