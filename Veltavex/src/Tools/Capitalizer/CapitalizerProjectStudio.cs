/*
 * Handles the Studio page's actions for project-wide recasing and renaming of Revit text notes and
 * element names, and keeps its state on the handler instance between calls. A preview or project
 * audit scans the document, builds a row per in-scope element with its current and proposed text,
 * checks naming collisions against other named elements, and issues a review token alongside an
 * options fingerprint. Every later export, view opening, focus, dry-run or apply request must send
 * that token and options with the same fingerprint, or it is rejected as stale. Apply re-checks
 * each selected element against the preview and runs a fresh collision check. It then writes all
 * changes inside one transaction group and re-reads every name before the group completes; the
 * token is cleared as apply starts, so each apply needs a new preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;

using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.Capitalizer;

/// <summary>
/// Capitalizer — project-wide, Turkish-aware text and name normalization:
///   • TextNote text
///   • Room / Area / MEP Space names
///   • Sheet / View / View Template names
///   • Level / Grid / Type / Family / Material / View Filter / Phase / Design Option names
///   • Reference Plane / Line Pattern / Fill Pattern / Scope Box names
///
/// Preview, dry-run, CSV / Excel / HTML export and a guarded apply with naming-collision checks.
/// </summary>
[VeltavexTool("solve.capitalizer")]
[VeltavexTool("capitalizer")]
public sealed class CapitalizerProjectStudio : IStudioToolHandler
{
    /// <summary>The unique parametric tool id of Capitalizer.</summary>
    public string ToolId => "solve.capitalizer";

    /// <summary>Current interactive Studio window.</summary>
    public StudioWebViewWindow? Window { get => (StudioWebViewWindow?)_window; set => _window = value; }

    // The window is held untyped and used only in methods of its own, so the handler also runs
    // where no WPF window can load (no window is set there).
    private object? _window;
    /// <summary>
    /// Tests for null before touching the typed Window property, so cancellation is only read from
    /// a window when one was set; otherwise this returns false.
    /// </summary>
    private bool WindowCancelled() => _window is not null && StudioCancelled();
    /// <summary>
    /// Assumes a window exists; it is reached only through WindowCancelled after its null check.
    /// </summary>
    private bool StudioCancelled() => Window!.IsOperationCancelled;
    /// <summary>
    /// Invoking an empty action at Background priority blocks until the dispatcher has run its
    /// higher-priority queued work, letting the window process input such as a cancel click during
    /// a long apply.
    /// </summary>
    private void PumpWindow() => Window!.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { }));

    /// <summary>
    /// Initial render. The persisted UI state (active tab, filters, search, scroll, page) is passed to the page.
    /// </summary>
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        // The UI language picks the Turkish or English text; any value other than "en"
        // (case-insensitive) gives Turkish.
        string lang = ThemeShell.GetUiLanguage();
        bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        ctx?.ReportProgress(1, 1, isEn ? "Capitalizer Studio ready." : "Capitalizer Studio hazır.");
        // Passes the stored UI state so a re-rendered page restores its tab, filters, search,
        // scroll and page.
        string html = CapitalizerProjectPage.Render(lang, _uiState);
        return html;
    }

    // Last served review token and the options used to create it.
    private string _review = "";
    /// <summary>
    /// Options read at the last preview; their Fingerprint is compared with each later request's
    /// options to detect changed settings.
    /// </summary>
    private CapitalizerProjectOptions? _options;
    /// <summary>
    /// True when the last scan was a project audit, which forces all categories as targets in later
    /// fingerprint checks.
    /// </summary>
    private bool _auditScan;
    /// <summary>
    /// Rows of the last preview. Exports, focus, dry-run and apply all work from this list rather
    /// than rescanning.
    /// </summary>
    private List<CapitalizerProjectRow> _rows = new();

    // Snapshots of TextNote formatting, keyed by ElementId.
    // Apply rejects notes whose formatting changed after the preview.
    private readonly Dictionary<string, FormattedNoteSnapshot> _notes = new(StringComparer.Ordinal);

    // Persistent UI state (active tab, filters, search, scroll, page) round-tripped via ui_state.
    private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);
    /// <summary>
    /// Only these keys are copied into the persisted UI state; any other payload entries are
    /// ignored by UpdateUiState.
    /// </summary>
    private static readonly string[] UiStateKeys =
        { "active_tab", "search_query", "category_filter", "status_filter", "page", "scroll_y" };

    /// <summary>Execute studio actions.</summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
    {
        string lang = ThemeShell.GetUiLanguage();
        bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        // Every user-facing message is built as a Turkish/English pair and resolved here by the UI
        // language.
        string Localize(string tr, string en) => isEn ? en : tr;
        try
        {
            // Validation runs before any action, so even the read-only sample actions need an
            // open, valid project.
            ctx.ValidateActiveDocument();
            if (ctx.Doc is null || ctx.UiDoc is null)
                throw new InvalidOperationException(Localize("Önce bir Revit projesi açın.", "Open a Revit project first."));
            // A null payload becomes an empty dictionary so the option readers below never see
            // null.
            payload ??= new Dictionary<string, object?>(StringComparer.Ordinal);
            UpdateUiState(payload);
            // A null sub-action falls back to "preview"; the value is trimmed and lowercased, so "
            // Preview " and "preview" match the same branch.
            string action = (subAction ?? "preview").Trim().ToLowerInvariant();
            if (action == "load_sample")
            {
                ctx.ReportProgress(35, 100, Localize("Modelden örnek TextNote okunuyor...", "Reading sample TextNote from model..."));
                string sample = LoadSampleText(ctx);
                ctx.ReportProgress(100, 100, Localize("Örnek okuma tamamlandı.", "Sample read complete."));
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["handled"] = true,
                    ["sample"] = sample,
                    ["message"] = sample.Length > 0
                        ? Localize("Modelden örnek TextNote metni yüklendi.", "Sample TextNote text loaded from model.")
                        : Localize("Seçimde veya aktif görünümde örnek yüklenecek TextNote bulunamadı.", "No TextNote found in selection or active view."),
                });
            }
            // Works only from the sent sample text and options, so it needs no review token and
            // leaves the preview state untouched.
            if (action == "sample_transform")
            {
                // The sample converter neither reads nor modifies the model.
                var sampleOpts = CapitalizerProjectOptions.Read(NormalizeIfHub(payload));
                string sample = CapitalizerProjectOptions.String(payload, "sample_text", "");
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["handled"] = true,
                    ["sample_output"] = sampleOpts.Transform(sample),
                    ["message"] = Localize("Örnek önizleme güncellendi.", "Sample preview updated."),
                });
            }
            // Because && binds tighter than ||, preview and open_project_audit always rescan,
            // while run rescans only when no review token is held. A run with a live token skips
            // this block and reaches the apply path further down.
            if (action == "preview" || action == "run" && string.IsNullOrEmpty(_review) || action == "open_project_audit")
            {
                // Clearing the token first means a scan that throws leaves no usable review
                // behind.
                _review = "";
                _auditScan = action == "open_project_audit";
                var scanPayload = NormalizeIfHub(payload);
                if (action == "open_project_audit")
                {
                    // An audit overrides whatever targets the page sent with every category key,
                    // so the whole project is scanned.
                    scanPayload["targets"] = CapitalizerProjectOptions.Categories.Keys.ToList();
                }
                _options = CapitalizerProjectOptions.Read(scanPayload);

                // Formatting snapshots belong to a single preview; stale ones from an earlier scan
                // would let Apply compare against the wrong state.
                _notes.Clear();
                ctx.ReportProgress(5, 100, Localize("Proje öğeleri ve metin kayıtları toplanıyor...", "Collecting project elements and text records..."));
                _rows = Collect(ctx, _options, isEn);
                ctx.ReportProgress(88, 100, Localize("Türkçe BIM kısaltma denetimi ve önizleme hazırlanıyor...", "Running BIM terminology audit and building preview..."));

                // The review token is required by every later export, focus, dry-run and apply action.
                _review = Guid.NewGuid().ToString("N");

                // AUDIT BADGE: Türkçe/BIM Kısaltma & Kodlama Denetimi — Machine-calculated summary for the preview badge.
                int auditFlagged;
                // The audit and gauge both receive the preview rows mapped to records with
                // category labels.
                var previewRecs = BuildPreviewRecords(_rows, isEn);
                var autoRes = TextCase.AuditTurkishArchitecturalAbbreviationsAndTerminology(previewRecs);
                // A missing flagged_count reads as 0, and a null value also yields 0, so the badge
                // always gets a number.
                if (!autoRes.TryGetValue("flagged_count", out object? cntObj)) cntObj = 0;
                auditFlagged = cntObj != null ? Convert.ToInt32(cntObj, CultureInfo.InvariantCulture) : 0;

                // Visual diff gauge for the preview.
                string gaugeSvg = TextCase.RenderCapitalizerDiffGaugeSvg(previewRecs, _options.Mode, _options.Culture);

                ctx.ReportProgress(100, 100, Localize("Önizleme tamamlandı.", "Preview completed."));
                var response = new Dictionary<string, object?>
                {
                    ["ok"] = true, ["handled"] = true,
                    ["rows"] = _rows.Select(r => r.ToData(isEn)).ToList(),
                    ["review"] = _review,
                    ["audit_flagged"] = auditFlagged,
                    ["audit_summary"] = auditFlagged > 0
                        ? Localize($"Türkçe/BIM Kısaltma & Kodlama Denetimi: {auditFlagged} kayıtta düzeltme önerisi (m², m³, WC, MEP, HVAC, kodlama) bulundu.",
                              $"BIM Terminology & Encoding Audit: {auditFlagged} record(s) have improvement suggestions (m², m³, WC, MEP, HVAC, encoding).")
                        : Localize("Türkçe/BIM Kısaltma & Kodlama Denetimi: Tüm kayıtlar standartlarla uyumlu.",
                              "BIM Terminology & Encoding Audit: All records comply with standards."),
                    ["gauge_svg"] = gaugeSvg,
                    ["message"] = action == "run"
                        ? Localize($"Güvenlik önizlemesi hazırlandı ({_rows.Count} kayıt, {_rows.Count(r => r.Ready)} uygun). Uygulamak için satır seçip Dry-Run onayı verin.",
                              $"Safety preview prepared ({_rows.Count} records, {_rows.Count(r => r.Ready)} ready). Select rows and confirm via Dry-Run to apply.")
                        : Localize($"{_rows.Count} kayıt incelendi. {_rows.Count(r => r.Ready)} değişiklik uygulanabilir. Uygulanacak satırları seçin.",
                              $"{_rows.Count} records scanned. {_rows.Count(r => r.Ready)} changes ready. Select rows to apply."),
                };
                // A run preview includes a dry-run summary built with null in place of a selection
                // list.
                if (action == "run")
                    response["dryrun_summary"] = CapitalizerProjectReview.BuildDryRunSummary(_rows, null, _options, isEn);
                return Json.Dumps(response);
            }

            // The request is stale when no preview exists, the token differs from the one issued,
            // or the options rebuilt from this payload give a different fingerprint. CheckPayload
            // forces all targets after an audit so an audit's fingerprint can still match.
            if (_options == null || _review.Length == 0 || CapitalizerProjectOptions.String(payload, "review", "") != _review ||
                CapitalizerProjectOptions.Read(CheckPayload(payload)).Fingerprint != _options.Fingerprint)
                throw new InvalidOperationException(Localize("Önizleme güncel değil. Ayarlarınızla yeniden önizleyin.", "Preview is stale. Re-run preview with your current settings."));


            if (action == "export" || action == "export_csv")
            {
                return ExportCsv(payload, ctx, isEn);
            }

            if (action == "export_xlsx")
            {
                return ExportXlsx(payload, ctx, isEn);
            }

            if (action == "export_html" || action == "export_html_report")
            {
                return ExportHtml(ctx.Doc, _options, payload, ctx, lang, isEn);
            }

            // open_view — open a previously reviewed View / Sheet in the Revit UI ActiveView. No Document mutation.
            if (action == "open_view")
            {
                string elemIdStr = CapitalizerProjectOptions.String(payload, "element_id", "").Trim();
                if (elemIdStr.Length == 0) throw new ArgumentException(Localize("Açılacak geçerli bir görünüş seçilmedi.", "No valid view selected."));
                var row = _rows.FirstOrDefault(r => string.Equals(r.Id, elemIdStr, StringComparison.Ordinal))
                          ?? throw new ArgumentException(Localize("İncelenmemiş görünüş kimliği.", "Unreviewed view identifier."));
                // Live checks that the element still matches the preview; view templates cannot
                // become the active view, so they are refused with sheets and views allowed.
                if (Live(ctx.Doc, row, isEn) is not View view || view.IsTemplate)
                    throw new InvalidOperationException(Localize("Bu kayıt aktif görünüş olarak açılamaz.", "This element cannot be opened as an active view."));
                ctx.UiDoc.ActiveView = view;
                // Falls back to the element id text when the view name is null.
                string vi = TurkishText.ToUnicode(view.Name ?? row.Id, true);
                return Message(Localize($"'{vi}' görünüşü Revit'te açıldı.", $"Opened view '{vi}' in Revit."));
            }

            // Blank entries and entries equal to "__NONE__" are dropped, so a payload holding only
            // those counts as no selection.
            var selectedIds = CapitalizerProjectOptions.Strings(payload, "selected_ids")
                .Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, "__NONE__", StringComparison.Ordinal)).ToList();

            // Dry-Run (read-only): summarizes the planned changes before touching the model.
            if (action == "dryrun" || action == "dryrun_apply")
            {
                ctx.ReportProgress(45, 100, Localize("Dry-Run etki simülasyonu hesaplanıyor...", "Computing Dry-Run impact simulation..."));
                var impact = CapitalizerProjectReview.BuildDryRunSummary(_rows, selectedIds, _options, isEn);
                // A missing planned_count reads as 0, which produces the "no ready changes"
                // message.
                int selCount = Convert.ToInt32(impact["planned_count"] ?? 0, CultureInfo.InvariantCulture);
                ctx.ReportProgress(100, 100, Localize("Dry-Run simülasyonu hazır.", "Dry-Run simulation ready."));
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["handled"] = true,
                    ["dryrun_summary"] = impact,
                    ["message"] = selCount > 0
                        ? Localize($"Dry-Run hazır: {selCount} değişiklik etki özetinde listelendi. Onay kutusunu işaretleyip uygulayabilirsiniz.", $"Dry-Run ready: {selCount} planned change(s) summarized. Check the confirmation box to apply.")
                        : Localize("Dry-Run: Seçili veya uygun değişiklik bulunmadı.", "Dry-Run: No ready changes found in selection."),
                });
            }

            // Focus and apply both require at least one checked row; dry-run above does not.
            if (selectedIds.Count == 0) throw new ArgumentException(Localize("Önce önizleme tablosundan en az bir satır işaretleyin.", "Check at least one row in the preview table first."));
            var selected = CapitalizerProjectReview.SelectReviewed(_rows, selectedIds);
            if (action == "focus")
            {
                // Each selected row is resolved through Live, so a single deleted or altered
                // element makes the whole focus request fail.
                var ids = selected.Select(r => Live(ctx.Doc, r, isEn).Id).ToList();
                ctx.UiDoc.Selection.SetElementIds(ids);
                // Selection is set before ShowElements, so if showing fails the elements stay
                // selected and only a softer message is returned.
                try { ctx.UiDoc.ShowElements(ids); }
                catch { return Message(Localize("Elemanlar seçildi; bazı proje kayıtları görünüşte gösterilemiyor.", "Elements selected; some project-level records cannot be shown in the active view.")); }
                return Message(Localize($"{ids.Count} eleman Revit'te seçildi.", $"{ids.Count} element(s) selected in Revit."));
            }
            // Any action not matched by an earlier branch, other than apply or run, is rejected
            // here after the staleness check.
            if (action != "apply" && action != "run") throw new ArgumentException(Localize("Bilinmeyen Capitalizer işlemi.", "Unknown Capitalizer action."));
            var applyOptions = _options;
            // The token is cleared before Apply runs, so whether apply succeeds or throws, any
            // further export, dry-run or apply needs a fresh preview.
            _review = "";

            int changed = Apply(ctx, selected, applyOptions, isEn);
            ctx.ReportProgress(100, 100, Localize("Değişiklikler uygulandı.", "Changes applied."));
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["handled"] = true, ["applied"] = true,
                ["message"] = Localize($"{changed} kayıt değiştirildi. Yeni bir işlem için tekrar önizleyin.", $"{changed} record(s) updated. Run preview again for a new operation.") });
        }
        catch (OperationCanceledException ex)
        {
            // Only cancellation is turned into a JSON reply here; other exceptions leave this
            // method to the caller.
            string cancelled = string.IsNullOrWhiteSpace(ex.Message) ? Localize("İşlem kullanıcı tarafından iptal edildi.", "Operation cancelled by user.") : ex.Message;
            return Json.Dumps(new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["cancelled"] = true,
                ["message"] = cancelled, ["status_message_tr"] = cancelled });
        }
    }

    private void UpdateUiState(IDictionary<string, object?> payload)
    {
        // Keys from a nested ui_state dictionary are read first; top-level keys with the same name
        // are read after, so they win when both are present. Null values never overwrite stored
        // ones.
        if (payload.TryGetValue("ui_state", out object? raw) && raw is IDictionary<string, object?> bag)
            foreach (string key in UiStateKeys) if (bag.TryGetValue(key, out object? value) && value != null) _uiState[key] = value;
        foreach (string key in UiStateKeys) if (payload.TryGetValue(key, out object? direct) && direct != null) _uiState[key] = direct;
    }

    // After a project audit, later requests are checked against the all-category targets that
    // audit scanned, whatever targets the page sends.
    private IDictionary<string, object?> CheckPayload(IDictionary<string, object?> payload)
    {
        // Uses a copy for the override so the caller's payload is not modified when targets are
        // replaced.
        var normalized = NormalizeIfHub(payload);
        if (!_auditScan) return normalized;
        var copy = new Dictionary<string, object?>(normalized, StringComparer.Ordinal);
        copy["targets"] = CapitalizerProjectOptions.Categories.Keys.ToList();
        return copy;
    }

    /// <summary>
    /// A payload without targets but with any of these keys is converted by NormalizeHubPayload; a
    /// payload that already has targets is used as given.
    /// </summary>
    private static IDictionary<string, object?> NormalizeIfHub(IDictionary<string, object?> payload) =>
        !payload.ContainsKey("targets") && (payload.ContainsKey("project_scope") || payload.ContainsKey("turkish_locale")
        || payload.ContainsKey("target_rooms") || payload.ContainsKey("target_textnotes")
        || payload.ContainsKey("target_notes") || payload.ContainsKey("find_replace"))
            ? CapitalizerProjectOptions.NormalizeHubPayload(payload!) : payload;

    // Builds preview rows for every targeted category in scope; other named project elements are kept as naming-collision candidates.
    private List<CapitalizerProjectRow> Collect(ToolLaunchContext ctx, CapitalizerProjectOptions options, bool isEn)
    {
        string Localize(string tr, string en) => isEn ? en : tr;
        HashSet<string>? selectedIds = null;
        // The scope narrows the scan through a set of id strings; a null set means the entire
        // project is in scope.
        if (options.Scope == "selected")
        {
            selectedIds = ctx.UiDoc!.Selection.GetElementIds().Select(Ids.Text).ToHashSet(StringComparer.Ordinal);
            // An empty Revit selection in selected scope is an error rather than an empty preview.
            if (selectedIds.Count == 0) throw new InvalidOperationException(Localize("Revit'te seçili eleman yok. Önce en az bir eleman seçin veya kapsamı değiştirin.",
                "No elements selected in Revit. Select at least one element or switch scope."));
        }
        else if (options.Scope == "current_view")
        {
            // Some views cannot be iterated for elements, so visible-element scope throws there
            // instead of collecting.
            if (!FilteredElementCollector.IsViewValidForElementIteration(ctx.Doc, ctx.UiDoc!.ActiveView.Id))
                throw new InvalidOperationException(Localize("Bu görünüşte görünür eleman kapsamı kullanılamıyor. Tüm proje veya seçili elemanları kullanın.", "Visible element scope is not supported in this view. Use Entire Project or Selected Elements."));
            using var viewCollector = new FilteredElementCollector(ctx.Doc, ctx.UiDoc!.ActiveView.Id);
            selectedIds = viewCollector.ToElementIds().Select(Ids.Text).ToHashSet(StringComparer.Ordinal);
        }

        var changes = new List<CapitalizerProjectRow>();
        var candidates = new List<CapitalizerProjectRow>();
        var collector = new FilteredElementCollector(ctx.Doc);
        try
        {
            // An OR of the element-type filter and its inverted form matches every element, giving
            // one pass over types and instances alike.
            collector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(), new ElementIsElementTypeFilter(true)));
            int scanned = 0;
            foreach (Element element in collector)
            {
                // Cancellation and progress are checked once every 250 elements. Progress is 10
                // plus scanned/150, capped at 60: after 3000 elements it reports 30, and it stays
                // at 70 from 9000 on.
                if (++scanned % 250 == 0)
                {
                    if (ctx.IsCancelled || WindowCancelled())
                        throw new OperationCanceledException(Localize("Proje taraması kullanıcı tarafından iptal edildi.", "Project scan cancelled by user."));
                    ctx.ReportProgress(10 + (int)Math.Min(60, scanned / 150.0), 100, Localize($"Proje öğeleri taranıyor ({scanned})...", $"Scanning project elements ({scanned})..."));
                }
                string kind = Kind(element);
                // Elements that Kind does not classify, or whose id value reads as 0, are skipped
                // entirely.
                if (kind.Length == 0 || Ids.SafeValue(element.Id) == 0) continue;
                string id = Ids.Text(element.Id);
                bool inScope = options.Targets.Contains(kind) && (selectedIds == null || selectedIds.Contains(id));
                // Notes, rooms, spaces, areas and sheets are never kept as collision candidates.
                // Out-of-scope elements of any other kind are still described so proposed names
                // can be checked against them.
                bool collisionOnly = kind != "notes" && kind != "rooms" && kind != "spaces" && kind != "areas" && kind != "sheets";
                if (!inScope && !collisionOnly) continue;
                var row = Describe(element, kind);
                candidates.Add(row);
                // Out-of-scope candidates stop here; only in-scope rows get a proposed value and
                // join the change list.
                if (!inScope) continue;
                // Starting After at Before means a row whose preview throws below still carries an
                // unchanged proposal.
                row.After = row.Before;
                try
                {
                    // TextNote collector: route through the formatting-aware service so FormattedText stays untouched
                    // and Apply has a formatting snapshot to compare against.
                    if (element is TextNote textNote)
                    {
                        using var formatted = textNote.GetFormattedText();
                        // The snapshot is stored before the plain text is read; Apply later
                        // compares a fresh snapshot with it and refuses notes whose formatting has
                        // changed.
                        _notes[row.Id] = CapitalizerService.FormattedSnapshot(formatted);
                        row.Before = formatted.GetPlainText() ?? "";
                        // PrepareNote returns no value when it produces nothing for the note, in
                        // which case the proposal stays equal to the current text.
                        var prepared = CapitalizerService.PrepareNote(textNote, options.Mode, options.Culture,
                            options.FindReplace, options.Trim);
                        if (prepared.HasValue)
                        {
                            // The prepared rich text is disposed as soon as its plain result has
                            // been read; only the string is kept on the row.
                            using (prepared.Value.Rich)
                            {
                                row.After = prepared.Value.NewText;
                            }
                        }
                        else
                        {
                            row.After = row.Before;
                        }
                    }
                    else
                    {
                        row.After = options.Transform(row.Before);
                    }

                    // Only the first matching condition in this chain sets the reason. The
                    // read-only document check comes first, so in a read-only file every row
                    // carries that reason.
                    if (ctx.Doc.IsReadOnly)
                        row.Reason = Localize("Belge salt okunur", "Document is read-only");
                    else if (element.GroupId != null && Ids.SafeValue(element.GroupId) > 0)
                        row.Reason = Localize("Grup içindeki eleman bu araçla düzenlenemiyor", "Grouped elements cannot be edited");
                    else if (element is ElementType { CanBeRenamed: false })
                        row.Reason = Localize("Bu sistem tipinin adı değiştirilemez", "This system type cannot be renamed");
                    else if (element is Family family && family.IsInPlace)
                        row.Reason = Localize("Yerinde aile adı bu araçta düzenlenmiyor", "In-place family names are skipped");
                    else if (kind == "rooms" || kind == "spaces" || kind == "areas")
                    {
                        // Spatial rows also need a writable string name parameter, the same
                        // condition Apply checks before Set.
                        Parameter? nameParam = NameParameter(element);
                        if (nameParam == null || nameParam.IsReadOnly || nameParam.StorageType != StorageType.String)
                            row.Reason = Localize("Ad parametresi düzenlenemiyor", "Name parameter is read-only");
                    }
                    // For every kind except notes, an empty, whitespace-only or Revit-invalid
                    // proposal overrides any earlier reason.
                    if (kind != "notes" && (string.IsNullOrWhiteSpace(row.After) || !NamingUtils.IsValidName(row.After)))
                        row.Reason = Localize("Yeni ad boş veya Revit için geçersiz", "Proposed name is empty or invalid for Revit");
                }
                catch (Exception ex)
                {
                    // A failure for one element is recorded on its row and the scan continues; the
                    // row is still added.
                    row.Reason = Localize("Önizlenemiyor: ", "Cannot preview: ") + ex.Message;
                }
                changes.Add(row);
            }

            // The loop only checks cancellation every 250 elements, so a final check runs before
            // the collision pass.
            ctx.ThrowIfCancelled(Localize("Proje taraması kullanıcı tarafından iptal edildi.", "Project scan cancelled by user."));
            ctx.ReportProgress(75, 100, Localize($"Ad çakışmaları denetleniyor ({changes.Count} kayıt)...", $"Checking naming collisions ({changes.Count} records)..."));
            // Collisions are checked between the change rows and every candidate row, in-scope or
            // not.
            CapitalizerProjectReview.CheckCollisions(changes, candidates, isEn);
            // Rows are sorted by localized category label, then current name, both with
            // current-culture comparison.
            return changes.OrderBy(r => CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn), StringComparer.CurrentCulture).ThenBy(r => r.Before, StringComparer.CurrentCulture).ToList();
        }
        finally { collector?.Dispose(); }
    }

    /// <summary>
    /// Order matters: ViewSheet is tested before View because sheets are views, and templates split
    /// from other views by IsTemplate. Every ElementType that is not caught by an earlier test
    /// falls into "types". An empty result marks the element as out of the tool's reach.
    /// </summary>
    private static string Kind(Element e) =>
        e is TextNote ? "notes" : e is Autodesk.Revit.DB.Architecture.Room ? "rooms" : e is Autodesk.Revit.DB.Mechanical.Space ? "spaces" : e is Area ? "areas" : e is ViewSheet ? "sheets" :
        e is View v ? (v.IsTemplate ? "templates" : "views") : e is Level ? "levels" : e is Grid ? "grids" : e is Family ? "families" : e is ElementType ? "types" : e is Material ? "materials" :
        e is FilterElement ? "filters" : e is Phase ? "phases" : e is DesignOption ? "options" : e is ReferencePlane ? "reference_planes" : e is LinePatternElement ? "line_patterns" : e is FillPatternElement ? "fill_patterns" : (e.Category is not null && Ids.Val(e.Category.Id) == -2006000L) ? "scope_boxes" : "";

    // Spatial names live on an instance parameter; Spaces fall back to their own name parameter.
    private static Parameter? NameParameter(Element element) =>
        element.get_Parameter(BuiltInParameter.ROOM_NAME) ?? (element is Autodesk.Revit.DB.Mechanical.Space ? element.get_Parameter(BuiltInParameter.SPACE_NAME) : null);

    /// <summary>
    /// Each kind is read the same way preview and apply compare it. Notes give their formatted
    /// plain text, spatial kinds give their name parameter, and all others give Element.Name; a
    /// missing value yields an empty string.
    /// </summary>
    private static string Name(Element element, string kind)
    {
        if (element is TextNote note)
        {
            using var formatted = note.GetFormattedText();
            return formatted.GetPlainText() ?? "";
        }
        return kind == "rooms" || kind == "spaces" || kind == "areas" ? NameParameter(element)?.AsString() ?? "" : element.Name ?? "";
    }

    private static CapitalizerProjectRow Describe(Element e, string kind)
    {
        // The group string is built per kind. Notes, rooms, spaces, areas and sheets get an empty
        // group, and templates share "views" with ordinary views.
        string group;
        if (kind is "notes" or "rooms" or "spaces" or "areas" or "sheets") group = "";
        else if (kind == "templates") group = "views";
        else if (e is FamilySymbol sym) group = "types:family:" + Ids.Text(sym.Family.Id);
        else if (e is ElementType typ) group = "types:" + e.GetType().FullName + ":" + Ids.Val(e.Category?.Id).ToString() + ":" + typ.FamilyName;
        else if (e is Family fam) group = "families:" + Ids.Val(fam.Category?.Id).ToString();
        else if (e is FillPatternElement fillPattern)
        {
            using FillPattern pattern = fillPattern.GetFillPattern();
            // Fill patterns also carry their target, so each target forms a separate group.
            group = kind + ":" + pattern.Target.ToString();
        }
        else group = kind;
        return new CapitalizerProjectRow { Id = Ids.Text(e.Id), UniqueId = e.UniqueId, Kind = kind, Group = group, Before = Name(e, kind) };
    }

    /// <summary>
    /// Re-fetches a previewed element and demands the same UniqueId and kind, so an element
    /// deleted, replaced under the same id, or reclassified (such as a view turned into a template)
    /// is refused.
    /// </summary>
    private static Element Live(Document doc, CapitalizerProjectRow row, bool isEn)
    {
        Element e = doc.GetElement(Ids.Create(row.Id)) ?? throw new InvalidOperationException(isEn ? "A previewed element was deleted or modified. Re-run preview." : "Önizlemedeki eleman silinmiş veya değişmiş. Yeniden önizleyin.");
        if (!e.IsValidObject || e.UniqueId != row.UniqueId || Kind(e) != row.Kind) throw new InvalidOperationException(isEn ? "A previewed element was deleted or modified. Re-run preview." : "Önizlemedeki eleman silinmiş veya değişmiş. Yeniden önizleyin.");
        return e;
    }

    private int Apply(ToolLaunchContext ctx, List<CapitalizerProjectRow> selected, CapitalizerProjectOptions options, bool isEn)
    {
        string Localize(string tr, string en) => isEn ? en : tr;
        // Unlike the preview, where read-only only sets a row reason, apply refuses outright on a
        // read-only document.
        if (ctx.Doc.IsReadOnly) throw new InvalidOperationException(Localize("Belge salt okunur.", "Document is read-only."));

        // Called between units of work. It keeps the window responsive, confirms the document is
        // still active, and turns a cancel request into OperationCanceledException.
        void Checkpoint()
        {
            if (_window is not null) PumpWindow();
            ctx.ValidateActiveDocument();
            if (ctx.IsCancelled || WindowCancelled())
                throw new OperationCanceledException(Localize("İşlem kullanıcı tarafından iptal edildi.", "Operation cancelled by user."));
        }

        ctx.ReportProgress(5, 100, Localize("Seçili kayıtlar ve çakışmalar doğrulanıyor...", "Validating selected records and collisions..."));
        // Every selected row is validated before any transaction opens, so one stale row aborts
        // the apply with nothing written.
        foreach (var row in selected)
        {
            Checkpoint();
            Element live = Live(ctx.Doc, row, isEn);
            if (live.GroupId != null && Ids.SafeValue(live.GroupId) > 0) throw new InvalidOperationException(Localize("Grup içindeki eleman önizlemeden sonra gruplandırılmış. Yeniden önizleyin.", "Element was grouped after preview. Re-run preview."));
            // Any name edit since the preview, including one made outside the tool, fails here by
            // comparing the live name with the previewed Before.
            if (Name(live, row.Kind) != row.Before) throw new InvalidOperationException(Localize("Bir ad önizlemeden sonra değişti. Yeniden önizleyin.", "A name changed since preview. Re-run preview."));
            if (live is TextNote note)
            {
                using var formatted = note.GetFormattedText();
                // A note with no stored snapshot is treated the same as one whose formatting
                // changed.
                if (!_notes.TryGetValue(row.Id, out FormattedNoteSnapshot? snapshot) || !snapshot.Equals(CapitalizerService.FormattedSnapshot(formatted)))
                    throw new InvalidOperationException(Localize("Metin biçimlendirmesi önizlemeden sonra değişti. Yeniden önizleyin.", "Text formatting changed since preview. Re-run preview."));
            }
        }
        // Candidates are rebuilt from the current model so names added or changed since the
        // preview are included in the collision check.
        using (var candidates = new FilteredElementCollector(ctx.Doc))
        {
            candidates.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(), new ElementIsElementTypeFilter(true)));
            // Uses the same kind exclusions as the preview scan, but it keeps only ids whose value
            // is above 0.
            var candidateRows = candidates.Where(e => { string k = Kind(e); return k.Length > 0 && k != "notes" && k != "rooms" && k != "spaces" && k != "areas" && k != "sheets" && Ids.SafeValue(e.Id) > 0; })
                .Select(e => Describe(e, Kind(e))).ToList();
            CapitalizerProjectReview.CheckCollisions(selected, candidateRows, isEn);
        }
        // Rows marked not ready by the fresh collision check abort the whole apply.
        if (selected.Any(r => !r.Ready)) throw new InvalidOperationException(Localize("Ad çakışması oluştu. Yeniden önizleyin.", "A naming collision occurred. Re-run preview."));

        // Apply all detail and project-object changes atomically. If any item fails,
        // Revit rolls back the complete grouped transaction.
        return Transactions.ExecuteInTransactionGroup(ctx.Doc, "Capitalizer — Project Names", () =>
        {
            // Notes are resolved to live elements inside the group; names stay as rows and are
            // resolved one by one in the inner transaction.
            var notes = selected.Where(r => r.Kind == "notes").Select(r => Live(ctx.Doc, r, isEn)).ToList();
            var names = selected.Where(r => r.Kind != "notes").ToList();
            // totalWork counts notes plus names and is at least 1 so the progress division never
            // divides by zero.
            int totalWork = Math.Max(1, notes.Count + names.Count);

            if (notes.Count > 0)
            {
                var result = CapitalizerService.ChangeNotes(ctx.Doc, notes, options.Mode, options.Culture,
                    () => ctx.IsCancelled || WindowCancelled(),
                    (current, total) =>
                    {
                        // Progress spans 15 to 90. With 10 notes and 30 names, totalWork is 40 and
                        // note 5 reports 15 + round(9.375) = 24.
                        ctx.ReportProgress(15 + (int)Math.Round(75.0 * current / totalWork), 100,
                            Localize($"Metin notu güncelleniyor ({current}/{notes.Count})...", $"Updating TextNote ({current}/{notes.Count})..."));
                        // Every 25th note also runs a full checkpoint, on top of the service's own
                        // cancellation callback.
                        if (current % 25 == 0) Checkpoint();
                    },
                    options.FindReplace, options.Trim);
                // A cancelled or failed note update throws, so the enclosing group rolls back the
                // note changes too.
                if (result.Cancelled) throw new OperationCanceledException(Localize("İşlem kullanıcı tarafından iptal edildi.", "Operation cancelled by user."));
                if (!result.Success) throw new InvalidOperationException(Localize("Metin notları güncellenemedi.", "Failed to update TextNotes."));
            }

            if (names.Count > 0)
            {
                Transactions.ExecuteChecked<int>(ctx.Doc, "Capitalizer — Apply Names", () =>
                {
                    int index = 0;
                    foreach (var row in names)
                    {
                        index++;
                        // Progress is reported for the first name, every tenth name and the last
                        // name. With 10 notes and 30 names, index 10 gives 15 + round(37.5) = 53.
                        if (index == 1 || index % 10 == 0 || index == names.Count)
                            ctx.ReportProgress(15 + (int)Math.Round(75.0 * (notes.Count + index) / totalWork), 100,
                                Localize($"Ad güncelleniyor ({index}/{names.Count})...", $"Updating name ({index}/{names.Count})..."));
                        Checkpoint();
                        Element live = Live(ctx.Doc, row, isEn);
                        // The name is checked again inside the transaction, in case an earlier
                        // write in this same loop changed it.
                        if (Name(live, row.Kind) != row.Before) throw new InvalidOperationException(Localize("Ad işlem sırasında değişti.", "Name changed during transaction."));
                        if (row.Kind is "rooms" or "spaces" or "areas")
                        {
                            // Spatial names live on an instance parameter (2D Room/Area or MEP Space); Element.Name is ordinarily read-only.
                            Parameter? nameParam = NameParameter(live);
                            // A false return from Set is treated the same as a missing or
                            // read-only parameter, and the transaction fails.
                            if (nameParam == null || nameParam.IsReadOnly || !nameParam.Set(row.After)) throw new InvalidOperationException(Localize("Ad parametresi yazılamadı: ", "Could not write Name parameter: ") + row.Before);
                        }
                        else live.Name = row.After;
                    }
                    return names.Count;
                });
            }
            // Confirm every written name before committing the group.
            Checkpoint();
            foreach (var row in selected)
            {
                // Notes are checked here too: their plain text must equal the previewed After. A
                // note service result that differs from the preview therefore rolls back
                // everything.
                if (Name(Live(ctx.Doc, row, isEn), row.Kind) != row.After) throw new InvalidOperationException(Localize("Bir ad istenen değeri korumadı; işlem geri alındı.", "A name did not retain its target value; transaction rolled back."));
            }
            // The count covers notes and names together, since every selected row passed the final
            // check.
            return selected.Count;
        });
    }

    /// <summary>Exports the preview rows to CSV (UTF-8 with BOM).</summary>
    private string ExportCsv(IDictionary<string, object?> payload, ToolLaunchContext ctx, bool isEn)
    {
        ctx.ReportProgress(35, 100, isEn ? "Preparing CSV export..." : "CSV dışa aktarımı hazırlanıyor...");
        // The file name prefix is fixed; only the path source and the timestamp vary.
        string path = ResolveExportPath(payload, "Capitalizer-Proje-Adlari", "csv");
        // Each field is wrapped in quotes with inner quotes doubled, so He said "hi" becomes "He
        // said ""hi""", and commas inside names stay in one field.
        static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var csv = new System.Text.StringBuilder(isEn ? "ElementId,Group,CurrentName,ProposedName,Status\r\n" : "Kimlik,Grup,Mevcut ad,Yeni ad,Durum\r\n");
        foreach (var r in _rows)
        {
            var d = r.ToData(isEn);
            // Writes all preview rows, not just the selected ones; the status column comes from
            // the row's localized ToData output.
            csv.AppendLine(string.Join(",", new[] { r.Id, CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn), r.Before, r.After, Convert.ToString(d["status"], CultureInfo.InvariantCulture) ?? "" }.Select(Csv)));
        }
        // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs detect UTF-8 and
        // show Turkish characters correctly.
        File.WriteAllText(path, csv.ToString(), new System.Text.UTF8Encoding(true));
        ctx.ReportProgress(100, 100, isEn ? "CSV saved." : "CSV kaydedildi.");
        string msg = isEn ? $"{_rows.Count} preview row(s) exported to CSV: {path}" : $"{_rows.Count} önizleme satırı CSV dosyasına kaydedildi: {path}";
        return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["handled"] = true, ["path"] = path, ["export_path"] = path, ["message"] = msg, ["status_message_tr"] = msg });
    }

    /// <summary>Exports the preview rows to an Excel (.xlsx) workbook.</summary>
    private string ExportXlsx(IDictionary<string, object?> payload, ToolLaunchContext ctx, bool isEn)
    {
        ctx.ReportProgress(35, 100, isEn ? "Building Excel (.xlsx) workbook..." : "Excel (.xlsx) raporu oluşturuluyor...");
        string path = ResolveExportPath(payload, "Capitalizer-Proje-Adlari", "xlsx");
        var headers = isEn
            ? new List<string> { "ElementId", "Group", "Current Name", "Proposed Name", "Status" }
            : new List<string> { "Kimlik", "Grup", "Mevcut Ad", "Yeni Ad", "Durum" };
        // Each row is a dictionary keyed by the localized header text, so headers and cell keys
        // must stay identical.
        var rows = new List<Dictionary<string, object?>>(_rows.Count);
        foreach (var r in _rows)
        {
            var d = r.ToData(isEn);
            rows.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [headers[0]] = r.Id,
                [headers[1]] = CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn),
                [headers[2]] = r.Before,
                [headers[3]] = r.After,
                [headers[4]] = Convert.ToString(d["status"], CultureInfo.InvariantCulture) ?? "",
            });
        }
        var data = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["headers"] = headers,
            ["rows"] = rows,
            ["numeric_columns"] = new List<string>(),
            ["sheet_name"] = "Capitalizer",
        };
        // Uses the path returned by ExportReport when it reports one, otherwise the requested
        // path.
        string actual = ReportExport.ExportReport(data, path, "Excel").TryGetValue("path", out object? op) && op != null
            ? (Convert.ToString(op, CultureInfo.InvariantCulture) ?? path) : path;
        ctx.ReportProgress(100, 100, isEn ? "Excel saved." : "Excel kaydedildi.");
        string msg = isEn ? $"{_rows.Count} preview row(s) exported to Excel (.xlsx): {actual}" : $"{_rows.Count} önizleme satırı Excel (.xlsx) olarak kaydedildi: {actual}";
        return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["handled"] = true, ["path"] = actual, ["export_path"] = actual, ["message"] = msg, ["status_message_tr"] = msg });
    }

    /// <summary>Saves a printable HTML diff report of the preview rows.</summary>
    private string ExportHtml(Document doc, CapitalizerProjectOptions options, IDictionary<string, object?> payload, ToolLaunchContext ctx, string lang, bool isEn)
    {
        ctx.ReportProgress(45, 100, isEn ? "Generating printable executive HTML report..." : "Yazdırılabilir HTML fark raporu hazırlanıyor...");
        string path = ResolveExportPath(payload, "Capitalizer-Fark-Raporu", "html");
        // Falls back to a fixed title when the document title is null.
        string html = CapitalizerReportHtml.Render(_rows, options, doc.Title ?? "Revit BIM Model", lang);
        // The report is written through UserConfig.AtomicWrite rather than a direct file write.
        UserConfig.AtomicWrite(path, html);
        ctx.ReportProgress(100, 100, isEn ? "HTML report saved." : "HTML rapor kaydedildi.");
        string msg = isEn ? $"Printable HTML diff report saved ({_rows.Count} records): {path}" : $"{_rows.Count} kayıt için yazdırılabilir HTML fark raporu kaydedildi: {path}";
        return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["handled"] = true, ["path"] = path, ["export_path"] = path, ["message"] = msg, ["status_message_tr"] = msg });
    }

    // Resolves the export path, defaulting to the user exports directory.
    private static string ResolveExportPath(IDictionary<string, object?> payload, string prefix, string ext)
    {
        // export_path is preferred, then path. If both are empty, a timestamped file in the user
        // exports directory is used, named with local time in yyyyMMdd_HHmmss format.
        string input = payload != null ? CapitalizerProjectOptions.String(payload, "export_path", "").Trim() : string.Empty;
        if (input.Length == 0 && payload != null) input = CapitalizerProjectOptions.String(payload, "path", "").Trim();
        string resolved = input.Length > 0 ? input : Path.Combine(UserConfig.UserDirectory("exports"), $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}");
        // The directory is created up front so the writers never fail on a missing folder;
        // relative paths are resolved against the current directory.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(resolved));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        return resolved;
    }

    /// <summary>
    /// HasExplicitAfter is set on every record so the audit and gauge use the row's own proposal; a
    /// null Id becomes an empty string.
    /// </summary>
    private static List<CapitalizerPreviewRecord> BuildPreviewRecords(IEnumerable<CapitalizerProjectRow> rows, bool isEn) =>
        rows.Select(r => new CapitalizerPreviewRecord
        {
            NoteId = r.Id ?? string.Empty,
            Category = CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn),
            Before = r.Before,
            After = r.After,
            HasExplicitAfter = true
        }).ToList();

    /// <summary>
    /// Searches the Revit selection first, then the active view if it can be iterated, then the
    /// whole document, and returns the first non-empty note text found or an empty string.
    /// </summary>
    private static string LoadSampleText(ToolLaunchContext ctx)
    {
        var doc = ctx.Doc!;
        IEnumerable<TextNote> textNotes = System.Linq.Enumerable.Empty<TextNote>();
        if (ctx.UiDoc?.Selection != null) textNotes = ctx.UiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<TextNote>().Where(n => n.IsValidObject);
        string first = FirstNonEmptySample(textNotes);
        if (first.Length == 0 && doc.ActiveView != null && FilteredElementCollector.IsViewValidForElementIteration(doc, doc.ActiveView.Id))
            using (var collector = new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(TextNote))) first = FirstNonEmptySample(collector.Cast<TextNote>());
        if (first.Length == 0)
            using (var collector = new FilteredElementCollector(doc).OfClass(typeof(TextNote))) first = FirstNonEmptySample(collector.Cast<TextNote>());
        return first;
    }

    private static string FirstNonEmptySample(IEnumerable<TextNote> notes)
    {
        foreach (var n in notes)
        {
            if (n == null || !n.IsValidObject) continue;
            // Line breaks of any style become spaces and the result is trimmed, so a multi-line
            // note yields one sample line.
            var s = TurkishText.ToUnicode(n.Text ?? string.Empty, true).Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            // Samples longer than 200 characters are cut to their first 200.
            if (s.Length > 0) return s.Length > 200 ? s[..200] : s;
        }
        return "";
    }

    /// <summary>
    /// Shared reply shape for simple confirmations, with the same text in both message fields.
    /// </summary>
    private static string Message(string text) => Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["handled"] = true, ["message"] = text, ["status_message_tr"] = text });
}
