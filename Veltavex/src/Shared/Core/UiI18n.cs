/*
 * Serves user-interface text in Turkish and English from two parallel key-to-label arrays, both on
 * the server and inside an embedded browser page. During static initialization the arrays become
 * ordinal dictionaries. UiText reads those dictionaries, while OrderedStrings returns the arrays
 * themselves so that the bridge payload keeps catalog order. Every public entry point that takes a
 * language runs it through NormalizeLang first, so later code only ever sees "tr" or "en". A label
 * missing for English is then looked up in Turkish. BuildI18nJsPayload writes the same catalog and
 * the mixed-label triples into a script whose browser functions repeat these lookup, fallback and
 * rewriting rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veltavex.Shared.Core
{
    /// <summary>
    /// Backend i18n catalog: raw UI keys + translations, PyText.Format for t(), and bridge payload builder.
    /// </summary>
    public static class UiI18n
    {
        /// <summary>
        /// Used as the fallback for unknown, empty and unlisted languages and for missing keys.
        /// </summary>
        public const string DefaultLanguage = "tr";

        /// <summary>
        /// Turns one catalog array into the lookup table that UiText reads. OrderedStrings and the
        /// bridge payload still take their key order from the array, not from the dictionary. An
        /// empty array gives an empty dictionary. For example, the pairs ("a","1") and ("a","2")
        /// produce a single entry, "a" → "2".
        /// </summary>
        private static Dictionary<string, string> ToDict(params KeyValuePair<string, string>[] pairs)
        {
            // Ordinal comparison keeps key matching exact and independent of culture. A repeated
            // key overwrites the earlier one, so the last entry wins instead of throwing.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // The indexer is used instead of Add because Add would throw on a second occurrence of
            // a key. Here that exception would come out of a static field initializer and make the
            // whole class fail to initialize.
            foreach (var p in pairs)
                d[p.Key] = p.Value;
            return d;
        }

        // Turkish base catalog.
        private static readonly KeyValuePair<string, string>[] Strings_tr = new[]
        {
            new KeyValuePair<string, string>("topbar.modeless_badge", "MODELESS CANLI REVIT STÜDYOSU"),
            new KeyValuePair<string, string>("topbar.classic_wpf", "Klasik WPF"),
            new KeyValuePair<string, string>("topbar.classic_wpf_title", "Klasik WPF penceresini aç veya öne getir (Shift+Tık alternatifi)"),
            new KeyValuePair<string, string>("topbar.revit_selection", "Revit Seçimi"),
            new KeyValuePair<string, string>("topbar.revit_selection_title", "Revit modelinde seçili elemanı bu stüdyoda filtrele ve incele"),
            new KeyValuePair<string, string>("topbar.reset_view", "Sıfırla"),
            new KeyValuePair<string, string>("topbar.reset_view_title", "Revit aktif görünümündeki geçici izolasyonu ve renk vurgularını temizle"),
            new KeyValuePair<string, string>("topbar.export_csv", "CSV İndir"),
            new KeyValuePair<string, string>("topbar.export_csv_title", "Ekrandaki filtrelenmiş tabloyu Excel uyumlu UTF-8 CSV olarak indir"),
            new KeyValuePair<string, string>("topbar.print_pdf", "Yazdır"),
            new KeyValuePair<string, string>("topbar.print_pdf_title", "Raporu PDF olarak yazdır veya kaydet"),
            new KeyValuePair<string, string>("topbar.open_browser", "Tarayıcı"),
            new KeyValuePair<string, string>("topbar.open_browser_title", "Raporu harici varsayılan web tarayıcısında aç"),
            new KeyValuePair<string, string>("topbar.cancel_op", "İptal"),
            new KeyValuePair<string, string>("topbar.cancel_op_title", "Devam eden uzun Revit işlemini güvenli biçimde iptal et ve geri al"),
            new KeyValuePair<string, string>("topbar.lang_toggle_title", "Arayüz dilini anında Türkçe / İngilizce arasında değiştir"),
            new KeyValuePair<string, string>("topbar.wpf_classic_btn", "Klasik WPF Penceresi"),
            new KeyValuePair<string, string>("topbar.wpf_browser_btn", "Tarayıcıda Aç"),
            new KeyValuePair<string, string>("progress.running", "Revit işlemi yürütülüyor..."),
            new KeyValuePair<string, string>("progress.cancelling", "İptal isteği gönderildi; güvenli geri alma bekleniyor..."),
            new KeyValuePair<string, string>("progress.cancelled", "İşlem kullanıcı tarafından iptal edildi; değişiklikler geri alındı."),
            new KeyValuePair<string, string>("report.badge", "VELTAVEX STUDIO RAPORU"),
            new KeyValuePair<string, string>("report.search_placeholder", "Tabloda ara (Türkçe İ/I duyarlı)..."),
            new KeyValuePair<string, string>("report.search_aria", "Tablo satırlarında ara"),
            new KeyValuePair<string, string>("report.no_records", "Kayıt bulunamadı."),
            new KeyValuePair<string, string>("cf.badge", "MAHAL KAPLAMA EŞLEŞTİRME & GÜNCELLEME STÜDYOSU"),
            new KeyValuePair<string, string>("cf.title", "Mahal Kaplamalarını Güncelle"),
            new KeyValuePair<string, string>("cf.subtitle", "Mahal listesi kodlarını yükleyin, mevcut kaplama tiplerini inceleyin ve tüm yapılandırılmış satırları güncelleyin."),
            new KeyValuePair<string, string>("cf.btn_select_revit", "Revit'te Seç"),
            new KeyValuePair<string, string>("cf.btn_zoom", "Odakla (Zoom)"),
            new KeyValuePair<string, string>("cf.btn_export_csv", "CSV İndir"),
            new KeyValuePair<string, string>("cf.btn_check_materials", "Malzemeleri Eşleştir"),
            new KeyValuePair<string, string>("cf.btn_update_all", "Tüm Satırları Güncelle"),
            new KeyValuePair<string, string>("cf.step1", "Adım 1: Mahal Tablosu Seçin"),
            new KeyValuePair<string, string>("cf.schedule_label", "Mahal Tablosu (Schedule):"),
            new KeyValuePair<string, string>("cf.step2", "Adım 2: Sütun Eşleştirme"),
            new KeyValuePair<string, string>("cf.step2_hint", "Dört farklı sütun başlığı girin. Düzenleme sonrası tekrar Malzemeleri Eşleştir çalıştırın."),
            new KeyValuePair<string, string>("cf.room_name_col", "Oda Adı Sütunu:"),
            new KeyValuePair<string, string>("cf.wall_code_col", "Duvar Kodu Sütunu:"),
            new KeyValuePair<string, string>("cf.floor_code_col", "Döşeme Kodu Sütunu:"),
            new KeyValuePair<string, string>("cf.ceiling_code_col", "Tavan Kodu Sütunu:"),
            new KeyValuePair<string, string>("cf.dirty_warning", "Tablo veya sütun eşleştirmesi değişti. Güncellemeden önce Malzemeleri Eşleştir çalıştırın."),
            new KeyValuePair<string, string>("cf.status_heading", "Durum"),
            new KeyValuePair<string, string>("cf.step3", "Adım 3: Seçim Bilgisi"),
            new KeyValuePair<string, string>("cf.level_filter", "Kat Filtresi:"),
            new KeyValuePair<string, string>("cf.search_label", "Hızlı Arama:"),
            new KeyValuePair<string, string>("cf.search_placeholder", "Oda adı, no, kat, kod veya tip ara..."),
            new KeyValuePair<string, string>("cf.only_unresolved", "Sadece Eşleşmeyenler"),
            new KeyValuePair<string, string>("cf.only_changed", "Sadece Değişecekler"),
            new KeyValuePair<string, string>("cf.tab_walls", "Duvarlar"),
            new KeyValuePair<string, string>("cf.tab_floors", "Döşemeler"),
            new KeyValuePair<string, string>("cf.tab_ceilings", "Tavanlar"),
            new KeyValuePair<string, string>("cf.tab_all", "Tüm Elemanlar"),
            new KeyValuePair<string, string>("cf.bulk_label", "Toplu Kaplama Atama:"),
            new KeyValuePair<string, string>("cf.bulk_apply_checked", "İşaretli Satırlara Uygula"),
            new KeyValuePair<string, string>("cf.bulk_apply_visible", "Görünür Filtreye Uygula"),
            new KeyValuePair<string, string>("cf.bulk_clear_checked", "İşaretlileri Temizle"),
            new KeyValuePair<string, string>("cf.col_level", "Kat"),
            new KeyValuePair<string, string>("cf.col_room_no", "Oda No"),
            new KeyValuePair<string, string>("cf.col_room_name", "Oda Adı"),
            new KeyValuePair<string, string>("cf.col_category", "Kategori"),
            new KeyValuePair<string, string>("cf.col_current_type", "Mevcut Tip"),
            new KeyValuePair<string, string>("cf.col_schedule_code", "Tablo Kodu"),
            new KeyValuePair<string, string>("cf.col_selected_finish", "Seçili Kaplama"),
            new KeyValuePair<string, string>("cf.col_action", "Model"),
            new KeyValuePair<string, string>("cf.focus_btn", "Odakla"),
            new KeyValuePair<string, string>("cf.unmatched_option", "— Eşleşmedi (Kaplama Tipi Seçin) —"),
            new KeyValuePair<string, string>("cf.editor_placeholder", "Kaplama tipi ara veya seç..."),
            new KeyValuePair<string, string>("rf.badge", "ODA VERİSİNDEN OTOMATİK KAPLAMA ÜRETİM STÜDYOSU"),
            new KeyValuePair<string, string>("rf.title", "Oda Verisinden Kaplama Üretici"),
            new KeyValuePair<string, string>("rf.subtitle", "Oda parametrelerindeki Döşeme, Duvar ve Tavan bitiş kodlarını Revit tipleriyle eşleştirir; sanal tabloda 5.000+ odayı anında düzenler."),
            new KeyValuePair<string, string>("rf.kpi_total", "Toplam Oda"),
            new KeyValuePair<string, string>("rf.kpi_selected", "İşaretli Oda"),
            new KeyValuePair<string, string>("rf.kpi_matched", "Tam Eşleşen"),
            new KeyValuePair<string, string>("rf.kpi_unmatched", "Eksik / Eşleşmeyen"),
            new KeyValuePair<string, string>("rf.search_label", "Oda / Kod / Tip Ara:"),
            new KeyValuePair<string, string>("rf.search_placeholder", "Oda adı, kat, ID, bitiş kodu veya Revit tipi ara..."),
            new KeyValuePair<string, string>("rf.level_label", "Kat Filtresi:"),
            new KeyValuePair<string, string>("rf.all_levels", "Tüm Katlar"),
            new KeyValuePair<string, string>("rf.status_filter_label", "Eşleşme Durumu:"),
            new KeyValuePair<string, string>("rf.status_all", "Tümü"),
            new KeyValuePair<string, string>("rf.status_unmatched", "Sadece Eşleşmeyenler"),
            new KeyValuePair<string, string>("rf.status_selected", "Sadece İşaretliler"),
            new KeyValuePair<string, string>("rf.col_room", "Oda Adı"),
            new KeyValuePair<string, string>("rf.col_level", "Kat"),
            new KeyValuePair<string, string>("rf.col_id", "Oda ID"),
            new KeyValuePair<string, string>("rf.col_floor_code", "Döşeme Kodu"),
            new KeyValuePair<string, string>("rf.col_floor_type", "Seçili Döşeme Tipi"),
            new KeyValuePair<string, string>("rf.col_wall_code", "Duvar Kodu"),
            new KeyValuePair<string, string>("rf.col_wall_type", "Seçili Duvar Tipi"),
            new KeyValuePair<string, string>("rf.col_ceiling_code", "Tavan Kodu"),
            new KeyValuePair<string, string>("rf.col_ceiling_type", "Seçili Tavan Tipi"),
            new KeyValuePair<string, string>("rf.unmatched", "— Eşleşmedi —"),
            new KeyValuePair<string, string>("wm.title", "Duvar Parametresini Konuk Elemanlara Aktar"),
            new KeyValuePair<string, string>("wm.subtitle", "Duvara bağlı family tiplerini ve aktarılacak kaynak/hedef parametreleri seçin."),
            new KeyValuePair<string, string>("wm.search_types_placeholder", "Family veya tip ara..."),
            new KeyValuePair<string, string>("wm.search_rows_placeholder", "Tabloda ara (ID, family, tip, mevcut/önerilen değer)...")
        };

        /// <summary>
        /// The English catalog keeps the same keys and order as the Turkish one. A key that is
        /// missing here falls back to Turkish in both UiText and __prmT.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Strings_en = new[]
        {
            new KeyValuePair<string, string>("topbar.modeless_badge", "MODELESS LIVE REVIT STUDIO"),
            new KeyValuePair<string, string>("topbar.classic_wpf", "Classic WPF"),
            new KeyValuePair<string, string>("topbar.classic_wpf_title", "Open or focus the Classic WPF window (Shift+Click alternative)"),
            new KeyValuePair<string, string>("topbar.revit_selection", "Revit Selection"),
            new KeyValuePair<string, string>("topbar.revit_selection_title", "Filter and inspect the active Revit selection in this Studio"),
            new KeyValuePair<string, string>("topbar.reset_view", "Reset View"),
            new KeyValuePair<string, string>("topbar.reset_view_title", "Clear temporary isolation and graphic overrides in the active Revit view"),
            new KeyValuePair<string, string>("topbar.export_csv", "Export CSV"),
            new KeyValuePair<string, string>("topbar.export_csv_title", "Download the filtered table as an Excel-ready UTF-8 CSV file"),
            new KeyValuePair<string, string>("topbar.print_pdf", "Print"),
            new KeyValuePair<string, string>("topbar.print_pdf_title", "Print or save the report as PDF"),
            new KeyValuePair<string, string>("topbar.open_browser", "Browser"),
            new KeyValuePair<string, string>("topbar.open_browser_title", "Open this report in the default external web browser"),
            new KeyValuePair<string, string>("topbar.cancel_op", "Cancel"),
            new KeyValuePair<string, string>("topbar.cancel_op_title", "Safely cancel and roll back the running Revit batch operation"),
            new KeyValuePair<string, string>("topbar.lang_toggle_title", "Instantly switch UI language between Turkish and English"),
            new KeyValuePair<string, string>("topbar.wpf_classic_btn", "Classic WPF Window"),
            new KeyValuePair<string, string>("topbar.wpf_browser_btn", "Open in Browser"),
            new KeyValuePair<string, string>("progress.running", "Running Revit operation..."),
            new KeyValuePair<string, string>("progress.cancelling", "Cancellation requested; rolling back safely..."),
            new KeyValuePair<string, string>("progress.cancelled", "Operation cancelled by user; all changes rolled back."),
            new KeyValuePair<string, string>("report.badge", "VELTAVEX STUDIO REPORT"),
            new KeyValuePair<string, string>("report.search_placeholder", "Search table rows (Turkish Unicode aware)..."),
            new KeyValuePair<string, string>("report.search_aria", "Search table rows"),
            new KeyValuePair<string, string>("report.no_records", "No records found."),
            new KeyValuePair<string, string>("cf.badge", "ROOM FINISH SYNCHRONIZATION & UPDATE STUDIO"),
            new KeyValuePair<string, string>("cf.title", "Change Room Finishes"),
            new KeyValuePair<string, string>("cf.subtitle", "Load schedule codes, review existing element types, and update all configured rows."),
            new KeyValuePair<string, string>("cf.btn_select_revit", "Select in Revit"),
            new KeyValuePair<string, string>("cf.btn_zoom", "Focus (Zoom)"),
            new KeyValuePair<string, string>("cf.btn_export_csv", "Export CSV"),
            new KeyValuePair<string, string>("cf.btn_check_materials", "Check Materials"),
            new KeyValuePair<string, string>("cf.btn_update_all", "Update All Rows"),
            new KeyValuePair<string, string>("cf.step1", "Step 1: Select Schedule"),
            new KeyValuePair<string, string>("cf.schedule_label", "Room Schedule:"),
            new KeyValuePair<string, string>("cf.step2", "Step 2: Map Columns"),
            new KeyValuePair<string, string>("cf.step2_hint", "Enter four distinct column headings. Run Check Materials again after editing."),
            new KeyValuePair<string, string>("cf.room_name_col", "Room Name Column:"),
            new KeyValuePair<string, string>("cf.wall_code_col", "Wall Code Column:"),
            new KeyValuePair<string, string>("cf.floor_code_col", "Floor Code Column:"),
            new KeyValuePair<string, string>("cf.ceiling_code_col", "Ceiling Code Column:"),
            new KeyValuePair<string, string>("cf.dirty_warning", "Schedule or column mapping changed. Run Check Materials before updating."),
            new KeyValuePair<string, string>("cf.status_heading", "Status"),
            new KeyValuePair<string, string>("cf.step3", "Step 3: Selection Info"),
            new KeyValuePair<string, string>("cf.level_filter", "Level Filter:"),
            new KeyValuePair<string, string>("cf.search_label", "Quick Search:"),
            new KeyValuePair<string, string>("cf.search_placeholder", "Search room name, number, level, code, or type..."),
            new KeyValuePair<string, string>("cf.only_unresolved", "Unresolved Only"),
            new KeyValuePair<string, string>("cf.only_changed", "Pending Changes Only"),
            new KeyValuePair<string, string>("cf.tab_walls", "Walls"),
            new KeyValuePair<string, string>("cf.tab_floors", "Floors"),
            new KeyValuePair<string, string>("cf.tab_ceilings", "Ceilings"),
            new KeyValuePair<string, string>("cf.tab_all", "All Elements"),
            new KeyValuePair<string, string>("cf.bulk_label", "Bulk Assign Finish:"),
            new KeyValuePair<string, string>("cf.bulk_apply_checked", "Apply to Checked Rows"),
            new KeyValuePair<string, string>("cf.bulk_apply_visible", "Apply to Visible Filter"),
            new KeyValuePair<string, string>("cf.bulk_clear_checked", "Clear Checked"),
            new KeyValuePair<string, string>("cf.col_level", "Level"),
            new KeyValuePair<string, string>("cf.col_room_no", "Room No"),
            new KeyValuePair<string, string>("cf.col_room_name", "Room Name"),
            new KeyValuePair<string, string>("cf.col_category", "Category"),
            new KeyValuePair<string, string>("cf.col_current_type", "Current Type"),
            new KeyValuePair<string, string>("cf.col_schedule_code", "Schedule Code"),
            new KeyValuePair<string, string>("cf.col_selected_finish", "Selected Finish"),
            new KeyValuePair<string, string>("cf.col_action", "Model"),
            new KeyValuePair<string, string>("cf.focus_btn", "Focus"),
            new KeyValuePair<string, string>("cf.unmatched_option", "— Unresolved (Choose Finish Type) —"),
            new KeyValuePair<string, string>("cf.editor_placeholder", "Search or choose finish type..."),
            new KeyValuePair<string, string>("rf.badge", "AUTOMATED ROOM FINISH CREATION STUDIO"),
            new KeyValuePair<string, string>("rf.title", "Finish By Room Data"),
            new KeyValuePair<string, string>("rf.subtitle", "Maps room Floor, Wall, and Ceiling finish codes to Revit types and edits 5,000+ rooms smoothly via virtual scroll."),
            new KeyValuePair<string, string>("rf.kpi_total", "Total Rooms"),
            new KeyValuePair<string, string>("rf.kpi_selected", "Checked Rooms"),
            new KeyValuePair<string, string>("rf.kpi_matched", "Fully Matched"),
            new KeyValuePair<string, string>("rf.kpi_unmatched", "Unmatched / Missing"),
            new KeyValuePair<string, string>("rf.search_label", "Search Room / Code / Type:"),
            new KeyValuePair<string, string>("rf.search_placeholder", "Search room name, level, ID, finish code, or Revit type..."),
            new KeyValuePair<string, string>("rf.level_label", "Level Filter:"),
            new KeyValuePair<string, string>("rf.all_levels", "All Levels"),
            new KeyValuePair<string, string>("rf.status_filter_label", "Match Status:"),
            new KeyValuePair<string, string>("rf.status_all", "All Rooms"),
            new KeyValuePair<string, string>("rf.status_unmatched", "Unmatched Only"),
            new KeyValuePair<string, string>("rf.status_selected", "Checked Only"),
            new KeyValuePair<string, string>("rf.col_room", "Room Name"),
            new KeyValuePair<string, string>("rf.col_level", "Level"),
            new KeyValuePair<string, string>("rf.col_id", "Room ID"),
            new KeyValuePair<string, string>("rf.col_floor_code", "Floor Code"),
            new KeyValuePair<string, string>("rf.col_floor_type", "Selected Floor Type"),
            new KeyValuePair<string, string>("rf.col_wall_code", "Wall Code"),
            new KeyValuePair<string, string>("rf.col_wall_type", "Selected Wall Type"),
            new KeyValuePair<string, string>("rf.col_ceiling_code", "Ceiling Code"),
            new KeyValuePair<string, string>("rf.col_ceiling_type", "Selected Ceiling Type"),
            new KeyValuePair<string, string>("rf.unmatched", "— Unmatched —"),
            new KeyValuePair<string, string>("wm.title", "Wall Parameters to Hosted Elements"),
            new KeyValuePair<string, string>("wm.subtitle", "Choose wall-hosted family types and the source/target parameters to transfer."),
            new KeyValuePair<string, string>("wm.search_types_placeholder", "Search family or type..."),
            new KeyValuePair<string, string>("wm.search_rows_placeholder", "Search table (ID, family, type, current/proposed value)...")
        };

        /// <summary>
        /// Both tables are built from the arrays during static initialization, so Strings_tr and
        /// Strings_en must be declared above this field.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> UiStrings =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                ["tr"] = ToDict(Strings_tr),
                ["en"] = ToDict(Strings_en)
            };

        /// <summary>Supported UI languages.</summary>
        public static readonly string[] SupportedLanguages = { "tr", "en" };

        /// <summary>
        /// Entries for one language in catalog order; the bridge payload emits keys in this order.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, string>> OrderedStrings(string lang)
        {
            // Any value other than exactly "en" gets the Turkish list, so callers should pass a
            // normalized language.
            return (lang == "en") ? Strings_en : Strings_tr;
        }

        /// <summary>
        /// Reduces any caller-supplied language to one of the two catalog keys. UiText,
        /// CleanBilingualText and BuildI18nJsPayload all pass through it, which is why they can
        /// index UiStrings and compare against "en" and "tr" directly. Examples: "EN-gb" becomes
        /// "en-gb" and then "en", and "english" also starts with "en" and gives "en". "de" and
        /// "fr-FR" both give "tr".
        /// </summary>
        public static string NormalizeLang(string lang)
        {
            // A null or empty value falls back to "tr" before conversion. After trimming and
            // lower-casing, only values that begin with "en" (for example "en-US" or " EN") select
            // English, and every other input maps to "tr".
            var l = TurkishText.ToUnicode(string.IsNullOrEmpty(lang) ? DefaultLanguage : lang)
                .Trim()
                .ToLowerInvariant();
            // Invariant lower-casing and an ordinal prefix test give the same result whatever the
            // current thread culture is. A culture-sensitive version could behave differently on a
            // machine set to Turkish or another culture.
            return l.StartsWith("en", StringComparison.Ordinal) ? "en" : DefaultLanguage;
        }

        /// <summary>t(key, ** kwargs) — translated label via PyText.Format brace interpolation.</summary>
        public static string UiText(
            string key,
            string lang = "tr",
            IDictionary<string, object> kwargs = null)
        {
            // A lang of null, "", "de" or "en-US" is accepted here, and of these only "en-US"
            // reaches the English table.
            var l = NormalizeLang(lang);
            // This falls back to the Turkish table if a language is ever missing from UiStrings,
            // even though NormalizeLang only returns languages that are present.
            var table = UiStrings.TryGetValue(l, out var t) ? t : UiStrings[DefaultLanguage];
            // The converted key is used for both table lookups. It is also the last-resort return
            // value, so an unknown key comes back in its converted form.
            var raw = TurkishText.ToUnicode(key);
            // Lookup order is the requested language, then Turkish, then the key itself. For
            // example, UiText("x.y", "en") returns "x.y".
            if (!table.TryGetValue(raw, out var val))
                val = UiStrings[DefaultLanguage].TryGetValue(raw, out var trv) ? trv : raw;
            // Without arguments the label is returned as it stands, so literal braces in the
            // catalog text are never interpreted.
            if (kwargs == null || kwargs.Count == 0)
                return val;
            // Formatting only happens when at least one argument was supplied. It applies to
            // whatever the fallback chain produced: the English text, the Turkish text or the bare
            // key.
            try
            {
                // If formatting fails, for example because of a bad placeholder, the unformatted
                // label is shown instead of the exception reaching the UI.
                return PyText.Format(val, kwargs);
            }
            catch (Exception)
            {
                // Every exception type is caught here, so a formatting problem never reaches
                // callers of UiText. They get the looked-up label with its placeholders unfilled,
                // not the key.
                return val;
            }
        }

        /// <summary>
        /// Each tuple holds the mixed label, its Turkish form and its English form. The order
        /// matters, for the reason given in CleanBilingualText, and the same order is sent to the
        /// browser, where the first exact match wins. Two different mixed labels can map to the
        /// same English text, for example "Level Filter" and "Export CSV".
        /// </summary>
        public static readonly (string Cf, string Rf, string Wm)[] BilingualLabelPairs =
        {
            ("Döşeme Kodu Parametresi (Floor Code Param)", "Döşeme Kodu Parametresi", "Floor Code Parameter"),
            ("Döşeme İstisna Kalıpları (Floor Exceptions)", "Döşeme İstisna Kalıpları", "Floor Exception Patterns"),
            ("Duvar Kodu Parametresi (Wall Code Param)", "Duvar Kodu Parametresi", "Wall Code Parameter"),
            ("Duvar İstisna Kalıpları (Wall Exceptions)", "Duvar İstisna Kalıpları", "Wall Exception Patterns"),
            ("Tavan Kodu Parametresi (Ceiling Code Param)", "Tavan Kodu Parametresi", "Ceiling Code Parameter"),
            ("Tavan İstisna Kalıpları (Ceiling Exceptions)", "Tavan İstisna Kalıpları", "Ceiling Exception Patterns"),
            ("Kat Filtresi (Level Filter)", "Kat Filtresi", "Level Filter"),
            ("Kat Seçimi (Level Filter)", "Kat Seçimi", "Level Filter"),
            ("Oda Hızlı Arama", "Oda Hızlı Arama", "Quick Room Search"),
            ("Tablo Hızlı Filtre", "Tablo Hızlı Filtre", "Quick Table Filter"),
            ("Kaynak Mahal Tablosu (Revit Schedule)", "Kaynak Mahal Tablosu", "Source Room Schedule"),
            ("Oda Adı Sütunu (Room Name Param)", "Oda Adı Sütunu", "Room Name Column"),
            ("Duvar Tipi Kodu Sütunu (Wall Code)", "Duvar Tipi Kodu Sütunu", "Wall Code Column"),
            ("Döşeme Tipi Kodu Sütunu (Floor Code)", "Döşeme Tipi Kodu Sütunu", "Floor Code Column"),
            ("Tavan Tipi Kodu Sütunu (Ceiling Code)", "Tavan Tipi Kodu Sütunu", "Ceiling Code Column"),
            ("Tüm Duvarlar (All Walls)", "Tüm Duvarlar", "All Walls"),
            ("Sadece Duvar", "Sadece Duvar", "Walls Only"),
            ("Sadece Döşeme", "Sadece Döşeme", "Floors Only"),
            ("Sadece Tavan", "Sadece Tavan", "Ceilings Only"),
            ("Duvarlar (Walls)", "Duvarlar", "Walls"),
            ("Döşemeler (Floors)", "Döşemeler", "Floors"),
            ("Tavanlar (Ceilings)", "Tavanlar", "Ceilings"),
            ("Tüm Odalar (All Rooms)", "Tüm Odalar", "All Rooms"),
            ("Seçili Odaları Modelde Seç", "Seçili Odaları Modelde Seç", "Select Checked Rooms in Model"),
            ("Sadece Seçili Odalar (Selected Rooms)", "Sadece Seçili Odalar", "Selected Rooms Only"),
            ("Seçili Odalar (Selected Rooms)", "Seçili Odalar", "Selected Rooms"),
            ("Kata Göre (By Level)", "Kata Göre", "By Level"),
            ("Dışa Aktarım Formatı (Export Format)", "Dışa Aktarım Formatı", "Export Format"),
            ("Kaynak Duvar Parametresi (Host Wall Parameter)", "Kaynak Duvar Parametresi", "Host Wall Parameter"),
            ("Hedef Konuk Eleman Parametresi (Hosted Parameter)", "Hedef Konuk Eleman Parametresi", "Hosted Element Parameter"),
            ("Yazma Modu (Write Mode)", "Yazma Modu", "Write Mode"),
            ("Sonek Kalıbı (Suffix Pattern)", "Sonek Kalıbı", "Suffix Pattern"),
            ("Görünürlük İşlemi (Visibility Mode)", "Görünürlük İşlemi", "Visibility Mode"),
            ("Hedef Görünüm / Şablon Kapsamı (Target Scope)", "Hedef Görünüm / Şablon Kapsamı", "Target View / Template Scope"),
            ("İşlem Modu (Action Mode)", "İşlem Modu", "Action Mode"),
            ("Çalışma Görünümü Soneki (Working View Suffix)", "Çalışma Görünümü Soneki", "Working View Suffix"),
            ("Çizgi Deseni (Line Pattern)", "Çizgi Deseni", "Line Pattern"),
            ("Çizgi Kalınlığı (Line Weight 1-16)", "Çizgi Kalınlığı (1-16)", "Line Weight (1-16)"),
            ("Çizgi Rengi Ön Ayarı (Color Preset)", "Çizgi Rengi Ön Ayarı", "Line Color Preset"),
            ("Harf Düzeni (13 Case Modes)", "Harf Düzeni (13 Mod)", "Case Format (13 Modes)"),
            ("Beklenen Kurumsal Önek (Expected Prefix)", "Beklenen Kurumsal Önek", "Expected Corporate Prefix"),
            ("Ayırıcı Karakter (Separator)", "Ayırıcı Karakter", "Separator Character"),
            ("İsimde Bul (Find Text)", "İsimde Bul", "Find Text"),
            ("Yeni Metin (Replace With)", "Yeni Metin", "Replace With"),
            ("Odaları Yeniden Yükle", "Odaları Yeniden Yükle", "Reload Rooms"),
            ("Kaplama Tiplerini Eşleştir", "Kaplama Tiplerini Eşleştir", "Match Finish Types"),
            ("CSV Dışa Aktar", "CSV Dışa Aktar", "Export CSV"),
            ("CSV İndir", "CSV İndir", "Export CSV"),
            ("Seçili Kategorileri Oluştur", "Seçili Kategorileri Oluştur", "Create Checked Categories"),
            ("Tümünü Üret", "Tümünü Üret", "Create All"),
            ("Aktarım Planını Önizle", "Aktarım Planını Önizle", "Preview Transfer Plan"),
            ("Konuk Elemanları Revit'te Seç", "Konuk Elemanları Revit'te Seç", "Select Hosted in Revit"),
            ("Duvar Parametrelerini Konuk Elemanlara Aktar", "Duvar Parametrelerini Konuk Elemanlara Aktar", "Transfer Wall Parameters"),
        };

        /// <summary>
        /// Rewrites mixed-language labels, such as "Duvarlar (Walls)", into a single language. The
        /// pairs are applied in array order to the running text, so each replacement sees the
        /// result of the earlier ones. Because of that, longer or more specific labels must come
        /// before any label that is a substring of them.
        /// </summary>
        public static string CleanBilingualText(string text, string lang = "tr")
        {
            // All matching below runs on the converted text. The converted text is also what comes
            // back when no pair matches.
            var t = TurkishText.ToUnicode(text);
            // An empty input returns at once, since no pair can match it.
            if (t.Length == 0)
                return t;
            // After normalization, testing against DefaultLanguage is the same as testing for
            // "tr". So for a given call only one of the two reverse branches can ever apply.
            var l = NormalizeLang(lang);
            // Order example under "tr": the "Sadece Duvar" pair turns the text "Walls Only" into
            // "Sadece Duvar" before the later "Duvarlar (Walls)" pair is reached. If that later
            // pair came first, its English form "Walls" would match inside "Walls Only" and give
            // "Duvarlar Only". Likewise, under "tr" the text "Level Filter" becomes "Kat
            // Filtresi", because that pair comes before "Kat Seçimi", which has the same English
            // form.
            foreach (var pair in BilingualLabelPairs)
            {
                var cf = pair.Cf;
                var rf = pair.Rf;
                var wm = pair.Wm;
                // For each pair, only the first matching branch runs. The full mixed label wins
                // first. Failing that, under "en" the Turkish form is turned into English, and
                // under "tr" the English form is turned back into Turkish. Pairs whose Turkish and
                // English are identical are skipped for the reverse step.
                var target = l == "en" ? wm : rf;
                // Contains and Replace with string arguments compare ordinally, so matching is
                // exact and case-sensitive, and "duvarlar (walls)" is left unchanged. Replace
                // rewrites every occurrence in the text, not only the first one.
                if (t.Contains(cf))
                    t = t.Replace(cf, target);
                else if (l == "en" && t.Contains(rf))
                    t = t.Replace(rf, wm);
                else if (l == DefaultLanguage && t.Contains(wm) && wm != rf)
                    t = t.Replace(wm, rf);
            }

            // Text that matched no pair is returned in the form produced by the conversion at the
            // start.
            return t;
        }

        /// <summary>
        /// JavaScript bridge payload: the catalog and label pairs as JSON literals (non-ASCII
        /// emitted as \uXXXX escapes via QuoteNonAscii) plus the language switch functions.
        ///
        /// When <paramref name="htmlHint"/> is null the full catalog is emitted. When set, keys are
        /// filtered to shared surfaces, tool prefixes present in the hint and keys the hint contains.
        /// </summary>
        public static string BuildI18nJsPayload(string initialLang = "tr", string htmlHint = null)
        {
            // Normalizing here means only "tr" or "en" is ever written into the single-quoted
            // __prmCurrentLang literal in the script. The browser therefore starts in the language
            // the server resolved. The script's setVeltavexLanguage applies the same prefix rule:
            // after lower-casing, a value that begins with "en" selects English and anything else
            // selects Turkish.
            var lang = NormalizeLang(initialLang);
            // Both branches below fill emit and pairs. The serialization that follows is the same
            // whichever branch ran.
            List<KeyValuePair<string, List<KeyValuePair<string, string>>>> emit;
            List<(string Cf, string Rf, string Wm)> pairs;

            // Without a hint, every language and every label pair is emitted. With a hint, the
            // payload is cut down to what the page can reference.
            if (htmlHint == null)
            {
                // Languages are emitted in SupportedLanguages order, so "tr" is the first member
                // of the JSON object.
                emit = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
                foreach (var l in SupportedLanguages)
                    emit.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(
                        l, OrderedStrings(l).ToList()));
                // The whole array is copied in its declared order. The browser's label loop stops
                // at the first matching pair, so it depends on this order just as
                // CleanBilingualText does.
                pairs = BilingualLabelPairs.ToList();
            }
            else
            {
                // An empty hint is handled differently from null. It sets none of the tool flags
                // and contains no key or label, so only the shared topbar, progress and report
                // keys survive and the label-pair array is empty.
                var hint = TurkishText.ToUnicode(htmlHint);
                // These are plain substring tests on the hint text, so any occurrence of "cf." or
                // the others anywhere in the hint pulls in that tool's whole key set.
                bool hasCf = hint.Contains("cf.");
                // For example, a hint containing data-i18n="rf.title" sets hasRf and pulls in
                // every rf key for both languages. The cf and wm keys stay out unless their own
                // prefixes also occur in the hint.
                bool hasRf = hint.Contains("rf.");
                bool hasWm = hint.Contains("wm.");
                emit = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
                foreach (var l in SupportedLanguages)
                {
                    // A new list is built for each language. It is filled in catalog order because
                    // the inner loop walks OrderedStrings.
                    var filtered = new List<KeyValuePair<string, string>>();
                    foreach (var kv in OrderedStrings(l))
                    {
                        var k = kv.Key;
                        // The topbar, progress and report keys are always kept because they appear
                        // on every page.
                        bool shared =
                            k.StartsWith("topbar.", StringComparison.Ordinal) ||
                            k.StartsWith("progress.", StringComparison.Ordinal) ||
                            k.StartsWith("report.", StringComparison.Ordinal);
                        // Each tool flag only admits keys with its own prefix. A page that
                        // mentions "cf." gets the cf keys but no rf or wm keys through this rule.
                        bool withCf = hasCf && k.StartsWith("cf.", StringComparison.Ordinal);
                        bool withRf = hasRf && k.StartsWith("rf.", StringComparison.Ordinal);
                        bool withWm = hasWm && k.StartsWith("wm.", StringComparison.Ordinal);
                        // A key from another tool is still kept when its full name appears
                        // literally in the hint.
                        bool inHint = hint.Contains(k);
                        // A key is kept if any one rule accepts it. The tests do not depend on the
                        // language, so the Turkish and English lists hold the same keys whenever
                        // the two catalogs do.
                        if (shared || withCf || withRf || withWm || inHint)
                            filtered.Add(kv);
                    }
                    emit.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(l, filtered));
                }
                // A pair is kept when any of its three forms occurs in the hint, so the browser
                // can convert a label whichever language it currently shows.
                pairs = BilingualLabelPairs.Where(p =>
                    hint.Contains(p.Cf) || hint.Contains(p.Rf) || hint.Contains(p.Wm)).ToList();
            }

            // The catalog JSON is written by hand. Each key and value goes through
            // Json.QuoteNonAscii, and the builder supplies the braces, colons and commas.
            var i18n = new StringBuilder();
            i18n.Append('{');
            // A comma is written before every entry except the first, at both levels. This leaves
            // no trailing comma, and a language whose filtered list is empty is written as an
            // empty object.
            for (int i = 0; i < emit.Count; i++)
            {
                if (i > 0)
                    i18n.Append(',');
                // The keys and values of each language are written in catalog order.
                i18n.Append(Json.QuoteNonAscii(emit[i].Key)).Append(":{");
                for (int j = 0; j < emit[i].Value.Count; j++)
                {
                    if (j > 0)
                        i18n.Append(',');
                    i18n.Append(Json.QuoteNonAscii(emit[i].Value[j].Key)).Append(':');
                    i18n.Append(Json.QuoteNonAscii(emit[i].Value[j].Value));
                }
                i18n.Append('}');
            }
            // In the browser, setVeltavexLanguage also reads this object through __prmT for the
            // [data-i18n-placeholder], [data-i18n-title] and [data-i18n-aria] elements. A found
            // value is written to the placeholder, to the title, or to the aria-label. A found
            // title value also replaces an aria-label that is already present. On a miss the
            // attribute is left as it is.
            i18n.Append('}');
            // For each [data-i18n] element the browser first uses a data-en or data-tr attribute
            // matching the new language, then the catalog, and appends data-i18n-suffix. The
            // result goes into a [data-i18n-label] child when there is one. Otherwise an element
            // with no child elements has its whole text replaced. An element that has child
            // elements keeps them: its first non-blank text node gets the label and later
            // non-blank ones are removed, with a blank text node after the first child element or
            // a new text node used as the last resort.
            var payJson = i18n.ToString();

            // Each pair becomes a three-element JSON array in mixed, Turkish, English order. The
            // browser reads these by position as pairs[q][0], [1] and [2].
            var pairsSb = new StringBuilder("[");
            for (int i = 0; i < pairs.Count; i++)
            {
                // Same leading-comma scheme as the catalog, so an empty pair list is written as
                // [].
                if (i > 0)
                    pairsSb.Append(',');
                // The three forms must stay in tuple order. Swapping them would change which form
                // the browser writes for Turkish and which for English.
                pairsSb.Append('[')
                    .Append(Json.QuoteNonAscii(pairs[i].Cf)).Append(',')
                    .Append(Json.QuoteNonAscii(pairs[i].Rf)).Append(',')
                    .Append(Json.QuoteNonAscii(pairs[i].Wm))
                    .Append(']');
            }
            // In the browser, some text nodes are compared by their trimmed text against all three
            // forms of each pair. These are the nodes inside labels and buttons under
            // #prmToolSpecificStudioDeck, and inside .prm-qbtn elements, when the element has no
            // data-i18n attribute. Unlike the substring replacement in CleanBilingualText, the
            // match here must be exact. The first matching pair wins, and only the trimmed part is
            // replaced, so surrounding whitespace is kept. For example, "Kat Seçimi" becomes
            // "Level Filter" under "en", and switching back to "tr" then gives "Kat Filtresi",
            // because that earlier pair matches "Level Filter" first.
            pairsSb.Append(']');
            // After the text updates, setVeltavexLanguage sets the page's lang attribute and marks
            // each .prm-lang-opt whose data-lang equals the new language as active with
            // aria-pressed set to true. It then calls window.__prmOnLanguageChanged if that is
            // defined, ignoring any error it throws. Unless skipPersist is truthy, it sends a
            // set_ui_language command through window.__sendRevitBridgeUri, with a millisecond
            // timestamp parameter added to the URI.
            var pairsJson = pairsSb.ToString();

            // Escape markup-unsafe sequences and JS line terminators.
            payJson = payJson.Replace("</", "<\\/")
                             .Replace("\u2028", "\\u2028")
                             .Replace("\u2029", "\\u2029");
            // The label pairs go through the same escaping as the catalog, since they are embedded
            // in the same script.
            pairsJson = pairsJson.Replace("</", "<\\/")
                                 .Replace("\u2028", "\\u2028")
                                 .Replace("\u2029", "\\u2029");

            // The emitted script defines globals on window: the catalog, the label pairs, the
            // current language, a lookup __prmT and setVeltavexLanguage. __prmT looks in the
            // current language, then in "tr", and only then returns the fallback if one was passed
            // (even null), otherwise the key itself. Callers that pass null get null back on a
            // miss, and the DOM walkers below use that to leave a node untouched instead of
            // writing the raw key into the page.
            return "window.VELTAVEX_I18N=" + payJson + ";"
                 + "window.VELTAVEX_LABEL_PAIRS=" + pairsJson + ";"
                 + "window.__prmCurrentLang='" + lang + "';"
                 + "window.__prmT=function(key,fallback){"
                 + "var l=window.__prmCurrentLang||'tr';"
                 + "var d=(window.VELTAVEX_I18N&&window.VELTAVEX_I18N[l])||{};"
                 + "if(Object.prototype.hasOwnProperty.call(d,key))return d[key];"
                 + "var dtr=(window.VELTAVEX_I18N&&window.VELTAVEX_I18N.tr)||{};"
                 + "return Object.prototype.hasOwnProperty.call(dtr,key)?dtr[key]:(arguments.length>1?fallback:key);"
                 + "};"
                 + "window.setVeltavexLanguage=function(lang,skipPersist){"
                 + "var lc=(String(lang||'tr').toLowerCase().indexOf('en')===0)?'en':'tr';"
                 + "window.__prmCurrentLang=lc;"
                 + "if(document.documentElement)document.documentElement.setAttribute('lang',lc);"
                 + "var nodes=document.querySelectorAll('[data-i18n]');"
                 + "for(var i=0;i<nodes.length;i++){"
                 + "var el=nodes[i];var k=el.getAttribute('data-i18n');var sfx=el.getAttribute('data-i18n-suffix')||'';"
                 + "var val=el.getAttribute('data-'+lc)||window.__prmT(k,null);"
                 + "if(val!=null){var txt=val+sfx;var lbl=el.querySelector?el.querySelector('[data-i18n-label]'):null;"
                 + "if(lbl){lbl.textContent=txt;}else{var cn=el.childNodes,firstEl=-1;"
                 + "for(var j=0;j<cn.length;j++){if(cn[j].nodeType===1){firstEl=j;break;}}"
                 + "if(firstEl<0){el.textContent=txt;}else{var tn=null,trail=null,rm=[];"
                 + "for(var j=0;j<cn.length;j++){if(cn[j].nodeType===3){"
                 + "if(String(cn[j].nodeValue||'').trim().length>0){if(!tn)tn=cn[j];else rm.push(cn[j]);}"
                 + "else if(!trail&&j>firstEl){trail=cn[j];}}}"
                 + "for(var r=0;r<rm.length;r++){el.removeChild(rm[r]);}"
                 + "if(tn){tn.nodeValue=txt;}else if(trail){trail.nodeValue=txt;}else{el.appendChild(document.createTextNode(txt));}}}}}"
                 + "var phs=document.querySelectorAll('[data-i18n-placeholder]');"
                 + "for(var p=0;p<phs.length;p++){var pel=phs[p];var pk=pel.getAttribute('data-i18n-placeholder');"
                 + "var pv=window.__prmT(pk,null);if(pv!=null)pel.setAttribute('placeholder',pv);}"
                 + "var tls=document.querySelectorAll('[data-i18n-title]');"
                 + "for(var t=0;t<tls.length;t++){var tel=tls[t];var tk=tel.getAttribute('data-i18n-title');var tv=window.__prmT(tk,null);"
                 + "if(tv!=null){tel.setAttribute('title',tv);if(tel.hasAttribute('aria-label'))tel.setAttribute('aria-label',tv);}}"
                 + "var ars=document.querySelectorAll('[data-i18n-aria]');"
                 + "for(var a=0;a<ars.length;a++){var ael=ars[a];var ak=ael.getAttribute('data-i18n-aria');"
                 + "var av=window.__prmT(ak,null);if(av!=null)ael.setAttribute('aria-label',av);}"
                 + "var pairs=window.VELTAVEX_LABEL_PAIRS||[];"
                 + "var lbls=document.querySelectorAll('#prmToolSpecificStudioDeck label, #prmToolSpecificStudioDeck button, .prm-qbtn');"
                 + "for(var j=0;j<lbls.length;j++){var node=lbls[j];"
                 + "if(node.hasAttribute('data-i18n'))continue;"
                 + "for(var c=0;c<node.childNodes.length;c++){var cn=node.childNodes[c];if(cn.nodeType!==3)continue;var raw=cn.nodeValue||'';var trimmed=raw.trim();if(!trimmed)continue;"
                 + "for(var q=0;q<pairs.length;q++){var pm=pairs[q][0],ptr=pairs[q][1],pen=pairs[q][2];var tgt=(lc==='en')?pen:ptr;"
                 + "if(trimmed===pm||trimmed===ptr||trimmed===pen){cn.nodeValue=raw.replace(trimmed,tgt);break;}}}}"
                 + "var tBtns=document.querySelectorAll('.prm-lang-opt');"
                 + "for(var b=0;b<tBtns.length;b++){var bl=tBtns[b].getAttribute('data-lang');var act=(bl===lc);"
                 + "tBtns[b].classList.toggle('active',act);tBtns[b].setAttribute('aria-pressed',act?'true':'false');}"
                 + "if(typeof window.__prmOnLanguageChanged==='function'){try{window.__prmOnLanguageChanged(lc);}catch(e){}}"
                 + "if(!skipPersist&&typeof window.__sendRevitBridgeUri==='function'){"
                 + "window.__sendRevitBridgeUri('revit://veltavex?cmd=set_ui_language&lang='+encodeURIComponent(lc)+'&ts='+String(new Date().getTime()));}"
                 + "};";
        }
    }
}
