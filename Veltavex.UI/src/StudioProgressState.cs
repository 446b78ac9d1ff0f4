/*
 * Provides progress display logic for studio tools: a progress state enum, an immutable snapshot
 * that clamps its inputs, and a static helper that computes percentages, formats counters, elapsed
 * time and badges, decides when to refresh the UI, and turns sub-action keys into Turkish or
 * English status text. Every helper that takes a language sends it through IsEnglish, so only "en"
 * selects English and anything else, null included, yields Turkish. The two label dictionaries are
 * the only shared state; they are read-only after static initialization and looked up with
 * trimmed, case-insensitive keys, with generic fallback text for unknown keys. The helper methods
 * depend only on their arguments and these tables, so no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veltavex.UI
{
    /// <summary>State of a studio operation as the status bar and the page show it.</summary>
    public enum StudioProgressState
    {
        /// <summary>
        /// Has no case of its own in FormatStateBadge; it reaches the default branch and shows as
        /// READY / HAZIR.
        /// </summary>
        Idle,
        Running,
        Completed,
        Warning,
        Cancelled,
        Error
    }

    /// <summary>Studio operation progress snapshot.</summary>
    public sealed class StudioProgressSnapshot
    {
        public StudioProgressState State { get; }
        public int Current { get; }
        public int Total { get; }
        public int Percent { get; }
        public string Phase { get; }
        public TimeSpan Elapsed { get; }
        public bool CanCancel { get; }

        /// <summary>
        /// Normalizes only three inputs: percent, phase and elapsed. Current and total are stored
        /// as given, so Percent is not derived from them and may disagree with them; callers that
        /// want a consistent value can pass ToolProgressMath.ComputePercent(current, total).
        /// </summary>
        public StudioProgressSnapshot(
            StudioProgressState state,
            int current,
            int total,
            int percent,
            string phase,
            TimeSpan elapsed,
            bool canCancel)
        {
            State = state;
            Current = current;
            Total = total;
            // Clamps into 0..100, for example 130 becomes 100 and -5 becomes 0.
            Percent = Math.Max(0, Math.Min(100, percent));
            Phase = phase ?? string.Empty;
            // A negative duration is stored as zero, so the elapsed value shown is never negative.
            Elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
            CanCancel = canCancel;
        }
    }

    /// <summary>Deterministic progress copy and math for Studio tools (unit-testable, no WPF).</summary>
    public static class ToolProgressMath
    {
        /// <summary>
        /// Used only by the under-a-minute branch of FormatElapsed, where the Turkish culture
        /// writes a comma decimal separator, for example 2.5 seconds becomes "2,5 sn".
        /// </summary>
        private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// In-progress messages keyed by sub-action, with many keys sharing the same message pair.
        /// The ordinal ignore-case comparer makes "Preview" and "PREVIEW" match "preview". With
        /// indexer-style initialization a repeated key replaces the earlier entry rather than
        /// throwing.
        /// </summary>
        private static readonly Dictionary<string, (string Tr, string En)> ActionLabels =
            new Dictionary<string, (string Tr, string En)>(StringComparer.OrdinalIgnoreCase)
            {
                ["preview"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["studio_preview"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["preview_layout"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["test_layout"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["dryrun_engine"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["dryrun_batch_engines"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["autoremediate_dryrun"] = ("Önizleme hazırlanıyor...", "Preparing preview..."),
                ["apply"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["apply_selected"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["studio_apply"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["run"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["execute"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["apply_vector"] = ("Vektör çizimi Revit'e yerleştiriliyor...", "Placing vector drawing in Revit..."),
                ["create_dimensions"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["full_plan"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["apply_finishes"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["write_areas"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["create"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["create_elevations"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["apply_sequential"] = ("Değişiklikler uygulanıyor...", "Applying changes..."),
                ["refresh"] = ("Model taranıyor...", "Scanning model..."),
                ["scan"] = ("Model taranıyor...", "Scanning model..."),
                ["audit"] = ("Model taranıyor...", "Scanning model..."),
                ["check_scope"] = ("Model taranıyor...", "Scanning model..."),
                ["audit_drawing"] = ("Model taranıyor...", "Scanning model..."),
                ["check_drawing"] = ("Model taranıyor...", "Scanning model..."),
                ["studio_refresh_types"] = ("Model taranıyor...", "Scanning model..."),
                ["run_stage"] = ("BIM denetim motorları çalıştırılıyor...", "Running BIM audit engines..."),
                ["run_engine"] = ("BIM denetim motorları çalıştırılıyor...", "Running BIM audit engines..."),
                ["run_batch_engines"] = ("BIM denetim motorları çalıştırılıyor...", "Running BIM audit engines..."),
                ["run_bep_profile"] = ("BIM denetim motorları çalıştırılıyor...", "Running BIM audit engines..."),
                ["remediate_engine"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["remediate_batch_engines"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["remediate_all"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["autoremediate"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["remediate_underlays"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["delete_unplaced_rooms"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["populate_marks"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["fix_text"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["reset_overrides"] = ("Otomatik onarım uygulanıyor...", "Applying remediation..."),
                ["export_csv"] = ("CSV dışa aktarımı başlatıldı...", "Starting CSV export..."),
                ["export_xlsx"] = ("Excel (.xlsx) dışa aktarımı başlatıldı...", "Starting Excel (.xlsx) export..."),
                ["export_excel"] = ("Excel (.xlsx) dışa aktarımı başlatıldı...", "Starting Excel (.xlsx) export..."),
                ["export_html"] = ("HTML raporu dışa aktarımı başlatıldı...", "Starting HTML report export..."),
                ["export_bcf"] = ("BCF koordinasyon paketi dışa aktarımı başlatıldı...", "Starting BCF export..."),
                ["export_svg"] = ("SVG dışa aktarımı başlatıldı...", "Starting SVG export..."),
                ["export_bundle"] = ("Denetim paketi dışa aktarımı başlatıldı...", "Starting audit bundle export..."),
                ["export_dialog"] = ("Dışa aktarma hazırlanıyor...", "Preparing export..."),
                ["export_executive_bundle"] = ("Yönetici paketi dışa aktarımı başlatıldı...", "Starting executive bundle export..."),
                ["create_views"] = ("Görünümler (Views) oluşturuluyor...", "Creating elevation views..."),
                ["preview_bounds"] = ("Görünüm sınırları önizleniyor...", "Previewing view bounds..."),
                ["create_room_book"] = ("Mahal paftaları ve görünümler oluşturuluyor...", "Creating room book sheets and views..."),
                ["select"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["select_elements"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["select_flagged"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["focus"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["zoom"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["show"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["isolate"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["sectionbox"] = ("Revit görünümü güncelleniyor...", "Updating Revit view..."),
                ["reset_view"] = ("Geçici görünüm sıfırlanıyor...", "Resetting temporary view..."),
                ["reset_isolation"] = ("Geçici görünüm sıfırlanıyor...", "Resetting temporary view..."),
                ["pick_file"] = ("Görsel vektörleştiriliyor...", "Vectorizing image..."),
                ["upload_file"] = ("Görsel vektörleştiriliyor...", "Vectorizing image..."),
                ["select_candidate"] = ("Görsel vektörleştiriliyor...", "Vectorizing image..."),
                ["reload"] = ("Model verileri yeniden yükleniyor...", "Reloading model data..."),
                ["reload_rooms"] = ("Mahal verileri yeniden yükleniyor...", "Reloading room data..."),
                ["refresh_report"] = ("Rapor yenileniyor...", "Refreshing report..."),
                ["check_materials"] = ("Malzeme eşleşmeleri kontrol ediliyor...", "Checking material mappings..."),
                ["studio_check_materials"] = ("Malzeme eşleşmeleri kontrol ediliyor...", "Checking material mappings..."),
                ["studio_update_all"] = ("Tüm kaplama değişiklikleri uygulanıyor...", "Applying all finish updates..."),
                ["apply_preset"] = ("Mahal parametre preseti uygulanıyor...", "Applying room preset..."),
                ["find_elements"] = ("Mevcut kaplama elemanları taranıyor...", "Scanning existing finish elements..."),
                ["create_all"] = ("Tüm mahal kaplamaları oluşturuluyor...", "Creating all room finishes..."),
                ["create_walls"] = ("Duvar kaplamaları oluşturuluyor...", "Creating wall finishes..."),
                ["create_skirting"] = ("Süpürgelikler oluşturuluyor...", "Creating skirtings..."),
                ["create_floors"] = ("Döşeme kaplamaları oluşturuluyor...", "Creating floor finishes..."),
                ["create_ceilings"] = ("Tavan kaplamaları oluşturuluyor...", "Creating ceiling finishes..."),
                ["update_owned"] = ("Mevcut kaplamalar güncelleniyor...", "Updating existing finishes..."),
                ["delete_owned"] = ("Oluşturulan kaplamalar kaldırılıyor...", "Removing created finishes..."),
                ["set_preflight_profile"] = ("Pre-Flight profili güncelleniyor...", "Updating Pre-Flight profile..."),
                ["snapshot"] = ("Anlık görüntü (Snapshot) alınıyor...", "Capturing snapshot..."),
                ["browse_csv"] = ("Referans CSV sözlüğü yükleniyor...", "Loading reference CSV dictionary..."),
                ["stamp_bwk"] = ("BWK / delik damgalaması uygulanıyor...", "Applying BWK / opening stamp..."),
                ["create_openings"] = ("Duvar delikleri oluşturuluyor...", "Creating wall openings..."),
                ["open_a3_sheet"] = ("A3 koordinasyon paftası hazırlanıyor...", "Preparing A3 coordination sheet..."),
                ["open_executive_html"] = ("Yönetici BIM raporu hazırlanıyor...", "Preparing executive BIM report..."),
                ["print_output_report"] = ("Etkileşimli rapor hazırlanıyor...", "Preparing interactive report...")
            };

        /// <summary>
        /// Completion messages keyed the same way as ActionLabels but covering fewer keys. Keys
        /// present only in ActionLabels, such as "export_html" or "select", get the generic
        /// completion text from HumanizeCompletedLabel.
        /// </summary>
        private static readonly Dictionary<string, (string Tr, string En)> CompletedLabels =
            new Dictionary<string, (string Tr, string En)>(StringComparer.OrdinalIgnoreCase)
            {
                ["preview"] = ("Önizleme tamamlandı.", "Preview completed."),
                ["studio_preview"] = ("Önizleme tamamlandı.", "Preview completed."),
                ["preview_layout"] = ("Yerleşim önizlemesi tamamlandı.", "Layout preview completed."),
                ["test_layout"] = ("Yerleşim testi tamamlandı.", "Layout test completed."),
                ["dryrun_engine"] = ("Dry-Run önizlemesi tamamlandı.", "Dry-run preview completed."),
                ["dryrun_batch_engines"] = ("Toplu Dry-Run önizlemesi tamamlandı.", "Batch dry-run preview completed."),
                ["autoremediate_dryrun"] = ("Onarım önizlemesi tamamlandı.", "Remediation preview completed."),
                ["apply"] = ("Değişiklikler başarıyla uygulandı.", "Changes applied successfully."),
                ["apply_selected"] = ("Seçili değişiklikler uygulandı.", "Selected changes applied."),
                ["studio_apply"] = ("Değişiklikler başarıyla uygulandı.", "Changes applied successfully."),
                ["run"] = ("İşlem başarıyla tamamlandı.", "Operation completed successfully."),
                ["execute"] = ("İşlem başarıyla tamamlandı.", "Operation completed successfully."),
                ["create_room_book"] = ("Mahal paftaları oluşturuldu.", "Room book sheets created."),
                ["apply_vector"] = ("Vektör çizimi Revit'e aktarıldı.", "Vector drawing placed in Revit."),
                ["create_dimensions"] = ("Ölçülendirme tamamlandı.", "Dimensioning completed."),
                ["apply_finishes"] = ("Kaplama güncellemeleri tamamlandı.", "Finish updates completed."),
                ["write_areas"] = ("Duvar alanları parametrelere yazıldı.", "Wall areas written to parameters."),
                ["create"] = ("Elemanlar başarıyla oluşturuldu.", "Elements created successfully."),
                ["create_elevations"] = ("Duvar cepheleri oluşturuldu.", "Wall elevations created."),
                ["apply_sequential"] = ("Sıralı markalama tamamlandı.", "Sequential marking completed."),
                ["create_openings"] = ("Duvar delikleri oluşturuldu.", "Wall openings created."),
                ["refresh"] = ("Model taraması tamamlandı.", "Model scan completed."),
                ["reload"] = ("Model verileri yenilendi.", "Model data reloaded."),
                ["reload_rooms"] = ("Mahal verileri yenilendi.", "Room data reloaded."),
                ["refresh_report"] = ("Rapor yenilendi.", "Report refreshed."),
                ["scan"] = ("Model taraması tamamlandı.", "Model scan completed."),
                ["audit"] = ("Denetim taraması tamamlandı.", "Audit scan completed."),
                ["audit_drawing"] = ("Çizim denetimi tamamlandı.", "Drawing audit completed."),
                ["check_drawing"] = ("Çizim kontrolü tamamlandı.", "Drawing check completed."),
                ["check_scope"] = ("Kapsam kontrolü tamamlandı.", "Scope check completed."),
                ["check_materials"] = ("Malzeme kontrolü tamamlandı.", "Material check completed."),
                ["studio_check_materials"] = ("Malzeme kontrolü tamamlandı.", "Material check completed."),
                ["run_stage"] = ("Denetim aşaması tamamlandı.", "Audit stage completed."),
                ["run_engine"] = ("BIM denetim motoru tamamlandı.", "BIM audit engine completed."),
                ["run_batch_engines"] = ("Seçili denetim motorları tamamlandı.", "Selected audit engines completed."),
                ["run_bep_profile"] = ("BEP / LOD profili tamamlandı.", "BEP / LOD profile completed."),
                ["export_csv"] = ("CSV raporu dışa aktarıldı.", "CSV report exported."),
                ["export_xlsx"] = ("Excel (.xlsx) raporu dışa aktarıldı.", "Excel (.xlsx) report exported."),
                ["export_bcf"] = ("BCF raporu dışa aktarıldı.", "BCF report exported."),
                ["export_svg"] = ("SVG dışa aktarıldı.", "SVG exported."),
                ["export_bundle"] = ("Denetim paketi dışa aktarıldı.", "Audit bundle exported."),
                ["export_executive_bundle"] = ("Yönetici paketi dışa aktarıldı.", "Executive bundle exported.")
            };

        /// <summary>
        /// Turns a count into a whole percentage. It clamps current into 0..total and rounds half
        /// away from zero: 1 of 8 is 12.5, which gives 13; 2 of 3 gives 67; 12 of 10 is clamped to
        /// 10 of 10 and gives 100. The multiplication is done in double, so large counts cannot
        /// overflow int.
        /// </summary>
        public static int ComputePercent(int current, int total)
        {
            // With no usable total the result is all-or-nothing: 0 while nothing has been counted,
            // otherwise 100.
            if (total <= 0)
                return current <= 0 ? 0 : 100;
            var c = Math.Max(0, Math.Min(total, current));
            var pct = (int)Math.Round(c * 100.0 / total, MidpointRounding.AwayFromZero);
            return Math.Max(0, Math.Min(100, pct));
        }

        /// <summary>
        /// Clamps to 0..100 and places the percent sign by language: English gives "45%" and
        /// Turkish gives "%45". Digits always use the invariant culture.
        /// </summary>
        public static string FormatPercent(int percent, string lang = "tr")
        {
            var safe = Math.Max(0, Math.Min(100, percent));
            return IsEnglish(lang)
                ? safe.ToString(CultureInfo.InvariantCulture) + "%"
                : "%" + safe.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns empty text when total is zero or negative, so operations with an unknown total
        /// show no counter. Current is clamped into range: 15 of 10 shows "10 / 10" and -3 of 10
        /// shows "0 / 10".
        /// </summary>
        public static string FormatCounter(int current, int total)
        {
            if (total <= 0)
                return string.Empty;
            var c = Math.Max(0, Math.Min(total, current));
            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", c, total);
        }

        /// <summary>
        /// Returns empty text below 100 ms. Under a minute it shows seconds to one decimal place,
        /// for example 3.46 s gives "3.5 s" or "3,5 sn". From a minute on it shows whole minutes
        /// plus the truncated seconds component, padded to two digits: 125.7 s gives "2m 05s" or "2
        /// dk 05 sn".
        /// </summary>
        public static string FormatElapsed(TimeSpan elapsed, string lang = "tr")
        {
            if (elapsed.TotalMilliseconds < 100)
                return string.Empty;
            var en = IsEnglish(lang);
            if (elapsed.TotalSeconds < 60)
                return en
                    ? elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"
                    : elapsed.TotalSeconds.ToString("0.0", TrCulture) + " sn";
            // Minutes are not folded into hours, so 75 minutes prints as "75m 00s".
            var m = (int)elapsed.TotalMinutes;
            return en
                ? string.Format(CultureInfo.InvariantCulture, "{0}m {1:00}s", m, elapsed.Seconds)
                : string.Format(CultureInfo.InvariantCulture, "{0} dk {1:00} sn", m, elapsed.Seconds);
        }

        /// <summary>
        /// Decides whether a progress update is worth a UI refresh. The checks run in this order:
        /// the first or last step, a changed percent, a changed phase, and finally a time throttle.
        /// For example, with percent staying at 42, the same phase and current 5 of 100, it returns
        /// false after 30 ms and true after 50 ms with the default interval.
        /// </summary>
        public static bool ShouldPumpUiFrame(
            int previousPercent,
            int nextPercent,
            string previousPhase,
            string nextPhase,
            long elapsedSinceLastPumpMs,
            int current,
            int total,
            long minIntervalMs = 50)
        {
            // The start (current zero or below) and the end of a known total always refresh. With
            // total zero or below, the end case cannot match, and only the later checks apply.
            if (current <= 0 || (total > 0 && current >= total))
                return true;
            if (nextPercent != previousPercent)
                return true;
            // Null and empty phases count as equal, but the comparison is ordinal and
            // case-sensitive, so "Scan" and "scan" trigger a refresh.
            if (!string.Equals(previousPhase ?? string.Empty, nextPhase ?? string.Empty, StringComparison.Ordinal))
                return true;
            // The interval has a floor of 1 ms, so a zero or negative minIntervalMs still needs at
            // least 1 ms since the last refresh.
            return elapsedSinceLastPumpMs >= Math.Max(1, minIntervalMs);
        }

        /// <summary>
        /// Maps a sub-action to its in-progress message. Surrounding whitespace is trimmed and case
        /// is ignored, so " Scan " gives "Scanning model..." in English. Null, blank and unknown
        /// keys get the generic running text.
        /// </summary>
        public static string HumanizeActionLabel(string subAction, string lang = "tr")
        {
            var en = IsEnglish(lang);
            var key = (subAction ?? string.Empty).Trim();
            if (key.Length > 0 && ActionLabels.TryGetValue(key, out var pair))
                return en ? pair.En : pair.Tr;
            return en ? "Running operation..." : "İşlem yürütülüyor...";
        }

        /// <summary>
        /// Same lookup as HumanizeActionLabel but against CompletedLabels, with a generic
        /// completion message as the fallback.
        /// </summary>
        public static string HumanizeCompletedLabel(string subAction, string lang = "tr")
        {
            var en = IsEnglish(lang);
            var key = (subAction ?? string.Empty).Trim();
            if (key.Length > 0 && CompletedLabels.TryGetValue(key, out var pair))
                return en ? pair.En : pair.Tr;
            return en ? "Operation completed." : "İşlem tamamlandı.";
        }

        /// <summary>
        /// Returns an uppercase status badge. Idle, and any enum value outside the named cases (for
        /// example an integer cast to the enum), falls to the default READY / HAZIR.
        /// </summary>
        public static string FormatStateBadge(StudioProgressState state, string lang = "tr")
        {
            var en = IsEnglish(lang);
            switch (state)
            {
                case StudioProgressState.Running:
                    return en ? "RUNNING" : "ÇALIŞIYOR";
                case StudioProgressState.Completed:
                    return en ? "DONE" : "TAMAMLANDI";
                case StudioProgressState.Warning:
                    return en ? "WARNING" : "UYARI";
                case StudioProgressState.Cancelled:
                    return en ? "CANCELLED" : "İPTAL";
                case StudioProgressState.Error:
                    return en ? "ERROR" : "HATA";
                default:
                    return en ? "READY" : "HAZIR";
            }
        }

        /// <summary>
        /// Only the exact code "en" counts as English after trimming and ignoring case, so "EN"
        /// matches but "en-US" does not and falls back to Turkish.
        /// </summary>
        public static bool IsEnglish(string lang)
        {
            return string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        }
    }
}
