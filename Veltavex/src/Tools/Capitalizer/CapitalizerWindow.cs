/*
 * Drives the classic text-case dialog and holds the row models used by preview payloads.
 * CapitalizerWindow binds its XAML controls by name, restores the last mode, scope and culture
 * from user config, and recomputes a live sample through CapitalizerService.CaseMapping whenever
 * preview_changed runs. Closing through format_text stores the three choices and saves config.
 * CapitalizerTool then calls ExecutePostDialog, which gathers text notes for the chosen scope and
 * runs ChangeNotes under a cancellable progress dialog, or opens the Studio when that was
 * requested instead. ScalarRangeEntry and CapitalizerPreviewRecord turn spans and note rows into
 * ordinal-keyed dictionaries, and FromDictionary reads rows back, accepting fallback key names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.Capitalizer
{
    /// <summary>
    /// Every control field is used behind a null check or ?. so each code path tolerates a field
    /// that Find left null; all of them are assigned once, in the constructor.
    /// </summary>
    public sealed class CapitalizerWindow : PyXamlWindow
    {
        private readonly ToolLaunchContext _ctx;
        /// <summary>
        /// Starts as "tr-TR" and is overwritten only by format_text; ExecutePostDialog passes it to
        /// ChangeNotes, while the preview and the HTML fallback read the checkbox directly through
        /// CurrentCulture.
        /// </summary>
        public string CultureChoice { get; private set; } = "tr-TR";

        private readonly RadioButton _capitalize;
        private readonly RadioButton _titleCase;
        private readonly RadioButton _lowercase;
        private readonly RadioButton _sentenceCase;
        private readonly RadioButton _allCaps;
        private readonly RadioButton _camelCase;
        private readonly RadioButton _lowerCamelCase;
        private readonly RadioButton _snakeCase;
        private readonly RadioButton _lowerSnakeCase;
        private readonly RadioButton _kebabCase;
        private readonly RadioButton _dotCase;
        private readonly RadioButton _alternatingCase;
        private readonly RadioButton _reverseCase;
        private readonly TextBlock _exampleInputLabel;
        private readonly Button _loadSampleButton;
        private readonly TextBox _exampleInput;
        private readonly CheckBox _turkishCultureCheckBox;
        private readonly TextBlock _exampleOutput;
        private readonly RadioButton _selectedElements;
        private readonly RadioButton _currentView;
        private readonly RadioButton _allText;
        private readonly Button _openHtmlReportButton;
        private readonly Button _updateButton;

        /// <summary>
        /// Both stay null until format_text sets them, and cancel_click and open_html_report_click
        /// reset them to null, which makes ExecutePostDialog return before touching the document.
        /// </summary>
        public string FormattingChoice { get; private set; }
        public string ScopeChoice { get; private set; }
        /// <summary>
        /// preview_changed returns early while this is true, so control changes made during
        /// LoadConfig compute no preview halfway through loading.
        /// </summary>
        private bool _initializing = true;

        public CapitalizerWindow(ToolLaunchContext ctx)
            : base("Tools/Capitalizer/ui.xaml", null, true)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _capitalize = Find<RadioButton>("capitalize");
            _titleCase = Find<RadioButton>("titleCase");
            _lowercase = Find<RadioButton>("lowercase");
            _sentenceCase = Find<RadioButton>("sentenceCase");
            _allCaps = Find<RadioButton>("allCaps");
            _camelCase = Find<RadioButton>("camelCase");
            _lowerCamelCase = Find<RadioButton>("lowerCamelCase");
            _snakeCase = Find<RadioButton>("snakeCase");
            _lowerSnakeCase = Find<RadioButton>("lowerSnakeCase");
            _kebabCase = Find<RadioButton>("kebabCase");
            _dotCase = Find<RadioButton>("dotCase");
            _alternatingCase = Find<RadioButton>("alternatingCase");
            _reverseCase = Find<RadioButton>("reverseCase");
            _exampleInputLabel = Find<TextBlock>("ExampleInputLabel");
            _loadSampleButton = Find<Button>("LoadSampleButton");
            _exampleInput = Find<TextBox>("ExampleInput");
            _turkishCultureCheckBox = Find<CheckBox>("TurkishCultureCheckBox");
            _exampleOutput = Find<TextBlock>("ExampleOutput");
            _selectedElements = Find<RadioButton>("selectedElements");
            _currentView = Find<RadioButton>("currentView");
            _allText = Find<RadioButton>("allText");
            _openHtmlReportButton = Find<Button>("OpenHtmlReportButton");
            _updateButton = Find<Button>("UpdateButton");

            using (InitializingWindow())
            {
                _initializing = true;
                ApplyLocalization();
                LoadConfig();
                _initializing = false;
            }
            // Runs after the flag is cleared, so the sample restored by LoadConfig shows its
            // converted output as soon as the window opens.
            preview_changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns enText only when the UI language equals "en" ignoring case; any other value,
        /// including null, selects the first argument.
        /// </summary>
        private static string TrEn(string trText, string enText)
        {
            return string.Equals(UserConfig.GetUiLanguage(), "en", StringComparison.OrdinalIgnoreCase) ? enText : trText;
        }

        /// <summary>
        /// The Mode strings are the values saved under "mode" and passed to CaseMapping.
        /// CurrentMode returns the first checked pair in this order, and LoadConfig checks the
        /// first pair whose Mode matches.
        /// </summary>
        private IEnumerable<(string Mode, RadioButton Radio)> FormatControls()
        {
            yield return ("capitalize", _capitalize);
            yield return ("title_case", _titleCase);
            yield return ("lowercase", _lowercase);
            yield return ("sentence_case", _sentenceCase);
            yield return ("all_caps", _allCaps);
            yield return ("camel_case", _camelCase);
            yield return ("lower_camel_case", _lowerCamelCase);
            yield return ("snake_case", _snakeCase);
            yield return ("lower_snake_case", _lowerSnakeCase);
            yield return ("kebab_case", _kebabCase);
            yield return ("dot_case", _dotCase);
            yield return ("alternating_case", _alternatingCase);
            yield return ("reverse_case", _reverseCase);
        }

        private IEnumerable<(string Scope, RadioButton Radio)> ScopeControls()
        {
            yield return ("selected", _selectedElements);
            yield return ("current_view", _currentView);
            yield return ("all", _allText);
        }

        /// <summary>
        /// Falls back to "capitalize" when no radio is checked or every field is null.
        /// </summary>
        private string CurrentMode()
        {
            foreach (var pair in FormatControls())
            {
                if (pair.Radio?.IsChecked == true)
                {
                    return pair.Mode;
                }
            }
            return "capitalize";
        }

        /// <summary>
        /// Falls back to "selected" when no scope radio is checked, matching the LoadConfig
        /// default.
        /// </summary>
        private string CurrentScope()
        {
            foreach (var pair in ScopeControls())
            {
                if (pair.Radio?.IsChecked == true)
                {
                    return pair.Scope;
                }
            }
            return "selected";
        }

        /// <summary>
        /// Only a checked box yields "tr-TR"; unchecked, indeterminate (IsChecked null) or a
        /// missing checkbox all yield "en-US".
        /// </summary>
        private string CurrentCulture()
        {
            return _turkishCultureCheckBox?.IsChecked == true ? "tr-TR" : "en-US";
        }

        /// <summary>
        /// Each assignment has its own try, so one control that rejects its text does not stop the
        /// rest. The case radios absent from the list keep the content defined in the XAML.
        /// </summary>
        public void ApplyLocalization()
        {
            try
            {
                Title = TrEn("Metin Dönüştürücü", "Capitalizer");
            }
            catch
            {
            }
            // Casting to ContentControl gives RadioButton, Button and CheckBox one tuple type, so
            // a single loop can set Content on all of them.
            foreach (var item in new[]
            {
                ((ContentControl)_capitalize, "İlk Harf Büyük", "Capitalize"),
                ((ContentControl)_titleCase, "Başlık Düzeni", "Title Case"),
                ((ContentControl)_lowercase, "küçük harf", "lowercase"),
                ((ContentControl)_sentenceCase, "Cümle düzeni", "Sentence case"),
                ((ContentControl)_allCaps, "TÜMÜ BÜYÜK", "ALL CAPS"),
                ((ContentControl)_alternatingCase, "dAlGaLı hArF", "aLtErNaTiNg cAsE"),
                ((ContentControl)_reverseCase, "Ters Büyük/Küçük", "Reverse Case"),
                ((ContentControl)_loadSampleButton, "Seçimden Al", "From Selection"),
                ((ContentControl)_turkishCultureCheckBox, "Türkçe büyük/küçük harf kuralları (İ/ı)", "Turkish capitalization (İ/ı)"),
                ((ContentControl)_selectedElements, "Seçili elemanlar", "Selected elements"),
                ((ContentControl)_currentView, "Aktif görünüm", "Current view"),
                ((ContentControl)_allText, "Tüm metin notları", "All text notes"),
                ((ContentControl)_openHtmlReportButton, "Etkileşimli HTML Önizleme", "Interactive HTML Preview"),
                ((ContentControl)_updateButton, "Güncelle", "Update")
            })
            {
                var control = item.Item1;
                if (control == null)
                {
                    continue;
                }
                var win = item.Item2;
                var en = item.Item3;
                try
                {
                    control.Content = TrEn(win, en);
                }
                catch
                {
                }
            }
            if (_exampleInputLabel != null)
            {
                try
                {
                    _exampleInputLabel.Text = TrEn("Örnek Girdi", "Example Input");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the "Capitalizer" section and applies it to the controls. Each setting tries a
        /// primary key, then a fallback key; blank or null values are skipped and the default
        /// stays.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                var data = UserConfig.GetUserConfig("Capitalizer");
                var mode = "capitalize";
                object modeRaw = null;
                if (data.TryGetValue("mode", out modeRaw) && modeRaw != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(modeRaw)))
                {
                    mode = TurkishText.ToUnicode(modeRaw).Trim();
                }
                else if (data.TryGetValue("formatting_choice", out object legacyMode) && legacyMode != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(legacyMode)))
                {
                    mode = TurkishText.ToUnicode(legacyMode).Trim();
                }

                var scope = "selected";
                object scopeRaw = null;
                if (data.TryGetValue("scope", out scopeRaw) && scopeRaw != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(scopeRaw)))
                {
                    scope = TurkishText.ToUnicode(scopeRaw).Trim();
                }
                else if (data.TryGetValue("scope_choice", out object legacyScope) && legacyScope != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(legacyScope)))
                {
                    scope = TurkishText.ToUnicode(legacyScope).Trim();
                }
                // Normalises the short scope value, e.g. a stored "View" becomes "current_view" so
                // it matches the ScopeControls entry below.
                if (string.Equals(scope, "view", StringComparison.OrdinalIgnoreCase))
                {
                    scope = "current_view";
                }

                // Default comes from the current culture name, e.g. "tr-TR" gives true and "en-US"
                // false. A stored bool is used directly; any other stored value counts as true
                // unless it trims to "false" ignoring case, so "0" gives true.
                var turkishCulture = System.Globalization.CultureInfo.CurrentCulture.Name.StartsWith("tr", StringComparison.OrdinalIgnoreCase);
                if (data.TryGetValue("turkish_culture", out object trRaw) && trRaw != null)
                {
                    turkishCulture = trRaw is bool bTr ? bTr : !string.Equals(TurkishText.ToUnicode(trRaw).Trim(), "false", StringComparison.OrdinalIgnoreCase);
                }
                else if (data.TryGetValue("culture", out object legacyCulture) && legacyCulture != null)
                {
                    turkishCulture = TurkishText.ToUnicode(legacyCulture).Trim().StartsWith("tr", StringComparison.OrdinalIgnoreCase);
                }

                // Matching is ordinal and exact, so a stored "Title_Case" matches nothing and the
                // dialog falls back to Capitalize.
                var hit = false;
                foreach (var pair in FormatControls())
                {
                    if (pair.Radio != null && string.Equals(pair.Mode, mode, StringComparison.Ordinal))
                    {
                        pair.Radio.IsChecked = true;
                        hit = true;
                        break;
                    }
                }
                if (!hit && _capitalize != null)
                {
                    _capitalize.IsChecked = true;
                }

                hit = false;
                foreach (var pair in ScopeControls())
                {
                    if (pair.Radio != null && string.Equals(pair.Scope, scope, StringComparison.Ordinal))
                    {
                        pair.Radio.IsChecked = true;
                        hit = true;
                        break;
                    }
                }
                if (!hit && _selectedElements != null)
                {
                    _selectedElements.IsChecked = true;
                }

                if (_turkishCultureCheckBox != null)
                {
                    _turkishCultureCheckBox.IsChecked = turkishCulture;
                }

                // Only a non-empty stored sample replaces the text box content; otherwise the XAML
                // default stays.
                if (data.TryGetValue("example_input", out object sample) && sample != null && _exampleInput != null)
                {
                    var loaded = TurkishText.ToUnicode(sample);
                    if (!string.IsNullOrEmpty(loaded))
                    {
                        _exampleInput.Text = loaded;
                    }
                }
            }
            catch
            {
                // Any exception while reading config lands here and only forces the Turkish
                // checkbox on; radios already checked before the failure keep their state.
                if (_turkishCultureCheckBox != null)
                {
                    _turkishCultureCheckBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Writes exactly three keys. A missing or indeterminate checkbox is saved as true, and any
        /// failure is swallowed, so closing the dialog never fails because of config.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                var mode = CurrentMode();
                var scope = CurrentScope();
                var turkishOn = _turkishCultureCheckBox?.IsChecked ?? true;
                UserConfig.SaveUserConfig("Capitalizer", new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["mode"] = mode,
                    ["scope"] = scope,
                    ["turkish_culture"] = turkishOn
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Line breaks are unified to "\r" before conversion, e.g. "a\r\nb\nc" becomes "a\rb\rc".
        /// Only Item1 of the CaseMapping result is shown, and an exception's message is displayed
        /// in the output block instead of propagating to the UI event.
        /// </summary>
        public void preview_changed(object sender, EventArgs e)
        {
            if (_initializing || _exampleOutput == null)
            {
                return;
            }
            var sample = TurkishText.ToUnicode(_exampleInput?.Text ?? string.Empty)
                .Replace("\r\n", "\r").Replace("\n", "\r");
            try
            {
                var output = CapitalizerService.CaseMapping(sample, CurrentMode(), CurrentCulture()).Item1;
                _exampleOutput.Text = output;
            }
            catch (Exception ex)
            {
                _exampleOutput.Text = TurkishText.ToUnicode(ex.Message);
            }
        }

        /// <summary>
        /// Fills the sample box from the first TextNote with usable text, looking at the selection
        /// first and at the active view only when the selection yields no notes.
        /// </summary>
        public void load_sample_click(object sender, RoutedEventArgs e)
        {
            var doc = _ctx.Doc;
            var uidoc = _ctx.UiDoc;
            IList<Element> notes = CapitalizerService.GetSelectedTextNotes(doc, uidoc);
            if (notes.Count == 0)
            {
                if (doc?.ActiveView != null)
                {
                    try
                    {
                        // Errors while reading the view's notes leave an empty list, so the button
                        // then silently does nothing.
                        notes = CapitalizerService.GetViewTextNotes(doc, doc.ActiveView);
                    }
                    catch
                    {
                        notes = Array.Empty<Element>();
                    }
                }
            }
            foreach (var element in notes)
            {
                if (!(element is TextNote note))
                {
                    continue;
                }
                string text;
                try
                {
                    // Line breaks of every style become spaces and the result is trimmed, so a
                    // note made only of whitespace is skipped and the next note is tried.
                    text = TurkishText.ToUnicode(note.Text ?? string.Empty)
                        .Replace("\r\n", " ").Replace("\r", " ")
                        .Replace("\n", " ").Trim();
                }
                catch
                {
                    text = string.Empty;
                }
                if (!string.IsNullOrEmpty(text))
                {
                    if (_exampleInput != null)
                    {
                        // Keeps at most the first 200 characters, e.g. a 350-character note fills
                        // the box with characters 0 to 199.
                        _exampleInput.Text = text.Length > 200 ? text.Substring(0, 200) : text;
                    }
                    // Refreshes the preview immediately and stops at the first usable note; if no
                    // note qualifies, the box keeps its previous text.
                    preview_changed(sender, e);
                    return;
                }
            }
        }

        /// <summary>
        /// Captures the choices before Close, because ExecutePostDialog reads these properties
        /// after the window is gone. Setting DialogResult throws when the window was not shown with
        /// ShowDialog, hence the empty catch.
        /// </summary>
        public void format_text(object sender, RoutedEventArgs e)
        {
            FormattingChoice = CurrentMode();
            ScopeChoice = CurrentScope();
            CultureChoice = CurrentCulture();
            SaveConfig();
            try
            {
                DialogResult = true;
            }
            catch
            {
            }
            Close();
        }

        /// <summary>
        /// Nulling the choices makes ExecutePostDialog return without changes. CultureChoice is
        /// left as it was, which is harmless because the mode check stops first.
        /// </summary>
        public void cancel_click(object sender, RoutedEventArgs e)
        {
            FormattingChoice = null;
            ScopeChoice = null;
            try
            {
                DialogResult = false;
            }
            catch
            {
            }
            Close();
        }

        /// <summary>
        /// Closes without setting DialogResult; the flag makes ExecutePostDialog open the Studio
        /// instead of changing any notes.
        /// </summary>
        public void open_html_report_click(object sender, RoutedEventArgs e)
        {
            FormattingChoice = null;
            ScopeChoice = null;
            LaunchStudioRequested = true;
            SaveConfig();
            Close();
        }

        /// <summary>True when the user asked to open the Studio after the dialog closed.</summary>
        public bool LaunchStudioRequested { get; private set; }

        /// <summary>
        /// Must run after ShowDialog returns. It opens the Studio when requested, otherwise
        /// collects notes for ScopeChoice and applies FormattingChoice with CultureChoice.
        /// </summary>
        public void ExecutePostDialog()
        {
            var doc = _ctx.Doc;
            var uidoc = ctxUidoc(_ctx);

            if (LaunchStudioRequested)
            {
                try
                {
                    var studio = new CapitalizerProjectStudio();
                    studio.Window = Veltavex.Shared.Studio.StudioWebViewWindow.Launch(
                        _ctx, studio, "Capitalizer — Proje adları", null,
                        () => new CapitalizerTool().LaunchClassic(_ctx), true);
                }
                catch
                {
                    // If the Studio fails to open, an HTML report is built from the closed
                    // window's controls, which still hold the values the user left.
                    try
                    {
                        CapitalizerService.WriteAndOpenCapitalizerHtmlReport(
                            doc, uidoc, CurrentMode(), CurrentCulture(), CurrentScope(), null, true);
                    }
                    catch (Exception ex)
                    {
                        Alerts.Show(
                            "HTML rapor oluşturulamadı:\n" + TurkishText.ToUnicode(ex.Message),
                            "Veltavex",
                            warnIcon: true);
                    }
                }
                // The Studio path always returns here, so a Studio request never modifies the
                // document directly.
                return;
            }

            // A cancelled dialog, a Studio request or a missing document all stop here.
            if (string.IsNullOrEmpty(FormattingChoice) || string.IsNullOrEmpty(ScopeChoice) || doc == null)
            {
                return;
            }

            IList<Element> notes = null;
            // "selected" with an empty selection alerts and stops. "current_view" or "view" uses
            // the active view, and any other scope value falls through to every text note in the
            // document.
            if (string.Equals(ScopeChoice, "selected", StringComparison.Ordinal))
            {
                notes = CapitalizerService.GetSelectedTextNotes(doc, uidoc);
                if (notes.Count == 0)
                {
                    Alerts.Show(
                        "No text notes selected. Please select at least one text note.",
                        "Veltavex",
                        warnIcon: true);
                    return;
                }
            }
            else if (string.Equals(ScopeChoice, "current_view", StringComparison.Ordinal)
                     || string.Equals(ScopeChoice, "view", StringComparison.Ordinal))
            {
                notes = CapitalizerService.GetViewTextNotes(doc, doc.ActiveView);
            }
            else
            {
                notes = CapitalizerService.GetAllTextNotes(doc);
            }

            CapitalizerChangeResult result;
            // The cancelled callback lets ChangeNotes poll the dialog's cancel state; the progress
            // lambda forwards current and total and ignores the third argument.
            using (var pb = new ProgressDialog("Capitalizer: preserving text formatting", cancellable: true))
            {
                try
                {
                    result = CapitalizerService.ChangeNotes(
                        doc,
                        notes,
                        FormattingChoice,
                        CultureChoice,
                        cancelled: () => pb.Cancelled,
                        progress: (current, total, _) => pb.UpdateProgress(current, total));
                }
                catch (Exception ex)
                {
                    // The message starts with the text from Transactions.FailureRetentionMessage
                    // for the exception, followed by the exception message on its own line.
                    Alerts.Show(
                        Transactions.FailureRetentionMessage(ex) + "\n" + TurkishText.ToUnicode(ex.Message),
                        "Veltavex",
                        warnIcon: true);
                    return;
                }
            }
            // Cancelled is checked before Success. When neither flag is set, no message is shown.
            if (result.Cancelled)
            {
                Alerts.Show("Cancelled. No text notes were changed.", "Veltavex", warnIcon: true);
                return;
            }
            if (result.Success)
            {
                // Formats with the invariant culture, e.g. Changed 3 and Unchanged 2 give "Changed
                // 3 text note(s); 2 already matched."
                Alerts.Show(
                    string.Format(CultureInfo.InvariantCulture, "Changed {0} text note(s); {1} already matched.", result.Changed, result.Unchanged),
                    "Veltavex",
                    warnIcon: false);
            }
        }

        private static Autodesk.Revit.UI.UIDocument ctxUidoc(ToolLaunchContext ctx) => ctx.UiDoc;
    }

    /// <summary>
    /// Holds a source span (Start, Length) with its text and a replacement span (NewStart,
    /// NewLength) with its text; nothing in this class checks that the lengths match the strings.
    /// </summary>
    public sealed class ScalarRangeEntry
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public string Source { get; set; } = string.Empty;
        public string Replacement { get; set; } = string.Empty;
        public int NewStart { get; set; }
        public int NewLength { get; set; }

        /// <summary>
        /// Emits snake_case keys with the integers boxed as int.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["source"] = Source,
                ["start"] = Start,
                ["length"] = Length,
                ["replacement"] = Replacement,
                ["new_start"] = NewStart,
                ["new_length"] = NewLength
            };
        }
    }

    /// <summary>One text note row for preview payloads (JSON-compatible dictionaries).</summary>
    public sealed class CapitalizerPreviewRecord
    {
        /// <summary>
        /// The string form of the id, kept verbatim from payloads and exposed numerically through
        /// ElementId.
        /// </summary>
        public string NoteId { get; set; } = string.Empty;

        /// <summary>Numeric view of <see cref="NoteId"/>.</summary>
        public long ElementId
        {
            get
            {
                // Parsing uses the invariant culture, e.g. "123" gives 123, while "abc" or an
                // empty id gives 0.
                if (!long.TryParse(NoteId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                {
                    return 0L;
                }
                return v;
            }
            set
            {
                // Zero or negative ids clear NoteId, e.g. setting -5 stores "" and reading it back
                // gives 0.
                NoteId = value > 0L ? value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        /// <summary>Legacy alias for <see cref="Before"/>.</summary>
        public string OriginalText
        {
            get => Before;
            // A null assignment stores an empty string, so Before is not set to null through this
            // alias.
            set => Before = value ?? string.Empty;
        }

        public string Category { get; set; } = "TextNote";

        public string Before { get; set; } = string.Empty;

        /// <summary>
        /// Null means no converted text is known; ToDictionary adds an "after" key only when this
        /// is non-null or HasExplicitAfter is set.
        /// </summary>
        public string After { get; set; }

        /// <summary>
        /// Set by FromDictionary when the "after" key is present, even with a null value, so the
        /// key survives a read-and-write round trip.
        /// </summary>
        public bool HasExplicitAfter { get; set; }

        public string OwnerView { get; set; } = "-";

        /// <summary>
        /// Normalises line breaks before splitting, e.g. "a\r\nb\nc" gives 3 and a trailing break
        /// as in "a\n" counts an extra empty line, giving 2.
        /// </summary>
        public int LineCount => Math.Max(1, (Before ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r').Split('\r').Length);

        /// <summary>
        /// Counts UTF-16 code units of Before, so a surrogate pair counts as 2.
        /// </summary>
        public int CharCount => (Before ?? string.Empty).Length;

        /// <summary>
        /// Writes note_id, category and before, plus after when known. OwnerView is not written, so
        /// a round trip through FromDictionary yields "-".
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var row = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["note_id"] = NoteId,
                ["category"] = string.IsNullOrEmpty(Category) ? "TextNote" : Category,
                ["before"] = Before ?? string.Empty
            };
            // A record with HasExplicitAfter but a null After writes "after" as an empty string.
            if (HasExplicitAfter || After != null)
            {
                row["after"] = After ?? string.Empty;
            }
            return row;
        }

        /// <summary>
        /// Returns the same instance for a record, not a copy. A non-generic dictionary is copied
        /// into an ordinal string-keyed one with null keys dropped; keys that convert to the same
        /// string keep the last value. Anything else, including null, gives an empty record.
        /// </summary>
        public static CapitalizerPreviewRecord FromObject(object obj)
        {
            if (obj is CapitalizerPreviewRecord same)
            {
                return same;
            }
            if (obj is IDictionary<string, object> dict)
            {
                return FromDictionary(dict);
            }
            if (obj is IDictionary method)
            {
                var materialized = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (DictionaryEntry pair in method)
                {
                    if (pair.Key != null)
                    {
                        materialized[TurkishText.ToUnicode(pair.Key)] = pair.Value;
                    }
                }

                return FromDictionary(materialized);
            }

            return new CapitalizerPreviewRecord();
        }

        public static CapitalizerPreviewRecord FromDictionary(IDictionary<string, object> dict)
        {
            if (dict == null)
            {
                return new CapitalizerPreviewRecord();
            }

            var noteId = string.Empty;
            // "note_id" wins over "element_id"; a present but null "note_id" falls through to
            // "element_id".
            if (dict.TryGetValue("note_id", out var rawNid) && rawNid != null)
            {
                noteId = TurkishText.ToUnicode(rawNid);
            }
            else if (dict.TryGetValue("element_id", out var rawElem) && rawElem != null)
            {
                noteId = TurkishText.ToUnicode(rawElem);
            }

            // A missing, null or empty category all become "TextNote".
            var cat = dict.TryGetValue("category", out var rawCat) && rawCat != null ? TurkishText.ToUnicode(rawCat) : "TextNote";
            if (string.IsNullOrEmpty(cat))
            {
                cat = "TextNote";
            }

            // The text is looked up under "before", then "text", then "original_text". These text
            // fields pass repairMojibake: false, while id, category and view use ToUnicode's
            // default.
            var before = string.Empty;
            if (dict.TryGetValue("before", out var rawBefore) && rawBefore != null)
            {
                before = TurkishText.ToUnicode(rawBefore, repairMojibake: false);
            }
            else if (dict.TryGetValue("text", out var rawLegacyBefore) && rawLegacyBefore != null)
            {
                before = TurkishText.ToUnicode(rawLegacyBefore, repairMojibake: false);
            }
            else if (dict.TryGetValue("original_text", out var rawOriginal) && rawOriginal != null)
            {
                before = TurkishText.ToUnicode(rawOriginal, repairMojibake: false);
            }

            // Key presence alone decides hasAfter, regardless of the stored value.
            var hasAfter = dict.ContainsKey("after");
            var after = hasAfter ? TurkishText.ToUnicode(dict["after"], repairMojibake: false) : null;

            // A missing or null owner view becomes "-", matching the property's default.
            var ownerView = dict.TryGetValue("owner_view", out var rawView) && rawView != null ? TurkishText.ToUnicode(rawView) : "-";

            return new CapitalizerPreviewRecord
            {
                NoteId = noteId,
                Category = cat,
                Before = before,
                After = after,
                HasExplicitAfter = hasAfter,
                OwnerView = ownerView
            };
        }
    }
}
