/*
 * Turns raster logos into vector data and places them in Revit. It scans the active document for
 * raster candidates, takes source image bytes from a candidate or a local file, runs
 * vectorization, and answers each UI action with a JSON reply. RenderInitialHtml builds the first
 * page, picks a candidate on its own and vectorizes it. ExecuteStudioAction runs named sub-actions
 * against session state held in fields: source bytes and name, latest candidates, vector document,
 * dry-run plan, options and UI state. Both entry points first compare the document key and drop
 * that session state when the active document changes. Preview, dry-run and apply reload the
 * selected candidate's image when no bytes are held, then vectorize again with the current
 * options.
 */
namespace Veltavex.Tools.LogoToVector;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

/// <summary>
/// Logo To Vector Studio.
/// Scans document rasters (Sheets, Drafting Views, TitleBlocks), shows a master preview,
/// allows manual upload from drive, and vectorizes with VTracer into editable Revit vectors.
/// </summary>
[VeltavexTool("solve.logo_to_vector")]
[VeltavexTool("logo_to_vector")]
[VeltavexTool("logo2vector")]
[VeltavexTool("sheet_logo_to_vector")]
public sealed class LogoToVectorStudio : Veltavex.Shared.Studio.IStudioToolHandler
{
    /// <summary>
    /// Matches the first of the four tool attributes on the class; the other three ids are
    /// alternate names routed to this same handler.
    /// </summary>
    public string ToolId => "solve.logo_to_vector";

    /// <summary>
    /// Upper bound of 20 × 1024 × 1024 = 20,971,520 bytes, checked on both the picked file (after
    /// reading it whole) and the uploaded data (after base64 decoding).
    /// </summary>
    private const int MaxUploadedFileBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Key of the document the session state belongs to; ResetSessionIfDocumentChanged compares it
    /// on every entry and clears the state when the key differs.
    /// </summary>
    private string _lastDocKey = string.Empty;
    /// <summary>
    /// Working options shared by every action; replaced wholesale by MergeOptionsFromPayload on
    /// each action call and partly overwritten by candidate loading and file picking.
    /// </summary>
    private LogoToVectorOptions _options;
    /// <summary>
    /// Raw image bytes of the current source, from a document candidate or a local file; null or
    /// empty means preview, dry-run and apply must first reload from the selected candidate key.
    /// </summary>
    private byte[]? _currentSourceBytes;
    private string _currentSourceName = string.Empty;
    /// <summary>
    /// Result of the latest scan, kept so the HTML report can list candidates without rescanning.
    /// </summary>
    private List<LogoRasterCandidate> _lastCandidates = new();
    /// <summary>
    /// Latest vectorization result; the preview, dry-run and apply actions overwrite it, and SVG
    /// export reads its PreviewSvg.
    /// </summary>
    private LogoVectorDocument? _lastVectorDoc;
    /// <summary>
    /// Serialized dry-run plan; set to null whenever the source or vector result changes so the UI
    /// never shows a plan for stale geometry.
    /// </summary>
    private Dictionary<string, object?>? _lastDryRun;
    /// <summary>
    /// Persisted UI layout values such as tabs, filters, zoom and scroll, kept across actions and
    /// handed back to the HTML renderer; it uses an ordinal comparer, so key case must match
    /// UiStateKeys exactly.
    /// </summary>
    private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);

    /// <summary>
    /// Whitelist of UI state keys copied from payloads; any other key in a payload is ignored by
    /// UpdateUiStateFromPayload.
    /// </summary>
    private static readonly string[] UiStateKeys =
    {
        "active_tab", "right_tab", "source_mode", "search_query", "host_filter",
        "palette_query", "palette_show_all", "cand_page", "view_mode", "preview_bg",
        "preview_zoom", "scroll_y"
    };

    public LogoToVectorStudio()
    {
        try
        {
            // Reads the saved "logo_to_vector" config, passing the serialized default options as
            // the fallback, and converts it back to options.
            var saved = UserConfig.GetUserConfig("logo_to_vector", LogoToVectorRules.OptionsToDictionary(new LogoToVectorOptions()));
            _options = LogoToVectorRules.OptionsFromDictionary(saved);
        }
        catch
        {
            // Any failure while reading or converting saved settings falls back to default
            // options, so a corrupt config never prevents the tool from opening.
            _options = new LogoToVectorOptions();
        }
    }

    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        if (ctx is null) throw new ArgumentNullException(nameof(ctx));
        ctx.ValidateActiveDocument();
        ctx.ThrowIfCancelled();

        var doc = ctx.Doc;
        // Runs before anything is rendered so that candidates, source bytes and vector results
        // from a previously active document are not shown for this one.
        ResetSessionIfDocumentChanged(doc);
        var lang = ThemeShell.GetUiLanguage();
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

        // With no usable document the studio still renders, but with an empty candidate list and
        // no vector document.
        if (doc is null || !doc.IsValidObject)
        {
            return LogoToVectorStudioHtml.RenderStudioHtml(
                Array.Empty<LogoRasterCandidate>(), _options, null,
                BuildUiContext(ctx, doc, lang), _uiState, _lastDryRun);
        }

        ctx.ReportProgress(1, 4, isEn ? "Scanning sheet and title block raster images..." : "Pafta ve antet raster imajları taranıyor...");
        // Scan progress is reported against twice the scan total, so the scan fills only the first
        // half of the bar; for example step 3 of 5 is shown as 3 of 10.
        var candidates = LogoToVectorService.ScanDocumentImages(
            ctx.UiApp?.ActiveUIDocument, doc,
            (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot * 2), msg),
            () => ctx.IsCancelled);
        _lastCandidates = candidates;
        ctx.ThrowIfCancelled();

        // A candidate already marked selected wins; otherwise the first scanned candidate is used,
        // and with none the studio opens in file mode waiting for an upload.
        var firstSel = candidates.FirstOrDefault(c => c.IsSelected);
        if (firstSel is not null)
        {
            _options.SourceMode = "selected";
            _options.SelectedCandidateKey = firstSel.Key;
            ctx.ReportProgress(2, 4, isEn ? $"Vectorizing selected image ({firstSel.Name})..." : $"Seçili imaj vektörleştiriliyor ({firstSel.Name})...");
            // The boolean result is ignored here; if the image cannot be read, _lastVectorDoc
            // keeps its earlier value (null after a reset) and the page renders without a preview.
            TryVectorizeCandidate(doc, firstSel.Key, () => ctx.IsCancelled);
        }
        else if (candidates.Count > 0)
        {
            _options.SourceMode = "scan";
            _options.SelectedCandidateKey = candidates[0].Key;
            ctx.ReportProgress(2, 4, isEn ? $"Vectorizing first candidate ({candidates[0].Name})..." : $"İlk raster aday vektörleştiriliyor ({candidates[0].Name})...");
            TryVectorizeCandidate(doc, candidates[0].Key, () => ctx.IsCancelled);
        }
        else
        {
            // Clearing the key matters because preview, dry-run and apply only try candidate
            // reloading when the key is not blank.
            _options.SourceMode = "file";
            _options.SelectedCandidateKey = string.Empty;
        }

        ctx.ReportProgress(4, 4, isEn ? "Preparing Logo To Vector Studio..." : "Logo To Vector Studio hazırlanıyor...");
        // Renders with whatever vector document the auto-selection produced, together with the
        // kept UI state and any existing dry-run plan.
        return LogoToVectorStudioHtml.RenderStudioHtml(candidates, _options, _lastVectorDoc, BuildUiContext(ctx, doc, lang), _uiState, _lastDryRun);
    }

    /// <summary>
    /// Every reply is a JSON string with "handled", "cmd", "ok" and "message"; the sub-action names
    /// the operation and the payload carries options, UI state and action arguments.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
    {
        if (ctx is null) throw new ArgumentNullException(nameof(ctx));
        var lang = ThemeShell.GetUiLanguage();
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

        // Only OperationCanceledException is caught and turned into a cancelled reply; any other
        // exception propagates to the caller of this method.
        try
        {
            ctx.ValidateActiveDocument();
            ctx.ThrowIfCancelled();
            // The document and UIApplication are required for every action, so a missing one
            // raises before any state is touched.
            var doc = ctx.Doc ?? throw new InvalidOperationException(isEn ? "No active Revit document is open." : "Aktif bir Revit belgesi açık değil.");
            var uiApp = ctx.UiApp ?? throw new InvalidOperationException(isEn ? "Revit UIApplication context is unavailable." : "Revit UIApplication bağlamı bulunamadı.");

            ResetSessionIfDocumentChanged(doc);

            // A null payload is replaced by an empty case-insensitive dictionary, so the helpers
            // below never need null checks.
            if (payload is null)
                payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            // UI state and options are taken from the payload before dispatch, so every case works
            // with values the panel just sent.
            UpdateUiStateFromPayload(payload);
            MergeOptionsFromPayload(payload);

            // A null sub-action defaults to "preview"; trimming and lowercasing make names like "
            // Preview " match the cases below.
            var sub = (subAction ?? "preview").Trim().ToLowerInvariant();

            switch (sub)
            {
                // Both names only rescan and return the candidate list with the current vector
                // document; they do not vectorize anything.
                case "scan":
                case "refresh":
                {
                    ctx.ReportProgress(5, 100, isEn ? "Scanning sheets and title blocks..." : "Paftalar ve antetler taranıyor...");
                    var scanned = LogoToVectorService.ScanDocumentImages(
                        uiApp.ActiveUIDocument, doc,
                        (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg),
                        () => ctx.IsCancelled);
                    _lastCandidates = scanned;
                    return BuildJsonResponse(true,
                        isEn ? $"Scan complete: {scanned.Count} raster image(s) found (Sheets / Drafting / TitleBlocks)." : $"Tarama tamamlandı: {scanned.Count} raster imaj bulundu (Pafta / Drafting / Antet .rfa).",
                        scanned, _lastVectorDoc);
                }

                // Scan progress is mapped into the 10–80 range of 100: for example step 5 of 10
                // gives 10 + round(70 × 5 / 10) = 45.
                case "open_studio":
                {
                    ctx.ReportProgress(10, 100, isEn ? "Loading VTracer Studio workspace..." : "VTracer Studio çalışma alanı hazırlanıyor...");
                    var scanned = LogoToVectorService.ScanDocumentImages(
                        uiApp.ActiveUIDocument, doc,
                        (cur, tot, msg) => ctx.ReportProgress(10 + (int)Math.Round(70d * cur / Math.Max(1, tot)), 100, msg),
                        () => ctx.IsCancelled);
                    _lastCandidates = scanned;

                    // Vectorizes only when no result exists yet, so reopening the studio keeps an
                    // earlier preview instead of replacing it.
                    if (_lastVectorDoc is null && scanned.Count > 0)
                    {
                        var sel = scanned.FirstOrDefault(c => c.IsSelected) ?? scanned[0];
                        _options.SelectedCandidateKey = sel.Key;
                        TryVectorizeCandidate(doc, sel.Key, () => ctx.IsCancelled);
                    }

                    ctx.ReportProgress(95, 100, isEn ? "Studio ready." : "Studio hazır.");
                    // The full page HTML is returned in "reload_html" so the panel can replace
                    // itself with the fresh workspace.
                    var html = LogoToVectorStudioHtml.RenderStudioHtml(scanned, _options, _lastVectorDoc, BuildUiContext(ctx, doc, lang), _uiState, _lastDryRun);
                    return BuildJsonResponse(true,
                        isEn ? $"VTracer Studio ready ({scanned.Count} candidate(s))." : $"VTracer Studio hazır ({scanned.Count} aday bulundu).",
                        scanned, _lastVectorDoc, new Dictionary<string, object?> { ["reload_html"] = html });
                }

                case "select_candidate":
                {
                    // The payload's "candidate_key" is taken when present; otherwise the key
                    // already merged into the options is reused.
                    var key = payload.TryGetValue("candidate_key", out var kv) && kv is not null
                        ? Convert.ToString(kv, CultureInfo.InvariantCulture) ?? string.Empty
                        : _options.SelectedCandidateKey;

                    _options.SelectedCandidateKey = key;
                    // Excluded colors belong to the previous image's palette, so they are reset
                    // along with the dry-run plan when the source changes.
                    _options.ExcludedColors = new List<string>();
                    _lastDryRun = null;

                    ctx.ReportProgress(1, 3, isEn ? "Reading selected raster image and running VTracer..." : "Seçilen raster imaj okunuyor ve vektörleştiriliyor...");
                    // A failed load returns an error without persisting settings; on success
                    // TryVectorizeCandidate has already replaced the source bytes, target size,
                    // family name and vector document.
                    if (!TryVectorizeCandidate(doc, key, () => ctx.IsCancelled))
                    {
                        return BuildJsonResponse(false, isEn ? "Selected raster image could not be read from the document." : "Seçilen raster imaj belgeden okunamadı.", null, null);
                    }

                    ctx.ReportProgress(3, 3, isEn ? "Vector preview ready." : "Vektör önizleme hazırlandı.");
                    PersistUserSettingsSafe(_options);
                    return BuildJsonResponse(true,
                        isEn ? $"Vector preview ready ({_lastVectorDoc?.Stats.RegionCount ?? 0} regions, {_lastVectorDoc?.Stats.LayerCount ?? 0} colors)." : $"Vektör önizleme hazır ({_lastVectorDoc?.Stats.RegionCount ?? 0} bölge, {_lastVectorDoc?.Stats.LayerCount ?? 0} renk).",
                        vectorDoc: _lastVectorDoc);
                }

                // Explicit view and element ids from the payload are used first; ids of zero or
                // less count as missing.
                case "open_view":
                case "focus_candidate":
                {
                    var viewId = ParseLongFromPayload(payload, "view_id");
                    var elementId = ParseLongFromPayload(payload, "element_id");
                    // With no ids, a selected key of the form "doc:<id>" supplies the element id;
                    // for example "doc:4521" yields 4521. Keys with other prefixes leave both ids
                    // missing.
                    if (viewId <= 0 && elementId <= 0 && !string.IsNullOrWhiteSpace(_options.SelectedCandidateKey))
                    {
                        if (_options.SelectedCandidateKey.StartsWith("doc:", StringComparison.OrdinalIgnoreCase))
                            elementId = Ids.SafeValue(_options.SelectedCandidateKey.Substring(4));
                    }

                    ctx.ReportProgress(50, 100, isEn ? "Opening target view in Revit..." : "Hedef görünüm Revit'te açılıyor...");
                    // The service's message is reported as final progress and returned as a
                    // successful reply whatever it says.
                    var resultMsg = LogoToVectorService.OpenCandidateViewDirect(uiApp.ActiveUIDocument, viewId, elementId, lang);
                    ctx.ReportProgress(100, 100, resultMsg);
                    return BuildJsonResponse(true, resultMsg, null, null);
                }

                // Opens a local file dialog; cancelling returns ok=false with a cancelled message
                // and leaves the current source unchanged.
                case "pick_file":
                {
                    var pickedFile = ShowFileDialog(false,
                        isEn ? "Select Logo Image (PNG / JPEG / BMP / TIFF)" : "Logo Dosyası Seç (PNG / JPEG / BMP / TIFF)",
                        isEn
                            ? "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All Files (*.*)|*.*"
                            : "Görüntü Dosyaları (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Tüm Dosyalar (*.*)|*.*");
                    if (string.IsNullOrWhiteSpace(pickedFile))
                        return BuildJsonResponse(false, isEn ? "File selection cancelled." : "Dosya seçimi iptal edildi.", null, null);

                    // The whole file is read before the size check, so the 20 MB limit guards what
                    // is stored and vectorized, not the read itself.
                    var bytes = File.ReadAllBytes(pickedFile);
                    if (bytes.Length > MaxUploadedFileBytes)
                        return BuildJsonResponse(false, isEn ? "Selected image exceeds the 20 MB limit." : "Seçilen görüntü dosyası 20 MB sınırını aşıyor.", null, null);

                    // Switching to file mode clears the candidate key, so later dry-run and apply
                    // pass no candidate key and reload attempts are skipped.
                    _currentSourceBytes = bytes;
                    _currentSourceName = Path.GetFileNameWithoutExtension(pickedFile);
                    _options.SelectedCandidateKey = string.Empty;
                    _options.SourceMode = "file";
                    _options.ExcludedColors = new List<string>();
                    // The family name is derived from the file name without its extension, with a
                    // sanitized fallback name used by SanitizeName.
                    _options.FamilyName = LogoToVectorRules.SanitizeName("PRMT_Logo_" + _currentSourceName, "PRMT_Logo_Vector");
                    _lastDryRun = null;

                    ctx.ReportProgress(1, 2, isEn ? "Vectorizing selected file..." : "Seçilen görsel vektörleştiriliyor...");
                    _lastVectorDoc = LogoToVectorRules.VectorizeRaster(bytes, _options, shouldCancel: () => ctx.IsCancelled);
                    ctx.ReportProgress(2, 2, isEn ? "Image vectorization complete." : "Görsel vektörleştirme tamamlandı.");
                    PersistUserSettingsSafe(_options);
                    return BuildJsonResponse(true,
                        isEn ? $"'{Path.GetFileName(pickedFile)}' vectorized ({_lastVectorDoc.Stats.RegionCount} FilledRegions)." : $"'{Path.GetFileName(pickedFile)}' vektörleştirildi ({_lastVectorDoc.Stats.RegionCount} FilledRegion).",
                        vectorDoc: _lastVectorDoc,
                        extra: new Dictionary<string, object?> { ["file_name"] = Path.GetFileName(pickedFile) });
                }

                // Mirrors pick_file but takes the image from the payload as a data URL or bare
                // base64; the file name defaults to "logo.png" when absent.
                case "upload_file":
                {
                    var fileName = payload.TryGetValue("file_name", out var fn) && fn is not null
                        ? (Convert.ToString(fn, CultureInfo.InvariantCulture) ?? "logo.png") : "logo.png";
                    var dataUrl = payload.TryGetValue("file_data_url", out var durl) && durl is not null
                        ? (Convert.ToString(durl, CultureInfo.InvariantCulture) ?? string.Empty) : string.Empty;

                    // Invalid base64 decodes to an empty array, which the next check rejects
                    // together with oversized data.
                    var bytes = DecodeDataUrlOrBase64(dataUrl);
                    if (bytes.Length == 0 || bytes.Length > MaxUploadedFileBytes)
                        return BuildJsonResponse(false, isEn ? "Uploaded image data is invalid or exceeds 20 MB." : "Yüklenen görüntü verisi geçersiz veya 20 MB üzerinde.", null, null);

                    _currentSourceBytes = bytes;
                    _currentSourceName = Path.GetFileNameWithoutExtension(fileName);
                    _options.SelectedCandidateKey = string.Empty;
                    _options.SourceMode = "file";
                    _options.ExcludedColors = new List<string>();
                    _options.FamilyName = LogoToVectorRules.SanitizeName("PRMT_Logo_" + _currentSourceName, "PRMT_Logo_Vector");
                    _lastDryRun = null;

                    ctx.ReportProgress(1, 2, isEn ? "Vectorizing uploaded file..." : "Yüklenen görsel vektörleştiriliyor...");
                    _lastVectorDoc = LogoToVectorRules.VectorizeRaster(bytes, _options, shouldCancel: () => ctx.IsCancelled);
                    ctx.ReportProgress(2, 2, isEn ? "Image vectorization complete." : "Görsel vektörleştirme tamamlandı.");
                    PersistUserSettingsSafe(_options);
                    return BuildJsonResponse(true,
                        isEn ? $"'{fileName}' uploaded and vectorized ({_lastVectorDoc.Stats.RegionCount} FilledRegions)." : $"'{fileName}' yüklendi ve vektörleştirildi ({_lastVectorDoc.Stats.RegionCount} FilledRegion).",
                        vectorDoc: _lastVectorDoc,
                        extra: new Dictionary<string, object?> { ["file_name"] = fileName });
                }

                // Re-runs vectorization on the held source with the latest merged options, so
                // changed settings take effect without reloading the image.
                case "preview":
                {
                    ctx.ReportProgress(1, 3, isEn ? "Validating source raster..." : "Kaynak görsel doğrulanıyor...");
                    // With no held bytes, the selected candidate is loaded first; the second check
                    // catches both a blank key and a failed load.
                    if (_currentSourceBytes is null || _currentSourceBytes.Length == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(_options.SelectedCandidateKey))
                        {
                            TryVectorizeCandidate(doc, _options.SelectedCandidateKey, () => ctx.IsCancelled);
                        }
                    }
                    if (_currentSourceBytes is null || _currentSourceBytes.Length == 0)
                        return BuildJsonResponse(false, isEn ? "Select a raster candidate or upload an image file first." : "Önce bir kaynak imaj seçin veya görüntü dosyası yükleyin.", null, null);

                    ctx.ReportProgress(2, 3, isEn ? "Running VTracer vectorization..." : "VTracer vektörleştirme çalışıyor...");
                    // Any new result invalidates the earlier dry-run plan, so the plan is cleared
                    // right after.
                    _lastVectorDoc = LogoToVectorRules.VectorizeRaster(_currentSourceBytes, _options, shouldCancel: () => ctx.IsCancelled);
                    _lastDryRun = null;
                    ctx.ReportProgress(3, 3, isEn ? "Vector preview updated." : "Vektör önizleme güncellendi.");
                    PersistUserSettingsSafe(_options);
                    return BuildJsonResponse(true,
                        isEn ? $"Vector preview updated ({_lastVectorDoc.Stats.LayerCount} layers, {_lastVectorDoc.Stats.RegionCount} regions, {_lastVectorDoc.Stats.VTracerElapsedMs} ms)." : $"Vektör önizleme güncellendi ({_lastVectorDoc.Stats.LayerCount} katman, {_lastVectorDoc.Stats.RegionCount} bölge, {_lastVectorDoc.Stats.VTracerElapsedMs} ms).",
                        vectorDoc: _lastVectorDoc);
                }

                // Both names compute an impact plan without changing the model; the reply's ok
                // flag is the plan's CanProceed rather than plain success.
                case "dryrun_apply":
                case "dryrun":
                {
                    ctx.ReportProgress(1, 3, isEn ? "Preparing vector geometry for Dry-Run..." : "Dry-Run için vektör geometrisi hazırlanıyor...");
                    if (_currentSourceBytes is null || _currentSourceBytes.Length == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(_options.SelectedCandidateKey))
                        {
                            TryVectorizeCandidate(doc, _options.SelectedCandidateKey, () => ctx.IsCancelled);
                        }
                    }
                    if (_currentSourceBytes is null || _currentSourceBytes.Length == 0)
                        return BuildJsonResponse(false, isEn ? "Select a raster logo or upload an image file before running Dry-Run." : "Dry-Run için önce bir raster logo seçin veya dosya yükleyin.", null, null);

                    ctx.ReportProgress(2, 3, isEn ? "Inspecting Revit placement target and FilledRegionTypes..." : "Revit yerleşim hedefi ve FilledRegionType kayıtları denetleniyor...");
                    _lastVectorDoc = LogoToVectorRules.VectorizeRaster(_currentSourceBytes, _options, shouldCancel: () => ctx.IsCancelled);
                    // In file mode no candidate key is passed, so the plan is not tied to a
                    // document raster.
                    var key = string.Equals(_options.SourceMode, "file", StringComparison.OrdinalIgnoreCase) ? null : _options.SelectedCandidateKey;
                    var plan = LogoToVectorService.ComputeDryRunImpact(uiApp, doc, _lastVectorDoc, _options, key, _currentSourceName, lang, () => ctx.IsCancelled);
                    // The plan is stored in serialized form so later renders, the HTML report and
                    // the reply all share the same dictionary.
                    _lastDryRun = plan.ToDictionary();
                    // Switches the stored UI state to the dry-run tab so the next render opens on
                    // the plan.
                    _uiState["active_tab"] = "dryrun";
                    ctx.ReportProgress(3, 3, isEn ? "Dry-Run impact ready." : "Dry-Run etki analizi hazır.");
                    // The vector document goes in as the fourth argument, since the third is the
                    // candidate list, which this reply leaves out.
                    return BuildJsonResponse(plan.CanProceed, plan.SummaryMessage, null, _lastVectorDoc, new Dictionary<string, object?> { ["dryrun_plan"] = _lastDryRun });
                }

                // Exports only an already built preview SVG; it does not vectorize again, so
                // unapplied option changes are not reflected.
                case "export_svg":
                {
                    if (_lastVectorDoc is null || string.IsNullOrWhiteSpace(_lastVectorDoc.PreviewSvg))
                        return BuildJsonResponse(false, isEn ? "No vector SVG is ready to export." : "Dışa aktarılacak hazır vektör SVG bulunamadı.", null, null);

                    var defaultName = LogoToVectorRules.SanitizeName(_currentSourceName, "logo_vector") + ".svg";
                    var svgPath = ShowFileDialog(true,
                        isEn ? "Save Vector SVG" : "Vektör SVG Kaydet",
                        isEn ? "SVG File (*.svg)|*.svg" : "SVG Dosyası (*.svg)|*.svg",
                        defaultName,
                        "svg");
                    if (string.IsNullOrWhiteSpace(svgPath))
                        return BuildJsonResponse(false, isEn ? "SVG export cancelled." : "SVG kaydetme iptal edildi.", null, null);

                    // Writes the SVG text as UTF-8 to the chosen path, replacing any existing
                    // file.
                    File.WriteAllText(svgPath, _lastVectorDoc.PreviewSvg!, System.Text.Encoding.UTF8);
                    return BuildJsonResponse(true, (isEn ? "SVG saved: " : "SVG kaydedildi: ") + svgPath, null, null, new Dictionary<string, object?> { ["export_path"] = svgPath });
                }

                // A blank or missing "export_path" writes to the user reports directory with a
                // local-time stamp in yyyyMMdd_HHmmss form; a given path is made absolute with
                // Path.GetFullPath.
                case "export_html_report":
                {
                    ctx.ReportProgress(1, 3, isEn ? "Preparing printable vector report..." : "Yazdırılabilir vektör raporu hazırlanıyor...");
                    string exportPath = payload.TryGetValue("export_path", out var pathObj) && pathObj is not null
                        ? (Convert.ToString(pathObj, CultureInfo.InvariantCulture) ?? string.Empty).Trim() : string.Empty;

                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                    string finalPath = string.IsNullOrWhiteSpace(exportPath)
                        ? Path.Combine(UserConfig.UserDirectory("reports"), "Logo_To_Vector_Report_" + stamp + ".html")
                        : Path.GetFullPath(exportPath);

                    ctx.ReportProgress(2, 3, isEn ? "Rendering HTML5 executive report..." : "HTML5 yönetici raporu oluşturuluyor...");
                    // The report draws on the stored vector document, candidate list and dry-run
                    // plan, and falls back to a fixed title when the document title is null.
                    string reportHtml = LogoToVectorReportHtml.Render(_lastVectorDoc, _options, _lastCandidates, _lastDryRun, doc.Title ?? "Revit BIM Model", lang);
                    UserConfig.AtomicWrite(finalPath, reportHtml);

                    ctx.ReportProgress(3, 3, isEn ? "Printable report saved." : "Yazdırılabilir rapor kaydedildi.");
                    return BuildJsonResponse(true, (isEn ? "Printable HTML report saved: " : "Yazdırılabilir HTML rapor kaydedildi: ") + finalPath, null, null, new Dictionary<string, object?> { ["export_path"] = finalPath });
                }

                // Only records the chosen .rfa path in the session options; it is saved to user
                // config on the next action that persists settings.
                case "pick_save_rfa":
                {
                    var rfaPath = ShowFileDialog(true,
                        isEn ? "Save Generic Annotation Family (.rfa)" : "Generic Annotation Family (.rfa) Kaydet",
                        "Revit Family (*.rfa)|*.rfa",
                        LogoToVectorRules.SanitizeName(_options.FamilyName, "PRMT_Logo_Vector") + ".rfa",
                        "rfa");
                    if (string.IsNullOrWhiteSpace(rfaPath))
                        return BuildJsonResponse(false, isEn ? ".rfa path selection cancelled." : ".rfa dosya yolu seçimi iptal edildi.", null, null);

                    _options.SaveRfaPath = rfaPath;
                    return BuildJsonResponse(true, (isEn ? "Family save path set: " : "Family kayıt yolu ayarlandı: ") + rfaPath, null, null, new Dictionary<string, object?> { ["save_rfa_path"] = rfaPath });
                }

                // Reloads the candidate if needed, vectorizes again, saves settings, then hands
                // the result to the service that writes into Revit.
                case "apply":
                {
                    if (_currentSourceBytes is null || _currentSourceBytes.Length == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(_options.SelectedCandidateKey))
                        {
                            TryVectorizeCandidate(doc, _options.SelectedCandidateKey, () => ctx.IsCancelled);
                        }
                    }

                    if (_currentSourceBytes is null || _currentSourceBytes.Length == 0)
                        return BuildJsonResponse(false, isEn ? "No raster logo loaded to place into Revit." : "Uygulanacak raster logo yüklenmedi.", null, null);

                    ctx.ReportProgress(3, 100, isEn ? "Preparing vector layers..." : "Vektör katmanları hazırlanıyor...");
                    _lastVectorDoc = LogoToVectorRules.VectorizeRaster(_currentSourceBytes, _options, shouldCancel: () => ctx.IsCancelled);

                    PersistUserSettingsSafe(_options);

                    // As in dry-run, file mode passes no candidate key.
                    var key = string.Equals(_options.SourceMode, "file", StringComparison.OrdinalIgnoreCase) ? null : _options.SelectedCandidateKey;
                    var applyRes = LogoToVectorService.ApplyVectorToRevit(uiApp, doc, _lastVectorDoc, _options, key,
                        (cur, tot, msg) => ctx.ReportProgress(cur, tot, msg), () => ctx.IsCancelled);

                    _lastDryRun = null;
                    ctx.ReportProgress(96, 100, isEn ? "Refreshing document candidates..." : "Belge aday listesi yenileniyor...");
                    // Rescans after applying, without progress reporting, so the returned list
                    // reflects the rasters now in the document.
                    var candidatesAfter = LogoToVectorService.ScanDocumentImages(uiApp.ActiveUIDocument, doc, null, () => ctx.IsCancelled);
                    _lastCandidates = candidatesAfter;

                    // The reply's ok flag and message come from the apply result, and the created,
                    // skipped and reload counts travel in extra keys.
                    return BuildJsonResponse(applyRes.Success, applyRes.Message, candidatesAfter, _lastVectorDoc,
                        new Dictionary<string, object?>
                        {
                            ["created_regions"] = applyRes.CreatedRegionCount,
                            ["created_types"] = applyRes.CreatedTypeCount,
                            ["skipped_regions"] = applyRes.SkippedRegionCount,
                            ["reloaded_titleblock"] = applyRes.ReloadedTitleBlock
                        });
                }

                // Unknown names return ok=false with the normalized name echoed, instead of
                // throwing.
                default:
                    return BuildJsonResponse(false, (isEn ? "Unsupported action: " : "Desteklenmeyen işlem: ") + sub, null, null);
            }
        }
        catch (OperationCanceledException opCan)
        {
            // A blank cancellation message is replaced by a fixed localized one; the reply sets
            // "cancelled" so the panel can tell a cancel apart from a failure.
            var msg = string.IsNullOrWhiteSpace(opCan.Message) ? (isEn ? "Operation cancelled by user." : "İşlem kullanıcı tarafından iptal edildi.") : opCan.Message;
            return Json.Serialize(new System.Collections.Generic.Dictionary<string, object?>
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = false,
                ["cancelled"] = true,
                ["message"] = msg,
                ["status_message_tr"] = msg
            });
        }
    }

    /// <summary>
    /// Context values for the HTML renderer; "has_annotation_rft" is true only when a UIApplication
    /// exists and the service resolves a non-empty Generic Annotation template path.
    /// </summary>
    private Dictionary<string, object?> BuildUiContext(ToolLaunchContext ctx, Document? doc, string lang)
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["lang"] = lang,
            ["doc_key"] = LogoToVectorService.GetDocumentKey(doc),
            ["doc_title"] = doc?.Title ?? (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "Active Document" : "Aktif Belge"),
            ["is_family_doc"] = doc?.IsFamilyDocument ?? false,
            ["active_view"] = doc?.ActiveView?.Name ?? string.Empty,
            ["has_annotation_rft"] = ctx.UiApp is not null && !string.IsNullOrEmpty(LogoToVectorService.ResolveGenericAnnotationRftPath(ctx.UiApp.Application)),
            ["ui_state"] = _uiState,
            ["dryrun_plan"] = _lastDryRun
        };
    }

    private void ResetSessionIfDocumentChanged(Document? doc)
    {
        var key = LogoToVectorService.GetDocumentKey(doc);
        // Ordinal comparison of document keys; any difference, including the first call after
        // construction, clears the session.
        if (!string.Equals(_lastDocKey, key, StringComparison.Ordinal))
        {
            _lastDocKey = key;
            _currentSourceBytes = null;
            _currentSourceName = string.Empty;
            _lastVectorDoc = null;
            _lastDryRun = null;
            _lastCandidates = new List<LogoRasterCandidate>();
            // Options other than the selected key survive a document change, as does the UI state,
            // so user settings carry over between documents.
            _options.SelectedCandidateKey = string.Empty;
        }
    }

    /// <summary>
    /// Values nested under "ui_state" are copied first, then top-level keys of the same names, so a
    /// top-level value overrides a nested one. Null values never clear an entry.
    /// </summary>
    private void UpdateUiStateFromPayload(IDictionary<string, object?> payload)
    {
        if (payload.TryGetValue("ui_state", out var state) && state is IDictionary<string, object?> map)
        {
            foreach (var key in UiStateKeys)
            {
                if (map.TryGetValue(key, out var val) && val is not null)
                    _uiState[key] = val;
            }
        }

        foreach (var key in UiStateKeys)
        {
            if (payload.TryGetValue(key, out var val) && val is not null)
                _uiState[key] = val;
        }
    }

    /// <summary>
    /// Loads a document candidate's image and its size in millimetres, makes it the current source,
    /// and vectorizes it; returns false without touching state when the image cannot be loaded.
    /// </summary>
    private bool TryVectorizeCandidate(Document doc, string candidateKey, Func<bool>? isCancelled = null)
    {
        // Checks cancellation before the potentially slow image load and throws, which
        // ExecuteStudioAction turns into a cancelled reply.
        if (isCancelled is not null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından durduruldu.");
        if (!LogoToVectorService.TryLoadCandidateImageBytes(doc, candidateKey, out var bytes, out var wMm, out var hMm))
            return false;

        _currentSourceBytes = bytes;
        // Colons become underscores for the source name, for example "doc:4521" becomes
        // "doc_4521", which also feeds the SVG default file name.
        _currentSourceName = candidateKey.Replace(':', '_');
        // The target size follows the image's size in the document, floored at 5 mm wide and 1 mm
        // high; for example 3.2 × 0.4 mm becomes 5.0 × 1.0 mm.
        _options.TargetWidthMm = Math.Max(5.0, wMm);
        _options.TargetHeightMm = Math.Max(1.0, hMm);
        _options.FamilyName = LogoToVectorRules.SanitizeName("PRMT_Logo_" + candidateKey.Replace(':', '_'), "PRMT_Logo_Vector");

        // Vectorizes with the options just updated, so the target size and family name above are
        // already in place.
        _lastVectorDoc = LogoToVectorRules.VectorizeRaster(bytes, _options, shouldCancel: isCancelled);
        return true;
    }

    /// <summary>
    /// Options come from a nested "options" dictionary when the payload has one, otherwise from the
    /// payload itself, and are converted together with the current options.
    /// </summary>
    private void MergeOptionsFromPayload(IDictionary<string, object?> payload)
    {
        IDictionary<string, object?>? optsPayload = null;
        if (payload.TryGetValue("options", out var opts) && opts is IDictionary<string, object?> map)
            optsPayload = map;

        var merged = LogoToVectorRules.OptionsFromDictionary(optsPayload ?? payload, _options);

        // A non-blank top-level "selected_candidate_key" overrides whatever the option conversion
        // produced, after trimming; blank values are ignored.
        if (payload.TryGetValue("selected_candidate_key", out var key) && key is not null)
        {
            var k = Convert.ToString(key, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(k)) merged.SelectedCandidateKey = k.Trim();
        }

        _options = merged;
    }

    /// <summary>
    /// Shows the WPF open or save file dialog and returns the chosen path, or null. It sits in its
    /// own method so the action switch loads without the WPF assemblies.
    /// </summary>
    private static string? ShowFileDialog(bool save, string title, string filter, string fileName = "", string defaultExt = "")
    {
        // The save dialog receives the suggested file name and default extension; the open dialog
        // uses only the title and filter set below.
        Microsoft.Win32.FileDialog dialog = save
            ? new Microsoft.Win32.SaveFileDialog { FileName = fileName, DefaultExt = defaultExt }
            : new Microsoft.Win32.OpenFileDialog();
        dialog.Title = title;
        dialog.Filter = filter;
        // ShowDialog returns a nullable bool, so only an explicit true yields a path; cancel or
        // close gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Returns 0 for a missing or null key, which callers treat as "no id"; present values are
    /// converted through Ids.SafeValue.
    /// </summary>
    private static long ParseLongFromPayload(IDictionary<string, object?> payload, string key)
    {
        if (payload.TryGetValue(key, out var val) && val is not null)
            return Ids.SafeValue(val);
        return 0;
    }

    /// <summary>
    /// Accepts either a data URL or bare base64. For "data:image/png;base64,AAAA" everything after
    /// the first comma is decoded; without the "data:" prefix the whole trimmed string is decoded.
    /// </summary>
    private static byte[] DecodeDataUrlOrBase64(string? dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl)) return Array.Empty<byte>();
        var s = dataUrl.Trim();
        int comma = s.IndexOf(',');
        // Requiring comma > 0 keeps a string that begins with a comma from being cut to its tail.
        if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            s = s.Substring(comma + 1);
        // Malformed base64 yields an empty array instead of an exception, and the upload action
        // rejects empty data.
        try { return Convert.FromBase64String(s); }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>
    /// Saves options under "logo_to_vector", the same key the constructor reads; any failure is
    /// swallowed so a failed save never fails the action that called it.
    /// </summary>
    private static void PersistUserSettingsSafe(LogoToVectorOptions opts)
    {
        try
        {
            UserConfig.SaveUserConfig("logo_to_vector", LogoToVectorRules.OptionsToDictionary(opts));
        }
        catch { }
    }

    /// <summary>
    /// Builds the common reply: the message is repeated under "status_message_tr", candidates and
    /// the vector document are serialized only when given.
    /// </summary>
    private static string BuildJsonResponse(bool ok, string message, IReadOnlyList<LogoRasterCandidate>? candidates = null, LogoVectorDocument? vectorDoc = null, IDictionary<string, object?>? extra = null)
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["handled"] = true,
            ["cmd"] = "tool_action",
            ["ok"] = ok,
            ["message"] = message,
            ["status_message_tr"] = message
        };

        if (candidates is not null)
            dict["candidates"] = candidates.Select(LogoToVectorStudioHtml.SerializeCandidate).ToList();

        if (vectorDoc is not null)
            dict["vector_doc"] = LogoToVectorStudioHtml.SerializeVectorDoc(vectorDoc);

        // Extra entries are written last, so an extra key with the same name (case-insensitively)
        // replaces a base entry.
        if (extra is not null)
        {
            foreach (var kvp in extra) dict[kvp.Key] = kvp.Value;
        }

        // Serializes the assembled case-insensitive dictionary into the JSON string returned to
        // the panel.
        return Json.Dumps(dict);
    }
}
